/*
 * Builds one play-session report from the launch and exit times, the exit code and an optional
 * perf reading, then serialises it to JSON using the snake_case names set on each property.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace ObdeRa.Launcher.Core;

/// <summary>
/// One play session report. The launcher sends this — and ONLY this — after a
/// genuine exit, and only when the player turned stats sharing on. No machine,
/// session or trace identifiers.
/// </summary>
public sealed record PlaySession
{
    [JsonPropertyName("install_id")] public string InstallId { get; init; } = "";
    [JsonPropertyName("launcher_version")] public string LauncherVersion { get; init; } = "";
    [JsonPropertyName("platform")] public string Platform { get; init; } = "";
    [JsonPropertyName("game_version")] public string GameVersion { get; init; } = "";
    [JsonPropertyName("started")] public string Started { get; init; } = "";     // UTC ISO
    [JsonPropertyName("minutes")] public double Minutes { get; init; }
    [JsonPropertyName("exit_code")] public int? ExitCode { get; init; }
    [JsonPropertyName("crashed")] public bool Crashed { get; init; }
    [JsonPropertyName("fps_avg")] public double? FpsAvg { get; init; }
    [JsonPropertyName("fps_low1")] public double? FpsLow1 { get; init; }

    /// <summary>
    /// Minutes is rounded to one decimal, then clamped to 0..10080 (one week), so a 95-second
    /// session gives 1.6 and an end before the start gives 0. Any nonzero exit code counts as a
    /// crash. A null perf leaves both fps fields null.
    /// </summary>
    public static PlaySession For(string installId, string gameVersion, DateTime startedUtc,
        DateTime endedUtc, int exitCode, Perf? perf,
        string launcherVersion = null, string platform = null) => new()
    {
        InstallId = installId,
        LauncherVersion = launcherVersion ?? SelfUpdate.CurrentVersion,
        Platform = platform ?? Platforms.Current,
        GameVersion = gameVersion,
        Started = startedUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        Minutes = Math.Clamp(Math.Round((endedUtc - startedUtc).TotalMinutes, 1), 0, 7 * 24 * 60),
        ExitCode = exitCode,
        Crashed = exitCode != 0,
        FpsAvg = perf?.Avg,
        FpsLow1 = perf?.Low1,
    };

    /// <summary>
    /// Uses the default serializer options, so null fps values are written out as JSON null rather
    /// than omitted.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this);
}
