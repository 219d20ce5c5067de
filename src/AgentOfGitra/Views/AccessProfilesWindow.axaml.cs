/*
 * Window code-behind that picks one SSH private key file and passes its local path to the bound
 * view model.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public partial class AccessProfilesWindow : Window
{
    public AccessProfilesWindow()
    {
        InitializeComponent();
    }

    private async void BrowseSshKey(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Select SSH private key",
            AllowMultiple = false
        });
        // A cancelled picker returns no files, so the path becomes null and the command is
        // skipped.
        var path = files.FirstOrDefault()?.Path.LocalPath;
        if (!string.IsNullOrEmpty(path) && DataContext is AccessProfilesViewModel vm)
            vm.SetSshKeyPathCommand.Execute(path);
    }

    private void CloseWindow(object? sender, RoutedEventArgs e) { Close(); }
}
