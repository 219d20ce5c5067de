using AgentOfGitra.Models;

using Avalonia.Media;

namespace AgentOfGitra.ViewModels;

/// <summary>
/// View model for a changed file in the repository.
/// </summary>
/// <param name="model">The underlying changed file model.</param>
public sealed class ChangedFileViewModel(ChangedFile model) : ViewModelBase
{
    /// <summary>Gets the underlying changed file model.</summary>
    public ChangedFile Model { get; } = model;

    /// <summary>Gets the file path.</summary>
    public string Path => Model.Path;

    /// <summary>Gets the formatted status string.</summary>
    public string Status => Model.Status.Display;

    /// <summary>Gets a value indicating whether the file is untracked.</summary>
    public bool IsUntracked => Model.IsUntracked;

    /// <summary>Gets a value indicating whether the file has unresolved Git conflict markers.</summary>
    public bool IsConflict => Model.IsConflict;

    /// <summary>Gets a value indicating whether the file can be staged.</summary>
    public bool CanStage => Model.IsUntracked || Model.Status.HasUnstagedChanges;

    /// <summary>Gets a value indicating whether the file can be unstaged.</summary>
    public bool CanUnstage => !Model.IsConflict && !Model.IsUntracked && Model.Status.HasStagedChanges;

    /// <summary>Gets the visual description of staged changes.</summary>
    public FileStatusVisual StagedVisual => FileStatusVisual.FromStatus(Model.IsConflict ? 'U' : Model.Status.Index);

    /// <summary>Gets the visual description of unstaged changes.</summary>
    public FileStatusVisual UnstagedVisual => FileStatusVisual.FromStatus(Model.IsConflict
        ? 'U'
        : Model.IsUntracked
            ? '?'
            : Model.Status.Worktree);

}

/// <summary>
/// Visual representation of a file status (symbol and color).
/// </summary>
/// <param name="Symbol">The status symbol.</param>
/// <param name="Color">The color brush for the status.</param>
/// <param name="Description">The status description.</param>
public sealed record FileStatusVisual(string Symbol, IBrush Color, string Description)
{
    /// <summary>
    /// Creates a visual representation from a status character.
    /// </summary>
    /// <param name="status">The status character from Git.</param>
    /// <returns>The visual representation.</returns>
    public static FileStatusVisual FromStatus(char status) => status switch
    {
        '?' or 'A' => new FileStatusVisual("+", Brushes.MediumSpringGreen, "Created / untracked"),
        'D' => new FileStatusVisual("−", Brushes.IndianRed, "Deleted"),
        'R' or 'C' => new FileStatusVisual("↗", Brushes.Orchid, status == 'R' ? "Renamed / moved" : "Copied"),
        'U' => new FileStatusVisual("!", Brushes.OrangeRed, "Conflict"),
        _ => new FileStatusVisual("~", Brushes.Gold, "Modified"),
    };
}
