/*
 * Scans the employer's application form in the active browser tab, sends its fields to the cloud
 * plan endpoint, and turns the planned and manual answers into Plan rows for review. The scan
 * captures the user, navigation revision and URL before its long awaits and checks them again
 * through CheckReviewedPageAsync, so a plan is not built from a page that changed mid-scan.
 * ResetPlan clears the rows and their change handlers first, and UpdateFormActions enables Scan,
 * Fill and Save from the busy state, the loading state and whether a plan exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Evrovia.Windows;

public partial class MainWindow
{
    private async Task ScanApplicationAsync()
    {
        // Pending answer edits are flushed before ResetPlan drops the rows they belong to.
        await FlushAnswerEditsAsync();
        await EnsureBrowserAsync();
        ShowBrowser();
        // Clearing first means any later throw leaves no stale plan, and scannedPage stays null so
        // Fill remains disabled.
        ResetPlan();
        // The plan is built for the job the résumé buttons act on.
        var job = await SelectedOrLinkedInJobAsync();
        if (browserLoading) throw new InvalidOperationException("Wait for the application page to finish loading, then scan again.");
        var currentUrl = browser.Source?.AbsoluteUri ?? throw new InvalidOperationException("Open an application form first.");
        var userId = cloud.UserId;
        // The user, revision and URL are captured here so the checks after each await can detect a
        // sign-out or a navigation that happened meanwhile.
        var revision = navigationRevision;
        if (ManualOnly(WebUri(currentUrl))) throw new InvalidOperationException("This site requires you to complete the application manually.");
        var page = await ObserveApplicationAsync(activeTab!, CancellationToken.None);
        // The snapshot's own URL may differ from the browser source, so it is validated too; it
        // falls back to currentUrl when the snapshot has none.
        if (!Uri.TryCreate(page.Snapshot["url"]?.ToString() ?? currentUrl, UriKind.Absolute, out var pageUri)
            || pageUri.Scheme is not ("http" or "https") || ManualOnly(pageUri))
        {
            throw new InvalidOperationException("Open the employer’s application in its own tab to scan it.");
        }
        var fields = await ScanAutoPageAsync(page, CancellationToken.None);
        // Checked before the cloud call so no plan is requested for a page that changed during the
        // field scan.
        await CheckReviewedPageAsync(page, userId, revision, currentUrl);
        var unlabeledRequired = page.Snapshot["unlabeledRequired"]?.GetValue<bool>() == true;
        if (fields.Count == 0) throw new InvalidOperationException(unlabeledRequired
            ? "Complete the unlabeled required field directly on the employer’s form."
            : "No supported application fields are visible. Open the application form and try again.");
        var response = await cloud.CallAsync("v1/application-plan", new
        {
            jobId = job.Id,
            fields,
            requireFillColumn = true,
            captureAnswers = true,
        });
        // Checked again because the page can change while the cloud request is awaited.
        await CheckReviewedPageAsync(page, userId, revision, currentUrl);
        // Fields without an id are skipped; ToDictionary throws if two fields share an id.
        var options = fields.Where(field => field?["id"] is not null)
            .ToDictionary(field => field!["id"]!.ToString(), FieldOptions, StringComparer.Ordinal);
        foreach (JsonNode? item in response["plan"]?["planned"]?.AsArray() ?? [])
        {
            if (item is null) continue;
            var id = item["id"]!.ToString();
            var answerOptions = options.GetValueOrDefault(id) ?? [];
            var rawValue = item["value"]?.ToString() ?? "";
            // ChoiceValue maps the suggested answer onto one of the field's options when it has
            // options.
            var matchedChoice = ChoiceValue(rawValue, answerOptions);
            // A combobox with no known options keeps the raw answer, e.g. "Berlin" with options []
            // becomes the value. If options exist but none match, the value stays empty and the
            // row is left unchecked.
            if (string.IsNullOrWhiteSpace(matchedChoice) && rawValue.Length > 0
                && item["type"]?.ToString() == "combobox" && answerOptions.Length == 0)
            {
                matchedChoice = rawValue;
            }
            Plan.Add(new()
            {
                Id = id,
                Label = item["label"]!.ToString(),
                Value = matchedChoice,
                Type = item["type"]?.ToString() ?? "text",
                Options = answerOptions,
                Include = !string.IsNullOrWhiteSpace(matchedChoice),
                Required = item["required"]?.GetValue<bool>() == true,
                HistoryField = item["historySection"] != null,
            });
        }
        // Manual rows get no value and start unchecked; password, file and hidden fields are not
        // shown at all.
        var manual = response["plan"]?["manual"]?.AsArray() ?? [];
        foreach (var item in manual.Where(x => x is not null
            && x["type"]?.ToString() is not ("password" or "file" or "hidden")))
        {
            var id = item!["id"]!.ToString();
            var answerOptions = options.GetValueOrDefault(id) ?? [];
            Plan.Add(new()
            {
                Id = id,
                Label = item["label"]!.ToString(),
                Type = item["type"]?.ToString() ?? "text",
                Options = answerOptions,
                Include = false,
                Required = item["required"]?.GetValue<bool>() == true,
                HistoryField = item["historySection"] != null,
                RequiresEmployerReview = (item["reason"]?.ToString() ?? "")
                    .Contains("directly on the employer", StringComparison.OrdinalIgnoreCase),
            });
        }
        // The scanned page is stored only after every row is built, and it is what enables Fill.
        scannedUrl = currentUrl;
        scannedPage = page;
        PlanPanel.Visibility = Visibility.Visible;
        InspectorTabs.SelectedIndex = 0;
        // Auto-accept answers "Yes" for policy-eligible rows, except fields in a history section
        // and fields whose manual reason mentions verification, captcha or a security challenge.
        if (localWorkspace.AutoAcceptCheckboxes)
        {
            foreach (var row in Plan.Where(ApplicationCheckboxPolicy.Eligible))
            {
                var field = fields.FirstOrDefault(candidate => candidate?["id"]?.ToString() == row.Id);
                var manualField = manual.FirstOrDefault(candidate => candidate?["id"]?.ToString() == row.Id);
                if (field?["historySection"] is not null) continue;
                if (Regex.IsMatch(manualField?["reason"]?.ToString() ?? "", "verification|captcha|security challenge",
                    RegexOptions.IgnoreCase)) continue;
                row.Value = "Yes";
                row.Include = true;
            }
        }
        // Handlers are attached after auto-accept, so those automatic changes do not reach
        // PlanAnswerChanged; ResetPlan detaches them.
        foreach (var row in Plan) row.PropertyChanged += PlanAnswerChanged;
        ScanButtonLabel.Text = "Scan again";
        FormStatus.Text = "Review the answers below, then fill approved fields.";
        ApplicationScroll.ScrollToTop();
        UpdateFormActions();
        // The first count includes manual rows, while the second counts every manual entry from
        // the response, even skipped types: 5 planned and 3 manual with one file field give 7 and
        // 3.
        PlanInfo.Text = $"{Plan.Count} questions to review. {manual.Count} fields need your attention. Uncheck any answer you do not want to fill.";
        if (unlabeledRequired) FormStatus.Text += " Complete the unlabeled required field directly on the employer’s form.";
        StatusText.Text = unlabeledRequired
            ? "Complete the unlabeled required field directly on the employer’s form."
            : "Review the answers, then choose Fill approved fields.";
        RecordTourEvent("scanned", job.Id);
    }

    /// <summary>
    /// RunAsync shows the message while the scan runs.
    /// </summary>
    private async void Scan_Click(object sender, RoutedEventArgs e) => await RunAsync("Scanning the application form…", ScanApplicationAsync);

    /// <summary>
    /// Throws unless the scanned page is still the owner's active tab at the same navigation and
    /// address, and its document (the main page or a frame) still shows the scanned URL.
    /// </summary>
    private async Task CheckReviewedPageAsync(AutoPage page, string owner, long revision, string? url)
    {
        // The tab must still be active, at the revision it had when observed, and still open.
        void Check()
        {
            if (owner != cloud.UserId || revision != navigationRevision || browser?.Source?.AbsoluteUri != url
                || !ReferenceEquals(activeTab, page.Tab) || page.Tab.Revision != page.Revision || !BrowserTabItems.Contains(page.Tab))
                throw new InvalidOperationException("The page changed. Scan the new form again.");
        }
        // The first check avoids running script in a page that has already changed.
        Check();
        // A frame can change its address without a new revision, so the document is asked.
        var address = JsonNode.Parse(await ExecutePageAsync(page, "location.href"))?.ToString();
        // Repeated because navigation can happen while the script is awaited.
        Check();
        if (address != page.Snapshot["url"]?.ToString()) throw new InvalidOperationException("The page changed. Scan the new form again.");
    }

    /// <summary>
    /// Drops the plan of the page that was scanned, so nothing is filled into a page that changed.
    /// </summary>
    private void ResetPlan()
    {
        foreach (var row in Plan) row.PropertyChanged -= PlanAnswerChanged;
        Plan.Clear();
        scannedUrl = null;
        scannedPage = null;
        PlanPanel.Visibility = Visibility.Collapsed;
        PlanInfo.Text = FormStatus.Text = "";
        ScanButtonLabel.Text = "Scan";
        UpdateFormActions();
    }

    /// <summary>
    /// Scan needs a loaded web page, Fill a scanned plan and Save plan rows. None of them runs
    /// during another command or Auto Apply.
    /// </summary>
    private void UpdateFormActions()
    {
        // Idle means no command is running and Auto Apply is neither running nor starting.
        var idle = !busy && autoApplyCancellation is null && !autoApplyStarting;
        // Only web pages in the active tab can be scanned, so other schemes such as a local file
        // keep Scan disabled.
        ScanButton.IsEnabled = idle && !browserLoading && activeTab?.View.Source?.Scheme is "http" or "https";
        FillButton.IsEnabled = idle && !browserLoading && scannedPage is not null;
        // Save ignores page loading because it needs only the rows, not the page.
        SaveReviewedAnswersButton.IsEnabled = idle && Plan.Count > 0;
    }
}
