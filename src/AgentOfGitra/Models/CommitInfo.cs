/*
 * Holds one commit's hashes, subject, body, author, date, parent hashes and attached ref names.
 */
using System.Collections.Generic;

namespace AgentOfGitra.Models;

public sealed record CommitInfo(
    string Hash,
    string ShortHash,
    string Subject,
    string Body,
    string AuthorName,
    string AuthorDate,
    IReadOnlyList<string> ParentHashes,
    IReadOnlyList<RefName> RefNames);
