/*
 * Previews and runs two history operations through the Git command line: single-commit
 * cherry-picks, and a preview for combining a contiguous run of branch commits. Both preview paths
 * refuse to start while another operation is in progress or the working tree has changes. They
 * then read commit data with Git commands at Visible priority, while the cherry-pick, continue and
 * abort commands run at Foreground priority. CherryPickAsync repeats the whole preview and
 * compares HEAD with the hash the caller reviewed, so a preview is obtained first. The combine
 * preview passes the branch's first-parent history to CommitCombineRangeValidator, which checks
 * the selection and works out the range bounds.
 */
using System.Diagnostics;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

/// <summary>
/// Previews and applies cherry-picked commits and manages the bounded Git cherry-pick workflow.
/// </summary>
public sealed class CherryPickService : GitServiceBase, ICherryPickService
{
    /// <summary>
    /// Unit separator character; the show format emits it as %x1f between fields, so ordinary
    /// subject text containing spaces or punctuation does not split fields.
    /// </summary>
    private const char FieldSeparator = '\u001f';
    private readonly IWorkingTreeService _workingTree;

    /// <summary>
    /// Creates the service with focused dependencies.
    /// </summary>
    public CherryPickService(IGitCliRunner git, IWorkingTreeService workingTree) : base(git) =>
        _workingTree = workingTree;

    /// <summary>
    /// Validates the selected commit without applying changes.
    /// </summary>
    public async Task<CherryPickPreview> GetCherryPickPreviewAsync(
        string repositoryPath,
        string commitHash,
        CancellationToken cancellationToken = default)
    {
        // Accepts abbreviated or full hex hashes of 4 to 64 characters before any Git command
        // runs; the full hash is read back from Git below.
        ValidateHash(commitHash);
        if ((await GetCherryPickStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false)).IsInProgress)
        {
            throw new InvalidOperationException("Finish or abort the current cherry-pick before starting another one.");
        }

        var snapshot = await _workingTree.GetSnapshotAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (snapshot.ChangedFiles.Count > 0)
        {
            throw new InvalidOperationException("Clean the working tree before cherry-picking a commit.");
        }

        // %H, %h and %s give the full hash, short hash and subject separated by the unit
        // separator; -s suppresses the diff output.
        GitCommandResult metadata = await Git.RunAsync(
            repositoryPath,
            new[] { "show", "-s", "--format=%H%x1f%h%x1f%s", commitHash },
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Visible).ConfigureAwait(false);
        EnsureSuccess(metadata, "Unable to read the selected commit.");
        // The limit of 3 keeps any further separator inside the subject field; fewer than 3 pieces
        // means the output did not match the requested format.
        string[] fields = metadata.StandardOutput.Trim().Split(FieldSeparator, 3);
        if (fields.Length < 3)
        {
            throw new InvalidOperationException("Git returned an invalid commit description.");
        }

