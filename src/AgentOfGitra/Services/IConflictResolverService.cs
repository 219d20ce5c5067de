/*
 * Reads a conflicted file's content, then writes and stages its resolution. The save step takes an
 * expected ConflictSnapshot, the text encoding, a delete flag and a result mode.
 */
using System.Text;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface IConflictResolverService
{
    Task<ConflictContent> GetConflictContentAsync(
        string repositoryPath,
        string filePath,
        CancellationToken cancellationToken = default);

    Task SaveAndStageResolutionAsync(
        string repositoryPath,
        string filePath,
        string resolvedContent,
        Encoding encoding,
        ConflictSnapshot expectedSnapshot,
        bool deleteFile,
        string resultMode,
        CancellationToken cancellationToken = default);
}
