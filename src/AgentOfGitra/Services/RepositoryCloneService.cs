/*
 * Clones a repository into a new child folder of a Windows or WSL parent, and adds repositories to
 * Git's global safe.directory list. CloneAsync trims and validates the folder name and source URL,
 * computes the destination path and refuses one that already exists. It then runs clone from the
 * parent, using the access-profile environment and a ten-minute timeout. DescribeCloneFailure
 * rewrites failures into a message chosen from recognised stderr text.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public sealed class RepositoryCloneService
{
    private readonly IGitCliRunner _git;
    private readonly GitExecutionEnvironment _environment;
    public RepositoryCloneService(IGitCliRunner git)
    {
        _git = git;
        _environment = new GitExecutionEnvironment();
    }

    public async System.Threading.Tasks.Task<string> CloneAsync(string parentPath, string name, string source,
        AccessProfile? profile, System.Threading.CancellationToken token = default)
    {
        var parent = GitRepositoryLocation.Parse(parentPath);
        name = name.Trim();
        source = source.Trim();
        // After trimming, the name must be a single path segment: not empty, "." or "..", with no
        // invalid file-name characters and no slash of either kind. So "app" passes and "src/app"
        // fails.
        if (name.Length == 0 || name == "." || name == ".." ||
            name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 ||
            name.Contains('/') || name.Contains('\\'))
            throw new System.InvalidOperationException("Enter a valid destination folder name.");
        if (source.Length == 0 || source.StartsWith('-') || source.Contains('\n') || source.Contains('\r'))
            throw new System.InvalidOperationException("Enter a valid repository URL.");
        // Same URL rule as RemoteService.ValidateUrl, except it is applied after trimming, so
        // surrounding spaces are accepted.
        if (System.Uri.TryCreate(source, System.UriKind.Absolute, out var uri) &&
            (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
             uri.UserInfo.Contains(':') ||
             (uri.Scheme is "http" or "https" && !string.IsNullOrEmpty(uri.UserInfo))))
            throw new System.InvalidOperationException("Do not include passwords, tokens, query parameters or fragments in the URL. Use a credential manager.");
        // For WSL, joins the Linux working path and the name; for example, "/home/dev/src/" and
        // "app" give "/home/dev/src/app" before CreateWsl wraps it.
        var destination = parent.IsWsl
            ? GitRepositoryLocation.CreateWsl(parent.WslDistribution!, parent.GitWorkingPath.TrimEnd('/') + "/" + name).CanonicalPath
            : System.IO.Path.Combine(parent.CanonicalPath, name);
        if (System.IO.Directory.Exists(destination) || System.IO.File.Exists(destination))
            throw new System.InvalidOperationException("The destination already exists. Choose a new folder name.");

        var environment = _environment.Create(profile, parent.CanonicalPath);
        // Git runs in the parent with the relative name as its target, creating the folder
        // computed above, which is returned on success.
        var result = await _git.RunAsync(parent.CanonicalPath,
            ["clone", "--", source, name], System.TimeSpan.FromMinutes(10), environment, token)
            .ConfigureAwait(false);
        if (!result.IsSuccess)
            throw new System.InvalidOperationException(DescribeCloneFailure(result));
        return destination;
    }

    private static string DescribeCloneFailure(GitCommandResult result)
    {
        var error = result.StandardError;
        // Checks run top to bottom, so the specific "Permission denied (publickey" case must stay
        // ahead of the plain "Permission denied" case, which would also match it.
        var reason = error.Contains("Host key verification failed", System.StringComparison.OrdinalIgnoreCase)
            ? "SSH could not verify the server's host key. Check the Windows or WSL SSH known_hosts configuration for the selected profile."
            : error.Contains("Permission denied (publickey", System.StringComparison.OrdinalIgnoreCase)
            ? "The server rejected the SSH key. Check that the key is authorized for this repository and that its passphrase is available to SSH or the agent."
            : error.Contains("Repository not found", System.StringComparison.OrdinalIgnoreCase)
            ? "The server reports that the repository was not found or is not accessible to this account."
            : error.Contains("ssh.exe: not found", System.StringComparison.OrdinalIgnoreCase) ||
              error.Contains("cannot run ssh.exe", System.StringComparison.OrdinalIgnoreCase)
            ? "Windows OpenSSH (ssh.exe) is not available in the WSL PATH. Enable Windows interoperability and make Windows OpenSSH available in WSL."
            : error.Contains("Identity file", System.StringComparison.OrdinalIgnoreCase) &&
              error.Contains("not accessible", System.StringComparison.OrdinalIgnoreCase)
            ? "SSH could not access the selected key file. Check the path and the Windows account running Gitra."
            : error.Contains("Could not resolve hostname", System.StringComparison.OrdinalIgnoreCase)
            ? "SSH could not resolve the remote host. Check the address and network DNS settings."
            : error.Contains("Connection timed out", System.StringComparison.OrdinalIgnoreCase)
            ? "The connection timed out. Check network access to the remote server."
            : error.Contains("Connection refused", System.StringComparison.OrdinalIgnoreCase)
            ? "The remote server refused the connection. Check the address, port and network access."
            : error.Contains("Permission denied", System.StringComparison.OrdinalIgnoreCase)
            ? "Access was denied. Check the destination folder permissions and the selected access profile."
            : error.Contains("already exists and is not an empty directory", System.StringComparison.OrdinalIgnoreCase)
            ? "The destination folder already exists and is not empty."
            : "Git did not provide a recognized error. Check the destination, network and access profile.";
        // Produces text such as "Clone failed (Git exit code N). The connection timed out. ...".
        // The raw stderr is not included.
        return $"Clone failed (Git exit code {result.ExitCode}). {reason}";
    }

    public async System.Threading.Tasks.Task TrustAsync(string repositoryPath, System.Threading.CancellationToken token = default)
    {
        var location = GitRepositoryLocation.Parse(repositoryPath);
        // --add appends a value, so trusting the same folder twice adds a second entry rather than
        // replacing the first.
        var result = await _git.RunAsync(location.CanonicalPath,
            ["config", "--global", "--add", "safe.directory", location.GitWorkingPath],
            cancellationToken: token).ConfigureAwait(false);
        if (!result.IsSuccess)
            throw new System.InvalidOperationException("Could not update Git's global safe.directory setting: " + result.StandardError.Trim());
    }
}
