/*
 * Checks whether the resume history summarized in a plan has been entered on an automation page,
 * and records the result on an ApplicationReview; it also deletes a job from the queue.
 * CheckHistoryCoverageAsync builds a compact payload from the plan and fingerprints it, so saved
 * progress resets whenever the history changes. It then runs a page script and copies the script's
 * counts and verification flags onto the review. DeleteJob_Click confirms with the user and stops
 * auto-apply, then removes the job either locally or through RunAsync.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Evrovia.Windows;

public partial class MainWindow
{
    async Task CheckHistoryCoverageAsync(JsonObject plan, ApplicationReview review, AutoPage page, string owner, CancellationToken token)
    {
        if (plan["summary"] is not JsonObject summary || summary["resume_history"] is not JsonObject resumeHistory)
            return;

        // Keeps only the two named fields of each entry, as strings; a missing array gives an
        // empty array, and a null item gives an object whose fields are null.
        JsonArray HistoryEntries(string key, string first, string second) => new(
            (resumeHistory[key] as JsonArray ?? new JsonArray())
                .Select(item => (JsonNode?)new JsonObject { [first] = item?[first]?.ToString(), [second] = item?[second]?.ToString() })
                .ToArray());

        var history = new JsonObject
        {
            ["work"] = HistoryEntries("work", "title", "company"),
            ["education"] = HistoryEntries("education", "school", "degree")
        };
        var expected = new JsonObject
        {
            ["work"] = summary["work_history_count"]?.GetValue<int>() ?? 0,
            ["education"] = summary["education_history_count"]?.GetValue<int>() ?? 0
        };
        var payload = JsonSerializer.Serialize(new { history, expected });
        // A change to any history entry or to either expected count gives a new hex SHA-256, which
        // discards the saved counts and verified flags kept for the previous history.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        if (review.HistoryFingerprint != fingerprint)
        {
            review.HistoryFingerprint = fingerprint;
            review.SavedWork = 0;
            review.SavedEducation = 0;
            review.WorkHistoryVerified = false;
            review.EducationHistoryVerified = false;
        }
        // Expected counts are refreshed on every call, even when the fingerprint is unchanged; a
        // missing count in the summary becomes 0.
        review.ExpectedWork = expected["work"]!.GetValue<int>();
        review.ExpectedEducation = expected["education"]!.GetValue<int>();

        var coverage = JsonNode.Parse(await ExecutePageAsync(page, Script("automation-history-coverage").Replace("__PAYLOAD__", payload)));
        CheckAutoPage(page, owner, token);
        // When the script returns null or does not report history as required, the review keeps
        // its earlier values and HistoryRequired is left as it was.
        if (coverage == null || !(coverage["required"]?.GetValue<bool>() ?? false))
            return;

        review.HistoryRequired = true;
        // Only a section the script observed is updated; a section it did not observe keeps its
        // earlier saved count and verified flag.
        if (coverage["workObserved"]?.GetValue<bool>() ?? false)
        {
            review.WorkHistoryRequired = true;
            review.SavedWork = coverage["work"]?["saved"]?.GetValue<int>() ?? 0;
            review.WorkHistoryVerified = coverage["work"]?["verified"]?.GetValue<bool>() ?? false;
        }
        if (coverage["educationObserved"]?.GetValue<bool>() ?? false)
        {
            review.EducationHistoryRequired = true;
            review.SavedEducation = coverage["education"]?["saved"]?.GetValue<int>() ?? 0;
            review.EducationHistoryVerified = coverage["education"]?["verified"]?.GetValue<bool>() ?? false;
        }
    }

    async void DeleteJob_Click(object sender, RoutedEventArgs e)
    {
        // The click is ignored while another operation or auto-apply is running or starting.
        if (busy || IsAutoApplying || autoApplyStarting)
            return;
        // The clicked button's Tag takes precedence over the grid's selected row.
        var job = (sender as System.Windows.Controls.Button)?.Tag as JobRow ?? JobsGrid.SelectedItem as JobRow;
        if (job == null)
            return;
        if (MessageBox.Show(this, $"Remove {job.Company} — {job.Title} from your queue?", "Delete job", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        StopAutoApply();
        // A discovered job is removed from the in-memory list and the queue, and the workspace is
        // saved, without calling DeleteJobAsync.
        if (job.IsDiscovered)
        {
            allJobs.Remove(job);
            RemoveQueuedApplication(job);
            SaveLocalWorkspace();
            ApplyFilters(null);
            return;
        }
        await RunAsync("Deleting job…", () => DeleteJobAsync(job), true, null);
    }
}
