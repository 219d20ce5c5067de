/*
 * Drives a repository's stash panel: it loads entries through the stash service, creates, pops and
 * drops stashes, and reports status text. Every operation wraps its work in BeginOperation and
 * EndOperation, which share one cancellation source and the IsLoading flag, so starting a new
 * operation cancels the running one. Create, pop and drop each reload the list once their service
 * call returns, and create and pop also raise RepositoryChanged. Dropping needs two clicks on the
 * same selection, tracked by a pending reference that any selection change clears.
 */
using System.Collections.ObjectModel;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentOfGitra.ViewModels;

public sealed partial class StashViewModel(string repositoryPath, IStashService stashes) : ViewModelBase, IDisposable {
    private readonly string _repositoryPath = repositoryPath;
    private readonly IStashService _stashes = stashes;
    /// <summary>
    /// Source for the running operation, null when idle; it is replaced by each BeginOperation and
    /// cleared by the matching EndOperation or by Dispose.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Reference of the stash waiting for a second Drop click, or null when no drop is armed.
    /// </summary>
    private string? _pendingDropReference;

    public event EventHandler? RepositoryChanged;

    public ObservableCollection<StashEntry> Stashes { get; } = [];
    public bool HasStashes => Stashes.Count > 0;
    /// <summary>
    /// This also depends on IsLoading, so OnIsLoadingChanged raises it, which keeps the empty state
    /// hidden while a load runs.
    /// </summary>
    public bool HasNoStashes => !IsLoading && Stashes.Count == 0;
    public bool CanCancelCurrentOperation => IsLoading && _operationCts is not null;
    public bool HasPendingDrop => _pendingDropReference is not null;

    /// <summary>
    /// Shows Confirm Drop only while the armed reference matches the current selection's reference.
    /// </summary>
    public string DropButtonText => _pendingDropReference is not null && _pendingDropReference == SelectedStash?.Reference
        ? "Confirm Drop"
        : "Drop";

