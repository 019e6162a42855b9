using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObdeRa.Launcher.Core;

/// <summary>What an install would do, worked out before anything is written, so its size can be
/// shown before the player commits.</summary>
public sealed class InstallPlan {
    /// <summary>Files that are absent or whose bytes differ from the build.</summary>
    public List<GameFile> ToFetch { get; } = [];

    /// <summary>Paths the build no longer ships.</summary>
    public List<string> ToRemove { get; } = [];

    /// <summary>Already correct on disk, so not fetched. Carried into the new state.</summary>
    public Dictionary<string, FileRecord> Kept { get; } = new(StringComparer.Ordinal);

    public required PlatformBuild Build { get; init; }
    public required string Version { get; init; }
    public required string Channel { get; init; }
    public required string InstallDir { get; init; }

    /// <summary>True when the build ships as one archive rather than a list of files.</summary>
    public bool Archive => Build.Files is null;

    public InstallState? Previous { get; init; }
    public bool Installed => Previous is not null;

    /// <summary>Installed at this version with nothing to fetch or remove.</summary>
    public bool UpToDate => Previous is not null && Previous.Version == Version
                         && ToFetch.Count == 0 && ToRemove.Count == 0;

    /// <summary>Bytes to fetch, each distinct object counted once.</summary>
    public long FetchBytes => ToFetch.GroupBy(f => f.Sha256).Sum(g => g.First().Size);

    /// <summary>Of <see cref="FetchBytes"/>, what the content store already holds.</summary>
    public long StoredBytes => ToFetch.GroupBy(f => f.Sha256)
                 .Where(g => ContentStore.Has(InstallDir, g.Key, g.First().Size))
                 .Sum(g => g.First().Size);

    /// <summary>What the progress panel totals: what actually has to come over the wire.</summary>
    public long DownloadBytes => Math.Max(0, FetchBytes - StoredBytes);
}

/// <summary>
/// Reconciles an install directory with a build manifest: plans, then applies with bounded
/// parallelism. Manifest paths that escape the install directory are rejected, and downloads are
/// staged and hash-verified before they replace anything.
/// </summary>
public sealed class Installer {
    private readonly HttpClient http;
    private readonly RateLimiter limiter;
    private readonly Uri origin;

    /// <summary>Where apply writes its recovery state, under the install dir.</summary>
    public const string StateFolder = ".obdera";

    public Installer(HttpClient http, RateLimiter limiter, Uri origin) {
        this.http = http;
        this.limiter = limiter;
        this.origin = origin;
        this.Parallel = 4;
    }

    /// <summary>Concurrent file downloads. Small files dominate, so this is the real speedup.</summary>
    public int Parallel { get; init; }

    /// <summary>Injectable free-space probe, handed to <see cref="DiskSpace.Check"/>.</summary>
    public Func<string, long>? FreeSpace { get; init; }

    public static string StatePath(string installDir) => Path.Combine(installDir, StateFolder, "installed.json");
    public static string StagingDir(string installDir) => Path.Combine(installDir, StateFolder, "staging");

