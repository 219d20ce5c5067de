using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using AgentOfGitra.Services;
using AgentOfGitra.ViewModels;
using AgentOfGitra.Views;

namespace AgentOfGitra;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The main window as the program opens it; it loads the saved settings when opened.</summary>
    public static MainWindow CreateMainWindow() => new(new WslService()) { DataContext = new MainWindowViewModel() };
}
