using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ObdeRa.Launcher.Core;

/// <summary>
/// The game's own <c>[perf] avg=N low1=M</c> log line. These two numbers plus
/// play time are the only performance data that ever leave the machine — no
/// hardware details, no logs, nothing identifying. Parsed from the tail of the
/// game log; a log without the line simply yields none.
/// </summary>
public sealed record Perf(double Avg, double Low1)
{
    /// <summary>
    /// Only unsigned decimals match: no sign and no exponent, so negative readings never parse.
    /// </summary>
    private static readonly Regex Line = new(
        @"\[perf\]\s+avg=(?<avg>\d+(?:\.\d+)?)\s+low1=(?<low>\d+(?:\.\d+)?)", RegexOptions.CultureInvariant);

    /// <summary>The last numeric reading in log text, or null.</summary>
    public static Perf? Parse(string log)
    {
        if (string.IsNullOrEmpty(log)) return null;
        var all = Line.Matches(log);
        if (all.Count == 0) return null;
        // A log can hold many readings, and only the latest one counts.
        var last = all[^1];
        if (!double.TryParse(last.Groups["avg"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var avg)
            || !double.TryParse(last.Groups["low"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var low1)) return null;
        // A game rendering at four-digit framerates is a broken line — not evidence worth keeping or sending.
        if (avg > 1000 || low1 > 1000) return null;
        // Rounded to one decimal place, so 59.96 becomes 60.0.
        return new Perf(Math.Round(avg, 1), Math.Round(low1, 1));
    }

    /// <summary>
    /// The log file at the end of a play session, if one was just written:
    /// its most recent perf reading. <paramref name="sinceUtc"/> guards against
    /// a stale log from an earlier session.
    /// </summary>
    public static Perf FromLog(string path, DateTime sinceUtc)
    {
        if (path is null) return null;
        try
        {
            // A log last written before the session started belongs to an earlier run.
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < sinceUtc) return null;
            // 256 KiB tail at most, never the whole log
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The share flags let the game keep writing or delete the file while it is read. A
            // seek into the tail can split the first line, which then just fails to match.
            if (stream.Length > 262_144) stream.Seek(-262_144, SeekOrigin.End);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return Parse(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
