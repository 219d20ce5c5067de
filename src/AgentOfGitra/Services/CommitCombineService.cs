using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class CommitCombineService(IGitCliRunner git, ICommitCombinePreviewService preview, IWorkingTreeService workingTree, IRebaseService rebase) : GitServiceBase(git), ICommitCombineService {
    private const int MaxTodoBytes = 24_000;

    public async Task<RebaseResult> CombineAsync(string path, CommitCombinePreview reviewed, string message, bool confirmPublishedRewrite, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(reviewed);
        // Empty, whitespace-only or NUL-containing messages are rejected before any preview or git
        // command runs.
        if (string.IsNullOrWhiteSpace(message) || message.Contains('\0')) throw new InvalidOperationException("A valid commit message is required.");
        CommitCombinePreview fresh = await CheckPreviewAsync(path, reviewed, confirmPublishedRewrite, cancellationToken).ConfigureAwait(false);
        // Base64 keeps quotes, newlines and shell metacharacters of the message out of the
        // shell-parsed exec line; the line decodes it back to the original UTF-8 bytes and pipes
        // it to git commit.
        string encodedMessage = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(message));
        var todo = new System.Text.StringBuilder();
        // Commits[0] is replayed first onto ParentHash, and each later selected commit becomes a
        // fixup that keeps only the first commit's message. With a single selected commit there
        // are no fixups, so the exec line only rewrites the message, which matches the success
        // text below.
        todo.Append("pick ").Append(fresh.Commits[0].Hash).Append('\n');
        foreach (CommitCombineItem item in fresh.Commits.Skip(1)) todo.Append("fixup ").Append(item.Hash).Append('\n');
        // Apply the message immediately after all selected commits and before rebasing newer commits.
        todo.Append("exec printf '%s' ").Append(encodedMessage).Append(" | base64 -d | git commit --amend --file=-\n");
        // Commits after the selection are replayed unchanged; a null list is treated as no newer
        // commits.
        foreach (string hash in fresh.NewerCommitHashes ?? []) todo.Append("pick ").Append(hash).Append('\n');
        return await RunRewriteAsync(path, fresh, todo, fresh.Commits.Count == 1 ? "Commit message changed successfully." : "Commits combined successfully.", cancellationToken).ConfigureAwait(false);
    }

    public async Task<RebaseResult> DeleteAsync(string path, CommitCombinePreview reviewed, bool confirmPublishedRewrite, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(reviewed);
        if (reviewed.Commits.Count != 1) throw new InvalidOperationException("Select exactly one commit to delete.");
        CommitCombinePreview fresh = await CheckPreviewAsync(path, reviewed, confirmPublishedRewrite, cancellationToken).ConfigureAwait(false);
        var todo = new System.Text.StringBuilder().Append("drop ").Append(fresh.Commits[0].Hash).Append('\n');
        foreach (string hash in fresh.NewerCommitHashes ?? []) todo.Append("pick ").Append(hash).Append('\n');
        return await RunRewriteAsync(path, fresh, todo, "Commit deleted from history.", cancellationToken).ConfigureAwait(false);
    }

    public async Task<RebaseResult> MoveToBranchAsync(string path, CommitCombinePreview reviewed, string branchName, bool confirmPublishedRewrite, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(reviewed);
        // Names that start with '-' or carry leading or trailing whitespace are refused, and the
        // '--' in the branch command also keeps the name from being read as an option.
        if (string.IsNullOrWhiteSpace(branchName) || branchName.StartsWith('-') || branchName != branchName.Trim())
            throw new InvalidOperationException("Enter a valid new branch name.");
        CommitCombinePreview fresh = await CheckPreviewAsync(path, reviewed, confirmPublishedRewrite, cancellationToken).ConfigureAwait(false);
        var todo = new System.Text.StringBuilder();
        foreach (CommitCombineItem item in fresh.Commits) todo.Append("drop ").Append(item.Hash).Append('\n');
        foreach (string hash in fresh.NewerCommitHashes ?? []) todo.Append("pick ").Append(hash).Append('\n');
        // The size is checked here as well, so an oversized range fails before the branch exists
        // instead of after.
        if (System.Text.Encoding.UTF8.GetByteCount(todo.ToString()) > MaxTodoBytes) throw new InvalidOperationException("This history range is too large to rewrite in one operation.");
        // The new branch points at the newest selected commit, so it keeps the selected commits
        // and their ancestors once they are dropped from the current branch.
        GitCommandResult created = await Git.RunAsync(path, ["branch", "--no-track", "--", branchName, fresh.NewestHash], null, null, cancellationToken, GitCommandPriority.Foreground).ConfigureAwait(false);
        EnsureSuccess(created, "Unable to create the new branch.");
        try {
            // The preview is checked again now that the branch exists; a mismatch throws and is
            // reported by the catch below, with the branch left in place.
            CommitCombinePreview currentPreview = await CheckPreviewAsync(path, reviewed, confirmPublishedRewrite, cancellationToken).ConfigureAwait(false);
            RebaseResult result = await RunRewriteAsync(path, fresh, todo, $"Commits moved to branch '{branchName}'.", cancellationToken).ConfigureAwait(false);
            // For conflicts or a pause, the rebase outcome is kept but the message is prefixed
            // with a note that the branch already exists.
            return result.Outcome is RebaseOutcome.Completed ? result : result with { Message = $"Branch '{branchName}' was created with the selected commits. {result.Message} If you abort, the branch remains." };
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // Any failure except cancellation is wrapped so the caller learns the branch was
            // created; cancellation propagates unchanged.
            throw new InvalidOperationException($"Branch '{branchName}' was created. Moving the commits did not finish; inspect the repository before retrying. {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Head and parent hashes are compared case-insensitively, while the branch and the published
    /// refs are compared ordinally, with the refs also compared in order. Any difference means the
    /// repository moved since review.
    /// </summary>
    private async Task<CommitCombinePreview> CheckPreviewAsync(string path, CommitCombinePreview reviewed, bool confirmPublishedRewrite, CancellationToken cancellationToken) {
        CommitCombinePreview fresh = await preview.GetPreviewAsync(path, reviewed.Commits.Select(static item => item.Hash).ToArray(), cancellationToken).ConfigureAwait(false);
        if (!string.Equals(fresh.HeadHash, reviewed.HeadHash, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(fresh.Branch, reviewed.Branch, StringComparison.Ordinal)
            || !string.Equals(fresh.ParentHash, reviewed.ParentHash, StringComparison.OrdinalIgnoreCase)
            || !fresh.PublishedRefs.SequenceEqual(reviewed.PublishedRefs, StringComparer.Ordinal))
            throw new InvalidOperationException("The repository changed after the preview. Review the operation again.");
        if (fresh.PublishedRefs.Count > 0 && !confirmPublishedRewrite) throw new InvalidOperationException("Explicit confirmation is required to rewrite published history.");
        return fresh;
    }

    private async Task<RebaseResult> RunRewriteAsync(string path, CommitCombinePreview fresh, System.Text.StringBuilder todo, string successMessage, CancellationToken cancellationToken) {
        if (System.Text.Encoding.UTF8.GetByteCount(todo.ToString()) > MaxTodoBytes) throw new InvalidOperationException("This history range is too large to rewrite in one operation.");
        Dictionary<string, string> environment = new() {
            ["GIT_SEQUENCE_EDITOR"] = "sh -c 'printf %s \"$GITRA_COMBINE_TODO\" > \"$1\"' gitra",
            ["GITRA_COMBINE_TODO"] = todo.ToString(), ["GIT_EDITOR"] = ":"
        };
        // The rebase runs with updateRefs off and merges flattened, reapplies cherry-picks, keeps
        // empty commits, and reschedules a failed exec so the message step runs again on continue.
        // It has a five-minute limit.
        GitCommandResult result = await Git.RunAsync(path, ["-c", "rebase.updateRefs=false", "rebase", "--interactive", "--no-autostash", "--no-rebase-merges", "--reapply-cherry-picks", "--empty=keep", "--reschedule-failed-exec", fresh.ParentHash], TimeSpan.FromMinutes(5), new GitCommandEnvironment("git", environment), cancellationToken, GitCommandPriority.Foreground).ConfigureAwait(false);
        if (result.IsSuccess) return new RebaseResult(RebaseOutcome.Completed, successMessage);
        // A failed command that leaves a rebase in progress is reported as Conflicts or Paused
        // instead of throwing.
        bool inProgress = (await rebase.GetRebaseStateAsync(path, cancellationToken).ConfigureAwait(false)).IsInProgress;
        if (inProgress) {
            RepositorySnapshot snapshot = await workingTree.GetSnapshotAsync(path, cancellationToken).ConfigureAwait(false);
            return new RebaseResult(snapshot.Status.HasConflicts ? RebaseOutcome.Conflicts : RebaseOutcome.Paused, snapshot.Status.HasConflicts ? "Resolve and stage conflicts, then continue or abort the operation." : "The operation is paused. Inspect the Git log, then continue or abort.");
        }
        EnsureSuccess(result, "Unable to rewrite commits.");
        // EnsureSuccess throws for a failed result; this line only marks that control cannot
        // continue past it.
        throw new System.Diagnostics.UnreachableException();
    }
}
