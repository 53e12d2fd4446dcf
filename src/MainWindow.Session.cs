/*
 * Keeps the signed-in session and its job workspace in step with the window. A session restore at
 * startup loads the workspace before app updates start, and closing the window marks it closed and
 * then releases timers, sessions, browser tabs and HTTP clients. Saving, deleting, capturing and
 * tailoring jobs each send their change through the cloud client, then reload the workspace or
 * refresh cached résumés and browser tabs. Capturing a job and applying a generated résumé both
 * note the signed-in user first and stop if it changes. Static predicates decide which jobs show
 * in each queue view and which answer or field entries match.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;

namespace Evrovia.Windows;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    void RefreshAppliedTodayOnTick(object? sender, EventArgs e)
    {
        RefreshAppliedToday();
    }

    void StartAppliedTodayTimer(object sender, RoutedEventArgs e)
    {
        appliedTodayTimer.Start();
    }

    /// <summary>
    /// When restore is false, neither the session nor app updates start. Updates start only after
    /// the restore attempt ends and only if the window was not closed in the meantime, because
    /// closing disposes them.
    /// </summary>
    async Task RestoreSessionAsync(bool restore)
    {
        if (!restore)
        {
            return;
        }
        await RunAsync("Restoring your session…", async () =>
        {
            if (await cloud.RestoreAsync())
            {
                await LoadWorkspaceAsync();
            }
            else
            {
                StatusText.Text = "Sign in to your Evrovia account.";
            }
        }, true, null);
        if (!windowClosed)
        {
            InitializeAppUpdates();
        }
    }

    void ReleaseWindowResources(object? sender, EventArgs e)
    {
        // This is set first so that a restore still pending in RestoreSessionAsync sees the window
        // closed and skips starting app updates.
        windowClosed = true;
        ClearInbox();
        appliedTodayTimer.Stop();
        linkedInTimer?.Stop();
        PersistAnswerEdits();
        DisposeAppUpdates();
        ClearContextSession();
        ClearResumeDocuments();
        StopAutoApply();
        LocalModelRuntime.Stop();
        searchCancellation?.Cancel();
        DisposeBrowserTabs();
        cloud.Dispose();
        publicJobsHttp.Dispose();
        availability.Dispose();
    }

    /// <summary>
    /// A job counts as saved when either its id or its url is in the set, because captured jobs use
    /// their address as the id.
    /// </summary>
    static bool IsUnsaved(JobRow j, HashSet<string> savedUrls)
    {
        return !savedUrls.Contains(j.Id) && !savedUrls.Contains(j.Url);
    }

    async Task DeleteJobAsync(JobRow job)
    {
        // If this cloud call throws, the local queue and the workspace file are left unchanged.
        await cloud.CallAsync("v1/jobs/delete", new { id = job.Id });
        RemoveQueuedApplication(job);
        SaveLocalWorkspace();
        await LoadWorkspaceAsync();
    }

    (Func<Task> Tailor, Action<string> ShowError) ResumeTailoring()
    {
        // Both delegates share this variable, so the error handler knows which job failed. It
        // stays null until a job is chosen, and then no error is shown on the résumé card.
        JobRow? job = null;
        return (async () =>
        {
            job = await SelectedOrLinkedInJobAsync();
            SetResumeTailoring(job.Id);
            try
            {
                var result = await cloud.CallAsync("v1/jobs/tailor", new { jobId = job.Id, job = job.Data, conditions = TailorConditions.Text, keywords = Array.Empty<string>(), force = true });
                await LoadWorkspaceAsync();
                CacheResumeDocument(job, result);
                foreach (var tab in BrowserTabItems.Where(tab => tab.Job?.Id == job.Id))
                {
                    // Each browser tab showing this job forgets its recorded upload, because the
                    // tailored résumé replaces it.
                    tab.UploadedHash = "";
                    tab.UploadedFilename = "";
                }
                if (IsDisplayedResume(job.Id))
                {
                    await LoadResumeCardAsync(job, false);
                }
                RecordTourEvent("tailored", job.Id);
                StatusText.Text = "Tailored résumé is ready. Review it before applying.";
            }
            finally
            {
                // This runs even when tailoring throws, so the tailoring marker is always cleared.
                SetResumeTailoring(null);
            }
        }, message =>
        {
            if (job != null && IsDisplayedResume(job.Id))
            {
                ResumeDocumentError.Text = message;
                ResumeDocumentError.Visibility = Visibility.Visible;
            }
        });
    }

    static bool IsAnswerFor(JsonNode? entry, AnswerRow row)
    {
        // Only the row label is trimmed before the case-insensitive comparison. A null entry or a
        // missing question gives false.
        return entry?["question"]?.ToString().Equals(row.Label.Trim(), StringComparison.OrdinalIgnoreCase) ?? false;
    }

    static bool MatchesQueueView(JobRow j, string query, string status, DateTimeOffset now, int maximumAgeHours)
    {
        // An empty query matches every job; otherwise the query is looked for in title, company
        // and location joined by spaces. The Applied view skips the age checks, while every other
        // view hides expired postings and those older than maximumAgeHours. For example, state
        // "scored" passes only Focus and the default view, and "archived" fails every view.
        var visible = (query.Length == 0 || (j.Title + " " + j.Company + " " + j.Data["location"]?.ToString()).Contains(query, StringComparison.OrdinalIgnoreCase))
            && (status == "Applied" || (!JobQueuePolicy.IsExpired(j.Data, now) && JobQueuePolicy.IsRecent(j.Data, now, maximumAgeHours)));
        return visible && status switch
        {
            "Applied" => j.State == "applied",
            "Ready" => j.State is "ready to apply" or "tailored",
            "Needs you" => j.State == "needs human",
            "Focus" => j.State is "needs human" or "ready to apply" or "tailored" or "scored",
            _ => j.State is not ("applied" or "archived"),
        };
    }

    bool IsLatestSearchResult(JobRow j)
    {
        return latestSearchJobIds.Contains(j.Id);
    }

    async Task SaveJobRecordAsync(JobRow selected)
    {
        // The record is stored with a PUT under its escaped url. After the reload, the grid
        // selects the job again by id from the new list.
        await cloud.CallAsync("v1/records/job/" + Uri.EscapeDataString(selected.Url), selected.Data, HttpMethod.Put);
        await LoadWorkspaceAsync();
        JobsGrid.SelectedItem = Jobs.FirstOrDefault(j => j.Id == selected.Id);
    }

    async void SaveDiscovered_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Saving job…", () => SaveJobRecordAsync(Selected));
    }

    async void CaptureJob_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Capturing the job on this page…", async () =>
        {
            var tab = activeTab ?? throw new InvalidOperationException("Open a job posting in the browser first.");
            // The user is noted before the page script runs. If another account signs in
            // meanwhile, the capture is dropped without a message.
            var owner = cloud.UserId;
            var page = JsonNode.Parse(await tab.View.ExecuteScriptAsync(Script("capture-job"))) as JsonObject;
            if (owner != cloud.UserId) return;
            // A LinkedIn posting still loading, or a page that is not a posting, has no text.
            if (!Uri.TryCreate(page?["url"]?.ToString(), UriKind.Absolute, out var posting) || posting.Scheme is not ("http" or "https")
                || string.IsNullOrWhiteSpace(page!["full_description"]?.ToString()))
                throw new InvalidOperationException("No job posting was found on this page. Open the posting itself, then capture it again.");
            // The address is the id, as for other discovered jobs. A job already listed there takes
            // the page's details instead of a second row.
            page["id"] = posting.AbsoluteUri;
            page["url"] = posting.AbsoluteUri;
            // Matching on either id or url avoids a second row for a job whose id differs from its
            // address. An existing row takes only non-blank values and never its id or url. Each
            // value is deep-cloned because a JsonNode can belong to only one parent.
            var job = allJobs.FirstOrDefault(j => j.Id == posting.AbsoluteUri || j.Url == posting.AbsoluteUri);
            if (job is null)
            {
                page["state"] = "discovered";
                // The queue shows recent postings; a page that gives no date counts from its capture.
                page["posted_at"] ??= DateTimeOffset.UtcNow.ToString("O");
                job = new JobRow { Data = page, IsDiscovered = true };
                allJobs.Add(job);
            }
            else foreach (var (key, value) in page.ToArray())
                if (key is not ("id" or "url") && !string.IsNullOrWhiteSpace(value?.ToString())) job.Data[key] = value!.DeepClone();
            tab.Job = job;
            ScoreJobs([job]);
            ApplyFilters(job.Id);
            StatusText.Text = $"Captured {job.Title} at {job.Company}.";
        });
    }

    static bool HasFieldId(JsonNode? field, string id)
    {
        return field?["id"]?.ToString() == id;
    }

    async Task<string> ApplyGeneratedResumeAsync(string owner, JobRow job, JsonNode result)
    {
        // Throwing here instead of returning keeps a résumé made for one account from reaching
        // callers after a sign-out or a change of user.
        if (owner != cloud.UserId || !cloud.SignedIn)
        {
            throw new OperationCanceledException();
        }
        CacheResumeDocument(job, result);
        foreach (var tab in BrowserTabItems.Where(tab => tab.Job?.Id == job.Id))
        {
            tab.UploadedHash = "";
            tab.UploadedFilename = "";
        }
        // Only the card already showing this job reloads; a custom résumé's job never takes it over.
        if (resumeFilenameJob == job.Id)
        {
            await LoadResumeCardAsync(job, false);
        }
        // The file is requested only after the document is cached and any matching card has
        // reloaded.
        return await ResumeFileAsync(job);
    }
}
