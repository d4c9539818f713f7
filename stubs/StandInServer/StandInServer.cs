// Stand-in server: a small replacement, for tests and local runs, of the outside web services
// that SEOTool calls (Google Search Console and sign-in, Bing Webmaster, DataForSEO, ValueSERP,
// SerpApi, OpenPageRank, PageSpeed Insights, the search pages, the licensing and account
// service). It listens on 127.0.0.1 and serves each service under its original host name as the
// first path segment, as SEOTool's ServiceEndpoints sends it when SEOTOOL_SERVICE_BASE_URL points
// here. It answers from a JSON data file that the caller gives it; each service is one
// IStandInModule in this folder and reads its own section of that file.
//
//   dotnet run --project stubs/StandInServer -- http://127.0.0.1:5199 data.json
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// One outside service: maps its endpoints, under /{original host}/..., reading the data file.
/// </summary>
public interface IStandInModule
{
    void Map(WebApplication app, JsonObject data);
}

public static class StandInServer
{
    /// <summary>
    /// Starts the stand-in at <paramref name="url"/> (http://127.0.0.1:port) serving the data file.
    /// </summary>
    public static WebApplication Start(string url, string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))?.AsObject() ?? new JsonObject();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        foreach (var type in typeof(StandInServer).Assembly.GetTypes()
                     .Where(t => typeof(IStandInModule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
        {
            ((IStandInModule)Activator.CreateInstance(type)!).Map(app, data);
        }

        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: StandInServer http://127.0.0.1:PORT data.json");
            Environment.Exit(2);
        }
        var app = Start(args[0], args[1]);
        Console.WriteLine($"Stand-in server listening on {args[0]}");
        app.WaitForShutdown();
    }
}
