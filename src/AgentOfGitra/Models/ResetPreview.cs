/*
 * Immutable record pairing a selected commit with current and target heads and removed-commit
 * count.
 */
namespace AgentOfGitra.Models;

public sealed record ResetPreview(
    string SelectedCommitHash,
    string SelectedShortHash,
    string SelectedSubject,
    string CurrentHeadHash,
    string TargetHeadHash,
    string CurrentBranch,
    int RemovedCommitCount,
    bool IsPublished,
    string Upstream);
