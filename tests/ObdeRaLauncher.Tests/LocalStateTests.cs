/*
 * Tests the launcher's on-disk state and the small parsers beside it, each over a fresh folder
 * from TestEnvironment.NewFolder. Each test drives one Core type through its public calls and then
 * checks the files it left behind or the value it returned. The session test round-trips through a
 * second SessionStore. The uninstall test records files in an InstallState before running the
 * Uninstaller. The log and autostart tests expect paths under TestEnvironment.Root. SyncProgress
 * at the end lets a test collect progress reports in a plain list.
 */
using System.Text.Json;
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher.Tests;

/// <summary>What the launcher keeps on this computer: the session, the game's logs, the sign-in entry, the uninstall.</summary>
public class LocalStateTests
{
    /// <summary>
    /// Builds a session with an expiry far ahead. The account is parsed from JSON, so the test also
    /// goes through the Account type's JSON mapping.
    /// </summary>
    private static Session NewSession(string token) => new(token, "2099-01-01T00:00:00Z",
        JsonSerializer.Deserialize<Account>("{\"id\":\"7\",\"name\":\"Aria\",\"discord\":true,\"tester\":true}")!);

    [Fact]
    public void SessionStoreKeepsASessionUntilClearedAndReadsADamagedFileAsSignedOut()
    {
        var dir = TestEnvironment.NewFolder();
        var store = new SessionStore(dir);
        store.Save(NewSession("tok-1"));
        // A second store over the same folder proves the session was written to disk and not just
        // kept in memory.
        var back = new SessionStore(dir).Load();
        Assert.Equal("tok-1", back?.Token);
        Assert.Equal("Aria", back?.Account.Name);

        // Cuts the JSON short mid-object; Load must give null here rather than throw.
        File.WriteAllText(store.PathForTests, "{\"token\":");
        Assert.Null(store.Load());

        store.Save(NewSession("tok-2"));
        // Clear after a good save must also read back as signed out.
        store.Clear();
        Assert.Null(store.Load());
    }

