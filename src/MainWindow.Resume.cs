/*
 * Loads, caches and shows the résumé PDF for the selected job, and manages its per-application
 * upload filename. GetResumeDocumentAsync fetches the document once per user and job, sharing
 * in-flight requests. Session and generation counters stop stale replies from overwriting newer
 * data. LoadResumeCardAsync, the click handlers and the file helpers all read through that cache;
 * ResumeFileAsync writes the bytes to a local cache folder before preview, open or edit.
 * ClearResumeDocuments and InvalidateResumeDocumentCache bump the counters before clearing, so
 * work still in flight drops its result. MixedJobOrder and UpdateQueuePresentation handle
 * job-queue ordering and the empty-queue text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace Evrovia.Windows;
public partial class MainWindow : System.Windows.Window {
    void SetResumeTailoring(string? jobId) {
        // The id is stored even when another job is on screen, so the progress state appears once
        // that job is displayed again; only the displayed job's error banner is hidden.
        tailoringJobId = jobId;
        if (jobId != null && IsDisplayedResume(jobId)) {
            ResumeDocumentError.Visibility = Visibility.Collapsed;
        }
        UpdateResumeTailoringProgress();
    }
    void UpdateResumeTailoringProgress() {
        // Progress shows only when the job being tailored is the one on screen; otherwise the
        // button offers TailorActionLabel again.
        bool inProgress = tailoringJobId is string id && IsDisplayedResume(id);
        ResumeTailoringProgress.Visibility = inProgress ? Visibility.Visible : Visibility.Collapsed;
        ResumeTailoringStatus.Text = inProgress ? "Processing your résumé…" : "";
        TailorResumeButton.IsEnabled = !inProgress;
        TailorResumeButton.Content = inProgress ? "Processing…" : TailorActionLabel;
    }
    void InvalidateResumeDocumentCache() {
        // Bumping the session makes any GetResumeDocumentAsync still awaiting a reply throw
        // OperationCanceledException instead of caching data from the old source.
        resumeSessionRevision++;
        resumeDocuments.Clear();
        resumeDocumentRequests.Clear();
        resumeDocumentGenerations.Clear();
    }
    void SetResumeSource(string source) {
        // Setting the same source again keeps the cache, so repeated calls cost nothing.
        if (resumeSource == source) {
            return;
        }

        resumeSource = source;
        InvalidateResumeDocumentCache();
    }
    /// <summary>
    /// The NUL separator keeps the user and job parts apart; JobResumeFilename builds the same
    /// string by hand, so the two formats must match.
    /// </summary>
    string ResumeDocumentKey(JobRow job) => $"{cloud.UserId}\0{job.Id}";
    void CacheResumeDocument(JobRow job, JsonNode result) {
        // The bytes are discarded; if this call throws, nothing below runs and the cache is left
        // unchanged.
        _ = Documents.VerifiedBytes(result);
        var key = ResumeDocumentKey(job);
        // Raising the generation tells a fetch already in flight for this key that a newer copy
        // was installed, so it returns this copy instead of its own older reply.
        resumeDocumentGenerations[key] = resumeDocumentGenerations.GetValueOrDefault(key) + 1;
        resumeDocuments[key] = result.DeepClone();
        // The flag on the job row is only ever set to true here, never cleared.
        if (result["documents"]?["resume_is_tailored"]?.GetValue<bool>() == true) {
            job.Data["resume_is_tailored"] = true;
        }
    }
    async Task<JsonNode> GetResumeDocumentAsync(JobRow job, bool refresh = false) {
        var owner = cloud.UserId;
        var key = ResumeDocumentKey(job);
        // Session and generation are captured before any await so they can be compared once the
        // reply arrives.
        var session = resumeSessionRevision;
        var generation = resumeDocumentGenerations.GetValueOrDefault(key);
        // A cache hit returns the stored node itself, not a clone, so callers share that instance.
        if (!refresh && resumeDocuments.TryGetValue(key, out var cached)) {
            return cached;
        }
        // Concurrent callers for the same key await one shared task; a refresh also joins a
        // request already running rather than starting a second one.
        if (!resumeDocumentRequests.TryGetValue(key, out var request)) {
            request = cloud.CallAsync("v1/application-documents", new { job_id = job.Id });
            resumeDocumentRequests[key] = request;
        }
        try {
            var result = await request;
            // The reply is dropped if the account changed, the user signed out, or the cache was
            // invalidated while waiting.
            if (cloud.UserId != owner || !cloud.SignedIn || session != resumeSessionRevision) {
                throw new OperationCanceledException();
            }
            // Example: the fetch starts at generation 2, then CacheResumeDocument installs a
            // result and raises it to 3; the stored result wins over this older reply.
            if (generation != resumeDocumentGenerations.GetValueOrDefault(key) && resumeDocuments.TryGetValue(key, out var cachedWhileLoading)) {
                return cachedWhileLoading;
            }
            _ = Documents.VerifiedBytes(result);
            resumeDocuments[key] = result.DeepClone();
            if (result["documents"]?["resume_is_tailored"]?.GetValue<bool>() == true) {
                job.Data["resume_is_tailored"] = true;
            }
            return resumeDocuments[key];
        }
        finally {
            // Only this call's own task is removed, because after an invalidation a newer request
            // may already occupy the key.
            if (resumeDocumentRequests.GetValueOrDefault(key) == request) {
                resumeDocumentRequests.Remove(key);
            }
        }
    }
    async Task LoadResumeCardAsync(JobRow job, bool refresh = false) {
        // Each load takes a new revision; a later load or ClearResumeDocuments raises the counter,
        // and this load then drops its result silently.
        var revision = ++resumeCardRevision;
        var owner = cloud.UserId;

        // The card is reset to a neutral loading state before the await, so buttons for the
        // previous job cannot act while the new job loads.
        ResumeDocumentError.Visibility = Visibility.Collapsed;
        ResumeCardStatus.Text = "Loading résumé…";
        ResumeCard.Background = (Brush)FindResource("Canvas");
        SetResumeHeading(null);
        ResumeChangesButton.Visibility = ResumeSizeButton.Visibility = ResumeEditButton.Visibility = DownloadSourceButton.Visibility = Visibility.Collapsed;
        try {
            var result = await GetResumeDocumentAsync(job, refresh);
            if (owner != cloud.UserId || revision != resumeCardRevision) {
                return;
            }
            var isTailored = result["documents"]?["resume_is_tailored"]?.GetValue<bool>() == true;
            resumeCardTailored = isTailored;
            ResumeCard.Background = (Brush)FindResource(isTailored ? "SignalSoft" : "Canvas");
            SetResumeHeading(isTailored);
            UpdateResumeTailoringProgress();
            // Conditions text is filled only when the card switches jobs, so a refresh of the same
            // job keeps what the user typed.
            if (resumeConditionsJobId != job.Id) {
                resumeConditionsJobId = job.Id;
                TailorConditions.Text = result["documents"]?["tailoring_conditions"]?.ToString() ?? "";
            }
            ResumeCardStatus.Text = isTailored
                ? $"Generated for {job.Title}"
                : "Master résumé from Context · not yet tailored for this job";
            var latest = result["documents"]?["latest_tailoring_attempt"];
            var latestStatus = latest?["status"]?.ToString();
            // An empty or missing status shows nothing. Example: status "failed" with three errors
            // shows the first two, then a note that depends on whether a tailored PDF exists.
            if (latestStatus is { Length: > 0 } && latestStatus is not "approved" and not "success") {
                ResumeDocumentError.Text = "Latest résumé attempt failed. " + string.Join(" ", (latest?["errors"] as JsonArray ?? new()).Take(2).Select(error => error?.ToString())) + (isTailored ? " The available PDF is from an earlier successful attempt." : " Your master résumé is available.");
                ResumeDocumentError.Visibility = Visibility.Visible;
            }
            ResumeChangesButton.Visibility = isTailored ? Visibility.Visible : Visibility.Collapsed;
            DownloadSourceButton.Visibility = isTailored ? Visibility.Visible : Visibility.Collapsed;
            ResumeEditButton.Visibility = ResumeSizeButton.Visibility = isTailored ? Visibility.Visible : Visibility.Collapsed;
            UpdateResumeFilename(job.Id);
        }
        catch (Exception exc) {
            // The same staleness check applies to failures, so an error from an abandoned load
            // never replaces the current card.
            if (owner != cloud.UserId || revision != resumeCardRevision) {
                return;
            }
            ResumeCardStatus.Text = "Couldn’t load your résumé";
            ResumeDocumentError.Text = exc.Message + " Upload a résumé in Context or choose Refresh to try again.";
            ResumeDocumentError.Visibility = Visibility.Visible;
        }
    }
    /// <summary>
    /// The account is captured before the dialog opens, so a result produced in the editor is
    /// applied for that account.
    /// </summary>
    async void EditResume_Click(object sender, RoutedEventArgs e) => await RunAsync("Opening résumé editor…", async () => {
        if (IsAutoApplying) {
            throw new InvalidOperationException("Stop Auto Apply before editing a résumé.");
        }
        var job = await SelectedOrLinkedInJobAsync();
        var owner = cloud.UserId;
        var path = await ResumeFileAsync(job);
        new ResumeEditorWindow(cloud, job, path, result => ApplyGeneratedResumeAsync(owner, job, result)) { Owner = this }.ShowDialog();
    });
    async void RefreshResume_Click(object sender, RoutedEventArgs e) => await RunAsync("Refreshing résumé…", async () => {
        var job = await SelectedOrLinkedInJobAsync();
        await LoadResumeCardAsync(job, true);
    });
    /// <summary>
    /// The folder path is built from the user, the job and the SHA-256 of the bytes. Changed
    /// content goes to a new folder; identical content rewrites the same path.
    /// </summary>
    async Task<string> ResumeFileAsync(JobRow job) {
        var result = await GetResumeDocumentAsync(job);
        var bytes = Documents.VerifiedBytes(result);
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evrovia", "DocumentCache", FolderName(cloud.UserId), FolderName(job.Id), Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, DocumentFilename(job.Id, result));
        await File.WriteAllBytesAsync(path, bytes);
        resumePreviewFiles.Add(path);
        return path;
    }
    /// <summary>
    /// One folder name per id: ids are URLs and can't name a folder as they are, so the first 24 hex
    /// characters of their SHA-256 stand in for them.
    /// </summary>
    static string FolderName(string id) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)))[..24];
    /// <summary>
    /// The job the résumé buttons act on. On a LinkedIn tab the posting on screen is captured
    /// first, so it wins over the grid selection as in Selected; with neither, Selected throws
    /// "Select an application first." for RunAsync to show.
    /// </summary>
    async Task<JobRow> SelectedOrLinkedInJobAsync() {
        // On a LinkedIn page the session is refreshed before the selection is read.
        if (activeTab?.View.Source is { } currentUri && IsLinkedIn(currentUri)) {
            await RefreshLinkedInSessionAsync();
        }
        return Selected;
    }
    async void PreviewResume_Click(object sender, RoutedEventArgs e) => await RunAsync("Opening résumé preview…", async () => {
        var job = await SelectedOrLinkedInJobAsync();
        var path = await ResumeFileAsync(job);
        // The cached PDF is shown from its local file URI; the browser control is disposed when
        // the preview window closes.
        var preview = new WebView2 { Source = new Uri(path) };
        var window = new Window { Title = "Résumé preview · " + job.Title, Owner = this, Width = 850, Height = 780, MinWidth = 500, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = preview };
        window.Closed += (_, _) => preview.Dispose();
        window.ShowDialog();
    });
    async void OpenResume_Click(object sender, RoutedEventArgs e) => await RunAsync("Opening résumé…", async () => {
        var job = await SelectedOrLinkedInJobAsync();
        var path = await ResumeFileAsync(job);
        Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    });
    async void RevealResume_Click(object sender, RoutedEventArgs e) => await RunAsync("Showing résumé in Explorer…", async () => {
        var job = await SelectedOrLinkedInJobAsync();
        var path = await ResumeFileAsync(job);
        // The path is quoted inside the /select argument so Explorer receives paths with spaces as
        // a single argument.
        Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    });
    async void DownloadTailoredSource_Click(object sender, RoutedEventArgs e) => await RunAsync("Downloading tailored Overleaf source…", async () => {
        var job = await SelectedOrLinkedInJobAsync();
        // The job id is URL-escaped because it is passed as a query value.
        var bytes = await cloud.DownloadAsync("v1/jobs/tailored-source?job_id=" + Uri.EscapeDataString(job.Id));
        // The suggested name reuses the application's upload filename, with .pdf swapped for .tex.
        var save = new Microsoft.Win32.SaveFileDialog { Filter = "Overleaf source|*.tex", FileName = Path.GetFileNameWithoutExtension(JobResumeFilename(job.Id)) + ".tex", DefaultExt = ".tex", AddExtension = true };
        if (save.ShowDialog(this) == true) {
            await File.WriteAllBytesAsync(save.FileName, bytes);
        }
    });
    async void ResumeChanges_Click(object sender, RoutedEventArgs e) => await RunAsync("Loading tailoring changes…", async () => {
        var job = await SelectedOrLinkedInJobAsync();
        var result = await GetResumeDocumentAsync(job);
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(new TextBlock { Text = "Tailoring changes", FontFamily = new System.Windows.Media.FontFamily("Georgia"), FontSize = 26, Margin = new Thickness(0, 0, 0, 18) });
        var changes = result["documents"]?["tailoring_changes"];
        // Missing or non-array sections are treated as empty, and null entries are skipped.
        foreach (var change in changes?["experience_changes"] as JsonArray ?? []) {
            if (change is null) {
                continue;
            }
            // The title joins only the non-empty parts of role, company and change type with " ·
            // ", e.g. "Engineer · Acme" when the change type is absent.
            AddBeforeAfter(body, $"{string.Join(" · ", new[] { change["role"]?.ToString(), change["company"]?.ToString(), change["change_type"]?.ToString() }.Where(s => !string.IsNullOrEmpty(s)))}", change["original"]?.ToString() ?? "", change["tailored"]?.ToString() ?? "");
        }
        foreach (var skillChange in changes?["technical_skill_changes"] as JsonArray ?? []) {
            if (skillChange is null) {
                continue;
            }
            AddBeforeAfter(body, (skillChange["category"]?.ToString() ?? "Technical") + " skills", string.Join(" · ", (skillChange["original_order"] as JsonArray ?? []).Select(s => s?.ToString())), string.Join(" · ", (skillChange["tailored_order"] as JsonArray ?? []).Select(s => s?.ToString())));
        }
        // A count of 1 means only the heading is in the panel, so no change entries were added.
        if (body.Children.Count == 1) {
            body.Children.Add(new TextBlock { Text = "Detailed before-and-after changes were not recorded for this résumé." });
        }
        var window = new Window { Title = "Tailoring changes · " + job.Title, Owner = this, Width = 700, Height = 650, MinWidth = 450, MinHeight = 350, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        window.ShowDialog();
    });
    void ClearResumeDocuments() {
        // Both counters are raised so any card load or document fetch still in flight discards its
        // result after sign-out or an account switch.
        resumeCardRevision++;
        resumeSessionRevision++;
        resumeDocuments.Clear();
        resumeDocumentRequests.Clear();
        resumeDocumentGenerations.Clear();
        ResumeFilenameInput.Clear();
        ResumeFilenameLabel.Text = "Resume.pdf";
        ResumeFilenameEditor.Visibility = Visibility.Collapsed;
        ResumeFilenameDisplay.Visibility = Visibility.Visible;
        ResumeFilenameError.Visibility = ResumeDocumentError.Visibility = ResumeSizeButton.Visibility = ResumeEditButton.Visibility = ResumeChangesButton.Visibility = DownloadSourceButton.Visibility = Visibility.Collapsed;
        TailorResumeButton.Visibility = TailorConditionsPanel.Visibility = Visibility.Visible;
        ResumeCard.Background = (Brush)FindResource("Canvas");
        SetResumeHeading(null);
        resumeCardTailored = false;
        resumeConditionsJobId = null;
        SetResumeTailoring(null);
        ResumeCardStatus.Text = "Select a job to load its résumé.";
        TailorConditions.Clear();
        // An empty job makes ResumeFilename_Changed ignore edits until a card loads a job again.
        resumeFilenameJob = "";
        resumePreviewFiles.Clear();
    }
    async void ResumeSize_Click(object sender, RoutedEventArgs e) => await RunAsync("Opening résumé size…", async () => {
        if (IsAutoApplying) {
            throw new InvalidOperationException("Stop Auto Apply before resizing a résumé.");
        }
        var job = await SelectedOrLinkedInJobAsync();
        var owner = cloud.UserId;
        new ResumeSizeWindow(cloud, job, result => ApplyGeneratedResumeAsync(owner, job, result)) { Owner = this }.ShowDialog();
    });
    void CustomResume_Click(object sender, RoutedEventArgs e) {
        // The result is installed for the account that opened the window, never for another.
        var owner = cloud.UserId;
        // The window can install a résumé for any job it returns; the job comes from the callback,
        // not from the current selection.
        new CustomResumeWindow(cloud, (job, result) => ApplyGeneratedResumeAsync(owner, job, result)) { Owner = this }.ShowDialog();
    }
    /// <summary>
    /// The host must be exactly linkedin.com or end in ".linkedin.com", so a host such as
    /// notlinkedin.com does not match.
    /// </summary>
    static bool IsLinkedIn(Uri uri) => uri.Host.Equals("linkedin.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".linkedin.com", StringComparison.OrdinalIgnoreCase);
    void UpdateResumeFilename(string jobId) {
        // While the editor is open for this same job, a card reload leaves the user's typing
        // alone.
        if (resumeFilenameJob == jobId && ResumeFilenameEditor.Visibility == Visibility.Visible) {
            return;
        }
        resumeFilenameJob = jobId;
        // The flag stays set for the whole assignment and is cleared in finally, so setting text
        // from code is never taken as a user edit.
        updatingResumeFilename = true;
        try {
            ResumeFilenameInput.Text = ResumeFilenameLabel.Text = JobResumeFilename(resumeFilenameJob);
            ResumeFilenameDisplay.Visibility = Visibility.Visible;
            ResumeFilenameEditor.Visibility = Visibility.Collapsed;
            ResumeFilenameError.Visibility = Visibility.Collapsed;
        }
        finally {
            updatingResumeFilename = false;
        }
    }
    string JobResumeFilename(string jobId) {
        // Precedence: a non-blank name saved locally for the job, then the server's name for a
        // tailored résumé already in the cache, then a name built from the profile's full name and
        // the job title.
        if (localWorkspace.ResumeNames.TryGetValue(jobId, out var saved) && !string.IsNullOrWhiteSpace(saved)) {
            return ResumeFilename.Validate(saved, ".pdf");
        }
        var job = allJobs.FirstOrDefault(j => j.Id == jobId);
        var key = $"{cloud.UserId}\0{jobId}";
        if (resumeDocuments.TryGetValue(key, out var document) && document["documents"]?["resume_is_tailored"]?.GetValue<bool>() == true && document["documents"]?["resume_name"]?.ToString() is { Length: > 0 } name) {
            return ResumeFilename.Validate(name, ".pdf");
        }
        // The saved profile is used once the context baseline is ready; before that, the live
        // profile rows.
        IEnumerable<ProfileRow> profileRows = contextBaselineReady ? savedProfile : Profile;
        return ResumeRoleFilename.Create(profileRows.FirstOrDefault(p => p.Key == "personal.full_name")?.Value, job?.Title);
    }
    void EditResumeFilename_Click(object sender, RoutedEventArgs e) {
        ResumeFilenameInput.Text = JobResumeFilename(resumeFilenameJob);
        ResumeFilenameError.Visibility = Visibility.Collapsed;
        ResumeFilenameDisplay.Visibility = Visibility.Collapsed;
        ResumeFilenameEditor.Visibility = Visibility.Visible;
        ResumeFilenameInput.Focus();
        ResumeFilenameInput.SelectAll();
    }
    void CancelResumeFilename_Click(object sender, RoutedEventArgs e) {
        // The editor is hidden first so that UpdateResumeFilename does not take its early return
        // and instead restores the saved name.
        ResumeFilenameEditor.Visibility = Visibility.Collapsed;
        UpdateResumeFilename(resumeFilenameJob);
    }
    void ResumeFilename_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
        if (e.Key == System.Windows.Input.Key.Enter) {
            // The key is marked handled so Enter and Escape are not processed further after saving
            // or cancelling.
            e.Handled = true;
            ResumeFilename_Changed(sender, e);
        }
        else if (e.Key == System.Windows.Input.Key.Escape) {
            e.Handled = true;
            CancelResumeFilename_Click(sender, e);
        }
    }
    void ResumeFilename_Changed(object sender, RoutedEventArgs e) {
        // Edits are ignored while text is set in code, when signed out, when the local workspace
        // belongs to another user, or before the card shows any job.
        if (updatingResumeFilename || !cloud.SignedIn || localWorkspaceOwner != cloud.UserId || string.IsNullOrEmpty(resumeFilenameJob)) {
            return;
        }

        try {
            var name = ResumeFilename.Validate(ResumeFilenameInput.Text, ".pdf");
            // The old entry and a copy of the history list are taken before any change, so a
            // failed save can restore both.
            var hadPrevious = localWorkspace.ResumeNames.TryGetValue(resumeFilenameJob, out var previous);
            var previousNames = localWorkspace.PreviousResumeNames.ToList();
            var oldName = JobResumeFilename(resumeFilenameJob);
            // The previous name is appended only when it changes. Distinct keeps the first
            // occurrence, ignoring case, and TakeLast keeps the 12 most recent names.
            if (oldName != name) {
                localWorkspace.PreviousResumeNames = localWorkspace.PreviousResumeNames
                    .Append(oldName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .TakeLast(12)
                    .ToList();
            }
            localWorkspace.ResumeNames[resumeFilenameJob] = name;
            try {
                workspaceStore?.Save(localWorkspace);
            }
            catch {
                // When the save fails, the job's entry and the history are rolled back before the
                // exception is rethrown.
                if (!hadPrevious) {
                    localWorkspace.ResumeNames.Remove(resumeFilenameJob);
                }
                else {
                    localWorkspace.ResumeNames[resumeFilenameJob] = previous!;
                }
                localWorkspace.PreviousResumeNames = previousNames;
                throw;
            }
            ResumeFilenameEditor.Visibility = Visibility.Collapsed;
            UpdateResumeFilename(resumeFilenameJob);
            StatusText.Text = "Résumé upload name saved for this application.";
        }
        catch (Exception exc) when (exc is InvalidOperationException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) {
            ResumeFilenameError.Text = exc.Message;
            ResumeFilenameError.Visibility = Visibility.Visible;
        }
    }
    string DocumentFilename(string jobId, JsonNode document) => JobResumeFilename(jobId);
    private static IEnumerable<JobRow> MixedJobOrder(JobRow[] jobs)
    {
        // Four rankings: most matched skills then match score; RankJobs over all jobs; newest
        // posting or discovery date as a string, with nulls last; and RankJobs over discovered
        // jobs only.
        JobRow[][] ranks =
        [
            jobs.OrderByDescending(j => j.MatchedSkills.Length)
                .ThenByDescending(j => j.MatchScore)
                .ToArray(),
            RankJobs(jobs).ToArray(),
            jobs.OrderByDescending(j => j.Data["posted_at"]?.ToString() ?? j.Data["discovered_at"]?.ToString()).ToArray(),
            RankJobs(jobs.Where(j => j.IsDiscovered)).ToArray()
        ];
        // Rankings are interleaved round-robin, taking position 0 from each, then position 1, and
        // so on. Ids already yielded are skipped, ignoring case, so each job appears once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < jobs.Length; index++)
            foreach (JobRow[] candidates in ranks)
                if (index < candidates.Length && seen.Add(candidates[index].Id)) yield return candidates[index];
    }

    private void UpdateQueuePresentation(string status)
    {
        // Any filter whose selected index is above 0 counts as active; e.g. two set filters give
        // "Filters 2".
        int activeFilters = (MatchFilter.SelectedIndex > 0 ? 1 : 0)
            + (PostedFilter.SelectedIndex > 0 ? 1 : 0)
            + (WorkModeFilter.SelectedIndex > 0 ? 1 : 0)
            + (ResumeFilter.SelectedIndex > 0 ? 1 : 0);
        QueueFilters.Content = activeFilters == 0 ? "Filters  ▾" : $"Filters {activeFilters}  ▾";
        AutomationProperties.SetName(QueueFilters, activeFilters == 0
            ? "More job filters"
            : $"More job filters, {activeFilters} active");
        // The empty panel is hidden while the review panel is visible, even if the queue is empty.
        EmptyQueuePanel.Visibility = Jobs.Count == 0 && ReviewPanel.Visibility != Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        // The Applied view has its own text; otherwise the wording depends on whether any jobs
        // exist at all or only the filters excluded them.
        EmptyQueueTitle.Text = status == "Applied" ? "Your applied history"
            : allJobs.Count == 0 ? "Your next role starts here" : "No matching jobs";
        EmptyQueueDetail.Text = status == "Applied"
            ? "Applications you mark as applied appear here."
            : allJobs.Count == 0
                ? "Choose roles and skills, then start searching. You can also add a job URL."
                : "Try another search or adjust the status, match, posting date, workplace, or résumé filters.";
    }

    private string TailorActionLabel => resumeCardTailored ? "Tailor again" : "✦  Tailor résumé";

    private bool IsDisplayedResume(string jobId)
        => (activeTab?.View.Source is { } currentUri && IsLinkedIn(currentUri) && linkedInSelection is { } selected ? selected : JobsGrid.SelectedItem as JobRow)?.Id == jobId;

    private void SetResumeHeading(bool? hasTailoredDocument)
    {
        bool tailored = hasTailoredDocument == true;
        // Null means no document is loaded yet: plain heading and no badge. False shows a "NOT
        // TAILORED" badge; true shows success colours and "READY".
        ResumeCardHeading.Text = hasTailoredDocument == null
            ? "RÉSUMÉ" : tailored ? "TAILORED RÉSUMÉ" : "RÉSUMÉ";
        ResumeCardHeading.Foreground = (Brush)FindResource(tailored ? "SuccessInk" : "Ink");
        ResumeHeadingLabel.Background = tailored ? (Brush)FindResource("SuccessSurface") : null;
        ResumeHeadingLabel.Padding = tailored ? new Thickness(6, 3, 6, 3) : new Thickness(0);
        ResumeReadyBadge.Visibility = hasTailoredDocument == null ? Visibility.Collapsed : Visibility.Visible;
        ResumeReadyBadge.Background = (Brush)FindResource(tailored ? "SuccessInk" : "ResumeUntailoredSurface");
        ResumeTailoringBadgeText.Text = tailored ? "READY" : "NOT TAILORED";
        ResumeTailoringBadgeText.Foreground = tailored ? Brushes.White : (Brush)FindResource("Ink");
        AutomationProperties.SetName(ResumeReadyBadge, tailored ? "Tailored résumé ready" : "Résumé not tailored");
    }
}
