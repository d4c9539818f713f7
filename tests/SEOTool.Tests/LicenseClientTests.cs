/*
 * Drives the licence client singleton first against a licence server that refuses everything. It
 * then uses a local server that accepts and hands back an entitlement whose signature does not
 * verify. In both cases the client state must stay invalid, and the second test also shows that a
 * stored forged entitlement is discarded. The endpoint override is an environment variable shared
 * by the process, so it is cleared in finally.
 */
using SEOTool.Services;
using SEOTool.Services.Licensing;
using Xunit;

namespace SEOTool.Tests;

[Collection(StandInCollection.Name)]
public class LicenseClientTests
{
    private const string Refusal = "Licence refused by the test server.";

    [Fact]
    public async Task TheLicenceServerRefusesEverythingWithItsMessage()
    {
        using var standIn = new StandIn(new
        {
            licensing = new
            {
                refusal_message = Refusal,
                plans = new object[] { new { id = 7, name = "Pro", price = "4999", is_active = true }, new { id = 8, name = "Old", price = 1, is_active = false } }
            }
        });
        var client = LicenseClientService.Instance;

        await client.InitializeAsync();
        Assert.False(client.CurrentState.IsValid);
        Assert.Equal(Refusal, client.CurrentState.StatusMessage);

        // Activation, deactivation and manual payment must each return the server's refusal text
        // unchanged, and none of them may make the state valid.
        Assert.Equal((false, Refusal), await client.ActivateLicenseAsync("ANY-KEY-1234"));
        Assert.Equal((false, Refusal), await client.DeactivateLicenseAsync("User initiated transfer"));
        Assert.Equal((false, Refusal), await client.SubmitManualPaymentAsync("123456789012", "Asha", "asha@example.test", "", 7, "upi_qr", ""));
        Assert.False(client.CurrentState.IsValid);
        Assert.Equal(4999m, Assert.Single(await client.GetSubscriptionPlansAsync()).Price);
    }

    [Fact]
    public async Task AnEntitlementWhoseSignatureDoesNotVerifyIsNotValid()
    {
        var forged = new SignedEntitlementEnvelope
        {
            Payload = new LicensePayload
            {
                LicenseKey = "FORGED-KEY", Status = "active", EntitlementType = "paid",
                DeviceFingerprint = DeviceFingerprintService.GetDeviceFingerprint(),
                ExpiresAtUtc = DateTime.UtcNow.AddYears(1).ToString("o")
            },
            Signature = Convert.ToBase64String(new byte[256])
        };
        // Saving first means InitializeAsync finds the envelope in storage and must reject it on
        // its own.
        LicenseStorageService.SaveEntitlement(forged);
        // A server that "accepts" and hands out the forged entitlement must not make it count.
        using var server = new LocalSite();
        string accepted = System.Text.Json.JsonSerializer.Serialize(new { success = true, message = "ok", entitlement = forged });
        // Both verify and activate answer success, carrying the same forged entitlement.
        server.Text("/licensing.seotool.app/api/v1/license/verify", "application/json", accepted)
              .Text("/licensing.seotool.app/api/v1/license/activate", "application/json", accepted);
        Environment.SetEnvironmentVariable(ServiceEndpoints.OverrideVariable, server.BaseUrl);
        try
        {
            var client = LicenseClientService.Instance;
            await client.InitializeAsync();
            Assert.False(client.CurrentState.IsValid);
            Assert.Contains("signature", client.CurrentState.StatusMessage);

            var (success, message) = await client.ActivateLicenseAsync("FORGED-KEY");
            Assert.False(success);
            Assert.Contains("signature", message);
            Assert.False(client.CurrentState.IsValid);
            // After the failed activation no entitlement remains in storage, including the one
            // saved at the start.
            Assert.Null(LicenseStorageService.LoadEntitlement());
        }
        finally
        {
            Environment.SetEnvironmentVariable(ServiceEndpoints.OverrideVariable, null);
        }
    }
}
