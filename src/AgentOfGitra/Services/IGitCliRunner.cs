/*
 * Declares how services run git in a repository folder and get a result back, with optional
 * timeout, environment, priority, progress reporting, standard input and raw output bytes, plus a
 * completion event.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Runs the git executable for one repository.
/// </summary>
public interface IGitCliRunner
{
    bool HasPendingCommands { get; }

    event EventHandler<GitCommandLogEntry>? CommandCompleted;

    Task<GitCommandResult> RunAsync(
        string repositoryPath,
        IReadOnlyList<string> arguments,
        TimeSpan? timeout = null,
        GitCommandEnvironment? environment = null,
        CancellationToken cancellationToken = default,
        GitCommandPriority priority = GitCommandPriority.Foreground,
        IProgress<string>? progress = null,
        GitStandardInput? standardInput = null,
        bool captureOutputBytes = false);
}
