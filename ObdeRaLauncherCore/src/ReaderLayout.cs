namespace ObdeRa.Launcher.Core;

/// <summary>What a reader line is drawn as.</summary>
public enum LineKind { Heading, SubHeading, Paragraph, ListItem, Rule }

/// <summary>
/// Indent is quote depth.
/// </summary>
public sealed record ReaderLine(
    LineKind Kind,
    int Indent,
    string? Marker,
    IReadOnlyList<Span> Spans,
    bool Quoted)
{
    /// <summary>Plain text, for tests and for anywhere that is not a canvas.</summary>
    public string PlainText => string.Concat(Spans.Select(s => s.Text));

    public const string Lozenge = "◆";
}

/// <summary>
/// Turns the trees from NewsBlocks into lines the reader can paint.
///
/// Everything here is pure, so the part of the reader that can go wrong — which is the
/// part that decides where the pixels go — can be tested without a window or a font.
/// </summary>
public static class ReaderLayout
{
    public static List<ReaderLine> Lines(IEnumerable<Block> blocks)
        => Lines(blocks, 0, false);

    /// <summary>
    /// Unmatched block types add no line; Quoted stays true under a quote.
    /// </summary>
    static List<ReaderLine> Lines(IEnumerable<Block> blocks, int indent, bool quoted)
    {
        var lines = new List<ReaderLine>();

        foreach (var block in blocks)
        {
            switch (block)
            {
                case HeadingBlock h:
                    // Only level 2 gives Heading; any other level gives SubHeading.
                    lines.Add(new(h.Level == 2 ? LineKind.Heading : LineKind.SubHeading,
                                   indent, null, Tidy(h.Spans), quoted));
                    break;

                case ParagraphBlock p:
                    lines.Add(new(LineKind.Paragraph, indent, null, Tidy(p.Spans), quoted));
                    break;

                case ListBlock l:
                    // Ordered markers count from 1: the third item reads "3.".
                    for (int i = 0; i < l.Items.Count; i++)
                        lines.Add(new(LineKind.ListItem, indent,
                                      l.Ordered ? $"{i + 1}." : ReaderLine.Lozenge,
                                      Tidy(l.Items[i]), quoted));
                    break;

                case QuoteBlock q:
                    lines.AddRange(Lines(q.Blocks, indent + 1, true));
                    break;

                case RuleBlock:
                    lines.Add(new(LineKind.Rule, indent, null, [], quoted));
                    break;
            }
        }

        return lines;
    }

    /// <summary>
    /// Trim the ends of the first and last span, merge neighbours that say the same
    /// thing, and drop the ones left empty.
    /// </summary>
    internal static List<Span> Tidy(IReadOnlyList<Span> spans)
    {
        var tidied = new List<Span>(spans.Count);

        foreach (var span in spans)
        {
            if (tidied.Count > 0)
            {
                var last = tidied[^1];
                // Spans that differ only in text merge, so "Hello " then "world" in one style
                // become "Hello world".
                if (last with { Text = "" } == span with { Text = "" })
                    tidied[^1] = last with { Text = last.Text + span.Text };
                else
                    tidied.Add(span);
            }
            else
                tidied.Add(span);
        }

        // Trimming comes after merging, so spaces between joined runs survive and only the line's
        // outer ends lose them.
        if (tidied.Count > 0) tidied[0] = tidied[0] with { Text = tidied[0].Text.TrimStart() };
        if (tidied.Count > 0) tidied[^1] = tidied[^1] with { Text = tidied[^1].Text.TrimEnd() };

        tidied.RemoveAll(s => s.Text.Length == 0);
        return tidied;
    }

    /// <summary>
    /// The words a link can turn out to be: the text split on spaces, empty pieces dropped.
    /// </summary>
    public static IEnumerable<string> LinkWords(string text)
    {
        // Splits on the space character only, so "a  b" gives "a" and "b" while tabs stay inside
        // words.
        var parts = text.Split(' ');
        for (int i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0) yield return parts[i];
    }
}
