/*
 * These tests check JobQueuePolicy. IsApplied counts a row as applied when state is "applied" or
 * applied_at holds a non-blank time. MatchScore turns a résumé keyword match into the 0–100 score
 * the filter bands use. For catalog rows it takes fit_score, rounded, unless the row already has
 * its own MatchScore.
 */
using System.Text.Json.Nodes;

namespace Evrovia.Windows.Tests;

public class QueueTests
{
    /// <summary>
    /// An empty state, a null or blank applied_at, and an empty object all count as not applied.
    /// </summary>
    [Theory]
    [InlineData("""{"state":"applied"}""", true)]
    [InlineData("""{"state":"gated","applied_at":"2026-05-30T09:00:00Z"}""", true)]
    [InlineData("""{"state":"","applied_at":null}""", false)]
    [InlineData("""{"state":"discovered","applied_at":" "}""", false)]
    [InlineData("""{}""", false)]
    public void AppliedFollowsStateOrAppliedTime(string json, bool applied)
        => Assert.Equal(applied, JobQueuePolicy.IsApplied(JsonNode.Parse(json)!));

    [Fact]
    public void KeywordScoresMeetTheMatchFilterBands()
    {
        // The filter keeps 90+, 75+ and 60+; a posting with none of the résumé's skills falls below 60.
        var match = KeywordMatcher.CreateResumeMatcher("Python, SQL, Docker, Kafka, Redis, Linux");
        // Runs the matcher on the posting, stores its score and skills on a row, then reads back
        // the score the queue would use.
        int? Scaled(string title, string description)
        {
            var job = new JobRow { Data = new JsonObject { ["title"] = title } };
            (job.MatchScore, job.MatchedSkills) = match(title, description);
            return JobQueuePolicy.MatchScore(job);
        }
        // None of the six skills appear, and the expected score is 40, under the lowest band.
        Assert.Equal(40, Scaled("Nurse", "care"));
        // Worked pairs: one skill (Python) gives 60, three give 80, four give 90 and all six give
        // 100.
        Assert.Equal(60, Scaled("Python Engineer", ""));
        Assert.Equal(80, Scaled("Python", "SQL and Docker"));
        Assert.Equal(90, Scaled("Python", "SQL Docker Kafka"));
        Assert.Equal(100, Scaled("Python SQL", "Docker Kafka Redis Linux"));
        // A row with neither data nor a score has no score.
        Assert.Null(JobQueuePolicy.MatchScore(new JobRow()));
    }

    [Fact]
    public void CatalogRowsKeepTheirFitScore()
    {
        JobRow Catalog(JsonNode? fit) => new() { Data = new JsonObject { ["strategy"] = "backend_catalog", ["fit_score"] = fit } };
        Assert.Equal(87, JobQueuePolicy.MatchScore(Catalog(87)));
        // The string "91.6" is read as a number and rounded to 92.
        Assert.Equal(92, JobQueuePolicy.MatchScore(Catalog("91.6")));
        Assert.Null(JobQueuePolicy.MatchScore(Catalog(null)));
        // A MatchScore already set on the row, 77, wins over the catalog fit_score of 50.
        var scored = Catalog(50);
        scored.MatchScore = 77;
        Assert.Equal(77, JobQueuePolicy.MatchScore(scored));
    }
}
