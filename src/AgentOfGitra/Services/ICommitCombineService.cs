/*
 * Rewrites history from a reviewed CommitCombinePreview by combining commits under a new message,
 * deleting them, or moving them to a named branch. Each operation returns a RebaseResult and takes
 * a flag that confirms rewriting published commits.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface ICommitCombineService
{
    Task<RebaseResult> CombineAsync(
        string path,
        CommitCombinePreview reviewed,
        string message,
        bool confirmPublishedRewrite,
        CancellationToken cancellationToken = default);

    Task<RebaseResult> DeleteAsync(
        string path,
        CommitCombinePreview reviewed,
        bool confirmPublishedRewrite,
        CancellationToken cancellationToken = default);

    Task<RebaseResult> MoveToBranchAsync(
        string path,
        CommitCombinePreview reviewed,
        string branchName,
        bool confirmPublishedRewrite,
        CancellationToken cancellationToken = default);
}
