/*
 * Turns an access profile into git's environment. Only an SSH-key profile with a non-empty key
 * path adds a variable: GIT_SSH_COMMAND, which runs ssh with that key, IdentitiesOnly=yes and any
 * extra options. WSL repositories use ssh.exe.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Builds the git environment that an access profile asks for.
/// </summary>
public sealed class GitExecutionEnvironment
{
    public GitCommandEnvironment Create(AccessProfile? profile, string repositoryPath)
    {
        var variables = new Dictionary<string, string>(StringComparer.Ordinal);
        if (profile is { Type: AccessProfileType.SshKey, SshKeyPath: { Length: > 0 } keyPath })
        {
            var ssh = GitRepositoryLocation.Parse(repositoryPath).IsWsl ? "ssh.exe" : "ssh";
            // Double quotes in the key path are backslash-escaped so the path stays one quoted
            // argument.
            var command = $"{ssh} -i \"{keyPath.Replace("\"", "\\\"")}\" -o IdentitiesOnly=yes";
            if (!string.IsNullOrWhiteSpace(profile.SshOptions)) command += " " + profile.SshOptions.Trim();
            variables["GIT_SSH_COMMAND"] = command;
        }
        return new GitCommandEnvironment("git", variables);
    }
}
