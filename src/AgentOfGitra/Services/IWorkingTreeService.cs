using AgentOfGitra.Models;

namespace AgentOfGitra.Services;

public interface IWorkingTreeService
{
    Task<RepositoryStatus> GetStatusAsync(string path, CancellationToken cancellationToken = default);
    Task<RepositorySnapshot> GetSnapshotAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a ChangedFile; GetHunksAsync splits the same file's diff into reviewable hunks.
    /// </summary>
    Task<string> GetDiffAsync(
        string repositoryPath,
        ChangedFile file,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the reviewable hunks of the file's diff.
    /// </summary>
    Task<IReadOnlyList<DiffHunk>> GetHunksAsync(
        string repositoryPath,
        ChangedFile file,
        CancellationToken cancellationToken = default);
    Task StageAsync(string repositoryPath, string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Each single-path stage or unstage method has a Many variant that takes a list of paths.
    /// </summary>
    Task StageManyAsync(string repositoryPath, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default);
    Task UnstageAsync(string repositoryPath, string filePath, CancellationToken cancellationToken = default);
    Task UnstageManyAsync(string repositoryPath, IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the ChangedFile, not a path, unlike StageAsync and UnstageAsync.
    /// </summary>
    Task DiscardAsync(string repositoryPath, ChangedFile file, CancellationToken cancellationToken = default);
    /// <summary>
    /// directory tells whether filePath is ignored as a directory.
    /// </summary>
    Task IgnoreAsync(
        string repositoryPath,
        string filePath,
        bool directory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stages exactly one reviewed hunk.
    /// </summary>
    Task StageHunkAsync(
        string repositoryPath,
        DiffHunk hunk,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unstages exactly one reviewed hunk.
    /// </summary>
    Task UnstageHunkAsync(
        string repositoryPath,
        DiffHunk hunk,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stages exactly the selected lines of one hunk.
    /// </summary>
    Task StageLinesAsync(
        string repositoryPath,
        DiffHunk hunk,
        IReadOnlySet<int> selectedLineIndices,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unstages exactly the selected lines of one staged hunk.
    /// </summary>
    Task UnstageLinesAsync(
        string repositoryPath,
        DiffHunk hunk,
        IReadOnlySet<int> selectedLineIndices,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Commits the staged changes.
    /// </summary>
    Task CommitAsync(
        string repositoryPath,
        string message,
        CancellationToken cancellationToken = default);
}
