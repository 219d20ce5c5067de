namespace AgentOfGitra.Services;

/// <summary>
/// Builds the services the program runs on.
/// </summary>
public static class RepositoryServiceComposition
{
    public static RepositoryWorkspaceService CreateWorkspace(IGitCliRunner git) => new(git);
}
