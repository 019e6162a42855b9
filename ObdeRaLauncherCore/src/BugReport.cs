using System.Text;
using System.Text.Json;

namespace ObdeRa.Launcher.Core;

/// <summary>A bug or crash report as the player filled it in, with its
/// versions and optional logs and pictures.</summary>
public sealed record BugReport(
    string Title,
    string WhatHappened,
    string Steps,
    string Version,         // launcher version
    string GameVersion,     // "" when the game isn't installed
    string Platform,
    string Source,
    string? LogName = null,
    string? LogBase64 = null,
    IReadOnlyList<ReportPicture>? Pictures = null)
{
    public const int TitleMin = 3, TitleMax = 120, WhatMin = 5, TextMax = 4000, VersionMax = 60;

    /// <summary>What is sent as the description, with the game version appended.</summary>
    public string WhatHappenedSent
    {
        get
        {
            // The suffix is reserved before clipping, so the result never exceeds TextMax.
            // Example: GameVersion "1.2" gives an 18-character suffix, so the description is
            // clipped to 3982.
            string versions = "\n\nGame version " + (GameVersion.Length > 0 ? GameVersion : "not installed");
            return Clip(WhatHappened, TextMax - versions.Length) + versions;
        }
    }

    /// <summary>The JSON body sent for the report.</summary>
    public string ToJson()
    {
        using var stream = new MemoryStream();
        using var j = new Utf8JsonWriter(stream);
        j.WriteStartObject();
        string title = Clip(Title, TitleMax);
        // A title shorter than TitleMin gets " report" added: "ab" becomes "ab report", and an
        // empty title becomes "report".
        j.WriteString("title", title.Length >= TitleMin ? title : (title + " report").Trim());
        j.WriteString("what_happened", WhatHappenedSent);
        j.WriteString("steps", Clip(Steps, TextMax));
        j.WriteString("version", Clip(Version, VersionMax));
        j.WriteString("platform", Platform);
        j.WriteString("source", Source);
        if (LogBase64 != null)
        {
            j.WriteString("log_name", LogName ?? "logs.zip");
            j.WriteString("log", LogBase64);
        }
        if (Pictures is { Count: > 0 })
        {
            j.WriteStartArray("images");
            // The cap is applied again here because Pictures can be set through the constructor
            // without WithPictures.
            foreach (var p in Pictures.Take(ReportPictures.MaxCount))
            {
                j.WriteStartObject();
                j.WriteString("name", p.Name);
                j.WriteBase64String("data", p.Data);
                j.WriteEndObject();
            }
            j.WriteEndArray();
        }
        j.WriteEndObject();
        // The writer buffers, so it must be flushed before the stream is read.
        j.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static string Clip(string s, int max)
    {
        // Scrubbing can change the length, so it runs before the cut. That way the limit applies
        // to the text actually sent.
        s = PathScrub.Scrub(s.Trim());
        return s.Length > max ? s[..max] : s;
    }

    /// <summary>The same report with up to three pictures attached.</summary>
    public BugReport WithPictures(IEnumerable<ReportPicture> pictures) =>
        this with { Pictures = pictures.Take(ReportPictures.MaxCount).ToList() };

    /// <summary>The same report with the logs archive attached, base64-encoded.</summary>
    public BugReport WithLogs(string name, byte[] zip) =>
        this with { LogName = name, LogBase64 = Convert.ToBase64String(zip) };

    /// <summary>A smaller archive, for when the first one is too large to send.</summary>
    public BugReport WithSmallerLogs(int maxBytes)
    {
        if (LogBase64 == null) return this;
        byte[] zip = Convert.FromBase64String(LogBase64);
        // The entries go through Zip again, so they are scrubbed again, this time with the default
        // home.
        byte[] repacked = ReportBundle.Zip(ReportBundle.Read(zip), maxBytes);
        return this with { LogBase64 = Convert.ToBase64String(repacked) };
    }
}
