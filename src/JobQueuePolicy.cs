using System.Text.Json.Nodes;

namespace Evrovia.Windows;
public sealed record JobQueueGroup(string Title, string Detail);
static class JobQueuePolicy
{
    /// <summary>
    /// A posting is recent only if posted_at parses, is not in the future and is under the window.
    /// The default of 480 hours is 20 days.
    /// </summary>
    internal static bool IsRecent(JsonNode job, DateTimeOffset now, double hours = 480) => DateTimeOffset.TryParse(job["posted_at"]?.ToString(), out var value) && value <= now && (now - value).TotalHours < hours;
    internal static bool IsExpired(JsonNode job, DateTimeOffset now)
    {
        var status = (job["status"]?.ToString() ?? "").ToLowerInvariant();
        if (status is "expired" or "closed" or "filled" or "removed" or "inactive" || job["detail_error_category"]?.ToString() == "expired" || job["apply_category"]?.ToString() == "archived_expired") return true;
        if (job["is_active"]?.ToString().Equals("false", StringComparison.OrdinalIgnoreCase) == true) return true;
        // Any of these fields at or before now marks the job expired. Values that don't parse are
        // ignored.
        foreach (var field in new[] { "validThrough", "valid_through", "expires_at", "expiration_date" })
            if (DateTimeOffset.TryParse(job[field]?.ToString(), out var expires) && expires <= now) return true;
        return false;
    }
    /// <summary>
    /// Applied by state, or by an applied_at time whatever the state says.
    /// </summary>
    internal static bool IsApplied(JsonNode job) => job["state"]?.ToString() == "applied" || !string.IsNullOrWhiteSpace(job["applied_at"]?.ToString());
    /// <summary>
    /// The match on the 0–100 scale the match filter compares with 60, 75 and 90. Keyword scores
    /// (4–10) count tenfold; a backend catalog row keeps its fit_score, already on that scale.
    /// </summary>
    internal static int? MatchScore(JobRow job)
    {
        if (job.Data["strategy"]?.ToString() != "backend_catalog") return job.MatchScore * 10;
        // ScoreJobs skips catalog rows, so a reloaded one holds its score in Data only.
        return job.MatchScore ?? (double.TryParse(job.Data["fit_score"]?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var fit) ? (int)Math.Round(fit) : null);
    }
}
