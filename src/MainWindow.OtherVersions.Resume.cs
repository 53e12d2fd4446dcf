/*
 * Loads, caches and shows the per-job résumé document from the cloud, and runs the card's commands
 * to preview, open, reveal, edit, resize and download it and to list its tailoring changes.
 * GetResumeDocumentAsync is the core: it shares one in-flight request per user-and-job key. A
 * session revision and per-key generation counters make late responses either cancel or give way
 * to a newer cached write. LoadResumeCardAsync keeps its own card revision so only the newest load
 * changes the UI. ResumeFileAsync writes the document bytes to a content-hashed local folder, and
 * ClearResumeDocuments resets all of this state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{

    private void SetResumeTailoring(string? jobId)
    {
        // The stale error is hidden only when the job being tailored is the one on screen, so an
        // error shown for the displayed job survives tailoring started elsewhere.
        tailoringJobId = jobId;
        if (jobId != null && IsDisplayedResume(jobId)) ResumeDocumentError.Visibility = Visibility.Collapsed;
        UpdateResumeTailoringProgress();
    }

    private void UpdateResumeTailoringProgress()
    {
        // Progress shows only while the tailoring job is also the displayed job, and the button is
        // disabled meanwhile so a second request can't be started.
        bool tailoring = tailoringJobId != null && IsDisplayedResume(tailoringJobId);
        ResumeTailoringProgress.Visibility = tailoring ? Visibility.Visible : Visibility.Collapsed;
        ResumeTailoringStatus.Text = tailoring ? "Processing your résumé…" : "";
        TailorResumeButton.IsEnabled = !tailoring;
        TailorResumeButton.Content = tailoring ? "Processing…" : TailorActionLabel;
    }

    private void InvalidateResumeDocumentCache()
    {
        // Bumping the session revision makes any GetResumeDocumentAsync still awaiting a response
        // throw OperationCanceledException rather than write into the emptied dictionaries.
        resumeSessionRevision++;
        resumeDocuments.Clear();
        resumeDocumentRequests.Clear();
        resumeDocumentGenerations.Clear();
    }

    private void SetResumeSource(string source)
    {
        // Setting the same source again is a no-op, so the cache survives.
        if (resumeSource == source) return;
        resumeSource = source;
        InvalidateResumeDocumentCache();
    }

    /// <summary>
    /// The NUL separator keeps user and job ids from running together into the same key;
    /// JobResumeFilename builds this key inline, so both must change together.
    /// </summary>
    private string ResumeDocumentKey(JobRow job) => cloud.UserId + "\0" + job.Id;

    private void CacheResumeDocument(JobRow job, JsonNode result)
    {
        // The returned bytes are discarded here; if this call throws, nothing is cached.
        Documents.VerifiedBytes(result);
        string key = ResumeDocumentKey(job);
        // The generation bump tells a fetch that is still pending for this key that a newer
        // document exists. Example: a fetch starts at generation 0, this write makes it 1, and
        // when the fetch completes it sees 0 ≠ 1 and returns this document instead of overwriting
        // it.
        resumeDocumentGenerations[key] = resumeDocumentGenerations.GetValueOrDefault(key) + 1;
        // A deep clone keeps later changes to the caller's node out of the cache.
        resumeDocuments[key] = result.DeepClone();
        // The flag is only ever raised here, never cleared.
        if (result["documents"]?["resume_is_tailored"]?.GetValue<bool>() == true)
            job.Data["resume_is_tailored"] = true;
    }

    private async Task<JsonNode> GetResumeDocumentAsync(JobRow job, bool refresh = false)
    {
        // Owner, session and generation are captured before any await, so the checks after the
        // response compare against the state at call time.
        string owner = cloud.UserId;
        string key = ResumeDocumentKey(job);
        long session = resumeSessionRevision;
        long generation = resumeDocumentGenerations.GetValueOrDefault(key);
        // With refresh set, the cached copy is skipped, but an already running request is still
        // joined below.
        if (!refresh && resumeDocuments.TryGetValue(key, out JsonNode? cached)) return cached;
        // Concurrent callers for the same key await one shared task, so only one request goes out.
        if (!resumeDocumentRequests.TryGetValue(key, out Task<JsonNode?>? request))
        {
            request = cloud.CallAsync("v1/application-documents", new { job_id = job.Id });
            resumeDocumentRequests[key] = request;
        }
        try
        {
            JsonNode result = (await request)!;
            // The result is dropped if the user changed, signed out or the cache was invalidated
            // while waiting.
            if (cloud.UserId != owner || !cloud.SignedIn || session != resumeSessionRevision)
                throw new OperationCanceledException();
            // A newer document was cached during the wait (see CacheResumeDocument), so it wins
            // over this older response.
            if (generation != resumeDocumentGenerations.GetValueOrDefault(key)
                && resumeDocuments.TryGetValue(key, out JsonNode? replacement)) return replacement;
            Documents.VerifiedBytes(result);
            resumeDocuments[key] = result.DeepClone();
            if (result["documents"]?["resume_is_tailored"]?.GetValue<bool>() == true)
                job.Data["resume_is_tailored"] = true;
            // The cached instance is returned, not the raw response, so every caller shares one
            // node.
            return resumeDocuments[key];
        }
        finally
        {
            // The entry is removed only if it is still this task, so a request started after an
            // invalidation is left alone. This runs on failure too, so the next call retries.
            if (resumeDocumentRequests.GetValueOrDefault(key) == request)
                resumeDocumentRequests.Remove(key);
        }
    }

    private async Task LoadResumeCardAsync(JobRow job, bool refresh = false)
    {
        // Each load takes a new revision; an earlier load that finishes later sees the mismatch
        // and returns without touching the UI.
        long revision = ++resumeCardRevision;
        string owner = cloud.UserId;
        ResumeDocumentError.Visibility = Visibility.Collapsed;
        ResumeCardStatus.Text = "Loading résumé…";
        ResumeCard.Background = (Brush)FindResource("Canvas");
        SetResumeHeading(null);
        ResumeSizeButton.Visibility = ResumeEditButton.Visibility = ResumeChangesButton.Visibility
            = DownloadSourceButton.Visibility = Visibility.Collapsed;
        try
        {
            JsonNode result = await GetResumeDocumentAsync(job, refresh);
            // The result is stale if the user changed or a newer load started.
            if (owner != cloud.UserId || revision != resumeCardRevision) return;
            bool tailored = result["documents"]?["resume_is_tailored"]?.GetValue<bool>() == true;
            resumeCardTailored = tailored;
            ResumeCard.Background = (Brush)FindResource(tailored ? "SignalSoft" : "Canvas");
            SetResumeHeading(tailored);
            UpdateResumeTailoringProgress();
            // Conditions are filled only when a different job is shown, so text typed for the same
            // job survives refreshes.
            if (resumeConditionsJobId != job.Id)
            {
                resumeConditionsJobId = job.Id;
                TailorConditions.Text = result["documents"]?["tailoring_conditions"]?.ToString() ?? "";
            }
            ResumeCardStatus.Text = (tailored ? "Generated for " + job.Title : "Master résumé from Context · not yet tailored for this job");
            JsonNode? latestAttempt = result["documents"]?["latest_tailoring_attempt"];
            string latestAttemptStatus = latestAttempt?["status"]?.ToString() ?? "";
            // An empty status means no attempt was recorded. Any other status besides approved or
            // success counts as a failure and shows at most two error messages.
            if (latestAttemptStatus.Length > 0 && latestAttemptStatus != "approved" && latestAttemptStatus != "success")
            {
                ResumeDocumentError.Text = "Latest résumé attempt failed. " + string.Join(" ",
                    (latestAttempt!["errors"] as JsonArray ?? [])
                    .Take(2)
                    .Select(static error => error?.ToString())) + (tailored
                        ? " The available PDF is from an earlier successful attempt."
                        : " Your master résumé is available.");
                ResumeDocumentError.Visibility = Visibility.Visible;
            }
            // These actions apply only to a tailored résumé.
            ResumeSizeButton.Visibility = ResumeEditButton.Visibility =
                ResumeChangesButton.Visibility = DownloadSourceButton.Visibility =
                    tailored ? Visibility.Visible : Visibility.Collapsed;
            UpdateResumeFilename(job.Id);
        }
        catch (Exception exception)
        {
            // The same staleness check keeps an outdated error from replacing a newer card.
            if (owner != cloud.UserId || revision != resumeCardRevision) return;
            ResumeCardStatus.Text = "Couldn’t load your résumé";
            ResumeDocumentError.Text = exception.Message + " Upload a résumé in Context or choose Refresh to try again.";
            ResumeDocumentError.Visibility = Visibility.Visible;
        }
    }

    private async void EditResume_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Opening résumé editor…", async () =>
        {
            if (IsAutoApplying) throw new InvalidOperationException("Stop Auto Apply before editing a résumé.");
            JobRow job = await SelectedOrLinkedInJobAsync();
            string owner = cloud.UserId;
            // This is the editor's save callback: it stores the text, reloads the card with
            // refresh so the new document is fetched, and returns resumeFilePath, or an empty
            // string if that is null.
            async Task<string> save(JsonNode text)
            {
                await SaveJobResumeTextAsync(job, text);
                await LoadResumeCardAsync(job, true);
                return resumeFilePath ?? "";
            }
            // The local file is written before the editor opens, and the editor receives its path.
            string path = await ResumeFileAsync(job);
            var editor = new ResumeEditorWindow(cloud, job, path, save) { Owner = this };
            editor.ShowDialog();
        });
    }

    private async void RefreshResume_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Refreshing résumé…", async () =>
        {
            JobRow job = await SelectedOrLinkedInJobAsync();
            await LoadResumeCardAsync(job, refresh: true);
        });
    }

    private async Task<string> ResumeFileAsync(JobRow job)
    {
        JsonNode result = await GetResumeDocumentAsync(job);
        byte[] bytes = Documents.VerifiedBytes(result);
        // The folder name is the SHA-256 of the bytes, so changed content lands in a new folder
        // and identical content reuses the same path.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        string cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evrovia", "DocumentCache", Safe(cloud.UserId), Safe(job.Id), hash);
        Directory.CreateDirectory(cacheDirectory);
        string resumePath = Path.Combine(cacheDirectory, DocumentFilename(job.Id, result));
        // The write overwrites any existing file; with a hash folder, that file holds the same
        // bytes.
        await File.WriteAllBytesAsync(resumePath, bytes);
        // Written paths are tracked here; ClearResumeDocuments empties only this list, not the
        // files.
        resumePreviewFiles.Add(resumePath);
        return resumePath;
    }

    private async void PreviewResume_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Opening résumé preview…", async () =>
        {
            JobRow job = await SelectedOrLinkedInJobAsync();
            string path = await ResumeFileAsync(job);
            // WebView2 loads the local PDF through a file URI; the control is disposed when the
            // preview window closes.
            var view = new Microsoft.Web.WebView2.Wpf.WebView2 { Source = new Uri(path) };
            var window = new Window { Title = "Résumé preview · " + job.Title, Width = 850, Height = 780, MinWidth = 500, MinHeight = 400, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = view };
            window.Closed += (_, _) => view.Dispose();
            window.ShowDialog();
        });
    }

    private async void OpenResume_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Opening résumé…", async () =>
        {
            JobRow job = await SelectedOrLinkedInJobAsync();
            string path = await ResumeFileAsync(job);
            // UseShellExecute opens the file with whatever program the system associates with it.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        });
    }

    private async void RevealResume_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Showing résumé in Explorer…", async () =>
        {
            JobRow job = await SelectedOrLinkedInJobAsync();
            string path = await ResumeFileAsync(job);
            // The /select switch makes Explorer highlight the file, and the quotes keep paths with
            // spaces intact.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
            { UseShellExecute = true });
        });
    }

    private async void DownloadTailoredSource_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Downloading tailored Overleaf source…", async () =>
        {
            JobRow job = await SelectedOrLinkedInJobAsync();
            // The source bypasses the document cache and is downloaded on every click, with the
            // job id escaped for the query string.
            byte[] bytes = await cloud.DownloadAsync("v1/jobs/tailored-source?job_id=" + Uri.EscapeDataString(job.Id));
            var save = new SaveFileDialog
            {
                Filter = "Overleaf source|*.tex",
                FileName = Path.GetFileNameWithoutExtension(JobResumeFilename(job.Id)) + ".tex",
                DefaultExt = ".tex",
                AddExtension = true
            };
            // The bytes are fetched before the dialog opens; cancelling simply discards them.
            if (save.ShowDialog(this) == true) await File.WriteAllBytesAsync(save.FileName, bytes);
        });
    }

    private async void ResumeChanges_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Loading tailoring changes…", async () =>
        {
            JobRow job = await SelectedOrLinkedInJobAsync();
            JsonNode result = await GetResumeDocumentAsync(job);
            var body = new StackPanel { Margin = new Thickness(24) };
            body.Children.Add(new TextBlock { Text = "Tailoring changes", FontFamily = new FontFamily("Georgia"), FontSize = 26, Margin = new Thickness(0, 0, 0, 18) });
            JsonNode? changes = result["documents"]?["tailoring_changes"];
            // The heading joins only the non-empty parts, so role "Engineer", no company and
            // change_type "reworded" give "Engineer · reworded".
            foreach (JsonNode? change in changes?["experience_changes"] as JsonArray ?? [])
                if (change is not null) AddChange(string.Join(" · ", new[] { change["role"]?.ToString(), change["company"]?.ToString(), change["change_type"]?.ToString() }.Where(s => !string.IsNullOrEmpty(s))),
                    (change["original"]?.ToString() ?? ""), (change["tailored"]?.ToString() ?? ""), body);
            foreach (JsonNode? ordering in changes?["technical_skill_changes"] as JsonArray ?? [])
                if (ordering is not null)
                {
                    // Skill orders are flattened to dot-separated lists for a before-and-after
                    // comparison.
                    string original = string.Join(" · ", (ordering["original_order"] as JsonArray ?? []).Select(static s => s?.ToString()));
                    string tailored = string.Join(" · ", (ordering["tailored_order"] as JsonArray ?? []).Select(static s => s?.ToString()));
                    AddChange((ordering["category"]?.ToString() ?? "Technical") + " skills", original, tailored, body);
                }
            // A count of one means only the title was added, so neither list had any entries.
            if (body.Children.Count == 1) body.Children.Add(new TextBlock { Text = "Detailed before-and-after changes were not recorded for this résumé." });
            var window = new Window { Title = "Tailoring changes · " + job.Title, Width = 700, Height = 650, MinWidth = 450, MinHeight = 350, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            window.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            window.ShowDialog();
        });
    }

    private void ClearResumeDocuments()
    {
        // Beyond what InvalidateResumeDocumentCache does, this also bumps the card revision so a
        // pending LoadResumeCardAsync drops its result.
        resumeCardRevision++;
        resumeSessionRevision++;
        resumeDocuments.Clear();
        resumeDocumentRequests.Clear();
        resumeDocumentGenerations.Clear();
        ResumeFilenameInput.Clear();
        ResumeFilenameLabel.Text = "Resume.pdf";
        ResumeFilenameEditor.Visibility = Visibility.Collapsed;
        ResumeFilenameDisplay.Visibility = Visibility.Visible;
        ResumeFilenameError.Visibility = ResumeDocumentError.Visibility = ResumeSizeButton.Visibility
            = ResumeEditButton.Visibility = ResumeChangesButton.Visibility
            = DownloadSourceButton.Visibility = Visibility.Collapsed;
        TailorResumeButton.Visibility = TailorConditionsPanel.Visibility = Visibility.Visible;
        ResumeCard.Background = (Brush)FindResource("Canvas");
        SetResumeHeading(null);
        resumeCardTailored = false;
        resumeConditionsJobId = null;
        // Passing null clears the tailoring job and sets the button and progress back to idle.
        SetResumeTailoring(null);
        ResumeCardStatus.Text = "Select a job to load its résumé.";
        TailorConditions.Clear();
        // Clearing the remembered job makes the next UpdateResumeFilename refill the label.
        resumeFilenameJob = "";
        resumePreviewFiles.Clear();
    }

    private async void ResumeSize_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Opening résumé size…", async () =>
        {
            if (IsAutoApplying) throw new InvalidOperationException("Stop Auto Apply before resizing a résumé.");
            JobRow job = await SelectedOrLinkedInJobAsync();
            string owner = cloud.UserId;
            // This is the resize callback. It stores the sized document through
            // CacheResumeDocument so pending fetches defer to it. If the source was not already
            // "size", SetResumeSource then invalidates the cache, so the following card load
            // fetches again; otherwise the cached entry is used.
            async Task<string> save(JsonNode sizing)
            {
                JsonNode sized = (await cloud.CallAsync("v1/applications/resume-size", new { job_id = job.Id, sizing }))!;
                Documents.VerifiedBytes(sized);
                CacheResumeDocument(job, sized);
                SetResumeSource("size");
                await RefreshDataAsync();
                await LoadResumeCardAsync(job);
                string path = await ResumeFileAsync(job);
                // Open_Click is queued at ApplicationIdle priority with null sender and arguments,
                // so it runs after the pending dispatcher work rather than inside this callback.
                Dispatcher.CurrentDispatcher.BeginInvoke(() => Open_Click(null!, null!),
                    DispatcherPriority.ApplicationIdle);
                return path;
            }
            new ResumeSizeWindow(cloud, job, save) { Owner = this }.ShowDialog();
        });
    }

    /// <summary>
    /// Only linkedin.com itself or a host ending in ".linkedin.com" matches, ignoring case; a host
    /// such as "notlinkedin.com" fails because the suffix needs the dot.
    /// </summary>
    private static bool IsLinkedIn(Uri uri) => uri.Host.Equals("linkedin.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".linkedin.com", StringComparison.OrdinalIgnoreCase);

    private void UpdateResumeFilename(string jobId)
    {
        // While the editor is open for the same job, the fields are left alone so typed text isn't
        // overwritten.
        if (resumeFilenameJob == jobId && ResumeFilenameEditor.Visibility == Visibility.Visible) return;
        resumeFilenameJob = jobId;
        // The flag is raised while the text is set here and lowered in finally even if something
        // throws.
        updatingResumeFilename = true;
        try
        {
            ResumeFilenameInput.Text = ResumeFilenameLabel.Text = JobResumeFilename(resumeFilenameJob);
            ResumeFilenameDisplay.Visibility = Visibility.Visible;
            ResumeFilenameEditor.Visibility = Visibility.Collapsed;
            ResumeFilenameError.Visibility = Visibility.Collapsed;
        }
        finally { updatingResumeFilename = false; }
    }

    /// <summary>
    /// The name is resolved in priority order: a locally saved name, then the cached résumé_name of
    /// a tailored document, then one built from the person's full name and the job title.
    /// </summary>
    private string JobResumeFilename(string jobId)
    {
        if (localWorkspace.ResumeNames.TryGetValue(jobId, out string? localName)
            && !string.IsNullOrWhiteSpace(localName))
            return ResumeFilename.Validate(localName, ".pdf");
        JobRow? job = allJobs.FirstOrDefault(j => j.Id == jobId);
        // This key must match ResumeDocumentKey; only a tailored document's non-empty name is
        // used.
        if (resumeDocuments.TryGetValue(cloud.UserId + "\0" + jobId, out JsonNode? cached)
            && cached["documents"]?["resume_is_tailored"]?.GetValue<bool>() == true
            && cached["documents"]?["resume_name"]?.ToString() is { Length: > 0 } cachedName)
            return ResumeFilename.Validate(cachedName, ".pdf");
        // Once the context baseline is ready, the saved profile supplies the name; before that,
        // the live Profile collection does.
        ProfileRow? name = contextBaselineReady
            ? savedProfile.FirstOrDefault(p => p.Key == "personal.full_name")
            : Profile.FirstOrDefault(p => p.Key == "personal.full_name");
        return ResumeRoleFilename.Create(name?.Value, job?.Title);
    }
}
