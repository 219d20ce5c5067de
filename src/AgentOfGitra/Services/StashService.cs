/*
 * Lists, creates, pops and deletes git stashes through the git command line. Listing asks git for
 * one line per stash with unit-separated fields and parses each line into a StashEntry, dropping
 * malformed lines. Create and pop take a working-tree snapshot first: create needs something it
 * can stash, and pop needs a clean tree. After a failed pop, a second snapshot separates
 * conflicts, which come back as a result, from other errors, which throw. Pop and delete accept
 * only references shaped like stash@{n}.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class StashService : GitServiceBase, IStashService
{
    private const char FieldSeparator = '\u001F';
    /// <summary>
    /// %gd is the reflog selector such as stash@{0}, %H the commit hash, %ci the committer date and
    /// %gs the reflog subject. tformat ends every entry with a newline.
    /// </summary>
    private const string StashFormat =
        "tformat:%gd%x1f%H%x1f%ci%x1f%gs";
    private readonly IWorkingTreeService _workingTree;

    public StashService(IGitCliRunner git, IWorkingTreeService workingTree)
        : base(git)
    {
        _workingTree = workingTree;
    }

    public async Task<IReadOnlyList<StashEntry>> GetStashesAsync(
        string repositoryPath,
        CancellationToken cancellationToken = default)
    {
        var result = await Git.RunAsync(
                repositoryPath,
                ["stash", "list", "--format=" + StashFormat],
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Visible)
            .ConfigureAwait(false);
        EnsureSuccess(result, "Unable to read stashes.");

        // Trimming removes stray carriage returns and blank lines disappear. Lines that ParseStash
        // rejects come back null, are filtered out, and Cast then narrows the nullable type.
        return result.StandardOutput
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseStash)
            .Where(stash => stash is not null)
            .Cast<StashEntry>()
            .ToList();
    }

    public async Task CreateAsync(
        string repositoryPath,
        string? message,
        bool includeUntracked,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await _workingTree.GetSnapshotAsync(repositoryPath, cancellationToken)
            .ConfigureAwait(false);
        // Without includeUntracked, untracked files do not count, because a plain stash push
        // leaves them behind. Example: a tree whose only change is one new untracked file throws
        // unless includeUntracked is set.
        var hasStashableChanges = snapshot.ChangedFiles.Any(file =>
            includeUntracked || !file.IsUntracked);
        if (!hasStashableChanges)
        {
            throw new InvalidOperationException("There are no working tree changes to stash.");
        }

        var arguments = new List<string> { "stash", "push" };
        if (includeUntracked)
        {
            arguments.Add("--include-untracked");
        }
        // A blank message leaves out --message so git writes its own default description.
        // Otherwise the trimmed text goes as a separate argument.
        if (!string.IsNullOrWhiteSpace(message))
        {
            arguments.Add("--message");
            arguments.Add(message.Trim());
        }

        var result = await Git.RunAsync(
                repositoryPath,
                arguments,
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Foreground)
            .ConfigureAwait(false);
        EnsureSuccess(result, "Unable to create stash.");
    }

    public async Task<StashApplyResult> PopAsync(
        string repositoryPath,
        string stashReference,
        CancellationToken cancellationToken = default)
    {
        ValidateReference(stashReference);
        var before = await _workingTree.GetSnapshotAsync(repositoryPath, cancellationToken)
            .ConfigureAwait(false);
        // A clean starting tree means any conflict found after a failed pop must come from the
        // stash.
        if (before.ChangedFiles.Count > 0)
        {
            throw new InvalidOperationException(
                "Clean the working tree before applying a stash.");
        }

        var result = await Git.RunAsync(
                repositoryPath,
                ["stash", "pop", stashReference],
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Foreground)
            .ConfigureAwait(false);
        if (result.IsSuccess)
        {
            return new StashApplyResult(
                IsSuccess: true,
                HasConflicts: false,
                Message: result.StandardOutput.Trim());
        }

        // A failed pop is re-read to tell conflicts apart from other errors. Conflicts come back
        // as a result instead of an exception, so the caller can guide resolution, and the message
        // tells the user the stash was kept.
        var after = await _workingTree.GetSnapshotAsync(repositoryPath, cancellationToken)
            .ConfigureAwait(false);
        if (after.Status.HasConflicts)
        {
            return new StashApplyResult(
                IsSuccess: false,
                HasConflicts: true,
                Message: "The stash produced conflicts and was kept. Resolve conflicts before continuing.");
        }

        // The result is a failure here, so EnsureSuccess reports it. The UnreachableException
        // gives the method an ending path should control ever come back.
        EnsureSuccess(result, "Unable to apply stash.");
        throw new UnreachableException();
    }

    public async Task DropAsync(
        string repositoryPath,
        string stashReference,
        CancellationToken cancellationToken = default)
    {
        ValidateReference(stashReference);
        var result = await Git.RunAsync(
                repositoryPath,
                ["stash", "drop", stashReference],
                cancellationToken: cancellationToken,
                priority: GitCommandPriority.Foreground)
            .ConfigureAwait(false);
        EnsureSuccess(result, "Unable to delete stash.");
    }

    /// <summary>
    /// A line with fewer than four fields returns null, and GetStashesAsync drops it.
    /// </summary>
    private static StashEntry? ParseStash(string line)
    {
        var fields = line.Split(FieldSeparator);
        return fields.Length >= 4
            ? new StashEntry(
                Reference: fields[0].Trim(),
                CommitHash: fields[1].Trim(),
                CreatedAt: fields[2].Trim(),
                Message: fields[3].Trim())
            : null;
    }

    private static void ValidateReference(string stashReference)
    {
        // Only "stash@{" plus one or more digits plus "}" is accepted. The length test rejects
        // "stash@{}" (8 characters, limit 8), while "stash@{0}" (9) passes. The range takes the
        // text between the braces, so "stash@{12}" checks "12".
        if (string.IsNullOrWhiteSpace(stashReference) ||
            !stashReference.StartsWith("stash@{", StringComparison.Ordinal) ||
            !stashReference.EndsWith('}') ||
            stashReference.Length <= "stash@{".Length + 1 ||
            !stashReference[("stash@{".Length)..^1].All(char.IsDigit))
        {
            throw new ArgumentException("A valid stash reference is required.", nameof(stashReference));
        }
    }
}
