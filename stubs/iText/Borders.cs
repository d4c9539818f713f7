// Stand-in replacement for iText 7's iText.Layout.Borders (only what SEOTool calls).
using iText.Kernel.Colors;

namespace iText.Layout.Borders;

/// <summary>A cell border; NO_BORDER (null) draws none.</summary>
public abstract class Border
{
    public static readonly Border? NO_BORDER = null;

    internal Color Color { get; }
    internal float Width { get; }

    protected Border(Color color, float width) { Color = color; Width = width; }
}

/// <summary>A solid border line.</summary>
public class SolidBorder : Border
{
    public SolidBorder(Color color, float width) : base(color, width) { }
}
