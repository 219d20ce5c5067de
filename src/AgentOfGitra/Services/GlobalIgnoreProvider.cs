/*
 * Builds a temporary Git excludes file from the user's effective excludes file followed by the
 * registry's rules, and returns a scope that holds the path Git should use and deletes the file
 * when disposed. PrepareAsync loads the settings, reads the existing rules, joins them with
 * GlobalIgnoreRules.Combine and writes the result under a fresh unique name. For WSL repositories
 * it first asks the distribution for its home and config directories through wsl.exe. It then
 * resolves Linux paths by text alone and writes into the distribution's home cache through the
 * mapped host path, so Git inside WSL reads the same file by its Linux path.
 */
using System.Diagnostics;
using System.Text;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>Publishes the global registry without exposing or protecting unrelated user files.</summary>
public sealed class GlobalIgnoreProvider(GlobalIgnoreRegistry registry, IGitCliRunner rawGit) : IGitIgnoreProvider
{
    /// <summary>
    /// No BOM is emitted, and throwOnInvalid makes bad bytes read from the existing file, or
    /// unpaired surrogates being encoded, throw instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// hostPath is where this process wrote the file; gitPath is how Git names it, and the two are
    /// equal outside WSL.
    /// </summary>
    private sealed class Scope(string hostPath, string gitPath) : IGitIgnoreScope
    {
        public string GitPath => gitPath;
        public ValueTask DisposeAsync()
        {
            // The file lives only as long as the scope, so the scope must stay undisposed until
            // the Git command using GitPath has finished.
            File.Delete(hostPath); return ValueTask.CompletedTask;
        }
    }

