/*
 * Immutable value record describing branch tracking, change count and conflicts.
 */
namespace AgentOfGitra.Models;

public sealed record RepositoryStatus(
    string Branch,
    string Upstream,
    int Ahead,
    int Behind,
    int ChangedFiles,
    bool HasConflicts,
    string Summary);
