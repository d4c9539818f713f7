/*
 * Decides whether a stored signed entitlement may be honoured, checking in a fixed order: envelope
 * shape, then the RSA signature over a canonical JSON form of the payload, then device
 * fingerprint, expiry and status. The first failure returns false with a message naming it.
 * BuildCanonicalJson must match the signer's output byte for byte: it rebuilds the payload with
 * ordinally sorted keys as compact JSON with relaxed escaping.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SEOTool.Services.Licensing
{
    /// <summary>
    /// Performs offline RSA digital signature verification on signed license entitlements
    /// against the embedded public key, then checks device binding, expiry and status.
    /// </summary>
    public static class LicenseVerificationService
    {
        /// <summary>
        /// The public half of the signing key pair, imported from PEM on every verification. Only
        /// signatures made with the matching private key pass VerifyData.
        /// </summary>
        public const string EmbeddedPublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtxZZEzpUdR9PsFf82uwI\nQeppoxfOlu7P3L21eeaeC5rtZayfxndAYEXkAQSKDHUr5Q3Ioi4DakUWoAut9R0Q\novQXs2SsGBtHgpoUcSIrDSUF009Ayc6sSjsO7Cyz4xE8qpfmtmQwkCMYCiH0fPM4\n6An6WPmpBXD3PUE4mzUQc98MCO6fzfxhSloEbW5YTT18cEgnD7vuaqLHJhpqJXVB\nnwJXFwewKwf/WSemV130M9jbN8rjv7+qLEVuLvmlJdzeK64CNwqVnCrIGSCb0+CM\n4oiCzC/dsxIGnNY3WDoqNtxnzevdZ3EqkuMRaPhGoMRGCw1ANeLgx5SaqCX4Ex9j\neQIDAQAB\n-----END PUBLIC KEY-----";

        public static bool VerifyEnvelope(SignedEntitlementEnvelope envelope, out string errorMessage)
        {
            errorMessage = null;

            // A null envelope, a null payload or a blank signature fails before any cryptographic
            // work.
            if (envelope == null || envelope.Payload == null || string.IsNullOrWhiteSpace(envelope.Signature))
            {
                errorMessage = "Entitlement envelope is empty or signature is missing.";
                return false;
            }

            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportFromPem(EmbeddedPublicKeyPem);

                    // The signature is checked against this rebuilt text, not the bytes received.
                    // Payload fields not listed in BuildCanonicalJson are therefore not covered,
                    // and any change to key names, order or escaping there breaks every existing
                    // signature.
                    string canonicalJson = BuildCanonicalJson(envelope.Payload);
                    byte[] payloadBytes = Encoding.UTF8.GetBytes(canonicalJson);
                    // Malformed Base64 throws FormatException, which the catch below reports as a
                    // cryptographic exception.
                    byte[] signatureBytes = Convert.FromBase64String(envelope.Signature);

                    // PKCS#1 v1.5 padding with SHA-256; both must match what the issuer used, or
                    // valid entitlements fail.
                    bool isValid = rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    if (!isValid)
                    {
                        errorMessage = "Digital signature verification failed. License entitlement may be altered or forged.";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Cryptographic verification exception: " + ex.Message;
                return false;
            }

            // Checked only after the signature holds, so the fingerprint being compared is one the
            // issuer signed; the comparison ignores case.
            string local_fp = DeviceFingerprintService.GetDeviceFingerprint();
            if (!string.Equals(envelope.Payload.DeviceFingerprint, local_fp, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "Entitlement device binding does not match current machine hardware ID.";
                return false;
            }

            // An unparsable expiry is rejected, and AdjustToUniversal yields UTC for the
            // comparison below.
            if (!DateTime.TryParse(envelope.Payload.ExpiresAtUtc, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime expUtc))
            {
                errorMessage = "Invalid entitlement expiration timestamp format.";
                return false;
            }

            // Expiry is exclusive: a payload whose expiry equals the current instant is already
            // rejected.
            if (DateTime.UtcNow >= expUtc)
            {
                errorMessage = $"Entitlement expired on {expUtc:yyyy-MM-dd HH:mm:ss} UTC.";
                return false;
            }

            // Only "active" passes, in any letter case; any other value, including null, fails
            // with the status quoted in the message.
            if (!string.Equals(envelope.Payload.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "Entitlement status is '" + envelope.Payload.Status + "', not active.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null Features becomes an empty array, so it serializes as [] rather than null, while
        /// other null fields serialize as null. The ordinal sort places keys by raw character
        /// codes, which for these lower-case, underscore-separated names matches their listed
        /// order.
        /// </summary>
        public static string BuildCanonicalJson(LicensePayload p)
        {
            // Sort keys ordinally to create byte-exact reproducible JSON payload
            var sorted = new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["customer_email"] = p.CustomerEmail,
                ["customer_name"] = p.CustomerName,
                ["device_fingerprint"] = p.DeviceFingerprint,
                ["entitlement_id"] = p.EntitlementId,
                ["entitlement_type"] = p.EntitlementType,
                ["expires_at_utc"] = p.ExpiresAtUtc,
                ["features"] = p.Features ?? Array.Empty<string>(),
                ["issued_at_utc"] = p.IssuedAtUtc,
                ["key_id"] = p.KeyId,
                ["license_key"] = p.LicenseKey,
                ["schema_version"] = p.SchemaVersion,
                ["starts_at_utc"] = p.StartsAtUtc,
                ["status"] = p.Status
            };

            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = false
            };

            return JsonSerializer.Serialize(sorted, options);
        }
    }
}
