/*
 * Wraps Git remote operations: listing and editing remotes, fetch, pull, push, publishing, force
 * pushing and deleting remote branches. Local queries and remote edits run Git directly, with no
 * timeout or environment. Every command that talks to a server goes through RunNetworkAsync, which
 * adds the access-profile environment and a timeout. The risky operations use two steps: a
 * Get...Async method captures the upstream and its commit hash, and the matching action re-reads
 * that state, rejects any change, then pushes with --force-with-lease pinned to the captured hash.
 * Tag pushes run after the main push and report failure through their own exception types.
 */
using AgentOfGitra.Models;
using System.Linq;

namespace AgentOfGitra.Services;

public sealed class RemoteService : GitServiceBase, IRemoteService
{
    /// <summary>
    /// Builds the per-call environment for network commands from an access profile; when none is
    /// injected, a default instance is created.
    /// </summary>
    private readonly GitExecutionEnvironment _environment;
    public RemoteService(IGitCliRunner git, GitExecutionEnvironment? environment = null) : base(git)
    {
        _environment = environment ?? new GitExecutionEnvironment();
    }

    /// <summary>
    /// Plain push relies on Git's configured push defaults for remote and refspec. With
    /// includeTags, a separate tag push to the default remote follows, but only after the branch
    /// push has succeeded.
    /// </summary>
    public async System.Threading.Tasks.Task PushAsync(
        string repositoryPath,
        AccessProfile? accessProfile = null,
        System.Threading.CancellationToken cancellationToken = default,
        bool includeTags = false)
    {
        await RunNetworkAsync(repositoryPath, new[] { "push" }, accessProfile,
            System.TimeSpan.FromSeconds(60), cancellationToken).ConfigureAwait(false);
        if (includeTags)
            await PushTagsAsync(repositoryPath, null, accessProfile, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Captures what a force push would overwrite: the branch, its configured remote and merge ref,
    /// and the commit the upstream currently resolves to. ForcePushAsync takes this result and
    /// rechecks it before pushing.
    /// </summary>
    public async System.Threading.Tasks.Task<ForcePushPreview> GetForcePushPreviewAsync(
        string repositoryPath, string branch, System.Threading.CancellationToken cancellationToken = default)
    {
        // symbolic-ref fails on a detached HEAD, and ReadRequiredAsync turns that failure into an
        // error. A preview therefore needs a checked-out branch that matches the one requested.
        var currentBranch = await ReadRequiredAsync(repositoryPath, ["symbolic-ref", "--quiet", "--short", "HEAD"],
            cancellationToken).ConfigureAwait(false);
        if (!string.Equals(currentBranch, branch, System.StringComparison.Ordinal))
            throw new System.InvalidOperationException("The current branch changed. Refresh and try again.");

        var remote = await ReadRequiredAsync(repositoryPath,
            ["config", "--get", "branch." + branch + ".remote"], cancellationToken).ConfigureAwait(false);
        var remoteRef = await ReadRequiredAsync(repositoryPath,
            ["config", "--get", "branch." + branch + ".merge"], cancellationToken).ConfigureAwait(false);
        // A remote of "." means the upstream is a local branch. The merge ref must be a branch ref
        // with a name after the prefix, so both "refs/heads/" alone and "refs/tags/v1" are
        // rejected.
        if (remote == "." || !remoteRef.StartsWith("refs/heads/", System.StringComparison.Ordinal) ||
            remoteRef.Length == "refs/heads/".Length)
            throw new System.InvalidOperationException("Force push requires a remote branch configured as upstream.");

        var hash = await ReadRequiredAsync(repositoryPath, ["rev-parse", "--verify", "@{upstream}"],
            cancellationToken).ConfigureAwait(false);
        // Accepts only a full object ID: 40 hex digits for SHA-1 or 64 for SHA-256 repositories.
        // The value goes into the lease, where it must match exactly.
        if ((hash.Length != 40 && hash.Length != 64) || !hash.All(System.Uri.IsHexDigit))
            throw new System.InvalidOperationException("Unable to determine the expected upstream commit.");
        return new ForcePushPreview(branch, remote, remoteRef, hash);
    }

    public async System.Threading.Tasks.Task ForcePushAsync(
        string repositoryPath, ForcePushPreview preview,
        AccessProfile? accessProfile = null, System.Threading.CancellationToken cancellationToken = default,
        bool includeTags = false)
    {
        System.ArgumentNullException.ThrowIfNull(preview);
        // Rebuilds the preview from the current repository state. This also rechecks that the
        // branch is still checked out and that the upstream still resolves.
        var current = await GetForcePushPreviewAsync(repositoryPath, preview.Branch,
            cancellationToken).ConfigureAwait(false);
        // Only remote and merge ref are compared here. A moved upstream hash is left to the lease
        // below, which makes the server reject the push if its ref no longer points at
        // preview.ExpectedHash.
        if (!string.Equals(current.Remote, preview.Remote, System.StringComparison.Ordinal) ||
            !string.Equals(current.RemoteRef, preview.RemoteRef, System.StringComparison.Ordinal))
            throw new System.InvalidOperationException("The upstream configuration changed. Review the push again.");

        // The explicit refspec pushes the local branch to the configured merge ref regardless of
        // push.default. The "--" keeps a remote name starting with "-" from being read as an
        // option.
        await RunNetworkAsync(repositoryPath,
            new[] { "push", "--force-with-lease=" + preview.RemoteRef + ":" + preview.ExpectedHash,
                    "--", preview.Remote, "refs/heads/" + preview.Branch + ":" + preview.RemoteRef },
            accessProfile, System.TimeSpan.FromSeconds(60), cancellationToken).ConfigureAwait(false);
        // Tags go to the same remote as the branch rather than to the default remote.
        if (includeTags)
            await PushTagsAsync(repositoryPath, preview.Remote, accessProfile, cancellationToken)
                .ConfigureAwait(false);
    }


    /// <summary>
    /// Runs a local query at visible priority, with no environment or timeout, and returns trimmed
    /// stdout. Every failure gets the branch-tracking message, including when it is used for
    /// rev-parse or for the fetch refspec config.
    /// </summary>
    private async System.Threading.Tasks.Task<string> ReadRequiredAsync(string path,
        System.Collections.Generic.IReadOnlyList<string> arguments, System.Threading.CancellationToken token)
    {
        var result = await Git.RunAsync(path, arguments, null, null, token, GitCommandPriority.Visible).ConfigureAwait(false);
        EnsureSuccess(result, "Unable to inspect branch tracking information.");
        return result.StandardOutput.Trim();
    }

    /// <summary>
    /// Returns one entry per configured remote name. TrimEntries also strips a trailing "\r", so
    /// CRLF output still yields clean names, and empty output yields an empty list.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> GetRemotesAsync(
        string repositoryPath, System.Threading.CancellationToken cancellationToken = default)
    {
        var result = await Git.RunAsync(repositoryPath, ["remote"], null, null, cancellationToken,
            GitCommandPriority.Visible).ConfigureAwait(false);
        EnsureSuccess(result, "Unable to read remotes.");
        return result.StandardOutput
            .Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Runs before add and update. The name must be non-blank, have no surrounding or inner
    /// whitespace, not start with "-" and contain no "/". For example, "upstream" passes, while "my
    /// remote" and "team/origin" fail.
    /// </summary>
    private static void ValidateRemote(string name, string url)
    {
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.StartsWith('-') ||
            name.Contains('/') || name.Any(char.IsWhiteSpace))
            throw new System.InvalidOperationException("Enter a valid remote name without spaces or slashes.");
        ValidateUrl(url);
    }

    private static void ValidateUrl(string url)
    {
        // Untrimmed text is refused rather than trimmed, so the URL handed to Git is exactly the
        // one that was checked.
        if (string.IsNullOrWhiteSpace(url) || url != url.Trim() || url.StartsWith('-') ||
            url.Contains('\n') || url.Contains('\r'))
            throw new System.InvalidOperationException("Enter a valid remote URL.");
        if (System.Uri.TryCreate(url,
                System.UriKind.Absolute, out var uri) &&
            (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
             uri.UserInfo.Contains(':') || (uri.Scheme is "http" or "https" &&
                                            !string.IsNullOrEmpty(uri.UserInfo))))
            throw new System.InvalidOperationException("Do not include credentials, query parameters or fragments in the URL.");
    }

    public async System.Threading.Tasks.Task AddRemoteAsync(string repositoryPath, string name, string url,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ValidateRemote(name, url);
        EnsureSuccess(await Git.RunAsync(repositoryPath, ["remote", "add", "--", name, url],
            cancellationToken: cancellationToken).ConfigureAwait(false), "Unable to add remote.");
    }

    /// <summary>
    /// Renames first, then sets the URL under the new name, so changing both takes two separate Git
    /// calls.
    /// </summary>
    public async System.Threading.Tasks.Task UpdateRemoteAsync(string repositoryPath, string oldName, string name,
        string url, System.Threading.CancellationToken cancellationToken = default)
    {
        ValidateRemote(name, url);
        if (name != oldName)
        {
            EnsureSuccess(await Git.RunAsync(repositoryPath, ["remote", "rename", "--", oldName, name],
                cancellationToken: cancellationToken).ConfigureAwait(false), "Unable to rename remote.");
        }
        var urlResult = await Git.RunAsync(repositoryPath, ["remote", "set-url", "--", name, url],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // If the rename succeeded but set-url failed, the remote now exists under the new name
        // with its old URL. This message reports that state instead of the generic one.
        if (!urlResult.IsSuccess && name != oldName)
            throw new System.InvalidOperationException("Remote was renamed to '" + name + "', but its URL could not be updated: " +
                                       urlResult.StandardError.Trim());
        EnsureSuccess(urlResult, "Unable to update remote URL.");
    }

    public async System.Threading.Tasks.Task RemoveRemoteAsync(string repositoryPath, string name,
        System.Threading.CancellationToken cancellationToken = default)
    {
        EnsureSuccess(await Git.RunAsync(repositoryPath, ["remote", "remove", "--", name],
            cancellationToken: cancellationToken).ConfigureAwait(false), "Unable to remove remote.");
    }

    /// <summary>
    /// Validates the URL the same way AddRemoteAsync does, then lists its heads with a 30-second
    /// timeout. Nothing is written to the repository config.
    /// </summary>
    public System.Threading.Tasks.Task TestRemoteUrlAsync(string repositoryPath, string url,
        AccessProfile? accessProfile = null, System.Threading.CancellationToken cancellationToken = default)
    {
        ValidateUrl(url);
        return RunNetworkAsync(repositoryPath, ["ls-remote", "--heads", "--", url], accessProfile,
            System.TimeSpan.FromSeconds(30), cancellationToken);
    }

    /// <summary>
    /// --prune also removes remote-tracking refs whose branch no longer exists on the server.
    /// </summary>
    public System.Threading.Tasks.Task FetchRemoteAsync(string repositoryPath, string name,
        AccessProfile? accessProfile = null, System.Threading.CancellationToken cancellationToken = default) =>
        RunNetworkAsync(repositoryPath, ["fetch", "--prune", "--", name], accessProfile,
            System.TimeSpan.FromSeconds(60), cancellationToken);

    /// <summary>
    /// Pushes the current branch to a same-named branch on the chosen remote and records it as
    /// upstream. Both checks re-read repository state just before the push, so a stale selection is
    /// refused.
    /// </summary>
    public async System.Threading.Tasks.Task PublishBranchAsync(
        string repositoryPath, string branch, string remoteName,
        AccessProfile? accessProfile = null, System.Threading.CancellationToken cancellationToken = default,
        bool includeTags = false)
    {
        // Unlike the preview, a failed symbolic-ref (for example on a detached HEAD) is reported
        // with the branch-changed message rather than the tracking error.
        var current = await Git.RunAsync(repositoryPath, ["symbolic-ref", "--quiet", "--short", "HEAD"],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!current.IsSuccess || !string.Equals(current.StandardOutput.Trim(), branch, System.StringComparison.Ordinal))
            throw new System.InvalidOperationException("The current branch changed. Refresh and try publishing again.");
        var remotes = await GetRemotesAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        if (!remotes.Contains(remoteName, System.StringComparer.Ordinal))
            throw new System.InvalidOperationException("The selected remote no longer exists.");
        await RunNetworkAsync(repositoryPath,
            ["push", "--set-upstream", "--", remoteName, "refs/heads/" + branch + ":refs/heads/" + branch],
            accessProfile, System.TimeSpan.FromSeconds(60), cancellationToken).ConfigureAwait(false);
        if (includeTags)
            await PushTagsAsync(repositoryPath, remoteName, accessProfile, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rethrows tag push errors as tag-specific types whose messages say the branch push already
    /// happened. The OperationCanceledException clause must stay before the general one, which
    /// would otherwise catch it. A null remote pushes tags to Git's default remote.
    /// </summary>
    private async System.Threading.Tasks.Task PushTagsAsync(string repositoryPath, string? remote,
        AccessProfile? accessProfile, System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            System.Collections.Generic.IReadOnlyList<string> arguments = remote == null
                ? ["push", "--tags"]
                : ["push", "--tags", "--", remote];
            await RunNetworkAsync(repositoryPath, arguments, accessProfile,
                System.TimeSpan.FromSeconds(60), cancellationToken).ConfigureAwait(false);
        }
        catch (System.OperationCanceledException exception)
        {
            throw new TagPushCanceledException(exception);
        }
        catch (System.Exception exception)
        {
            throw new TagPushFailedException(exception);
        }
    }
    public System.Threading.Tasks.Task FetchAsync(string repositoryPath, AccessProfile? accessProfile = null,
        System.Threading.CancellationToken cancellationToken = default) =>
        RunNetworkAsync(repositoryPath, new[] { "fetch", "--prune" }, accessProfile,
            System.TimeSpan.FromSeconds(60), cancellationToken);

    /// <summary>
    /// Deletes a local branch's upstream ref on the server. Before pushing, it checks the tracking
    /// data stored in branch against the current config.
    /// </summary>
    public async System.Threading.Tasks.Task DeleteRemoteBranchAsync(string repositoryPath,
        BranchInfo branch, AccessProfile? accessProfile = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The hash comes from the BranchInfo snapshot and is not re-read, so the deletion only
        // succeeds while the server ref still equals what the caller saw.
        var hash = branch.UpstreamHash;
        var currentResult = await Git.RunAsync(repositoryPath, ["symbolic-ref", "--quiet", "--short", "HEAD"],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Refuses only when the branch is checked out. A failed symbolic-ref, as on a detached
        // HEAD, lets the deletion continue.
        if (currentResult.IsSuccess &&
            currentResult.StandardOutput.Trim() == branch.Name)
            throw new System.InvalidOperationException("The branch is now checked out. Refresh and try again.");
        var remote = await ReadRequiredAsync(repositoryPath, ["config", "--get",
            "branch." + branch.Name + ".remote"], cancellationToken).ConfigureAwait(false);
        var remoteRef = await ReadRequiredAsync(repositoryPath, ["config", "--get",
            "branch." + branch.Name + ".merge"], cancellationToken).ConfigureAwait(false);
        // A null or malformed UpstreamHash fails the length pattern first, so hash.All only ever
        // runs on a non-null value.
        if (remote != branch.RemoteName || remoteRef != branch.RemoteRef ||
            remote == "." || !remoteRef.StartsWith("refs/heads/", System.StringComparison.Ordinal) ||
            hash?.Length is not (40 or 64) || !hash.All(System.Uri.IsHexDigit))
            throw new System.InvalidOperationException("The upstream configuration changed or is unavailable. Refresh and try again.");
        // An empty source before ":" deletes remoteRef on the remote, and the lease makes the
        // server refuse if that ref has moved.
        await RunNetworkAsync(repositoryPath,
            ["push", "--force-with-lease=" + remoteRef + ":" + hash,
             "--", remote, ":" + remoteRef],
            accessProfile, System.TimeSpan.FromSeconds(60), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves a remote-tracking name such as "origin/feature/x" to remote "origin", remote ref
    /// "refs/heads/feature/x" and the commit it points to.
    /// </summary>
    public async System.Threading.Tasks.Task<RemoteBranchTarget> GetRemoteBranchTargetAsync(string repositoryPath,
        string trackingName, System.Threading.CancellationToken cancellationToken = default)
    {
        // Picks the longest remote name followed by "/" that prefixes the tracking name. With
        // remotes "team" and "team/ci", the name "team/ci/main" maps to "team/ci". If no remote
        // matches, it throws.
        var remote = (await GetRemotesAsync(repositoryPath, cancellationToken).ConfigureAwait(false))
            .Where(name => trackingName.StartsWith(name + "/", System.StringComparison.Ordinal))
            .OrderByDescending(name => name.Length).FirstOrDefault() ??
            throw new System.InvalidOperationException("The remote for this branch no longer exists.");
        var mapping = await ReadRequiredAsync(repositoryPath,
            ["config", "--get-all", "remote." + remote + ".fetch"], cancellationToken).ConfigureAwait(false);
        var standard = "refs/heads/*:refs/remotes/" + remote + "/*";
        if (!mapping.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Any(value => value.TrimStart('+') == standard))
            throw new System.InvalidOperationException("Deleting this branch is unavailable because the remote uses a nonstandard fetch mapping.");

        var branchName = trackingName[(remote.Length + 1)..];
        var remoteRef = "refs/heads/" + branchName;
        // "^{commit}" peels the ref to a commit. "--end-of-options" keeps a name beginning with
        // "-" from being taken as an option.
        var hash = await ReadRequiredAsync(repositoryPath, ["rev-parse", "--verify",
            "--end-of-options", "refs/remotes/" + trackingName + "^{commit}"],
            cancellationToken).ConfigureAwait(false);
        if ((hash.Length != 40 && hash.Length != 64) || !hash.All(System.Uri.IsHexDigit))
            throw new System.InvalidOperationException("Unable to determine the remote branch commit.");
        return new RemoteBranchTarget(trackingName, remote, remoteRef, hash);
    }

    /// <summary>
    /// Recomputes the target from its tracking name and compares it with the one passed in. Only on
    /// a match is the remote ref deleted, under a lease pinned to ExpectedHash.
    /// </summary>
    public async System.Threading.Tasks.Task DeleteRemoteBranchAsync(string repositoryPath,
        RemoteBranchTarget target, AccessProfile? accessProfile = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var current = await GetRemoteBranchTargetAsync(repositoryPath, target.TrackingName, cancellationToken)
            .ConfigureAwait(false);
        if (current != target)
            throw new System.InvalidOperationException("The remote branch or its configuration changed. Review the deletion again.");
        await RunNetworkAsync(repositoryPath,
            ["push", "--force-with-lease=" + target.RemoteRef + ":" + target.ExpectedHash,
             "--", target.Remote, ":" + target.RemoteRef],
            accessProfile, System.TimeSpan.FromSeconds(60), cancellationToken).ConfigureAwait(false);
    }

    public System.Threading.Tasks.Task PullAsync(string repositoryPath, AccessProfile? accessProfile = null,
        System.Threading.CancellationToken cancellationToken = default) =>
        RunNetworkAsync(repositoryPath, new[] { "pull" }, accessProfile,
            System.TimeSpan.FromSeconds(60), cancellationToken);

    /// <summary>
    /// Returns an empty string instead of throwing when the remote is missing or Git fails, and
    /// runs at background priority.
    /// </summary>
    public async System.Threading.Tasks.Task<string> GetRemoteUrlAsync(
        string repositoryPath, string remoteName = "origin", System.Threading.CancellationToken cancellationToken = default)
    {
        var result = await Git.RunAsync(repositoryPath, ["remote", "get-url", remoteName],
            null, null, cancellationToken, GitCommandPriority.Background).ConfigureAwait(false);
        return result.IsSuccess ? result.StandardOutput.Trim() : string.Empty;
    }

    /// <summary>
    /// Checks connectivity and credentials for a configured remote by listing its heads with a
    /// 30-second timeout.
    /// </summary>
    public System.Threading.Tasks.Task TestRemoteAccessAsync(string repositoryPath,
        AccessProfile? accessProfile = null, string remoteName = "origin",
        System.Threading.CancellationToken cancellationToken = default) =>
        RunNetworkAsync(repositoryPath, new[] { "ls-remote", "--heads", remoteName }, accessProfile,
            System.TimeSpan.FromSeconds(30), cancellationToken);

    /// <summary>
    /// The only path here that supplies an environment, built from the access profile and
    /// repository, along with a timeout. Non-network commands run without either.
    /// </summary>
    private async System.Threading.Tasks.Task RunNetworkAsync(
        string repositoryPath, System.Collections.Generic.IReadOnlyList<string> arguments,
        AccessProfile? accessProfile, System.TimeSpan timeout,
        System.Threading.CancellationToken cancellationToken)
    {
        var result = await Git.RunAsync(repositoryPath,
            arguments, timeout, _environment.Create(accessProfile, repositoryPath), cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "Remote Git operation failed.");
    }
}

/// <summary>
/// Still an OperationCanceledException, so callers that handle cancellation also catch it, while
/// its message says the branch itself was already pushed.
/// </summary>
public sealed class TagPushCanceledException : System.OperationCanceledException
{
    public TagPushCanceledException(System.OperationCanceledException inner)
        : base("The branch was pushed, but sending tags was canceled or timed out; check the remote before retrying.", inner)
    { }
}

/// <summary>
/// Wraps any non-cancellation tag push error and appends that error's message to the
/// partial-success text.
/// </summary>
public sealed class TagPushFailedException : System.InvalidOperationException
{
    public TagPushFailedException(System.Exception inner)
        : base("The branch was pushed, but sending tags failed: " + inner.Message, inner)
    { }
}
