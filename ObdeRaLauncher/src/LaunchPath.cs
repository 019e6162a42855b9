using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using ObdeRa.Launcher.Core;
using ObdeRa.Launcher.ViewModels;

namespace ObdeRa.Launcher;

/// <summary>
/// The ends of the application's own lifetime — showing or hiding the window,
/// quitting — and the away-while-the-game-runs contract between them (the
/// launcher goes away while the game runs and comes back when it exits).
/// </summary>
internal sealed class LaunchPath
{
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly Window _window;
    private bool _awayForGame;

    private LaunchPath(IClassicDesktopStyleApplicationLifetime desktop, Window window)
    {
        _desktop = desktop;
        _window = window;
    }

    public static void Attach(Application app, IClassicDesktopStyleApplicationLifetime desktop,
                              Window window, MainViewModel vm, bool atLogin)
    {
        var path = new LaunchPath(desktop, window);

        // The screens are knowable once the window is open. Reaching for them
        // earlier would reach for a window the platform has not produced yet.
        vm.DesktopSize = () => SizeOf(window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary);
        window.Opened += (_, _) =>
        {
            // A state set before the window is shown is dropped; only the first opening minimises.
            if (atLogin)
            {
                // Start at login opens minimised.
                window.WindowState = WindowState.Minimized;
                atLogin = false;
            }
            try
            {
                vm.ScreensKnown(window.Screens.All.Select(SizeOf).OfType<Resolution>());
            }
            catch (Exception e)
            {
                LauncherLog.Warn($"Could not read the screens: {e.Message}");
            }
        };

        vm.GameStarted += path.GameStarted;
        vm.GameEnded += path.GameEnded;

        path.AddTray(app, vm);

        // A second open from the desktop comes back to this one.
        if (app.TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
        {
            activatable.Activated += (_, e) =>
            {
                if (e.Kind == ActivationKind.Reopen) path.ShowWindow();
            };
        }
    }

    private static Resolution? SizeOf(Avalonia.Platform.Screen? s) =>
        s is null || s.Bounds.Width <= 0 || s.Bounds.Height <= 0
            ? null : new Resolution(s.Bounds.Width, s.Bounds.Height);

    private void GameStarted(string action)
    {
        switch (action)
        {
            case GameStartActions.Minimise:
                _window.WindowState = WindowState.Minimized;
                _awayForGame = true;
                break;
            case GameStartActions.Tray:
                _window.Hide();
                _awayForGame = true;
                break;
            default:
                break;
        }
    }

    private void GameEnded()
    {
        if (!_awayForGame) return;
        _awayForGame = false;
        ShowWindow();
    }

    private void ShowWindow()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void AddTray(Application app, MainViewModel vm)
    {
        try
        {
            string icon = OperatingSystem.IsWindows() ? "app.ico" : "app_icon_256.png";
            using var stream = Avalonia.Platform.AssetLoader.Open(
                new Uri($"avares://ObdeRaLauncher/Assets/Art/{icon}"));

            var show = new NativeMenuItem("Open ObdeRa");
            show.Click += (_, _) => ShowWindow();

            var play = new NativeMenuItem("Play");
            play.Click += (_, _) => { ShowWindow(); vm.PlayFromTray(); };

            var quit = new NativeMenuItem("Quit");
            quit.Click += (_, _) => _desktop.Shutdown();

            var menu = new NativeMenu();
            menu.Items.Add(show);
            menu.Items.Add(play);
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(quit);

            var tray = new TrayIcon
            {
                Icon = new WindowIcon(stream),
                ToolTipText = "Heavenbound: The ObdeRa",
                Menu = menu,
                IsVisible = true,
            };
            tray.Clicked += (_, _) => ShowWindow();
            TrayIcon.SetIcons(app, new TrayIcons { tray });
        }
        catch (Exception e)
        {
            LauncherLog.Warn($"No tray icon: {e.Message}");
        }
    }
}
