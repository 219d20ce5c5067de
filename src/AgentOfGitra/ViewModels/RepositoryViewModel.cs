using System.Collections.ObjectModel;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentOfGitra.ViewModels;

/// <summary>
/// One repository tab: joins its working tree, branches, history and stashes to the services and keeps the tab's state.
/// </summary>
public sealed partial class RepositoryViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Checked in this order against the repository root; the first file that exists becomes the
    /// icon.
    /// </summary>
    private static readonly string[] AutomaticIcons = [".gitra/icon.png", "favicon.ico", "public/favicon.ico", "logo.svg", "icon.png"];

    private readonly RepositoryWorkspaceService _workspace;
    private readonly AccessProfileRegistry _accessRegistry;
    private readonly AccessProfileStore _accessStore;
    /// <summary>
    /// Serializes full refreshes and file-change status refreshes, so two snapshots are never
    /// applied at once.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private CancellationTokenSource? _operationCts;
    private CancellationTokenSource? _accessTestCts;

    public RepositoryViewModel(RepositoryEntry entry, RepositoryWorkspaceService workspace,
        AccessProfileRegistry accessRegistry, AccessProfileStore accessStore)
    {
        // Assigns the field, not the property, so construction raises neither change notifications
        // nor EntryChanged.
        this.entry = entry;
        _workspace = workspace;
        _accessRegistry = accessRegistry;
        _accessStore = accessStore;
        WorkingTree = new WorkingTreeViewModel(entry.Path, workspace);
        Branches = new BranchListViewModel(entry.Path, workspace);
        History = new HistoryViewModel(entry.Path, workspace);
        Stashes = new StashViewModel(entry.Path, workspace);
        WorkingTree.FilesChanged += OnFilesChanged;
        WorkingTree.Changed += OnRepositoryChanged;
        WorkingTree.Committed += OnRepositoryChanged;
        History.RepositoryChanged += OnRepositoryChanged;
        History.RecoveryRequested += OnRecoveryRequested;
        Branches.BranchChanged += OnRepositoryChanged;
        Stashes.RepositoryChanged += OnRepositoryChanged;
        // Must come after the entry assignment, because LoadIcon reads Entry.
        customBranchIcon = LoadIcon();
    }

    public event Action<RepositoryViewModel, string, string>? UserError;
    public event EventHandler? EntryChanged;

    public WorkingTreeViewModel WorkingTree { get; }
    public BranchListViewModel Branches { get; }
    public HistoryViewModel History { get; }
    public StashViewModel Stashes { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFavorite), nameof(IconPath), nameof(Tags))]
    private RepositoryEntry entry;

    public string Path => Entry.Path;
    public string Name => Entry.Name;
    public string RepositoryName => Name;
    public string RepositoryPath => Path;
    public bool IsFavorite => Entry.IsFavorite;
    public string? IconPath => Entry.IconPath;

    public string Tags
    {
        // A null tag list shows as an empty string.
        get => string.Join(", ", Entry.Tags ?? []);
        set
        {
            // For example " a, ,b " gives ["a", "b"]: blank entries are dropped and each tag is
            // trimmed.
            var tags = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The comparison is order-sensitive, so reordering tags counts as a change. Identical
            // text raises no EntryChanged.
            if (tags.SequenceEqual(Entry.Tags ?? [])) return;
            UpdateEntry(Entry with { Tags = tags });
        }
    }

    [ObservableProperty] private IImage? customBranchIcon;
    [ObservableProperty] private int selectedSectionIndex;
    [ObservableProperty] private bool isRefreshing;
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string accessStatus = string.Empty;
    [ObservableProperty] private string? tagWarning;
    [ObservableProperty] private string? ioErrorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(CanPush), nameof(TabIsBusy))]
    [NotifyCanExecuteChangedFor(nameof(FetchCommand), nameof(PullCommand), nameof(CancelOperationCommand))]
    private bool isOperationRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(CanPush))]
    private string branchName = string.Empty;

    [ObservableProperty] private string? upstream;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAhead))]
    private int aheadCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBehind))]
    private int behindCount;

    [ObservableProperty] private bool hasUncommittedChanges;
    [ObservableProperty] private bool hasConflicts;
    [ObservableProperty] private bool isOperationActive;

    public string Title => BranchName;
    public bool HasAhead => AheadCount > 0;
    public bool HasBehind => BehindCount > 0;
    public bool HasIoError => IoErrorMessage is not null;
    public bool TabIsBusy => IsRefreshing || IsOperationRunning || WorkingTree.IsLoading || Branches.IsLoading ||
                             History.IsLoading || Stashes.IsLoading;

    /// <summary>A branch is checked out, so it can be pushed, or published when it has no upstream.</summary>
    public bool CanPush => BranchName.Length > 0 && BranchName != "(detached)" && !IsOperationRunning;

    /// <summary>
    /// Built-in profiles always come first, then the stored ones. The list is rebuilt on every
    /// read, so ReloadAccessProfiles only has to raise change notifications.
    /// </summary>
    public IEnumerable<AccessProfile> AccessProfiles =>
        [AccessProfile.Default, AccessProfile.SshAgent, AccessProfile.Https, .. _accessStore.Profiles];

    public IEnumerable<AccessProfile> AccessProfileChoices => AccessProfiles;

    /// <summary>The repository's default profile, for remotes without a profile of their own.</summary>
    public AccessProfile? SelectedAccessProfile
    {
        // The repository path matches case-insensitively. A missing setting, or an id not in
        // AccessProfiles, falls back to the default profile, so this getter never returns null.
        get => FindProfile(_accessStore.RepositorySettings.FirstOrDefault(setting =>
            string.Equals(setting.RepositoryPath, Path, StringComparison.OrdinalIgnoreCase))?.AccessProfileId) ?? AccessProfile.Default;
        set
        {
            // Null and the current profile are ignored. Saving runs in the background, and the
            // getter shows the stored value until AssignDefaultProfileAsync raises the change.
            if (value is null || value.Id == SelectedAccessProfile?.Id) return;
            _ = AssignDefaultProfileAsync(value);
        }
    }

    public ObservableCollection<string> RemoteChoices { get; } = [];

    [ObservableProperty] private string? selectedRemote;
    [ObservableProperty] private string remoteUrl = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestAccessCommand), nameof(CancelAccessTestCommand))]
    private bool isAccessTesting;

    [ObservableProperty] private string accessTestResult = string.Empty;
    [ObservableProperty] private bool accessTestSucceeded;

    public IAsyncRelayCommand TestAccessCmd => TestAccessCommand;
    public IRelayCommand CancelAccessTestCmd => CancelAccessTestCommand;

    /// <summary>
    /// Sets Entry directly, so only the property notifications fire, not EntryChanged.
    /// </summary>
    public void SetFavorite(bool value) => Entry = Entry with { IsFavorite = value };

    public void SetIconPath(string? path)
    {
        UpdateEntry(Entry with { IconPath = path });
        // The entry is updated first because LoadIcon reads the new IconPath from it.
        CustomBranchIcon = LoadIcon();
    }

    /// <summary>
    /// Call after the store's profiles change; nothing else raises these notifications.
    /// </summary>
    public void ReloadAccessProfiles()
    {
        OnPropertyChanged(nameof(AccessProfiles));
        OnPropertyChanged(nameof(AccessProfileChoices));
        OnPropertyChanged(nameof(SelectedAccessProfile));
    }

    /// <summary>The profile chosen for a remote, else the repository's default profile.</summary>
    public AccessProfile? ProfileForRemote(string? remote) =>
        (remote is not null && Entry.RemoteProfiles?.TryGetValue(remote, out var id) == true ? FindProfile(id) : null)
        ?? SelectedAccessProfile;

    /// <summary>
    /// A null source refreshes every part.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default) => RefreshCoreAsync(null, cancellationToken);

    private async Task RefreshCoreAsync(object? source, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a canceled wait never releases a lock it did not take.
        await _refreshLock.WaitAsync(cancellationToken);
        IsRefreshing = true;
        // TabIsBusy is computed and not tied to IsRefreshing, so it is raised by hand here and in
        // the finally.
        OnPropertyChanged(nameof(TabIsBusy));
        try
        {
            // When the status read fails, remotes and parts keep their old contents. The finally
            // still clears the busy state.
            if (!await RefreshStatusCoreAsync(cancellationToken)) return;
            var remotes = await _workspace.GetRemotesAsync(Path, cancellationToken);
            SetRemoteChoices(remotes);
            // A refresh clears each part's status; the last operation's message stays until the next operation.
            var branches = (Branches.OperationStatus, Branches.OperationIsError);
            var stashes = (Stashes.OperationStatus, Stashes.OperationIsError);
            var history = (History.OperationStatus, History.OperationIsError);
            // The part that raised the change is skipped here. History is refreshed even when it
            // is the source.
            if (!ReferenceEquals(source, Branches)) await Branches.RefreshAsync(cancellationToken);
            if (!ReferenceEquals(source, Stashes)) await Stashes.RefreshAsync(cancellationToken);
            await History.RefreshAsync(cancellationToken);
            // Only restores a message the refresh cleared. A new message written during the
            // refresh is kept.
            if (Branches.OperationStatus.Length == 0) (Branches.OperationStatus, Branches.OperationIsError) = branches;
            if (Stashes.OperationStatus.Length == 0) (Stashes.OperationStatus, Stashes.OperationIsError) = stashes;
            if (History.OperationStatus.Length == 0) (History.OperationStatus, History.OperationIsError) = history;
        }
        finally
        {
            IsRefreshing = false;
            OnPropertyChanged(nameof(TabIsBusy));
            _refreshLock.Release();
        }
    }

    /// <summary>Reads the status snapshot and the state of a merge, rebase or cherry-pick into the working tree and the tab header.</summary>
    private async Task<bool> RefreshStatusCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            // All four reads finish before anything is applied, so a failed read leaves the
            // previous state intact. Merge and rebase may return null, which becomes None.
            var snapshot = await _workspace.GetSnapshotAsync(Path, cancellationToken);
            var cherryPick = await _workspace.GetCherryPickStateAsync(Path, cancellationToken);
            var merge = await _workspace.GetMergeStateAsync(Path, cancellationToken) ?? MergeState.None;
            var rebase = await _workspace.GetRebaseStateAsync(Path, cancellationToken) ?? RebaseState.None;
            WorkingTree.ApplySnapshot(snapshot.ChangedFiles);
            WorkingTree.ApplyCherryPickState(cherryPick);
            WorkingTree.ApplyMergeState(merge);
            WorkingTree.ApplyRebaseState(rebase);
            var status = snapshot.Status;
            BranchName = status.Branch;
            // An empty upstream string is stored as null.
            Upstream = status.Upstream.Length == 0 ? null : status.Upstream;
            AheadCount = status.Ahead;
            BehindCount = status.Behind;
            HasUncommittedChanges = status.ChangedFiles > 0;
            HasConflicts = status.HasConflicts;
            IsOperationActive = cherryPick.IsInProgress || merge.IsInProgress || rebase.IsInProgress;
            SetIoError(null);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure except cancellation becomes the I/O error and returns false.
            // Cancellation propagates to the caller.
            SetIoError(exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads only the status, not remotes or parts. It takes the same lock, so it cannot overlap a
    /// full refresh. Read failures end up in the I/O error rather than escaping this async void
    /// handler.
    /// </summary>
    private async void OnFilesChanged(object? sender, EventArgs e)
    {
        await _refreshLock.WaitAsync();
        try { await RefreshStatusCoreAsync(CancellationToken.None); }
        finally { _refreshLock.Release(); }
    }

    private async void OnRepositoryChanged(object? sender, EventArgs e)
    {
        // Every exception is caught, because one escaping an async void handler would be rethrown
        // on the synchronization context.
        try { await RefreshCoreAsync(sender, CancellationToken.None); }
        catch (Exception exception) { AccessStatus = exception.Message; }
    }

    private void OnRecoveryRequested(object? sender, EventArgs e) => SelectedSectionIndex = 0;

    [RelayCommand(CanExecute = nameof(CanRunRemoteOperation))]
    private Task FetchAsync() =>
        RunRemoteAsync("Fetch failed", "Fetched.", (profile, token) => _workspace.FetchAsync(Path, profile, token), RemoteOfUpstream());

    [RelayCommand(CanExecute = nameof(CanRunRemoteOperation))]
    private Task PullAsync() =>
        RunRemoteAsync("Pull failed", "Pulled.", (profile, token) => _workspace.PullAsync(Path, profile, token), RemoteOfUpstream());

    /// <summary>
    /// Fetch and pull are re-evaluated whenever IsOperationRunning changes, through its
    /// NotifyCanExecuteChangedFor list.
    /// </summary>
    private bool CanRunRemoteOperation => !IsOperationRunning;

    [RelayCommand(CanExecute = nameof(IsOperationRunning))]
    private void CancelOperation() => _operationCts?.Cancel();

    public Task<ForcePushPreview> GetForcePushPreviewAsync(string branch, CancellationToken cancellationToken) =>
        _workspace.GetForcePushPreviewAsync(Path, branch, cancellationToken);

    /// <summary>
    /// A null preview means an ordinary push; otherwise this is a force push. The profile comes
    /// from the preview's remote, else from the upstream's remote.
    /// </summary>
    public Task PushWithOptionsAsync(string branch, string upstream, ForcePushPreview? preview, CancellationToken cancellationToken, bool tags) =>
        RunRemoteAsync("Push failed", $"Pushed '{branch}'.", (profile, token) => preview is null
                ? _workspace.PushAsync(Path, profile, token, tags)
                : _workspace.ForcePushAsync(Path, preview, profile, token, tags),
            preview?.Remote ?? RemoteOfUpstream(), cancellationToken);

    public Task<IReadOnlyList<string>> GetRemotesAsync(CancellationToken cancellationToken) =>
        _workspace.GetRemotesAsync(Path, cancellationToken);

    public Task PublishBranchAsync(string branch, string remote, CancellationToken cancellationToken, bool tags) =>
        RunRemoteAsync("Publish failed", $"Published '{branch}' to '{remote}'.",
            (profile, token) => _workspace.PublishBranchAsync(Path, branch, remote, profile, token, tags), remote, cancellationToken);

    public Task FetchRemoteAsync(string name, CancellationToken cancellationToken) =>
        RunRemoteAsync("Fetch failed", $"Fetched '{name}'.",
            (profile, token) => _workspace.FetchRemoteAsync(Path, name, profile, token), name, cancellationToken);

    public Task<string> GetRemoteUrlAsync(string name, CancellationToken cancellationToken) =>
        _workspace.GetRemoteUrlAsync(Path, name, cancellationToken);

    /// <summary>
    /// Returns the outcome instead of throwing, but cancellation still propagates. The URL is
    /// trimmed before testing.
    /// </summary>
    public async Task<(bool, string)> TestRemoteConnectionAsync(string url, AccessProfile? profile, CancellationToken cancellationToken)
    {
        try
        {
            await _workspace.TestRemoteUrlAsync(Path, url.Trim(), profile, cancellationToken);
            return (true, "Connection successful.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return (false, exception.Message);
        }
    }

    public async Task AddRemoteAsync(string name, string url, AccessProfile? profile, CancellationToken cancellationToken)
    {
        // The trimmed name is used for both the remote and the profile map, so their keys match.
        await _workspace.AddRemoteAsync(Path, name.Trim(), url.Trim(), cancellationToken);
        SetRemoteProfile(null, name.Trim(), profile);
        await RefreshAsync(cancellationToken);
    }

    public async Task EditRemoteAsync(string oldName, string name, string url, AccessProfile? profile, CancellationToken cancellationToken)
    {
        await _workspace.UpdateRemoteAsync(Path, oldName, name.Trim(), url.Trim(), cancellationToken);
        // The old name's mapping is removed before the new one is set, so a rename carries the
        // profile along. A null profile leaves no mapping.
        SetRemoteProfile(oldName, name.Trim(), profile);
        await RefreshAsync(cancellationToken);
    }

    public async Task RemoveRemoteAsync(string name, CancellationToken cancellationToken)
    {
        await _workspace.RemoveRemoteAsync(Path, name, cancellationToken);
        SetRemoteProfile(name, null, null);
        await RefreshAsync(cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanTestAccess))]
    private async Task TestAccessAsync()
    {
        var remote = SelectedRemote;
        // Without a selected remote nothing runs, and the last result stays.
        if (remote is null) return;
        // The command cannot run while a test is active, so no live source is overwritten here.
        _accessTestCts = new CancellationTokenSource();
        IsAccessTesting = true;
        AccessTestResult = "Testing access to " + remote + "…";
        try
        {
            await _workspace.TestRemoteAccessAsync(Path, ProfileForRemote(remote), remote, _accessTestCts.Token);
            (AccessTestSucceeded, AccessTestResult) = (true, $"Access to '{remote}' works.");
        }
        catch (OperationCanceledException)
        {
            (AccessTestSucceeded, AccessTestResult) = (false, "Access test canceled.");
        }
        catch (Exception exception)
        {
            (AccessTestSucceeded, AccessTestResult) = (false, exception.Message);
        }
        finally
        {
            IsAccessTesting = false;
            // Cleared in the finally, so a later cancel through the null-conditional does nothing.
            _accessTestCts.Dispose();
            _accessTestCts = null;
        }
    }

    private bool CanTestAccess => !IsAccessTesting;

    [RelayCommand(CanExecute = nameof(IsAccessTesting))]
    private void CancelAccessTest() => _accessTestCts?.Cancel();

    /// <summary>
    /// Fire-and-forget; LoadRemoteUrlAsync catches every exception itself.
    /// </summary>
    partial void OnSelectedRemoteChanged(string? value) => _ = LoadRemoteUrlAsync(value);

    private async Task LoadRemoteUrlAsync(string? remote)
    {
        try { RemoteUrl = remote is null ? string.Empty : await _workspace.GetRemoteUrlAsync(Path, remote); }
        catch (Exception exception) { (RemoteUrl, AccessStatus) = (string.Empty, exception.Message); }
    }

    /// <summary>Runs a fetch, pull or push with the remote's access profile; a failure raises <see cref="UserError"/>.</summary>
    private async Task RunRemoteAsync(string failureTitle, string successMessage,
        Func<AccessProfile?, CancellationToken, Task> operation, string? remote, CancellationToken cancellationToken = default)
    {
        // A second call while one is running returns at once, with no message and no refresh.
        if (IsOperationRunning) return;
        // Linked to the caller's token, so either the caller or CancelOperation can stop the
        // operation.
        _operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        IsOperationRunning = true;
        AccessStatus = string.Empty;
        TagWarning = null;
        try
        {
            await operation(ProfileForRemote(remote), _operationCts.Token);
            AccessStatus = successMessage;
        }
        catch (Exception exception) when (exception is TagPushCanceledException or TagPushFailedException)
        {
            // Tag push outcomes set both the status and the warning. They raise no UserError.
            AccessStatus = TagWarning = exception.Message;
        }
        catch (OperationCanceledException)
        {
            AccessStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            AccessStatus = exception.Message;
            UserError?.Invoke(this, failureTitle, exception.Message);
        }
        finally
        {
            IsOperationRunning = false;
            _operationCts.Dispose();
            _operationCts = null;
        }
        // Outside the try, so the refresh follows success, failure and cancellation alike, with
        // IsOperationRunning already false. A refresh failure reaches the caller.
        await RefreshAsync();
    }

    /// <summary>
    /// Uses the current branch's remote, else "origin" if it exists, else the first remote. With no
    /// remotes it is null, and the default profile applies.
    /// </summary>
    private string? RemoteOfUpstream() =>
        Branches.Branches.FirstOrDefault(branch => branch.IsCurrent)?.Model.RemoteName
        ?? (RemoteChoices.Contains("origin") ? "origin" : RemoteChoices.FirstOrDefault());

    private void SetRemoteChoices(IReadOnlyList<string> remotes)
    {
        // Same names in the same order: the list is kept, so the selection is not reset, and only
        // the URL is reloaded.
        if (remotes.SequenceEqual(RemoteChoices))
        {
            _ = LoadRemoteUrlAsync(SelectedRemote);
            return;
        }
        var selected = SelectedRemote;
        RemoteChoices.Clear();
        foreach (var remote in remotes) RemoteChoices.Add(remote);
        // The previous selection survives if its remote still exists. Otherwise the first remote
        // is chosen, or null for an empty list.
        SelectedRemote = selected is not null && remotes.Contains(selected) ? selected : remotes.FirstOrDefault();
    }

    private void SetRemoteProfile(string? oldName, string? name, AccessProfile? profile)
    {
        // A fresh copy, so the dictionary held by the previous Entry is not mutated. Remote names
        // compare case-sensitively.
        var profiles = new Dictionary<string, string>(Entry.RemoteProfiles ?? [], StringComparer.Ordinal);
        if (oldName is not null) profiles.Remove(oldName);
        // A null name or profile only removes the old mapping.
        if (name is not null && profile is not null) profiles[name] = profile.Id;
        UpdateEntry(Entry with { RemoteProfiles = profiles });
    }

    private async Task AssignDefaultProfileAsync(AccessProfile profile)
    {
        try
        {
            await _accessRegistry.AssignRepositoryProfileAsync(_accessStore, Path, profile.Id);
            AccessStatus = $"Access profile set to {profile.Name}.";
        }
        catch (Exception exception)
        {
            AccessStatus = exception.Message;
        }
        // Raised after both success and failure, so the selection shows the stored profile again
        // when saving failed.
        OnPropertyChanged(nameof(SelectedAccessProfile));
    }

    /// <summary>
    /// A null or unknown id gives null.
    /// </summary>
    private AccessProfile? FindProfile(string? id) => id is null ? null : AccessProfiles.FirstOrDefault(profile => profile.Id == id);

    private void UpdateEntry(RepositoryEntry updated)
    {
        // Every persisted change goes through here, so listeners receive EntryChanged after Entry
        // is set.
        Entry = updated;
        EntryChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetIoError(string? message)
    {
        IoErrorMessage = message;
        OnPropertyChanged(nameof(HasIoError));
    }

    /// <summary>The chosen icon, else the first of the usual icon files in the repository.</summary>
    private IImage? LoadIcon()
    {
        // An explicit IconPath wins even when its file is missing. In that case there is no icon,
        // and the automatic files are not tried.
        var location = Entry.IconPath ?? AutomaticIcons.Select(name => System.IO.Path.Combine(Path, name)).FirstOrDefault(File.Exists);
        if (location is null || !File.Exists(location)) return null;
        try
        {
            // SVG is not read by Bitmap, so it is rendered to an in-memory PNG with a transparent
            // background.
            if (!location.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) return new Bitmap(location);
            using var svg = new Svg.Skia.SKSvg();
            svg.Load(location);
            using var png = new MemoryStream();
            svg.Save(png, SkiaSharp.SKColors.Transparent);
            // Rewound because Save leaves the position at the end of the stream.
            png.Position = 0;
            return new Bitmap(png);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // An unreadable or unsupported file gives no icon instead of an error.
            return null;
        }
    }

    public void Dispose()
    {
        // Handlers are detached first, so events raised while the parts are disposed start no
        // refresh.
        WorkingTree.FilesChanged -= OnFilesChanged;
        WorkingTree.Changed -= OnRepositoryChanged;
        WorkingTree.Committed -= OnRepositoryChanged;
        History.RepositoryChanged -= OnRepositoryChanged;
        History.RecoveryRequested -= OnRecoveryRequested;
        Branches.BranchChanged -= OnRepositoryChanged;
        Stashes.RepositoryChanged -= OnRepositoryChanged;
        // Cancels running work. The sources are disposed by the finally blocks of the methods that
        // created them.
        _operationCts?.Cancel();
        _accessTestCts?.Cancel();
        WorkingTree.Dispose();
        Branches.Dispose();
        History.Dispose();
        Stashes.Dispose();
    }
}
