using System.IO.Compression;

namespace ObdeRa.Launcher.Core;

/// <summary>Packs reports into an archive, and keeps the archive under a
/// size limit.</summary>
public static class ReportBundle
{
    public const int MaxBytes = 2_000_000;

    private const int TextFloor = 256 * 1024;

    public static bool IsTextName(string name) =>
        Path.GetExtension(name).ToLowerInvariant() is ".log" or ".txt" or ".xml" or ".ips" or ".ini" or ".cfg" or ".json" or ".crash" or "";

    /// <summary>Trims text files from their start, keeping the newest end, until
    /// the archive fits the limit. Large text files are cut down to a floor first,
    /// then binary files are dropped, and only then is text cut below the floor.</summary>
    public static byte[] Zip(IEnumerable<ReportFile> files, int maxBytes = MaxBytes, string? home = null)
    {
        // Scrubbing is done once, up front, so every retry below measures and cuts bytes that have
        // already been scrubbed.
        List<ReportFile> items = [.. files.Select(f => f with
        {
            Data = f.Text
                ? System.Text.Encoding.UTF8.GetBytes(PathScrub.Scrub(System.Text.Encoding.UTF8.GetString(f.Data), home))
                : PathScrub.MaskBinary(f.Data, home),
        })];

        // Each pass cuts or drops one file. The 200-pass cap bounds the work. If the archive still
        // does not fit after that, an archive with no entries is returned.
        for (int attempt = 0; attempt < 200; attempt++)
        {
            byte[] zip = Build(items);
            if (zip.Length <= maxBytes) return zip;
            // Example: a 4,000,000-byte archive with a 2,000,000 limit gives fit 0.5, so the file
            // is cut to 47.5% of its size. When fit is near 1, the 0.9 cap still cuts at least 10%
            // each pass.
            double fit = (double)maxBytes / zip.Length;
            var textBig = items.Where(i => i.Text && i.Data.Length > TextFloor).MaxBy(i => i.Data.Length);
            var binBig = items.Where(i => !i.Text).MaxBy(i => i.Data.Length);
            var textAny = items.Where(i => i.Text && i.Data.Length > 0).MaxBy(i => i.Data.Length);
            // Priority: text over the floor is cut down to the floor, then binaries are dropped
            // whole, and only then is text cut below the floor.
            if (textBig != null) Shrink(items, textBig, Math.Max(TextFloor, (int)(textBig.Data.Length * Math.Min(0.9, fit * 0.95))));
            else if (binBig != null) items.Remove(binBig);
            else if (textAny != null) Shrink(items, textAny, (int)(textAny.Data.Length * Math.Min(0.9, fit * 0.95)));
            else return zip;  // nothing left that can make it smaller
        }
        return Build([]);
    }

    private static void Shrink(List<ReportFile> items, ReportFile f, int to)
    {
        int i = items.IndexOf(f);
        byte[] trimmed = LogTrim.KeepEnd(f.Data, to);
        // Halving guarantees progress when KeepEnd cuts nothing. A one-byte file becomes empty,
        // which then removes it from the textAny candidates.
        if (trimmed.Length >= f.Data.Length)          // nothing was cut: cut it in half
            trimmed = f.Data.Length > 1 ? LogTrim.KeepEnd(f.Data, f.Data.Length / 2) : [];
        items[i] = f with { Data = trimmed };
    }

    private static byte[] Build(IReadOnlyList<ReportFile> items)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable. Disposing the archive writes its directory, so ToArray must
        // run after this block closes.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var f in items)
            {
                using var stream = zip.CreateEntry(f.Name, CompressionLevel.SmallestSize).Open();
                stream.Write(f.Data);
            }
        return ms.ToArray();
    }

    public static List<ReportFile> Read(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        return archive.Entries.Select(e =>
        {
            using var s = e.Open(); using var m = new MemoryStream();
            s.CopyTo(m);
            // The archive does not store the Text flag, so it is worked out again from the name. A
            // name with no extension counts as text.
            return new ReportFile(e.FullName, m.ToArray(), IsTextName(e.FullName));
        }).ToList();
    }

    /// <summary>The copy of a report kept on disk when sending fails.</summary>
    public static void SaveCopy(string path, BugReport report, byte[]? logsZip)
    {
        string text = new System.Text.StringBuilder()
            .Append("Title: ").AppendLine(report.Title)
            .Append("From: ").AppendLine(report.Source)
            .Append("Launcher: ").AppendLine(report.Version)
            .Append("Game: ").AppendLine(report.GameVersion.Length > 0 ? report.GameVersion : "not installed")
            .Append("Platform: ").AppendLine(report.Platform).AppendLine()
            .AppendLine("What happened:").AppendLine(report.WhatHappened).AppendLine()
            .AppendLine("Steps:").AppendLine(report.Steps).ToString();

        // Scrub what goes in, so the saved copy does not carry the PC's user name.
        List<ReportFile> files =
        [
            new ReportFile("report.txt", System.Text.Encoding.UTF8.GetBytes(PathScrub.Scrub(text)), true),
        ];
        if (logsZip != null) files.AddRange(Read(logsZip));
        // The 1-based index keeps entry names distinct even when two pictures share a name.
        foreach ((var image, int i) in (report.Pictures ?? []).Select((p, i) => (p, i)))
            files.Add(new ReportFile($"pictures/{i + 1}-{image.Name}", image.Data, false));

        File.WriteAllBytes(path, Build(files));
    }
}
