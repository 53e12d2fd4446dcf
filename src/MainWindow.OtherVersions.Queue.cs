/*
 * Runs the app's update check and update panel, drives a Workday browser tab until an application
 * form can be reached, fills in eligible checkboxes automatically, and keeps the per-user Auto
 * Apply queue and Review list in step with a local workspace store. The main shared state is
 * queuedAutoApply, Reviews, allJobs and localWorkspace, and the autoApplyStarting and
 * autoApplyCancellation pair that marks a run in progress. LoadLocalWorkspace has to set
 * localWorkspaceOwner and workspaceStore before SaveLocalWorkspace can write anything, because
 * saving does nothing unless that owner matches the signed-in cloud user. Deciding whether two
 * jobs are the same application always goes through SameApplication or AlreadyApplied, which
 * compare ids and AutoApplyPolicy destinations.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Redraws every update control from availableRelease, RequiredUpdate and checkingUpdates, so
    /// it can be called again at any time; it holds no state of its own.
    /// </summary>
    private void RenderUpdatePanel(string? message = null)
    {
        UpdateInstalled.Text = $"Installed: {InstalledWindowsVersion.ToString(3)} · build {InstalledWindowsBuild}";
        UpdateHeading.Text = availableRelease is null
            ? "Evrovia updates"
            : RequiredUpdate ? "Update Evrovia to continue" : "A better Evrovia is ready";
        // A null message keeps the existing text, so a later call with no argument leaves the last
        // success or error message on screen.
        if (message is not null) UpdateMessage.Text = message;
        var release = availableRelease;
        UpdateVersion.Text = release is not null ? $"Version {release.Version} · build {release.Build}" : "";
        // With no release this sets ItemsSource to null, which empties the notes list.
        UpdateNotes.ItemsSource = availableRelease?.Notes.Select(note => "✓  " + note).ToArray();
        UpdateInstructions.Text = availableRelease is null
            ? ""
            : "Download the update and run its Windows installer. For ZIP releases, extract the entire archive first. "
              + "Your saved workspace and sign-ins stay on this PC.";
        DownloadUpdateButton.Visibility = availableRelease is null ? Visibility.Collapsed : Visibility.Visible;
        // A required update hides the dismiss button; DismissUpdate_Click checks the same flag, so
        // the panel cannot be closed either way.
        DismissUpdateButton.Visibility = RequiredUpdate ? Visibility.Collapsed : Visibility.Visible;
        DismissUpdateButton.Content = availableRelease is null ? "Done" : "Later";
        CheckUpdateAgainButton.IsEnabled = !checkingUpdates;
        UpgradeButton.Visibility = availableRelease is null ? Visibility.Collapsed : Visibility.Visible;
        UpgradeButton.Content = RequiredUpdate ? "Upgrade · Update required" : "Upgrade · New version";
    }

    private async Task CheckForUpdatesAsync()
    {
        // Guards against re-entry, so a timer tick and a button click cannot run two checks at
        // once; the flag is cleared only in the finally block.
        if (checkingUpdates || windowClosed) return;
        checkingUpdates = true;
        RenderUpdatePanel("Checking for updates…");
        try
        {
            // One 15-second budget covers the headers, the body stream and every chunk read.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var request = new HttpRequestMessage(HttpMethod.Get, WindowsUpdateFeed);
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await updateHttp.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
            response.EnsureSuccessStatusCode();
            // HttpClient reports the final URI after any redirect, so a response that was
            // redirected away from the feed is rejected, as is a declared length over 32768 bytes.
            if (response.RequestMessage?.RequestUri != WindowsUpdateFeed
                || response.Content.Headers.ContentLength > 32768)
                throw new InvalidDataException();
            using var stream = await response.Content.ReadAsStreamAsync(cancellation.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancellation.Token)) > 0)
            {
                // The size cap is enforced again while reading, in case the header is missing or
                // understated; for example, 30000 bytes already buffered plus a 4096-byte read
                // gives 34096, which exceeds 32768 and throws.
                if (buffer.Length + read > 32768) throw new InvalidDataException();
                buffer.Write(chunk, 0, read);
            }
            var release = WindowsAppRelease.Parse(buffer.ToArray());
            // Only a strictly higher build counts, so a feed build equal to the installed build
            // clears availableRelease.
            availableRelease = release.Build > InstalledWindowsBuild ? release : null;
            RenderUpdatePanel(availableRelease is null
                ? "You’re using the latest published Evrovia build."
                : "A newer Evrovia build is ready.");
            // presentedUpdateBuild makes the panel open on its own only once per build; later
            // checks that find the same build just refresh its text.
            if (availableRelease is not null && presentedUpdateBuild != release.Build)
            {
                presentedUpdateBuild = release.Build;
                ShowUpdatePanel();
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or InvalidDataException or JsonException or OperationCanceledException or ObjectDisposedException)
        {
            // Only the listed network, format, timeout and disposal exceptions become this
            // message; any other exception propagates after the finally block runs.
            RenderUpdatePanel("Couldn’t check for updates. Try again when you’re connected.");
        }
        finally
        {
            checkingUpdates = false;
            // This runs after the flag is reset so the check button is enabled again, and it
            // passes no message so the result text above stays.
            RenderUpdatePanel();
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The panel opens first so the "Checking for updates…" message is visible while the
        // request runs.
        ShowUpdatePanel();
        await CheckForUpdatesAsync();
    }

    private void DismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (RequiredUpdate) return;
        UpdatePanel.Visibility = Visibility.Collapsed;
        // Closing the panel shows the workspace only to a signed-in user.
        Workspace.Visibility = cloud.SignedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        var release = availableRelease;
        // A URL is handed to the shell only if TrustedDownload accepts it; otherwise the click
        // does nothing.
        if (release is not null && WindowsAppRelease.TrustedDownload(release.DownloadUrl))
        {
            try { Process.Start(new ProcessStartInfo(release.DownloadUrl) { UseShellExecute = true }); }
            catch (Exception ex) { UpdateMessage.Text = "Couldn’t open the download: " + ex.Message; }
        }
    }

    private void DisposeAppUpdates()
    {
        updateTimer?.Stop();
        // If a check is still in flight, it then fails with ObjectDisposedException, which
        // CheckForUpdatesAsync catches and reports as a failed check.
        updateHttp.Dispose();
    }

    /// <summary>
    /// Loops for up to 120 seconds: it observes the automation tab, signs in to Workday, looks at
    /// the page again, and returns once a form or final page is reachable; otherwise it clicks one
    /// Apply-style control and waits 350 ms before trying again. It returns at once when the tab is
    /// not on a Workday origin. It throws if the job is unavailable, sign-in fails, the page
    /// reports a block, the same entry control is clicked twice, or time runs out.
    /// </summary>
    private async Task ReachWorkdayApplicationAsync(
        JobRow job, ApplicationReview review, HashSet<string> attempted,
        string owner, CancellationToken token)
    {
        var source = automationTab?.View.Source;
        if (source is null
            || WorkdayOrigin(source) is null) return;
        var deadline = Stopwatch.StartNew();
        var entryAttempts = new HashSet<string>();
        while (deadline.Elapsed < TimeSpan.FromSeconds(120))
        {
            CheckAutoApply(owner, token);
            // The tab is read again on every pass because it can be cleared between iterations; a
            // missing tab ends the run as a cancellation.
            var tab = automationTab
                ?? throw new OperationCanceledException();
            await WaitForTabAsync(tab, token);
            var page = await ObserveApplicationAsync(tab, token);
            CheckAutoPage(page, owner, token);
            if (AutoApplyPolicy.IsUnavailable(page.Snapshot))
                throw new InvalidOperationException(
                    "The employer says this job is unavailable. "
                    + "No résumé tailoring was requested.");
            review.Message = "Opening and signing into Workday before tailoring…";
            RefreshReviews();

            // A non-null result is a failure message; it is recorded as a handoff event and then
            // thrown.
            var failure = await AuthenticateWorkdayAsync(
                page, attempted, owner, token);
            CheckAutoApply(owner, token);
            if (failure is not null)
            {
                await RecordAutomationEventAsync(job, review,
                    "authenticate-employer",
                    new { success = false, handoffApplication = true }, token);
                throw new InvalidOperationException(failure);
            }

            page = await ObserveApplicationAsync(tab, token);
            CheckAutoPage(page, owner, token);
            // The origin is checked again after sign-in because authentication can navigate the
            // tab.
            var origin = WorkdayOrigin(tab.View.Source);
            if (origin is not null)
            {
                var inspection = await InspectWorkdayAsync(page, origin, token);
                // && binds tighter than ||, so this reads: state is "none" and either (application
                // ready and a form is present) or the page is final.
                if (inspection["state"]?.ToString() == "none" &&
                    ((inspection["applicationReady"]?.GetValue<bool>() ?? false) &&
                        (page.Snapshot["hasForm"]?.GetValue<bool>() ?? false) ||
                        (page.Snapshot["final"]?.GetValue<bool>() ?? false)))
                {
                    await RecordAutomationEventAsync(job, review,
                        "authenticate-employer",
                        new { success = true, handoffApplication = true }, token);
                    return;
                }
            }
            else if ((page.Snapshot["hasForm"]?.GetValue<bool>() ?? false) &&
                     string.IsNullOrEmpty(page.Snapshot["blocked"]?.ToString()))
            {
                return;
            }
            var blocked = page.Snapshot["blocked"]?.ToString();
            if (blocked?.Length > 0) throw new InvalidOperationException(blocked);

            JsonNode? entry = null;
            // Patterns are tried in order, manual entry first. Exactly one match picks that
            // control. Several matches stop the search with nothing chosen, so no click is made on
            // this pass. Zero matches fall through to the next pattern.
            foreach (var pattern in new[] {
                @"^(?:apply manually|enter manually)$", @"^apply(?: now| for (?:this )?job)?$" })
            {
                var matches = (page.Snapshot["controls"] as JsonArray ?? new())
                    .Where(c => System.Text.RegularExpressions.Regex.IsMatch(
                        c?["label"]?.ToString().Trim() ?? "", pattern,
                        RegexOptions.IgnoreCase))
                    .ToArray();
                if (matches.Length == 1) { entry = matches[0]; break; }
                if (matches.Length > 1) break;
            }
            if (entry is not null)
            {
                // The key joins the URL, control id and label; seeing it a second time means an
                // earlier click on this page did not open the application.
                var key = page.Snapshot["url"]?.ToString()
                    + "|" + entry["id"]?.ToString()
                    + "|" + entry["label"]?.ToString();
                if (!entryAttempts.Add(key))
                    throw new InvalidOperationException(
                        "Workday did not open the application after Apply. "
                        + "No résumé tailoring was requested.");
                var act = new JsonObject { ["kind"] = "click",
                    ["target"] = entry["id"]?.ToString() };
                // The click action is serialized into the automation-act script, with the current
                // scan id, an empty previous list and a flag for whether the page is inside a
                // frame.
                await ExecutePageAsync(page, Script("automation-act").Replace(
                    "__PAYLOAD__", JsonSerializer.Serialize(
                        new { action = act, scan = page.Snapshot["id"].ToString(),
                            previous = new JsonArray(),
                            frame = page.Frame is not null })));
                await RecordAutomationEventAsync(job, review,
                    "open-application-before-tailoring",
                    new { success = true }, token);
            }
            await Task.Delay(350, token);
        }
        throw new InvalidOperationException(
            "Workday authentication could not be verified. "
            + "No résumé tailoring was requested.");
    }

    private void ApplyAutomaticCheckboxes(JsonObject plan)
    {
        // Checkboxes are changed only when the workspace preference is on.
        if (!localWorkspace.AutoAcceptCheckboxes) return;
        var planned = plan["planned"].AsArray();
        var manual = plan["manual"].AsArray();
        // Manual fields come first, and the sequence is copied with ToArray because the loop moves
        // nodes between the two arrays.
        foreach (var field in manual.Concat(planned).Where(field => field is not null).ToArray())
        {
            var row = new AnswerRow
            {
                Label = field?["label"]?.ToString() ?? "",
                Type = field?["type"]?.ToString() ?? ""
            };
            if (!ApplicationCheckboxPolicy.Eligible(row))
                continue;
            // Fields tied to a history section are left untouched.
            var historySection = field?["history_section"];
            if (historySection is not null)
                continue;
            var reason = field?["reason"]?.ToString() ?? "";
            // Fields whose reason mentions verification, a captcha or a security challenge are
            // skipped and keep their current state.
            if (System.Text.RegularExpressions.Regex.IsMatch(reason,
                "verification|captcha|security challenge",
                RegexOptions.IgnoreCase))
                continue;
            field!["value"] = "Yes";
            field["source"] = "automatic checkbox preference";
            // A JsonNode can have only one parent, so the field must leave manual before it is
            // added to planned; fields that were already planned stay where they are but still get
            // "Yes".
            if (manual.Contains(field)) { manual.Remove(field); planned.Add(field); }
        }
    }

    internal ObservableCollection<ApplicationReview> Reviews { get; } = new();
    internal string LocalWorkspaceDirectory { get; set; }
    internal Func<IReadOnlyList<AutoApplyQuestion>, CancellationToken, Task<bool>> AutoApplyQuestionsHandler { get; set; }
    internal IReadOnlyList<ApplicationReview> ApplicationReviews => Reviews.ToArray();
    /// <summary>
    /// A run counts as active exactly while a cancellation source exists.
    /// </summary>
    internal bool IsAutoApplying => autoApplyCancellation is not null;
    internal IReadOnlyList<JobRow> QueuedAutoApplyJobs => queuedAutoApply.ToArray();

    private void LoadLocalWorkspace()
    {
        // For the same user, only applied jobs are pruned, and the workspace is saved only if
        // something was removed.
        if (localWorkspaceOwner == cloud.UserId)
        {
            var appliedQueued = queuedAutoApply.Where(AlreadyApplied).ToArray();
            foreach (var job in appliedQueued) queuedAutoApply.Remove(job);
            if (appliedQueued.Length > 0) SaveLocalWorkspace();
            return;
        }
        // The owner is set before anything else because SaveLocalWorkspace refuses to write for
        // any other owner.
        localWorkspaceOwner = cloud.UserId;
        workspaceStore = new WorkspaceStateStore(cloud.UserId, LocalWorkspaceDirectory);
        localWorkspace = workspaceStore.Load();
        RestoreAnswerEdits();
        queuedAutoApply.Clear();
        Reviews.Clear();
        foreach (var data in localWorkspace.QueuedJobs
            .OfType<JsonObject>())
        {
            // The saved JSON is deep-cloned so the row gets its own node, separate from the
            // workspace's list.
            var job = new JobRow { Data = data.DeepClone(), IsDiscovered = true };
            // Jobs with an empty id, applied jobs and duplicates by SameApplication are skipped;
            // the matching allJobs instance is preferred so both views share one row.
            if (job.Id.Length > 0 && !AlreadyApplied(job)
                && !queuedAutoApply.Any(queued => SameApplication(queued, job)))
                queuedAutoApply.Add(allJobs.FirstOrDefault(saved => saved.Id == job.Id)
                    ?? job);
        }
        if (queuedAutoApply.Count > 0)
            AutoApplyMessage.Text = $"{queuedAutoApply.Count} unstarted jobs restored. "
                + "Choose Auto Apply to continue.";
        foreach (var review in localWorkspace.Reviews)
        {
            // Open browser forms are not restored, so every review that is not applied is reset to
            // needs_attention.
            if (review.State != "applied")
            {
                review.Ready = false;
                review.State = "needs_attention";
                review.Message = "Reopen this application to restore its browser form.";
            }
            Reviews.Add(review);
        }
        var reviewView = CollectionViewSource.GetDefaultView(Reviews);
        // The view filter hides applied reviews, and grouping uses ReviewGroup.
        reviewView.Filter = value => value is ApplicationReview review &&
            review.State != "applied";
        reviewView.GroupDescriptions.Clear();
        reviewView.GroupDescriptions.Add(new PropertyGroupDescription("ReviewGroup"));
        ReviewList.ItemsSource = reviewView;
        BrowserTabs.ItemsSource = BrowserTabItems;
        if (JobsGrid.SelectedItem is JobRow selectedJob)
            UpdateResumeFilename(selectedJob.Id);
        // Queued jobs were checked above while Reviews was still empty, so this second pass
        // removes jobs that a loaded applied review now matches.
        foreach (var job in queuedAutoApply.Where(AlreadyApplied).ToArray())
            queuedAutoApply.Remove(job);
        SaveLocalWorkspace();
        RefreshReviews();
        RefreshWorkdaySites();
    }

    /// <summary>
    /// Two rows are the same application if their ids match or their URLs map to the same
    /// AutoApplyPolicy destination, so two differing ids that point at one posting count once.
    /// </summary>
    private static bool SameApplication(JobRow first, JobRow second) =>
        first.Id == second.Id ||
        AutoApplyPolicy.Destination(first.Url) == AutoApplyPolicy.Destination(second.Url);

    /// <summary>
    /// A job counts as applied if its own state, any applied saved job, or any applied review
    /// matches it by id or destination.
    /// </summary>
    private bool AlreadyApplied(JobRow job) => job.State == "applied" ||
        allJobs.Any(saved => saved.State == "applied" && SameApplication(saved, job)) ||
        Reviews.Any(review => review.State == "applied" &&
            (review.JobId == job.Id ||
             AutoApplyPolicy.Destination(review.JobUrl) ==
                 AutoApplyPolicy.Destination(job.Url)));

    private void RefreshAutoApplyQueue()
    {
        AutoApplyQueuePanel.Header = $"Queued {queuedAutoApply.Count}";
        // Removing is allowed only while no run is starting or active and a queue row is selected.
        RemoveQueuedApplicationButton.IsEnabled = !autoApplyStarting && autoApplyCancellation is null && AutoApplyQueueList.SelectedItem is JobRow;
        // Auto Apply is enabled during an active run or when the queue is not empty, but never
        // while a run is starting.
        AutoApplyButton.IsEnabled = !autoApplyStarting && (autoApplyCancellation is not null || queuedAutoApply.Count > 0);
        RefreshQueueRowActions();
    }

    private void RefreshQueueRowActions()
    {
        // Destinations are collected into sets so each job row is checked with a hash lookup.
        var queuedDestinations = queuedAutoApply
            .Select(job => AutoApplyPolicy.Destination(job.Url)).ToHashSet();
        var reviewedDestinations = Reviews
            .Select(review => AutoApplyPolicy.Destination(review.JobUrl)).ToHashSet();
        foreach (var job in Jobs)
        {
            var destination = AutoApplyPolicy.Destination(job.Url);
            // The queue action is enabled only when idle, when CanQueueForAutoApply agrees, and
            // when no review already exists for that destination.
            job.UpdateQueueAction(queuedDestinations.Contains(destination),
                !autoApplyStarting && autoApplyCancellation is null && CanQueueForAutoApply(job)
                && !reviewedDestinations.Contains(destination));
        }
    }

    private async void ToggleQueuedJob_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: JobRow job } || !job.QueueActionEnabled) return;
        // Clicking a queued job removes every queue entry that matches it; otherwise the job is
        // added through RunAsync.
        if (queuedAutoApply.Any(queuedJob => SameApplication(queuedJob, job)))
        {
            RemoveQueuedApplication(job);
            SaveLocalWorkspace();
            AutoApplyMessage.Text = "Removed " + job.Title + " from Auto Apply.";
            return;
        }
        await RunAsync("Adding to Auto Apply…", () => { AddJobToAutoApply(job); return Task.CompletedTask; });
    }

    private void QueuedAutoApply_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshAutoApplyQueue();
    }

    private void RemoveQueuedAutoApply_Click(object sender, RoutedEventArgs e)
    {
        if (autoApplyStarting || autoApplyCancellation is not null) return;
        if (AutoApplyQueueList.SelectedItem is not JobRow selected) return;
        // Only the selected instance is removed here, unlike RemoveQueuedApplication, which
        // removes all matches.
        queuedAutoApply.Remove(selected);
        SaveLocalWorkspace();
        AutoApplyMessage.Text = "Removed " + selected.Title + " from Auto Apply.";
    }

    private void RemoveQueuedApplication(JobRow job)
    {
        foreach (var queued in queuedAutoApply.Where(queued => SameApplication(queued, job)).ToArray())
            queuedAutoApply.Remove(queued);
    }

    /// <summary>Persist local queue and review drafts without requiring a cloud round trip.</summary>
    private void SaveLocalWorkspace()
    {
        // Saving is skipped until LoadLocalWorkspace has taken ownership for the current signed-in
        // user.
        if (localWorkspaceOwner != cloud.UserId || !cloud.SignedIn) return;
        localWorkspace.Reviews = Reviews.ToList();
        // Applied jobs are left out of the saved queue, and each job's data is deep-cloned into
        // the store.
        localWorkspace.QueuedJobs = queuedAutoApply.Where(job => !AlreadyApplied(job))
            .Select(job => job.Data.DeepClone()).ToList();
        try { workspaceStore?.Save(localWorkspace); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            // Only I/O, access and cryptography failures are caught; the queue and reviews stay in
            // memory.
            StatusText.Text = "Forms are retained in their open tabs, but saving " +
                "Review locally failed: " + exception.Message;
        }
    }

    private void RefreshReviews()
    {
        // Refresh reapplies the view filter, so reviews that were just marked applied drop out of
        // the list.
        ReviewList.Items.Refresh();
        QueueReviewTab.Content = $"Review ({Reviews.Count(r => r.State != "applied")})";
        RefreshQueueRowActions();
    }

    private void QueueReview_Click(object sender, RoutedEventArgs e)
    {
        ReviewPanel.Visibility = Visibility.Visible;
        JobsGrid.Visibility = Visibility.Collapsed;
        EmptyQueuePanel.Visibility = Visibility.Collapsed;
        QueueHeading.Text = "APPLICATION REVIEW";
        LoadMoreJobs.Visibility = Visibility.Collapsed;
        QueueSummary.Text = Reviews.Count(r => r.State != "applied").ToString();
        ClearQueueButton.Visibility = Visibility.Collapsed;
        QueueReviewTab.Background = (Brush)FindResource("Accent");
        QueueReviewTab.Foreground = Brushes.White;
        foreach (var button in new[] { QueueJobsTab, QueueAppliedTab })
        {
            button.Background = (Brush)FindResource("Panel");
            button.Foreground = (Brush)FindResource("Muted");
        }
    }

    private async void OpenReview_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Opening saved application…", async () =>
        {
            // Opening a review is refused while a run is active.
            if (autoApplyCancellation is not null)
                throw new InvalidOperationException(
                    "Stop Auto Apply before reviewing a prepared application.");
            if (ReviewList.SelectedItem is not ApplicationReview review)
                throw new InvalidOperationException("Select an application in Review.");
            var tab = BrowserTabItems.FirstOrDefault(t => t.Id == review.TabId) ??
                throw new InvalidOperationException("This form's browser tab was closed. Choose Retry preparation to reopen it.");
            // The tab must still show the exact saved URL; any navigation since preparation blocks
            // opening the review.
            if (tab.View.Source?.AbsoluteUri != review.Url)
                throw new InvalidOperationException("This application page changed. Retry preparation before opening it for submission.");
            SelectBrowserTab(tab);
            StatusText.Text = "Review the completed form. Submit it yourself, then choose Mark applied.";
            // This satisfies the async lambda that RunAsync expects.
            await Task.CompletedTask;
        });
    }

    private async void MarkReviewApplied_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Updating application…", MarkSelectedReviewAppliedAsync);
    }

    private async Task MarkJobAppliedAsync(JobRow job)
    {
        // The cloud call comes first; if it throws, nothing local is changed.
        var result = await cloud.CallAsync("v1/jobs/mark-applied", new
        {
            job_id = job.Id,
            job = new
            {
                title = job.Title,
                company = job.Company,
                url = job.Url,
                location = job.Data["location"]?.ToString() ?? "",
                posted_at = job.Data["posted_at"]?.ToString() ?? "",
                match_score = job.MatchScore
            }
        });
        job.Data["state"] = "applied";
        job.Data["applied_at"] = result["job"]?["applied_at"]?.DeepClone();
        // The job is added to allJobs so AlreadyApplied sees it even if it was never saved there.
        if (!allJobs.Any(saved => saved.Id == job.Id))
            allJobs.Add(job);
        RemoveQueuedApplication(job);
        RefreshAppliedToday();
        RecordTourEvent("applied", job.Id);
        // Reviews are matched by job id only here, not by destination.
        foreach (var review in Reviews.Where(r => r.JobId == job.Id))
        {
            review.State = "applied";
            review.Ready = false;
            review.Message = "Marked applied by you.";
        }
        SaveLocalWorkspace();
        RefreshReviews();
        // The reload runs last, after the local state and store already reflect the applied job.
        await LoadWorkspaceAsync();
    }
}
