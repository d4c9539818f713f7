// Stand-in replacement for iText 7's iText.Layout.Element (only what SEOTool calls): each element
// becomes an iTextSharp.LGPLv2.Core element when it is added, and iTextSharp lays it out.
using iText.Kernel.Colors;
using iText.Kernel.Pdf.Canvas.Draw;
using iText.Layout.Borders;
using iText.Layout.Properties;
using iTextSharp.text.pdf;
using NativeElement = iTextSharp.text.Element;
using NativeRectangle = iTextSharp.text.Rectangle;

namespace iText.Layout.Element;

/// <summary>An element that a Document or a Cell stacks vertically.</summary>
public interface IBlockElement
{
}

/// <summary>Turns a block element into its iTextSharp element.</summary>
internal interface INativeBlock
{
    iTextSharp.text.IElement ToNative(TextAlignment? inheritedAlignment);
}

/// <summary>A block element with top and bottom margins; the setters return the element itself.</summary>
public abstract class BlockElement<T> : IBlockElement, INativeBlock where T : BlockElement<T>
{
    internal float? MarginTop { get; private set; }
    internal float? MarginBottom { get; private set; }

    public T SetMarginTop(float value) { MarginTop = value; return (T)this; }

    public T SetMarginBottom(float value) { MarginBottom = value; return (T)this; }

    iTextSharp.text.IElement INativeBlock.ToNative(TextAlignment? inheritedAlignment) => ToNative(inheritedAlignment);

    internal abstract iTextSharp.text.IElement ToNative(TextAlignment? inheritedAlignment);
}

/// <summary>A paragraph of Helvetica text (12 pt black unless set), with a 4 pt bottom margin by default.</summary>
public class Paragraph : BlockElement<Paragraph>
{
    private readonly string _text;
    private float _fontSize = 12;
    private Color _fontColor = Color.Black;
    private bool _bold;
    private TextAlignment? _alignment;

    public Paragraph(string text) { _text = text; }

    public Paragraph SetFontSize(float size) { _fontSize = size; return this; }

    public Paragraph SetFontColor(Color color) { _fontColor = color; return this; }

    public Paragraph SetBold() { _bold = true; return this; }

    public Paragraph SetTextAlignment(TextAlignment alignment) { _alignment = alignment; return this; }

    internal override iTextSharp.text.IElement ToNative(TextAlignment? inheritedAlignment)
    {
        var font = new iTextSharp.text.Font(iTextSharp.text.Font.HELVETICA, _fontSize,
            _bold ? iTextSharp.text.Font.BOLD : iTextSharp.text.Font.NORMAL, _fontColor.Native);
        var p = new iTextSharp.text.Paragraph(_text, font)
        {
            SpacingBefore = MarginTop ?? 0,
            SpacingAfter = MarginBottom ?? 4
        };
        p.SetLeading(0, 1.2f);
        if ((_alignment ?? inheritedAlignment) == TextAlignment.CENTER) p.Alignment = NativeElement.ALIGN_CENTER;
        return p;
    }
}

/// <summary>A table with relative column widths; its header cells repeat on each page it runs onto.</summary>
public class Table : BlockElement<Table>
{
    private readonly float[] _columnPercents;
    private float? _widthPercent;
    private readonly List<Cell> _headerCells = new();
    private readonly List<Cell> _cells = new();

    public Table(UnitValue[] columnWidths) { _columnPercents = columnWidths.Select(w => w.Percent).ToArray(); }

    public Table UseAllAvailableWidth() { _widthPercent = 100; return this; }

    public Table SetWidth(UnitValue width) { _widthPercent = width.Percent; return this; }

    public Table AddCell(Cell cell) { _cells.Add(cell); return this; }

    public Table AddHeaderCell(Cell cell) { _headerCells.Add(cell); return this; }

