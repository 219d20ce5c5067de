/*
 * Lists and changes branches and tags by running git and parsing its output. The listing methods
 * read refs with for-each-ref using NUL-separated fields. GetBranchesAsync runs a second query to
 * attach each upstream's commit hash. The create, switch and delete methods go through
 * RunRequiredAsync, which throws git's own error text when a command fails. Every name supplied by
 * the user first passes through ValidName.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class BranchService(IGitCliRunner git) : GitServiceBase(git), IBranchService
{
    public async Task<IReadOnlyList<BranchInfo>> GetBranchesAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        // Maps each full remote-tracking ref, such as refs/remotes/origin/main, to its commit
        // hash. The local branch loop below looks up its full upstream name (field 6) in this map.
        var hashes = (await ReadLinesAsync(repositoryPath, ["for-each-ref", "--format=%(refname)%00%(objectname)", "refs/remotes"], cancellationToken).ConfigureAwait(false))
            .Select(line => line.Split('\0'))
            .ToDictionary(fields => fields[0], fields => fields[1], StringComparer.Ordinal);
        var branches = new List<BranchInfo>();
        foreach (var line in await ReadLinesAsync(repositoryPath,
                     ["for-each-ref", "--format=%(refname:short)%00%(HEAD)%00%(upstream:short)%00%(upstream:track)%00%(upstream:remotename)%00%(upstream:remoteref)%00%(upstream)", "refs/heads"],
                     cancellationToken).ConfigureAwait(false))
        {
            var fields = line.Split('\0');
            // The format requests seven fields, so a shorter line cannot be mapped onto
            // BranchInfo.
            if (fields.Length < 7) throw new InvalidOperationException("Git returned an invalid branch description.");
            // Git renders upstream:track as, for example, "[ahead 2, behind 1]", as "[gone]" when
            // the upstream ref no longer exists, or as empty when the branch is in sync or has no
            // upstream.
            var track = fields[3];
            branches.Add(new BranchInfo(
                fields[0],
                fields[1] == "*",
                fields[2].Length == 0 ? null! : fields[2],
                ReadCount(track, "ahead "),
                ReadCount(track, "behind "),
                track == "[gone]",
                fields[4].Length == 0 ? null : fields[4],
                fields[5].Length == 0 ? null : fields[5],
                hashes.GetValueOrDefault(fields[6])));
        }
        return branches;
    }

    public async Task<RepositoryRefs> GetRepositoryRefsAsync(string repositoryPath, CancellationToken cancellationToken = default)
    {
        // %(symref) is empty for ordinary refs and names the target for symbolic ones such as
        // origin/HEAD. The filter below therefore keeps only real remote branches.
        var remotes = await ReadLinesAsync(repositoryPath, ["for-each-ref", "--format=%(refname:short)%00%(symref)", "refs/remotes"], cancellationToken).ConfigureAwait(false);
        var tags = await ReadLinesAsync(repositoryPath, ["for-each-ref", "--format=%(refname:short)", "refs/tags"], cancellationToken).ConfigureAwait(false);
        return new RepositoryRefs(
            remotes.Select(line => line.Split('\0')).Where(fields => fields.Length > 1 && fields[1].Length == 0).Select(fields => fields[0]).ToArray(),
            tags);
    }

    public Task CreateTagAsync(string repositoryPath, string name, string commitHash, CancellationToken cancellationToken = default) =>
        RunRequiredAsync(repositoryPath, ["tag", "--", ValidName(name), commitHash], "Unable to create the tag.", cancellationToken);

    public Task CheckoutAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default) =>
        RunRequiredAsync(repositoryPath, ["switch", "--no-guess", ValidName(branchName)], "Unable to check out the branch.", cancellationToken);

    public Task CheckoutRemoteAsync(string repositoryPath, string remoteBranch, string localBranch, CancellationToken cancellationToken = default) =>
        CreateBranchFromRemoteAsync(repositoryPath, remoteBranch, localBranch, true, cancellationToken);

    public async Task<string> SwitchToRemoteAsync(string repositoryPath, string remoteBranch, CancellationToken cancellationToken = default)
    {
        var remotes = await ReadLinesAsync(repositoryPath, ["remote"], cancellationToken).ConfigureAwait(false);
        // Two remotes can both prefix the same name, for example origin and origin/mirror. The
        // longest one wins, so origin/mirror/main resolves to remote origin/mirror and local
        // branch main.
        var remote = remotes.Where(name => remoteBranch.StartsWith(name + "/", StringComparison.Ordinal))
            .OrderByDescending(name => name.Length).FirstOrDefault()
            ?? throw new InvalidOperationException("The remote for this branch no longer exists.");
        var localBranch = remoteBranch[(remote.Length + 1)..];
        // rev-parse --verify --quiet succeeds only when the local branch exists. An existing
        // branch is switched to; otherwise a new local branch is created that tracks the remote
        // branch.
        var existing = await Git.RunAsync(repositoryPath, ["rev-parse", "--verify", "--quiet", "refs/heads/" + localBranch],
            null, null, cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        if (existing.IsSuccess)
            await CheckoutAsync(repositoryPath, localBranch, cancellationToken).ConfigureAwait(false);
        else
            await CreateBranchFromRemoteAsync(repositoryPath, remoteBranch, localBranch, true, cancellationToken).ConfigureAwait(false);
        return localBranch;
    }

    /// <summary>
    /// With checkout, switch --track -c creates and checks out in one step; without it, branch
    /// --track only creates the branch. The full refs/remotes/ path pins the start point to the
    /// remote-tracking ref.
    /// </summary>
    public Task CreateBranchFromRemoteAsync(string repositoryPath, string remoteBranch, string localBranch, bool checkout, CancellationToken cancellationToken = default) =>
        checkout
            ? RunRequiredAsync(repositoryPath, ["switch", "--track", "-c", ValidName(localBranch), "refs/remotes/" + remoteBranch], "Unable to create the branch.", cancellationToken)
            : RunRequiredAsync(repositoryPath, ["branch", "--track", "--", ValidName(localBranch), "refs/remotes/" + remoteBranch], "Unable to create the branch.", cancellationToken);

    public Task CreateBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default) =>
        RunRequiredAsync(repositoryPath, ["branch", "--", ValidName(branchName)], "Unable to create the branch.", cancellationToken);

    public Task CreateAndCheckoutBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default) =>
        RunRequiredAsync(repositoryPath, ["switch", "-c", ValidName(branchName)], "Unable to create the branch.", cancellationToken);

    /// <summary>
    /// Git's -d refuses to delete a branch that is not merged. ForceDeleteBranchAsync uses -D to
    /// skip that check.
    /// </summary>
    public Task DeleteBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default) =>
        RunRequiredAsync(repositoryPath, ["branch", "-d", "--", ValidName(branchName)], "Unable to delete the branch.", cancellationToken);

    public Task ForceDeleteBranchAsync(string repositoryPath, string branchName, CancellationToken cancellationToken = default) =>
        RunRequiredAsync(repositoryPath, ["branch", "-D", "--", ValidName(branchName)], "Unable to delete the branch.", cancellationToken);

    /// <summary>
    /// Finds the label and parses the digits directly after it. For example, "[ahead 3, behind 12]"
    /// with label "behind " yields 12, and an absent label yields 0.
    /// </summary>
    private static int ReadCount(string track, string label)
    {
        var start = track.IndexOf(label, StringComparison.Ordinal);
        if (start < 0) return 0;
        start += label.Length;
        var end = start;
        while (end < track.Length && char.IsDigit(track[end])) end++;
        return int.Parse(track[start..end]);
    }

    /// <summary>
    /// Rejects names that are blank, have leading or trailing whitespace, or start with '-',
    /// because git would take a leading dash as an option. This matters most in switch, where no
    /// "--" separates the name.
    /// </summary>
    private static string ValidName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith('-') || name != name.Trim())
            throw new InvalidOperationException("Enter a valid name.");
        return name;
    }

    /// <summary>
    /// Runs at Visible priority and returns stdout as trimmed, non-empty lines. A failure throws
    /// git's error text, or "Unable to read branches." when git printed none.
    /// </summary>
    private async Task<string[]> ReadLinesAsync(string repositoryPath, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        var result = await Git.RunAsync(repositoryPath, arguments, null, null, cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        EnsureSuccess(result, "Unable to read branches.");
        return result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
