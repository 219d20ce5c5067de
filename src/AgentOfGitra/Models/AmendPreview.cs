/*
 * Carries what an amend would affect, and turns the published flag into a warning message.
 */
namespace AgentOfGitra.Models;

public sealed record AmendPreview(string HeadHash, string ShortHash, string CurrentMessage,
    bool HasStagedChanges, bool IsPublished, string Upstream)
{
    public string Warning
    {
        get
        {
            // Upstream is only used in the published message, so an unpublished HEAD always gets
            // the generic text.
            if (!IsPublished)
                return "Amending replaces the current HEAD commit with a new commit.";
            return $"HEAD is already reachable from {Upstream}. Amending it rewrites published history and may require force push.";
        }
    }
}
