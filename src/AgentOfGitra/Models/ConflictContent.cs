using System.Collections.Generic;
using System.Text;

namespace AgentOfGitra.Models;

/// <summary>
/// Immutable descriptor for a file that is in an unresolved conflict state:
/// the three sides, the working copy and its encoding, file modes,
/// a load-time snapshot and the side labels.
/// </summary>
public sealed record ConflictContent(
    string             OursText,
    string             BaseText,
    string             TheirsText,
    string             WorkingCopy,
    Encoding           WorkingCopyEncoding,
    bool               OursExists,
    bool               TheirsExists,
    string             OursMode,
    string             TheirsMode,
    ConflictSnapshot   Snapshot,
    ConflictContext    Context);

/// <summary>
/// Describes the operation and side labels that gave rise to a conflict.
/// The <see cref="Generic"/> instance uses "Conflict" as the operation
/// and generic keep-first/keep-second wording.
/// </summary>
public sealed record ConflictContext(
    string  Operation,
    string  OursLabel,
    string  BaseLabel,
    string  TheirsLabel,
    string  OursActionLabel,
    string  TheirsActionLabel,
    string? Warning)
{
    /// <summary>
    /// Built once when the type initializes, and every read returns that same instance. Positional
    /// record properties are init-only, so callers can share it; a `with` expression yields a
    /// modified copy and leaves this one unchanged. Record equality compares values, so any context
    /// with these seven values equals Generic.
    /// </summary>
    public static ConflictContext Generic { get; } = new(
        "Conflict",
        "First version (source unavailable)",
        "Base (common ancestor)",
        "Second version (source unavailable)",
        "Keep first version",
        "Keep second version",
        null);
}

/// <summary>
/// A snapshot of unresolved conflict entries and working-copy state captured at load.
/// </summary>
public sealed record ConflictSnapshot(
    IReadOnlyList<ConflictIndexEntry>? IndexEntries,
    string WorkingCopyHash);

/// <summary>One unmerged index entry: stage, mode and object id.</summary>
public sealed record ConflictIndexEntry(int Stage, string Mode, string ObjectId);
