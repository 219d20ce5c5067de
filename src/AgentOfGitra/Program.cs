using Avalonia;
using Velopack;

namespace AgentOfGitra;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must handle its install and update hooks before anything else runs.
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
