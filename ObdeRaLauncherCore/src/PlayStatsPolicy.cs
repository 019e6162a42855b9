using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ObdeRa.Launcher.Core;

/// <summary>
/// Product rule, coded once: ask on the first game launch only, stay silent
/// afterwards, mint a stats id ONLY on an explicit "yes" — no id exists while
/// stats are off.
/// </summary>
public static class PlayStatsPolicy
{
    /// <summary>
    /// Both null, which means never asked, and false count as off.
    /// </summary>
    public static bool On(LauncherSettings s) => s.PlayStats == true;

    /// <summary>The question is due exactly once: while the answer is still unknown.</summary>
    public static bool ShouldAsk(LauncherSettings s) => s.PlayStats is null;

    public static void Answer(LauncherSettings s, bool yes)
    {
        s.PlayStats = yes;
        // A repeated yes keeps an existing valid id, and a malformed id is replaced.
        if (yes && !ValidId(s.StatsId)) s.StatsId = NewId();
        if (!yes) s.StatsId = null;     // off really means nothing on disk identifies
    }

    /// <summary>32 random hex characters — no account, not hardware-derived.</summary>
    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Only lowercase letters pass, which matches the lowercase form NewId produces.
    /// </summary>
    public static bool ValidId(string id) => id is not null && Regex.IsMatch(id, @"^[0-9a-f]{32}$");
}
