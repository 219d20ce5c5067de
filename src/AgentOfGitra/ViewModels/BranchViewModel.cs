using System.Linq;

using AgentOfGitra.Models;

namespace AgentOfGitra.ViewModels;

/// <summary>
/// View model for a single git branch.
/// </summary>
/// <param name="model">The underlying branch model.</param>
public sealed class BranchViewModel(BranchInfo model) : ViewModelBase
{
    /// <summary>Gets the underlying branch model.</summary>
    public BranchInfo Model { get; } = model;

    /// <summary>Gets the branch name.</summary>
    public string Name => Model.Name;

    /// <summary>Gets a value indicating whether this branch is currently checked out.</summary>
    public bool IsCurrent => Model.IsCurrent;

    /// <summary>Gets the upstream tracking branch name.</summary>
    public string? Upstream => Model.Upstream;

    /// <summary>Gets a value indicating whether the configured remote branch can be deleted.</summary>
    public bool CanDeleteRemote => !Model.UpstreamGone &&
        !string.IsNullOrEmpty(Model.RemoteName) &&
        Model.RemoteName != "." &&
        Model.RemoteRef?.StartsWith("refs/heads/", StringComparison.Ordinal) == true &&
        Model.UpstreamHash is { Length: 40 or 64 } hash &&
        hash.All(Uri.IsHexDigit);

    /// <summary>Gets a value indicating whether this branch has no known upstream.</summary>
    public bool IsUntracked => Upstream == null || Model.UpstreamGone;

    /// <summary>Gets a hint describing whether the upstream reference may be stale.</summary>
    public string TrackingHint => Upstream == null
        ? "No upstream branch configured"
        : Model.UpstreamGone
            ? $"Upstream {Upstream} is missing locally; fetch with prune to update remote state"
            : $"Upstream: {Upstream} (based on locally known refs)";

    /// <summary>Gets the formatted tracking summary.</summary>
    public string TrackingSummary => string.Join(" ", new[]
    {
        Model.Behind > 0 ? $"↓{Model.Behind}" : null,
        Model.Ahead > 0 ? $"↑{Model.Ahead}" : null,
    }.Where(value => value != null));

}
