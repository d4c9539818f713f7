// Stand-in server: helpers the service modules share to read their section of the data file and
// to check the key a request carries.
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// Reading the data file. A section's "keys" object maps each accepted key to the HTTP status the
/// service answers it with (200 when served normally, e.g. 429 for a key over its quota, 500 for
/// a provider failure); any other key gets 401.
/// </summary>
public static class StandInData
{
    /// <summary>The module's section, or an empty one when the data file has none.</summary>
    public static JsonObject Section(JsonObject data, string name) => data[name] as JsonObject ?? new JsonObject();

    /// <summary>The status a key is answered with: its entry under "keys", or 401.</summary>
    public static int KeyStatus(JsonObject section, string? key)
        => !string.IsNullOrEmpty(key) && section["keys"] is JsonObject keys && keys[key] is JsonNode status
            ? (int)status : 401;

    /// <summary>A JSON body with the given status.</summary>
    public static IResult Json(JsonNode? body, int status = 200)
        => Results.Content(body?.ToJsonString() ?? "null", "application/json", null, status);

    /// <summary>A copy of a node, so a reply can be shaped without touching the data.</summary>
    public static JsonNode? Copy(JsonNode? node) => node?.DeepClone();

    /// <summary>The non-null items of a JSON array; none when the node is not an array.</summary>
    public static IEnumerable<JsonNode> Items(JsonNode? node) => (node as JsonArray)?.Where(n => n != null).Select(n => n!) ?? [];
}