        // Later commands and the preview use the full hash from Git rather than the caller's
        // possibly abbreviated input.
        string canonicalHash = fields[0].Trim();
        GitCommandResult parents = await Git.RunAsync(
            repositoryPath,
            new[] { "rev-list", "--parents", "-n1", canonicalHash },
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Visible).ConfigureAwait(false);
        EnsureSuccess(parents, "Unable to inspect the selected commit.");
        // rev-list --parents prints the commit followed by its parents, so a normal commit yields
        // 2 tokens, a root commit 1, and a merge 3 or more, which is rejected.
        if (parents.StandardOutput.Split(
                new[] { ' ', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length > 2)
        {
            throw new InvalidOperationException("Cherry-picking merge commits is not supported yet because a mainline parent must be selected.");
        }

        GitCommandResult head = await Git.RunAsync(
            repositoryPath,
            new[] { "rev-parse", "HEAD" },
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Visible).ConfigureAwait(false);
        EnsureSuccess(head, "Unable to read the current HEAD.");
        string currentHead = head.StandardOutput.Trim();

        // --is-ancestor reports through its exit code: 0 means the commit is already reachable
        // from HEAD, 1 means it is not, and anything else is an error.
        GitCommandResult contains = await Git.RunAsync(
            repositoryPath,
            new[] { "merge-base", "--is-ancestor", canonicalHash, "HEAD" },
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Visible).ConfigureAwait(false);
        if (contains.ExitCode == 0)
        {
            throw new InvalidOperationException("The selected commit is already part of the current branch history.");
        }
        // Exit code 1 is the outcome for a commit that can be picked, so only other codes go
        // through EnsureSuccess.
        if (contains.ExitCode != 1)
        {
            EnsureSuccess(contains, "Unable to compare the selected commit with HEAD.");
        }

        return new CherryPickPreview(canonicalHash, fields[1].Trim(), fields[2].Trim(), currentHead, snapshot.Status.Branch);
    }

    /// <summary>
    /// Cherry-picks after verifying that HEAD still matches the reviewed preview.
    /// </summary>
    public async Task<CherryPickResult> CherryPickAsync(
        string repositoryPath,
        string commitHash,
        string expectedHeadHash,
        CancellationToken cancellationToken = default)
    {
        // Running the full preview again repeats every check at apply time, so a cherry-pick
        // started or files changed since the caller's preview are caught.
        CherryPickPreview preview = await GetCherryPickPreviewAsync(repositoryPath, commitHash, cancellationToken).ConfigureAwait(false);
        // Ordinal comparison of the HEAD read now against the one the caller reviewed; any move of
        // HEAD in between makes the caller preview again.
        if (!string.Equals(preview.CurrentHeadHash, expectedHeadHash, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("HEAD changed after the cherry-pick preview was created. Review the operation again.");
        }

        GitCommandResult result = await Git.RunAsync(
            repositoryPath,
            new[] { "cherry-pick", "--", preview.CommitHash },
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Foreground).ConfigureAwait(false);
        // On failure the outcome depends on whether Git left conflicts, which
        // HandleFailedCherryPickAsync decides.
        return result.IsSuccess
            ? new CherryPickResult(true, false, "Commit cherry-picked successfully.")
            : await HandleFailedCherryPickAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Detects an interrupted cherry-pick without mutating repository state.
    /// </summary>
    public async Task<CherryPickState> GetCherryPickStateAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        GitCommandResult result = await Git.RunAsync(
            repositoryPath,
            ["rev-parse", "--verify", "--quiet", "CHERRY_PICK_HEAD"],
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Visible).ConfigureAwait(false);
        // rev-parse --verify --quiet exits 0 and prints the hash when CHERRY_PICK_HEAD exists and
        // exits 1 when it does not; other exit codes become an exception carrying Git's error text
        // when there is any.
        return result.ExitCode switch
        {
            0 => new CherryPickState(true, result.StandardOutput.Trim()),
            1 => CherryPickState.None,
            _ => throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.StandardError)
                    ? "Unable to determine cherry-pick state."
                    : result.StandardError.Trim())
        };
    }

    /// <summary>
    /// Continues an existing conflict-free cherry-pick session.
    /// </summary>
    public async Task<CherryPickResult> ContinueCherryPickAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        CherryPickState state = await GetCherryPickStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (!state.IsInProgress)
        {
            throw new InvalidOperationException("There is no cherry-pick operation to continue.");
        }
        RepositorySnapshot snapshot = await _workingTree.GetSnapshotAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // Checked before running Git so unresolved conflicts produce this message instead of a
        // failed continue.
        if (snapshot.Status.HasConflicts)
        {
            throw new InvalidOperationException("Resolve and stage all conflicts before continuing the cherry-pick.");
        }

