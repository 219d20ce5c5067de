/*
 * Workspaces group repository paths; the store tracks them and the active id.
 */
using System.Collections.Generic;

namespace AgentOfGitra.Models;

public sealed record WorkspaceEntry(
    string Id,
    string Name,
    List<string> RepositoryPaths)
{
    /// <summary>
    /// Settable, unlike the positional members.
    /// </summary>
    public string? ActiveRepositoryPath { get; set; }
}

public sealed record WorkspaceStore(
    List<WorkspaceEntry> Workspaces,
    string? ActiveWorkspaceId);
