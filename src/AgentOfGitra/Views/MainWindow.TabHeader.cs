/*
 * Builds the header shown on a repository tab: a four-column grid holding an optional branch icon,
 * the branch name, a row of status glyphs and a close button. Every value comes from a binding
 * with a relative path, so it is resolved against whatever data context the header inherits, and
 * nothing here keeps state. Clicks on the close button are routed to CloseRepositoryTab.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace AgentOfGitra.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates a fresh control tree on each call and keeps no reference to it, so the caller
        /// owns the returned grid.
        /// </summary>
        private Control BuildRepositoryTabHeader()
        {
            // Columns are icon (Auto), name (Star), indicators (Auto) and close button (Auto).
            // Only the Star column gives up space, so the name column shrinks or grows while the
            // grid width stays between 100 and 310.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                MinWidth = 100.0,
                MaxWidth = 310.0,
                ColumnSpacing = 5.0
            };

            var branchIcon = new Image
            {
                Width = 18.0,
                Height = 18.0
            };
            branchIcon.Bind(Image.SourceProperty, new Binding("CustomBranchIcon"));
            // The icon shows only when CustomBranchIcon is non-null, so tabs without a custom icon
            // show no image.
            branchIcon.Bind(IsVisibleProperty, new Binding("CustomBranchIcon") { Converter = ObjectConverters.IsNotNull });
            grid.Children.Add(branchIcon);

            // The 170 cap and character ellipsis keep a long branch name from pushing the
            // indicators and close button out of the 310-wide header.
            var branchTextBlock = new TextBlock
            {
                MaxWidth = 170.0,
                FontSize = 12.0,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFFF2F7F3),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(branchTextBlock, 1);
            branchTextBlock.Bind(TextBlock.TextProperty, new Binding("BranchName"));
            grid.Children.Add(branchTextBlock);

            // Indicators sit side by side, 4 apart, in column 2, and each one's visibility is
            // bound to its own flag.
            var sections = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(sections, 2);
            grid.Children.Add(sections);

            var dirtyIndicator = new TextBlock
            {
                Text = "●",
                Foreground = new ImmutableSolidColorBrush(0xFFB9E600),
                FontSize = 11.0
            };
            // The glyph text is fixed, so only this flag decides whether the dot appears.
            dirtyIndicator.Bind(IsVisibleProperty, new Binding("HasUncommittedChanges"));
            ToolTip.SetTip(dirtyIndicator, "Uncommitted changes");
            sections.Children.Add(dirtyIndicator);

            var behindIndicator = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF70C7F0),
                FontSize = 11.0
            };
            // With BehindCount 3 the text reads "↓3". Visibility comes from HasBehind, not from
            // the count itself.
            behindIndicator.Bind(TextBlock.TextProperty, new Binding("BehindCount") { StringFormat = "↓{0}" });
            behindIndicator.Bind(IsVisibleProperty, new Binding("HasBehind"));
            ToolTip.SetTip(behindIndicator, "Commits behind locally known upstream");
            sections.Children.Add(behindIndicator);

            var aheadIndicator = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF70C7F0),
                FontSize = 11.0
            };
            // Mirrors the behind indicator: AheadCount 2 shows "↑2", and HasAhead alone controls
            // visibility.
            aheadIndicator.Bind(TextBlock.TextProperty, new Binding("AheadCount") { StringFormat = "↑{0}" });
            aheadIndicator.Bind(IsVisibleProperty, new Binding("HasAhead"));
            ToolTip.SetTip(aheadIndicator, "Commits ahead of locally known upstream");
            sections.Children.Add(aheadIndicator);

            var conflictIndicator = new TextBlock
            {
                Text = "⚠",
                Foreground = new ImmutableSolidColorBrush(0xFFFFBA49),
                FontSize = 12.0
            };
            conflictIndicator.Bind(IsVisibleProperty, new Binding("HasConflicts"));
            ToolTip.SetTip(conflictIndicator, "Merge conflicts");
            sections.Children.Add(conflictIndicator);

            var operationIndicator = new TextBlock
            {
                Text = "⏳",
                Foreground = new ImmutableSolidColorBrush(0xFFDCE9E2),
                FontSize = 11.0
            };
            operationIndicator.Bind(IsVisibleProperty, new Binding("IsOperationActive"));
            ToolTip.SetTip(operationIndicator, "Operation in progress");
            sections.Children.Add(operationIndicator);

            var ioErrorIndicator = new TextBlock
            {
                Text = "✖",
                Foreground = new ImmutableSolidColorBrush(0xFFFF8F80),
                FontSize = 11.0
            };
            ioErrorIndicator.Bind(IsVisibleProperty, new Binding("HasIoError"));
            // Unlike the other indicators, the tooltip is bound, so it shows the current
            // IoErrorMessage rather than fixed text.
            ioErrorIndicator.Bind(ToolTip.TipProperty, new Binding("IoErrorMessage"));
            sections.Children.Add(ioErrorIndicator);

            // Zero minimum size, padding and border, with a transparent background, keep the
            // button at exactly 20 by 20 and let the icon alone show.
            var closeTabButton = new Button
            {
                Width = 20.0,
                Height = 20.0,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 0.0,
                MinHeight = 0.0,
                Padding = new Avalonia.Thickness(0.0),
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0.0),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(closeTabButton, 3);
            // AddHandler registers CloseRepositoryTab for clicks routed both directly and by
            // bubbling.
            closeTabButton.AddHandler(Button.ClickEvent, CloseRepositoryTab, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ToolTip.SetTip(closeTabButton, "Remove repository from workspace");
            // The button's content is only an icon, so this name supplies the label assistive
            // tools read.
            AutomationProperties.SetName(closeTabButton, "Close repository tab");

            var closeIcon = new PathIcon
            {
                Width = 10.0,
                Height = 10.0,
                Foreground = new ImmutableSolidColorBrush(0xFFDCE9E2),
                Data = Geometry.Parse("M3,1.5 L8,6.5 L13,1.5 L14.5,3 L9.5,8 L14.5,13 L13,14.5 L8,9.5 L3,14.5 L1.5,13 L6.5,8 L1.5,3 Z")
            };
            closeTabButton.Content = closeIcon;
            grid.Children.Add(closeTabButton);

            return grid;
        }
    }
}
