/*
 * Builds the next version of an application bundle from a release manifest and reuses bytes that
 * are already installed. HashBundleAsync hashes each non-link file of the current bundle into a
 * sha-to-path map, using a cache keyed by path, size and write time. MakePlan splits the
 * manifest's files into copies from that map and fetches. BuildAsync downloads each distinct
 * fetched sha into a parts directory, then recreates the target directory and places every file
 * through CopyChecked, which verifies size and sha256. Symlinks and Unix modes follow, and the
 * cache is rewritten with the new bundle's keys so the next update can skip rehashing it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObdeRa.Launcher.Core;

/// <summary>How far a launcher update has got: files and bytes to fetch, and bytes fetched.</summary>
public sealed record LauncherProgress(int Files, long Bytes, long Done);

/// <summary>Updates a bundle by copying the files whose bytes are already on disk and fetching the
/// rest from the channel. The manifest stays the authority.</summary>
public static class BundleDelta
{
    /// <summary>
    /// Copy pairs a manifest entry with an existing file that has the same content, whose path may
    /// differ from the entry's. Fetch keeps every entry that needs downloading, duplicate shas
    /// included, because each entry still needs its own destination.
    /// </summary>
    public sealed record Plan(IReadOnlyList<(BundleFile File, string Path)> Copy, IReadOnlyList<BundleFile> Fetch)
    {
        /// <summary>Each distinct file object we need; two relative paths can want the same sha.</summary>
        public IReadOnlyList<BundleFile> Downloads { get; } = Fetch.DistinctBy(f => f.Sha256).ToList();
        /// <summary>
        /// Each distinct sha counts once: two paths sharing one 10 MB sha add 10 MB, not 20.
        /// </summary>
        public long FetchBytes => Downloads.Sum(f => f.Size);
    }

    /// <summary>The pure decision: a file whose sha is already on disk is copied, everything else is
    /// fetched.</summary>
    public static Plan MakePlan(LauncherRelease release, IReadOnlyDictionary<string, string> haveBySha)
    {
        var copy = new List<(BundleFile, string)>();
        var fetch = new List<BundleFile>();
        // A release with no file list throws here instead of producing an empty plan.
        foreach (var f in release.Files ?? throw new InvalidOperationException("the release has no file list"))
        {
            // Files are matched by content alone. The copy is re-verified later by CopyChecked, so
            // a source that changed since it was hashed is still caught.
            if (haveBySha.TryGetValue(f.Sha256, out var from)) copy.Add((f, from));
            else fetch.Add(f);
        }
        return new Plan(copy, fetch);
    }

    /// <summary>sha256 -> a file that has it, over the installed bundle. Hashing is the cost, hence
    /// the cache; a hit needs the same path, size and mtime as when we hashed it.</summary>
    public static async Task<Dictionary<string, string>> HashBundleAsync(string bundle, string? cachePath,
        CancellationToken ct)
    {
        // A missing or unreadable cache file gives an empty cache, and every file is then hashed.
        var cache = HashCache.Load(cachePath);
        var found = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);   // first file wins
        // AttributesToSkip None also takes hidden and system files, which the default enumeration
        // skips. Symbolic links are dropped, so only regular files become copy sources.
        var files = Directory.EnumerateFiles(bundle, "*",
                new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None })
            .Select(p => new FileInfo(p)).Where(i => i.LinkTarget == null).ToList();
        // At most four files are hashed at once, and ct stops the loop.
        await Parallel.ForEachAsync(files, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (info, c) =>
            {
                // The key uses forward slashes, so it is the same on every OS.
                var key = HashCache.Key(Path.GetRelativePath(bundle, info.FullName), info);
                var sha = cache.Get(key) ?? await Downloader.Sha256OfFile(info.FullName, c).ConfigureAwait(false);
                // Hits are stored too, because Save writes only the entries touched in this run;
                // entries for files that are gone drop out.
                cache.Put(key, sha);
                // Among identical files, whichever finishes first is kept; any of them is a valid
                // copy source.
                found.TryAdd(sha, info.FullName);
            }).ConfigureAwait(false);
        cache.Save(cachePath);
        return new Dictionary<string, string>(found, StringComparer.Ordinal);
    }

    /// <summary>Build the next bundle: copy what it inherits (integrity-checked), fetch the rest, hang
    /// the symlinks, set the manifest's modes. Returns the plan that was run.</summary>
    public static async Task<Plan> BuildAsync(HttpClient http, Uri origin, LauncherRelease release,
        string currentBundle, string targetApp, string partsDir, string? cachePath,
        Action<LauncherProgress>? progress, int parallel, CancellationToken ct)
    {
        // Checked before any hashing, so a bad release fails before work starts.
        if (release.Files == null || release.BaseUrl == null)
            throw new InvalidOperationException("the release has no file list");
        var plan = MakePlan(release, await HashBundleAsync(currentBundle, cachePath, ct).ConfigureAwait(false));
        long done = 0;
        // done is read atomically because download callbacks update it from several tasks at once.
        void Report() => progress?.Invoke(new LauncherProgress(plan.Downloads.Count, plan.FetchBytes,
            Interlocked.Read(ref done)));
        // The first report carries the totals with Done = 0.
        Report();
        Directory.CreateDirectory(partsDir);
        // A parallel value of zero or less still allows one download at a time.
        var gate = new SemaphoreSlim(Math.Max(1, parallel));
        try
        {
            var downloader = new Downloader(http);
            // Every download finishes before the target is touched, so a failed download throws
            // here and the target directory is left as it was.
            await Task.WhenAll(plan.Downloads.Select(async f =>
            {
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // ContentAddress.For throws FormatException for a sha that is not lowercase
                    // hex.
                    var url = ContentAddress.For(origin, release.BaseUrl, f.Sha256);
                    await Installer.WithRetries(() => downloader.DownloadAsync(url, Part(partsDir, f.Sha256),
                        f.Size, f.Sha256, n => { Interlocked.Add(ref done, n); Report(); }, ct), ct)
                        .ConfigureAwait(false);
                }
                finally { gate.Release(); }
            })).ConfigureAwait(false);
        }
        finally { gate.Dispose(); }
        // The target is rebuilt from empty, so it holds only manifest entries, and CopyChecked's
        // CreateNew meets no leftovers.
        if (Directory.Exists(targetApp)) Directory.Delete(targetApp, recursive: true);
        Directory.CreateDirectory(targetApp);
        var root = Path.GetFullPath(targetApp);
        // Rejects any path that resolves outside root, such as "../x" or an absolute path. The
        // root itself is rejected too, because a separator must follow it. Parent directories are
        // created.
        string Dest(string rel)
        {
            var p = Path.GetFullPath(Path.Combine(root, rel));
            if (!p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new IntegrityException(rel + " is outside the app");
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            return p;
        }
        foreach (var (f, src) in plan.Copy)
            await CopyChecked(src, Dest(f.Path), f, ct).ConfigureAwait(false);
        // Several paths with the same sha all read the one shared part file.
        foreach (var f in plan.Fetch)
            await CopyChecked(Part(partsDir, f.Sha256), Dest(f.Path), f, ct).ConfigureAwait(false);
        foreach (var l in release.Links)
        {
            // The whole link list is passed in, so a check can follow links through other links.
            if (!ManifestReader.LinkStaysInside(l.Path, l.Target, release.Links))
                throw new IntegrityException("link " + l.Path + " points outside the app");
            File.CreateSymbolicLink(Dest(l.Path), l.Target);
        }
        // each file gets the mode the manifest gives it
        if (!OperatingSystem.IsWindows())
            foreach (var f in release.Files)
                File.SetUnixFileMode(Path.Combine(root, f.Path), (UnixFileMode)f.Mode);
        // Reloads what HashBundleAsync just saved, so keepOld keeps the current bundle's entries
        // next to the target's.
        var after = HashCache.Load(cachePath);
        foreach (var f in release.Files)
            after.Put(HashCache.Key(f.Path, new FileInfo(Path.Combine(root, f.Path))), f.Sha256);
        after.Save(cachePath, keepOld: true);
        // A parts directory that cannot be removed is left in place; the build has already
        // succeeded.
        try { Directory.Delete(partsDir, recursive: true); }
        catch (IOException) { }
        return plan;
    }

    /// <summary>
    /// Parts are named by sha, so distinct paths with the same content share one download.
    /// </summary>
    private static string Part(string partsDir, string sha) => Path.Combine(partsDir, sha + ".part");

    /// <summary>Copy and hash in one pass.</summary>
    private static async Task CopyChecked(string src, string dest, BundleFile f, CancellationToken ct)
    {
        // Hashing while copying avoids a second read of each file.
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        long size = 0;
        await using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true))
        await using (var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
        {
            var buf = new byte[1 << 20];
            for (int r; (r = await input.ReadAsync(buf, ct).ConfigureAwait(false)) > 0;)
            {
                hash.AppendData(buf, 0, r);
                await output.WriteAsync(buf.AsMemory(0, r), ct).ConfigureAwait(false);
                size += r;
            }
        }
        var got = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // Both size and hash must match the manifest, or an IntegrityException is thrown.
        if (size != f.Size || got != f.Sha256)
            throw new IntegrityException(f.Path + " did not match its checksum");
    }

    /// <summary>
    /// _old holds the loaded map and is used only for lookups. _used collects this run's entries
    /// and is concurrent because parallel hashers write to it.
    /// </summary>
    private sealed class HashCache
    {
        private readonly Dictionary<string, string> _old;
        private readonly ConcurrentDictionary<string, string> _used = new(StringComparer.Ordinal);
        private HashCache(Dictionary<string, string> old) => _old = old;
        /// <summary>
        /// Any change to size or last write time gives a different key, and the file is hashed
        /// again.
        /// </summary>
        public static string Key(string rel, FileInfo info) =>
            $"{rel.Replace('\\', '/')}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        /// <summary>
        /// A missing, unreadable, malformed or JSON-null file all give an empty cache.
        /// </summary>
        public static HashCache Load(string? path)
        {
            try
            {
                if (path != null && File.Exists(path))
                    return new HashCache(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                                         ?? new());
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
            return new HashCache(new());
        }
        public string? Get(string key) => _old.TryGetValue(key, out var s) ? s : null;
        public void Put(string key, string sha) => _used[key] = sha;
        /// <summary>
        /// Does nothing for a null path and ignores write failures. On a key clash the new entry
        /// wins over the old, because of TryAdd.
        /// </summary>
        public void Save(string? path, bool keepOld = false)
        {
            // keepOld: the entries loaded earlier are kept next to the new ones
            if (path == null) return;
            var kept = new Dictionary<string, string>(_used, StringComparer.Ordinal);
            if (keepOld)
                foreach (var kv in _old)
                    kept.TryAdd(kv.Key, kv.Value);
            try
            {
                AppPaths.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(kept), durable: false);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
