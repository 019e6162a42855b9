using System.Runtime.CompilerServices;

namespace ObdeRa.Launcher.Tests;

/// <summary>Every test's per-user folders (data, config) live under one temporary folder.</summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "obdera-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        // Sign-in runs the way it does here: the launcher asks for the site's approval page itself.
        Environment.SetEnvironmentVariable("OBDERA_DEV_BROWSER", "fetch");
        Environment.SetEnvironmentVariable("OBDERA_GAME_SECONDS", "1");
    }

    /// <summary>A fresh empty folder for one test.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
