using System.Collections.Concurrent;
using ObdeRa.Launcher.Core;
using static ObdeRa.Launcher.Tests.CoreInstallTests;

namespace ObdeRa.Launcher.Tests;

/// <summary>One file's download, the shared content store, the room an install needs and the pre-download.</summary>
public class CoreDownloadTests
{
    [Fact]
    public async Task ADownloadResumesFromItsPartAndStartsAgainWhenTheServerSendsTheWholeFile()
    {
        using var server = new ContentServer();
        using var http = new HttpClient();
        var downloader = new Downloader(http);
        byte[] data = Random(5000, 7);
        var f = server.File("f", data);
        string part = Path.Combine(TestEnvironment.NewFolder(), "f.part");
        var seen = new List<long>();

        // A 1000-byte part makes the download ask for "bytes=1000-". The bytes it already has are
        // reported first, as 1000.
        File.WriteAllBytes(part, data[..1000]);
        await downloader.DownloadAsync(server.UrlOf(f), part, f.Size, f.Sha256, seen.Add, default);
        Assert.Equal("bytes=1000-", Assert.Single(server.Ranges));
        Assert.Equal(1000, seen[0]);
        Assert.Equal(5000, seen.Sum());
        Assert.Equal(data, File.ReadAllBytes(part));

        // A part that is already whole is only checked.
        await downloader.DownloadAsync(server.UrlOf(f), part, f.Size, f.Sha256, null, default);
        // No new request was made, so the count stays at one.
        Assert.Single(server.Ranges);

        // The server now ignores Range and sends everything. The downloader takes back its 1000 by
        // reporting -1000 and starts again, so the sum is still 5000.
        server.Mode = Answer.Whole;
        File.WriteAllBytes(part, data[..1000]);
        seen.Clear();
        await downloader.DownloadAsync(server.UrlOf(f), part, f.Size, f.Sha256, seen.Add, default);
        Assert.Contains(-1000, seen);
        Assert.Equal(5000, seen.Sum());
        Assert.Equal(data, File.ReadAllBytes(part));
    }

    [Fact]
    public async Task BadAnswersThrowAndDropThePartUnlessItCanStillResume()
    {
        using var server = new ContentServer();
        using var http = new HttpClient();
        var downloader = new Downloader(http);
        byte[] data = Random(5000, 8);
        var f = server.File("f", data);
        string part = Path.Combine(TestEnvironment.NewFolder(), "f.part");
        Task Get(long size, List<long>? seen = null) => downloader.DownloadAsync(server.UrlOf(f), part, size, f.Sha256, seen == null ? null : seen.Add, default);

        // A 416 answer throws, deletes the part and takes back the counted bytes, leaving a sum of
        // 0.
        server.Mode = Answer.Refuse;
        File.WriteAllBytes(part, data[..1000]);
        var seen = new List<long>();
        await Assert.ThrowsAsync<IOException>(() => Get(f.Size, seen));
        Assert.False(File.Exists(part));
        Assert.Equal(0, seen.Sum());

        // A Content-Range that starts one byte off from what was asked is refused.
        server.Mode = Answer.WrongOffset;
        File.WriteAllBytes(part, data[..1000]);
        await Assert.ThrowsAsync<IOException>(() => Get(f.Size));

        // Inverted bytes fail the hash, and the part is not kept.
        server.Mode = Answer.WrongBytes;
        File.Delete(part);
        await Assert.ThrowsAsync<IntegrityException>(() => Get(f.Size));
        Assert.False(File.Exists(part));

        server.Mode = Answer.Normal;
        // If the expected size is 10 short, the hash check fails, and no more than the expected
        // size is left on disk.
        await Assert.ThrowsAsync<IntegrityException>(() => Get(f.Size - 10));
        Assert.True(new FileInfo(part).Length <= f.Size - 10);

        // A download that ends early keeps its bytes for the next attempt.
        File.Delete(part);
        await Assert.ThrowsAsync<IOException>(() => Get(f.Size + 10));
        // The stream ends at 5000 of the 5010 expected bytes, and all 5000 stay in the part.
        Assert.Equal(f.Size, new FileInfo(part).Length);
    }