        GitCommandResult result = await Git.RunAsync(
            repositoryPath,
            ["cherry-pick", "--continue"],
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Foreground).ConfigureAwait(false);
        return result.IsSuccess
            ? new CherryPickResult(true, false, "Cherry-pick continued successfully.")
            : await HandleFailedCherryPickAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Aborts an interrupted cherry-pick and restores the prior branch state.
    /// </summary>
    public async Task AbortCherryPickAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        // Abort is only attempted while CHERRY_PICK_HEAD exists, so calling it with no session
        // gives a clear error.
        if (!(await GetCherryPickStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false)).IsInProgress)
        {
            throw new InvalidOperationException("There is no cherry-pick operation to abort.");
        }

        EnsureSuccess(await Git.RunAsync(
            repositoryPath,
            ["cherry-pick", "--abort"],
            cancellationToken: cancellationToken,
            priority: GitCommandPriority.Foreground).ConfigureAwait(false),
            "Unable to abort the cherry-pick.");
    }

    /// <summary>
    /// Distinguishes a conflict, which leaves recoverable state, from a hard Git failure.
    /// </summary>
    private async Task<CherryPickResult> HandleFailedCherryPickAsync(
        string repositoryPath,
        GitCommandResult result,
        CancellationToken cancellationToken)
    {
        // A conflicted cherry-pick leaves the session open, so it is reported as a non-success
        // result flagged as conflicted, letting the caller continue or abort rather than catching
        // an exception.
        RepositorySnapshot snapshot = await _workingTree.GetSnapshotAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (snapshot.Status.HasConflicts)
        {
            return new CherryPickResult(
                false,
                true,
                "Cherry-pick stopped because of conflicts. Resolve and stage them, then continue or abort the operation.");
        }

        // result has already failed, so the next line is reached only if EnsureSuccess returns for
        // a failed result; UnreachableException marks that path and lets the method compile
        // without a return value.
        EnsureSuccess(result, "Unable to cherry-pick the selected commit.");
        throw new UnreachableException();
    }

    private static void ValidateHash(string commitHash)
    {
        // Length 4 to 64 with only hex digits: "abc1" passes, while "abc" and "abcg" throw.
        if (string.IsNullOrWhiteSpace(commitHash) || commitHash.Length is < 4 or > 64 ||
            !commitHash.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("A valid commit hash is required.", nameof(commitHash));
        }
    }
}

/// <summary>
/// Calculates a bounded rewrite of contiguous first-parent commits.
/// </summary>
public sealed class CommitCombinePreviewService : GitServiceBase, ICommitCombinePreviewService
{
    private readonly IWorkingTreeService _workingTree;
    /// <summary>
    /// These state readers are used only to refuse a preview while a cherry-pick, merge or rebase
    /// is in progress.
    /// </summary>
    private readonly ICherryPickService _cherryPick;
    private readonly IMergeService _merge;
    private readonly IRebaseService _rebase;

    public CommitCombinePreviewService(IGitCliRunner git, IWorkingTreeService workingTree,
        ICherryPickService cherryPick, IMergeService merge, IRebaseService rebase) : base(git)
    {
        _workingTree = workingTree; _cherryPick = cherryPick; _merge = merge; _rebase = rebase;
    }

    public async Task<CommitCombinePreview> GetPreviewAsync(string path, IReadOnlyCollection<string> selectedHashes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selectedHashes);
        // Only full 40- or 64-character object IDs are accepted, because selections are matched by
        // string equality against the full hashes listed by rev-list.
        if (selectedHashes.Count < 1 || selectedHashes.Any(hash => !IsFullHash(hash)))
        {
            throw new InvalidOperationException("Select one or more commits with full object IDs.");
        }
        if ((await _cherryPick.GetCherryPickStateAsync(path, cancellationToken).ConfigureAwait(false)).IsInProgress ||
            (await _merge.GetMergeStateAsync(path, cancellationToken).ConfigureAwait(false)).IsInProgress ||
            (await _rebase.GetRebaseStateAsync(path, cancellationToken).ConfigureAwait(false)).IsInProgress)
        {
            throw new InvalidOperationException("Finish or abort the current Git operation before rewriting commits.");
        }
        var snapshot = await _workingTree.GetSnapshotAsync(path, cancellationToken).ConfigureAwait(false);
        if (snapshot.ChangedFiles.Count != 0 || snapshot.Status.HasConflicts)
        {
            throw new InvalidOperationException("Clean the working tree before rewriting commits.");
        }

