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
    private async Task StartApplicationAsync()
    {
        // Pending answer edits are flushed before ResetPlan clears the current rows.
        await FlushAnswerEditsAsync();
        await EnsureBrowserAsync();
        ShowBrowser();
        ResetPlan();
        if (browserLoading) throw new InvalidOperationException("Wait for the application page to finish loading, then scan again.");
        var currentUrl = browser.Source?.AbsoluteUri ?? throw new InvalidOperationException("Open an application form first.");
        var userId = cloud.UserId;
        // Captured before any await, so the later page checks compare against the state the scan
        // started from.
        var revision = navigationRevision;
        if (ManualOnly(WebUri(currentUrl))) throw new InvalidOperationException("This site requires you to complete the application manually.");
        var page = await ObserveApplicationAsync(activeTab!);
        // The snapshot's own URL can differ from the browser source, so the scheme and manual-only
        // checks are repeated on it.
        if (!Uri.TryCreate(page.Snapshot["url"]?.ToString() ?? currentUrl, UriKind.Absolute, out var pageUri)
            || pageUri.Scheme is not ("http" or "https") || ManualOnly(pageUri))
        {
            throw new InvalidOperationException("Open the employer’s application in its own tab to scan it.");
        }
        var fields = await ScanAutoPageAsync(page);
        await CheckReviewedPageAsync(page, userId, revision, currentUrl);
        var unlabeledRequired = page.Snapshot["unlabeledRequired"]?.GetValue<bool>() == true;
        if (fields.Count == 0) throw new InvalidOperationException(unlabeledRequired
            ? "Complete the unlabeled required field directly on the employer’s form."
            : "No supported application fields are visible. Open the application form and try again.");
        var response = await cloud.CallAsync("v1/application-plan", new
        {
            jobId = (JobsGrid.SelectedItem as JobRow)?.Id,
            fields,
            requireFillColumn = true,
            captureAnswers = true,
        });
        await CheckReviewedPageAsync(page, userId, revision, currentUrl);
        // ToDictionary throws if two scanned fields share an id; fields without an id get no
        // options.
        var options = fields.Where(field => field?["id"] is not null)
            .ToDictionary(field => field!["id"]!.ToString(), FieldOptions, StringComparer.Ordinal);
        foreach (JsonNode? item in response["plan"]?["planned"]?.AsArray() ?? [])
        {
            if (item is null) continue;
            var id = item["id"]!.ToString();
            var answerOptions = options.GetValueOrDefault(id) ?? [];
            var rawValue = item["value"]?.ToString() ?? "";
            var matchedChoice = ChoiceValue(rawValue, answerOptions);
            // A combobox with no scanned options has nothing for ChoiceValue to match, so the
            // suggested text is kept as is.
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
        var manual = response["plan"]?["manual"]?.AsArray() ?? [];
        // Password, file and hidden fields are never offered for review.
        foreach (var item in manual.Where(x => x is not null
            && x["type"]?.ToString() is not ("password" or "file" or "hidden")))
        {
            var id = item!["id"]!.ToString();
            var suggestedOptions = options.GetValueOrDefault(id) ?? [];
            Plan.Add(new()
            {
                Id = id,
                Label = item["label"]!.ToString(),
                Type = item["type"]?.ToString() ?? "text",
                Options = suggestedOptions,
                Include = false,
                Required = item["required"]?.GetValue<bool>() == true,
                HistoryField = item["historySection"] != null,
                RequiresEmployerReview = (item["reason"]?.ToString() ?? "")
                    .Contains("directly on the employer", StringComparison.OrdinalIgnoreCase),
            });
        }
        scannedUrl = currentUrl;
        scannedPage = page;
        PlanPanel.Visibility = Visibility.Visible;
        InspectorTabs.SelectedIndex = 0;
        if (localWorkspace.AutoAcceptCheckboxes)
        {
            foreach (var row in Plan.Where(ApplicationCheckboxPolicy.Eligible))
            {
                var field = fields.FirstOrDefault(candidate => candidate?["id"]?.ToString() == row.Id);
                var manualField = manual.FirstOrDefault(candidate => candidate?["id"]?.ToString() == row.Id);
                // Fields in a history section, and manual fields whose reason mentions
                // verification or a captcha, are never auto-accepted.
                if (field?["history_section"] is not null) continue;
                if (Regex.IsMatch(manualField?["reason"]?.ToString() ?? "", "verification|captcha|security challenge",
                    RegexOptions.IgnoreCase)) continue;
                row.Value = "Yes";
                row.Include = true;
            }
        }
        // Handlers are attached only after the auto-accept pass, so the "Yes" values set there do
        // not raise PlanAnswerChanged.
        foreach (var row in Plan) row.PropertyChanged += PlanAnswerChanged;
        ScanButtonLabel.Text = "Scan again";
        FormStatus.Text = "Review the answers below, then fill approved fields.";
        ApplicationScroll.ScrollToTop();
        UpdateFormActions();
        PlanInfo.Text = $"{Plan.Count} questions to review. {manual.Count} fields need your attention. Uncheck any answer you do not want to fill.";
        if (unlabeledRequired) FormStatus.Text += " Complete the unlabeled required field directly on the employer’s form.";
        StatusText.Text = unlabeledRequired
            ? "Complete the unlabeled required field directly on the employer’s form."
            : "Review the answers, then choose Fill approved fields.";
        RecordTourEvent("scanned", (JobsGrid.SelectedItem as JobRow)?.Id);
    }
    private async Task ContinueDiscoveryAsync(bool prepareOnly = false, string? queryOverride = null)
    {
        // Only one search runs at a time: a second normal call stops the running one, while a
        // prepare-only call leaves it running and returns.
        if (searchCancellation is not null)
        {
            if (!prepareOnly) searchCancellation.Cancel();
            return;
        }
        using var cancellation = new CancellationTokenSource();
        searchCancellation = cancellation;
        var token = cancellation.Token;
        var userId = cloud.UserId;
        var epoch = searchEpoch;
        var searched = 0;
        var batch = new List<JobRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        LatestJobsButton.Content = "Stop search";
        DiscoveryMessage.Visibility = Visibility.Visible;
        try
        {
            if (!string.IsNullOrWhiteSpace(queryOverride)) SearchRolesText = queryOverride.Trim();
            var roles = CatalogTerms(SearchRolesText);
            ValidateCatalogRoles(roles);
            SaveTargetRoles();
            var skills = CatalogTerms(SearchSkillsText);
            var companies = CatalogTerms(searchCompaniesText);
            var company = companySearchTarget;
            var collection = company is null && companyScope != "saved" ? companyScope : "";
            // Index 1 means one day, 2 means three and 3 means seven. Anything else sends no age
            // limit.
            var days = PostedFilter.SelectedIndex switch { 1 => 1, 2 => 3, 3 => 7, _ => (int?)null };
            var workMode = WorkModeFilter.SelectedIndex switch { 1 => "remote", 2 => "hybrid", 3 => "onsite", _ => "" };
            // Any change to roles, scope, company, skills, age, work mode, location or company
            // list restarts paging at offset 0 and drops the prepared batch.
            var signature = string.Join("\n", roles) + "|" + collection + "|" + company?.Slug + "|"
                + string.Join("\n", skills) + "|" + days + "|" + workMode + "|"
                + searchLocationText + "|" + string.Join("\n", companies);
            // When the previous feed was exhausted, a normal search starts again from the first
            // posting.
            var resetFeed = !searchHasMore && !prepareOnly;
            if (resetFeed) nextSearchOffset = 0;
            if (signature != lastSearchRoles)
            {
                nextSearchOffset = 0;
                preparedBatch.Clear();
                lastSearchRoles = signature;
                resetFeed = true;
            }
            var query = new Dictionary<string, object?> { ["roles"] = roles, ["skills"] = skills, ["company_slug"] = company?.Slug ?? "", ["collection"] = collection, ["work_mode"] = workMode, ["location"] = searchLocationText, ["companies"] = companies, ["offset"] = nextSearchOffset };
            // The age is capped, so seven days with catalogMaxDays of 3 sends 3.
            if (days is not null) query["days"] = Math.Min(days.Value, catalogMaxDays);
            // The catalog generation is sent only when continuing past the first page.
            if (nextSearchOffset > 0 && latestCatalogGeneration is not null) query["catalog_generation"] = latestCatalogGeneration.Value;
            var response = await cloud.SearchCatalogAsync(query, token);
            // The user may stop the visible search, or a previous one may finish late; neither may
            // add stale jobs to the table they are already reviewing.
            if (userId != cloud.UserId || epoch != searchEpoch) throw new OperationCanceledException();
            if (resetFeed || (response["reset"]?.GetValue<bool>() ?? false)) latestSearchJobOrder.Clear();
            latestCatalogGeneration = response["refreshed_at"]?.GetValue<long>();
            var jobs = response["jobs"]?.AsArray() ?? [];
            searched = response["searched"]?.GetValue<int>() ?? jobs.Count;
            // Grouping first means duplicate ids already in allJobs do not make ToDictionary
            // throw.
            var known = allJobs.GroupBy(job => job.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            foreach (JsonNode? node in jobs)
            {
                if (node is not JsonObject data || string.IsNullOrWhiteSpace(data["id"]?.ToString())) continue;
                var id = data["id"]!.ToString();
                // Applied jobs are skipped entirely. Their score is not refreshed and they get no
                // position in the search order.
                if (known.TryGetValue(id, out var job) && job.State == "applied") continue;
                var score = data["fit_score"]?.GetValue<int>();
                var matchedSkills = data["matched_skills"]?.AsArray()
                    .Select(skill => skill?.ToString() ?? "").ToArray() ?? [];
                // Jobs already listed are updated in place. The seen set keeps repeated ids within
                // one response from adding duplicate rows.
                if (job is not null)
                {
                    job.MatchScore = score;
                    job.MatchedSkills = matchedSkills;
                }
                else if (seen.Add(id)) batch.Add(new()
                {
                    Data = (JsonObject)data.DeepClone(),
                    IsDiscovered = true,
                    MatchScore = score,
                    MatchedSkills = matchedSkills,
                });
                // TryAdd keeps a job's first position. The value is the insertion count, so the
                // third new id gets 2.
                latestSearchJobOrder.TryAdd(id, latestSearchJobOrder.Count);
            }
            searchHasMore = response["has_more"]?.GetValue<bool>() ?? false;
            nextSearchOffset = response["next_offset"]?.GetValue<int>() ?? 0;
            RecordTourEvent("searched");
            var matches = response["total"]?.GetValue<int>() ?? latestSearchJobOrder.Count;
            if (response["policy"] is JsonObject policy) ApplyCatalogPolicy(policy);
            DiscoveryMessage.Text = $"{catalogTitle} · {matches:N0} matches";
            if (response["notice"]?.ToString() is { Length: > 0 } notice) DiscoveryMessage.Text += $" · {notice}";
            StatusText.Text = DiscoveryMessage.Text;
        }
        catch (OperationCanceledException)
        {
            // A user stop keeps searchHasMore true, so the button offers to continue from
            // nextSearchOffset. A stale run changes nothing on screen.
            if (userId == cloud.UserId && epoch == searchEpoch)
            {
                searchHasMore = true;
                DiscoveryMessage.Text = $"Paused · {latestSearchJobOrder.Count} matches · {searched:N0} postings searched. Continue from posting {nextSearchOffset:N0}.";
                StatusText.Text = DiscoveryMessage.Text;
            }
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally
        {
            // This runs even after a stop or an error, so postings gathered before the
            // interruption are still ranked and kept, unless the account or search epoch changed
            // meanwhile.
            if (userId == cloud.UserId && epoch == searchEpoch)
            {
                // Batch rows already exclude known ids. This set also drops postings whose URL
                // matches an id or URL already listed.
                var existing = allJobs.SelectMany(j => new[] { j.Id, j.Url })
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var newJobs = RankJobs(batch).Where(j => !existing.Contains(j.Url)).ToList();
                if (prepareOnly) preparedBatch = newJobs; else allJobs.AddRange(newJobs);
                if (waitingAtQueueEnd && prepareOnly) AppendPreparedJobs();
                if (!prepareOnly)
                {
                    SearchInput.Clear();
                    StatusFilter.SelectedIndex = 5;
                    SortFilter.SelectedIndex = 4;
                }
                ApplyFilters();
                LatestJobsButton.Content = searchHasMore ? "Continue search" : "Start search";
            }
            // Cleared on every path, including stale runs, so the next call can start a new
            // search.
            searchCancellation = null;
        }
    }
}
