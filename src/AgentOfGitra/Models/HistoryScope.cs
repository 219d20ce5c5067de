namespace AgentOfGitra.Models;

/// <summary>
/// Selects how much of the Git graph the commit history reads.
/// </summary>
public enum HistoryScope
{
    /// <summary>
    /// Only commits reachable from HEAD.
    /// </summary>
    CurrentBranch,

    /// <summary>
    /// History of every ref (<c>--all</c>).
    /// </summary>
    AllBranches
}
