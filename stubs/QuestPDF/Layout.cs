// Stand-in for QuestPDF (not served on NuGet): the layout engine behind the fluent calls, drawing with PDFsharp.
// Elements lay out into horizontal strips (blocks) from top to bottom; columns, padding, table rows and text
// lines stay breakable, so the page flow starts a new page when the next strip would pass the content area.
// Rows split their width between constant and relative items, tables do the same per column and repeat their
// header on each continued page, and text wraps at spaces (and inside words too long for their line).
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal sealed record Block(float Height, Action<XGraphics, float, float> Draw)
{
    /// <summary>Drawn before this block when it opens a continued page (a table's header).</summary>
    public Block? Repeat { get; init; }

    public Block Shift(float dx) => new(Height, (g, x, y) => Draw(g, x + dx, y)) { Repeat = Repeat?.Shift(dx) };

    public static Block Gap(float height) => new(height, (_, _, _) => { });

    public static Block Merge(List<Block> blocks) => new(blocks.Sum(b => b.Height), (g, x, y) =>
    {
        foreach (var block in blocks)
        {
            block.Draw(g, x, y);
            y += block.Height;
        }
    });
}

/// <summary>MinHeight stretches a cell's border or background to its row; MaxHeight bounds a fitted image.</summary>
internal sealed record Context(XGraphics Graphics, TextStyle Style, float? MinHeight = null, float? MaxHeight = null)
{
    public Context Plain => this with { MinHeight = null, MaxHeight = null };
}

internal abstract class Element
{
    public abstract List<Block> Layout(float width, Context context);

    /// <summary>The width the element needs when not made narrower (used by alignment).</summary>
    public virtual float Preferred(Context context) => float.PositiveInfinity;

    protected static XBrush Brush(string? color) => new XSolidBrush(ParseColor(color));

    protected static XColor ParseColor(string? color)
    {
        var hex = (color ?? "#000000").TrimStart('#');
        var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return hex.Length == 8
            ? XColor.FromArgb((int)(value >> 24), (int)(value >> 16) & 255, (int)(value >> 8) & 255, (int)value & 255)
            : XColor.FromArgb((int)(value >> 16) & 255, (int)(value >> 8) & 255, (int)value & 255);
    }
}

internal sealed class Slot : Element, IContainer
{
    public Element? Child { get; set; }
    public Element? Owner { get; init; }

    public override List<Block> Layout(float width, Context context) => Child?.Layout(width, context) ?? new();
    public override float Preferred(Context context) => Child?.Preferred(context) ?? 0;
}

internal abstract class WrapperElement : Element
{
    protected WrapperElement() => Inner = new Slot { Owner = this };
    public Slot Inner { get; }
    public override float Preferred(Context context) => Inner.Preferred(context);
}

internal sealed class PaddingElement(float left, float top, float right, float bottom) : WrapperElement
{
    public override List<Block> Layout(float width, Context context)
    {
        var inner = Inner.Layout(Math.Max(0, width - left - right), context with
        {
            MinHeight = context.MinHeight - top - bottom,
            MaxHeight = context.MaxHeight - top - bottom,
        });
        var blocks = new List<Block>();
        if (top > 0) blocks.Add(Block.Gap(top));
        blocks.AddRange(inner.Select(b => b.Shift(left)));
        if (bottom > 0) blocks.Add(Block.Gap(bottom));
        return blocks;
    }

    public override float Preferred(Context context) => Inner.Preferred(context) + left + right;
}

/// <summary>Gives its content the width it prefers and places it at the centre (1) or the right (2).</summary>
internal sealed class AlignElement(int align) : WrapperElement
{
    public override List<Block> Layout(float width, Context context)
    {
        var inner = Math.Min(width, Inner.Preferred(context));
        var dx = align == 2 ? width - inner : (width - inner) / 2;
        return Inner.Layout(inner, context).Select(b => b.Shift(dx)).ToList();
    }
}

internal sealed class BorderElement(float left, float top, float right, float bottom) : WrapperElement
{
    public string? Color { get; set; }

