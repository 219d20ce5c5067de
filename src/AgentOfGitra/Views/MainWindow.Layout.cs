/*
 * Builds the main window's visual tree in code: window settings and toolbar-icon styles, then a
 * three-row grid with the toolbar, the repository tab strip above the selected repository's
 * content, and a status bar. Controls bind by path to the window's data context, and their clicks
 * go to handlers defined elsewhere in this class. Tab and update controls are kept in fields and
 * registered in a name scope that is completed last.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using AgentOfGitra.Models;
using AgentOfGitra.ViewModels;
using System;

namespace AgentOfGitra.Views;

public partial class MainWindow : Window
{
  /// <summary>
  /// These fields are assigned only in InitializeComponent, so they must not be read before it
  /// runs.
  /// </summary>
  private Button TabPrevious = null!;
  private ScrollViewer RepositoryTabScroller = null!;
  private ListBox RepositoryTabList = null!;
  private Border TabDropIndicator = null!;
  private Button TabNext = null!;
  private TextBlock UpdateStatus = null!;
  private Button UpdateButton = null!;

  /// <summary>
  /// Every nameScope.Register call must come before nameScope.Complete at the end.
  /// </summary>
  private void InitializeComponent()
  {
    var nameScope = new NameScope();
    NameScope.SetNameScope(this, nameScope);

    Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://AgentOfGitra/Assets/logo.ico")));
    Title = "Gitra";
    MinWidth = 900;
    MinHeight = 560;
    Width = 1200;
    Height = 760;
    Background = BrushFrom("#080E0D");

    var toolbarIconStyle = new Style(x => x.OfType<Button>().Class("toolbarIcon"));
    toolbarIconStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 32d));
    toolbarIconStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 30d));
    toolbarIconStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 7, 7, 7)));
    toolbarIconStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
    toolbarIconStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, BrushFrom("#DCE9E2")));
    toolbarIconStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
    Styles.Add(toolbarIconStyle);

    var toolbarIconPathStyle = new Style(x => x.OfType<Button>().Class("toolbarIcon").Descendant().OfType<PathIcon>());
    toolbarIconPathStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 16d));
    toolbarIconPathStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 16d));
    Styles.Add(toolbarIconPathStyle);

    var root = new Grid { RowDefinitions = new RowDefinitions("38,*,22") };
    Content = root;

    // Toolbar
    var toolbar = new Border
    {
      Background = BrushFrom("#101C1B"),
      BorderBrush = BrushFrom("#29403A"),
      BorderThickness = new Thickness(0, 0, 0, 1)
    };
    root.Children.Add(toolbar);

    var toolbarGrid = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
      Margin = new Thickness(6, 0, 6, 0)
    };
    toolbar.Child = toolbarGrid;

    var addButton = ToolbarIconButton("Add repository", "Add repository",
      "M2,3 L7,3 L9,5 L15,5 L15,9 L13.5,9 L13.5,6.5 L3.5,6.5 L3.5,13 L8,13 L8,14.5 L2,14.5 Z M11,9 L12.5,9 L12.5,11.5 L15,11.5 L15,13 L12.5,13 L12.5,15.5 L11,15.5 L11,13 L8.5,13 L8.5,11.5 L11,11.5 Z");
    addButton.Click += AddRepository;
    toolbarGrid.Children.Add(addButton);

    var addSeparator = ToolbarSeparator();
    Grid.SetColumn(addSeparator, 1);
    toolbarGrid.Children.Add(addSeparator);

    var repositoryActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
    Grid.SetColumn(repositoryActions, 2);
    toolbarGrid.Children.Add(repositoryActions);

    var cloneButton = ToolbarIconButton("Clone repository", "Clone repository",
      "M4,11 C2,11 1,9.8 1,8.2 C1,6.7 2.2,5.5 3.7,5.4 C4.2,3.4 5.9,2 8,2 C10.4,2 12.2,3.8 12.4,6 C14,6 15,7.1 15,8.5 C15,10 13.9,11 12.5,11 L11.5,11 L11.5,9.7 L12.5,9.7 C13.2,9.7 13.7,9.2 13.7,8.5 C13.7,7.8 13.1,7.3 12.4,7.3 L11.1,7.3 L11.1,6.5 C11.1,4.7 9.8,3.3 8,3.3 C6.3,3.3 5,4.5 4.8,6.1 L4.7,6.7 L4,6.7 C3,6.7 2.3,7.3 2.3,8.2 C2.3,9.1 3,9.7 4,9.7 L4.5,9.7 L4.5,11 Z M7.3,7 L8.7,7 L8.7,12 L10.2,10.5 L11.2,11.5 L8,14.7 L4.8,11.5 L5.8,10.5 L7.3,12 Z");
    cloneButton.Click += OnCloneRepositoryClicked;
    cloneButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
    repositoryActions.Children.Add(cloneButton);

    var workspaceBox = new ComboBox
    {
      Width = 150,
      Height = 28,
      MinHeight = 0,
      VerticalAlignment = VerticalAlignment.Center,
      Padding = new Thickness(6, 2, 6, 2),
      ItemTemplate = new FuncDataTemplate<WorkspaceEntry>((_, _) => BuildWorkspaceEntryTemplate())
    };
    workspaceBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Workspaces"));
    workspaceBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedWorkspace"));
    ToolTip.SetTip(workspaceBox, "Workspace");
    workspaceBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
    repositoryActions.Children.Add(workspaceBox);

    var createWorkspaceButton = ToolbarTextButton("+", "Create workspace");
    createWorkspaceButton.Click += CreateWorkspace;
    repositoryActions.Children.Add(createWorkspaceButton);

    var renameWorkspaceButton = ToolbarTextButton("✎", "Rename workspace");
    renameWorkspaceButton.Click += RenameWorkspace;
    AutomationProperties.SetName(renameWorkspaceButton, "Rename workspace");
    repositoryActions.Children.Add(renameWorkspaceButton);

    var deleteWorkspaceButton = ToolbarTextButton("−", "Delete workspace");
    deleteWorkspaceButton.Click += DeleteWorkspace;
    repositoryActions.Children.Add(deleteWorkspaceButton);

    repositoryActions.Children.Add(ToolbarSeparator());

    var fetchButton = ToolbarIconButton("Fetch", "Fetch",
      "M6,1 L7,1 L7,9 L6,9 Z M9,1 L10,1 L10,9 L9,9 Z M2,7 L3,6 L8,11 L8,13 Z M13,6 L14,7 L8,13 L8,11 Z M2,14 L14,14 L14,15 L2,15 Z");
    fetchButton.Bind(Button.CommandProperty, new Binding("SelectedRepository.FetchCommand"));
    repositoryActions.Children.Add(fetchButton);

    var pullButton = ToolbarIconButton("Pull", "Pull",
      "M6,1 L10,1 L10,8 L12.5,5.5 L14,7 L8,13 L2,7 L3.5,5.5 L6,8 Z M2,14 L14,14 L14,15 L2,15 Z");
    pullButton.Bind(Button.CommandProperty, new Binding("SelectedRepository.PullCommand"));
    repositoryActions.Children.Add(pullButton);

    var pushButton = ToolbarIconButton("Push / publish branch", "Push / publish branch",
      "M8,1 L13.5,6.5 L12,8 L9,5 L9,13 L7,13 L7,5 L4,8 L2.5,6.5 Z M2,14 L14,14 L14,16 L2,16 Z");
    pushButton.Click += PushRepository;
    pushButton.Bind(InputElement.IsEnabledProperty, new Binding("SelectedRepository.CanPush"));
    repositoryActions.Children.Add(pushButton);

    var settingsButton = ToolbarIconButton("Repository settings", "Repository settings",
      "M2,3 L14,3 L14,5 L2,5 Z M2,7 L14,7 L14,9 L2,9 Z M2,11 L14,11 L14,13 L2,13 Z M5,1 L7,1 L7,7 L5,7 Z M10,5 L12,5 L12,11 L10,11 Z M5,9 L7,9 L7,15 L5,15 Z");
    settingsButton.Click += OpenRepositorySettings;
    settingsButton.Bind(InputElement.IsEnabledProperty, new Binding("SelectedRepository") { Converter = ObjectConverters.IsNotNull });
    repositoryActions.Children.Add(settingsButton);

    var cancelButton = ToolbarIconButton("Cancel operation", "Cancel operation",
      "M3,1.5 L8,6.5 L13,1.5 L14.5,3 L9.5,8 L14.5,13 L13,14.5 L8,9.5 L3,14.5 L1.5,13 L6.5,8 L1.5,3 Z");
    cancelButton.Bind(Button.CommandProperty, new Binding("SelectedRepository.CancelOperationCommand"));
    cancelButton.Bind(Visual.IsVisibleProperty, new Binding("SelectedRepository.IsOperationRunning") { FallbackValue = false });
    repositoryActions.Children.Add(cancelButton);

    var globalActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
    Grid.SetColumn(globalActions, 3);
    toolbarGrid.Children.Add(globalActions);

    globalActions.Children.Add(ToolbarSeparator());

    var searchButton = ToolbarIconButton("Find repository (Ctrl+P)", "Find repository",
      "M7,2 A5,5 0 1 0 10.5,10.5 L14,14 L15,13 L11.5,9.5 A5,5 0 0 0 7,2 M7,3.5 A3.5,3.5 0 1 1 7,10.5 A3.5,3.5 0 0 1 7,3.5");
    searchButton.Click += OpenRepositorySearch;
    globalActions.Children.Add(searchButton);

    var ignoreButton = ToolbarTextButton("Ignore", "Gitra global ignore rules");
    ignoreButton.Click += OpenGlobalIgnoreRules;
    globalActions.Children.Add(ignoreButton);

    var commandLogButton = ToolbarIconButton("Git command log", "Git command log",
      "M2,1 L12,1 L15,4 L15,15 L2,15 Z M4,3 L4,13 L13,13 L13,5 L11,5 L11,3 Z M5,6 L11,6 L11,7 L5,7 Z M5,9 L11,9 L11,10 L5,10 Z");
    commandLogButton.Click += OpenCommandLog;
    globalActions.Children.Add(commandLogButton);

    var accessProfilesButton = ToolbarIconButton("Access profiles", "Access profiles",
      "M6,1 A3,3 0 1 1 6,7 A3,3 0 1 1 6,1 Z M1,14 C1,10 3,8 6,8 C9,8 11,10 11,14 Z M11,8 L15,8 L15,10 L13.5,10 L13.5,12 L12,12 L12,10 L11,10 Z");
    accessProfilesButton.Click += OpenAccessProfiles;
    globalActions.Children.Add(accessProfilesButton);

    // Repository tabs and content
    var workArea = new Grid { RowDefinitions = new RowDefinitions("40,*") };
    Grid.SetRow(workArea, 1);
    root.Children.Add(workArea);

    var tabBar = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
      Background = BrushFrom("#080E0D")
    };
    workArea.Children.Add(tabBar);

    TabPrevious = TabScrollButton("‹", "Scroll tabs left");
    nameScope.Register("TabPrevious", TabPrevious);
    TabPrevious.Click += ScrollTabsLeft;
    tabBar.Children.Add(TabPrevious);

    RepositoryTabScroller = new ScrollViewer
    {
      HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
      VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
    };
    nameScope.Register("RepositoryTabScroller", RepositoryTabScroller);
    Grid.SetColumn(RepositoryTabScroller, 1);
    RepositoryTabScroller.PointerWheelChanged += OnTabWheelChanged;
    RepositoryTabScroller.ScrollChanged += OnTabScrollChanged;
    tabBar.Children.Add(RepositoryTabScroller);

    RepositoryTabList = new ListBox
    {
      Background = Brushes.Transparent,
      BorderThickness = new Thickness(0),
      ItemsPanel = HorizontalItemsPanel,
      ItemTemplate = new FuncDataTemplate<RepositoryViewModel>((_, _) => BuildRepositoryTabHeader())
    };
    nameScope.Register("RepositoryTabList", RepositoryTabList);
    RepositoryTabList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Repositories"));
    RepositoryTabList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedRepository"));
    ScrollViewer.SetHorizontalScrollBarVisibility(RepositoryTabList, ScrollBarVisibility.Disabled);
    ScrollViewer.SetVerticalScrollBarVisibility(RepositoryTabList, ScrollBarVisibility.Disabled);
    RepositoryTabList.SelectionChanged += OnRepositoryTabSelectionChanged;

    var tabItemStyle = new Style(x => x.OfType<ListBoxItem>());
    tabItemStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)));
    tabItemStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 36d));
    tabItemStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
    RepositoryTabList.Styles.Add(tabItemStyle);

    var selectedTabItemStyle = new Style(x => x.OfType<ListBoxItem>().Class(":selected"));
    selectedTabItemStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
    selectedTabItemStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, BrushFrom("#00C895")));
    selectedTabItemStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 2)));
    RepositoryTabList.Styles.Add(selectedTabItemStyle);

    RepositoryTabScroller.Content = RepositoryTabList;

    var dropIndicatorCanvas = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
    Grid.SetColumn(dropIndicatorCanvas, 1);
    tabBar.Children.Add(dropIndicatorCanvas);

    TabDropIndicator = new Border
    {
      Width = 2,
      Height = 30,
      Background = BrushFrom("#B9E600"),
      IsVisible = false
    };
    nameScope.Register("TabDropIndicator", TabDropIndicator);
    Canvas.SetTop(TabDropIndicator, 3);
    dropIndicatorCanvas.Children.Add(TabDropIndicator);

    TabNext = TabScrollButton("›", "Scroll tabs right");
    nameScope.Register("TabNext", TabNext);
    Grid.SetColumn(TabNext, 2);
    TabNext.Click += ScrollTabsRight;
    tabBar.Children.Add(TabNext);

    var repositoryContent = new ContentControl
    {
      ContentTemplate = new FuncDataTemplate<RepositoryViewModel>(repository => repository is not null, (_, _) => RepositoryContentTemplate.Build(new TemplateServices(this)))
    };
    Grid.SetRow(repositoryContent, 1);
    repositoryContent.Bind(ContentControl.ContentProperty, new Binding("SelectedRepository"));
    workArea.Children.Add(repositoryContent);

    // Status bar
    var statusBar = new Border
    {
      Background = BrushFrom("#101C1B"),
      BorderBrush = BrushFrom("#29403A"),
      BorderThickness = new Thickness(0, 1, 0, 0)
    };
    Grid.SetRow(statusBar, 2);
    root.Children.Add(statusBar);

    var statusGrid = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
      Margin = new Thickness(14, 0, 14, 0)
    };
    statusBar.Child = statusGrid;

    var statusText = new TextBlock
    {
      VerticalAlignment = VerticalAlignment.Center,
      Foreground = BrushFrom("#91A9A0"),
      FontSize = 11
    };
    statusText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
    statusGrid.Children.Add(statusText);

    var busyProgress = new ProgressBar
    {
      Width = 100,
      Height = 3,
      VerticalAlignment = VerticalAlignment.Center
    };
    Grid.SetColumn(busyProgress, 1);
    busyProgress.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsBusy"));
    busyProgress.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
    statusGrid.Children.Add(busyProgress);

    UpdateStatus = new TextBlock
    {
      Foreground = BrushFrom("#91A9A0"),
      FontSize = 11,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(12, 0, 8, 0),
      TextTrimming = TextTrimming.CharacterEllipsis,
      MaxWidth = 360
    };
    nameScope.Register("UpdateStatus", UpdateStatus);
    Grid.SetColumn(UpdateStatus, 2);
    statusGrid.Children.Add(UpdateStatus);

    UpdateButton = new Button
    {
      Content = "Проверить обновления",
      Padding = new Thickness(5, 0, 5, 0),
      MinHeight = 0,
      Height = 20,
      FontSize = 11,
      VerticalAlignment = VerticalAlignment.Center,
      Background = Brushes.Transparent
    };
    nameScope.Register("UpdateButton", UpdateButton);
    Grid.SetColumn(UpdateButton, 3);
    UpdateButton.Click += OnUpdateClick;
    statusGrid.Children.Add(UpdateButton);

    nameScope.Complete();
  }

  /// <summary>
  /// Color.Parse throws on a string it cannot parse.
  /// </summary>
  private static IBrush BrushFrom(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

  private static Border ToolbarSeparator() => new Border
  {
    Width = 1,
    Height = 22,
    Background = BrushFrom("#29403A"),
    Margin = new Thickness(6, 0, 6, 0)
  };

  /// <summary>
  /// Size, padding and colours come from the toolbarIcon style, not from local values.
  /// </summary>
  private static Button ToolbarIconButton(string tip, string automationName, string iconData)
  {
    var button = new Button { Content = new PathIcon { Data = Geometry.Parse(iconData) } };
    button.Classes.Add("toolbarIcon");
    ToolTip.SetTip(button, tip);
    AutomationProperties.SetName(button, automationName);
    return button;
  }

  private static Button ToolbarTextButton(string content, string tip)
  {
    var button = new Button
    {
      Content = content,
      Height = 28,
      MinHeight = 0,
      VerticalAlignment = VerticalAlignment.Center,
      Padding = new Thickness(7, 2, 7, 2)
    };
    ToolTip.SetTip(button, tip);
    // Text buttons are disabled while the data context reports IsBusy.
    button.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
    return button;
  }

  private static Button TabScrollButton(string content, string tip)
  {
    // Scroll buttons start hidden.
    var button = new Button
    {
      Content = content,
      Width = 28,
      IsVisible = false,
      Padding = new Thickness(0),
      MinWidth = 0,
      MinHeight = 0,
      Background = Brushes.Transparent,
      HorizontalContentAlignment = HorizontalAlignment.Center,
      VerticalContentAlignment = VerticalAlignment.Center
    };
    ToolTip.SetTip(button, tip);
    AutomationProperties.SetName(button, tip);
    return button;
  }
}
