/*
 * Checks the capture-job and linkedin-latest scripts against fixed HTML served at chosen
 * addresses, so each script sees a LinkedIn or employer URL with no network access. At intercepts
 * every request of a blank page, answers it with the given HTML, and then navigates there. Run
 * executes a script once and parses its JSON completion value. The constants build a header, a job
 * posting, a search-results list and a sign-in form, which the tests reuse.
 */
using System.Text.Json.Nodes;
using PuppeteerSharp;

namespace Evrovia.Windows.Tests.PageScripts;

[Collection(nameof(Chromium))]
public class LinkedInScriptTests(Chromium chromium)
{
    /// <summary>
    /// Shared description text. The captured descriptions are compared with it exactly.
    /// </summary>
    const string Description = "We are looking for a backend engineer to design, build and run the services behind our booking platform, in C# and PostgreSQL.";
    /// <summary>
    /// A header with profile and network links. It is put in front of the LinkedIn pages, but not
    /// in front of SignedOut or the employer pages.
    /// </summary>
    const string Nav = """<nav><a class="global-nav__me" href="/in/me/">Me</a><a href="/mynetwork/">My Network</a></nav>""";
    /// <summary>
    /// The title, company and location sit in top-card class names, and the description sits in a
    /// job-details block.
    /// </summary>
    const string Posting = Nav + $"""
        <main><h1 class="job-details-jobs-unified-top-card__job-title">Backend Engineer</h1>
        <div class="job-details-jobs-unified-top-card__company-name"><a href="/company/acme/">Acme</a></div>
        <div class="job-details-jobs-unified-top-card__primary-description-container"><span class="tvm__text">Berlin, Germany</span> · <span class="tvm__text">2 days ago</span></div>
        <div id="job-details"><p>{Description}</p></div></main>
        """;
    /// <summary>
    /// Three cards. 101 has Easy Apply, a caption and a time element, and its link keeps a query.
    /// 102 is Promoted and has no Easy Apply. 103 has Easy Apply and is marked aria-current.
    /// </summary>
    const string SearchList = Nav + """
        <ul>
        <li><a href="/jobs/view/101/?trackingId=x"><strong>Data Engineer</strong></a><div class="artdeco-entity-lockup__subtitle">Beta</div><div class="artdeco-entity-lockup__caption">Remote</div><time datetime="2025-05-01">1 day ago</time><ul><li>Easy Apply</li></ul></li>
        <li><a href="/jobs/view/102/"><strong>Site Reliability Engineer</strong></a><div class="artdeco-entity-lockup__subtitle">Gamma</div><ul><li>Promoted</li></ul></li>
        <li><a href="/jobs/view/103/" aria-current="true"><strong>Backend Engineer</strong></a><div class="artdeco-entity-lockup__subtitle">Acme</div><div class="artdeco-entity-lockup__caption">Berlin, Germany</div><ul><li>Easy Apply</li></ul></li>
        </ul>
        """;
    /// <summary>
    /// A sign-in form with no header and no job cards.
    /// </summary>
    const string SignedOut = """<main><form><input type="email" name="session_key"><input type="password" name="session_password"><button type="submit">Sign in</button></form></main>""";

    /// <summary>A page at the given address (answered here, no network) showing the HTML.</summary>
    async Task<IPage> At(string url, string html)
    {
        // Starts blank. Interception must be on before GoToAsync, or the request for url would go
        // to the network.
        var page = await chromium.PageAsync("");
        await page.SetRequestInterceptionAsync(true);
        // Every request, including any that the HTML itself starts, is answered with the same
        // HTML.
        page.Request += async (_, e) => await e.Request.RespondAsync(new ResponseData { Body = html, ContentType = "text/html" });
        await page.GoToAsync(url);
        return page;
    }

    static async Task<JsonNode> Run(IPage page, string name) => JsonNode.Parse(await Chromium.ExecuteAsync(page.MainFrame, Chromium.Script(name)))!;

    [Fact]
    public async Task CaptureJobReadsALinkedInPostingOnItsPageAndInASearchList()
    {
        // The slug ends in the posting id, and the canonical URL keeps only that id and drops the
        // trk query.
        await using var view = await At("https://www.linkedin.com/jobs/view/backend-engineer-at-acme-123?trk=x", Posting);
        await Run(view, "capture-job");
        var job = await Run(view, "capture-job");
        Assert.Equal("https://www.linkedin.com/jobs/view/123/", job["url"]!.ToString());
        Assert.Equal(("Backend Engineer", "Acme", "Berlin, Germany", Description), (job["title"]!.ToString(), job["company"]!.ToString(), job["location"]!.ToString(), job["full_description"]!.ToString()));

        // On a search page the job id comes from the currentJobId parameter, because the path has
        // none.
        await using var search = await At("https://www.linkedin.com/jobs/search/?currentJobId=456&keywords=backend", Posting);
        Assert.Equal("https://www.linkedin.com/jobs/view/456/", (await Run(search, "capture-job"))["url"]!.ToString());
    }

