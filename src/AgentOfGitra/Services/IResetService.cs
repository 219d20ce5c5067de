/*
 * Previews a reset to a selected commit, then resets with a mode, the expected HEAD hash, and
 * separate confirmations for rewriting published commits and discarding changes.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface IResetService
{
    Task<ResetPreview> GetResetPreviewAsync(
        string repositoryPath,
        string selectedCommitHash,
        CancellationToken cancellationToken = default);

    Task ResetAsync(
        string repositoryPath,
        ResetMode mode,
        string selectedCommitHash,
        string expectedHeadHash,
        bool confirmPublishedRewrite,
        bool confirmDiscardChanges,
        CancellationToken cancellationToken = default);
}
