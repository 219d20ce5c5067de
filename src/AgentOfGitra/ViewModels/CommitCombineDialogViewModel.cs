/*
 * Holds the state of a dialog that merges two or more commits from a preview into one. The user
 * picks a commit whose message seeds an editable message. Combining is allowed only with a
 * non-blank message and, when the commits appear in remote branches, an explicit acknowledgment.
 */
using AgentOfGitra.Models;

using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentOfGitra.ViewModels;

public sealed partial class CommitCombineDialogViewModel : ViewModelBase
{
    public CommitCombineDialogViewModel(CommitCombinePreview preview)
    {
        Preview = preview ?? throw new ArgumentNullException(nameof(preview));

        if (preview.Commits.Count < 2)
            throw new ArgumentException("At least two commits are required.", nameof(preview));

        // Setting the selection here runs OnSelectedCommitChanged, so the message starts as the
        // first commit's message.
        SelectedCommit = preview.Commits[0];
    }

    public CommitCombinePreview Preview { get; }
    public IReadOnlyList<CommitCombineItem> Commits => Preview.Commits;
    public bool HasPublishedRefs => Preview.PublishedRefs.Count > 0;

    public string PublishedWarning => !HasPublishedRefs
        ? "Publication status is based on locally known remote branches and may be out of date."
        : "This rewrites commits found in locally known remote branches (" +
          string.Join(", ", Preview.PublishedRefs) + "). Publishing may require a force push.";

    public string NewerCommitsWarning => Preview.NewerCommitCount > 0
        ? $"{Preview.NewerCommitCount} newer commit(s) will be recreated with new IDs."
        : string.Empty;

    [ObservableProperty]
    private CommitCombineItem? selectedCommit;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidMessage), nameof(CanCombine))]
    private string message = string.Empty;

    partial void OnSelectedCommitChanged(CommitCombineItem? value)
    {
        if (value != null)
            Message = value.Message;
    }
    public bool HasValidMessage => !string.IsNullOrWhiteSpace(Message);

    /// <summary>Published history may be rewritten only once this is set.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCombine))]
    private bool acknowledged;

    /// <summary>
    /// Example: a message of only spaces gives false, and a valid message with one published ref
    /// stays false until Acknowledged is true.
    /// </summary>
    public bool CanCombine => HasValidMessage && (!HasPublishedRefs || Acknowledged);

    public int SelectedMessageIndex
    {
        // An out-of-range index such as -1 keeps the current selection instead of clearing it.
        set => SelectedCommit = value >= 0 && value < Commits.Count ? Commits[value] : SelectedCommit;
    }

}