    public string DropConfirmationText => _pendingDropReference is null
        ? string.Empty
        : $"Click Confirm Drop to permanently delete {_pendingDropReference}.";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PopCommand))]
    [NotifyCanExecuteChangedFor(nameof(DropCommand))]
    private StashEntry? selectedStash;

    [ObservableProperty]
    private string message = string.Empty;

    [ObservableProperty]
    private bool includeUntracked = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    [NotifyCanExecuteChangedFor(nameof(PopCommand))]
    [NotifyCanExecuteChangedFor(nameof(DropCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))]
    [NotifyPropertyChangedFor(nameof(CanCancelCurrentOperation))]
    private bool isLoading;

    [ObservableProperty]
    private string operationStatus = string.Empty;

    [ObservableProperty]
    private bool operationIsError;

    public async Task RefreshAsync(CancellationToken cancellationToken = default) {
        using var operation = BeginOperation(cancellationToken);
        try {
            await RefreshCoreAsync(operation.Token);
        } catch (OperationCanceledException) {
            OperationStatus = "Operation canceled.";
        } catch (Exception ex) {
            OperationStatus = ex.Message;
            OperationIsError = true;
        } finally {
            EndOperation(operation);
        }
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync(CancellationToken cancellationToken) {
        using var operation = BeginOperation(cancellationToken);
        try {
            await _stashes.CreateAsync(
                _repositoryPath,
                Message,
                IncludeUntracked,
                operation.Token);
            // The message is cleared only after the service call returns without throwing, so a
            // failed create keeps the typed text.
            Message = string.Empty;
            await RefreshCoreAsync(operation.Token);
            OperationStatus = "Stash created.";
            RepositoryChanged?.Invoke(this, EventArgs.Empty);
        } catch (OperationCanceledException) {
            OperationStatus = "Operation canceled.";
        } catch (Exception ex) {
            OperationStatus = ex.Message;
            OperationIsError = true;
        } finally {
            EndOperation(operation);
        }
    }

    private bool CanCreate => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanPop))]
    private async Task PopAsync(CancellationToken cancellationToken) {
        if (SelectedStash is not { } stash) {
            return;
        }

        using var operation = BeginOperation(cancellationToken);
        try {
            var result = await _stashes.PopAsync(
                _repositoryPath,
                stash.Reference,
                operation.Token);
            await RefreshCoreAsync(operation.Token);
            // An empty service message gets the default success text, and any other message is
            // shown as is. It is flagged as an error when IsSuccess is false, and the refresh and
            // RepositoryChanged still happen then.
            OperationStatus = result.Message.Length == 0
                ? "Stash applied and removed."
                : result.Message;
            OperationIsError = !result.IsSuccess;
            RepositoryChanged?.Invoke(this, EventArgs.Empty);
        } catch (OperationCanceledException) {
            OperationStatus = "Operation canceled.";
        } catch (Exception ex) {
            OperationStatus = ex.Message;
            OperationIsError = true;
        } finally {
            EndOperation(operation);
        }
    }

    private bool CanPop => !IsLoading && SelectedStash is not null;

    [RelayCommand(CanExecute = nameof(CanDrop))]
    private async Task DropAsync(CancellationToken cancellationToken) {
        // The selection is captured once, so the status line after the refresh names the dropped
        // stash even though the refresh replaces the selection.
        if (SelectedStash is not { } stash) {
            return;
        }

        // The first click only arms the drop. For example, with stash@{1} selected and nothing
        // armed, the click stores stash@{1} and returns; a second click with stash@{1} still
        // selected passes this check and deletes it.
        if (_pendingDropReference != stash.Reference) {
            _pendingDropReference = stash.Reference;
            NotifyDropStateChanged();
            return;
        }

        using var operation = BeginOperation(cancellationToken);
        try {
            await _stashes.DropAsync(
                _repositoryPath,
                stash.Reference,
                operation.Token);
            ResetPendingDrop();
            await RefreshCoreAsync(operation.Token);
            OperationStatus = $"{stash.Reference} deleted.";
        } catch (OperationCanceledException) {
            OperationStatus = "Operation canceled.";
        } catch (Exception ex) {
            OperationStatus = ex.Message;
            OperationIsError = true;
        } finally {
            EndOperation(operation);
        }
    }

    private bool CanDrop => !IsLoading && SelectedStash is not null;

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation() => _operationCts?.Cancel();
    private bool CanCancelOperation => CanCancelCurrentOperation;

    private async Task RefreshCoreAsync(CancellationToken cancellationToken) {
        var selectedReference = SelectedStash?.Reference;
        var stashes = await _stashes.GetStashesAsync(_repositoryPath, cancellationToken);
        Stashes.Clear();
        foreach (var stash in stashes) {
            Stashes.Add(stash);
        }

        // Reselects the entry with the same reference, or else the first entry; an empty list
        // leaves SelectedStash null, which disables Pop and Drop.
        SelectedStash = Stashes.FirstOrDefault(stash => stash.Reference == selectedReference)
            ?? Stashes.FirstOrDefault();
        // These values are computed from the collection, so they are raised by hand after the
        // rebuild.
        OnPropertyChanged(nameof(HasStashes));
        OnPropertyChanged(nameof(HasNoStashes));
    }

    private CancellationTokenSource BeginOperation(CancellationToken cancellationToken) {
        // Any operation still running is canceled first, so only the newest operation's token
        // stays live.
        _operationCts?.Cancel();
        // Linked to the caller's token, so the command's own cancellation and CancelOperation both
        // stop the work.
        _operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        IsLoading = true;
        OperationStatus = string.Empty;
        OperationIsError = false;

        return _operationCts;
    }

    private void EndOperation(CancellationTokenSource operation) {
        // Only the operation that still owns the source clears the busy state. For example, when a
        // create cancels a refresh, the refresh's finally block finds the create's source here and
        // leaves IsLoading true.
        if (ReferenceEquals(_operationCts, operation)) {
            _operationCts = null;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Any selection change disarms a pending drop, so Confirm Drop never acts on another stash.
    /// </summary>
    partial void OnSelectedStashChanged(StashEntry? value) => ResetPendingDrop();

    private void ResetPendingDrop() {
        if (_pendingDropReference is null) {
            return;
        }

        _pendingDropReference = null;
        NotifyDropStateChanged();
    }

    private void NotifyDropStateChanged() {
        OnPropertyChanged(nameof(HasPendingDrop));
        OnPropertyChanged(nameof(DropButtonText));
        OnPropertyChanged(nameof(DropConfirmationText));
    }

    partial void OnIsLoadingChanged(bool value) =>
        OnPropertyChanged(nameof(HasNoStashes));

    /// <summary>
    /// Cancels and releases the source of any running operation.
    /// </summary>
    public void Dispose() {
        _operationCts?.Cancel();
        _operationCts?.Dispose();
        _operationCts = null;
    }
}
