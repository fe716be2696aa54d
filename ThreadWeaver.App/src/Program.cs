/*
 * Lets Velopack run its install, update and uninstall hooks first, then starts the Avalonia app
 * with a classic desktop lifetime.
 */
using Avalonia;
using System;
using Velopack;

namespace ThreadWeaver.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack handles its install, update and uninstall hooks first.
        VelopackApp.Build().Run();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
