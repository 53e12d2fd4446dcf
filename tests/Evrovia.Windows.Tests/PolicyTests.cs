/*
 * Table tests for the app's validators: consent-checkbox eligibility, release manifest parsing,
 * download URLs, billing links, Workday host and path recognition, Workday password rules and the
 * embedded browser's navigation filter. Each case gives one input to a static method. It then
 * compares the boolean, parsed value or null that comes back, or the exception thrown, with the
 * expected result.
 */
using System.Text;

namespace Evrovia.Windows.Tests;

public class PolicyTests
{
    /// <summary>
    /// Only checkboxes qualify. Agreeing to a policy and being contacted are eligible, while
    /// certifying, a veteran claim, an age statement, a plain option label and any radio are not.
    /// </summary>
    [Theory]
    [InlineData("checkbox", "I agree to the privacy policy", true)]
    [InlineData("checkbox", "You may contact me about roles at this company", true)]
    [InlineData("checkbox", "I certify that I accept the terms", false)]
    [InlineData("checkbox", "I agree that I am a veteran", false)]
    [InlineData("checkbox", "I am over 18", false)]
    [InlineData("checkbox", "Remote", false)]
    [InlineData("radio", "I agree to the terms", false)]
    public void ConsentCheckboxesAreEligibleOnlyWithoutBlockedWords(string type, string label, bool eligible)
        => Assert.Equal(eligible, ApplicationCheckboxPolicy.Eligible(new AnswerRow { Type = type, Label = label }));

