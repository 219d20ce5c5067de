using AgentOfGitra.Models;

namespace AgentOfGitra.ViewModels;

/// <summary>
/// View model for a file changed in a specific commit.
/// </summary>
/// <param name="model">The underlying commit file model.</param>
public sealed class CommitFileViewModel(CommitFile model) : ViewModelBase
{
    /// <summary>Gets the underlying commit file model.</summary>
    public CommitFile Model { get; } = model;

    /// <summary>Gets the file path.</summary>
    public string Path => Model.Path;

    /// <summary>Gets the status string (A, D, M, etc.).</summary>
    public string Status => Model.Status;
}
