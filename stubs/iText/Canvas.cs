// Stand-in replacement for iText 7's iText.Kernel.Pdf.Canvas and .Canvas.Draw (only what SEOTool calls).
using iText.Kernel.Colors;

namespace iText.Kernel.Pdf.Canvas
{
    /// <summary>Draws on a page, beneath its laid-out content.</summary>
    public class PdfCanvas
    {
        private readonly iTextSharp.text.pdf.PdfContentByte _content;

        public PdfCanvas(PdfPage page) { _content = page.Under; }

        public PdfCanvas SetFillColor(Color color) { _content.SetColorFill(color.Native); return this; }

        public PdfCanvas Rectangle(double x, double y, double width, double height)
        {
            _content.Rectangle((float)x, (float)y, (float)width, (float)height);
            return this;
        }

        public PdfCanvas Fill() { _content.Fill(); return this; }
    }
}

namespace iText.Kernel.Pdf.Canvas.Draw
{
    /// <summary>A solid line of the given width, drawn by a LineSeparator.</summary>
    public class SolidLine
    {
        internal float LineWidth { get; }

        public SolidLine(float lineWidth) { LineWidth = lineWidth; }
    }
}
