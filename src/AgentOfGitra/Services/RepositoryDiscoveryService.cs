/*
 * Turns a selected folder into a RepositoryEntry by asking Git for its top-level directory, with
 * an optional git init first and a WSL variant. Ownership and not-a-repository failures are
 * recognised in stderr and raised as their own exception types, so callers can handle each one
 * separately.
 */
using AgentOfGitra.Models;
using System.Linq;

namespace AgentOfGitra.Services;

public sealed class RepositoryDiscoveryService : GitServiceBase, IRepositoryDiscoveryService
{
    public RepositoryDiscoveryService(IGitCliRunner git) : base(git)
    {
    }

    public async System.Threading.Tasks.Task<RepositoryEntry> CreateEntryAsync(string path,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var requestedLocation = GitRepositoryLocation.Parse(path);
        var result = await Git.RunAsync(requestedLocation.CanonicalPath, ["rev-parse", "--show-toplevel"],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            // Ownership is checked first. Any other error falls through to EnsureSuccess with a
            // generic message.
            if (result.StandardError.Contains("dubious ownership", System.StringComparison.OrdinalIgnoreCase))
                throw new RepositoryOwnershipException();
            if (result.StandardError.Contains("not a git repository", System.StringComparison.OrdinalIgnoreCase))
                throw new NotGitRepositoryException();
            EnsureSuccess(result, "Unable to inspect the selected folder.");
        }

        var topLevel = result.StandardOutput.Trim();
        // Inside WSL, Git returns a Linux path. Its last segment becomes the name, or the
        // distribution name when the path is "/" and has no segments.
        if (requestedLocation.IsWsl)
        {
            var location = GitRepositoryLocation.CreateWsl(requestedLocation.WslDistribution!, topLevel);
            var name = location.GitWorkingPath.Split('/', System.StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
                       ?? location.WslDistribution!;
            return new RepositoryEntry(location.CanonicalPath, name);
        }
        // On Windows, GetFullPath normalises Git's forward slashes; for example, "C:/src/app"
        // becomes "C:\src\app", named "app".
        var fullPath = System.IO.Path.GetFullPath(topLevel);
        return new RepositoryEntry(fullPath, new System.IO.DirectoryInfo(fullPath).Name);
    }

    public async System.Threading.Tasks.Task<RepositoryEntry> InitializeAsync(string path,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var location = GitRepositoryLocation.Parse(path);
        EnsureSuccess(await Git.RunAsync(location.CanonicalPath, ["init"],
            cancellationToken: cancellationToken).ConfigureAwait(false), "Unable to initialize the repository.");
        // Reads the entry back through CreateEntryAsync, so it uses the top level Git reports for
        // the new repository.
        return await CreateEntryAsync(location.CanonicalPath, cancellationToken).ConfigureAwait(false);
    }

    public System.Threading.Tasks.Task<RepositoryEntry> CreateWslEntryAsync(string distribution, string linuxPath,
        System.Threading.CancellationToken cancellationToken = default) =>
        CreateEntryAsync(GitRepositoryLocation.CreateWsl(distribution, linuxPath).CanonicalPath, cancellationToken);
}

public sealed class RepositoryOwnershipException : System.InvalidOperationException
{
    public RepositoryOwnershipException() : base("Git does not trust the ownership of this folder.")
    {
    }
}

public sealed class NotGitRepositoryException : System.InvalidOperationException
{
    public NotGitRepositoryException() : base("Selected folder is not a Git repository.")
    {
    }
}
