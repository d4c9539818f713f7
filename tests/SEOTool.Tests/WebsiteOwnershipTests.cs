/*
 * Checks meta-tag ownership verification against a local site's home page: the matching token
 * verifies, and a different token or a missing tag each fail with their own reason.
 */
using SEOTool.Models;
using SEOTool.Services;
using Xunit;

namespace SEOTool.Tests;

public class WebsiteOwnershipTests
{
    [Fact]
    public async Task TheHomePageMetaTagMustCarryTheToken()
    {
        using var site = new LocalSite();
        string token = WebsiteOwnershipService.GenerateVerificationToken("127.0.0.1");
        string Page(string meta) => $"<html><head><title>Home</title>{meta}</head><body>Hi</body></html>";

        site.Html("/", Page($"<meta name=\"seotool-site-verification\" content=\"{token}\">"));
        // A deeper URL is passed, yet only the home page carries the tag, so verification reads
        // the site root.
        var status = await WebsiteOwnershipService.VerifyOwnershipAsync(3, site.Url("/blog/post"), VerificationMethod.MetaTag, token);
        Assert.True(status.IsVerified);
        Assert.Equal(3, status.ProjectId);

        // Registering / again replaces the page, so each check sees new markup under the same
        // token.
        site.Html("/", Page("<meta name=\"seotool-site-verification\" content=\"someone-else\">"));
        status = await WebsiteOwnershipService.VerifyOwnershipAsync(3, site.Url("/"), VerificationMethod.MetaTag, token);
        Assert.False(status.IsVerified);
        Assert.Contains("is not the verification token", status.FailureReason);

        site.Html("/", Page(""));
        status = await WebsiteOwnershipService.VerifyOwnershipAsync(3, site.Url("/"), VerificationMethod.MetaTag, token);
        Assert.False(status.IsVerified);
        Assert.Contains("No <meta name=\"seotool-site-verification\"", status.FailureReason);
    }
}
