/*
 * Runs the jobs of RepositoryWorkspaceService, built the same way the program builds it, against
 * throwaway git repositories: staging and discarding, commits and amends, stashes, reset,
 * cherry-pick, conflicts, history, branches, merge, rebase, commit rewriting and remote transfers.
 * Operations that rewrite history first take a preview and pass its head hash, or the preview
 * itself, back in; the tests show that a stale preview is refused with InvalidOperationException.
 * Outcomes are checked through a fresh snapshot or by running git directly on the repository.
 */
using AgentOfGitra.Models;
using AgentOfGitra.Services;

namespace AgentOfGitra.Tests;

/// <summary>Each job through <see cref="RepositoryWorkspaceService"/> as the program composes it.</summary>
public sealed class ServiceJobTests
{
    internal static RepositoryWorkspaceService CreateWorkspace() =>
        RepositoryServiceComposition.CreateWorkspace(new GitCliRunner());

    /// <summary>
    /// Takes a new snapshot on every call, so the status reflects the latest operation; Single
    /// throws when the file is not among the changes.
    /// </summary>
    private static async Task<ChangedFile> FileAsync(RepositoryWorkspaceService workspace, string path, string file) =>
        (await workspace.GetSnapshotAsync(path)).ChangedFiles.Single(item => item.Path == file);

    [Fact]
    public async Task Stage_and_unstage_a_file_a_hunk_and_selected_lines()
    {
        using var repository = TestRepository.Create();
        var lines = Enumerable.Range(1, 30).Select(i => $"line {i}").ToList();
        repository.Commit("a.txt", string.Join('\n', lines) + "\n", "first");
        lines[1] = "changed 2";
        lines[27] = "changed 28";
        repository.Write("a.txt", string.Join('\n', lines) + "\n");
        repository.Write("b.txt", "new\n");
        var workspace = CreateWorkspace();

        await workspace.StageAsync(repository.Path, "b.txt");
        Assert.True((await FileAsync(workspace, repository.Path, "b.txt")).Status.HasStagedChanges);
        await workspace.UnstageAsync(repository.Path, "b.txt");
        Assert.True((await FileAsync(workspace, repository.Path, "b.txt")).IsUntracked);

        var hunks = await workspace.GetHunksAsync(repository.Path, await FileAsync(workspace, repository.Path, "a.txt"));
        Assert.Equal(2, hunks.Count);
        await workspace.StageHunkAsync(repository.Path, hunks[1]);
        Assert.Contains("+changed 28", repository.Git("diff", "--cached"));
        Assert.DoesNotContain("changed 2\n", repository.Git("diff", "--cached"));
        // Hunks are read again because staging changed them, and the staged one is picked by
        // IsStaged.
        var staged = (await workspace.GetHunksAsync(repository.Path, await FileAsync(workspace, repository.Path, "a.txt"))).Single(h => h.IsStaged);
        await workspace.UnstageHunkAsync(repository.Path, staged);
        Assert.Empty(repository.Git("diff", "--cached"));

        var first = (await workspace.GetHunksAsync(repository.Path, await FileAsync(workspace, repository.Path, "a.txt")))[0];
        var added = first.Lines.Select((line, index) => (line, index)).Single(item => item.line.Kind == DiffLineKind.Added).index;
        await workspace.StageLinesAsync(repository.Path, first, new HashSet<int> { added });
        var cached = repository.Git("diff", "--cached");
        Assert.Contains("+changed 2", cached);
        Assert.Contains(" line 2", cached); // the removed line stays as context
        var stagedFirst = (await workspace.GetHunksAsync(repository.Path, await FileAsync(workspace, repository.Path, "a.txt"))).First(h => h.IsStaged);
        // The same selection on the staged side: taking the added line out of the index leaves
        // nothing cached.
        var stagedAdded = stagedFirst.Lines.Select((line, index) => (line, index)).Single(item => item.line.Kind == DiffLineKind.Added).index;
        await workspace.UnstageLinesAsync(repository.Path, stagedFirst, new HashSet<int> { stagedAdded });
        Assert.Empty(repository.Git("diff", "--cached"));

        // A new file's hunk stages its exact content: Windows line endings and no final newline.
        repository.Write("crlf.txt", "one\r\ntwo");
        await workspace.StageHunkAsync(repository.Path, (await workspace.GetHunksAsync(repository.Path, await FileAsync(workspace, repository.Path, "crlf.txt"))).Single());
        // git show with ":path" prints the index copy, which must match the written bytes exactly.
        Assert.Equal("one\r\ntwo", repository.Git("show", ":crlf.txt"));
    }

