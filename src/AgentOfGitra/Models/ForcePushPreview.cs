/*
 * Carries the branch, remote target and expected remote hash for a force push.
 */
namespace AgentOfGitra.Models;

public sealed record ForcePushPreview(
    string Branch,
    string Remote,
    string RemoteRef,
    string ExpectedHash);
