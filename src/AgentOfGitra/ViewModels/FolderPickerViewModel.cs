/*
 * Builds the picker's top-level roots: one lazily loaded node per ready drive, then one per WSL
 * distribution, and exposes the selected node's path and whether it can be confirmed. Changing
 * SelectedNode also raises change notifications for CanConfirm and SelectedPath.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentOfGitra.ViewModels;

public sealed partial class FolderPickerViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm), nameof(SelectedPath))]
    private FolderNodeViewModel? selectedNode;

    /// <summary>
    /// False with no selection and for nodes with an empty path, such as the loading placeholder
    /// child.
    /// </summary>
    public bool CanConfirm => !string.IsNullOrEmpty(SelectedNode?.FullPath);

    public string SelectedPath => SelectedNode?.FullPath ?? string.Empty;

    public ObservableCollection<FolderNodeViewModel> Roots { get; } = [];

    [ObservableProperty]
    private string wslNotice = string.Empty;

    public FolderPickerViewModel(IReadOnlyList<string> wslDistributions)
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (!drive.IsReady)
            {
                continue;
            }

            string label;
            // Reading the volume label can throw, and a failure just shows the bare root.
            try
            {
                label = drive.VolumeLabel;
            }
            catch
            {
                label = string.Empty;
            }

            // "C:\" displays as "C:"; a root made only of separators, such as "/", would trim to
            // empty, so the untrimmed name is kept. The node itself always gets the full root
            // path.
            var root = drive.RootDirectory.FullName.TrimEnd('\\', '/');
            if (root.Length == 0)
            {
                root = drive.RootDirectory.FullName;
            }
            var display = string.IsNullOrWhiteSpace(label) ? root : $"{label} ({root})";
            Roots.Add(new FolderNodeViewModel(display, drive.RootDirectory.FullName));
        }

        AddWslDistributions(wslDistributions);
    }

    /// <summary>Adds \\wsl.localhost\DistroName roots, skipping ones already in the tree.</summary>
    public void AddWslDistributions(IEnumerable<string> distributions)
    {
        foreach (var distro in distributions)
        {
            var path = @"\\wsl.localhost\" + distro + @"\";
            // Compared ignoring case, so a distribution listed twice adds only one root.
            var already = Roots.Any(root => string.Equals(root.FullPath, path, StringComparison.OrdinalIgnoreCase));
            if (!already)
            {
                Roots.Add(new FolderNodeViewModel($"WSL: {distro}", path));
            }
        }
    }
}
