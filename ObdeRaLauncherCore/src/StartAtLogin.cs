using System.Runtime.Versioning;
using System.Security;

namespace ObdeRa.Launcher.Core;

/// <summary>The computer's own entry that starts the launcher when the player signs in.</summary>
public interface IStartAtLogin
{
    /// <summary>Writes (or rewrites) the entry so it runs <paramref name="exe"/> with <paramref name="args"/>.</summary>
    void Write(string exe, IReadOnlyList<string> args);

    /// <summary>Removes the entry; no entry is not an error.</summary>
    void Remove();
}

public static class StartAtLogin
{
    /// <summary>The entry for the platform <see cref="Platforms.Current"/> names.</summary>
    public static IStartAtLogin ForThisComputer() => Platforms.Current switch
    {
        "windows-x64" when OperatingSystem.IsWindows() => new RunKey(),
        "macos-x64" or "macos-arm64" => new LaunchAgent(),
        _ => new XdgAutostart(),
    };

    /// <summary>On writes an entry that starts this launcher, minimised, with --at-login; off removes it.</summary>
    public static void Apply(IStartAtLogin entry, bool on)
    {
        if (!on)
        {
            entry.Remove();
            return;
        }
        var exe = Environment.ProcessPath ?? throw new IOException("The launcher's own path is unknown.");
        var args = new List<string>();
        // Run through the dotnet host, the entry starts the host with the launcher's assembly.
        if (Path.GetFileNameWithoutExtension(exe) == "dotnet" && System.Reflection.Assembly.GetEntryAssembly() is { } main)
            args.Add(main.Location);
        args.Add("--at-login");
        entry.Write(exe, args);
    }

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string Quoted(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>An XDG autostart entry: $XDG_CONFIG_HOME/autostart/obdera-launcher.desktop.</summary>
    private sealed class XdgAutostart : IStartAtLogin
    {
        private static string FilePath
        {
            get
            {
                var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                return Path.Combine(string.IsNullOrWhiteSpace(xdg) ? Path.Combine(Home, ".config") : xdg,
                    "autostart", "obdera-launcher.desktop");
            }
        }

        public void Write(string exe, IReadOnlyList<string> args) => AppPaths.WriteAtomic(FilePath, System.Text.Encoding.UTF8.GetBytes(
            "[Desktop Entry]\nType=Application\nName=ObdeRa Launcher\n" +
            $"Exec={string.Join(' ', args.Prepend(exe).Select(Quoted))}\nX-GNOME-Autostart-enabled=true\n"));

        public void Remove()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }

    /// <summary>A per-user launch agent: ~/Library/LaunchAgents/com.obdera.launcher.plist.</summary>
    private sealed class LaunchAgent : IStartAtLogin
    {
        private static string FilePath => Path.Combine(Home, "Library", "LaunchAgents", "com.obdera.launcher.plist");

        public void Write(string exe, IReadOnlyList<string> args) => AppPaths.WriteAtomic(FilePath, System.Text.Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>\n" +
            "<key>Label</key><string>com.obdera.launcher</string>\n<key>ProgramArguments</key><array>" +
            string.Concat(args.Prepend(exe).Select(a => "<string>" + SecurityElement.Escape(a) + "</string>")) +
            "</array>\n<key>RunAtLoad</key><true/>\n</dict></plist>\n"));

        public void Remove()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }

    /// <summary>The current user's Run key in the Windows registry.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class RunKey : IStartAtLogin
    {
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "ObdeRaLauncher";

        public void Write(string exe, IReadOnlyList<string> args)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
            key.SetValue(Name, string.Join(' ', args.Prepend(exe).Select(a => "\"" + a + "\"")));
        }

        public void Remove()
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key, writable: true);
            key?.DeleteValue(Name, throwOnMissingValue: false);
        }
    }
}
