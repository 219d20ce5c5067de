/*
 * Describes how Git reaches a remote as an immutable record holding an id, display name and type,
 * plus optional SSH key path, SSH options and WSL distribution.
 */
namespace AgentOfGitra.Models;

public sealed record AccessProfile(string Id, string Name, AccessProfileType Type, string? SshKeyPath = null,
    string? SshOptions = null, string? WslDistribution = null)
{
    /// <summary>
    /// These three shared presets differ only in id, name and type, and they leave every optional
    /// field null.
    /// </summary>
    public static AccessProfile Default { get; } = new("default", "Default Git config",
        AccessProfileType.Default);

    public static AccessProfile SshAgent { get; } = new("ssh-agent", "System SSH agent",
        AccessProfileType.SshAgent);

    public static AccessProfile Https { get; } = new("https", "System HTTPS credentials",
        AccessProfileType.Https);
}