    [Fact]
    public async Task Discard_ignore_commit_and_amend()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Write("a.txt", "changed\n");
        repository.Write("temp.log", "x\n");
        var workspace = CreateWorkspace();

        // Discard takes the ChangedFile from a snapshot rather than a bare path.
        await workspace.DiscardAsync(repository.Path, await FileAsync(workspace, repository.Path, "a.txt"));
        await workspace.IgnoreAsync(repository.Path, "temp.log", false);
        Assert.Equal("one\n", repository.Read("a.txt"));
        // The entry is anchored with a leading slash, so only temp.log at the repository root is
        // ignored.
        Assert.Equal("/temp.log\n", repository.Read(".gitignore"));
        Assert.DoesNotContain((await workspace.GetSnapshotAsync(repository.Path)).ChangedFiles, file => file.Path == "temp.log");

        // A message of only spaces is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.CommitAsync(repository.Path, "   "));
        await workspace.StageAsync(repository.Path, ".gitignore");
        await workspace.CommitAsync(repository.Path, "ignore logs");
        // The preview's HeadHash is the commit that the amends below expect HEAD to be.
        var preview = await workspace.GetAmendPreviewAsync(repository.Path);
        repository.Write("new.txt", "untracked\n");
        await Assert.ThrowsAsync<InvalidOperationException>(() => // an untracked file is nothing staged to amend with
            workspace.AmendAsync(repository.Path, preview.HeadHash, "ignore logs", false));
        // Unlike the refused call, this one changes the message, which is enough to amend with
        // nothing staged.
        var amended = await workspace.AmendAsync(repository.Path, preview.HeadHash, "Ignore log files", false);

