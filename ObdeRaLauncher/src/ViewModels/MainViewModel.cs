/*
 * Drives the launcher's single window. It turns the game manifest, the stored session and the
 * install plan into a Phase, and the primary button, title, detail and progress bar are all
 * derived from that Phase. Downloads, art, news, status and crash bundling run on background tasks
 * and post their results back through Dispatcher.UIThread, while a 250 ms ticker samples download
 * progress from a volatile field. Every setting change is written to disk straight away and
 * mirrored into the objects that use it. Bug reports and crash reports share one overlay, whose
 * ReportStage decides what it shows and when sending is allowed. StartAsync must run first: focus
 * events, refresh ticks and crash offers are ignored or skipped until it has set _started.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher.ViewModels;

public sealed partial class MainViewModel : Observable
{
    /// <summary>
    /// Options read at construction: the API origin and the data folder that settings, sessions,
    /// caches and the crash inbox all live under.
    /// </summary>
    private readonly LauncherConfig _config;
    /// <summary>
    /// Client for the site's JSON endpoints; its HttpClient is also lent to NewsCard for images,
    /// and InitLive gives it the device id.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Persists the signed-in session in the data folder; Save, Load and Clear are the only ways
    /// this class touches it.
    /// </summary>
    private readonly SessionStore _sessions;
    /// <summary>
    /// Loaded once in the constructor and saved after each change; many properties below read and
    /// write it directly instead of keeping their own copies.
    /// </summary>
    private readonly LauncherSettings _settings;
    /// <summary>
    /// Separate client for large transfers, built with false where the API client at construction
    /// passes true; both carry the current launcher version. Every Installer and the SelfUpdate
    /// download share this one instance.
    /// </summary>
    private readonly HttpClient _downloads = ApiClient.NewHttp(SelfUpdate.CurrentVersion, false);
    /// <summary>
    /// One limiter shared by every Installer that Download builds. SpeedLimit writes BytesPerSecond
    /// into it, where 0 is the "No limit" choice.
    /// </summary>
    private readonly RateLimiter _limiter = new();
    /// <summary>
    /// Redraws download progress every 250 ms by calling Tick. Download starts it and stops it on
    /// each way out, and Fail stops it too.
    /// </summary>
    private readonly DispatcherTimer _ticker;
    /// <summary>
    /// Set by StartAsync. Until then WindowActivated neither offers crash reports nor triggers a
    /// refresh, so nothing runs before the first Refresh.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Null when signed out. The constructor drops an expired stored session, and SignOut,
    /// CheckSession and an unauthorized report send also set it back to null.
    /// </summary>
    private Session? _session;
    /// <summary>
    /// The manifest Decide works from; Decide reads it with the null-forgiving operator, so it must
    /// be set before Decide runs.
    /// </summary>
    private GameManifest? _manifest;
    /// <summary>
    /// The most recent install plan. ShowPlan reads it with `!`, Download replans into it, and a
    /// finished uninstall sets it to null so that the next Refresh starts over.
    /// </summary>
    private InstallPlan? _plan;

    // All downloading and all drawing are cancelled or stopped from here.
    private CancellationTokenSource? _work;
    /// <summary>
    /// A fresh source for each sign-in attempt. CancelSignInCommand cancels it, SignIn catches the
    /// resulting OperationCanceledException, and a Refresh follows.
    /// </summary>
    private CancellationTokenSource? _signIn;
    /// <summary>
    /// What TRY AGAIN runs from the error page. Download, Play, SignIn and Repair set it before
    /// they can fail; when it is null, Primary falls back to Refresh.
    /// </summary>
    private Func<Task>? _retry;
    /// <summary>
    /// The running game. The Exited handler clears it on the UI thread.
    /// </summary>
    private Process? _game;
    /// <summary>
    /// Written by the installer's progress callback on a pool thread (through Latest) and read by
    /// Tick on the UI thread, hence volatile; Label also reads its Phase.
    /// </summary>
    private volatile InstallProgress? _progress;
    /// <summary>
    /// Bytes done at the last speed sample; Tick subtracts it from the current Done to get the
    /// bytes moved since then.
    /// </summary>
    private long _lastDone;
    /// <summary>
    /// Environment.TickCount64 at the last speed sample; Download resets it together with _lastDone
    /// and _speed.
    /// </summary>
    private long _lastTick;
    /// <summary>
    /// Smoothed bytes per second. Zero means there is no sample yet, so Tick's first sample is
    /// taken as is.
    /// </summary>
    private double _speed;
    /// <summary>
    /// True once a launcher update has been downloaded. In the LauncherUpdate phase it turns the
    /// button from PLEASE WAIT into an enabled RESTART.
    /// </summary>
    private bool _launcherStaged;
    /// <summary>
    /// The release version StageLauncher is working on, so repeated Decide calls start only one
    /// staging per version. An optional staging that fails clears it so that the next Decide tries
    /// again.
    /// </summary>
    private string? _stagingVersion;
    private string? _lastManifestJson;
    /// <summary>
    /// Shared pacing for the background checks. StartAsync and each refresh-timer tick call Mark,
    /// and WindowActivated asks OnFocus whether a focus change should trigger LookAgain.
    /// </summary>
    private readonly RefreshSchedule _schedule = new();
    /// <summary>
    /// Fires at RefreshSchedule.Interval at background priority. Each tick marks the schedule and
    /// reruns LookAgain; StartAsync starts it.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;

    public MainViewModel(LauncherConfig config)
    {
        _config = config;
        // The API client gets its own HttpClient, separate from _downloads, pointed at the
        // configured origin.
        _api = new ApiClient(ApiClient.NewHttp(SelfUpdate.CurrentVersion, true), config.Origin);
        _sessions = new SessionStore(config.DataDir);
        _settings = LauncherSettings.Load(config.DataDir);
        // The limiter takes the saved limit before any download can start; the matching
        // SpeedChoice is picked at the end of the constructor.
        _limiter.BytesPerSecond = _settings.BandwidthLimit;
        _session = _sessions.Load();
        // A stored session that has already expired is cleared from disk before anything binds to
        // it, so the first page shows SIGN IN instead of failing later on a dead token.
        if (_session is not null && _session.Expired(DateTimeOffset.UtcNow))
        {
            _sessions.Clear();
            _session = null;
        }

        // These four create the commands declared with `= null!` and load the per-area state. They
        // have to run before the view binds, and before the command lambdas below can be invoked.
        InitReports();
        InitGame();
        InitLive();
        InitOptions();

        // The button's action is fire-and-forget. Its CanExecute reads PrimaryEnabled, which the
        // Phase, Status and account setters refresh through PrimaryCommand.Refresh.
        PrimaryCommand = new Command(() => _ = Primary(), () => PrimaryEnabled);
        SignInCommand = new Command(() => _ = SignIn());
        SignOutCommand = new Command(SignOut);
        CancelSignInCommand = new Command(() => _signIn?.Cancel());
        OpenUrlCommand = new Command(p => { if (p is string url) Open(url); });
        OpenNewsCommand = new Command(p => { if (p is NewsCard card) _ = OpenReader(card); });
        // Only the exact parameter "patch" filters; anything else, including null, opens the full
        // list.
        OpenListCommand = new Command(p => OpenList(p as string == "patch" ? "patch" : "all"));
        OpenPatchNotesCommand = new Command(() => _ = OpenPatchNotes());
        BackCommand = new Command(Back);
        // keepBack leaves _readerBack untouched, so a retry after a failed load still returns to
        // the page the reader was opened from.
        RetryReaderCommand = new Command(() =>
        {
            if (ReaderCard is not null)
            {
                _ = OpenReader(ReaderCard, keepBack: true);
            }
        });
        OpenAnnouncementCommand = new Command(() =>
        {
            if (Announcement?.Link is { } link)
            {
                Open(link);
            }
        });
        // A link inside a post is opened only when NewsBlocks.SafeLink returns a value, and the
        // value it returns, not the raw parameter, is what gets opened.
        OpenSpanLinkCommand = new Command(p =>
        {
            if (p is string link && NewsBlocks.SafeLink(link) is { } safe)
            {
                Open(safe);
            }
        });
        // The two menus exclude each other. Opening settings closes the bug overlay, and
        // CanUninstall is raised by hand because it reads a file's existence, which nothing else
        // reports as changed.
        ToggleSettingsCommand = new Command(() =>
        {
            SettingsOpen = !SettingsOpen;
            AccountMenuOpen = false;
            if (SettingsOpen)
            {
                CloseBug();
                Raise(nameof(CanUninstall));
                UninstallCommand.Refresh();
            }
        });
        ToggleAccountCommand = new Command(() =>
        {
            AccountMenuOpen = !AccountMenuOpen;
            SettingsOpen = false;
        });
        // Closes every dismissable overlay. The crash prompt is left alone, and CloseGamePanels
        // keeps the uninstall panel open while a removal is running.
        CloseOverlaysCommand = new Command(() =>
        {
            SettingsOpen = false;
            AccountMenuOpen = false;
            CloseBug();
            CloseGamePanels();
        });
        // Only a SpeedChoice parameter is accepted; the SpeedLimit setter does the marking, the
        // limiter update and the save.
        SetSpeedCommand = new Command(p => { if (p is SpeedChoice choice) SpeedLimit = choice; });
        // Repair is offered only while nothing is busy; the Phase setter refreshes this command's
        // CanExecute.
        RepairCommand = new Command(() => _ = Repair(), () => !Busy);
        RestartCommand = new Command(RestartToUpdate);
        // The folder is created first so the system file browser has something to open even before
        // the game is installed.
        OpenInstallFolderCommand = new Command(() =>
        {
            Directory.CreateDirectory(InstallDir);
            Open(InstallDir);
        });

        // On each tick the schedule is marked and then every background check runs again; it
        // starts in StartAsync, not here.
        _refreshTimer = new DispatcherTimer(RefreshSchedule.Interval, DispatcherPriority.Background, (_, _) =>
        {
            _schedule.Mark();
            LookAgain();
        });
        // Background priority keeps the progress redraw behind input handling on the UI thread.
        _ticker = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => Tick());

        // Picks the choice whose byte rate matches the saved limit. A saved value that matches
        // none marks the first choice, "No limit", while _limiter keeps the saved value.
        _speedLimit = SpeedChoices.FirstOrDefault(c => c.BytesPerSecond == _settings.BandwidthLimit) ?? SpeedChoices[0];
        // The field is set directly, not through SpeedLimit, so starting up does not save the
        // settings again; the matched choice only needs its radio mark.
        _speedLimit.IsOn = true;
    }

    public Command PrimaryCommand { get; }
    public Command SignInCommand { get; }
    public Command SignOutCommand { get; }
    public Command CancelSignInCommand { get; }
    public Command OpenUrlCommand { get; }
    public Command OpenNewsCommand { get; }
    public Command ToggleSettingsCommand { get; }
    public Command ToggleAccountCommand { get; }
    public Command CloseOverlaysCommand { get; }
    public Command SetSpeedCommand { get; }
    public Command RepairCommand { get; }
    public Command OpenInstallFolderCommand { get; }
    public Command OpenListCommand { get; }
    public Command OpenPatchNotesCommand { get; }
    public Command BackCommand { get; }
    public Command RetryReaderCommand { get; }
    public Command OpenAnnouncementCommand { get; }
    public Command OpenSpanLinkCommand { get; }
    public Command RestartCommand { get; }

    // --- Page ------------------------------------------------------------

    private Phase _phase;
    /// <summary>
    /// Nearly every page property is derived from Phase, so this setter raises them all and
    /// refreshes the four commands whose CanExecute depends on it. A new property derived from
    /// Phase must be added to the list below, or it will show stale values.
    /// </summary>
    public Phase Phase
    {
        get => _phase;
        private set
        {
            // Set returns false when the value is unchanged, so setting the same Phase twice
            // raises nothing.
            if (!Set(ref _phase, value))
            {
                return;
            }
            foreach (var prop in new[] { nameof(PrimaryText), nameof(PrimaryEnabled),
                    nameof(ShowProgress), nameof(Label), nameof(Busy), nameof(IsSigningIn),
                    nameof(IsError), nameof(CanChangeFolder), nameof(ShowPrimaryGlyph),
                    nameof(HeldForMaintenance), nameof(CanUninstall),
                    nameof(CanStartInstall), nameof(InstallPanelHeading) })
            {
                Raise(prop);
            }
            // Commands re-query CanExecute only when asked, so each one that depends on Phase is
            // refreshed by hand here.
            PrimaryCommand.Refresh();
            RepairCommand.Refresh();
            ConfirmInstallCommand.Refresh();
            UninstallCommand.Refresh();
        }
    }

    /// <summary>
    /// Title and Detail show these defaults until the first Refresh reaches a decision.
    /// </summary>
    private string _title = "Reaching the ObdeRa";
    public string Title { get => _title; private set => Set(ref _title, value); }

    private string _detail = "Looking for the latest build.";
    public string Detail { get => _detail; private set => Set(ref _detail, value); }

    private string _banner = "";
    /// <summary>
    /// The banner text and its visibility flag change together; StageLauncher sets it once an
    /// optional launcher update is ready.
    /// </summary>
    public string Banner { get => _banner; private set { Set(ref _banner, value); Raise(nameof(HasBanner)); } }
    public bool HasBanner => Banner.Length > 0;

    /// <summary>
    /// Label reads _progress during Downloading to tell downloading from placing files, and Tick
    /// raises Label on each pass so the switch shows without a Phase change.
    /// </summary>
    public string Label => Phase switch
    {
        Phase.Loading => "CONNECTING",
        Phase.ComingSoon => "COMING SOON",
        Phase.NotOnPlatform => OperatingSystem.IsMacOS() ? "NOT YET ON MAC" : "NOT YET AVAILABLE",
        Phase.SignedOut => "WELCOME, TRAVELLER",
        Phase.SigningIn => "SIGNING IN",
        Phase.Install => "READY TO INSTALL",
        Phase.Downloading => _progress?.Phase == "install" ? "INSTALLING" : "DOWNLOADING",
        Phase.Paused => "PAUSED",
        Phase.UpdateAvailable => "UPDATE AVAILABLE",
        Phase.Play => "READY",
        Phase.Playing => "IN THE WORLD",
        Phase.LauncherUpdate => "LAUNCHER UPDATE",
        _ => "SOMETHING WENT WRONG",
    };

    /// <summary>
    /// The maintenance hold only covers resting phases. Loading, SigningIn, Downloading, Paused,
    /// Playing, LauncherUpdate and Error are never held, so a running download or game is not
    /// stopped by a status change.
    /// </summary>
    public bool HeldForMaintenance => Account.HeldByMaintenance(Status, _session?.Account)
        && Phase is Phase.ComingSoon or Phase.NotOnPlatform or Phase.SignedOut or Phase.Install
            or Phase.UpdateAvailable or Phase.Play;
    /// <summary>
    /// Maintenance overrides the whole switch. In LauncherUpdate, RESTART appears only after
    /// staging has finished, and a launcher that cannot update itself sends the player to the site
    /// instead.
    /// </summary>
    public string PrimaryText => HeldForMaintenance ? "MAINTENANCE" : Phase switch
    {
        Phase.Loading => "PLEASE WAIT",
        Phase.ComingSoon => "COMING SOON",
        Phase.NotOnPlatform => "COMING SOON",
        Phase.SignedOut => "SIGN IN",
        Phase.SigningIn => "WAITING",
        Phase.Install => "INSTALL",
        Phase.Downloading => "PAUSE",
        Phase.Paused => "RESUME",
        Phase.UpdateAvailable => "UPDATE",
        Phase.Play => "PLAY",
        Phase.Playing => "PLAYING",
        Phase.LauncherUpdate => SelfUpdate.CanSelfUpdate ? (_launcherStaged ? "RESTART" : "PLEASE WAIT") : "GET LAUNCHER",
        _ => "TRY AGAIN",
    };
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the LauncherUpdate clause stands on its own. For
    /// example, in LauncherUpdate with CanSelfUpdate true and nothing staged yet the button is
    /// disabled (PLEASE WAIT); once _launcherStaged is true it is enabled.
    /// </summary>
    public bool PrimaryEnabled => !HeldForMaintenance && Phase is Phase.SignedOut or Phase.Install
        or Phase.Downloading or Phase.Paused or Phase.UpdateAvailable or Phase.Play or Phase.Error
        || (Phase == Phase.LauncherUpdate && (_launcherStaged || !SelfUpdate.CanSelfUpdate));
    public bool ShowPrimaryGlyph => Phase == Phase.Play;
    public bool ShowProgress => Phase is Phase.Downloading or Phase.Paused;
    /// <summary>
    /// Busy covers every phase in which work is running or a result is awaited. It blocks folder
    /// changes, Repair, and refreshes triggered from settings.
    /// </summary>
    public bool Busy => Phase is Phase.Loading or Phase.SigningIn or Phase.Downloading or Phase.Paused
        or Phase.Playing;
    public bool IsSigningIn => Phase == Phase.SigningIn;
    public bool IsError => Phase == Phase.Error;
    /// <summary>
    /// A download or a running game must not see its folder changed underneath it; the InstallDir
    /// setter enforces the same rule.
    /// </summary>
    public bool CanChangeFolder => !Busy;

    // --- Progress --------------------------------------------------------

    private double _progressValue;
    public double ProgressValue { get => _progressValue; private set => Set(ref _progressValue, value); }

    private string _progressText = "";
    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }

    private string _speedText = "";
    public string SpeedText { get => _speedText; private set => Set(ref _speedText, value); }

    private string _percentText = "";
    public string PercentText { get => _percentText; private set => Set(ref _percentText, value); }

    /// <summary>
    /// Before a manifest is known, only the launcher version is shown.
    /// </summary>
    public string VersionText => _manifest is null
        ? $"LAUNCHER {SelfUpdate.CurrentVersion}"
        : $"GAME {_manifest.Version}   ·   LAUNCHER {SelfUpdate.CurrentVersion}";

    private string _launcherUpdateText = "";
    /// <summary>
    /// Setting the text also raises HasLauncherUpdateText, so the line hides as soon as
    /// StageLauncher clears it.
    /// </summary>
    public string LauncherUpdateText
    {
        get => _launcherUpdateText;
        private set { Set(ref _launcherUpdateText, value); Raise(nameof(HasLauncherUpdateText)); }
    }
    public bool HasLauncherUpdateText => LauncherUpdateText.Length > 0;

    // --- Links -----------------------------------------------------------

    public string NotesUrl => _manifest?.NotesUrl ?? new Uri(_config.Origin, "/updates").ToString();
    /// <summary>
    /// Origin's string form, as given in the configuration.
    /// </summary>
    public string SiteUrl => _config.Origin.ToString();
    /// <summary>
    /// A leading slash makes the new Uri replace any path on Origin, so an origin with a sub-path
    /// still yields "/updates" at the host root.
    /// </summary>
    public string UpdatesUrl => new Uri(_config.Origin, "/updates").ToString();
    public string AccountUrl => new Uri(_config.Origin, "/account").ToString();

    // --- Account ---------------------------------------------------------

    public bool IsSignedIn => _session is not null;
    /// <summary>
    /// Empty when signed out, so AccountInitial below also falls back to an empty string.
    /// </summary>
    public string AccountName => _session?.Account.Name ?? "";
    /// <summary>
    /// Takes the first character of the name in upper case, for example "ada" gives "A"; an empty
    /// name gives "" instead of throwing on the range.
    /// </summary>
    public string AccountInitial => string.IsNullOrEmpty(AccountName)
        ? ""
        : AccountName[..1].ToUpperInvariant();
    /// <summary>
    /// False when signed out.
    /// </summary>
    public bool IsTester => _session?.Account.Tester ?? false;
    public string AccountKind => _session?.Account.RoleLabel ?? "";

    private bool _accountMenuOpen;
    /// <summary>
    /// AnyOverlay is raised on every set, even an unchanged one, so the dimmed backdrop always
    /// follows the flag.
    /// </summary>
    public bool AccountMenuOpen
    {
        get => _accountMenuOpen;
        set { Set(ref _accountMenuOpen, value); Raise(nameof(AnyOverlay)); }
    }

    private bool _settingsOpen;
    /// <summary>
    /// Same pattern as AccountMenuOpen; the toggle commands keep the two mutually exclusive.
    /// </summary>
    public bool SettingsOpen
    {
        get => _settingsOpen;
        set { Set(ref _settingsOpen, value); Raise(nameof(AnyOverlay)); }
    }

    public bool AnyOverlay => AccountMenuOpen || SettingsOpen || BugOpen || CrashPromptOpen
        || InstallPanelOpen || UninstallOpen;

    // --- Install folder, game speed --------------------------------------

    public IReadOnlyList<SpeedChoice> SpeedChoices { get; } =
    [
        new SpeedChoice("No limit", 0),
        new SpeedChoice("50 MB/s", 50L << 20),
        new SpeedChoice("20 MB/s", 20L << 20),
        new SpeedChoice("10 MB/s", 10L << 20),
        new SpeedChoice("5 MB/s", 5L << 20),
        new SpeedChoice("1 MB/s", 1L << 20),
    ];

    /// <summary>
    /// Ignored while Busy, and when the path is unchanged. A new folder is saved and then
    /// re-planned through Refresh, so the page shows what that folder needs.
    /// </summary>
    public string InstallDir
    {
        get => _settings.InstallDir;
        set
        {
            if (_settings.InstallDir == value || Busy)
            {
                return;
            }
            _settings.InstallDir = value;
            _settings.Save(_config.DataDir);
            Raise(nameof(InstallDir));
            _ = Refresh();
        }
    }

    /// <summary>
    /// Assigned in the constructor from the saved limit; the SpeedChoices values are shifts of MiB,
    /// for example 50L &lt;&lt; 20 is 52,428,800 bytes per second.
    /// </summary>
    private SpeedChoice _speedLimit;
    /// <summary>
    /// A new choice flips the radio marks on every choice, takes effect in the shared limiter and
    /// is saved; choosing the current one again does nothing.
    /// </summary>
    public SpeedChoice SpeedLimit
    {
        get => _speedLimit;
        set
        {
            if (!Set(ref _speedLimit, value))
            {
                return;
            }
            foreach (var choice in SpeedChoices)
            {
                choice.IsOn = choice == value;
            }
            _limiter.BytesPerSecond = value.BytesPerSecond;
            _settings.BandwidthLimit = value.BytesPerSecond;
            _settings.Save(_config.DataDir);
        }
    }

    /// <summary>
    /// Stored as "test" or "live" in the settings. The page refreshes only when idle, so a download
    /// in progress carries on with the plan it started from.
    /// </summary>
    public bool TestChannel
    {
        get => _settings.Channel == "test";
        set
        {
            var channel = value ? "test" : "live";
            if (_settings.Channel == channel)
            {
                return;
            }
            _settings.Channel = channel;
            _settings.Save(_config.DataDir);
            Raise(nameof(TestChannel));
            if (!Busy)
            {
                _ = Refresh();
            }
        }
    }

    // --- News cards ------------------------------------------------------

    private NewsCard? _featured;
    /// <summary>
    /// The first card of the last news load; setting it also raises HasNews.
    /// </summary>
    public NewsCard? Featured { get => _featured; private set { Set(ref _featured, value); Raise(nameof(HasNews)); } }
    public bool HasNews => Featured is not null;
    /// <summary>
    /// Tracks the same condition as HasNews; LoadNews raises it after filling the lists.
    /// </summary>
    public bool ShowEveryUpdate => Featured is not null;
    /// <summary>
    /// The full card list in site order; OpenList and DevOpen search it.
    /// </summary>
    public ObservableCollection<NewsCard> News { get; } = [];
    /// <summary>
    /// The two cards after the featured one.
    /// </summary>
    public ObservableCollection<NewsCard> MoreNews { get; } = [];

    /// <summary>
    /// Completes once the first news load has either succeeded or failed, so OpenPatchNotes can
    /// wait on it. TrySetResult makes later loads no-ops, and the asynchronous continuations keep
    /// the waiter from running inside the UI post that completes it.
    /// </summary>
    private readonly TaskCompletionSource _newsLoaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The last list the site returned. LoadNews compares against it to skip redraws, and its
    /// presence keeps an offline reload from replacing news already on screen.
    /// </summary>
    private List<NewsItem>? _newsItems;

    /// <summary>
    /// Shown while news is loading or after it failed; ListNote uses it for the "all" list.
    /// </summary>
    private string _newsNote = "Gathering the latest news.";
    public string NewsNote { get => _newsNote; private set => Set(ref _newsNote, value); }

    // --- Patch notes and every update ------------------------------------

    private GameStatus _status = GameStatus.Normal;
    /// <summary>
    /// Maintenance and the announcement come from Status, and so does whether the button is held,
    /// so a change raises all of these and refreshes the primary command.
    /// </summary>
    public GameStatus Status
    {
        get => _status;
        private set
        {
            if (!Set(ref _status, value))
            {
                return;
            }
            foreach (var prop in new[] { nameof(MaintenanceOn), nameof(MaintenanceText), nameof(Announcement),
                    nameof(HasAnnouncement), nameof(AnnouncementHasLink), nameof(HeldForMaintenance),
                    nameof(PrimaryText), nameof(PrimaryEnabled) })
            {
                Raise(prop);
            }
            PrimaryCommand.Refresh();
        }
    }

    /// <summary>
    /// Reads the maintenance state of the latest status.
    /// </summary>
    public bool MaintenanceOn => Status.Maintenance.On;
    /// <summary>
    /// An empty maintenance message is replaced with a generic one.
    /// </summary>
    public string MaintenanceText => Status.Maintenance.Message.Length > 0
        ? Status.Maintenance.Message : "The game will be back shortly.";
    public Announcement? Announcement => Status.Announcement;
    public bool HasAnnouncement => Status.Announcement is not null;
    public bool AnnouncementHasLink => Status.Announcement?.Link is not null;

    private string _listFilter = "all";
    /// <summary>
    /// Filled by OpenList from News; it is a separate collection, so filtering never changes News.
    /// </summary>
    public ObservableCollection<NewsCard> ListItems { get; } = [];

    /// <summary>
    /// Only ApiException is caught, and it leaves the last known status on screen. The result is
    /// posted to the UI thread because Status raises bindings.
    /// </summary>
    private async Task PollStatus()
    {
        try
        {
            var status = await _api.GameStatusAsync();
            Dispatcher.UIThread.Post(() => Status = status);
        }
        catch (ApiException)
        {
        }
    }

    /// <summary>
    /// Which page is shown; defaults to the enum's first member.
    /// </summary>
    private View _view;
    /// <summary>
    /// The page the reader returns to; OpenReader sets it, Back reads it.
    /// </summary>
    private View _readerBack;

    /// <summary>
    /// The setter raises the three page flags only on a real change.
    /// </summary>
    public View View
    {
        get => _view;
        private set
        {
            if (!Set(ref _view, value))
            {
                return;
            }
            Raise(nameof(IsHome));
            Raise(nameof(IsList));
            Raise(nameof(IsReader));
        }
    }
    public bool IsHome => View == View.Home;
    public bool IsList => View == View.List;
    public bool IsReader => View == View.Reader;

    /// <summary>
    /// Follows the filter OpenList last used.
    /// </summary>
    public string ListTitle => _listFilter == "patch" ? "PATCH NOTES" : "ALL NEWS";
    /// <summary>
    /// Only an empty list shows a note. The patch list has its own message, and the full list shows
    /// the loading or failure note while there is one.
    /// </summary>
    public string ListNote => ListItems.Count > 0 ? ""
        : _listFilter == "patch" ? "No patch notes yet." : (NewsNote.Length > 0 ? NewsNote : "No news yet.");
    public bool HasListNote => ListNote.Length > 0;

    /// <summary>
    /// Filters the current News by the "patch" tag (a card without tags is left out of the patch
    /// list), closes the menus, switches to the list and then loads the images of the listed cards
    /// in batches.
    /// </summary>
    public void OpenList(string filter)
    {
        _listFilter = filter;
        ListItems.Clear();
        foreach (var card in News.Where(c => filter == "all" || c.Item.Tags?.Contains("patch") == true))
        {
            ListItems.Add(card);
        }
        Raise(nameof(ListTitle));
        Raise(nameof(ListNote));
        Raise(nameof(HasListNote));
        AccountMenuOpen = false;
        SettingsOpen = false;
        View = View.List;
        _ = LoadImages(ListItems.ToList());
    }

    // The button opens the latest patch note, not a list of them.
    private async Task OpenPatchNotes()
    {
        // With no news yet this waits up to 20 seconds for the first load. ContinueWith swallows
        // the timeout, so the list still opens, just empty.
        if (News.Count == 0)
        {
            await _newsLoaded.Task.WaitAsync(TimeSpan.FromSeconds(20)).ContinueWith(_ => { });
        }

        // The patch list is opened first so that Back from the reader returns to it.
        OpenList("patch");
        // News is kept in site order, so the first patch card is taken as the latest.
        var latest = ListItems.FirstOrDefault();
        if (latest is not null)
        {
            await OpenReader(latest);
        }
    }

    // --- Reader view -----------------------------------------------------

    private readonly Dictionary<string, NewsPost> _posts = [];

    /// <summary>
    /// The breadcrumb names the list when the reader was opened from a list; otherwise it shows the
    /// home heading.
    /// </summary>
    public string ReaderCrumb => _readerBack == View.List ? ListTitle : "FROM THE OBDERA";

    /// <summary>
    /// Switches to the reader at once, then either draws a cached post or fetches it. Every await
    /// is followed by a check that ReaderCard is still this card, so a quicker second click is not
    /// overwritten by a slower first one.
    /// </summary>
    public async Task OpenReader(NewsCard card, bool keepBack = false)
    {
        if (!keepBack)
        {
            // Opening a post from inside the reader keeps the earlier back target, so Back never
            // lands on the reader itself.
            _readerBack = View == View.Reader ? _readerBack : View;
        }

        ReaderCard = card;
        Raise(nameof(ReaderTags));
        Raise(nameof(ReaderCrumb));
        ReaderFailed = false;
        AccountMenuOpen = false;
        SettingsOpen = false;
        View = View.Reader;

        // A cached post still starts its large picture loading.
        if (_posts.ContainsKey(card.Item.Slug))
        {
            _ = card.LoadLargeAsync(_api.Http, _config.Origin, NewsCache);
        }

        // Posts fetched earlier in this session render without a network call.
        if (_posts.TryGetValue(card.Item.Slug, out var cached))
        {
            ReaderLines = ReaderLayout.Lines(cached.Blocks);
            ReaderNote = "";
            return;
        }

        // Clears the previous post's lines so they do not show under the "Opening…" note.
        ReaderLines = [];
        ReaderNote = "Opening…";
        _ = card.LoadLargeAsync(_api.Http, _config.Origin, NewsCache);
        try
        {
            // The post is cached even when the player has moved on, so opening it again later is
            // instant.
            var post = await _api.NewsPostAsync(card.Item.Slug);
            _posts[card.Item.Slug] = post;
            if (ReaderCard != card)
            {
                return;
            }
            ReaderLines = ReaderLayout.Lines(post.Blocks);
            ReaderNote = "";
        }
        catch (ApiException)
        {
            // A failure for a post no longer on screen is dropped silently.
            if (ReaderCard != card)
            {
                return;
            }
            ReaderNote = "This post could not be opened right now.";
            // ReaderFailed lets the view offer RetryReaderCommand.
            ReaderFailed = true;
        }
    }

    private IReadOnlyList<ReaderLine> _readerLines = [];
    /// <summary>
    /// Built by ReaderLayout from the post's blocks; empty while loading or after a failure.
    /// </summary>
    public IReadOnlyList<ReaderLine> ReaderLines { get => _readerLines; private set => Set(ref _readerLines, value); }

    private string _readerNote = "";
    /// <summary>
    /// Setting the note also raises HasReaderNote.
    /// </summary>
    public string ReaderNote { get => _readerNote; private set { Set(ref _readerNote, value); Raise(nameof(HasReaderNote)); } }
    public bool HasReaderNote => ReaderNote.Length > 0;

    private bool _readerFailed;
    public bool ReaderFailed { get => _readerFailed; private set => Set(ref _readerFailed, value); }

    private NewsCard? _readerCard;
    /// <summary>
    /// The card the reader is showing; OpenReader compares it after each await.
    /// </summary>
    public NewsCard? ReaderCard { get => _readerCard; private set => Set(ref _readerCard, value); }
    /// <summary>
    /// Tags in upper case joined with a spaced dot, for example ["patch","events"] gives "PATCH   ·
    /// EVENTS"; no tags gives "".
    /// </summary>
    public string ReaderTags => ReaderCard?.Item.Tags is { Count: > 0 } tags
        ? string.Join("   ·   ", tags.Select(t => t.ToUpperInvariant())) : "";

    /// <summary>
    /// Back closes one layer at a time in this order: the crash prompt blocks it, then the bug
    /// overlay closes, then the menus, and only after those does the page change.
    /// </summary>
    private void Back()
    {
        if (CrashPromptOpen)
        {
            return;
        }
        if (BugOpen)
        {
            CloseBug();
            return;
        }
        if (SettingsOpen || AccountMenuOpen)
        {
            SettingsOpen = false;
            AccountMenuOpen = false;
            return;
        }
        // Leaving the reader returns to its recorded page; every other page returns home.
        View = View == View.Reader ? _readerBack : View.Home;
        // If the recorded back target was the reader, home is used instead.
        if (View == View.Reader)
        {
            View = View.Home;
        }
    }

    /// <summary>
    /// The folder news images are cached in, under the data folder.
    /// </summary>
    private string NewsCache => Path.Combine(_config.DataDir, "cache", "news");

    // --- Launch ----------------------------------------------------------

    public async Task StartAsync()
    {
        // The order matters. Crash offers and the stats question come first, the background polls
        // are fired without waiting, and the manifest Refresh is awaited. The session check only
        // runs afterwards, so a stored session shows the plan even when offline.
        _schedule.Mark();
        _started = true;
        LauncherLog.Info($"Launcher {SelfUpdate.CurrentVersion} started on {Platforms.Current}");
        OfferCrash();
        StartStats();
        _ = LoadNews();
        _ = PollStatus();
        _ = PollLive();
        _refreshTimer.Start();
        await Refresh();
        if (_session is not null)
        {
            _ = CheckSession();
        }
    }

    /// <summary>
    /// The page shown when the manifest has no builds at all.
    /// </summary>
    private void ShowComingSoon()
    {
        Title = "The gates are not open yet";
        Detail = "There is no build to download yet. Follow the news here: the launcher will offer the game the moment it is ready.";
        Phase = Phase.ComingSoon;
    }

    /// <summary>
    /// _windowActive lets GameExited decide whether a crash report can be offered straight away.
    /// Before StartAsync this only records focus.
    /// </summary>
    public void WindowActivated()
    {
        _windowActive = true;
        if (_started)
        {
            OfferCrash();
        }
        if (_started && _schedule.OnFocus())
        {
            LookAgain();
        }
    }

    /// <summary>
    /// Every background check, each fired without waiting; each one catches its own failures.
    /// </summary>
    private void LookAgain()
    {
        _ = LoadNews();
        _ = PollStatus();
        _ = PollLive();
        _ = QuietCheck();
    }

    /// <summary>
    /// Works from the manifest Refresh loaded. It starts a launcher staging when the decision
    /// carries one for a new version, then maps the outcome to a page. Only when no early outcome
    /// applies does it plan the install for this platform.
    /// </summary>
    private async Task Decide()
    {
        var manifest = _manifest!;
        var decision = LauncherDecision.For(manifest, SelfUpdate.CurrentVersion,
            Platforms.Current, SelfUpdate.CanSelfUpdate);
        // The staging starts before the switch, so an optional launcher update downloads in the
        // background even while the game is playable.
        if (decision.Stage is not null && decision.Stage.Version != _stagingVersion)
        {
            _stagingVersion = decision.Stage.Version;
            _ = StageLauncher(decision.Stage, decision.StageRequired);
        }

        switch (decision.Outcome)
        {
            case LauncherOutcome.NoBuilds:
                ShowComingSoon();
                return;
            case LauncherOutcome.LauncherRequired:
                Title = "This launcher needs an update";
                Detail = $"Version {manifest.Version} needs launcher {manifest.MinLauncher} or newer. " +
                         $"You have {SelfUpdate.CurrentVersion}.";
                Phase = Phase.LauncherUpdate;
                return;
            case LauncherOutcome.PlatformMissing:
                Title = OperatingSystem.IsMacOS()
                    ? "Not yet available on Mac" : "Not yet available on this computer";
                // Turns platform keys into readable names and drops duplicates; for example the
                // keys "windows-x64" and "windows-arm64" give just "Windows", and adding
                // "macos-arm64" gives "Windows and Mac".
                var held = string.Join(" and ", manifest.Platforms.Keys.Select(p =>
                    p.StartsWith("windows") ? "Windows" : p.StartsWith("macos") ? "Mac" : p).Distinct());
                Detail = $"Version {manifest.Version} is out for {held}. A build for this computer is on its way, and the news here will say when.";
                Phase = Phase.NotOnPlatform;
                return;
        }

        // The indexer relies on LauncherDecision having returned PlatformMissing when this
        // platform has no entry.
        var platform = manifest.Platforms[Platforms.Current];
        // Signed out, the install is not planned at all; the page asks for sign-in first.
        if (_session is null)
        {
            Title = "Sign in to continue";
            Detail = "Your browser opens to sign in with your ObdeRa account. Your password is never typed into the launcher.";
            Phase = Phase.SignedOut;
            return;
        }

        // A shallow plan; only Repair asks for the deep, hash-checking one.
        _plan = await Installer.PlanAsync(platform, manifest.Version, manifest.Channel, InstallDir, deep: false);
        ShowPlan();
    }

    /// <summary>
    /// Picks one of three pages from the plan: not installed, installed but behind, or up to date.
    /// PlanShown runs before the Phase changes and PlanReady after, because PlanReady reads the new
    /// Phase.
    /// </summary>
    private void ShowPlan()
    {
        var plan = _plan!;

        // The test channel says so; otherwise the line shows the local time of this check, for
        // example "checked 14:05".
        string ChannelText() => plan.Channel == "test" ? "test build" : "checked " + DateTime.Now.ToString("HH:mm");

        PlanShown();

        if (!plan.Installed)
        {
            Title = "Version " + plan.Version;
            Detail = Bytes.Text(plan.FetchBytes) + " to download   ·   into " + InstallDir;
            Phase = Phase.Install;
        }
        else if (!plan.UpToDate)
        {
            Title = "Version " + plan.Version + " is out";
            // An update with nothing to download still has files to tidy, so the page says that
            // instead of "0 B to download".
            Detail = plan.FetchBytes > 0
                ? Bytes.Text(plan.FetchBytes) + " to download   ·   you have " + plan.Previous!.Version
                : "A few files to tidy   ·   you have " + plan.Previous!.Version;
            Phase = Phase.UpdateAvailable;
        }
        else
        {
            Title = "Version " + plan.Version;
            Detail = "Up to date   ·   " + ChannelText();
            Phase = Phase.Play;
        }

        PlanReady();
    }

    // --- Commands --------------------------------------------------------

    private async Task Primary()
    {
        // The button does whatever the current Phase offers; phases that are not listed, such as
        // Loading or Playing, do nothing.
        switch (Phase)
        {
            case Phase.SignedOut:
                await SignIn();
                break;
            case Phase.Install:
                // Choosing a folder must not start a download on the same click, so the
                // install asks once more.
                OpenInstallPanel();
                break;
            case Phase.Paused:
            case Phase.UpdateAvailable:
                await Download();
                break;
            case Phase.Downloading:
                Pause();
                break;
            case Phase.Play:
                await Play();
                break;
            case Phase.Error:
                if (_retry is not null)
                {
                    await _retry();
                }
                else
                {
                    await Refresh();
                }
                break;
            case Phase.LauncherUpdate:
                // A staged launcher restarts into the new version; otherwise the site's download
                // page opens.
                if (SelfUpdate.CanSelfUpdate && _launcherStaged)
                {
                    RestartToUpdate();
                }
                else
                {
                    Open(new Uri(_config.Origin, "/download").ToString());
                }
                break;
        }
    }

    // Downloading and installing is one operation. `deep` is the Repair path: every file is checked
    // against its hash.
    private async Task Download(bool deep = false)
    {
        // Without a manifest or a plan there is nothing to apply, so it refreshes instead.
        if (_manifest is null || _plan is null)
        {
            await Refresh();
            return;
        }
        // A plan that does not fit stops here; SpaceFor has already opened the install panel with
        // the shortage.
        if (!SpaceFor(_plan))
        {
            return;
        }
        // A real download takes over from any pre-download.
        StopPreload();
        // TRY AGAIN repeats the same kind of download, deep or not.
        _retry = () => Download(deep);
        // A new source for each run; Pause and RunUninstall cancel it.
        _work = new CancellationTokenSource();
        var ct = _work.Token;

        Phase = Phase.Downloading;
        Title = "Version " + _plan.Version;
        Detail = "Into " + InstallDir;
        // Progress starts at zero against a total of at least 1 byte, so the bar has a value
        // before the first report arrives.
        _progress = new InstallProgress(0, Math.Max(1, _plan.FetchBytes), 0, _plan.ToFetch.Count, "download");
        _lastDone = 0;
        _lastTick = Environment.TickCount64;
        _speed = 0;
        _ticker.Start();

        try
        {
            // A deep run, or a folder deleted since the plan was made, is planned again before
            // applying.
            if (deep || !Directory.Exists(InstallDir))
            {
                _plan = await Installer.PlanAsync(
                    _manifest.Platforms[Platforms.Current], _manifest.Version, _manifest.Channel,
                    InstallDir, deep, ct);
            }

            var installer = new Installer(_downloads, _limiter, _config.Origin);
            // The installer runs on the thread pool. Latest writes every progress report straight
            // into _progress, and Tick samples it, so no UI message is posted per chunk.
            await Task.Run(() => installer.ApplyAsync(_plan!,
                new Latest(p => _progress = p), ct), ct);

            _ticker.Stop();
            // After applying, a fresh shallow plan decides the page, normally Play.
            _plan = await Installer.PlanAsync(_manifest.Platforms[Platforms.Current],
                _manifest.Version, _manifest.Channel, InstallDir, deep: false);
            ShowPlan();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _ticker.Stop();
            // One last Tick draws the numbers reached before the pause.
            Tick();
            Phase = Phase.Paused;
            SpeedText = "PAUSED";
        }
        catch (NotEnoughSpaceException error)
        {
            _ticker.Stop();
            // The plan is rebuilt so the page shows what is still missing, and the panel then
            // shows the shortage the installer reported.
            _plan = await Installer.PlanAsync(
                _manifest.Platforms[Platforms.Current], _manifest.Version, _manifest.Channel,
                InstallDir, deep: false);
            ShowPlan();
            ShowShortage(error.Check);
        }
        catch (IntegrityException)
        {
            _ticker.Stop();
            Fail("A download did not check out", "A file arrived damaged twice in a row and was thrown away. Nothing in your game folder was changed.");
        }
        catch (Exception error) when (error is IOException or HttpRequestException
            or UnauthorizedAccessException or FormatException)
        {
            _ticker.Stop();
            Fail("The download stopped", error is UnauthorizedAccessException
                ? "The launcher cannot write to the game folder. Choose another folder in Settings."
                : error.Message.StartsWith("Not enough")
                    ? error.Message
                    : "The connection dropped. What is downloaded so far is kept, " +
                        "so trying again picks up where it stopped.");
        }
    }

    /// <summary>
    /// Cancelling the run's token makes Download's catch switch to Paused.
    /// </summary>
    private void Pause() => _work?.Cancel();

    /// <summary>
    /// Each choice carries the DisplayModes value that InitOptions and the DisplayMode setter mark
    /// against.
    /// </summary>
    public IReadOnlyList<OptionChoice> DisplayModeChoices { get; } =
    [
        new("Fullscreen", DisplayModes.Fullscreen),
        new("Borderless", DisplayModes.Borderless),
        new("Windowed", DisplayModes.Windowed),
    ];

    /// <summary>
    /// Rebuilt by ScreensKnown; "Desktop" is always its first entry.
    /// </summary>
    private IReadOnlyList<OptionChoice> _resolutionChoices = [];
    public IReadOnlyList<OptionChoice> ResolutionChoices
    {
        get => _resolutionChoices;
        private set => Set(ref _resolutionChoices, value);
    }

    /// <summary>
    /// The view replaces this with a real screen query. LaunchArgs calls it and treats an exception
    /// as an unknown size.
    /// </summary>
    public Func<Resolution?> DesktopSize { get; set; } = () => null;

    /// <summary>
    /// The third choice's label depends on the operating system, but its value is the same.
    /// </summary>
    public IReadOnlyList<OptionChoice> GameStartChoices { get; } =
    [
        new("Keep open", GameStartActions.Keep),
        new("Minimise", GameStartActions.Minimise),
        new(OperatingSystem.IsMacOS() ? "Hide to menu bar" : "Close to tray", GameStartActions.Tray),
    ];

    // --- Repair and play -------------------------------------------------

    private async Task Repair()
    {
        // Repair needs a manifest with a build for this platform and an idle launcher. Setting
        // Loading makes Busy true, so a second click is refused while the check runs.
        if (_manifest is null || Busy || !_manifest.Platforms.ContainsKey(Platforms.Current))
        {
            return;
        }
        SettingsOpen = false;
        Phase = Phase.Loading;
        Title = "Checking every file";
        Detail = "Comparing what is on disk with this version.";
        try
        {
            // The deep plan hashes every file, so it runs on the thread pool to keep the window
            // responsive.
            _plan = await Task.Run(() => Installer.PlanAsync(
                _manifest.Platforms[Platforms.Current], _manifest.Version, _manifest.Channel,
                InstallDir, deep: true));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // TRY AGAIN on the error page checks every file again.
            _retry = Repair;
            Fail("The check stopped", error.Message);
            return;
        }
        // Only files the deep check marked are fetched. Download reuses this plan, because it
        // replans only when the folder has gone.
        if (_plan.ToFetch.Count > 0)
        {
            await Download();
            // A disk too full to start on leaves the page here, under the shortage.
            if (Phase == Phase.Loading)
            {
                ShowPlan();
            }
        }
        else
        {
            // Nothing to fetch: the page goes straight back to the plan, normally Play.
            ShowPlan();
        }
    }

    /// <summary>
    /// Needs both an installed state and a session, otherwise it refreshes. A ticket is requested
    /// for each launch, and the exit handler brings the launcher back when the game closes.
    /// </summary>
    private async Task Play()
    {
        if (Installer.ReadState(InstallDir) is not { } state || _session is null)
        {
            await Refresh();
            return;
        }
        _retry = Play;
        try
        {
            // The ticket comes from the site on every launch, so playing needs a connection even
            // with the game installed.
            var ticket = await _api.GameTicketAsync(_session.Token);
            var args = LaunchArgs();
            var game = GameRunner.Start(InstallDir, state, ticket, _config.Origin, args);
            _game = game;
            // The start time, folder and state are captured now, so the exit handler uses the
            // values the game was started with.
            var started = DateTime.UtcNow;
            var installDir = InstallDir;
            LauncherLog.Info($"Game {state.Version} started: {string.Join(' ', args)}");
            Phase = Phase.Playing;
            AfterGameStart();
            Title = "The game is running";
            Detail = "The launcher waits here. Close the game to come back.";

            // Exited is only raised with EnableRaisingEvents set. It arrives off the UI thread, so
            // the work it triggers is posted.
            game.EnableRaisingEvents = true;
            game.Exited += (_, _) =>
            {
                int code;
                try
                {
                    // ExitCode throws InvalidOperationException when no exit code is available; -1
                    // then stands for an unknown exit.
                    code = game.ExitCode;
                }
                catch (InvalidOperationException)
                {
                    code = -1;
                }
                Dispatcher.UIThread.Post(() =>
                {
                    _game = null;
                    // The Process object is disposed on the UI thread after the exit code has been
                    // read.
                    game.Dispose();
                    GameExited(code, started,
                        System.IO.Path.GetFileNameWithoutExtension(state.Exe), installDir, state.Version);
                    AfterGameExit();
                    // The refresh after the exit brings the page back from Playing to Play, or to
                    // an update if one arrived meanwhile.
                    _ = Refresh();
                });
            };
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception
            or InvalidOperationException or ApiException)
        {
            Fail("The game did not start", error.Message);
        }
    }

    // --- Account ---------------------------------------------------------

    private async Task SignIn()
    {
        // A second click while the browser is already waiting is ignored.
        if (Phase == Phase.SigningIn)
        {
            return;
        }
        _signIn = new CancellationTokenSource();
        Phase = Phase.SigningIn;
        Title = "Finish signing in in your browser";
        Detail = "A page has opened in your browser. When it says you are signed in, come back here.";
        AccountMenuOpen = false;

        try
        {
            // LoopbackSignIn opens the browser through OpenBrowser and waits for the site's answer
            // until the token is cancelled.
            var session = await new LoopbackSignIn(_api).SignInAsync(OpenBrowser, _signIn.Token);
            // The session is written to disk before it becomes current, so a crash right after
            // sign-in still keeps it.
            _sessions.Save(session);
            _session = session;
            RaiseAccount();
            await Refresh();
        }
        catch (OperationCanceledException)
        {
            await Refresh();
        }
        catch (ApiException error)
        {
            _retry = SignIn;
            // invalid_grant gets its own wording. One generic message is replaced with a
            // friendlier one, and any other message is shown as it is.
            Fail("Sign-in did not finish", error.Code == "invalid_grant"
                ? "The sign-in took too long or was used already. Try again and it will open a fresh page."
                : error.Message == "Sign-in did not finish. Please try again."
                    ? "The site did not confirm the sign-in. Try again in a moment."
                    : error.Message);
        }
    }

    /// <summary>
    /// Signing out clears the stored session and raises every account property. The page refreshes
    /// unless a download, a running game or a sign-in owns it; Loading is allowed through.
    /// </summary>
    private void SignOut()
    {
        _sessions.Clear();
        _session = null;
        AccountMenuOpen = false;
        RaiseAccount();
        if (!Busy || Phase == Phase.Loading)
        {
            _ = Refresh();
        }
    }

    // Refreshes the account behind a stored session; one the site no longer knows signs out.
    private async Task CheckSession()
    {
        // Every exception is swallowed. A null account means the site rejected the session, and
        // the sign-out is posted to the UI thread.
        try
        {
            var account = await _api.MeAsync(_session!.Token);
            if (account is null)
            {
                Dispatcher.UIThread.Post(SignOut);
            }
            else
            {
                // `with` builds a new session carrying the fresh account, which is then saved and
                // published.
                _session = _session with { Account = account };
                _sessions.Save(_session);
                Dispatcher.UIThread.Post(RaiseAccount);
            }
        }
        catch (Exception)
        {
            // No connection now: the session still works for the cached game on this computer.
        }
    }

    /// <summary>
    /// Raises every property that reads _session, refreshes the primary button and tells the report
    /// overlay the account changed.
    /// </summary>
    private void RaiseAccount()
    {
        foreach (var prop in new[] { nameof(IsSignedIn), nameof(AccountName), nameof(AccountInitial),
                nameof(IsTester), nameof(AccountKind), nameof(TestChannel),
                nameof(HeldForMaintenance), nameof(PrimaryText), nameof(PrimaryEnabled) })
        {
            Raise(prop);
        }
        PrimaryCommand.Refresh();
        ReportsAccountChanged();
    }

    // --- Launcher self-update --------------------------------------------

    private async Task StageLauncher(LauncherRelease release, bool required)
    {
        // Every text update is posted, because the download reports progress from a background
        // thread.
        void Show(string text) => Dispatcher.UIThread.Post(() => LauncherUpdateText = text);

        try
        {
            // The last text sent, so progress that does not change the visible line posts nothing.
            var last = "";
            Show("Launcher update: checking " + release.Version);
            await new SelfUpdate(_downloads, _config.Origin).DownloadAsync(release, p =>
            {
                // An empty release reads as 100%. Otherwise, for example, 512 MB done of 2048 MB
                // gives 25, clamped into 0 to 100.
                var percent = p.Bytes == 0 ? 100 : (int)Math.Clamp(p.Done * 100 / p.Bytes, 0, 100);
                var text = $"Launcher update: {p.Files} file{(p.Files == 1 ? "" : "s")}, {Bytes.Text(p.Bytes)}, {percent}%";
                if (text == last)
                {
                    return;
                }
                last = text;
                Show(text);
            });
            // Set off the UI thread. The posted block below then raises the button properties, so
            // the view reads the new value.
            _launcherStaged = true;
            Dispatcher.UIThread.Post(() =>
            {
                LauncherUpdateText = "";
                // A required update turns the primary button into RESTART; an optional one only
                // shows a banner and takes over at the next launch.
                if (required)
                {
                    Raise(nameof(PrimaryText));
                    Raise(nameof(PrimaryEnabled));
                    PrimaryCommand.Refresh();
                    return;
                }
                Banner = "Launcher " + release.Version + " is ready. It takes over the next time the launcher opens.";
            });
        }
        catch (Exception) when (!required)
        {
            // An optional staging that fails forgets its version, so a later Decide starts it
            // again without bothering the player.
            _stagingVersion = null;
            Dispatcher.UIThread.Post(() => LauncherUpdateText = "");
        }
        catch (Exception)
        {
            // A required update that fails sends the player to the error page, whose button opens
            // the site's download page because nothing is staged.
            Dispatcher.UIThread.Post(() => LauncherUpdateText = "");
            Dispatcher.UIThread.Post(() => Fail("The launcher could not update itself",
                "Download the new launcher from the site instead."));
        }
    }

    // --- News ------------------------------------------------------------

    private async Task LoadNews()
    {
        // Asks for up to 50 items. An unchanged list is left alone, so the periodic reload does
        // not rebuild the cards or reload their images.
        try
        {
            var items = await _api.NewsAsync(50);
            if (_newsItems is not null && NewsItem.SameList(_newsItems, items))
            {
                return;
            }
            _newsItems = items;
            // Each card gets its position in the list.
            var cards = items.Select((n, i) => new NewsCard(n, i)).ToList();
            // Cards are built here and published in one posted block, so the view never sees a
            // half-filled list.
            Dispatcher.UIThread.Post(() =>
            {
                News.Clear();
                MoreNews.Clear();
                foreach (var card in cards)
                {
                    News.Add(card);
                }
                Featured = cards.FirstOrDefault();
                // MoreNews holds the second and third cards.
                foreach (var card in cards.Skip(1).Take(2))
                {
                    MoreNews.Add(card);
                }
                NewsNote = cards.Count == 0 ? "No news yet." : "";
                Raise(nameof(ShowEveryUpdate));
                _newsLoaded.TrySetResult();
            });
            // Only the three cards on the home page load images here; lists load theirs when
            // opened.
            await LoadImages(cards.Take(3));
        }
        catch (Exception)
        {
            // No connection: keep whatever the last load showed. A refresh does not downgrade a
            // list that was already there.
            if (_newsItems is not null)
            {
                return;
            }
            // Only the very first failure shows a note, and it still completes _newsLoaded so that
            // OpenPatchNotes does not wait out its timeout.
            Dispatcher.UIThread.Post(() =>
            {
                NewsNote = "The news could not be loaded right now.";
                _newsLoaded.TrySetResult();
            });
        }
    }

    // Several at a time: a long list of announcements no longer waits on one image after another.
    private async Task LoadImages(IEnumerable<NewsCard> cards)
    {
        // Batches of four; for example ten cards load as 4, then 4, then 2, each batch waiting for
        // its slowest image.
        foreach (var batch in cards.Chunk(4))
        {
            await Task.WhenAll(batch.Select(c => c.LoadImageAsync(_api.Http, _config.Origin, NewsCache)));
        }
    }

    // --- Live status: the site's banner, and the live preview ------------

    private async Task PollIncident()
    {
        // Any failure leaves the last incident, or none, on screen.
        try
        {
            var incident = await _api.SiteIncidentAsync();
            Dispatcher.UIThread.Post(() => Incident = incident);
        }
        catch (Exception)
        {
        }
    }

    // --- Progress speed --------------------------------------------------

    private void Tick()
    {
        // Tick does nothing until a download has produced progress.
        if (_progress is not { } p)
        {
            return;
        }
        var now = Environment.TickCount64;
        var seconds = (now - _lastTick) / 1000.0;
        // A new speed sample is taken only after more than 0.2 s, so a tick that comes early does
        // not divide by a tiny interval.
        if (seconds > 0.2)
        {
            var instant = Math.Max(0, (p.Done - _lastDone) / seconds);
            // An exponential average with weight 0.2 on the newest sample; for example 10 MB/s
            // smoothed with an instant 20 MB/s gives 12 MB/s. The first sample is taken as is.
            _speed = _speed <= 0 ? instant : _speed * 0.8 + instant * 0.2;
            _lastDone = p.Done;
            _lastTick = now;
        }

        // Total is at least 1, so a plan with nothing to fetch cannot divide by zero.
        var total = Math.Max(1, p.Total);
        ProgressValue = Math.Clamp((double)p.Done / total, 0, 1);
        PercentText = $"{ProgressValue * 100:0}%";
        // While installing, byte counts would mean nothing, so a plain line is shown. The file
        // counter shows the file in progress, capped at the total: 3 done of 10 shows "FILE 4 OF
        // 10", and 10 of 10 shows "FILE 10 OF 10".
        ProgressText = p.Phase == "install"
            ? "PLACING FILES"
            : $"{Bytes.Text(p.Done)} OF {Bytes.Text(p.Total)}   ·   " +
              $"FILE {Math.Min(p.FilesDone + 1, Math.Max(1, p.FilesTotal))} OF {Math.Max(1, p.FilesTotal)}";
        // Speed and time left only update while downloading; a pause keeps the "PAUSED" line
        // Download wrote.
        if (Phase == Phase.Downloading)
        {
            // Time left is the remaining bytes over the smoothed speed; for example 600 MB left at
            // 10 MB/s is 60 s. At 1 byte per second or less it shows STARTING instead.
            var left = _speed > 1 ? TimeSpan.FromSeconds((p.Total - p.Done) / _speed) : TimeSpan.Zero;
            SpeedText = _speed > 1
                ? Bytes.Text((long)_speed) + "/S   ·   " + Eta(left)
                : "STARTING";
            Raise(nameof(Label));
        }
    }

    /// <summary>
    /// Under a minute is one phrase, and under 90 minutes is rounded up to whole minutes, so 60 s
    /// gives "ABOUT 1 MIN LEFT" and 89.5 minutes gives "ABOUT 90 MIN LEFT". From 90 minutes on it
    /// shows hours with one decimal, for example "ABOUT 1.5 H LEFT".
    /// </summary>
    private static string Eta(TimeSpan t)
    {
        if (t.TotalSeconds < 60)
        {
            return "UNDER A MINUTE LEFT";
        }
        if (t.TotalMinutes < 90)
        {
            return $"ABOUT {Math.Ceiling(t.TotalMinutes)} MIN LEFT";
        }
        return $"ABOUT {t.TotalHours:0.0} H LEFT";
    }

    // --- Small helpers ---------------------------------------------------

    private void Fail(string title, string detail)
    {
        // Stops the ticker so a failed download's progress line stops moving, logs the reason and
        // shows the error page, whose button runs _retry.
        _ticker.Stop();
        LauncherLog.Warn($"{title}: {detail}");
        Title = title;
        Detail = detail;
        Phase = Phase.Error;
    }

    // In development, with a loopback origin and OBDERA_DEV_BROWSER=fetch, the launcher requests
    // the approval page itself instead of opening a browser. This path only ever runs for a loopback
    // origin, so it can never stand in for the real approval on a hosted site.
    private void OpenBrowser(Uri url)
    {
        if (_config.Origin.IsLoopback
            && Environment.GetEnvironmentVariable("OBDERA_DEV_BROWSER") == "fetch")
        {
            // The request runs in the background; its response is thrown away and any error is
            // ignored.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var http = new HttpClient();
                    await http.GetAsync(url);
                }
                catch (Exception)
                {
                }
            });
            return;
        }

        // Otherwise the approval page opens through the desktop's handler.
        Open(url.ToString());
    }

    /// <summary>
    /// macOS uses the open command. Other systems let the shell pick the handler for the path or
    /// link.
    /// </summary>
    public static void Open(string target)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", new[] { target });
            }
            else
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
        }
        catch (Exception)
        {
            // No desktop handler: the link is still on screen to copy by hand.
        }
    }

    // --- Outside hooks, for development only -----------------------------

    // Drives Primary() from outside, so a sign-in can be completed without a mouse pointer on
    // the window. Never reachable from the screen: the UI calls the same method itself.
    public Task DevPrimary() => Primary();

    /// <summary>
    /// Finds a card by slug in the loaded news; an unknown slug does nothing.
    /// </summary>
    public Task DevOpen(string slug) =>
        News.FirstOrDefault(c => c.Item.Slug == slug) is { } card ? OpenReader(card) : Task.CompletedTask;

    // --- Game panels -----------------------------------------------------

    private PlayStatsQueue _statsQueue = null!;

    /// <summary>
    /// Creates the stats queue in the data folder and the panel commands. The confirm commands take
    /// their CanExecute from CanStartInstall, CanUninstall and Uninstalling.
    /// </summary>
    private void InitGame()
    {
        _statsQueue = new PlayStatsQueue(_config.DataDir);
        ConfirmInstallCommand = new Command(ConfirmInstall, () => CanStartInstall);
        CancelInstallCommand = new Command(() => InstallPanelOpen = false);
        UninstallCommand = new Command(OpenUninstall, () => CanUninstall);
        ConfirmUninstallCommand = new Command(() => _ = RunUninstall(), () => !Uninstalling);
        // The cancel button does nothing while files are being removed.
        CancelUninstallCommand = new Command(() => { if (!Uninstalling) UninstallOpen = false; });
        StatsYesCommand = new Command(() => AnswerStats(true));
        StatsNoCommand = new Command(() => AnswerStats(false));
    }

    public Command ConfirmInstallCommand { get; private set; } = null!;
    public Command CancelInstallCommand { get; private set; } = null!;
    public Command UninstallCommand { get; private set; } = null!;
    public Command ConfirmUninstallCommand { get; private set; } = null!;
    public Command CancelUninstallCommand { get; private set; } = null!;
    public Command StatsYesCommand { get; private set; } = null!;
    public Command StatsNoCommand { get; private set; } = null!;

    /// <summary>
    /// The uninstall panel stays open while a removal runs, so its progress stays visible.
    /// </summary>
    private void CloseGamePanels()
    {
        InstallPanelOpen = false;
        if (!Uninstalling)
        {
            UninstallOpen = false;
        }
    }

    // --- Install: ask first, and say when the disk is too small ----------

    private bool _installPanelOpen;
    /// <summary>
    /// Shown by OpenInstallPanel and ShowShortage; closed by a confirm, a cancel, or a plan that
    /// turns out up to date.
    /// </summary>
    public bool InstallPanelOpen
    {
        get => _installPanelOpen;
        private set { Set(ref _installPanelOpen, value); Raise(nameof(AnyOverlay)); }
    }

    /// <summary>
    /// The last disk check. It stays null until the install panel is first opened or a shortage is
    /// found, and CanStartInstall is false while it is null.
    /// </summary>
    private SpaceCheck? _space;
    /// <summary>
    /// With room the panel shows the check's summary; without room it shows the shortage.
    /// </summary>
    public string SpaceText => _space is null ? "" : _space.Enough ? _space.Summary : _space.Shortage;
    public bool SpaceShort => _space is not null && !_space.Enough;

    // The install button only offers itself when there is room: a full drive never opens a
    // download that was always going to stop.
    public bool CanStartInstall => _space is not null && _space.Enough
        && Phase is Phase.Install or Phase.UpdateAvailable or Phase.Paused;

    /// <summary>
    /// INSTALL for a first install; UPDATE for an update or a paused download.
    /// </summary>
    public string InstallPanelHeading => Phase == Phase.Install ? "INSTALL" : "UPDATE";
    /// <summary>
    /// A shortage overrides the heading text with "Not enough space".
    /// </summary>
    public string InstallPanelTitle => SpaceShort
        ? "Not enough space"
        : (Phase == Phase.Install ? "Choose where the game goes" : "Ready to update");

    /// <summary>
    /// Raises every space-derived property and refreshes the confirm button together, so they
    /// cannot disagree.
    /// </summary>
    private void RaiseSpace()
    {
        foreach (var prop in new[] { nameof(SpaceText), nameof(SpaceShort), nameof(CanStartInstall),
                nameof(InstallPanelTitle), nameof(InstallPanelHeading) })
        {
            Raise(prop);
        }
        ConfirmInstallCommand.Refresh();
    }

    /// <summary>
    /// The disk is checked when the panel opens, so the panel opens already knowing whether the
    /// plan fits.
    /// </summary>
    private void OpenInstallPanel()
    {
        if (_plan is null)
        {
            return;
        }
        _space = DiskSpace.Check(_plan);
        RaiseSpace();
        SettingsOpen = false;
        AccountMenuOpen = false;
        InstallPanelOpen = true;
    }

    /// <summary>
    /// Keeps an open install panel in step with a new plan: it closes when the game is now up to
    /// date, and is re-checked otherwise.
    /// </summary>
    private void PlanShown()
    {
        if (!InstallPanelOpen || _plan is null)
        {
            return;
        }
        if (_plan.UpToDate)
        {
            InstallPanelOpen = false;
            return;
        }
        _space = DiskSpace.Check(_plan);
        RaiseSpace();
    }

    // True when the plan fits. When it does not, the install stops here rather than downloading
    // one file and failing in the middle with the next one.
    private bool SpaceFor(InstallPlan plan)
    {
        // Checked against the plan about to run, not the one shown earlier.
        var check = DiskSpace.Check(plan);
        if (check.Enough)
        {
            return true;
        }
        LauncherLog.Warn($"Not enough space in {InstallDir}: needs {check.Needed}, {check.Free} free");
        ShowShortage(check);
        return false;
    }

    /// <summary>
    /// Stores the failing check and opens the install panel to show it, closing settings so the
    /// panel is in front.
    /// </summary>
    private void ShowShortage(SpaceCheck check)
    {
        _space = check;
        RaiseSpace();
        SettingsOpen = false;
        InstallPanelOpen = true;
    }

    private void ConfirmInstall()
    {
        // Re-checked at the moment of the click: the plan sits on screen for as long as the
        // player wants to think about it.
        if (!CanStartInstall || _plan is null)
        {
            return;
        }
        // The disk is checked a second time at the click; space freed or used meanwhile decides.
        _space = DiskSpace.Check(_plan);
        RaiseSpace();
        if (!_space.Enough)
        {
            return;
        }
        InstallPanelOpen = false;
        // The download is fire-and-forget; Download itself changes the page.
        _ = Download();
    }

    // --- Uninstall -------------------------------------------------------

    public bool CanUninstall => (!Busy || Phase == Phase.Paused) && !Uninstalling
        && File.Exists(Installer.StatePath(InstallDir));

    private bool _uninstallOpen;
    /// <summary>
    /// AnyOverlay is raised on every set.
    /// </summary>
    public bool UninstallOpen
    {
        get => _uninstallOpen;
        private set { Set(ref _uninstallOpen, value); Raise(nameof(AnyOverlay)); }
    }

    private bool _uninstalling;
    /// <summary>
    /// The setter always raises the dependents and refreshes both commands, so the confirm button
    /// stays disabled during a removal.
    /// </summary>
    public bool Uninstalling
    {
        get => _uninstalling;
        private set
        {
            Set(ref _uninstalling, value);
            Raise(nameof(NotUninstalling));
            Raise(nameof(CanUninstall));
            ConfirmUninstallCommand.Refresh();
            UninstallCommand.Refresh();
        }
    }
    /// <summary>
    /// The inverse, for bindings that cannot negate.
    /// </summary>
    public bool NotUninstalling => !Uninstalling;

    private string _uninstallNote = "";
    /// <summary>
    /// Also raises HasUninstallNote.
    /// </summary>
    public string UninstallNote { get => _uninstallNote; private set { Set(ref _uninstallNote, value); Raise(nameof(HasUninstallNote)); } }
    public bool HasUninstallNote => UninstallNote.Length > 0;

    private double _uninstallValue;
    public double UninstallValue { get => _uninstallValue; private set => Set(ref _uninstallValue, value); }

    public string UninstallText =>
        $"This removes the game from {InstallDir}. Only the files the launcher installed are removed, " +
        "with the folders they leave empty; anything else you keep there stays. " +
        "The launcher stays installed, so you can install the game again at any time. " +
        (OperatingSystem.IsMacOS()
            ? "To remove the launcher too, quit it and drag ObdeRa from Applications to the Bin."
            : "To remove the launcher too, close it and delete ObdeRaLauncher.exe.");

    /// <summary>
    /// Resets the panel's note and bar, and raises UninstallText because it names the current
    /// folder.
    /// </summary>
    private void OpenUninstall()
    {
        if (!CanUninstall)
        {
            return;
        }
        UninstallNote = "";
        UninstallValue = 0;
        Raise(nameof(UninstallText));
        SettingsOpen = false;
        AccountMenuOpen = false;
        UninstallOpen = true;
    }

    /// <summary>
    /// Cancels any download first so nothing writes into the folder being removed. It removes off
    /// the UI thread and reports progress back through Progress&lt;T&gt;, which posts to the
    /// context it was created on. Any failed file keeps the panel open with a note; success clears
    /// the plan and refreshes.
    /// </summary>
    private async Task RunUninstall()
    {
        if (!CanUninstall)
        {
            return;
        }
        Uninstalling = true;
        // A download must not be writing into a folder that is being removed.
        _work?.Cancel();
        // The folder is captured once, so the removal and its log line name the same path.
        var dir = InstallDir;
        LauncherLog.Info($"Uninstalling the game from {dir}");
        var progress = new Progress<UninstallProgress>(p =>
        {
            // A count of zero files shows a full bar; otherwise, for example, 250 of 1000 gives
            // 0.25.
            UninstallValue = p.Total == 0 ? 1 : (double)p.Done / p.Total;
            UninstallNote = $"Removing files: {p.Done:N0} of {p.Total:N0}";
        });
        try
        {
            var result = await Task.Run(() => Uninstaller.Run(dir, progress));
            LauncherLog.Info($"Uninstalled: {result.Removed} removed, {result.Missing} already gone, {result.Failed} could not be removed");
            if (result.Failed > 0)
            {
                UninstallNote =
                    $"{result.Failed:N0} files could not be removed. Close anything using them, then try again.";
                // The return inside try still runs the finally below, but skips the Refresh, so
                // the panel and its note stay on screen.
                return;
            }
            else
            {
                UninstallOpen = false;
                _plan = null;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            UninstallNote = "Something stopped the removal. Close anything using the game folder, then try again.";
            return;
        }
        finally
        {
            // Cleared on every path, including the early returns, so the panel can always be
            // retried or closed.
            Uninstalling = false;
        }
        await Refresh();
    }

    // --- Play stats: asked once, switchable any time in Privacy ----------

    private bool _statsAskOpen;
    /// <summary>
    /// Opened by StartStats when PlayStatsPolicy says the question has not been answered; any
    /// answer closes it.
    /// </summary>
    public bool StatsAskOpen { get => _statsAskOpen; private set => Set(ref _statsAskOpen, value); }

    /// <summary>
    /// The getter follows PlayStatsPolicy. The setter goes ahead when the value changes, and also
    /// when no answer has been recorded yet, so a first "no" that matches the default is still
    /// saved.
    /// </summary>
    public bool PlayStatsOn
    {
        get => PlayStatsPolicy.On(_settings);
        set
        {
            if (PlayStatsPolicy.On(_settings) == value && _settings.PlayStats is not null)
            {
                return;
            }
            PlayStatsPolicy.Answer(_settings, value);
            _settings.Save(_config.DataDir);
            StatsAskOpen = false;
            if (!value)
            {
                // Turning it off empties the queue.
                _statsQueue.Clear();
            }
            Raise(nameof(PlayStatsOn));
        }
    }

    /// <summary>
    /// Runs once at start: it asks if no answer is stored, and otherwise sends queued sessions when
    /// stats are on.
    /// </summary>
    private void StartStats()
    {
        if (PlayStatsPolicy.ShouldAsk(_settings))
        {
            StatsAskOpen = true;
            return;
        }
        if (PlayStatsPolicy.On(_settings))
        {
            _ = FlushStats();
        }
    }

    private void AnswerStats(bool yes)
    {
        PlayStatsOn = yes;
        LauncherLog.Info("Play stats " + (yes ? "on" : "off") + ", by choice");
    }

    /// <summary>
    /// Records nothing unless stats are on and the stored id passes ValidId. The end time is taken
    /// now, on the UI thread, and reading the log and queueing run on the thread pool.
    /// </summary>
    private void RecordPlayStats(int code, DateTime startedUtc, string installDir, string gameVersion)
    {
        if (!PlayStatsPolicy.On(_settings) || !PlayStatsPolicy.ValidId(_settings.StatsId))
        {
            return;
        }
        var ended = DateTime.UtcNow;
        // The checked id is copied, so a later change to the settings cannot reach the background
        // task.
        var id = _settings.StatsId!;
        _ = Task.Run(async () =>
        {
            try
            {
                // The game's log is read after a short wait, once it has had time to settle.
                await Task.Delay(TimeSpan.FromSeconds(2));
                // Performance figures come from the game's player log in this folder, limited by
                // the start time.
                var perf = Perf.FromLog(GameLogs.ForThisComputer().PlayerLog(installDir), startedUtc);
                _statsQueue.Add(PlaySession.For(id, gameVersion, startedUtc, ended, code, perf),
                    DateTime.UtcNow);
                await FlushStats();
            }
            catch (Exception error)
            {
                LauncherLog.Error("Could not keep the play stats", error);
            }
        });
    }

    /// <summary>
    /// The policy is checked again here, so a queue flushed after the player turned stats off sends
    /// nothing. Failures leave the queue for the next flush.
    /// </summary>
    private async Task FlushStats()
    {
        try
        {
            if (!PlayStatsPolicy.On(_settings))
            {
                return;
            }
            var sent = await _statsQueue.FlushAsync(s => _api.SendPlayStatsAsync(s), DateTime.UtcNow);
            if (sent > 0)
            {
                LauncherLog.Info($"Play stats sent: {sent}");
            }
        }
        catch (Exception error)
        {
            LauncherLog.Warn("Play stats not sent yet: " + error.Message);
        }
    }

    /// <summary>
    /// Holds the last preview picture and its details in the data folder's art cache.
    /// </summary>
    private ArtCache _artCache = null!;
    /// <summary>
    /// Rewrites the pre-download countdown every 30 seconds.
    /// </summary>
    private DispatcherTimer? _liveTimer;

    /// <summary>
    /// Makes sure a device id exists, saves it if it was new, and hands it to the API client. It
    /// then loads the cached art synchronously and hooks the property changes that stop a
    /// pre-download.
    /// </summary>
    private void InitLive()
    {
        if (_settings.EnsureDeviceId())
        {
            _settings.Save(_config.DataDir);
        }
        _api.DeviceId = _settings.DeviceId;

        _artCache = new ArtCache(Path.Combine(_config.DataDir, "cache", "art"));
        OpenStatusCommand = new Command(() => Open(StatusUrl));
        // The art button is enabled only while the current art has a link; SetArt refreshes it.
        OpenArtCommand = new Command(OpenArt, () => _art?.Link is not null);

        // The last picture and its title, straight away: offline the preview survives with them.
        if (_artCache.Load() is { } saved && Decode(File.ReadAllBytes(saved.ImagePath)) is { } image)
        {
            // The cached art is read synchronously in the constructor: Art holds its details and
            // ImagePath the image file. A picture that does not decode leaves none.
            _art = saved.Art;
            _artImage = image;
        }

        // Only the countdown text changes on this timer; ShowPreload leaves it alone while no
        // build is ready.
        _liveTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
            (_, _) => ShowPreload());
        _liveTimer.Start();

        // An uninstall or a real download stops the pre-download.
        PropertyChanged += (_, e) =>
        {
            // Opening the uninstall panel stops any pre-download, before the removal starts.
            if (e.PropertyName == nameof(UninstallOpen) && UninstallOpen)
            {
                StopPreload();
            }
            // A real download or a pause takes over from the pre-download.
            if (e.PropertyName == nameof(Phase) && Phase is Phase.Downloading or Phase.Paused)
            {
                StopPreload();
            }
        };
    }

    public Command OpenStatusCommand { get; private set; } = null!;
    public Command OpenArtCommand { get; private set; } = null!;

    /// <summary>
    /// The incident and art polls run together. The pre-download decision is posted only after both
    /// have finished.
    /// </summary>
    private async Task PollLive()
    {
        await Task.WhenAll(PollIncident(), PollArt());
        // The readout decides last, once the art is on screen and the file is known.
        Dispatcher.UIThread.Post(MaybePreload);
    }

    // --- Site incident and status page -----------------------------------

    private SiteIncident? _incident;
    /// <summary>
    /// The setter raises the four incident properties only on a real change.
    /// </summary>
    public SiteIncident? Incident
    {
        get => _incident;
        private set
        {
            if (!Set(ref _incident, value))
            {
                return;
            }
            Raise(nameof(HasIncident));
            Raise(nameof(IncidentTitle));
            Raise(nameof(IncidentUpdate));
            Raise(nameof(HasIncidentUpdate));
        }
    }
    public bool HasIncident => Incident is not null;
    public string IncidentTitle => Incident?.Title ?? "";
    public string IncidentUpdate => Incident?.Update ?? "";
    public bool HasIncidentUpdate => IncidentUpdate.Length > 0;
    /// <summary>
    /// "/status" replaces any path on the origin, as with the other links.
    /// </summary>
    public string StatusUrl => new Uri(_config.Origin, "/status").ToString();

    // --- Latest update preview -------------------------------------------

    private LauncherArt? _art;
    /// <summary>
    /// The decoded picture on screen; SetArt compares it by reference before replacing it.
    /// </summary>
    private Bitmap? _artImage;

    /// <summary>
    /// Setting it also raises HasArt.
    /// </summary>
    public Bitmap? ArtImage
    {
        get => _artImage;
        private set { Set(ref _artImage, value); Raise(nameof(HasArt)); }
    }
    public bool HasArt => ArtImage is not null;
    // The picture's own title, shown only with the picture.
    public string ArtTitle => HasArt ? (_art?.Title ?? "") : "";
    public bool HasArtTitle => ArtTitle.Length > 0;
    /// <summary>
    /// A versioned label in upper case when the art names a version, for example "UPDATE 1.2" for
    /// "1.2"; otherwise a generic one.
    /// </summary>
    public string ArtLabel => _art?.Version is { } v ? "UPDATE " + v.ToUpperInvariant() : "THE LATEST UPDATE";

    /// <summary>
    /// Replaces the art details and raises the title, label and button. The image property is set
    /// only when the bitmap object itself differs, so a title-only edit does not redraw the
    /// picture.
    /// </summary>
    private void SetArt(LauncherArt? art, Bitmap? image)
    {
        _art = art;
        if (!ReferenceEquals(image, _artImage))
        {
            ArtImage = image;
        }
        Raise(nameof(ArtTitle));
        Raise(nameof(HasArtTitle));
        Raise(nameof(ArtLabel));
        OpenArtCommand.Refresh();
    }

    private async Task PollArt()
    {
        try
        {
            var (changed, art) = await _api.LauncherArtAsync();
            if (!changed || art is null)
            {
                // No art, or no art any more: a picture the site moved will not stay behind here.
                if (_art is not null)
                {
                    _artCache.Clear();
                    // Clearing the display is posted, because SetArt raises bindings.
                    Dispatcher.UIThread.Post(() => SetArt(null, null));
                }
                return;
            }
            // The same image URL with a picture already decoded needs no download.
            var current = _art;
            if (current is not null && current.Image == art.Image && _artImage is not null)
            {
                // Identical details mean nothing to do.
                if (current == art)
                {
                    return;
                }
                // Same picture under a newer title (editing the update name): the pixels are
                // on hand already, so the label is rewritten alone.
                if (_artCache.Load() is { } saved)
                {
                    _artCache.Save(art, await File.ReadAllBytesAsync(saved.ImagePath));
                }
                Dispatcher.UIThread.Post(() => SetArt(art, _artImage));
                return;
            }

            // A new picture is downloaded and decoded on the thread pool. A picture that does not
            // decode keeps the current art and is not cached.
            var bytes = await _api.ArtImageAsync(art);
            var bmp = await Task.Run(() => Decode(bytes));
            if (bmp is null)
            {
                return;
            }
            _artCache.Save(art, bytes);
            Dispatcher.UIThread.Post(() => SetArt(art, bmp));
        }
        catch (Exception)
        {
            // Offline: the last picture kept is the one shown.
        }
    }

    /// <summary>
    /// Decodes down to a width of 1600 pixels at high quality; any failure, including bytes that
    /// are not an image, returns null.
    /// </summary>
    private static Bitmap? Decode(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            return Bitmap.DecodeToWidth(ms, 1600, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Does nothing without a link. A link to one of the site's posts opens in the reader; any
    /// other link opens outside.
    /// </summary>
    private void OpenArt()
    {
        if (_art?.Link is not { } link)
        {
            return;
        }
        // A picture that is its own post opens the post, where it has a frame and the back
        // button; anything else is left to the site.
        if (LauncherArt.NewsSlug(link, _config.Origin) is { } slug)
        {
            // A post not in the loaded news gets a minimal card built from its slug, the art's
            // title and the link, so the reader can still fetch it.
            var card = News.FirstOrDefault(c => c.Item.Slug == slug)
                ?? new NewsCard(new NewsItem(slug, _art!.Title ?? "", null, null, link, null, null), 0);
            _ = OpenReader(card);
            return;
        }
        Open(link);
    }

    // --- Pre-download ----------------------------------------------------

    private CancellationTokenSource? _preloadWork;
    /// <summary>
    /// The pre-download bookkeeping; StopPreload clears the work source and key.
    /// </summary>
    private string? _preloadKey;
    /// <summary>
    /// The next build once fully pre-downloaded. While it is set, StopPreload keeps the text and
    /// ShowPreload keeps counting down.
    /// </summary>
    private UpcomingBuild? _preloadReady;
    /// <summary>
    /// The version PlanReady last applied from the store, so the replan after that download cannot
    /// start it a second time.
    /// </summary>
    private string? _autoApplied;

    /// <summary>
    /// Saved on each change. Turning it on may start a pre-download at once. Turning it off stops
    /// one, then prunes the store on the thread pool, keeping only the hashes the current plan
    /// still needs.
    /// </summary>
    public bool PredownloadUpdates
    {
        get => _settings.Predownload;
        set
        {
            if (_settings.Predownload == value)
            {
                return;
            }
            _settings.Predownload = value;
            _settings.Save(_config.DataDir);
            Raise(nameof(PredownloadUpdates));
            if (value)
            {
                MaybePreload();
            }
            else
            {
                StopPreload();
                var dir = InstallDir;
                // With no plan, the keep list is empty.
                var keep = _plan?.ToFetch.Select(f => f.Sha256).ToList() ?? [];
                _ = Task.Run(() => ContentStore.Prune(dir, keep));
            }
        }
    }

    private string _preloadText = "";
    public string PreloadText
    {
        get => _preloadText;
        private set { Set(ref _preloadText, value); Raise(nameof(HasPreloadText)); }
    }
    public bool HasPreloadText => PreloadText.Length > 0;

    /// <summary>
    /// The countdown only shows while a build is ready and pre-downloading is on.
    /// </summary>
    private void ShowPreload()
    {
        if (_preloadReady is { } next && _settings.Predownload)
        {
            PreloadText = $"Update {next.Version} ready — goes live {Preloader.LiveIn(next.LiveAt, DateTimeOffset.UtcNow)}";
        }
    }

    /// <summary>
    /// Cancels and forgets any running pre-download. A text announcing a ready build stays.
    /// </summary>
    private void StopPreload()
    {
        _preloadWork?.Cancel();
        _preloadWork = null;
        _preloadKey = null;
        if (_preloadReady is null)
        {
            PreloadText = "";
        }
    }

    // --- Install-time apply ----------------------------------------------

    // Called whenever a plan is shown: an update whose files are all in the store applies itself.
    private void PlanReady()
    {
        // Only an update with bytes to fetch can come from the store; every other plan goes
        // straight to MaybePreload.
        var plan = _plan;
        if (plan is null || Phase != Phase.UpdateAvailable || plan.FetchBytes <= 0)
        {
            MaybePreload();
            return;
        }
        var stored = plan.StoredBytes;
        // Applies by itself only when the store holds at least the full fetch, for example 800 MB
        // stored for an 800 MB fetch, with pre-downloading on and this version not applied yet.
        if (stored > 0 && stored >= plan.FetchBytes && _settings.Predownload
            && _autoApplied != plan.Version)
        {
            _autoApplied = plan.Version;
            Detail = "Pre-downloaded   ·   applying it now, no download";
            LauncherLog.Info($"Applying {plan.Version} from the pre-download store");
            // Posted so the page first shows the update. The download starts only if the phase and
            // the plan object are unchanged by then, so a refresh in between cancels the automatic
            // apply.
            Dispatcher.UIThread.Post(() =>
            {
                if (Phase == Phase.UpdateAvailable && _plan == plan)
                {
                    _ = Download();
                }
            });
            return;
        }
        // A partial store only changes the detail line, for example 200 MB to download with 600 MB
        // already pre-downloaded.
        if (stored > 0)
        {
            Detail = $"{Bytes.Text(plan.DownloadBytes)} to download ({Bytes.Text(stored)} pre-downloaded)   " +
                     $"·   you have {plan.Previous!.Version}";
        }
        MaybePreload();
    }

    private IStartAtLogin? _startAtLogin;

    /// <summary>
    /// Normalises the saved display and start choices before marking them, creates the option
    /// commands and offers the fixed resolutions. It then rewrites the start-at-sign-in entry in
    /// the background if it is enabled.
    /// </summary>
    private void InitOptions()
    {
        _settings.DisplayMode = DisplayModes.Clean(_settings.DisplayMode);
        _settings.OnGameStart = GameStartActions.Clean(_settings.OnGameStart);

        SetSettingsTabCommand = new Command(p => { if (p is string t) SettingsTab = t; });
        SetDisplayModeCommand = new Command(p => { if (p is OptionChoice c) DisplayMode = c.Value; });
        SetResolutionCommand = new Command(p => { if (p is OptionChoice c) ResolutionValue = c.Value; });
        SetGameStartCommand = new Command(p => { if (p is OptionChoice c) OnGameStart = c.Value; });

        Mark(DisplayModeChoices, _settings.DisplayMode);
        Mark(GameStartChoices, _settings.OnGameStart);

        // Until the window reports its screen, offer the fixed sizes; the real screen is added when
        // the view tells us (ScreensKnown).
        ScreensKnown([]);

        // The sign-in entry self-heals: if the user moved the launcher, the entry still points at
        // the old path, so it is rewritten quietly at startup whenever it is enabled.
        try
        {
            // Systems without start-at-sign-in support leave it null, and CanStartAtLogin then
            // hides the option.
            _startAtLogin = StartAtLogin.ForThisComputer();
        }
        catch (Exception error)
        {
            LauncherLog.Warn("Start at sign-in is not available: " + error.Message);
        }
        // A local copy for the background lambda.
        var self = _startAtLogin;
        if (self is not null && _settings.StartAtLogin)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    StartAtLogin.Apply(self, true);
                }
                catch (Exception error)
                {
                    LauncherLog.Warn("Could not refresh the sign-in entry: " + error.Message);
                }
            });
        }
    }

    public Command SetSettingsTabCommand { get; private set; } = null!;
    public Command SetDisplayModeCommand { get; private set; } = null!;
    public Command SetResolutionCommand { get; private set; } = null!;
    public Command SetGameStartCommand { get; private set; } = null!;

    /// <summary>
    /// Sets IsOn on the choices whose value matches exactly, and clears it on all the others.
    /// </summary>
    private static void Mark(IEnumerable<OptionChoice> choices, string value)
    {
        foreach (var choice in choices)
        {
            choice.IsOn = choice.Value == value;
        }
    }

    // --- Tabs, and the choices themselves --------------------------------

    private string _settingsTab = "general";
    /// <summary>
    /// The four tab flags are raised together on a real change.
    /// </summary>
    public string SettingsTab
    {
        get => _settingsTab;
        set
        {
            if (!Set(ref _settingsTab, value))
            {
                return;
            }
            foreach (var prop in new[] { nameof(TabGeneral), nameof(TabGame), nameof(TabDownloads), nameof(TabPrivacy) })
            {
                Raise(prop);
            }
        }
    }
    public bool TabGeneral => SettingsTab == "general";
    public bool TabGame => SettingsTab == "game";
    public bool TabDownloads => SettingsTab == "downloads";
    public bool TabPrivacy => SettingsTab == "privacy";

    /// <summary>
    /// The value is normalised first, so an unknown mode is stored in its cleaned form. Changing it
    /// also updates the resolution note, which depends on windowed mode.
    /// </summary>
    public string DisplayMode
    {
        get => _settings.DisplayMode;
        set
        {
            value = DisplayModes.Clean(value);
            if (_settings.DisplayMode == value)
            {
                return;
            }
            _settings.DisplayMode = value;
            _settings.Save(_config.DataDir);
            Mark(DisplayModeChoices, value);
            Raise(nameof(DisplayMode));
            Raise(nameof(ResolutionNote));
        }
    }

    /// <summary>
    /// Takes up to ten sizes for the reported screens. A saved size missing from them is put in
    /// front, so the list holds at most eleven sizes after "Desktop".
    /// </summary>
    public void ScreensKnown(IEnumerable<Resolution> screens)
    {
        var sizes = Core.Resolution.Choices(screens).Take(10).ToList();
        // A size that was chosen earlier stays listed even on a screen without it.
        if (Core.Resolution.Parse(_settings.Resolution) is { } saved && !sizes.Contains(saved))
        {
            sizes.Insert(0, saved);
        }
        var choices = new List<OptionChoice> { new("Desktop", Core.Resolution.Desktop) };
        choices.AddRange(sizes.Select(s => new OptionChoice(s.Label, s.ToString())));
        Mark(choices, ResolutionValue);
        ResolutionChoices = choices;
    }

    public string ResolutionValue
    {
        // A saved value that does not parse reads as Desktop.
        get => Core.Resolution.Parse(_settings.Resolution)?.ToString() ?? Core.Resolution.Desktop;
        set
        {
            // Whatever was offered or typed, only a well-formed size (or "desktop") is kept.
            var clean = Core.Resolution.Parse(value)?.ToString() ?? Core.Resolution.Desktop;
            // Compared after normalising, so typing an equivalent size does not save again.
            if (_settings.Resolution == clean)
            {
                return;
            }
            _settings.Resolution = clean;
            _settings.Save(_config.DataDir);
            Mark(ResolutionChoices, clean);
            Raise(nameof(ResolutionValue));
            Raise(nameof(ResolutionNote));
        }
    }

    /// <summary>
    /// A fixed size has one message; Desktop's message depends on whether the game runs windowed.
    /// </summary>
    public string ResolutionNote => ResolutionValue != Core.Resolution.Desktop
        ? "The game opens at this size."
        : (DisplayMode == DisplayModes.Windowed
            ? "Desktop leaves the window's size to the game."
            : "Desktop matches the screen the launcher is on.");

    /// <summary>
    /// Saved on each change; GameArgs reads the setting when the game starts.
    /// </summary>
    public bool LowSpec
    {
        get => _settings.LowSpec;
        set
        {
            if (_settings.LowSpec == value)
            {
                return;
            }
            _settings.LowSpec = value;
            _settings.Save(_config.DataDir);
            Raise(nameof(LowSpec));
        }
    }

    /// <summary>
    /// Builds the launch arguments from the current settings and the screen size, which may be null
    /// when unknown.
    /// </summary>
    private IReadOnlyList<string> LaunchArgs()
    {
        Resolution? desktop = null;
        try
        {
            desktop = DesktopSize();
        }
        catch (Exception error)
        {
            // A display query that fails must not stop the game from starting.
            LauncherLog.Warn("Screen size unknown: " + error.Message);
        }
        return GameArgs.Build(_settings, desktop);
    }

    /// <summary>
    /// Normalised and saved like DisplayMode; AfterGameStart passes the cleaned value to the
    /// window.
    /// </summary>
    public string OnGameStart
    {
        get => _settings.OnGameStart;
        set
        {
            value = GameStartActions.Clean(value);
            if (_settings.OnGameStart == value)
            {
                return;
            }
            _settings.OnGameStart = value;
            _settings.Save(_config.DataDir);
            Mark(GameStartChoices, value);
            Raise(nameof(OnGameStart));
        }
    }

    // Raised for the window once the game starts or ends.
    public event Action<string>? GameStarted;
    /// <summary>
    /// The window subscribes to this event to come back when the game closes.
    /// </summary>
    public event Action? GameEnded;

    /// <summary>
    /// The window receives the cleaned start action, so it never sees an unknown value.
    /// </summary>
    private void AfterGameStart() => GameStarted?.Invoke(GameStartActions.Clean(_settings.OnGameStart));
    private void AfterGameExit() => GameEnded?.Invoke();

    // Clicking the tray icon plays, but only when Play is actually what the main button would do;
    // during a download or on the error screen the click just restores the window.
    public void PlayFromTray()
    {
        // Goes through the command, so the maintenance hold and CanExecute still apply.
        if (Phase == Phase.Play && PrimaryCommand.CanExecute(null))
        {
            PrimaryCommand.Execute(null);
        }
    }

    // --- Start at sign-in ------------------------------------------------

    public bool CanStartAtLogin => _startAtLogin is not null;
    /// <summary>
    /// The setter applies the entry first and saves only on success. The property is raised either
    /// way, so a failed change shows the stored value again.
    /// </summary>
    public bool StartAtLoginOn
    {
        get => _settings.StartAtLogin;
        set
        {
            if (_settings.StartAtLogin == value || _startAtLogin is null)
            {
                return;
            }
            try
            {
                StartAtLogin.Apply(_startAtLogin, value);
                _settings.StartAtLogin = value;
                _settings.Save(_config.DataDir);
                LauncherLog.Info("Start at sign-in " + (value ? "on" : "off"));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or System.Security.SecurityException)
            {
                LauncherLog.Warn("Could not change start at sign-in: " + error.Message);
            }
            Raise(nameof(StartAtLoginOn));
        }
    }

    /// <summary>
    /// The description names the platform's own login mechanism.
    /// </summary>
    public string StartAtLoginText => OperatingSystem.IsMacOS()
        ? "Open the launcher quietly in the Dock when you log in to this Mac."
        : "Open the launcher quietly, minimised, when you sign in to Windows.";

    // --- Bug reports and crash reports -----------------------------------

    private CrashInbox _inbox = null!;
    /// <summary>
    /// The report being sent or waiting for sign-in, and its log bundle, which SaveReportTo also
    /// writes.
    /// </summary>
    private BugReport? _report;
    private byte[]? _reportZip;
    /// <summary>
    /// Null for an ordinary bug report, otherwise "launcher" or "game", so a successful send clears
    /// that crash from the inbox.
    /// </summary>
    private string? _reportCrashKind;
    /// <summary>
    /// Keeps SendWaitingQuietly from running twice at once.
    /// </summary>
    private bool _quietSending;
    /// <summary>
    /// Pictures still being encoded. Sending and adding wait on it.
    /// </summary>
    private int _picturesBusy;
    /// <summary>
    /// Cleared by WindowDeactivated; GameExited offers a crash at once only while it is true.
    /// </summary>
    private bool _windowActive = true;
    /// <summary>
    /// Kinds already offered this run, so one stored crash is offered once. GameExited removes
    /// "game" when a new crash arrives.
    /// </summary>
    private readonly HashSet<string> _offered = [];
    /// <summary>
    /// The pictures that go with the next bug report.
    /// </summary>
    private readonly PictureTray _tray = new();

    /// <summary>
    /// Creates the crash inbox in the data folder and the report commands; picture changes re-raise
    /// the picture flags.
    /// </summary>
    private void InitReports()
    {
        _inbox = new CrashInbox(_config.DataDir);

        OpenBugCommand = new Command(() => OpenBug());
        CloseBugCommand = new Command(CloseBug);
        SendBugCommand = new Command(() => _ = SendBugForm(), () => CanSendBug);
        BugPictures.CollectionChanged += (_, _) => { Raise(nameof(CanAddPicture)); Raise(nameof(HasBugPictures)); };
        RetryReportCommand = new Command(() => _ = SendReport());
        CrashSendCommand = new Command(() => AnswerCrash(CrashChoice.SendThisTime));
        CrashDontSendCommand = new Command(() => AnswerCrash(CrashChoice.DontSend));
        CrashAlwaysCommand = new Command(() => AnswerCrash(CrashChoice.AlwaysSendFromNow));
    }

    public Command OpenBugCommand { get; private set; } = null!;
    public Command CloseBugCommand { get; private set; } = null!;
    public Command SendBugCommand { get; private set; } = null!;
    public Command RetryReportCommand { get; private set; } = null!;
    public Command CrashSendCommand { get; private set; } = null!;
    public Command CrashDontSendCommand { get; private set; } = null!;
    public Command CrashAlwaysCommand { get; private set; } = null!;

    private bool _bugOpen;
    /// <summary>
    /// Also raises AnyOverlay and BugFormShowing.
    /// </summary>
    public bool BugOpen { get => _bugOpen; private set { Set(ref _bugOpen, value); Raise(nameof(AnyOverlay)); Raise(nameof(BugFormShowing)); } }

    private ReportStage _reportStage;
    /// <summary>
    /// The setter raises the five stage flags, CanSendBug and BugFormShowing, and refreshes the
    /// send button, on every set.
    /// </summary>
    public ReportStage ReportStage
    {
        get => _reportStage;
        private set
        {
            Set(ref _reportStage, value);
            foreach (var p in new[] { nameof(IsReportForm), nameof(IsReportSignIn), nameof(IsReportSending),
                                      nameof(IsReportSent), nameof(IsReportFailed) })
                Raise(p);
            Raise(nameof(CanSendBug));
            Raise(nameof(BugFormShowing));
            SendBugCommand.Refresh();
        }
    }
    public bool IsReportForm => ReportStage == ReportStage.Form;
    public bool IsReportSignIn => ReportStage == ReportStage.NeedSignIn;
    public bool IsReportSending => ReportStage == ReportStage.Sending;
    public bool IsReportSent => ReportStage == ReportStage.Sent;
    public bool IsReportFailed => ReportStage == ReportStage.Failed;

    private string _reportHeading = "REPORT A BUG";
    private string _reportThanks = "";
    private string _reportError = "";
    private string _reportNote = "";
    public string ReportHeading { get => _reportHeading; private set => Set(ref _reportHeading, value); }
    public string ReportThanks { get => _reportThanks; private set => Set(ref _reportThanks, value); }
    public string ReportError { get => _reportError; private set => Set(ref _reportError, value); }
    public string ReportNote { get => _reportNote; private set { Set(ref _reportNote, value); Raise(nameof(HasReportNote)); } }
    public bool HasReportNote => ReportNote.Length > 0;

    private string _bugTitle = "";
    private string _bugWhat = "";
    private string _bugSteps = "";
    private bool _bugAttach = true;
    /// <summary>
    /// A null from the view becomes "". The title and the description both gate CanSendBug, so each
    /// refreshes it.
    /// </summary>
    public string BugTitle { get => _bugTitle; set { Set(ref _bugTitle, value ?? ""); SendBugCommand.Refresh(); Raise(nameof(CanSendBug)); } }
    public string BugWhat { get => _bugWhat; set { Set(ref _bugWhat, value ?? ""); SendBugCommand.Refresh(); Raise(nameof(CanSendBug)); } }
    public string BugSteps { get => _bugSteps; set => Set(ref _bugSteps, value ?? ""); }
    public bool BugAttach { get => _bugAttach; set => Set(ref _bugAttach, value); }

    /// <summary>
    /// Needs a title and a description of the minimum trimmed length, the form stage, and no
    /// picture still encoding.
    /// </summary>
    public bool CanSendBug => BugTitle.Trim().Length >= BugReport.TitleMin && BugWhat.Trim().Length >= BugReport.WhatMin
                              && ReportStage == ReportStage.Form && _picturesBusy == 0;

    // --- Pictures --------------------------------------------------------
    // Up to three per report.

    // The cap counts an addition still decoding, so two files landing together cannot push the
    // tray past three.
    public bool CanAddPicture => BugPictures.Count + _picturesBusy < ReportPictures.MaxCount;
    public bool HasBugPictures => BugPictures.Count > 0;
    public ObservableCollection<PictureThumb> BugPictures { get; } = [];

    private string _pictureNote = "";
    public string PictureNote { get => _pictureNote; private set { Set(ref _pictureNote, value); Raise(nameof(HasPictureNote)); } }
    public bool HasPictureNote => PictureNote.Length > 0;

    public bool BugFormShowing => BugOpen && ReportStage == ReportStage.Form;

    public string PasteHint => OperatingSystem.IsMacOS()
        ? "Up to three. Or copy a picture and press Cmd+V here."
        : "Up to three. Or copy a picture and press Ctrl+V here.";

    // Encoding goes to a background thread; sending stays closed until the picture is in the
    // tray, so a picture that is still coming is not left out of a report.
    public async Task AddPicture(byte[] data, string name)
    {
        if (!CanAddPicture)
        {
            PictureNote = "A report can carry up to three pictures.";
            return;
        }
        _picturesBusy++;
        Raise(nameof(CanAddPicture));
        Raise(nameof(CanSendBug));
        SendBugCommand.Refresh();
        try
        {
            // Encoding runs on the thread pool; a null result means the data was not a readable
            // picture.
            var picture = await Task.Run(() => ReportPictures.Encode(data, name));
            if (picture is null)
            {
                PictureNote = "That file is not a picture the launcher can read. Use PNG, JPEG or WebP.";
                return;
            }
            if (!_tray.TryAdd(picture))
            {
                PictureNote = "A report can carry up to three pictures.";
                return;
            }
            BugPictures.Add(new PictureThumb(picture, RemovePicture));
            PictureNote = "";
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            LauncherLog.Warn("Picture not added: " + error.GetType().Name);
            PictureNote = "That picture could not be added.";
        }
        finally
        {
            _picturesBusy--;
            Raise(nameof(CanAddPicture));
            Raise(nameof(CanSendBug));
            SendBugCommand.Refresh();
        }
    }

    /// <summary>
    /// The view reports pictures it turned away before encoding, with its own note.
    /// </summary>
    public void PictureRefused(string note) => PictureNote = note;

    /// <summary>
    /// Pictures can only be removed while the form is shown, not during or after a send.
    /// </summary>
    private void RemovePicture(PictureThumb thumb)
    {
        if (ReportStage != ReportStage.Form)
        {
            return;
        }
        _tray.Remove(thumb.Picture);
        BugPictures.Remove(thumb);
        PictureNote = "";
    }

    // The tray begins empty for every report and is cleared once the report is sent.
    private void ClearPictures()
    {
        // The tray and the thumbnails are cleared together, so they cannot disagree.
        _tray.Clear();
        BugPictures.Clear();
        PictureNote = "";
    }

    /// <summary>
    /// CrashPolicy decides the reading. The setter stores Always or Ask and saves only on a change.
    /// </summary>
    public bool CrashAlwaysSend
    {
        get => CrashPolicy.AlwaysSend(_settings);
        set
        {
            var mode = value ? CrashPolicy.Always : CrashPolicy.Ask;
            if (_settings.CrashReports == mode)
            {
                return;
            }
            _settings.CrashReports = mode;
            _settings.Save(_config.DataDir);
            Raise(nameof(CrashAlwaysSend));
        }
    }

    /// <summary>
    /// With the plain form already open it only closes the menus. Otherwise it replaces any crash
    /// heading and starts at the form, or at sign-in when signed out.
    /// </summary>
    private void OpenBug()
    {
        SettingsOpen = false;
        AccountMenuOpen = false;
        if (BugOpen && _reportCrashKind is null)
        {
            return; // already open with the form - don't clobber a sent/sending state
        }
        _reportCrashKind = null;
        ReportHeading = "REPORT A BUG";
        ReportNote = "";
        ReportStage = _session is null ? ReportStage.NeedSignIn : ReportStage.Form;
        BugOpen = true;
        Raise(nameof(CanSendBug));
        SendBugCommand.Refresh();
    }

    /// <summary>
    /// Does nothing while sending. After a sent bug report the form is emptied for the next one; a
    /// crash report or an unsent form keeps what was typed. The report in memory is dropped either
    /// way.
    /// </summary>
    private void CloseBug()
    {
        if (ReportStage == ReportStage.Sending)
        {
            return; // let the in-flight send finish and keep its state
        }
        if (ReportStage == ReportStage.Sent && _reportCrashKind is null)
        {
            BugTitle = "";
            BugWhat = "";
            BugSteps = "";
            BugAttach = true;
            ClearPictures();
        }
        BugOpen = false;
        _report = null;
        _reportZip = null;
        _reportCrashKind = null;
        ReportStage = ReportStage.Form;
    }

    /// <summary>
    /// Signed in with the overlay closed, any waiting crash reports go out quietly. With it open,
    /// signing out moves the form to sign-in, and signing in resumes a report that was waiting or
    /// shows the form again.
    /// </summary>
    private void ReportsAccountChanged()
    {
        Raise(nameof(CanSendBug));
        if (!BugOpen)
        {
            if (_session is not null)
            {
                _ = SendWaitingQuietly();
            }
            return;
        }
        if (_session is null && ReportStage == ReportStage.Form)
        {
            ReportStage = ReportStage.NeedSignIn;
        }
        else if (_session is not null && ReportStage == ReportStage.NeedSignIn)
        {
            if (_report is not null)
            {
                _ = SendReport();
            }
            else
            {
                ReportStage = ReportStage.Form;
            }
        }
        SendBugCommand.Refresh();
    }

    /// <summary>
    /// Builds the report from the form with the tray's pictures, optionally zips the logs off the
    /// UI thread, and hands it to SendReport. The zip is named with the local time, for example
    /// logs-20240101-120000.zip.
    /// </summary>
    private async Task SendBugForm()
    {
        if (!CanSendBug)
        {
            return;
        }
        ReportStage = ReportStage.Sending;
        ReportNote = "";
        var report = new BugReport(BugTitle, BugWhat, BugSteps,
            SelfUpdate.CurrentVersion, GameVersionHere(), Platforms.Current, "launcher")
            .WithPictures(_tray.Items);
        byte[]? zip = null;
        if (BugAttach)
        {
            // The launcher log and the game's recent log go with the report.
            var install = InstallDir;
            zip = await Task.Run(() => LogsZip(install));
            report = report.WithLogs($"logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip", zip);
        }
        _report = report;
        _reportZip = zip;
        _reportCrashKind = null; // ordinary bug report
        await SendReport();
    }

    /// <summary>
    /// Shared by bug and crash reports. It needs a report and a session. A successful crash send
    /// clears that kind from the inbox; a 401 drops the session and waits at sign-in with the
    /// report kept; any other API error shows the failure page.
    /// </summary>
    private async Task SendReport()
    {
        if (_report is null)
        {
            ReportStage = ReportStage.Form;
            return;
        }
        if (_session is null)
        {
            ReportStage = ReportStage.NeedSignIn;
            return;
        }
        ReportStage = ReportStage.Sending;
        ReportNote = "";
        try
        {
            // The site answers with the report's number, which the thank-you text shows.
            var id = await _api.SendBugAsync(_session.Token, _report);
            LauncherLog.Info($"Report {id} sent ({_report.Source}{(_reportCrashKind is null ? "" : ", crash")})");
            if (_reportCrashKind is not null)
            {
                _inbox.Clear(_reportCrashKind);
            }
            ReportThanks = $"Thank you. Your report is in, as number {id}. The team reads every one.";
            ReportStage = ReportStage.Sent;
        }
        catch (ApiException error)
        {
            LauncherLog.Warn($"Report not sent: {(int?)error.Status} {error.Code} {error.Message}");
            // An unauthorized answer means the session has expired, so it is cleared everywhere
            // and the page refreshes to SIGN IN.
            if (error.Status == System.Net.HttpStatusCode.Unauthorized)
            {
                // The session has expired: sign-in only, the report stays for after.
                _sessions.Clear();
                _session = null;
                RaiseAccount();
                ReportNote = error.Message;
                ReportStage = ReportStage.NeedSignIn;
                _ = Refresh();
                return;
            }
            // Anything else is shown on the page.
            ReportError = error.Message;
            ReportStage = ReportStage.Failed;
        }
    }

    /// <summary>
    /// A name for the view's save dialog, with the local time to the minute.
    /// </summary>
    public string SuggestedReportName => $"obdera-report-{DateTime.Now:yyyyMMdd-HHmm}.zip";

    /// <summary>
    /// Writes the current report and its log bundle to a file of the player's choice; a report
    /// already sent can still be saved.
    /// </summary>
    public void SaveReportTo(string path)
    {
        if (_report is null)
        {
            return;
        }
        try
        {
            ReportBundle.SaveCopy(path, _report, _reportZip);
            ReportNote = "Saved as " + Path.GetFileName(path) + ". You can send it to the team another way.";
            LauncherLog.Info("Report saved to a file");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ReportNote = "The report could not be saved there. Choose another folder.";
        }
    }

    /// <summary>
    /// The installed game's version, or "" when it is not installed or its state cannot be read.
    /// </summary>
    private string GameVersionHere()
    {
        try
        {
            return Installer.ReadState(InstallDir)?.Version ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Always includes the launcher's log, and the game's player log when one can be read; both
    /// entries are passed true.
    /// </summary>
    private static byte[] LogsZip(string installDir)
    {
        var files = new List<ReportFile> { new("launcher.log", LauncherLog.ReadAll(), true) };
        var player = GameLogs.ForThisComputer().PlayerLog(installDir);
        if (player != null && GameLogs.ReadShared(player) is { } recent)
        {
            files.Add(new ReportFile("Player.log", recent, true));
        }
        return ReportBundle.Zip(files);
    }

    // --- Crash reporting -------------------------------------------------

    private bool _crashPromptOpen;
    /// <summary>
    /// Title and detail of the crash prompt; _crashPromptKind records which stored crash it is
    /// about.
    /// </summary>
    private string _crashPromptTitle = "";
    private string _crashPromptKind = "game";
    private string _crashPromptDetail = "";
    /// <summary>
    /// Static so that every path reporting a launcher crash shares it; RecordLauncherCrash swaps it
    /// atomically.
    /// </summary>
    private static Exception? _recorded;

    /// <summary>
    /// Also raises AnyOverlay.
    /// </summary>
    public bool CrashPromptOpen { get => _crashPromptOpen; private set { Set(ref _crashPromptOpen, value); Raise(nameof(AnyOverlay)); } }
    public string CrashPromptTitle { get => _crashPromptTitle; private set => Set(ref _crashPromptTitle, value); }
    public string CrashPromptDetail { get => _crashPromptDetail; private set => Set(ref _crashPromptDetail, value); }

    /// <summary>
    /// Logs the run and records play stats. A clean exit, code 0, ends there. Any other code,
    /// including -1 for an unknown one, bundles the logs in the background and stores them in the
    /// inbox for an offer.
    /// </summary>
    private void GameExited(int code, DateTime startedUtc, string exeName, string installDir, string gameVersion)
    {
        var minutes = (DateTime.UtcNow - startedUtc).TotalMinutes;
        LauncherLog.Info($"Game {gameVersion} closed with code {code} after {minutes:0.0} min");
        RecordPlayStats(code, startedUtc, installDir, gameVersion);
        if (code == 0)
        {
            return;
        }
        // A crash or kill. Bundle the logs off the UI thread and stash them; the prompt appears on
        // the next focus (or now if the window is already in front). The game's own crash folder
        // (Windows) or Diagnostics report (macOS) is taken only if it was written at or after the
        // game started - never an old one left on disk.
        _ = Task.Run(async () =>
        {
            try
            {
                // Give the game a moment to finish writing its crash report.
                await Task.Delay(TimeSpan.FromSeconds(4));
                var gameLogs = GameLogs.ForThisComputer();
                var mine = new List<ReportFile>();
                var playerLog = gameLogs.PlayerLog(installDir);
                if (playerLog is not null && GameLogs.ReadShared(playerLog) is { } log)
                {
                    mine.Add(new ReportFile("Player.log", log, true));
                }
                // Crash files count from five seconds before the recorded start, so a report
                // written right at launch is not missed.
                var cutoff = startedUtc.AddSeconds(-5);
                var folder = gameLogs.NewestCrashFolder(installDir, cutoff);
                if (folder is not null)
                {
                    mine.AddRange(GameLogs.CrashFolderFiles(folder));
                }
                var diag = gameLogs.MacDiagnostic(exeName, cutoff);
                if (diag is not null && GameLogs.ReadShared(diag) is { } report)
                {
                    mine.Add(new ReportFile("crash/" + Path.GetFileName(diag), report, true));
                }
                // The launcher's log goes last, read after the wait.
                mine.Add(new ReportFile("launcher.log", LauncherLog.ReadAll(), true));
                var zip = ReportBundle.Zip(mine);
                // Stored with the exit code, the game and launcher versions and the minutes played
                // rounded to one decimal, for example 12.34 minutes as 12.3.
                _inbox.Save(
                    new PendingCrash
                    {
                        Kind = "game", ExitCode = code, GameVersion = gameVersion,
                        Version = SelfUpdate.CurrentVersion, Minutes = Math.Round(minutes, 1),
                    }, zip);
                Dispatcher.UIThread.Post(() =>
                {
                    _offered.Remove("game"); // a fresh crash may replace one already offered
                    if (_windowActive)
                    {
                        OfferCrash();
                    }
                });
            }
            catch (Exception error)
            {
                LauncherLog.Error("Could not keep the crash report", error);
            }
        });
    }

    /// <summary>
    /// From now on a new game crash waits for the next WindowActivated.
    /// </summary>
    public void WindowDeactivated() => _windowActive = false;

    // Offers a stashed report (launcher first, then the game's) when the launcher comes to the
    // front - or right away if that is already the case. Never over Settings or another overlay.
    private void OfferCrash()
    {
        // Not while the game runs, and never over the crash prompt, the bug overlay or Settings.
        if (Phase == Phase.Playing || CrashPromptOpen || BugOpen || SettingsOpen)
        {
            return;
        }
        // Launcher crashes come before game crashes, and each kind is offered at most once per
        // run. When the player always sends, the first stored kind starts a quiet send of both and
        // no prompt opens.
        foreach (var kind in new[] { "launcher", "game" })
        {
            if (_offered.Contains(kind) || _inbox.Load(kind) is null)
            {
                continue;
            }
            _offered.Add(kind);
            if (CrashPolicy.AlwaysSend(_settings))
            {
                // Already opted in: send without asking.
                _ = SendWaitingQuietly();
                return;
            }
            _crashPromptKind = kind;
            CrashPromptTitle = kind == "launcher"
                ? "The launcher closed unexpectedly last time."
                : "The game closed unexpectedly.";
            CrashPromptDetail = kind == "launcher"
                ? "It carries the launcher's log, with your home folder's name taken out. Nothing else on this computer is read."
                : "It carries the game's log and its crash files, with your home folder's name taken out. Nothing else on this computer is read.";
            AccountMenuOpen = false;
            CrashPromptOpen = true;
            return;
        }
    }

    /// <summary>
    /// Closes the prompt, applies the choice through CrashPolicy, and saves only for "always". A
    /// refusal clears the stored crash; a send rebuilds it and shows the bug overlay under a crash
    /// heading while it goes out.
    /// </summary>
    private void AnswerCrash(CrashChoice choice)
    {
        CrashPromptOpen = false;
        var kind = _crashPromptKind;
        var send = CrashPolicy.Apply(_settings, choice);
        if (choice == CrashChoice.AlwaysSendFromNow)
        {
            _settings.Save(_config.DataDir);
            Raise(nameof(CrashAlwaysSend));
        }
        if (!send)
        {
            _inbox.Clear(kind);
            LauncherLog.Info($"Crash report ({kind}) not sent, by choice");
            return;
        }
        if (CrashReportFor(kind) is not { } prepared)
        {
            return; // nothing stored to send (already cleared, or never written)
        }
        _report = prepared.Report;
        _reportZip = prepared.Zip;
        _reportCrashKind = kind;
        ReportHeading = "CRASH REPORT";
        ReportNote = "";
        BugOpen = true; // the overlay is the bug overlay, with its crash heading
        _ = SendReport();
    }

    // The stashed report rebuilt from its file, named and versioned right now.
    private (BugReport Report, byte[] Zip)? CrashReportFor(string kind)
    {
        // Nothing stored for the kind gives null, and the caller stops there.
        if (_inbox.Load(kind) is not { } pending)
        {
            return null;
        }
        // A crash stored without a bundle, as RecordLauncherCrash stores it, gets the launcher log
        // as it is now.
        var zip = _inbox.LoadZip(kind)
            ?? ReportBundle.Zip([new ReportFile("launcher.log", LauncherLog.ReadAll(), true)]);
        // Title and description come from the stored record. A stored game version wins over the
        // one installed now, and the source is "launcher" or "game".
        var report = new BugReport(pending.Title, pending.WhatHappened, "",
            SelfUpdate.CurrentVersion,
            pending.GameVersion.Length > 0 ? pending.GameVersion : GameVersionHere(),
            Platforms.Current, kind == "launcher" ? "launcher" : "game")
            .WithLogs($"crash-{kind}-{DateTime.Now:yyyyMMdd-HHmmss}.zip", zip);
        return (report, zip);
    }

    // Sends waiting crash reports without asking, when the player has chosen that; the launcher's
    // copy goes first, then the game's.
    private async Task SendWaitingQuietly()
    {
        // Only with a session, with always-send chosen, and with no quiet send already running.
        if (_session is null || !CrashPolicy.AlwaysSend(_settings) || _quietSending)
        {
            return;
        }
        _quietSending = true;
        try
        {
            foreach (var kind in new[] { "launcher", "game" })
            {
                // The stored files are read on the thread pool. The session is checked again after
                // that await, since a sign-out may have happened meanwhile.
                var prepared = await Task.Run(() => CrashReportFor(kind));
                if (prepared is not { } p || _session is null)
                {
                    continue;
                }
                try
                {
                    var id = await _api.SendBugAsync(_session.Token, p.Report);
                    // Only a successful send clears the stored copy; an API error keeps it for the
                    // next attempt.
                    _inbox.Clear(kind);
                    LauncherLog.Info($"Crash report {id} sent ({kind}, without asking)");
                }
                catch (ApiException error)
                {
                    // Stays stored for the next time.
                    LauncherLog.Warn($"Crash report ({kind}) not sent yet: " +
                        $"{(int?)error.Status} {error.Code}");
                }
            }
        }
        finally
        {
            _quietSending = false;
        }
    }

    // Called when the launcher itself hits an unhandled exception. The same exception is
    // recorded only once.
    public static void RecordLauncherCrash(string dataDir, Exception e)
    {
        // Interlocked.Exchange returns the previous value, so a second call with the same
        // exception object returns here, for example when two crash handlers report one failure.
        if (Interlocked.Exchange(ref _recorded, e) == e)
        {
            return;
        }
        LauncherLog.Error("The launcher stopped on an error", e);
        try
        {
            // Only the type name and message are kept, scrubbed of paths before they are stored.
            var detail = $"{e.GetType().Name}: {e.Message}";
            new CrashInbox(dataDir).Save(
                new PendingCrash
                {
                    Kind = "launcher",
                    Version = SelfUpdate.CurrentVersion,
                    Detail = PathScrub.Scrub(detail), // never write a path into the stashed report
                }, null);
        }
        catch (Exception)
        {
            // Best effort: a failure to stash must not mask the original crash being handled.
        }
    }

    /// <summary>
    /// An IProgress that calls its delegate on the reporting thread itself, unlike
    /// Progress&lt;T&gt;, which posts to a captured context. Download uses it to overwrite
    /// _progress without queueing a UI message for each report.
    /// </summary>
    private sealed class Latest : IProgress<InstallProgress>
    {
        private readonly Action<InstallProgress> _set;
        public Latest(Action<InstallProgress> set) => _set = set;
        public void Report(InstallProgress value) => _set(value);
    }
}
