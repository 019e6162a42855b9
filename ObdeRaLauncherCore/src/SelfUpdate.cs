using System.Diagnostics;
using System.IO.Compression;
using System.IO.Enumeration;
using System.Reflection;
using System.Text.Json;

namespace ObdeRa.Launcher.Core;

/// <summary>
/// The launcher replacing itself. A newer release is staged in the data folder (update/app, then
/// update/pending.json naming its version); the next start puts it in place of the running
/// launcher's folder before any window opens, and starts it.
/// </summary>
public sealed class SelfUpdate(HttpClient http, Uri origin)
{
    /// <summary>The launcher's version, as its build stamped it.</summary>
    public static string CurrentVersion { get; } =
        (typeof(SelfUpdate).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "0.0.0").Split('+')[0];

    /// <summary>
    /// True when this launcher runs as its own program (not through the dotnet host) from a folder
    /// it may write to.
    /// </summary>
    public static bool CanSelfUpdate => Can.Value;

    private static readonly Lazy<bool> Can = new(() =>
    {
        if (Environment.ProcessPath is not { } exe || Path.GetFileNameWithoutExtension(exe) == "dotnet") return false;
        try
        {
            var probe = Path.Combine(AppContext.BaseDirectory, ".obdera-write-" + Environment.ProcessId);
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    });

    private static string Dir => Path.Combine(AppPaths.DataDir, "update");
    private static string StagedApp => Path.Combine(Dir, "app");
    private static string PendingPath => Path.Combine(Dir, "pending.json");

    /// <summary>
    /// Stages <paramref name="release"/>: file by file through <see cref="BundleDelta"/> when it
    /// lists its files, else its one archive. The pending note is written last, so a half-staged
    /// launcher is never applied.
    /// </summary>
    public async Task DownloadAsync(LauncherRelease release, Action<LauncherProgress>? progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Dir);
        File.Delete(PendingPath);
        var parts = Path.Combine(Dir, "parts");
        LauncherLog.Info($"Staging launcher {release.Version}");
        if (release.Files is not null)
        {
            var plan = await BundleDelta.BuildAsync(http, origin, release, AppContext.BaseDirectory, StagedApp, parts,
                Path.Combine(Dir, "hashes.json"), progress, 4, ct).ConfigureAwait(false);
            LauncherLog.Info($"Launcher {release.Version}: {plan.Copy.Count} files kept, {plan.Downloads.Count} fetched");
        }
        else
        {
            var part = Path.Combine(parts, release.Sha256 + ".part");
            long done = 0;
            progress?.Invoke(new LauncherProgress(1, release.Size, 0));
            await Installer.WithRetries(() => new Downloader(http).DownloadAsync(ContentAddress.Resolve(origin, release.Url),
                part, release.Size, release.Sha256,
                n => progress?.Invoke(new LauncherProgress(1, release.Size, Interlocked.Add(ref done, n))), ct), ct)
                .ConfigureAwait(false);
            if (Directory.Exists(StagedApp)) Directory.Delete(StagedApp, recursive: true);
            ZipFile.ExtractToDirectory(part, StagedApp);
            Directory.Delete(parts, recursive: true);
        }
        AppPaths.WriteAtomic(PendingPath, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string> { ["version"] = release.Version }));
        LauncherLog.Info($"Launcher {release.Version} staged");
    }

    /// <summary>
    /// Puts a staged, newer launcher in place of this one and starts it. True when it did, and this
    /// process should end without opening anything.
    /// </summary>
    public static bool ApplyPendingAtStart(string[] args)
    {
        var app = AppContext.BaseDirectory;
        // What the last apply moved aside is no longer running.
        try
        {
            foreach (var old in Entries(app, "*.old")) File.Delete(old);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        string? version;
        try
        {
            if (!File.Exists(PendingPath)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(PendingPath));
            version = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            version = null;
        }

        LauncherLog.Init(AppPaths.DataDir);
        if (version is null || Versions.Compare(version, CurrentVersion) <= 0 || !Directory.Exists(StagedApp))
        {
            // Already running it, or nothing usable staged: the note goes.
            LauncherLog.Info($"Staged launcher {version ?? "(unreadable)"} dropped; this is {CurrentVersion}");
            try { Directory.Delete(Dir, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return false;
        }
        if (!CanSelfUpdate)
        {
            LauncherLog.Warn($"Launcher {version} is staged, but this launcher cannot replace itself");
            return false;
        }

        LauncherLog.Info($"Applying launcher {version} over {CurrentVersion} in {app}");
        var moved = new List<(string From, string To)>();
        try
        {
            foreach (var staged in Entries(StagedApp, "*"))
            {
                var dest = Path.Combine(app, Path.GetRelativePath(StagedApp, staged));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // A running program's file can be renamed, not overwritten.
                if (File.Exists(dest) || new FileInfo(dest).LinkTarget != null)
                {
                    Rename(dest, dest + ".old");
                    moved.Add((dest + ".old", dest));
                }
                Rename(staged, dest);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Error("The staged launcher could not be put in place; keeping this one", e);
            foreach (var (from, to) in moved) try { Rename(from, to); } catch (IOException) { }
            return false;
        }
        try { Directory.Delete(Dir, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        LauncherLog.Info($"Launcher {version} in place; starting it");
        Start(args);
        return true;
    }

    /// <summary>
    /// The files and links under <paramref name="dir"/> that match <paramref name="pattern"/>. A
    /// link to a folder is one entry and is not gone through, so the files it leads to are listed
    /// once, where they are.
    /// </summary>
    private static IEnumerable<string> Entries(string dir, string pattern) =>
        new FileSystemEnumerable<string>(dir, (ref FileSystemEntry e) => e.ToFullPath(),
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None })
        {
            ShouldIncludePredicate = (ref FileSystemEntry e) =>
                (!e.IsDirectory || e.Attributes.HasFlag(FileAttributes.ReparsePoint)) && FileSystemName.MatchesSimpleExpression(pattern, e.FileName),
            ShouldRecursePredicate = (ref FileSystemEntry e) => !e.Attributes.HasFlag(FileAttributes.ReparsePoint),
        };

    /// <summary>Renames a file or a link; a link to a folder moves as the link (File.Move takes files only).</summary>
    private static void Rename(string from, string to)
    {
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to, overwrite: true);
    }

    /// <summary>Starts this launcher's program again with <paramref name="args"/>; the new start applies what is staged.</summary>
    public static void Start(IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Process.Start(psi);
    }
}
