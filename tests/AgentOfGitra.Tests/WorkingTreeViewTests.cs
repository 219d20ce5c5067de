/*
 * Drives the Local changes section of the real window against real repositories. Each test builds
 * history with the git helper, registers that repository in fresh settings, opens the window and
 * acts through buttons, list selections, context menus and dialogs. Results are checked in the
 * view models and by running git on the folder afterwards. Actions complete asynchronously, so
 * each step waits on a helper that also requires the tree and the repository to be idle; a state
 * seen during a refresh is never taken as final. One test uses a conflict resolver view model
 * without a window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using AgentOfGitra.ViewModels;
using AgentOfGitra.Views;

namespace AgentOfGitra.Tests;

/// <summary>The Local changes section of the real window over a real repository.</summary>
public sealed class WorkingTreeViewTests
{
    /// <summary>
    /// Holds the window, the selected repository and the section's view, and looks controls and
    /// paths up on every read, so a list rebuilt after a refresh is never held stale.
    /// </summary>
    private sealed record Section(MainWindow Window, RepositoryViewModel Repository, WorkingTreeView View)
    {
        public WorkingTreeViewModel Tree => Repository.WorkingTree;
        public ListBox Unstaged => View.All<ListBox>().First(list => list.Name == "UnstagedList");
        public ListBox Staged => View.All<ListBox>().First(list => list.Name == "StagedList");
        public string[] UnstagedPaths => Tree.UnstagedFiles.Select(file => file.Path).ToArray();
        public string[] StagedPaths => Tree.StagedFiles.Select(file => file.Path).ToArray();
        public Task SettledAsync(Func<bool> condition) =>
            Ui.UntilAsync(() => !Tree.IsLoading && !Repository.IsRefreshing && condition());

        public async Task SelectAsync(string path)
        {
            // Unstaged files are checked first, so a path that appears in both lists is selected
            // in the unstaged list.
            var list = Tree.UnstagedFiles.Any(file => file.Path == path) ? Unstaged : Staged;
            list.SelectedItems!.Clear();
            // Selects through SelectedItems using the element from the list's own ItemsSource, so
            // the selection is an item of the bound collection.
            list.SelectedItems.Add(((IEnumerable<ChangedFileViewModel>)list.ItemsSource!).First(file => file.Path == path));
            // Waiting on the tree's selected file confirms the selection reached the view model
            // before the caller acts on it.
            await Ui.UntilAsync(() => Tree.SelectedChangedFile?.Path == path);
        }

        /// <summary>Opens a file row's context menu and clicks an entry (a path, for entries in submenus).</summary>
        public void Menu(string path, params string[] entries)
        {
            // Rows are searched only in the unstaged list, so menus can be opened only for
            // unstaged files.
            var row = Unstaged.All<Grid>().First(grid => grid.DataContext is ChangedFileViewModel file && file.Path == path);
            row.RaiseEvent(new ContextRequestedEventArgs());
            var items = row.ContextMenu!.Items.OfType<MenuItem>();
            MenuItem item = null!;
            // Each entry is looked up among the children of the previous match; e.g. ("debug.log",
            // "Add to .gitignore", "This file") finds "This file" inside "Add to .gitignore". Only
            // the last item found is clicked.
            foreach (var entry in entries)
            {
                item = items.First(candidate => candidate.Header as string == entry);
                items = item.Items.OfType<MenuItem>();
            }
            item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        }
    }

    private static async Task<Section> OpenAsync(TestRepository repository)
    {
        Ui.UseSettings(repository.Path);
        var window = await Ui.OpenAsync();
        var view = window.All<WorkingTreeView>().Single();
        return new Section(window, window.ViewModel().SelectedRepository!, view);
    }

    [AvaloniaFact]
    public async Task Changed_files_are_listed_staged_unstaged_and_a_single_hunk_is_staged()
    {
        using var repository = TestRepository.Create();
        var lines = Enumerable.Range(1, 30).Select(i => $"line {i}").ToArray();
        repository.Commit("a.txt", string.Join('\n', lines) + "\n", "first");
        lines[1] = "changed 2";
        lines[27] = "changed 28";
        repository.Write("a.txt", string.Join('\n', lines) + "\n");
        repository.Write("b.txt", "new\n");
        var section = await OpenAsync(repository);

        Assert.Equal(["a.txt", "b.txt"], section.UnstagedPaths);
        await section.SelectAsync("b.txt");
        section.View.Button("Stage").Press();
        // Staging and then unstaging the new file must return the staged list to empty before the
        // hunk part starts.
        await section.SettledAsync(() => section.StagedPaths.SequenceEqual(["b.txt"]));
        await section.SelectAsync("b.txt");
        section.View.Button("Unstage").Press();
        await section.SettledAsync(() => section.StagedPaths.Length == 0);

        await section.SelectAsync("a.txt");
        await Ui.UntilAsync(() => section.Tree.UnstagedHunks.Count == 2);
        section.View.All<Button>().Where(button => button.Content as string == "Stage Hunk").ElementAt(1).Press();
        await section.SettledAsync(() => section.StagedPaths.Contains("a.txt"));
        var staged = repository.Git("diff", "--cached");
        Assert.Contains("+changed 28", staged);
        Assert.DoesNotContain("+changed 2\n", staged);
        section.Window.Close();
    }

    [AvaloniaFact]
    public async Task Discard_after_confirming_and_ignore_a_file()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Write("a.txt", "changed\n");
        repository.Write("debug.log", "log\n");
        var section = await OpenAsync(repository);

        section.Menu("a.txt", "Discard…");
        (await section.Window.DialogAsync("Discard changes")).Button("Discard").Press();
        await section.SettledAsync(() => !section.UnstagedPaths.Contains("a.txt"));
        Assert.Equal("one\n", repository.Read("a.txt"));

        section.Menu("debug.log", "Add to .gitignore", "This file");
        await section.SettledAsync(() => !section.UnstagedPaths.Contains("debug.log"));
        // The written rule starts with a slash, so it matches only the file at the repository
        // root.
        Assert.Equal("/debug.log\n", repository.Read(".gitignore"));
        section.Window.Close();
    }

    [AvaloniaFact]
    public async Task Commit_with_a_message_then_amend_it()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Write("a.txt", "two\n");
        repository.Git("add", "a.txt");
        var section = await OpenAsync(repository);
        var message = section.View.All<TextBox>().First(box => box.Watermark == "Commit message");

        // Commit starts disabled even though a change is staged, because the message is empty.
        Assert.False(section.View.Button("Commit").IsEffectivelyEnabled);
        message.Text = "second";
        await Ui.UntilAsync(() => section.View.Button("Commit").IsEffectivelyEnabled);
        section.View.Button("Commit").Press();
        await section.SettledAsync(() => repository.Git("log", "-1", "--format=%s").Trim() == "second");
        // Waits until the history graph shows both commits, so the amend below starts from the new
        // HEAD.
        await section.SettledAsync(() => section.Repository.History.GraphRows.Count == 2);

        section.View.All<CheckBox>().First(box => box.Content as string == "Amend last commit").IsChecked = true;
        // Ticking amend loads a preview of the last commit; the test then expects the action
        // button to read "Amend" instead of "Commit".
        await Ui.UntilAsync(() => section.Tree.AmendPreview is not null);
        message.Text = "second, amended";
        await Ui.UntilAsync(() => section.View.Button("Amend").IsEffectivelyEnabled);
        section.View.Button("Amend").Press();
        await section.SettledAsync(() => repository.Git("log", "-1", "--format=%s").Trim() == "second, amended");
        // A count of 2 shows the amend replaced HEAD instead of adding a third commit.
        Assert.Equal("2", repository.Git("rev-list", "--count", "HEAD").Trim());
        section.Window.Close();
    }

    [AvaloniaFact]
    public async Task A_merge_conflict_is_resolved_in_the_resolver_and_the_merge_continued()
    {
        using var repository = ServiceJobTests.ConflictedRepository();
        var section = await OpenAsync(repository);

        // The repository is expected to open with a merge in progress and a conflict in a.txt.
        Assert.True(section.Tree.HasMergeInProgress);
        await section.SelectAsync("a.txt");
        await Ui.UntilAsync(() => section.Tree.ConflictResolver is { CanReviewConflict: true });
        var resolverView = section.View.All<ConflictResolverView>().Single();
        Assert.True(resolverView.IsEffectivelyVisible);
        var resolver = section.Tree.ConflictResolver!;
        resolverView.Button("Review and combine…").Press();
        var editor = await section.Window.DialogAsync("Review conflicting changes");
        Assert.IsType<ConflictMergeWindow>(editor);
        Assert.Contains(resolver.ComparisonRows, row => row.RightText == "feature");
        // The result editor is picked as the dialog's only multi-line text box.
        var result = editor.All<TextBox>().Single(box => box.AcceptsReturn);
        // Buttons here are found by their bound command instead of by label.
        editor.All<Button>().First(button => button.Command == resolver.AcceptBlockTheirsCommand).Press();
        await Ui.UntilAsync(() => result.Text == "feature\n");
        result.Text += "edited\n";
        // Typing into the text box must update the resolver's ResultText right away, and one
        // accepted block leaves no conflicts remaining.
        Assert.Equal("feature\nedited\n", resolver.ResultText);
        Assert.False(resolver.HasRemainingConflicts);
        editor.Close();
        await editor.ClosedAsync();
        // After the editor closes, accepting all of theirs replaces the hand-edited text, so the
        // saved file holds "feature\n" only.
        resolverView.All<Button>().First(button => button.Command == resolver.AcceptAllTheirsCommand).Press();
        resolverView.Button("Save resolution").Press();
        await section.SettledAsync(() => !section.Tree.HasConflictFiles && !section.Repository.HasConflicts);
        // Continuing is possible only after the saved resolution has cleared every conflict in
        // both the tree and the repository.
        section.View.Button("Continue merge").Press();

        await section.SettledAsync(() => !section.Tree.HasMergeInProgress);
        Assert.Equal("feature\n", repository.Read("a.txt"));
        // Two parent ids in %P show that a merge commit was created.
        Assert.Equal(2, repository.Git("log", "-1", "--format=%P").Trim().Split(' ').Length);
        section.Window.Close();
    }

    [AvaloniaFact]
    public async Task Starting_over_in_the_resolver_shows_and_resolves_the_first_conflict()
    {
        using var repository = ServiceJobTests.ConflictedRepository("1\n2\n3\n4\n5\n6\n7\n", "F1\n2\n3\n4\n5\n6\nF7\n", "M1\n2\n3\n4\n5\n6\nM7\n");
        var resolver = new ConflictResolverViewModel("a.txt", repository.Path, ServiceJobTests.CreateWorkspace());
        await Ui.UntilAsync(() => resolver.CanReviewConflict);

        resolver.NextBlockCommand.Execute(null);
        resolver.ResultText += "edited\n";
        // After moving to the next block and editing, ResetResolution must restore both the
        // position and the text: the block shown is again the first one ("F1"), and accepting
        // theirs puts "F1" at the start of the result.
        resolver.ResetResolution();
        var shown = resolver.IncomingBlockText;
        resolver.AcceptBlockTheirsCommand.Execute(null);

        Assert.Equal("F1", shown);
        Assert.StartsWith("F1\n", resolver.ResultText);
        // Disposed by hand because no window owns this view model.
        resolver.Dispose();
    }

    [AvaloniaFact]
    public async Task A_rebase_is_aborted_from_the_banner()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "base\n", "base");
        repository.Git("checkout", "-q", "-b", "feature");
        var head = repository.Commit("a.txt", "feature\n", "feature");
        repository.Git("checkout", "-q", "main");
        repository.Commit("a.txt", "main\n", "main");
        repository.Git("checkout", "-q", "feature");
        // The rebase stops on the conflict and git exits non-zero, which Run turns into an
        // exception; the rebase is left in progress when the window opens.
        Assert.ThrowsAny<InvalidOperationException>(() => repository.Git("rebase", "main"));
        var section = await OpenAsync(repository);

        Assert.True(section.Tree.HasRebaseInProgress);
        section.View.Button("Abort rebase").Press();

        await section.SettledAsync(() => !section.Tree.HasRebaseInProgress);
        // Aborting must restore the feature commit as HEAD and the branch name in the view model.
        Assert.Equal(head, repository.Git("rev-parse", "HEAD").Trim());
        Assert.Equal("feature", section.Repository.BranchName);
        section.Window.Close();
    }
}
