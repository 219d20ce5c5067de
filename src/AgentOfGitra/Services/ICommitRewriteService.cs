/*
 * Amends the HEAD commit. AmendAsync takes the expected HEAD hash, a new message and a
 * published-rewrite confirmation, and it returns an AmendPreview like the preview method does.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface ICommitRewriteService
{
    Task<AmendPreview> GetAmendPreviewAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default);

    Task<AmendPreview> AmendAsync(
        string repositoryPath,
        string expectedHeadHash,
        string newMessage,
        bool confirmPublishedRewrite,
        CancellationToken cancellationToken = default);
}