        // symbolic-ref fails on a detached HEAD; the empty check covers a successful but empty
        // reply.
        GitCommandResult branchResult = await ReadAsync(path, ["symbolic-ref", "--quiet", "--short", "HEAD"], cancellationToken).ConfigureAwait(false);
        EnsureSuccess(branchResult, "Checkout a branch before rewriting commits.");
        string branch = branchResult.StandardOutput.Trim();
        if (branch.Length == 0) throw new InvalidOperationException("Checkout a branch before rewriting commits.");

        // One line per first-parent commit, newest first, each holding the commit followed by all
        // its parents, so merges are still visible to the validator.
        GitCommandResult historyResult = await ReadAsync(path, ["rev-list", "--first-parent", "--parents", "HEAD"], cancellationToken).ConfigureAwait(false);
        EnsureSuccess(historyResult, "Unable to inspect branch history.");
        var history = new List<CommitCombineRangeValidator.Commit>();
        foreach (string line in historyResult.StandardOutput.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            string[] fields = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // Every token must be a full hash; a malformed line aborts the preview rather than
            // yielding a partial history.
            if (fields.Length == 0 || fields.Any(field => !IsFullHash(field)))
            {
                throw new InvalidOperationException("Git returned an invalid commit history.");
            }
            history.Add(new CommitCombineRangeValidator.Commit(fields[0], fields.Skip(1).ToArray()));
        }
        if (history.Count == 0) throw new InvalidOperationException("The branch has no commits.");
        // Throws unless the selection is a gap-free, merge-free run on this history.
        var range = CommitCombineRangeValidator.Validate(history, selectedHashes);
        var selected = selectedHashes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var commits = new List<CommitCombineItem>();
        // history is newest first, so Reverse yields the selected commits oldest first, each
        // message read with %B and its trailing line breaks trimmed.
        foreach (var commit in history.Where(commit => selected.Contains(commit.Hash)).Reverse())
        {
            GitCommandResult message = await ReadAsync(path, ["show", "-s", "--format=%B", commit.Hash, "--"], cancellationToken).ConfigureAwait(false);
            EnsureSuccess(message, "Unable to read a selected commit message.");
            commits.Add(new CommitCombineItem(commit.Hash, message.StandardOutput.TrimEnd('\r', '\n')));
        }

