/*
 * Holds a file's index and worktree status letters; an untracked '?' counts as unstaged but never
 * as staged.
 */
namespace AgentOfGitra.Models;

public readonly record struct FileStatus(char Index, char Worktree)
{
    public static readonly FileStatus Untracked = new('?', '?');

    public bool HasStagedChanges =>
        Index is not ' ' and not '.' and not '?';

    public bool HasUnstagedChanges =>
        Worktree is not ' ' and not '.';

    public string Display => $"{Index}{Worktree}";
}