    /// <summary>The resume record, or null for a fresh install. A corrupt state file reads as fresh, not as an error.</summary>
    public static InstallState? ReadState(string installDir) {
        try {
            string p = StatePath(installDir);
            return File.Exists(p) ? JsonSerializer.Deserialize<InstallState>(File.ReadAllText(p)) : null;
        } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>
    /// Resolves a manifest path under <paramref name="installDir"/>, rejecting anything that escapes
    /// it (<c>..</c> segments, absolute paths). This is what stops a compromised manifest writing
    /// outside the game folder.
    /// </summary>
    public static string Target(string installDir, string relative) {
        if (!ManifestReader.SafeRelative(relative))
            throw new FormatException("unsafe path " + relative);
        // The trailing separator stops a sibling such as "C:\Games2\x" from passing as inside root
        // "C:\Games".
        string root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Windows paths compare case-insensitively and other systems case-sensitively, so a
        // different casing cannot slip past the prefix check.
        if (!full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new FormatException("unsafe path " + relative);
        return full;
    }

    /// <summary>
    /// What applying this build needs. <paramref name="deep"/> re-hashes every kept file (for a
    /// "Verify" pass); otherwise files whose size and mtime match the state record are trusted, which
    /// is the incremental update mode.
    /// </summary>
    public static async Task<InstallPlan> PlanAsync(
        PlatformBuild build, string version, string channel, string installDir, bool deep, CancellationToken ct = default) {
        var previous = ReadState(installDir);
        var plan = new InstallPlan { Build = build, Version = version, Channel = channel, InstallDir = installDir, Previous = previous };

        if (build.Files is null) {
            // One archive. Reinstall only when it differs from what we know is here.
            bool same = previous?.ArchiveSha256 == build.Sha256 && previous.Version == version;
            // A deep pass re-hashes every recorded file, and one mismatch refetches the whole
            // archive.
            if (same && deep) {
                foreach ((string rel, var rec) in previous!.Files)
                    if (!await Matches(Target(installDir, rel), rec, deep: true, ct)) { same = false; break; }
            }
            // The placeholder path is never resolved, because archive plans are placed by
            // extraction. The build's size and hash make FetchBytes count the archive once.
            if (!same) plan.ToFetch.Add(new GameFile("(archive)", build.Size, build.Sha256));
            else foreach ((string rel, var rec) in previous!.Files) plan.Kept[rel] = rec;
            return plan;
        }

        var wanted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in build.Files) {
            ct.ThrowIfCancellationRequested();
            wanted.Add(f.Path);
            string dest = Target(installDir, f.Path);
            FileRecord? rec = null; previous?.Files.TryGetValue(f.Path, out rec);

            // The recorded hash must equal the manifest hash first. A changed hash skips the disk
            // check and goes to the adopt-or-fetch branch.
            bool keep = rec is not null && rec.Sha256 == f.Sha256;
            if (keep) keep = await Matches(dest, rec!, deep, ct);
            // A file nobody tracks (lost state, hand-placed copy): trust it if it already hashes right.
            if (!keep) {
                // Checking size first avoids hashing a file that cannot match. A failed mtime
                // check costs a re-hash here, not a download.
                keep = File.Exists(dest) && new FileInfo(dest).Length == f.Size;
                if (keep) keep = await Downloader.Sha256OfFile(dest, ct) == f.Sha256;
                // The fresh size and mtime let a later non-deep pass trust this file without
                // hashing.
                if (keep) plan.Kept[f.Path] = Record(dest, f.Sha256);
                else plan.ToFetch.Add(f);
                continue;
            }
            plan.Kept[f.Path] = rec!;
        }

        // Only ever remove what the previous state says we installed; never the player's own files.
        if (previous is not null)
            foreach (string rel in previous.Files.Keys)
                if (!wanted.Contains(rel)) plan.ToRemove.Add(rel);
        return plan;
    }

    /// <summary>True if <paramref name="dest"/> already has <paramref name="rec"/>'s bytes.</summary>
    private static async Task<bool> Matches(string dest, FileRecord rec, bool deep, CancellationToken ct) {
        if (!File.Exists(dest)) return false;
        var info = new FileInfo(dest);
        if (info.Length != rec.Size) return false;
        // Ticks must be exactly equal. Any touch of the file sends it to the hash check in the
        // planning loop.
        if (!deep) return info.LastWriteTimeUtc.Ticks == rec.MTimeTicks;
        return await Downloader.Sha256OfFile(dest, ct) == rec.Sha256;
    }

    private static FileRecord Record(string dest, string sha) {
        var info = new FileInfo(dest);
        return new FileRecord { Size = info.Length, Sha256 = sha, MTimeTicks = info.LastWriteTimeUtc.Ticks };
    }

    /// <summary>
    /// Downloads what the plan needs into staging, then swaps it in and writes the new state. Each
    /// file is verified before it becomes visible, so a crash leaves either the old file or a file
    /// that is fully correct, never a partial one.
    /// </summary>
    public async Task ApplyAsync(InstallPlan plan, IProgress<InstallProgress>? progress, CancellationToken ct) {
        ContentStore.Claim(plan);
        // Checked before any directory is created, so a refusal leaves the install dir untouched.
        var space = DiskSpace.Check(plan, FreeSpace);
        if (!space.Enough) throw new NotEnoughSpaceException(space);
        Directory.CreateDirectory(plan.InstallDir);

        string staging = StagingDir(plan.InstallDir);
        Directory.CreateDirectory(staging);

        // Identical objects may appear under several paths, so dedupe by hash.
        var groups = plan.ToFetch.GroupBy(f => f.Sha256).Select(g => g.ToList()).ToList();
        long total = plan.FetchBytes, done = 0;
        int filesDone = 0;
        // done is read atomically because download callbacks run concurrently.
        void Report(string phase) => progress?.Report(new InstallProgress(Interlocked.Read(ref done), total, filesDone, groups.Count, phase));
        Report("download");

        // Max(1, …) keeps a Parallel of zero or less from producing a gate that never opens.
        using var gate = new SemaphoreSlim(Math.Max(1, Parallel));
        var downloader = new Downloader(http, limiter);

        await Task.WhenAll(groups.Select(async g => {
            // The gate is taken outside the try, so Release runs only after a successful wait.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try {
                var f = g[0];
                // An archive plan has a single group fetched from the build URL. Loose files are
                // addressed by their hash.
                Uri url = plan.Archive ? ContentAddress.Resolve(origin, plan.Build.Url!) : ContentAddress.For(origin, plan.Build.BaseUrl!, f.Sha256);
                // Keyed by hash, not entry name, so every path sharing these bytes shares one download.
                string part = Path.Combine(staging, f.Sha256 + ".part");
                await WithRetries(() => downloader.DownloadAsync(url, part, f.Size, f.Sha256,
                    delta => { Interlocked.Add(ref done, delta); Report("download"); }, ct), ct).ConfigureAwait(false);
                Interlocked.Increment(ref filesDone);
                Report("download");
            } finally {
                gate.Release();
            }
        }).ToList()).ConfigureAwait(false);
        // Stops here on cancellation, before anything in the install dir is replaced.
        ct.ThrowIfCancellationRequested();

        Report("install");
        // Entries that actually landed on disk, plus whatever was already on disk and still correct.
        var state = new InstallState {
            Version = plan.Version, Channel = plan.Channel, Platform = Platforms.Current,
            Exe = plan.Build.Launch.Exe, Args = [.. plan.Build.Launch.Args],
            ArchiveSha256 = plan.Archive ? plan.Build.Sha256 : null,
        };
        // Kept entries go in first, so placed or extracted entries overwrite them.
        foreach ((string rel, var rec) in plan.Kept) state.Files[rel] = rec;

        // An archive plan with nothing to fetch takes the else branch. groups is empty there, so
        // only the kept records carry over.
        if (plan.Archive && plan.ToFetch.Count > 0) {
            ExtractArchive(plan, Path.Combine(staging, plan.Build.Sha256 + ".part"), state);
        } else {
            foreach (var g in groups) Place(plan.InstallDir, Path.Combine(staging, g[0].Sha256 + ".part"), g, state);
        }

        // Remove only files the previous state owns; everything else the player put there survives.
        foreach (string rel in plan.ToRemove) {
            try {
                // Archive plans never fill ToRemove. Their dropped files are removed during
                // extraction instead.
                string p = Target(plan.InstallDir, rel);
                if (File.Exists(p)) File.Delete(p);
            } catch (IOException) { /* busy; removed on a later pass */ }
        }

        // State is written only after placement and removal. After a crash the old state remains,
        // and planning adopts correct files by hash.
        WriteState(plan.InstallDir, state);
        // Staging goes only after the state is written.
        try { Directory.Delete(staging, recursive: true); } catch (IOException) { /* stray partials are resumed or overwritten */ }
        Report("done");
    }

