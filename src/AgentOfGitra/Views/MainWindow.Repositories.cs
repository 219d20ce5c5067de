/*
 * Handles the main window's workspace and repository actions: creating, renaming and deleting
 * workspaces, closing repository tabs, adding repositories, opening the profile, settings and
 * command-log windows, and reporting failed branch operations. Adding a repository runs from the
 * folder picker, through discovery with prompts to initialize or trust the folder, to registration
 * in the view model. Most prompts reuse ShowBranchDialog, and a false result means the user
 * declined. Failures from view-model calls are caught and shown as the view model's StatusMessage.
 * The shared _lifetimeCts token is passed to long-running calls and is cancelled and disposed in
 * OnClosed, which also tears down timers, event subscriptions and the view model.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using AgentOfGitra.ViewModels;
using Svg.Skia;
using Velopack;
using Velopack.Sources;

namespace AgentOfGitra.Views;

public partial class MainWindow : Window
{
    /// <summary>Shows the failed branch operation's status message in a dialog.</summary>
    private async Task ShowBranchErrorAsync(BranchListViewModel branches)
    {
        // Does nothing unless the error flag is set and there is a non-blank message to show.
        if (!branches.OperationIsError || string.IsNullOrWhiteSpace(branches.OperationStatus))
        {
            return;
        }

        var message = branches.OperationStatus;
        // The flag is cleared before the dialog is awaited, so a second call for the same failure
        // stops at the guard above instead of opening another dialog.
        branches.OperationIsError = false;
        // The previous value is saved and restored in the finally block, so _branchDialogOpen
        // stays true only while this dialog is shown, even if showing it throws.
        var wasDialogOpen = _branchDialogOpen;
        _branchDialogOpen = true;
        try
        {
            var dialog = new Window
            {
                Title = "Branch operation failed",
                Width = 650,
                Height = 360,
                MinWidth = 400,
                MinHeight = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brush.Parse("#080E0D"),
            };
            var panel = new Grid
            {
                Margin = new Thickness(18),
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                RowSpacing = 12,
            };
            var heading = new TextBlock { Text = "Git could not complete the branch operation.", TextWrapping = TextWrapping.Wrap };
            var output = new TextBox
            {
                Text = message,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top,
            };
            // Long Git output scrolls inside the read-only box instead of stretching the dialog.
            ScrollViewer.SetVerticalScrollBarVisibility(output, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
            var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (_, _) => dialog.Close();
            // The heading has no row set, so it stays in row 0; the output fills the star-sized
            // middle row.
            Grid.SetRow(output, 1);
            Grid.SetRow(close, 2);
            panel.Children.Add(heading);
            panel.Children.Add(output);
            panel.Children.Add(close);
            dialog.Content = panel;
            // Modal: the method returns only after the user closes the dialog.
            await dialog.ShowDialog(this);
        }
        finally
        {
            _branchDialogOpen = wasDialogOpen;
        }
    }

    /// <summary>
    /// This is an async void event handler, so view-model failures are caught here and shown as the
    /// status message instead of escaping to the dispatcher.
    /// </summary>
    private async void CreateWorkspace(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }
        var name = new TextBox { Watermark = "Workspace name", MinWidth = 300 };
        if (!await ShowBranchDialog("Create workspace", [name], "Create"))
        {
            return;
        }
        // A null text box value is passed as an empty string; rejecting an empty name is left to
        // the view model, and its exception becomes the status message.
        try { await vm.CreateWorkspaceAsync(name.Text ?? string.Empty); }
        catch (Exception ex) { vm.StatusMessage = ex.Message; }
    }

    private async void RenameWorkspace(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || vm.SelectedWorkspace is null)
        {
            return;
        }
        // The box is prefilled with the current name so the user edits it rather than retyping it.
        var name = new TextBox { Text = vm.SelectedWorkspace.Name, Watermark = "Workspace name", MinWidth = 300 };
        if (!await ShowBranchDialog("Rename workspace", [name], "Rename"))
        {
            return;
        }
        try { await vm.RenameSelectedWorkspaceAsync(name.Text ?? string.Empty); }
        catch (Exception ex) { vm.StatusMessage = ex.Message; }
    }

    private async void DeleteWorkspace(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || vm.SelectedWorkspace is null)
        {
            return;
        }
        // The last remaining workspace cannot be deleted; this is checked before any prompt is
        // shown.
        if (vm.Workspaces.Count <= 1)
        {
            vm.StatusMessage = "At least one workspace must remain.";
            return;
        }
        var prompt = new TextBlock
        {
            Text = $"Delete workspace '{vm.SelectedWorkspace.Name}'? Repositories and files will remain on disk and in other workspaces.",
            TextWrapping = TextWrapping.Wrap,
        };
        if (!await ShowBranchDialog("Delete workspace", [prompt], "Delete"))
        {
            return;
        }
        try { await vm.DeleteSelectedWorkspaceAsync(); }
        catch (Exception ex) { vm.StatusMessage = ex.Message; }
    }

    private async void CloseRepositoryTab(object? sender, RoutedEventArgs e)
    {
        // Marked handled first, even when returning early, so the click stops routing to ancestor
        // controls such as the tab itself.
        e.Handled = true;
        // The repository to close comes from the button's DataContext, which is the tab's item,
        // not from the current selection.
        if (DataContext is not MainWindowViewModel vm || (sender as Control)?.DataContext is not RepositoryViewModel repository)
        {
            return;
        }

        try { await vm.RemoveRepositoryFromWorkspaceAsync(repository); }
        catch (Exception ex) { vm.StatusMessage = ex.Message; }
    }

    private async void AddRepository(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }
        try
        {
            // Cancellation is ignored only when the window's lifetime token caused it; any other
            // exception, including other cancellations, ends up in the status message.
            var path = await ShowFolderPickerAsync(this, _lifetimeCts.Token);
            // A null or empty path means the picker was dismissed, and a null entry means the user
            // declined a prompt; in both cases nothing is registered.
            if (path is { Length: > 0 } && await DiscoverWithTrustPromptAsync(viewModel, path) is { } entry)
            {
                await viewModel.RegisterDiscoveredRepositoryAsync(entry);
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested) { }
        catch (Exception ex) { viewModel.StatusMessage = ex.Message; }
    }

    /// <summary>Opens the styled folder drill-down; streams the optional WSL section in as it resolves.</summary>
    private async Task<string?> ShowFolderPickerAsync(Window owner, CancellationToken cancellationToken)
    {
        // Starts with no WSL entries; distributions are added when the background lookup started
        // in Opened finishes.
        var model = new FolderPickerViewModel([]);
        var dialog = new FolderPickerWindow { DataContext = model };
        // Linked to the caller's token, so discovery stops either when the window's lifetime ends
        // or when this dialog closes.
        using var discoveryCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        dialog.Opened += async (_, _) =>
        {
            try
            {
                var result = await OptionalWslDiscovery.FindAsync(_wslService, discoveryCts.Token);
                // The lookup can finish after the dialog has closed; the model is left untouched
                // in that case.
                if (discoveryCts.IsCancellationRequested)
                {
                    return;
                }

                model.AddWslDistributions(result.Distributions);
                model.WslNotice = result.Warning ?? string.Empty;
            }
            catch (OperationCanceledException)
            {
                // Either the dialog closed (no UI to update) or the app shut down its lifetime.
            }
        };
        // Closing the dialog cancels a lookup that is still running; the using statement disposes
        // the source once ShowDialog returns.
        dialog.Closed += (_, _) => discoveryCts.Cancel();
        return await dialog.ShowDialog<string?>(owner);
    }

    /// <summary>
    /// Has three paths. If the folder is not a repository, the user is offered initialization and
    /// declining returns null. If Git reports an ownership mismatch, trust is required and the
    /// folder is rediscovered afterwards. If discovery succeeds, or after initialization, trust is
    /// offered as an option.
    /// </summary>
    private async Task<RepositoryEntry?> DiscoverWithTrustPromptAsync(MainWindowViewModel vm, string path)
    {
        RepositoryEntry entry;
        try
        {
            entry = await vm.DiscoverRepositoryAsync(path, _lifetimeCts.Token);
        }
        catch (NotGitRepositoryException)
        {
            var prompt = new TextBlock { Text = $"This folder is not a Git repository. Initialize a repository here?\n\n{path}", TextWrapping = TextWrapping.Wrap };
            if (!await ShowBranchDialog("Initialize repository", [prompt], "Initialize")) { return null; }
            entry = await vm.InitializeRepositoryAsync(path, _lifetimeCts.Token);
        }
        catch (RepositoryOwnershipException)
        {
            if (!await ConfirmTrustAsync(path, required: true))
            {
                vm.StatusMessage = "Repository was not added because Git does not trust it.";
                return null;
            }
            await vm.TrustRepositoryAsync(path, _lifetimeCts.Token);
            // Returns straight away after rediscovery, skipping the optional trust prompt below
            // because trust was just granted; a further failure here propagates to the caller.
            return await vm.DiscoverRepositoryAsync(path, _lifetimeCts.Token);
        }

        // Uses the discovered entry's path rather than the picked folder, and declining still
        // returns the entry.
        if (await ConfirmTrustAsync(entry.Path, required: false))
        {
            await vm.TrustRepositoryAsync(entry.Path, _lifetimeCts.Token);
        }
        return entry;
    }

    private Task<bool> ConfirmTrustAsync(string path, bool required)
    {
        var location = GitRepositoryLocation.Parse(path);
        // Names where the setting is written: the WSL distribution for WSL paths, otherwise
        // Windows or a generic local label.
        var environment = location.IsWsl ? $"WSL ({location.WslDistribution})" : OperatingSystem.IsWindows() ? "Windows" : "the local environment";
        // The ownership-mismatch preamble is added only when trust is required before the
        // repository can be added.
        var prompt = new TextBlock
        {
            Text = $"{(required ? "Git reports an ownership mismatch. Select the repository root to continue.\n\n" : string.Empty)}Trust this repository?\n\n{location.GitWorkingPath}\n\nThis adds the path to the global Git safe.directory configuration in {environment} for the current user.",
            TextWrapping = TextWrapping.Wrap,
        };
        return ShowBranchDialog("Trust repository", [prompt], "Trust");
    }

    private async void OpenAccessProfiles(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var window = new AccessProfilesWindow
        {
            DataContext = viewModel.CreateAccessProfilesViewModel(),
        };
        await window.ShowDialog(this);
        // Profiles are reloaded however the dialog was closed, so any edits made in it reach the
        // repositories.
        viewModel.ReloadRepositoryAccessProfiles();
    }

    private async void OpenRepositorySettings(object? sender, RoutedEventArgs e)
    {
        // Prefers the repository bound to the clicked control, such as a tab, and falls back to
        // the selected repository.
        var repository = (sender as Control)?.DataContext as RepositoryViewModel
            ?? (DataContext as MainWindowViewModel)?.SelectedRepository;
        if (repository is null)
        {
            return;
        }

        var window = new RepositorySettingsWindow
        {
            DataContext = repository,
        };
        await window.ShowDialog(this);
    }

    private void OpenCommandLog(object? sender, RoutedEventArgs e)
    {
        // Only one command log window exists at a time; asking again brings the open one forward.
        if (_commandLogWindow is not null)
        {
            _commandLogWindow.Activate();
            return;
        }

        _commandLogWindow = new GitCommandLogWindow
        {
            DataContext = DataContext,
        };
        // The field is cleared on close so the next request creates a fresh window.
        _commandLogWindow.Closed += (_, _) => _commandLogWindow = null;
        // Non-modal and owned by this window, so the main window stays usable while the log is
        // open.
        _commandLogWindow.Show(this);
    }

    private async void OnUserError(RepositoryViewModel repository, string title, string message)
    {
        var action = new RemoteErrorWindow(title, repository.Name, message);
        // A true result from the error window means the user chose to open the repository's
        // settings.
        if (await action.ShowDialog<bool>(this))
        {
            var settings = new RepositorySettingsWindow
            {
                DataContext = repository,
            };
            await settings.ShowDialog(this);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Teardown: the lifetime token is cancelled early so pending awaits that use it stop, and
        // the timers and window events are detached before the view model is disposed.
        ResetTabDrag();
        _tabDragScrollTimer.Tick -= OnTabDragScrollTick;
        _lifetimeCts.Cancel();
        _refreshTimer.Stop();
        _refreshTimer.Tick -= OnRefreshTimerTick;
        SizeChanged -= OnWindowSizeChanged;
        Activated -= OnWindowActivated;
        Deactivated -= OnTabDragWindowDeactivated;
        if (DataContext is IAsyncDisposable asyncDisposable)
        {
#pragma warning disable VSTHRD002
            asyncDisposable.DisposeAsync().AsTask().GetAwaiter().GetResult();
#pragma warning restore VSTHRD002
        }

        if (DataContext is IDisposable disposable)
        {
            // Unsubscribes from UserError before disposal so a late error does not open a dialog
            // over a closed window.
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.UserError -= OnUserError;
            }

            disposable.Dispose();
        }
        base.OnClosed(e);
        // The token source is disposed last, after cancellation and the base close handling have
        // run.
        _lifetimeCts.Dispose();
    }
}
