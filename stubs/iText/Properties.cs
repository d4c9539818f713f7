// Stand-in replacement for iText 7's iText.Layout.Properties (only what SEOTool calls).
namespace iText.Layout.Properties;

/// <summary>Horizontal alignment of text; left when none is set.</summary>
public enum TextAlignment
{
    CENTER
}

/// <summary>Where an AreaBreak continues.</summary>
public enum AreaBreakType
{
    NEXT_PAGE
}

/// <summary>A length given as a percentage of the available width.</summary>
public class UnitValue
{
    internal float Percent { get; }

    private UnitValue(float percent) { Percent = percent; }

    public static UnitValue CreatePercentValue(float percent) => new(percent);

    /// <summary>Relative column weights as percentages that add up to 100.</summary>
    public static UnitValue[] CreatePercentArray(float[] weights)
    {
        float sum = weights.Sum();
        return weights.Select(w => new UnitValue(w * 100 / sum)).ToArray();
    }
}
