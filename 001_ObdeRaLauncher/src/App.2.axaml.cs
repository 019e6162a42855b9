using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ObdeRa.Launcher.ViewModels;

namespace ObdeRa.Launcher;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Blocks until the font fixup finishes, so it is done before the main window is built.
        FixupWindowFonts(AppContext.BaseDirectory).Wait();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var config = LauncherConfig.Load(AppContext.BaseDirectory);
            var vm     = new MainViewModel(config, AppContext.BaseDirectory);
            var win    = new MainWindow { DataContext = vm };
            win.Opened += async (_, _) => await FixupWindowFonts(AppContext.BaseDirectory);
            desktop.MainWindow = win;
            // Closing the main window does not end the app; shutdown must be requested explicitly.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
