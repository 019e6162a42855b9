using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using ObdeRa.Launcher.ViewModels;
using System.Collections.Generic;
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher;

public partial class MainWindow : Window
{
    // Items panel: a vertical stack with a little room between the entries.
    private static readonly FuncTemplate<Panel?> SpacedItemsPanel =
        new(() => new StackPanel { Spacing = 7 });

    /// <summary>The clipboard's picture formats, by the names each platform gives them.</summary>
    private static readonly string[] PictureFormats = ["image/png", "PNG", "public.png", "image/jpeg", "public.jpeg"];

    /// <summary>A picked or pasted picture file into the report; one that cannot be read is refused with a note.</summary>
    private async Task AddPictureFile(IStorageFile file)
    {
        byte[] bytes;
        try
        {
            await using var stream = await file.OpenReadAsync();
            using var copy = new System.IO.MemoryStream();
            await stream.CopyToAsync(copy);
            bytes = copy.ToArray();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _vm.PictureRefused("That file could not be read.");
            return;
        }
        await _vm.AddPicture(bytes, file.Name);
    }

    /// <summary>Ctrl+V in the report sheet: add a clipboard picture, or — if there is none —
    /// let the focused text box paste its text.</summary>
    private async Task TryPastePicture(TextBox? focused)
    {
        try
        {
            var clipboard = Clipboard;
            if (clipboard is null) return;

            // A null format list counts as empty, so every check below fails and the text box
            // pastes.
            var formats = await clipboard.GetFormatsAsync() ?? Array.Empty<string>();

            // A copied image file: take it as a picture.
            if (formats.Contains(DataFormats.Files))
            {
                var files = await clipboard.GetDataAsync(DataFormats.Files) as System.Collections.Generic.IEnumerable<IStorageItem>;
                // Matches by extension without the dot and lowercased, so "Shot.PNG" is checked as
                // "png".
                var imgs = files?.OfType<IStorageFile>()
                                .Where(f => ReportPictures.Extensions.Contains(
                                    System.IO.Path.GetExtension(f.Name).TrimStart('.').ToLowerInvariant()))
                                .ToList();
                // Files with no image among them fall through to the image-data formats.
                if (imgs is { Count: > 0 })
                {
                    foreach (var img in imgs) await AddPictureFile(img);
                    return;
                }
            }

            // Native image data first.
            foreach (var format in PictureFormats.Where(f => formats.Contains(f)))
            {
                if (await clipboard.GetDataAsync(format) is byte[] bytes && bytes.Length > 0)
                {
                    await _vm.AddPicture(bytes, "pasted");
                    return;
                }
            }

            // Then DIBs, converted by hand.
            foreach (var format in formats.Where(f => f is "DeviceIndependentBitmap"
                                                          or "CF_DIB" or "Unknown_Format_8" or "Format17"))
            {
                // Empty or non-byte data skips to the next DIB format.
                if (await clipboard.GetDataAsync(format) is not byte[] dib || dib.Length == 0) continue;
                var bmp = ReportPictures.BmpFromDib(dib);
                // Null means the conversion failed; the next DIB format is tried.
                if (bmp is null) continue;
                await _vm.AddPicture(bmp, "pasted");
                return;
            }

            // No picture on the clipboard → let the text box paste its text.
            focused?.Paste();
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("Paste into the report failed: " + ex.GetType().Name);
            // Any failure still falls back to a text paste; only the exception type is logged.
            focused?.Paste();
        }
    }
}
