/*
 * Holds the window's fixed definitions and a few small helpers: the update feed address, the
 * editable profile fields with their labels, the guided tour steps and a career page directory
 * read once from an embedded JSON resource. Marking a selected review as applied finds its job
 * among the loaded rows, or builds a minimal row from the review, and passes it to
 * MarkJobAppliedAsync. Question text can be normalized and then hashed into a short key. Two
 * records group a tab, its frame, a revision and page or question data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
    private static readonly Uri WindowsUpdateFeed = new("https://updates.example/downloads/windows/latest.json");
    /// <summary>
    /// Each key is dotted as section.field and is paired with the label shown to the user; the page
    /// growth entry's label carries its range rule (0 means one page, 1–200 a growth percentage).
    /// </summary>
    private static readonly (string Key, string Label)[] ProfileFields =
    [
        ("personal.full_name", "Full name"), ("personal.legal_name", "Legal name (optional)"), ("personal.date_of_birth", "Date of birth (YYYY-MM-DD; optional)"),
        ("personal.email", "Email"), ("personal.phone", "Phone"), ("personal.address", "Street address"), ("personal.city", "City"),
        ("personal.province_state", "State / province"), ("personal.postal_code", "Postal code"), ("personal.country", "Country"),
        ("experience.current_title", "Current title"), ("experience.years_of_experience_total", "Years of experience"),
        ("experience.education_level", "Highest degree"), ("resume_facts.preserved_school", "School"), ("tailoring.page_growth_percent", "Résumé length (0 = one page; 1–200 = growth %)"),
        ("work_authorization.legally_authorized_to_work", "Authorized to work?"), ("work_authorization.require_sponsorship", "Require sponsorship?"), ("work_authorization.work_permit_type", "Work permit type"),
        ("availability.earliest_start_date", "Available start date"), ("employment_preferences.family_members_employed_any_company", "Family employed by prospective employers?"),
        ("employment_preferences.outside_employment_on_start", "Outside employment or commitments after joining?"), ("personal.linkedin_url", "LinkedIn URL"), ("personal.github_url", "GitHub URL"), ("personal.portfolio_url", "Portfolio URL")
    ];
    /// <summary>
    /// Built once, when the type is first initialized, by reading the embedded resource.
    /// </summary>
    private static readonly Dictionary<string, CareerPage> CareerPages = LoadCareerPages();
    /// <summary>
    /// Expected holds a short action name such as "searched"; only the final step has an empty one.
    /// </summary>
    private static readonly (string Title, string Body, string Expected)[] TourSteps =
    [
        ("Start searching for U.S. jobs", "Choose your roles and skills, then start searching. Matches appear in batches of ten. This guide follows your actions.", "searched"),
        ("Filter your results", "Choose a status or sort order, or open Filters to choose a match score, posting date, workplace, or résumé option.", "filtered"),
        ("Choose one job", "Select a job in the queue. Read its requirements; we’ll follow this same job through tailoring, Context, and the application form.", "selected"),
        ("Prepare your application", "Tailor the selected job’s résumé using your saved Context. You can set tailoring conditions and the shared upload filename. Preview the PDF when it is ready.", "tailored"),
        ("Save a question in Context", "Open Context. Enter a real application question and your truthful answer in the quick-add card, then choose Add to Context. Wait for the save to succeed.", "contextSaved"),
        ("Open the application form", "Open Apply in a new tab, then follow the employer’s Apply link and sign in if needed. Confirm below when the actual application form is visible.", "formOpened"),
        ("Scan the application fields", "Choose Scan application fields. Evrovia reads the form and prepares answers from Context. If it finds no fields, open the actual application form and try again.", "scanned"),
        ("Review answers, then fill", "Review the proposed answers, correct anything missing or inaccurate, and choose Fill fields + attach résumé. The guide waits for a successful fill.", "filled"),
        ("Review and submit", "Review every field and the attached résumé. Resolve remaining questions and submit when ready. Then choose Mark applied to record the application.", "applied"),
        ("Your application is recorded", "This job is now in Applied. Your saved Context answer is reusable for future applications. Repeat this workflow for your next role.", "")
    ];

    private async Task MarkSelectedReviewAppliedAsync()
    {
        // Returns without doing anything while autoApplyCancellation is set or when the selected
        // item is not an ApplicationReview.
        if (autoApplyCancellation != null || ReviewList.SelectedItem is not ApplicationReview review)
        {
            return;
        }

        // When the review's job is no longer among allJobs, a new JobRow is built from the
        // review's id, url, title and company, so the job can still be marked applied.
        var row = allJobs.FirstOrDefault(j => j.Id == review.JobId) ?? new JobRow
        {
            Data = new JsonObject
            {
                ["id"] = review.JobId, ["url"] = review.JobUrl,
                ["title"] = review.Title, ["company"] = review.Company
            }
        };
        await MarkJobAppliedAsync(row);
    }
    private bool AutoAcceptOn()
    {
        return localWorkspace.AutoAcceptCheckboxes;
    }
    internal static string NormalizeQuestion(string text)
    {
        return Regex.Replace(text.Normalize(NormalizationForm.FormKC), @"\s+", " ").Trim();
    }
    internal static string QuestionHash(string text)
    {
        // Hashes the UTF-8 bytes with SHA-256 and keeps the first 24 upper-case hex characters,
        // which is 96 bits. No normalization happens here, so texts that differ only in spacing
        // hash alike only after NormalizeQuestion.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 24);
    }

    private sealed record AutoPage(ApplicationTab Tab, CoreWebView2Frame Frame, long Revision, JsonObject Snapshot);

    private sealed record PendingQuestions(JobRow Job, ApplicationReview Review, ApplicationTab Tab, long Revision, CoreWebView2Frame Frame, string PageUrl, List<AnswerRow> Questions);

    /// <summary>
    /// A known career page. IsWork and Us choose the company scopes it joins in LoadCompanies.
    /// </summary>
    private sealed record CareerPage(string Name, string Slug, string Url, string[] Roles, string[] Collections, bool IsWork, bool Us);

    /// <summary>
    /// Reads the career pages embedded as Evrovia.Windows.career-pages.json, keyed by slug ignoring
    /// case. Without that resource the directory lists the public company index alone.
    /// </summary>
    private static Dictionary<string, CareerPage> LoadCareerPages()
    {
        // GetManifestResourceStream returns null when no resource has this name, and the next line
        // falls back to an empty array in that case.
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Evrovia.Windows.career-pages.json");
        // The Web options match JSON property names case-insensitively in camelCase, and a JSON
        // null yields no pages.
        var pages = stream is null ? [] : JsonSerializer.Deserialize<CareerPage[]>(stream, JsonSerializerOptions.Web) ?? [];
        // DistinctBy keeps the first page for each slug ignoring case, so slugs such as "acme" and
        // "Acme" cannot make ToDictionary throw on a duplicate key.
        return pages.DistinctBy(page => page.Slug, StringComparer.OrdinalIgnoreCase).ToDictionary(page => page.Slug, StringComparer.OrdinalIgnoreCase);
    }
}
