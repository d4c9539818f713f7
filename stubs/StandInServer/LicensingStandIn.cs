// Stand-in for the licensing server (licensing.seotool.app/api/v1): it refuses every activation,
// deactivation, verification and payment submission with the message from its data section, and
// lists the active plans and the payment configuration from it. Data section "licensing":
//   { "refusal_message": "...", "plans": [ { "id": 1, "name": "...", "price": 4999, "is_active": true } ],
//     "payment_config": { "payment_methods": [...], "support": {...} } }
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// The licensing server: always refuses; plans and payment configuration come from the data file.
/// </summary>
public class LicensingStandIn : IStandInModule
{
    private const string Base = "/licensing.seotool.app/api/v1";

    public void Map(WebApplication app, JsonObject data)
    {
        var section = data["licensing"] as JsonObject ?? new JsonObject();
        string refusal = (string?)section["refusal_message"] ?? "This licensing server does not issue licences.";

        foreach (var path in new[] { "/license/activate", "/license/deactivate", "/license/verify", "/payments/manual" })
        {
            app.MapPost(Base + path, () => Json(new JsonObject { ["success"] = false, ["message"] = refusal }, 403));
        }

        app.MapGet(Base + "/plans", () =>
        {
            var plans = new JsonArray();
            foreach (var plan in (section["plans"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                if ((bool?)plan["is_active"] ?? true) plans.Add(plan.DeepClone());
            }
            return Json(new JsonObject { ["success"] = true, ["plans"] = plans });
        });

        app.MapGet(Base + "/payment-config", () =>
            section["payment_config"] is JsonObject config ? Json(config) : Results.NotFound());
    }

    internal static IResult Json(JsonNode body, int status = 200) =>
        Results.Text(body.ToJsonString(), "application/json", statusCode: status);
}
