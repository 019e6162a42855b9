/*
 * Builds the reader page by turning each parsed line into an Avalonia control and adding the
 * controls in order to a host panel. Fill picks a wrapped text block, a two-column bullet grid or
 * a drawn divider by line kind. It sets each control's top gap from the line before it, and wraps
 * quoted lines in a box with a gold left border. Each span becomes a styled run. Link spans are
 * recorded by their character range, so that pointer handlers on the text block can highlight a
 * link, show its destination as a tooltip and open it through the supplied callback.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ObdeRa.Launcher.Core;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;

namespace ObdeRa.Launcher;

/// <summary>
/// Turns parsed reader lines into styled controls inside a host panel.
/// </summary>
public static class ReaderRenderer
{
    private static readonly IBrush Bone = Brush("#ece4d2");
    private static readonly IBrush Body = Brush("#d6cebd");
    private static readonly IBrush Muted = Brush("#a39d8f");
    private static readonly IBrush Gold = Brush("#d8b061");
    private static readonly IBrush GoldLight = Brush("#f0d595");
    private static readonly IBrush Bright = Brush("#fff4de");
    private static readonly IBrush CodeBack = Brush("#33d8b061");
    private static readonly FontFamily Mono = new("Menlo, Consolas, Courier New, monospace");

    private static IBrush Brush(string c) => new SolidColorBrush(Color.Parse(c));

    public static void Fill(Panel host, IReadOnlyList<ReaderLine> lines, Action<string> openLink)
    {
        // Clearing first makes each call replace the page rather than append to it.
        host.Children.Clear();
        ReaderLine? before = null;
        foreach (var line in lines)
        {
            Control item = line.Kind switch
            {
                LineKind.ListItem => Item(line, openLink),
                LineKind.Rule => Rule(),
                _ => Text(line, openLink)
            };
            // The gap is set before quoting because the quote border copies this top margin onto
            // itself.
            item.Margin = Spacing(before, line);

            if (line.Quoted)
            {
                // The inner item's margin is zeroed so the gap is not applied twice, and the
                // border is shifted 18 per indent level past the first, so Indent 3 gives a left
                // margin of 36.
                item = new Border
                {
                    BorderBrush = Gold, BorderThickness = new Thickness(2, 0, 0, 0),
                    Padding = new Thickness(20, 2, 0, 2),
                    Margin = new Thickness(18 * (line.Indent - 1), item.Margin.Top, 0, 0),
                    Child = Reset(item)
                };
            }
            host.Children.Add(item);
            before = line;
        }
    }

    private static Control Reset(Control c)
    {
        c.Margin = new Thickness(0);
        return c;
    }

    /// <summary>
    /// The first line gets no gap. Headings get 30, subheadings and rules get 22, and a list item
    /// directly after a list item with the same quoting gets 7. Any other line gets 8 after a
    /// heading, 22 after a rule, and 14 otherwise. For example, a paragraph after a subheading gets
    /// 8, and a list item after a paragraph gets 14.
    /// </summary>
    private static Thickness Spacing(ReaderLine? before, ReaderLine line)
    {
        if (before is null) return new Thickness(0);
        double v = line.Kind switch
        {
            LineKind.Heading => 30,
            LineKind.SubHeading => 22,
            LineKind.Rule => 22,
            LineKind.ListItem when before.Kind == LineKind.ListItem && before.Quoted == line.Quoted => 7,
            _ => before.Kind is LineKind.Heading or LineKind.SubHeading ? 8
                 : before.Kind == LineKind.Rule ? 22 : 14
        };
        return new Thickness(0, v, 0, 0);
    }

    private static TextBlock Text(ReaderLine line, Action<string> openLink)
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap };
        switch (line.Kind)
        {
            case LineKind.Heading:
                tb.FontSize = 29; tb.LineHeight = 34; tb.Foreground = Bone;
                break;
            case LineKind.SubHeading:
                tb.FontSize = 22.5; tb.LineHeight = 28; tb.Foreground = GoldLight;
                break;
            default:
                tb.FontSize = 18; tb.LineHeight = 27;
                tb.Foreground = line.Quoted ? Muted : Body;
                break;
        }
        // A quoted paragraph is italic and sits a shade back.
        if (line.Quoted && line.Kind == LineKind.Paragraph) tb.FontStyle = FontStyle.Italic;

        AddRuns(tb, line.Spans, openLink);
        return tb;
    }

    private static Control Item(ReaderLine line, Action<string> openLink)
    {
        // A fixed 26-pixel marker column keeps wrapped item text aligned under its first line.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("26,*") };

        Control marker;
        // The lozenge marker is drawn as a rotated square, and any other marker string is printed
        // as gold text.
        if (line.Marker == ReaderLine.Lozenge)
        {
            // A small gold diamond at the point of the bullet.
            marker = new Rectangle
            {
                Width = 6, Height = 6, Fill = Gold,
                RenderTransform = new RotateTransform(45),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(3, 11, 0, 0)
            };
        }
        else
        {
            marker = new TextBlock
            {
                Text = line.Marker, FontSize = 16, Foreground = Gold,
                Margin = new Thickness(0, 2, 0, 0)
            };
        }
        grid.Children.Add(marker);

        // The copy made with `with` renders the item body in paragraph style, including italics
        // when quoted, and leaves the original line unchanged.
        var body = Text(line with { Kind = LineKind.Paragraph }, openLink);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    private static Control Rule()
    {
        // A thread fading out to the right from a small diamond.
        var host = new Panel { Height = 12 };
        host.Children.Add(new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, .5, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, .5, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#a0d8b061"), 0), new GradientStop(Color.Parse("#00d8b061"), 1) }
            }
        });
        // The diamond is added after the line so it paints over the line's start.
        host.Children.Add(new Rectangle
        {
            Width = 7, Height = 7, Fill = Brush("#0b0e17"), Stroke = Gold, StrokeThickness = 1,
            RenderTransform = new RotateTransform(45),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1, 0, 0, 0)
        });
        return host;
    }

    private static void AddRuns(TextBlock tb, IReadOnlyList<Core.Span> spans, Action<string> openLink)
    {
        // A new TextBlock may have no inline collection, so one is created before runs are added.
        tb.Inlines ??= new InlineCollection();
        // Each entry holds the half-open character range of a link in the block's full text, plus
        // the runs to recolour on hover.
        var links = new List<(int Start, int End, string Dest, List<Run> Runs)>();
        int at = 0;
        foreach (var span in spans)
        {
            var run = new Run(span.Text);
            if (span.Bold) { run.FontWeight = FontWeight.Bold; run.Foreground = Bright; }
            if (span.Italic) run.FontStyle = FontStyle.Italic;
            if (span.Code)
            {
                run.FontFamily = Mono;
                // Code text is scaled from the block size, so an 18-point paragraph gives 14.04.
                run.FontSize = tb.FontSize * .78;
                run.Background = CodeBack;
                run.Foreground = GoldLight;
            }
            if (span.Link is { } dest)
            {
                run.Foreground = Gold;
                run.TextDecorations = new TextDecorationCollection
                {
                    new TextDecoration { Location = TextDecorationLocation.Underline, Stroke = Brush("#90d8b061"), StrokeThickness = 1, StrokeOffset = 2, StrokeOffsetUnit = TextDecorationUnit.Pixel }
                };
                // With spans "See " and a link "docs", the link range is 4 to 8.
                links.Add((at, at + span.Text.Length, dest, new List<Run> { run }));
            }
            tb.Inlines.Add(run);
            // The offset advances for every span, not just links, so that ranges match positions
            // in the whole text.
            at += span.Text.Length;
        }
        // Blocks without links get no pointer handlers.
        if (links.Count == 0) return;

        // Links are found by the text position under the pointer.
        (int Start, int End, string Dest, List<Run> Runs)? lit = null;
        tb.PointerMoved += (_, e) =>
        {
            var hit = Hit(tb, links, e);
            var dest = hit?.Dest;
            // The highlight is redrawn only when the destination changes or the pointer moves onto
            // or off a link, not on every move inside the same link.
            if (dest != lit?.Dest || (hit is null) != (lit is null)) Lit(tb, ref lit, hit);
        };
        tb.PointerExited += (_, _) => Lit(tb, ref lit, default);
        tb.PointerPressed += (_, e) =>
        {
            // Only a left press opens a link, and marking the event handled stops parent controls
            // from also acting on it.
            if (!e.GetCurrentPoint(tb).Properties.IsLeftButtonPressed) return;
            var hit = Hit(tb, links, e);
            if (hit is not null) { openLink(hit.Value.Dest); e.Handled = true; }
        };
    }

    private static (int Start, int End, string Dest, List<Run> Runs)? Hit(TextBlock tb, List<(int Start, int End, string Dest, List<Run> Runs)> links, PointerEventArgs e)
    {
        var layout = tb.TextLayout;
        // The pointer position is shifted by the padding into layout coordinates, and a point
        // outside the text counts as no hit.
        var hit = layout.HitTestPoint(e.GetPosition(tb) - new Point(tb.Padding.Left, tb.Padding.Top));
        if (!hit.IsInside) return null;
        int at = hit.TextPosition;
        // The end of each range is exclusive, so the character at End belongs to whatever follows
        // the link.
        foreach (var l in links) if (at >= l.Start && at < l.End) return l;
        return null;
    }

    private static void Lit(TextBlock tb, ref (int Start, int End, string Dest, List<Run> Runs)? l,
        (int Start, int End, string Dest, List<Run> Runs)? next)
    {
        // The previous link's runs go back to Gold and the new ones turn GoldLight. The ref
        // parameter updates the variable shared by the handlers, and the cursor and tooltip follow
        // the new link, clearing when there is none.
        if (l is not null) foreach (var r in l.Value.Runs) r.Foreground = Gold;
        l = next;
        if (next is not null) foreach (var r in next.Value.Runs) r.Foreground = GoldLight;
        tb.Cursor = next is null ? Cursor.Default : new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(tb, next?.Dest);
    }
}
