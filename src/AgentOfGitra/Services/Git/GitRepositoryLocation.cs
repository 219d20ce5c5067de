/*
 * Parses a repository path into the canonical form the program stores and the path git receives. A
 * UNC path under wsl.localhost or wsl$, with either slash style, becomes a distribution name plus
 * an absolute Linux path, and its canonical form is always rewritten under wsl.localhost. Any
 * other path must be fully qualified and is normalized by Path.GetFullPath. The constructor is
 * private, so every instance comes from Parse or CreateWsl and has passed their checks.
 */
namespace AgentOfGitra.Services;

/// <summary>
/// A repository folder on this machine or inside a WSL distribution (<c>\\wsl.localhost\distro\path</c> or <c>\\wsl$\distro\path</c>).
/// </summary>
public sealed class GitRepositoryLocation
{
    private static readonly string[] WslPrefixes = [@"\\wsl.localhost\", @"\\wsl$\", "//wsl.localhost/", "//wsl$/"];

    private GitRepositoryLocation(string canonicalPath, string? wslDistribution, string gitWorkingPath)
    {
        CanonicalPath = canonicalPath;
        WslDistribution = wslDistribution;
        GitWorkingPath = gitWorkingPath;
    }

    /// <summary>The path the program stores and compares.</summary>
    public string CanonicalPath { get; }

    public bool IsWsl => WslDistribution is not null;

    public string? WslDistribution { get; }

    /// <summary>The path git itself sees: the Linux path inside WSL, else the local path.</summary>
    public string GitWorkingPath { get; }

    public static GitRepositoryLocation Parse(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0'))
            throw new ArgumentException("A repository path is required.", nameof(path));
        // The prefix match ignores case, so \\WSL$\Ubuntu\home is treated like \\wsl$\Ubuntu\home.
        var prefix = WslPrefixes.FirstOrDefault(item => path.StartsWith(item, StringComparison.OrdinalIgnoreCase));
        if (prefix is not null)
        {
            var parts = path[prefix.Length..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                throw new ArgumentException("A WSL path must name a distribution.", nameof(path));
            // For example, //wsl$/Ubuntu/home/me/ gives distribution Ubuntu and Linux path
            // /home/me. Empty segments from doubled or trailing separators are dropped.
            return CreateWsl(parts[0], "/" + string.Join('/', parts.Skip(1)));
        }
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("The repository path must be absolute.", nameof(path));
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        // Trailing separators are trimmed except at a root, so C:\repo\ becomes C:\repo while C:\
        // stays unchanged.
        if (full.Length > root?.Length) full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return new GitRepositoryLocation(full, null, full);
    }

    public static GitRepositoryLocation CreateWsl(string distribution, string linuxPath)
    {
        if (string.IsNullOrWhiteSpace(distribution) || distribution.IndexOfAny(['\\', '/', '\0']) >= 0)
            throw new ArgumentException("A valid WSL distribution name is required.", nameof(distribution));
        if (string.IsNullOrEmpty(linuxPath) || !linuxPath.StartsWith('/') || linuxPath.Contains('\0'))
            throw new ArgumentException("A WSL path must be an absolute Linux path.", nameof(linuxPath));
        var parts = linuxPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Dot segments are rejected rather than resolved, so a WSL path is never rewritten to a
        // different folder.
        if (parts.Any(part => part is "." or ".."))
            throw new ArgumentException("A WSL path must not contain '.' or '..'.", nameof(linuxPath));
        var gitPath = "/" + string.Join('/', parts);
        // A bare distribution root gives the canonical path \\wsl.localhost\Ubuntu\ and the git
        // path /.
        var canonical = @"\\wsl.localhost\" + distribution + (parts.Length == 0 ? @"\" : @"\" + string.Join('\\', parts));
        return new GitRepositoryLocation(canonical, distribution, gitPath);
    }
}
