/*
 * Shows a news item with its title, tag, formatted dates and artwork. The artwork starts as a
 * bundled fallback picture chosen by index. LoadImageAsync gets the image bytes from a disk cache
 * or the network, keeps them, and decodes a 960-wide thumbnail. LoadLargeAsync reuses those bytes,
 * fetching them first if needed, to decode a 1640-wide copy. Bitmap updates are posted to the UI
 * thread.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher.ViewModels;

public sealed class NewsCard : Observable
{
    private Bitmap? _image;
    private Bitmap? _large;
    private byte[]? _bytes;
    private static readonly string[] Fallbacks = ["bg_lane.jpg", "bg_river.jpg", "bg_sect.jpg", "bg_tree.jpg"];

    public NewsCard(NewsItem item, int index)
    {
        Item = item;
        // The index cycles through the four fallbacks, e.g. index 5 gives 5 % 4 = 1, so
        // bg_river.jpg.
        _image = Local(Fallbacks[index % Fallbacks.Length]);
    }

    public NewsItem Item { get; }
    public string Title => Item.Title;
    public string Summary => Item.Summary ?? "";
    /// <summary>
    /// Only the first tag is shown; a null or empty tag list gives NEWS.
    /// </summary>
    public string Tag => (Item.Tags?.FirstOrDefault() ?? "news").ToUpperInvariant();
    /// <summary>
    /// This accepts a bare date or a UTC timestamp and shows it as day, full month name, year in
    /// upper case; unparsable text is shown as stored.
    /// </summary>
    public string Date => DateTime.TryParseExact(Item.Published, ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ssZ"],
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
        ? d.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant() : Item.Published ?? "";
    public string ShortDate => DateTime.TryParseExact(Item.Published, ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ssZ"],
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
        ? d.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant() : Item.Published ?? "";
    public Bitmap? Image { get => _image; private set => Set(ref _image, value); }
    /// <summary>The large decode the featured slot shows. Falls back to the thumb
    /// image until it arrives.</summary>
    public Bitmap? Large { get => _large ?? _image; private set => Set(ref _large, value); }

    public static Bitmap Local(string name)
        => new(AssetLoader.Open(new Uri($"avares://ObdeRaLauncher/Assets/Art/{name}")));

    public async Task LoadLargeAsync(HttpClient http, Uri origin, string cacheDir, CancellationToken ct = default)
    {
        // A large decode already exists, so Large no longer falls back to the thumbnail.
        if (_large is not null) return;
        if (_bytes is null) await LoadImageAsync(http, origin, cacheDir, ct);
        // There are still no bytes because the item has no image, the fetch failed, or the
        // download was too big.
        if (_bytes is null) return;
        var bytes = _bytes;
        var big = await Task.Run(() =>
        {
            using var ms = new MemoryStream(bytes);
            return Bitmap.DecodeToWidth(ms, 1640);
        }, ct);
        Dispatcher.UIThread.Post(() => Large = big);
    }

    public async Task LoadImageAsync(HttpClient http, Uri origin, string cacheDir, CancellationToken ct = default)
    {
        // Repeat calls after a successful load do nothing.
        if (string.IsNullOrEmpty(Item.Image) || _bytes is not null) return;
        try
        {
            var uri = ContentAddress.Resolve(origin, Item.Image);
            Directory.CreateDirectory(cacheDir);
            // The file name is the first 24 characters of the Pkce.Base64Url form of the resolved
            // URI's SHA-256, so each address maps to one file.
            var cache = Path.Combine(cacheDir,
                Pkce.Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(uri.ToString()))) [..24]);
            byte[] bytes;
            // Cached copies written in the last three days are reused; older or missing ones are
            // downloaded again.
            if (File.Exists(cache) && File.GetLastWriteTimeUtc(cache) > DateTime.UtcNow.AddDays(-3))
                bytes = await File.ReadAllBytesAsync(cache, ct);
            else
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // This adds a 20-second limit on top of the caller's token.
                cts.CancelAfter(TimeSpan.FromSeconds(20));
                bytes = await http.GetByteArrayAsync(uri, cts.Token);
                // Bodies over 8 MiB are neither cached nor shown.
                if (bytes.Length > 8 * 1024 * 1024) return;
                await File.WriteAllBytesAsync(cache, bytes, ct);
            }
            _bytes = bytes;
            using var ms = new MemoryStream(bytes);
            var bmp = Bitmap.DecodeToWidth(ms, 960);
            // Large is raised as well because its getter returns Image until a large decode
            // arrives.
            Dispatcher.UIThread.Post(() => { Image = bmp; Raise(nameof(Large)); });
        }
        catch (Exception e) when (e is not OperationCanceledException || ct.IsCancellationRequested == false)
        {
            // Artwork is decorative; a failed or timed-out fetch keeps the current image.
        }
    }
}
