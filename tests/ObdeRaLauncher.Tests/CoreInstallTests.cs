/*
 * Runs the installer end to end against a real loopback HTTP server. LocalServer binds a free port
 * and passes every request to a handler. ContentServer keeps bytes under their SHA-256 and answers
 * according to its Mode. Each test plans a build with Installer.PlanAsync, applies it with
 * ApplyAsync, then checks the disk, the saved state and the queue of Range headers. ContentServer
 * adds one Ranges entry per request, so the length of that queue is how the tests count downloads,
 * retries and skipped fetches.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher.Tests;

/// <summary>A tiny HTTP server on a free loopback port; each request goes to the handler.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly Func<HttpListenerContext, Task> _handle;
    public Uri Origin { get; }

    public LocalServer(Func<HttpListenerContext, Task> handle)
    {
        _handle = handle;
        // The port is found by binding a TcpListener to port 0 and releasing it, so it can be
        // taken by something else before HttpListener starts. A failed start is therefore retried:
        // failures on tries 0 to 4 are caught, and a sixth failure is thrown out of the
        // constructor.
        for (int tries = 0; ; tries++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { _listener.Start(); Origin = new Uri($"http://127.0.0.1:{port}/"); break; }
            catch (HttpListenerException) when (tries < 5) { _listener.Close(); }
        }
        _ = Task.Run(Loop);
    }

    private async Task Loop()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Dispose closes the listener, which makes GetContextAsync throw, and that ends the
            // loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                // A handler exception becomes status 500 if the headers can still be changed. The
                // response is closed in every case, so the client is never left waiting on an open
                // connection.
                try { await _handle(ctx); }
                catch { try { ctx.Response.StatusCode = 500; } catch { } }
                finally { try { ctx.Response.Close(); } catch { } }
            });
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// Whole ignores Range and sends the full body, Refuse answers 416 to ranged requests, WrongBytes
/// inverts every byte, WrongOffset claims a start one past the one asked for, Missing answers 404,
/// and FailOnce answers 500 once and then reverts to Normal.
/// </summary>
internal enum Answer { Normal, Whole, Refuse, WrongBytes, WrongOffset, Missing, FailOnce }

/// <summary>Serves objects by hash under /content/&lt;aa&gt;/&lt;sha&gt;, honouring Range unless told to answer otherwise.</summary>
internal sealed class ContentServer : IDisposable
{
    private readonly ConcurrentDictionary<string, byte[]> _objects = new();
    private readonly LocalServer _server;
    public ConcurrentQueue<string?> Ranges { get; } = new();   // the Range header of each request, in order
    /// <summary>
    /// Volatile because the test thread sets it while request tasks read it.
    /// </summary>
    public volatile Answer Mode;
    public Uri Origin => _server.Origin;

    public ContentServer() => _server = new LocalServer(Serve);

    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public GameFile File(string path, byte[] data)
    {
        string sha = Sha(data);
        _objects[sha] = data;
        return new GameFile(path, data.Length, sha);
    }

    public Uri UrlOf(GameFile f) => ContentAddress.For(Origin, "/content", f.Sha256);

    private async Task Serve(HttpListenerContext ctx)
    {
        string? range = ctx.Request.Headers["Range"];
        // Logged before any other check, so failed, refused and 404 requests still count in
        // Ranges.
        Ranges.Enqueue(range);
        var mode = Mode;
        if (mode == Answer.FailOnce) { Mode = Answer.Normal; ctx.Response.StatusCode = 500; return; }
        if (mode == Answer.Missing || !_objects.TryGetValue(ctx.Request.Url!.AbsolutePath.Split('/')[^1], out var data))
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        if (mode == Answer.WrongBytes) data = data.Select(b => (byte)~b).ToArray();
        int from = 0;
        if (range != null && mode != Answer.Whole)
        {
            if (mode == Answer.Refuse) { ctx.Response.StatusCode = 416; return; }
            // Only open-ended ranges such as "bytes=1000-" parse, giving from = 1000. A closed
            // range like "bytes=0-99" makes int.Parse throw, and LocalServer turns that into a
            // 500.
            from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
            int said = mode == Answer.WrongOffset ? from + 1 : from;
            ctx.Response.StatusCode = 206;
            ctx.Response.AddHeader("Content-Range", $"bytes {said}-{data.Length - 1}/{data.Length}");
        }
        ctx.Response.ContentLength64 = data.Length - from;
        await ctx.Response.OutputStream.WriteAsync(data.AsMemory(from));
    }

    public void Dispose() => _server.Dispose();
}

/// <summary>Planning and applying an install against a local content server.</summary>
public class CoreInstallTests
{
    /// <summary>
    /// Seeded, so the same n and seed always give the same bytes; the second test relies on this to
    /// rebuild content it placed on disk.
    /// </summary>
    internal static byte[] Random(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    /// <summary>
    /// Only the file list changes between builds. The "/content" base is the same prefix that UrlOf
    /// passes to ContentAddress.For.
    /// </summary>
    internal static PlatformBuild Build(params GameFile[] files) =>
        new("/game.zip", 0, new string('0', 64), files, "/content", new LaunchSpec("game.sh", ["-x"]));

    [Fact]
    public async Task InstallFetchesWhatIsMissingKeepsWhatIsRightAndRemovesOnlyWhatItOwned()
    {
        using var server = new ContentServer();
        using var http = new HttpClient();
        var installer = new Installer(http, new RateLimiter(), server.Origin);
        string dir = Path.Combine(TestEnvironment.NewFolder(), "game");
        var exe = server.File("game.sh", "#!/bin/sh\n"u8.ToArray());
        var a = server.File("a.txt", "alpha"u8.ToArray());
        var b = server.File("data/b.bin", Random(200_000, 1));
        // A hand-placed copy with the right bytes is adopted, not fetched.
        Directory.CreateDirectory(dir);
        // Same bytes as exe, so its size and hash match the build entry and the plan keeps the
        // file instead of fetching it.
        File.WriteAllText(Path.Combine(dir, "game.sh"), "#!/bin/sh\n");

        var plan = await Installer.PlanAsync(Build(exe, a, b), "1.0", "live", dir, deep: false);
        Assert.Equal(["a.txt", "data/b.bin"], plan.ToFetch.Select(f => f.Path));
        Assert.Equal(["game.sh"], plan.Kept.Keys);
        await installer.ApplyAsync(plan, null, default);
        // One request per fetched file; the adopted game.sh cost no download.
        Assert.Equal(2, server.Ranges.Count);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "a.txt")));
        Assert.Equal(b.Sha256, await Downloader.Sha256OfFile(Path.Combine(dir, "data", "b.bin")));
        // The saved state lists all three files, including the adopted one.
        Assert.Equal(3, Installer.ReadState(dir)!.Files.Count);
        Assert.False(Directory.Exists(Installer.StagingDir(dir)));

        var again = await Installer.PlanAsync(Build(exe, a, b), "1.0", "live", dir, deep: false);
        Assert.True(again.UpToDate);

        // The next build changes b and drops a; the player's own file is never touched.
        var b2 = server.File("data/b.bin", Random(1000, 2));
        Directory.CreateDirectory(Path.Combine(dir, "saves"));
        File.WriteAllText(Path.Combine(dir, "saves", "mine.sav"), "mine");
        var update = await Installer.PlanAsync(Build(exe, b2), "1.1", "live", dir, deep: false);
        Assert.Equal(["data/b.bin"], update.ToFetch.Select(f => f.Path));
        // a.txt is in the saved state but not in the new build, so it is listed for removal.
        // saves/mine.sav was never recorded and is left alone.
        Assert.Equal(["a.txt"], update.ToRemove);
        await installer.ApplyAsync(update, null, default);
        // Only the changed b.bin is downloaded, adding a single request.
        Assert.Equal(3, server.Ranges.Count);
        Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "saves", "mine.sav")));
        Assert.Equal("1.1", Installer.ReadState(dir)!.Version);
        Assert.Equal(["data/b.bin", "game.sh"], Installer.ReadState(dir)!.Files.Keys.Order());

        // Same size and time but other bytes: trusted by a quick plan, caught by a deep one.
        string exePath = Path.Combine(dir, "game.sh");
        var stamp = File.GetLastWriteTimeUtc(exePath);
        // "#!/bin/XX\n" has the same ten-byte length as the original. Restoring the old write time
        // then leaves only the content different.
        File.WriteAllText(exePath, "#!/bin/XX\n");
        File.SetLastWriteTimeUtc(exePath, stamp);
        // The quick plan does not notice the changed bytes. The deep plan rehashes game.sh and
        // lists it to be fetched again.
        Assert.True((await Installer.PlanAsync(Build(exe, b2), "1.1", "live", dir, deep: false)).UpToDate);
        Assert.Equal(["game.sh"], (await Installer.PlanAsync(Build(exe, b2), "1.1", "live", dir, deep: true)).ToFetch.Select(f => f.Path));
    }

    [Fact]
    public async Task IdenticalFilesDownloadOnceAndStoredContentIsClaimedInsteadOfFetched()
    {
        using var server = new ContentServer();
        using var http = new HttpClient();
        string dir = TestEnvironment.NewFolder();
        var one = server.File("x/one.bin", Random(5000, 3));
        var two = one with { Path = "y/two.bin" };
        var stored = new GameFile("z.bin", 4000, ContentServer.Sha(Random(4000, 4)));
        Directory.CreateDirectory(ContentStore.Dir(dir));
        File.WriteAllBytes(ContentStore.PathOf(dir, stored.Sha256), Random(4000, 4));

        var plan = await Installer.PlanAsync(Build(one, two, stored), "1.0", "live", dir, deep: false);
        // FetchBytes counts each distinct content once: 5000 for one and two plus 4000 for the
        // stored object. DownloadBytes leaves out the stored object, so only 5000 goes over the
        // network.
        Assert.Equal(9000, plan.FetchBytes);
        Assert.Equal(5000, plan.DownloadBytes);
        var reports = new ConcurrentQueue<InstallProgress>();
        await new Installer(http, new RateLimiter(), server.Origin).ApplyAsync(plan, new SyncProgress<InstallProgress>(reports.Enqueue), default);

        Assert.Single(server.Ranges);
        Assert.Equal(one.Sha256, await Downloader.Sha256OfFile(Path.Combine(dir, "x", "one.bin")));
        Assert.Equal(one.Sha256, await Downloader.Sha256OfFile(Path.Combine(dir, "y", "two.bin")));
        Assert.Equal(stored.Sha256, await Downloader.Sha256OfFile(Path.Combine(dir, "z.bin")));
        Assert.False(File.Exists(ContentStore.PathOf(dir, stored.Sha256)));
        // The last report reaches the 9000 total, not the 14000 bytes that the three paths hold
        // between them.
        Assert.Equal(new InstallProgress(9000, 9000, 2, 2, "done"), reports.Last());
    }

    [Fact]
    public async Task UnsafePathsAndTooLittleRoomAreRefusedBeforeAnythingIsWritten()
    {
        using var server = new ContentServer();
        using var http = new HttpClient();
        string parent = TestEnvironment.NewFolder();
        string dir = Path.Combine(parent, "game");
        var evil = server.File("../evil.sh", "x"u8.ToArray());
        await Assert.ThrowsAsync<FormatException>(() => Installer.PlanAsync(Build(evil), "1.0", "live", dir, false));
        // The first ".." cancels "a", and the second steps above the folder, so Target refuses the
        // path.
        Assert.Throws<FormatException>(() => Installer.Target(dir, "a/../../x"));

        var big = server.File("big.bin", Random(10_000, 5));
        var plan = await Installer.PlanAsync(Build(big), "1.0", "live", dir, false);
        var installer = new Installer(http, new RateLimiter(), server.Origin) { FreeSpace = _ => 10_999 };
        var ex = await Assert.ThrowsAsync<NotEnoughSpaceException>(() => installer.ApplyAsync(plan, null, default));
        // By this check a 10_000-byte build needs 11_000 bytes free, so 10_999 falls one byte
        // short.
        Assert.Equal(11_000, ex.Check.Needed);
        Assert.False(Directory.Exists(dir));
        Assert.Empty(server.Ranges);
        await new Installer(http, new RateLimiter(), server.Origin) { FreeSpace = _ => 11_000 }.ApplyAsync(plan, null, default);
        Assert.True(File.Exists(Path.Combine(dir, "big.bin")));
    }

    [Fact]
    public async Task AFailedDownloadIsRetriedButA404IsFinal()
    {
        using var server = new ContentServer();
        using var http = new HttpClient();
        var installer = new Installer(http, new RateLimiter(), server.Origin);
        var f = server.File("f.bin", Random(3000, 6));

        // The first request gets a 500 and Mode reverts, so the retry succeeds: two requests and
        // one file.
        server.Mode = Answer.FailOnce;
        string dir = TestEnvironment.NewFolder();
        await installer.ApplyAsync(await Installer.PlanAsync(Build(f), "1.0", "live", dir, false), null, default);
        Assert.Equal(2, server.Ranges.Count);
        Assert.True(File.Exists(Path.Combine(dir, "f.bin")));

        // A 404 is not retried. It adds one request, for three in total, and its status code
        // reaches the caller.
        server.Mode = Answer.Missing;
        dir = TestEnvironment.NewFolder();
        var notFound = await Assert.ThrowsAsync<HttpRequestException>(async () =>
            await installer.ApplyAsync(await Installer.PlanAsync(Build(f), "1.0", "live", dir, false), null, default));
        Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
        Assert.Equal(3, server.Ranges.Count);

        // Every attempt gets inverted bytes and fails the hash, so Downloader.MaxAttempts requests
        // are made before IntegrityException is thrown.
        server.Mode = Answer.WrongBytes;
        dir = TestEnvironment.NewFolder();
        await Assert.ThrowsAsync<IntegrityException>(async () =>
            await installer.ApplyAsync(await Installer.PlanAsync(Build(f), "1.0", "live", dir, false), null, default));
        Assert.Equal(3 + Downloader.MaxAttempts, server.Ranges.Count);
        Assert.Null(Installer.ReadState(dir));
        Assert.False(File.Exists(Path.Combine(dir, "f.bin")));
    }
}

