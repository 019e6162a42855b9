/*
 * Tests the launcher's value rules. The first class covers parsing and listing screen sizes,
 * turning display settings into the game's command-line arguments, loading and saving
 * LauncherSettings, and the device id check. The second class covers the focus refresh timer, the
 * download rate limiter, the perf-line parser and the site status with its maintenance hold.
 * Settings tests write into a fresh folder from TestEnvironment.NewFolder.
 */
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher.Tests;

/// <summary>Screen sizes, the game's command line, and the settings file.</summary>
public class CoreRulesTests
{
    [Fact]
    public void ASizeIsReadInEitherFormWithinBounds()
    {
        // Parse trims spaces, accepts an upper-case X and reads back the form Label produces.
        Assert.Equal(new Resolution(1280, 720), Resolution.Parse(" 1280X720 "));
        Assert.Equal(new Resolution(1280, 720), Resolution.Parse(new Resolution(1280, 720).Label));
        Assert.Equal(new Resolution(640, 360), Resolution.Parse("640x360"));
        // Desktop, null, a width under 640, a height over 16384 and a leading plus sign all give
        // null; 640x360 is the smallest size shown to pass.
        Assert.Null(Resolution.Parse(Resolution.Desktop));
        Assert.Null(Resolution.Parse(null));
        Assert.Null(Resolution.Parse("639x720"));
        Assert.Null(Resolution.Parse("1280x16385"));
        Assert.Null(Resolution.Parse("+1280x720"));
    }

    [Fact]
    public void ChoicesAreTheScreensThenCommonSizesUpToTheLargestBiggestFirst()
    {
        // Screens come first, a duplicate screen appears once and a 0x0 screen is dropped; common
        // sizes are added only when they fit the largest screen, and the list is ordered by area,
        // computed as long so width times height cannot overflow.
        var choices = Resolution.Choices([new(2560, 1440), new(1920, 1080), new(1920, 1080), new(0, 0)]);
        Assert.Equal(new Resolution(2560, 1440), choices[0]);
        Assert.Equal(1, choices.Count(c => c == new Resolution(1920, 1080)));
        Assert.DoesNotContain(new Resolution(2560, 1600), choices);   // taller than any screen
        Assert.DoesNotContain(new Resolution(0, 0), choices);
        Assert.Equal(choices.OrderByDescending(c => (long)c.Width * c.Height), choices);

        // With no screens known, the list falls back to seven sizes headed by 1920x1080.
        var none = Resolution.Choices([]);
        Assert.Equal(new Resolution(1920, 1080), none[0]);
        Assert.Equal(7, none.Count);
    }

    [Fact]
    public void GameArgumentsFollowTheDisplayModeAndPreferAChosenSize()
    {
        Resolution desktop = new(2560, 1440);
        // Fullscreen maps to exclusive mode with the chosen size; the low-spec flag becomes 1 or
        // 0.
        Assert.Equal(["-screen-fullscreen", "1", "-window-mode", "exclusive", "-screen-width", "1280", "-screen-height", "720", "-hb-lowspec", "1"],
            GameArgs.Build(DisplayModes.Fullscreen, "1280x720", true, desktop));
        // An unknown mode falls back to borderless full screen, and Desktop resolution uses the
        // desktop size passed in, here 2560x1440.
        Assert.Equal(["-screen-fullscreen", "1", "-window-mode", "borderless", "-screen-width", "2560", "-screen-height", "1440", "-hb-lowspec", "0"],
            GameArgs.Build("Nonsense", Resolution.Desktop, false, desktop));
        // Windowed with Desktop, or borderless with no known desktop size, emits no size arguments
        // at all.
        Assert.Equal(["-screen-fullscreen", "0", "-window-mode", "windowed", "-hb-lowspec", "0"],
            GameArgs.Build(DisplayModes.Windowed, Resolution.Desktop, false, desktop));
        Assert.Equal(["-screen-fullscreen", "1", "-window-mode", "borderless", "-hb-lowspec", "0"],
            GameArgs.Build(DisplayModes.Borderless, Resolution.Desktop, false, null));

        // Matching is case-sensitive: "Windowed" is not recognised and falls back to borderless,
        // while "windowed" is kept; "hide" is expected to map to Minimise, which is also the
        // default.
        Assert.Equal(DisplayModes.Borderless, DisplayModes.Clean("Windowed"));
        Assert.Equal(DisplayModes.Windowed, DisplayModes.Clean("windowed"));
        Assert.Equal(GameStartActions.Tray, GameStartActions.Clean("tray"));
        Assert.Equal(GameStartActions.Minimise, GameStartActions.Clean("hide"));
    }

