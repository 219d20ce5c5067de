/*
 * Immutable stash description; CreatedAt is kept as a string, not parsed.
 */
namespace AgentOfGitra.Models;

public sealed record StashEntry(
    string Reference,
    string CommitHash,
    string CreatedAt,
    string Message);
