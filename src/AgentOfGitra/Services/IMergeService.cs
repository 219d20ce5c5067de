using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Local branch merges. There is deliberately no push here; publishing what a merge produced
/// is a separate, explicit step.
/// </summary>
public interface IMergeService
{
    /// <summary>
    /// Builds the preview for one reviewed merge target.
    /// </summary>
    Task<MergePreview> GetMergePreviewAsync(
        string repositoryPath,
        string targetBranch,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies one reviewed merge. A conflict or a stop is a normal <see cref="MergeResult"/> outcome,
    /// not an exception, so the caller can switch to resolution or the paused panel.
    /// </summary>
    Task<MergeResult> MergeAsync(
        string repositoryPath,
        string targetBranch,
        string expectedCurrentBranch,
        string expectedHeadHash,
        string expectedTargetHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so there may be no merge state to report.
    /// </summary>
    Task<MergeState?> GetMergeStateAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a MergeResult, so continuing can again end in conflicts or a pause.
    /// </summary>
    Task<MergeResult> ContinueMergeAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns no result; it abandons the in-progress merge.
    /// </summary>
    Task AbortMergeAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);
}
