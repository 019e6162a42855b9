/*
 * On a classic desktop lifetime, turns the command-line arguments into a config, builds the view
 * model and main window from it, hands both to LaunchPath with an at-login flag, then sets the
 * main window. Other lifetimes get no window at all.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Controls.Primitives;
using ObdeRa.Launcher.ViewModels;

namespace ObdeRa.Launcher;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        // Args may be null; the empty array keeps the config parse and the flag check working.
        var args = desktop.Args ?? [];
        var cfg = LauncherConfig.From(args);
        var vm = new MainViewModel(cfg);
        var window = new MainWindow(vm, cfg);
        LaunchPath.Attach(this, desktop, window, vm, atLogin: args.Contains("--at-login"));
        desktop.MainWindow = window;
        base.OnFrameworkInitializationCompleted();
    }
}
