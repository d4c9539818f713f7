/*
 * Maps one plan record from the licensing server's JSON and adds display strings for it. The price
 * arrives untyped so that both numeric and string JSON forms deserialize. Price normalizes it to a
 * decimal, and DisplayTitle, which ToString returns, builds on Price and the duration text.
 */
using System;
using System.Text.Json.Serialization;

namespace SEOTool.Services.Licensing
{
    /// <summary>
    /// Data Transfer Object representing a membership subscription plan fetched from the backend licensing server.
    /// </summary>
    public class SubscriptionPlanDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("slug")]
        public string Slug { get; set; }

        /// <summary>
        /// Typed as object, so System.Text.Json stores whatever JSON kind arrives as a JsonElement,
        /// and Price interprets it afterwards.
        /// </summary>
        [JsonPropertyName("price")]
        public object PriceRaw { get; set; }

        [JsonIgnore]
        public decimal Price
        {
            get
            {
                // Order: null → 0; JSON number → its decimal; JSON string → parsed text; else the
                // object's own text. Example: a string "1499.00" gives 1499. Unparsable text gives
                // 0, and parsing uses the current culture.
                if (PriceRaw == null) return 0;
                if (PriceRaw is System.Text.Json.JsonElement element)
                {
                    if (element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetDecimal(out var v)) return v;
                    if (decimal.TryParse(element.GetString(), out var s)) return s;
                }
                if (decimal.TryParse(PriceRaw.ToString(), out var parsed)) return parsed;
                return 0;
            }
        }

        [JsonPropertyName("currency")]
        public string Currency { get; set; } = "INR";

        [JsonPropertyName("duration_days")]
        public int DurationDays { get; set; } = 365;

        [JsonPropertyName("billing_interval")]
        public string BillingInterval { get; set; }

        [JsonPropertyName("features")]
        public string[] Features { get; set; } = Array.Empty<string>();

        [JsonPropertyName("is_active")]
        public bool IsActive { get; set; } = true;

        [JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// Formats with N0, so decimals are rounded away: 1499.6 shows as ₹1,500 under an en-US
        /// culture.
        /// </summary>
        [JsonIgnore]
        public string FormattedPrice => $"₹{Price:N0}";

        [JsonIgnore]
        public string BillingIntervalText
        {
            get
            {
                // Any duration under 365 days shows as a day count, so 30 gives "30 Days"; 365 and
                // above all show the yearly label.
                if (DurationDays < 365) return $"{DurationDays} Days";
                return "Yearly (365 Days)";
            }
        }

        [JsonIgnore]
        public string DisplayTitle => $"{Name} — ₹{Price:N0} ({BillingIntervalText})";

        public override string ToString() => DisplayTitle;
    }
}