    [Fact]
    public void TheStoreTrustsANameOnlyAtItsSizeAndPruneKeepsWantedContentWithItsParts()
    {
        string dir = TestEnvironment.NewFolder();
        // The names are 64 characters long, shaped like SHA-256 hex.
        string keep = new('1', 64), resume = new('2', 64), drop = new('3', 64);
        Directory.CreateDirectory(ContentStore.Dir(dir));
        File.WriteAllBytes(ContentStore.PathOf(dir, keep), new byte[10]);
        Assert.True(ContentStore.Has(dir, keep, 10));
        Assert.False(ContentStore.Has(dir, keep, 11));
        // A name carrying a path is never found in the store.
        Assert.False(ContentStore.Has(dir, "../" + keep, 10));

        File.WriteAllBytes(ContentStore.PathOf(dir, resume) + ".part", new byte[3]);
        File.WriteAllBytes(ContentStore.PathOf(dir, drop), new byte[3]);
        File.WriteAllBytes(ContentStore.PathOf(dir, drop) + ".part", new byte[3]);
        // Wanted names keep both their content and their parts; every file of an unwanted name
        // goes.
        ContentStore.Prune(dir, [keep, resume]);
        Assert.Equal([keep, resume + ".part"], Directory.GetFiles(ContentStore.Dir(dir)).Select(Path.GetFileName).Order());
        ContentStore.Clear(dir);
        Assert.False(Directory.Exists(ContentStore.Dir(dir)));
    }

    [Fact]
    public void NeededSpaceCountsWhatIsLeftToWritePlusAMargin()
    {
        string dir = TestEnvironment.NewFolder();
        var plan = new InstallPlan { Build = Build(), Version = "1", Channel = "live", InstallDir = dir };
        // An empty plan needs nothing, not even the margin.
        Assert.Equal(0, DiskSpace.Needed(plan));

        var partial = new GameFile("p", 1000, new string('4', 64));
        var stored = new GameFile("s", 500, new string('5', 64));
        var twice = new GameFile("t1", 300, new string('6', 64));
        // t2 has the same content as t1 under another path.
        plan.ToFetch.AddRange([partial, stored, twice, twice with { Path = "t2" }]);
        Directory.CreateDirectory(Installer.StagingDir(dir));
        File.WriteAllBytes(Path.Combine(Installer.StagingDir(dir), partial.Sha256 + ".part"), new byte[400]);
        Directory.CreateDirectory(ContentStore.Dir(dir));
        File.WriteAllBytes(ContentStore.PathOf(dir, stored.Sha256), new byte[500]);
        // 600 left of p, none of s, t once to download and once more for its second copy: 1200, plus 10%.
        Assert.Equal(1320, DiskSpace.Needed(plan));

        // An archive is downloaded and then extracted: it counts twice.
        var archive = new InstallPlan { Build = Build() with { Files = null, Size = 1000 }, Version = "1", Channel = "live", InstallDir = dir };
        archive.ToFetch.Add(new GameFile("(archive)", 1000, new string('7', 64)));
        // 1000 to download plus 1000 to extract is 2000, plus 10% is 2200.
        Assert.Equal(2200, DiskSpace.Needed(archive));

        // A free space of -1 means unknown, which counts as enough.
        Assert.True(new SpaceCheck(1320, -1).Enough);
        Assert.False(new SpaceCheck(1320, 1319).Enough);
        Assert.Equal("0.0 GB", DiskSpace.Gb(0));
        // Below 1 GB the size is given in MB; 500 << 20 bytes is 500 MB.
        Assert.Equal("500 MB", DiskSpace.Gb(500L << 20));
        Assert.Equal("1.0 GB", DiskSpace.Gb(1L << 30));
    }

    /// <summary>
    /// A manifest whose next build exists only for linux-x64.
    /// </summary>
    private static GameManifest WithNext(string version, string next, params GameFile[] files) =>
        new("obdera", "live", version, "1.0", "", null, new Dictionary<string, PlatformBuild>(),
            new LauncherRelease("1.0", "/l.zip", 1, new string('0', 64)), "sig")
        {
            Next = new UpcomingBuild(next, DateTimeOffset.UtcNow, new Dictionary<string, PlatformBuild> { ["linux-x64"] = Build(files) }),
        };

