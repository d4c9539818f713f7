using System.Text.Json.Serialization;

namespace SEOTool.Services.Licensing
{
    /// <summary>
    /// The signed-in customer as the account service returns it, kept between starts with the
    /// session token.
    /// </summary>
    public class CustomerSession
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("email")]
        public string Email { get; set; } = "";

        [JsonPropertyName("phone")]
        public string Phone { get; set; } = "";

        [JsonPropertyName("country")]
        public string Country { get; set; } = "";

        [JsonPropertyName("country_id")]
        public int? CountryId { get; set; }

        [JsonPropertyName("hwid")]
        public string Hwid { get; set; } = "";

        [JsonPropertyName("token")]
        public string Token { get; set; } = "";
    }

    /// <summary>
    /// A country the account forms offer: the service's id, name, ISO 3166 alpha-2 code and
    /// dialling code.
    /// </summary>
    public class CountryOption
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("iso2")]
        public string Iso2 { get; set; } = "";

        [JsonPropertyName("code")]
        public string Code { get; set; } = "";

        public override string ToString() => Name;
    }

    /// <summary>
    /// A notice the account service broadcasts to every running copy.
    /// </summary>
    public class BroadcastItem
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; } = "";

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";

        [JsonPropertyName("type")]
        public string Type { get; set; } = "";

        [JsonPropertyName("image_url")]
        public string ImageUrl { get; set; }

        [JsonPropertyName("action_url")]
        public string ActionUrl { get; set; }

        [JsonPropertyName("action_label")]
        public string ActionLabel { get; set; }
    }

    /// <summary>
    /// The outcome of an account request: whether it succeeded and the message to show.
    /// </summary>
    public class CustomerAuthResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }
}
