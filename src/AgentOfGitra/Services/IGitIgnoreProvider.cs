/*
 * PrepareAsync returns either null or an async-disposable scope that exposes a GitPath, and
 * callers dispose that scope after use.
 */
namespace AgentOfGitra.Services;

public interface IGitIgnoreProvider
{
    Task<IGitIgnoreScope?> PrepareAsync(
        string repositoryPath,
        GitCommandEnvironment environment,
        CancellationToken cancellationToken = default);
}

public interface IGitIgnoreScope : IAsyncDisposable
{
    string GitPath { get; }
}
