/*
 * Checks the job-queue rules in JobQueuePolicy and JobAvailability. The rules cover when a posting
 * counts as recent, when its JSON marks it as expired, and when an HTTP status or page text
 * confirms it is closed. A fixed Now keeps every date comparison deterministic.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Evrovia.Windows.Tests;

public class JobQueuePolicyTests
{
    static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void RecentMeansPostedWithinTheWindowAndNotInTheFuture()
    {
        // With the default window, 19 days old is recent and 20 days is not. A posting one hour in
        // the future or with an unparseable date is not recent, and a third argument of 6 still
        // accepts a posting five hours old.
        JsonNode Posted(string? value) => new JsonObject { ["posted_at"] = value };
        Assert.True(JobQueuePolicy.IsRecent(Posted(Now.AddDays(-19).ToString("O")), Now));
        Assert.False(JobQueuePolicy.IsRecent(Posted(Now.AddDays(-20).ToString("O")), Now));
        Assert.False(JobQueuePolicy.IsRecent(Posted(Now.AddHours(1).ToString("O")), Now));
        Assert.False(JobQueuePolicy.IsRecent(Posted("soon"), Now));
        Assert.True(JobQueuePolicy.IsRecent(Posted(Now.AddHours(-5).ToString("O")), Now, 6));
    }

    /// <summary>
    /// A valid_through equal to Now counts as expired, while an expires_at later than Now does not.
    /// An unparseable date is not treated as expired, and is_active is read from a boolean or a
    /// case-insensitive string.
    /// </summary>
    [Theory]
    [InlineData("""{"status":"Closed"}""", true)]
    [InlineData("""{"status":"open"}""", false)]
    [InlineData("""{"detail_error_category":"expired"}""", true)]
    [InlineData("""{"apply_category":"archived_expired"}""", true)]
    [InlineData("""{"is_active":false}""", true)]
    [InlineData("""{"is_active":"FALSE"}""", true)]
    [InlineData("""{"is_active":true}""", false)]
    [InlineData("""{"valid_through":"2026-06-01T12:00:00Z"}""", true)]
    [InlineData("""{"expires_at":"2026-06-02T00:00:00Z"}""", false)]
    [InlineData("""{"expiration_date":"never"}""", false)]
    public void ExpiredFollowsStatusFlagsAndDates(string json, bool expired)
        => Assert.Equal(expired, JobQueuePolicy.IsExpired(JsonNode.Parse(json)!, Now));

    /// <summary>
    /// A 404 or 410 confirms closure whatever the text. On a 200, the phrase is found after tags
    /// are stripped and "&amp;#32;" is decoded to a space. A 500 never confirms closure, even when
    /// the text says closed.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "", true)]
    [InlineData(HttpStatusCode.Gone, "<p>Apply now</p>", true)]
    [InlineData(HttpStatusCode.OK, "<p>This position <b>has been</b> filled</p>", true)]
    [InlineData(HttpStatusCode.OK, "Job is no&#32;longer available", true)]
    [InlineData(HttpStatusCode.OK, "<p>Apply now</p>", false)]
    [InlineData(HttpStatusCode.InternalServerError, "no longer accepting applications", false)]
    public void ClosedPostingsAreConfirmedByStatusOrText(HttpStatusCode status, string html, bool closed)
        => Assert.Equal(closed, JobAvailability.ConfirmedClosed(status, html));

    /// <summary>
    /// An Indeed listing is answered false; the test serves no pages to this client.
    /// </summary>
    [Fact]
    public async Task AvailabilityChecksOnlyCareerPages()
    {
        using var availability = new JobAvailability();
        Assert.False(await availability.IsClosedAsync("https://www.indeed.com/viewjob?jk=1"));
    }

}
