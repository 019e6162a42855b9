/*
 * Runs MainViewModel end to end: each test starts a local Site, opens a view model on a fresh data
 * folder, triggers its commands and polls with Until for the phase or flag the command should
 * reach. Results are checked in the view model's text, in files under the data folder such as
 * settings, the session store and the installed game, and in what the site recorded through
 * Received. The environment variables OBDERA_GAME_EXIT and OBDERA_DEV_BROWSER change how a run
 * behaves and are reset in finally blocks. Tests close their view model with RequestClose.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using ObdeRa.Launcher.Core;
using ObdeRa.Launcher.ViewModels;
using static ObdeRa.Launcher.Tests.Launcher;

namespace ObdeRa.Launcher.Tests;

/// <summary>One test a job, driven through MainViewModel's commands against the stand-in site.</summary>
public class JobTests
{
    /// <summary>
    /// Installed game files live in a game folder under the data folder.
    /// </summary>
    private static string Game(string dataDir, string rel) => Path.Combine(dataDir, "game", rel);

    [AvaloniaFact]
    public async Task StartReachesTheSiteAndAsksToSignIn()
    {
        using var site = Site.Start();
        var vm = Open(site, TestEnvironment.NewFolder());
        // With no saved session, starting ends signed out with the sign-in prompt, and the version
        // line shows the live build 1.0.0.
        await vm.StartAsync();
        Assert.Equal(Phase.SignedOut, vm.Phase);
        Assert.Equal("Sign in to continue", vm.Title);
        Assert.Equal("SIGN IN", vm.PrimaryText);
        Assert.StartsWith("GAME 1.0.0", vm.VersionText);
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task AnUnreachableSiteOffersTryAgain()
    {
        using var site = Site.Start();
        // Loopback port 9 is expected to refuse the connection, so starting fails into the error
        // phase with a retry button.
        var vm = new MainViewModel(Config(new Uri("http://127.0.0.1:9/"), site.PublicKey, TestEnvironment.NewFolder()));
        await vm.StartAsync();
        Assert.Equal(Phase.Error, vm.Phase);
        Assert.Equal("TRY AGAIN", vm.PrimaryText);
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task SignInKeepsTheSessionForTheNextStartAndSignOutDropsIt()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var vm = await SignedIn(site, data);
        // The account is shown by name, initial and kind; this tester account reads TESTER.
        Assert.Equal(("Aria", "A", "TESTER"), (vm.AccountName, vm.AccountInitial, vm.AccountKind));
        Assert.Equal(Phase.Install, vm.Phase);
        vm.RequestClose();

        // A second view model on the same data folder picks up the saved session.
        var again = Open(site, data);
        await again.StartAsync();
        Assert.True(again.IsSignedIn);
        Assert.Equal(Phase.Install, again.Phase);
        // Signing out returns to SignedOut and empties the session store on disk.
        again.SignOutCommand.Execute(null);
        await Until(() => again.Phase == Phase.SignedOut);
        Assert.Null(new SessionStore(data).Load());
        again.RequestClose();
    }

    [AvaloniaFact]
    public async Task AnExpiredOrUnknownSessionIsDropped()
    {
        using var site = Site.Start();
        var account = JsonSerializer.Deserialize<Account>("{\"id\":\"1\",\"name\":\"Old\",\"discord\":false,\"tester\":false}")!;
        var expired = TestEnvironment.NewFolder();
        // A long-expired session is dropped as the view model is created, before StartAsync, and
        // removed from disk.
        new SessionStore(expired).Save(new Session("t", "2001-01-01T00:00:00Z", account));
        Assert.False(Open(site, expired).IsSignedIn);
        Assert.Null(new SessionStore(expired).Load());

        // A session the site no longer knows is signed out by CheckSession.
        var unknown = TestEnvironment.NewFolder();
        // This token is valid by date but unknown to the site.
        new SessionStore(unknown).Save(new Session("not-the-sites", "2099-01-01T00:00:00Z", account));
        var vm = Open(site, unknown);
        await vm.StartAsync();
        await Until(() => !vm.IsSignedIn && vm.Phase == Phase.SignedOut);
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task CancellingASignInThatNeverReturnsGoesBack()
    {
        using var site = Site.Start();
        // With the dev browser variable cleared, nothing answers the sign-in URL, so the wait only
        // ends by cancelling.
        Environment.SetEnvironmentVariable("OBDERA_DEV_BROWSER", null);
        try
        {
            var vm = Open(site, TestEnvironment.NewFolder());
            await vm.StartAsync();
            vm.PrimaryCommand.Execute(null);
            await Until(() => vm.IsSigningIn);
            vm.CancelSignInCommand.Execute(null);
            await Until(() => vm.Phase == Phase.SignedOut);
            Assert.False(vm.IsSignedIn);
            vm.RequestClose();
        }
        finally
        {
            // Puts the variable back to fetch even when an assertion fails.
            Environment.SetEnvironmentVariable("OBDERA_DEV_BROWSER", "fetch");
        }
    }

    [AvaloniaFact]
    public async Task InstallAsksWhereThenDownloadsTheBuild()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var vm = await SignedIn(site, data);
        vm.PrimaryCommand.Execute(null);
        // The primary button first opens the install panel, which shows the space needed and must
        // not report a shortage.
        await Until(() => vm.InstallPanelOpen);
        Assert.StartsWith("Needs ", vm.SpaceText);
        Assert.False(vm.SpaceShort);
        vm.ConfirmInstallCommand.Execute(null);
        // After confirming, the build is downloaded and the recorded install state reads 1.0.0.
        await Until(() => vm.Phase == Phase.Play);
        Assert.Equal("Version 1.0.0", vm.Title);
        Assert.Equal("1.0.0", Installer.ReadState(Game(data, ""))?.Version);
        Assert.True(File.Exists(Game(data, "ObdeRa_Data/intro.dat")));
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task AnUpdateFetchesWhatChangedAndRemovesWhatWasDropped()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        (await Installed(site, data, s => s.Predownload = false)).RequestClose();
        // Moving the live channel to 2.0.0 makes the next start offer the update; applying it adds
        // harbour.dat and deletes intro.dat, which the new build no longer has.
        site.Write("channels/live.json", "{\"version\":\"2.0.0\",\"min_launcher\":\"1.0.0\",\"published\":\"2026-12-12T00:00:00Z\"}");

        var vm = Open(site, data);
        await vm.StartAsync();
        Assert.Equal(Phase.UpdateAvailable, vm.Phase);
        Assert.Equal("Version 2.0.0 is out", vm.Title);
        vm.PrimaryCommand.Execute(null);
        await Until(() => vm.Phase == Phase.Play);
        Assert.True(File.Exists(Game(data, "ObdeRa_Data/harbour.dat")));
        Assert.False(File.Exists(Game(data, "ObdeRa_Data/intro.dat")));
        Assert.Equal("2.0.0", Installer.ReadState(Game(data, ""))?.Version);
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task TheTestChannelOffersTheTestBuild()
    {
        using var site = Site.Start();
        var vm = await SignedIn(site, TestEnvironment.NewFolder());
        // Switching to the test channel re-reads the offer and shows the test build without a
        // restart.
        vm.TestChannel = true;
        await Until(() => vm.Phase == Phase.Install && vm.Title == "Version 1.1.0-test");
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task TheNextBuildIsPreDownloadedAndAppliesItselfWhenItGoesLive()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var vm = await Installed(site, data);
        // With predownload on, the upcoming 1.2.0 is fetched into the content store and announced
        // before it goes live.
        await Until(() => vm.PreloadText.StartsWith("Update 1.2.0 ready — goes live"));
        Assert.NotEmpty(Directory.EnumerateFiles(ContentStore.Dir(Game(data, ""))));
        vm.RequestClose();

        // Once the live channel names 1.2.0, the next start is expected to reach Play on 1.2.0 by
        // itself, without the primary command.
        site.Write("channels/live.json", "{\"version\":\"1.2.0\",\"min_launcher\":\"1.0.0\",\"published\":\"2026-12-12T00:00:00Z\"}");
        var later = Open(site, data);
        await later.StartAsync();
        await Until(() => later.Phase == Phase.Play && later.Title == "Version 1.2.0");
        Assert.True(File.Exists(Game(data, "ObdeRa_Data/festival.dat")));
        later.RequestClose();
    }

    [AvaloniaFact]
    public async Task PlayStartsTheGameWithTheSettingsAndComesBackWhenItExits()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var vm = await Installed(site, data, s => s.DisplayMode = DisplayModes.Windowed);
        var actions = new List<string>();
        // GameStarted reports the action taken when the game starts; with default settings that is
        // minimise.
        vm.GameStarted += actions.Add;
        vm.PlayFromTray();
        // Waiting for Playing and then Play shows the game ran and its exit was noticed.
        await Until(() => vm.Phase == Phase.Playing);
        await Until(() => vm.Phase == Phase.Play);
        Assert.Equal(["minimise"], actions);
        // The game's player log is expected to hold its command line, with the windowed mode, and
        // a line saying a ticket was set.
        var log = GameLogs.ForThisComputer().PlayerLog(Game(data, ""))!;
        Assert.Contains("-window-mode windowed", File.ReadAllText(log));
        Assert.Contains("Ticket: set", File.ReadAllText(log));
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task PlayStatsAreAskedOnceAndSentUnlessSwitchedOff()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        // PlayStats null is the not-yet-asked state, so the question is open after install.
        var vm = await Installed(site, data, s => s.PlayStats = null);
        Assert.True(vm.StatsAskOpen);
        vm.StatsYesCommand.Execute(null);
        Assert.False(vm.StatsAskOpen);
        vm.PrimaryCommand.Execute(null);
        // After one play a single stats record arrives; its install_id must equal the StatsId
        // saved by the yes, and its FPS average must be 61.4.
        await Until(() => site.Received("play-stats").Count == 1);
        var sent = site.Received("play-stats")[0];
        Assert.Equal(LauncherSettings.Load(data).StatsId, sent.GetProperty("install_id").GetString());
        Assert.Equal(61.4, sent.GetProperty("fps_avg").GetDouble());

        // Turning stats off clears StatsId at once.
        vm.PlayStatsOn = false;
        Assert.Null(LauncherSettings.Load(data).StatsId);
        await Until(() => vm.Phase == Phase.Play);
        vm.PrimaryCommand.Execute(null);
        await Until(() => vm.Phase == Phase.Play);
        // The pause gives a late send time to arrive; the site must still hold only the first
        // record.
        await Task.Delay(3000);
        Assert.Single(site.Received("play-stats"));
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task AGameCrashIsOfferedAndItsReportReachesTheSite()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var vm = await Installed(site, data);
        // Makes the game exit with code 3, as the crash title then shows; the variable is cleared
        // once the prompt is up.
        Environment.SetEnvironmentVariable("OBDERA_GAME_EXIT", "3");
        try
        {
            vm.PrimaryCommand.Execute(null);
            await Until(() => vm.CrashPromptOpen);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBDERA_GAME_EXIT", null);
        }
        Assert.Equal("The game closed unexpectedly.", vm.CrashPromptTitle);
        // Always send sends this report and stores Always in settings.
        vm.CrashAlwaysCommand.Execute(null);
        await Until(() => vm.IsReportSent);
        var report = site.Received("reports").Single();
        Assert.Equal("game", report.GetProperty("source").GetString());
        Assert.StartsWith("Crash: the game closed unexpectedly (exit code 3)", report.GetProperty("title").GetString());
        Assert.Equal(CrashPolicy.Always, LauncherSettings.Load(data).CrashReports);
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task ALauncherCrashIsOfferedAtTheNextStartAndAlwaysSendSendsItQuietly()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        (await SignedIn(site, data)).RequestClose();
        // Records a launcher crash as if the previous run had died.
        MainViewModel.RecordLauncherCrash(data, new InvalidOperationException("boom"));

        var vm = Open(site, data);
        await vm.StartAsync();
        Assert.True(vm.CrashPromptOpen);
        Assert.Equal("The launcher closed unexpectedly last time.", vm.CrashPromptTitle);
        // Don't send discards the pending launcher crash from the inbox.
        vm.CrashDontSendCommand.Execute(null);
        Assert.Null(new CrashInbox(data).Load("launcher"));
        vm.RequestClose();

        MainViewModel.RecordLauncherCrash(data, new InvalidOperationException("again"));
        var quiet = Open(site, data, null);
        // With always-send on, the next start sends the pending crash without a prompt.
        quiet.CrashAlwaysSend = true;
        await quiet.StartAsync();
        Assert.False(quiet.CrashPromptOpen);
        await Until(() => site.Received("reports").Count == 1);
        Assert.Contains("again", site.Received("reports")[0].GetProperty("what_happened").GetString());
        quiet.RequestClose();
    }

    [AvaloniaFact]
    public async Task RepairFetchesADamagedFileAgain()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var vm = await Installed(site, data);
        var file = Game(data, "ObdeRa_Data/world.dat");
        var good = File.ReadAllBytes(file);
        // Holding the file open with FileShare.None leaves the repair unable to read it.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // A file another program holds stops the check on the error page.
            vm.RepairCommand.Execute(null);
            await Until(() => vm.Phase == Phase.Error);
        }
        // Zeroing the file at its original length damages it without changing the size, so only a
        // content check finds it; repair must restore the original bytes.
        File.WriteAllBytes(file, new byte[good.Length]);
        vm.RepairCommand.Execute(null);
        await Until(() => vm.Phase == Phase.Play && File.ReadAllBytes(file).SequenceEqual(good));

        // procfs has no free space, so a folder there stands for a full disk: the repair stops on the shortage.
        vm.InstallDir = "/proc/self/obdera/game";
        // Pointing the install at a new folder shows the game as not installed there.
        await Until(() => vm.Phase == Phase.Install);
        vm.RepairCommand.Execute(null);
        await Until(() => vm.Phase == Phase.Install && vm.InstallPanelOpen);
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task UninstallRemovesTheGameWithProgress()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var vm = await Installed(site, data, s => s.Predownload = false);
        // A file the player added inside the game folder.
        File.WriteAllText(Game(data, "mine.txt"), "the player's");
        Assert.True(vm.CanUninstall);
        vm.UninstallCommand.Execute(null);
        Assert.True(vm.UninstallOpen);
        vm.ConfirmUninstallCommand.Execute(null);
        await Until(() => !vm.UninstallOpen && vm.Phase == Phase.Install);
        // Progress ends at 1, and only the player's file remains in the game folder.
        Assert.Equal(1, vm.UninstallValue);
        Assert.Equal(["mine.txt"], Directory.EnumerateFileSystemEntries(Game(data, "")).Select(Path.GetFileName));
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task SettingsAreSavedAndKeptAtTheNextStart()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var vm = Open(site, data);
        // Each setting is changed through its command and never saved by the test itself; closing
        // is expected to write them.
        vm.SetSettingsTabCommand.Execute("game");
        Assert.True(vm.TabGame);
        vm.SetDisplayModeCommand.Execute(vm.DisplayModeChoices.Single(c => c.Value == "windowed"));
        vm.SetResolutionCommand.Execute(new OptionChoice("1280 × 720", "1280x720"));
        vm.SetGameStartCommand.Execute(vm.GameStartChoices.Single(c => c.Value == "tray"));
        vm.SetSpeedCommand.Execute(vm.SpeedChoices.Single(c => c.Label == "5 MB/s"));
        vm.LowSpec = true;
        vm.StartAtLoginOn = true;
        vm.RequestClose();

        var saved = LauncherSettings.Load(data);
        // 5 MB/s is stored as 5 << 20 = 5,242,880 bytes per second.
        Assert.Equal(("windowed", "1280x720", "tray", 5L << 20, true, true),
            (saved.DisplayMode, saved.Resolution, saved.OnGameStart, saved.BandwidthLimit, saved.LowSpec, saved.StartAtLogin));
        // Start at login writes an autostart .desktop entry under the test root's config folder.
        Assert.True(File.Exists(Path.Combine(TestEnvironment.Root, "config", "autostart", "obdera-launcher.desktop")));
        var again = Open(site, data);
        Assert.True(again.DisplayModeChoices.Single(c => c.Value == "windowed").IsOn);
        Assert.True(again.SpeedLimit.IsOn && again.SpeedLimit.Label == "5 MB/s");
        // Start at login is turned off again before closing.
        again.StartAtLoginOn = false;
        again.RequestClose();
    }

    [AvaloniaFact]
    public async Task NewsListAndReaderShowTheSitesPosts()
    {
        using var site = Site.Start();
        var vm = Open(site, TestEnvironment.NewFolder());
        await vm.StartAsync();
        // Posts load after StartAsync, so the test waits for the featured one; two more sit beside
        // it, and the full list holds five.
        await Until(() => vm.Featured is not null);
        Assert.Equal("winter-festival", vm.Featured!.Item.Slug);
        Assert.Equal(2, vm.MoreNews.Count);

        vm.OpenListCommand.Execute("all");
        Assert.True(vm.IsList);
        Assert.Equal(5, vm.ListItems.Count);

        // Patch notes open in the reader on the patch-1-0-0 post; its first line is a heading and
        // at least one line is quoted.
        vm.OpenPatchNotesCommand.Execute(null);
        await Until(() => vm.IsReader && vm.ReaderLines.Count > 0);
        Assert.Equal("patch-1-0-0", vm.ReaderCard!.Item.Slug);
        Assert.Equal("PATCH NOTES", vm.ReaderCrumb);
        Assert.Equal(LineKind.Heading, vm.ReaderLines[0].Kind);
        Assert.Contains(vm.ReaderLines, l => l.Quoted);
        // Back from the reader returns to the list it came from.
        vm.BackCommand.Execute(null);
        Assert.True(vm.IsList);

        // A post the site cannot give shows the note and retries.
        await vm.OpenReader(new NewsCard(new NewsItem("ghost", "Ghost", "", "", "", null, null), 0));
        Assert.True(vm.ReaderFailed);
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task SiteStateShowsMaintenanceTheAnnouncementAndTheIncident()
    {
        using var site = Site.Start();
        // A status file turning maintenance on, with an announcement that carries an https link.
        site.Write("status.json", "{\"maintenance\":{\"on\":true,\"message\":\"Back at six.\"},\"announcement\":{\"title\":\"Festival\",\"text\":\"Lanterns.\",\"link\":\"https://example.org/f\"}}");
        var vm = Open(site, TestEnvironment.NewFolder());
        await vm.StartAsync();
        await Until(() => vm.MaintenanceOn && vm.HasIncident);
        // During maintenance the primary button reads MAINTENANCE and cannot run.
        Assert.Equal("MAINTENANCE", vm.PrimaryText);
        Assert.False(vm.PrimaryCommand.CanExecute(null));
        Assert.Equal("Back at six.", vm.MaintenanceText);
        Assert.Equal(("Festival", true), (vm.Announcement!.Title, vm.AnnouncementHasLink));
        // The incident comes from the site, since the written status file has none.
        Assert.Equal("Slow sign-in", vm.IncidentTitle);
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task TheLatestUpdateArtIsShownAndKeptForOffline()
    {
        using var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var vm = Open(site, data);
        await vm.StartAsync();
        // Art for the latest update arrives after start; opening it shows the winter-festival
        // post.
        await Until(() => vm.HasArt);
        Assert.Equal(("Winter on the ObdeRa", "UPDATE 1.0.0"), (vm.ArtTitle, vm.ArtLabel));
        Assert.True(vm.OpenArtCommand.CanExecute(null));
        vm.OpenArtCommand.Execute(null);
        await Until(() => vm.IsReader && vm.ReaderCard!.Item.Slug == "winter-festival");
        vm.RequestClose();

        // A second view model with an unreachable origin still shows the art kept in the data
        // folder, without StartAsync.
        var offline = new MainViewModel(Config(new Uri("http://127.0.0.1:9/"), site.PublicKey, data));
        Assert.True(offline.HasArt);
        Assert.Equal("Winter on the ObdeRa", offline.ArtTitle);
        offline.RequestClose();
    }

    [AvaloniaFact]
    public async Task ABugReportWithAPictureReachesTheSiteAndShowsItsNumber()
    {
        using var site = Site.Start();
        var vm = await SignedIn(site, TestEnvironment.NewFolder());
        vm.OpenBugCommand.Execute(null);
        Assert.True(vm.IsReportForm);
        vm.BugTitle = "Door";
        // A title alone is not enough to send; a description is needed too.
        Assert.False(vm.CanSendBug);
        vm.BugWhat = "The harbour door does not open.";
        await vm.AddPicture(Png(), "door.png");
        Assert.Single(vm.BugPictures);
        vm.SendBugCommand.Execute(null);
        await Until(() => vm.IsReportSent);
        // The thanks text carries the number the site gave, and the site stored a logs zip
        // containing launcher.log for report 1.
        Assert.Contains("as number 1.", vm.ReportThanks);
        var report = site.Received("reports").Single();
        Assert.Equal("Door", report.GetProperty("title").GetString());
        Assert.Equal(1, report.GetProperty("images").GetArrayLength());
        Assert.Equal("launcher.log", Assert.Single(ZipFile.OpenRead(Path.Combine(site.Data, "received", "reports", "1-logs.zip")).Entries, e => e.Name == "launcher.log").Name);
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task AReportThatCannotBeSentOffersRetryAndASavedCopy()
    {
        var site = Site.Start();
        var data = TestEnvironment.NewFolder();
        var vm = await SignedIn(site, data);
        // Stopping the site after sign-in makes the send fail.
        site.Dispose();
        vm.OpenBugCommand.Execute(null);
        vm.BugTitle = "Offline";
        vm.BugWhat = "It does not send.";
        vm.SendBugCommand.Execute(null);
        await Until(() => vm.IsReportFailed);
        Assert.Equal("The site could not be reached.", vm.ReportError);
        var copy = Path.Combine(data, vm.SuggestedReportName);
        // The failed report can still be saved as a zip holding report.txt, and the note says
        // where.
        vm.SaveReportTo(copy);
        using var zip = ZipFile.OpenRead(copy);
        Assert.Contains(zip.Entries, e => e.FullName == "report.txt");
        Assert.StartsWith("Saved as ", vm.ReportNote);
        // Retrying while the site is down fails again.
        vm.RetryReportCommand.Execute(null);
        await Until(() => vm.IsReportFailed);
        vm.RequestClose();
    }

    [AvaloniaFact]
    public async Task SignedOutTheReportAsksForSignInFirst()
    {
        using var site = Site.Start();
        var vm = Open(site, TestEnvironment.NewFolder());
        await vm.StartAsync();
        vm.OpenBugCommand.Execute(null);
        Assert.True(vm.IsReportSignIn);
        // Signed out, the report page asks for sign-in first; signing in from there leads back to
        // the form.
        vm.SignInCommand.Execute(null);
        await Until(() => vm.IsReportForm && vm.IsSignedIn);
        vm.RequestClose();
    }

    /// <summary>A small opaque PNG.</summary>
    private static byte[] Png()
    {
        // A small solid-colour 40 by 30 bitmap encoded as PNG, so AddPicture gets a real image.
        using var bitmap = new SkiaSharp.SKBitmap(40, 30);
        bitmap.Erase(SkiaSharp.SKColors.SteelBlue);
        using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
        return image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
    }
}
