using System.Text.Json;

namespace ObdeRa.Launcher.Core;

public sealed record PlatformBuild(
    string Url,
    long Size,
    string Sha256,
    IReadOnlyList<GameFile> Files,
    string BaseUrl,
    LaunchSpec Launch);

public sealed record LauncherRelease(
    string Version,
    string Url,
    long Size,
    string Sha256)
{
    public IReadOnlyList<BundleFile> Files      { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null when no links are set, so callers can enumerate
    /// it without a null check.
    /// </summary>
    public IReadOnlyList<BundleLink> Links      { get; init; } = []; // Linux symlinks
    public string                    BaseUrl    { get; init; }
}

public sealed record BundleFile(string Path, long Size, string Sha256, int Mode);

public sealed record BundleLink(string Path, string Target);

public sealed record GameManifest(
    string Game,
    string Channel,
    string Version,
    string MinLauncher,
    string Published,
    string NotesUrl,
    IReadOnlyDictionary<string, PlatformBuild> Platforms,
    LauncherRelease Launcher,
    string Signature)
{
    /// <summary>
    /// Per-RID entries win. Only "windows-x64" falls back to the single legacy Launcher, so any
    /// other platform missing from Launchers gets null.
    /// </summary>
    public LauncherRelease? LauncherFor(string platform) =>
        Launchers.TryGetValue(platform, out var rel) ? rel
            : platform == "windows-x64" ? Launcher : null;

    /// Launcher per RID. Filled in at parse from `launchers{}` or the legacy
    /// single `launcher` key (Windows), so LauncherFor("windows-x64") works
    /// for old clients too. Peer sub-objects, not a shared record hierarchy.
    public IReadOnlyDictionary<string, LauncherRelease> Launchers { get; init; }
        = new Dictionary<string, LauncherRelease>();

    /// Optional teaser for the version after this one.
    public UpcomingBuild? Next { get; init; }
}
