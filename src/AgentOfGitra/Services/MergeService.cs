/*
 * Drives a git merge through preview, start, continue and abort, each step re-reading state
 * through git and the working-tree snapshot first. A caller takes a preview, then hands its branch
 * and hashes back to MergeAsync, which recomputes the preview and refuses to merge if anything
 * moved. When git stops mid-merge, HandleStoppedMergeAsync tells a conflict from a plain pause.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class MergeService(IGitCliRunner git, IWorkingTreeService workingTree) : GitServiceBase(git), IMergeService
{
    public async Task<MergePreview> GetMergePreviewAsync(string repositoryPath, string targetBranch, CancellationToken cancellationToken = default)
    {
        // A name starting with '-' would be read by git as an option, so it is refused along with
        // blank input.
        if (string.IsNullOrWhiteSpace(targetBranch) || targetBranch.StartsWith('-'))
            throw new InvalidOperationException("Select a branch to merge.");
        if ((await GetMergeStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false))!.IsInProgress)
            throw new InvalidOperationException("Finish or abort the current merge before starting another one.");
        var snapshot = await workingTree.GetSnapshotAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // Untracked files do not block the merge; any other changed file does.
        if (snapshot.ChangedFiles.Any(file => !file.IsUntracked))
            throw new InvalidOperationException("Commit or stash your changes before merging.");
        // symbolic-ref fails when HEAD is detached, which is the case this message is for.
        var branch = await ReadAsync(repositoryPath, ["symbolic-ref", "--quiet", "--short", "HEAD"], "Check out a branch before merging.", cancellationToken).ConfigureAwait(false);
        var head = await ReadAsync(repositoryPath, ["rev-parse", "--verify", "HEAD"], "Unable to read the current HEAD.", cancellationToken).ConfigureAwait(false);
        // --end-of-options and the ^{commit} suffix make git take the name only as a revision and
        // resolve it to a commit hash; that hash is used from here on.
        var target = await ReadAsync(repositoryPath, ["rev-parse", "--verify", "--end-of-options", targetBranch + "^{commit}"], "The branch to merge no longer exists.", cancellationToken).ConfigureAwait(false);
        // Counts commits reachable from the target but not from HEAD, e.g. 3 when the target is
        // three commits past HEAD.
        var count = await ReadAsync(repositoryPath, ["rev-list", "--count", "HEAD.." + target], "Unable to count the commits to merge.", cancellationToken).ConfigureAwait(false);
        // Exit code 0 means HEAD is an ancestor of the target, so the merge can fast-forward; any
        // other code gives false.
        var ancestor = await Git.RunAsync(repositoryPath, ["merge-base", "--is-ancestor", "HEAD", target], null, null, cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        return new MergePreview(targetBranch, target, branch, head, int.Parse(count), ancestor.ExitCode == 0);
    }

    public async Task<MergeResult> MergeAsync(string repositoryPath, string targetBranch, string expectedCurrentBranch,
        string expectedHeadHash, string expectedTargetHash, CancellationToken cancellationToken = default)
    {
        var preview = await GetMergePreviewAsync(repositoryPath, targetBranch, cancellationToken).ConfigureAwait(false);
        // Stops the merge if the branch, HEAD or target moved since the preview the caller showed.
        if (preview.CurrentBranch != expectedCurrentBranch || preview.CurrentHeadHash != expectedHeadHash ||
            preview.TargetCommitHash != expectedTargetHash)
            throw new InvalidOperationException("The repository changed after the merge preview. Review the merge again.");
        // The resolved hash is merged rather than the branch name, so the commit merged is the one
        // just checked; --no-edit keeps git's default message.
        var result = await Git.RunAsync(repositoryPath, ["merge", "--no-edit", preview.TargetCommitHash], TimeSpan.FromMinutes(5), NoEditor,
            cancellationToken).ConfigureAwait(false);
        return result.IsSuccess
            ? new MergeResult(MergeOutcome.Completed, $"Merged {targetBranch} into {preview.CurrentBranch}.")
            : await HandleStoppedMergeAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// rev-parse --verify --quiet exits 1 when MERGE_HEAD does not exist; any other nonzero code
    /// throws with git's error text.
    /// </summary>
    public async Task<MergeState?> GetMergeStateAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        var result = await Git.RunAsync(repositoryPath, ["rev-parse", "--verify", "--quiet", "MERGE_HEAD"], null, null,
            cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        return result.ExitCode switch
        {
            0 => new MergeState(true, result.StandardOutput.Trim()),
            1 => MergeState.None,
            _ => throw new InvalidOperationException(result.StandardError.Trim())
        };
    }

    /// <summary>
    /// Proceeds only while a merge is in progress and the snapshot shows no unresolved conflicts.
    /// </summary>
    public async Task<MergeResult> ContinueMergeAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        if (!(await GetMergeStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false))!.IsInProgress)
            throw new InvalidOperationException("There is no merge to continue.");
        var snapshot = await workingTree.GetSnapshotAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (snapshot.Status.HasConflicts)
            throw new InvalidOperationException("Resolve and stage all conflicts before continuing the merge.");
        // With conflicts resolved and staged, a commit concludes the merge using the message git
        // prepared.
        var result = await Git.RunAsync(repositoryPath, ["commit", "--no-edit"], null, NoEditor, cancellationToken).ConfigureAwait(false);
        return result.IsSuccess
            ? new MergeResult(MergeOutcome.Completed, "Merge completed successfully.")
            : await HandleStoppedMergeAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false);
    }

    public async Task AbortMergeAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        if (!(await GetMergeStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false))!.IsInProgress)
            throw new InvalidOperationException("There is no merge to abort.");
        EnsureSuccess(await Git.RunAsync(repositoryPath, ["merge", "--abort"], null, null, cancellationToken).ConfigureAwait(false),
            "Unable to abort the merge.");
    }

    /// <summary>
    /// Runs after a failed merge or commit: if no merge remains in progress the failure goes to
    /// EnsureSuccess; otherwise conflicts in the snapshot give Conflicts and anything else gives
    /// Paused.
    /// </summary>
    private async Task<MergeResult> HandleStoppedMergeAsync(string repositoryPath, GitCommandResult result, CancellationToken cancellationToken)
    {
        if (!(await GetMergeStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false))!.IsInProgress)
        {
            EnsureSuccess(result, "Unable to merge.");
        }
        var snapshot = await workingTree.GetSnapshotAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        return snapshot.Status.HasConflicts
            ? new MergeResult(MergeOutcome.Conflicts, "Merge stopped because of conflicts. Resolve and stage them, then continue or abort the merge.")
            : new MergeResult(MergeOutcome.Paused, "The merge is paused. Continue or abort it.");
    }
}
