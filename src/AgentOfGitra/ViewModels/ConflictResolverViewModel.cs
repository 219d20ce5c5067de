/*
 * Drives the editor for one conflicted file: it loads the ours, base, theirs and working-copy text
 * from RepositoryWorkspaceService, parses the conflict blocks in the working copy, and lets the
 * user resolve each block or the whole file before saving and staging the result. Blocks are
 * numbered in two ways. Original indices count the blocks in the initially loaded text, while
 * positions in _blocks count the blocks still unresolved in the current text.
 * _remainingOriginalIndices maps one to the other, and _resolutionSpans records where each chosen
 * replacement sits, so a block can be chosen again later. Every change to the result re-parses its
 * lines through UpdateBlocks, which refreshes the counts, the navigation and the command
 * availability.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentOfGitra.ViewModels;

public sealed partial class ConflictResolverViewModel : ViewModelBase, IDisposable
{
    private readonly string _repositoryPath;
    private readonly string _filePath;
    private readonly RepositoryWorkspaceService _workspace;
    /// <summary>
    /// Cancelled by Dispose; both the initial load and every save are tied to this token, so
    /// disposing stops them.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Holds the save that is running now; a new save cancels the previous one first.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Set only during a successful load, before _loadSucceeded becomes true, so the save path can
    /// rely on it.
    /// </summary>
    private ConflictSnapshot? _snapshot;
    private bool _oursExists;
    private bool _theirsExists;
    private string? _oursMode;
    private string? _theirsMode;
    private bool _deleteFile;
    private bool _hasMalformedMarkers;
    /// <summary>
    /// True while exactly one side still has the file, so the user must keep a side or delete the
    /// file before saving.
    /// </summary>
    private bool _wholeFileChoiceRequired;
    private bool _loadSucceeded;
    /// <summary>
    /// Set by any choice or manual edit; it enables Start Over and stops Accept All once nothing is
    /// left to accept.
    /// </summary>
    private bool _hasExplicitChoice;
    /// <summary>
    /// Character offset shown in the preview once no unresolved block is active.
    /// </summary>
    private int _resolvedCaretIndex;
    private System.Text.Encoding _workingCopyEncoding = new System.Text.UTF8Encoding(false);
    /// <summary>
    /// Git file mode string for the staged result; "100644" is git's mode for a regular file and is
    /// used when neither side reports a mode.
    /// </summary>
    private string _resultMode = "100644";
    /// <summary>
    /// The text as loaded, with its markers; every block choice copies its lines from here, not
    /// from the edited result.
    /// </summary>
    private string _initialWorkingCopy = string.Empty;
    /// <summary>
    /// Original indices of the blocks still unresolved, in text order; entry i belongs to
    /// _blocks[i].
    /// </summary>
    private readonly List<int> _remainingOriginalIndices = new();
    /// <summary>
    /// Per original block: 0 means no choice, 1 ours, 2 theirs, and 3 both.
    /// </summary>
    private int[] _comparisonChoices = Array.Empty<int>();
    /// <summary>
    /// Original index of the block the comparison panel is focused on, or -1 if there is none.
    /// </summary>
    private int _focusedComparisonIndex = -1;
    private string _resultText = string.Empty;

    public event EventHandler? Resolved;
    public string FilePath => _filePath;
    public ObservableCollection<ConflictComparisonRow> ComparisonRows { get; } = new();
    [ObservableProperty] private string conflictOperation = ConflictContext.Generic.Operation;
    [ObservableProperty] private string oursLabel = ConflictContext.Generic.OursLabel;
    [ObservableProperty] private string baseLabel = ConflictContext.Generic.BaseLabel;
    [ObservableProperty] private string theirsLabel = ConflictContext.Generic.TheirsLabel;
    [ObservableProperty] private string oursActionLabel = ConflictContext.Generic.OursActionLabel;
    [ObservableProperty] private string theirsActionLabel = ConflictContext.Generic.TheirsActionLabel;
    [ObservableProperty] private string conflictWarning = string.Empty;
    [ObservableProperty] private string oursText = string.Empty;
    [ObservableProperty] private string baseText = string.Empty;
    [ObservableProperty] private string theirsText = string.Empty;
    public string CurrentBlockText => GetBlockText(current: true);
    public string IncomingBlockText => GetBlockText(current: false);
    [ObservableProperty] private bool hasBaseContent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConflictCountText)), NotifyPropertyChangedFor(nameof(HasRemainingConflicts)), NotifyCanExecuteChangedFor(nameof(SaveAndStageCommand))]
    private int remainingConflicts;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActiveBlockText)), NotifyCanExecuteChangedFor(nameof(PrevBlockCommand)), NotifyCanExecuteChangedFor(nameof(NextBlockCommand)), NotifyCanExecuteChangedFor(nameof(AcceptBlockOursCommand)), NotifyCanExecuteChangedFor(nameof(AcceptBlockTheirsCommand)), NotifyCanExecuteChangedFor(nameof(AcceptBlockBothCommand))]
    private int activeBlockIndex = -1;
    /// <summary>
    /// _resultText split on '\n'; the block line indices all refer to this array.
    /// </summary>
    private string[] _resultLines = Array.Empty<string>();
    /// <summary>
    /// The result as shown to the user, with every unresolved block folded into one placeholder
    /// line. Edits to the preview are mapped back onto the full text.
    /// </summary>
    public string PreviewResultText
    {
        get
        {
            if (_blocks.Count == 0)
            {
                return _resultText;
            }

            var lines = new List<string>();
            var cursor = 0;
            for (var i = 0; i < _blocks.Count; i++)
            {
                var block = _blocks[i];
                // Copies the lines between the previous block and this one, then stands in one
                // placeholder for the marker lines up to and including MarkerEnd.
                lines.AddRange(_resultLines[cursor..block.MarkerStart]);
                lines.Add(ConflictPlaceholder(i));
                cursor = block.MarkerEnd + 1;
            }

            lines.AddRange(_resultLines[cursor..]);
            return string.Join('\n', lines);
        }
        set
        {
            // Writing back the unchanged preview would re-run the ResultText side effects, so it
            // returns early.
            value ??= string.Empty;
            if (value == PreviewResultText)
            {
                return;
            }

            var text = new System.Text.StringBuilder();
            var search = 0;
            for (var i = 0; i < _blocks.Count; i++)
            {
                var marker = ConflictPlaceholder(i);
                // Each placeholder must appear once, in order, and alone on its own line;
                // otherwise the block's markers can't be put back in place.
                var index = value.IndexOf(marker, search, StringComparison.Ordinal);
                if (index < 0 || value.IndexOf(marker, index + marker.Length, StringComparison.Ordinal) >= 0 ||
                    index > 0 && value[index - 1] != '\n' ||
                    index + marker.Length < value.Length && value[index + marker.Length] is not '\n' and not '\r')
                {
                    // Re-notifying makes the view read the old preview again, which discards the
                    // rejected edit.
                    OperationStatus = "Choose changes above before editing or removing an unresolved conflict.";
                    OnPropertyChanged(nameof(PreviewResultText));
                    return;
                }

                // Keeps the user's text up to the placeholder, then puts back the block's original
                // marker lines in place of the placeholder.
                text.Append(value, search, index - search);
                var block = _blocks[i];
                text.Append(string.Join('\n', _resultLines[block.MarkerStart..(block.MarkerEnd + 1)]));
                search = index + marker.Length;
            }

            text.Append(value, search, value.Length - search);
            ResultText = text.ToString();
        }
    }
    /// <summary>
    /// With an active block the caret goes to that block's placeholder; otherwise it goes to the
    /// last resolved position, clamped to the preview length.
    /// </summary>
    public int PreviewCaretIndex =>
        ActiveBlockIndex >= 0 && ActiveBlockIndex < _blocks.Count
            ? Math.Max(0, PreviewResultText.IndexOf(ConflictPlaceholder(ActiveBlockIndex), StringComparison.Ordinal))
            : Math.Min(_resolvedCaretIndex, PreviewResultText.Length);

    /// <summary>
    /// The index is shown one-based, so block 0 reads "Unresolved conflict 1".
    /// </summary>
    private static string ConflictPlaceholder(int index) => $"⟪ Unresolved conflict {index + 1} — choose changes above ⟫";

    private string GetBlockText(bool current)
    {
        if (ActiveBlockIndex < 0 || ActiveBlockIndex >= _blocks.Count) return string.Empty;
        var block = _blocks[ActiveBlockIndex];
        // Current spans from the line after the opening marker to the base marker when there is
        // one, otherwise to the separator. Incoming spans from the line after the separator to the
        // closing marker, end excluded.
        var start = current ? block.MarkerStart + 1 : block.Separator + 1;
        var end = current ? block.BaseMarker ?? block.Separator : block.MarkerEnd;
        return string.Join('\n', _resultLines[start..end]);
    }
    private IReadOnlyList<ConflictBlock> _blocks = Array.Empty<ConflictBlock>();

    /// <summary>
    /// Setting this counts as a manual edit: resolution spans are shifted or invalidated against
    /// the old text first, and any pending delete or whole-file choice is dropped.
    /// </summary>
    public string ResultText
    {
        get => _resultText;
        set
        {
            // This has to run before SetProperty, while _resultText still holds the text before
            // the edit.
            if (value != _resultText) AdjustSpansForEdit(_resultText, value);
            if (!SetProperty(ref _resultText, value)) return;
            _hasExplicitChoice = true;
            OnPropertyChanged(nameof(CanResetResolution));
            _deleteFile = false;
            _wholeFileChoiceRequired = false;
            OperationStatus = string.Empty;
            // Re-splitting and re-parsing pick up any marker lines that the user typed or removed
            // by hand.
            _resultLines = value.Split('\n');
            UpdateBlocks();
            // An edit that overlapped the focused block's replacement makes that span invalid, so
            // choosing another side for that block is no longer offered.
            if (_resolutionSpans.TryGetValue(_focusedComparisonIndex, out var edited) && !edited.IsValid)
            {
                OperationStatus = "This result was edited manually. Start over to choose another version of this block.";
            }
        }
    }
    public bool HasRemainingConflicts => RemainingConflicts > 0;

    /// <summary>
    /// Checks are made in priority order: load state first, then malformed markers, then the count.
    /// A count of zero is refined by a pending whole-file choice or a delete.
    /// </summary>
    public string ConflictCountText => !_loadSucceeded
        ? IsLoading ? "Loading conflict…" : "Conflict could not be loaded"
        : _hasMalformedMarkers
            ? "Malformed conflict markers remain"
            : RemainingConflicts switch
            {
                0 when _wholeFileChoiceRequired => "Choose whether to keep or delete the file",
                0 when _deleteFile => "File will be deleted",
                0 => "All conflicts resolved",
                1 => "1 conflict remaining",
                _ => $"{RemainingConflicts} conflicts remaining"
            };
    [ObservableProperty] private int resultCaretIndex;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AcceptAllOursCommand)), NotifyCanExecuteChangedFor(nameof(AcceptAllTheirsCommand)), NotifyCanExecuteChangedFor(nameof(AcceptBlockOursCommand)), NotifyCanExecuteChangedFor(nameof(AcceptBlockTheirsCommand)), NotifyCanExecuteChangedFor(nameof(AcceptBlockBothCommand)), NotifyCanExecuteChangedFor(nameof(SaveAndStageCommand)), NotifyCanExecuteChangedFor(nameof(PrevBlockCommand)), NotifyCanExecuteChangedFor(nameof(NextBlockCommand)), NotifyPropertyChangedFor(nameof(CanReviewConflict)), NotifyPropertyChangedFor(nameof(CanResetResolution))]
    private bool isLoading;
    [ObservableProperty] private string operationStatus = string.Empty;

    private int _activeComparisonIndex = -2;

    /// <summary>
    /// Shows the focused original block one-based over the number of blocks in the loaded file, for
    /// example "2 / 5".
    /// </summary>
    public string ActiveBlockText =>
        _focusedComparisonIndex >= 0 && _comparisonChoices.Length > 0
            ? $"{_focusedComparisonIndex + 1} / {_comparisonChoices.Length}"
            : string.Empty;

    public ConflictResolverViewModel(string filePath, string repositoryPath, RepositoryWorkspaceService workspace)
    {
        _filePath = filePath;
        _repositoryPath = repositoryPath;
        _workspace = workspace;
        // Fire-and-forget: LoadObservedAsync catches its own failures and reports them through
        // OperationStatus.
        LoadObservedAsync(_lifetimeCts.Token);
    }

    [RelayCommand(CanExecute = nameof(CanAcceptBlock))]
    private void AcceptBlockOurs() => AcceptBlock(ours: true);

    [RelayCommand(CanExecute = nameof(CanAcceptBlock))]
    private void AcceptBlockTheirs() => AcceptBlock(ours: false);

    /// <summary>
    /// Choice 3 keeps both sides, ours first and then theirs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAcceptBlock))]
    private void AcceptBlockBoth() => ApplyComparisonChoice(3);

    /// <summary>
    /// A block can be chosen if it is still unresolved, or if its earlier replacement has not been
    /// touched by a manual edit.
    /// </summary>
    private bool CanAcceptBlock =>
        !IsLoading && _loadSucceeded && _focusedComparisonIndex >= 0 &&
        (_remainingOriginalIndices.Contains(_focusedComparisonIndex) ||
         _resolutionSpans.TryGetValue(_focusedComparisonIndex, out var resolution) && resolution.IsValid);

    [RelayCommand(CanExecute = nameof(CanAcceptAll))]
    private void AcceptAllOurs() => AcceptAll(true);

    [RelayCommand(CanExecute = nameof(CanAcceptAll))]
    private void AcceptAllTheirs() => AcceptAll(false);

    /// <summary>
    /// Accept All stays available while blocks remain, while a whole-file choice is pending, or
    /// before any choice has been made at all.
    /// </summary>
    private bool CanAcceptAll => !IsLoading && _loadSucceeded && (_blocks.Count > 0 || _wholeFileChoiceRequired || !_hasExplicitChoice);
    public bool CanReviewConflict => _loadSucceeded && !IsLoading;
    public bool CanResetResolution => _loadSucceeded && !IsLoading && _hasExplicitChoice;
    /// <summary>
    /// Returns the view model to the state right after loading: the initial working copy, the
    /// initial mode, and no choices.
    /// </summary>
    public void ResetResolution()
    {
        _hasExplicitChoice = false;
        _deleteFile = false;
        // Only a file that exists on just one side needs the keep-or-delete choice.
        _wholeFileChoiceRequired = _oursExists != _theirsExists;
        _resultMode = _oursMode ?? _theirsMode ?? "100644";
        _resultLines = _initialWorkingCopy.Split('\n');
        ResetComparisonChoices();
        // Writes the backing field directly, so the ResultText setter doesn't count the reset as a
        // manual edit.
        SetProperty(ref _resultText, _initialWorkingCopy);
        UpdateBlocks();
        NavigateTo(0);
        OnPropertyChanged(nameof(PreviewResultText));
        OperationStatus = string.Empty;
        OnPropertyChanged(nameof(CanResetResolution));
    }

    [RelayCommand(CanExecute = nameof(CanPrevBlock))]
    private void PrevBlock() => NavigateTo(ActiveBlockIndex - 1);

    private bool CanPrevBlock => !IsLoading && ActiveBlockIndex > 0;

    [RelayCommand(CanExecute = nameof(CanNextBlock))]
    private void NextBlock() => NavigateTo(ActiveBlockIndex + 1);

    private bool CanNextBlock => !IsLoading && ActiveBlockIndex < _blocks.Count - 1;

    [RelayCommand(CanExecute = nameof(CanSaveAndStage))]
    private async Task SaveAndStageAsync(CancellationToken cancellationToken)
    {
        // Cancels and disposes any save still in flight, then links the new save to both the
        // command token and the view model's lifetime.
        _operationCts?.Cancel();
        _operationCts?.Dispose();
        _operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCts.Token);
        var operation = _operationCts;
        IsLoading = true;
        OperationStatus = string.Empty;
        try
        {
            // _snapshot is non-null here, because CanSaveAndStage requires _loadSucceeded, which
            // is set after the snapshot.
            await _workspace.SaveAndStageResolutionAsync(
                _repositoryPath,
                _filePath,
                _resultText,
                _workingCopyEncoding,
                _snapshot!,
                _deleteFile,
                _resultMode,
                operation.Token);
            Resolved?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operation canceled.";
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
        }
        finally
        {
            // A newer save may have replaced _operationCts; only the current save clears the busy
            // flag, so an older save finishing late can't end it early.
            if (ReferenceEquals(_operationCts, operation)) { _operationCts = null; IsLoading = false; }
            operation.Dispose();
        }
    }

    /// <summary>
    /// Saving needs a loaded file with no malformed markers, no pending keep-or-delete choice and
    /// no unresolved blocks.
    /// </summary>
    private bool CanSaveAndStage => !IsLoading && _loadSucceeded && !_hasMalformedMarkers && !_wholeFileChoiceRequired && !HasRemainingConflicts;

    private void AcceptBlock(bool ours) => ApplyComparisonChoice(ours ? 1 : 2);

    /// <summary>
    /// Replaces the focused block's character span with the chosen lines, taken from the clean
    /// block in the loaded text. The first choice replaces the marker lines; a later choice
    /// replaces the recorded span of the earlier choice.
    /// </summary>
    private void ApplyComparisonChoice(int choice)
    {
        if (!CanAcceptBlock) return;
        var comparisonIndex = _focusedComparisonIndex;
        var remainingIndex = _remainingOriginalIndices.IndexOf(comparisonIndex);
        int start, length;
        bool terminator;
        if (remainingIndex >= 0)
        {
            // The block at this position in _remainingOriginalIndices is the same block as _blocks
            // at that position, because both keep text order.
            if (remainingIndex >= _blocks.Count) return;
            var target = _blocks[remainingIndex];
            // The offsets run from the opening marker line to the start of the line after the
            // closing marker. They are clamped because a last line with no trailing '\n' would
            // make the offset one past the end of the text.
            start = Math.Min(ComputeCharOffset(_resultLines, target.MarkerStart), _resultText.Length);
            var end = Math.Min(ComputeCharOffset(_resultLines, target.MarkerEnd + 1), _resultText.Length);
            length = end - start;
            // Records whether the span ended with a newline, so that the replacement keeps the
            // same line break.
            terminator = length > 0 && _resultText[end - 1] == '\n';
        }
        else if (_resolutionSpans.TryGetValue(comparisonIndex, out var previous))
        {
            start = previous.Start; length = previous.Length; terminator = previous.HasTerminator;
        }
        else return;
        // Re-parses the loaded text so the sides come from the unedited block, even if the user
        // has changed the result since.
        var originalLines = _initialWorkingCopy.Split('\n');
        var originalBlocks = ConflictBlock.Parse(originalLines);
        if (comparisonIndex >= originalBlocks.Count) return;
        var cleanBlock = originalBlocks[comparisonIndex];
        string[] ours = originalLines[(cleanBlock.MarkerStart + 1)..(cleanBlock.BaseMarker ?? cleanBlock.Separator)];
        string[] theirs = originalLines[(cleanBlock.Separator + 1)..cleanBlock.MarkerEnd];
        // Example: ours ["b"], theirs ["c"]. Choice 1 gives ["b"], choice 2 gives ["c"], and
        // choice 3 gives ["b","c"].
        string[] chosen = choice switch
        {
            2 => theirs,
            1 => ours,
            _ => ours.Concat(theirs).ToArray()
        };
        // With a terminator, "c" becomes "c\n". An empty side gives "" with no newline, so the
        // block's lines disappear and no blank line is left behind.
        var replacement = string.Join('\n', chosen) + (chosen.Length > 0 && terminator ? "\n" : string.Empty);
        // Shifts the spans of other blocks by the change in length before the text is changed;
        // this block's own span is written just after.
        AdjustSpans(start, length, replacement.Length, comparisonIndex);
        var newText = _resultText[..start] + replacement + _resultText[(start + length)..];
        _resolutionSpans[comparisonIndex] = new ResolutionSpan(start, replacement.Length, terminator);
        _comparisonChoices[comparisonIndex] = choice;
        // Once removed, the block no longer has a position in _blocks, which keeps the two lists
        // aligned after UpdateBlocks re-parses.
        if (remainingIndex >= 0) _remainingOriginalIndices.RemoveAt(remainingIndex);
        _hasExplicitChoice = true;
        OnPropertyChanged(nameof(CanResetResolution));

        SetProperty(ref _resultText, newText);
        _resultLines = newText.Split('\n');
        // Focus moves to the unresolved block that now holds the same position, or to the last one
        // if this was the end. Re-choosing a resolved block keeps focus on it.
        _focusedComparisonIndex = remainingIndex >= 0 && _remainingOriginalIndices.Count > 0
            ? _remainingOriginalIndices[Math.Min(remainingIndex, _remainingOriginalIndices.Count - 1)]
            : comparisonIndex;
        _resolvedCaretIndex = start;
        UpdateBlocks();
        OnPropertyChanged(nameof(PreviewResultText));
        OnPropertyChanged(nameof(PreviewCaretIndex));
        OperationStatus = string.Empty;
    }

    private readonly System.Collections.Generic.Dictionary<int, ResolutionSpan> _resolutionSpans = new();
    /// <summary>
    /// Finds the one changed region by trimming the common prefix and suffix. Example: "abcd"
    /// becoming "abXcd" gives prefix 2 and suffix 2, an insertion of length 1 at offset 2.
    /// </summary>
    private void AdjustSpansForEdit(string before, string after)
    {
        int prefix = 0;
        while (prefix < before.Length && prefix < after.Length && before[prefix] == after[prefix]) prefix++;
        // The suffix is limited to the characters after the prefix, so the two regions never
        // overlap.
        int suffix = 0;
        while (suffix < before.Length - prefix && suffix < after.Length - prefix && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix]) suffix++;
        AdjustSpans(prefix, before.Length - prefix - suffix, after.Length - prefix - suffix, -1);
    }
    /// <summary>
    /// Updates every valid span other than except for a replacement of oldLength characters at
    /// start with newLength characters. Spans before the region stay, spans after it shift by the
    /// difference, and spans overlapping it become invalid.
    /// </summary>
    private void AdjustSpans(int start, int oldLength, int newLength, int except)
    {
        int end = start + oldLength;
        foreach (var (index, span) in _resolutionSpans.ToArray())
        {
            if (index == except || !span.IsValid) continue;
            // An empty span sitting at the edit point can't be placed with certainty. A manual
            // edit (except < 0) invalidates it. On a choice it shifts only if it belongs to a
            // later block, since that block follows the replaced one in the text.
            if (span.Length == 0 && span.Start == start)
            {
                if (except < 0) _resolutionSpans[index] = span with { IsValid = false };
                else if (index > except) _resolutionSpans[index] = span with { Start = span.Start + newLength - oldLength };
                continue;
            }
            // A span that ends at or before the edit start is not affected, even when it ends
            // exactly at start.
            if (span.Start + span.Length <= start) continue;
            _resolutionSpans[index] = span.Start >= end
                ? span with { Start = span.Start + newLength - oldLength }
                : span with { IsValid = false };
        }
    }
    /// <summary>
    /// Moves the preview caret to a line, but only once no unresolved block remains; until then the
    /// caret follows the active placeholder.
    /// </summary>
    private void SetResolvedCaret(int line)
    {
        if (_blocks.Count is not 0) return;
        _resolvedCaretIndex = ComputeCharOffset(_resultLines, line);
        OnPropertyChanged(nameof(PreviewCaretIndex));
    }

    /// <summary>
    /// Applies one side to every block still unresolved, or to the whole file when there are no
    /// blocks. The file mode follows the chosen side when it has one.
    /// </summary>
    private void AcceptAll(bool ours)
    {
        _hasExplicitChoice = true;
        OnPropertyChanged(nameof(CanResetResolution));
        _resultMode = ours ? _oursMode ?? _resultMode : _theirsMode ?? _resultMode;
        if (_blocks.Count == 0)
        {
            ChooseWholeSide(ours);
            return;
        }

        _deleteFile = false;
        // Resolves from the last remaining block backwards. The _blocks check stops the loop once
        // the text has no parsed blocks left.
        while (_remainingOriginalIndices.Count > 0 && _blocks.Count > 0)
        {
            _focusedComparisonIndex = _remainingOriginalIndices[^1];
            ApplyComparisonChoice(ours ? 1 : 2);
        }
        OperationStatus = "Selected: " + (ours ? OursLabel : TheirsLabel) + ". Review the result or save the resolution.";
    }

    /// <summary>
    /// Used when there are no blocks to resolve. A side that lacks the file turns the result into a
    /// staged deletion; otherwise that side's full text becomes the result.
    /// </summary>
    private void ChooseWholeSide(bool ours)
    {
        _wholeFileChoiceRequired = false;
        var exists = ours ? _oursExists : _theirsExists;
        // Writes the fields directly, bypassing the ResultText setter, which would clear
        // _deleteFile again.
        if (!exists)
        {
            _deleteFile = true;
            _resultLines = Array.Empty<string>();
            SetProperty(ref _resultText, string.Empty);
            UpdateBlocks();
            OnPropertyChanged(nameof(PreviewResultText));
            OperationStatus = "The selected side deleted this file. Save & Stage will stage the deletion.";
            OnPropertyChanged(nameof(ConflictCountText));
            SaveAndStageCommand.NotifyCanExecuteChanged();
            return;
        }

        _deleteFile = false;
        var text = ours ? OursText : TheirsText;
        _resultLines = text.Split('\n');
        SetProperty(ref _resultText, text);
        UpdateBlocks();
        OnPropertyChanged(nameof(PreviewResultText));
        OperationStatus = string.Empty;
    }

    /// <summary>
    /// Rebuilds _resultText from _resultLines after the lines were changed in place, then moves to
    /// targetBlock if it is still in range.
    /// </summary>
    private void ApplyResultLines(int targetBlock)
    {
        UpdateBlocks();
        SetProperty(ref _resultText, string.Join('\n', _resultLines));
        OnPropertyChanged(nameof(PreviewResultText));
        if (targetBlock >= 0 && targetBlock < _blocks.Count) NavigateTo(targetBlock);
    }

    /// <summary>
    /// Central refresh after any change to _resultLines: it re-parses the blocks and re-raises
    /// every value and command that depends on them.
    /// </summary>
    private void UpdateBlocks()
    {
        var parsed = ConflictBlock.Analyze(_resultLines);
        _blocks = parsed.Blocks;
        _hasMalformedMarkers = parsed.HasMalformedMarkers;
        RemainingConflicts = _blocks.Count;
        OnPropertyChanged(nameof(ConflictCountText));
        ClampActiveBlock();
        RefreshComparisonState();
        OnPropertyChanged(nameof(CurrentBlockText));
        OnPropertyChanged(nameof(IncomingBlockText));
        OnPropertyChanged(nameof(PreviewResultText));
        OnPropertyChanged(nameof(PreviewCaretIndex));
        AcceptAllOursCommand.NotifyCanExecuteChanged();
        AcceptAllTheirsCommand.NotifyCanExecuteChanged();
        SaveAndStageCommand.NotifyCanExecuteChanged();
        NotifyComparisonCommands();
    }

    private void ClampActiveBlock()
    {
        var count = _blocks.Count;
        // Example: with 3 blocks and block 2 active, resolving one leaves 2 blocks, so the active
        // index drops to 1. With no blocks it becomes -1.
        var target = count == 0 ? -1 : ActiveBlockIndex < 0 ? 0 : Math.Min(ActiveBlockIndex, count - 1);
        if (target != ActiveBlockIndex) ActiveBlockIndex = target;
        // else: active index unchanged, so the setter didn't notify — but the
        // underlying block list just changed, so any cached ActiveBlockText is
        // stale. Force a re-read so the toolbar label reflects the new count.
        else OnPropertyChanged(nameof(ActiveBlockText));
    }

    /// <summary>
    /// Indices outside the unresolved blocks are ignored. A valid index also sets the comparison
    /// focus and puts the editor caret on the block's opening marker.
    /// </summary>
    private void NavigateTo(int index)
    {
        if (index < 0 || index >= _blocks.Count) return;
        ActiveBlockIndex = index;
        // A position in _blocks maps to an original index through _remainingOriginalIndices when
        // that list is long enough.
        if (index < _remainingOriginalIndices.Count)
        {
            _focusedComparisonIndex = _remainingOriginalIndices[index];
        }
        RefreshComparisonState();
        NotifyComparisonCommands();
        OnPropertyChanged(nameof(CurrentBlockText));
        OnPropertyChanged(nameof(IncomingBlockText));
        OnPropertyChanged(nameof(PreviewCaretIndex));
        var block = _blocks[index];
        ResultCaretIndex = ComputeCharOffset(_resultLines, block.MarkerStart);
    }

    /// <summary>
    /// Adds one to each line length for the '\n' removed by Split. Example: lines ["ab","c"] with
    /// lineIndex 1 give 3. A lineIndex past the end gives 5, one more than the text length of 4.
    /// </summary>
    private static int ComputeCharOffset(string[] lines, int lineIndex)
    {
        var offset = 0;
        for (var i = 0; i < lineIndex && i < lines.Length; i++)
            offset += lines[i].Length + 1;
        return offset;
    }

    /// <summary>
    /// An unresolved block is reached by navigation; a resolved one is only focused, and a status
    /// line explains when its replacement was edited and can't be chosen again.
    /// </summary>
    public void SelectComparisonRow(ConflictComparisonRow row)
    {
        if (row.ConflictIndex < 0 || row.ConflictIndex >= _comparisonChoices.Length) return;
        var remainingIndex = _remainingOriginalIndices.IndexOf(row.ConflictIndex);
        if (remainingIndex >= 0 && remainingIndex < _blocks.Count)
        {
            NavigateTo(remainingIndex);
            return;
        }
        _focusedComparisonIndex = row.ConflictIndex;
        RefreshComparisonState();
        NotifyComparisonCommands();
        OperationStatus = _resolutionSpans.TryGetValue(row.ConflictIndex, out var span) && !span.IsValid
            ? "This result was edited manually. Start over to choose another version of this block."
            : string.Empty;
    }

    /// <summary>
    /// left picks ours and right picks theirs. The command runs only if CanAcceptBlock allows the
    /// selected block.
    /// </summary>
    public void ChooseComparisonRow(ConflictComparisonRow row, bool left)
    {
        if (row.ConflictIndex < 0 || !ComparisonRows.Contains(row)) return;
        SelectComparisonRow(row);
        var command = left ? AcceptBlockOursCommand : AcceptBlockTheirsCommand;
        if (command.CanExecute(null)) command.Execute(null);
    }

    /// <summary>
    /// Sizes the choice array from the blocks in the loaded text and marks all of them unresolved,
    /// with the first one focused.
    /// </summary>
    private void ResetComparisonChoices()
    {
        // -2 never equals a focus value, which is -1 or a block index, so the next refresh always
        // raises ActiveComparisonRow.
        _activeComparisonIndex = -2;
        var markerCount = ConflictBlock.Parse(_initialWorkingCopy.Split('\n')).Count;
        _comparisonChoices = new int[markerCount];
        _resolutionSpans.Clear();
        _remainingOriginalIndices.Clear();
        _remainingOriginalIndices.AddRange(Enumerable.Range(0, markerCount));
        _focusedComparisonIndex = markerCount > 0 ? 0 : -1;
    }

    private void RefreshComparisonState()
    {
        var activeIndex = _focusedComparisonIndex;
        // Rows with no block index, or with an index out of range, show no choice and are never
        // active.
        foreach (var row in ComparisonRows) { row.Choice = row.ConflictIndex >= 0 && row.ConflictIndex < _comparisonChoices.Length ? _comparisonChoices[row.ConflictIndex] : 0; row.IsActive = row.ConflictIndex >= 0 && row.ConflictIndex == activeIndex; }
        if (activeIndex != _activeComparisonIndex)
        {
            _activeComparisonIndex = activeIndex;
            OnPropertyChanged(nameof(ActiveComparisonRow));
        }
    }
    public ConflictComparisonRow? ActiveComparisonRow => ComparisonRows.FirstOrDefault(row => row.IsActive);

    private void NotifyComparisonCommands()
    {
        OnPropertyChanged(nameof(ActiveBlockText));
        AcceptBlockOursCommand.NotifyCanExecuteChanged();
        AcceptBlockTheirsCommand.NotifyCanExecuteChanged();
        AcceptBlockBothCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs once from the constructor. The order matters: labels and text first, then the
    /// comparison rows, then the file state, and _loadSucceeded last, so commands stay disabled
    /// until everything is in place.
    /// </summary>
    private async void LoadObservedAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        OperationStatus = string.Empty;
        try
        {
            var content = await _workspace.GetConflictContentAsync(_repositoryPath, _filePath, cancellationToken);
            OursText = content.OursText;
            ConflictOperation = content.Context.Operation;
            OursLabel = content.Context.OursLabel;
            BaseLabel = content.Context.BaseLabel;
            TheirsLabel = content.Context.TheirsLabel;
            OursActionLabel = content.Context.OursActionLabel;
            TheirsActionLabel = content.Context.TheirsActionLabel;
            ConflictWarning = content.Context.Warning ?? string.Empty;
            BaseText = content.BaseText ?? string.Empty;
            HasBaseContent = content.BaseText is not null;
            TheirsText = content.TheirsText;
            _workingCopyEncoding = content.WorkingCopyEncoding;
            _initialWorkingCopy = content.WorkingCopy;
            ResetComparisonChoices();
            // Builds the comparison rows off the UI thread; the collection is then filled after
            // the await.
            var rows = await Task.Run(() => ConflictComparisonBuilder.Build(content.OursText, content.TheirsText, content.WorkingCopy), cancellationToken);
            ComparisonRows.Clear();
            foreach (var row in rows) ComparisonRows.Add(row);
            _snapshot = content.Snapshot;
            _oursExists = content.OursExists;
            _theirsExists = content.TheirsExists;
            _oursMode = content.OursMode;
            _theirsMode = content.TheirsMode;
            _resultMode = content.OursMode ?? content.TheirsMode ?? "100644";
            // A file that exists on only one side needs a keep-or-delete choice before it can be
            // saved.
            _wholeFileChoiceRequired = content.OursExists != content.TheirsExists;
            _resultLines = content.WorkingCopy.Split('\n');
            UpdateBlocks();
            // Sets the backing field so that loading is not counted as an explicit choice or
            // manual edit.
            SetProperty(ref _resultText, content.WorkingCopy);
            OnPropertyChanged(nameof(PreviewResultText));
            _loadSucceeded = true;
            OnPropertyChanged(nameof(ConflictCountText));
            SaveAndStageCommand.NotifyCanExecuteChanged();
            AcceptAllOursCommand.NotifyCanExecuteChanged();
            AcceptAllTheirsCommand.NotifyCanExecuteChanged();
            // Focuses the first block and puts the editor caret on its opening marker.
            if (_blocks.Count > 0)
            {
                ActiveBlockIndex = 0;
                ResultCaretIndex = ComputeCharOffset(_resultLines, _blocks[0].MarkerStart);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            OperationStatus = ex.Message;
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(ConflictCountText));
            OnPropertyChanged(nameof(CanReviewConflict));
        }
    }

    /// <summary>
    /// Cancelling the lifetime token also cancels any linked save still running.
    /// </summary>
    public void Dispose()
    {
        _lifetimeCts.Cancel();
        _operationCts?.Cancel(); _operationCts?.Dispose(); _operationCts = null;
        _lifetimeCts.Dispose();
    }

    /// <summary>
    /// The character range of a chosen replacement within _resultText. HasTerminator records
    /// whether it ends with '\n', and IsValid becomes false once a manual edit overlaps it.
    /// </summary>
    private sealed record ResolutionSpan(int Start, int Length, bool HasTerminator, bool IsValid = true);
}
