// Stand-in for the customer account service (licensing.seotool.app/api/v1/customer): sign-up,
// sign-in with the registered password, profile update (Bearer token, 401 for a wrong one),
// feedback, countries, active broadcasts and the upgrade-button setting. Data section "account":
//   { "customers": [ { "name", "email", "password", "phone", "country", "country_id" } ],
//     "countries": [ { "id", "name", "iso2", "code" } ],
//     "broadcasts": [ { "id", "title", "message", "type", "active", ... } ],
//     "show_upgrade_button": true }
// Accounts, sessions and feedback live in memory for the server's lifetime.
using System.Text.Json.Nodes;

namespace SEOTool.StandIn;

/// <summary>
/// The account service, answering from its data section and the accounts registered since start.
/// </summary>
public class AccountStandIn : IStandInModule
{
    private const string Base = "/licensing.seotool.app/api/v1/customer";
    private readonly object _lock = new();
    private readonly Dictionary<string, JsonObject> _customers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _tokens = new();
    private readonly List<JsonObject> _feedback = new();

    public void Map(WebApplication app, JsonObject data)
    {
        var section = data["account"] as JsonObject ?? new JsonObject();
        foreach (var c in (section["customers"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            _customers[(string?)c["email"] ?? ""] = (JsonObject)c.DeepClone();
        }

        app.MapPost(Base + "/register", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            string email = ((string?)body["email"] ?? "").Trim();
            string password = (string?)body["password"] ?? "";
            if (string.IsNullOrWhiteSpace((string?)body["name"]) || !email.Contains('@') || password.Length < 6)
                return Refuse(400, "Name, a valid email and a password of at least 6 characters are required.");
            lock (_lock)
            {
                if (_customers.ContainsKey(email)) return Refuse(409, "An account with this email already exists.");
                var customer = new JsonObject
                {
                    ["name"] = (string?)body["name"], ["email"] = email, ["password"] = password,
                    ["phone"] = (string?)body["phone"] ?? "", ["country"] = (string?)body["country"] ?? "",
                    ["country_id"] = body["country_id"]?.DeepClone(), ["hwid"] = (string?)body["hwid"] ?? ""
                };
                _customers[email] = customer;
                return SignedIn(customer, "Account created.");
            }
        });

        app.MapPost(Base + "/login", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            lock (_lock)
            {
                if (!_customers.TryGetValue(((string?)body["email"] ?? "").Trim(), out var customer) || (string?)customer["password"] != (string?)body["password"])
                    return Refuse(401, "Invalid email or password.");
                return SignedIn(customer, "Signed in.");
            }
        });

        app.MapPost(Base + "/profile", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            lock (_lock)
            {
                var customer = Authorized(request);
                if (customer == null) return Refuse(401, "Session expired. Please sign in again.");
                if (string.IsNullOrWhiteSpace((string?)body["name"])) return Refuse(400, "Name is required.");
                foreach (var field in new[] { "name", "phone", "country", "country_id" }) customer[field] = body[field]?.DeepClone();
                string? newPassword = (string?)body["new_password"];
                if (!string.IsNullOrEmpty(newPassword)) customer["password"] = newPassword;
                return LicensingStandIn.Json(new JsonObject { ["success"] = true, ["message"] = "Profile updated.", ["customer"] = Public(customer) });
            }
        });

        app.MapPost(Base + "/feedback", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            lock (_lock)
            {
                if (request.Headers.Authorization.Count > 0 && Authorized(request) == null) return Refuse(401, "Session expired. Please sign in again.");
                if (string.IsNullOrWhiteSpace((string?)body["subject"]) || string.IsNullOrWhiteSpace((string?)body["message"]))
                    return Refuse(400, "Subject and message are required.");
                _feedback.Add(body);
                return LicensingStandIn.Json(new JsonObject { ["success"] = true, ["message"] = $"Feedback #{_feedback.Count} received. Thank you!" });
            }
        });

        app.MapGet(Base + "/countries", () =>
            LicensingStandIn.Json(new JsonObject { ["success"] = true, ["countries"] = section["countries"]?.DeepClone() ?? new JsonArray() }));

        app.MapGet(Base + "/broadcasts", () =>
        {
            var active = new JsonArray();
            foreach (var b in (section["broadcasts"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                if ((bool?)b["active"] ?? true) active.Add(b.DeepClone());
            }
            return LicensingStandIn.Json(new JsonObject { ["success"] = true, ["broadcasts"] = active });
        });

        app.MapGet(Base + "/config", () =>
            LicensingStandIn.Json(new JsonObject { ["show_upgrade_button"] = (bool?)section["show_upgrade_button"] ?? true }));
    }

    private static async Task<JsonObject> ReadAsync(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    private JsonObject? Authorized(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        string token = header.StartsWith("Bearer ") ? header[7..] : "";
        return _tokens.TryGetValue(token, out var email) ? _customers[email] : null;
    }

    private IResult SignedIn(JsonObject customer, string message)
    {
        string token = Guid.NewGuid().ToString("N");
        _tokens[token] = (string)customer["email"]!;
        return LicensingStandIn.Json(new JsonObject { ["success"] = true, ["message"] = message, ["token"] = token, ["customer"] = Public(customer) });
    }

    private static JsonObject Public(JsonObject customer)
    {
        var copy = (JsonObject)customer.DeepClone();
        copy.Remove("password");
        return copy;
    }

    private static IResult Refuse(int status, string message) =>
        LicensingStandIn.Json(new JsonObject { ["success"] = false, ["message"] = message }, status);
}
