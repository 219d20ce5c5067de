using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Runs the one-commit cherry-pick operation.
/// </summary>
public interface ICherryPickService
{
    /// <summary>
    /// Preview to review before CherryPickAsync, which takes the head hash it was previewed
    /// against.
    /// </summary>
    Task<CherryPickPreview> GetCherryPickPreviewAsync(
        string repositoryPath,
        string commitHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies exactly one reviewed commit. <c>expectedHeadHash</c> is the branch tip the
    /// operation was previewed against.
    /// </summary>
    Task<CherryPickResult> CherryPickAsync(
        string repositoryPath,
        string commitHash,
        string expectedHeadHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle the case with no state to report.
    /// </summary>
    Task<CherryPickState?> GetCherryPickStateAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Has the same result type as CherryPickAsync, so both are handled alike.
    /// </summary>
    Task<CherryPickResult> ContinueCherryPickAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Abandons the in-progress cherry-pick.
    /// </summary>
    Task AbortCherryPickAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);
}
