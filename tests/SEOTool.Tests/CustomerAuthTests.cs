/*
 * Checks the customer account flow on the shared CustomerAuthService.Instance against the account
 * data in Data. The first test registers, signs in with a wrong and then a correct password, and
 * updates the profile. It also sends feedback and logs out, watching SessionChanged and the saved
 * session file along the way. The second test reads countries, active broadcasts and the
 * upgrade-button setting first from the service, then with the endpoint pointed at a port where
 * nothing answers. That checks the fallbacks: a built-in country list, no broadcasts and the
 * button shown.
 */
using System.Text.Json;
using SEOTool.Services;
using SEOTool.Services.Licensing;
using Xunit;

namespace SEOTool.Tests;

[Collection(StandInCollection.Name)]
public class CustomerAuthTests
{
    /// <summary>
    /// Only broadcast 5 is active, so only it is expected back. show_upgrade_button is false so
    /// that the fallback's true can be told apart.
    /// </summary>
    private static readonly object Data = new
    {
        account = new
        {
            countries = new[] { new { id = 11, name = "Testland", iso2 = "TL", code = "+999" } },
            broadcasts = new object[]
            {
                new { id = 5, title = "Live notice", message = "Now on", type = "info", active = true },
                new { id = 4, title = "Old notice", message = "Gone", type = "info", active = false }
            },
            show_upgrade_button = false
        }
    };

    [Fact]
    public async Task RegisterSignInUpdateFeedbackAndLogout()
    {
        using var standIn = new StandIn(Data);
        var auth = CustomerAuthService.Instance;
        // The service is a shared instance, so any session left by an earlier test is cleared
        // before counting events.
        auth.Logout();
        CustomerSession? raised = null;
        Action<CustomerSession?> onChange = s => raised = s;
        auth.SessionChanged += onChange;
        try
        {
            Assert.True((await auth.RegisterAsync("Asha", "asha@example.test", "999", "Testland", "secret1", 11)).Success);
            auth.Logout();
            Assert.Null(auth.CurrentSession);

            var wrong = await auth.LoginAsync("asha@example.test", "not-her-password");
            Assert.False(wrong.Success);
            Assert.Equal("Invalid email or password.", wrong.Message);
            Assert.Null(auth.CurrentSession);

            Assert.True((await auth.LoginAsync("asha@example.test", "secret1")).Success);
            Assert.Equal("asha@example.test", raised?.Email);
            Assert.Equal(11, auth.CurrentSession?.CountryId);
            // The signed-in session is expected to be written to customer_session.json under the
            // SEOTool folder in the user's application data.
            string kept = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "SEOTool", "customer_session.json");
            Assert.Equal("Asha", JsonSerializer.Deserialize<CustomerSession>(File.ReadAllText(kept))?.Name);

            Assert.True((await auth.UpdateProfileAsync("Asha K", "111", "Testland", 11, "secret2")).Success);
            Assert.Equal("Asha K", auth.CurrentSession?.Name);
            Assert.True((await auth.SubmitFeedbackAsync("bug", "Export", "The export button does nothing.")).Success);

            auth.Logout();
            // Logout is expected to raise SessionChanged with null and to delete the saved session
            // file.
            Assert.Null(raised);
            Assert.False(File.Exists(kept));
            // The profile update changed the password, so the old one must now fail and the new
            // one succeed.
            Assert.False((await auth.LoginAsync("asha@example.test", "secret1")).Success);
            Assert.True((await auth.LoginAsync("asha@example.test", "secret2")).Success);
        }
        finally
        {
            // The handler is removed and the session cleared even when an assertion fails, so
            // later tests start signed out.
            auth.SessionChanged -= onChange;
            auth.Logout();
        }
    }

    [Fact]
    public async Task CountriesBroadcastsAndUpgradeSettingComeFromTheServiceOrFallBack()
    {
        var auth = CustomerAuthService.Instance;
        using (new StandIn(Data))
        {
            Assert.Equal("TL", Assert.Single(await auth.GetCountriesAsync()).Iso2);
            Assert.Equal(5, Assert.Single(await auth.GetActiveBroadcastsAsync()).Id);
            Assert.False(await auth.CheckUpgradeButtonConfigAsync());
        }

        // Port 1 on the loopback address has no service, so every call below must use its
        // fallback.
        Environment.SetEnvironmentVariable(ServiceEndpoints.OverrideVariable, "http://127.0.0.1:1");
        try
        {
            Assert.Contains(await auth.GetCountriesAsync(), c => c.Iso2 == "IN");
            Assert.Empty(await auth.GetActiveBroadcastsAsync());
            Assert.True(await auth.CheckUpgradeButtonConfigAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable(ServiceEndpoints.OverrideVariable, null);
        }
    }
}
