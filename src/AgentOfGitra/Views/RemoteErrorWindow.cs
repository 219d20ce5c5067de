using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AgentOfGitra.Views;

/// <summary>Tells that a remote operation failed for a reason to fix in the repository settings; closes with true to open them.</summary>
public sealed class RemoteErrorWindow : Window
{
    public RemoteErrorWindow(string title, string repositoryName, string message)
    {
        Title = title;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#080E0D");
        var settings = new Button { Content = "Open repository settings", Classes = { "primary" } };
        var close = new Button { Content = "Close" };
        settings.Click += (_, _) => Close(true);
        close.Click += (_, _) => Close(false);
        Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 12,
            Children =
            {
                new TextBlock { Text = $"{title}: {repositoryName}", FontSize = 16, FontWeight = FontWeight.SemiBold },
                new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#FF8F80") },
                new TextBlock { Text = "Check the remote URL and the access profile in the repository settings.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#91A9A0") },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { close, settings } }
            }
        };
    }
}
