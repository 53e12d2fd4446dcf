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
}
