using System.Text;
using System.Text.Json;

namespace ObdeRa.Launcher.Core;

/// <summary>Text from the site's status documents, made safe to show.</summary>
public static class SiteStatus
{
    /// <summary>
    /// Control characters and runs of white space become one space, the ends are trimmed, and the
    /// text is cut to <paramref name="max"/> characters. Null gives "".
    /// </summary>
    public static string Clean(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            var blank = char.IsWhiteSpace(c) || char.IsControl(c);
            if (blank && (sb.Length == 0 || sb[^1] == ' ')) continue;
            sb.Append(blank ? ' ' : c);
        }
        var clean = sb.ToString().TrimEnd();
        return clean.Length > max ? clean[..max].TrimEnd() : clean;
    }
}

/// <summary>A problem the site is having now, with its latest update.</summary>
public sealed record SiteIncident(string Title, string Update)
{
    /// <summary>
    /// From the incident document <c>{"incident": {"title", "update"}}</c>; null when there is no
    /// incident or it has no title.
    /// </summary>
    public static SiteIncident? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("incident", out var i) || i.ValueKind != JsonValueKind.Object)
                return null;
            string S(string k) => i.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            var title = SiteStatus.Clean(S("title"), 120);
            return title.Length > 0 ? new SiteIncident(title, SiteStatus.Clean(S("update"), 400)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
