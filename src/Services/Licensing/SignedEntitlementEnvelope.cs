using System;
using System.Text.Json.Serialization;

namespace SEOTool.Services.Licensing
{
    /// <summary>
    /// A licence entitlement as the licensing server issues it: the payload and the base64 RSA
    /// signature over its canonical JSON (LicenseVerificationService.BuildCanonicalJson).
    /// </summary>
    public class SignedEntitlementEnvelope
    {
        [JsonPropertyName("payload")]
        public LicensePayload Payload { get; set; }

        [JsonPropertyName("signature")]
        public string Signature { get; set; }
    }

    /// <summary>
    /// The signed fields of an entitlement, named as in the canonical JSON.
    /// </summary>
    public class LicensePayload
    {
        [JsonPropertyName("customer_email")]
        public string CustomerEmail { get; set; } = "";

        [JsonPropertyName("customer_name")]
        public string CustomerName { get; set; } = "";

        [JsonPropertyName("device_fingerprint")]
        public string DeviceFingerprint { get; set; } = "";

        [JsonPropertyName("entitlement_id")]
        public string EntitlementId { get; set; } = "";

        [JsonPropertyName("entitlement_type")]
        public string EntitlementType { get; set; } = "";

        [JsonPropertyName("expires_at_utc")]
        public string ExpiresAtUtc { get; set; } = "";

        [JsonPropertyName("features")]
        public string[] Features { get; set; } = Array.Empty<string>();

        [JsonPropertyName("issued_at_utc")]
        public string IssuedAtUtc { get; set; } = "";

        [JsonPropertyName("key_id")]
        public string KeyId { get; set; } = "";

        [JsonPropertyName("license_key")]
        public string LicenseKey { get; set; } = "";

        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; } = 1;

        [JsonPropertyName("starts_at_utc")]
        public string StartsAtUtc { get; set; } = "";

        [JsonPropertyName("status")]
        public string Status { get; set; } = "";
    }
}
