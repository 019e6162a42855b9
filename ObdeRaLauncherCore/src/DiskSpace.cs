/*
 * Estimates the bytes an install still has to write and compares them with the free space on its
 * drive. Needed groups the plan's files by checksum, counts only the bytes not already in a
 * staging part file or the content store, charges full size for each duplicate, adds the archive,
 * then pads the total by Margin. Check pairs that estimate with a free-space reading from a
 * replaceable function that defaults to FreeOnDrive, which gives -1 when the space cannot be read.
 */
namespace ObdeRa.Launcher.Core;

/// <summary>How much room an install needs, and how much the drive has.</summary>
public static class DiskSpace
{
    /// <summary>Headroom added on top of the bytes an install will write.</summary>
    public const double Margin = 0.1;

    public static long Needed(InstallPlan plan)
    {
        var staging = Installer.StagingDir(plan.InstallDir);
        long bytes = 0L;
        // One fetch serves every entry with the same hash, but each copy still takes disk space.
        foreach (var same in plan.ToFetch.GroupBy(f => f.Sha256))
        {
            var file = same.First();
            long have = 0L;
            try
            {
                var part = Path.Combine(staging, file.Sha256 + ".part");
                if (File.Exists(part))
                {
                    have = new FileInfo(part).Length;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }

            // A stored copy makes the whole file present, whatever the part file held.
            if (ContentStore.Has(plan.InstallDir, file.Sha256, file.Size))
            {
                have = file.Size;
            }

            // Max keeps an oversized part file from subtracting space.
            bytes += Math.Max(0L, file.Size - have);
            // Three 100-byte entries sharing a hash, none present: 100 + 2 × 100 = 300.
            bytes += file.Size * (same.Count() - 1);
        }

        // The archive counts only while there is still something to fetch.
        if (plan.Archive && plan.ToFetch.Count > 0)
        {
            bytes += plan.Build.Size;
        }

        // 1000 bytes becomes ceil(1100.0) = 1100; zero stays zero.
        return bytes == 0L ? 0L : (long)Math.Ceiling(bytes * (1 + Margin));
    }

    public static SpaceCheck Check(InstallPlan plan, Func<string, long>? free = null) =>
        new(Needed(plan), (free ?? FreeOnDrive)(plan.InstallDir));

    /// <summary>Free bytes on the drive holding <paramref name="folder"/>, or -1 when that cannot be told.</summary>
    public static long FreeOnDrive(string folder)
    {
        try
        {
            var dir = Path.GetFullPath(folder);
            // The install folder may not exist yet, so walk up to the nearest ancestor that does.
            while (!Directory.Exists(dir))
            {
                var parent = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(parent) || parent == dir)
                {
                    return -1L;
                }
                dir = parent;
            }

            return new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(dir)! : dir).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return -1L;
        }
    }

    /// <summary>
    /// Non-zero sizes under 1 GiB show in MB, so 524288000 gives "500 MB"; zero shows "0.0 GB".
    /// </summary>
    public static string Gb(long bytes) =>
        bytes < 1024L * 1024 * 1024 && bytes != 0L
            ? $"{bytes / (1024.0 * 1024):0} MB"
            : $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
}
