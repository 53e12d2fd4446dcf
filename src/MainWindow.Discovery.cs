/*
 * Filters, sorts and pages the job rows in allJobs into the visible Jobs collection, and searches
 * a public jobs feed for new postings to add to it. ApplyFilters reads every filter control,
 * narrows allJobs by age, state, text, sort, match, work mode and résumé, stores the result in
 * filteredQueue and shows the first queueLimit rows. SearchJobsAsync pages through the feed for
 * each role, keeps postings whose title and skills match and that are not closed, and then either
 * adds them to allJobs or, when prepareOnly, holds them in preparedBatch. Only one search runs at
 * a time, marked by searchCancellation. Load more and scrolling first grow queueLimit, then draw
 * on preparedBatch, then start a prepare-only search.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Evrovia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the visible queue from allJobs using every filter control. selectedId names the row
    /// to keep selected; it defaults to the current selection, and the first row is used when that
    /// row is gone.
    /// </summary>
    private void ApplyFilters(string? selectedId = null)
    {
        // Returns while any control is still null, which can happen when a change event fires
        // before all the window's controls exist.
        if (JobsGrid == null || StatusFilter == null || SortFilter == null ||
            SearchInput == null || PostedFilter == null || MatchFilter == null ||
            WorkModeFilter == null || ResumeFilter == null || EmptyQueuePanel == null) return;
        selectedId ??= (JobsGrid.SelectedItem as JobRow)?.Id;
        var status = (StatusFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Open";
        // The "Review" status hands off to the review view instead of filtering the grid.
        if (status == "Review")
        {
            QueueReview_Click(this, new RoutedEventArgs());
            return;
        }
        var query = SearchInput.Text.Trim();
        var now = DateTimeOffset.UtcNow;
        // Index 0 and any unlisted index allow 480 hours, which is 20 days, the same window the
        // search URL asks the feed for.
        int maximumAgeHours = PostedFilter.SelectedIndex switch
        {
            1 => 24,
            2 => 72,
            3 => 168,
            _ => 480
        };
        // Applied history is never aged out; elsewhere old and expired postings leave the queue.
        IEnumerable<JobRow> filtered = allJobs.Where(j => status == "Applied" ||
            (JobQueuePolicy.IsRecent(j.Data, now, maximumAgeHours) && !JobQueuePolicy.IsExpired(j.Data, now)));
        // Rows JobQueuePolicy treats as applied appear only under "Applied". Other rows are kept
        // when the status name matches their State, and "Open" means an empty State.
        filtered = filtered.Where(j =>
        {
            if (JobQueuePolicy.IsApplied(j.Data)) return status == "Applied";
            return status == "All" ||
                (status == "Applied" && j.State == "applied") ||
                (status == "Open" && j.State.Length == 0 ||
                    status == "Helpful skills gap" && j.State == "aspirational") ||
                (status == "Senior role" && j.State == "gated") ||
                (status == "Upcoming role" && j.State == "future") ||
                (status == "Higher degree" && j.State == "phd-gated");
        });
        // The search text is ignored under "Applied"; otherwise it must appear in the title,
        // company, location or work mode.
        filtered = filtered.Where(j => status is "Applied" ||
            Matches(query, j.Title) ||
            Matches(query, j.Company) ||
            Matches(query, j.Location) ||
            Matches(query, j.WorkMode));
        // Index 4 also drops rows whose State is not applied, new-unapplied or discovered. Index 3
        // and the tie-breaks order posted_at as text. A row with no match score sorts as -1, below
        // every real score.
        filtered = SortFilter.SelectedIndex switch
        {
            0 => MixedJobOrder(filtered.ToArray()),
            1 => filtered.OrderByDescending(RequiredScore).ThenByDescending(SkillPriority),
            2 => filtered.OrderByDescending(SkillPriority).ThenByDescending(RequiredScore)
                .ThenByDescending(j => MatchScore(j) ?? -1).ThenByDescending(j => j.WorkMode),
            3 => filtered.OrderByDescending(j => j.Data["posted_at"]?.ToString()),
            4 => RankJobs(filtered.Where(j => j.State is "applied" or "new-unapplied" or "discovered")),
            _ => filtered.OrderByDescending(j => MatchScore(j) ?? -1)
                .ThenByDescending(j => j.Data["posted_at"]?.ToString())
        };
        // The match bands are cumulative: a score of 92 passes indexes 1, 2 and 3. A row with no
        // score fails every index except 0 and unlisted ones, because a null never compares true.
        filtered = filtered.Where(j => MatchFilter.SelectedIndex switch
        {
            1 => MatchScore(j) is >= 90,
            2 => MatchScore(j) is >= 75,
            3 => MatchScore(j) is >= 60,
            4 => MatchScore(j) < 60,
            _ => true
        });
        filtered = filtered.Where(j =>
        {
            if (WorkModeFilter.SelectedIndex == 0) return true;
            // An empty row WorkMode falls back to the raw work_mode value. Index 1 needs exactly
            // "remote", while index 2 accepts any mode that contains the word.
            var mode = (j.WorkMode.Length == 0 ? j.Data["work_mode"]?.ToString() : j.WorkMode) ?? "";
            return WorkModeFilter.SelectedIndex switch
            {
                1 => mode.Equals("remote", StringComparison.OrdinalIgnoreCase),
                2 => mode.Contains("remote", StringComparison.OrdinalIgnoreCase),
                3 => mode.Contains("hybrid", StringComparison.OrdinalIgnoreCase),
                4 => mode.Equals("onsite", StringComparison.OrdinalIgnoreCase),
                _ => true
            };
        });
        // ResumeFilterRank returns 0 or int.MaxValue, so any non-negative index keeps the rows
        // ranked 0 and drops the rest.
        filtered = filtered.Where(j => ResumeFilterRank(j) <= ResumeFilter.SelectedIndex);
        filteredQueue = filtered.ToList();
        // When this key changes the page resets to 10 rows. Repeated calls with the same settings
        // keep a queueLimit that Load more or scrolling has grown.
        var key = status + "|" + query + "|" + PostedFilter.SelectedIndex + "|" + SortFilter.SelectedIndex + "|" + MatchFilter.SelectedIndex + "|" + WorkModeFilter.SelectedIndex + "|" + ResumeFilter.SelectedIndex;
        if (queueFilterKey != key) { queueLimit = 10; queueFilterKey = key; }
        var page = filteredQueue.Take(queueLimit).ToArray();
        // This is checked before the replacement. When the same rows are shown again, the default
        // view is refreshed afterwards so that changed values and groups are read again.
        var sameVisibleItems = Jobs.SequenceEqual(page);
        foreach (var job in page)
        {
            // QueueGroupFor returns "Heading · Detail", split at the first separator. For example,
            // "OPEN · Match 75+" gives heading "OPEN" and detail "Match 75+"; a bare "OPEN" gets
            // an empty detail.
            var group = QueueGroupFor(job, status).Split(" · ", 2);
            job.QueueGroup = new JobQueueGroup(group[0], group.Length == 2 ? group[1] : "");
        }
        Jobs.ReplaceWith(page);
        RefreshQueueRowActions();
        if (sameVisibleItems) CollectionViewSource.GetDefaultView(Jobs).Refresh();
        cachedQueueHasMore = filteredQueue.Count > Jobs.Count;
        // Keeps the earlier selection if that row is still on the page, otherwise selects the
        // first row, or nothing when the page is empty.
        JobsGrid.SelectedItem = Jobs.FirstOrDefault(j => j.Id == selectedId) ?? Jobs.FirstOrDefault();
        QueueSummary.Text = $"{Jobs.Count:N0} of {filteredQueue.Count:N0}";
        // Load more stays visible while filtered rows remain past the page, or, outside "Applied",
        // while a prepared batch or further search pages exist.
        LoadMoreJobs.Visibility = filteredQueue.Count > Jobs.Count || (status != "Applied" && (preparedBatch.Count > 0 || searchHasMore))
            ? Visibility.Visible : Visibility.Collapsed;
        ClearQueueButton.Visibility = status == "Applied" ? Visibility.Collapsed : Visibility.Visible;
        UpdateQueuePresentation(status);
        // With the review panel open, the review view is shown again and the tab colours below are
        // left as they are.
        if (ReviewPanel.Visibility == Visibility.Visible) { QueueReview_Click(this, new RoutedEventArgs()); return; }
        QueueReviewTab.Background = (System.Windows.Media.Brush)FindResource("Panel");
        QueueReviewTab.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
        QueueHeading.Text = status == "Applied" ? "APPLIED APPLICATIONS" : "APPLICATION QUEUE";
        QueueJobsTab.Background = (System.Windows.Media.Brush)FindResource(status == "Applied" ? "Panel" : "Accent");
        QueueAppliedTab.Background = (System.Windows.Media.Brush)FindResource(status == "Applied" ? "Accent" : "Panel");
        QueueJobsTab.Foreground = status == "Applied" ? (System.Windows.Media.Brush)FindResource("Muted") : System.Windows.Media.Brushes.White;
        QueueAppliedTab.Foreground = status == "Applied" ? System.Windows.Media.Brushes.White : (System.Windows.Media.Brush)FindResource("Muted");
    }

    /// <summary>
    /// Clears the search text, sets the status, sort and posted filters to fixed indexes, then
    /// refilters.
    /// </summary>
    private void QueueJobs_Click(object sender, RoutedEventArgs e)
    {
        ReviewPanel.Visibility = Visibility.Collapsed;
        JobsGrid.Visibility = Visibility.Visible;
        SearchInput.Clear();
        StatusFilter.SelectedIndex = 5;
        SortFilter.SelectedIndex = 2;
        PostedFilter.SelectedIndex = 0;
        ApplyFilters();
    }

    /// <summary>
    /// Same as QueueJobs_Click, but with status index 4.
    /// </summary>
    private void QueueApplied_Click(object sender, RoutedEventArgs e)
    {
        ReviewPanel.Visibility = Visibility.Collapsed;
        JobsGrid.Visibility = Visibility.Visible;
        SearchInput.Clear();
        StatusFilter.SelectedIndex = 4;
        SortFilter.SelectedIndex = 2;
        PostedFilter.SelectedIndex = 0;
        ApplyFilters();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // While the window is loaded, choosing any status index other than 7 leaves the review
        // panel and shows the grid.
        if (IsLoaded && sender == StatusFilter && StatusFilter.SelectedIndex != 7)
        {
            ReviewPanel.Visibility = Visibility.Collapsed;
            JobsGrid.Visibility = Visibility.Visible;
        }
        ApplyFilters();
        if (IsLoaded) RecordTourEvent("filtered");
    }
    private async void Search_KeyDown(object sender, KeyEventArgs e)
    { if (e.Key == Key.Enter) await SearchJobsAsync(SearchInput.Text); }
    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchJobsAsync(SearchInput.Text);
    private async void LatestJobs_Click(object sender, RoutedEventArgs e)
    {
        // Clears the company target only when no search is running and no earlier search can
        // continue, so continuing a search keeps the same company.
        if (searchCancellation == null && !searchHasMore) companySearchTarget = null;
        await SearchJobsAsync(null);
    }

    /// <summary>
    /// Searches the feed for each target role in pages of 100, starting from where the last search
    /// with the same key stopped, until 300 matches are found or the feed has no more rows. Matches
    /// are ranked and added to allJobs, or held in preparedBatch when prepareOnly. Stopping, or a
    /// user or epoch change, pauses the search, which can be continued later.
    /// </summary>
    internal async Task SearchJobsAsync(string? queryOverride = null, bool prepareOnly = false)
    {
        // A call made while a search is running stops that search. With prepareOnly, the call just
        // returns and the running search carries on.
        if (searchCancellation != null)
        {
            if (!prepareOnly) searchCancellation.Cancel();
            return;
        }
        var cancellation = new CancellationTokenSource();
        searchCancellation = cancellation;
        var token = cancellation.Token;
        // owner and epoch record the signed-in user and the search generation. If either changes
        // mid-search, the loop stops and the finally block throws the results away.
        var owner = cloud.UserId;
        var epoch = searchEpoch;
        int checkedCount = 0;
        var found = new List<JobRow>();
        // URLs and ids are compared case-insensitively.
        var seen = allJobs.SelectMany(j => new[] { j.Id, j.Url }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Postings whose URL is among the applied rows are skipped outright.
        var applied = allJobs.Where(j => j.State == "applied").SelectMany(j => new[] { j.Id, j.Url }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        LatestJobsButton.Content = "Stop search";
        DiscoveryMessage.Visibility = Visibility.Visible;
        try
        {
            if (!string.IsNullOrWhiteSpace(queryOverride)) SearchRolesText = queryOverride.Trim();
            SaveTargetRoles();
            var currentTitle = Profile.FirstOrDefault(p => p.Key == "experience.current_title")?.Value ?? "";
            var roles = KeywordMatcher.ParseRoles(SearchRolesText, currentTitle);
            var targetCompany = companySearchTarget;
            // The collection filter is used only when there is no target company and the scope is
            // not "saved".
            var collection = targetCompany == null && companyScope != "saved" ? companyScope : "";
            var companyFilter = targetCompany == null ? "" : "&company_slug=" + Uri.EscapeDataString(targetCompany.Slug);
            var skillKeywords = KeywordMatcher.CandidateSkills(resumeSource, SearchSkillsText);
            var matchSkills = KeywordMatcher.CreateCandidateMatcher(skillKeywords);
            // The key covers roles, collection, company and skills. A new key restarts at offset 0
            // and clears the prepared batch and the last result ids; the same key resumes from
            // nextSearchOffset.
            var searchKey = string.Join("\n", roles) + "|" + collection + companyFilter + "|" + string.Join("\n", skillKeywords);
            if (searchKey != lastSearchKey) { nextSearchOffset = 0; preparedBatch.Clear(); latestSearchJobIds.Clear(); lastSearchKey = searchKey; }
            // Prepared rows that remain count as seen so a follow-up search does not fetch them again.
            seen.UnionWith(preparedBatch.Select(j => j.Url));
            var startOffset = nextSearchOffset;
            searchHasMore = false;
            // Each offset queries every role, then advances by 100 up to offset 9900. The loop
            // stops once 300 matches are found or no role's page reports more rows.
            for (int offset = startOffset; offset <= 9900 && found.Count < 300; offset += 100)
            {
            bool more = false;
            foreach (var role in roles)
            {
                token.ThrowIfCancellationRequested();
                // A user or epoch change is thrown as a cancellation. The catch block then does
                // nothing, because owner or epoch no longer match.
                if (owner != cloud.UserId || epoch != searchEpoch) throw new OperationCanceledException();
            // Appends with "&" when the base URL already carries a query string.
            var separator = PublicJobsSearchUrl.Contains('?') ? "&" : "?";
            var searchUrl = $"{PublicJobsSearchUrl}{separator}q={Uri.EscapeDataString(role)}&countries=US&posted_within_days=20&sort=posted_at&order=desc&limit=100&offset={offset}" + (collection.Length == 0 ? "" : "&collections=" + Uri.EscapeDataString(collection)) + companyFilter;
                using var response = await publicJobsHttp.GetAsync(searchUrl, token);
                response.EnsureSuccessStatusCode();
                var document = JsonNode.Parse(await response.Content.ReadAsByteArrayAsync(token));
                var rows = document?["data"]?.AsArray() ?? [];
                checkedCount += rows.Count;
                // A missing or unreadable total counts as unlimited, so paging then ends only on a
                // short page or at the 9900 cap.
                int total = int.TryParse(document?["meta"]?["total"]?.ToString(), out var parsedTotal) ? parsedTotal : int.MaxValue;
                // more becomes true if any role returned a full page with rows left. For example,
                // offset 200 with 100 rows and a total of 350 gives 300 < 350, so there is more.
                more |= rows.Count == 100 && offset + rows.Count < total && offset < 9900;
                var matchTitle = KeywordMatcher.CreateTitleMatcher(role);
                var pageCandidates = new List<JobRow>();
                foreach (var row in rows)
                {
                    if (row == null || !JobQueuePolicy.IsRecent(row, DateTimeOffset.UtcNow)) continue;
                    if (JobQueuePolicy.IsExpired(row, DateTimeOffset.UtcNow)) continue;
                    string title = row["title"]?.ToString() ?? "";
                    string url = row["url"]?.ToString() ?? "";
                    var company = row["company"]?.ToString() ?? "";
                    if (targetCompany != null && !targetCompany.Slug.Equals(row["company_slug"]?.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
                    // Drops titles that do not match this role, URLs that DirectCareerUrl rejects,
                    // postings from company "jobgether", and URLs already applied to.
                    if (!matchTitle(title) || !KeywordMatcher.DirectCareerUrl(url) ||
                        company.Equals("jobgether", StringComparison.OrdinalIgnoreCase) ||
                        applied.Contains(url)) continue;
                    // A seen URL is not built again. If it belongs to a queued row that still
                    // matches a skill, or no skills are set, that row's id joins the latest search
                    // results. URLs seen only in the prepared batch or under an earlier role are
                    // simply skipped.
                    if (!seen.Add(url))
                    {
                        var existingJob = allJobs.FirstOrDefault(job => job.Id == url || job.Url == url);
                        if (existingJob != null && skillKeywords.Length > 0 && matchSkills(existingJob.Title, existingJob.Data["full_description"]?.ToString() ?? "").Item2.Length == 0) continue;
                        if (existingJob != null) latestSearchJobIds.Add(existingJob.Id);
                        continue;
                    }
                    // Tags are replaced by spaces before HTML entities are decoded.
                    string description = WebUtility.HtmlDecode(Regex.Replace(row["description"]?.ToString() ?? "", "<[^>]*>", " "));
                    var skillMatch = matchSkills(title, description);
                    // When the listing summary matches no skill, the full posting is fetched by
                    // public_slug and scored again. An expired posting at this step is dropped.
                    if (skillKeywords.Length > 0 && skillMatch.Item2.Length == 0 && !string.IsNullOrWhiteSpace(row["public_slug"]?.ToString()))
                    {
                        try
                        {
                            using var detailResponse = await publicJobsHttp.GetAsync(PublicJobsDetailUrl + Uri.EscapeDataString(row["public_slug"]!.ToString()), token);
                            if (detailResponse.IsSuccessStatusCode)
                            {
                                var detailData = JsonNode.Parse(await detailResponse.Content.ReadAsByteArrayAsync(token))?["data"];
                                if (detailData != null && JobQueuePolicy.IsExpired(detailData, DateTimeOffset.UtcNow)) continue;
                                var detailDescription = detailData?["description"]?.ToString() ?? description;
                                description = WebUtility.HtmlDecode(Regex.Replace(detailDescription, "<[^>]*>", " "));
                                skillMatch = matchSkills(title, description);
                            }
                        }
                        catch (HttpRequestException) { }
                        catch (TaskCanceledException) when (!token.IsCancellationRequested) { }
                    }
                    if (skillKeywords.Length > 0 && skillMatch.Item2.Length == 0) continue;
                    // The URL serves as both id and url, so later duplicate checks by either one
                    // find the row.
                    var data = new JsonObject
                    {
                        ["id"] = url,
                        ["url"] = url,
                        ["title"] = title,
                        ["company"] = company,
                        ["location"] = row["location"]?.ToString() ?? "",
                        ["work_mode"] = row["work_mode"]?.ToString() ?? "",
                        ["full_description"] = description,
                        ["posted_at"] = row["posted_at"]?.ToString() ?? "",
                        ["state"] = "discovered"
                    };
                    pageCandidates.Add(new JobRow { Data = data, IsDiscovered = true,
                        MatchScore = skillMatch.Item1, MatchedSkills = skillMatch.Item2 });
                }
                // Closed checks for this page's candidates run concurrently, and closed postings
                // are dropped.
                var closedChecks = await Task.WhenAll(pageCandidates.Select(async job =>
                    (Job: job, Closed: await IsJobClosedAsync(job.Url, token))));
                found.AddRange(closedChecks.Where(item => !item.Closed).Select(item => item.Job));
                latestSearchJobIds.UnionWith(closedChecks.Where(item => !item.Closed).Select(item => item.Job.Id));
                RecordTourEvent("searched");
                // Once 10 matches exist and the queue holds only applied or old rows, the 10 best
                // are shown right away. The finally block later skips them as already present.
                if (epoch == searchEpoch && found.Count >= 10 && !prepareOnly)
                {
                    var managedJobsAreHistorical = allJobs.All(j => j.State == "applied" ||
                        !JobQueuePolicy.IsRecent(j.Data, DateTimeOffset.UtcNow));
                    if (managedJobsAreHistorical)
                    {
                        SearchInput.Clear();
                        StatusFilter.SelectedIndex = 5;
                        SortFilter.SelectedIndex = 2;
                        allJobs.AddRange(RankJobs(found).Take(10));
                        ApplyFilters();
                    }
                }
                    DiscoveryMessage.Text = $"{found.Count} matches · {checkedCount:N0} postings searched · through posting {offset + rows.Count:N0}";
                StatusText.Text = DiscoveryMessage.Text;
            }
            // Reached only after every role at this offset finished. A search stopped mid-offset
            // keeps the earlier value, so it repeats that offset when continued.
            nextSearchOffset = offset + 100;
            searchHasMore = more;
            if (!more) break;
            }
        }
        catch (OperationCanceledException)
        {
            if (owner == cloud.UserId && epoch == searchEpoch)
            {
                // A pause marks the search as able to continue from nextSearchOffset.
                searchHasMore = true;
                DiscoveryMessage.Text = $"Paused · {found.Count} matches · {checkedCount:N0} postings searched. Continue from posting {nextSearchOffset:N0}.";
                StatusText.Text = DiscoveryMessage.Text;
            }
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
        finally
        {
            // Results are kept only for the same user and epoch, skipping URLs already in allJobs.
            // A prepare-only batch is appended at once if the user is waiting at the end of the
            // queue.
            if (owner == cloud.UserId && epoch == searchEpoch)
            {
                var existing = allJobs.SelectMany(j => new[] { j.Id, j.Url })
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var availableMatches = RankJobs(found).Where(j => !existing.Contains(j.Url)).ToList();
                if (prepareOnly) preparedBatch = availableMatches;
                else allJobs.AddRange(availableMatches);
                if (waitingAtQueueEnd && prepareOnly) AppendPreparedJobs();
                if (!prepareOnly)
                {
                    SearchInput.Clear();
                    StatusFilter.SelectedIndex = 5;
                    SortFilter.SelectedIndex = 2;
                }
                ApplyFilters();
                LatestJobsButton.Content = searchHasMore ? "Continue search" : "Start search";
            }
            // Cleared in every case so that the next call can start a search.
            searchCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Checks up to 300 recent unapplied rows concurrently. Each closed row gets
    /// detail_error_category "expired" and the queue is refiltered, but only while the same user is
    /// signed in.
    /// </summary>
    private async Task ValidateQueueAsync(string owner)
    {
        var recentUnapplied = allJobs.Where(j => j.State != "applied" &&
            JobQueuePolicy.IsRecent(j.Data, DateTimeOffset.UtcNow)).Take(300).ToArray();
        try
        {
            await Task.WhenAll(recentUnapplied.Select(async job =>
            {
                bool closed = await IsJobClosedAsync(job.Url);
                if (closed && owner == cloud.UserId)
                {
                    job.Data["detail_error_category"] = "expired";
                    ApplyFilters();
                }
            }));
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// An empty query matches every row; otherwise the text is looked for ignoring case.
    /// </summary>
    private static bool Matches(string query, string value) => query.Length == 0 || value.Contains(query, StringComparison.OrdinalIgnoreCase);

    private static int? MatchScore(JobRow job) => JobQueuePolicy.MatchScore(job);

    /// <summary>
    /// The share (0–100) of the skills the posting names that the row matched, read from the text
    /// ScoreJobs scores. A posting that names no known skill gives 0.
    /// </summary>
    private static int RequiredScore(JobRow job)
    {
        // Reads full_description first, then description. Integer division truncates: 3 of 4 named
        // skills gives 75, and 2 of 3 gives 66.
        var required = KeywordMatcher.Extract(job.Title + "\n" + (job.Data["full_description"]?.ToString() ?? job.Data["description"]?.ToString() ?? ""));
        return required.Length == 0 ? 0 : required.Count(skill => job.MatchedSkills.Contains(skill, StringComparer.OrdinalIgnoreCase)) * 100 / required.Length;
    }

    /// <summary>
    /// The number of skills the row matched.
    /// </summary>
    private static int SkillPriority(JobRow job) => job.MatchedSkills.Length;

    /// <summary>
    /// Best match first, then the most matched skills, then the newest posting.
    /// </summary>
    private static IEnumerable<JobRow> RankJobs(IEnumerable<JobRow> jobs) => jobs
        .OrderByDescending(job => MatchScore(job) ?? -1)
        .ThenByDescending(job => job.MatchedSkills.Length)
        .ThenByDescending(job => job.Data["posted_at"]?.ToString());

    /// <summary>
    /// 0 when the row passes the résumé option chosen (1 tailored résumé, 2 résumé not tailored,
    /// any other index any résumé), otherwise a rank past every option, so the filter drops it.
    /// </summary>
    private int ResumeFilterRank(JobRow job)
    {
        // Only the exact text "true" counts as tailored.
        var tailored = job.Data["resume_is_tailored"]?.ToString() == "true";
        return ResumeFilter.SelectedIndex switch { 1 when !tailored => int.MaxValue, 2 when tailored => int.MaxValue, _ => 0 };
    }

    /// <summary>
    /// "Heading · Detail" for a row: applied rows by the local day they were applied, others by
    /// the state the status filter names, with their match band.
    /// </summary>
    private static string QueueGroupFor(JobRow job, string status)
    {
        if (status == "Applied")
            return DateTimeOffset.TryParse(job.Data["applied_at"]?.ToString(), out var applied) ? "APPLIED · " + applied.LocalDateTime.ToString("d MMM yyyy") : "APPLIED";
        var heading = job.State switch
        {
            "aspirational" => "HELPFUL SKILLS GAP",
            "gated" => "SENIOR ROLE",
            "future" => "UPCOMING ROLE",
            "phd-gated" => "HIGHER DEGREE",
            _ => job.IsDiscovered ? "NEW MATCHES" : "OPEN"
        };
        // Below 60 or no score gives the heading alone; a score of 82 gives "OPEN · Match 75+".
        return MatchScore(job) switch
        {
            >= 90 => heading + " · Match 90+",
            >= 75 => heading + " · Match 75+",
            >= 60 => heading + " · Match 60+",
            _ => heading
        };
    }

    /// <summary>
    /// Queues the batch a prepare-only search held back and shows 10 more rows.
    /// </summary>
    private void AppendPreparedJobs()
    {
        waitingAtQueueEnd = false;
        var existing = allJobs.SelectMany(j => new[] { j.Id, j.Url }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Checked against current ids and URLs again, since rows may have been added while the
        // batch waited.
        allJobs.AddRange(preparedBatch.Where(j => !existing.Contains(j.Url)));
        preparedBatch.Clear();
        queueLimit += 10;
        ApplyFilters();
    }

    private async void LoadMoreJobs_Click(object sender, RoutedEventArgs e)
    {
        // Filtered rows past the page come first, then a prepared batch, then the next search
        // page, prepared and appended as it arrives. A running search adds its own matches.
        if (filteredQueue.Count > Jobs.Count) { queueLimit += 10; ApplyFilters(); }
        else if (preparedBatch.Count > 0) AppendPreparedJobs();
        else if (searchHasMore && searchCancellation is null)
        {
            // Set before searching so that the finally block appends the prepared batch as soon as
            // the search completes.
            waitingAtQueueEnd = true;
            await SearchJobsAsync(null, prepareOnly: true);
        }
    }

    private void Jobs_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Scrolling to the end shows the next 10 filtered rows; searching further stays with the
        // Load more button.
        if (e.VerticalChange > 0 && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 1 && filteredQueue.Count > Jobs.Count)
        {
            queueLimit += 10;
            ApplyFilters();
        }
    }
}
