/*
 * Pairs a repository with workspace names and builds a space-joined search string from its name,
 * path, group, tags and workspaces.
 */
namespace AgentOfGitra.ViewModels;

public sealed record RepositorySearchResult(
    RepositoryViewModel Repository,
    IReadOnlyList<string> Workspaces)
{
    public string SearchText => string.Join(" ",
        new[] { Repository.Name, Repository.Path, Repository.Entry.Group ?? string.Empty }
            .Concat(Repository.Entry.Tags ?? [])
            .Concat(Workspaces));

    /// <summary>
    /// With no workspaces, only the path is shown.
    /// </summary>
    public string Description => Workspaces.Count is 0
        ? Repository.Path
        : Repository.Path + "  ·  " + string.Join(", ", Workspaces);

    public string Title => (Repository.IsFavorite ? "★  " : "☆  ") + Repository.Name;
}
