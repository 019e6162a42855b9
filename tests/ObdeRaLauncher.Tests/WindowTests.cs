/*
 * Headless UI tests build the launcher's main window against a local test site and drive it
 * through real pointer input and view-model commands. Each test starts a Site, takes a fresh data
 * folder, builds the window through the Window helper, shows it and waits with Until for a phase
 * or for closing. One test checks that a scripted run writes a PNG capture and a self-test report
 * and then closes the window. Another clicks the title-strip buttons while an overlay is open. The
 * last covers starting at login and the game hiding the window and bringing it back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObdeRa.Launcher.Core;
using ObdeRa.Launcher.ViewModels;
using static ObdeRa.Launcher.Tests.Launcher;

namespace ObdeRa.Launcher.Tests;

/// <summary>The window as App makes it: its chrome, the DevScript smoke run, and the way it goes and comes back.</summary>
public class WindowTests
{
    private static MainWindow Window(Site site, string data, string? script = null)
    {
        // With no script given, devScript stays null and the window runs without a scripted
        // sequence.
        var cfg = Config(site.Origin, site.PublicKey, data, devScript: script);
        return new MainWindow(new MainViewModel(cfg), cfg);
    }

    [AvaloniaFact]
    public async Task TheDevScriptCapturesRunsTheSelftestAndEnds()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var (png, self) = (Path.Combine(data, "home.png"), Path.Combine(data, "self.txt"));
        // Steps are separated by semicolons, and the final exit closes the window, which sets
        // closed and ends the wait below.
        var window = Window(site, data, $"wait:1;capture:{png};selftest:{self};exit");
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();
        await Until(() => closed);
        // These four bytes are the start of the standard PNG file signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(png)[..4]);
        Assert.Contains("roundtrip=True", File.ReadAllText(self));
        Assert.Contains("cleared=True", File.ReadAllText(self));
    }

    [AvaloniaFact]
    public async Task TheChromeMinimisesMaximisesAndCloses()
    {
        using var site = Site.Start();
        var window = Window(site, TestEnvironment.NewFolder());
        window.Show();
        var vm = (MainViewModel)window.DataContext!;
        await Until(() => vm.Phase == Phase.SignedOut);
        // Buttons with the win class are taken in visual order; the asserts treat 0 as minimise, 1
        // as maximise or restore and 2 as close.
        var buttons = window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("win")).ToList();
        void Click(int i)
        {
            // A real press at the button: an open overlay's scrim must leave the title strip to it.
            Dispatcher.UIThread.RunJobs();
            // The press lands at the button's centre, translated into window coordinates.
            var at = buttons[i].TranslatePoint(new Point(buttons[i].Bounds.Width / 2, buttons[i].Bounds.Height / 2), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }
        // Opening settings puts the overlay up, so each click must pass over its scrim; the final
        // assert shows the clicks left it open.
        vm.ToggleSettingsCommand.Execute(null);

        Click(1);
        Assert.Equal(WindowState.Maximized, window.WindowState);
        Click(1);
        Assert.Equal(WindowState.Normal, window.WindowState);
        Click(0);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        var closed = false;
        window.Closed += (_, _) => closed = true;
        Click(2);
        Assert.True(closed);
        Assert.True(vm.SettingsOpen);
    }

    [AvaloniaFact]
    public async Task AtLoginOpensMinimisedAndTheGameSendsTheWindowAwayAndBack()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        (await Installed(site, data)).RequestClose();
        var window = Window(site, data);
        var vm = (MainViewModel)window.DataContext!;
        // Because atLogin is true, the window is already minimised when it is shown.
        LaunchPath.Attach(Application.Current!, new ClassicDesktopStyleApplicationLifetime(), window, vm, atLogin: true);
        LauncherLog.Init(data);
        // Counts the log lines that record a launcher start.
        int Starts() => File.ReadAllLines(LauncherLog.FilePath).Count(l => l.Contains(" started on "));
        window.Show();
        Assert.Equal(WindowState.Minimized, window.WindowState);
        await Until(() => vm.Phase == Phase.Play);
        // Restoring the window first lets the next step see the game minimise it.
        window.WindowState = WindowState.Normal;

        vm.PrimaryCommand.Execute(null);
        await Until(() => vm.Phase == Phase.Playing);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        await Until(() => vm.Phase == Phase.Play);
        Assert.Equal(WindowState.Normal, window.WindowState);

        // Back from the tray: the window opens again, neither minimised nor started again.
        vm.SetGameStartCommand.Execute(vm.GameStartChoices.Single(c => c.Value == "tray"));
        vm.PrimaryCommand.Execute(null);
        await Until(() => vm.Phase == Phase.Playing);
        Assert.False(window.IsVisible);
        await Until(() => vm.Phase == Phase.Play && window.IsVisible);
        Assert.Equal(WindowState.Normal, window.WindowState);
        // A single start line shows that coming back from the tray did not start the launcher
        // again.
        Assert.Equal(1, Starts());
        window.Close();
    }
}
