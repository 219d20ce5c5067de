/*
 * Code-behind for a window where the user picks or clears an image path for the
 * RepositoryViewModel held in DataContext. Both the browse and reset handlers go through that view
 * model's SetIconPath.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public partial class RepositorySettingsWindow : Window
{
    public RepositorySettingsWindow()
    {
        InitializeComponent();
    }

    private void CloseWindow(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void BrowseIcon(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose repository icon",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images")
                {
                    Patterns = new[] { "*.png", "*.ico", "*.svg", "*.jpg", "*.jpeg" }
                }
            }
        });
        // Takes the first picked file. The path stays null when the picker is cancelled or the
        // file has no local path, so nothing is set.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        // If DataContext is not a RepositoryViewModel, the chosen path is dropped.
        if (path is not null && DataContext is RepositoryViewModel repo)
        {
            repo.SetIconPath(path);
        }
    }

    private void ResetIcon(object? sender, RoutedEventArgs e)
    {
        if (DataContext is RepositoryViewModel repo)
        {
            // Passes null to the same setter the browse handler uses.
            repo.SetIconPath(null);
        }
    }
}
