/*
 * Runs the main window's commands: clearing the job queue, tailoring, downloading and uploading
 * résumés, saving the profile and reviewed answers to the cloud, and driving the embedded WebView2
 * browser and the navigation panels. Many click handlers pass their work to RunAsync with a status
 * message, and some refuse to start while busy or while Auto Apply is running. After an upload or
 * a queue clear, LoadWorkspaceAsync runs so local state matches the server. Answer saving filters
 * rows through policy checks, converts each row to its stored shape, and picks a cloud route
 * depending on whether any row has a catalog type.
 */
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
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Google.Apis.Auth;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
    internal async Task ClearActiveQueueAsync()
    {
        // Bumping searchEpoch and cancelling the running search come first, so a search still in
        // flight is told to stop before its rows are deleted.
        searchEpoch++;
        searchCancellation?.Cancel();
        // Only jobs that are neither applied nor discovered are deleted in the cloud. Distinct
        // keeps the same id from being deleted twice.
        var activeIds = allJobs.Where(job => job.State != "applied" && !job.IsDiscovered)
                               .Select(job => job.Id)
                               .Distinct()
                               .ToArray();
        // Up to six deletes run at once. A 404 means the job is already gone and is ignored. Any
        // other error escapes ForEachAsync, and none of the local clearing below runs.
        await Parallel.ForEachAsync(activeIds, new ParallelOptions { MaxDegreeOfParallelism = 6 }, async (id, _) =>
        {
            try { await cloud.CallAsync("v1/jobs/delete", new { id }); }
            catch (ApiException exception) when (exception.Status == HttpStatusCode.NotFound) { }
        });
        // Locally this removes every non-applied row, including discovered ones that were never
        // deleted in the cloud.
        allJobs.RemoveAll(job => job.State != "applied");
        latestSearchJobIds.Clear();
        queuedAutoApply.Clear();
        SaveLocalWorkspace();
        preparedBatch.Clear();
        // Resetting the paging state means the next search starts from offset 0 under a new key.
        searchHasMore = false;
        waitingAtQueueEnd = false;
        lastSearchKey = "";
        nextSearchOffset = 0;
        await LoadWorkspaceAsync();
        LatestJobsButton.Content = "Start search";
    }

    private async void Tailor_Click(object sender, RoutedEventArgs e)
    {
        if (busy || autoApplyStarting || IsAutoApplying) return;
        var (tailor, showError) = ResumeTailoring();
        await RunAsync("Tailoring your résumé. This can take a few minutes…", tailor, false, showError);
    }

    private async void DownloadResume_Click(object sender, RoutedEventArgs e) => await RunAsync("Downloading résumé…", async () =>
    {
        var job = await SelectedOrLinkedInJobAsync();
        SaveDocument(await GetResumeDocumentAsync(job, false), job);
        StatusText.Text = "Résumé download is ready.";
    });

    private void SaveDocument(JsonNode result, JobRow job)
    {
        // The bytes are verified before the dialog opens, so a bad document throws before the user
        // picks a path.
        var bytes = Documents.VerifiedBytes(result);
        var dialog = new SaveFileDialog { Filter = "PDF résumé|*.pdf", FileName = DocumentFilename(job.Id, result),
            DefaultExt = ".pdf", AddExtension = true };
        if (dialog.ShowDialog(this) != true) return;
        // The chosen name is validated before writing; if validation throws, no file is written.
        ResumeFilename.Validate(Path.GetFileName(dialog.FileName), ".pdf");
        File.WriteAllBytes(dialog.FileName, bytes);
    }

    private async void UploadResume_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // The master résumé cannot be replaced while autoApplyCancellation is set.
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
            // The cached document is cleared so later downloads and tailoring fetch the new
            // résumé.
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
            // The size is checked before reading, so a file over 200,000 bytes is never loaded
            // into memory.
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
        // The second call commits the row edit after the first commits the cell, so a value still
        // being typed reaches Profile before it is read.
        ProfileGrid.CommitEdit();
        ProfileGrid.CommitEdit();
        // A missing row yields null, which fails TryParse and throws. For example, "250" is
        // rejected and "0" is accepted.
        if (!int.TryParse(Profile.FirstOrDefault(p => p.Key == "tailoring.page_growth_percent")?.Value, out var growth)
            || growth is < 0 or > 200)
            throw new InvalidOperationException("Résumé page growth must be a number from 0 to 200.");
        ValidateProfileDates(Profile);
        var snapshot = Profile.Select(CloneProfile).ToArray();
        // The body ProfileSetupWindow sends, with the row keys LoadContext reads back; saving from
        // Context never completes setup.
        await cloud.CallAsync("v1/onboarding", new
        {
            complete = false,
            profile = snapshot.Select(p => new { key = p.Key, value = p.Value, kind = p.Kind }).ToArray()
        });
        StatusText.Text = "Profile saved.";
        // savedProfile changes only after the cloud call succeeds, so a failed save leaves the
        // previous snapshot in place.
        savedProfile = snapshot;
        UpdateContextMetrics();
        UpdateResumeFilename(resumeFilenameJob);
    }
