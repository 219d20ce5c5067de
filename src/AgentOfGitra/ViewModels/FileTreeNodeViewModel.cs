using System.Collections.ObjectModel;
using AgentOfGitra.Models;

namespace AgentOfGitra.ViewModels;

/// <summary>
/// A single node in the folder tree over the changed files: either
/// a directory (null <see cref="File"/>) or a leaf for one concrete change.
/// </summary>
public sealed class FileTreeNodeViewModel : ViewModelBase
{
    private bool _isExpanded;

    public string Name { get; }

    public string Path { get; }

    public ChangedFileViewModel? File { get; }

    /// <summary>
    /// Whether a node is a directory depends only on File being null, so a leaf must always be
    /// built with a file.
    /// </summary>
    public bool IsDirectory => File is null;

    /// <summary>The leaf's file status letter; empty for directories.</summary>
    public string Status => File?.Status ?? string.Empty;

    /// <summary>
    /// The leaf's <see cref="ChangedFileViewModel.UnstagedVisual"/>; null for directories.
    /// </summary>
    public FileStatusVisual? StatusVisual => File?.UnstagedVisual;

    /// <summary>
    /// SetProperty raises change notification only when the value actually changes, so a bound tree
    /// view and code can both toggle expansion.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    /// <summary>
    /// Filled by whoever builds the tree; nothing here keeps children off a leaf.
    /// </summary>
    public ObservableCollection<FileTreeNodeViewModel> Children { get; } = [];

    public FileTreeNodeViewModel(string name, string path, ChangedFileViewModel? file = null)
    {
        Name = name;
        Path = path;
        File = file;
    }
}
