using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Linq;
using Avalonia.Layout;
using Avalonia.Media;
using AgentOfGitra.Models;
using AgentOfGitra.ViewModels;

namespace AgentOfGitra.Views;

public partial class HistoryView : UserControl
{
    private async void OnCombineSelected(object sender, RoutedEventArgs e)
    {
        if (DataContext is not HistoryViewModel history || TopLevel.GetTopLevel(this) is not Window owner) return;
        var preview = await history.GetCombinePreviewAsync();
        if (preview is null) return;
        var model = new CommitCombineDialogViewModel(preview);
        var dialog = new Window { Title = "Combine commits", Width = 560, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#080E0D") };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = $"Combine {preview.Commits.Count} consecutive commits on {preview.Branch}.", TextWrapping = TextWrapping.Wrap });
        var choices = new ComboBox { ItemsSource = preview.Commits.Select(item => item.Hash[..Math.Min(8, item.Hash.Length)] + "  " + item.Message.Split('\n')[0]).ToArray(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var message = new TextBox { Text = model.Message, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 100 };
        var acknowledge = new CheckBox { Content = "I understand that published history will be rewritten", IsVisible = model.HasPublishedRefs };
        var confirm = new Button { Content = "Combine" };
        void update()
        {
            model.Message = message.Text ?? string.Empty;
            model.Acknowledged = !model.HasPublishedRefs || acknowledge.IsChecked == true;
            confirm.IsEnabled = model.CanCombine;
        }
        choices.SelectionChanged += (_, __) =>
        {
            model.SelectedMessageIndex = choices.SelectedIndex;
            message.Text = model.Message;
        };
        message.TextChanged += (_, __) => update();
        acknowledge.IsCheckedChanged += (_, __) => update();
        panel.Children.Add(new TextBlock { Text = "Use message from:" });
        panel.Children.Add(choices);
        panel.Children.Add(message);
        if (!string.IsNullOrEmpty(model.NewerCommitsWarning)) panel.Children.Add(new TextBlock { Text = model.NewerCommitsWarning!, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = model.PublishedWarning, Foreground = Brush.Parse("#E3B341"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(acknowledge);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        var cancel = new Button { Content = "Cancel" }; cancel.Click += (_, __) => dialog.Close(false);
        confirm.Click += (_, __) => dialog.Close(true);
        actions.Children.Add(cancel); actions.Children.Add(confirm); panel.Children.Add(actions);
        dialog.Content = panel; update();
        if (await dialog.ShowDialog<bool>(owner)) await history.CombineAsync(preview, message.Text ?? string.Empty, !model.HasPublishedRefs || acknowledge.IsChecked == true);
    }
}