/// <summary>
/// Serialised by answerSaveGate and bound to the user who started it, so an account switch mid-save
/// cannot write one user's answers under another.
/// </summary>
private async Task SaveAnswersAsync(IEnumerable<AnswerRow> rows){
 // Only included rows with non-blank values count; if none remain, the method throws before
 // anything is sent.
 var answers=rows.Where(x=>x.Include&&!string.IsNullOrWhiteSpace(x.Value)).ToArray();if(answers.Length==0)throw new InvalidOperationException("Enter at least one answer before saving.");
 var snapshots=answers.Where(CanSaveReviewedAnswer).Select(CloneAnswer).ToArray();
 // When every row fails CanSaveReviewedAnswer there is nothing to store, which is not an error;
 // the status just reports readiness.
 if(snapshots.Length==0){StatusText.Text="Answers are ready for this application.";return;}
 // The owner is captured before waiting on the gate, so the check after acquiring it catches a
 // sign-out or user change that happened while waiting.
 string owner=cloud.UserId;string? jobId=(JobsGrid.SelectedItem as JobRow)?.Id;
 await answerSaveGate.WaitAsync();try{
  if(!cloud.SignedIn || owner != cloud.UserId)throw new OperationCanceledException();
  // Batches hold 100 rows each, so 230 answers go as 100, 100 and 30. Each batch picks its own
  // route.
  foreach(var batch in snapshots.Chunk(100)){
   var saved=await cloud.CallAsync(ContextSaveRoute(batch),new{answers=batch.Select(StoredAnswer).ToArray(),fields=Array.Empty<object>(),job_id=jobId});
   if(owner != cloud.UserId)throw new OperationCanceledException();
   // Server-returned rows are merged when present; otherwise the local batch is merged as sent.
   if(saved["context"]?["answers"] is JsonArray returnedAnswers)MergeSavedAnswers(returnedAnswers.OfType<JsonObject>().Select(ContextAnswerRow));
   else MergeSavedAnswers(batch);
   // The count is checked after merging, so a partial save still merges its rows before throwing,
   // and earlier batches stay saved.
   if(saved["saved"]?.GetValue<int>()!=batch.Length)throw new InvalidOperationException("Some answers could not be saved to Context. Review the questions and retry.");
  }
 }finally{answerSaveGate.Release();}
 StatusText.Text=$"Saved {snapshots.Length} reviewed answers.";
}

    private async void SavePlan_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("Saving reviewed answers…", () => SaveAnswersAsync(Plan));

    /// <summary>
    /// Accepts a trimmed absolute http or https URI with no user-info part; anything else throws
    /// with a user-facing message.
    /// </summary>
    internal static Uri WebUri(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http") || uri.UserInfo.Length > 0)
            throw new InvalidOperationException("Enter a full https:// job or application URL.");
        return uri;
    }

    internal static bool ManualOnly(Uri uri) => new[] { "indeed.com", "dice.com" }
        .Any(host => uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase));