    /// <summary>Copies the verified staged object to every path that carries it, then records each.</summary>
    private static void Place(string installDir, string staged, List<GameFile> paths, InstallState state) {
        for (int i = 0; i < paths.Count; i++) {
            string dest = Target(installDir, paths[i].Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The temp file sits beside dest, so the final move stays on one volume and dest never
            // holds a partial file.
            string tmp = dest + ".hsnew";
            // Copy for all but the last path, then move the staged file into place: no extra full copy.
            if (i < paths.Count - 1) File.Copy(staged, tmp, overwrite: true);
            else File.Move(staged, tmp, overwrite: true);
            File.Move(tmp, dest, overwrite: true);
            state.Files[paths[i].Path] = Record(dest, paths[i].Sha256);
        }
    }

    /// <summary>
    /// Extracts the archive into the install directory, hashing each entry as it is written and
    /// recording it, then removes files the previous install had that the archive no longer carries.
    /// </summary>
    private static void ExtractArchive(InstallPlan plan, string archive, InstallState state) {
        // Starts as every path the previous install recorded. Each extracted entry removes itself,
        // leaving only what the archive dropped.
        var wanted = plan.Previous?.Files.Keys.ToHashSet(StringComparer.Ordinal) ?? [];
        using (var zip = ZipFile.OpenRead(archive)) {
            foreach (var entry in zip.Entries) {
                // Directory entries are skipped, and backslashes are normalized so keys use '/'
                // like manifest paths.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) continue;
                string relKey = entry.FullName.Replace('\\', '/');
                string dest = Target(plan.InstallDir, relKey);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                string tmp = dest + ".hsnew";
                string sha;
                using (var input = entry.Open())
                using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) {
                    var buffer = new byte[1024 * 1024];
                    int read;
                    while ((read = input.Read(buffer)) > 0) {
                        output.Write(buffer, 0, read);
                        hash.AppendData(buffer, 0, read);
                    }
                    // Lower-case hex, recorded as the entry's hash in the new state.
                    sha = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                }
                File.Move(tmp, dest, overwrite: true);
                state.Files[relKey] = Record(dest, sha);
                wanted.Remove(relKey);
            }

            foreach (string rel in wanted) { // an upgrade that dropped a file takes it off disk too
                try { string p = Target(plan.InstallDir, rel); if (File.Exists(p)) File.Delete(p); } catch (IOException) { }
            }
        }
        // Deleted only after every entry is extracted. An exception leaves the archive in staging.
        File.Delete(archive);
    }

    /// <summary>Writes the state through a temporary file, then moves it into place.</summary>
    public static void WriteState(string installDir, InstallState state) {
        string p = StatePath(installDir);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        string tmp = p + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        // A crash leaves either the old state file or the complete new one.
        File.Move(tmp, p, overwrite: true);
    }

    /// <summary>Runs <paramref name="work"/> with bounded retries and exponential backoff (404 is final).</summary>
    internal static async Task WithRetries(Func<Task> work, CancellationToken ct) {
        Exception? last = null;
        for (int attempt = 0; attempt < Downloader.MaxAttempts; attempt++) {
            try { await work().ConfigureAwait(false); return; }
            catch (OperationCanceledException) { throw; }
            catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound) { throw; }
            catch (Exception e) { last = e; }
            // Waits 500 ms × 2^attempt: 0.5 s, 1 s, 2 s, 4 s…. Cancellation during the wait ends
            // the retries.
            await Task.Delay(TimeSpan.FromMilliseconds(500 * Math.Pow(2, attempt)), ct).ConfigureAwait(false);
        }
        // Every attempt failed, so the most recent failure is rethrown.
        throw last!;
    }
}
