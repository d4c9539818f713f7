// Stand-in replacement for iText 7's font namespaces: the program only imports them, so each only has to exist.
namespace iText.IO.Font
{
    /// <summary>Makes the namespace iText.IO.Font exist; nothing uses it.</summary>
    internal static class FontNamespace { }
}

namespace iText.IO.Font.Constants
{
    /// <summary>Makes the namespace iText.IO.Font.Constants exist; nothing uses it.</summary>
    internal static class FontConstantsNamespace { }
}

namespace iText.Kernel.Font
{
    /// <summary>Makes the namespace iText.Kernel.Font exist; nothing uses it.</summary>
    internal static class KernelFontNamespace { }
}
