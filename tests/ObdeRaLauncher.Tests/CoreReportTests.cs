/*
 * Tests the reporting side of the launcher core: the play-stats outbox (PlayStatsQueue), the
 * PlaySession and PlayStatsPolicy rules, crash consent with the per-kind CrashInbox, and how
 * ReportBundle, PathScrub and BugReport shape what leaves the machine. The outbox tests cover send
 * order, the size cap, the per-flush batch and the age cut-off. Queue and inbox tests each work in
 * a fresh folder from TestEnvironment.NewFolder, so files written by one test never reach another.
 * A fixed UTC Now is passed to Add and FlushAsync in place of the wall clock, which keeps every
 * age comparison repeatable.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher.Tests;

/// <summary>Play reports and their outbox, crash reports, and what a report carries off the machine.</summary>
public class CoreReportTests
{
    /// <summary>
    /// Fixed instant handed to the queue as its clock; queue times and session starts are set
    /// relative to it, so the staleness checks give the same answer on every run.
    /// </summary>
    private static readonly DateTime Now = new(2030, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a five-minute session whose game version is the given tag, which is how the tests
    /// tell queued items apart; the exit-code argument 0 leaves it uncrashed, as the Crashed check
    /// in the session test shows.
    /// </summary>
    private static PlaySession Session(string tag, DateTime started) =>
        PlaySession.For("install", tag, started, started.AddMinutes(5), 0, null, "1.0.0", "linux-x64");

    [Fact]
    public async Task TheOutboxSendsOldestFirstStopsWhenToldLaterAndDropsRejectedReports()
    {
        var queue = new PlayStatsQueue(TestEnvironment.NewFolder());
        // Three items queued an hour before Now, well inside the age limit, in the order a, b, c.
        foreach (var tag in new[] { "a", "b", "c" }) queue.Add(Session(tag, Now.AddHours(-1)), Now);
        var sent = new List<string>();

        // The sender accepts a and answers Later for the rest; the flush is expected to stop at
        // the first Later, so c is never tried, one item counts as accepted, and b and c stay
        // queued in order.
        int accepted = await queue.FlushAsync(s => { sent.Add(s.GameVersion); return Task.FromResult(s.GameVersion == "a" ? StatsSend.Sent : StatsSend.Later); }, Now);
        Assert.Equal(1, accepted);
        Assert.Equal(["a", "b"], sent);
        Assert.Equal(["b", "c"], queue.Load().Select(i => i.Session.GameVersion));

        // A send that throws is an offline moment, not a verdict.
        Assert.Equal(0, await queue.FlushAsync(_ => throw new HttpRequestException("offline"), Now));
        // Both items survive the throw, so an exception from the sender leaves the queue as it
        // was.
        Assert.Equal(2, queue.Load().Count);

        // Rejected b is dropped along with sent c, yet only Sent counts toward the return value;
        // once the queue is empty its file is expected to be deleted instead of holding an empty
        // list.
        accepted = await queue.FlushAsync(s => Task.FromResult(s.GameVersion == "b" ? StatsSend.Rejected : StatsSend.Sent), Now);
        Assert.Equal(1, accepted);
        Assert.False(File.Exists(queue.FilePath));
    }

    [Fact]
    public async Task TheOutboxKeepsTheNewestHundredSendsTenAtATimeAndForgetsStaleReports()
    {
        var queue = new PlayStatsQueue(TestEnvironment.NewFolder());
        // Adds five more than MaxItems; the oldest five, v0 to v4, are expected to be dropped, so
        // the queue starts at v5.
        for (int i = 0; i < PlayStatsQueue.MaxItems + 5; i++) queue.Add(Session("v" + i, Now.AddHours(-1)), Now);
        var items = queue.Load();
        Assert.Equal(PlayStatsQueue.MaxItems, items.Count);
        Assert.Equal("v5", items[0].Session.GameVersion);

        var sent = new List<string>();
        // One flush sends only PerFlush items, oldest first, v5 through v14; the counts here show
        // PerFlush is 10 and MaxItems 100, leaving 90.
        Assert.Equal(PlayStatsQueue.PerFlush, await queue.FlushAsync(s => { sent.Add(s.GameVersion); return Task.FromResult(StatsSend.Sent); }, Now));
        Assert.Equal(Enumerable.Range(5, 10).Select(i => "v" + i), sent);
        Assert.Equal(90, queue.Load().Count);

        var stale = new PlayStatsQueue(TestEnvironment.NewFolder());
        // Writes the queue file by hand to set QueuedUtc directly: one item queued eight days ago,
        // one queued now but started eight days ago, one six days old on both counts. Only the
        // last is expected to be sent, so both times are checked and the cut-off lies between six
        // and eight days.
        File.WriteAllBytes(stale.FilePath, JsonSerializer.SerializeToUtf8Bytes(new List<PlayStatsQueue.Item>
        {
            new() { QueuedUtc = Now.AddDays(-8), Session = Session("queued-long-ago", Now.AddHours(-1)) },
            new() { QueuedUtc = Now, Session = Session("started-long-ago", Now.AddDays(-8)) },
            new() { QueuedUtc = Now.AddDays(-6), Session = Session("fresh", Now.AddDays(-6)) },
        }));
        sent.Clear();
        await stale.FlushAsync(s => { sent.Add(s.GameVersion); return Task.FromResult(StatsSend.Sent); }, Now);
        Assert.Equal(["fresh"], sent);

        // Status mapping: 204 counts as delivered, 413 as a report that will never be taken, 429
        // as a reason to try later.
        Assert.Equal(StatsSend.Sent, PlayStatsQueue.Classify(HttpStatusCode.NoContent));
        Assert.Equal(StatsSend.Rejected, PlayStatsQueue.Classify(HttpStatusCode.RequestEntityTooLarge));
        Assert.Equal(StatsSend.Later, PlayStatsQueue.Classify(HttpStatusCode.TooManyRequests));
    }

    [Fact]
    public void APlaySessionRoundsAndClampsItsMinutesAndAStatsIdExistsOnlyWhileOn()
    {
        // Exit code 3 marks the session crashed, and 95 seconds becomes 1.6 minutes (95 / 60 =
        // 1.583, rounded to one decimal); Started is an ISO 8601 UTC string ending in Z.
        var s = PlaySession.For("i", "1.0", Now, Now.AddSeconds(95), 3, new Perf(60, 40), "1.0.0", "linux-x64");
        Assert.Equal((1.6, true, "2030-06-01T12:00:00Z"), (s.Minutes, s.Crashed, s.Started));
        // An end before the start gives 0 minutes, and an eight-day span is capped at 10080
        // minutes, which is seven days.
        Assert.Equal(0, PlaySession.For("i", "1.0", Now, Now.AddMinutes(-3), 0, null).Minutes);
        Assert.Equal(10080, PlaySession.For("i", "1.0", Now, Now.AddDays(8), 0, null).Minutes);
        Assert.False(PlaySession.For("i", "1.0", Now, Now, 0, null).Crashed);

        var settings = new LauncherSettings();
        // Saying no sets PlayStats false and leaves no StatsId.
        PlayStatsPolicy.Answer(settings, yes: false);
        Assert.False(settings.PlayStats);
        Assert.Null(settings.StatsId);
        PlayStatsPolicy.Answer(settings, yes: true);
        string id = settings.StatsId!;
        Assert.True(PlayStatsPolicy.ValidId(id));
        // A second yes keeps the existing valid id instead of minting a new one.
        PlayStatsPolicy.Answer(settings, yes: true);
        Assert.Equal(id, settings.StatsId);
        // A malformed id is replaced on the next yes, and a later no removes the id altogether.
        settings.StatsId = "NOT-AN-ID";
        PlayStatsPolicy.Answer(settings, yes: true);
        Assert.True(PlayStatsPolicy.ValidId(settings.StatsId));
        PlayStatsPolicy.Answer(settings, yes: false);
        Assert.Null(settings.StatsId);
    }

    [Fact]
    public void OnlyAlwaysSendIsRememberedAndPendingCrashesAreKeptPerKind()
    {
        var s = new LauncherSettings();
        // Apply returns whether to send this report; a one-off send and a refusal both leave
        // CrashReports at Ask, and only AlwaysSendFromNow changes the stored choice.
        Assert.True(CrashPolicy.Apply(s, CrashChoice.SendThisTime));
        Assert.False(CrashPolicy.Apply(s, CrashChoice.DontSend));
        Assert.Equal(CrashPolicy.Ask, s.CrashReports);
        Assert.True(CrashPolicy.Apply(s, CrashChoice.AlwaysSendFromNow));
        Assert.True(CrashPolicy.AlwaysSend(s));

        var inbox = new CrashInbox(TestEnvironment.NewFolder());
        Assert.Null(inbox.Load("game"));
        // The game crash is saved with a log zip and the launcher crash without one; each kind has
        // its own files, so neither overwrites the other.
        inbox.Save(new PendingCrash { Kind = "game", GameVersion = "1.2", ExitCode = 139, Minutes = 12.5, At = "T" }, [1, 2, 3]);
        inbox.Save(new PendingCrash { Kind = "launcher", Version = "1.0.0", At = "T", Detail = "boom" }, null);
        var game = inbox.Load("game")!;
        // Title and WhatHappened are built from the saved fields; the game wording includes
        // version, minutes and exit code.
        Assert.Equal("Crash: the game closed unexpectedly (exit code 139)", game.Title);
        Assert.Equal("Game 1.2 stopped after 12.5 minutes, at T, with exit code 139.", game.WhatHappened);
        Assert.Equal(new byte[] { 1, 2, 3 }, inbox.LoadZip("game"));
        var launcher = inbox.Load("launcher")!;
        Assert.Equal("Crash: the launcher closed unexpectedly", launcher.Title);
        Assert.Equal("Launcher 1.0.0 stopped at T.\nboom", launcher.WhatHappened);
        Assert.Null(inbox.LoadZip("launcher"));
        // A blank PendingCrash defaults to the game wording and calls the exit code unknown.
        Assert.Equal("Crash: the game closed unexpectedly", new PendingCrash().Title);
        Assert.EndsWith("with exit code unknown.", new PendingCrash().WhatHappened);

        // Clearing one kind removes its record and zip while the other kind stays.
        inbox.Clear("game");
        Assert.Null(inbox.Load("game"));
        Assert.Null(inbox.LoadZip("game"));
        Assert.NotNull(inbox.Load("launcher"));
        // Overwrites the launcher record, named as the zip path with a .json extension, with a few
        // bytes that do not parse; Load is expected to return null instead of throwing.
        File.WriteAllBytes(inbox.ZipPath("launcher").Replace(".zip", ".json"), [0x7b, 0xff, 0x22]);
        Assert.Null(inbox.Load("launcher"));
    }

    /// <summary>
    /// Produces exactly the requested number of bytes of log-like text: numbered lines of 45 ASCII
    /// characters each, carrying 32 random hex digits from a seeded Random. The random digits keep
    /// the text from compressing well, so zip size follows content size, and the seed makes each
    /// call repeatable.
    /// </summary>
    private static byte[] LogText(int bytes, int seed)
    {
        var rng = new Random(seed);
        var sb = new StringBuilder();
        for (int i = 0; sb.Length < bytes; i++) sb.Append($"line {i:D6} {rng.NextInt64():x16}{rng.NextInt64():x16}\n");
        return Encoding.UTF8.GetBytes(sb.ToString(0, bytes));
    }

    [Fact]
    public void ReportZipsFitTheLimitCuttingOldLinesFirstAndDroppingBinariesBeforeTextUnderTheFloor()
    {
        const string home = "/home/tester";
        // 800,000 bytes of text cannot fit a 300,000-byte zip, so the oldest lines are cut: the
        // kept text begins with LogTrim.Marker followed by a whole line and still ends with the
        // original last 2000 bytes.
        byte[] big = LogText(800_000, 1);
        var zip = ReportBundle.Zip([new ReportFile("big.log", big, true)], 300_000, home);
        Assert.True(zip.Length <= 300_000);
        string kept = Encoding.UTF8.GetString(ReportBundle.Read(zip).Single().Data);
        Assert.StartsWith(LogTrim.Marker + "line ", kept);
        Assert.EndsWith(Encoding.UTF8.GetString(big[^2000..]), kept);
        Assert.True(kept.Length >= 256 * 1024);   // text over the floor is never cut below it

        // A log whose first line holds the home path, next to a 300,000-byte random binary that
        // cannot fit a 200,000-byte limit. The binary is dropped whole and the log kept whole
        // apart from scrubbing: /home/tester (12 bytes) becomes ~ (1 byte), so the 200,025-byte
        // log shrinks by 11 to 200,014.
        byte[] small = [.. "path /home/tester/game/x\n"u8, .. LogText(200_000, 2)];
        zip = ReportBundle.Zip([new ReportFile("small.log", small, true), new ReportFile("dump.bin", CoreInstallTests.Random(300_000, 3), false)], 200_000, home);
        var files = ReportBundle.Read(zip);
        Assert.Equal("small.log", Assert.Single(files).Name);
        Assert.Equal(small.Length - "/home/tester".Length + 1, files[0].Data.Length);
        Assert.StartsWith("path ~/game/x\n", Encoding.UTF8.GetString(files[0].Data));

        // A 50,000-byte limit lies below the floor, so the text itself must be cut and again
        // starts with the marker.
        zip = ReportBundle.Zip([new ReportFile("small.log", small, true)], 50_000, home);
        Assert.True(zip.Length <= 50_000);
        Assert.StartsWith(LogTrim.Marker, Encoding.UTF8.GetString(ReportBundle.Read(zip).Single().Data));
    }

    [Fact]
    public void TheHomePathIsScrubbedInEverySpellingButNotInsideALongerName()
    {
        const string home = @"C:\Users\bob";
        // Matching ignores case and accepts backslashes, forward slashes, JSON-doubled backslashes
        // and JSON-escaped forward slashes; only the home prefix becomes ~, and whatever followed
        // it is kept as written.
        Assert.Equal(@"~\AppData\x.log", PathScrub.Scrub(@"C:\Users\bob\AppData\x.log", home));
        Assert.Equal("~/AppData", PathScrub.Scrub("c:/users/BOB/AppData", home));
        Assert.Equal("""{"p":"~\\x","q":"~\/y"}""", PathScrub.Scrub("""{"p":"C:\\Users\\bob\\x","q":"C:\/Users\/bob\/y"}""", home));
        // The home name followed by more letters, or by a dot and more characters, is left alone;
        // a final dot counts as punctuation, so the last path is scrubbed.
        Assert.Equal(@"C:\Users\bobby C:\Users\bob.old ~.", PathScrub.Scrub(@"C:\Users\bobby C:\Users\bob.old C:\Users\bob.", home));
        // With home /a, the path /a/x is expected to stay unchanged.
        Assert.Equal("/a/x", PathScrub.Scrub("/a/x", "/a"));

        // The data holds the home path once in UTF-8 with forward slashes and once in UTF-16 with
        // backslashes; MaskBinary overwrites the user-name segment with underscores of the same
        // length in both, so no offsets shift.
        byte[] data = [0, .. "/home/bob/x"u8, 1, .. Encoding.Unicode.GetBytes(@"\home\bob"), 2];
        byte[] masked = PathScrub.MaskBinary(data, "/home/bob");
        byte[] expected = [0, .. "/home/___/x"u8, 1, .. Encoding.Unicode.GetBytes(@"\home\___"), 2];
        Assert.Equal(expected, masked);
        // Index 7 is the first letter of the user name in the input; it is unchanged, so masking
        // returns a new array instead of editing data.
        Assert.Equal((byte)'b', data[7]);
    }

    /// <summary>
    /// Picture with two bytes of data, a PNG content type and a size of 1 by 1.
    /// </summary>
    private static ReportPicture Picture(string name) => new(name, [1, 2], "image/png", 1, 1);

    [Fact]
    public void ABugReportPadsAShortTitleCapsPicturesAndKeepsTheGameVersionWithinTheLimit()
    {
        // Title "ab" is expected to gain " report", four pictures are capped at three, and the
        // 5000-character description is shortened so that, with the game-version line appended
        // after it, the whole text is exactly TextMax long.
        var report = new BugReport("ab", new string('w', 5000), "steps", "1.0.0", "1.2", "linux-x64", "launcher",
            Pictures: [Picture("1.png"), Picture("2.png"), Picture("3.png"), Picture("4.png")]);
        using var doc = JsonDocument.Parse(report.ToJson());
        var root = doc.RootElement;
        Assert.Equal("ab report", root.GetProperty("title").GetString());
        Assert.Equal(3, root.GetProperty("images").GetArrayLength());
        string what = root.GetProperty("what_happened").GetString()!;
        Assert.Equal(BugReport.TextMax, what.Length);
        Assert.EndsWith("w\n\nGame version 1.2", what);

        // A blank title becomes just "report", an empty game version reads "not installed", and
        // null Pictures leaves the images key out of the JSON.
        var bare = report with { Title = " ", GameVersion = "", Pictures = null };
        using var bareDoc = JsonDocument.Parse(bare.ToJson());
        Assert.Equal("report", bareDoc.RootElement.GetProperty("title").GetString());
        Assert.EndsWith("Game version not installed", bareDoc.RootElement.GetProperty("what_happened").GetString());
        Assert.False(bareDoc.RootElement.TryGetProperty("images", out _));
    }

    [Fact]
    public void ASavedCopyHoldsTheReportTextTheLogsAndNumberedPictures()
    {
        string path = Path.Combine(TestEnvironment.NewFolder(), "report.zip");
        // The logs are zipped with a home that matches nothing, so the log is stored as written;
        // its entries are then carried into the saved copy.
        var logs = ReportBundle.Zip([new ReportFile("game.log", "hello\n"u8.ToArray(), true)], home: "/nobody-here");
        var report = new BugReport("Title", "It broke", "Click", "1.0.0", "", "linux-x64", "launcher",
            Pictures: [Picture("shot.png"), Picture("shot.png")]);
        // Entry order is the report text, then the log entries, then pictures under pictures/ with
        // a 1-based number prefix, which keeps two files named shot.png apart.
        ReportBundle.SaveCopy(path, report, logs);

        using var zip = ZipFile.OpenRead(path);
        Assert.Equal(["report.txt", "game.log", "pictures/1-shot.png", "pictures/2-shot.png"], zip.Entries.Select(e => e.FullName));
        using var reader = new StreamReader(zip.GetEntry("report.txt")!.Open());
        string text = reader.ReadToEnd();
        Assert.Contains("Game: not installed", text);
        // ReplaceLineEndings lets the check pass whichever newline the text was written with.
        Assert.Contains("What happened:\nIt broke", text.ReplaceLineEndings("\n"));
    }
}
