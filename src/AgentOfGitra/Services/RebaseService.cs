/*
 * Rebases the current branch onto another commit through a preview, a confirmed start, and
 * continue or abort steps. The preview records the branch, HEAD, target hash, merge base, how many
 * commits will be replayed and which remote-tracking refs already hold them. StartRebaseAsync
 * recomputes the preview, proceeds only if it matches the reviewed one, and needs explicit consent
 * when published commits would be rewritten. In-progress state comes from git's rebase
 * directories, and ReadResultAsync turns a stopped rebase into Conflicts or Paused.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class RebaseService(IGitCliRunner git, IWorkingTreeService workingTree) : GitServiceBase(git), IRebaseService
{
    public async Task<RebasePreview> GetRebasePreviewAsync(string repositoryPath, string target, CancellationToken cancellationToken = default)
    {
        // Blank names and names starting with '-', which git would parse as options, are refused.
        if (string.IsNullOrWhiteSpace(target) || target.StartsWith('-'))
            throw new InvalidOperationException("Select a branch to rebase onto.");
        if ((await GetRebaseStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false))!.IsInProgress)
            throw new InvalidOperationException("Finish or abort the current rebase before starting another one.");
        var snapshot = await workingTree.GetSnapshotAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // Only untracked files may be present; other changes must be committed or stashed first.
        if (snapshot.ChangedFiles.Any(file => !file.IsUntracked))
            throw new InvalidOperationException("Commit or stash your changes before rebasing.");
        var branch = await ReadAsync(repositoryPath, ["symbolic-ref", "--quiet", "--short", "HEAD"], "Check out a branch before rebasing.", cancellationToken).ConfigureAwait(false);
        var head = await ReadAsync(repositoryPath, ["rev-parse", "--verify", "HEAD"], "Unable to read the current HEAD.", cancellationToken).ConfigureAwait(false);
        // --end-of-options and ^{commit} make git resolve the name only as a revision, to a commit
        // hash.
        var targetHash = await ReadAsync(repositoryPath, ["rev-parse", "--verify", "--end-of-options", target + "^{commit}"], "The rebase target no longer exists.", cancellationToken).ConfigureAwait(false);
        // Fails when the branch and target share no common ancestor.
        var baseHash = await ReadAsync(repositoryPath, ["merge-base", "HEAD", targetHash], "The branch and the target share no history.", cancellationToken).ConfigureAwait(false);
        // Commits on HEAD but not on the target, oldest first; their count is how many the rebase
        // replays.
        var rewritten = (await ReadAsync(repositoryPath, ["rev-list", "--reverse", targetHash + "..HEAD"], "Unable to list the commits to rebase.", cancellationToken).ConfigureAwait(false))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Remote-tracking refs that contain the oldest rewritten commit mean that commit is
        // already published; with nothing to rewrite no query runs and the list stays empty.
        IReadOnlyList<string> published = rewritten.Length == 0
            ? []
            : (await ReadAsync(repositoryPath, ["for-each-ref", "--contains", rewritten[0], "--format=%(refname:short)", "refs/remotes/"], "Unable to find published commits.", cancellationToken).ConfigureAwait(false))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return new RebasePreview(target, targetHash, branch, head, baseHash, rewritten.Length, published);
    }

    public async Task<RebaseResult> StartRebaseAsync(string repositoryPath, RebasePreview reviewed, bool confirmPublishedRewrite, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reviewed);
        var fresh = await GetRebasePreviewAsync(repositoryPath, reviewed.Target, cancellationToken).ConfigureAwait(false);
        // Published refs are compared in order with ordinal comparison, so a remote ref appearing
        // or vanishing also forces a fresh review.
        if (fresh.HeadHash != reviewed.HeadHash || fresh.TargetHash != reviewed.TargetHash || fresh.CurrentBranch != reviewed.CurrentBranch ||
            !fresh.PublishedRefs.SequenceEqual(reviewed.PublishedRefs, StringComparer.Ordinal))
            throw new InvalidOperationException("The repository changed after the preview. Review the operation again.");
        // A rebase that rewrites published commits runs only when the caller passes explicit
        // confirmation.
        if (fresh.PublishedRefs.Count > 0 && !confirmPublishedRewrite)
            throw new InvalidOperationException("Explicit confirmation is required to rewrite published history.");
        // --no-autostash keeps git from stashing local changes by itself; the preview already
        // required a clean tracked tree. The target hash, not its name, is rebased onto.
        var result = await Git.RunAsync(repositoryPath, ["rebase", "--no-autostash", fresh.TargetHash], TimeSpan.FromMinutes(5), NoEditor,
            cancellationToken).ConfigureAwait(false);
        return await ReadResultAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RebaseState?> GetRebaseStateAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        // Asks git for the absolute locations of the rebase-merge and rebase-apply directories,
        // one per output line; git keeps a running rebase's state in one of them.
        var paths = await ReadAsync(repositoryPath, ["rev-parse", "--path-format=absolute", "--git-path", "rebase-merge", "--git-path", "rebase-apply"],
            "Unable to determine rebase state.", cancellationToken).ConfigureAwait(false);
        var location = GitRepositoryLocation.Parse(repositoryPath);
        // For a WSL repository each Linux path is mapped through GitRepositoryLocation.CreateWsl
        // to its CanonicalPath so Directory.Exists can check it from this process; other paths are
        // checked as printed.
        var inProgress = paths.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(path => location.IsWsl ? GitRepositoryLocation.CreateWsl(location.WslDistribution!, path).CanonicalPath : path)
            .Any(Directory.Exists);
        if (!inProgress) return RebaseState.None;
        // REBASE_HEAD names the commit the rebase stopped on; when it is missing the state is
        // still in progress, with no stopped commit.
        var stopped = await Git.RunAsync(repositoryPath, ["rev-parse", "--verify", "--quiet", "REBASE_HEAD"], null, null,
            cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        return new RebaseState(true, stopped.IsSuccess ? stopped.StandardOutput.Trim() : null);
    }

    public async Task<RebaseResult> ContinueRebaseAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        if (!(await GetRebaseStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false))!.IsInProgress)
            throw new InvalidOperationException("There is no rebase to continue.");
        var snapshot = await workingTree.GetSnapshotAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // A rebase with unresolved conflicts cannot continue, so this is checked before git runs.
        if (snapshot.Status.HasConflicts)
            throw new InvalidOperationException("Resolve and stage all conflicts before continuing the rebase.");
        var result = await Git.RunAsync(repositoryPath, ["rebase", "--continue"], TimeSpan.FromMinutes(5), NoEditor, cancellationToken).ConfigureAwait(false);
        return await ReadResultAsync(repositoryPath, result, cancellationToken).ConfigureAwait(false);
    }

    public async Task AbortRebaseAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        if (!(await GetRebaseStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false))!.IsInProgress)
            throw new InvalidOperationException("There is no rebase to abort.");
        EnsureSuccess(await Git.RunAsync(repositoryPath, ["rebase", "--abort"], null, null, cancellationToken).ConfigureAwait(false),
            "Unable to abort the rebase.");
    }

    /// <summary>
    /// A failure with no rebase left in progress goes to EnsureSuccess; if the rebase is still
    /// running, conflicts in the snapshot give Conflicts and anything else gives Paused.
    /// </summary>
    private async Task<RebaseResult> ReadResultAsync(string repositoryPath, GitCommandResult result, CancellationToken cancellationToken)
    {
        if (result.IsSuccess) return new RebaseResult(RebaseOutcome.Completed, "Rebase completed successfully.");
        if (!(await GetRebaseStateAsync(repositoryPath, cancellationToken).ConfigureAwait(false))!.IsInProgress)
            EnsureSuccess(result, "Unable to rebase.");
        var snapshot = await workingTree.GetSnapshotAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        return snapshot.Status.HasConflicts
            ? new RebaseResult(RebaseOutcome.Conflicts, "Rebase stopped because of conflicts. Resolve and stage them, then continue or abort the rebase.")
            : new RebaseResult(RebaseOutcome.Paused, "The rebase is paused. Continue or abort it.");
    }
}