/// <summary>
/// The initialization task is cached, so concurrent callers share one browser setup; once a tab and
/// browser exist, no setup runs.
/// </summary>
internal Task EnsureBrowserAsync() => activeTab is not null && browser is not null ? Task.CompletedTask : browserInitialization ??= InitializeBrowserAsync();
/// <summary>
/// On any failure the cached task is cleared so the next EnsureBrowserAsync retries instead of
/// rethrowing the same fault.
/// </summary>
private async Task InitializeBrowserAsync() {
  try { await CreateBrowserTabAsync(null,null,true,true); }
  catch(WebView2RuntimeNotFoundException){browserInitialization=null;throw new InvalidOperationException("Install Microsoft Edge WebView2 Runtime, then restart Evrovia. The Evrovia installer includes this setup step.");}
  catch{browserInitialization=null;throw;}
}
/// <summary>
/// Navigating while Auto Apply runs stops it and throws rather than leaving the page it is working
/// on.
/// </summary>
private async Task NavigateAsync(string url) { if (autoApplyCancellation is not null) { StopAutoApply(); throw new InvalidOperationException("Auto Apply stopped. The saved applications remain in Review."); } var uri=WebUri(url); ShowBrowser();await EnsureBrowserAsync(); browser!.CoreWebView2.Navigate(uri.AbsoluteUri); BrowserAddress.Text=uri.AbsoluteUri; }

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
        // An open LinkedIn tab is reused instead of opening another.
        var existing = BrowserTabItems.FirstOrDefault(tab => { var u = tab.View.Source; return u is not null && IsLinkedIn(u); });
        if (existing is not null) SelectBrowserTab(existing);
        else await CreateBrowserTabAsync(new Uri("https://www.linkedin.com/jobs/"), null, true, activate: true);
        await RefreshLinkedInSessionAsync();
        // These styles are set after ShowBrowser, overriding the Applications highlight it
        // applied.
        ApplicationsNav.Style = FindResource("NavigationButton") as Style;
        LinkedInNav.Style = FindResource("SelectedNavigationButton") as Style;
    });

    private async void Companies_Click(object sender, RoutedEventArgs e)
    {
        BrowserPanel.Visibility = Visibility.Collapsed;
        CompaniesPanel.Visibility = Visibility.Visible;
        ApplicationsNav.Style = LinkedInNav.Style = FindResource("NavigationButton") as Style;
        CompaniesNav.Style = FindResource("SelectedNavigationButton") as Style;
        // Companies load only while the list is empty, so returning to the panel does not refetch
        // them.
        if (allCompanies.Count == 0) await RunAsync("Loading company atlas…", LoadCompanies);
    }

    private void QueueSidebar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The controls get the sidebar height minus 270, held between 225 and 425. Heights 400,
        // 600 and 800 give 225, 330 and 425.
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
            // The profile is edited in the Context tab's profile section, shown before the grid is
            // saved so a value the save refuses is in view.
            InspectorTabs.SelectedItem = ProfileTab;
            ContextProfileSection.IsExpanded = true;
            await SaveProfileAsync();
        });

    private async void OpenGmail_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("Opening Gmail…", () => NavigateAsync("https://mail.google.com/mail/u/0/#inbox"));

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        StopAutoApply();
        if (browser?.CanGoBack == true) browser.GoBack();
    }

    private void Forward_Click(object sender, RoutedEventArgs e)
    {
        StopAutoApply();
        if (browser?.CanGoForward == true) browser.GoForward();
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        StopAutoApply();
        // While a page is loading, the reload button acts as a stop button and does not reload.
        if (browserLoading) { browser?.CoreWebView2?.Stop(); return; }
        browser?.Reload();
    }

    private void BrowserAddress_Changed(object sender, TextChangedEventArgs e)
    {
        if (BrowserAddressIcon is not null)
            BrowserAddressIcon.Text = BrowserAddress.Text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "\uE72E" : "\uE774";
    }

    private async void Address_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the typed address in the active tab; NavigateAsync refuses anything but a
        // full http(s) URL.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await RunAsync("Opening page…", () => NavigateAsync(BrowserAddress.Text));
    }

    private void UpdateBrowserToolbar()
    {
        var view = activeTab?.View;
        BrowserBackButton.IsEnabled = view?.CanGoBack == true;
        BrowserForwardButton.IsEnabled = view?.CanGoForward == true;
        BrowserReloadButton.IsEnabled = view?.CoreWebView2 is not null;
        // Loading is shown only when there is an active view, so a stale browserLoading flag
        // without a tab shows the idle state.
        var loading = view is not null && browserLoading;
        BrowserReloadButton.Content = loading ? "×" : "↻";
        AutomationProperties.SetName(BrowserReloadButton, loading ? "Stop loading" : "Reload page");
        BrowserLoadingIcon.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Site_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 is the placeholder entry; choosing it, or any choice while signed out, does
        // nothing.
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
        // Resetting to 0 lets the same site be chosen again, and the change event this raises
        // returns early at the index check.
        SiteMenu.SelectedIndex = 0;
        if (target.Length > 0) await RunAsync("Opening job site…", () => NavigateAsync(target));
    }
