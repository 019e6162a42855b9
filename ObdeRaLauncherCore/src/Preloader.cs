/*
 * Plans and runs the download of an announced next build into the content store before it goes
 * live. Plan compares the next build with the install's recorded state to get Wanted, and puts the
 * ones the store lacks into Missing. Space sizes the remaining download against free disk.
 * RunAsync prunes the store to Wanted, checks space, then fetches Missing with bounded
 * parallelism. LiveIn only formats the countdown.
 */
namespace ObdeRa.Launcher.Core;

public sealed record PreloadProgress(long Done, long Total);

/// <summary>How a pre-download ended.</summary>
public enum PreloadOutcome { Ready, NotEnoughSpace }

/// What the next build needs that the current install lacks (`Wanted`), and which of those are
/// not yet in the store (`Missing`).
public sealed record PreloadPlan(
    UpcomingBuild Next,
    PlatformBuild Build,
    string InstallDir,
    IReadOnlyList<GameFile> Wanted,
    IReadOnlyList<GameFile> Missing)
{
    public bool Ready => Missing.Count == 0;
    public long TotalBytes => Wanted.Sum(f => f.Size);
    public long MissingBytes => Missing.Sum(f => f.Size);
}

/// Fetches the announced next build into the content store ahead of its release.
public sealed class Preloader
{
    readonly HttpClient _http;
    readonly RateLimiter _limiter;
    readonly Uri _origin;

    public Preloader(HttpClient http, RateLimiter limiter, Uri origin)
    {
        _http = http;
        _limiter = limiter;
        _origin = origin;
    }

    /// <summary>
    /// Sets how many downloads RunAsync runs at once; zero or a negative value still allows one.
    /// </summary>
    public int Parallel { get; init; } = 2;

    /// <summary>
    /// Free-space probe handed to Space; when null, Space falls back to DiskSpace.FreeOnDrive.
    /// </summary>
    public Func<string, long>? FreeSpace { get; init; }

    /// Null when there is nothing to preload: no newer build, none for this platform, no install,
    /// or the install already runs it.
    public static PreloadPlan? Plan(GameManifest manifest, string platform, string installDir)
    {
        var next = manifest.Next;
        if (next == null || Versions.Compare(next.Version, manifest.Version) <= 0) return null;
        if (!next.Platforms.TryGetValue(platform, out var build)) return null;
        var state = Installer.ReadState(installDir);
        if (state == null || state.Version == next.Version) return null;

        // Without a file list, the archive is a single unit, wanted only if its hash differs from
        // the installed archive. With a list, only files absent or changed in the install state
        // count, one per hash, because the store holds each content once.
        List<GameFile> wanted;
        if (build.Files == null)
            wanted = state.ArchiveSha256 == build.Sha256 ? [] : [new GameFile("(archive)", build.Size, build.Sha256)];
        else
            wanted = build.Files
                .Where(f => !state.Files.TryGetValue(f.Path, out var have) || have.Sha256 != f.Sha256)
                .GroupBy(f => f.Sha256)
                .Select(g => g.First())
                .ToList();

        var missing = wanted.Where(f => !ContentStore.Has(installDir, f.Sha256, f.Size)).ToList();
        return new PreloadPlan(next, build, installDir, wanted, missing);
    }

    /// Bytes still to download (partial downloads counted as done) plus a 10% margin.
    public static SpaceCheck Space(PreloadPlan plan, Func<string, long>? free = null)
    {
        long need = 0;
        foreach (var f in plan.Missing)
        {
            long have = 0;
            try
            {
                var part = ContentStore.PathOf(plan.InstallDir, f.Sha256) + ".part";
                if (File.Exists(part)) have = new FileInfo(part).Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // A .part longer than the file counts as nothing left, never as a negative need.
            need += Math.Max(0, f.Size - have);
        }
        // With a margin of 0.1, a need of 1000 bytes requires 1100.
        long required = need == 0 ? 0 : (long)Math.Ceiling(need * (1 + DiskSpace.Margin));
        return new SpaceCheck(required, (free ?? DiskSpace.FreeOnDrive)(plan.InstallDir));
    }

    public async Task<PreloadOutcome> RunAsync(PreloadPlan plan, IProgress<PreloadProgress>? progress, CancellationToken ct)
    {
        // Pruning to Wanted, not Missing, keeps stored content and half-done .part files for this
        // build while freeing the space held by any other.
        ContentStore.Prune(plan.InstallDir, plan.Wanted.Select(f => f.Sha256));
        long total = plan.TotalBytes;
        // Progress starts at the bytes already stored, so a resumed preload does not restart from
        // zero.
        long done = total - plan.MissingBytes;
        progress?.Report(new PreloadProgress(done, total));
        if (plan.Ready) return PreloadOutcome.Ready;
        if (!Space(plan, FreeSpace).Enough) return PreloadOutcome.NotEnoughSpace;

        Directory.CreateDirectory(ContentStore.Dir(plan.InstallDir));
        var downloader = new Downloader(_http, _limiter);
        using var gate = new SemaphoreSlim(Math.Max(1, Parallel));
        // Interlocked is needed because parallel fetches report through this callback at the same
        // time.
        Action<long> advance = n => progress?.Report(new PreloadProgress(Interlocked.Add(ref done, n), total));

        async Task FetchAsync(GameFile f)
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var url = plan.Build.Files == null
                    ? ContentAddress.Resolve(_origin, plan.Build.Url)
                    : ContentAddress.For(_origin, plan.Build.BaseUrl, f.Sha256);
                var final = ContentStore.PathOf(plan.InstallDir, f.Sha256);
                var part = final + ".part";
                await Installer.WithRetries(
                    () => downloader.DownloadAsync(url, part, f.Size, f.Sha256, advance, ct), ct).ConfigureAwait(false);
                // The store name appears only after a complete download, so an interrupted one
                // leaves just a .part, which Prune keeps and Space counts.
                File.Move(part, final, overwrite: true);
            }
            finally
            {
                gate.Release();
            }
        }

        // Ready is returned only if every fetch succeeds; a failure or cancellation surfaces as
        // the awaited exception.
        await Task.WhenAll(plan.Missing.Select(FetchAsync).ToList()).ConfigureAwait(false);
        return PreloadOutcome.Ready;
    }

    /// How long until the next build goes live, in words.
    public static string LiveIn(DateTimeOffset liveAt, DateTimeOffset now)
    {
        var left = liveAt - now;
        // Example: 45.5 min left gives "in 46 min"; 2 d 0 h 15 min gives "in 2 d", since minutes
        // are dropped past a day; a time already past gives "any moment now".
        if (left.TotalMinutes < 1) return "any moment now";
        if (left.TotalHours < 1) return $"in {Math.Ceiling(left.TotalMinutes)} min";
        if (left.TotalDays < 1)
            return left.Minutes != 0 ? $"in {left.Hours} h {left.Minutes} min" : $"in {left.Hours} h";
        return left.Hours != 0 ? $"in {(int)left.TotalDays} d {left.Hours} h" : $"in {(int)left.TotalDays} d";
    }
}
