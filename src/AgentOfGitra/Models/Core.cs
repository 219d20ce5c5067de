/*
 * Immutable records carrying repository data: rebase progress with an optional commit hash,
 * reference names, remote branch targets, per-repository settings and entries, and snapshots
 * pairing a status with changed files. They only hold values and compare by value.
 */
using System.Collections.Generic;

namespace AgentOfGitra.Models;

public sealed record RebaseState(bool IsInProgress, string? CommitHash)
{
    /// <summary>
    /// One shared instance for the not-in-progress case; any RebaseState(false, null) compares
    /// equal to it.
    /// </summary>
    public static RebaseState None { get; } = new(false, null);
}

public sealed record RefName(string Name, RefKind Kind, bool IsHead = false);

public sealed record RemoteBranchTarget(string TrackingName, string Remote, string RemoteRef, string? ExpectedHash);

public sealed record RepositoryAccessSetting(string RepositoryPath, string? AccessProfileId);

/// <summary>
/// Record equality compares the Tags array and the RemoteProfiles dictionary by reference, not by
/// their contents.
/// </summary>
public sealed record RepositoryEntry(
    string Path,
    string Name,
    string? Group = null,
    string? Color = null,
    bool IsFavorite = false,
    bool UseTreeView = false,
    string[]? Tags = null,
    string? IconPath = null,
    Dictionary<string, string>? RemoteProfiles = null);

public sealed record RepositoryRefs(IReadOnlyList<string> RemoteBranches, IReadOnlyList<string> Tags);

public sealed record RepositorySnapshot(RepositoryStatus Status, IReadOnlyList<ChangedFile> ChangedFiles);
