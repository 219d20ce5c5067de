/*
 * Previews and performs an undo of commits by moving the current branch to the parent of a chosen
 * commit with git reset. GetResetPreviewAsync checks the hash format, refuses while a cherry-pick
 * is in progress or the working tree has changes, reads the commit, rejects root and merge
 * commits, confirms the commit is an ancestor of HEAD, counts the commits that would go, and asks
 * whether the commit is already reachable from the upstream. ResetAsync runs that same preview
 * again, compares HEAD with the hash the caller saw, demands the needed confirmations and only
 * then runs the reset. Branch and upstream names come from the working-tree snapshot.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class ResetService : GitServiceBase, IResetService
{
    /// <summary>
    /// Unit separator matching the %x1f placeholders in the show format, so a subject full of
    /// spaces or punctuation still splits cleanly.
    /// </summary>
    private const char FieldSeparator = '\u001F';
    private readonly IWorkingTreeService _workingTree;

    public ResetService(IGitCliRunner git, IWorkingTreeService workingTree)
        : base(git)
    {
        _workingTree = workingTree;
    }

    public async Task<ResetPreview> GetResetPreviewAsync(
        string repositoryPath,
        string selectedCommitHash,
        CancellationToken cancellationToken = default)
    {
        // Only 4 to 40 hex digits get through, so the value can never start with a dash and be
        // read by git as an option.
        ValidateHash(selectedCommitHash);
        await EnsureNoCherryPickAsync(repositoryPath, cancellationToken)
            .ConfigureAwait(false);

        var snapshot = await _workingTree
            .GetSnapshotAsync(repositoryPath, cancellationToken)
            .ConfigureAwait(false);
        // Any changed file, tracked or untracked, stops the preview, and because ResetAsync goes
        // through the preview it stops the reset too.
        if (snapshot.ChangedFiles.Count > 0)
        {
            throw new InvalidOperationException(
                "Clean the working tree before undoing commits.");
        }

        // %H full hash, %h abbreviated hash, %s subject and %P space-separated parent hashes,
        // joined by unit separators.
        var commitResult = await Git.RunAsync(
                repositoryPath,
                [
                    "show",
                    "-s",
                    "--format=%H%x1f%h%x1f%s%x1f%P",
                    selectedCommitHash
                ],
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Visible)
            .ConfigureAwait(false);
        EnsureSuccess(
            commitResult,
            "Unable to read the selected commit.");

        // The limit of 4 keeps the parent list whole in fields[3]. For a root commit that field is
        // empty, which gives zero parents below.
        var fields = commitResult.StandardOutput.Trim().Split(
            FieldSeparator,
            4,
            StringSplitOptions.None);
        if (fields.Length < 4)
        {
            throw new InvalidOperationException(
                "Git returned an invalid commit description.");
        }

        var canonicalHash = fields[0].Trim();
        // An empty parent list means a root commit, and two or more parents mean a merge. Only the
        // single-parent case goes on, and that parent becomes the reset target.
        var parents = fields[3].Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries);
        if (parents.Length == 0)
        {
            throw new InvalidOperationException(
                "Undoing the root commit is not supported because the " +
                "branch would become unborn.");
        }
        if (parents.Length > 1)
        {
            throw new InvalidOperationException(
                "Undoing through a merge commit is not supported yet.");
        }

        var headResult = await Git.RunAsync(
                repositoryPath,
                ["rev-parse", "HEAD"],
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Visible)
            .ConfigureAwait(false);
        EnsureSuccess(
            headResult,
            "Unable to read the current HEAD.");
        // Kept in the preview so ResetAsync can tell whether HEAD moved between preview and
        // confirmation.
        var currentHead = headResult.StandardOutput.Trim();

        var ancestor = await Git.RunAsync(
                repositoryPath,
                ["merge-base", "--is-ancestor", canonicalHash, "HEAD"],
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Visible)
            .ConfigureAwait(false);
        // For --is-ancestor, exit 0 means ancestor and exit 1 means not. Any other code is a real
        // failure, handed to EnsureSuccess.
        if (ancestor.ExitCode == 1)
        {
            throw new InvalidOperationException(
                "The selected commit is not part of the current branch " +
                "history.");
        }
        if (ancestor.ExitCode != 0)
        {
            EnsureSuccess(
                ancestor,
                "Unable to compare the selected commit with HEAD.");
        }

        // parent..HEAD counts the commits reachable from HEAD but not from the parent, which is
        // the selected commit and everything after it. Example: history A-B-C-D-E with C selected
        // gives B..HEAD = C, D, E = 3. The ancestor check guarantees at least 1, so a lower or
        // unparsable value is treated as bad output.
        var countResult = await Git.RunAsync(
                repositoryPath,
                ["rev-list", "--count", parents[0] + "..HEAD"],
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Visible)
            .ConfigureAwait(false);
        EnsureSuccess(
            countResult,
            "Unable to count commits that would be undone.");
        if (!int.TryParse(countResult.StandardOutput.Trim(), out var removedCommitCount) ||
            removedCommitCount < 1)
        {
            throw new InvalidOperationException(
                "Git returned an invalid commit count for reset preview.");
        }

        // Asks whether the selected commit is already in the upstream's history. Without an
        // upstream this is false.
        var published = await IsPublishedAsync(
                repositoryPath,
                canonicalHash,
                snapshot.Status.Upstream,
                cancellationToken)
            .ConfigureAwait(false);

        return new ResetPreview(
            canonicalHash,
            fields[1].Trim(),
            fields[2].Trim(),
            currentHead,
            parents[0],
            snapshot.Status.Branch,
            removedCommitCount,
            published,
            snapshot.Status.Upstream);
    }

    public async Task ResetAsync(
        string repositoryPath,
        ResetMode mode,
        string selectedCommitHash,
        string expectedHeadHash,
        bool confirmPublishedRewrite,
        bool confirmDiscardChanges,
        CancellationToken cancellationToken = default)
    {
        // Every precondition is checked again right before the reset instead of trusting an
        // earlier preview, because the repository may have changed since.
        var preview = await GetResetPreviewAsync(
                repositoryPath,
                selectedCommitHash,
                cancellationToken)
            .ConfigureAwait(false);

        // The caller must pass the CurrentHeadHash of the preview it showed. Any difference, even
        // in letter case, aborts.
        if (!string.Equals(
                preview.CurrentHeadHash,
                expectedHeadHash,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "HEAD changed after the reset preview was created. Review " +
                "the operation again.");
        }

        if (preview.IsPublished && !confirmPublishedRewrite)
        {
            throw new InvalidOperationException(
                "Explicit confirmation is required to rewrite published history.");
        }

        // Only Hard needs this confirmation. Soft and mixed resets keep the undone changes in the
        // index or working tree.
        if (mode == ResetMode.Hard && !confirmDiscardChanges)
        {
            throw new InvalidOperationException(
                "Explicit confirmation is required to permanently discard " +
                "commit changes.");
        }

        // The default arm catches enum values outside the three named members, such as integers
        // cast to ResetMode.
        var modeOptionValue = mode switch
        {
            ResetMode.Soft => "--soft",
            ResetMode.Mixed => "--mixed",
            ResetMode.Hard => "--hard",
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

        // The reset targets the parent, not the selected commit, so the selected commit itself is
        // undone along with everything after it. The write runs at Foreground priority, while the
        // reads use Visible.
        var result = await Git.RunAsync(
                repositoryPath,
                ["reset", modeOptionValue, preview.TargetHeadHash],
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Foreground)
            .ConfigureAwait(false);
        EnsureSuccess(
            result,
            "Unable to undo the selected commits.");
    }

    private async Task EnsureNoCherryPickAsync(
        string repositoryPath,
        CancellationToken cancellationToken)
    {
        // CHERRY_PICK_HEAD exists while a cherry-pick is unfinished. The code treats exit 0 as a
        // cherry-pick in progress, exit 1 as none, and anything else as a failure.
        var result = await Git.RunAsync(
                repositoryPath,
                ["rev-parse", "--verify", "--quiet", "CHERRY_PICK_HEAD"],
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Visible)
            .ConfigureAwait(false);

        if (result.ExitCode == 0)
        {
            throw new InvalidOperationException(
                "Finish or abort the current cherry-pick before undoing commits.");
        }
        if (result.ExitCode != 1)
        {
            EnsureSuccess(
                result,
                "Unable to determine cherry-pick state.");
        }
    }

    private async Task<bool> IsPublishedAsync(
        string repositoryPath,
        string selectedCommitHash,
        string? upstream,
        CancellationToken cancellationToken)
    {
        // Without an upstream nothing counts as published, so no rewrite confirmation is required.
        if (string.IsNullOrWhiteSpace(upstream))
        {
            return false;
        }

        var result = await Git.RunAsync(
                repositoryPath,
                ["merge-base", "--is-ancestor", selectedCommitHash, upstream],
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Visible)
            .ConfigureAwait(false);

        // Exit 0 means the commit is contained in the upstream, so resetting past it rewrites
        // history others may have. Other codes throw with git's stderr, or a fallback text when
        // stderr is blank.
        return result.ExitCode switch
        {
            0 => true,
            1 => false,
            _ => throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.StandardError)
                    ? "Unable to determine whether the selected commits are published."
                    : result.StandardError.Trim())
        };
    }

    private static void ValidateHash(string commitHash)
    {
        // The null and whitespace check runs first, so Length is never read on null.
        // Uri.IsHexDigit accepts both cases. Examples: "a1B2" passes, "a1b" is too short and
        // "g123" is not hex.
        if (string.IsNullOrWhiteSpace(commitHash) ||
            commitHash.Length is < 4 or > 40 ||
            !commitHash.All(Uri.IsHexDigit))
        {
            throw new ArgumentException(
                "A valid commit hash is required.",
                nameof(commitHash));
        }
    }
}