        // Lists remote-tracking refs that contain the oldest selected commit, so the preview can
        // show which of them already hold part of the selected range.
        GitCommandResult refsResult = await ReadAsync(path, ["for-each-ref", "--contains", range.OldestHash, "--format=%(refname:short)", "refs/remotes/"], cancellationToken).ConfigureAwait(false);
        EnsureSuccess(refsResult, "Unable to determine whether commits are present in local remote-tracking refs.");
        var refs = refsResult.StandardOutput.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // HEAD and the branch are read again after the other reads; if either moved, the gathered
        // history may no longer describe the branch, so the preview is refused.
        GitCommandResult rehead = await ReadAsync(path, ["rev-parse", "--verify", "HEAD"], cancellationToken).ConfigureAwait(false);
        EnsureSuccess(rehead, "Unable to verify current HEAD.");
        if (!string.Equals(rehead.StandardOutput.Trim(), history[0].Hash, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("HEAD changed while building the preview. Try again.");
        }
        GitCommandResult rebranch = await ReadAsync(path, ["symbolic-ref", "--quiet", "--short", "HEAD"], cancellationToken).ConfigureAwait(false);
        if (!rebranch.IsSuccess || !string.Equals(rebranch.StandardOutput.Trim(), branch, System.StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The current branch changed while building the preview. Try again.");
        }
        // The last argument lists the commits above the range, oldest first: with history H0..H4
        // and H2,H3 selected, NewerCommitCount is 2 and it holds H1 then H0.
        return new CommitCombinePreview(branch, history[0].Hash, range.OldestHash, range.NewestHash, range.ParentHash,
            range.NewerCommitCount, commits, refs, history.Take(range.NewerCommitCount).Reverse().Select(commit => commit.Hash).ToArray());
    }

    /// <summary>
    /// Read-only commands share a 30-second timeout and Visible priority.
    /// </summary>
    private System.Threading.Tasks.Task<GitCommandResult> ReadAsync(string path, IReadOnlyList<string> args, CancellationToken token) =>
        Git.RunAsync(path, args, System.TimeSpan.FromSeconds(30), cancellationToken: token, priority: GitCommandPriority.Visible);

    /// <summary>
    /// 40 hex digits for SHA-1 object IDs, 64 for SHA-256; null fails the pattern.
    /// </summary>
    private static bool IsFullHash(string? value) => value is { Length: 40 or 64 } && value.All(System.Uri.IsHexDigit);
}

/// <summary>
/// Pure range check over an already loaded history with no Git calls, so it works on any list of
/// Commit records.
/// </summary>
public static class CommitCombineRangeValidator
{
    public sealed record Commit(string Hash, IReadOnlyList<string> Parents);
    /// <summary>
    /// OldestHash and NewestHash are chronological, ParentHash is the first parent of the oldest,
    /// and NewerCommitCount is the number of history entries above NewestHash.
    /// </summary>
    public sealed record Range(string OldestHash, string NewestHash, string ParentHash, int NewerCommitCount);

    /// <summary>
    /// Validates a contiguous first-parent range in a history listed newest first.
    /// </summary>
    public static Range Validate(IReadOnlyList<Commit> history, IReadOnlyCollection<string> selectedHashes)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(selectedHashes);
        // Case-insensitive set; if it is smaller than the input, there were duplicates, including
        // ones differing only in case.
        var selected = selectedHashes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (selected.Count < 1 || selected.Count != selectedHashes.Count)
        {
            throw new InvalidOperationException("Select one or more distinct commits.");
        }

        // Positions of the selected commits in history; a selected hash absent from the list
        // produces fewer positions than selections.
        var indices = history
            .Select((commit, index) => (commit, index))
            .Where(item => selected.Contains(item.commit.Hash))
            .Select(item => item.index)
            .ToArray();
        if (indices.Length != selected.Count)
        {
            throw new InvalidOperationException("Select commits from the current branch's first-parent history.");
        }

        // Since history is newest first, the smallest index is the chronologically newest selected
        // commit and the largest the oldest; the variable names follow index order.
        int oldest = indices.Min();
        int newest = indices.Max();
        // Distinct indices match the selection count only without gaps: indices 2 and 4 for two
        // commits span 3 and throw.
        if (newest - oldest + 1 != selected.Count)
        {
            throw new InvalidOperationException("Select consecutive commits with no gaps.");
        }
        // Checks every commit from HEAD down to the oldest selected one, not just the selection
        // itself.
        if (history.Take(newest + 1).Any(commit => commit.Parents.Count > 1))
        {
            throw new InvalidOperationException("Rewriting history through a merge commit is not supported yet.");
        }

        var newestCommit = history[newest];
        // A commit with no parents is the repository's root, which has no ParentHash to rewrite
        // onto.
        if (newestCommit.Parents.Count == 0)
        {
            throw new InvalidOperationException("Rewriting the first commit of a repository is not supported yet.");
        }
        // With history H0..H4 and H2,H3 selected, the indices are 2 and 3, giving Range(H3, H2,
        // H3's first parent H4, 2).
        return new Range(newestCommit.Hash, history[oldest].Hash, newestCommit.Parents[0], oldest);
    }
}
