using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Threading;
using AgentOfGitra.Services;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public partial class MainWindow : Window
{
    /// <summary>What <see cref="RepositoryContentTemplate.Build"/> and its deferred templates ask of the XAML runtime: this window as root, a name scope of their own.</summary>
    private sealed class TemplateServices(MainWindow root) : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider
    {
        private readonly NameScope _scope = new();
        public object RootObject => root;
        public object IntermediateRootObject => root;
        public IEnumerable<object> Parents => [];
        public object? GetService(Type serviceType) => serviceType == typeof(INameScope) ? _scope : serviceType.IsInstanceOfType(this) ? this : null;
    }

    private static Control BuildWorkspaceEntryTemplate() =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding("Name"), TextTrimming = TextTrimming.CharacterEllipsis };

    private static Button PrimaryButton(string content, bool primary = false)
    {
        var button = new Button { Content = content };
        if (primary) button.Classes.Add("primary");
        return button;
    }

    private async void DeleteBranch(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel { SelectedRepository: { } repository } || !repository.Branches.DeleteBranchCommand.CanExecute(null)) return;
        var branches = repository.Branches;
        branches.CancelPendingConfirmation();
        await branches.DeleteBranchCommand.ExecuteAsync(null);
        if (!branches.HasPendingDelete || branches.SelectedBranch is not { } branch) return;
        var deleteRemote = new CheckBox { Content = $"Also delete '{branch.Upstream}' on the remote", IsVisible = branch.CanDeleteRemote };
        _branchDialogOpen = true;
        try
        {
            if (await ShowBranchDialog("Delete branch", [new TextBlock { Text = branches.DeleteConfirmationText, TextWrapping = TextWrapping.Wrap }, deleteRemote], "Delete") && branches.HasPendingDelete)
            {
                branches.DeleteRemoteBranch = deleteRemote.IsChecked == true;
                branches.DeleteAccessProfile = repository.ProfileForRemote(branch.Model.RemoteName);
                await branches.DeleteBranchCommand.ExecuteAsync(null);
                await ShowBranchErrorAsync(branches);
            }
        }
        finally { branches.CancelPendingConfirmation(); _branchDialogOpen = false; }
    }

    /// <summary>Checks the feed, then downloads the update, then applies it and restarts: one step a click.</summary>
    private async void OnUpdateClick(object? sender, RoutedEventArgs e)
    {
        if (_applyingUpdate) return;
        UpdateButton.IsEnabled = false;
        try
        {
            _updateManager ??= UpdateCheckService.CreateManager();
            if (_updateManager is null) return;
            if (_preparedUpdate is not null)
            {
                _applyingUpdate = true;
                UpdateStatus.Text = $"Restarting to apply Gitra {_preparedUpdate.Version}…";
                _updateManager.ApplyUpdatesAndRestart(_preparedUpdate);
                return;
            }
            if (_availableUpdate is null)
            {
                _availableUpdate = await UpdateCheckService.CheckAsync(_updateManager, _lifetimeCts.Token);
                if (_availableUpdate is not null) UpdateButton.Content = "Download update";
                return;
            }
            await _updateManager.DownloadUpdatesAsync(_availableUpdate,
                progress => Dispatcher.UIThread.Post(() => UpdateStatus.Text = $"Downloading update… {progress}%"), _lifetimeCts.Token);
            _preparedUpdate = _availableUpdate.TargetFullRelease;
            UpdateStatus.Text = $"Gitra {_preparedUpdate.Version} is ready. Click to restart and apply it.";
            UpdateButton.Content = "Restart and update";
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested) { }
        catch (Exception exception)
        {
            _applyingUpdate = false;
            UpdateStatus.Text = "Update failed: " + exception.Message;
        }
        finally { UpdateButton.IsEnabled = true; }
    }

    private void OnUpdateStatusChanged(string status) => Dispatcher.UIThread.Post(() => UpdateStatus.Text = status);

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        UpdateStatus.Text = UpdateCheckService.Status;
        UpdateCheckService.StatusChanged += OnUpdateStatusChanged;
        if (DataContext is MainWindowViewModel viewModel) viewModel.UserError += OnUserError;
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        UpdateCheckService.StatusChanged -= OnUpdateStatusChanged;
        base.OnUnloaded(e);
    }

    /// <summary>Saves the window size and pending workspace changes before the window closes.</summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_closingAfterSave || e.Cancel) return;
        e.Cancel = true;
        _closingAfterSave = true;
        try
        {
            await _windowPreferences.SaveAsync(new WindowPreferences(_normalWidth, _normalHeight, _lastMaximized));
            if (DataContext is MainWindowViewModel viewModel) await viewModel.FlushWorkspaceSavesAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        Close();
    }
}