    [Fact]
    public void SettingsFallBackToDefaultsWhenMissingDamagedOrNullAndRoundTrip()
    {
        string dir = TestEnvironment.NewFolder();
        // Checks every default a missing or unreadable settings file should give; PlayStats stays
        // null, which is the not-yet-asked state.
        void AssertDefaults(LauncherSettings s)
        {
            Assert.Equal((DisplayModes.Borderless, Resolution.Desktop, GameStartActions.Minimise, "live", true, "ask"),
                (s.DisplayMode, s.Resolution, s.OnGameStart, s.Channel, s.Predownload, s.CrashReports));
            Assert.Null(s.PlayStats);
            Assert.Equal(AppPaths.DefaultInstallDir, s.InstallDir);
        }
        AssertDefaults(LauncherSettings.Load(dir));
        // A truncated JSON object and the literal null both load as defaults instead of throwing.
        File.WriteAllText(LauncherSettings.PathIn(dir), "{\"display_mode\":");
        AssertDefaults(LauncherSettings.Load(dir));
        File.WriteAllText(LauncherSettings.PathIn(dir), "null");
        AssertDefaults(LauncherSettings.Load(dir));
        // A file with a single key keeps that value and fills the rest with defaults.
        File.WriteAllText(LauncherSettings.PathIn(dir), "{\"low_spec\":true}");
        var partial = LauncherSettings.Load(dir);
        Assert.True(partial.LowSpec);
        Assert.Equal(DisplayModes.Borderless, partial.DisplayMode);

        var saved = new LauncherSettings
        {
            DisplayMode = DisplayModes.Windowed, Resolution = "1600x900", OnGameStart = GameStartActions.Keep, InstallDir = "/games/x",
            Channel = "preview", LowSpec = true, CrashReports = CrashPolicy.Always, Predownload = false, StartAtLogin = true,
            BandwidthLimit = 1234, PlayStats = true, StatsId = PlayStatsPolicy.NewId(), DeviceId = "device-1234",
        };
        saved.Save(dir);
        var back = LauncherSettings.Load(dir);
        // Comparing the serialized forms checks every public property without LauncherSettings
        // needing an equality of its own.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(saved), System.Text.Json.JsonSerializer.Serialize(back));
    }

    [Fact]
    public void ADeviceIdIsKeptWhenWellFormedAndReplacedOtherwise()
    {
        var s = new LauncherSettings { DeviceId = "abcDEF12-_" };
        // EnsureDeviceId returns false and keeps a well-formed id made of letters, digits, - and
        // _.
        Assert.False(s.EnsureDeviceId());
        Assert.Equal("abcDEF12-_", s.DeviceId);

        // Null, 5 characters, embedded spaces and 201 characters are each replaced, and the method
        // returns true when it replaces.
        foreach (var bad in new[] { null, "short", "has space 123", new string('a', 201) })
        {
            s.DeviceId = bad;
            Assert.True(s.EnsureDeviceId());
            Assert.NotEqual(bad, s.DeviceId);
            Assert.False(s.EnsureDeviceId());   // the new one passes its own check
        }
    }
}

