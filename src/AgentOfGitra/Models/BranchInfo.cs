/*
 * Records that describe a branch with its upstream tracking data, and a changed file with its
 * status flags.
 */
namespace AgentOfGitra.Models;

/// <summary>
/// A branch built without counts reports zero ahead and zero behind.
/// </summary>
public sealed record BranchInfo(string Name, bool IsCurrent, string Upstream, int Ahead = 0,
    int Behind = 0, bool UpstreamGone = false, string? RemoteName = null, string? RemoteRef = null,
    string? UpstreamHash = null);

public sealed record ChangedFile(string Path, FileStatus Status, bool IsUntracked, bool IsConflict);
