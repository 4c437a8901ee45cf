using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using HardwareLib;
using HardwareLib.Devices;
using HardwareLib.Enums;
using HardwareLib.Interfaces;
using ReactiveUI.Avalonia;
using TallaVia;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The program's App under Avalonia.Headless, with ReactiveUI as Program.BuildAvaloniaApp sets it up.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        // The hardware services first, as Program.Main configures them before Avalonia starts.
        AppBuilder.Configure(() => Units.Manager is null ? null : new App()).UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI(_ => { })
            // The desktop lifetime that Program starts with (its setter refuses once the app is set up).
            .AfterSetup(builder => typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(builder.Instance, new ClassicDesktopStyleApplicationLifetime()));

    /// <summary>
    /// The windows opened so far and still open (the main window, dialogs, message boxes).
    /// </summary>
    public static IEnumerable<Window> Windows => Opened.Where(w => w.IsVisible);

    private static readonly List<Window> Opened = new();

    static TestApp()
    {
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => Opened.Add((Window)sender!));
    }

    /// <summary>
    /// The desktop lifetime under which App built the main window (shown once).
    /// </summary>
    public static IClassicDesktopStyleApplicationLifetime Desktop
    {
        get
        {
            var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
            if (desktop.MainWindow is null)
            {
                Application.Current.OnFrameworkInitializationCompleted();
            }
            desktop.MainWindow!.Show();
            return desktop;
        }
    }

    /// <summary>
    /// Runs the UI thread's queue until the condition holds or the time runs out.
    /// </summary>
    public static async Task<bool> Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        return condition();
    }
}

/// <summary>
/// The lab units of the stand-in (stubs/run-env.sh PHYS CHEM BIO): /dev/ttyUSB0..2 and PHYS-0001,
/// CHEM-0001, BIO-0001, reached through the ILabManager that Program configures.
/// </summary>
public static class Units
{
    public static readonly ILabManager Manager;

    static Units()
    {
        // Off the UI thread, as Program.Main calls it before Avalonia starts.
        Task.Run(HardwareServiceProvider.Configure).Wait();
        Manager = HardwareServiceProvider.GetService<ILabManager>();
    }

    public static async Task<DeviceInfo> Find(ConnectionType type, string lab)
    {
        // A unit that did not answer one scan in time is looked for again, as the user would.
        for (var scan = 1; ; scan++)
        {
            var devices = await Manager.GetDevicesAsync(type);
            var device = devices.FirstOrDefault(d => type == ConnectionType.Usb ? d.Name == lab : d.Name.StartsWith(lab + "-"));
            if (device is not null || scan == 3)
            {
                return device ?? throw new InvalidOperationException($"{lab} not found over {type}");
            }
        }
    }

    public static async Task<ILabDevice> Connect(ConnectionType type, string lab) =>
        await Manager.ConnectToLab(await Find(type, lab));

    public static async Task DisconnectAll()
    {
        foreach (var lab in Manager.ConnectedLabs.ToArray())
        {
            await Manager.DisconnectLab(lab.DeviceInfo);
        }
    }

    public static async Task<bool> Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            await Task.Delay(100);
        }
        return condition();
    }
}
