// Stand-in for QuestPDF (not served on NuGet): the fluent document, page, container and text members the
// fiscal receipt (CalvoRia.Modules.Fiscalization) and payslip (CalvoRia.Modules.Payslips) generators call. Each call adds an element to a layout tree;
// GeneratePdf lays the tree out (Layout.cs) and draws it with PDFsharp.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages = new();

    public static Document Create(Action<DocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document._pages));
        return document;
    }

    public byte[] GeneratePdf() => Renderer.Render(_pages);
}

public sealed class DocumentContainer
{
    private readonly List<PageDescriptor> _pages;
    internal DocumentContainer(List<PageDescriptor> pages) => _pages = pages;

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal TextStyle Style { get; private set; } = new();
    internal Slot HeaderSlot { get; } = new();
    internal Slot ContentSlot { get; } = new();
    internal Slot FooterSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;
    /// <summary>
    /// Only Unit.Millimetre is converted here, and any other unit, such as centimetres or inches,
    /// is taken as points, unlike QuestPDF, which converts every Unit value to points.
    /// </summary>
    public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = unit == Unit.Millimetre ? value * 72f / 25.4f : value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal ColumnElement Column { get; } = new();
    public void Spacing(float value) => Column.Spacing = value;
    public IContainer Item() => Column.Add();
}

public sealed class RowDescriptor
{
    internal RowElement Row { get; } = new();
    public IContainer RelativeItem(float size = 1) => Row.Add(false, size);
    public IContainer ConstantItem(float size) => Row.Add(true, size);
}

public sealed class TableDescriptor
{
    internal TableElement Table { get; } = new();
    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Table.Columns));
    public void Header(Action<TableCellDescriptor> handler) => handler(new(Table.HeaderCells));
    public IContainer Cell() => TableElement.Add(Table.Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<(bool Constant, float Size)> _columns;
    internal TableColumnsDefinitionDescriptor(List<(bool, float)> columns) => _columns = columns;
    public void RelativeColumn(float size = 1) => _columns.Add((false, size));
    public void ConstantColumn(float size) => _columns.Add((true, size));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;
    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;
    public IContainer Cell() => TableElement.Add(_cells);
}

/// <summary>Styles one text block; every call changes the block it was returned for.</summary>
public sealed class TextBlockDescriptor
{
    private readonly TextElement _text;
    internal TextBlockDescriptor(TextElement text) => _text = text;

    private TextBlockDescriptor Set(Func<TextStyle, TextStyle> change)
    {
        _text.Style = change(_text.Style);
        return this;
    }

    public TextBlockDescriptor Bold() => Set(s => s with { IsBold = true });
    public TextBlockDescriptor FontSize(float value) => Set(s => s.FontSize(value));
    public TextBlockDescriptor FontColor(string color) => Set(s => s.FontColor(color));
    public TextBlockDescriptor FontFamily(string family) => Set(s => s.FontFamily(family));
    public TextBlockDescriptor LetterSpacing(float value) => Set(s => s with { Spacing = value });

    public TextBlockDescriptor AlignCenter()
    {
        _text.Align = 1;
        return this;
    }

    public TextBlockDescriptor AlignRight()
    {
        _text.Align = 2;
        return this;
    }
}

/// <summary>Builds a text block line by line under its own default style.</summary>
public sealed class TextDescriptor
{
    private readonly TextElement _text;
    internal TextDescriptor(TextElement text) => _text = text;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _text.Style = style(_text.Style);
    /// <summary>
    /// Returns nothing, so a single line cannot be styled on its own here, whereas QuestPDF's Line
    /// returns a span descriptor for styling that line.
    /// </summary>
    public void Line(string? text) => _text.Paragraphs.Add(text ?? string.Empty);
}

public sealed class ImageDescriptor
{
    private readonly ImageElement _image;
    internal ImageDescriptor(ImageElement image) => _image = image;

    /// <summary>Scales the image to fit both the width and the height it is given, keeping its aspect.</summary>
    public ImageDescriptor FitArea()
    {
        _image.FitArea = true;
        return this;
    }
}

public static class ContainerExtensions
{
    private static T Put<T>(IContainer container, T element) where T : Element
    {
        ((Slot)container).Child = element;
        // A second child given to the same slot silently replaces the first here, whereas QuestPDF
        // throws a DocumentComposeException when a single-child container is given another child.
        return element;
    }

    private static IContainer Wrap(IContainer container, WrapperElement element) => Put(container, element).Inner;

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Put(container, descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Put(container, descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Put(container, descriptor.Table);
    }

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var element = Put(container, new TextElement());
        element.Paragraphs.Add(text ?? string.Empty);
        return new TextBlockDescriptor(element);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content) =>
        content(new TextDescriptor(Put(container, new TextElement())));

    public static ImageDescriptor Image(this IContainer container, byte[] imageData) =>
        new(Put(container, new ImageElement(imageData)));

    public static void LineHorizontal(this IContainer container, float thickness) =>
        Put(container, new LineElement(thickness));

    public static IContainer Padding(this IContainer container, float value) => Wrap(container, new PaddingElement(value, value, value, value));
    public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, new PaddingElement(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer container, float value) => Wrap(container, new PaddingElement(0, 0, 0, value));
    public static IContainer PaddingLeft(this IContainer container, float value) => Wrap(container, new PaddingElement(value, 0, 0, 0));
    public static IContainer PaddingVertical(this IContainer container, float value) => Wrap(container, new PaddingElement(0, value, 0, value));
    public static IContainer PaddingHorizontal(this IContainer container, float value) => Wrap(container, new PaddingElement(value, 0, value, 0));

    public static IContainer AlignRight(this IContainer container) => Wrap(container, new AlignElement(2));

    public static IContainer BorderTop(this IContainer container, float value) => Wrap(container, new BorderElement(0, value, 0, 0));
    public static IContainer BorderBottom(this IContainer container, float value) => Wrap(container, new BorderElement(0, 0, 0, value));
    public static IContainer BorderLeft(this IContainer container, float value) => Wrap(container, new BorderElement(value, 0, 0, 0));

    /// <summary>Colours the border added just before this call.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (((Slot)container).Owner is BorderElement border)
        {
            border.Color = color;
        }

        return container;
    }

    public static IContainer Background(this IContainer container, string color) => Wrap(container, new BackgroundElement(color));

    public static IContainer Height(this IContainer container, float value) => Wrap(container, new HeightElement(value));
}
