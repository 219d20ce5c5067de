/*
 * Lists WSL distributions by running the wsl command through a replaceable runner and parsing what
 * it prints, and builds two best-effort checks on that list. GetDistributionsAsync is the one path
 * that lists: it returns nothing off Windows, turns a nonzero exit into InvalidOperationException
 * and passes standard output to ParseDistributions. Both Ensure methods call it with no
 * cancellation token and swallow that exception, so a failed listing ends them quietly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AgentOfGitra.Services;

public sealed class WslService : IWslService
{
    private readonly IWslCommandRunner _runner;
    private readonly bool _isWindows;

    public WslService() : this(new WslCommandRunner(), OperatingSystem.IsWindows())
    {
    }

    /// <summary>
    /// The runner and platform flag can be injected here; isWindows defaults to true, so the wsl
    /// code path runs unless a caller passes false.
    /// </summary>
    internal WslService(IWslCommandRunner runner, bool isWindows = true)
    {
        _runner = runner;
        _isWindows = isWindows;
    }

    public async Task<IReadOnlyList<string>> GetDistributionsAsync(CancellationToken cancellationToken = default)
    {
        // The token is checked before the platform test, so a cancelled token throws even off
        // Windows.
        cancellationToken.ThrowIfCancellationRequested();
        if (!_isWindows)
            return [];

        // `wsl --list --quiet` emits one distribution name per line.
        var result = await _runner.RunAsync(
            ["--list", "--quiet"], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            var detail = result.StandardError.Trim();
            throw new InvalidOperationException(string.IsNullOrEmpty(detail)
                ? "Unable to enumerate WSL distributions."
                : detail);
        }
        return ParseDistributions(result.StandardOutput);
    }

    /// <summary>Checks that the distributions can be listed; off Windows, or when WSL is missing, it does nothing.</summary>
    public async Task EnsureMultipleDistributionsAsync()
    {
        try { await GetDistributionsAsync().ConfigureAwait(false); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Checks that each distribution can run git, which WSL repositories need; failures are left to the git commands.</summary>
    public async Task EnsureAgentOfGitraRepositoryAsync()
    {
        try
        {
            foreach (var distribution in await GetDistributionsAsync().ConfigureAwait(false))
                await _runner.RunAsync(["--distribution", distribution, "--exec", "git", "--version"]).ConfigureAwait(false);
        }
        catch (InvalidOperationException) { }
    }

    internal static IReadOnlyList<string> ParseDistributions(string output) =>
        output.Split(['\r', '\n', '\uFEFF'], StringSplitOptions.RemoveEmptyEntries)
            .Select(distribution => distribution.Trim())
            .Where(distribution => distribution.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(distribution => distribution, StringComparer.OrdinalIgnoreCase)
            .ToList();
}
