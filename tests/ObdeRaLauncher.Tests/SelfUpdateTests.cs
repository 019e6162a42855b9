/*
 * Tests the launcher's own update against a Site that serves a linux-x64 launcher release at
 * version 9.9.9. The release holds a text file and a copy of the Core assembly. The tests check
 * the phase a start shows when the site's minimum is above the running launcher. They check what
 * DownloadAsync stages under the data folder's update directory. They also check that a start
 * drops a staged release that is not newer.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using ObdeRa.Launcher.Core;
using ObdeRa.Launcher.ViewModels;
using static ObdeRa.Launcher.Tests.Launcher;

namespace ObdeRa.Launcher.Tests;

/// <summary>The launcher's own update: what is staged, what a start applies, and what the page offers.</summary>
public class SelfUpdateTests
{
    /// <summary>
    /// Staging and applying share this folder, so each test removes it to leave nothing behind for
    /// another.
    /// </summary>
    private static string UpdateDir => Path.Combine(AppPaths.DataDir, "update");

    /// <summary>
    /// minLauncher goes into the live channel's min_launcher. "9.9.9" is above the running
    /// launcher, while "1.0.0" does not block a start.
    /// </summary>
    private static Site SiteWithRelease(string minLauncher)
    {
        var site = Site.Start();
        var release = Path.Combine(site.Data, "launcher", "linux-x64");
        Directory.CreateDirectory(release);
        File.WriteAllText(Path.Combine(release, "notes.txt"), "the next launcher");
        // A file the running launcher already has is copied, not fetched.
        File.Copy(typeof(SelfUpdate).Assembly.Location, Path.Combine(release, "ObdeRaLauncherCore.dll"));
        // This version is what pending.json must record once the release is staged.
        site.Write("launcher/linux-x64.json", "{\"version\":\"9.9.9\"}");
        site.Write("channels/live.json", "{\"version\":\"1.0.0\",\"min_launcher\":\"" + minLauncher + "\",\"published\":\"2026-12-01T00:00:00Z\"}");
        return site;
    }

    /// <summary>
    /// AvaloniaFact, since the view model's start runs on the Avalonia dispatcher.
    /// </summary>
    [AvaloniaFact]
    public async Task ALauncherBelowTheSitesMinimumThatCannotReplaceItselfOffersGetLauncher()
    {
        using var site = SiteWithRelease("9.9.9");
        // The tests run through the dotnet host, which a launcher does not replace.
        Assert.False(SelfUpdate.CanSelfUpdate);
        var vm = Open(site, TestEnvironment.NewFolder());
        await vm.StartAsync();
        Assert.Equal(Phase.LauncherUpdate, vm.Phase);
        Assert.Equal("This launcher needs an update", vm.Title);
        Assert.Equal("GET LAUNCHER", vm.PrimaryText);
        Assert.True(vm.PrimaryCommand.CanExecute(null));
        vm.RequestClose();
    }

    [Fact]
    public async Task AReleaseIsStagedFileByFileCopyingWhatTheLauncherHas()
    {
        using var site = SiteWithRelease("1.0.0");
        var http = ApiClient.NewHttp("test", false);
        var json = await new ApiClient(http, site.Origin).ManifestAsync("live");
        // The manifest is read against the site's public key. The null-forgiving operators turn a
        // missing manifest or release into an exception that fails the test.
        var release = ManifestReader.Read(json, site.PublicKey).Manifest!.LauncherFor("linux-x64")!;
        var reports = new List<LauncherProgress>();
        try
        {
            await new SelfUpdate(http, site.Origin).DownloadAsync(release, reports.Add);
            Assert.Equal("the next launcher", File.ReadAllText(Path.Combine(UpdateDir, "app", "notes.txt")));
            Assert.Equal(File.ReadAllBytes(typeof(SelfUpdate).Assembly.Location),
                File.ReadAllBytes(Path.Combine(UpdateDir, "app", "ObdeRaLauncherCore.dll")));
            // One file fetched: notes.txt. The assembly was copied from the running launcher, and
            // the last report has every byte done.
            Assert.Equal(1, reports[^1].Files);
            Assert.Equal(reports[^1].Bytes, reports[^1].Done);
            using var pending = JsonDocument.Parse(File.ReadAllText(Path.Combine(UpdateDir, "pending.json")));
            Assert.Equal("9.9.9", pending.RootElement.GetProperty("version").GetString());
        }
        finally
        {
            // Never left for a start to apply over the test's own folder.
            Directory.Delete(UpdateDir, recursive: true);
        }
    }

    [Fact]
    public void AStartAppliesNothingWithoutANewerStagedLauncherAndDropsAnOlderOne()
    {
        if (Directory.Exists(UpdateDir)) Directory.Delete(UpdateDir, recursive: true);
        // Nothing is staged, so nothing is applied.
        Assert.False(SelfUpdate.ApplyPendingAtStart([]));

        Directory.CreateDirectory(Path.Combine(UpdateDir, "app"));
        File.WriteAllText(Path.Combine(UpdateDir, "app", "ObdeRaLauncher.dll"), "older");
        // Staged at the current version, so it is not newer.
        File.WriteAllText(Path.Combine(UpdateDir, "pending.json"), "{\"version\":\"" + SelfUpdate.CurrentVersion + "\"}");
        Assert.False(SelfUpdate.ApplyPendingAtStart([]));
        // The not-newer release is deleted rather than kept for a later start.
        Assert.False(Directory.Exists(UpdateDir));
        // The running launcher's own file was not overwritten by the staged one.
        Assert.NotEqual("older", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ObdeRaLauncher.dll")));
    }
}
