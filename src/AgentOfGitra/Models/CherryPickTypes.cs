/*
 * Immutable records describing a cherry-pick: whether one is underway, a preview of the commit
 * against the current head, and the outcome.
 */
namespace AgentOfGitra.Models;

public sealed record CherryPickState(bool IsInProgress, string? CommitHash)
{
    /// <summary>
    /// Shared instance for the idle state, with no commit hash recorded.
    /// </summary>
    public static CherryPickState None { get; } = new(false, null);
}

public sealed record CherryPickPreview(
    string CommitHash,
    string ShortHash,
    string Subject,
    string CurrentHeadHash,
    string CurrentBranch
);

public sealed record CherryPickResult(bool IsSuccess, bool HasConflicts, string Message);
