namespace ObdeRa.Launcher.Core;

/// <summary>How far an uninstall has got, in files.</summary>
public sealed record UninstallProgress(int Done, int Total);

/// <summary>What an uninstall did: files removed, files already gone, and files that would not go.</summary>
public sealed record UninstallResult(int Removed, int Missing, int Failed);

/// <summary>Takes the game off the disk: only the files the install state records, never the player's own.</summary>
public static class Uninstaller
{
    public static UninstallResult Run(string installDir, IProgress<UninstallProgress>? progress)
    {
        var state = Installer.ReadState(installDir);
        var files = state?.Files.Keys.ToList() ?? [];
        int removed = 0, missing = 0, failed = 0;
        var folders = new HashSet<string>(StringComparer.Ordinal);
        progress?.Report(new UninstallProgress(0, files.Count));
        for (int i = 0; i < files.Count; i++)
        {
            try
            {
                var path = Installer.Target(installDir, files[i]);
                folders.Add(Path.GetDirectoryName(path)!);
                if (File.Exists(path))
                {
                    File.Delete(path);
                    removed++;
                }
                else
                {
                    missing++;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
            {
                failed++;
            }
            progress?.Report(new UninstallProgress(i + 1, files.Count));
        }

        // The install's own state (and the store beside it) goes only once every file has, so a
        // second try still knows what to remove.
        if (failed == 0)
        {
            try { Directory.Delete(Path.Combine(installDir, Installer.StateFolder), recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        // Deepest first, each folder and then its parents up to the install folder, while empty.
        var root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var folder in folders.OrderByDescending(f => f.Length).Append(root))
        {
            for (var dir = folder; dir is not null && dir.Length >= root.Length; dir = Path.GetDirectoryName(dir))
            {
                try
                {
                    if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir).Any()) break;
                    Directory.Delete(dir);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { break; }
            }
        }
        return new UninstallResult(removed, missing, failed);
    }
}
