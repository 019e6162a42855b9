namespace ObdeRa.Launcher.Core;

/// <summary>The answers to the crash question.</summary>
public enum CrashChoice { SendThisTime, DontSend, AlwaysSendFromNow }

/// <summary>What a crash report is allowed to do on its own. The question asked
/// before each one can be switched off for good from settings.</summary>
public static class CrashPolicy
{
    /// <summary>
    /// This is the stored setting value. Anything other than Always means the question is asked.
    /// </summary>
    public const string Ask = "ask", Always = "always";

    /// <summary>Send without asking at all.</summary>
    public static bool AlwaysSend(LauncherSettings s) => s.CrashReports == Always;

    /// <summary>Apply the answer from the crash question. Returns whether
    /// to send.</summary>
    public static bool Apply(LauncherSettings s, CrashChoice choice)
    {
        // Only AlwaysSendFromNow is persisted. DontSend stores nothing, so the question comes back on the
        // next crash. Every choice except DontSend sends.
        if (choice == CrashChoice.AlwaysSendFromNow) s.CrashReports = Always;
        return choice != CrashChoice.DontSend;
    }
}

/// <summary>A crash noticed on the last run, waiting for its report to be sent.</summary>
public sealed class PendingCrash
{
    [System.Text.Json.Serialization.JsonPropertyName("kind")]
    public string Kind { get; set; } = "game";

    [System.Text.Json.Serialization.JsonPropertyName("game_version")]
    public string GameVersion { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; set; } = "";   // the launcher's

    /// <summary>
    /// Set at construction. A stored file without "at" therefore gets the time it was loaded.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("at")]
    public string At { get; set; } = DateTimeOffset.UtcNow.ToString("o");

    [System.Text.Json.Serialization.JsonPropertyName("exit_code")]
    public int? ExitCode { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("minutes")]
    public double Minutes { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("detail")]
    public string Detail { get; set; } = "";

    /// <summary>
    /// Any kind other than "launcher" is reported as a game crash.
    /// </summary>
    public string Title => Kind == "launcher"
        ? "Crash: the launcher closed unexpectedly"
        : $"Crash: the game closed unexpectedly{(ExitCode is int code ? $" (exit code {code})" : "")}";

    public string WhatHappened => Kind == "launcher"
        ? $"Launcher {Version} stopped at {At}.\n{Detail}"
        : $"Game {GameVersion} stopped after {Minutes:0.#} minutes, at {At}, with exit code {ExitCode?.ToString() ?? "unknown"}.";
}

/// <summary>The crash waiting to be reported, kept in the data folder so it
/// survives restarting the launcher.</summary>
public sealed class CrashInbox(string dataDir)
{
    private string Folder => Path.Combine(dataDir, "reports");
    /// <summary>
    /// There is one file per kind, so saving a crash replaces the pending one of the same kind.
    /// </summary>
    private string JsonPath(string kind) => Path.Combine(Folder, "pending-" + kind + ".json");
    public string ZipPath(string kind) => Path.Combine(Folder, "pending-" + kind + ".zip");

    public void Save(PendingCrash crash, byte[]? zip)
    {
        // The zip is written before the JSON, so once the JSON exists its logs are already on
        // disk; a crash without logs drops the zip of the one it replaces.
        if (zip != null) AppPaths.WriteAtomic(ZipPath(crash.Kind), zip, false);
        else if (File.Exists(ZipPath(crash.Kind))) File.Delete(ZipPath(crash.Kind));
        AppPaths.WriteAtomic(JsonPath(crash.Kind), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(crash), false);
    }

    /// <summary>
    /// A missing, unreadable or malformed file all count as no pending crash.
    /// </summary>
    public PendingCrash? Load(string kind)
    {
        // ReadAllBytes, not ReadAllText: text decoding would turn a file with a
        // bad byte into mojibake, so a corrupt report would be carried on as a
        // mangled one instead of discarded.
        try { return File.Exists(JsonPath(kind)) ? System.Text.Json.JsonSerializer.Deserialize<PendingCrash>(File.ReadAllBytes(JsonPath(kind))) : null; }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The logs the crash was packed with, if it has them.</summary>
    public byte[]? LoadZip(string kind)
    {
        try { return File.Exists(ZipPath(kind)) ? File.ReadAllBytes(ZipPath(kind)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public void Clear(string kind)
    {
        // Each delete has its own try, so a failure on the JSON still lets the zip be removed.
        foreach (var path in new[] { JsonPath(kind), ZipPath(kind) })
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* harmless */ }
    }
}
