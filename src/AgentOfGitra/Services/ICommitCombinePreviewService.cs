/*
 * Builds a CommitCombinePreview for the selected commit hashes, which is the type that
 * ICommitCombineService's operations take.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface ICommitCombinePreviewService
{
    Task<CommitCombinePreview> GetPreviewAsync(
        string path,
        IReadOnlyCollection<string> selectedHashes,
        CancellationToken cancellationToken = default);
}