        Assert.Equal("Ignore log files", amended.CurrentMessage.Trim());
        // Two commits, "first" and the amended one: the amend replaced the commit instead of
        // adding a third.
        Assert.Equal("2", repository.Git("rev-list", "--count", "HEAD").Trim());
        // HEAD has moved since the preview, so its HeadHash no longer matches and the amend is
        // refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            workspace.AmendAsync(repository.Path, preview.HeadHash, "stale", false));
    }

    [Fact]
    public async Task Stash_create_with_and_without_untracked_then_pop_and_drop()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Write("a.txt", "two\n");
        repository.Write("new.txt", "untracked\n");
        var workspace = CreateWorkspace();

        // Without the untracked flag new.txt stays on disk; with it, the second stash takes
        // new.txt and removes it.
        await workspace.CreateAsync(repository.Path, "tracked only", false);
        Assert.True(File.Exists(Path.Combine(repository.Path, "new.txt")));
        await workspace.CreateAsync(repository.Path, "with untracked", true);
        Assert.False(File.Exists(Path.Combine(repository.Path, "new.txt")));
        var stashes = await workspace.GetStashesAsync(repository.Path);
        // The newest stash is stash@{0}, so the second one created is listed first.
        Assert.Equal(["stash@{0}", "stash@{1}"], stashes.Select(stash => stash.Reference));
        Assert.Contains("with untracked", stashes[0].Message);

        var popped = await workspace.PopAsync(repository.Path, "stash@{0}");
        // Popping stash@{0} renumbers the older stash to stash@{0}, so the same reference now
        // drops it.
        await workspace.DropAsync(repository.Path, "stash@{0}");

        Assert.True(popped.IsSuccess);
        Assert.Equal("untracked\n", repository.Read("new.txt"));
        Assert.Empty(await workspace.GetStashesAsync(repository.Path));
    }

    [Fact]
    public async Task Reset_preview_then_reset_mixed_keeps_the_changes()
    {
        using var repository = TestRepository.Create();
        var first = repository.Commit("a.txt", "one\n", "first");
        var second = repository.Commit("a.txt", "two\n", "second");
        repository.Commit("a.txt", "three\n", "third");
        var workspace = CreateWorkspace();

        // With commits first, second and third, the preview for second counts second and third as
        // removed, and the reset moves HEAD to first, the parent of the selected commit.
        var preview = await workspace.GetResetPreviewAsync(repository.Path, second);
        // A mixed reset moves the branch and the index but keeps the working tree, so a.txt still
        // reads "three".
        await workspace.ResetAsync(repository.Path, ResetMode.Mixed, preview.SelectedCommitHash, preview.CurrentHeadHash, false, false);

        Assert.Equal(2, preview.RemovedCommitCount);
        Assert.Equal(first, repository.Git("rev-parse", "HEAD").Trim());
        Assert.Equal("three\n", repository.Read("a.txt"));
    }

    [Fact]
    public async Task Cherry_pick_a_commit_and_continue_or_abort_after_a_conflict()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "base\n", "base");
        repository.Git("checkout", "-q", "-b", "feature");
        var clean = repository.Commit("b.txt", "feature\n", "add b");
        var conflicting = repository.Commit("a.txt", "feature\n", "change a");
        repository.Git("checkout", "-q", "main");
        // Main changes a.txt after the branch split, so picking "change a" conflicts while "add b"
        // applies cleanly.
        repository.Commit("a.txt", "main\n", "main change");
        var workspace = CreateWorkspace();

        var preview = await workspace.GetCherryPickPreviewAsync(repository.Path, clean);
        // The preview's head hash is passed back as the HEAD the pick expects.
        var picked = await workspace.CherryPickAsync(repository.Path, clean, preview.CurrentHeadHash);
        Assert.True(picked.IsSuccess);
        Assert.Equal("feature\n", repository.Read("b.txt"));

        var head = repository.Git("rev-parse", "HEAD").Trim();
        // The clean pick moved HEAD, so the current hash is read again and passed in.
        var stopped = await workspace.CherryPickAsync(repository.Path, conflicting, head);
        Assert.True(stopped.HasConflicts);
        // Abort leaves no pick in progress and HEAD where it stood before the conflicting pick.
        await workspace.AbortCherryPickAsync(repository.Path);
        Assert.False((await workspace.GetCherryPickStateAsync(repository.Path)).IsInProgress);
        Assert.Equal(head, repository.Git("rev-parse", "HEAD").Trim());

        await workspace.CherryPickAsync(repository.Path, conflicting, head);
        repository.Write("a.txt", "resolved\n");
        await workspace.StageAsync(repository.Path, "a.txt");
        // After the resolution is staged, continuing creates the commit with the picked commit's
        // subject.
        var continued = await workspace.ContinueCherryPickAsync(repository.Path);
        Assert.True(continued.IsSuccess);
        Assert.Equal("change a", repository.Git("log", "-1", "--format=%s").Trim());
    }

    [Fact]
    public async Task Conflict_content_then_save_and_stage_a_resolution()
    {
        using var repository = ConflictedRepository();
        var workspace = CreateWorkspace();

        var content = await workspace.GetConflictContentAsync(repository.Path, "a.txt");
        // Encoding, snapshot and ours mode come from the conflict content just read and are handed
        // back unchanged.
        await workspace.SaveAndStageResolutionAsync(repository.Path, "a.txt", "resolved\n", content.WorkingCopyEncoding,
            content.Snapshot, false, content.OursMode);

        Assert.Equal("main\n", content.OursText);
        Assert.Equal("feature\n", content.TheirsText);
        Assert.Equal("base\n", content.BaseText);
        Assert.Equal("resolved\n", repository.Read("a.txt"));
        // Staging the resolution clears the conflict from the status.
        Assert.False((await workspace.GetStatusAsync(repository.Path)).HasConflicts);
    }

    [Fact]
    public async Task History_lists_searches_and_shows_commit_files_and_diff()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first commit");
        repository.Git("checkout", "-q", "-b", "side");
        repository.Commit("side.txt", "side\n", "side work");
        repository.Git("checkout", "-q", "main");
        var head = repository.Commit("b.txt", "two\n", "Fix the parser");
        repository.Git("tag", "v1");
        var workspace = CreateWorkspace();

        // Main holds "first commit" and "Fix the parser"; the side branch adds a third commit that
        // only the all-branches scope includes.
        var current = await workspace.GetCommitsAsync(repository.Path);
        var all = await workspace.GetCommitsAsync(repository.Path, scope: HistoryScope.AllBranches);
        // A text search matches the subject "Fix the parser" and nothing else.
        var found = await workspace.GetCommitsAsync(repository.Path, "parser");
        var files = await workspace.GetCommitFilesAsync(repository.Path, head);
        var diff = await workspace.GetCommitDiffAsync(repository.Path, head, "b.txt");

        Assert.Equal(["Fix the parser", "first commit"], current.Select(commit => commit.Subject));
        Assert.Contains(new RefName("main", RefKind.LocalBranch, true), current[0].RefNames);
        Assert.Contains(new RefName("v1", RefKind.Tag), current[0].RefNames);
        Assert.Equal(3, all.Count);
        Assert.Equal(head, Assert.Single(found).Hash);
        // b.txt is new in the head commit, so it is listed with status "A".
        Assert.Equal(new CommitFile("b.txt", "A"), Assert.Single(files));
        Assert.Contains("+two", diff);
    }

    [Fact]
    public async Task Branches_create_checkout_delete_tag_and_switch_to_remote()
    {
        using var origin = TestRepository.Create();
        origin.Commit("a.txt", "one\n", "first");
        origin.Git("branch", "remote-only");
        using var repository = origin.Clone();
        var workspace = CreateWorkspace();
        var head = repository.Git("rev-parse", "HEAD").Trim();

        await workspace.CreateBranchAsync(repository.Path, "topic");
        await workspace.CreateAndCheckoutBranchAsync(repository.Path, "work");
        await workspace.CheckoutAsync(repository.Path, "topic");
        // Git refuses to delete the checked-out branch, which is why topic is checked out before
        // work is deleted.
        await workspace.DeleteBranchAsync(repository.Path, "work");
        await workspace.CreateTagAsync(repository.Path, "v1.0", head);
        // Switching to origin/remote-only creates a local branch named remote-only, makes it
        // current and returns its name.
        var local = await workspace.SwitchToRemoteAsync(repository.Path, "origin/remote-only");
        var branches = await workspace.GetBranchesAsync(repository.Path);
        var refs = await workspace.GetRepositoryRefsAsync(repository.Path);

        Assert.Equal("remote-only", local);
        Assert.Equal(["main", "remote-only", "topic"], branches.Select(branch => branch.Name));
        Assert.True(branches.Single(branch => branch.Name == "remote-only").IsCurrent);
        // The cloned main tracks origin/main, and its upstream hash equals the cloned head.
        Assert.Equal("origin/main", branches.Single(branch => branch.Name == "main").Upstream);
        Assert.Equal(head, branches.Single(branch => branch.Name == "main").UpstreamHash);
        Assert.Null(branches.Single(branch => branch.Name == "topic").Upstream);
        // Exactly these two remote branches are listed, so no origin/HEAD entry appears among
        // them.
        Assert.Equal(["origin/main", "origin/remote-only"], refs.RemoteBranches);
        Assert.Equal(["v1.0"], refs.Tags);
    }

    [Fact]
    public async Task Merge_clean_and_a_conflicted_merge_aborted()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "base\n", "base");
        repository.Git("checkout", "-q", "-b", "feature");
        repository.Commit("b.txt", "feature\n", "feature b");
        repository.Git("checkout", "-q", "main");
        repository.Commit("c.txt", "main\n", "main c");
        var workspace = CreateWorkspace();

        var preview = await workspace.GetMergePreviewAsync(repository.Path, "feature");
        // An expected head hash that differs from the real HEAD makes the merge refuse with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.MergeAsync(repository.Path, "feature",
            preview.CurrentBranch, "0000000000000000000000000000000000000000", preview.TargetCommitHash));
        var merged = await workspace.MergeAsync(repository.Path, "feature", preview.CurrentBranch, preview.CurrentHeadHash, preview.TargetCommitHash);
        Assert.Equal("feature", preview.TargetBranch);
        // Main gained c.txt after feature split off, so the merge is not a fast-forward and
        // produces a merge commit.
        Assert.False(preview.IsFastForward);
        Assert.Equal(MergeOutcome.Completed, merged.Outcome);
        Assert.Equal("feature\n", repository.Read("b.txt"));

        // HEAD~1 is the merge commit's first parent, the "main c" commit, so other and main each
        // change a.txt from there.
        repository.Git("checkout", "-q", "-b", "other", "HEAD~1");
        repository.Commit("a.txt", "other\n", "other a");
        repository.Git("checkout", "-q", "main");
        repository.Commit("a.txt", "main\n", "main a");
        var head = repository.Git("rev-parse", "HEAD").Trim();
        var conflicted = await workspace.GetMergePreviewAsync(repository.Path, "other");
        var stopped = await workspace.MergeAsync(repository.Path, "other", conflicted.CurrentBranch, conflicted.CurrentHeadHash, conflicted.TargetCommitHash);
        Assert.Equal(MergeOutcome.Conflicts, stopped.Outcome);
        Assert.True((await workspace.GetMergeStateAsync(repository.Path))!.IsInProgress);
        await workspace.AbortMergeAsync(repository.Path);
        // With no merge running, the state is the shared MergeState.None instance, checked by
        // reference.
        Assert.Same(MergeState.None, await workspace.GetMergeStateAsync(repository.Path));
        Assert.Equal(head, repository.Git("rev-parse", "HEAD").Trim());
    }

    [Fact]
    public async Task Rebase_clean_and_one_continued_after_resolving_a_conflict()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "base\n", "base");
        repository.Git("checkout", "-q", "-b", "feature");
        repository.Commit("b.txt", "feature\n", "feature b");
        repository.Git("checkout", "-q", "main");
        var mainHead = repository.Commit("c.txt", "main\n", "main c");
        repository.Git("checkout", "-q", "feature");
        var workspace = CreateWorkspace();

        var preview = await workspace.GetRebasePreviewAsync(repository.Path, "main");
        var done = await workspace.StartRebaseAsync(repository.Path, preview, false);
        Assert.Equal(RebaseOutcome.Completed, done.Outcome);
        // The single feature commit was replayed on top of main, so its parent is now main's tip.
        Assert.Equal(mainHead, repository.Git("rev-parse", "HEAD~1").Trim());

        // Both branches now change c.txt from "main\n", so replaying "feature c" conflicts.
        repository.Commit("c.txt", "feature\n", "feature c");
        repository.Git("checkout", "-q", "main");
        repository.Commit("c.txt", "main again\n", "main c again");
        repository.Git("checkout", "-q", "feature");
        var conflicted = await workspace.GetRebasePreviewAsync(repository.Path, "main");
        var stopped = await workspace.StartRebaseAsync(repository.Path, conflicted, false);
        Assert.Equal(RebaseOutcome.Conflicts, stopped.Outcome);
        Assert.True((await workspace.GetRebaseStateAsync(repository.Path))!.IsInProgress);
        repository.Write("c.txt", "both\n");
        await workspace.StageAsync(repository.Path, "c.txt");
        var continued = await workspace.ContinueRebaseAsync(repository.Path);

        Assert.Equal(RebaseOutcome.Completed, continued.Outcome);
        Assert.Same(RebaseState.None, await workspace.GetRebaseStateAsync(repository.Path));
        // After continuing, HEAD is back on the feature branch rather than detached.
        Assert.Equal("feature", repository.Git("symbolic-ref", "--short", "HEAD").Trim());
    }

    [Fact]
    public async Task Rebase_refuses_a_stale_preview_and_published_history_without_confirmation()
    {
        using var origin = TestRepository.Create();
        origin.Commit("a.txt", "base\n", "base");
        using var repository = origin.Clone();
        origin.Commit("o.txt", "origin\n", "origin work");
        repository.Commit("b.txt", "mine\n", "my work");
        // Pushing the local commit to a new remote branch and fetching makes origin/published hold
        // the commit that the rebase would rewrite.
        repository.Git("push", "-q", "origin", "main:published");
        repository.Git("fetch", "-q");
        var workspace = CreateWorkspace();

        var preview = await workspace.GetRebasePreviewAsync(repository.Path, "origin/main");
        Assert.Equal(["origin/published"], preview.PublishedRefs);
        // Without confirmation, a preview that lists published refs is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.StartRebaseAsync(repository.Path, preview, false));
        repository.Commit("d.txt", "more\n", "more work");
        // The new commit makes the preview stale, so it is refused even with confirmation.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.StartRebaseAsync(repository.Path, preview, true));
    }

    [Fact]
    public async Task Combine_two_commits_delete_a_commit_and_move_commits_to_a_new_branch()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "base\n", "base");
        var one = repository.Commit("b.txt", "one\n", "one");
        var two = repository.Commit("c.txt", "two\n", "two");
        var workspace = CreateWorkspace();

        var combine = await workspace.GetPreviewAsync(repository.Path, [one, two]);
        var combined = await workspace.CombineAsync(repository.Path, combine, "one and two", false);
        Assert.Equal(RebaseOutcome.Completed, combined.Outcome);
        // The two selected commits became one commit with the new message, directly above base.
        Assert.Equal(["one and two", "base"], repository.Git("log", "--format=%s").Trim().Split('\n'));

        var extra = repository.Commit("d.txt", "extra\n", "extra");
        var delete = await workspace.GetPreviewAsync(repository.Path, [extra]);
        // Deleting the commit also removes the file it added.
        await workspace.DeleteAsync(repository.Path, delete, false);
        Assert.False(File.Exists(Path.Combine(repository.Path, "d.txt")));

        var moved = repository.Commit("e.txt", "moved\n", "to move");
        var move = await workspace.GetPreviewAsync(repository.Path, [moved]);
        // The commit leaves the current branch, whose tip returns to "one and two", and becomes
        // the tip of the new branch moved-work.
        var result = await workspace.MoveToBranchAsync(repository.Path, move, "moved-work", false);
        Assert.Equal(RebaseOutcome.Completed, result.Outcome);
        Assert.Equal("one and two", repository.Git("log", "-1", "--format=%s").Trim());
        Assert.Equal("to move", repository.Git("log", "-1", "--format=%s", "moved-work").Trim());
    }

    [Fact]
    public async Task Fetch_pull_push_force_push_publish_and_delete_a_remote_branch()
    {
        using var bare = TestRepository.Create(bare: true);
        using var seed = bare.Clone();
        seed.Commit("a.txt", "one\n", "first");
        seed.Git("push", "-q", "origin", "main");
        using var repository = bare.Clone();
        var workspace = CreateWorkspace();

        var pushed = seed.Commit("a.txt", "two\n", "second");
        seed.Git("push", "-q", "origin", "main");
        // The seed pushed a second commit; fetch moves only origin/main, and the pull below brings
        // it into the working tree.
        await workspace.FetchAsync(repository.Path);
        Assert.Equal(pushed, repository.Git("rev-parse", "origin/main").Trim());
        await workspace.PullAsync(repository.Path);
        Assert.Equal("two\n", repository.Read("a.txt"));

        var mine = repository.Commit("b.txt", "mine\n", "mine");
        await workspace.PushAsync(repository.Path);
        Assert.Equal(mine, bare.Git("rev-parse", "main").Trim());

        // Amending the already pushed commit makes the local main diverge from the remote, which
        // the force push below overwrites using its preview.
        repository.Git("commit", "-q", "--amend", "-m", "rewritten");
        var preview = await workspace.GetForcePushPreviewAsync(repository.Path, "main");
        await workspace.ForcePushAsync(repository.Path, preview);
        Assert.Equal(repository.Git("rev-parse", "HEAD").Trim(), bare.Git("rev-parse", "main").Trim());

        await workspace.CreateAndCheckoutBranchAsync(repository.Path, "topic");
        await workspace.PublishBranchAsync(repository.Path, "topic", "origin");
        // Publishing creates topic on the bare repository at the local head.
        Assert.Equal(repository.Git("rev-parse", "HEAD").Trim(), bare.Git("rev-parse", "topic").Trim());
        await workspace.CheckoutAsync(repository.Path, "main");
        var topic = (await workspace.GetBranchesAsync(repository.Path)).Single(branch => branch.Name == "topic");
        // The branch record from GetBranchesAsync is passed in, and the remote topic branch is
        // removed from the bare repository.
        await workspace.DeleteRemoteBranchAsync(repository.Path, topic);
        Assert.DoesNotContain("topic", bare.Git("branch", "--list"));
    }

    /// <summary>
    /// Leaves main stopped in a conflicted merge of feature, where each of the three commits sets
    /// a.txt to its own text; the defaults give "base", "feature" and "main".
    /// </summary>
    internal static TestRepository ConflictedRepository(string baseText = "base\n", string featureText = "feature\n", string mainText = "main\n")
    {
        var repository = TestRepository.Create();
        repository.Commit("a.txt", baseText, "base");
        repository.Git("checkout", "-q", "-b", "feature");
        repository.Commit("a.txt", featureText, "feature");
        repository.Git("checkout", "-q", "main");
        repository.Commit("a.txt", mainText, "main");
        // The conflicting merge makes git exit with an error, surfaced as
        // InvalidOperationException or a subclass, and the merge stays in progress for the caller.
        Assert.ThrowsAny<InvalidOperationException>(() => repository.Git("merge", "feature"));
        return repository;
    }
}
