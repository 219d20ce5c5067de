/*
 * Drives the real main window on Avalonia's headless platform against temporary git repositories.
 * The tests press buttons, fill in dialogs and send mouse and key input, then check both the view
 * models and the files or git state that result. Each test seeds settings through Ui.UseSettings,
 * opens the window with Ui.OpenAsync and closes it at the end. Many updates finish asynchronously,
 * so the tests poll with Ui.UntilAsync instead of asserting straight after an action. The
 * workspaces file is read only after FlushWorkspaceSavesAsync has been awaited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using AgentOfGitra.ViewModels;
using AgentOfGitra.Views;

namespace AgentOfGitra.Tests;

public sealed class MainWindowTests
{
    /// <summary>
    /// Builds two repositories with the same single commit and moves the second to a new branch
    /// "work", so the two tabs can be told apart by branch name alone.
    /// </summary>
    private static (TestRepository First, TestRepository Second) TwoRepositories()
    {
        var first = TestRepository.Create();
        first.Commit("a.txt", "one\n", "first");
        var second = TestRepository.Create();
        second.Commit("a.txt", "one\n", "first");
        second.Git("checkout", "-q", "-b", "work");
        return (first, second);
    }

    /// <summary>
    /// Picks the tab strip out of all list boxes by checking that its ItemsSource is the very
    /// Repositories collection of the view model, not merely an equal one.
    /// </summary>
    private static ListBox Tabs(MainWindow window) =>
        window.All<ListBox>().First(list => ReferenceEquals(list.ItemsSource, window.ViewModel().Repositories));

    [AvaloniaFact]
    public async Task The_window_opens_a_saved_workspace_with_its_repositories_as_tabs()
    {
        var (first, second) = TwoRepositories();
        using var _ = first; using var __ = second;
        Ui.UseSettings(first.Path, second.Path);

        var window = await Ui.OpenAsync();

        // Tabs follow the order of the paths given to UseSettings and are named after each folder.
        Assert.Equal([Path.GetFileName(first.Path), Path.GetFileName(second.Path)], window.ViewModel().Repositories.Select(r => r.Name));
        Assert.Equal(2, Tabs(window).GetRealizedContainers().Count());
        // The second tab's header shows "work", yet the selected repository is on "main", so the
        // first tab is the one selected.
        Assert.Contains(window.All<TextBlock>(), text => text.Text == "work");
        Assert.Equal("main", window.ViewModel().SelectedRepository!.BranchName);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Workspaces_are_created_renamed_and_deleted_but_the_last_one_stays()
    {
        var settings = Ui.UseSettings();
        var window = await Ui.OpenAsync();
        var viewModel = window.ViewModel();

        window.Button("Create workspace").Press();
        var create = await window.DialogAsync("Create workspace");
        create.All<TextBox>().Single().Text = "Team";
        create.Button("Create").Press();
        await Ui.UntilAsync(() => viewModel.SelectedWorkspace?.Name == "Team");
        window.Button("Rename workspace").Press();
        var rename = await window.DialogAsync("Rename workspace");
        rename.All<TextBox>().Single().Text = "Crew";
        rename.Button("Rename").Press();
        await Ui.UntilAsync(() => viewModel.SelectedWorkspace?.Name == "Crew");
        // Waits for pending workspace saves so that the file read below sees the rename.
        await viewModel.FlushWorkspaceSavesAsync();
        Assert.Contains("\"Crew\"", File.ReadAllText(Path.Combine(settings, "workspaces.json")));

        // Deleting "Crew" leaves only the initial "Default" workspace.
        window.Button("Delete workspace").Press();
        (await window.DialogAsync("Delete workspace")).Button("Delete").Press();
        await Ui.UntilAsync(() => viewModel.Workspaces.Count == 1);
        // With one workspace left, the press only sets a status message and no confirmation dialog
        // opens, so none is awaited.
        window.Button("Delete workspace").Press();

        Assert.Equal("At least one workspace must remain.", viewModel.StatusMessage);
        Assert.Equal(["Default"], viewModel.Workspaces.Select(w => w.Name));
        await viewModel.FlushWorkspaceSavesAsync();
        Assert.DoesNotContain("Crew", File.ReadAllText(Path.Combine(settings, "workspaces.json")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Switching_to_a_workspace_that_was_not_active_at_start_loads_its_tabs()
    {
        var (first, second) = TwoRepositories();
        using var _ = first; using var __ = second;
        var settings = Ui.UseSettings(first.Path, second.Path);
        // Overwrites the saved workspaces so that "Second", holding only the second repository, is
        // active at start and "Default" with the first repository is not loaded yet.
        await new WorkspaceRegistry(Path.Combine(settings, "workspaces.json")).SaveAsync(new WorkspaceStore(
            [new WorkspaceEntry("default", "Default", [first.Path]), new WorkspaceEntry("second", "Second", [second.Path])], "second"));
        var window = await Ui.OpenAsync();

        window.All<ComboBox>().First(box => ReferenceEquals(box.ItemsSource, window.ViewModel().Workspaces)).SelectedIndex = 0;

        // Only the first repository is on "main", so this condition proves Default's tab was
        // loaded after the switch; TabIsBusy false waits for its refresh to end.
        await Ui.UntilAsync(() => window.ViewModel().SelectedRepository is { BranchName: "main", TabIsBusy: false });
        Assert.Contains(window.All<TextBlock>(), text => text.Text == "main");
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_tab_is_moved_by_dragging_and_closed_and_both_are_saved()
    {
        var (first, second) = TwoRepositories();
        using var _ = first; using var __ = second;
        var settings = Ui.UseSettings(first.Path, second.Path);
        var window = await Ui.OpenAsync();
        var viewModel = window.ViewModel();
        var tabs = Tabs(window);
        var firstTab = (Control)tabs.ContainerFromIndex(0)!;
        var secondTab = (Control)tabs.ContainerFromIndex(1)!;
        // Grabs the second tab 20 pixels in and aims 2 pixels inside the first tab's left edge, so
        // the drop lands before it.
        var from = secondTab.TranslatePoint(new Point(20, 10), window)!.Value;
        var to = firstTab.TranslatePoint(new Point(2, 10), window)!.Value;

        window.MouseDown(from, MouseButton.Left);
        // A 10-pixel move with the button held comes before the jump to the target, so the pointer
        // is seen moving while pressed rather than just clicking.
        window.MouseMove(new Point(from.X - 10, from.Y), RawInputModifiers.LeftMouseButton);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        window.MouseUp(to, MouseButton.Left);
        await Ui.UntilAsync(() => viewModel.Repositories[0].Path == second.Path);
        await viewModel.FlushWorkspaceSavesAsync();
        var saved = File.ReadAllText(Path.Combine(settings, "workspaces.json"));
        // The second folder name must appear earlier in the saved file than the first, matching
        // the new tab order.
        Assert.True(saved.IndexOf(Path.GetFileName(second.Path)) < saved.IndexOf(Path.GetFileName(first.Path)));

        // After the drag the second repository sits in the first tab, so the first remove button
        // found belongs to it; the asserts below confirm only the first repository remains.
        window.All<Button>().First(button => ToolTip.GetTip(button) as string == "Remove repository from workspace").Press();
        await Ui.UntilAsync(() => viewModel.Repositories.Count == 1);
        await viewModel.FlushWorkspaceSavesAsync();
        Assert.Equal(first.Path, Assert.Single(viewModel.Repositories).Path);
        Assert.DoesNotContain(Path.GetFileName(second.Path), File.ReadAllText(Path.Combine(settings, "workspaces.json")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Ctrl_P_finds_a_repository_by_name_and_opens_it()
    {
        var (first, second) = TwoRepositories();
        using var _ = first; using var __ = second;
        Ui.UseSettings(first.Path, second.Path);
        var window = await Ui.OpenAsync();

        window.KeyPressQwerty(PhysicalKey.P, RawInputModifiers.Control);
        var search = await window.DialogAsync("Find repository");
        search.All<TextBox>().Single().Text = Path.GetFileName(second.Path);
        // The folder names differ, so filtering by the second one narrows the list to exactly one
        // match before Open is pressed.
        await Ui.UntilAsync(() => search.All<ListBox>().Single().ItemCount == 1);
        search.Button("Open").Press();

        await Ui.UntilAsync(() => window.ViewModel().SelectedRepository?.Path == second.Path);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_command_log_lists_the_git_commands_of_a_refresh()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        Ui.UseSettings(repository.Path);
        var window = await Ui.OpenAsync();

        window.Button("Git command log").Press();
        var log = await window.DialogAsync("Git command log");

        var list = log.All<ListBox>().Single();

        // The tab's refresh runs independently of the dialog, so the test polls until an entry for
        // git status in this repository has finished with status OK.
        await Ui.UntilAsync(() => list.Items.OfType<GitCommandLogEntry>().Any(entry =>
            entry.CommandText.StartsWith("git status --porcelain=v2") && entry.RepositoryPath == repository.Path && entry.StatusText == "OK"));
        Assert.NotEmpty(log.All<SelectableTextBlock>().Where(text => text.Text?.StartsWith("git ") == true));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_branch_selected_in_the_sidebar_is_checked_out_and_deleted_from_its_menu()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Git("branch", "topic");
        repository.Git("branch", "old");
        Ui.UseSettings(repository.Path);
        var window = await Ui.OpenAsync();
        var branches = window.ViewModel().SelectedRepository!.Branches;
        var tree = window.All<TreeView>().First(view => ReferenceEquals(view.ItemsSource, branches.LocalBranchTree));
        // Raises Click directly on the tree's context-menu item with the given header, without
        // opening the menu; the command acts on the tree's current selection.
        void Choose(string header) => tree.ContextMenu!.Items.OfType<MenuItem>().First(item => item.Header as string == header)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));

        tree.SelectedItem = branches.LocalBranchTree.First(node => node.Name == "topic");
        Choose("Checkout");
        // Waits for both git's HEAD and the branch view's own reload, so the following steps begin
        // with no load running.
        await Ui.UntilAsync(() => repository.Git("symbolic-ref", "--short", "HEAD").Trim() == "topic" && !branches.IsLoading);
        tree.SelectedItem = branches.LocalBranchTree.First(node => node.Name == "old");
        var mergeEnabled = new List<bool>();
        // Records CanExecute at each change notice; since RefreshAsync is started but not awaited,
        // exactly one notice, to false, must have come before it returns its task.
        branches.MergeCommand.CanExecuteChanged += (_, _) => mergeEnabled.Add(branches.MergeCommand.CanExecute(null));
        var refresh = branches.RefreshAsync();
        Assert.Equal([false], mergeEnabled); // merging is off from the moment another operation starts
        await refresh;
        // Deleting asks for confirmation in a dialog titled "Delete branch".
        Choose("Delete branch…");
        (await window.DialogAsync("Delete branch")).Button("Delete").Press();

        await Ui.UntilAsync(() => !repository.Git("branch", "--list", "old").Contains("old") && !branches.IsLoading);
        // The deleted branch was not the current one, so the tab header still shows "topic".
        await Ui.UntilAsync(() => window.ViewModel().SelectedRepository!.BranchName == "topic");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Stashes_are_created_with_untracked_files_popped_and_dropped()
    {
        using var repository = TestRepository.Create();
        repository.Commit("a.txt", "one\n", "first");
        repository.Write("a.txt", "two\n");
        repository.Write("new.txt", "new\n");
        Ui.UseSettings(repository.Path);
        var window = await Ui.OpenAsync();
        var stashes = window.ViewModel().SelectedRepository!.Stashes;
        // Section index 2 holds the StashView; the wait below lets it become visible before its
        // controls are used.
        window.ViewModel().SelectedRepository!.SelectedSectionIndex = 2;
        var view = window.All<StashView>().Single();
        await Ui.UntilAsync(() => view.IsEffectivelyVisible);

        view.All<TextBox>().First(box => box.Watermark == "Stash message (optional)").Text = "work in progress";
        // The include-untracked box is still at its default here, and new.txt disappearing shows
        // that the default takes untracked files.
        view.Button("Stash changes").Press();
        await Ui.UntilAsync(() => stashes.Stashes.Count == 1 && !stashes.IsLoading);
        Assert.False(File.Exists(Path.Combine(repository.Path, "new.txt")));
        repository.Write("a.txt", "three\n");
        // Unchecking it makes the second stash take only the tracked edit to a.txt.
        view.All<CheckBox>().Single().IsChecked = false;
        view.Button("Stash changes").Press();
        await Ui.UntilAsync(() => stashes.Stashes.Count == 2 && !stashes.IsLoading);

        // The newest stash is listed first, so index 1 is the older stash, the one holding
        // new.txt; popping it brings the file back.
        view.All<ListBox>().Single().SelectedIndex = 1;
        view.Button("Pop").Press();
        await Ui.UntilAsync(() => stashes.Stashes.Count == 1 && !stashes.IsLoading);
        Assert.Equal("new\n", repository.Read("new.txt"));
        view.Button("Drop").Press();
        // Drop runs only after a second press on its confirm button.
        view.Button("Confirm Drop").Press();
        await Ui.UntilAsync(() => stashes.Stashes.Count == 0 && !stashes.IsLoading);
        Assert.Empty(repository.Git("stash", "list"));
        window.Close();
    }
}
