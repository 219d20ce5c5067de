using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Local, HEAD-only rebases. Deliberately offers no push and no pull/publish path.
/// </summary>
public interface IRebaseService
{
    /// <summary>Builds the preview for rebasing onto the local target.</summary>
    Task<RebasePreview> GetRebasePreviewAsync(
        string repositoryPath,
        string target,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies one reviewed rebase. A conflict or a stop is a normal <see cref="RebaseResult"/> outcome,
    /// not an exception, so the caller can switch to resolution or the paused panel.
    /// </summary>
    Task<RebaseResult> StartRebaseAsync(
        string repositoryPath,
        RebasePreview reviewed,
        bool confirmPublishedRewrite,
        CancellationToken cancellationToken = default);

    /// <summary>The rebase state of the in-progress operation, or <c>null</c> when none is active.</summary>
    Task<RebaseState?> GetRebaseStateAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a RebaseResult, so a continued rebase can stop again on conflicts or a pause.
    /// </summary>
    Task<RebaseResult> ContinueRebaseAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns no result; it abandons the in-progress rebase.
    /// </summary>
    Task AbortRebaseAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);
}
