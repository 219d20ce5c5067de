using System.Text;
using System.Text.Json;

namespace AgentOfGitra.Services;

public sealed record GitCommandResult(int ExitCode, string StandardOutput, string StandardError, byte[]? StandardOutputBytes = null)
{
    public bool IsSuccess => ExitCode == 0;
}

/// <summary>
/// Text or bytes written to the standard input of a git command.
/// </summary>
public sealed class GitStandardInput(byte[] bytes)
{
    public byte[] Bytes => bytes;

    public static implicit operator GitStandardInput(string text) => new(new UTF8Encoding(false).GetBytes(text));

    public static implicit operator GitStandardInput(byte[] bytes) => new(bytes);
}

/// <summary>
/// The program to start for git and the environment variables it receives.
/// </summary>
public sealed class GitCommandEnvironment(string executable, Dictionary<string, string> variables)
{
    public static GitCommandEnvironment Empty { get; } = new("git", []);

    public string Executable => executable;

    public IReadOnlyDictionary<string, string> Variables => variables;
}

public abstract class GitServiceBase(IGitCliRunner git)
{
    /// <summary>Lets git continue a merge, rebase or commit without opening an editor.</summary>
    protected static readonly GitCommandEnvironment NoEditor = new("git", new() { ["GIT_EDITOR"] = ":" });

    protected IGitCliRunner Git { get; } = git;

    /// <summary>Runs a command that must succeed; a failure throws git's error, else the fallback message.</summary>
    protected async Task RunRequiredAsync(string repositoryPath, IReadOnlyList<string> arguments, string fallbackMessage, CancellationToken cancellationToken)
    {
        GitCommandResult result = await Git.RunAsync(repositoryPath, arguments, cancellationToken: cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, fallbackMessage);
    }

    /// <summary>Runs a read-only command; a failure throws with the given message.</summary>
    protected async Task<string> ReadAsync(string repositoryPath, IReadOnlyList<string> arguments, string message, CancellationToken cancellationToken)
    {
        var result = await Git.RunAsync(repositoryPath, arguments, null, null, cancellationToken, GitCommandPriority.Visible).ConfigureAwait(false);
        if (!result.IsSuccess) throw new InvalidOperationException(message);
        return result.StandardOutput.Trim();
    }

    protected static void EnsureSuccess(GitCommandResult result, string fallbackMessage)
    {
        if (result.IsSuccess) return;
        var error = result.StandardError.Trim();
        throw new InvalidOperationException(error.Length == 0 ? fallbackMessage : error);
    }
}

public static class GitCommandArguments
{
    public static IReadOnlyList<string> FromArray(params string[] arguments) => arguments;
}

public static class AtomicJsonFile
{
    /// <summary>Writes a temporary file beside the target, then replaces the target with it.</summary>
    public static async Task WriteAsync<T>(string path, T value, JsonSerializerOptions options, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var temporary = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, value, options, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            File.Move(temporary, fullPath, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
