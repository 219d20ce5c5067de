namespace AgentOfGitra.Services;

/// <summary>
/// Coordinates Git work by repository and priority.
/// </summary>
public interface IRepositoryTaskScheduler
{
    /// <summary>
    /// priority orders the operation against other work on the same repositoryPath; the operation
    /// receives its own CancellationToken.
    /// </summary>
    Task<T> ScheduleAsync<T>(
        string repositoryPath,
        GitCommandPriority priority,
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken = default);
}
