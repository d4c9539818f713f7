// Stand-in replacement for iText 7's iText.Kernel.Pdf (only what SEOTool calls): the writing is done by iTextSharp.LGPLv2.Core.
using iText.Kernel.Events;
using iText.Kernel.Geom;

namespace iText.Kernel.Pdf;

/// <summary>The stream a PDF document is written to.</summary>
public class PdfWriter : IDisposable
{
    internal Stream Stream { get; }

    public PdfWriter(Stream stream) { Stream = stream; }

    public void Dispose() => Stream.Dispose();
}

/// <summary>
/// A PDF document on a writer. The layout Document lays its pages out with iTextSharp; this
/// object keeps the page event handlers and closes the file when disposed.
/// </summary>
public class PdfDocument : IDisposable
{
    internal PdfWriter Writer { get; }
    internal List<IEventHandler> StartPageHandlers { get; } = new();
    internal iTextSharp.text.Document? Native { get; set; }

    public PdfDocument(PdfWriter writer) { Writer = writer; }

    public void AddEventHandler(string type, IEventHandler handler)
    {
        if (type == PdfDocumentEvent.START_PAGE) StartPageHandlers.Add(handler);
    }

    public void Dispose()
    {
        if (Native != null && Native.IsOpen()) Native.Close();
        Writer.Dispose();
    }
}

/// <summary>A page of the document being written.</summary>
public class PdfPage
{
    internal iTextSharp.text.pdf.PdfContentByte Under { get; }
    private readonly Rectangle _size;

    internal PdfPage(iTextSharp.text.pdf.PdfContentByte under, Rectangle size) { Under = under; _size = size; }

    public Rectangle GetPageSize() => _size;
}