/// <summary>
/// Rows from backend_catalog keep their existing scores. Others are scored against the résumé using
/// the full description, then the short one, then an empty string.
/// </summary>
private void ScoreJobs(IEnumerable<JobRow> rows) { var match=KeywordMatcher.CreateResumeMatcher(resumeSource); foreach(var row in rows) { if(row.Data["strategy"]?.ToString()=="backend_catalog")continue; string description=row.Data["full_description"]?.ToString()??row.Data["description"]?.ToString()??""; (row.MatchScore,row.MatchedSkills)=match(row.Title,description); } }
/// <summary>
/// Rows that are history fields, need employer review, have no label, or are not answerable are
/// never saved. A row with an id is saved only if reusable or if it is a textarea that doesn't ask
/// about this company, role or cover letter.
/// </summary>
private static bool CanSaveReviewedAnswer(AnswerRow row)=>!row.HistoryField && !row.RequiresEmployerReview && !string.IsNullOrWhiteSpace(row.Label) && AutoApplyPolicy.Answerable(row.Label,row.Type) && (
 row.Id.Length==0 || AutoApplyPolicy.Reusable(row.Label,row.Type) || (row.Type=="textarea" && !Regex.IsMatch(row.Label,@"\b(why|this (company|role|position|job)|our (company|team)|cover letter)\b",RegexOptions.IgnoreCase)));
/// <summary>
/// Existing types beginning with catalog- stay unchanged. A reviewed radio with 2 to 250 options
/// becomes catalog-radio-group, and a reviewed select becomes catalog-select. With 1 option or 300
/// options, the type is kept as is.
/// </summary>
private static string StoredAnswerType(AnswerRow row) => row.Type.StartsWith("catalog-",StringComparison.Ordinal) ? row.Type :
  row is{ReviewExistingAnswer:true,Options.Length:>=2 and <=250} && row.Type is "radio" ? "catalog-radio-group" :
  row is{ReviewExistingAnswer:true,Options.Length:>=2 and <=250} && row.Type is "select" or "select-one" or "radio-group" or "combobox" ? "catalog-"+row.Type : row.Type;
/// <summary>
/// The stored answer is the label of the option whose value matches, so a select saved as value
/// "us" with label "United States" stores "United States"; with no match, the raw value is stored.
/// </summary>
private static object StoredAnswer(AnswerRow row)=>new{question=row.Label,answer=row.Options.FirstOrDefault(o=>o.Value==row.Value)?.Label ?? row.Value,field_type=StoredAnswerType(row),options=row.Options.Select(o=>new{label=o.Label,value=o.Value}).ToArray()};
/// <summary>
/// A single catalog-typed row sends the whole batch to the reviewed-choices route.
/// </summary>
private static string ContextSaveRoute(IEnumerable<AnswerRow> answers)=>answers.Any(row=>StoredAnswerType(row).StartsWith("catalog-",StringComparison.Ordinal))?"v1/context/reviewed-choices/save":"v1/context/answers/save";
}
