namespace ObdeRa.Launcher.Core;

/// <summary>
/// Where the game leaves its log and crash files on this computer. The game names its folders after
/// the company and product written in its <c>app.info</c> (first and second line).
/// </summary>
public sealed class GameLogs
{
    private const int MaxRead = 8 * 1024 * 1024;
    private readonly string _home;
    private readonly string _config;

    private GameLogs(string home, string config)
    {
        _home = home;
        _config = config;
    }

    public static GameLogs ForThisComputer()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        return new GameLogs(home, string.IsNullOrWhiteSpace(xdg) ? Path.Combine(home, ".config") : xdg);
    }

    /// <summary>The game's company and product, from the app.info inside the install, or null.</summary>
    private static (string Company, string Product)? Names(string installDir)
    {
        try
        {
            var info = Directory.EnumerateFiles(installDir, "app.info",
                new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3 }).FirstOrDefault();
            var lines = info is null ? [] : File.ReadAllLines(info);
            return lines.Length >= 2 && lines[0].Trim().Length > 0 && lines[1].Trim().Length > 0
                ? (lines[0].Trim(), lines[1].Trim()) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The game's Player.log for this install, or null when the install does not name it.</summary>
    public string? PlayerLog(string installDir)
    {
        if (Names(installDir) is not var (company, product)) return null;
        var folder = OperatingSystem.IsWindows() ? Path.Combine(_home, "AppData", "LocalLow")
            : OperatingSystem.IsMacOS() ? Path.Combine(_home, "Library", "Logs")
            : Path.Combine(_config, "unity3d");
        return Path.Combine(folder, company, product, "Player.log");
    }

    /// <summary>The newest of the game's crash folders written at or after <paramref name="cutoff"/>, or null.</summary>
    public string? NewestCrashFolder(string installDir, DateTime cutoff)
    {
        if (Names(installDir) is not var (company, product)) return null;
        var crashes = Path.Combine(Path.GetTempPath(), company, product, "Crashes");
        try
        {
            return Directory.Exists(crashes)
                ? new DirectoryInfo(crashes).EnumerateDirectories()
                    .Where(d => d.LastWriteTimeUtc >= cutoff)
                    .MaxBy(d => d.LastWriteTimeUtc)?.FullName
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Every readable file of a crash folder, under "crash/".</summary>
    public static List<ReportFile> CrashFolderFiles(string folder)
    {
        var files = new List<ReportFile>();
        foreach (var path in Directory.EnumerateFiles(folder))
        {
            if (ReadShared(path) is { } data)
            {
                var name = Path.GetFileName(path);
                files.Add(new ReportFile("crash/" + name, data, ReportBundle.IsTextName(name)));
            }
        }
        return files;
    }

    /// <summary>macOS's newest diagnostic report for the game written since <paramref name="cutoff"/>; null elsewhere.</summary>
    public string? MacDiagnostic(string exeName, DateTime cutoff)
    {
        if (!OperatingSystem.IsMacOS()) return null;
        var folder = Path.Combine(_home, "Library", "Logs", "DiagnosticReports");
        try
        {
            return Directory.Exists(folder)
                ? new DirectoryInfo(folder).EnumerateFiles(exeName + "*")
                    .Where(f => f.Extension is ".ips" or ".crash" && f.LastWriteTimeUtc >= cutoff)
                    .MaxBy(f => f.LastWriteTimeUtc)?.FullName
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The file's last 8 MiB at most, read while the game may still hold it open; null when it
    /// cannot be read.
    /// </summary>
    public static byte[]? ReadShared(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > MaxRead) stream.Seek(-MaxRead, SeekOrigin.End);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
