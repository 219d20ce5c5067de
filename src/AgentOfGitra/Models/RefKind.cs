/*
 * Kinds of Git reference: HEAD, a local or remote branch, or a tag.
 */
namespace AgentOfGitra.Models;

public enum RefKind
{
    Head,
    LocalBranch,
    RemoteBranch,
    Tag
}
