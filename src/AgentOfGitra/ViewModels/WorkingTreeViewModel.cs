/*
 * Drives a Git working-tree panel. ApplySnapshot turns a list of ChangedFile models into view
 * models split into staged and unstaged lists plus a folder tree, keeping selections by path
 * across refreshes. Selecting a file cancels any pending diff load and then either opens a
 * conflict resolver or loads per-hunk views. The commit editor splits one message into subject and
 * description and runs plain or amend commits, with a two-step confirmation for amending a
 * published HEAD. Every Git call goes through BeginOperation and EndOperation, which share one
 * cancellation source and the IsLoading flag, and new repository state arrives only through
 * ApplySnapshot and the Apply*State methods.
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

public sealed partial class WorkingTreeViewModel : ViewModelBase, IDisposable
{
    private readonly RepositoryWorkspaceService _workspace;
    private readonly string _repositoryPath;
    /// <summary>
    /// Linked source for the Git operation now running. BeginOperation replaces it, and
    /// EndOperation clears it only if it is still the same instance, so CancelOperation always
    /// targets the newest operation.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Cancels the hunk load of the previously selected file and is replaced on each selection
    /// change.
    /// </summary>
    private CancellationTokenSource? _diffCts;
    /// <summary>
    /// Cancels an in-flight HEAD preview load when amend mode is toggled or the view model is
    /// disposed.
    /// </summary>
    private CancellationTokenSource? _amendLoadCts;
    /// <summary>
    /// True while ApplySnapshot rebuilds the collections. The staged, unstaged and tree selection
    /// handlers check it, so selection changes made during the rebuild do not redirect
    /// SelectedChangedFile.
    /// </summary>
    private bool _applyingSnapshot;

    /// <summary>
    /// Every file of the last snapshot. StagedFiles and UnstagedFiles hold the same instances, and
    /// a file that passes both the CanStage and CanUnstage checks appears in both.
    /// </summary>
    public ObservableCollection<ChangedFileViewModel> ChangedFiles { get; } = [];
    public ObservableCollection<ChangedFileViewModel> StagedFiles { get; } = [];
    public ObservableCollection<ChangedFileViewModel> UnstagedFiles { get; } = [];
    /// <summary>
    /// Folder tree built from UnstagedFiles only; folder nodes carry no File.
    /// </summary>
    public ObservableCollection<FileTreeNodeViewModel> UnstagedFileTree { get; } = [];
    /// <summary>
    /// The multi-selections are kept separately from the single Selected* properties. Stage and
    /// unstage prefer them and fall back to the single selection when they are empty.
    /// </summary>
    public ObservableCollection<ChangedFileViewModel> SelectedUnstagedFiles { get; } = [];
    public ObservableCollection<ChangedFileViewModel> SelectedStagedFiles { get; } = [];
    public ObservableCollection<FileTreeNodeViewModel> SelectedUnstagedTreeNodes { get; } = [];
    /// <summary>
    /// Set only while a conflicted file is selected, and replaced and disposed on every selection
    /// change.
    /// </summary>
    [ObservableProperty] private ConflictResolverViewModel? conflictResolver;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(StageSelectedCommand))] private bool isUnstagedTreeView;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(UnstageSelectedCommand))] private ChangedFileViewModel? selectedStagedFile;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(StageSelectedCommand))] private ChangedFileViewModel? selectedUnstagedFile;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(StageSelectedCommand))] private FileTreeNodeViewModel? selectedUnstagedTreeNode;
    /// <summary>
    /// The file whose diff or conflict is shown. The staged, unstaged and tree selections feed into
    /// it through their change handlers.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(StageSelectedCommand))][NotifyCanExecuteChangedFor(nameof(UnstageSelectedCommand))] private ChangedFileViewModel? selectedChangedFile;
    [ObservableProperty] private string diffText = "Select a changed file to view its diff.";

    /// <summary>
    /// Per-hunk views synthesised from the selected file's diff.
    /// </summary>
    public ObservableCollection<HunkViewModel> StagedHunks { get; } = [];
    public ObservableCollection<HunkViewModel> UnstagedHunks { get; } = [];

    /// <summary>
    /// The raw message. CommitSubject and CommitDescription are computed views over it, and editing
    /// it cancels a pending published-amend confirmation.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CommitCommand))][NotifyPropertyChangedFor(nameof(CanCommitAndPush))][NotifyPropertyChangedFor(nameof(CommitHint))] private string commitMessage = string.Empty;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CommitCommand))][NotifyPropertyChangedFor(nameof(CanCommitAndPush))][NotifyPropertyChangedFor(nameof(CommitHint))][NotifyPropertyChangedFor(nameof(CommitButtonText))][NotifyPropertyChangedFor(nameof(CommitAndPushButtonText))][NotifyPropertyChangedFor(nameof(AmendWarning))] private bool isAmend;
    /// <summary>
    /// HEAD commit details loaded on entering amend mode. It stays null while loading, which keeps
    /// CommitCommand disabled.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CommitCommand))][NotifyPropertyChangedFor(nameof(CanCommitAndPush))][NotifyPropertyChangedFor(nameof(CommitHint))][NotifyPropertyChangedFor(nameof(AmendWarning))] private AmendPreview? amendPreview;
    /// <summary>
    /// When amending a published HEAD, the first commit press only sets this flag, and the second
    /// press passes it to AmendAsync. Any message edit, amend toggle or failed commit clears it.
    /// </summary>
    private bool _confirmPublishedAmend;
    /// <summary>
    /// Set around leaving amend mode after a successful amend, so OnIsAmendChanged does not put the
    /// pre-amend draft back into the message box.
    /// </summary>
    private bool _suppressAmendDraftRestore;
    [ObservableProperty] private string operationStatus = string.Empty;
    [ObservableProperty] private bool operationIsError;
    /// <summary>
    /// Raised by BeginOperation and lowered by EndOperation. Most command CanExecute checks read
    /// it, hence the long notification list; the cherry-pick commands are refreshed in
    /// OnIsLoadingChanged instead.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(StageSelectedCommand))][NotifyCanExecuteChangedFor(nameof(UnstageSelectedCommand))][NotifyCanExecuteChangedFor(nameof(CommitCommand))][NotifyPropertyChangedFor(nameof(CanCommitAndPush))][NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))][NotifyCanExecuteChangedFor(nameof(ContinueMergeCommand))][NotifyCanExecuteChangedFor(nameof(AbortMergeCommand))][NotifyCanExecuteChangedFor(nameof(ContinueRebaseCommand))][NotifyCanExecuteChangedFor(nameof(AbortRebaseCommand))][NotifyPropertyChangedFor(nameof(CommitHint))][NotifyPropertyChangedFor(nameof(CanCancelCurrentOperation))] private bool isLoading;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CommitCommand))][NotifyPropertyChangedFor(nameof(CanCommitAndPush))][NotifyPropertyChangedFor(nameof(CommitHint))] private bool hasStagedChanges;
    /// <summary>
    /// Recomputed in ApplySnapshot. Continuing a cherry-pick, merge or rebase stays disabled while
    /// it is true.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ContinueCherryPickCommand))][NotifyCanExecuteChangedFor(nameof(ContinueMergeCommand))][NotifyCanExecuteChangedFor(nameof(ContinueRebaseCommand))][NotifyPropertyChangedFor(nameof(CherryPickStatus))] private bool hasConflicts;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ContinueCherryPickCommand))][NotifyCanExecuteChangedFor(nameof(AbortCherryPickCommand))][NotifyCanExecuteChangedFor(nameof(CommitCommand))][NotifyPropertyChangedFor(nameof(CanCommitAndPush))][NotifyPropertyChangedFor(nameof(HasCherryPickInProgress))][NotifyPropertyChangedFor(nameof(CherryPickStatus))][NotifyPropertyChangedFor(nameof(CanEditCommit))] private CherryPickState cherryPickState = CherryPickState.None;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ContinueMergeCommand))][NotifyCanExecuteChangedFor(nameof(AbortMergeCommand))][NotifyCanExecuteChangedFor(nameof(CommitCommand))][NotifyPropertyChangedFor(nameof(CanCommitAndPush))][NotifyPropertyChangedFor(nameof(HasMergeInProgress))][NotifyPropertyChangedFor(nameof(MergeStatus))][NotifyPropertyChangedFor(nameof(CanEditCommit))] private MergeState mergeState = MergeState.None;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ContinueRebaseCommand))][NotifyCanExecuteChangedFor(nameof(AbortRebaseCommand))][NotifyCanExecuteChangedFor(nameof(CommitCommand))][NotifyPropertyChangedFor(nameof(CanCommitAndPush))][NotifyPropertyChangedFor(nameof(HasRebaseInProgress))][NotifyPropertyChangedFor(nameof(RebaseStatus))][NotifyPropertyChangedFor(nameof(CanEditCommit))] private RebaseState rebaseState = RebaseState.None;
    /// <summary>
    /// Number of staged files shown in CommitHint, set in ApplySnapshot alongside HasStagedChanges.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CommitHint))] private int stagedFileCount;
    /// <summary>
    /// These computed counts read the collections directly and are re-announced by
    /// NotifyFileCollectionProperties after each snapshot.
    /// </summary>
    public int StagedFilesCount => StagedFiles.Count;
    public int UnstagedFilesCount => UnstagedFiles.Count;
    public bool HasStagedFiles => StagedFiles.Count > 0;
    public bool HasUnstagedFiles => UnstagedFiles.Count > 0;
    /// <summary>
    /// The conflict counts scan ChangedFiles on every read. NotifyConflictNavigationChanged
    /// announces them when the snapshot or the selection changes.
    /// </summary>
    public int ConflictFileCount => ChangedFiles.Count(static file => file.IsConflict);
    public bool HasConflictFiles => ConflictFileCount > 0;
    /// <summary>
    /// Example: with three conflicts and the second selected, this gives "Conflict 2 of 3". With no
    /// conflict selected it gives "3 conflicts", or "1 conflict" when there is only one.
    /// </summary>
    public string ConflictNavigationText
    {
        get
        {
            var conflicts = ChangedFiles.Where(static file => file.IsConflict).ToList();
            var position = SelectedChangedFile is null ? -1 : conflicts.IndexOf(SelectedChangedFile);
            return position < 0 ? $"{conflicts.Count} conflict" + (conflicts.Count == 1 ? "" : "s") : $"Conflict {position + 1} of {conflicts.Count}";
        }
    }
    public bool HasStagedHunks => StagedHunks.Count > 0;
    public bool HasUnstagedHunks => UnstagedHunks.Count > 0;
    public bool HasAnyHunks => StagedHunks.Count > 0 || UnstagedHunks.Count > 0;

    public string CommitSubject
    {
        // Returns the first line only, with a trailing carriage return removed so Windows line
        // endings do not leak into the subject.
        get => CommitMessage.Split('\n', 2)[0].TrimEnd('\r');
        set => SetCommitParts(value ?? string.Empty, CommitDescription);
    }

    public string CommitDescription
    {
        get
        {
            // Skips the first newline and then at most one more line break, so "Fix\n\nBody"
            // yields "Body" and "Fix\nBody" also yields "Body".
            var separator = CommitMessage.IndexOf('\n');
            if (separator < 0)
            {
                return string.Empty;
            }

            var body = CommitMessage[(separator + 1)..];
            return body.StartsWith("\r\n", StringComparison.Ordinal) ? body[2..] : body.StartsWith('\n') ? body[1..] : body;
        }
        set => SetCommitParts(CommitSubject, value ?? string.Empty);
    }

    /// <summary>
    /// Rebuilds the message with one blank line between subject and description. An empty
    /// description leaves just the subject, so clearing the description also drops the blank line.
    /// Example: subject "Fix" and description "Body" give "Fix\n\nBody", which the getters split
    /// back into the same two parts.
    /// </summary>
    private void SetCommitParts(string subject, string description)
    {
        CommitMessage = description.Length == 0 ? subject : subject + "\n\n" + description;
    }

    /// <summary>
    /// Applies the same rule as CanCommit, exposed as a public bindable property.
    /// </summary>
    public bool CanCommitAndPush => CanCommit;
    /// <summary>
    /// Both button texts switch to a confirm wording once a published amend awaits its second
    /// press. Because _confirmPublishedAmend is a plain field, ResetAmendConfirmation and
    /// CommitCoreAsync raise their change notifications by hand.
    /// </summary>
    public string CommitAndPushButtonText => _confirmPublishedAmend ? "Confirm Amend & Push" : IsAmend ? "Amend & Push" : "Commit & Push";
    public string CommitButtonText => _confirmPublishedAmend ? "Confirm Published Amend" : IsAmend ? "Amend" : "Commit";
    public string AmendWarning => IsAmend ? AmendPreview?.Warning ?? string.Empty : string.Empty;
    public bool HasCherryPickInProgress => CherryPickState.IsInProgress;
    public bool HasMergeInProgress => MergeState.IsInProgress;
    public bool HasRebaseInProgress => RebaseState.IsInProgress;
    /// <summary>
    /// Commit editing is locked while a cherry-pick, merge or rebase is in progress.
    /// </summary>
    public bool CanEditCommit => !HasCherryPickInProgress && !HasMergeInProgress && !HasRebaseInProgress;
    public string CherryPickStatus => HasConflicts ? "Cherry-pick is paused. Resolve and stage every conflict, then continue or abort." : "Cherry-pick is ready to continue, or you can abort it.";
    public string MergeStatus => HasConflicts ? "Merge is paused. Resolve and stage every conflict, then continue or abort." : "Merge is ready to continue, or you can abort it.";
    public string RebaseStatus => HasConflicts ? "Rebase is paused. Resolve and stage every conflict, then continue or abort." : "Rebase is ready to continue, or you can abort it.";
    public string CommitHint
    {
        // Checks run in priority order and the first match wins: a running operation, an amend
        // preview still loading, an empty subject, an amend with nothing new, a message-only
        // amend, a staged amend, then the plain commit cases. Example: amending with 2 staged
        // files gives "Amend HEAD with 2 staged files."
        get
        {
            if (IsLoading)
            {
                return "Git operation is running.";
            }

            if (IsAmend && AmendPreview is null)
            {
                return "Loading HEAD commit...";
            }

            if (string.IsNullOrWhiteSpace(CommitSubject))
            {
                return "Enter a commit message.";
            }

            // Both messages are trimmed before comparing, so adding only whitespace does not count
            // as a change; CanCommit uses the same comparison.
            if (IsAmend && !HasStagedChanges && string.Equals(AmendPreview?.CurrentMessage.Trim(), CommitMessage.Trim(), StringComparison.Ordinal))
            {
                return "Change the commit message or stage at least one file.";
            }

            if (IsAmend && !HasStagedChanges)
            {
                return "Amend the HEAD commit message.";
            }

            if (IsAmend)
            {
                return $"Amend HEAD with {StagedFileCount} staged file{(StagedFileCount == 1 ? "" : "s")}.";
            }

            return !HasStagedChanges ? "Stage at least one file to commit."
                : $"{StagedFileCount} staged file{(StagedFileCount == 1 ? "" : "s")} ready to commit.";
        }
    }
    /// <summary>
    /// Changed follows cherry-pick, merge and rebase steps and conflict resolution. FilesChanged
    /// follows staging, unstaging, discards, file actions and hunk applies. Committed follows the
    /// Commit command only, not CommitForPushAsync.
    /// </summary>
    public event EventHandler? Changed;
    public event EventHandler? FilesChanged;
    public event EventHandler? Committed;
    /// <summary>
    /// Message typed before entering amend mode, restored when amend mode is left without
    /// committing.
    /// </summary>
    private string _commitDraftBeforeAmend = string.Empty;

    /// <summary>
    /// Command CanExecute checks read the Count of the selection collections, which raise no
    /// property notifications, so collection changes re-evaluate the commands here.
    /// </summary>
    public WorkingTreeViewModel(string repositoryPath, RepositoryWorkspaceService workspace)
    {
        _repositoryPath = repositoryPath;
        _workspace = workspace;
        SelectedUnstagedFiles.CollectionChanged += (_, _) => StageSelectedCommand.NotifyCanExecuteChanged();
        SelectedUnstagedTreeNodes.CollectionChanged += (_, _) => StageSelectedCommand.NotifyCanExecuteChanged();
        SelectedStagedFiles.CollectionChanged += (_, _) => UnstageSelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds all file collections from a fresh status list while keeping the user's place.
    /// Multi-selections are restored by path, the focused file by path or else the first file, and
    /// a selected conflict keeps its existing view model. Selections whose paths vanished are
    /// dropped.
    /// </summary>
    public void ApplySnapshot(IReadOnlyList<ChangedFile> files)
    {
        var previousSelected = SelectedChangedFile;
        var selectedUnstagedPaths = SelectedUnstagedFiles.Select(static file => file.Path).ToHashSet(StringComparer.Ordinal);
        var selectedStagedPaths = SelectedStagedFiles.Select(static file => file.Path).ToHashSet(StringComparer.Ordinal);
        var selectedTreePaths = SelectedUnstagedTreeNodes.Select(static node => node.Path).ToHashSet(StringComparer.Ordinal);
        var previousPath = SelectedChangedFile?.Path;
        // The conflict view model is reused only when the same path is still conflicted and its
        // model compares equal to the old one. SelectedChangedFile is then handed the instance it
        // already holds, so the generated setter sees no change and the open conflict resolver is
        // not rebuilt.
        var preserveConflict = previousSelected is not null && previousSelected.IsConflict
            && files.Any(file => file.Path == previousPath && file.IsConflict && file == previousSelected.Model);

        // Set before clearing, so selection handlers fired by the rebuild leave
        // SelectedChangedFile alone; the finally block lowers it even if rebuilding throws.
        _applyingSnapshot = true;
        try
        {
            ChangedFiles.Clear();
            StagedFiles.Clear();
            UnstagedFiles.Clear();
            foreach (var model in files)
            {
                var item = preserveConflict && model.Path == previousPath
                    ? previousSelected!
                    : new ChangedFileViewModel(model);
                ChangedFiles.Add(item);
                // Both checks run independently, so one item can be listed on both sides.
                if (item.CanUnstage)
                {
                    StagedFiles.Add(item);
                }

                if (item.CanStage)
                {
                    UnstagedFiles.Add(item);
                }
            }

            // The tree must exist before tree selections are restored, since restoring looks up
            // the new nodes by path.
            BuildUnstagedFileTree();
            SelectedUnstagedFiles.Clear();
            foreach (var file in UnstagedFiles.Where(file => selectedUnstagedPaths.Contains(file.Path)))
            {
                SelectedUnstagedFiles.Add(file);
            }

            SelectedStagedFiles.Clear();
            foreach (var file in StagedFiles.Where(file => selectedStagedPaths.Contains(file.Path)))
            {
                SelectedStagedFiles.Add(file);
            }

            SelectedUnstagedTreeNodes.Clear();
            // EnumerateTree walks every depth, so a selected nested folder or file is found again.
            foreach (var node in EnumerateTree(UnstagedFileTree).Where(node => selectedTreePaths.Contains(node.Path)))
            {
                SelectedUnstagedTreeNodes.Add(node);
            }

            NotifyFileCollectionProperties();
            StagedFileCount = ChangedFiles.Count(static file => file.CanUnstage);
            HasStagedChanges = StagedFileCount > 0;
            HasConflicts = ChangedFiles.Any(static file => file.IsConflict);
            // If the file differs, this assignment runs OnSelectedChangedFileChanged, which
            // reloads hunks or the conflict resolver. With an empty list the selection becomes
            // null.
            SelectedChangedFile = previousPath is null
                ? ChangedFiles.FirstOrDefault()
                : ChangedFiles.FirstOrDefault(f => f.Path == previousPath) ?? ChangedFiles.FirstOrDefault();
            if (preserveConflict)
            {
                // The single-selection properties are pointed back at the kept conflict instance.
                // The _applyingSnapshot guard stops these assignments from reassigning
                // SelectedChangedFile.
                SelectedUnstagedFile = UnstagedFiles.FirstOrDefault(file => ReferenceEquals(file, previousSelected));
                SelectedStagedFile = StagedFiles.FirstOrDefault(file => ReferenceEquals(file, previousSelected));
                SelectedUnstagedTreeNode = EnumerateTree(UnstagedFileTree).FirstOrDefault(node => ReferenceEquals(node.File, previousSelected));
            }

            // Placed after the assignment above, so this text replaces the generic prompt written
            // by the null-selection handler.
            if (SelectedChangedFile is null)
            {
                DiffText = "Working tree clean.";
            }
        }
        finally
        {
            _applyingSnapshot = false;
        }

        // Raised after the guard is lifted, so the navigation text and commands see the final
        // collections and selection.
        NotifyConflictNavigationChanged();
        StageSelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Groups unstaged paths into nested folder nodes and keeps each folder's expanded state from
    /// the previous tree. New folders start expanded, and file nodes never are.
    /// </summary>
    private void BuildUnstagedFileTree()
    {
        // Keyed case-insensitively by the slash-joined folder path, matching how nodes are looked
        // up below.
        var expanded = EnumerateTree(UnstagedFileTree)
            .Where(static node => node.IsDirectory)
            .ToDictionary(static node => node.Path, static node => node.IsExpanded, StringComparer.OrdinalIgnoreCase);
        UnstagedFileTree.Clear();
        // Sorting first makes siblings appear in alphabetical order, because each node is appended
        // when it is first met.
        foreach (var file in UnstagedFiles.OrderBy(static file => file.Path, StringComparer.OrdinalIgnoreCase))
        {
            // Both separators are accepted and empty segments are dropped, so "src\app//Main.cs"
            // and "src/app/Main.cs" land in the same nodes.
            var segments = file.Path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                continue;
            }

            // Example: "src/app/Main.cs" walks or creates folder "src" (path src), then folder
            // "app" (path src/app), and finally a file node "Main.cs" holding the file.
            var children = UnstagedFileTree;
            var path = string.Empty;
            for (var index = 0; index < segments.Length; index++)
            {
                var isFile = index == segments.Length - 1;
                var segment = segments[index];
                path = path.Length == 0 ? segment : $"{path}/{segment}";
                // A folder and a file with the same name stay separate nodes, because the node
                // kind must match as well as the name.
                var node = children.FirstOrDefault(item => item.IsDirectory == !isFile && string.Equals(item.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (node is null)
                {
                    // Folders default to expanded unless the old tree recorded them as collapsed;
                    // file nodes are never expanded.
                    node = new FileTreeNodeViewModel(segment, path, isFile ? file : null)
                    {
                        IsExpanded = !isFile && (!expanded.TryGetValue(path, out var isExpanded) || isExpanded)
                    };
                    children.Add(node);
                }

                children = node.Children;
            }
        }
    }

    /// <summary>
    /// Walks the tree depth-first and lazily, yielding each parent before its children at every
    /// level.
    /// </summary>
    private static IEnumerable<FileTreeNodeViewModel> EnumerateTree(IEnumerable<FileTreeNodeViewModel> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in EnumerateTree(node.Children))
            {
                yield return child;
            }
        }
    }

    private void NotifyFileCollectionProperties()
    {
        OnPropertyChanged(nameof(StagedFilesCount));
        OnPropertyChanged(nameof(UnstagedFilesCount));
        OnPropertyChanged(nameof(HasStagedFiles));
        OnPropertyChanged(nameof(HasUnstagedFiles));
    }

    /// <summary>
    /// Previous is also enabled when no conflict is focused but some exist; it then jumps to the
    /// last conflict.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectPreviousConflict))]
    private void SelectPreviousConflict() => SelectConflictOffset(-1);

    private bool CanSelectPreviousConflict
    {
        get
        {
            var selectedIndex = GetSelectedConflictIndex();
            return selectedIndex > 0 || (selectedIndex < 0 && ConflictFileCount > 0);
        }
    }

    /// <summary>
    /// With no conflict focused, Next starts at the first one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectNextConflict))]
    private void SelectNextConflict() => SelectConflictOffset(1);

    private bool CanSelectNextConflict
    {
        get
        {
            var selectedIndex = GetSelectedConflictIndex();
            return ConflictFileCount > 0 && selectedIndex < ConflictFileCount - 1;
        }
    }

    private void SelectConflictOffset(int offset)
    {
        var conflicts = ChangedFiles.Where(static file => file.IsConflict).ToList();
        var selectedIndex = SelectedChangedFile is null ? -1 : conflicts.IndexOf(SelectedChangedFile);
        // Example: with conflicts [a, b, c] and b selected, offset -1 gives a. With a non-conflict
        // selected, -1 gives c and +1 gives a. Targets past either end are ignored, so navigation
        // does not wrap around.
        var targetIndex = selectedIndex < 0 ? (offset < 0 ? conflicts.Count - 1 : 0) : selectedIndex + offset;
        if (targetIndex >= 0 && targetIndex < conflicts.Count)
        {
            SelectedChangedFile = conflicts[targetIndex];
        }
    }

    /// <summary>
    /// Returns -1 when nothing or a non-conflict file is selected, which the CanExecute checks
    /// treat as having no position yet.
    /// </summary>
    private int GetSelectedConflictIndex()
    {
        return SelectedChangedFile?.IsConflict != true
            ? -1
            : ChangedFiles.Where(static file => file.IsConflict).ToList().IndexOf(SelectedChangedFile);
    }

    private void NotifyConflictNavigationChanged()
    {
        OnPropertyChanged(nameof(ConflictFileCount));
        OnPropertyChanged(nameof(HasConflictFiles));
        OnPropertyChanged(nameof(ConflictNavigationText));
        SelectPreviousConflictCommand.NotifyCanExecuteChanged();
        SelectNextConflictCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// These setters rely on the generated properties to send out the CanExecute and status-text
    /// notifications.
    /// </summary>
    public void ApplyCherryPickState(CherryPickState state)
    {
        CherryPickState = state;
    }

    public void ApplyMergeState(MergeState state) => MergeState = state;

    public void ApplyRebaseState(RebaseState state) => RebaseState = state;

    /// <summary>
    /// Stages the current multi-selection, or the single focused entry when nothing is
    /// multi-selected. In tree view, folder paths are passed as given.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStageSelected))]
    private async Task StageSelectedAsync(CancellationToken cancellationToken)
    {
        var path = IsUnstagedTreeView ? SelectedUnstagedTreeNode?.Path : SelectedUnstagedFile?.Path;
        var paths = IsUnstagedTreeView
            ? SelectedUnstagedTreeNodes.Select(node => node.Path).ToArray()
            : SelectedUnstagedFiles.Select(static file => file.Path).ToArray();
        // With nothing to stage, it returns before BeginOperation so that a running operation is
        // not cancelled.
        if (paths.Length == 0 && string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        using var operation = BeginOperation(cancellationToken);
        try
        {
            if (paths.Length > 0)
            {
                await _workspace.StageManyAsync(_repositoryPath, paths, operation.Token);
            }
            else
            {
                await _workspace.StageAsync(_repositoryPath, path!, operation.Token);
            }

            // Staging does not touch the lists here; they change only when ApplySnapshot is next
            // called.
            FilesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported without setting OperationIsError, unlike other failures.
            OperationStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// Tree view accepts any selected node, folders included. List view needs a multi-selection or
    /// a focused file that can still be staged.
    /// </summary>
    private bool CanStageSelected => !IsLoading && (
        IsUnstagedTreeView
            ? SelectedUnstagedTreeNodes.Count > 0 || SelectedUnstagedTreeNode is not null
            : SelectedUnstagedFiles.Count > 0 || SelectedUnstagedFile?.CanStage == true);

    /// <summary>
    /// Decides which files a discard on one file applies to. A staged-side request touches only
    /// that file. On the unstaged side, a file that is part of the current selection brings the
    /// whole selection with it; otherwise it goes alone. Example: in tree view with folder src
    /// selected, discarding src/a.cs returns every file under src.
    /// </summary>
    public IReadOnlyList<ChangedFileViewModel> GetDiscardTargets(ChangedFileViewModel file, bool unstaged)
    {
        if (!unstaged)
        {
            return [file];
        }

        var selected = IsUnstagedTreeView
            ? EnumerateTree(SelectedUnstagedTreeNodes).Where(node => node.File is not null).Select(node => node.File!).Distinct().ToArray()
            : SelectedUnstagedFiles.ToArray();
        return selected.Contains(file) ? selected : [file];
    }

    public async Task DiscardFilesAsync(IReadOnlyList<ChangedFileViewModel> files, CancellationToken cancellationToken = default)
    {
        // The whole batch is refused before any Git call if any file is stale, not stageable or
        // conflicted.
        if (IsLoading
            || files.Count == 0
            || files.Any(file => !ChangedFiles.Contains(file) || !file.CanStage || file.IsConflict))
        {
            OperationStatus = "The file list changed or contains files that cannot be discarded. Please select the files and try again.";
            OperationIsError = true;
            return;
        }

        using var operation = BeginOperation(cancellationToken);
        try
        {
            // Files are discarded one at a time; a failure stops the loop and leaves the later
            // files untouched.
            foreach (var file in files)
            {
                await _workspace.DiscardAsync(_repositoryPath, file.Model, operation.Token);
            }
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
            // Raised even after failure or cancellation, because earlier files in the loop may
            // already be discarded.
            FilesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Runs one named action on a file. Unknown names, and stage or unstage on a file that no
    /// longer allows it, return without any Git call. The stale-list guard sets a status but not
    /// OperationIsError.
    /// </summary>
    public async Task RunFileActionAsync(ChangedFileViewModel file, string action, CancellationToken cancellationToken = default)
    {
        if (IsLoading || !ChangedFiles.Contains(file))
        {
            OperationStatus = "The file list changed. Please select the file and try again.";
            return;
        }

        using var operation = BeginOperation(cancellationToken);
        try
        {
            switch (action)
            {
                case "stage":
                    // These early returns still pass through finally, so EndOperation runs, but
                    // FilesChanged is not raised.
                    if (!file.CanStage) return;
                    // The :(literal) pathspec prefix makes Git treat wildcard characters in the
                    // path as plain text.
                    await _workspace.StageAsync(_repositoryPath, ":(literal)" + file.Path, operation.Token);
                    break;
                case "unstage":
                    if (!file.CanUnstage) return;
                    await _workspace.UnstageManyAsync(_repositoryPath, [file.Path], operation.Token);
                    break;
                case "discard":
                    await _workspace.DiscardAsync(_repositoryPath, file.Model, operation.Token);
                    break;
                // Both ignore variants share one call, and the boolean argument is true only for
                // ignore-directory.
                case "ignore-file" or "ignore-directory":
                    await _workspace.IgnoreAsync(_repositoryPath, file.Path, action == "ignore-directory", operation.Token);
                    OperationStatus = "Ignore rule added. Files already tracked by Git remain tracked.";
                    break;
                default:
                    return;
            }

            FilesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    [RelayCommand(CanExecute = nameof(CanUnstageSelected))]
    private async Task UnstageSelectedAsync(CancellationToken cancellationToken)
    {
        var paths = SelectedStagedFiles.Select(static file => file.Path).ToArray();
        // Falls back to the focused staged file only when nothing is multi-selected and that file
        // can still be unstaged.
        if (paths.Length == 0 && SelectedStagedFile is { CanUnstage: true } file)
        {
            paths = [file.Path];
        }

        if (paths.Length == 0)
        {
            return;
        }

        using var operation = BeginOperation(cancellationToken);
        try
        {
            await _workspace.UnstageManyAsync(_repositoryPath, paths, operation.Token);
            FilesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanUnstageSelected =>
        !IsLoading && (SelectedStagedFiles.Count > 0 || SelectedStagedFile?.CanUnstage == true);

    [RelayCommand(CanExecute = nameof(CanCommit))]
    private async Task CommitAsync(CancellationToken cancellationToken)
    {
        await CommitCoreAsync(notifyCommitted: true, cancellationToken);
    }

    /// <summary>
    /// Runs the same commit path as the Commit command but does not raise Committed. It returns
    /// false without calling Git when committing is not allowed.
    /// </summary>
    public Task<bool> CommitForPushAsync(CancellationToken cancellationToken = default)
    {
        return CanCommit ? CommitCoreAsync(notifyCommitted: false, cancellationToken) : Task.FromResult(false);
    }

    /// <summary>
    /// Returns true only when a commit or amend succeeded. With a published HEAD, the first call
    /// only arms the confirmation and returns false; the next call, with the message unchanged,
    /// amends and passes the confirmation flag to AmendAsync.
    /// </summary>
    private async Task<bool> CommitCoreAsync(bool notifyCommitted, CancellationToken cancellationToken)
    {
        var preview = AmendPreview;
        // Checked before BeginOperation, so arming the confirmation neither cancels a running
        // operation nor touches IsLoading.
        if (IsAmend && preview?.IsPublished == true && !_confirmPublishedAmend)
        {
            _confirmPublishedAmend = true;
            OnPropertyChanged(nameof(CommitButtonText));
            OnPropertyChanged(nameof(CommitAndPushButtonText));
            return false;
        }

        using var operation = BeginOperation(cancellationToken);
        try
        {
            if (IsAmend && preview is not null)
            {
                // The preview's HEAD hash is passed along, and the message is sent untrimmed,
                // while a plain commit sends it trimmed.
                await _workspace.AmendAsync(_repositoryPath, preview.HeadHash, CommitMessage, _confirmPublishedAmend, operation.Token);
                // Suppresses the draft restore so leaving amend mode here does not bring back the
                // pre-amend text; the message is cleared just below anyway.
                _suppressAmendDraftRestore = true;
                IsAmend = false;
                _suppressAmendDraftRestore = false;
                AmendPreview = null;
                _commitDraftBeforeAmend = string.Empty;
            }
            else
            {
                await _workspace.CommitAsync(_repositoryPath, CommitMessage.Trim(), operation.Token);
            }

            // Clearing the message resets a pending confirmation through OnCommitMessageChanged.
            // ResetAmendConfirmation covers the case where the message was already empty and no
            // change event fires.
            CommitMessage = string.Empty;
            ResetAmendConfirmation();
            if (notifyCommitted)
            {
                Committed?.Invoke(this, EventArgs.Empty);
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
            return false;
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
            // After a failed amend, the next try needs a fresh confirmation.
            ResetAmendConfirmation();
            return false;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// Blocked while loading or during a cherry-pick, merge or rebase, and needs a non-blank
    /// subject. Plain commits need staged changes; amends need the HEAD preview plus either staged
    /// changes or a message that differs after trimming.
    /// </summary>
    private bool CanCommit => !IsLoading && !HasCherryPickInProgress && !HasMergeInProgress && !HasRebaseInProgress && !string.IsNullOrWhiteSpace(CommitSubject) &&
        (IsAmend ? AmendPreview is not null && (HasStagedChanges || !string.Equals(AmendPreview.CurrentMessage.Trim(), CommitMessage.Trim(), StringComparison.Ordinal)) : HasStagedChanges);

    /// <summary>
    /// The continue and abort commands for cherry-pick, merge and rebase share one shape: run the
    /// Git step, show its message and raise Changed. Each continue is disabled while conflicts
    /// remain.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanContinueCherryPick))]
    private async Task ContinueCherryPickAsync(CancellationToken cancellationToken)
    {
        using var operation = BeginOperation(cancellationToken);
        try
        {
            var result = await _workspace.ContinueCherryPickAsync(_repositoryPath, operation.Token);
            OperationStatus = result.Message;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanContinueCherryPick => !IsLoading && HasCherryPickInProgress && !HasConflicts;

    [RelayCommand(CanExecute = nameof(CanAbortCherryPick))]
    private async Task AbortCherryPickAsync(CancellationToken cancellationToken)
    {
        using var operation = BeginOperation(cancellationToken);
        try
        {
            await _workspace.AbortCherryPickAsync(_repositoryPath, operation.Token);
            OperationStatus = "Cherry-pick aborted.";
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanAbortCherryPick => !IsLoading && HasCherryPickInProgress;

    [RelayCommand(CanExecute = nameof(CanContinueMerge))]
    private async Task ContinueMergeAsync(CancellationToken cancellationToken)
    {
        using var operation = BeginOperation(cancellationToken);
        try
        {
            var result = await _workspace.ContinueMergeAsync(_repositoryPath, operation.Token);
            OperationStatus = result.Message;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanContinueMerge => !IsLoading && HasMergeInProgress && !HasConflicts;

    [RelayCommand(CanExecute = nameof(CanAbortMerge))]
    private async Task AbortMergeAsync(CancellationToken cancellationToken)
    {
        using var operation = BeginOperation(cancellationToken);
        try
        {
            await _workspace.AbortMergeAsync(_repositoryPath, operation.Token);
            OperationStatus = "Merge aborted.";
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanAbortMerge => !IsLoading && HasMergeInProgress;

    [RelayCommand(CanExecute = nameof(CanContinueRebase))]
    private async Task ContinueRebaseAsync(CancellationToken cancellationToken)
    {
        using var operation = BeginOperation(cancellationToken);
        try
        {
            var result = await _workspace.ContinueRebaseAsync(_repositoryPath, operation.Token);
            OperationStatus = result.Message;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanContinueRebase => !IsLoading && HasRebaseInProgress && !HasConflicts;

    [RelayCommand(CanExecute = nameof(CanAbortRebase))]
    private async Task AbortRebaseAsync(CancellationToken cancellationToken)
    {
        using var operation = BeginOperation(cancellationToken);
        try
        {
            await _workspace.AbortRebaseAsync(_repositoryPath, operation.Token);
            OperationStatus = "Rebase aborted.";
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private bool CanAbortRebase => !IsLoading && HasRebaseInProgress;

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation()
    {
        // Cancels only the current operation's linked source; the caller's own token is left
        // alone.
        _operationCts?.Cancel();
    }

    private bool CanCancelOperation => CanCancelCurrentOperation;

    /// <summary>
    /// _operationCts is a plain field, so this value is re-announced only through the isLoading
    /// notifications.
    /// </summary>
    public bool CanCancelCurrentOperation => IsLoading && _operationCts is not null;

    /// <summary>
    /// Forwards the resolver's Resolved event as Changed.
    /// </summary>
    private void OnConflictResolved(object? sender, EventArgs e)
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The three selection handlers forward a user pick to SelectedChangedFile unless a snapshot
    /// rebuild is running. The staged and unstaged handlers ignore null, so clearing one list keeps
    /// the other list's pick.
    /// </summary>
    partial void OnSelectedStagedFileChanged(ChangedFileViewModel? value)
    {
        if (!_applyingSnapshot && value is not null)
        {
            SelectedChangedFile = value;
        }
    }

    partial void OnSelectedUnstagedFileChanged(ChangedFileViewModel? value)
    {
        if (!_applyingSnapshot && value is not null)
        {
            SelectedChangedFile = value;
        }
    }

    /// <summary>
    /// Unlike the list handlers, this one forwards null too, and a folder node yields null because
    /// folders carry no File.
    /// </summary>
    partial void OnSelectedUnstagedTreeNodeChanged(FileTreeNodeViewModel? value)
    {
        if (!_applyingSnapshot)
        {
            SelectedChangedFile = value?.File;
        }
    }

    /// <summary>
    /// Every selection change first tears down the previous file's view: the pending diff load is
    /// cancelled, the conflict resolver is disposed and the hunks are cleared. A conflicted file
    /// then gets a new resolver, and any other file starts an unawaited hunk load tied to a fresh
    /// _diffCts.
    /// </summary>
    partial void OnSelectedChangedFileChanged(ChangedFileViewModel? value)
    {
        NotifyConflictNavigationChanged();
        _diffCts?.Cancel();
        _diffCts?.Dispose();
        _diffCts = null;
        ConflictResolver?.Dispose();
        ConflictResolver = null;
        ClearHunks();
        if (value is null)
        {
            DiffText = "Select a changed file to view its diff.";
            return;
        }

        if (value.IsConflict)
        {
            var resolver = new ConflictResolverViewModel(value.Path, _repositoryPath, _workspace);
            resolver.Resolved += OnConflictResolved;
            ConflictResolver = resolver;
            return;
        }

        _diffCts = new CancellationTokenSource();
        LoadHunksObservedAsync(value, _diffCts.Token);
    }

    /// <summary>
    /// Subject and description are computed from the message, so both are re-announced on every
    /// edit.
    /// </summary>
    partial void OnCommitMessageChanged(string value)
    {
        OnPropertyChanged(nameof(CommitSubject));
        OnPropertyChanged(nameof(CommitDescription));
        ResetAmendConfirmation();
    }

    /// <summary>
    /// Any toggle cancels a pending preview load. Entering amend mode saves the current draft and
    /// loads HEAD; leaving it drops the preview and, unless suppressed after a commit, restores the
    /// saved draft.
    /// </summary>
    partial void OnIsAmendChanged(bool value)
    {
        ResetAmendConfirmation();
        _amendLoadCts?.Cancel();
        _amendLoadCts?.Dispose();
        _amendLoadCts = null;
        if (!value)
        {
            AmendPreview = null;
            if (!_suppressAmendDraftRestore)
            {
                CommitMessage = _commitDraftBeforeAmend;
            }

            return;
        }

        // Saved before the preview load replaces CommitMessage with the HEAD message.
        _commitDraftBeforeAmend = CommitMessage;
        _amendLoadCts = new CancellationTokenSource();
        LoadAmendPreviewObservedAsync(_amendLoadCts.Token);
    }

    partial void OnAmendPreviewChanged(AmendPreview? value)
    {
        CommitCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CommitButtonText));
    }

    /// <summary>
    /// The cherry-pick commands are not in the isLoading notification list, so they are refreshed
    /// here.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        ContinueCherryPickCommand.NotifyCanExecuteChanged();
        AbortCherryPickCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Declared async void so the property handler can start it, with every exception caught
    /// inside. Going through BeginOperation cancels any running operation and shows IsLoading while
    /// HEAD is read.
    /// </summary>
    private async void LoadAmendPreviewObservedAsync(CancellationToken cancellationToken)
    {
        using var operation = BeginOperation(cancellationToken);
        try
        {
            var preview = await _workspace.GetAmendPreviewAsync(_repositoryPath, operation.Token);
            // Checks IsAmend and the amend-load token rather than the linked one, so a preview
            // arriving after amend mode was left is discarded.
            if (IsAmend && !cancellationToken.IsCancellationRequested)
            {
                AmendPreview = preview;
                // Putting HEAD's message into the editor lets the user change it; the earlier
                // draft was saved in OnIsAmendChanged.
                CommitMessage = preview.CurrentMessage;
            }
        }
        catch (OperationCanceledException)
        {
            // Leaving amend mode or disposing supersedes this preview load.
        }
        catch (Exception exception)
        {
            OperationStatus = exception.Message;
            OperationIsError = true;
            // Leaving amend mode on failure restores the saved draft, since suppression is
            // explicitly turned off.
            _suppressAmendDraftRestore = false;
            IsAmend = false;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// Does nothing unless a confirmation is armed, so ordinary message edits raise no button-text
    /// notifications.
    /// </summary>
    private void ResetAmendConfirmation()
    {
        if (!_confirmPublishedAmend)
        {
            return;
        }

        _confirmPublishedAmend = false;
        OnPropertyChanged(nameof(CommitButtonText));
        OnPropertyChanged(nameof(CommitAndPushButtonText));
    }

    /// <summary>
    /// Declared async void so the selection handler can start it, with every exception caught here.
    /// </summary>
    private async void LoadHunksObservedAsync(ChangedFileViewModel file, CancellationToken cancellationToken)
    {
        try
        {
            var hunks = await _workspace.GetHunksAsync(_repositoryPath, file.Model, cancellationToken);
            // The selection might have changed while Git was running.
            if (!ReferenceEquals(SelectedChangedFile, file))
            {
                return;
            }

            // Cleared again so the hunk lists and DiffText start empty before they are filled.
            ClearHunks();
            if (hunks.Count == 0)
            {
                DiffText = "No text diff available.";
                return;
            }

            foreach (var hunk in hunks)
            {
                var vm = new HunkViewModel(hunk, _repositoryPath, _workspace);
                vm.Applied += OnHunkApplied;
                // Hunks are split into the two lists by their IsStaged flag, and each one
                // subscribes to Applied so applying a hunk raises FilesChanged.
                if (hunk.IsStaged)
                {
                    StagedHunks.Add(vm);
                }
                else
                {
                    UnstagedHunks.Add(vm);
                }
            }

            NotifyHunkProperties();
        }
        catch (OperationCanceledException)
        {
            // A newer selection cancelled this load.
        }
        catch (Exception exception)
        {
            // Errors are shown only if the file is still selected, so a stale failure never
            // overwrites another file's view.
            if (ReferenceEquals(SelectedChangedFile, file))
            {
                DiffText = exception.Message;
            }
        }
    }

    /// <summary>
    /// Unsubscribes Applied before dropping the hunk view models, so a discarded hunk cannot raise
    /// FilesChanged.
    /// </summary>
    private void ClearHunks()
    {
        foreach (var hunk in StagedHunks)
        {
            hunk.Applied -= OnHunkApplied;
        }

        foreach (var hunk in UnstagedHunks)
        {
            hunk.Applied -= OnHunkApplied;
        }

        StagedHunks.Clear();
        UnstagedHunks.Clear();
        NotifyHunkProperties();
        // Overwrite the previous file's diff while a new one loads or when switching
        // to a file without text changes.
        DiffText = string.Empty;
    }

    private void NotifyHunkProperties()
    {
        OnPropertyChanged(nameof(HasAnyHunks));
        OnPropertyChanged(nameof(HasStagedHunks));
        OnPropertyChanged(nameof(HasUnstagedHunks));
    }

    private void OnHunkApplied(object? sender, EventArgs e)
    {
        FilesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Starts an operation: cancels whatever ran before, links a new source to the caller's token,
    /// raises IsLoading and clears the last status. Callers dispose the returned source with using
    /// and hand it to EndOperation in finally.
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

    private void EndOperation(CancellationTokenSource? operation)
    {
        // Only the operation that is still current lowers IsLoading, so a superseded one finishing
        // late does not clear the flag set by its replacement. Example: staging starts A, a
        // discard then starts B and cancels A; when A's finally runs, _operationCts is B, so
        // IsLoading stays true.
        if (ReferenceEquals(_operationCts, operation))
        {
            _operationCts = null;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Cancels all three sources before disposing them, unhooks the hunk handlers and disposes the
    /// conflict resolver. The fields are then nulled, so later handler calls find nothing to
    /// cancel.
    /// </summary>
    public void Dispose()
    {
        _operationCts?.Cancel();
        _diffCts?.Cancel();
        _amendLoadCts?.Cancel();
        _operationCts?.Dispose();
        _diffCts?.Dispose();
        _amendLoadCts?.Dispose();
        ClearHunks();
        ConflictResolver?.Dispose();
        _operationCts = null;
        _diffCts = null;
        _amendLoadCts = null;
        ConflictResolver = null;
    }
}
