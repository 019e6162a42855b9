using System.Security.Cryptography;

namespace ObdeRa.Launcher.Core;

/// The shared content-address store: one copy of every file, anywhere.
/// It lives beside every standard install as a HIDDEN child of the wrapper directory — standard
/// installs are self-contained, so the wrapper holds nothing else, and a dot-directory is invisible
/// to the player. Every install into one wrapper shares it; the custom single-directory layout
/// has no wrapper and no store, so it just copies as before.
/// Reads trust the NAME only while the size agrees — a size mismatch can only mean truncation.
/// Claiming re-hashes nothing either.
public static class ContentStore
{
    /// The store of the install's wrapper.
    public static string Dir(string installDir) => Path.Combine(installDir, Installer.StateFolder, "store");

    /// Path never escapes the store — the name is validated first, so a manifest cannot ship "../".
    public static string PathOf(string installDir, string sha256)
    {
        // Called only to validate the name; its result is discarded, so the store path is built
        // from the checked name alone.
        _ = ContentAddress.RelativePath(sha256);
        return Path.Combine(Dir(installDir), sha256);
    }

    public static bool Has(string installDir, string sha256, long size)
    {
        try
        {
            var p = PathOf(installDir, sha256);
            // A file of the wrong size counts as absent, so a truncated copy is fetched again
            // instead of used.
            return File.Exists(p) && new FileInfo(p).Length == size;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException) { return false; }
    }

    /// A move, not a copy, and not a copy dressed as one: standard installs are self-contained
    /// and the wrapper just filled its disk downloading what was already here.
    ///
    /// The move overwrites whatever may already sit at the staging destination.
    public static int Claim(InstallPlan plan)
    {
        // No store directory means nothing to claim, and the staging directory is not created.
        if (!Directory.Exists(Dir(plan.InstallDir))) return 0;      // custom layout, or a first install
        var dest = Installer.StagingDir(plan.InstallDir);
        int claimed = 0;
        // Duplicates of one content share a single store file, so only the first of each group can
        // be moved.
        foreach (var g in plan.ToFetch.GroupBy(f => f.Sha256))      // one move per distinct name
        {
            var f = g.First();          // sizes agree by construction: the NAME identifies the content
            if (!Has(plan.InstallDir, f.Sha256, f.Size)) continue;  // invalid or not here: the fetch covers it
            try
            {
                Directory.CreateDirectory(dest);
                // The claimed file lands in staging as "<sha256>.part", replacing any earlier
                // partial file of that name.
                File.Move(PathOf(plan.InstallDir, f.Sha256), Path.Combine(dest, f.Sha256 + ".part"), overwrite: true);
                claimed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* stays */ }
        }
        return claimed;
    }

    /// The prune: everything under the store that is not named by `keep`
    /// — a `.part` counts under its content's name — is deleted.
    /// An entry that cannot be deleted is KEPT: an inaccessible file proves nothing about being
    /// unwanted.
    public static void Prune(string installDir, IEnumerable<string> keep)
    {
        var dir = Dir(installDir);
        if (!Directory.Exists(dir)) return;
        var wanted = keep.ToHashSet(StringComparer.Ordinal);
        foreach (var entry in Directory.EnumerateFiles(dir))
        {
            var name = Path.GetFileName(entry);
            // "abc.part" counts as "abc", so a partial download of kept content survives and can
            // resume.
            var content = name.EndsWith(".part", StringComparison.Ordinal) ? name[..^5] : name;
            if (wanted.Contains(content)) continue;
            // Only top-level files are enumerated; subdirectories are neither checked nor removed.
            try { File.Delete(entry); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* next activation prunes it */ }
        }
        try
        {
            // The store directory goes only when empty; the ".obdera" directory above it is left
            // in place.
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* next activation */ }
    }

    /// Empties the store: nothing is kept.
    public static void Clear(string installDir) => Prune(installDir, []);
}
