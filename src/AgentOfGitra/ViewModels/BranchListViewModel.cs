/*
 * Holds the local branch, remote branch and tag lists of one repository, filters them by a search
 * query into flat lists and expandable trees, and runs branch operations through the workspace
 * service. Each operation opens with BeginOperation, which cancels any operation still running and
 * sets IsLoading, and closes with EndOperation, so IsLoading and _operationCts always describe the
 * newest operation. Successful operations usually reload everything through RefreshCoreAsync and
 * then report a message in OperationStatus. Deleting and merging a local branch take two clicks:
 * the first records a pending name or preview, and the second acts on it. Changing the selection
 * clears both pending states.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentOfGitra.ViewModels;

public sealed partial class BranchListViewModel : ViewModelBase, IDisposable
{
    private readonly RepositoryWorkspaceService _workspace;
    private readonly string _repositoryPath;
    /// <summary>
    /// Unfiltered local branches from the last reload; Branches and LocalBranchTree show only the
    /// entries that pass the search query.
    /// </summary>
    private readonly List<BranchViewModel> _allBranches = [];
    private IReadOnlyList<string> _allRemoteBranches = [];
    private IReadOnlyList<string> _remoteNames = [];
    private IReadOnlyList<string> _allTags = [];
    /// <summary>
    /// Source for the running operation, or null when idle; replaced by each BeginOperation and
    /// cleared only by the operation that owns it.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Branch name armed by the first delete click; a second click deletes only while it equals the
    /// selected branch's name.
    /// </summary>
    private string? _pendingDeleteBranchName;
    /// <summary>
    /// Preview fetched by the first merge click; while set, the next merge click on the same target
    /// performs the merge.
    /// </summary>
    private MergePreview? _mergePreview;

    public ObservableCollection<BranchViewModel> Branches { get; } = [];
    public ObservableCollection<string> RemoteBranches { get; } = [];
    public ObservableCollection<string> Tags { get; } = [];
    public ObservableCollection<RefTreeNodeViewModel> LocalBranchTree { get; } = [];
    public ObservableCollection<RefTreeNodeViewModel> RemoteBranchTree { get; } = [];
    public ObservableCollection<RefTreeNodeViewModel> TagTree { get; } = [];

    /// <summary>
    /// Set from the tree views; OnSelectedBranchNodeChanged copies the node's branch into
    /// SelectedBranch, or null for nodes that carry none.
    /// </summary>
    [ObservableProperty]
    private RefTreeNodeViewModel? selectedBranchNode;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteBranchCommand))]
    [NotifyCanExecuteChangedFor(nameof(MergeCommand))]
    private BranchViewModel? selectedBranch;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateBranchCommand))]
    private string newBranchName = string.Empty;

    /// <summary>
    /// Every change re-runs ApplyBranchFilter through OnBranchSearchQueryChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearBranchSearchCommand))]
    [NotifyCanExecuteChangedFor(nameof(MergeCommand))]
    private string branchSearchQuery = string.Empty;

    [ObservableProperty]
    private bool checkoutNewBranch = true;

    /// <summary>
    /// While true, every command except CancelOperation is disabled, and the public async methods
    /// return at once.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteBranchCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateBranchCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearBranchSearchCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))]
    [NotifyCanExecuteChangedFor(nameof(MergeCommand))]
    [NotifyPropertyChangedFor(nameof(CanCancelCurrentOperation))]
    private bool isLoading;

    [ObservableProperty]
    private string operationStatus = string.Empty;

    [ObservableProperty]
    private bool operationIsError;

    /// <summary>
    /// Read only on the confirming delete click, which then removes the upstream first, using
    /// DeleteAccessProfile.
    /// </summary>
    public bool DeleteRemoteBranch { get; set; }

    public AccessProfile? DeleteAccessProfile { get; set; }

    public event EventHandler? BranchChanged;

    /// <summary>
    /// Draws suggestions from all local branch names, not just those passing the current filter.
    /// </summary>
    public IReadOnlyList<string> GetBranchNameSuggestions(string input) =>
        BranchNameSuggestions.Find(_allBranches.Select(branch => branch.Name), input);

    public void CancelPendingConfirmation()
    {
        ResetPendingDelete();
        ResetPendingMerge();
    }

    public bool HasBranches => Branches.Count > 0;
    /// <summary>
    /// Both empty-state flags stay false during loading, so neither message shows while lists are
    /// being replaced.
    /// </summary>
    public bool HasNoBranches => !IsLoading && _allBranches.Count == 0;
    public bool HasNoMatchingBranches => !IsLoading && _allBranches.Count > 0 && Branches.Count == 0;
    public bool HasBranchSearchQuery => !string.IsNullOrWhiteSpace(BranchSearchQuery);

    /// <summary>
    /// Example: with query "fix" and one match this gives "1 matching branch"; with no query and 4
    /// branches, "4 local branches".
    /// </summary>
    public string BranchSummary
    {
        get
        {
            if (IsLoading)
            {
                return "Loading branches";
            }

            if (HasBranchSearchQuery)
            {
                return Branches.Count == 1 ? "1 matching branch" : $"{Branches.Count} matching branches";
            }

            return _allBranches.Count == 1 ? "1 local branch" : $"{_allBranches.Count} local branches";
        }
    }

    public bool HasPendingDelete => _pendingDeleteBranchName != null;

    /// <summary>
    /// Shows "Confirm Delete" only when the armed name equals the selected branch's name.
    /// </summary>
    public string DeleteBranchButtonText =>
        _pendingDeleteBranchName != null
            && _pendingDeleteBranchName == SelectedBranch?.Name
            ? "Confirm Delete"
            : "Delete";

    public string DeleteConfirmationText =>
        _pendingDeleteBranchName == null
            ? string.Empty
            : $"Click Confirm Delete to delete '{_pendingDeleteBranchName}'.";

    public string MergeButtonText => _mergePreview == null ? "Merge" : "Confirm Merge";

    /// <summary>
    /// Chooses fast-forward wording from the preview; for example, 3 commits from "dev" into "main"
    /// read "Merge 3 commit(s) from 'dev' into 'main'."
    /// </summary>
    public string MergeConfirmationText =>
        _mergePreview == null
            ? string.Empty
            : _mergePreview.IsFastForward
                ? $"Fast-forward '{_mergePreview.CurrentBranch}' by {_mergePreview.CommitCount} commit(s) from '{_mergePreview.TargetBranch}'."
                : $"Merge {_mergePreview.CommitCount} commit(s) from '{_mergePreview.TargetBranch}' into '{_mergePreview.CurrentBranch}'.";

    public bool HasPendingMerge => _mergePreview != null;

    public BranchListViewModel(string repositoryPath, RepositoryWorkspaceService workspace)
    {
        _repositoryPath = repositoryPath;
        _workspace = workspace;
    }

    /// <summary>
    /// Unlike RefreshAsync, this returns without doing anything if an operation is running; passing
    /// CancellationToken.None leaves CancelOperation as the only way to cancel it.
    /// </summary>
    public async Task CheckoutRemoteAsync(string remoteBranch)
    {
        if (IsLoading)
        {
            return;
        }

        using var operation = BeginOperation(CancellationToken.None);
        try
        {
            var localBranch = await _workspace.SwitchToRemoteAsync(_repositoryPath, remoteBranch, operation.Token);
            // Lists are reloaded before the status is written, so the message appears with the
            // updated branches.
            await RefreshCoreAsync(operation.Token);
            OperationIsError = false;
            OperationStatus = $"Checked out '{localBranch}'.";
            BranchChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// BranchChanged is raised only when the new branch was also checked out.
    /// </summary>
    public async Task CreateBranchFromRemoteAsync(string remoteBranch, string localBranch, bool checkout)
    {
        if (IsLoading)
        {
            return;
        }

        using var operation = BeginOperation(CancellationToken.None);
        try
        {
            await _workspace.CreateBranchFromRemoteAsync(_repositoryPath, remoteBranch, localBranch, checkout, operation.Token);
            await RefreshCoreAsync(operation.Token);
            OperationIsError = false;
            OperationStatus = $"Created '{localBranch}' from '{remoteBranch}'.";
            if (checkout)
            {
                BranchChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// Returns the preview for the caller to confirm, or null when busy or on failure, with the
    /// error then in OperationStatus. The remote name is made a full ref, so "origin/main" becomes
    /// "refs/remotes/origin/main".
    /// </summary>
    public async Task<MergePreview?> PreviewRemoteMergeAsync(string remoteBranch)
    {
        if (IsLoading)
        {
            return null;
        }

        using var operation = BeginOperation(CancellationToken.None);
        try
        {
            OperationIsError = false;
            return await _workspace.GetMergePreviewAsync(_repositoryPath, "refs/remotes/" + remoteBranch, operation.Token);
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
            return null;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// Merges using the branch names and hashes recorded in the preview, shows the service's result
    /// message, then raises BranchChanged.
    /// </summary>
    public async Task MergeRemoteAsync(MergePreview preview)
    {
        if (IsLoading)
        {
            return;
        }

        using var operation = BeginOperation(CancellationToken.None);
        try
        {
            OperationStatus = (await _workspace.MergeAsync(_repositoryPath, preview.TargetBranch, preview.CurrentBranch, preview.CurrentHeadHash, preview.TargetCommitHash, operation.Token)).Message;
            OperationIsError = false;
            BranchChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// Looks up the remote branch target for the caller to confirm before calling
    /// DeleteRemoteAsync; returns null when busy or on failure.
    /// </summary>
    public async Task<RemoteBranchTarget?> PreviewRemoteDeleteAsync(string remoteBranch)
    {
        if (IsLoading)
        {
            return null;
        }

        using var operation = BeginOperation(CancellationToken.None);
        try
        {
            OperationIsError = false;
            return await _workspace.GetRemoteBranchTargetAsync(_repositoryPath, remoteBranch, operation.Token);
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
            return null;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    public async Task DeleteRemoteAsync(RemoteBranchTarget target, AccessProfile profile)
    {
        if (IsLoading)
        {
            return;
        }

        using var operation = BeginOperation(CancellationToken.None);
        try
        {
            await _workspace.DeleteRemoteBranchAsync(_repositoryPath, target, profile, operation.Token);
            await RefreshCoreAsync(operation.Token);
            OperationStatus = $"Remote branch '{target.TrackingName}' deleted.";
            OperationIsError = false;
            BranchChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// The only entry point that does not check IsLoading; BeginOperation cancels whatever runs. A
    /// cancellation is reported as a plain status, not as an error.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        using var operation = BeginOperation(cancellationToken);
        try
        {
            await RefreshCoreAsync(operation.Token);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
            OperationIsError = false;
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// The selected name is captured before reloading so ApplyBranchFilter can select the same
    /// branch again. All three queries finish before any field is written, so a failure in any one
    /// leaves the previous lists in place.
    /// </summary>
    private async Task RefreshCoreAsync(CancellationToken cancellationToken)
    {
        var previousName = SelectedBranch?.Name;
        var branches = await _workspace.GetBranchesAsync(_repositoryPath, cancellationToken);
        var refs = await _workspace.GetRepositoryRefsAsync(_repositoryPath, cancellationToken);
        _remoteNames = await _workspace.GetRemotesAsync(_repositoryPath, cancellationToken);
        _allBranches.Clear();
        _allBranches.AddRange(branches.Select(branch => new BranchViewModel(branch)));
        _allRemoteBranches = refs.RemoteBranches;
        _allTags = refs.Tags;
        ApplyBranchFilter(previousName);
    }

    /// <summary>
    /// The token from the relay command is linked into the operation source, so either the
    /// command's own cancel or CancelOperation stops it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckout))]
    private async Task CheckoutAsync(CancellationToken cancellationToken)
    {
        if (SelectedBranch is not { } branch)
        {
            return;
        }

        using var operation = BeginOperation(cancellationToken);
        try
        {
            OperationIsError = false;
            // A checkout discards any armed delete, so a later delete click has to arm again.
            ResetPendingDelete();
            await _workspace.CheckoutAsync(_repositoryPath, branch.Name, operation.Token);
            await RefreshCoreAsync(operation.Token);
            OperationStatus = $"Checked out '{branch.Name}'.";
            BranchChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
            OperationIsError = false;
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanCheckout => !IsLoading && SelectedBranch != null && !SelectedBranch.IsCurrent;

    /// <summary>
    /// First click fetches a preview for the selected branch and returns, which only updates the
    /// button and confirmation text. A second click on the same target merges with the recorded
    /// names and hashes. A preview for a different target is replaced, not merged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMerge))]
    private async Task MergeAsync(CancellationToken cancellationToken)
    {
        if (SelectedBranch is not { IsCurrent: false } branch)
        {
            return;
        }

        using var operation = BeginOperation(cancellationToken);
        try
        {
            OperationIsError = false;
            ResetPendingDelete();

            // The selection handler already drops the preview on selection change; this name check
            // also replaces a preview whose target differs from the selected branch.
            if (_mergePreview == null || _mergePreview.TargetBranch != branch.Name)
            {
                _mergePreview = await _workspace.GetMergePreviewAsync(_repositoryPath, branch.Name, operation.Token);
                NotifyMergeStateChanged();
                return;
            }

            var result = await _workspace.MergeAsync(_repositoryPath, _mergePreview.TargetBranch, _mergePreview.CurrentBranch, _mergePreview.CurrentHeadHash, _mergePreview.TargetCommitHash, operation.Token);
            OperationStatus = result.Message;
            OperationIsError = false;
            ResetPendingMerge();
            BranchChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // A canceled merge drops the preview, so the next click starts with a fresh one, and
            // it still raises BranchChanged.
            OperationStatus = "Operation canceled.";
            OperationIsError = false;
            ResetPendingMerge();
            BranchChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
            ResetPendingMerge();
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanMerge => !IsLoading && SelectedBranch is { IsCurrent: false };

    /// <summary>
    /// The name is trimmed, so "  feature/x " is created as "feature/x"; CanCreateBranch already
    /// keeps whitespace-only names from reaching this point through the command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateBranch))]
    private async Task CreateBranchAsync(CancellationToken cancellationToken)
    {
        var name = NewBranchName.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        using var operation = BeginOperation(cancellationToken);
        try
        {
            OperationIsError = false;
            if (CheckoutNewBranch)
            {
                await _workspace.CreateAndCheckoutBranchAsync(_repositoryPath, name, operation.Token);
            }
            else
            {
                await _workspace.CreateBranchAsync(_repositoryPath, name, operation.Token);
            }

            // Clearing the input also disables the create command through its CanExecute
            // notification.
            NewBranchName = string.Empty;
            await RefreshCoreAsync(operation.Token);
            OperationStatus = CheckoutNewBranch
                ? $"Branch '{name}' created and checked out."
                : $"Branch '{name}' created.";
            if (CheckoutNewBranch)
            {
                BranchChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
            OperationIsError = false;
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanCreateBranch => !IsLoading && !string.IsNullOrWhiteSpace(NewBranchName);

    [RelayCommand(CanExecute = nameof(CanClearBranchSearch))]
    private void ClearBranchSearch()
    {
        BranchSearchQuery = string.Empty;
    }

    private bool CanClearBranchSearch => !IsLoading && HasBranchSearchQuery;

    /// <summary>
    /// First click only arms the selected name, clears the status and returns without starting an
    /// operation. A second click on the same branch deletes it: the upstream first when
    /// DeleteRemoteBranch is set, then the local branch by force.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteBranch))]
    private async Task DeleteBranchAsync(CancellationToken cancellationToken)
    {
        if (SelectedBranch is not { } branch)
        {
            return;
        }

        if (_pendingDeleteBranchName != branch.Name)
        {
            _pendingDeleteBranchName = branch.Name;
            OperationStatus = string.Empty;
            OperationIsError = false;
            NotifyDeleteStateChanged();
            return;
        }

        using var operation = BeginOperation(cancellationToken);
        try
        {
            OperationIsError = false;
            if (DeleteRemoteBranch)
            {
                // The remote step is refused before anything is deleted when the branch cannot
                // have its upstream removed.
                if (!branch.CanDeleteRemote)
                {
                    throw new InvalidOperationException("The upstream branch is unavailable. Refresh and try again.");
                }

                await _workspace.DeleteRemoteBranchAsync(_repositoryPath, branch.Model, DeleteAccessProfile!, operation.Token);
            }

            // The filter wraps local failures only after a remote deletion, so the message says
            // the remote side is already gone; otherwise the original exception passes to the
            // outer handlers unchanged.
            try
            {
                await _workspace.ForceDeleteBranchAsync(_repositoryPath, branch.Name, operation.Token);
            }
            catch (Exception ex) when (DeleteRemoteBranch)
            {
                throw new InvalidOperationException("Remote branch was deleted, but local branch deletion failed: " + ex.Message, ex);
            }

            // On failure the armed name is kept, so the next click retries at once without arming
            // again.
            ResetPendingDelete();
            await RefreshCoreAsync(operation.Token);
            OperationStatus = $"Branch '{branch.Name}' deleted.";
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
            OperationIsError = false;
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanDeleteBranch => !IsLoading && SelectedBranch != null && !SelectedBranch.IsCurrent;

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // Cancels only the current operation's source; EndOperation in that operation's finally
        // block resets IsLoading.
        _operationCts?.Cancel();
    }

    private bool CanCancelOperation => CanCancelCurrentOperation;

    public bool CanCancelCurrentOperation => IsLoading && _operationCts != null;

    /// <summary>
    /// Cancels the previous operation, links a new source to the caller's token and clears the
    /// status. The caller disposes the returned source through its using declaration.
    /// </summary>
    private CancellationTokenSource BeginOperation(CancellationToken cancellationToken)
    {
        _operationCts?.Cancel();
        _operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        IsLoading = true;
        OperationStatus = string.Empty;
        return _operationCts;
    }

    /// <summary>
    /// A superseded operation that ends late leaves state alone. Example: refresh A starts, refresh
    /// B replaces it; when A's finally runs, _operationCts is B's source, so IsLoading stays true
    /// until B ends.
    /// </summary>
    private void EndOperation(CancellationTokenSource operation)
    {
        if (ReferenceEquals(_operationCts, operation))
        {
            _operationCts = null;
            IsLoading = false;
        }
    }

    private void NotifyBranchStateChanged()
    {
        OnPropertyChanged(nameof(HasBranches));
        OnPropertyChanged(nameof(HasNoBranches));
        OnPropertyChanged(nameof(HasNoMatchingBranches));
        OnPropertyChanged(nameof(BranchSummary));
    }

    /// <summary>
    /// Remote branches and tags are kept when they contain the trimmed query, ignoring case; an
    /// empty query is contained in every name, so all of them are kept. Local branches match on
    /// name or upstream. The trees are then rebuilt and a branch selected.
    /// </summary>
    private void ApplyBranchFilter(string? preferredBranchName)
    {
        Branches.Clear();
        var query = BranchSearchQuery.Trim();
        RemoteBranches.Clear();
        Tags.Clear();
        foreach (var name in _allRemoteBranches.Where(name =>
            name.Contains(query, StringComparison.OrdinalIgnoreCase)))
        {
            RemoteBranches.Add(name);
        }

        foreach (var name in _allTags.Where(name => name.Contains(query, StringComparison.OrdinalIgnoreCase)))
        {
            Tags.Add(name);
        }

        foreach (var branch in string.IsNullOrWhiteSpace(query)
            ? _allBranches
            : _allBranches.Where(branch =>
                branch.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || branch.Upstream?.Contains(query, StringComparison.OrdinalIgnoreCase) == true))
        {
            Branches.Add(branch);
        }

        UpdateTree(LocalBranchTree, Branches.Select(branch => (branch.Name, (BranchViewModel?)branch)));
        UpdateTree(RemoteBranchTree, RemoteBranches.Select(name => (name, (BranchViewModel?)null)));
        // Adds remote names as top-level nodes when there is no query, when the remote name
        // matches, or when a kept remote branch lies under it; for example, remote "origin" stays
        // for query "main" because "origin/main" was kept.
        foreach (var remote in _remoteNames.Where(name => string.IsNullOrWhiteSpace(query)
            || name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || RemoteBranches.Any(branch => branch.StartsWith(name + "/", StringComparison.Ordinal))))
        {
            // Reuses a node already built from the branch names when its full name equals the
            // remote name, and only marks it as a remote.
            var item = RemoteBranchTree.FirstOrDefault(item => item.FullName == remote);
            if (item == null)
            {
                item = new RefTreeNodeViewModel(remote, remote);
                RemoteBranchTree.Add(item);
            }

            item.IsRemote = true;
        }

        UpdateTree(TagTree, Tags.Select(name => (name, (BranchViewModel?)null)));

        // Order of preference: the given name, then the current branch, then the first listed;
        // null when nothing passes the filter.
        SelectedBranch = preferredBranchName == null
            ? Branches.FirstOrDefault(branch => branch.IsCurrent) ?? Branches.FirstOrDefault()
            : Branches.FirstOrDefault(branch => branch.Name == preferredBranchName)
              ?? Branches.FirstOrDefault(branch => branch.IsCurrent)
              ?? Branches.FirstOrDefault();
        NotifyBranchStateChanged();
    }

    /// <summary>
    /// Records each node's expanded flag by full name, walking the tree recursively, and passes
    /// that map to Build before replacing the collection's contents with the new nodes.
    /// </summary>
    private static void UpdateTree(
        ObservableCollection<RefTreeNodeViewModel> target,
        IEnumerable<(string Name, BranchViewModel? Branch)> refs)
    {
        var state = new Dictionary<string, bool>(StringComparer.Ordinal);
        void Collect(IEnumerable<RefTreeNodeViewModel> nodes)
        {
            foreach (var node in nodes)
            {
                state[node.FullName] = node.IsExpanded;
                Collect(node.Children);
            }
        }

        Collect(target);
        var built = RefTreeNodeViewModel.Build(refs, state);
        target.Clear();
        foreach (var node in built)
        {
            target.Add(node);
        }
    }

    /// <summary>
    /// Remote, tag and folder nodes that carry no branch clear SelectedBranch, which disables the
    /// local branch commands.
    /// </summary>
    partial void OnSelectedBranchNodeChanged(RefTreeNodeViewModel? value) => SelectedBranch = value?.Branch;

    partial void OnSelectedBranchChanged(BranchViewModel? value)
    {
        ResetPendingDelete();
        ResetPendingMerge();
    }

    /// <summary>
    /// Refilters while trying to keep the current selection, then refreshes the properties that
    /// depend on the query.
    /// </summary>
    partial void OnBranchSearchQueryChanged(string value)
    {
        ApplyBranchFilter(SelectedBranch?.Name);
        OnPropertyChanged(nameof(HasBranchSearchQuery));
        OnPropertyChanged(nameof(BranchSummary));
    }

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasNoBranches));
        OnPropertyChanged(nameof(HasNoMatchingBranches));
        OnPropertyChanged(nameof(BranchSummary));
    }

    /// <summary>
    /// Raises notifications only when something was armed.
    /// </summary>
    private void ResetPendingDelete()
    {
        if (_pendingDeleteBranchName == null)
        {
            return;
        }

        _pendingDeleteBranchName = null;
        NotifyDeleteStateChanged();
    }

    private void NotifyDeleteStateChanged()
    {
        OnPropertyChanged(nameof(HasPendingDelete));
        OnPropertyChanged(nameof(DeleteBranchButtonText));
        OnPropertyChanged(nameof(DeleteConfirmationText));
    }

    /// <summary>
    /// Raises notifications only when a preview was held.
    /// </summary>
    private void ResetPendingMerge()
    {
        if (_mergePreview == null)
        {
            return;
        }

        _mergePreview = null;
        NotifyMergeStateChanged();
    }

    private void NotifyMergeStateChanged()
    {
        OnPropertyChanged(nameof(HasPendingMerge));
        OnPropertyChanged(nameof(MergeButtonText));
        OnPropertyChanged(nameof(MergeConfirmationText));
    }

    /// <summary>
    /// Cancels and disposes the current operation's source; IsLoading is left as it is.
    /// </summary>
    public void Dispose()
    {
        _operationCts?.Cancel();
        _operationCts?.Dispose();
        _operationCts = null;
    }
}
