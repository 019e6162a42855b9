/*
 * Parses a JSON post into a NewsItem plus a tree of typed blocks. ParsePost deserializes the item,
 * then hands the optional blocks array to Parse. Parse dispatches on each entry's "type" and reads
 * inline text through SpanList. Quotes re-enter Parse one level deeper, bounded by MaxDepth.
 * Malformed or unknown entries are skipped rather than thrown; ParsePost throws only when the item
 * is unusable.
 */
using System.Text.Json;
namespace ObdeRa.Launcher.Core;
/// <summary>
/// A run of text with inline formatting.
/// </summary>
public sealed record Span(string Text, bool Bold = false, bool Italic = false, bool Code = false, string? Link = null);
/// <summary>
/// A structured, typed content block - plain classes, no script.
/// </summary>
public abstract record Block;
/// <summary>
/// Parse clamps Level to 2 or 3.
/// </summary>
public sealed record HeadingBlock(int Level, IReadOnlyList<Span> Spans) : Block;
public sealed record ParagraphBlock(IReadOnlyList<Span> Spans) : Block;
public sealed record ListBlock(bool Ordered, IReadOnlyList<IReadOnlyList<Span>> Items) : Block;
public sealed record QuoteBlock(IReadOnlyList<Block> Blocks) : Block;
public sealed record RuleBlock : Block;
/// <summary>
/// A post - its item and its content blocks.
/// </summary>
public sealed record NewsPost(NewsItem Item, IReadOnlyList<Block> Blocks);
public static class NewsBlocks
{
    /// <summary>
    /// Top-level blocks are depth 0. A quote parsed at depth 4 reads its children at depth 5, gets
    /// an empty list and is dropped, so at most four quote levels survive.
    /// </summary>
    public const int MaxDepth = 4;
    /// <summary>
    /// <paramref name="json"/> holds the NewsItem's own properties plus
    /// a `blocks` array. A post without slug or title throws.
    /// </summary>
    public static NewsPost ParsePost(string json)
    {
        // The document is disposed on return. Blocks keep only strings copied out by GetString, so
        // nothing refers back to it.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var item = root.Deserialize<NewsItem>() ?? throw new FormatException("not a post");
        if (string.IsNullOrEmpty(item.Slug) || string.IsNullOrEmpty(item.Title))
            throw new FormatException("not a post");
        // A post with no blocks property is valid and gets an empty block list.
        var blocks = root.TryGetProperty("blocks", out var b)
            ? Parse(b) : new List<Block>();
        return new NewsPost(item, blocks);
    }
    public static List<Block> Parse(JsonElement blocks, int depth = 0)
    {
        var output = new List<Block>();
        if (blocks.ValueKind != JsonValueKind.Array) return output;
        // Returning empty here, not throwing, lets an over-nested quote vanish quietly.
        if (depth > MaxDepth) return output;
        foreach (var block in blocks.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object) continue;
            // A missing or non-string type becomes null and falls to the default case.
            var type = block.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            switch (type)
            {
                case "heading":
                    var spans = Spans(block);
                    // A heading with no usable spans is dropped. continue skips to the next array
                    // entry.
                    if (spans.Count == 0) continue;
                    // A missing, non-numeric or out-of-Int32 level defaults to 2. Through the
                    // clamp below, level 1 gives 2 and level 6 gives 3.
                    var level = block.TryGetProperty("level", out var lv) && lv.ValueKind == JsonValueKind.Number && lv.TryGetInt32(out var l) ? l : 2;
                    output.Add(new HeadingBlock(Math.Clamp(level, 2, 3), spans));
                    break;
                case "paragraph":
                    var p = Spans(block);
                    if (p.Count > 0) output.Add(new ParagraphBlock(p));
                    break;
                case "list":
                    var items = new List<IReadOnlyList<Span>>();
                    if (block.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Array)
                        foreach (var item in its.EnumerateArray())
                        {
                            // Each item is itself a span array. Items with no usable spans are
                            // left out.
                            var s = SpanList(item);
                            if (s.Count > 0) items.Add(s);
                        }
                    // Only a JSON true counts. The string "true" or the number 1 gives an
                    // unordered list.
                    var ordered = block.TryGetProperty("ordered", out var o) && o.ValueKind == JsonValueKind.True;
                    if (items.Count > 0) output.Add(new ListBlock(ordered, items));
                    break;
                case "quote":
                    // A quote whose children all drop out is itself omitted.
                    var q = block.TryGetProperty("blocks", out var qb) ? Parse(qb, depth + 1) : new List<Block>();
                    if (q.Count > 0) output.Add(new QuoteBlock(q));
                    break;
                case "rule":
                    // A rule carries no content, so it is kept whenever its type matches.
                    output.Add(new RuleBlock());
                    break;
                default:
                    // An unknown block type is omitted, never an exception.
                    break;
            }
        }
        return output;
    }
    private static List<Span> Spans(JsonElement block) =>
        block.TryGetProperty("spans", out var s) ? SpanList(s) : new List<Span>();
    public static List<Span> SpanList(JsonElement spans)
    {
        var output = new List<Span>();
        if (spans.ValueKind != JsonValueKind.Array) return output;
        foreach (var s in spans.EnumerateArray())
        {
            if (s.ValueKind != JsonValueKind.Object) continue;
            if (!s.TryGetProperty("text", out var t) || t.ValueKind != JsonValueKind.String) continue;
            var text = t.GetString()!;
            // A span with empty text is dropped even if it has formatting or a link.
            if (text.Length == 0) continue;
            // A rejected link only clears Link; the span's text is still kept.
            var link = s.TryGetProperty("link", out var l) && l.ValueKind == JsonValueKind.String
                ? SafeLink(l.GetString()) : null;
            output.Add(new Span(text, Flag(s, "bold"), Flag(s, "italic"), Flag(s, "code"), link));
        }
        return output;
    }
    /// <summary>
    /// As with ordered, a flag is set only by a JSON true.
    /// </summary>
    private static bool Flag(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Only an absolute http(s) URL becomes a link; anything else drops
    /// to null.
    /// </summary>
    public static string? SafeLink(string? link)
    {
        // A null link fails here and returns null.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;
        // This returns the Uri's normalized form, which may differ from the input text.
        return uri.ToString();
    }
}
