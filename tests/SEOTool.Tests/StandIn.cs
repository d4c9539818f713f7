using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SEOTool.Services;
using SEOTool.StandIn;
using Xunit;

namespace SEOTool.Tests;

/// <summary>
/// Tests that talk to the outside services run one at a time: they point the process-wide
/// endpoint setting at their own stand-in server.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class StandInCollection { public const string Name = "StandIn"; }

/// <summary>
/// Starts the stand-in server on 127.0.0.1 with the given data and points the program's outside
/// addresses at it until disposed.
/// </summary>
internal sealed class StandIn : IDisposable
{
    private readonly WebApplication _app;
    public string BaseUrl { get; }

    public StandIn(object data)
    {
        int port = LocalSite.FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        string file = Path.Combine(TestEnvironment.Root, $"standin-{port}.json");
        File.WriteAllText(file, JsonSerializer.Serialize(data));
        _app = StandInServer.Start(BaseUrl, file);
        Environment.SetEnvironmentVariable(ServiceEndpoints.OverrideVariable, BaseUrl);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(ServiceEndpoints.OverrideVariable, null);
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }
}
