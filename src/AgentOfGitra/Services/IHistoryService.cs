/*
 * Reads commit history: commits filtered by an optional search query and scope, the files changed
 * in one commit, and that commit's diff, optionally limited to one file path.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface IHistoryService
{
    /// <summary>
    /// Scope comes after the cancellation token, so a caller who passes it positionally must supply
    /// the token first or name the argument.
    /// </summary>
    Task<IReadOnlyList<CommitInfo>> GetCommitsAsync(
        string repositoryPath,
        string? searchQuery = null,
        CancellationToken cancellationToken = default,
        HistoryScope scope = HistoryScope.CurrentBranch);

    Task<IReadOnlyList<CommitFile>> GetCommitFilesAsync(
        string repositoryPath,
        string hash,
        CancellationToken cancellationToken = default);

    Task<string> GetCommitDiffAsync(
        string repositoryPath,
        string hash,
        string? filePath,
        CancellationToken cancellationToken = default);
}