    [Fact]
    public void UninstallRemovesOnlyRecordedFilesAndTheFoldersTheyLeaveEmpty()
    {
        var dir = TestEnvironment.NewFolder();
        var state = new InstallState { Version = "1.0.0", Exe = "game.sh" };
        foreach (var rel in new[] { "game.sh", "data/a.pak", "data/deep/b.pak", "mods/gone.pak" })
        {
            state.Files[rel] = new FileRecord { Size = 1, Sha256 = new string('0', 64) };
            // mods/gone.pak is recorded but never written, so the uninstaller meets one recorded
            // file that is already gone.
            if (rel != "mods/gone.pak")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, rel))!);
                File.WriteAllText(Path.Combine(dir, rel), "x");
            }
        }
        // The saves folder is not in the state's Files, so it must survive the uninstall and keep
        // the install folder alive.
        Directory.CreateDirectory(Path.Combine(dir, "saves"));
        File.WriteAllText(Path.Combine(dir, "saves", "mine.sav"), "the player's own");
        // The state goes into Installer.StateFolder, which the uninstall is expected to remove as
        // well.
        Installer.WriteState(dir, state);
        var reports = new List<UninstallProgress>();

        var result = Uninstaller.Run(dir, new SyncProgress<UninstallProgress>(reports.Add));

        // Three recorded files exist and one does not, which the expected result pairs as 3 and 1.
        Assert.Equal(new UninstallResult(3, 1, 0), result);
        // The last report counts all four recorded entries, the missing one included.
        Assert.Equal(new UninstallProgress(4, 4), reports[^1]);
        Assert.True(File.Exists(Path.Combine(dir, "saves", "mine.sav")));
        // data/deep is emptied first, which then leaves data empty, so both go.
        Assert.False(Directory.Exists(Path.Combine(dir, "data")));
        Assert.False(Directory.Exists(Path.Combine(dir, Installer.StateFolder)));

        // With nothing of the player's left, the install folder goes too.
        File.Delete(Path.Combine(dir, "saves", "mine.sav"));
        Directory.Delete(Path.Combine(dir, "saves"));
        Installer.WriteState(dir, new InstallState());
        // A null progress is accepted. The empty state lists no files, so only the state folder
        // remains and the install folder can go.
        Uninstaller.Run(dir, null);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void GameLogsFindThePlayerLogFromTheGamesAppInfo()
    {
        var dir = TestEnvironment.NewFolder();
        var logs = GameLogs.ForThisComputer();
        // A folder without Game_Data/app.info gives no player log path.
        Assert.Null(logs.PlayerLog(dir));

        Directory.CreateDirectory(Path.Combine(dir, "Game_Data"));
        // The two app.info lines are used as the folder names under unity3d, in this order.
        File.WriteAllLines(Path.Combine(dir, "Game_Data", "app.info"), ["Studio", "The Game"]);
        var log = logs.PlayerLog(dir);
        Assert.Equal(Path.Combine(TestEnvironment.Root, "config", "unity3d", "Studio", "The Game", "Player.log"), log);

        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.WriteAllText(log!, "[perf] avg=60 low1=40\n");
        Assert.Equal("[perf] avg=60 low1=40\n", System.Text.Encoding.UTF8.GetString(GameLogs.ReadShared(log!)!));
        // ReadShared gives null for a missing file rather than throwing.
        Assert.Null(GameLogs.ReadShared(log + ".missing"));

        // The game's crash folders: only one written since the cutoff counts, the newest of those.
        var company = "Studio-" + Guid.NewGuid().ToString("N");
        // The unique company name keeps these crash folders in the shared temp path apart from any
        // left by other runs; they are deleted at the end.
        File.WriteAllLines(Path.Combine(dir, "Game_Data", "app.info"), [company, "The Game"]);
        var crashes = Path.Combine(Path.GetTempPath(), company, "The Game", "Crashes");
        var old = Directory.CreateDirectory(Path.Combine(crashes, "Crash_old")).FullName;
        var fresh = Directory.CreateDirectory(Path.Combine(crashes, "Crash_new")).FullName;
        File.WriteAllText(Path.Combine(fresh, "error.log"), "boom");
        File.WriteAllBytes(Path.Combine(fresh, "crash.dmp"), [1, 2, 3]);
        // With the old folder set two hours back, a cutoff one hour back keeps only the fresh one.
        // A cutoff an hour ahead keeps neither.
        Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-2));
        Assert.Equal(fresh, logs.NewestCrashFolder(dir, DateTime.UtcNow.AddHours(-1)));
        Assert.Null(logs.NewestCrashFolder(dir, DateTime.UtcNow.AddHours(1)));
        // Sorted by name because enumeration order is not fixed. Names gain a "crash/" prefix, and
        // the .log counts as text while the .dmp does not.
        var files = GameLogs.CrashFolderFiles(fresh).OrderBy(f => f.Name).ToList();
        Assert.Equal([("crash/crash.dmp", false), ("crash/error.log", true)], files.Select(f => (f.Name, f.Text)));
        Directory.Delete(Path.Combine(Path.GetTempPath(), company), recursive: true);
    }

    [Fact]
    public void StartAtLoginWritesAnAutostartEntryWithAtLoginAndRemovesIt()
    {
        var entry = StartAtLogin.ForThisComputer();
        // The autostart entry is expected under TestEnvironment.Root's config folder.
        var path = Path.Combine(TestEnvironment.Root, "config", "autostart", "obdera-launcher.desktop");

        StartAtLogin.Apply(entry, true);
        var text = File.ReadAllText(path);
        Assert.Contains("Exec=\"" + Environment.ProcessPath, text);
        // The Exec line quotes the launcher's own path and ends with the quoted --at-login
        // argument.
        Assert.EndsWith("\"--at-login\"", text.Split('\n').Single(l => l.StartsWith("Exec=")));

        StartAtLogin.Apply(entry, false);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void SiteIncidentNeedsATitleAndItsTextIsCleaned()
    {
        // Runs of spaces, newlines and tabs collapse to one space and the ends are trimmed.
        var incident = SiteIncident.Parse("{\"incident\":{\"title\":\"  Login \\n queue  \",\"update\":\"Fixed\\tsoon\"}}");
        Assert.Equal(new SiteIncident("Login queue", "Fixed soon"), incident);
        Assert.Null(SiteIncident.Parse("{\"incident\":null}"));
        // A title that is only whitespace makes the whole incident null, as do a null incident and
        // text that is not JSON.
        Assert.Null(SiteIncident.Parse("{\"incident\":{\"title\":\" \",\"update\":\"x\"}}"));
        Assert.Null(SiteIncident.Parse("not json"));
        // With a limit of 4, "abc def" comes back as "abc", with no space left at the cut.
        Assert.Equal("abc", SiteStatus.Clean("abc def", 4));
    }
}

/// <summary>An IProgress that reports on the caller's thread, so a test sees every report at once.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the action directly, unlike Progress&lt;T&gt;, which posts to a captured context, so
    /// the list is complete when the call returns.
    /// </summary>
    public void Report(T value) => report(value);
}
