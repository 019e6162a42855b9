/*
 * Holds the pictures attached in the bug dialog, in the order they were added, and refuses further
 * additions once ReportPictures.MaxCount is reached.
 */
using System.Collections.Generic;

namespace ObdeRa.Launcher.Core;

/// <summary>The bug dialog's up-to-<see cref="ReportPictures.MaxCount"/> picture tray.</summary>
public sealed class PictureTray
{
    private readonly List<ReportPicture> _items = new();

    public IReadOnlyList<ReportPicture> Items => _items;
    public bool IsFull => _items.Count >= ReportPictures.MaxCount;

    public bool TryAdd(ReportPicture picture)
    {
        // A full tray returns false instead of throwing, and the same picture can be added twice.
        if (IsFull) return false;
        _items.Add(picture);
        return true;
    }

    public bool Remove(ReportPicture picture) => _items.Remove(picture);
    public void Clear() => _items.Clear();
}
