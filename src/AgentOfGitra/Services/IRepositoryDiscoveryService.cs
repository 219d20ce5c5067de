using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface IRepositoryDiscoveryService
{
    Task<RepositoryEntry> CreateEntryAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a Git repository in the directory and returns its entry.
    /// </summary>
    Task<RepositoryEntry> InitializeAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// A WSL repository is addressed by distribution name plus a Linux path instead of a host path.
    /// </summary>
    Task<RepositoryEntry> CreateWslEntryAsync(string distribution, string linuxPath, CancellationToken cancellationToken = default);
}
