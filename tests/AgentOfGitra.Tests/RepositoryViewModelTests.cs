/*
 * Tests RepositoryViewModel on its own, outside any window, over real temporary repositories and
 * the GitCliRunner-backed workspace service; one test does the same for MainWindowViewModel.
 * Results are checked through the view model's collections and flags after RefreshAsync or a
 * command, and through git run directly on the repository.
 */
using AgentOfGitra.Models;
using Avalonia.Headless.XUnit;
using AgentOfGitra.Services;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Tests;

public sealed class RepositoryViewModelTests
{
    /// <summary>
    /// Gives each view model its own access-profile file in a fresh temp folder, so saved remote
    /// profiles do not carry over between tests; with no store passed, no profiles exist.
    /// </summary>
    private static RepositoryViewModel Create(string path, AccessProfileStore? store = null) =>
        new(new RepositoryEntry(path, Path.GetFileName(path)), RepositoryServiceComposition.CreateWorkspace(new GitCliRunner()),
            new AccessProfileRegistry(Path.Combine(Directory.CreateTempSubdirectory("gitra-profiles-").FullName, "access-profiles.json")),
            store ?? new AccessProfileStore([], []));

    /// <summary>
    /// Polls up to 200 times with 50 ms pauses, about 10 seconds, then asserts once more so that a
    /// timeout fails while the condition is still false.
    /// </summary>
    internal static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task Refresh_fills_the_working_tree_branches_history_stashes_and_the_tab_header()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Git("branch", "topic");
        repository.Write("a.txt", "stashed\n");
        // Stashing the edit returns a.txt to its committed text, so only the untracked b.txt stays
        // as a working-tree change.
        repository.Git("stash", "push", "-q", "-m", "saved");
        repository.Write("b.txt", "new\n");
        using var viewModel = Create(repository.Path);

        await viewModel.RefreshAsync();

