/*
 * Starts the launcher. A pending self-update is applied first and can end the process before any
 * UI exists; after that, logging is set up in the data directory and crash hooks are installed
 * before the Avalonia desktop lifetime begins. Crashes are recorded through the view model's
 * recorder both from the unhandled-exception event and from a catch around startup, while failed
 * background tasks are only logged.
 */
using Avalonia;
using System.Threading.Tasks;
using Avalonia.Media;
using ObdeRa.Launcher.Core;
using ObdeRa.Launcher.ViewModels;

namespace ObdeRa.Launcher;

internal static class Program
{
    /// <summary>
    /// Avalonia on Windows needs the main thread in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Apply a pending self-update before any UI or session load.
        if (SelfUpdate.ApplyPendingAtStart(args))
            return;

        string dataDir = AppPaths.DataDir;
        // Logging is set up before the handlers below, so they can write to it from their first
        // use.
        LauncherLog.Init(dataDir);

        // Record unhandled crashes before the process dies.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Only an ExceptionObject of type Exception is recorded; any other object is ignored.
            if (e.ExceptionObject is Exception ex) MainViewModel.RecordLauncherCrash(dataDir, ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LauncherLog.Error("A background task failed", e.Exception);
            // Marking the exception observed after logging it means the failure is handled here
            // rather than passed on.
            e.SetObserved();
        };

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            MainViewModel.RecordLauncherCrash(dataDir, ex);
            // The crash is recorded first, then the bare throw lets the same exception end the
            // process with its original stack trace.
            throw;
        }
    }

    /// <summary>
    /// The default font family is loaded from a font bundled as an application asset.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new FontManagerOptions
            {
                DefaultFamilyName = "avares://ObdeRaLauncher/Assets/Fonts#Cormorant Garamond"
            })
            .LogToTrace();
}