    public override List<Block> Layout(float width, Context context)
    {
        var inner = Block.Merge(Inner.Layout(Math.Max(0, width - left - right), context.Plain));
        var height = Math.Max(inner.Height + top + bottom, context.MinHeight ?? 0);
        return new() { new Block(height, (g, x, y) =>
        {
            inner.Draw(g, x + left, y + top);
            var brush = Brush(Color);
            if (left > 0) g.DrawRectangle(brush, x, y, left, height);
            if (top > 0) g.DrawRectangle(brush, x, y, width, top);
            if (right > 0) g.DrawRectangle(brush, x + width - right, y, right, height);
            if (bottom > 0) g.DrawRectangle(brush, x, y + height - bottom, width, bottom);
        }) };
    }

    public override float Preferred(Context context) => Inner.Preferred(context) + left + right;
}

internal sealed class BackgroundElement(string color) : WrapperElement
{
    public override List<Block> Layout(float width, Context context)
    {
        var inner = Block.Merge(Inner.Layout(width, context));
        var height = Math.Max(inner.Height, context.MinHeight ?? 0);
        return new() { new Block(height, (g, x, y) =>
        {
            g.DrawRectangle(Brush(color), x, y, width, height);
            inner.Draw(g, x, y);
        }) };
    }
}

internal sealed class HeightElement(float height) : WrapperElement
{
    public override List<Block> Layout(float width, Context context)
    {
        var inner = Block.Merge(Inner.Layout(width, context.Plain with { MaxHeight = height }));
        return new() { new Block(height, inner.Draw) };
    }
}

internal sealed class LineElement(float thickness) : Element
{
    public override List<Block> Layout(float width, Context context) =>
        new() { new Block(thickness, (g, x, y) => g.DrawRectangle(Brush(null), x, y, width, thickness)) };
}

internal sealed class ColumnElement : Element
{
    private readonly List<Slot> _items = new();
    public float Spacing { get; set; }

    public Slot Add()
    {
        var slot = new Slot();
        _items.Add(slot);
        return slot;
    }

    public override List<Block> Layout(float width, Context context)
    {
        var blocks = new List<Block>();
        foreach (var item in _items)
        {
            if (blocks.Count > 0 && Spacing > 0) blocks.Add(Block.Gap(Spacing));
            blocks.AddRange(item.Layout(width, context.Plain));
        }

        return blocks;
    }

    public override float Preferred(Context context) => _items.Select(i => i.Preferred(context)).DefaultIfEmpty(0).Max();
}

/// <summary>Shared by rows and tables: widths per item, then one strip whose cells stretch to the tallest.</summary>
internal static class CellStrip
{
    public static float[] Widths(List<(bool Constant, float Size)> items, float width)
    {
        var constant = items.Where(i => i.Constant).Sum(i => i.Size);
        var relative = items.Where(i => !i.Constant).Sum(i => i.Size);
        var share = relative > 0 ? Math.Max(0, width - constant) / relative : 0;
        return items.Select(i => i.Constant ? i.Size : i.Size * share).ToArray();
    }

    public static Block Strip(IReadOnlyList<Slot> cells, float[] widths, Context context)
    {
        var height = cells.Select((c, i) => Block.Merge(c.Layout(widths[i], context.Plain)).Height).DefaultIfEmpty(0).Max();
        var laid = cells.Select((c, i) => Block.Merge(c.Layout(widths[i], context.Plain with { MinHeight = height }))).ToList();
        height = laid.Select(b => b.Height).DefaultIfEmpty(0).Max();
        return new Block(height, (g, x, y) =>
        {
            for (var i = 0; i < laid.Count; i++)
            {
                laid[i].Draw(g, x, y);
                x += widths[i];
            }
        });
    }
}

internal sealed class RowElement : Element
{
    private readonly List<(bool Constant, float Size)> _sizes = new();
    private readonly List<Slot> _items = new();

    public Slot Add(bool constant, float size)
    {
        _sizes.Add((constant, size));
        var slot = new Slot();
        _items.Add(slot);
        return slot;
    }

    public override List<Block> Layout(float width, Context context) =>
        new() { CellStrip.Strip(_items, CellStrip.Widths(_sizes, width), context) };

    public override float Preferred(Context context) =>
        _items.Select((item, i) => _sizes[i].Constant ? _sizes[i].Size : item.Preferred(context)).Sum();
}

internal sealed class TableElement : Element
{
    public List<(bool, float)> Columns { get; } = new();
    public List<Slot> HeaderCells { get; } = new();
    public List<Slot> Cells { get; } = new();

    public static Slot Add(List<Slot> cells)
    {
        var slot = new Slot();
        cells.Add(slot);
        return slot;
    }

