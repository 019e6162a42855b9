using Avalonia;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Threading;
using ObdeRa.Launcher.Core;
using ObdeRa.Launcher.ViewModels;

[assembly: AvaloniaTestApplication(typeof(ObdeRa.Launcher.Tests.Launcher))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdeRa.Launcher.Tests;

/// <summary>The launcher as the program joins it: the App, and a MainViewModel made from a LauncherConfig.</summary>
public static class Launcher
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .With(new FontManagerOptions { DefaultFamilyName = "avares://ObdeRaLauncher/Assets/Fonts#Cormorant Garamond" });

    /// <summary>A launcher over <paramref name="dataDir"/>, installing into its "game" folder unless its settings say otherwise.</summary>
    internal static MainViewModel Open(Site site, string dataDir, Action<LauncherSettings>? settings = null) =>
        new(Config(site.Origin, site.PublicKey, dataDir, settings));

    internal static LauncherConfig Config(Uri origin, byte[] key, string dataDir, Action<LauncherSettings>? settings = null,
        string? devScript = null)
    {
        if (!File.Exists(LauncherSettings.PathIn(dataDir)))
        {
            var s = new LauncherSettings { InstallDir = Path.Combine(dataDir, "game"), PlayStats = false };
            settings?.Invoke(s);
            s.Save(dataDir);
        }
        return new LauncherConfig { Origin = origin, PublicKey = key, DataDir = dataDir, DevScript = devScript };
    }

    /// <summary>Runs the dispatcher until <paramref name="done"/> holds.</summary>
    internal static async Task Until(Func<bool> done, double seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("the launcher did not get there in time");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>Started and signed in through the browser flow, resting on the phase the install calls for.</summary>
    internal static async Task<MainViewModel> SignedIn(Site site, string dataDir, Action<LauncherSettings>? settings = null)
    {
        var vm = Open(site, dataDir, settings);
        await vm.StartAsync();
        await Until(() => vm.Phase == Phase.SignedOut);
        vm.SignInCommand.Execute(null);
        try
        {
            await Until(() => vm.IsSignedIn && vm.Phase is Phase.Install or Phase.UpdateAvailable or Phase.Play);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException($"not signed in: {vm.Phase}, {vm.Title}, {vm.Detail}");
        }
        return vm;
    }

    /// <summary>Signed in and installed, through the main button and the install panel.</summary>
    internal static async Task<MainViewModel> Installed(Site site, string dataDir, Action<LauncherSettings>? settings = null)
    {
        var vm = await SignedIn(site, dataDir, settings);
        vm.PrimaryCommand.Execute(null);
        await Until(() => vm.InstallPanelOpen);
        vm.ConfirmInstallCommand.Execute(null);
        await Until(() => vm.Phase == Phase.Play);
        return vm;
    }
}
