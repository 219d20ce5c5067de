using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentOfGitra.ViewModels;

/// <summary>
/// A node in the folder picker's lazy tree: its subfolders load on first expand
/// rather than walking the whole filesystem up front. Files aren't shown — this
/// is for choosing a folder, not browsing one.
/// </summary>
public sealed partial class FolderNodeViewModel : ViewModelBase
{
    /// <summary>Placeholder child so the expander arrow appears before a folder has been loaded.</summary>
    private static readonly FolderNodeViewModel LoadingNode = new("...", string.Empty, canHaveChildren: false);

    private bool _childrenLoaded;

    [ObservableProperty]
    private bool isExpanded;

    public string Name { get; }

    public string FullPath { get; }

    public ObservableCollection<FolderNodeViewModel> Children { get; } = [];

    public FolderNodeViewModel(string name, string fullPath, bool canHaveChildren = true)
    {
        Name = name;
        FullPath = fullPath;
        if (canHaveChildren)
        {
            // One shared placeholder instance is used for every unloaded folder; it is cleared out
            // when the real children load.
            Children.Add(LoadingNode);
        }
    }

    partial void OnIsExpandedChanged(bool value)
    {
        if (value && !_childrenLoaded)
        {
            // Fire-and-forget is acceptable here because directory-listing failures are caught
            // inside the load.
            _ = LoadChildrenAsync();
        }
    }

    private async Task LoadChildrenAsync()
    {
        // Set before the await so a collapse and re-expand during the load can't start a second
        // one; a failed load is also never retried.
        _childrenLoaded = true;
        string[] subFolders;
        try
        {
            // Runs off the calling thread because listing a slow or network folder can block.
            subFolders = await Task.Run(() => System.IO.Directory.GetDirectories(FullPath));
        }
        catch
        {
            // Unreadable folders (permissions, mid-change) just end up with no children.
            Children.Clear();
            return;
        }

        var nodes = subFolders
            .Select(dir => (Name: System.IO.Path.GetFileName(dir), Path: dir))
            .Where(x => x.Name.Length > 0)
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => new FolderNodeViewModel(x.Name, x.Path))
            .ToList();
        // Clearing also removes the loading placeholder.
        Children.Clear();
        foreach (var node in nodes)
        {
            Children.Add(node);
        }
    }
}