    public override List<Block> Layout(float width, Context context)
    {
        var widths = CellStrip.Widths(Columns, width);
        var count = Math.Max(1, Columns.Count);
        // Cells fill rows strictly in the order they were added, with one cell per column in each
        // row. This stub has no way to span or position cells, both of which QuestPDF tables
        // support.
        var header = HeaderCells.Chunk(count).Select(r => CellStrip.Strip(r, widths, context)).ToList();
        var repeat = header.Count > 0 ? Block.Merge(header) : null;
        var blocks = new List<Block>(header);
        blocks.AddRange(Cells.Chunk(count).Select(r => CellStrip.Strip(r, widths, context) with { Repeat = repeat }));
        return blocks;
    }
}

internal sealed class TextElement : Element
{
    public List<string> Paragraphs { get; } = new();
    public TextStyle Style { get; set; } = new();
    public int Align { get; set; }

    private (XFont Font, float Spacing, TextStyle Style) Resolve(Context context)
    {
        var style = context.Style.Over(Style);
        var size = style.Size ?? 12;
        var font = new XFont(style.Family ?? "Sans", size, style.IsBold == true ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        return (font, (style.Spacing ?? 0) * size, style);
    }

    private static float Measure(XGraphics g, string text, XFont font, float spacing) =>
        text.Length == 0 ? 0 : (float)g.MeasureString(text, font).Width + spacing * (text.Length - 1);

    public override float Preferred(Context context)
    {
        var (font, spacing, _) = Resolve(context);
        return Paragraphs.SelectMany(p => p.Split('\n')).Select(p => Measure(context.Graphics, p, font, spacing)).DefaultIfEmpty(0).Max();
    }

    public override List<Block> Layout(float width, Context context)
    {
        var (font, spacing, style) = Resolve(context);
        var lineHeight = (float)font.GetHeight();
        var g = context.Graphics;
        var blocks = new List<Block>();
        foreach (var line in Paragraphs.SelectMany(p => p.Split('\n')).SelectMany(p => Wrap(p, s => Measure(g, s, font, spacing) <= width + 0.01f)))
        {
            var dx = Align == 0 ? 0 : (width - Measure(g, line, font, spacing)) / (Align == 2 ? 1 : 2);
            blocks.Add(new Block(lineHeight, (gfx, x, y) => Draw(gfx, line, font, Brush(style.Color), x + dx, y, spacing)));
        }

        return blocks;
    }

    private static IEnumerable<string> Wrap(string paragraph, Func<string, bool> fits)
    {
        string? line = null;
        foreach (var word in paragraph.Split(' '))
        {
            var candidate = line is null ? word : line + " " + word;
            if (fits(candidate))
            {
                line = candidate;
                continue;
            }

            if (line is not null) yield return line;
            line = word;
            while (line.Length > 1 && !fits(line))
            {
                var cut = line.Length - 1;
                while (cut > 1 && !fits(line[..cut])) cut--;
                yield return line[..cut];
                line = line[cut..];
            }
        }

        yield return line ?? string.Empty;
    }

    private static void Draw(XGraphics g, string text, XFont font, XBrush brush, float x, float y, float spacing)
    {
        if (spacing == 0)
        {
            g.DrawString(text, font, brush, x, y, XStringFormats.TopLeft);
            return;
        }

        foreach (var ch in text)
        {
            var s = ch.ToString();
            g.DrawString(s, font, brush, x, y, XStringFormats.TopLeft);
            x += (float)g.MeasureString(s, font).Width + spacing;
        }
    }
}

internal sealed class ImageElement(byte[] data) : Element
{
    public bool FitArea { get; set; }

    public override List<Block> Layout(float width, Context context)
    {
        XImage image;
        try
        {
            image = XImage.FromStream(new MemoryStream(data));
        }
        catch (InvalidOperationException) when (data is [0x89, (byte)'P', (byte)'N', (byte)'G', ..])
        {
            image = XImage.FromStream(new MemoryStream(PngToBitmap.Convert(data)));
        }

        var aspect = (float)image.PixelHeight / Math.Max(1, image.PixelWidth);
        var (w, h) = (width, width * aspect);
        // FitArea shrinks the image only when an enclosing Height sets MaxHeight; with no
        // MaxHeight set, the image always takes the full width, as with FitWidth. QuestPDF's
        // FitArea fits the image within both the width and the height that are available.
        if (FitArea && context.MaxHeight is { } max && h > max)
        {
            (w, h) = (max / aspect, max);
        }

        return new() { new Block(h, (g, x, y) => g.DrawImage(image, x, y, w, h)) };
    }
}

/// <summary>Pages: header at the top and footer at the bottom of each page, content flowing between them.</summary>
internal static class Renderer
{
    private static readonly object FontGate = new();

