/*
 * Declares branch and tag operations on the repository at repositoryPath: listing branches and
 * refs, creating tags and branches, checking out local or remote branches, and deleting branches.
 * Each method is asynchronous and takes an optional cancellation token. Where a remote-branch
 * method creates a local branch, the caller passes that branch's name separately from the remote
 * branch.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface IBranchService
{
    Task<IReadOnlyList<BranchInfo>> GetBranchesAsync(string repositoryPath, CancellationToken cancellationToken = default);
    Task<RepositoryRefs> GetRepositoryRefsAsync(string repositoryPath, CancellationToken cancellationToken = default);
    Task CreateTagAsync(string repositoryPath, string name, string commitHash, CancellationToken cancellationToken = default);
    Task CheckoutAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default);
    Task CheckoutRemoteAsync(string repositoryPath, string remoteBranch, string localBranch, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike CheckoutRemoteAsync, this takes no local branch name and instead returns a string.
    /// </summary>
    Task<string> SwitchToRemoteAsync(string repositoryPath, string remoteBranch, CancellationToken cancellationToken = default);
    Task CreateBranchFromRemoteAsync(string repositoryPath, string remoteBranch, string localBranch, bool checkout, CancellationToken cancellationToken = default);
    Task CreateBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default);
    Task CreateAndCheckoutBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default);
    Task DeleteBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default);
    /// <summary>
    /// This is a separate method from DeleteBranchAsync, so callers choose the forced delete
    /// explicitly.
    /// </summary>
    Task ForceDeleteBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default);
}