/// <summary>The smaller rules the pages rest on: when to look again, the speed limit, the perf line, the site's status.</summary>
public class CoreTimingAndStatusTests
{
    [Fact]
    public void FocusLooksAgainOnlyTwentySecondsAfterTheLastLook()
    {
        // now is the clock, in milliseconds, that the schedule reads through the lambda.
        long now = 0;
        var schedule = new RefreshSchedule(() => now);
        Assert.True(schedule.OnFocus());
        // 19,999 ms after the first look is too soon and exactly 20,000 ms is enough, so the
        // boundary is inclusive.
        now = 19_999;
        Assert.False(schedule.OnFocus());
        now = 20_000;
        Assert.True(schedule.OnFocus());
        now = 30_000;
        // Mark records a look without a focus event, so at 45,000 only 15,000 ms have passed since
        // the last look.
        schedule.Mark();
        now = 45_000;
        Assert.False(schedule.OnFocus());
    }

    [Fact]
    public async Task TheSpeedLimitMakesALargeTakeWaitAndZeroMeansNoLimit()
    {
        var limiter = new RateLimiter { BytesPerSecond = 1000 };
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // At 1000 bytes per second a 1500-byte take has to wait; the wide window leaves room for a
        // slow test machine.
        await limiter.TakeAsync(1500, default);
        Assert.InRange(clock.ElapsedMilliseconds, 400, 3000);

        // BytesPerSecond 0 turns the limit off, so even 10 MB returns almost at once.
        limiter.BytesPerSecond = 0;
        clock.Restart();
        await limiter.TakeAsync(10_000_000, default);
        Assert.True(clock.ElapsedMilliseconds < 200);
    }

    [Fact]
    public void ThePerfLineTakesTheLatestSaneReading()
    {
        // The later [perf] line wins and its values are rounded to one decimal: 59.96 to 60.0 and
        // 41.26 to 41.3.
        Assert.Equal(new Perf(60.0, 41.3), Perf.Parse("[perf] avg=30 low1=20\nx\n[perf] avg=59.96 low1=41.26\n"));
        // An average of 1200 or below zero gives null, as does text with no perf line.
        Assert.Null(Perf.Parse("[perf] avg=1200 low1=40"));
        Assert.Null(Perf.Parse("[perf] avg=-5 low1=40"));
        Assert.Null(Perf.Parse("no reading here"));
    }

    [Fact]
    public void StatusTurnsMaintenanceOnOnlyWithTrueAndHoldsEveryoneButStaff()
    {
        // The message is trimmed, and a link that is not http or https is dropped while the
        // announcement itself is kept.
        var on = GameStatus.Parse("{\"maintenance\":{\"on\":true,\"message\":\" Back soon \"},\"announcement\":{\"title\":\"T\",\"link\":\"javascript:x\"}}");
        Assert.Equal(new Maintenance(true, "Back soon"), on.Maintenance);
        Assert.Null(on.Announcement!.Link);
        // Only a JSON true turns maintenance on; the string "true" does not. An announcement with
        // a link but no title is not kept.
        Assert.False(GameStatus.Parse("{\"maintenance\":{\"on\":\"true\"}}").Maintenance.On);
        Assert.Null(GameStatus.Parse("{\"announcement\":{\"link\":\"https://example.org/\"}}").Announcement);

        // Builds a tester account with no role, plus any extra JSON members passed in.
        Account Player(string extra) => System.Text.Json.JsonSerializer.Deserialize<Account>(
            "{\"id\":1,\"name\":\"N\",\"discord\":false,\"tester\":true" + extra + "}")!;
        // During maintenance a player and a signed-out user are both held while a Staff role
        // passes; RoleLabel is the role in capitals, or TESTER for this tester account with no
        // role.
        Assert.True(Account.HeldByMaintenance(on, Player("")));
        Assert.True(Account.HeldByMaintenance(on, null));
        Assert.False(Account.HeldByMaintenance(on, Player(",\"role\":\"Staff\"")));
        Assert.Equal(("TESTER", "OWNER"), (Player("").RoleLabel, Player(",\"role\":\"owner\"").RoleLabel));
        Assert.False(Account.HeldByMaintenance(GameStatus.Normal, Player("")));
    }
}
