/*
 * Declares WSL helpers: an internal runner for argument lists, and a public service that lists
 * distributions and performs two ensure steps, neither of which takes a cancellation token.
 */
namespace AgentOfGitra.Services;

internal interface IWslCommandRunner
{
    Task<WslCommandResult> RunAsync(
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default);
}

public interface IWslService
{
    Task<IReadOnlyList<string>> GetDistributionsAsync(
        CancellationToken cancellationToken = default);

    Task EnsureMultipleDistributionsAsync();

    Task EnsureAgentOfGitraRepositoryAsync();
}
