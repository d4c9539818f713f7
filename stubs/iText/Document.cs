// Stand-in replacement for iText 7's iText.Layout.Document (only what SEOTool calls): iTextSharp.LGPLv2.Core lays out and writes the pages.
using iText.Kernel.Events;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout.Element;

namespace iText.Layout;

/// <summary>
/// Lays block elements out on the pages of a PdfDocument, top to bottom, starting new pages as
/// they fill. Close writes the file and closes its stream.
/// </summary>
public class Document
{
    private readonly iTextSharp.text.Document _native;

    public Document(PdfDocument pdf, PageSize pageSize)
    {
        _native = new iTextSharp.text.Document(new iTextSharp.text.Rectangle(pageSize.GetWidth(), pageSize.GetHeight()));
        var writer = iTextSharp.text.pdf.PdfWriter.GetInstance(_native, pdf.Writer.Stream);
        writer.PageEvent = new StartPageEvents(pdf, pageSize);
        pdf.Native = _native;
    }

    public void SetMargins(float top, float right, float bottom, float left) => _native.SetMargins(left, right, top, bottom);

    public Document Add(IBlockElement element)
    {
        Open();
        _native.Add(((INativeBlock)element).ToNative(null));
        return this;
    }

    public Document Add(AreaBreak areaBreak)
    {
        Open();
        _native.NewPage();
        return this;
    }

    public void Close()
    {
        Open();
        _native.Close();
    }

    /// <summary>Opens the pages on the first use, so that margins set after construction hold from the first page.</summary>
    private void Open()
    {
        if (!_native.IsOpen()) _native.Open();
    }

    /// <summary>Raises the document's START_PAGE handlers as iTextSharp begins each page.</summary>
    private sealed class StartPageEvents : iTextSharp.text.pdf.PdfPageEventHelper
    {
        private readonly PdfDocument _pdf;
        private readonly PageSize _pageSize;

        public StartPageEvents(PdfDocument pdf, PageSize pageSize) { _pdf = pdf; _pageSize = pageSize; }

        public override void OnStartPage(iTextSharp.text.pdf.PdfWriter writer, iTextSharp.text.Document document)
        {
            var e = new PdfDocumentEvent(new PdfPage(writer.DirectContentUnder, _pageSize));
            foreach (var handler in _pdf.StartPageHandlers) handler.HandleEvent(e);
        }
    }
}
