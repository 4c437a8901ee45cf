/*
 * Entry point: hardware services are configured first, then the Avalonia app is built and run on
 * the classic desktop lifetime until its main window closes.
 */
using System;
using Avalonia;
using ReactiveUI.Avalonia;
using HardwareLib;

namespace TallaVia;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before Avalonia starts, so it has finished before App creates the main view model.
        HardwareServiceProvider.Configure();
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI(_ => { });
}
