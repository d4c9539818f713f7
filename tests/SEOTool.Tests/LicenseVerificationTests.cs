/*
 * Checks LicenseVerificationService on its own. VerifyEnvelope must reject an envelope whose
 * signature does not verify, whatever its device and expiry, and must report a missing signature
 * separately. BuildCanonicalJson must produce the sorted payload form that signatures cover.
 */
using SEOTool.Services.Licensing;
using Xunit;

namespace SEOTool.Tests;

public class LicenseVerificationTests
{
    private static SignedEntitlementEnvelope Envelope(string signature, string device, DateTime expires) => new()
    {
        Payload = new LicensePayload
        {
            CustomerEmail = "a@b.test", LicenseKey = "KEY-1", Status = "active",
            DeviceFingerprint = device, ExpiresAtUtc = expires.ToString("o"), StartsAtUtc = DateTime.UtcNow.AddDays(-1).ToString("o")
        },
        Signature = signature
    };

    [Fact]
    public void ForgedEntitlementIsRefusedWhateverItsDeviceAndExpiry()
    {
        // The signature is arbitrary bytes, so the device and expiry never get a chance to make
        // the envelope pass.
        string forged = Convert.ToBase64String(new byte[256]);
        var here = Envelope(forged, DeviceFingerprintService.GetDeviceFingerprint(), DateTime.UtcNow.AddYears(1));

        Assert.False(LicenseVerificationService.VerifyEnvelope(here, out string error));
        Assert.Contains("signature", error, StringComparison.OrdinalIgnoreCase);
        Assert.False(LicenseVerificationService.VerifyEnvelope(Envelope(forged, "OTHER-DEVICE", DateTime.UtcNow.AddYears(-1)), out _));
        // An empty signature fails with a message calling it missing.
        Assert.False(LicenseVerificationService.VerifyEnvelope(Envelope("", "x", DateTime.UtcNow), out error));
        Assert.Contains("missing", error);
    }

    [Fact]
    public void CanonicalJsonSortsKeysAndKeepsTheFields()
    {
        var json = LicenseVerificationService.BuildCanonicalJson(Envelope("s", "dev", new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Payload);

        // Keys are snake_case in alphabetical order, and an unset customer_name is written as an
        // empty string rather than left out.
        Assert.StartsWith("{\"customer_email\":\"a@b.test\",\"customer_name\":\"\",\"device_fingerprint\":\"dev\"", json);
        Assert.EndsWith("\"status\":\"active\"}", json);
    }
}
