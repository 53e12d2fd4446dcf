using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Google.Apis.Auth;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
    internal async Task ClearActiveQueueAsync()
    {
        // Advance the epoch and cancel the running search before deleting anything, so the clear
        // starts from a stopped search.
        searchEpoch++;
        searchCancellation?.Cancel();
        // Only jobs that are neither applied nor discovered are deleted remotely; Distinct keeps a
        // duplicated id from producing a second delete call.
        var activeIds = allJobs.Where(job => job.State != "applied" && !job.IsDiscovered)
                               .Select(job => job.Id)
                               .Distinct()
                               .ToArray();
        // At most six delete calls run at once.
        await Parallel.ForEachAsync(activeIds, new ParallelOptions { MaxDegreeOfParallelism = 6 }, async (id, _) =>
        {
            try { await cloud.CallAsync("v1/jobs/delete", new { id }); }
            catch (ApiException exception) when (exception.Status == HttpStatusCode.NotFound) { }
        });
        // Locally every non-applied job is dropped, including discovered ones that were never
        // deleted remotely; applied jobs survive the clear.
        allJobs.RemoveAll(job => job.State != "applied");
        latestSearchJobIds.Clear();
        queuedAutoApply.Clear();
        SaveLocalWorkspace();
        preparedBatch.Clear();
        searchHasMore = false;
        waitingAtQueueEnd = false;
        lastSearchRoles = "";
        nextSearchOffset = 0;
        // Reload from the cloud only after the local state is saved and reset.
        await LoadWorkspaceAsync();
        LatestJobsButton.Content = "Start search";
    }

    private async void Tailor_Click(object sender, RoutedEventArgs e)
    {
        if (busy || autoApplyStarting || IsAutoApplying) return;
        GmailRow? job = null;
        await RunAsync("Tailoring your résumé. This can take a few minutes…", async () =>
        {
            var result = await cloud.CallAsync("v1/company-applications/tailor", new { job_id = job!.Id }) ?? throw new InvalidDataException();
            SaveDocument(result["document"] ?? throw new InvalidDataException(), AutoApplyJob(job));
            resumeSource = $"{result["source"]}\n{result["job_data"]}";
            savedProfile = [];
            UpdateResumeMetrics("Résumé tailored. Download when ready.", null);
            UpdateContextMetrics();
        }, false, message => StatusText.Text = job is null && message is not null
            && (message.StartsWith("Stopped after ") || message.StartsWith("Stopped:"))
            ? StatusText.Text : message);
    }

    private async void DownloadResume_Click(object sender, RoutedEventArgs e) => await RunAsync("Downloading résumé…", async () =>
    {
        var job = await SelectedOrLinkedInJobAsync();
        SaveDocument(await GetResumeDocumentAsync(job, false), job);
        StatusText.Text = "Résumé download is ready.";
    });

    private void SaveDocument(JsonNode result, JobRow job)
    {
        // Verify the document bytes before the dialog opens, so a bad document fails without
        // asking for a path.
        var bytes = Documents.VerifiedBytes(result);
        var filename = DocumentFilename(job.Id, result);
        var dialog = new SaveFileDialog { Filter = "PDF résumé|*.pdf", FileName = filename,
            DefaultExt = ".pdf", AddExtension = true };
        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog(this) != true) return;
        // The chosen filename is checked before any bytes reach disk.
        ResumeFilename.Validate(Path.GetFileName(dialog.FileName), ".pdf");
        File.WriteAllBytes(dialog.FileName, bytes);
    }

    private async void UploadResume_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // Replacing the master résumé is refused while Auto Apply is running.
        if (autoApplyCancellation is not null)
        {
            StatusText.Text = "Stop Auto Apply before replacing the master résumé.";
            return;
        }
        var file = new OpenFileDialog { Filter = "Résumé (PDF or DOCX)|*.pdf;*.docx" };
        if (file.ShowDialog(this) != true) return;
        await RunAsync("Uploading your base résumé…", async () =>
        {
            await cloud.UploadResumeAsync(file.FileName);
            // Drop cached résumé documents before the reload so none built from the old résumé is
            // reused.
            InvalidateResumeDocumentCache();
            await LoadWorkspaceAsync();
            StatusText.Text = "Résumé uploaded and formatted. Ready to tailor.";
        });
    }

    private async void UploadTex_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var file = new OpenFileDialog { Filter = "Original Overleaf source|*.tex" };
        if (file.ShowDialog(this) != true) return;
        await RunAsync("Saving your original résumé layout…", async () =>
        {
            // The limit is on file length in bytes and is checked before the file is read.
            if (new FileInfo(file.FileName).Length > 200_000)
                throw new InvalidDataException("The .tex source must be smaller than 200 KB.");
            var source = await File.ReadAllTextAsync(file.FileName);
            await cloud.CallAsync("v1/context/overleaf-source", new { content = source });
            InvalidateResumeDocumentCache();
            await LoadWorkspaceAsync();
            StatusText.Text = "Original layout saved. Résumé tailoring is ready.";
        });
    }

    internal async Task SaveProfileAsync()
    {
        // The first call commits the pending cell edit and the second commits the row, so the last
        // typed value is included.
        ProfileGrid.CommitEdit();
        ProfileGrid.CommitEdit();
        // A missing key or non-numeric value fails as well; 0 and 200 are both accepted.
        if (!int.TryParse(Profile.FirstOrDefault(p => p.Key == "tailoring.page_growth_percent")?.Value, out var growth)
            || growth is < 0 or > 200)
            throw new InvalidOperationException("Résumé page growth must be a number from 0 to 200.");
        ValidateProfileDates(Profile);
        // Send clones so edits made while the call is pending change neither the request nor
        // savedProfile.
        var snapshot = Profile.Select(CloneProfile).ToArray();
        await cloud.CallAsync("v1/onboarding", new
        {
            @override = true,
            answers = snapshot.Select(p => new { p.Key, p.Value, p.Kind }).ToArray()
        });
        StatusText.Text = "Profile saved.";
        // savedProfile is replaced only after the server accepted the save.
        savedProfile = snapshot;
        UpdateContextMetrics();
        UpdateResumeFilename(resumeFilenameJob);
    }

    private async Task SaveAnswersAsync(IEnumerable<AnswerRow> rows)
    {
        var snapshots = rows
            .Where(x => x.Include && !string.IsNullOrWhiteSpace(x.Label) && !string.IsNullOrWhiteSpace(x.Value))
            .Select(CloneAnswer)
            .ToArray();
        var answers = snapshots.Select(x =>
        {
            // An option's value is sent as its label, e.g. a value "1" with option Label "Yes",
            // Value "1" is sent as "Yes"; with no matching option the raw value is sent.
            var selected = x.Options.FirstOrDefault(o => o.Value == x.Value);
            var label = selected?.Label ?? x.Value;
            return new
            {
                x.Label,
                answer = label,
                x.Type,
                options = x.Options.Select(o => new { o.Label, o.Value }).ToArray()
            };
        }).ToArray();
        // Rows that are excluded or lack a label or value are skipped, and an all-empty save is
        // rejected.
        if (answers.Length == 0) throw new InvalidOperationException("Enter at least one answer before saving.");
        // Capture the account before waiting on the gate; if a different user is signed in by the
        // time the gate opens, the save is abandoned.
        var owner = cloud.UserId;
        await answerSaveGate.WaitAsync();
        JsonNode? result;
        try
        {
            if (!cloud.SignedIn || owner != cloud.UserId) throw new OperationCanceledException();
            result = await cloud.CallAsync("v1/context/answers/save", new { answers = answers, header = System.Array.Empty<object>() });
            // The server has already persisted the authenticated reusable answers, so merge only into
            // the account that created them and let the normal workspace switch reconcile the local view.
            if (owner != cloud.UserId) return;
            var refused = result?["saved"];
            // A saved count of exactly zero means the server refused every answer.
            if (refused is not null && int.TryParse(refused.ToString(), out var saved) && saved == 0)
                throw new InvalidOperationException("This answer cannot be stored in reusable Context. Keep passwords in sign-in settings and complete verification or attestations on the employer page.");
            var stored = result?["context"]?["answers"] as JsonArray;
            // Merge only the rows the server echoed back by question and sent answer; without an
            // echoed context every submitted row is treated as saved.
            var savedRows = stored is not null
                ? snapshots.Where(row => stored.Any(node =>
                    node?["question"]?.GetValue<string>() == row.Label
                    && node?["answer"]?.GetValue<string>() == (row.Options.FirstOrDefault(o => o.Value == row.Value)?.Label ?? row.Value)))
                : snapshots;
            MergeSavedAnswers(savedRows);
        }
        finally { answerSaveGate.Release(); }
        // The count is of submitted answers, not of rows the server kept.
        StatusText.Text = $"Saved {answers.Length} reviewed answers.";
    }

    private async void SavePlan_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("Saving reviewed answers…", () => SaveAnswersAsync(Plan));

    internal static Uri WebUri(string value)
    {
        // Only absolute http or https URLs without user info are accepted; surrounding whitespace
        // is ignored.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http") || uri.UserInfo.Length > 0)
            throw new InvalidOperationException("Enter a full https:// job or application URL.");
        return uri;
    }

    /// <summary>
    /// Matches the host itself or any subdomain; the leading dot keeps e.g. "notindeed.com" from
    /// matching "indeed.com".
    /// </summary>
    internal static bool ManualOnly(Uri uri) => new[] { "indeed.com", "dice.com" }
        .Any(host => uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// All callers share one initialization task; it is reset on failure so the next call retries.
    /// </summary>
    internal Task EnsureBrowserAsync() => activeTab is null || browser is null
        ? browserInitialization ??= InitializeBrowserAsync() : Task.CompletedTask;

    private async Task InitializeBrowserAsync()
    {
        try { await CreateBrowserTabAsync(null, null, true, switchTo: true); }
        catch (WebView2RuntimeNotFoundException)
        {
            browserInitialization = null;
            throw new InvalidOperationException("Install Microsoft Edge WebView2 Runtime, then restart Evrovia. The Evrovia installer includes this setup step.");
        }
        catch
        {
            browserInitialization = null;
            throw;
        }
    }

    private async Task NavigateAsync(string url)
    {
        // Navigating while Auto Apply runs stops it and throws instead of navigating.
        if (autoApplyCancellation is not null)
        {
            StopAutoApply();
            throw new InvalidOperationException("Auto Apply stopped. The saved applications remain in Review.");
        }
        // Validate the URL before the browser is shown or created.
        var uri = WebUri(url);
        ShowBrowser();
        await EnsureBrowserAsync();
        browser!.CoreWebView2.Navigate(uri.AbsoluteUri);
        BrowserAddress.Text = uri.AbsoluteUri;
    }

    private async void FindJobs_Click(object sender, RoutedEventArgs e) => await RunAsync("Opening job search…",
        () => NavigateAsync("https://www.linkedin.com/jobs/"));

    private void ShowBrowser()
    {
        BrowserPanel.Visibility = Visibility.Visible;
        CompaniesPanel.Visibility = Visibility.Collapsed;
        ApplicationsNav.Style = FindResource("SelectedNavigationButton") as Style;
        LinkedInNav.Style = CompaniesNav.Style = FindResource("NavigationButton") as Style;
    }

    private void Applications_Click(object sender, RoutedEventArgs e) => ShowBrowser();

    private async void LinkedIn_Click(object sender, RoutedEventArgs e) => await RunAsync("Opening LinkedIn…", async () =>
    {
        ShowBrowser();
        var existing = BrowserTabItems.FirstOrDefault(tab => { var u = tab.View.Source; return u is not null && IsLinkedIn(u); });
        if (existing is not null) SelectBrowserTab(existing);
        else await CreateBrowserTabAsync(new Uri("https://www.linkedin.com/jobs/"), null, true, switchTo: true);
        await RefreshLinkedInSelectionAsync();
        ApplicationsNav.Style = FindResource("NavigationButton") as Style;
        LinkedInNav.Style = FindResource("SelectedNavigationButton") as Style;
    });

    private async void Companies_Click(object sender, RoutedEventArgs e)
    {
        BrowserPanel.Visibility = Visibility.Collapsed;
        CompaniesPanel.Visibility = Visibility.Visible;
        ApplicationsNav.Style = LinkedInNav.Style = FindResource("NavigationButton") as Style;
        CompaniesNav.Style = FindResource("SelectedNavigationButton") as Style;
        if (allCompanies.Count == 0) await RunAsync("Loading company atlas…", LoadCompaniesAsync);
    }

    private void QueueSidebar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (QueueControls is not null && e.HeightChanged)
            QueueControls.MaxHeight = Math.Clamp(e.NewSize.Height - 270, 225, 425);
    }

    private void WorkspaceMenu_Click(object sender, RoutedEventArgs e)
    {
        SettingsMenuButton.ContextMenu.PlacementTarget = SettingsMenuButton;
        SettingsMenuButton.ContextMenu.IsOpen = true;
    }

    private async void Profile_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("Editing your profile…", async () =>
        {
            // Free-form results are saved as answers and the dialog reopens; only a structured
            // result ends the loop, and cancelling throws out of it.
            while (true)
            {
                var result = await ProfileDialog.ShowAsync(this, Profile.Select(CloneProfile))
                    ?? throw new OperationCanceledException();
                if (result.Structured) break;
                await SaveAnswersAsync(AnswerRow.FromProfile(result.Free));
            }
        });

    private async void OpenGmail_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("Opening Gmail…", () => NavigateAsync("https://mail.google.com/mail/u/0/#inbox"));

    private void Forward_Click(object sender, RoutedEventArgs e)
    {
        StopAutoApply();
        if (browser?.CanGoForward == true) browser.GoForward();
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        StopAutoApply();
        // While a page loads, the reload button acts as stop, matching its "×" label.
        if (browserLoading) { browser?.CoreWebView2?.Stop(); return; }
        browser?.Reload();
    }

    private void BrowserAddress_Changed(object sender, TextChangedEventArgs e)
    {
        if (BrowserAddressIcon is not null)
            BrowserAddressIcon.Text = BrowserAddress.Text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "\uE72E" : "\uE774";
    }

    private void UpdateBrowserToolbar()
    {
        var view = activeTab?.View;
        BrowserBackButton.IsEnabled = view?.CanGoBack == true;
        BrowserForwardButton.IsEnabled = view?.CanGoForward == true;
        BrowserReloadButton.IsEnabled = view?.CoreWebView2 is not null;
        var loading = view is not null && browserLoading;
        BrowserReloadButton.Content = loading ? "×" : "↻";
        AutomationProperties.SetName(BrowserReloadButton, loading ? "Stop loading" : "Reload page");
        BrowserLoadingIcon.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Site_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 is the resting entry and opens nothing.
        if (SiteMenu is null || !cloud.SignedIn || SiteMenu.SelectedIndex < 1) return;
        var target = SiteMenu.SelectedIndex switch
        {
            1 => "https://www.linkedin.com/jobs/",
            2 => "https://www.greenhouse.com/",
            3 => "https://jobs.ashbyhq.com/",
            4 => "https://www.myworkday.com/",
            5 => "https://jobs.lever.co/",
            6 => "https://www.indeed.com/",
            7 => "https://www.dice.com/dashboard/login",
            _ => ""
        };
        // Reset before navigating so picking the same site again raises SelectionChanged.
        SiteMenu.SelectedIndex = 0;
        if (target.Length > 0) await RunAsync("Opening job site…", () => NavigateAsync(target));
    }

    private void ScoreJobs(IEnumerable<JobRow> rows)
    {
        var matcher = KeywordMatcher.CreateResumeMatcher(resumeSource);
        // Prefer the full description, then the short one, then an empty text.
        foreach (var row in rows) (row.MatchScore, row.MatchedSkills) = matcher(
            row.Title, row.Data["full_description"]?.ToString() ?? row.Data["description"]?.ToString() ?? "");
    }
}