    [Fact]
    public async Task CaptureJobReadsAnEmployerPostingFromJsonLdElseFromTheHeadingAndText()
    {
        // The JSON-LD puts an Organization before the JobPosting in @graph, so the posting is
        // found by its @type and not by its position.
        await using var page = await At("https://careers.example.com/jobs/42", """
            <script type="application/ld+json">{"@context":"https://schema.org","@graph":[{"@type":"Organization","name":"Other"},{"@type":"JobPosting","title":"Platform Engineer",
            "hiringOrganization":{"@type":"Organization","name":"Example Corp"},"datePosted":"2025-05-01","validThrough":"2025-07-01",
            "jobLocation":{"@type":"Place","address":{"addressLocality":"Lisbon","addressCountry":{"name":"Portugal"}}},
            "description":"<p>Own our deployment platform.</p><ul><li>Kubernetes</li><li>Terraform</li></ul>"}]}</script>
            <h1>Careers</h1>
            """);
        var job = await Run(page, "capture-job");
        // The location joins addressLocality with the name inside the addressCountry object.
        Assert.Equal(("https://careers.example.com/jobs/42", "Platform Engineer", "Example Corp", "Lisbon, Portugal", "2025-05-01", "2025-07-01"),
            (job["url"]!.ToString(), job["title"]!.ToString(), job["company"]!.ToString(), job["location"]!.ToString(), job["posted_at"]!.ToString(), job["valid_through"]!.ToString()));
        // The HTML description becomes text with one line per paragraph or list item.
        Assert.Equal("Own our deployment platform.\nKubernetes\nTerraform", job["full_description"]!.ToString());

        // A posting that gives no date leaves the date out, so the capture's own time stands in.
        await using var undated = await At("https://careers.example.com/jobs/43", $$"""
            <script type="application/ld+json">{"@type":"JobPosting","title":"Data Engineer","description":"{{Description}}"}</script>
            """);
        job = await Run(undated, "capture-job");
        // With no datePosted, the result has no posted_at key at all.
        Assert.Equal(("Data Engineer", false), (job["title"]!.ToString(), job.AsObject().ContainsKey("posted_at")));

        // No JSON-LD here, so the title comes from the h1 and the company from the host name.
        await using var plain = await At("https://jobs.example.org/backend", $"""<header>Example Org</header><main><h1>Backend Engineer</h1><p>{Description}</p></main>""");
        job = await Run(plain, "capture-job");
        Assert.Equal(("Backend Engineer", "jobs.example.org"), (job["title"]!.ToString(), job["company"]!.ToString()));
        // The heading and the following text are joined with a blank line to form the description.
        Assert.Equal("Backend Engineer\n\n" + Description, job["full_description"]!.ToString());
    }

    [Fact]
    public async Task CaptureJobGivesNoPostingOffAJobOrBeforeItsDescriptionLoads()
    {
        // A LinkedIn page that is not a job view returns its URL and an empty description, even
        // though the page has text.
        await using var feed = await At("https://www.linkedin.com/feed/", Nav + $"<main><h1>Feed</h1><p>{Description}</p></main>");
        var job = await Run(feed, "capture-job");
        Assert.Equal(("https://www.linkedin.com/feed/", ""), (job["url"]!.ToString(), job["full_description"]!.ToString()));

        // A job view that has no job-details block yet also gives an empty description.
        await using var loading = await At("https://www.linkedin.com/jobs/view/123/", Nav + $"<main><h1>Jobs</h1><p>{Description}</p></main>");
        Assert.Equal("", (await Run(loading, "capture-job"))["full_description"]!.ToString());
    }

    [Fact]
    public async Task LinkedInLatestListsEasyApplyCardsWithTheShownOneFirst()
    {
        await using var search = await At("https://www.linkedin.com/jobs/search/?currentJobId=103&f_AL=true", SearchList);
        var jobs = (await Run(search, "linkedin-latest"))["jobs"]!.AsArray();
        // Card 102 is left out for lacking Easy Apply, and 103, the aria-current card, comes
        // before 101.
        Assert.Equal(["https://www.linkedin.com/jobs/view/103/", "https://www.linkedin.com/jobs/view/101/"], jobs.Select(job => job!["url"]!.GetValue<string>()));
        // The card's id is its canonical view URL, with the query dropped; the date comes from the
        // time element's datetime.
        Assert.Equal(("https://www.linkedin.com/jobs/view/101/", "Data Engineer", "Beta", "Remote", "2025-05-01"),
            (jobs[1]!["id"]!.ToString(), jobs[1]!["title"]!.ToString(), jobs[1]!["company"]!.ToString(), jobs[1]!["location"]!.ToString(), jobs[1]!["posted_at"]!.ToString()));

        await using var login = await At("https://www.linkedin.com/login", SignedOut);
        // A sign-in page returns an empty jobs list rather than failing.
        Assert.Empty((await Run(login, "linkedin-latest"))["jobs"]!.AsArray());
    }
}
