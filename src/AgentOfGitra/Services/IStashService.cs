/*
 * Lists, creates, pops and drops stashes. Pop and drop take a stash reference, and only pop
 * returns a result. Creation can include untracked files.
 */
using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface IStashService
{
    Task<IReadOnlyList<StashEntry>> GetStashesAsync(string repositoryPath, CancellationToken cancellationToken = default);
    Task CreateAsync(string repositoryPath, string message, bool includeUntracked, CancellationToken cancellationToken = default);
    Task<StashApplyResult> PopAsync(string repositoryPath, string stashReference, CancellationToken cancellationToken = default);
    Task DropAsync(string repositoryPath, string stashReference, CancellationToken cancellationToken = default);
}
