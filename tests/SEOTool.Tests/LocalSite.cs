using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SEOTool.Tests;

/// <summary>
/// A small web site on 127.0.0.1 for the tests: each path answers with the status, content type,
/// body and headers given for it; any other path answers 404. Routes may change while it runs.
/// </summary>
internal sealed class LocalSite : IDisposable
{
    /// <summary>
    /// Headers is optional; null adds no headers beyond the status and content type.
    /// </summary>
    public record Page(int Status, string ContentType, byte[] Body, IDictionary<string, string>? Headers = null);

    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keys ignore case, so a route for "/About" also answers "/about".
    /// </summary>
    public ConcurrentDictionary<string, Page> Routes { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Answers run in parallel and a ConcurrentBag keeps no order, so tests can check which paths
    /// were asked for but not in what order.
    /// </summary>
    public ConcurrentBag<string> Requested { get; } = new();
    public string BaseUrl { get; }

    public LocalSite()
    {
        BaseUrl = $"http://127.0.0.1:{FreePort()}";
        // HttpListener accepts only prefixes that end with a slash, so the root of BaseUrl is
        // added rather than BaseUrl itself.
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The loop is not awaited; it runs until the listener stops.
        _ = Task.Run(LoopAsync);
    }

    /// <summary>
    /// A port on 127.0.0.1 that nothing listens on now.
    /// </summary>
    internal static int FreePort()
    {
        // Port 0 makes the system choose an unused port. LocalEndpoint reports which one, and Stop
        // frees it for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Html, Text and Add return this, so routes can be chained onto the constructor, as in new
    /// LocalSite().Html(...).
    /// </summary>
    public LocalSite Html(string path, string html, int status = 200) =>
        Add(path, new Page(status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html)));

    public LocalSite Text(string path, string contentType, string body, int status = 200) =>
        Add(path, new Page(status, contentType, Encoding.UTF8.GetBytes(body)));

    /// <summary>
    /// Assigning by index replaces an earlier page for the same path instead of throwing.
    /// </summary>
    public LocalSite Add(string path, Page page) { Routes[path] = page; return this; }

    public string Url(string path) => BaseUrl + path;

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose has stopped the listener; returning then ends
            // the loop quietly.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // Each request is answered on its own task, so a slow answer does not hold up
            // accepting the next request.
            _ = Task.Run(() => Answer(ctx));
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url!.PathAndQuery;
        Requested.Add(path);
        // The full path with its query is tried first, then the path alone. A route "/p" therefore
        // also answers "/p?x=1", while a route that includes a query matches only that query.
        if (!Routes.TryGetValue(path, out var page) && !Routes.TryGetValue(ctx.Request.Url.AbsolutePath, out page))
            page = new Page(404, "text/html", Encoding.UTF8.GetBytes("<html><head><title>Not found</title></head><body>Not found</body></html>"));
        // Any failure while writing the response is ignored and that request is simply dropped.
        try
        {
            ctx.Response.StatusCode = page.Status;
            ctx.Response.ContentType = page.ContentType;
            foreach (var h in page.Headers ?? new Dictionary<string, string>()) ctx.Response.Headers[h.Key] = h.Value;
            // A HEAD request gets the status and headers but no body.
            if (ctx.Request.HttpMethod != "HEAD") ctx.Response.OutputStream.Write(page.Body);
            ctx.Response.Close();
        }
        catch { }
    }

    public void Dispose()
    {
        // Stopping the listener makes the pending GetContextAsync in LoopAsync throw, which ends
        // the loop. Errors here are ignored, so a second Dispose does no harm.
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
