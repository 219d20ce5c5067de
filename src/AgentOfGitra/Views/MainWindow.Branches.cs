/*
 * Handles the branch and remote actions of the main window's branch panes. Right-clicks on the
 * remote tree swap in a context menu that suits the clicked node and record which remote branch
 * the later menu commands act on. Each command handler checks that a repository is selected, runs
 * the matching operation on it or its branch list, then reports failures through
 * ShowBranchErrorAsync or the repository's AccessStatus. Dialogs are built in code, and
 * _branchDialogOpen stays set while one is shown; a finally block clears it. Both create-branch
 * dialogs attach a suggestion list that refreshes as the user types.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Right-click handler for the remote tree, with three cases. A remote node gets a menu
    /// generated for it. A branch reference gets the tree's saved menu and becomes the target of
    /// the remote-branch commands. Anything else clears the selection and the target.
    /// </summary>
    private void OnRemoteBranchPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        Visual? source = e.Source as Visual;
        TreeView? tree = source?.FindAncestorOfType<TreeView>();
        // Events from outside the tree named RemoteBranchTree, and all but right-button presses,
        // are ignored.
        if (tree is null || tree.Name != "RemoteBranchTree") return;
        if (e.GetCurrentPoint(tree).Properties.IsRightButtonPressed is false) return;
        TreeViewItem? item = source as TreeViewItem ?? source?.FindAncestorOfType<TreeViewItem>();
        // Saves the tree's own menu the first time, so it can be restored after a remote node has
        // replaced it with a generated one; without this the branch menu would be lost after the
        // first right-click on a remote.
        _remoteBranchMenu ??= tree.ContextMenu;
        // Each menu item captures this node's FullName. The branch target is cleared so the branch
        // commands cannot act on a branch chosen earlier while a remote is selected.
        if (item?.DataContext is RefTreeNodeViewModel remoteNode && remoteNode.IsRemote)
        {
            tree.SelectedItem = remoteNode;
            _selectedRemoteBranch = null;
            MenuItem edit = new() { Header = "Edit remote…" };
            MenuItem fetch = new() { Header = "Fetch remote" };
            MenuItem remove = new() { Header = "Remove remote…" };
            edit.Click += async (_, _) => await EditRemoteAsync(remoteNode.FullName);
            fetch.Click += async (_, _) => await FetchRemoteAsync(remoteNode.FullName);
            remove.Click += async (_, _) => await RemoveRemoteAsync(remoteNode.FullName);
            tree.ContextMenu = new ContextMenu { ItemsSource = new Control[] { edit, fetch, remove } };
        }
        else if (item?.DataContext is RefTreeNodeViewModel { IsReference: true } node)
        {
            // Restores the saved branch menu, which may have been replaced by a remote node's menu
            // on an earlier click.
            tree.ContextMenu = _remoteBranchMenu;
            tree.SelectedItem = node;
            _selectedRemoteBranch = node.FullName;
        }
        else
        {
            // Clicking empty space or a node that is neither a remote nor a reference clears the
            // target, and the event is marked handled so it stops routing.
            tree.SelectedItem = null;
            _selectedRemoteBranch = null;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Adding a remote reuses the edit dialog; a null old name selects add mode.
    /// </summary>
    private async void AddRemote(object? sender, RoutedEventArgs e) => await EditRemoteAsync(null);

    /// <summary>
    /// With a null oldName the dialog starts empty, shows "Add" and calls AddRemoteAsync. Otherwise
    /// it is filled with the name, the stored URL and the remote's profile, and calls
    /// EditRemoteAsync with the old name so the remote can be renamed. The dialog's result is not
    /// read; only a successful save closes it with true.
    /// </summary>
    private async Task EditRemoteAsync(string? oldName)
    {
        if (DataContext is not MainWindowViewModel { SelectedRepository: { } repository }) return;
        _branchDialogOpen = true;
        try
        {
            TextBox name = new() { Watermark = "Remote name", Text = oldName ?? string.Empty };
            // The URL is fetched before the dialog opens; a failure here skips the dialog and
            // lands in AccessStatus through the outer catch.
            TextBox url = new() { Watermark = "Remote URL", Text = oldName is null ? string.Empty : await repository.GetRemoteUrlAsync(oldName, _lifetimeCts.Token) };
            ComboBox profiles = new()
            {
                ItemsSource = repository.AccessProfiles,
                SelectedItem = repository.ProfileForRemote(oldName),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                DisplayMemberBinding = new Avalonia.Data.Binding(nameof(AccessProfile.Name))
            };
            TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
            Button test = new() { Content = "Test connection" };
            Button save = new() { Content = oldName is null ? "Add" : "Save" };
            Button cancel = new() { Content = "Cancel" };
            Window dialog = new() { Title = oldName is null ? "Add remote" : "Edit remote", Width = 500, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#080E0D") };
            StackPanel content = new() { Margin = new Thickness(18), Spacing = 10 };
            content.Children.Add(new TextBlock { Text = "Name" });
            content.Children.Add(name);
            content.Children.Add(new TextBlock { Text = "URL" });
            content.Children.Add(url);
            content.Children.Add(new TextBlock { Text = "Access profile" });
            content.Children.Add(profiles);
            content.Children.Add(test);
            content.Children.Add(status);
            content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, save } });
            dialog.Content = content;
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            // Shared by the handlers below. While a test or save runs, Closing is cancelled and
            // Cancel does nothing, so the dialog cannot close under an operation in progress.
            bool busy = false;
            dialog.Closing += (_, e) => { if (busy) e.Cancel = true; };
            cancel.Click += (_, _) => { if (!busy) dialog.Close(false); };
            test.Click += async (_, _) =>
            {
                busy = true; status.Text = "Testing connection…";
                // The returned message is shown in green when ok is true and in red when it is
                // false; a thrown exception shows its message in red.
                try { (bool ok, string message) = await repository.TestRemoteConnectionAsync(url.Text ?? string.Empty, profiles.SelectedItem as AccessProfile, cts.Token); status.Text = message; status.Foreground = ok ? Brushes.ForestGreen : Brushes.Firebrick; }
                catch (Exception ex) { status.Text = ex.Message; status.Foreground = Brushes.Firebrick; }
                finally { busy = false; }
            };
            // On failure the dialog stays open with the error in red and both buttons enabled
            // again, so the user can correct the fields and retry.
            save.Click += async (_, _) =>
            {
                busy = true; save.IsEnabled = false; test.IsEnabled = false;
                // busy is cleared before Close because the Closing handler would otherwise cancel
                // the close.
                try { if (oldName is null) await repository.AddRemoteAsync(name.Text ?? string.Empty, url.Text ?? string.Empty, profiles.SelectedItem as AccessProfile, cts.Token); else await repository.EditRemoteAsync(oldName, name.Text ?? string.Empty, url.Text ?? string.Empty, profiles.SelectedItem as AccessProfile, cts.Token); busy = false; dialog.Close(true); }
                catch (Exception ex) { status.Text = ex.Message; status.Foreground = Brushes.Firebrick; busy = false; save.IsEnabled = true; test.IsEnabled = true; }
            };
            // Returns only once the dialog has closed, so _branchDialogOpen covers its whole
            // lifetime.
            await dialog.ShowDialog(this);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { repository.AccessStatus = ex.Message; }
        finally { _branchDialogOpen = false; }
    }

    /// <summary>
    /// Removes the remote only if the user confirms the dialog; errors from the dialog or the
    /// removal go to AccessStatus.
    /// </summary>
    private async Task RemoveRemoteAsync(string name)
    {
        if (DataContext is not MainWindowViewModel { SelectedRepository: { } repository }) return;
        _branchDialogOpen = true;
        try
        {
            if (await ShowBranchDialog("Remove remote", new Control[] { new TextBlock { Text = $"Remove '{name}' and its locally stored remote-tracking branches? The remote repository will not be deleted. Branches tracking it may lose their upstream.", TextWrapping = TextWrapping.Wrap } }, "Remove"))
                await repository.RemoveRemoteAsync(name, _lifetimeCts.Token);
        }
        catch (Exception ex) { repository.AccessStatus = ex.Message; }
        finally { _branchDialogOpen = false; }
    }

    /// <summary>
    /// Fetches without a dialog; on success AccessStatus gets a confirmation, and on failure it
    /// gets the exception message instead.
    /// </summary>
    private async Task FetchRemoteAsync(string name)
    {
        if (DataContext is not MainWindowViewModel { SelectedRepository: { } repository }) return;
        try { await repository.FetchRemoteAsync(name, _lifetimeCts.Token); repository.AccessStatus = $"Fetched '{name}'."; }
        catch (Exception ex) { repository.AccessStatus = ex.Message; }
    }

    /// <summary>
    /// Remote branch chosen by the last right-click; null when a remote, empty space or nothing was
    /// clicked.
    /// </summary>
    private string? SelectedRemoteBranch => _selectedRemoteBranch;

    private async void CheckoutRemoteBranch(object? sender, RoutedEventArgs e)
    {
        // Needs a right-clicked remote branch and a branch list that is not loading; otherwise
        // nothing happens.
        if (SelectedRemoteBranch is not string remote || DataContext is not MainWindowViewModel { SelectedRepository: { Branches.IsLoading: false } repository }) return;
        await repository.Branches.CheckoutRemoteAsync(remote);
        await ShowBranchErrorAsync(repository.Branches);
    }

    private async void OnRemoteBranchDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Uses the tapped node's own FullName rather than SelectedRemoteBranch, so a double-tap
        // works without a prior right-click. Remotes themselves are ignored because only reference
        // nodes pass.
        if(sender is not Control { DataContext: RefTreeNodeViewModel node } || !node.IsReference || DataContext is not MainWindowViewModel { SelectedRepository: { Branches.IsLoading: false } repository }) return;
        // Marked handled before the first await, because the routed event finishes dispatching
        // once the handler yields there.
        e.Handled = true;
        await repository.Branches.CheckoutRemoteAsync(node.FullName);
        await ShowBranchErrorAsync(repository.Branches);
    }

    private async void CreateBranchFromRemote(object? sender, RoutedEventArgs e)
    {
        if (SelectedRemoteBranch is not string remote || DataContext is not MainWindowViewModel { SelectedRepository: { Branches.IsLoading: false } repository }) return;
        TextBox name = new() { Watermark = "New branch name", MinWidth = 300 };
        Control suggestions = CreateBranchNameSuggestions(name, repository.Branches);
        CheckBox checkout = new() { Content = "Checkout new branch", IsChecked = true };
        _branchDialogOpen = true;
        try
        {
            if (await ShowBranchDialog("Create branch", new Control[] { new TextBlock { Text = $"Create a branch from '{remote}':", TextWrapping = TextWrapping.Wrap }, name, suggestions, checkout }, "Create"))
            {
                // The name is trimmed before use, so "  feature " becomes "feature".
                await repository.Branches.CreateBranchFromRemoteAsync(remote, (name.Text ?? string.Empty).Trim(), checkout.IsChecked == true);
                await ShowBranchErrorAsync(repository.Branches);
            }
        }
        finally { _branchDialogOpen = false; }
    }

    /// <summary>
    /// A preview is computed first. A null preview means it failed, and the branch list's error is
    /// shown. Otherwise its CommitCount and CurrentBranch fill the confirmation text, and the same
    /// preview object is handed to MergeRemoteAsync.
    /// </summary>
    private async void MergeRemoteBranch(object? sender, RoutedEventArgs e)
    {
        if (SelectedRemoteBranch is not string remote || DataContext is not MainWindowViewModel { SelectedRepository: { Branches: not null } repository }) return;
        _branchDialogOpen = true;
        try
        {
            MergePreview? preview = await repository.Branches.PreviewRemoteMergeAsync(remote);
            if (preview is null) { await ShowBranchErrorAsync(repository.Branches); return; }
            if (await ShowBranchDialog("Merge branches", new Control[] { new TextBlock { Text = $"Merge {preview.CommitCount} commit(s) from '{remote}' into '{preview.CurrentBranch}'?", TextWrapping = TextWrapping.Wrap } }, "Merge"))
            {
                await repository.Branches.MergeRemoteAsync(preview);
                await ShowBranchErrorAsync(repository.Branches);
            }
        }
        finally { _branchDialogOpen = false; }
    }

    /// <summary>
    /// Runs the history view's rebase dialog against the remote-tracking ref, for example
    /// origin/main becomes refs/remotes/origin/main.
    /// </summary>
    private async void RebaseRemoteBranch(object? sender, RoutedEventArgs e)
    {
        if (SelectedRemoteBranch is not string remote || DataContext is not MainWindowViewModel { SelectedRepository: { } repository }) return;
        _branchDialogOpen = true;
        try
        {
            await HistoryView.ShowRebaseDialogAsync(this, repository.History, $"refs/remotes/{remote}");
            if (!string.IsNullOrWhiteSpace(repository.History.OperationStatus))
            {
                // Copies the rebase outcome into the branch list's status. Only the exact text
                // "Rebase completed successfully." counts as success; any other non-blank status,
                // such as a cancel or conflict message, is flagged as an error.
                repository.Branches.OperationStatus = repository.History.OperationStatus;
                repository.Branches.OperationIsError = repository.History.OperationStatus != "Rebase completed successfully.";
            }
        }
        finally { _branchDialogOpen = false; }
    }

    private async void DeleteRemoteBranch(object? sender, RoutedEventArgs e)
    {
        if (SelectedRemoteBranch is not string remote || DataContext is not MainWindowViewModel { SelectedRepository: { } repository }) return;
        _branchDialogOpen = true;
        try
        {
            // The preview resolves the selection into a remote name and the branch ref on that
            // remote; null means it failed, and the error is shown.
            RemoteBranchTarget? target = await repository.Branches.PreviewRemoteDeleteAsync(remote);
            if (target is null) { await ShowBranchErrorAsync(repository.Branches); return; }
            if (await ShowBranchDialog("Delete remote branch", new Control[] { new TextBlock { Text = $"Delete '{target.RemoteRef}' from remote '{target.Remote}'? This affects everyone using the branch. Local branches will remain.", TextWrapping = TextWrapping.Wrap } }, "Delete"))
            {
                // The access profile is looked up by the target's remote name, so credentials
                // match the remote being pushed to.
                await repository.Branches.DeleteRemoteAsync(target, repository.ProfileForRemote(target.Remote));
                await ShowBranchErrorAsync(repository.Branches);
            }
        }
        finally { _branchDialogOpen = false; }
    }

    /// <summary>
    /// Local branch double-tap. The sender is the tree itself, so the tapped item is found from
    /// e.Source, and only nodes that carry a Branch qualify.
    /// </summary>
    private async void OnBranchDoubleTapped(object? sender, TappedEventArgs e)
    {
        TreeViewItem? item = (e.Source as TreeViewItem) ?? (e.Source as Visual)?.FindAncestorOfType<TreeViewItem>();
        if (sender is not TreeView tree || item?.DataContext is not RefTreeNodeViewModel { Branch: not null } node ||
            DataContext is not MainWindowViewModel { SelectedRepository: { Branches: not null } repository }) return;
        // Selects the tapped node before running CheckoutCommand, which takes no parameter.
        tree.SelectedItem = node;
        if (repository.Branches.CheckoutCommand.CanExecute(null))
        {
            await repository.Branches.CheckoutCommand.ExecuteAsync(null);
            await ShowBranchErrorAsync(repository.Branches);
        }
    }

    private async void PushRepository(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel { SelectedRepository: { } repository })
            await ShowPushForRepositoryAsync(repository);
    }

    /// <summary>
    /// Creates a local branch through the view model. The dialog values are written to
    /// NewBranchName and CheckoutNewBranch first, so CanExecute judges the entered name. Unlike the
    /// create-from-remote dialog, this name is not trimmed here.
    /// </summary>
    private async void CreateBranch(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel { SelectedRepository: { } repository }) return;
        BranchListViewModel branches = repository.Branches;
        TextBox name = new() { Watermark = "Branch name", MinWidth = 300 };
        Control suggestions = CreateBranchNameSuggestions(name, branches);
        CheckBox checkout = new() { Content = "Checkout new branch", IsChecked = true };
        _branchDialogOpen = true;
        try
        {
            if (!await ShowBranchDialog("Create branch", new Control[] { name, suggestions, checkout }, "Create")) return;
            branches.NewBranchName = name.Text ?? string.Empty;
            branches.CheckoutNewBranch = checkout.IsChecked == true;
            if (branches.CreateBranchCommand.CanExecute(null))
            {
                await branches.CreateBranchCommand.ExecuteAsync(null);
                await ShowBranchErrorAsync(branches);
            }
        }
        finally { _branchDialogOpen = false; }
    }

    /// <summary>
    /// Builds a hidden panel of clickable name suggestions tied to the input box. Each text change
    /// rebuilds the rows from GetBranchNameSuggestions. Picking a row copies it into the box, and
    /// Up/Down move focus between the box and the rows.
    /// </summary>
    private static Control CreateBranchNameSuggestions(TextBox input, BranchListViewModel branches)
    {
        var panel = new StackPanel { Spacing = 2, IsVisible = false };
        // Holds the latest suggestion array; only its Length is used, to decide visibility.
        var current = Array.Empty<string>();
        input.TextChanged += (_, _) =>
        {
            panel.Children.Clear();
            // Materialised once so the loop and the Length check below see the same matches.
            current = branches.GetBranchNameSuggestions(input.Text ?? string.Empty).ToArray();
            foreach (string match in current)
            {
                // Each row binds its background, border and text colour to the input box, so the
                // list follows the box's theme.
                var row = new Border
                {
                    Padding = new Thickness(8, 4),
                    Focusable = true,
                    Background = Brushes.Transparent,
                    [!Border.BackgroundProperty] = input[!TemplatedControl.BackgroundProperty],
                    [!Border.BorderBrushProperty] = input[!TemplatedControl.BorderBrushProperty],
                    CornerRadius = new CornerRadius(4),
                    Child = new TextBlock { Text = match, [!TextBlock.ForegroundProperty] = input[!TextBlock.ForegroundProperty] }
                };
                // Puts the caret at the end of the chosen name and returns focus to the box.
                // Hiding follows the Text assignment, so it overrides the visibility set when that
                // change rebuilds the list.
                void choose()
                {
                    input.Text = match;
                    input.CaretIndex = match.Length;
                    panel.IsVisible = false;
                    input.Focus();
                }
                row.PointerPressed += (_, e) => { choose(); e.Handled = true; };
                row.KeyDown += (_, e) =>
                {
                    // Enter or Space picks the focused row. Down moves to the next row and Up to
                    // the previous one; at either end FirstOrDefault or LastOrDefault return null,
                    // so focus stays put.
                    if (e.Source is not TextBox && e.Key is Key.Enter or Key.Space) { choose(); e.Handled = true; }
                    else if (e.Source is not TextBox && e.Key == Key.Down) (row.Parent as StackPanel)?.Children.OfType<Border>().SkipWhile(b => b != row).Skip(1).FirstOrDefault()?.Focus();
                    else if (e.Source is not TextBox && e.Key == Key.Up) (row.Parent as StackPanel)?.Children.OfType<Border>().TakeWhile(b => b != row).LastOrDefault()?.Focus();
                };
                panel.Children.Add(row);
            };
            // Shown only when there is at least one match and the box still has focus; for
            // example, typing text with no matches hides the panel.
            panel.IsVisible = current.Length > 0 && input.IsFocused;
        };
        input.KeyDown += (_, e) =>
        {
            // From the box, Down jumps to the first row and Up to the last. The key is marked
            // handled so the box does not also act on it, and this works only while suggestions
            // are visible.
            if (e.Key is Key.Down or Key.Up && panel.IsVisible)
            {
                (e.Key == Key.Down ? panel.Children.OfType<Border>().FirstOrDefault()
                    : panel.Children.OfType<Border>().LastOrDefault())?.Focus();
                e.Handled = true;
            }
        };

        return panel;
    }

    /// <summary>
    /// Checks out the branch list's current selection if its command allows it, then shows any
    /// error it left.
    /// </summary>
    private async void CheckoutBranch(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel { SelectedRepository: { Branches: not null } repository } && repository.Branches.CheckoutCommand.CanExecute(null))
        {
            await repository.Branches.CheckoutCommand.ExecuteAsync(null);
            await ShowBranchErrorAsync(repository.Branches);
        }
    }

    /// <summary>
    /// Rebases onto the selected local branch; the current branch is excluded, and the name is
    /// turned into a full ref such as refs/heads/main.
    /// </summary>
    private async void RebaseBranch(object? sender, RoutedEventArgs e)
    {
        if(DataContext is not MainWindowViewModel { SelectedRepository: { } repository } ||
            repository.Branches.SelectedBranch is not BranchViewModel { IsCurrent: false } selected) return;
        _branchDialogOpen = true;
        try
        {
            await HistoryView.ShowRebaseDialogAsync(this, repository.History, $"refs/heads/{selected.Name}");
            if (!string.IsNullOrWhiteSpace(repository.History.OperationStatus))
            {
                repository.Branches.OperationStatus = repository.History.OperationStatus;
                repository.Branches.OperationIsError = repository.History.OperationStatus != "Rebase completed successfully.";
            }
        }
        finally { _branchDialogOpen = false; }
    }

    /// <summary>
    /// MergeCommand runs up to twice. After the first run, HasPendingMerge decides whether to stop
    /// with an error report or to ask the user with MergeConfirmationText. The second run happens
    /// only after confirmation and only if HasPendingMerge is still true.
    /// </summary>
    private async void MergeBranch(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel { SelectedRepository: { Branches: not null } repository } || repository.Branches.MergeCommand.CanExecute(null) is false) return;
        // Clears any confirmation left pending, so the first run starts from a clean state.
        repository.Branches.CancelPendingConfirmation();
        await repository.Branches.MergeCommand.ExecuteAsync(null);
        if (!repository.Branches.HasPendingMerge) { await ShowBranchErrorAsync(repository.Branches); return; }
        _branchDialogOpen = true;
        try
        {
            if (await ShowBranchDialog("Merge branches", new Control[] { new TextBlock { Text = repository.Branches.MergeConfirmationText, TextWrapping = TextWrapping.Wrap } }, "Merge") && repository.Branches.HasPendingMerge)
            {
                await repository.Branches.MergeCommand.ExecuteAsync(null);
                await ShowBranchErrorAsync(repository.Branches);
            }
        }
        finally { repository.Branches.CancelPendingConfirmation(); _branchDialogOpen = false; }
    }
}