        Assert.Equal("b.txt", Assert.Single(viewModel.WorkingTree.UnstagedFiles).Path);
        Assert.Equal(["main", "topic"], viewModel.Branches.Branches.Select(branch => branch.Name));
        // The graph holds just the one real commit; the stash does not appear in it.
        Assert.Equal("first", Assert.Single(viewModel.History.GraphRows).Subject);
        Assert.Single(viewModel.Stashes.Stashes);
        Assert.Equal("main", viewModel.BranchName);
        Assert.True(viewModel.HasUncommittedChanges);
        // No remote is configured, so there is no upstream.
        Assert.Null(viewModel.Upstream);
        Assert.False(viewModel.IsLoading);
    }

    [Fact]
    public async Task A_commit_through_the_working_tree_refreshes_the_history()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Write("a.txt", "two\n");
        repository.Git("add", "a.txt");
        using var viewModel = Create(repository.Path);
        await viewModel.RefreshAsync();

        viewModel.WorkingTree.CommitMessage = "second";
        await viewModel.WorkingTree.CommitCommand.ExecuteAsync(null);

        // The history may update after the command's task completes, hence the polling instead of
        // an immediate read.
        await WaitUntilAsync(() => viewModel.History.GraphRows.Count == 2);
        Assert.Equal("second", viewModel.History.GraphRows[0].Subject);
        Assert.False(viewModel.HasUncommittedChanges);
    }

    [Fact]
    public async Task Fetch_pull_and_push_run_with_the_access_profile_of_the_remote()
    {
        using var bare = TestRepository.Create(bare: true);
        using var seed = bare.Clone();
        seed.Commit("a.txt", "one\n", "first");
        seed.Git("push", "-q", "origin", "main");
        using var repository = bare.Clone();
        // A stand-in ssh on PATH records how git called it, then runs the remote command here.
        var tools = Directory.CreateTempSubdirectory("gitra-ssh-").FullName;
        var log = Path.Combine(tools, "ssh.log");
        // The script appends its arguments to ssh.log, takes the last argument, the remote command
        // git passes, through eval, and runs it with sh -c on this machine, so the clone reaches
        // the bare repository without an ssh server.
        File.WriteAllText(Path.Combine(tools, "ssh"), $"#!/bin/sh\necho \"$@\" >> '{log}'\neval \"last=\\${{$#}}\"\nexec sh -c \"$last\"\n");
        File.SetUnixFileMode(Path.Combine(tools, "ssh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", tools + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The scp-like "localhost:path" form makes git reach origin over ssh, and so through the
        // script.
        repository.Git("remote", "set-url", "origin", "localhost:" + bare.Path);
        var key = new AccessProfile("deploy", "Deploy key", AccessProfileType.SshKey, "/keys/deploy");
        using var viewModel = Create(repository.Path, new AccessProfileStore([key], []));
        await viewModel.RefreshAsync();
        // Binds the key profile to origin; fetch, pull and push below should then hand that key to
        // ssh.
        await viewModel.EditRemoteAsync("origin", "origin", "localhost:" + bare.Path, key, CancellationToken.None);

        var pushed = seed.Commit("a.txt", "two\n", "second");
        seed.Git("push", "-q", "origin", "main");
        await viewModel.FetchCommand.ExecuteAsync(null);
        // The seed pushed one commit after the clone, so after fetching the branch is 1 behind.
        Assert.Equal(1, viewModel.BehindCount);
        await viewModel.PullCommand.ExecuteAsync(null);
        Assert.Equal(pushed, repository.Git("rev-parse", "HEAD").Trim());
        var mine = repository.Commit("b.txt", "mine\n", "mine");
        await viewModel.RefreshAsync();
        await viewModel.PushWithOptionsAsync(viewModel.BranchName, viewModel.Upstream!, null, CancellationToken.None, false);

        Assert.Equal(mine, bare.Git("rev-parse", "main").Trim());
        Assert.Equal("Pushed 'main'.", viewModel.AccessStatus);
        Assert.Equal(key, viewModel.ProfileForRemote("origin"));
        var calls = File.ReadAllLines(log);
        // One ssh call each for fetch, pull and push, each starting with the profile's identity
        // file and IdentitiesOnly=yes.
        Assert.Equal(3, calls.Length);
        Assert.All(calls, call => Assert.StartsWith("-i /keys/deploy -o IdentitiesOnly=yes", call));
    }

    [Fact]
    public async Task A_failed_push_raises_a_user_error()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        // A GUID-named path under the temp folder that is never created, so git cannot reach the
        // remote.
        repository.Git("remote", "add", "origin", Path.Combine(Path.GetTempPath(), "gitra-missing-" + Guid.NewGuid()));
        using var viewModel = Create(repository.Path);
        await viewModel.RefreshAsync();
        (string Title, string Message)? error = null;
        viewModel.UserError += (_, title, message) => error = (title, message);

        await viewModel.PublishBranchAsync("main", "origin", CancellationToken.None, false);

        Assert.Equal("Publish failed", error?.Title);
        Assert.Contains("does not appear to be a git repository", error?.Message);
        // The failure is reported through UserError and leaves the running flag cleared.
        Assert.False(viewModel.IsOperationRunning);
    }

    // The main view model posts its command log to Avalonia's UI thread, so it runs on the headless one.
    [AvaloniaFact]
    public async Task The_main_view_model_loads_saved_repositories_as_tabs_with_their_state()
    {
        using var first = TestRepository.Create();
        first.Commit("a.txt", "one\n", "first");
        using var second = TestRepository.Create();
        second.Commit("a.txt", "one\n", "first");
        second.Git("checkout", "-q", "-b", "work");
        second.Write("a.txt", "changed\n");
        var settings = Directory.CreateTempSubdirectory("gitra-main-").FullName;
        var registry = new RepositoryRegistry(Path.Combine(settings, "repositories.json"));
        // Saved in this order, the entries come back as tabs in the same order with their own
        // names.
        await registry.SaveAsync([new RepositoryEntry(first.Path, "first"), new RepositoryEntry(second.Path, "second")]);
        var git = new GitCliRunner();
        using var main = new MainWindowViewModel(registry, new AccessProfileRegistry(Path.Combine(settings, "access-profiles.json")),
            RepositoryServiceComposition.CreateWorkspace(git), git, new WorkspaceRegistry(Path.Combine(settings, "workspaces.json")));

        await main.LoadAsync();

        Assert.Equal(["first", "second"], main.Repositories.Select(repository => repository.Name));
        Assert.Equal(["main", "work"], main.Repositories.Select(repository => repository.BranchName));
        // Only the second repository has an edited a.txt.
        Assert.Equal([false, true], main.Repositories.Select(repository => repository.HasUncommittedChanges));
        // Loading writes the workspaces file, though only the repository registry was saved
        // beforehand.
        Assert.True(File.Exists(Path.Combine(settings, "workspaces.json")));
    }
}
