/*
 * Wraps one diff hunk for display and stages or unstages it through the workspace service. The
 * constructor numbers each line once from the hunk header. The apply command reports success
 * through the Applied event and failure through ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AgentOfGitra.Models;
using AgentOfGitra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentOfGitra.ViewModels;

/// <summary>
/// Represents a single Diff Hunk and encapsulates the state for staging/unstaging it.
/// </summary>
public sealed partial class HunkViewModel : ViewModelBase
{
    private readonly DiffHunk _hunk;
    private readonly string _repositoryPath;
    private readonly RepositoryWorkspaceService _workspace;

    public string HunkHeader => _hunk.HunkHeader;
    public IReadOnlyList<DiffLineViewModel> Lines { get; }
    public bool IsStaged => _hunk.IsStaged;
    public string ActionLabel => _hunk.IsStaged ? "Unstage Hunk" : "Stage Hunk";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyHunkCommand))]
    private bool isLoading;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    public event EventHandler? Applied;

    public HunkViewModel(DiffHunk hunk, string repositoryPath, RepositoryWorkspaceService workspace)
    {
        _hunk = hunk;
        _repositoryPath = repositoryPath;
        _workspace = workspace;

        // Takes only the start lines from a header such as "@@ -10,3 +12,4 @@" (old 10, new 12). A
        // header that does not match leaves both null, so no line gets a number.
        var match = Regex.Match(hunk.HunkHeader, @"^@@ -(\d+)(?:,\d+)? \+(\d+)(?:,\d+)? @@");
        int? currentOld = match.Success && int.TryParse(match.Groups[1].Value, out var old) ? old : null;
        int? currentNew = match.Success && int.TryParse(match.Groups[2].Value, out var @new) ? @new : null;

        var lines = new List<DiffLineViewModel>();
        foreach (var l in hunk.Lines)
        {
            // Context lines advance both counters, removed lines only the old one and added lines
            // only the new one. For example, a context line at 10/12 followed by an added line
            // leaves the next line at old 11, new 14.
            bool hasOld = l.Kind is DiffLineKind.Context or DiffLineKind.Removed;
            bool hasNew = l.Kind is DiffLineKind.Context or DiffLineKind.Added;

            lines.Add(new DiffLineViewModel(l, hasOld ? currentOld : null, hasNew ? currentNew : null));

            if (hasOld && currentOld.HasValue) currentOld++;
            if (hasNew && currentNew.HasValue) currentNew++;
        }
        Lines = lines;
    }

    private bool CanApplyHunk => !IsLoading;

    [RelayCommand(CanExecute = nameof(CanApplyHunk))]
    private async Task ApplyHunkAsync(CancellationToken cancellationToken)
    {
        // Setting IsLoading disables the command while the call runs, so a second click cannot
        // start another apply.
        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            if (_hunk.IsStaged)
                await _workspace.UnstageHunkAsync(_repositoryPath, _hunk, cancellationToken);
            else
                await _workspace.StageHunkAsync(_repositoryPath, _hunk, cancellationToken);

            // Applied is raised only after the service call completes, so cancellation and errors
            // skip it.
            Applied?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // Handle cancellation gracefully
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Resetting IsLoading in finally re-enables the command after success, cancellation or
            // failure.
            IsLoading = false;
        }
    }
}