    [Fact]
    public async Task APreloadWantsOnlyTheChangedFilesOfANewerBuildAndFetchesThemIntoTheStore()
    {
        using var server = new ContentServer();
        using var http = new HttpClient();
        string dir = TestEnvironment.NewFolder();
        var same = server.File("same.bin", Random(100, 10));
        var changed = server.File("changed.bin", Random(2000, 11));
        var added = server.File("added.bin", Random(300, 12));
        var stored = server.File("stored.bin", Random(400, 13));
        var state = new InstallState { Version = "1.0" };
        state.Files["same.bin"] = new FileRecord { Size = 100, Sha256 = same.Sha256 };
        // The installed record of changed.bin has another hash and size than the next build's
        // file.
        state.Files["changed.bin"] = new FileRecord { Size = 5, Sha256 = new string('9', 64) };
        Installer.WriteState(dir, state);
        Directory.CreateDirectory(ContentStore.Dir(dir));
        File.WriteAllBytes(ContentStore.PathOf(dir, stored.Sha256), Random(400, 13));
        string unwanted = ContentStore.PathOf(dir, new string('8', 64));
        File.WriteAllBytes(unwanted, [1]);

        var m = WithNext("1.0", "1.1", same, changed, added, added with { Path = "copy.bin" }, stored);
        // No plan when the next version is the installed one, when there is no build for this
        // platform, or when nothing is installed in the folder.
        Assert.Null(Preloader.Plan(WithNext("1.0", "1.0", changed), "linux-x64", dir));
        Assert.Null(Preloader.Plan(m, "windows-x64", dir));
        Assert.Null(Preloader.Plan(m, "linux-x64", TestEnvironment.NewFolder()));
        var plan = Preloader.Plan(m, "linux-x64", dir)!;
        // same.bin matches what is installed, and copy.bin has the same hash as added.bin, so both
        // drop out. stored.bin is wanted but not missing.
        Assert.Equal(["changed.bin", "added.bin", "stored.bin"], plan.Wanted.Select(f => f.Path));
        Assert.Equal(["changed.bin", "added.bin"], plan.Missing.Select(f => f.Path));

        // A partial download in the store counts as done: 700 + 300 left, plus 10%.
        File.WriteAllBytes(ContentStore.PathOf(dir, changed.Sha256) + ".part", Random(2000, 11)[..1300]);
        Assert.Equal(1100, Preloader.Space(plan, _ => -1).Needed);

        // With 1099 free against 1100 needed, nothing is requested. The unwanted store entry is
        // still pruned.
        var tight = new Preloader(http, new RateLimiter(), server.Origin) { FreeSpace = _ => 1099 };
        Assert.Equal(PreloadOutcome.NotEnoughSpace, await tight.RunAsync(plan, null, default));
        Assert.Empty(server.Ranges);
        Assert.False(File.Exists(unwanted));

        var progress = new ConcurrentQueue<PreloadProgress>();
        var preloader = new Preloader(http, new RateLimiter(), server.Origin) { FreeSpace = _ => 1100 };
        Assert.Equal(PreloadOutcome.Ready, await preloader.RunAsync(plan, new SyncProgress<PreloadProgress>(progress.Enqueue), default));
        // The first report already counts the 400 stored bytes. The total is 2000 + 300 + 400 =
        // 2700.
        Assert.Equal(new PreloadProgress(400, 2700), progress.First());
        Assert.Equal(2700, progress.Max(p => p.Done));
        Assert.Contains("bytes=1300-", server.Ranges);
        // Once everything is in the store, the plan is ready.
        Assert.True(Preloader.Plan(m, "linux-x64", dir)!.Ready);

        state.Version = "1.1";
        Installer.WriteState(dir, state);
        // After the next build is installed, there is nothing left to pre-download.
        Assert.Null(Preloader.Plan(m, "linux-x64", dir));
    }

    [Fact]
    public void TheTimeToANextBuildIsToldInWords()
    {
        var now = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // A time already past reads as "any moment now".
        Assert.Equal("any moment now", Preloader.LiveIn(now.AddSeconds(-5), now));
        // Part of a minute rounds up: 30.2 minutes is "31 min".
        Assert.Equal("in 31 min", Preloader.LiveIn(now.AddMinutes(30.2), now));
        Assert.Equal("in 2 h", Preloader.LiveIn(now.AddHours(2), now));
        Assert.Equal("in 2 h 5 min", Preloader.LiveIn(now.AddMinutes(125), now));
        // From a day up, minutes are left out: 1 d 3 h 20 min reads "1 d 3 h".
        Assert.Equal("in 1 d 3 h", Preloader.LiveIn(now.AddMinutes(1440 + 180 + 20), now));
        Assert.Equal("in 2 d", Preloader.LiveIn(now.AddDays(2), now));
    }
}
