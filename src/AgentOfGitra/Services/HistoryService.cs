/*
 * Reads commit history, a commit's changed files and its diff through git log, diff-tree and show.
 * Log output separates fields with the unit separator and commits with the record separator, so
 * multi-line subjects and bodies split cleanly. A search reads the whole log and filters it in
 * memory by hash prefix, subject, body or author. Without a query, git itself limits the count. In
 * both cases at most RepositoryWorkspaceService.MaxSearchResults commits come back.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class HistoryService(IGitCliRunner git) : GitServiceBase(git), IHistoryService
{
    private const char FieldSeparator = '\u001f';
    private const char RecordSeparator = '\u001e';

    public async Task<IReadOnlyList<CommitInfo>> GetCommitsAsync(
        string repositoryPath,
        string? searchQuery = null,
        CancellationToken cancellationToken = default,
        HistoryScope scope = HistoryScope.CurrentBranch)
    {
        var query = searchQuery?.Trim() ?? string.Empty;
        // --decorate=full makes %D list full ref names, which ParseRefs needs to tell local
        // branches, remote branches and tags apart.
        var arguments = new List<string> { "log", "--topo-order", "--decorate=full", "--format=%H%x1f%h%x1f%s%x1f%b%x1f%an%x1f%aI%x1f%P%x1f%D%x1e" };
        if (query.Length == 0) arguments.Add("--max-count=" + RepositoryWorkspaceService.MaxSearchResults);
        // AllBranches adds every local branch, every remote-tracking branch and every tag to HEAD.
        // The "--" below ends the revision list so no revision is read as a path.
        arguments.AddRange(scope == HistoryScope.AllBranches ? ["--branches", "--remotes", "--tags", "HEAD"] : ["HEAD"]);
        arguments.Add("--");
        var result = await Git.RunAsync(repositoryPath, arguments, null, null, cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        // A repository with no commits, or a HEAD that does not resolve, yields an empty list
        // instead of an error. The check matches git's English error text.
        if (!result.IsSuccess && (result.StandardError.Contains("does not have any commits", StringComparison.Ordinal) ||
                                  result.StandardError.Contains("unknown revision", StringComparison.Ordinal)))
            return [];
        EnsureSuccess(result, "Unable to read commit history.");
        // Every record after the first begins with the newline git writes after each entry, so
        // that newline is trimmed. The final piece is only that newline and is dropped.
        var commits = result.StandardOutput
            .Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(record => record.TrimStart('\n'))
            .Where(record => record.Length > 0)
            .Select(ParseCommit);
        if (query.Length > 0)
            commits = commits.Where(commit =>
                commit.Hash.StartsWith(query, StringComparison.OrdinalIgnoreCase) ||
                commit.Subject.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                commit.Body.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                commit.AuthorName.Contains(query, StringComparison.OrdinalIgnoreCase));
        // The query is lazy, so during a search parsing stops as soon as enough matches are found.
        return commits.Take(RepositoryWorkspaceService.MaxSearchResults).ToArray();
    }

    public async Task<IReadOnlyList<CommitFile>> GetCommitFilesAsync(
        string repositoryPath,
        string hash,
        CancellationToken cancellationToken = default)
    {
        // --root lets a first commit list its files against an empty tree.
        // --diff-merges=first-parent lists a merge's changes against its first parent.
        var result = await Git.RunAsync(repositoryPath,
            ["diff-tree", "-r", "--root", "--no-commit-id", "--name-status", "--diff-merges=first-parent", "-z", hash, "--"],
            null, null, cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        EnsureSuccess(result, "Unable to read the files of the commit.");
        var fields = result.StandardOutput.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        var files = new List<CommitFile>();
        for (var i = 0; i < fields.Length; i++)
        {
            var status = fields[i];
            // Renames and copies name the old path, then the new one.
            if (status.StartsWith('R') || status.StartsWith('C')) i++;
            // Example: the fields R100, old.txt, new.txt record new.txt with status R after
            // skipping old.txt; the fields M, a.txt record a.txt with status M.
            if (++i < fields.Length) files.Add(new CommitFile(fields[i], status[..1]));
        }
        return files;
    }

    public async Task<string> GetCommitDiffAsync(
        string repositoryPath,
        string hash,
        string? filePath,
        CancellationToken cancellationToken = default)
    {
        // The empty --format drops the commit header so only the patch is returned. --first-parent
        // diffs a merge against its first parent, matching GetCommitFilesAsync.
        List<string> arguments = ["show", "--format=", "--patch", "--first-parent", hash, "--"];
        if (!string.IsNullOrEmpty(filePath)) arguments.Add(filePath);
        var result = await Git.RunAsync(repositoryPath, arguments, null, null, cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        EnsureSuccess(result, "Unable to read the commit diff.");
        return result.StandardOutput;
    }

    private static CommitInfo ParseCommit(string record)
    {
        // The fields follow the format order: full hash, short hash, subject, body, author name,
        // strict ISO author date, parent hashes and decorations.
        var fields = record.Split(FieldSeparator);
        if (fields.Length < 8) throw new InvalidOperationException("Git returned an invalid commit description.");
        var parents = fields[6].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return new CommitInfo(fields[0], fields[1], fields[2], fields[3].TrimEnd(), fields[4], fields[5], parents, ParseRefs(fields[7]));
    }

    private static IReadOnlyList<RefName> ParseRefs(string decoration)
    {
        var refs = new List<RefName>();
        foreach (var item in decoration.Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A detached HEAD decorates as plain HEAD. An attached one shows as "HEAD ->
            // refs/heads/name" and yields that local branch, with the third argument true as for
            // plain HEAD. Remote refs ending in /HEAD are skipped.
            if (item == "HEAD") refs.Add(new RefName("HEAD", RefKind.Head, true));
            else if (item.StartsWith("HEAD -> refs/heads/", StringComparison.Ordinal))
                refs.Add(new RefName(item["HEAD -> refs/heads/".Length..], RefKind.LocalBranch, true));
            else if (item.StartsWith("tag: refs/tags/", StringComparison.Ordinal))
                refs.Add(new RefName(item["tag: refs/tags/".Length..], RefKind.Tag));
            else if (item.StartsWith("refs/heads/", StringComparison.Ordinal))
                refs.Add(new RefName(item["refs/heads/".Length..], RefKind.LocalBranch));
            else if (item.StartsWith("refs/remotes/", StringComparison.Ordinal) && !item.EndsWith("/HEAD", StringComparison.Ordinal))
                refs.Add(new RefName(item["refs/remotes/".Length..], RefKind.RemoteBranch));
        }
        return refs;
    }
}
