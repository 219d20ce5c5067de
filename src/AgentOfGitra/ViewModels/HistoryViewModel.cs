/*
 * Backs the commit history view: it loads commits through the workspace service into graph rows,
 * tracks single and multiple selection, and runs history-changing operations such as tagging,
 * cherry-pick, reset, rebase, move, combine and delete. Every async operation goes through
 * BeginOperation and EndOperation, which share one cancellation source and the IsLoading flag, so
 * starting a new operation cancels the one in flight. Cherry-pick and reset take two invocations:
 * the first stores a preview and switches the button text and prompt, and the second runs the
 * action against that stored preview. Successful tag, cherry-pick and reset raise
 * RepositoryChanged, while rebase, move, combine and delete raise it however they end and also
 * raise RecoveryRequested when they do not complete.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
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

public sealed partial class HistoryViewModel : ViewModelBase, IDisposable
{
    private readonly RepositoryWorkspaceService _workspace;
    private readonly string _repositoryPath;
    /// <summary>
    /// Source for the operation currently in flight, or null when none is running. BeginOperation
    /// replaces it, and EndOperation clears it only if it is still the same instance.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Preview stored by the first cherry-pick invocation; while it is set, the next invocation
    /// applies it. It is dropped on selection or scope changes, when a reset starts, and after an
    /// apply attempt unless that attempt was canceled.
    /// </summary>
    private CherryPickPreview? _cherryPickPreview;
    /// <summary>
    /// Preview stored by the first reset invocation; it is dropped on the same events as the
    /// cherry-pick preview and also whenever the reset mode changes.
    /// </summary>
    private ResetPreview? _resetPreview;

    /// <summary>
    /// Changing the row re-evaluates cherry-pick and reset availability; OnSelectedRowChanged also
    /// drops pending previews and loads the detail pane.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CherryPickCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetCommand))]
    private CommitGraphRowViewModel? selectedRow;

    /// <summary>
    /// True while an operation started by BeginOperation is current; most commands are disabled
    /// during that time and CancelOperation becomes available.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearSearchCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))]
    [NotifyCanExecuteChangedFor(nameof(CherryPickCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetCommand))]
    [NotifyPropertyChangedFor(nameof(CanCancelCurrentOperation))]
    private bool isLoading;

    [ObservableProperty]
    private bool operationIsError;

    [ObservableProperty]
    private ResetModeOption selectedResetMode;

    public event EventHandler? RepositoryChanged;
    public event EventHandler? RecoveryRequested;

    /// <summary>
    /// Non-empty only for a multi-selection; three hashes, for example, give "3 commits selected".
    /// </summary>
    public string SelectionSummary => SelectedCommitHashes.Count > 1
        ? $"{SelectedCommitHashes.Count} commits selected"
        : string.Empty;
    /// <summary>
    /// Combine needs at least two selected commits, rename exactly one and move at least one, and
    /// none of them is offered while loading.
    /// </summary>
    public bool CanPreviewCombine => !IsLoading && SelectedCommitHashes.Count >= 2;
    public bool CanPreviewRename => !IsLoading && SelectedCommitHashes.Count == 1;
    public bool CanPreviewMove => !IsLoading && SelectedCommitHashes.Count >= 1;

    /// <summary>
    /// Returns false without doing anything if another operation is running, and false on cancel or
    /// failure with the reason in OperationStatus.
    /// </summary>
    public async Task<bool> CreateTagAsync(string commitHash, string name, CancellationToken cancellationToken = default)
    {
        if (IsLoading) return false;
        using var operation = BeginOperation(cancellationToken);
        try
        {
            await _workspace.CreateTagAsync(_repositoryPath, name, commitHash, operation.Token);
            OperationStatus = $"Tag '{name}' created locally.";
        }
        catch (OperationCanceledException) { OperationStatus = "Tag creation canceled."; return false; }
        catch (Exception ex) { OperationStatus = ex.Message; OperationIsError = true; return false; }
        finally { EndOperation(operation); }
        // Reached only on success, after the finally block has already ended the operation, so
        // listeners see IsLoading false.
        RepositoryChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public ObservableCollection<CommitGraphRowViewModel> GraphRows { get; } = [];
    public CommitDetailViewModel CommitDetail { get; }

    // Multi-selection state
    public IReadOnlyList<string> SelectedCommitHashes { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// The label switches to a confirmation once a preview is stored.
    /// </summary>
    public string CherryPickButtonText => _cherryPickPreview is null ? "Cherry-pick" : "Confirm Cherry-pick";
    public string CherryPickPrompt => _cherryPickPreview is null ? string.Empty : $"Apply {_cherryPickPreview.ShortHash} to {_cherryPickPreview.CurrentBranch}: {_cherryPickPreview.Subject}";
    /// <summary>
    /// Hard mode gets a stronger confirmation label because it discards the changes.
    /// </summary>
    public string ResetButtonText => _resetPreview is null ? "Undo through commit" : SelectedResetMode.Mode == ResetMode.Hard ? "Confirm permanent delete" : "Confirm undo";
    public string ResetPrompt
    {
        get
        {
            if (_resetPreview is null) return string.Empty;
            var commitWord = _resetPreview.RemovedCommitCount == 1 ? "commit" : "commits";
            var changes = SelectedResetMode.Mode switch
            {
                ResetMode.Soft => "Changes will remain staged.",
                ResetMode.Mixed => "Changes will remain unstaged.",
                ResetMode.Hard => "Commit changes will be permanently deleted.",
                _ => string.Empty
            };
            var publishedWarning = _resetPreview.IsPublished ? $" Published history on {_resetPreview.Upstream} will be rewritten." : string.Empty;
            // For one removed commit in Mixed mode on an unpublished branch this reads "Undo 1
            // commit through <short hash>. Changes will remain unstaged."; a published branch
            // appends the rewrite warning naming the upstream.
            return $"Undo {_resetPreview.RemovedCommitCount} {commitWord} through {_resetPreview.SelectedShortHash}. {changes}{publishedWarning}";
        }
    }

    /// <summary>
    /// Order matters: the constructor selects the first entry, so Soft is the default.
    /// </summary>
    public IReadOnlyList<ResetModeOption> ResetModes { get; } = [
        new(ResetMode.Soft, "Keep changes staged"),
        new(ResetMode.Mixed, "Keep changes unstaged"),
        new(ResetMode.Hard, "Delete changes")
    ];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearSearchCommand))]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    private string operationStatus = string.Empty;

    [ObservableProperty]
    private bool includeAllBranches = true;

    public bool HasCommits => GraphRows.Count > 0;
    public bool HasNoCommits => !IsLoading && GraphRows.Count == 0;
    public string EmptyCommitsMessage => string.IsNullOrWhiteSpace(SearchQuery) ? "No commits found." : "No commits match the search.";
    public bool HasSearchQuery => !string.IsNullOrWhiteSpace(SearchQuery);
    /// <summary>
    /// Without a query the count is reported as recent commits. With a query, a count that reaches
    /// RepositoryWorkspaceService.MaxSearchResults is reported as "First N matching commits" rather
    /// than as an exact count.
    /// </summary>
    public string SearchSummary => IsLoading ? "Loading commits"
        : string.IsNullOrWhiteSpace(SearchQuery) ? $"{GraphRows.Count} recent commit{(GraphRows.Count == 1 ? string.Empty : "s")}"
        : GraphRows.Count == 1 ? "1 matching commit"
        : GraphRows.Count < RepositoryWorkspaceService.MaxSearchResults ? $"{GraphRows.Count} matching commits"
        : $"First {RepositoryWorkspaceService.MaxSearchResults} matching commits";
    /// <summary>
    /// _operationCts raises no change notification itself, so this value is refreshed through
    /// IsLoading's change notification.
    /// </summary>
    public bool CanCancelCurrentOperation => IsLoading && _operationCts is not null;

    public HistoryViewModel(string repositoryPath, RepositoryWorkspaceService workspace)
    {
        _repositoryPath = repositoryPath;
        _workspace = workspace;
        // Assigning the field rather than the property sets the default without running
        // OnSelectedResetModeChanged.
        selectedResetMode = ResetModes[0];
        CommitDetail = new CommitDetailViewModel(repositoryPath, workspace);
        // Links in the detail pane select the matching loaded row; Dispose removes this handler.
        CommitDetail.NavigateToHash += OnNavigateToHash;
    }

    /// <summary>
    /// Does not check IsLoading, so starting a refresh cancels any operation already running.
    /// Errors and cancellation end up in OperationStatus rather than propagating to the caller.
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

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private Task SearchAsync(CancellationToken cancellationToken) => RefreshAsync(cancellationToken);

    private bool CanSearch => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanClearSearch))]
    private async Task ClearSearchAsync(CancellationToken cancellationToken)
    {
        // The query is cleared before refreshing so RefreshCoreAsync sees it empty and loads the
        // recent commits.
        SearchQuery = string.Empty;
        await RefreshAsync(cancellationToken);
    }

    private bool CanClearSearch => !IsLoading && HasSearchQuery;

    [RelayCommand(CanExecute = nameof(CanCherryPick))]
    private async Task CherryPickAsync(CancellationToken cancellationToken)
    {
        // Captured once so that a selection change during the await cannot swap the row in use.
        var row = SelectedRow;
        if (row is null) return;
        using var operation = BeginOperation(cancellationToken);
        try
        {
            // Only one preview is pending at a time, so any pending reset is dropped.
            ResetPendingReset();
            // First invocation: fetch and store the preview, update the button and prompt, then
            // stop. The user must invoke the command again to apply.
            if (_cherryPickPreview is null)
            {
                _cherryPickPreview = await _workspace.GetCherryPickPreviewAsync(_repositoryPath, row.Hash, operation.Token);
                OnPropertyChanged(nameof(CherryPickButtonText));
                OnPropertyChanged(nameof(CherryPickPrompt));
                return;
            }
            // Second invocation applies the stored preview's commit together with the head hash
            // captured at preview time, not the current selection.
            var result = await _workspace.CherryPickAsync(_repositoryPath, _cherryPickPreview.CommitHash, _cherryPickPreview.CurrentHeadHash, operation.Token);
            OperationStatus = result.Message;
            ResetCherryPickPreview();
            RepositoryChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // On cancel the preview is kept, so invoking the command again retries the apply step.
            OperationStatus = "Operation canceled.";
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
            // A failed apply drops the preview, so the next invocation starts with a fresh one.
            ResetCherryPickPreview();
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// Disabled for a multi-selection; SetSelectedCommits has already dropped both previews in that
    /// case.
    /// </summary>
    private bool CanCherryPick => !IsLoading && SelectedRow is not null && SelectedCommitHashes.Count <= 1;

    [RelayCommand(CanExecute = nameof(CanReset))]
    private async Task ResetAsync(CancellationToken cancellationToken)
    {
        var row = SelectedRow;
        if (row is null) return;
        using var operation = BeginOperation(cancellationToken);
        try
        {
            // Mirrors cherry-pick: a pending cherry-pick preview is dropped so only the reset
            // preview remains.
            ResetCherryPickPreview();
            if (_resetPreview is null)
            {
                _resetPreview = await _workspace.GetResetPreviewAsync(_repositoryPath, row.Hash, operation.Token);
                NotifyResetPreviewChanged();
                return;
            }
            // Both confirmation flags are passed as true; the published-history and discard
            // warnings appear in ResetPrompt during the preview step. The mode is read now, but
            // changing the mode after the preview clears the preview, so it always matches what
            // the prompt showed.
            await _workspace.ResetAsync(_repositoryPath, SelectedResetMode.Mode, _resetPreview.SelectedCommitHash, _resetPreview.CurrentHeadHash, confirmPublishedRewrite: true, confirmDiscardChanges: true, operation.Token);
            OperationStatus = "Selected commits were undone successfully.";
            ResetPendingReset();
            RepositoryChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
            // A failed reset drops the preview, so the next invocation previews again.
            ResetPendingReset();
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanReset => !IsLoading && SelectedRow is not null && SelectedCommitHashes.Count <= 1;

    /// <summary>
    /// Hashes are stored in the order the rows are given. With more than one hash, the cherry-pick
    /// and reset previews are dropped because those commands require a single selection.
    /// </summary>
    public void SetSelectedCommits(IEnumerable<CommitGraphRowViewModel> rows)
    {
        SelectedCommitHashes = rows.Select(row => row.Hash).ToArray();

        if (SelectedCommitHashes.Count > 1)
        {
            ResetCherryPickPreview();
            ResetPendingReset();
        }

        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(CanPreviewCombine));
        OnPropertyChanged(nameof(CanPreviewRename));
        OnPropertyChanged(nameof(CanPreviewMove));
        CherryPickCommand.NotifyCanExecuteChanged();
        ResetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Copies the hashes before awaiting so later selection changes do not alter the request. No
    /// caller token is used, so only CancelOperation or another operation starting can cancel it;
    /// null means unavailable, canceled or failed.
    /// </summary>
    public async Task<CommitCombinePreview?> GetCombinePreviewAsync()
    {
        if (!CanPreviewCombine) return null;
        var hashes = SelectedCommitHashes.ToArray();
        using var operation = BeginOperation(CancellationToken.None);
        try { return await _workspace.GetPreviewAsync(_repositoryPath, hashes, operation.Token); }
        catch (OperationCanceledException) { OperationStatus = "Operation canceled."; return null; }
        catch (Exception ex) { OperationStatus = ex.Message; OperationIsError = true; return null; }
        finally { EndOperation(operation); }
    }

    /// <summary>
    /// Same flow as GetCombinePreviewAsync, guarded by the exactly-one-commit rule.
    /// </summary>
    public async Task<CommitCombinePreview?> GetRenamePreviewAsync()
    {
        if (!CanPreviewRename) return null;
        var hashes = SelectedCommitHashes.ToArray();
        using var operation = BeginOperation(CancellationToken.None);
        try { return await _workspace.GetPreviewAsync(_repositoryPath, hashes, operation.Token); }
        catch (OperationCanceledException) { OperationStatus = "Operation canceled."; return null; }
        catch (Exception ex) { OperationStatus = ex.Message; OperationIsError = true; return null; }
        finally { EndOperation(operation); }
    }

    /// <summary>
    /// Same flow as GetCombinePreviewAsync, guarded by the at-least-one-commit rule.
    /// </summary>
    public async Task<CommitCombinePreview?> GetMovePreviewAsync()
    {
        if (!CanPreviewMove) return null;
        var hashes = SelectedCommitHashes.ToArray();
        using var operation = BeginOperation(CancellationToken.None);
        try { return await _workspace.GetPreviewAsync(_repositoryPath, hashes, operation.Token); }
        catch (OperationCanceledException) { OperationStatus = "Operation canceled."; return null; }
        catch (Exception ex) { OperationStatus = ex.Message; OperationIsError = true; return null; }
        finally { EndOperation(operation); }
    }

    public async Task<RebasePreview?> GetRebasePreviewAsync(string target)
    {
        // Unlike the commit previews, a running operation is reported in OperationStatus instead
        // of returning null silently.
        if (IsLoading)
        {
            OperationStatus = "Another history operation is running. Wait for it to finish before rebasing.";
            return null;
        }
        using var operation = BeginOperation(CancellationToken.None);
        try { return await _workspace.GetRebasePreviewAsync(_repositoryPath, target, operation.Token); }
        catch (OperationCanceledException) { OperationStatus = "Operation canceled."; return null; }
        catch (Exception ex) { OperationStatus = ex.Message; OperationIsError = true; return null; }
        finally { EndOperation(operation); }
    }

    /// <summary>
    /// Not guarded by IsLoading; BeginOperation cancels any current operation. Any outcome other
    /// than Completed, including cancel and failure, raises RecoveryRequested, and
    /// RepositoryChanged is raised in every case because the repository may have changed partway.
    /// </summary>
    public async Task StartRebaseAsync(RebasePreview preview, bool confirmed)
    {
        using var operation = BeginOperation(CancellationToken.None);
        try
        {
            var result = await _workspace.StartRebaseAsync(_repositoryPath, preview, confirmed, operation.Token);
            OperationStatus = result.Message;
            if (result.Outcome != RebaseOutcome.Completed) RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled; check the repository for a paused operation.";
            RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
            RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        finally { EndOperation(operation); RepositoryChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Same pattern as StartRebaseAsync; the cancel message notes that the target branch may
    /// already exist.
    /// </summary>
    public async Task MoveCommitsAsync(CommitCombinePreview preview, string branchName, bool confirmed)
    {
        using var operation = BeginOperation(CancellationToken.None);
        try
        {
            var result = await _workspace.MoveToBranchAsync(_repositoryPath, preview, branchName, confirmed, operation.Token);
            OperationStatus = result.Message;
            if (result.Outcome != RebaseOutcome.Completed) RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = $"Operation canceled. Branch '{branchName}' may have been created; inspect the repository for a paused operation.";
            RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
            RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        finally { EndOperation(operation); RepositoryChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Same pattern as StartRebaseAsync, passing the new commit message to the service.
    /// </summary>
    public async Task CombineAsync(CommitCombinePreview preview, string message, bool confirmed)
    {
        using var operation = BeginOperation(CancellationToken.None);
        try
        {
            var result = await _workspace.CombineAsync(_repositoryPath, preview, message, confirmed, operation.Token);
            OperationStatus = result.Message;
            if (result.Outcome != RebaseOutcome.Completed) RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled; check the repository for a paused operation.";
            RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
            RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        finally { EndOperation(operation); RepositoryChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Same pattern as StartRebaseAsync, with the preview describing the commits to drop.
    /// </summary>
    public async Task DeleteCommitAsync(CommitCombinePreview preview, bool confirmed)
    {
        using var operation = BeginOperation(CancellationToken.None);
        try
        {
            var result = await _workspace.DeleteAsync(_repositoryPath, preview, confirmed, operation.Token);
            OperationStatus = result.Message;
            if (result.Outcome != RebaseOutcome.Completed) RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled; check the repository for a paused operation.";
            RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
            OperationIsError = true;
            RecoveryRequested?.Invoke(this, EventArgs.Empty);
        }
        finally { EndOperation(operation); RepositoryChanged?.Invoke(this, EventArgs.Empty); }
    }

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation() => _operationCts?.Cancel();
    private bool CanCancelOperation => CanCancelCurrentOperation;

    /// <summary>
    /// Rows laid out by CommitGraphLayout replace GraphRows entirely. Selecting the first row, or
    /// null when there are none, triggers OnSelectedRowChanged, which drops previews and loads that
    /// commit's detail.
    /// </summary>
    private async Task RefreshCoreAsync(CancellationToken cancellationToken)
    {
        var scope = IncludeAllBranches ? HistoryScope.AllBranches : HistoryScope.CurrentBranch;
        var commits = await _workspace.GetCommitsAsync(_repositoryPath, SearchQuery, cancellationToken, scope);
        var rows = CommitGraphLayout.Compute(commits);
        GraphRows.Clear();
        foreach (var row in rows)
            GraphRows.Add(new CommitGraphRowViewModel(row));
        SelectedRow = GraphRows.FirstOrDefault();
        NotifyCommitStateChanged();
    }

    /// <summary>
    /// Fire-and-forget bridge for the scope change handler; RefreshAsync catches its own exceptions
    /// and reports them in OperationStatus.
    /// </summary>
    private async void RefreshScopeObservedAsync() => await RefreshAsync();

    /// <summary>
    /// Called after GraphRows is rebuilt, since each of these derived properties depends on its
    /// count.
    /// </summary>
    private void NotifyCommitStateChanged()
    {
        OnPropertyChanged(nameof(HasCommits));
        OnPropertyChanged(nameof(HasNoCommits));
        OnPropertyChanged(nameof(EmptyCommitsMessage));
        OnPropertyChanged(nameof(SearchSummary));
    }

    partial void OnSearchQueryChanged(string value)
    {
        OnPropertyChanged(nameof(EmptyCommitsMessage));
        OnPropertyChanged(nameof(HasSearchQuery));
        OnPropertyChanged(nameof(SearchSummary));
    }

    partial void OnSelectedRowChanged(CommitGraphRowViewModel? value)
    {
        ResetCherryPickPreview();
        ResetPendingReset();
        CommitDetail.LoadCommit(value);
    }
    /// <summary>
    /// HasNoCommits and SearchSummary depend on IsLoading; an empty list, for example, only shows
    /// the empty message once loading ends.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasNoCommits));
        OnPropertyChanged(nameof(SearchSummary));
        OnPropertyChanged(nameof(CanPreviewCombine));
        OnPropertyChanged(nameof(CanPreviewRename));
        OnPropertyChanged(nameof(CanPreviewMove));
    }
    /// <summary>
    /// A scope switch drops pending previews and reloads at once; the reload cancels any operation
    /// still in flight.
    /// </summary>
    partial void OnIncludeAllBranchesChanged(bool value) { ResetCherryPickPreview(); ResetPendingReset(); RefreshScopeObservedAsync(); }
    /// <summary>
    /// The preview prompt was worded for the previous mode, so the user must preview again.
    /// </summary>
    partial void OnSelectedResetModeChanged(ResetModeOption value) => ResetPendingReset();

    /// <summary>Clears an unconfirmed cherry-pick preview.</summary>
    private void ResetCherryPickPreview()
    {
        // The null check avoids raising change notifications when nothing is pending.
        if (_cherryPickPreview is null) return;
        _cherryPickPreview = null;
        OnPropertyChanged(nameof(CherryPickButtonText));
        OnPropertyChanged(nameof(CherryPickPrompt));
    }

    private void ResetPendingReset()
    {
        // The null check avoids raising change notifications when no reset is pending.
        if (_resetPreview is null) return;
        _resetPreview = null;
        NotifyResetPreviewChanged();
    }

    private void NotifyResetPreviewChanged()
    {
        OnPropertyChanged(nameof(ResetButtonText));
        OnPropertyChanged(nameof(ResetPrompt));
    }

    private void OnNavigateToHash(string hash)
    {
        // Hashes not among the loaded rows, for example ones outside the current search or scope,
        // are ignored.
        var row = GraphRows.FirstOrDefault(r => r.Hash == hash);
        if (row is not null) SelectedRow = row;
    }

    /// <summary>
    /// Cancels the previous source without disposing it, leaving that to its owner's using block.
    /// The new source is linked to the caller token, so either the caller or CancelOperation can
    /// cancel it. Status and the error flag are cleared so old messages do not linger.
    /// </summary>
    private CancellationTokenSource BeginOperation(CancellationToken cancellationToken)
    {
        _operationCts?.Cancel();
        _operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        IsLoading = true;
        OperationIsError = false;
        OperationStatus = string.Empty;
        return _operationCts;
    }

    private void EndOperation(CancellationTokenSource operation)
    {
        // Only the current operation may clear the flag: if operation A was superseded by B, A
        // finishing later leaves IsLoading true for B.
        if (ReferenceEquals(_operationCts, operation))
        {
            _operationCts = null;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Unhooks the detail event before disposing the detail model, then cancels and releases any
    /// operation in flight.
    /// </summary>
    public void Dispose()
    {
        CommitDetail.NavigateToHash -= OnNavigateToHash;
        CommitDetail.Dispose();
        _operationCts?.Cancel();
        _operationCts?.Dispose();
        _operationCts = null;
    }
}
