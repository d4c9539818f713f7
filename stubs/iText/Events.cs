// Stand-in replacement for iText 7's iText.Kernel.Events (only what SEOTool calls).
using iText.Kernel.Pdf;

namespace iText.Kernel.Events;

/// <summary>An event raised by a PDF document.</summary>
public class Event
{
}

/// <summary>Handles the events a document raises.</summary>
public interface IEventHandler
{
    void HandleEvent(Event e);
}

/// <summary>A document event about one page; START_PAGE is raised as each page begins, before its content.</summary>
public class PdfDocumentEvent : Event
{
    public const string START_PAGE = "StartPdfPage";

    private readonly PdfPage _page;

    internal PdfDocumentEvent(PdfPage page) { _page = page; }

    public PdfPage GetPage() => _page;
}
