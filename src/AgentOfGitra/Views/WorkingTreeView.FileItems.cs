/*
 * Builds, in code, the row controls that show files in the working-tree view: one for a flat list
 * and one for a tree. Each row is a two-column grid, with a narrow status column and a wide column
 * for the file text. The status glyph, its color and its tooltip come from bindings on the row's
 * data context. Both rows send context-menu requests to FileContextRequested.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using AgentOfGitra.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Layout;

namespace AgentOfGitra.Views
{
    public partial class WorkingTreeView : UserControl
    {
        /// <summary>
        /// The visual argument is a binding path prefix, so one builder can show whichever status
        /// object the caller names; with visual set to X, the glyph binds to X.Symbol, X.Color and
        /// X.Description.
        /// </summary>
        private Control BuildFileListItem(string visual)
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("20,*"),
                MinHeight = 22
            };
            // Handling both Direct and Bubble runs FileContextRequested whether the request is
            // raised on the grid itself or bubbles up from one of its text blocks.
            row.AddHandler(ContextRequestedEvent, FileContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var status = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            status.Bind(TextBlock.TextProperty, new Binding(visual + ".Symbol"));
            status.Bind(TextBlock.ForegroundProperty, new Binding(visual + ".Color"));
            status.Bind(ToolTip.TipProperty, new Binding(visual + ".Description"));
            row.Children.Add(status);

            var path = new TextBlock
            {
                Margin = new Thickness(4, 0, 0, 0),
                FontSize = 11,
                Foreground = Brush.Parse("#DCE9E2"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is the star column, so the path gets the remaining width and is cut with an
            // ellipsis when it does not fit.
            Grid.SetColumn(path, 1);
            path.Bind(TextBlock.TextProperty, new Binding("Path"));
            row.Children.Add(path);

            return row;
        }

        /// <summary>
        /// The tree rows bind a fixed StatusVisual path and also serve directory nodes.
        /// </summary>
        private Control BuildFileTreeItem()
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("20,*"),
                MinHeight = 22
            };
            row.AddHandler(ContextRequestedEvent, FileContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var status = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            status.Bind(TextBlock.TextProperty, new Binding("StatusVisual.Symbol"));
            status.Bind(TextBlock.ForegroundProperty, new Binding("StatusVisual.Color"));
            status.Bind(ToolTip.TipProperty, new Binding("StatusVisual.Description"));
            // The "!" prefix negates IsDirectory, so the glyph shows only for files; the folder
            // icon below uses the opposite test in the same column, so only one of them fills the
            // 20-pixel cell.
            status.Bind(Visual.IsVisibleProperty, new Binding("!IsDirectory"));
            row.Children.Add(status);

            var folderIcon = new PathIcon
            {
                Data = Geometry.Parse("M 1,3 L 6,3 L 8,5 L 15,5 L 15,13 L 1,13 Z"),
                Width = 14,
                Height = 14,
                Foreground = Brush.Parse("#91A9A0"),
                VerticalAlignment = VerticalAlignment.Center
            };
            folderIcon.Bind(Visual.IsVisibleProperty, new Binding("IsDirectory"));
            row.Children.Add(folderIcon);

            var name = new TextBlock
            {
                FontSize = 11,
                Foreground = Brush.Parse("#DCE9E2"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            row.Children.Add(name);

            return row;
        }
    }
}
