/*
 * Builds the main window's repository view in code. A 38-pixel header bar shows the title, the
 * repository name, a conflict flag, ahead and behind counts and a tag warning. Below it, a
 * resizable sidebar holds a section list, a ref filter and collapsible trees for local branches,
 * remote branches and tags, and a content area stacks three section views. Every binding uses a
 * path relative to the inherited DataContext, and every click, toggle and pointer handler belongs
 * to the owning MainWindow. Selecting a section sets SelectedSectionIndex, and that index decides
 * which content view is visible.
 */
namespace AgentOfGitra.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Markup.Xaml.XamlIl.Runtime;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Styling;
    using AgentOfGitra.ViewModels;
    
    
    public partial class MainWindow : Window
    {
        
        /// <summary>
        /// Static holder for the builder, which gets the owning window and its name scope through a
        /// service provider, as a deferred template factory would supply them.
        /// </summary>
        private static class RepositoryContentTemplate
        {
            
            /// <summary>
            /// Creates the whole control tree on each call and returns its root grid. No data is
            /// read here: everything shown comes from bindings that resolve once the grid inherits
            /// a DataContext.
            /// </summary>
            public static Control Build(IServiceProvider provider)
            {
                // Fails with an exception if the provider has no IRootObjectProvider or if its
                // root object is not a MainWindow. The handlers wired below all need that window
                // instance.
                var root = (MainWindow)((IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider))!).RootObject;
                // The name scope may be null because of the 'as' cast. Registrations use '?.', so
                // without a scope the controls are simply not findable by name.
                var nameScope = provider.GetService(typeof(INameScope)) as INameScope;

                // Maps the bound section index to a visibility flag. For example, SectionIs(1)
                // turns 1 into true and 0, 2 or -1 into false, so at most one content view shows.
                IValueConverter SectionIs(int section) => new FuncValueConverter<int, bool>(index => index == section);

                // Registers the toggle under its name so the window can look it up. Checked and
                // Unchecked both go to one handler, which is called on every state change in
                // either direction.
                ToggleButton CreateRefsToggle(string name, string content)
                {
                    var toggle = new ToggleButton { Name = name };
                    nameScope?.Register(name, toggle);
                    toggle.AddHandler(ToggleButton.CheckedEvent, root.OnRefsToggleChanged);
                    toggle.AddHandler(ToggleButton.UncheckedEvent, root.OnRefsToggleChanged);
                    toggle.Content = content;
                    return toggle;
                }

                // Shared look for the three ref header toggles: full-width, tight padding and a
                // fixed dark background.
                void StyleRefsToggle(ToggleButton toggle)
                {
                    toggle.HorizontalAlignment = HorizontalAlignment.Stretch;
                    toggle.Padding = new Thickness(4, 3, 4, 3);
                    toggle.Background = new ImmutableSolidColorBrush(0xFF101C1B);
                }

                // Wraps the repeated pattern of a header plus a Click subscription, so each
                // context menu entry below is one line.
                MenuItem CreateMenuItem(string header, EventHandler<RoutedEventArgs> onClick)
                {
                    var item = new MenuItem { Header = header };
                    item.Click += onClick;
                    return item;
                }

                // Each call makes a new Style instance, one per tree. The TwoWay binding writes
                // expand and collapse actions back to the node's IsExpanded, and a change in the
                // view model also expands or collapses the item.
                Style CreateRefItemStyle() => new Style(x => x.OfType<TreeViewItem>())
                {
                    Setters =
                    {
                        new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }),
                        new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                        new Setter(Layoutable.MinHeightProperty, 22d)
                    }
                };

                // Hierarchical template for RefTreeNodeViewModel items. Binding Children lets the
                // trees recurse to any depth. The content factory defers the build callback, which
                // runs later with this provider to create each item's control.
                TreeDataTemplate CreateRefTemplate(Func<IServiceProvider, object> build) => new TreeDataTemplate
                {
                    DataType = typeof(RefTreeNodeViewModel),
                    ItemsSource = new Binding("Children"),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(build, provider)
                };

                // Row 0 is the fixed 38-pixel header. Row 1 takes all remaining height for the
                // sidebar and content.
                var rootGrid = new Grid { RowDefinitions = new RowDefinitions("38,*") };

                // Header bar
                var headerBorder = new Border
                {
                    Background = new ImmutableSolidColorBrush(0xFF0D1715),
                    BorderBrush = new ImmutableSolidColorBrush(0xFF29403A),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                // The header border has no row set, so it lands in row 0.
                rootGrid.Children.Add(headerBorder);

                var headerGrid = new Grid { Margin = new Thickness(16, 0, 16, 0) };
                headerBorder.Child = headerGrid;

                var headerStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                headerGrid.Children.Add(headerStack);

                var statusStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                headerStack.Children.Add(statusStack);

                var titleText = new TextBlock
                {
                    FontSize = 12,
                    Foreground = new ImmutableSolidColorBrush(0xFF68D6A8),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The title and repository name sit side by side in the horizontal stack with 10
                // pixels of spacing.
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                statusStack.Children.Add(titleText);

                var repositoryNameText = new TextBlock
                {
                    FontSize = 12,
                    Foreground = new ImmutableSolidColorBrush(0xFF91A9A0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                repositoryNameText.Bind(TextBlock.TextProperty, new Binding("RepositoryName"));
                statusStack.Children.Add(repositoryNameText);

                var conflictsText = new TextBlock
                {
                    Text = "Conflicts",
                    FontSize = 11,
                    Foreground = new ImmutableSolidColorBrush(0xFFFF6B6B),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The fixed "Conflicts" label is shown only while HasConflicts is true.
                conflictsText.Bind(Visual.IsVisibleProperty, new Binding("HasConflicts"));
                statusStack.Children.Add(conflictsText);

                var aheadText = new TextBlock
                {
                    FontSize = 11,
                    Foreground = new ImmutableSolidColorBrush(0xFF6FCF97),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The format prefixes an arrow, so an AheadCount of 3 displays as "↑3". Its
                // visibility is bound to the same count.
                aheadText.Bind(TextBlock.TextProperty, new Binding("AheadCount") { StringFormat = "↑{0}" });
                aheadText.Bind(Visual.IsVisibleProperty, new Binding("AheadCount"));
                statusStack.Children.Add(aheadText);

                var behindText = new TextBlock
                {
                    FontSize = 11,
                    Foreground = new ImmutableSolidColorBrush(0xFFFFB86C),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Same pattern as the ahead count: a BehindCount of 2 displays as "↓2".
                behindText.Bind(TextBlock.TextProperty, new Binding("BehindCount") { StringFormat = "↓{0}" });
                behindText.Bind(Visual.IsVisibleProperty, new Binding("BehindCount"));
                statusStack.Children.Add(behindText);

                var tagWarningText = new TextBlock
                {
                    FontSize = 10,
                    Foreground = new ImmutableSolidColorBrush(0xFFFFB86C),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                tagWarningText.Bind(TextBlock.TextProperty, new Binding("TagWarning"));
                // The warning is hidden when TagWarning is null or empty. It sits under the status
                // row inside the vertical header stack.
                tagWarningText.Bind(Visual.IsVisibleProperty, new Binding("TagWarning") { Converter = StringConverters.IsNotNullOrEmpty });
                headerStack.Children.Add(tagWarningText);

                // Sidebar and content
                var sidebarLayout = new PanelLayoutGrid
                {
                    LayoutKey = "sidebar",
                    ColumnDefinitions = new ColumnDefinitions("220,5,*")
                };
                // Columns are a 220-pixel sidebar, a 5-pixel splitter column and the remaining
                // width for content.
                Grid.SetRow(sidebarLayout, 1);
                rootGrid.Children.Add(sidebarLayout);

                var sidebarBorder = new Border
                {
                    Background = new ImmutableSolidColorBrush(0xFF080E0D),
                    BorderThickness = new Thickness(0)
                };
                sidebarLayout.Children.Add(sidebarBorder);

                // The four sidebar rows hold the section list, the filter box, the filter echo
                // text and the ref trees, which fill the remaining height.
                var sidebarGrid = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
                    Margin = new Thickness(3)
                };
                sidebarBorder.Child = sidebarGrid;

                var sectionList = new ListBox
                {
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0)
                };
                // The order of the three items added below fixes the indices 0, 1 and 2. These
                // must match the SectionIs(0..2) converters on the content views, or the wrong
                // view appears for a selection.
                sectionList.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedSectionIndex"));
                sectionList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
                {
                    Setters =
                    {
                        new Setter(Layoutable.MinHeightProperty, 26d),
                        new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3))
                    }
                });
                sectionList.Items.Add(new ListBoxItem { Content = "Local changes" });
                sectionList.Items.Add(new ListBoxItem { Content = "History" });
                sectionList.Items.Add(new ListBoxItem { Content = "Stashes" });
                sidebarGrid.Children.Add(sectionList);

                var refFilterBox = new TextBox
                {
                    Watermark = "Filter branches and tags...",
                    FontSize = 12
                };
                Grid.SetRow(refFilterBox, 1);
                // The text typed here goes to Branches.BranchSearchQuery, the filter that the
                // branch view model applies to its trees.
                refFilterBox.Bind(TextBox.TextProperty, new Binding("Branches.BranchSearchQuery"));
                sidebarGrid.Children.Add(refFilterBox);

                var refFilterInfoText = new TextBlock
                {
                    Foreground = new ImmutableSolidColorBrush(0xFFFF8F80),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 32,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetRow(refFilterInfoText, 2);
                // Repeats the active query in a warning colour, wrapped and capped at 32 pixels,
                // while Branches.HasBranchSearchQuery is true. This reminds the user that the
                // trees are filtered.
                refFilterInfoText.Bind(TextBlock.TextProperty, new Binding("Branches.BranchSearchQuery"));
                refFilterInfoText.Bind(Visual.IsVisibleProperty, new Binding("Branches.HasBranchSearchQuery"));
                sidebarGrid.Children.Add(refFilterInfoText);

                // Rows are local branches (star), a 5-pixel splitter, remote branches (star), a
                // 5-pixel splitter and tags (Auto). Local and remote share the spare height, and
                // the tag area grows only with its content.
                var refsLayout = new PanelLayoutGrid
                {
                    LayoutKey = "refs",
                    RowDefinitions = new RowDefinitions("*,5,*,5,Auto")
                };
                Grid.SetRow(refsLayout, 3);
                sidebarGrid.Children.Add(refsLayout);

                // Local branches
                var localGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
                Grid.SetRow(localGrid, 0);
                refsLayout.Children.Add(localGrid);

                var localHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                localGrid.Children.Add(localHeaderGrid);

                // Starts checked, so the local branch tree is visible until the user collapses it.
                var localRefsToggle = CreateRefsToggle("LocalRefsToggle", "LOCAL BRANCHES");
                localRefsToggle.IsChecked = true;
                StyleRefsToggle(localRefsToggle);
                localHeaderGrid.Children.Add(localRefsToggle);

                var createBranchButton = new Button
                {
                    Content = "+",
                    Padding = new Thickness(6, 3, 6, 3)
                };
                Grid.SetColumn(createBranchButton, 1);
                ToolTip.SetTip(createBranchButton, "Create branch");
                // Uses the same handler as the "Create branch…" context menu entry below.
                createBranchButton.Click += root.CreateBranch;
                localHeaderGrid.Children.Add(createBranchButton);

                var localBranchTree = new TreeView();
                Grid.SetRow(localBranchTree, 1);
                // The binding Source is the toggle itself, not the DataContext, so collapsing a
                // section hides only its tree. The header row stays visible.
                localBranchTree.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = localRefsToggle });
                ScrollViewer.SetHorizontalScrollBarVisibility(localBranchTree, ScrollBarVisibility.Auto);
                ScrollViewer.SetVerticalScrollBarVisibility(localBranchTree, ScrollBarVisibility.Auto);
                localBranchTree.Bind(ItemsControl.ItemsSourceProperty, new Binding("Branches.LocalBranchTree"));
                // Only the local tree binds its selection to the view model. The remote and tag
                // trees have no selected-item binding.
                localBranchTree.Bind(TreeView.SelectedItemProperty, new Binding("Branches.SelectedBranchNode"));
                localBranchTree.Background = Brushes.Transparent;
                localBranchTree.BorderThickness = new Thickness(0);
                // Pointer press and double tap reach the window handlers only for the local tree.
                localBranchTree.PointerPressed += root.OnBranchPointerPressed;
                localBranchTree.DoubleTapped += root.OnBranchDoubleTapped;
                var localBranchMenu = new ContextMenu();
                localBranchMenu.Items.Add(CreateMenuItem("Create branch…", root.CreateBranch));
                localBranchMenu.Items.Add(CreateMenuItem("Copy branch name", root.CopyLocalBranchName));
                localBranchMenu.Items.Add(new Separator());
                localBranchMenu.Items.Add(CreateMenuItem("Checkout", root.CheckoutBranch));
                localBranchMenu.Items.Add(CreateMenuItem("Merge into current branch…", root.MergeBranch));
                localBranchMenu.Items.Add(CreateMenuItem("Rebase current branch onto this branch…", root.RebaseBranch));
                localBranchMenu.Items.Add(CreateMenuItem("Delete branch…", root.DeleteBranch));
                localBranchTree.ContextMenu = localBranchMenu;
                localBranchTree.Styles.Add(CreateRefItemStyle());
                // Each item's control comes from a fresh template that the window creates, then
                // Build is called with a null parameter.
                localBranchTree.ItemTemplate = CreateRefTemplate(_ => root.CreateLocalBranchItemTemplate().Build(null)!);
                localGrid.Children.Add(localBranchTree);

                var localRemoteSplitter = new GridSplitter
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Background = new ImmutableSolidColorBrush(0xFF29403A),
                    ResizeDirection = GridResizeDirection.Rows
                };
                // Placed in refs row 1, this splitter resizes the local and remote rows on either
                // side of it.
                Grid.SetRow(localRemoteSplitter, 1);
                refsLayout.Children.Add(localRemoteSplitter);

                // Remote branches
                var remoteGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
                Grid.SetRow(remoteGrid, 2);
                refsLayout.Children.Add(remoteGrid);

                var remoteHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                remoteGrid.Children.Add(remoteHeaderGrid);

                var remoteRefsToggle = CreateRefsToggle("RemoteRefsToggle", "REMOTE");
                remoteRefsToggle.IsChecked = true;
                StyleRefsToggle(remoteRefsToggle);
                remoteHeaderGrid.Children.Add(remoteRefsToggle);

                var addRemoteButton = new Button
                {
                    Content = "+",
                    Padding = new Thickness(6, 3, 6, 3)
                };
                Grid.SetColumn(addRemoteButton, 1);
                ToolTip.SetTip(addRemoteButton, "Add remote");
                addRemoteButton.Click += root.AddRemote;
                remoteHeaderGrid.Children.Add(addRemoteButton);

                // Unlike the local tree, this tree gets a name and is registered in the scope, so
                // the window can find it by name.
                var remoteBranchTree = new TreeView { Name = "RemoteBranchTree" };
                Grid.SetRow(remoteBranchTree, 1);
                nameScope?.Register("RemoteBranchTree", remoteBranchTree);
                ScrollViewer.SetHorizontalScrollBarVisibility(remoteBranchTree, ScrollBarVisibility.Auto);
                ScrollViewer.SetVerticalScrollBarVisibility(remoteBranchTree, ScrollBarVisibility.Auto);
                remoteBranchTree.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = remoteRefsToggle });
                remoteBranchTree.Bind(ItemsControl.ItemsSourceProperty, new Binding("Branches.RemoteBranchTree"));
                remoteBranchTree.Background = Brushes.Transparent;
                remoteBranchTree.BorderThickness = new Thickness(0);
                var remoteBranchMenu = new ContextMenu();
                // Each remote entry has its own handler, separate from the matching local branch
                // entry.
                remoteBranchMenu.Items.Add(CreateMenuItem("Create branch…", root.CreateBranchFromRemote));
                remoteBranchMenu.Items.Add(CreateMenuItem("Copy branch name", root.CopyRemoteBranchName));
                remoteBranchMenu.Items.Add(new Separator());
                remoteBranchMenu.Items.Add(CreateMenuItem("Checkout", root.CheckoutRemoteBranch));
                remoteBranchMenu.Items.Add(CreateMenuItem("Merge into current branch…", root.MergeRemoteBranch));
                remoteBranchMenu.Items.Add(CreateMenuItem("Rebase current branch onto this branch…", root.RebaseRemoteBranch));
                remoteBranchMenu.Items.Add(CreateMenuItem("Delete branch…", root.DeleteRemoteBranch));
                remoteBranchTree.ContextMenu = remoteBranchMenu;
                remoteBranchTree.Styles.Add(CreateRefItemStyle());
                remoteBranchTree.ItemTemplate = CreateRefTemplate(_ => root.CreateRemoteBranchItemTemplate().Build(null)!);
                remoteGrid.Children.Add(remoteBranchTree);

                var remoteTagSplitter = new GridSplitter
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Background = new ImmutableSolidColorBrush(0xFF29403A),
                    ResizeDirection = GridResizeDirection.Rows
                };
                // This splitter sits in refs row 3, between the remote row and the Auto-sized tag
                // row.
                Grid.SetRow(remoteTagSplitter, 3);
                refsLayout.Children.Add(remoteTagSplitter);

                // Tags
                var tagGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
                Grid.SetRow(tagGrid, 4);
                refsLayout.Children.Add(tagGrid);

                // The tag toggle is not set to checked, so the tag tree starts hidden and its Auto
                // row shrinks to the header height.
                var tagRefsToggle = CreateRefsToggle("TagRefsToggle", "TAGS");
                StyleRefsToggle(tagRefsToggle);
                tagGrid.Children.Add(tagRefsToggle);

                var tagTree = new TreeView();
                Grid.SetRow(tagTree, 1);
                tagTree.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = tagRefsToggle });
                ScrollViewer.SetHorizontalScrollBarVisibility(tagTree, ScrollBarVisibility.Auto);
                ScrollViewer.SetVerticalScrollBarVisibility(tagTree, ScrollBarVisibility.Auto);
                tagTree.Bind(ItemsControl.ItemsSourceProperty, new Binding("Branches.TagTree"));
                tagTree.Background = Brushes.Transparent;
                tagTree.BorderThickness = new Thickness(0);
                tagTree.Styles.Add(CreateRefItemStyle());
                // Tags use the window's plain item template. The tag tree has no context menu or
                // pointer handlers.
                tagTree.ItemTemplate = CreateRefTemplate(_ => root.CreatePlainBranchItemTemplate().Build(null)!);
                tagGrid.Children.Add(tagTree);

                // The transparent splitter fills the 5-pixel column and resizes the sidebar
                // against the content area.
                var sidebarSplitter = new GridSplitter
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Background = Brushes.Transparent,
                    ResizeDirection = GridResizeDirection.Columns
                };
                Grid.SetColumn(sidebarSplitter, 1);
                sidebarLayout.Children.Add(sidebarSplitter);

                // The 1-pixel divider draws the visible line on top of the splitter. With hit
                // testing off, drags pass through it to the splitter.
                var sidebarDivider = new Border
                {
                    Width = 1,
                    Background = new ImmutableSolidColorBrush(0xFF29403A),
                    IsHitTestVisible = false
                };
                Grid.SetColumn(sidebarDivider, 1);
                sidebarLayout.Children.Add(sidebarDivider);

                // Section content
                var contentGrid = new Grid();
                // Column 2 holds the section views. All three share this single cell and overlap.
                Grid.SetColumn(contentGrid, 2);
                sidebarLayout.Children.Add(contentGrid);

                var workingTreeBorder = new Border();
                // Visible only when section 0 is selected. The child view's DataContext is
                // narrowed to the WorkingTree view model.
                workingTreeBorder.Bind(Visual.IsVisibleProperty, new Binding("SelectedSectionIndex") { Converter = SectionIs(0) });
                var workingTreeView = new WorkingTreeView();
                workingTreeView.Bind(StyledElement.DataContextProperty, new Binding("WorkingTree"));
                workingTreeBorder.Child = workingTreeView;
                contentGrid.Children.Add(workingTreeBorder);

                var historyBorder = new Border();
                // Visible only for section 1, with its DataContext narrowed to History.
                historyBorder.Bind(Visual.IsVisibleProperty, new Binding("SelectedSectionIndex") { Converter = SectionIs(1) });
                var historyView = new HistoryView();
                historyView.Bind(StyledElement.DataContextProperty, new Binding("History"));
                historyBorder.Child = historyView;
                contentGrid.Children.Add(historyBorder);

                var stashBorder = new Border();
                // Visible only for section 2, with its DataContext narrowed to Stashes.
                stashBorder.Bind(Visual.IsVisibleProperty, new Binding("SelectedSectionIndex") { Converter = SectionIs(2) });
                var stashView = new StashView();
                stashView.Bind(StyledElement.DataContextProperty, new Binding("Stashes"));
                stashBorder.Child = stashView;
                contentGrid.Children.Add(stashBorder);

                // The caller attaches this grid. Bindings resolve once the grid inherits a
                // DataContext from its parent.
                return rootGrid;
            }
        }
    }
}