    public static byte[] Render(List<PageDescriptor> pages)
    {
        lock (FontGate)
        {
            GlobalFontSettings.FontResolver ??= new SystemFontResolver();
        }

        using var pdf = new PdfDocument();
        foreach (var page in pages) Render(pdf, page);
        using var stream = new MemoryStream();
        pdf.Save(stream);
        return stream.ToArray();
    }

    private static void Render(PdfDocument pdf, PageDescriptor page)
    {
        var (pageWidth, pageHeight, margin) = (page.PageSize.Width, page.PageSize.Height, page.MarginPoints);
        using var measure = XGraphics.CreateMeasureContext(new XSize(pageWidth, pageHeight), XGraphicsUnit.Point, XPageDirection.Downwards);
        var context = new Context(measure, page.Style);
        var width = pageWidth - 2 * margin;
        var header = Block.Merge(page.HeaderSlot.Layout(width, context));
        var footer = Block.Merge(page.FooterSlot.Layout(width, context));
        var body = page.ContentSlot.Layout(width, context);
        var (top, bottom) = (margin + header.Height, pageHeight - margin - footer.Height);

        var next = 0;
        do
        {
            var sheet = pdf.AddPage();
            sheet.Width = XUnit.FromPoint(pageWidth);
            sheet.Height = XUnit.FromPoint(pageHeight);
            using var g = XGraphics.FromPdfPage(sheet);
            header.Draw(g, margin, margin);
            footer.Draw(g, margin, bottom);

            var y = top;
            for (var first = true; next < body.Count; next++, first = false)
            {
                var block = body[next];
                // The first block on each page is drawn even when it is taller than the content
                // area, so an oversized block runs past the footer and off the page. QuestPDF
                // instead stops with a layout exception when content can never fit.
                if (!first && y + block.Height > bottom + 0.01f) break;
                if (first && next > 0 && block.Repeat is { } repeat)
                {
                    repeat.Draw(g, margin, y);
                    y += repeat.Height;
                }

                block.Draw(g, margin, y);
                y += block.Height;
            }
        }
        while (next < body.Count);
    }
}

/// <summary>
/// Maps font families to TrueType files on this machine: names with "mono", "consolas" or "courier" to a
/// monospace face, every other name to a sans face (DejaVu from Debian's fonts-dejavu-core, else Liberation or
/// the Windows faces).
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly Dictionary<string, string[]> Faces = new()
    {
        ["sans"] = new[] { "DejaVuSans.ttf", "LiberationSans-Regular.ttf", "arial.ttf" },
        ["sans-bold"] = new[] { "DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf", "arialbd.ttf" },
        ["mono"] = new[] { "DejaVuSansMono.ttf", "LiberationMono-Regular.ttf", "consola.ttf" },
        ["mono-bold"] = new[] { "DejaVuSansMono-Bold.ttf", "LiberationMono-Bold.ttf", "consolab.ttf" },
    };

    private static readonly Lazy<Dictionary<string, string>> Files = new(() =>
        new[] { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) }
            .Where(d => d.Length > 0 && Directory.Exists(d))
            .SelectMany(d => Directory.EnumerateFiles(d, "*.ttf", SearchOption.AllDirectories))
            .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(f => f.Key!, f => f.First(), StringComparer.OrdinalIgnoreCase));

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var name = familyName.ToLowerInvariant();
        var mono = name.Contains("mono") || name.Contains("consolas") || name.Contains("courier");
        return new FontResolverInfo((mono ? "mono" : "sans") + (bold ? "-bold" : ""));
    }

    public byte[] GetFont(string faceName)
    {
        foreach (var file in Faces[faceName])
        {
            if (Files.Value.TryGetValue(file, out var path)) return File.ReadAllBytes(path);
        }

        throw new InvalidOperationException(
            $"No TrueType font for '{faceName}' ({string.Join(", ", Faces[faceName])}); install fonts-dejavu-core.");
    }
}
