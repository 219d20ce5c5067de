/*
 * Immutable records describing a commit-combine preview (branch, head, range and parent hashes,
 * commits, published refs) plus a path-and-status record for files.
 */
using System.Collections.Generic;

namespace AgentOfGitra.Models;

public sealed record CommitCombineItem(
    string Hash,
    string Message
);

public sealed record CommitCombinePreview(
    string Branch,
    string HeadHash,
    string OldestHash,
    string NewestHash,
    string ParentHash,
    int NewerCommitCount,
    IReadOnlyList<CommitCombineItem> Commits,
    IReadOnlyList<string> PublishedRefs,
    IReadOnlyList<string>? NewerCommitHashes = null
);

public sealed record CommitFile(
    string Path,
    string Status
);
