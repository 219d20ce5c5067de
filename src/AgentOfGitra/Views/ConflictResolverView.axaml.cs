/*
 * Code-behind for the conflict resolver view that opens modal dialogs over the window hosting it
 * and passes their outcome to the view model bound as its DataContext. Both handlers do nothing
 * unless that DataContext is a ConflictResolverViewModel and the view sits inside a Window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public partial class ConflictResolverView : UserControl
{
    public ConflictResolverView() => InitializeComponent();

    private async void OpenMergeEditor(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ConflictResolverViewModel vm &&
            TopLevel.GetTopLevel(this) is Window owner)
        {
            // The merge window gets the same view model instance, and awaiting keeps this handler
            // suspended until the modal closes.
            await new ConflictMergeWindow(vm).ShowDialog(owner);
        }
    }

    private async void ResetResolution(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ConflictResolverViewModel resolver ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // The confirmation dialog is built in code rather than markup and is centred on the owner.
        var dialog = new Window
        {
            Title = "Start over",
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var content = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = "Discard your unsaved conflict choices and edits?",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8
        };
        var cancelButton = new Button { Content = "Cancel" };
        var confirmButton = new Button { Content = "Start over" };
        // The value passed to Close becomes the result that ShowDialog<bool> returns below.
        cancelButton.Click += delegate { dialog.Close(false); };
        confirmButton.Click += delegate { dialog.Close(true); };
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(confirmButton);
        content.Children.Add(buttons);
        dialog.Content = content;

        // Only a true result from the confirm button discards the resolution state.
        if (await dialog.ShowDialog<bool>(owner))
        {
            resolver.ResetResolution();
        }
    }
}
