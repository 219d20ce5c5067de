/*
 * Runs one git process per call and returns its exit code, its stdout decoded as UTF-8 and its
 * stderr text. A local repository runs git directly in its folder; a WSL repository runs git
 * through wsl.exe at its Linux path. Stdout and stderr are drained concurrently while stdin is
 * written. A pending counter and the CommandCompleted event bracket every call, and the event
 * fires in the finally block whether the call succeeds, fails or is canceled. An optional ignore
 * provider can put a core.excludesFile setting in front of the caller's arguments.
 */
using System.Diagnostics;
using System.Text;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Starts git (through wsl.exe for a WSL repository) in the repository folder and reports every command it ran.
/// </summary>
public sealed class GitCliRunner(IGitIgnoreProvider? ignoreProvider = null) : IGitCliRunner
{
    private static readonly UTF8Encoding Utf8 = new(false);
    /// <summary>
    /// Number of commands in flight. It changes only through Interlocked, so overlapping calls from
    /// different threads keep it exact.
    /// </summary>
    private int _pending;

    public bool HasPendingCommands => Volatile.Read(ref _pending) > 0;

    public event EventHandler<GitCommandLogEntry>? CommandCompleted;

    public async Task<GitCommandResult> RunAsync(
        string repositoryPath,
        IReadOnlyList<string> arguments,
        TimeSpan? timeout = null,
        GitCommandEnvironment? environment = null,
        CancellationToken cancellationToken = default,
        GitCommandPriority priority = GitCommandPriority.Foreground,
        IProgress<string>? progress = null,
        GitStandardInput? standardInput = null,
        bool captureOutputBytes = false)
    {
        environment ??= GitCommandEnvironment.Empty;
        var location = GitRepositoryLocation.Parse(repositoryPath);
        var startedAt = DateTimeOffset.Now;
        var watch = Stopwatch.StartNew();
        int? exitCode = null;
        var error = string.Empty;
        var canceled = false;
        // The count rises before the try block, so the finally block decrements it even when
        // ignore preparation or process start throws.
        Interlocked.Increment(ref _pending);
        try
        {
            // The prepared ignore file is disposed only when the method exits, so its path stays
            // usable for the whole run.
            await using var ignore = ignoreProvider is null
                ? null
                : await ignoreProvider.PrepareAsync(location.CanonicalPath, environment, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<string> gitArguments = ignore is null
                ? arguments
                : ["-c", "core.excludesFile=" + ignore.GitPath, .. arguments];
            using var process = Process.Start(CreateStartInfo(location, gitArguments, environment))
                ?? throw new InvalidOperationException("Unable to start git.");
            // Links the caller's token with the optional timeout, so either one cancels the reads,
            // the stdin write and the wait.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (timeout is { } limit) timeoutSource.CancelAfter(limit);
            var token = timeoutSource.Token;
            try
            {
                // Both readers start before stdin is written. Writing a large input while nothing
                // drains stdout could stall once git's output pipe fills.
                var outputTask = ReadOutputAsync(process.StandardOutput.BaseStream, token);
                var errorTask = ReadErrorAsync(process.StandardError, progress, token);
                try
                {
                    if (standardInput is not null)
                        await process.StandardInput.BaseStream.WriteAsync(standardInput.Bytes, token).ConfigureAwait(false);
                    // Stdin is closed even when there is no input, so a git command that reads
                    // stdin sees end of input instead of waiting.
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // git stopped reading early; its exit code and error output tell why.
                }
                // The reader tasks are awaited after exit; they complete when git closes its ends
                // of the pipes.
                await process.WaitForExitAsync(token).ConfigureAwait(false);
                var output = await outputTask.ConfigureAwait(false);
                error = await errorTask.ConfigureAwait(false);
                exitCode = process.ExitCode;
                // Raw stdout bytes are returned only when captureOutputBytes is set, for content
                // that should not go through text decoding.
                return new GitCommandResult(process.ExitCode, Utf8.GetString(output), error, captureOutputBytes ? output : null);
            }
            catch (OperationCanceledException exception)
            {
                canceled = true;
                // Kill(true) ends the whole process tree, including children that git started.
                if (!process.HasExited) process.Kill(true);
                // Only a timeout is rethrown with a message naming the first two caller arguments
                // and the limit. For example, fetch origin with a 30-second limit gives "git fetch
                // origin timed out after 30 seconds." Cancellation by the caller rethrows
                // unchanged.
                if (!cancellationToken.IsCancellationRequested && timeoutSource.IsCancellationRequested)
                    throw new OperationCanceledException($"git {string.Join(' ', arguments.Take(2))} timed out after {timeout!.Value.TotalSeconds:0} seconds.", exception);
                throw;
            }
        }
        finally
        {
            Interlocked.Decrement(ref _pending);
            // The log entry carries the caller's arguments without the injected ignore setting,
            // and a null exit code when the process never finished.
            CommandCompleted?.Invoke(this, new GitCommandLogEntry(startedAt, location.CanonicalPath, arguments, exitCode,
                watch.Elapsed, error, canceled));
        }
    }

    private static ProcessStartInfo CreateStartInfo(GitRepositoryLocation location, IReadOnlyList<string> arguments,
        GitCommandEnvironment environment)
    {
        // For a local repository, the variables go into the process environment and the repository
        // folder becomes the working directory.
        var info = new ProcessStartInfo(location.IsWsl ? "wsl.exe" : environment.Executable)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true, StandardErrorEncoding = Utf8
        };
        if (location.IsWsl)
        {
            // For example, \\wsl.localhost\Ubuntu\home\me\repo becomes wsl.exe --distribution
            // Ubuntu --exec env NAME=value git -C /home/me/repo, followed by git's own arguments.
            foreach (var value in new[] { "--distribution", location.WslDistribution!, "--exec", "env" }) info.ArgumentList.Add(value);
            foreach (var variable in environment.Variables) info.ArgumentList.Add($"{variable.Key}={variable.Value}");
            foreach (var value in new[] { environment.Executable, "-C", location.GitWorkingPath }) info.ArgumentList.Add(value);
        }
        else
        {
            info.WorkingDirectory = location.CanonicalPath;
            foreach (var variable in environment.Variables) info.Environment[variable.Key] = variable.Value;
        }
        // Arguments are added one at a time to ArgumentList, and with UseShellExecute off no shell
        // interprets them.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return info;
    }

    private static async Task<byte[]> ReadOutputAsync(Stream stream, CancellationToken token)
    {
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, token).ConfigureAwait(false);
        return buffer.ToArray();
    }

    /// <summary>
    /// ReadLineAsync also ends a line at a carriage return, so git's in-place progress updates
    /// reach progress as separate lines. The returned text joins the lines with newlines.
    /// </summary>
    private static async Task<string> ReadErrorAsync(StreamReader reader, IProgress<string>? progress, CancellationToken token)
    {
        var text = new StringBuilder();
        while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } line)
        {
            text.Append(line).Append('\n');
            progress?.Report(line);
        }
        return text.ToString();
    }
}
