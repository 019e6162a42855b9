/*
 * Fetches the chosen channel's manifest, checks it against the configured public key, and moves
 * the page to coming-soon, a failure screen or Decide. Refresh and QuietCheck both lead into
 * ShowManifest and share _lastManifestJson, so the quiet look only redraws when the text differs.
 * Every failure sets _retry to Refresh before calling Fail. MaybePreload plans a background
 * download of the announced next build; _preloadWork and _preloadKey mark the current run, so a
 * superseded run's progress and result are dropped. RequestClose stops the timers and cancels all
 * work, and RestartToUpdate calls it before handing over.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher.ViewModels;

/// <summary>The manifest: fetching it, looking again quietly, the pre-download it announces, and the end of the run.</summary>
public sealed partial class MainViewModel
{
    // Fetches the chosen channel's manifest and shows what it means for this computer.
    private async Task Refresh()
    {
        Phase = Phase.Loading;
        Title = "Reaching the ObdeRa";
        Detail = "Looking for the latest build.";
        string json;
        try
        {
            // Only ApiException is caught here; any other exception goes on to the caller.
            json = await _api.ManifestAsync(_settings.Channel);
        }
        catch (ApiException error)
        {
            LauncherLog.Warn("Manifest not fetched: " + error.Message);
            // Setting _retry to Refresh makes the next try fetch the manifest again.
            _retry = Refresh;
            Fail("The ObdeRa could not be reached", "The launcher could not reach the site. Check the connection, then try again.");
            return;
        }
        // The text is stored before it is shown, so QuietCheck compares against it.
        _lastManifestJson = json;
        await ShowManifest(json);
    }

    private async Task ShowManifest(string json)
    {
        var result = ManifestReader.Read(json, _config.PublicKey);
        // Only ComingSoon and Invalid are handled in the switch; any other kind falls through and
        // uses result.Manifest.
        switch (result.Kind)
        {
            case ManifestKind.ComingSoon:
                // The manifest is cleared so VersionText no longer reports the previous build.
                _manifest = null;
                Raise(nameof(VersionText));
                ShowComingSoon();
                return;
            case ManifestKind.Invalid:
                LauncherLog.Warn("Manifest refused: " + result.Problem);
                _retry = Refresh;
                Fail("The build list did not check out", "The launcher will not install a build it cannot verify. Try again in a moment.");
                return;
        }
        _manifest = result.Manifest;
        Raise(nameof(VersionText));
        Raise(nameof(NotesUrl));
        try
        {
            // Only read, access and format errors become a failure screen; any other exception
            // reaches the caller.
            await Decide();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException)
        {
            _retry = Refresh;
            Fail("The game folder could not be read", error.Message);
        }
    }

    // The timer's and the focus's look: the page changes only when the manifest itself has.
    private async Task QuietCheck()
    {
        // Busy is checked before the fetch and again after it, because an operation can start
        // while the fetch is awaited.
        if (Busy)
        {
            return;
        }
        string json;
        try
        {
            json = await _api.ManifestAsync(_settings.Channel);
        }
        catch (ApiException)
        {
            // A failed quiet fetch changes nothing on the page.
            return;
        }
        if (json == _lastManifestJson || Busy)
        {
            return;
        }
        LauncherLog.Info("The manifest has changed");
        _lastManifestJson = json;
        await ShowManifest(json);
    }

    // Fetches the announced next build into the store while the launcher is idle.
    private void MaybePreload()
    {
        if (!_settings.Predownload || _manifest is null || Busy || UninstallOpen)
        {
            return;
        }
        PreloadPlan? plan;
        try
        {
            // If planning fails with a read, access or format error, it is logged and skipped,
            // with no failure screen.
            plan = Preloader.Plan(_manifest, Platforms.Current, InstallDir);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException)
        {
            LauncherLog.Warn("No pre-download: " + error.Message);
            return;
        }
        if (plan is null)
        {
            // Nothing announced, or it is what is installed now.
            _preloadReady = null;
            StopPreload();
            return;
        }
        if (plan.Ready)
        {
            _preloadReady = plan.Next;
            ShowPreload();
            return;
        }
        // The key joins the version and the folder, for example "2.1.0|D:\Games". The same key
        // while a run is active returns at once. A new folder gives a new key, which stops the old
        // run.
        var key = plan.Next.Version + "|" + InstallDir;
        if (_preloadKey == key)
        {
            return;
        }
        _preloadReady = null;
        StopPreload();
        // A run is never started without enough space; the shortage is only logged.
        if (Preloader.Space(plan) is { Enough: false } space)
        {
            LauncherLog.Info($"No pre-download of {plan.Next.Version}: {space.Shortage}");
            return;
        }

        // This run's token source becomes current. The progress callback and Run compare
        // _preloadWork with it, so only the latest run updates the text.
        var work = new CancellationTokenSource();
        _preloadWork = work;
        _preloadKey = key;
        var version = plan.Next.Version;
        PreloadText = $"Pre-downloading update {version}";
        var progress = new Progress<PreloadProgress>(p =>
        {
            if (_preloadWork == work)
            {
                // Integer percentage: 30 done of 120 gives 25. A Total of 0 shows 100 and avoids
                // dividing by zero.
                PreloadText = $"Pre-downloading update {version}   ·   {(p.Total == 0 ? 100 : p.Done * 100 / p.Total)}%";
            }
        });
        LauncherLog.Info($"Pre-downloading {version}: {Bytes.Text(plan.MissingBytes)}");
        var preloader = new Preloader(_downloads, _limiter, _config.Origin);
        // The task is discarded; Run catches its own exceptions.
        _ = Run();

        async Task Run()
        {
            try
            {
                // Task.Run keeps the download off the UI thread, and Progress posts its callbacks
                // to the context that created it.
                var outcome = await Task.Run(() => preloader.RunAsync(plan, progress, work.Token));
                // A run that was replaced or stopped leaves the state to the newer owner.
                if (_preloadWork != work)
                {
                    return;
                }
                _preloadWork = null;
                _preloadKey = null;
                if (outcome == PreloadOutcome.Ready)
                {
                    LauncherLog.Info($"Update {version} pre-downloaded");
                    _preloadReady = plan.Next;
                    ShowPreload();
                }
                else
                {
                    PreloadText = "";
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                // Cancellation ends quietly. Other errors are logged, and they stop the preload
                // only if this run is still current.
                LauncherLog.Warn("Pre-download stopped: " + error.Message);
                if (_preloadWork == work)
                {
                    StopPreload();
                }
            }
        }
    }

    // Hands over to the staged launcher: it takes its place at its start.
    private void RestartToUpdate()
    {
        // Without a staged launcher, or where self-update is not possible, nothing happens.
        if (!_launcherStaged || !SelfUpdate.CanSelfUpdate)
        {
            return;
        }
        LauncherLog.Info("Restarting into the staged launcher");
        // Timers and work are stopped before the new launcher starts. Skip(1) drops the program
        // path and forwards the remaining arguments.
        RequestClose();
        SelfUpdate.Start(Environment.GetCommandLineArgs().Skip(1));
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>The window is closing: nothing may keep running behind it.</summary>
    public void RequestClose()
    {
        _refreshTimer.Stop();
        _ticker.Stop();
        _liveTimer?.Stop();
        _work?.Cancel();
        _signIn?.Cancel();
        StopPreload();
    }
}
