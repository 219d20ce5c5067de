using AgentOfGitra.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentOfGitra.ViewModels;

/// <summary>
/// A single row in the diff pane: content, a leading +/-/space marker, and
/// optional before/after line numbers.
/// </summary>
public sealed class DiffLineViewModel : ViewModelBase
{
    /// <summary>
    /// Content, Kind and PrefixText pass straight through to this model; only the line numbers are
    /// held on the view model itself.
    /// </summary>
    public DiffLine Model { get; }

    public string Content => Model.Content;

    public DiffLineKind Kind => Model.Kind;

    public string PrefixText => Model.PrefixText;

    /// <summary>
    /// Null when the caller supplies no number for that side; the two sides are set independently.
    /// </summary>
    public int? OldLineNumber { get; }

    public int? NewLineNumber { get; }

    public DiffLineViewModel(DiffLine model, int? oldLineNumber = null, int? newLineNumber = null)
    {
        Model = model;
        OldLineNumber = oldLineNumber;
        NewLineNumber = newLineNumber;
    }
}
