// Stand-in replacement for iText 7's iText.Kernel.Colors (only what SEOTool calls), drawn with iTextSharp.LGPLv2.Core.
namespace iText.Kernel.Colors;

/// <summary>A colour for fills, text and borders.</summary>
public class Color
{
    internal static readonly Color Black = new DeviceRgb(0, 0, 0);

    internal iTextSharp.text.BaseColor Native { get; }

    internal Color(iTextSharp.text.BaseColor native) { Native = native; }
}

/// <summary>An RGB colour from 0–255 components.</summary>
public class DeviceRgb : Color
{
    public DeviceRgb(int red, int green, int blue) : base(new iTextSharp.text.BaseColor(red, green, blue)) { }
}