    public async Task<IGitIgnoreScope?> PrepareAsync(string repositoryPath,
        GitCommandEnvironment environment, CancellationToken cancellationToken = default)
    {
        var settings = await registry.LoadAsync(cancellationToken).ConfigureAwait(false);
        // With nothing to add, no file is created and Git keeps using its own configuration
        // unchanged.
        if (settings is null || settings.Rules.Length == 0) return null;
        var location = GitRepositoryLocation.Parse(repositoryPath);
        (string Home, string Config)? wslPaths = location.IsWsl
            ? await ReadWslPathsAsync(location.WslDistribution!, environment, cancellationToken).ConfigureAwait(false)
            : null;
        var existing = await ReadExistingRulesAsync(location, environment, wslPaths, cancellationToken)
            .ConfigureAwait(false);
        var content = GlobalIgnoreRules.Combine(existing, settings.Rules);
        // Example: a WSL home of /home/u gives /home/u/.cache/gitra/ignore-tmp; outside WSL this
        // stays null.
        var linuxDirectory = wslPaths is null
            ? null
            : CombineLinux(wslPaths.Value.Home, ".cache/gitra/ignore-tmp");
        var localDirectory = linuxDirectory is null
            ? Path.Combine(Path.GetTempPath(), "Gitra", "ignore-tmp")
            : GitRepositoryLocation.CreateWsl(location.WslDistribution!, linuxDirectory).CanonicalPath;
        Directory.CreateDirectory(localDirectory);
        // The "N" format gives 32 hex digits, so concurrent calls get distinct names, and
        // FileMode.CreateNew below fails instead of overwriting a file.
        var name = $"ignore-{Guid.NewGuid():N}";
        var hostPath = Path.Combine(localDirectory, name);
        try
        {
            await using var stream = new FileStream(hostPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read,
                4096, FileOptions.Asynchronous);
            var encoded = StrictUtf8.GetBytes(content);
            await stream.WriteAsync(encoded, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The await using stream is declared inside the try block, so it is already closed
            // here and the empty or partial file can be deleted, including after cancellation.
            if (File.Exists(hostPath)) File.Delete(hostPath);
            throw;
        }
        var gitPath = linuxDirectory is null ? hostPath : CombineLinux(linuxDirectory, name);
        return new Scope(hostPath, gitPath);
    }

    /// <summary>Reads the exact effective excludes file. Missing default files represent zero rules.</summary>
    public async Task<string> ReadExistingRulesAsync(string repositoryPath, GitCommandEnvironment environment,
        CancellationToken cancellationToken = default)
    {
        // Resolves the location and WSL paths the same way PrepareAsync does, so callers see
        // exactly the text that would be combined.
        var location = GitRepositoryLocation.Parse(repositoryPath);
        (string Home, string Config)? wslPaths = location.IsWsl
            ? await ReadWslPathsAsync(location.WslDistribution!, environment, cancellationToken).ConfigureAwait(false)
            : null;
        return await ReadExistingRulesAsync(location, environment, wslPaths, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Runs outside the repository lock; Git config can wait for external Git_* locks.</summary>
    private async Task<string> ReadExistingRulesAsync(GitRepositoryLocation location,
        GitCommandEnvironment environment, (string Home, string Config)? wslPaths,
        CancellationToken cancellationToken)
    {
        var configured = await rawGit.RunAsync(location.CanonicalPath,
            ["config", "--path", "--get", "core.excludesFile"], environment: environment,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Exit code 1 means core.excludesFile is not set and falls through to Git's default; any
        // other nonzero code is treated as a real failure.
        if (configured.ExitCode is not 0 and not 1)
            throw new InvalidOperationException("Unable to read Git ignore configuration: " +
                                                configured.StandardError.Trim());
        string actualPath;
        if (location.IsWsl)
        {
            // Only the trailing newline is trimmed, so a path with spaces at either end stays
            // intact; an unset value falls back to <config>/git/ignore.
            var linuxPath = configured.ExitCode == 0
                ? configured.StandardOutput.TrimEnd('\r', '\n')
                : CombineLinux(wslPaths!.Value.Config, "git/ignore");
            if (linuxPath.Length == 0) throw new InvalidOperationException("Git returned an empty excludes file path.");
            // A relative result is placed under GitWorkingPath, for example "ig" becomes <working
            // path>/ig; an absolute one is only normalized.
            linuxPath = linuxPath.StartsWith('/')
                ? NormalizeLinux(linuxPath)
                : CombineLinux(location.GitWorkingPath, linuxPath);
            actualPath = GitRepositoryLocation.CreateWsl(location.WslDistribution!, linuxPath).CanonicalPath;
        }
        else
        {
            // HOME comes from the command's environment first, then this process, then the user
            // profile, so the lookup matches the one Git is run with.
            var home = environment.Variables.TryGetValue("HOME", out var actualHome)
                ? actualHome
                : Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrWhiteSpace(home))
                home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var xdg = environment.Variables.TryGetValue("XDG_CONFIG_HOME", out var actualXdg)
                ? actualXdg
                : Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A relative or blank XDG_CONFIG_HOME is ignored in favour of <home>/.config.
            if (string.IsNullOrWhiteSpace(xdg) || !Path.IsPathFullyQualified(xdg))
                xdg = Path.Combine(home, ".config");
            var configuredPath = configured.ExitCode == 0
                ? configured.StandardOutput.TrimEnd('\r', '\n')
                : Path.Combine(xdg, "git", "ignore");
            if (configuredPath.Length == 0)
                throw new InvalidOperationException("Git returned an empty excludes file path.");
            actualPath = Path.GetFullPath(configuredPath, location.CanonicalPath);
        }

        // A missing file or directory means zero rules; other read errors, including invalid
        // UTF-8, propagate.
        try { return await File.ReadAllTextAsync(actualPath, StrictUtf8, cancellationToken).ConfigureAwait(false); }
        catch (FileNotFoundException) { return string.Empty; }
        catch (DirectoryNotFoundException) { return string.Empty; }
    }

    /// <summary>Uses an argument list rather than a command line; WSL Git itself receives no path arguments.</summary>
    private static async Task<(string Home, string Config)> ReadWslPathsAsync(string distribution,
        GitCommandEnvironment environment, CancellationToken token)
    {
        var info = new ProcessStartInfo("wsl.exe")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        // Runs "env K=V ... sh -c printf" so the shell sees the same variable overrides as the Git
        // command, and prints HOME and XDG_CONFIG_HOME, defaulting to $HOME/.config.
        foreach (var value in new[] { "--distribution", distribution, "--exec", "env" }) info.ArgumentList.Add(value);
        foreach (var variable in environment.Variables)
            info.ArgumentList.Add($"{variable.Key}={variable.Value}");
        foreach (var value in new[] { "sh", "-c", "printf '%s\\n%s\\n' \"$HOME\" \"${XDG_CONFIG_HOME:-$HOME/.config}\"" })
            info.ArgumentList.Add(value);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Unable to start WSL.");
        try
        {
            // Both pipes are drained while waiting for exit, so a full output buffer cannot stall
            // the child process.
            var outputTask = process.StandardOutput.ReadToEndAsync(token);
            var errorTask = process.StandardError.ReadToEndAsync(token);
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            var output = await outputTask.ConfigureAwait(false);
            var error = await errorTask.ConfigureAwait(false);
            if (process.ExitCode != 0)
                throw new InvalidOperationException("Unable to locate WSL Git settings: " + error.Trim());
            // TrimEntries also strips any \r; both lines must be absolute paths.
            var fields = output.Split('\n', StringSplitOptions.TrimEntries);
            if (fields.Length < 2 || !fields[0].StartsWith('/') || !fields[1].StartsWith('/'))
                throw new InvalidOperationException("WSL returned invalid home or configuration paths.");
            return (NormalizeLinux(fields[0]), NormalizeLinux(fields[1]));
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree so wsl.exe leaves no children running after
            // cancellation.
            if (!process.HasExited) process.Kill(true);
            throw;
        }
    }

    /// <summary>
    /// Example: "/home/u/" and ".cache/x" give "/home/u/.cache/x".
    /// </summary>
    private static string CombineLinux(string left, string right) => NormalizeLinux(left.TrimEnd('/') + "/" + right);

    /// <summary>Lexical normalization only; '..' is rejected because WSL symlinks make it ambiguous.</summary>
    private static string NormalizeLinux(string path)
    {
        if (!path.StartsWith('/')) throw new InvalidOperationException("A Linux path must be absolute.");
        var parts = new List<string>();
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..") throw new InvalidOperationException("Git ignore paths containing '..' are not supported for WSL.");
            parts.Add(part);
        }
        // Example: "/a//./b/" becomes "/a/b", and "/" stays "/".
        return "/" + string.Join('/', parts);
    }
}
