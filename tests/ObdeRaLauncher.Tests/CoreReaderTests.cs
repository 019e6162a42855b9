/*
 * Reads news posts and launcher art. NewsBlocks turns post JSON into typed blocks and drops
 * whatever it cannot read. ReaderLayout flattens those blocks into display lines with markers,
 * indents and merged spans. LauncherArt and ArtCache read, resolve and store the site's art
 * against one fixed origin.
 */
using System.Text.Json;
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher.Tests;

/// <summary>News posts as typed blocks, the reader's lines, and the site's launcher art.</summary>
public class CoreReaderTests
{
    private static List<Block> Blocks(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return NewsBlocks.Parse(doc.RootElement);
    }

    /// <summary>
    /// Wraps inner in depth quote blocks; depth 2 gives a quote holding a quote holding inner.
    /// </summary>
    private static string Quoted(int depth, string inner) =>
        depth == 0 ? inner : $$"""{"type":"quote","blocks":[{{Quoted(depth - 1, inner)}}]}""";

    [Fact]
    public void APostNeedsASlugAndTitleAndItsBlocksAreReadDefensively()
    {
        var post = NewsBlocks.ParsePost("""{"slug":"s","title":"T","blocks":[{"type":"rule"}]}""");
        Assert.Equal("s", post.Item.Slug);
        Assert.IsType<RuleBlock>(Assert.Single(post.Blocks));
        Assert.Throws<FormatException>(() => NewsBlocks.ParsePost("""{"title":"T"}"""));
        Assert.Throws<FormatException>(() => NewsBlocks.ParsePost("""{"slug":"s","title":""}"""));
        Assert.Throws<FormatException>(() => NewsBlocks.ParsePost("null"));

        var blocks = Blocks("""
            [{"type":"heading","level":1,"spans":[{"text":"Big"}]},
             {"type":"heading","level":6,"spans":[{"text":"Small"}]},
             {"type":"heading","spans":[{"text":"Plain"}]},
             {"type":"heading","level":3,"spans":[{"text":""}]},
             {"type":"video","src":"x"},
             {"type":"quote","blocks":[]},
             {"type":"paragraph","spans":[{"text":"a","bold":true,"link":"javascript:alert(1)"},{"text":"b","italic":"yes"}]},
             {"type":"list","ordered":true,"items":[[{"text":"one"}],[],[{"text":"two"}]]},
             {"type":"list","ordered":"true","items":[[{"text":"x"}]]},
             "stray"]
            """);
        // Of the headings that survive, level 1 becomes 2, level 6 becomes 3 and a missing level
        // gives 2.
        Assert.Equal([2, 3, 2], blocks.OfType<HeadingBlock>().Select(h => h.Level));
        var paragraph = Assert.Single(blocks.OfType<ParagraphBlock>());
        // The javascript: link is removed, and the non-boolean "italic":"yes" counts as false.
        Assert.Equal([new Span("a", Bold: true), new Span("b")], paragraph.Spans);
        var lists = blocks.OfType<ListBlock>().ToList();
        // The string "true" is not a boolean, so the second list is unordered.
        Assert.Equal([true, false], lists.Select(l => l.Ordered));
        // The empty item in the first list is dropped, leaving two.
        Assert.Equal(2, lists[0].Items.Count);
        // Of the ten entries, four are dropped: the empty heading, the unknown video, the empty
        // quote and the stray string.
        Assert.Equal(6, blocks.Count);

        // Four quotes deep is read; a fifth level comes back empty, and every quote around it goes too.
        var four = Blocks($"[{Quoted(4, """{"type":"paragraph","spans":[{"text":"deep"}]}""")}]");
        // Four nested quotes around one paragraph still lay out as a single line.
        Assert.Equal("deep", ReaderLayout.Lines(four).Single().PlainText);
        Assert.Empty(Blocks($"[{Quoted(5, """{"type":"paragraph","spans":[{"text":"deep"}]}""")}]"));

        // The scheme and host are lowercased and a "/" path is added.
        Assert.Equal("https://example.test/", NewsBlocks.SafeLink("HTTPS://Example.Test"));
        Assert.Null(NewsBlocks.SafeLink("ftp://example.test/x"));
    }

    [Fact]
    public void AHeadingWhoseLevelIsNotANumberDefaultsToTwoRatherThanBreakingThePost()
    {
        var blocks = Blocks("""[{"type":"heading","level":"3","spans":[{"text":"H"}]},{"type":"heading","level":2.5,"spans":[{"text":"H"}]}]""");
        // Both the string "3" and the fraction 2.5 fall back to level 2.
        Assert.Equal([2, 2], blocks.OfType<HeadingBlock>().Select(h => h.Level));
    }

    [Fact]
    public void TheReaderLaysBlocksOutAsLinesWithMarkersIndentsAndTidiedSpans()
    {
        var lines = ReaderLayout.Lines(
        [
            new HeadingBlock(2, [new Span("Title")]),
            new HeadingBlock(3, [new Span("Sub")]),
            new ListBlock(true, [[new Span("one")], [new Span("two")]]),
            new ListBlock(false, [[new Span("dot")]]),
            new QuoteBlock([new ParagraphBlock([new Span("said")]), new QuoteBlock([new RuleBlock()])]),
            new ParagraphBlock([new Span("  Hello "), new Span("world"), new Span("!", Bold: true), new Span("  ")]),
        ]);

        Assert.Equal([LineKind.Heading, LineKind.SubHeading, LineKind.ListItem, LineKind.ListItem, LineKind.ListItem,
                      LineKind.Paragraph, LineKind.Rule, LineKind.Paragraph], lines.Select(l => l.Kind));
        // Ordered items are numbered from 1, and unordered ones get the lozenge marker.
        Assert.Equal(["1.", "2.", ReaderLine.Lozenge], lines.Where(l => l.Kind == LineKind.ListItem).Select(l => l.Marker));
        // The quoted paragraph is indented once, and the rule inside the nested quote twice.
        Assert.Equal([0, 0, 0, 0, 0, 1, 2, 0], lines.Select(l => l.Indent));
        Assert.Equal([false, false, false, false, false, true, true, false], lines.Select(l => l.Quoted));
        // The adjacent plain spans merge into "Hello world", outer whitespace is trimmed and the
        // blank trailing span disappears.
        Assert.Equal([new Span("Hello world"), new Span("!", Bold: true)], lines[^1].Spans);
    }

    private static readonly Uri Origin = new("https://site.example/");

    [Fact]
    public void ArtResolvesAgainstTheSiteAndRefusesPlainHttpElsewhere()
    {
        var art = LauncherArt.Parse("""
            {"image":" /img/hero.png ","title":"  Big\n\tNews  ","version":"   ","link":"/news/big-update","updated":"u1"}
            """, Origin)!;
        // The image path is trimmed and resolved against Origin.
        Assert.Equal("https://site.example/img/hero.png", art.Image);
        Assert.Equal("Big News", art.Title);
        Assert.Null(art.Version);
        Assert.Equal("https://site.example/news/big-update", art.Link);

        // Plain http on another host refuses the whole art, because the image is required;
        // loopback is allowed.
        Assert.Null(LauncherArt.Parse("""{"image":"http://cdn.example/hero.png"}""", Origin));
        Assert.NotNull(LauncherArt.Parse("""{"image":"http://127.0.0.1:8080/hero.png"}""", Origin));
        Assert.Null(LauncherArt.Parse("""{"title":"no image"}""", Origin));
        // A rejected link drops only the link; the art itself is kept.
        Assert.Null(LauncherArt.Parse("""{"image":"/a.png","link":"javascript:alert(1)"}""", Origin)!.Link);
        // Resolved against Origin, the protocol-relative link points at another host, so it is
        // dropped.
        Assert.Null(LauncherArt.Parse("""{"image":"/a.png","link":"//other.example/x"}""", Origin)!.Link);

        Assert.Equal("big-update", LauncherArt.NewsSlug(art.Link, Origin));
        // /updates/ works as well as /news/, and a trailing slash is allowed.
        Assert.Equal("x-1", LauncherArt.NewsSlug("https://site.example/updates/x-1/", Origin));
        Assert.Null(LauncherArt.NewsSlug("https://other.example/news/x", Origin));
        // The slug needs the same host and port, exactly one segment after the prefix, and no
        // capital letters.
        Assert.Null(LauncherArt.NewsSlug("https://site.example:8443/news/x", Origin));
        Assert.Null(LauncherArt.NewsSlug("https://site.example/news/a/b", Origin));
        Assert.Null(LauncherArt.NewsSlug("https://site.example/news/Big", Origin));
    }

    [Fact]
    public void TheArtCacheKeepsOnePictureAndReadsAMissingOneAsNoArt()
    {
        string dir = TestEnvironment.NewFolder();
        var cache = new ArtCache(dir);
        Assert.Null(cache.Load());
        var first = new LauncherArt("https://site.example/one.png", "One", null, null, "u1");
        // Save returns the path of the stored picture, and Load hands that path back together with
        // the art.
        string firstPath = cache.Save(first, [1, 2, 3]);
        var loaded = cache.Load()!.Value;
        Assert.Equal((first, firstPath), loaded);

        var second = first with { Image = "https://site.example/two.png" };
        string secondPath = cache.Save(second, [4]);
        // Saving new art deletes the earlier picture, so only one is kept.
        Assert.False(File.Exists(firstPath));
        Assert.Equal(second, cache.Load()!.Value.Art);

        File.Delete(secondPath);
        Assert.Null(cache.Load());
        cache.Save(second, [4]);
        cache.Clear();
        Assert.Null(cache.Load());
        Assert.Empty(Directory.GetFiles(dir));
    }
}