    /// <summary>
    /// Builds a manifest from defaults that parse. Each failing case below changes one argument,
    /// and notes is inserted as raw JSON.
    /// </summary>
    static byte[] Release(string version = "1.2.3", int build = 4, int minimum = 2, string url = "https://evrovia.com/Evrovia-1.2.3-build4-Windows-x64-Setup.exe", string notes = "[\"Fixes\"]")
        => Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","build":{{build}},"minimum_supported_build":{{minimum}},"download_url":"{{url}}","notes":{{notes}}}""");

    [Fact]
    public void UpdateInformationIsValidatedBeforeUse()
    {
        var release = WindowsAppRelease.Parse(Release());
        // Version, build and minimum supported build are read from their JSON fields.
        Assert.Equal(("1.2.3", 4, 2), (release.Version, release.Build, release.MinimumSupportedBuild));
        // A minimum supported build above the build number is rejected.
        Assert.Throws<InvalidDataException>(() => WindowsAppRelease.Parse(Release(minimum: 5)));
        // A version with only two parts is rejected.
        Assert.Throws<InvalidDataException>(() => WindowsAppRelease.Parse(Release(version: "1.2")));
        // Notes given as null are rejected.
        Assert.Throws<InvalidDataException>(() => WindowsAppRelease.Parse(Release(notes: "null")));
        // Thirteen notes are rejected.
        Assert.Throws<InvalidDataException>(() => WindowsAppRelease.Parse(Release(notes: "[" + string.Join(",", Enumerable.Repeat("\"n\"", 13)) + "]")));
        // A download URL on another host is rejected during parsing.
        Assert.Throws<InvalidDataException>(() => WindowsAppRelease.Parse(Release(url: "https://evil.example/Evrovia-1.2.3-Windows-x64.zip")));
        Assert.Throws<InvalidDataException>(() => WindowsAppRelease.Parse(new byte[33 * 1024]));
    }

    /// <summary>
    /// A URL is accepted only with https, the app's host or its www form, the default port, no
    /// query, the file at the root, and a .zip extension.
    /// </summary>
    [Theory]
    [InlineData("https://www.evrovia.com/Evrovia-1.2.3-Windows-x64.zip", true)]
    [InlineData("http://evrovia.com/Evrovia-1.2.3-Windows-x64.zip", false)]
    [InlineData("https://evrovia.com:8443/Evrovia-1.2.3-Windows-x64.zip", false)]
    [InlineData("https://evrovia.com/Evrovia-1.2.3-Windows-x64.zip?x=1", false)]
    [InlineData("https://evrovia.com/files/Evrovia-1.2.3-Windows-x64.zip", false)]
    [InlineData("https://evrovia.com/Evrovia-1.2.3-Windows-x64.msi", false)]
    public void OnlyTrustedDownloadsAreOffered(string url, bool trusted)
        => Assert.Equal(trusted, WindowsAppRelease.TrustedDownload(url));

    [Fact]
    public void BillingLinksMustBeStripeOverHttps()
    {
        // Checkout links are accepted, and with portal set so are billing-portal links under
        // /p/session. Other paths, http, user info, a non-default port and null all throw.
        Assert.Equal("checkout.stripe.com", BillingLink.Parse("https://checkout.stripe.com/c/pay/1").Host);
        Assert.Equal("billing.stripe.com", BillingLink.Parse("https://billing.stripe.com/p/session/1", portal: true).Host);
        foreach (var bad in new[] { "https://billing.stripe.com/p/1", "http://checkout.stripe.com/c", "https://a@checkout.stripe.com/c", "https://checkout.stripe.com:444/c", null })
            Assert.Throws<InvalidOperationException>(() => BillingLink.Parse(bad));
    }

    /// <summary>
    /// Origin lowercases the host. For a myworkdaysite host, CredentialSite gives /recruiting/ plus
    /// the lowercased tenant when recruiting is the second path segment, and null when it comes
    /// later. http, an explicit port or a lookalike host give null for both.
    /// </summary>
    [Theory]
    [InlineData("https://Acme.wd1.myworkdayjobs.com/en-US/ext/job/1", "https://acme.wd1.myworkdayjobs.com", "https://acme.wd1.myworkdayjobs.com")]
    [InlineData("https://wd3.myworkdaysite.com/en-US/recruiting/Acme/jobs", "https://wd3.myworkdaysite.com", "https://wd3.myworkdaysite.com/recruiting/acme")]
    [InlineData("https://wd3.myworkdaysite.com/a/b/recruiting/Acme", "https://wd3.myworkdaysite.com", null)]
    [InlineData("http://acme.wd1.myworkdayjobs.com/x", null, null)]
    [InlineData("https://acme.wd1.myworkdayjobs.com:8443/x", null, null)]
    [InlineData("https://myworkdayjobs.com.evil.example/x", null, null)]
    public void WorkdaySitesAreRecognisedByHostAndPath(string url, string? origin, string? site)
    {
        Assert.Equal(origin, WorkdaySite.Origin(new Uri(url)));
        Assert.Equal(site, WorkdaySite.CredentialSite(new Uri(url)));
    }

    /// <summary>
    /// Ten characters fail and twelve pass. Each case drops an upper-case letter, a lower-case
    /// letter, a digit or a symbol. A trailing space does not count as the symbol, but é does.
    /// </summary>
    [Theory]
    [InlineData("Abcdefghij1!", true)]
    [InlineData("Abcdefgh1!", false)]
    [InlineData("abcdefghij1!", false)]
    [InlineData("ABCDEFGHIJ1!", false)]
    [InlineData("Abcdefghijk!", false)]
    [InlineData("Abcdefghij1 ", false)]
    [InlineData("Abcdefghij1é", true)]
    public void WorkdayPasswordsMeetEveryRequirement(string password, bool valid)
        => Assert.Equal(valid, WorkdayPasswordRequirements.Valid(password));

    /// <summary>
    /// Only http, https and about:blank are allowed; file, javascript, relative and empty addresses
    /// are refused.
    /// </summary>
    [Theory]
    [InlineData("https://example.com", true)]
    [InlineData("http://example.com", true)]
    [InlineData("about:blank", true)]
    [InlineData("file:///c:/x", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("/relative", false)]
    [InlineData("", false)]
    public void EmbeddedBrowserLoadsOnlyWebPages(string url, bool allowed)
        => Assert.Equal(allowed, EmbeddedBrowserPolicy.CanNavigate(url));
}
