using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Evrovia.Windows;
public partial class MainWindow : Window
{
    static readonly Uri WindowsUpdateFeed = new("https://updates.example/downloads/windows/latest.json");

    static readonly (string Path, string Label)[] ProfileFields = { ("personal.full_name","Full name"),("personal.legal_name","Legal name (optional)"),("personal.date_of_birth","Date of birth (YYYY-MM-DD; optional)"),("personal.email","Email"),("personal.phone","Phone"),("personal.address","Street address"),("personal.city","City"),("personal.province_state","State / province"),("personal.postal_code","Postal code"),("personal.country","Country"),("experience.current_title","Current title"),("experience.years_of_experience_total","Years of experience"),("experience.education_level","Highest degree"),("resume_facts.preserved_school","School"),("tailoring.page_growth_percent","Résumé length (0 = one page; 1–200 = growth %)"),("work_authorization.legally_authorized_to_work","Authorized to work?"),("work_authorization.require_sponsorship","Require sponsorship?"),("work_authorization.work_permit_type","Work permit type"),("availability.earliest_start_date","Available start date"),("employment_preferences.family_members_employed_any_company","Family employed by prospective employers?"),("employment_preferences.outside_employment_on_start","Outside employment or commitments after joining?"),("personal.linkedin_url","LinkedIn URL"),("personal.github_url","GitHub URL"),("personal.portfolio_url","Portfolio URL") };

    /// <summary>
    /// The last step has no Event.
    /// </summary>
    static readonly (string Title, string Text, string Event)[] TourSteps = {
        ("Start searching for U.S. jobs", "Choose your roles and skills, then start searching. Matches appear in batches of ten. This guide follows your actions.", "searched"),
        ("Filter your results", "Choose a status or sort order, or open Filters to choose a match score, posting date, workplace, or résumé option.", "filtered"),
        ("Choose one job", "Select a job in the queue. Read its requirements; we’ll follow this same job through tailoring, Context, and the application form.", "selected"),
        ("Prepare your application", "Tailor the selected job’s résumé using your saved Context. You can set tailoring conditions and the shared upload filename. Preview the PDF when it is ready.", "tailored"),
        ("Save a question in Context", "Open Context. Enter a real application question and your truthful answer in the quick-add card, then choose Add to Context. Wait for the save to succeed.", "contextSaved"),
        ("Open the application form", "Open Apply in a new tab, then follow the employer’s Apply link and sign in if needed. Confirm below when the actual application form is visible.", "formOpened"),
        ("Scan the application fields", "Choose Scan application fields. Evrovia reads the form and prepares answers from Context. If it finds no fields, open the actual application form and try again.", "scanned"),
        ("Review answers, then fill", "Review the proposed answers, correct anything missing or inaccurate, and choose Fill fields + attach résumé. The guide waits for a successful fill.", "filled"),
        ("Review and submit", "Review every field and the attached résumé. Resolve remaining questions and submit when ready. Then choose Mark applied to record the application.", "applied"),
        ("Your application is recorded", "This job is now in Applied. Your saved Context answer is reusable for future applications. Repeat this workflow for your next role.", "") };

    async Task MarkSelectedReviewAppliedAsync()
    {
        // Does nothing while an auto-apply run is active or when the selection is not a review.
        if (autoApplyCancellation != null || ReviewList.SelectedItem is not ApplicationReview review)
            return;
        // If the job is not in allJobs, a minimal row is built from the review's own fields.
        // Marking applied then still works when the job list does not contain it.
        var job = allJobs.FirstOrDefault(j => j.Id == review.JobId)
            ?? new JobRow { Data = new JsonObject { ["id"] = review.JobId, ["url"] = review.JobUrl, ["title"] = review.Title, ["company"] = review.Company } };
        await MarkJobAppliedAsync(job);
    }

    /// <summary>
    /// The same value fills both virtual key codes, and code repeats key.
    /// </summary>
    static string KeyEventJson(string type, string key, int virtualKey)
        => JsonSerializer.Serialize(new { type, key, code = key, windowsVirtualKeyCode = virtualKey, nativeVirtualKeyCode = virtualKey });

    static JsonArray ProjectEntries(JsonNode source, string kind, string first, string second)
    {
        // A missing or non-array section yields an empty array. Every projected field is a string,
        // and missing values become "".
        var rows = source[kind] as JsonArray ?? new JsonArray();
        return new JsonArray(rows.Select(row => (JsonNode)new JsonObject
        {
            [first] = row?[first]?.ToString() ?? "",
            [second] = row?[second]?.ToString() ?? "",
            ["dates"] = row?["dates"]?.ToString() ?? "",
            ["description"] = row?["description"]?.ToString() ?? "",
            ["location"] = row?["location"]?.ToString() ?? ""
        }).ToArray());
    }

    bool AutoAcceptCheckboxesEnabled() => localWorkspace.AutoAcceptCheckboxes;

    internal static string NormalizeText(string text)
        => Regex.Replace(text.Normalize(NormalizationForm.FormKC), "\\s+", " ").Trim();

    void EnsureScanTargetUnchanged(long revision, string pageUrl, string jobId)
    {
        // Throws if a navigation happened, the browser URL differs, or another job is selected
        // since the scan began. A null browser source never equals a non-null pageUrl, so it also
        // throws.
        if (revision != navigationRevision || browser?.Source?.AbsoluteUri != pageUrl || (JobsGrid.SelectedItem as JobRow)?.Id != jobId)
            throw new InvalidOperationException("The page or selected job changed. Scan the current application again.");
    }

    /// <summary>
    /// Keeps 24 uppercase hex characters, which is the first 12 bytes of the SHA-256 digest. The
    /// result is the same for the same text.
    /// </summary>
    internal static string ShortHash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 24);

    static void AddBeforeAfter(Panel body, string heading, string before, string after)
    {
        body.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 8) });
        // The heading is always added. Each empty side is left out.
        if (before.Length > 0)
            body.Children.Add(new TextBox { Text = "BEFORE\n" + before, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        if (after.Length > 0)
            body.Children.Add(new TextBox { Text = "AFTER\n" + after, IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
    }

    async Task OpenProfileSetupAsync()
    {
        var context = await cloud.CallAsync("v1/onboarding", null, null, default);
        // A missing resume_ready flag counts as false.
        var setup = new ProfileSetupWindow(cloud, Profile, context["context"]?["resume_ready"]?.GetValue<bool>() ?? false, WorkdayVault, RefreshWorkdaySites, () => localWorkspace.AutoAcceptCheckboxes, SaveAutomaticCheckboxPreference) { Owner = this };
        setup.ShowDialog();
        // Logout takes precedence; the workspace is not reloaded in that case.
        if (setup.LogoutRequested)
            await SignOutWorkspaceAsync();
        else
        {
            if (setup.ResumeChanged) InvalidateResumeDocumentCache();
            // The Context baseline is cleared before reloading so the reload rebuilds it. Reload
            // happens on OK or on a résumé change even if the dialog was cancelled.
            if (setup.DialogResult == true || setup.ResumeChanged) { contextBaselineReady = false; await LoadWorkspaceAsync(); }
        }
    }

    sealed record AutoPage(ApplicationTab Tab, CoreWebView2Frame Frame, long Revision, JsonObject Snapshot);
    sealed record PendingQuestions(JobRow Job, ApplicationReview Review, ApplicationTab Tab, long Revision, CoreWebView2Frame Frame, string PageUrl, List<AnswerRow> Questions);
}
