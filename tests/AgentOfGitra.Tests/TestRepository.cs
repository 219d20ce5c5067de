/*
 * Creates throwaway git repositories for tests by running the git executable in temp folders and
 * turning any non-zero exit into an exception. Before any test runs, a module initializer repoints
 * the home and config variables, so every git process and settings lookup in the run lands in a
 * temp home. Repositories get a fixed branch name and identity, history is built by writing files
 * and committing through the same process helper, and disposal deletes the working folder while
 * tolerating deletion errors.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace AgentOfGitra.Tests;

/// <summary>
/// A real git repository in a temp folder. HOME and XDG_CONFIG_HOME point at a temp folder for the whole test run,
/// so neither git nor the program's settings touch the user's files.
/// </summary>
internal sealed class TestRepository : IDisposable
{
    /// <summary>
    /// Empty until the module initializer runs, which happens when the test assembly loads and
    /// before any test code.
    /// </summary>
    public static string Home { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void IsolateEnvironment()
    {
        Home = Directory.CreateTempSubdirectory("gitra-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(Home, ".config"));
        // Keeps git from reading the machine-wide config, so only the temp home and the
        // per-repository settings below affect commands.
        Environment.SetEnvironmentVariable("GIT_CONFIG_NOSYSTEM", "1");
    }

    private TestRepository(string path) => Path = path;

    public string Path { get; }

    public static TestRepository Create(bool bare = false)
    {
        var repository = new TestRepository(Directory.CreateTempSubdirectory("gitra-repo-").FullName);
        // "-b main" fixes the initial branch name, so tests can refer to "main" whatever default
        // git is configured with.
        repository.Git(bare ? ["init", "--bare", "-b", "main"] : ["init", "-b", "main"]);
        repository.Git("config", "user.name", "Test User");
        repository.Git("config", "user.email", "test@example.com");
        // Commit signing is turned off so commits never depend on a signing key.
        repository.Git("config", "commit.gpgsign", "false");
        return repository;
    }

    /// <summary>Clones this repository into a new temp folder with the same identity.</summary>
    public TestRepository Clone()
    {
        var parent = Directory.CreateTempSubdirectory("gitra-clone-").FullName;
        var clone = new TestRepository(System.IO.Path.Combine(parent, "clone"));
        // Runs in the parent folder with target "clone", so the new repository's path is
        // parent/clone, matching the path given to the constructor.
        Run(parent, "clone", Path, "clone");
        clone.Git("config", "user.name", "Test User");
        clone.Git("config", "user.email", "test@example.com");
        return clone;
    }

    public string Git(params string[] arguments) => Run(Path, arguments);

    public void Write(string file, string content)
    {
        var full = System.IO.Path.Combine(Path, file);
        // Creates missing parent folders, so nested paths such as "dir/file.txt" can be written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    public string Read(string file) => File.ReadAllText(System.IO.Path.Combine(Path, file));

    public string Commit(string file, string content, string message)
    {
        Write(file, content);
        // "--" keeps the file name from being read as an option or revision.
        Git("add", "--", file);
        Git("commit", "-q", "-m", message);
        // Returns the new commit id with git's trailing newline trimmed.
        return Git("rev-parse", "HEAD").Trim();
    }

    public static string Run(string directory, params string[] arguments)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Tests depend on this throw to assert that a command fails, such as a rebase that stops
        // on a conflict; the exception carries git's stderr.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"git {string.Join(' ', arguments)} failed: {error}");
        return output;
    }

    public void Dispose()
    {
        // Deletion errors are swallowed so cleanup never fails a test; in that case the folder is
        // left behind.
        try { Directory.Delete(Path, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
