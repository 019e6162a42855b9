using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObdeRa.Launcher.Core;

/// <summary>What the launcher remembers between runs.</summary>
public sealed class LauncherSettings
{
    /// <summary>One of <see cref="DisplayModes"/>.</summary>
    [JsonPropertyName("display_mode")] public string DisplayMode { get; set; } = DisplayModes.Borderless;
    /// <summary>"WIDTHxHEIGHT" or "desktop" (the default).</summary>
    [JsonPropertyName("resolution")] public string Resolution { get; set; } = ObdeRa.Launcher.Core.Resolution.Desktop;
    /// <summary>One of <see cref="GameStartActions"/>.</summary>
    [JsonPropertyName("on_game_start")] public string OnGameStart { get; set; } = GameStartActions.Minimise;
    /// <summary>Where the game lives. Defaults to <see cref="AppPaths.DefaultInstallDir"/>.</summary>
    [JsonPropertyName("install_dir")] public string InstallDir { get; set; } = AppPaths.DefaultInstallDir;
    /// <summary>Which game to follow: "live" or "test".</summary>
    [JsonPropertyName("channel")] public string Channel { get; set; } = "live";
    /// <summary>Low-spec mode, passed on to the game.</summary>
    [JsonPropertyName("low_spec")] public bool LowSpec { get; set; }
    /// <summary>"ask" every time there is a crash report to send, or "always".</summary>
    [JsonPropertyName("crash_reports")] public string CrashReports { get; set; } = "ask";
    /// <summary>Download updates while idle.</summary>
    [JsonPropertyName("predownload")] public bool Predownload { get; set; } = true;
    /// <summary>Start the launcher when the computer starts. Off until chosen.</summary>
    [JsonPropertyName("start_at_login")] public bool StartAtLogin { get; set; }
    /// <summary>Bytes per second for game downloads. Zero means no limit.</summary>
    [JsonPropertyName("bandwidth_limit")] public long BandwidthLimit { get; set; }
    /// <summary>Whether play times are reported to the server. Null until the player has chosen.</summary>
    [JsonPropertyName("play_stats")] public bool? PlayStats { get; set; }

    /// <summary>The stats server's identifier for this copy.</summary>
    [JsonPropertyName("stats_id")] public string? StatsId { get; set; }

    /// <summary>
    /// Identifies this copy to the account it signs in with. Replaced by <see cref="EnsureDeviceId"/> when missing
    /// or malformed.
    /// </summary>
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }

    /// <summary>A fresh <see cref="DeviceId"/>, when there is not a valid one already.</summary>
    public bool EnsureDeviceId()
    {
        var existing = DeviceId;
        // Kept only if 8 to 200 characters, each an ASCII letter, digit, '-' or '_'. Null, empty,
        // too long or any other character gets a new id. Returns false when the id is kept.
        if (existing is not null && existing.Length is >= 8 and <= 200
            && existing.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            return false;
        }

        // The new id must pass the check above, or every run would replace it again.
        DeviceId = Pkce.Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        return true;
    }

    public static string PathIn(string folder) => Path.Combine(folder, "settings.json");

    public static LauncherSettings Load(string folder)
    {
        // Only IO and JSON errors fall back to defaults. Any other exception, such as access being
        // denied, propagates to the caller.
        try
        {
            var path = PathIn(folder);
            if (File.Exists(path))
            {
                // A file holding JSON null deserializes to null and gives defaults. Properties
                // missing from the file keep their initialisers. Words are taken as written;
                // DisplayModes.Clean and GameStartActions.Clean replace unknown ones where they
                // are used.
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path)) ?? new LauncherSettings();
            }
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
        }

        return new LauncherSettings();
    }

    /// <summary>
    /// The file is written indented.
    /// </summary>
    public void Save(string folder) =>
        AppPaths.WriteAtomic(PathIn(folder), JsonSerializer.SerializeToUtf8Bytes(this, Write), false);

    private static readonly JsonSerializerOptions Write = new() { WriteIndented = true };
}

/// <summary>The size, last-write time and checksum of one installed file.</summary>
public sealed class FileRecord
{
    [JsonPropertyName("size")] public long Size { get; set; }

    /// <summary>UTC ticks of the file's last-write time when its checksum was last recorded.</summary>
    [JsonPropertyName("mtime")] public long MTimeTicks { get; set; }

    /// <summary>Lower-case hex of the SHA-256 of the file's bytes.</summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>What the launcher knows about the installed build, kept next to the game.</summary>
public sealed class InstallState
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("channel")] public string Channel { get; set; } = "live";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    /// <summary>The SHA-256 of the build's archive, when there is one.</summary>
    [JsonPropertyName("archive_sha256")] public string? ArchiveSha256 { get; set; }
    [JsonPropertyName("exe")] public string Exe { get; set; } = "";
    [JsonPropertyName("args")] public List<string> Args { get; set; } = [];

    /// <summary>What each of the game's files is, by path from the install's top directory (slash-separated).</summary>
    [JsonPropertyName("files")] public Dictionary<string, FileRecord> Files { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>How far an install has got: bytes and files done of the total, and what it is doing now.</summary>
public sealed record InstallProgress(long Done, long Total, int FilesDone, int FilesTotal, string Phase);