    internal override iTextSharp.text.IElement ToNative(TextAlignment? inheritedAlignment)
    {
        var table = new PdfPTable(_columnPercents)
        {
            HorizontalAlignment = NativeElement.ALIGN_LEFT,
            SpacingBefore = MarginTop ?? 0,
            SpacingAfter = MarginBottom ?? 0,
            HeaderRows = (_headerCells.Count + _columnPercents.Length - 1) / _columnPercents.Length
        };
        if (_widthPercent.HasValue) table.WidthPercentage = _widthPercent.Value;
        foreach (var cell in _headerCells.Concat(_cells)) table.AddCell(cell.ToNative());
        return table;
    }
}

/// <summary>A table cell holding block elements; by default a 0.5 pt black border and 2 pt padding.</summary>
public class Cell
{
    private readonly List<IBlockElement> _content = new();
    private Color? _background;
    private Border? _top, _right, _bottom, _left;
    private float _paddingTop = 2, _paddingRight = 2, _paddingBottom = 2, _paddingLeft = 2;
    private TextAlignment? _alignment;

    public Cell() { _top = _right = _bottom = _left = new SolidBorder(Color.Black, 0.5f); }

    public Cell Add(IBlockElement element) { _content.Add(element); return this; }

    public Cell SetBackgroundColor(Color color) { _background = color; return this; }

    public Cell SetBorder(Border? border) { _top = _right = _bottom = _left = border; return this; }

    public Cell SetBorderTop(Border? border) { _top = border; return this; }

    public Cell SetBorderBottom(Border? border) { _bottom = border; return this; }

    public Cell SetBorderLeft(Border? border) { _left = border; return this; }

    public Cell SetBorderRight(Border? border) { _right = border; return this; }

    public Cell SetPadding(float padding) { _paddingTop = _paddingRight = _paddingBottom = _paddingLeft = padding; return this; }

    public Cell SetPaddingTop(float padding) { _paddingTop = padding; return this; }

    public Cell SetPaddingBottom(float padding) { _paddingBottom = padding; return this; }

    /// <summary>The alignment of the paragraphs inside that set none of their own.</summary>
    public Cell SetTextAlignment(TextAlignment alignment) { _alignment = alignment; return this; }

    internal PdfPCell ToNative()
    {
        var cell = new PdfPCell
        {
            Border = NativeRectangle.NO_BORDER,
            UseVariableBorders = true,
            PaddingTop = _paddingTop,
            PaddingRight = _paddingRight,
            PaddingBottom = _paddingBottom,
            PaddingLeft = _paddingLeft
        };
        if (_background != null) cell.BackgroundColor = _background.Native;
        if (_top != null) { cell.BorderWidthTop = _top.Width; cell.BorderColorTop = _top.Color.Native; }
        if (_right != null) { cell.BorderWidthRight = _right.Width; cell.BorderColorRight = _right.Color.Native; }
        if (_bottom != null) { cell.BorderWidthBottom = _bottom.Width; cell.BorderColorBottom = _bottom.Color.Native; }
        if (_left != null) { cell.BorderWidthLeft = _left.Width; cell.BorderColorLeft = _left.Color.Native; }
        foreach (var element in _content) cell.AddElement(((INativeBlock)element).ToNative(_alignment));
        return cell;
    }
}

/// <summary>A horizontal rule across the full width.</summary>
public class LineSeparator : BlockElement<LineSeparator>
{
    private readonly SolidLine _line;
    private Color _stroke = Color.Black;

    public LineSeparator(SolidLine line) { _line = line; }

    public LineSeparator SetStrokeColor(Color color) { _stroke = color; return this; }

    internal override iTextSharp.text.IElement ToNative(TextAlignment? inheritedAlignment)
    {
        var rule = new iTextSharp.text.pdf.draw.LineSeparator(_line.LineWidth, 100, _stroke.Native, NativeElement.ALIGN_CENTER, 0);
        return new iTextSharp.text.Paragraph(new iTextSharp.text.Chunk(rule))
        {
            SpacingBefore = MarginTop ?? 0,
            SpacingAfter = MarginBottom ?? 0
        };
    }
}

/// <summary>Ends the current page; what follows starts on the next one.</summary>
public class AreaBreak
{
    public AreaBreak(AreaBreakType type) { }
}
