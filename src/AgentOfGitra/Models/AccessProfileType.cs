/*
 * These are the kinds of access an AccessProfile can carry in its Type field.
 */
namespace AgentOfGitra.Models;

public enum AccessProfileType
{
    Default,
    SshKey,
    SshAgent,
    Https
}
