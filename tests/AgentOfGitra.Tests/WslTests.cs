/*
 * Tests the WSL service and git-over-WSL against the wsl.exe in the stubs folder, which the static
 * constructor puts first on PATH. The variable WSL_STUB_DISTRIBUTIONS sets which distributions
 * that wsl.exe reports, and both tests change this process-wide value.
 */
using AgentOfGitra.Services;

namespace AgentOfGitra.Tests;

/// <summary>The program's WSL code, run against the wsl.exe stand-in in stubs/.</summary>
public sealed class WslTests
{
    static WslTests()
    {
        // Climbs five levels up from the test output directory to reach the stubs folder.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
        // Prepends the folder only if PATH lacks it, using the Unix ':' separator.
        if (!Environment.GetEnvironmentVariable("PATH")!.Contains(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// isWindows: true forces the Windows path, so wsl.exe is called on any host.
    /// </summary>
    private static WslService WindowsWslService() => new(new WslCommandRunner(), isWindows: true);

    [Fact]
    public async Task Lists_the_distributions_and_turns_a_failing_wsl_into_an_error_or_a_warning()
    {
        Environment.SetEnvironmentVariable("WSL_STUB_DISTRIBUTIONS", "Ubuntu Debian");
        var listed = await WindowsWslService().GetDistributionsAsync();
        var found = await OptionalWslDiscovery.FindAsync(WindowsWslService(), CancellationToken.None);
        // With the variable cleared, wsl.exe reports no distributions, which drives the error and
        // warning cases.
        Environment.SetEnvironmentVariable("WSL_STUB_DISTRIBUTIONS", null);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsWslService().GetDistributionsAsync());
        var warned = await OptionalWslDiscovery.FindAsync(WindowsWslService(), CancellationToken.None);

        // The list comes back sorted, though the variable gave "Ubuntu Debian".
        Assert.Equal(["Debian", "Ubuntu"], listed);
        Assert.Equal(listed, found.Distributions);
        Assert.Null(found.Warning);
        Assert.Equal("Windows Subsystem for Linux has no installed distributions.", error.Message);
        Assert.Empty(warned.Distributions);
        Assert.Contains(error.Message, warned.Warning);
        Assert.Empty(await new WslService().GetDistributionsAsync());
    }

    [Fact]
    public async Task A_git_command_for_a_wsl_repository_runs_through_wsl_exe()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Write("a.txt", "two\n");
        Environment.SetEnvironmentVariable("WSL_STUB_DISTRIBUTIONS", "Ubuntu");
        var location = GitRepositoryLocation.CreateWsl("Ubuntu", repository.Path);
        var runner = new GitCliRunner();
        var log = new List<AgentOfGitra.Models.GitCommandLogEntry>();
        runner.CommandCompleted += (_, entry) => log.Add(entry);

        var snapshot = await new WorkingTreeService(runner).GetSnapshotAsync(location.CanonicalPath);
        // Switching to Debian leaves the Ubuntu repository unreachable, so the status below fails.
        Environment.SetEnvironmentVariable("WSL_STUB_DISTRIBUTIONS", "Debian");
        var elsewhere = await runner.RunAsync(location.CanonicalPath, ["status"]);

        Assert.Equal("main", snapshot.Status.Branch);
        Assert.Equal("a.txt", Assert.Single(snapshot.ChangedFiles).Path);
        // A repository path such as /tmp/r becomes \\wsl.localhost\Ubuntu\tmp\r.
        Assert.Equal(@"\\wsl.localhost\Ubuntu" + repository.Path.Replace('/', '\\'), log[0].RepositoryPath);
        Assert.False(elsewhere.IsSuccess);
    }
}
