/*
 * Holds platform naming, version ordering and launcher gating. Platforms.Current gives the key
 * used for platform and launcher lookups, and Versions.Compare orders version strings.
 * LauncherDecision.For combines both to say whether this launcher may play, must update first, or
 * has a newer release to stage.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ObdeRa.Launcher.Core
{
    public static class Platforms
    {
        public static string Current
        {
            get
            {
                if (OperatingSystem.IsWindows())
                    return "windows-x64";
                // Any OS other than Windows and macOS is reported as linux-x64, and Windows and
                // Linux are named x64 whatever the architecture.
                if (!OperatingSystem.IsMacOS())
                    return "linux-x64";
                return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "macos-arm64" : "macos-x64";
            }
        }
    }

    public static class Versions
    {
        /// <summary>
        /// Numeric parts are compared left to right, with missing parts counting as 0, so "1.2"
        /// equals "1.2.0". On equal numbers, no suffix beats any suffix ("1.0" &gt; "1.0-beta"),
        /// and two suffixes compare ordinally, so "1.0-rc10" &lt; "1.0-rc2".
        /// </summary>
        public static int Compare(string a, string b)
        {
            (long[] numbersA, string suffixA) = Parse(a);
            (long[] numbersB, string suffixB) = Parse(b);
            for (int i = 0; i < Math.Max(numbersA.Length, numbersB.Length); i++)
            {
                long left = i < numbersA.Length ? numbersA[i] : 0;
                long right = i < numbersB.Length ? numbersB[i] : 0;
                if (left != right)
                    return left.CompareTo(right);
            }
            if (suffixA == suffixB)
                return 0;
            if (suffixA.Length == 0)
                return 1;
            if (suffixB.Length == 0)
                return -1;
            return string.CompareOrdinal(suffixA, suffixB);
        }

        internal static (long[] Numbers, string Suffix) Parse(string v)
        {
            // A leading v is dropped and only the first dash splits off the suffix. Non-numeric
            // parts count as 0, so "1.x" reads as 1.0.
            v = v.Trim().TrimStart('v', 'V');
            int dash = v.IndexOf('-');
            string suffix = dash < 0 ? "" : v.Substring(dash + 1);
            string core = dash >= 0 ? v.Substring(0, dash) : v;
            long[] numbers = core.Split('.').Select(x => long.TryParse(x, out long n) ? n : 0L).ToArray();
            return (numbers, suffix);
        }
    }

    /// <summary>What the manifest lets this launcher do.</summary>
    public enum LauncherOutcome { LauncherRequired, NoBuilds, PlatformMissing, Ready }

    /// <summary>
    /// Stage is the release to fetch for self-update, or null; StageRequired is true only when the
    /// current launcher is below min_launcher.
    /// </summary>
    public sealed record LauncherDecision(LauncherOutcome Outcome, LauncherRelease Stage, bool StageRequired)
    {
        public static LauncherDecision For(GameManifest m, string current, string platform, bool canSelfUpdate)
        {
            LauncherRelease release = m.LauncherFor(platform);
            // Below min_launcher the build check is skipped; Stage is the platform's release even
            // if not newer, or null when self-update is impossible.
            if (Versions.Compare(current, m.MinLauncher) < 0)
                return new LauncherDecision(LauncherOutcome.LauncherRequired, canSelfUpdate ? release : null, true);

            // Otherwise a release is staged only when strictly newer, e.g. current 1.4 against
            // 1.5, and staging does not stop play.
            LauncherRelease stage = release != null && canSelfUpdate && Versions.Compare(release.Version, current) > 0 ? release : null;
            // NoBuilds wins over PlatformMissing; Ready only means this platform has a build.
            LauncherOutcome outcome = m.Platforms.Count == 0
                ? LauncherOutcome.NoBuilds
                : !m.Platforms.ContainsKey(platform)
                    ? LauncherOutcome.PlatformMissing
                    : LauncherOutcome.Ready;
            return new LauncherDecision(outcome, stage, false);
        }
    }
}
