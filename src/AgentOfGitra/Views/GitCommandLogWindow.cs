/*
 * Builds, in code, a window listing the git command log, with each row giving start time,
 * repository, status and duration, then the command text and any error summary.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using AgentOfGitra.Models;

namespace AgentOfGitra.Views;

/// <summary>Lists the git commands the program ran (MainWindowViewModel.CommandLog), newest first.</summary>
public sealed class GitCommandLogWindow : Window
{
    public GitCommandLogWindow()
    {
        Title = "Git command log";
        Width = 900;
        Height = 520;
        Background = Brush.Parse("#080E0D");
        // ItemsSource binds to CommandLog on the window's DataContext, so whoever opens the window
        // must set a DataContext that exposes it; each entry is drawn by the template below.
        var list = new ListBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("CommandLog"),
            ItemTemplate = new FuncDataTemplate<GitCommandLogEntry>((entry, _) => new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new StackPanel
                    {
                        // Header row with the secondary fields in a muted colour; below it the
                        // command line wraps and is selectable, and the error line is hidden when
                        // the summary is null or empty.
                        Orientation = Orientation.Horizontal, Spacing = 10,
                        Children =
                        {
                            new TextBlock { Text = entry?.StartedAtText, Foreground = Brush.Parse("#91A9A0") },
                            new TextBlock { Text = entry?.RepositoryName, Foreground = Brush.Parse("#91A9A0") },
                            new TextBlock { Text = entry?.StatusText },
                            new TextBlock { Text = entry?.DurationText, Foreground = Brush.Parse("#91A9A0") }
                        }
                    },
                    new SelectableTextBlock { Text = entry?.CommandText, FontFamily = FontFamily.Parse("Consolas"), TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = entry?.ErrorSummary, Foreground = Brush.Parse("#FF8F80"), IsVisible = !string.IsNullOrEmpty(entry?.ErrorSummary) }
                }
            })
        };
        // The padded border wraps the list as the window's only content.
        Content = new Border { Padding = new Thickness(12), Child = list };
    }
}
