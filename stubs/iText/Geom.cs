// Stand-in replacement for iText 7's iText.Kernel.Geom (only what SEOTool calls).
namespace iText.Kernel.Geom;

/// <summary>A width and height in points.</summary>
public class Rectangle
{
    private readonly float _width;
    private readonly float _height;

    internal Rectangle(float width, float height) { _width = width; _height = height; }

    public float GetWidth() => _width;

    public float GetHeight() => _height;
}

/// <summary>A page size.</summary>
public class PageSize : Rectangle
{
    public static readonly PageSize A4 = new(595, 842);

    internal PageSize(float width, float height) : base(width, height) { }
}
