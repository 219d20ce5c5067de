using AgentOfGitra.Models;
using AgentOfGitra.Services;

namespace AgentOfGitra.Tests;

public sealed class GitLayerTests
{
    [Fact]
    public async Task Runner_reports_exit_code_error_and_every_command_in_its_log()
    {
        using var repository = TestRepository.Create();
        var runner = new GitCliRunner();
        var log = new List<GitCommandLogEntry>();
        runner.CommandCompleted += (_, entry) => log.Add(entry);

        var failed = await runner.RunAsync(repository.Path, ["rev-parse", "--verify", "no-such-ref"]);
        var hashed = await runner.RunAsync(repository.Path, ["hash-object", "--stdin"], standardInput: "hello\n");
        var bytes = await runner.RunAsync(repository.Path, ["hash-object", "--stdin"], standardInput: "hello\n"u8.ToArray(), captureOutputBytes: true);

        Assert.False(failed.IsSuccess);
        Assert.Equal(128, failed.ExitCode);
        Assert.Contains("Needed a single revision", failed.StandardError);
        Assert.Equal("ce013625030ba8dba906f756967f9e9ca394464a", hashed.StandardOutput.Trim());
        Assert.Equal(hashed.StandardOutput, System.Text.Encoding.UTF8.GetString(bytes.StandardOutputBytes!));
        Assert.Equal(3, log.Count);
        Assert.Equal(128, log[0].ExitCode);
        Assert.Equal("git rev-parse --verify no-such-ref", log[0].CommandText);
        Assert.False(runner.HasPendingCommands);
    }

    [Fact]
    public async Task Runner_kills_a_command_on_timeout_or_cancel_and_logs_it_as_canceled()
    {
        using var repository = TestRepository.Create();
        var runner = new GitCliRunner();
        var log = new List<GitCommandLogEntry>();
        runner.CommandCompleted += (_, entry) => log.Add(entry);
        string[] slow = ["-c", "alias.wait=!sleep 30", "wait"];

        var timedOut = await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            runner.RunAsync(repository.Path, slow, TimeSpan.FromMilliseconds(300)));
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var started = DateTime.UtcNow;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            runner.RunAsync(repository.Path, slow, cancellationToken: cancel.Token));

        Assert.Contains("timed out", timedOut.Message);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
        Assert.All(log, entry => Assert.True(entry.WasCanceled));
        Assert.Equal(2, log.Count);
    }

    [Fact]
    public async Task Status_parser_reads_real_porcelain_output()
    {
        using var origin = TestRepository.Create();
        origin.Commit("base.txt", "base\n", "base");
        origin.Commit("rename-me.txt", "rename me\n", "rename source");
        origin.Commit("conflict.txt", "start\n", "conflict base");
        using var repository = origin.Clone();
        origin.Commit("remote.txt", "remote\n", "remote change");
        repository.Git("fetch", "-q");
        repository.Git("checkout", "-q", "-b", "other");
        repository.Commit("conflict.txt", "other\n", "other side");
        repository.Git("checkout", "-q", "main");
        repository.Commit("conflict.txt", "main\n", "main side");
        Assert.ThrowsAny<InvalidOperationException>(() => repository.Git("merge", "other"));
        repository.Write("staged.txt", "new\n");
        repository.Git("add", "staged.txt");
        repository.Write("base.txt", "modified\n");
        repository.Git("mv", "rename-me.txt", "renamed file.txt");
        repository.Write("dir/untracked.txt", "untracked\n");

        var output = TestRepository.Run(repository.Path, "status", "--porcelain=v2", "--branch", "--untracked-files=all", "-z");
        var status = GitStatusParser.Parse(output);
        var files = GitStatusParser.ParseChangedFiles(output).ToDictionary(file => file.Path);

        Assert.Equal("main", status.Branch);
        Assert.Equal("origin/main", status.Upstream);
        Assert.Equal((1, 1), (status.Ahead, status.Behind));
        Assert.True(status.HasConflicts);
        Assert.Equal(5, status.ChangedFiles);
        Assert.True(files["conflict.txt"].IsConflict);
        Assert.Equal(new FileStatus('A', '.'), files["staged.txt"].Status);
        Assert.Equal(new FileStatus('.', 'M'), files["base.txt"].Status);
        Assert.Equal('R', files["renamed file.txt"].Status.Index);
        Assert.True(files["dir/untracked.txt"].IsUntracked);
    }

    [Fact]
    public void Repository_location_reads_local_and_wsl_paths_and_refuses_bad_ones()
    {
        var local = GitRepositoryLocation.Parse(Path.GetTempPath());
        var wsl = GitRepositoryLocation.Parse(@"\\wsl$\Ubuntu\home\me\repo\");
        var created = GitRepositoryLocation.CreateWsl("Ubuntu", "/home/me/repo");

        Assert.False(local.IsWsl);
        Assert.Equal(local.CanonicalPath, local.GitWorkingPath);
        Assert.False(local.CanonicalPath.EndsWith('/'));
        Assert.True(wsl.IsWsl);
        Assert.Equal("Ubuntu", wsl.WslDistribution);
        Assert.Equal("/home/me/repo", wsl.GitWorkingPath);
        Assert.Equal(@"\\wsl.localhost\Ubuntu\home\me\repo", wsl.CanonicalPath);
        Assert.Equal(wsl.CanonicalPath, created.CanonicalPath);
        Assert.Throws<ArgumentException>(() => GitRepositoryLocation.Parse("relative/path"));
        Assert.Throws<ArgumentException>(() => GitRepositoryLocation.Parse(" "));
        Assert.Throws<ArgumentException>(() => GitRepositoryLocation.CreateWsl("Ubuntu", "/home/../etc"));
    }

    [Fact]
    public async Task Working_tree_service_stages_and_commits_a_file_on_the_runner()
    {
        using var repository = TestRepository.Create();
        repository.Commit("readme.txt", "one\n", "first");
        repository.Write("readme.txt", "two\n");
        var service = new WorkingTreeService(new GitCliRunner());

        await service.StageAsync(repository.Path, "readme.txt");
        var staged = await service.GetSnapshotAsync(repository.Path);
        await service.CommitAsync(repository.Path, "second");
        var after = await service.GetSnapshotAsync(repository.Path);

        Assert.True(Assert.Single(staged.ChangedFiles).Status.HasStagedChanges);
        Assert.Empty(after.ChangedFiles);
        Assert.Equal("second", repository.Git("log", "-1", "--format=%s").Trim());
    }
}
