/*
 * Reads a JSON status document into a GameStatus, replacing any missing or wrongly typed field
 * with a default instead of failing: maintenance off with an empty message, and no announcement.
 */
using System.Text.Json;

namespace ObdeRa.Launcher.Core;

public sealed record Maintenance(bool On, string Message);

public sealed record Announcement(string Title, string Text, string? Link);

public sealed record GameStatus(Maintenance Maintenance, Announcement? Announcement)
{
    public static readonly GameStatus Normal = new(new(false, ""), null);

    public static GameStatus Parse(string json)
    {
        // Malformed JSON throws from JsonDocument.Parse and is not caught here.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        var maintenance = new Maintenance(false, "");
        // Only a literal JSON true turns maintenance on, so "true" or 1 leaves it off.
        if (root.TryGetProperty("maintenance", out var m) && m.ValueKind == JsonValueKind.Object)
            maintenance = new(
                m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True,
                m.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String
                    ? msg.GetString()!.Trim() : "");

        Announcement? announcement = null;
        if (root.TryGetProperty("announcement", out var a) && a.ValueKind == JsonValueKind.Object)
        {
            // Yields the trimmed string, or "" when the key is absent or not a string.
            string S(string k) => a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!.Trim() : "";

            // The link goes through the same gate the news item and the banner use, so
            // the announcement cannot become a third way of reaching the browser.
            var link = S("link");
            // An announcement needs a non-empty title or text after trimming; a link alone
            // produces none.
            if (S("title").Length > 0 || S("text").Length > 0)
                announcement = new(S("title"), S("text"),
                                   link.Length > 0 ? NewsBlocks.SafeLink(link) : null);
        }

        return new(maintenance, announcement);
    }
}
