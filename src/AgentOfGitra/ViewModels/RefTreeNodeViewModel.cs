/*
 * Builds a tree of nodes from slash-separated ref names such as origin/feature/x. Each path
 * segment becomes a node, and the branch is attached to the node for the last segment of each
 * name. The display properties read through to that branch and fall back to neutral values on pure
 * folder nodes. Build can restore saved expansion states, keyed by each node's full path.
 */
using System.Collections.ObjectModel;

namespace AgentOfGitra.ViewModels;

public sealed class RefTreeNodeViewModel : ViewModelBase
{
    public string Name { get; }
    public string FullName { get; }
    public bool IsReference { get; private set; }
    public bool IsRemote { get; internal set; }

    private bool _isExpanded = true;
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

    public BranchViewModel? Branch { get; internal set; }

    public bool IsCurrent => Branch?.IsCurrent ?? false;
    /// <summary>
    /// Untracked branches draw at 55% opacity, while folders and other branches stay fully opaque.
    /// </summary>
    public double BranchOpacity => Branch?.IsUntracked == true ? 0.55 : 1.0;
    public string TrackingHint => Branch?.TrackingHint ?? string.Empty;
    public string TrackingSummary => Branch?.TrackingSummary ?? string.Empty;

    public ObservableCollection<RefTreeNodeViewModel> Children { get; } = new();

    public RefTreeNodeViewModel(string name, string fullName)
    {
        Name = name;
        FullName = fullName;
    }

    public static IReadOnlyList<RefTreeNodeViewModel> Build(
        IEnumerable<(string Name, BranchViewModel Branch)> refs,
        IReadOnlyDictionary<string, bool>? expansion = null)
    {
        var roots = new ObservableCollection<RefTreeNodeViewModel>();
        // Nodes are only ever appended, so sorting first fixes sibling order case-insensitively.
        foreach (var (name, branch) in refs.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Empty segments are dropped, so "a//b" and "/a/b" both give a, then b, and an empty
            // name adds no node.
            var parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var nodes = roots;
            var fullName = string.Empty;
            for (var i = 0; i < parts.Length; i++)
            {
                fullName = fullName.Length == 0 ? parts[i] : fullName + "/" + parts[i];
                // The match is case-sensitive, so "Main" and "main" become separate siblings.
                var node = nodes.FirstOrDefault(item => item.Name == parts[i]);
                if (node is null)
                {
                    node = new RefTreeNodeViewModel(parts[i], fullName);
                    // Paths missing from the dictionary keep the default expanded state.
                    if (expansion is not null && expansion.TryGetValue(fullName, out var expanded))
                        node.IsExpanded = expanded;
                    nodes.Add(node);
                }
                // If one name is a prefix of another, as with a and a/b, node a is both a
                // reference and a folder.
                if (i == parts.Length - 1)
                {
                    node.Branch = branch;
                    node.IsReference = true;
                }
                nodes = node.Children;
            }
        }
        return roots;
    }
}
