/*
 * Turns fetched manifest JSON into a ManifestResult. Read parses the text, checks the game id and
 * lets a bare coming-soon notice through unsigned. Anything else must pass ManifestSignature
 * before Parse builds a GameManifest. Parse and its helpers Platform and Release report any
 * malformed field by throwing FormatException with a dotted location, which Read turns into an
 * Invalid result. The optional "next" block is the exception: Upcoming turns its errors into a
 * null build. Every file path and exe goes through SafeRelative, and launcher bundle links also go
 * through LinkStaysInside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObdeRa.Launcher.Core
{
    /// <summary>
    /// A build announced under "next": its version, the UTC moment it goes live, and its builds
    /// keyed by platform name.
    /// </summary>
    public sealed record UpcomingBuild(string Version, DateTimeOffset LiveAt, IReadOnlyDictionary<string, PlatformBuild> Platforms);

    /// <summary>What a fetched manifest turned out to be.</summary>
    public enum ManifestKind { Invalid, ComingSoon, Live }

    /// <summary>
    /// Manifest is set only for Live and Problem only for Invalid; a ComingSoon result carries
    /// neither.
    /// </summary>
    public sealed record ManifestResult(ManifestKind Kind, GameManifest Manifest = null, string Problem = null)
    {
        public static ManifestResult Bad(string why) => new ManifestResult(ManifestKind.Invalid, null, why);
    }

    public static class ManifestReader
    {
        /// <summary>
        /// Compared ordinally with the manifest's "game" field, and written into every GameManifest
        /// that Parse builds.
        /// </summary>
        public const string GameId = "obdera";

        public static ManifestResult Read(string json, byte[] publicKey)
        {
            JsonDocument doc;
            try
            {
                // JsonDocument must be disposed, so every read of root below happens inside the
                // using block that follows.
                doc = JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                return ManifestResult.Bad("the manifest is not JSON");
            }

            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return ManifestResult.Bad("the manifest is not an object");
                // Str gives null for a missing or non-string field, so such a manifest is reported
                // as belonging to another game.
                if (Str(root, "game") != GameId)
                    return ManifestResult.Bad("the manifest is for another game");
                // A coming-soon notice skips the signature check only when it has no "version"; a
                // manifest with a version must be signed even if its status says coming_soon.
                if (Str(root, "status") == "coming_soon" && !root.TryGetProperty("version", out _))
                    return new ManifestResult(ManifestKind.ComingSoon);
                // Verification runs on the raw root before any field is parsed, so Parse only ever
                // sees a manifest whose signature checks.
                if (!ManifestSignature.Verify(root, publicKey))
                    return ManifestResult.Bad("the manifest's signature does not check");
                try
                {
                    return new ManifestResult(ManifestKind.Live, Parse(root));
                }
                catch (FormatException ex)
                {
                    // The message carries the helper's location, e.g. "platforms.linux-x64.size
                    // must be a whole number of bytes".
                    return ManifestResult.Bad(ex.Message);
                }
            }
        }

        /// <summary>
        /// Platforms and launcher must be objects or the manifest fails. Launchers is optional and
        /// stays empty when it is missing or not an object.
        /// </summary>
        private static GameManifest Parse(JsonElement root)
        {
            string channel = Need(root, "channel");
            if (channel != "live" && channel != "test")
                throw new FormatException("unknown channel");

            // Keys are ordinal and case-sensitive. A repeated JSON property name overwrites the
            // earlier entry, so the last one wins.
            var platforms = new Dictionary<string, PlatformBuild>(StringComparer.Ordinal);
            if (!root.TryGetProperty("platforms", out JsonElement platformsElement) || platformsElement.ValueKind != JsonValueKind.Object)
                throw new FormatException("platforms missing");
            foreach (JsonProperty property in platformsElement.EnumerateObject())
                platforms[property.Name] = Platform(property.Value, "platforms." + property.Name);

            if (!root.TryGetProperty("launcher", out JsonElement launcherElement) || launcherElement.ValueKind != JsonValueKind.Object)
                throw new FormatException("launcher missing");
            LauncherRelease launcher = Release(launcherElement, "launcher");

            var launchers = new Dictionary<string, LauncherRelease>(StringComparer.Ordinal);
            if (root.TryGetProperty("launchers", out JsonElement launchersElement) && launchersElement.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in launchersElement.EnumerateObject())
                    launchers[property.Name] = Release(property.Value, "launchers." + property.Name);
            }

            // Version, min_launcher, published and signature are checked only here, so their
            // errors appear after any platform or launcher error.
            return new GameManifest(
                GameId,
                channel,
                Need(root, "version"),
                Need(root, "min_launcher"),
                Need(root, "published"),
                Str(root, "notes_url"),
                platforms,
                launcher,
                Need(root, "signature"))
            {
                Launchers = launchers,
                Next = Upcoming(root)
            };
        }

        /// <summary>
        /// Unlike the rest of Parse, a faulty "next" never fails the manifest: a missing field, an
        /// unparsable live_at or a bad platform entry makes this return null.
        /// </summary>
        private static UpcomingBuild Upcoming(JsonElement root)
        {
            if (!root.TryGetProperty("next", out JsonElement next) || next.ValueKind != JsonValueKind.Object)
                return null;
            try
            {
                string version = Need(next, "version");
                // AssumeUniversal reads a time with no offset as UTC. A time with an offset is
                // normalised by ToUniversalTime below.
                if (!DateTimeOffset.TryParse(Need(next, "live_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset liveAt))
                    return null;
                if (!next.TryGetProperty("platforms", out JsonElement platformsElement) || platformsElement.ValueKind != JsonValueKind.Object)
                    return null;
                var platforms = new Dictionary<string, PlatformBuild>(StringComparer.Ordinal);
                foreach (JsonProperty property in platformsElement.EnumerateObject())
                    platforms[property.Name] = Platform(property.Value, "next.platforms." + property.Name);
                return new UpcomingBuild(version, liveAt.ToUniversalTime(), platforms);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Version, url, size and sha256 are always required. A files list is optional; when
        /// present it needs base_url and may bring links, and files and links share one seen-set,
        /// so a path cannot be both.
        /// </summary>
        private static LauncherRelease Release(JsonElement e, string where)
        {
            if (e.ValueKind != JsonValueKind.Object)
                throw new FormatException(where + " is not an object");

            var release = new LauncherRelease(Need(e, "version"), Need(e, "url"), Size(e, where), Hash(e, where));
            if (!e.TryGetProperty("files", out JsonElement filesElement) || filesElement.ValueKind == JsonValueKind.Null)
                return release;
            if (filesElement.ValueKind != JsonValueKind.Array)
                throw new FormatException(where + ".files must be a list");
            string baseUrl = Str(e, "base_url") ?? throw new FormatException(where + ".base_url is needed with files");

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var files = new List<BundleFile>();
            foreach (JsonElement item in filesElement.EnumerateArray())
            {
                string path = Need(item, "path");
                // Bundle paths must already use forward slashes; a backslash is rejected here,
                // whereas game file paths have theirs converted.
                if (!SafeRelative(path) || path.Contains('\\'))
                    throw new FormatException(where + ": unsafe path " + path);
                if (!seen.Add(path))
                    throw new FormatException(where + ": " + path + " is listed twice");
                // Mode is 420 when absent. A given mode must be an integer from 0 to 4095, so a
                // fraction or a string fails.
                int mode = 420;
                if (item.TryGetProperty("mode", out JsonElement modeElement))
                {
                    if (modeElement.ValueKind != JsonValueKind.Number || !modeElement.TryGetInt32(out mode) || mode < 0 || mode > 4095)
                        throw new FormatException(where + ": " + path + " has a bad mode");
                }
                files.Add(new BundleFile(path, Size(item, where), Hash(item, where), mode));
            }

            var links = new List<BundleLink>();
            if (e.TryGetProperty("links", out JsonElement linksElement) && linksElement.ValueKind != JsonValueKind.Null)
            {
                if (linksElement.ValueKind != JsonValueKind.Array)
                    throw new FormatException(where + ".links must be a list");
                foreach (JsonElement item in linksElement.EnumerateArray())
                {
                    string path = Need(item, "path");
                    string target = Need(item, "target");
                    if (!SafeRelative(path) || path.Contains('\\'))
                        throw new FormatException(where + ": unsafe link " + path);
                    if (!seen.Add(path))
                        throw new FormatException(where + ": " + path + " is listed twice");
                    // This first check looks at each target alone, since the list of links is
                    // still being built.
                    if (!LinkStaysInside(path, target))
                        throw new FormatException(where + ": link " + path + " points outside the app");
                    links.Add(new BundleLink(path, target));
                }
            }

            // A link may lead through another, so each target is checked again with every link in
            // place.
            foreach (BundleLink link in links)
            {
                if (!LinkStaysInside(link.Path, link.Target, links))
                    throw new FormatException(where + ": link " + link.Path + " points outside the app");
            }

            // The added slash makes link "lib" catch file "lib/x.so" but not "libx.so".
            foreach (BundleFile file in files)
            {
                if (links.Any(link => file.Path.StartsWith(link.Path + "/", StringComparison.Ordinal)))
                    throw new FormatException(where + ": " + file.Path + " sits under a link");
            }

            // The copy keeps version, url, size and hash from the first record; a release without
            // files returned earlier without them.
            return release with { Files = files, Links = links, BaseUrl = baseUrl };
        }

        /// <summary>
        /// Resolves target against the link's own folder and reports whether the result stays below
        /// the root. From "a/b/c", "../d" gives a/d, which passes. From "a/l", ".." gives the root
        /// itself, which fails. A segment that names one of <paramref name="links"/> goes on from
        /// where that link points, as it does on disk; like the system, this gives up after 40 links.
        /// </summary>
        public static bool LinkStaysInside(string linkPath, string target, IReadOnlyList<BundleLink> links = null)
        {
            // An empty, absolute, NUL-containing or backslash target fails before any resolving.
            if (string.IsNullOrEmpty(target) || target.StartsWith('/') || target.Contains('\0') || target.Contains('\\'))
                return false;

            // Resolving starts from the link's parent folder: "a/b/c" gives [a, b].
            List<string> parts = linkPath.Split('/').SkipLast(1).ToList();
            var segments = new Queue<string>(target.Split('/'));
            int hops = 0;
            while (segments.TryDequeue(out string segment))
            {
                if (segment.Length == 0 || segment == ".")
                    continue;
                if (segment == "..")
                {
                    // Climbing above the root fails at once, even if later segments would come
                    // back down.
                    if (parts.Count == 0)
                        return false;
                    parts.RemoveAt(parts.Count - 1);
                }
                else
                {
                    parts.Add(segment);
                    // The path built so far is matched against the links after every added
                    // segment, so a link midway through the target is followed too.
                    BundleLink through = links?.FirstOrDefault(link => link.Path == string.Join('/', parts));
                    if (through != null)
                    {
                        if (++hops > 40)
                            return false;
                        parts.RemoveAt(parts.Count - 1);
                        // The link's name is dropped and its target is queued ahead of the
                        // remaining segments. E.g. "a/l" pointing to "b/up/.." passes alone as
                        // a/b, but with "a/b/up" pointing to "..", b then up expands to a/b then
                        // "..", "..", which ends at the root and fails.
                        segments = new Queue<string>(through.Target.Split('/').Concat(segments));
                    }
                }
            }
            // Reaching here means no segment climbed above the root; only a non-empty path counts
            // as inside.
            return parts.Count > 0;
        }

        /// <summary>
        /// Files stays null when absent or JSON null, so a single-archive build can be told apart
        /// from a per-file one; when files is present, base_url is required.
        /// </summary>
        private static PlatformBuild Platform(JsonElement e, string where)
        {
            if (e.ValueKind != JsonValueKind.Object)
                throw new FormatException(where + " is not an object");

            List<GameFile> files = null;
            if (e.TryGetProperty("files", out JsonElement filesElement) && filesElement.ValueKind != JsonValueKind.Null)
            {
                if (filesElement.ValueKind != JsonValueKind.Array)
                    throw new FormatException(where + ".files must be a list");
                files = new List<GameFile>();
                // Duplicates are caught case-insensitively after backslashes become slashes, so
                // "Data\A.pak" and "data/a.pak" clash; stored paths keep their case.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (JsonElement item in filesElement.EnumerateArray())
                {
                    string path = Need(item, "path");
                    if (!SafeRelative(path))
                        throw new FormatException(where + ": unsafe path " + path);
                    if (!seen.Add(path.Replace('\\', '/')))
                        throw new FormatException(where + ": " + path + " is listed twice");
                    files.Add(new GameFile(path.Replace('\\', '/'), Size(item, where), Hash(item, where)));
                }
            }

            if (!e.TryGetProperty("launch", out JsonElement launch) || launch.ValueKind != JsonValueKind.Object)
                throw new FormatException(where + ".launch missing");
            string exe = Need(launch, "exe");
            // SafeRelative allows backslashes, so "bin\game.exe" passes and is stored as
            // "bin/game.exe".
            if (!SafeRelative(exe))
                throw new FormatException(where + ".launch.exe must be inside the game");

            var args = new List<string>();
            // Args is optional, but when present every entry must be a string; a number or null
            // fails the whole manifest.
            if (launch.TryGetProperty("args", out JsonElement argsElement))
            {
                if (argsElement.ValueKind != JsonValueKind.Array)
                    throw new FormatException(where + ".launch.args must be a list");
                foreach (JsonElement arg in argsElement.EnumerateArray())
                {
                    if (arg.ValueKind != JsonValueKind.String)
                        throw new FormatException("args must be strings");
                    args.Add(arg.GetString());
                }
            }

            string baseUrl = Str(e, "base_url");
            if (files != null && baseUrl == null)
                throw new FormatException(where + ".base_url is needed with files");

            return new PlatformBuild(Need(e, "url"), Size(e, where), Hash(e, where), files, baseUrl, new LaunchSpec(exe.Replace('\\', '/'), args));
        }

        /// <summary>
        /// Backslashes are treated as slashes. Then the path must be non-blank and not rooted, have
        /// no colon or NUL, and contain only real name segments: "bin/app" passes, while
        /// "bin//app", "./app", "a/../b" and "C:/x" fail.
        /// </summary>
        public static bool SafeRelative(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            string normalized = path.Replace('\\', '/');
            if (normalized.StartsWith('/') || normalized.Contains(':') || normalized.Contains('\0'))
                return false;
            foreach (string segment in normalized.Split('/'))
            {
                if (segment.Length == 0 || segment == "." || segment == "..")
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gives null for a missing or non-string value, so 5 and "5" are not interchangeable.
        /// </summary>
        private static string Str(JsonElement e, string key)
        {
            if (!e.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.String)
                return null;
            return value.GetString();
        }

        private static string Need(JsonElement e, string key)
        {
            // The Object check turns a non-object array item into a missing-key error instead of
            // an InvalidOperationException from TryGetProperty. Size and Hash run only after Need
            // has passed on the same element.
            string value = e.ValueKind == JsonValueKind.Object ? Str(e, key) : null;
            if (string.IsNullOrEmpty(value))
                throw new FormatException(key + " must be a non-empty string");
            return value;
        }

        private static long Size(JsonElement e, string where)
        {
            // TryGetInt64 rejects fractions and values beyond long range; negatives are refused
            // and zero is allowed.
            if (!e.TryGetProperty("size", out JsonElement value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long size) || size < 0)
                throw new FormatException(where + ".size must be a whole number of bytes");
            return size;
        }

        private static string Hash(JsonElement e, string where)
        {
            string value = Str(e, "sha256");
            // The pattern is anchored and lowercase only, so an uppercase or shortened digest
            // fails.
            if (value == null || !Sha.IsMatch(value))
                throw new FormatException(where + ".sha256 must be 64 lowercase hex characters");
            return value;
        }

        private static readonly Regex Sha = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    }
}
