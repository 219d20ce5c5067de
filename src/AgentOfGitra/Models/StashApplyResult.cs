/*
 * Immutable outcome of applying a stash: success flag, conflict flag, message.
 */
namespace AgentOfGitra.Models;

public sealed record StashApplyResult(
    bool IsSuccess,
    bool HasConflicts,
    string Message);
