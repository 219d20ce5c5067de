/*
 * Three factories build per-row visual trees for branch lists; each returns a template whose
 * function makes a new Grid every time a row is realised. A row shows a small dot bound to
 * IsCurrent and a trimmed name, and it reads all its data through bindings on the row's
 * DataContext rather than from the template arguments. The local variant adds a dimmable name with
 * a tooltip and a right-hand tracking summary. The remote variant makes the whole row hit-testable
 * and sends double-taps to OnRemoteBranchDoubleTapped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace AgentOfGitra.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>Row template for local branches: current-branch dot, name, and behind/ahead counts.</summary>
        private IDataTemplate CreateLocalBranchItemTemplate()
        {
            // The item and name-scope arguments are ignored, so every binding path below must
            // exist on whatever object the list assigns as the row's DataContext.
            return new FuncDataTemplate<object>((_, _) =>
            {
                // The column spec gives the dot a fixed 14 px, the name the remaining space, and
                // the summary an Auto column as wide as its text. Because the dot column is fixed,
                // names stay aligned whether or not a dot is visible.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("14,*,Auto"),
                    MinHeight = 22
                };

                var marker = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = new ImmutableSolidColorBrush(0xFFB9E600),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // When IsCurrent is false the dot is hidden, but column 0 keeps its 14 px, so the
                // row layout does not shift.
                marker.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
                ToolTip.SetTip(marker, "Current branch");
                grid.Children.Add(marker);

                var name = new TextBlock
                {
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(name, 1);
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                // Opacity and tooltip follow the item's BranchOpacity and TrackingHint values, so
                // the item controls how the name is dimmed and what hint it shows.
                name.Bind(Visual.OpacityProperty, new Binding("BranchOpacity"));
                name.Bind(ToolTip.TipProperty, new Binding("TrackingHint"));
                grid.Children.Add(name);

                var aheadBehind = new TextBlock
                {
                    Margin = new Thickness(8, 0, 4, 0),
                    Foreground = new ImmutableSolidColorBrush(0xFFB9E600),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(aheadBehind, 2);
                // As the summary text grows, the Auto column widens and the star column narrows,
                // and a long name is then cut with an ellipsis.
                aheadBehind.Bind(TextBlock.TextProperty, new Binding("TrackingSummary"));
                ToolTip.SetTip(aheadBehind, "Behind ↓ / ahead ↑ relative to locally known upstream");
                grid.Children.Add(aheadBehind);

                return grid;
            });
        }

        /// <summary>Row template for remote branches; a double-tap on the row is forwarded to the window.</summary>
        private IDataTemplate CreateRemoteBranchItemTemplate()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                // Without the transparent background, only the dot and the text would take pointer
                // input. With it, a double-tap on blank space in the row still reaches the grid.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("14,*"),
                    MinHeight = 22,
                    Background = Brushes.Transparent
                };
                // Direct covers taps raised on the grid itself, and Bubble catches taps that start
                // on the dot or the name and travel up to the grid.
                grid.AddHandler(InputElement.DoubleTappedEvent,
                    new EventHandler<TappedEventArgs>(OnRemoteBranchDoubleTapped),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);

                var marker = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = new ImmutableSolidColorBrush(0xFFB9E600),
                    VerticalAlignment = VerticalAlignment.Center
                };
                marker.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
                ToolTip.SetTip(marker, "Current branch");
                grid.Children.Add(marker);

                var name = new TextBlock
                {
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(name, 1);
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                grid.Children.Add(name);

                return grid;
            });
        }

        /// <summary>Plain branch row: current-branch dot and name.</summary>
        private IDataTemplate CreatePlainBranchItemTemplate()
        {
            // This template is the remote layout without the background and the double-tap
            // handler, so its rows only display the branch.
            return new FuncDataTemplate<object>((_, _) =>
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("14,*"),
                    MinHeight = 22
                };

                var marker = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = new ImmutableSolidColorBrush(0xFFB9E600),
                    VerticalAlignment = VerticalAlignment.Center
                };
                marker.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
                ToolTip.SetTip(marker, "Current branch");
                grid.Children.Add(marker);

                var name = new TextBlock
                {
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(name, 1);
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                grid.Children.Add(name);

                return grid;
            });
        }
    }
}
