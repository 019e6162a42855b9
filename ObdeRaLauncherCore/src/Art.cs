using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ObdeRa.Launcher.Core;

/// <summary>
/// The site's launcher art document: a hero image plus an optional title, version, link and
/// update stamp. <c>link</c> may be site-relative (<c>/news/&lt;slug&gt;</c>); absolute links
/// are accepted only as <see cref="NewsBlocks.SafeLink"/> allows.
/// </summary>
public sealed record LauncherArt(
    [property: JsonPropertyName("image")] string Image,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("link")] string? Link,
    [property: JsonPropertyName("updated")] string? Updated) {

    public const int MaxTitle = 120;
    /// <summary>
    /// One lower-case letter or digit, then up to 80 more letters, digits or hyphens: 1–81
    /// characters.
    /// </summary>
    private static readonly Regex Slug = new("^[a-z0-9][a-z0-9-]{0,80}$", RegexOptions.CultureInvariant);

    /// <summary>From the body of an art response, or null when the body is not a plausible art
    /// document.</summary>
    public static LauncherArt? Parse(string json, Uri origin) {
        try {
            using var doc = JsonDocument.Parse(json);
            // An array or string root yields null rather than throwing.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            string? image = Str(doc.RootElement, "image");
            if (string.IsNullOrWhiteSpace(image)) return null;

            Uri img;
            // An image address that Resolve rejects means no art, not an error.
            try { img = ContentAddress.Resolve(origin, image.Trim()); }
            catch (FormatException) { return null; }

            // An empty cleaned title or version is stored as null.
            string title = SiteStatus.Clean(Str(doc.RootElement, "title"), MaxTitle);
            string version = SiteStatus.Clean(Str(doc.RootElement, "version"), 40);
            return new LauncherArt(
                img.ToString(),
                title.Length > 0 ? title : null,
                version.Length > 0 ? version : null,
                LinkOf(Str(doc.RootElement, "link"), origin),
                Str(doc.RootElement, "updated"));
        } catch (JsonException) { return null; }
    }

    /// <summary>A site-relative link resolved to an absolute URL against the origin; anything else
    /// must pass <see cref="NewsBlocks.SafeLink"/>.</summary>
    private static string? LinkOf(string? link, Uri origin) {
        if (string.IsNullOrWhiteSpace(link)) return null;
        link = link.Trim();
        // "//host/…" names another host, so it is treated as absolute, not site-relative.
        if (link.StartsWith('/') && !link.StartsWith("//"))
            return new Uri(origin, link).ToString(); // /news/<slug>
        return NewsBlocks.SafeLink(link); // absolute link: only on hosts we trust
    }

    /// <summary>The slug an art link names when it is exactly an <c>/updates/&lt;slug&gt;</c> or
    /// <c>/news/&lt;slug&gt;</c> path on the origin's host and port, or null.</summary>
    public static string? NewsSlug(string? link, Uri origin) {
        if (link is null || !Uri.TryCreate(link, UriKind.Absolute, out Uri? u)) return null;
        // The port must match too, so the same host on a different port is rejected.
        if (!string.Equals(u.Host, origin.Host, StringComparison.OrdinalIgnoreCase) || u.Port != origin.Port) return null;
        // The trim accepts a trailing slash ("/news/x/"), but "/news" and "/news/a/b" are
        // rejected.
        string[] seg = u.AbsolutePath.Trim('/').Split('/');
        if (seg.Length != 2) return null;
        return seg[0] is "updates" or "news" && Slug.IsMatch(seg[1]) ? seg[1] : null;
    }

    /// <summary>True when there is nothing new to show: the same picture and the same update stamp.</summary>
    public bool SameAs(LauncherArt? other) =>
        other is not null && other.Image == Image && other.Updated == Updated;

    private static string? Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>
/// The last art the launcher fetched, and where its image sits on disk. Two kinds of file: the
/// <c>art.json</c> document and one content-named image file in the given folder.
/// </summary>
public sealed class ArtCache {
    /// <summary>Largest artwork size accepted, in bytes (16 MiB).</summary>
    public const long MaxImageBytes = 16 * 1024 * 1024;

    private string folder;
    public ArtCache(string folder) => this.folder = folder;

    private string JsonPath => Path.Combine(folder, "art.json");

    /// <summary>Content-addressed file name: a new picture never overwrites the bytes of an older one.</summary>
    public static string ImageName(string imageUrl) =>
        "art-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(imageUrl)))[..24].ToLowerInvariant();

    /// <summary>The cached art and a path to its image, or null. A cached picture that is missing
    /// is reported absent, so the UI treats it as no art at all.</summary>
    public (LauncherArt Art, string ImagePath)? Load() {
        try {
            if (!File.Exists(JsonPath)) return null;
            LauncherArt? art = JsonSerializer.Deserialize<LauncherArt>(File.ReadAllText(JsonPath));
            if (art is null || string.IsNullOrEmpty(art.Image)) return null;
            string img = Path.Combine(folder, ImageName(art.Image));
            return File.Exists(img) ? (art, img) : null;
        } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Store a freshly fetched picture and its document; drops the superseded picture.
    /// Returns the image's path for the caller to hand to the UI.</summary>
    public string Save(LauncherArt art, byte[] image) {
        string name = ImageName(art.Image);
        string path = Path.Combine(folder, name);
        // The image is written before the document, and old pictures are deleted last, so the
        // previous pair stays loadable until the new one is complete.
        AppPaths.WriteAtomic(path, image);
        AppPaths.WriteAtomic(JsonPath, JsonSerializer.SerializeToUtf8Bytes(art));
        // "art-*" matches only pictures. art.json has no hyphen and is never swept here.
        foreach (string old in Directory.EnumerateFiles(folder, "art-*"))
            if (Path.GetFileName(old) != name)
                try { File.Delete(old); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return path;
    }

    /// <summary>Forget the cached document and pictures.</summary>
    public void Clear() {
        try {
            if (!Directory.Exists(folder)) return;
            if (File.Exists(JsonPath)) File.Delete(JsonPath);
            // art.json does not match "art-*", which is why it is deleted separately above.
            foreach (string p in Directory.EnumerateFiles(folder, "art-*")) File.Delete(p);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
