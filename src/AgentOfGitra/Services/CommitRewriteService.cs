/*
 * Reads the HEAD commit's hash, short hash and message together with working-tree state, and
 * amends HEAD after validating that preview again. The amend path rebuilds the preview, requires
 * HEAD to equal the caller's expected hash, and asks for confirmation when HEAD is already
 * contained in its upstream. It refuses an amend that would change nothing, then runs git commit
 * --amend and returns a new preview.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class CommitRewriteService : GitServiceBase, ICommitRewriteService
{
    /// <summary>
    /// Matches the %x1f in the log format; it splits fields because the message body may contain
    /// newlines.
    /// </summary>
    private const char FieldSeparator = '\u001F';
    private readonly IWorkingTreeService _workingTree;

    public CommitRewriteService(IGitCliRunner git, IWorkingTreeService workingTree) : base(git) => _workingTree = workingTree;

    public async Task<AmendPreview> GetAmendPreviewAsync(string repositoryPath, CancellationToken cancellationToken = default) {
        GitCommandResult result = await Git.RunAsync(repositoryPath, ["log", "-1", "--format=tformat:%H%x1f%h%x1f%B"], null, null, cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        EnsureSuccess(result, "Unable to read HEAD commit.");
        // The limit of three parts keeps any separator inside the message within the message, and
        // TrimEnd drops the trailing newline that tformat adds.
        string[] fields = result.StandardOutput.TrimEnd().Split(FieldSeparator, 3);
        if (fields.Length < 3) throw new InvalidOperationException("Git returned an invalid HEAD commit description.");
        RepositorySnapshot snapshot = await _workingTree.GetSnapshotAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // Conflicts make the preview itself fail, so AmendAsync is refused in that state too.
        if (snapshot.Status.HasConflicts) throw new InvalidOperationException("Resolve working tree conflicts before amending HEAD.");
        bool isPublished = await IsHeadPublishedAsync(repositoryPath, snapshot.Status.Upstream, cancellationToken).ConfigureAwait(false);
        return new AmendPreview(fields[0].Trim(), fields[1].Trim(), fields[2].Trim(), snapshot.ChangedFiles.Any(static file => file.Status.HasStagedChanges), isPublished, snapshot.Status.Upstream);
    }

    public async Task<AmendPreview> AmendAsync(string repositoryPath, string expectedHeadHash, string newMessage, bool confirmPublishedRewrite, CancellationToken cancellationToken = default) {
        if (string.IsNullOrWhiteSpace(newMessage)) throw new InvalidOperationException("Commit message is required.");
        AmendPreview preview = await GetAmendPreviewAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // The comparison is ordinal, so the expected hash must match the case of the hash the
        // preview returned.
        if (!string.Equals(preview.HeadHash, expectedHeadHash, StringComparison.Ordinal)) throw new InvalidOperationException("HEAD changed after the amend preview was created. Review the operation again.");
        if (preview.IsPublished && !confirmPublishedRewrite) throw new InvalidOperationException("Explicit confirmation is required to amend a published commit.");
        // Messages are compared trimmed, so an edit that only changes surrounding whitespace does
        // not count as a change without staged files.
        if (!preview.HasStagedChanges && string.Equals(preview.CurrentMessage.Trim(), newMessage.Trim(), StringComparison.Ordinal)) throw new InvalidOperationException("Stage changes or edit the commit message before amending HEAD.");
        // The trimmed message replaces HEAD's message, and any staged changes become part of the
        // amended commit.
        EnsureSuccess(await Git.RunAsync(repositoryPath, ["commit", "--amend", "--message", newMessage.Trim()], null, null, cancellationToken, GitCommandPriority.Foreground).ConfigureAwait(false), "Unable to amend HEAD commit.");
        return await GetAmendPreviewAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// HEAD counts as published when git reports it as an ancestor of the upstream (exit 0). Exit 1
    /// means unpublished, and any other code throws with git's error text; a branch with no
    /// upstream is never published.
    /// </summary>
    private async Task<bool> IsHeadPublishedAsync(string repositoryPath, string? upstream, CancellationToken cancellationToken) {
        if (string.IsNullOrWhiteSpace(upstream)) return false;
        GitCommandResult result = await Git.RunAsync(repositoryPath, ["merge-base", "--is-ancestor", "HEAD", upstream], null, null, cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        return result.ExitCode switch
        {
            0 => true,
            1 => false,
            _ => throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.StandardError) ? "Unable to determine whether HEAD is published." : result.StandardError.Trim())
        };
    }
}
