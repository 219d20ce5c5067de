/*
 * Builds the whole history screen in code: a header with search, status text and a collapsible row
 * of history actions, and below it a commit list split from a commit detail panel. Nearly every
 * control takes its text, visibility, enabled state or command from a binding path, and these
 * paths resolve against the DataContext this view inherits. The view model therefore drives what
 * is shown by changing properties, and the view never pushes values itself. List selection,
 * pointer presses and context menu clicks go to handler methods of this class, such as
 * OnHistorySelectionChanged and OnCreateTag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views
{
    public partial class HistoryView : UserControl
    {
        /// <summary>
        /// Creates the control tree and assigns it to Content. A second call would discard the
        /// first tree and build a new one, with new bindings and new event subscriptions on the new
        /// controls.
        /// </summary>
        private void BuildLayout()
        {
            // The Auto row gives the header its natural height, and the star row hands all
            // remaining height to the list and detail area.
            var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Content = rootGrid;

            // Search bar, status texts and history actions
            var headerGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                Margin = new Thickness(4, 4, 4, 4)
            };
            Grid.SetRow(headerGrid, 0);
            rootGrid.Children.Add(headerGrid);

            // The search box stretches, and the four Auto columns size to the buttons and
            // checkbox. A button hidden through IsVisible leaves its Auto column at zero width, so
            // the visible controls stay side by side.
            var searchGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto") };
            headerGrid.Children.Add(searchGrid);

            var searchBox = new TextBox
            {
                Watermark = "Search commits, authors, hashes...",
                Background = new ImmutableSolidColorBrush(0xFF080E0D),
                BorderBrush = new ImmutableSolidColorBrush(0xFF29403A),
                Foreground = new ImmutableSolidColorBrush(0xFFDCE9E2),
                FontSize = 13D
            };
            // TextBox.Text binds two-way by default, so SearchQuery follows every keystroke. A
            // search runs only through SearchCommand, from Enter or the Search button.
            searchBox.Bind(TextBox.TextProperty, new Binding("SearchQuery"));
            var enterBinding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
            // A KeyBinding is not in the visual or logical tree and inherits no DataContext. The
            // binding therefore uses the text box as Source and walks DataContext.SearchCommand
            // from it. A plain "SearchCommand" path would have nothing to resolve against.
            enterBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.SearchCommand") { Source = searchBox });
            searchBox.KeyBindings.Add(enterBinding);
            searchGrid.Children.Add(searchBox);

            var searchButton = new Button
            {
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(8, 4, 8, 4),
                Content = "Search"
            };
            Grid.SetColumn(searchButton, 1);
            // This is the same command that Enter triggers. A bound command also controls the
            // button's enabled state through CanExecute.
            searchButton.Bind(Button.CommandProperty, new Binding("SearchCommand"));
            searchGrid.Children.Add(searchButton);

            var clearButton = new Button
            {
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(14, 8, 14, 8),
                Content = "Clear"
            };
            Grid.SetColumn(clearButton, 2);
            clearButton.Bind(Button.CommandProperty, new Binding("ClearSearchCommand"));
            // Clear is shown only while HasSearchQuery is true. When it is hidden, its column
            // collapses to zero width.
            clearButton.Bind(Visual.IsVisibleProperty, new Binding("HasSearchQuery"));
            searchGrid.Children.Add(clearButton);

            var cancelButton = new Button
            {
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(14, 8, 14, 8),
                Content = "Cancel"
            };
            Grid.SetColumn(cancelButton, 3);
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelOperationCommand"));
            // Cancel is shown only while CanCancelCurrentOperation is true, so the button exists
            // only while something can be cancelled.
            cancelButton.Bind(Visual.IsVisibleProperty, new Binding("CanCancelCurrentOperation"));
            searchGrid.Children.Add(cancelButton);

            var allBranchesBox = new CheckBox
            {
                Margin = new Thickness(12, 0, 0, 0),
                Content = "All branches",
                Foreground = new ImmutableSolidColorBrush(0xFFDCE9E2),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(allBranchesBox, 4);
            // ToggleButton.IsChecked binds two-way by default, so ticking the box writes
            // IncludeAllBranches back to the view model.
            allBranchesBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IncludeAllBranches"));
            searchGrid.Children.Add(allBranchesBox);

            var errorText = new TextBlock
            {
                Margin = new Thickness(0, 5, 0, 0),
                Foreground = new ImmutableSolidColorBrush(0xFF91A9A0),
                FontSize = 12D
            };
            // The operation status and the search summary both sit in header row 1. The summary's
            // 120-unit left margin starts it to the right of where the status text begins, and the
            // open-path button is placed in this same row, right-aligned.
            Grid.SetRow(errorText, 1);
            errorText.Bind(TextBlock.TextProperty, new Binding("OperationStatus"));
            headerGrid.Children.Add(errorText);

            var headerText = new TextBlock
            {
                Margin = new Thickness(120, 5, 0, 0),
                Foreground = new ImmutableSolidColorBrush(0xFF91A9A0),
                FontSize = 12D
            };
            Grid.SetRow(headerText, 1);
            headerText.Bind(TextBlock.TextProperty, new Binding("SearchSummary"));
            headerGrid.Children.Add(headerText);

            // The Auto column lets the expander take only the width its header or open content
            // needs, and the command info panel gets the rest.
            var actionsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(0, 2, 0, 0)
            };
            Grid.SetRow(actionsGrid, 2);
            headerGrid.Children.Add(actionsGrid);

            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6D
            };
            // An Expander starts collapsed, so the history actions stay hidden until the user
            // opens this header.
            var actionsExpander = new Expander
            {
                Header = "History actions",
                Content = actionsPanel
            };
            actionsGrid.Children.Add(actionsExpander);

            // The caption is bound rather than fixed, so the view model can change the button text
            // as the selection changes. Cherry-pick, reset and initialize all follow this pattern.
            var cherryPickButton = new Button { Padding = new Thickness(8, 4, 8, 4) };
            cherryPickButton.Bind(Button.CommandProperty, new Binding("CherryPickCommand"));
            cherryPickButton.Bind(ContentControl.ContentProperty, new Binding("CherryPickButtonText"));
            actionsPanel.Children.Add(cherryPickButton);
            var cherryPickPrompt = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12D };
            cherryPickPrompt.Bind(TextBlock.TextProperty, new Binding("CherryPickPrompt"));
            actionsPanel.Children.Add(cherryPickPrompt);
            // The reset modes come from ResetModes. SelectedItem binds two-way by default, so
            // picking a mode updates SelectedResetMode before ResetCommand runs.
            var resetModeBox = new ComboBox();
            resetModeBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("ResetModes"));
            resetModeBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedResetMode"));
            actionsPanel.Children.Add(resetModeBox);
            var resetButton = new Button { Padding = new Thickness(8, 4, 8, 4) };
            resetButton.Bind(Button.CommandProperty, new Binding("ResetCommand"));
            resetButton.Bind(ContentControl.ContentProperty, new Binding("ResetButtonText"));
            actionsPanel.Children.Add(resetButton);
            var resetPrompt = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12D };
            resetPrompt.Bind(TextBlock.TextProperty, new Binding("ResetPrompt"));
            actionsPanel.Children.Add(resetPrompt);

            // The chosen entry of GitCommands feeds the command info panel through the
            // SelectedGitCommand* properties bound below.
            var gitCommandBox = new ComboBox();
            gitCommandBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("GitCommands"));
            gitCommandBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedGitCommand"));
            actionsPanel.Children.Add(gitCommandBox);

            // This button shares its command and caption with the path-row button and the
            // context-menu item below. All three run InitializeSelectedGitCommand.
            var initializeButton = new Button { Padding = new Thickness(8, 4, 8, 4) };
            initializeButton.Bind(Button.CommandProperty, new Binding("InitializeSelectedGitCommand"));
            initializeButton.Bind(ContentControl.ContentProperty, new Binding("InitializeSelectedGitCommandButtonText"));
            actionsPanel.Children.Add(initializeButton);

            var gitCommandInfoPanel = new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0),
                Spacing = 4D,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(gitCommandInfoPanel, 1);
            actionsGrid.Children.Add(gitCommandInfoPanel);

            var commandDataText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFE3B341),
                FontSize = 12D,
                TextWrapping = TextWrapping.Wrap
            };
            commandDataText.Bind(TextBlock.TextProperty, new Binding("SelectedGitCommandData"));
            // StringConverters.IsNotNullOrEmpty turns the same string into a visibility flag. For
            // example, null or "" gives false and hides the line, while "abc" gives true and shows
            // it.
            commandDataText.Bind(Visual.IsVisibleProperty, new Binding("SelectedGitCommandData") { Converter = StringConverters.IsNotNullOrEmpty });
            gitCommandInfoPanel.Children.Add(commandDataText);

            var commandPathText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFE3B341),
                FontSize = 12D,
                TextWrapping = TextWrapping.Wrap
            };
            commandPathText.Bind(TextBlock.TextProperty, new Binding("SelectedGitCommandPath"));
            commandPathText.Bind(Visual.IsVisibleProperty, new Binding("SelectedGitCommandPath") { Converter = StringConverters.IsNotNullOrEmpty });
            gitCommandInfoPanel.Children.Add(commandPathText);

            var commandPathButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 3, 8, 3)
            };
            commandPathButton.Bind(Button.CommandProperty, new Binding("InitializeSelectedGitCommand"));
            commandPathButton.Bind(ContentControl.ContentProperty, new Binding("InitializeSelectedGitCommandButtonText"));
            // Unlike the expander's initialize button, which is always present, this copy appears
            // only when SelectedGitCommandPath has text.
            commandPathButton.Bind(Visual.IsVisibleProperty, new Binding("SelectedGitCommandPath") { Converter = StringConverters.IsNotNullOrEmpty });
            gitCommandInfoPanel.Children.Add(commandPathButton);

            var commandStatusText = new TextBlock { FontSize = 12D };
            commandStatusText.Bind(TextBlock.TextProperty, new Binding("SelectedGitCommandStatus"));
            // BindClass adds the "error" class while SelectedGitCommandStatusIsError is true and
            // removes it while it is false. The null argument is the optional anchor.
            commandStatusText.BindClass("error", new Binding("SelectedGitCommandStatusIsError"), null);
            commandStatusText.Bind(Visual.IsVisibleProperty, new Binding("SelectedGitCommandStatus") { Converter = StringConverters.IsNotNullOrEmpty });
            // The two styles in the control's own Styles cover the two exclusive cases, class
            // "error" and not "error". Exactly one of them sets the foreground at any time. For
            // example, IsError true adds the class and the first style applies.
            commandStatusText.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("error"))
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFF6B6B)) }
            });
            commandStatusText.Styles.Add(new Style(x => x.OfType<TextBlock>().Not(y => y.Class("error")))
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF6FCF97)) }
            });
            gitCommandInfoPanel.Children.Add(commandStatusText);

            var openPathButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(8, 3, 8, 3)
            };
            // Placing the button in header row 1 puts it on the same line as the status and
            // summary texts, pushed to the right. Its visibility follows SelectedGitCommandData,
            // not the path it opens.
            Grid.SetRow(openPathButton, 1);
            openPathButton.Bind(Button.CommandProperty, new Binding("OpenSelectedGitCommandPathCommand"));
            openPathButton.Bind(ContentControl.ContentProperty, new Binding("SelectedGitCommandOpenText"));
            openPathButton.Bind(Visual.IsVisibleProperty, new Binding("SelectedGitCommandData") { Converter = StringConverters.IsNotNullOrEmpty });
            headerGrid.Children.Add(openPathButton);

            // Commit list and detail panel
            var layoutGrid = new PanelLayoutGrid
            {
                LayoutKey = "history-rows",
                RowDefinitions = new RowDefinitions("*,4,280")
            };
            // The rows give the list all leftover height, a 4-unit strip for the splitter and an
            // initial 280 units for the detail panel. Dragging the splitter in row 1 trades height
            // between rows 0 and 2.
            Grid.SetRow(layoutGrid, 1);
            rootGrid.Children.Add(layoutGrid);

            var listBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF080E0D),
                BorderBrush = new ImmutableSolidColorBrush(0xFF29403A),
                BorderThickness = new Thickness(1, 1, 1, 1)
            };
            layoutGrid.Children.Add(listBorder);

            // A fixed 24-unit row holds the column captions, and the list fills everything below
            // it.
            var listGrid = new Grid { RowDefinitions = new RowDefinitions("24,*") };
            listBorder.Child = listGrid;

            var columnHeaderBorder = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFF29403A),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = new ImmutableSolidColorBrush(0xFF0B1513)
            };
            Grid.SetRow(columnHeaderBorder, 0);
            listGrid.Children.Add(columnHeaderBorder);

            // The captions use one stretching column and three fixed widths of 150, 100 and 165
            // units.
            var columnHeaderGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,150,100,165"),
                Margin = new Thickness(8, 0, 17, 0)
            };
            columnHeaderBorder.Child = columnHeaderGrid;

            var graphHeader = new TextBlock
            {
                Text = "GRAPH & SUBJECT",
                Foreground = new ImmutableSolidColorBrush(0xFF91A9A0),
                FontSize = 10D,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(graphHeader, 0);
            columnHeaderGrid.Children.Add(graphHeader);

            var authorHeader = new TextBlock
            {
                Text = "AUTHOR",
                Foreground = new ImmutableSolidColorBrush(0xFF91A9A0),
                FontSize = 10D,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(authorHeader, 1);
            columnHeaderGrid.Children.Add(authorHeader);

            var shaHeader = new TextBlock
            {
                Text = "SHA",
                Foreground = new ImmutableSolidColorBrush(0xFF91A9A0),
                FontSize = 10D,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(shaHeader, 2);
            columnHeaderGrid.Children.Add(shaHeader);

            var timeHeader = new TextBlock
            {
                Text = "COMMIT TIME",
                Foreground = new ImmutableSolidColorBrush(0xFF91A9A0),
                FontSize = 10D,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(timeHeader, 3);
            columnHeaderGrid.Children.Add(timeHeader);

            // The list, the empty message and the loading bar share this single cell. Later
            // children draw over earlier ones, so the bar overlays the list.
            var listHost = new Grid();
            Grid.SetRow(listHost, 1);
            listGrid.Children.Add(listHost);

            // Multiple selection lets the user pick several commits, which combining requires.
            var historyList = new ListBox
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0, 0, 0, 0),
                SelectionMode = SelectionMode.Multiple
            };
            historyList.Bind(ItemsControl.ItemsSourceProperty, new Binding("GraphRows"));
            // In multiple-selection mode SelectedItem carries only one item, so the full set of
            // selected rows is reachable only through SelectionChanged.
            historyList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedRow"));
            historyList.SelectionChanged += OnHistorySelectionChanged;
            historyList.PointerPressed += OnHistoryPointerPressed;
            // HasCommits shows the list and HasNoCommits shows the empty message in the same cell.
            // The view model keeps the two flags apart.
            historyList.Bind(Visual.IsVisibleProperty, new Binding("HasCommits"));

            // Each menu item's enabled state comes from a view model flag, and each click goes to
            // a handler method of this view.
            var contextMenu = new ContextMenu();
            historyList.ContextMenu = contextMenu;

            var createTagItem = new MenuItem { Header = "Create tag…" };
            createTagItem.Click += OnCreateTag;
            // This item is enabled by CanPreviewRename, the same flag as edit, delete and rebase,
            // so those four items switch on and off together.
            createTagItem.Bind(InputElement.IsEnabledProperty, new Binding("CanPreviewRename"));
            contextMenu.Items.Add(createTagItem);

            var combineItem = new MenuItem { Header = "Combine selected commits…" };
            combineItem.Click += OnCombineSelected;
            // Combine has its own flag, CanPreviewCombine, and Move uses CanPreviewMove.
            combineItem.Bind(InputElement.IsEnabledProperty, new Binding("CanPreviewCombine"));
            contextMenu.Items.Add(combineItem);

            var renameItem = new MenuItem { Header = "Edit commit message…" };
            renameItem.Click += OnRenameSelected;
            renameItem.Bind(InputElement.IsEnabledProperty, new Binding("CanPreviewRename"));
            contextMenu.Items.Add(renameItem);

            var deleteItem = new MenuItem { Header = "Delete commit…" };
            deleteItem.Click += OnDeleteSelected;
            deleteItem.Bind(InputElement.IsEnabledProperty, new Binding("CanPreviewRename"));
            contextMenu.Items.Add(deleteItem);

            var moveItem = new MenuItem { Header = "Move to new branch…" };
            moveItem.Click += OnMoveSelected;
            moveItem.Bind(InputElement.IsEnabledProperty, new Binding("CanPreviewMove"));
            contextMenu.Items.Add(moveItem);

            var rebaseItem = new MenuItem { Header = "Rebase current branch onto this commit…" };
            rebaseItem.Click += OnRebaseSelected;
            rebaseItem.Bind(InputElement.IsEnabledProperty, new Binding("CanPreviewRename"));
            contextMenu.Items.Add(rebaseItem);

            // The separator splits the commit edits above it from the selected git command actions
            // below it.
            contextMenu.Items.Add(new Separator());

            var openPathItem = new MenuItem();
            // MenuItem derives from HeaderedSelectingItemsControl, so its header is bound through
            // that property. The text and command match the header's open-path button.
            openPathItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Binding("SelectedGitCommandOpenText"));
            openPathItem.Bind(MenuItem.CommandProperty, new Binding("OpenSelectedGitCommandPathCommand"));
            contextMenu.Items.Add(openPathItem);

            var initializeItem = new MenuItem();
            initializeItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Binding("InitializeSelectedGitCommandButtonText"));
            initializeItem.Bind(MenuItem.CommandProperty, new Binding("InitializeSelectedGitCommand"));
            contextMenu.Items.Add(initializeItem);

            // A virtualizing panel creates containers only for rows in view. This keeps long
            // histories cheap to scroll.
            historyList.ItemsPanel = new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());

            // Every ListBoxItem in this list gets zero padding and a fixed height of 28, whatever
            // its template content would ask for.
            historyList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.HeightProperty, 28D)
                }
            });

            // The template applies to CommitGraphRowViewModel items, and its row argument is not
            // used. Every value is bound by path against the item's DataContext, so a container
            // reused for another row shows that row's data.
            historyList.ItemTemplate = new FuncDataTemplate<CommitGraphRowViewModel>((row, _) =>
            {
                // Row 0 is a fixed 14 units for the lane text. Tags, subject and metadata each get
                // an Auto row below it.
                var rowGrid = new Grid
                {
                    RowDefinitions = new RowDefinitions("14,Auto,Auto,Auto"),
                    Margin = new Thickness(0)
                };

                var lanesText = new TextBlock
                {
                    Foreground = new ImmutableSolidColorBrush(0xFFB8195B),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12D
                };
                Grid.SetRow(lanesText, 0);
                lanesText.Bind(TextBlock.TextProperty, new Binding("LanesText"));
                rowGrid.Children.Add(lanesText);

                // Each commit row has its own tag picker over its Tags, and SelectedTag binds
                // two-way by default.
                var tagBox = new ComboBox();
                Grid.SetRow(tagBox, 1);
                tagBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
                tagBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedTag"));
                rowGrid.Children.Add(tagBox);

                var subjectPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8D
                };
                Grid.SetRow(subjectPanel, 2);
                rowGrid.Children.Add(subjectPanel);

                // NoWrap with CharacterEllipsis keeps a long subject on one line and cuts it with
                // an ellipsis, rather than growing the row.
                var subjectText = new TextBlock
                {
                    FontSize = 13D,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap
                };
                subjectText.Bind(TextBlock.TextProperty, new Binding("Subject"));
                subjectText.Bind(Visual.IsVisibleProperty, new Binding("Subject") { Converter = StringConverters.IsNotNullOrEmpty });
                subjectPanel.Children.Add(subjectText);

                var highlightText = new TextBlock
                {
                    Foreground = new ImmutableSolidColorBrush(0xFFE3B341),
                    FontSize = 12D,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap
                };
                highlightText.Bind(TextBlock.TextProperty, new Binding("SubjectHighlight"));
                highlightText.Bind(Visual.IsVisibleProperty, new Binding("SubjectHighlight") { Converter = StringConverters.IsNotNullOrEmpty });
                subjectPanel.Children.Add(highlightText);

                // The button's content is the row's SubjectSegments. Its visibility is keyed to
                // Subject, so with Subject "fix" it shows even when SubjectSegments is empty.
                var segmentsButton = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(6, 2, 6, 2),
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                segmentsButton.Bind(ContentControl.ContentProperty, new Binding("SubjectSegments"));
                segmentsButton.Bind(Visual.IsVisibleProperty, new Binding("Subject") { Converter = StringConverters.IsNotNullOrEmpty });
                subjectPanel.Children.Add(segmentsButton);

                // The metadata line sits in the last Auto row of the commit row.
                var metadataText = new TextBlock
                {
                    Foreground = new ImmutableSolidColorBrush(0xFF91A9A0),
                    FontSize = 12D
                };
                Grid.SetRow(metadataText, 3);
                metadataText.Bind(TextBlock.TextProperty, new Binding("Metadata"));
                rowGrid.Children.Add(metadataText);

                return rowGrid;
            });
            listHost.Children.Add(historyList);

            // This message is centred in the same cell as the list and is shown only while
            // HasNoCommits is true.
            var emptyText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF91A9A0),
                FontSize = 13D,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            emptyText.Bind(TextBlock.TextProperty, new Binding("EmptyCommitsMessage"));
            emptyText.Bind(Visual.IsVisibleProperty, new Binding("HasNoCommits"));
            listHost.Children.Add(emptyText);

            // The indeterminate bar is 3 units tall and pinned to the top. Because it is added
            // last, it draws over the list or the empty message while IsLoading is true.
            var loadingBar = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 3D,
                VerticalAlignment = VerticalAlignment.Top
            };
            loadingBar.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
            listHost.Children.Add(loadingBar);

            // Stretching the splitter horizontally makes it resize rows rather than columns. Its
            // row is the 4-unit strip between the list and the detail panel.
            var splitter = new GridSplitter
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(0xFF29403A)
            };
            Grid.SetRow(splitter, 1);
            layoutGrid.Children.Add(splitter);

            var detailBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF080E0D),
                BorderBrush = new ImmutableSolidColorBrush(0xFF29403A),
                BorderThickness = new Thickness(1, 1, 1, 1)
            };
            Grid.SetRow(detailBorder, 2);
            // The nested path reads IsVisible from the CommitDetail object, so that object decides
            // whether the detail panel shows.
            detailBorder.Bind(Visual.IsVisibleProperty, new Binding("CommitDetail.IsVisible"));
            layoutGrid.Children.Add(detailBorder);

            var detailView = new CommitDetailView();
            // The detail view's DataContext is bound to CommitDetail, so its own bindings resolve
            // against that object and not against this view's model.
            detailView.Bind(StyledElement.DataContextProperty, new Binding("CommitDetail"));
            detailBorder.Child = detailView;
        }
    }
}
