/*
 * Code-behind for a folder-picking dialog. The Confirm button and the Enter key close the window
 * with the view model's selected path, but only while CanConfirm is true. Cancel and Escape always
 * close it with null. Whoever opened the dialog gets either the chosen path or null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public partial class FolderPickerWindow : Window
{
    public FolderPickerWindow()
    {
        InitializeComponent();
    }

    private void Confirm(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is FolderPickerViewModel vm && vm.CanConfirm)
        {
            Close(vm.SelectedPath);
        }
    }

    private void Cancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(null);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            // If nothing can be confirmed yet, Enter stays unhandled and the dialog stays open.
            case Key.Enter:
                if (DataContext is FolderPickerViewModel vm && vm.CanConfirm)
                {
                    Close(vm.SelectedPath);
                    e.Handled = true;
                }
                break;
            case Key.Escape:
                Close(null);
                e.Handled = true;
                break;
        }
        // Runs for every key, so keys other than Enter and Escape keep their default handling.
        base.OnKeyDown(e);
    }
}
