/*
 * Holds every registered repository, shows as tabs only those the selected workspace lists, and
 * saves registry and workspace changes as they happen. LoadAsync must run first. It reads access
 * profiles, repository entries and workspaces, builds one view model per entry, applies the active
 * workspace and refreshes the visible repositories. Selection changes go through the generated
 * change hooks, which record the active tab, save workspaces in the background and refresh
 * repositories. The _changingWorkspace, _workspacesLoaded and _suppressSelectionRefresh flags let
 * methods that rebuild tabs or selection themselves bypass those hooks. Workspace saves snapshot
 * the state and write it under a single-slot lock, and git command completions are posted to the
 * UI thread into a bounded log.
 */
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace AgentOfGitra.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Cap for CommandLog, which keeps the newest entry first; OnGitCommandCompleted drops the
    /// oldest entries beyond it.
    /// </summary>
    private const int MaxCommandLogEntries = 50;
    private readonly IGitCliRunner _git;
    private readonly RepositoryRegistry _registry;
    private readonly AccessProfileRegistry _accessRegistry;
    private readonly RepositoryWorkspaceService _workspace;
    private readonly RepositoryCloneService _cloneService;
    private readonly WorkspaceRegistry _workspaceRegistry;
    /// <summary>
    /// Every registered repository, whichever workspace lists it; Repositories holds only the
    /// selected workspace's tabs, drawn from these same instances.
    /// </summary>
    private readonly List<RepositoryViewModel> _allRepositories = [];
    /// <summary>
    /// Single-slot lock so only one workspace save writes to the registry at a time;
    /// FlushWorkspaceSavesAsync also waits on it.
    /// </summary>
    private readonly SemaphoreSlim _workspaceSaveLock = new(1, 1);
    /// <summary>
    /// True while code rebuilds Repositories or replaces selections itself, so
    /// OnSelectedWorkspaceChanged and OnSelectedRepositoryChanged return early instead of
    /// reapplying or saving.
    /// </summary>
    private bool _changingWorkspace;
    /// <summary>
    /// False until LoadAsync has built the workspaces; while it is false the change hooks do
    /// nothing and the workspace editing methods throw.
    /// </summary>
    private bool _workspacesLoaded;
    /// <summary>
    /// Set while a caller selects a repository it will refresh itself; the selection hook still
    /// records and saves the active path but skips its own refresh.
    /// </summary>
    private bool _suppressSelectionRefresh;
    /// <summary>
    /// Empty until LoadAsync loads the stored profiles, so CloneProfiles and
    /// CreateAccessProfilesViewModel can be used before loading.
    /// </summary>
    private AccessProfileStore _accessStore = new([], []);
    public ObservableCollection<RepositoryViewModel> Repositories { get; } = [];

    public ObservableCollection<WorkspaceEntry> Workspaces { get; } = [];

    public GlobalIgnoreManager? IgnoreManager { get; }
    public ObservableCollection<GitCommandLogEntry> CommandLog { get; } = [];

    /// <summary>
    /// True while this view model, the git runner or any registered repository tab, visible or not,
    /// is busy.
    /// </summary>
    public bool HasRunningGitOperations => IsBusy || _git.HasPendingCommands ||
        _allRepositories.Any(repository => repository.TabIsBusy);
    public event Action<RepositoryViewModel, string, string>? UserError;

    /// <summary>
    /// Builds its own services through CreateDefaultServices, then chains through the private tuple
    /// constructor into the main one.
    /// </summary>
    public MainWindowViewModel()
        : this(CreateDefaultServices())
    {
    }

    [ObservableProperty]
    private RepositoryViewModel? selectedRepository;

    [ObservableProperty]
    private WorkspaceEntry? selectedWorkspace;

    [ObservableProperty]
    private string statusMessage = "Ready";

    [ObservableProperty]
    private bool isBusy;

    public MainWindowViewModel(
        RepositoryRegistry registry,
        AccessProfileRegistry accessRegistry,
        RepositoryWorkspaceService workspace,
        IGitCliRunner git,
        WorkspaceRegistry? workspaceRegistry = null,
        GlobalIgnoreManager? ignoreManager = null)
    {
        _git = git;
        _registry = registry;
        _accessRegistry = accessRegistry;
        _workspace = workspace;
        _cloneService = new RepositoryCloneService(git);
        _workspaceRegistry = workspaceRegistry ?? new WorkspaceRegistry();
        IgnoreManager = ignoreManager;
        // Commands reported by this runner, including those run by the clone service built above,
        // are added to CommandLog.
        git.CommandCompleted += OnGitCommandCompleted;
    }

    private MainWindowViewModel((RepositoryRegistry Registry, AccessProfileRegistry AccessRegistry, RepositoryWorkspaceService Workspace, IGitCliRunner Git, GlobalIgnoreManager IgnoreManager) services)
        : this(services.Registry, services.AccessRegistry, services.Workspace, services.Git, ignoreManager: services.IgnoreManager)
    {
    }

    private static (RepositoryRegistry Registry, AccessProfileRegistry AccessRegistry, RepositoryWorkspaceService Workspace, IGitCliRunner Git, GlobalIgnoreManager IgnoreManager) CreateDefaultServices()
    {
        // One ignore registry is shared by the provider that supplies ignore rules to git and by
        // the manager exposed as IgnoreManager. The inner runner serves the provider, and the
        // outer runner is the one returned for all other use.
        var ignoreRegistry = new GlobalIgnoreRegistry();
        var git = new GitCliRunner(new GlobalIgnoreProvider(ignoreRegistry, new GitCliRunner()));
        return (new RepositoryRegistry(), new AccessProfileRegistry(),
            RepositoryServiceComposition.CreateWorkspace(git), git, new GlobalIgnoreManager(ignoreRegistry));
    }

    public AccessProfilesViewModel CreateAccessProfilesViewModel() => new(_accessRegistry, _accessStore);
    public IReadOnlyList<RepositorySearchResult> SearchRepositories(string query)
    {
        // Splits on spaces and drops blanks. Every term must occur case-insensitively in a
        // result's SearchText, so an empty query has no terms and matches every repository. For
        // "api web", a repository matches only if both words appear.
        var terms = (query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return _allRepositories
            .Select(repository => {
                // Collects the name of every workspace listing this repository and passes them to
                // the result.
                var memberships = Workspaces
                    .Where(workspace => workspace.RepositoryPaths.Any(path => SamePath(path, repository.Path)))
                    .Select(workspace => workspace.Name).ToArray();
                return new RepositorySearchResult(repository, memberships);
            })
            .Where(result => terms.All(term => result.SearchText.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(result => result.Repository.IsFavorite)
            .ThenBy(result => result.Repository.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(result => result.Repository.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public async Task OpenSearchResultAsync(RepositoryViewModel repository)
    {
        // Does nothing for a repository that is not registered, or when no workspace is selected.
        if (!_allRepositories.Contains(repository) || SelectedWorkspace is null)
        {
            return;
        }
        var changedWorkspace = false;
        // Selection changes below are recorded and saved by the hook but not refreshed there; the
        // refresh at the end covers them.
        _suppressSelectionRefresh = true;
        try
        {
            if (!Repositories.Contains(repository))
            {
                // A repository listed by another workspace switches to the first such workspace,
                // which rebuilds the tabs through OnSelectedWorkspaceChanged. A repository listed
                // nowhere is added to the current workspace instead.
                var owner = Workspaces.FirstOrDefault(workspace =>
                    workspace.RepositoryPaths.Any(path => SamePath(path, repository.Path)));
                if (owner is not null)
                {
                    SelectedWorkspace = owner;
                }
                else
                {
                    SelectedWorkspace.RepositoryPaths.Add(repository.Path);
                    Repositories.Add(repository);
                    changedWorkspace = true;
                }
            }
            SelectedRepository = repository;
        }
        finally { _suppressSelectionRefresh = false; }
        // Only the add branch changed membership; in the switch branch the workspace hook already
        // started a save.
        if (changedWorkspace)
        {
            await SaveWorkspacesAsync();
        }
        // Returns early inside if the repository is already loading, for example from the
        // refresh-all started by a workspace switch.
        await RefreshWorkspaceRepositoryAsync(repository);
    }

    public async Task SetFavoriteAsync(RepositoryViewModel repository, bool value)
    {
        if (!_allRepositories.Contains(repository))
        {
            return;
        }
        repository.SetFavorite(value);
        // Rewrites the whole registry list, so the favorite flag is saved together with every
        // other entry.
        await _registry.SaveAsync(_allRepositories.Select(item => item.Entry).ToArray());
    }
    /// <summary>
    /// The three built-in profiles come first, then the ones loaded from the access store.
    /// </summary>
    public IReadOnlyList<AccessProfile> CloneProfiles => [
        AccessProfile.Default, AccessProfile.SshAgent, AccessProfile.Https, .. _accessStore.Profiles ];

    public Task<RepositoryEntry> DiscoverRepositoryAsync(string path, CancellationToken token = default) => _workspace.CreateEntryAsync(path, token);
    public Task<RepositoryEntry> InitializeRepositoryAsync(string path, CancellationToken token = default) => _workspace.InitializeAsync(path, token);
    public Task TrustRepositoryAsync(string path, CancellationToken token = default) => _cloneService.TrustAsync(path, token);
    public async Task RegisterDiscoveredRepositoryAsync(RepositoryEntry entry)
        => await RegisterRepositoryAsync(entry);
    public Task<string> CloneRepositoryAsync(string parent, string name, string source, AccessProfile profile, CancellationToken token)
        => _cloneService.CloneAsync(parent, name, source, profile, token);
    public async Task RegisterClonedRepositoryAsync(RepositoryEntry entry, AccessProfile profile)
    {
        // The profile assignment is stored before RegisterRepositoryAsync creates the view model
        // for the new path.
        await _accessRegistry.AssignRepositoryProfileAsync(_accessStore, entry.Path, profile.Id);
        await RegisterRepositoryAsync(entry);
    }
    public void ReloadRepositoryAccessProfiles()
    {
        foreach (var repository in _allRepositories)
            repository.ReloadAccessProfiles();
    }
    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        StatusMessage = "Loading repositories";
        try
        {
            // Ignore setup runs first; any warning it returns replaces the final status message.
            var ignoreWarning = IgnoreManager is null ? null : await IgnoreManager.InitializeAsync();
            Repositories.Clear();
            // LoadAsync can run again, so old view models are disposed before the list is cleared
            // and everything is rebuilt from storage.
            foreach (var repository in _allRepositories)
            {
                repository.Dispose();
            }
            _allRepositories.Clear();
            // Turning this off makes the selection hooks ignore the rebuild until loading
            // finishes.
            _workspacesLoaded = false;
            // The access store must be in place before view models are created, since each one
            // receives _accessStore.
            var accessStore = await _accessRegistry.LoadAsync();
            _accessStore = accessStore;
            var entries = await _registry.LoadAsync();
            // The workspace registry is given the loaded repository entries along with its own
            // stored data.
            var store = await _workspaceRegistry.LoadAsync(entries);
            foreach (var entry in entries)
                _allRepositories.Add(CreateRepositoryViewModel(entry));
            // Filling Workspaces and setting SelectedWorkspace here must not trigger the hook, so
            // ApplyWorkspace is called directly instead.
            _changingWorkspace = true;
            Workspaces.Clear();
            foreach (var workspace in store.Workspaces)
            {
                Workspaces.Add(workspace);
            }
            // Falls back to the first workspace when no stored workspace has the active id.
            SelectedWorkspace = Workspaces.FirstOrDefault(item => item.Id == store.ActiveWorkspaceId) ?? Workspaces.First();
            ApplyWorkspace();
            _changingWorkspace = false;
            _workspacesLoaded = true;
            // Saves the state ApplyWorkspace normalized, such as an active path reset to the first
            // tab.
            await SaveWorkspacesAsync();
            if (Repositories.Count > 0)
            {
                // Visible repositories refresh concurrently; the others load when their workspace
                // is shown.
                await Task.WhenAll(Repositories.Select(r => r.RefreshAsync()));
            }
            StatusMessage = Repositories.Count == 0
                ? "Add a local Git repository to start"
                : $"Loaded {Repositories.Count} repositories";
            if (ignoreWarning is not null)
                StatusMessage = ignoreWarning;
        }
        catch (Exception exception)
        {
            // Any failure, including one from a repository refresh, ends up as the status message.
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
    public async Task AddRepositoryAsync(string path)
    {
        IsBusy = true;
        StatusMessage = "Adding repository";
        try
        {
            // Failures, including having no selected workspace, go to the status message rather
            // than to the caller.
            var entry = await _workspace.CreateEntryAsync(path);
            await RegisterRepositoryAsync(entry);
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
    private async Task RegisterRepositoryAsync(RepositoryEntry entry, CancellationToken cancellationToken = default)
    {
        if (SelectedWorkspace is null)
        {
            throw new InvalidOperationException("Select a workspace first.");
        }
        // Matches by exact path text ignoring case, unlike SamePath, so an existing view model is
        // reused when another workspace already lists the path.
        var repository = _allRepositories.FirstOrDefault(item => string.Equals(item.Path, entry.Path, StringComparison.OrdinalIgnoreCase));
        if (repository is not null && Repositories.Contains(repository))
        {
            StatusMessage = "Repository is already added";
            return;
        }
        if (repository is null)
        {
            repository = CreateRepositoryViewModel(entry);
            _allRepositories.Add(repository);
            // Only a newly created repository changes the registry; one reused from another
            // workspace is already saved there.
            await _registry.SaveAsync(_allRepositories.Select(item => item.Entry).ToArray(), cancellationToken);
        }
        SelectedWorkspace.RepositoryPaths.Add(repository.Path);
        Repositories.Add(repository);
        // The hook saves the active path but skips its refresh, since the repository is refreshed
        // explicitly below.
        _suppressSelectionRefresh = true;
        try { SelectedRepository = repository; } finally { _suppressSelectionRefresh = false; }
        await SaveWorkspacesAsync(cancellationToken);
        await repository.RefreshAsync(cancellationToken);
        StatusMessage = "Added " + entry.Name;
    }
    public async Task CreateWorkspaceAsync(string name)
    {
        if (!_workspacesLoaded)
        {
            throw new InvalidOperationException("Workspaces have not been loaded.");
        }
        // Names are compared trimmed and ignoring case, so " Main " clashes with an existing
        // "main".
        name = name.Trim();
        if (name.Length == 0)
        {
            throw new InvalidOperationException("Enter a workspace name.");
        }
        if (Workspaces.Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("A workspace with this name already exists.");
        }
        // A fresh id in 32-digit hex form, with no repositories.
        var workspace = new WorkspaceEntry(Guid.NewGuid().ToString("N"), name, []);
        Workspaces.Add(workspace);
        // Selecting it runs OnSelectedWorkspaceChanged, which clears the tabs and starts a
        // background save; the awaited save below then writes the final state.
        SelectedWorkspace = workspace;
        await SaveWorkspacesAsync();
        StatusMessage = "Created workspace " + name;
    }
    public async Task RenameSelectedWorkspaceAsync(string name)
    {
        if (!_workspacesLoaded)
        {
            throw new InvalidOperationException("Workspaces have not been loaded.");
        }
        var workspace = SelectedWorkspace ??
            throw new InvalidOperationException("Select a workspace first.");
        name = name.Trim();
        if (name.Length == 0)
        {
            throw new InvalidOperationException("Enter a workspace name.");
        }
        // The workspace itself is excluded, so a change of case only, such as "main" to "Main", is
        // allowed, while an identical name returns without saving.
        if (Workspaces.Any(item => item.Id != workspace.Id &&
            string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("A workspace with this name already exists.");
        }
        if (workspace.Name == name)
        {
            return;
        }

        var index = Workspaces.IndexOf(workspace);
        // WorkspaceEntry is a record, so with copies it under the new name, and the copy shares
        // the same RepositoryPaths list.
        var renamed = workspace with { Name = name };
        // The copy is put back at the same index and selected under the flag, so the hook does not
        // rebuild tabs whose contents are unchanged.
        _changingWorkspace = true;
        try
        {
            Workspaces[index] = renamed;
            SelectedWorkspace = renamed;
        }
        finally { _changingWorkspace = false; }
        await SaveWorkspacesAsync();
        StatusMessage = "Renamed workspace to " + name;
    }
    public async Task RemoveRepositoryFromWorkspaceAsync(RepositoryViewModel repository)
    {
        if (!_workspacesLoaded)
        {
            throw new InvalidOperationException("Workspaces have not been loaded.");
        }
        ArgumentNullException.ThrowIfNull(repository);

        var workspace = SelectedWorkspace;
        if (workspace is null)
        {
            return;
        }
        // Only a visible tab can be removed; the repository stays registered in _allRepositories
        // and listed in other workspaces.
        var index = Repositories.IndexOf(repository);
        if (index < 0)
        {
            return;
        }

        var previousSelection = SelectedRepository;
        // Removes every path that resolves to this repository, duplicates included.
        workspace.RepositoryPaths.RemoveAll(path => SamePath(path, repository.Path));
        _changingWorkspace = true;
        try
        {
            Repositories.RemoveAt(index);
            // If the removed tab was selected, the tab now at its index is chosen, or else the
            // last one. Removing the selected B from A, B, C selects C; removing the selected C
            // from A, B, C selects B via Math.Min(2, 1).
            SelectedRepository = ReferenceEquals(previousSelection, repository)
                ? Repositories.Count == 0 ? null : Repositories[Math.Min(index, Repositories.Count - 1)]
                : previousSelection;
        }
        finally { _changingWorkspace = false; }

        // The hook was suppressed, so the active path is recorded here.
        workspace.ActiveRepositoryPath = SelectedRepository?.Path;
        await SaveWorkspacesAsync();
        // The new selection is refreshed without awaiting; errors from it go to the status
        // message.
        if (!ReferenceEquals(previousSelection, SelectedRepository) && SelectedRepository is { } selected)
        {
            _ = RefreshWorkspaceRepositoryAsync(selected);
        }
        StatusMessage = "Removed " + repository.Name + " from " + workspace.Name;
    }
    public async Task MoveRepositoryTabAsync(RepositoryViewModel repository, int insertionIndex, string workspaceId)
    {
        if (!_workspacesLoaded)
            throw new InvalidOperationException("Workspaces have not been loaded.");
        ArgumentNullException.ThrowIfNull(repository);

        var workspace = SelectedWorkspace;
        // Ignores requests aimed at a workspace that is no longer selected.
        if (workspace is null || workspace.Id != workspaceId)
            return;

        var oldIndex = Repositories.IndexOf(repository);
        if (oldIndex < 0 || insertionIndex < 0 || insertionIndex > Repositories.Count)
            return;
        // insertionIndex counts the gaps between tabs, from 0 to Count, and a gap after the tab's
        // own position shifts down by one once the tab is taken out. Moving the tab at 1 to gap 3
        // of four tabs gives newIndex 2; gaps 1 and 2 both leave it at 1 and return.
        var newIndex = insertionIndex > oldIndex ? insertionIndex - 1 : insertionIndex;
        if (oldIndex == newIndex)
            return;

        // Workspace paths can contain deleted/missing entries. Move the registered Git
        // repositories in the visible order, then write them back into the persisted slots
        // they were discovered in so unrelated workspace entries do not move.
        var registeredSlots = new List<int>();
        var originalOrder = new List<string>();
        // Records the first slot of each path that has a visible tab; later duplicates and paths
        // with no tab are left alone. With paths [A, X, B, C], where X has no tab, the slots are
        // 0, 2 and 3.
        for (var i = 0; i < workspace.RepositoryPaths.Count; i++)
        {
            var path = workspace.RepositoryPaths[i];
            if (Repositories.Any(item => SamePath(item.Path, path)) &&
                !originalOrder.Any(item => SamePath(item, path)))
            {
                registeredSlots.Add(i);
                originalOrder.Add(path);
            }
        }
        // A count mismatch means the paths and the tabs disagree, so writing the paths back slot
        // by slot would misplace them.
        if (registeredSlots.Count != Repositories.Count)
            throw new InvalidOperationException("The workspace changed. Try moving the tab again.");

        var selected = SelectedRepository;
        _changingWorkspace = true;
        try
        {
            Repositories.Move(oldIndex, newIndex);
            // The captured selection is reassigned after Move under the flag, so no hook save or
            // refresh runs.
            SelectedRepository = selected;
            // Continuing the example, moving C to the front gives tabs C, A, B and paths [C, X, A,
            // B].
            for (var i = 0; i < registeredSlots.Count; i++)
                workspace.RepositoryPaths[registeredSlots[i]] = Repositories[i].Path;
            workspace.ActiveRepositoryPath = selected?.Path;
        }
        finally { _changingWorkspace = false; }

        await SaveWorkspacesAsync();
    }
    public async Task DeleteSelectedWorkspaceAsync()
    {
        if (!_workspacesLoaded)
        {
            throw new InvalidOperationException("Workspaces have not been loaded.");
        }
        var workspace = SelectedWorkspace;
        // Refuses when nothing is selected or only one workspace exists, so there is always one to
        // fall back to.
        if (workspace is null || Workspaces.Count <= 1)
        {
            throw new InvalidOperationException("At least one workspace must remain.");
        }
        // Deleting a workspace only drops its list, and its repositories stay registered. The
        // fallback is the first remaining workspace, and selecting it applies its tabs through the
        // hook.
        var fallback = Workspaces.First(item => item != workspace);
        Workspaces.Remove(workspace);
        SelectedWorkspace = fallback;
        await SaveWorkspacesAsync();
        StatusMessage = "Deleted workspace " + workspace.Name;
    }

    /// <summary>
    /// Both callers set _changingWorkspace first, because the selection set here would otherwise
    /// run OnSelectedRepositoryChanged and save mid-rebuild.
    /// </summary>
    private void ApplyWorkspace()
    {
        Repositories.Clear();
        var workspace = SelectedWorkspace;
        if (workspace is null)
        {
            SelectedRepository = null;
            return;
        }
        foreach (var path in workspace.RepositoryPaths)
        {
            // Paths without a registered repository are skipped, and a repeated path adds its tab
            // only once, in first-listed order.
            var repository = _allRepositories.FirstOrDefault(item => SamePath(path, item.Path));
            if (repository is not null && !Repositories.Contains(repository))
            {
                Repositories.Add(repository);
            }
        }
        // Prefers the stored active path, otherwise the first tab, otherwise null.
        SelectedRepository = Repositories.FirstOrDefault(item =>
            workspace.ActiveRepositoryPath is not null && SamePath(item.Path, workspace.ActiveRepositoryPath)) ??
            Repositories.FirstOrDefault();
        // Writes the chosen path back, so a stale active path is replaced.
        workspace.ActiveRepositoryPath = SelectedRepository?.Path;
    }

    /// <summary>
    /// Compares the canonical paths that GitRepositoryLocation.Parse produces, ignoring case. If
    /// either string makes Parse throw ArgumentException, the raw strings are compared ignoring
    /// case instead.
    /// </summary>
    private static bool SamePath(string first, string second)
    {
        try
        {
            return string.Equals(
                GitRepositoryLocation.Parse(first).CanonicalPath,
                GitRepositoryLocation.Parse(second).CanonicalPath,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Generated hook for SelectedRepository. It records the new tab as the workspace's active path
    /// and saves in the background. Unless suppressed, it also refreshes the repository, which
    /// returns early inside if the repository is already loading.
    /// </summary>
    partial void OnSelectedRepositoryChanged(RepositoryViewModel? value)
    {
        if (_changingWorkspace || !_workspacesLoaded || SelectedWorkspace is null)
        {
            return;
        }
        SelectedWorkspace.ActiveRepositoryPath = value?.Path;
        _ = ObserveWorkspaceSave();
        if (!_suppressSelectionRefresh && value is not null)
        {
            _ = RefreshWorkspaceRepositoryAsync(value);
        }
    }
    /// <summary>
    /// Generated hook for SelectedWorkspace; a null value is ignored. The rebuild runs under the
    /// flag so its nested selection change does not trigger a second save.
    /// </summary>
    partial void OnSelectedWorkspaceChanged(WorkspaceEntry? value)
    {
        if (_changingWorkspace || !_workspacesLoaded || value is null)
        {
            return;
        }
        _changingWorkspace = true;
        try
        {
            ApplyWorkspace();
        }
        finally
        {
            _changingWorkspace = false;
        }
        // Saves the new active workspace, then refreshes every visible tab without awaiting.
        _ = ObserveWorkspaceSave();
        foreach (var repository in Repositories)
        {
            _ = RefreshWorkspaceRepositoryAsync(repository);
        }
    }

    /// <summary>
    /// Wraps a save whose task is discarded, so a failure appears as the status message instead of
    /// going unobserved.
    /// </summary>
    private async Task ObserveWorkspaceSave()
    {
        try
        {
            await SaveWorkspacesAsync();
        }
        catch (Exception exception)
        {
            StatusMessage = "Unable to save workspaces: " + exception.Message;
        }
    }

    private async Task SaveWorkspacesAsync(CancellationToken token = default)
    {
        // Copies every workspace and its path list before waiting on the lock, so later edits to
        // the live lists cannot change what this save writes.
        var snapshot = new WorkspaceStore(Workspaces.Select(item =>
            new WorkspaceEntry(item.Id, item.Name, item.RepositoryPaths.ToList())
            {
                ActiveRepositoryPath = item.ActiveRepositoryPath
            }).ToList(), SelectedWorkspace?.Id);
        await _workspaceSaveLock.WaitAsync(token);
        try { await _workspaceRegistry.SaveAsync(snapshot, token); }
        finally { _workspaceSaveLock.Release(); }
    }
    /// <summary>
    /// Returns once it has held the lock, so a save that held the lock when this was called has
    /// finished.
    /// </summary>
    public async Task FlushWorkspaceSavesAsync()
    {
        await _workspaceSaveLock.WaitAsync();
        _workspaceSaveLock.Release();
    }

    private async Task RefreshWorkspaceRepositoryAsync(RepositoryViewModel repository)
    {
        // Skips a repository that is already refreshing or loading any of its sections, so rapid
        // tab or workspace switches do not stack refreshes.
        if (repository.IsRefreshing || repository.IsLoading || repository.WorkingTree.IsLoading ||
            repository.Branches.IsLoading || repository.History.IsLoading || repository.Stashes.IsLoading)
        {
            return;
        }
        try
        {
            await repository.RefreshAsync();
        }
        catch (Exception exception)
        {
            // Errors are reported here because most callers discard the returned task.
            StatusMessage = exception.Message;
        }
    }

    /// <summary>
    /// Exposed through the command that the attribute generates.
    /// </summary>
    [RelayCommand]
    private async Task RefreshSelectedAsync()
    {
        var repository = SelectedRepository;
        if (repository is null)
        {
            return;
        }
        IsBusy = true;
        StatusMessage = "Refreshing " + repository.Name;
        try
        {
            await repository.RefreshAsync();
            // If another tab was selected in the meantime, the completion message is left out so
            // the status does not describe a tab no longer shown.
            if (ReferenceEquals(SelectedRepository, repository))
            {
                StatusMessage = "Refreshed " + repository.Name;
            }
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The runner may raise this off the UI thread, so the bound collection is changed through the
    /// dispatcher. Newest entries go first, and the oldest beyond 50 are dropped.
    /// </summary>
    private void OnGitCommandCompleted(object? sender, GitCommandLogEntry entry)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            CommandLog.Insert(0, entry);
            while (CommandLog.Count > MaxCommandLogEntries)
            {
                CommandLog.RemoveAt(CommandLog.Count - 1);
            }
        });
    }

    /// <summary>
    /// Covers every registered repository, not only the visible tabs, and removes the handlers
    /// CreateRepositoryViewModel attached.
    /// </summary>
    public void Dispose()
    {
        foreach (var repository in _allRepositories)
        {
            repository.UserError -= OnRepositoryUserError;
            repository.EntryChanged -= OnRepositoryEntryChanged;
            repository.Dispose();
        }
    }
    private RepositoryViewModel CreateRepositoryViewModel(RepositoryEntry entry)
    {
        // Each view model gets the access store current at creation time.
        var repository = new RepositoryViewModel(entry, _workspace, _accessRegistry, _accessStore);
        repository.UserError += OnRepositoryUserError;
        repository.EntryChanged += OnRepositoryEntryChanged;
        return repository;
    }
    private void OnRepositoryUserError(RepositoryViewModel repository, string title, string message)
        => UserError?.Invoke(repository, title, message);
    /// <summary>
    /// This is an async void event handler, so any save failure must be caught here, where it is
    /// shown as the status message. The full registry list is rewritten.
    /// </summary>
    private async void OnRepositoryEntryChanged(object? sender, EventArgs e)
    {
        try
        {
            await _registry.SaveAsync(_allRepositories.Select(repository => repository.Entry).ToArray());
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }
}
