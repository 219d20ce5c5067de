/*
 * Declares remote operations: pushing, force pushing from a preview, managing remotes, fetching,
 * pulling, publishing and deleting remote branches, and testing access. Network-facing methods
 * take an optional AccessProfile. The includeTags flag sits after the cancellation token, so
 * callers either name it or pass the token positionally.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface IRemoteService
{
    Task PushAsync(
        string repositoryPath,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default,
        bool includeTags = false);

    /// <summary>
    /// Builds the preview for a force push of the given branch.
    /// </summary>
    Task<ForcePushPreview> GetForcePushPreviewAsync(
        string repositoryPath,
        string branch,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the ForcePushPreview type that GetForcePushPreviewAsync returns, rather than a branch
    /// name.
    /// </summary>
    Task ForcePushAsync(
        string repositoryPath,
        ForcePushPreview preview,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default,
        bool includeTags = false);

    Task<IReadOnlyList<string>> GetRemotesAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);

    Task AddRemoteAsync(
        string repositoryPath,
        string name,
        string url,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The remote is identified by oldName, so a single call can rename it and change its URL.
    /// </summary>
    Task UpdateRemoteAsync(
        string repositoryPath,
        string oldName,
        string name,
        string url,
        CancellationToken cancellationToken = default);

    Task RemoveRemoteAsync(
        string repositoryPath,
        string name,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Tests a URL passed in directly, whereas TestRemoteAccessAsync tests a named remote.
    /// </summary>
    Task TestRemoteUrlAsync(
        string repositoryPath,
        string url,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default);

    Task FetchRemoteAsync(
        string repositoryPath,
        string name,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pushes a local branch to the named remote, with optional tag inclusion.
    /// </summary>
    Task PublishBranchAsync(
        string repositoryPath,
        string branch,
        string remoteName,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default,
        bool includeTags = false);

    /// <summary>
    /// One overload takes a BranchInfo. The other takes a RemoteBranchTarget, which
    /// GetRemoteBranchTargetAsync returns for a tracking name.
    /// </summary>
    Task DeleteRemoteBranchAsync(
        string repositoryPath,
        BranchInfo branch,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default);

    Task<RemoteBranchTarget> GetRemoteBranchTargetAsync(
        string repositoryPath,
        string trackingName,
        CancellationToken cancellationToken = default);

    Task DeleteRemoteBranchAsync(
        string repositoryPath,
        RemoteBranchTarget target,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default);

    Task FetchAsync(
        string repositoryPath,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default);

    Task PullAsync(
        string repositoryPath,
        AccessProfile? accessProfile = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// remoteName defaults to origin here and in TestRemoteAccessAsync.
    /// </summary>
    Task<string> GetRemoteUrlAsync(
        string repositoryPath,
        string remoteName = "origin",
        CancellationToken cancellationToken = default);

    Task TestRemoteAccessAsync(
        string repositoryPath,
        AccessProfile? accessProfile = null,
        string remoteName = "origin",
        CancellationToken cancellationToken = default);
}
