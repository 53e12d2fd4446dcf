/*
 * Handles the window's command buttons: clearing the job queue, tailoring, downloading and
 * uploading résumés, saving the profile and reusable answers, and driving the embedded WebView2
 * browser. Most handlers pass a status message and their work to RunAsync. These handlers read and
 * write shared fields such as busy, autoApplyCancellation, searchEpoch and allJobs. The browser is
 * created lazily: EnsureBrowserAsync starts InitializeBrowserAsync once and caches that task, and
 * a failure clears the cached task so a later call can retry. Answer saves are serialized by a
 * semaphore and re-checked against the signed-in user before and after the server call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Evrovia.Windows;
public partial class MainWindow : Window { private readonly ObservableCollection<JobRow> queuedAutoApply = []; private CancellationTokenSource? autoApplyCancellation; private bool autoApplyStarting; internal bool IsAutoApplying => autoApplyCancellation is not null; private ApplicationTab? activeTab; internal ObservableCollection<ApplicationTab> BrowserTabItems { get; } = []; private readonly SemaphoreSlim answerSaveGate = new(1, 1); private ProfileRow[]? savedProfile; internal ObservableCollection<ProfileRow> Profile { get; } = []; internal ObservableCollection<AnswerRow> Answers { get; } = []; internal ObservableCollection<AnswerRow> Plan { get; } = [];
 private readonly CloudClient cloud = new(); private WebView2? browser; private Task? browserInitialization; private bool busy; private bool browserLoading; private string? resumeSource; private string? lastSearchKey; private int nextSearchOffset; private CancellationTokenSource? searchCancellation; private int searchEpoch; private List<JobRow> preparedBatch = []; private bool searchHasMore; private bool waitingAtQueueEnd;
private readonly List<JobRow> allJobs = []; private readonly Dictionary<string,int> latestSearchJobOrder = []; private readonly List<CompanyRow> allCompanies = []; private string? resumeFilenameJob;
private async void DeleteAll_Click(object sender, RoutedEventArgs e){
 // The count excludes applied jobs, matching what ClearActiveQueueAsync removes locally. It
 // includes discovered jobs, which are removed locally but not deleted on the server.
 int count=allJobs.Count(job=>job.State != "applied");
 if(MessageBox.Show(this,$"Clear {count} jobs from your queue? Applied history will be kept.","Clear jobs",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
 // Auto Apply is stopped before clearing, since queuedAutoApply is emptied by the clear.
 StopAutoApply(); await RunAsync("Clearing jobs…",ClearActiveQueueAsync,true);
}internal async Task ClearActiveQueueAsync(){
 // Bumping searchEpoch and cancelling searchCancellation comes before any deletes, so a running
 // search is cancelled before the queue is emptied.
 searchEpoch ++; searchCancellation?.Cancel();
 // Distinct ids are deleted six at a time. A 404 is ignored so an already-deleted job does not
 // abort the clear. Any other ApiException propagates out of the await, so the local queue below
 // is left untouched.
 await Parallel.ForEachAsync(allJobs.Where(job=>job.State != "applied" && !job.IsDiscovered).Select(job=>job.Id).Distinct().ToArray(),new ParallelOptions{MaxDegreeOfParallelism=6},async(id,_)=>{try{await cloud.CallAsync("v1/jobs/delete",new{id});}catch(ApiException exception)when(exception.Status==HttpStatusCode.NotFound){}});
 // Paging state is reset, so the next search starts again at offset 0 with no remembered key. The
 // workspace is saved locally before it is reloaded.
 allJobs.RemoveAll(job=>job.State != "applied");latestSearchJobOrder.Clear();queuedAutoApply.Clear();SaveLocalWorkspace();preparedBatch.Clear();searchHasMore=false;waitingAtQueueEnd=false;lastSearchKey="";nextSearchOffset=0;
 await LoadWorkspaceAsync();LatestJobsButton.Content="Start search";
}
/// <summary>
/// Does nothing while busy or while Auto Apply is starting or running. The callback passed to
/// RunAsync writes progress messages to StatusText, and the second tuple item from the queue call
/// becomes the final status.
/// </summary>
private async void Tailor_Click(object sender,RoutedEventArgs e){ if(busy || autoApplyStarting || IsAutoApplying)return; JobRow? job=null; await RunAsync("Tailoring your résumé. This can take a few minutes…",async()=>{job=await SelectedOrLinkedInJobAsync();StatusText.Text=(await cloud.QueueTailorSelectedAsync(job)).Item2;},false,message=>StatusText.Text=message);}
private async void DownloadResume_Click(object sender,RoutedEventArgs e)=>await RunAsync("Downloading résumé…",async()=>{var job=await SelectedOrLinkedInJobAsync();SaveDocument(await GetResumeDocumentAsync(job,false),job);StatusText.Text="Résumé download is ready.";},true);
private void SaveDocument(System.Text.Json.Nodes.JsonNode result, JobRow job){
 // Bytes and filename are computed before the dialog opens, so a failure there never shows the
 // dialog.
 var bytes=Documents.VerifiedBytes(result);var filename=DocumentFilename(job.Id,result);
 var dialog=new SaveFileDialog{Filter="PDF résumé|*.pdf",FileName=filename,DefaultExt=".pdf",AddExtension=true};
 // The chosen name is checked by ResumeFilename.Validate before writing; if it throws, no file is
 // written. Cancelling the dialog writes nothing.
 if(dialog.ShowDialog(this)==true){ResumeFilename.Validate(Path.GetFileName(dialog.FileName),".pdf");File.WriteAllBytes(dialog.FileName,bytes);}
}
private async void UploadResume_Click(object sender,RoutedEventArgs e){
 if(busy)return;
 // The master résumé cannot be replaced while Auto Apply holds a cancellation source.
 if(autoApplyCancellation is not null){StatusText.Text="Stop Auto Apply before replacing the master résumé.";return;}
 var file=new OpenFileDialog{Filter="Résumé (PDF or DOCX)|*.pdf;*.docx"};if(file.ShowDialog(this)!=true)return;
 // The résumé document cache is invalidated before reloading, so later downloads do not reuse
 // documents cached before the upload.
 await RunAsync("Uploading your base résumé…",async()=>{await cloud.UploadResumeAsync(file.FileName);InvalidateResumeDocumentCache();await LoadWorkspaceAsync();StatusText.Text="Résumé uploaded and formatted. Ready to tailor.";},true);
}
private async void UploadTex_Click(object sender,RoutedEventArgs e){
 if(busy)return;var file=new OpenFileDialog{Filter="Original Overleaf source|*.tex"};if(file.ShowDialog(this)!=true)return;
 await RunAsync("Saving your original résumé layout…",async()=>{
  // The size is checked from file metadata before reading, so a file over 200,000 bytes is never
  // loaded; the exception surfaces through RunAsync.
  if(new FileInfo(file.FileName).Length>200_000)throw new InvalidDataException("The .tex source must be smaller than 200 KB.");
  await cloud.CallAsync("v1/context/overleaf-source",new{tex=await File.ReadAllTextAsync(file.FileName)});InvalidateResumeDocumentCache();await LoadWorkspaceAsync();StatusText.Text="Original layout saved. Résumé tailoring is ready.";},true);
}
internal async Task SaveProfileAsync() {
  // Two CommitEdit calls are needed for a DataGrid: the first commits the pending cell edit and
  // the second the row edit, so typed but uncommitted values are included.
  ProfileGrid.CommitEdit();ProfileGrid.CommitEdit();
  // A missing key gives null, which fails TryParse, so the profile must contain a whole number
  // from 0 to 200; for example "250" or "" is rejected before any network call.
  if(!int.TryParse(Profile.FirstOrDefault(p=>p.Key=="tailoring.page_growth_percent")?.Value,out int percent)||percent<0||percent>200)throw new InvalidOperationException("Résumé page growth must be a number from 0 to 200.");
  ValidateProfileDates(Profile);
  // The rows are cloned so edits made during the await change neither the payload nor
  // savedProfile.
  var snapshot=Profile.Select(CloneProfile).ToArray();
  await cloud.CallAsync("v1/onboarding",new{answering_policy_configured=true,profile=snapshot.Select(p=>new{key=p.Key,value=p.Value,kind=p.Kind}).ToArray()});
  // savedProfile is updated only after the server call succeeds.
  StatusText.Text="Profile saved.";savedProfile=snapshot;UpdateContextMetrics();UpdateResumeFilename(resumeFilenameJob);
}

    private async Task SaveAnswersAsync(IEnumerable<AnswerRow> rows)
    {
        // Only included rows with a non-blank label and value are sent.
        var snapshots = rows
            .Where(x => x.Include && !string.IsNullOrWhiteSpace(x.Label) && !string.IsNullOrWhiteSpace(x.Value))
            .Select(CloneAnswer)
            .ToArray();
        var answers = snapshots.Select(x =>
        {
            // For choice questions, the option label is sent as the answer. For example, Value "1"
            // with an option {Label "Yes", Value "1"} sends "Yes"; free text with no matching
            // option is sent as typed.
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
        // An empty selection fails here, before the gate or any network call.
        if (answers.Length == 0) throw new InvalidOperationException("Enter at least one answer before saving.");
        // The owner is captured before waiting on the gate, so an account switch during the wait
        // is detectable.
        var owner = cloud.UserId;
        // The gate lets only one answer save run at a time.
        await answerSaveGate.WaitAsync();
        JsonNode? result;
        try
        {
            // If the user signed out or switched accounts while waiting, the save is cancelled
            // instead of sent under another identity.
            if (!cloud.SignedIn || owner != cloud.UserId) throw new OperationCanceledException();
            result = await cloud.CallAsync("v1/context/answers/save", new { answers = answers, header = System.Array.Empty<object>() });
            // The server has already persisted the authenticated reusable answers, so merge only into
            // the account that created them and let the normal workspace switch reconcile the local view.
            if (owner != cloud.UserId) return;
            // A "saved" of 0 means the server stored nothing. A missing or non-numeric "saved"
            // value falls through to the merge.
            var refused = result?["saved"];
            if (refused is not null && int.TryParse(refused.ToString(), out var saved) && saved == 0)
                throw new InvalidOperationException("This answer cannot be stored in reusable Context. Keep passwords in sign-in settings and complete verification or attestations on the employer page.");
            // When the response includes the stored context, only rows whose question and
            // displayed answer appear there are merged locally. Without it, every sent row is
            // merged.
            var stored = result?["context"]?["answers"] as JsonArray;
            var savedRows = stored is not null
                ? snapshots.Where(row => stored.Any(node =>
                    node?["question"]?.GetValue<string>() == row.Label
                    && node?["answer"]?.GetValue<string>() == (row.Options.FirstOrDefault(o => o.Value == row.Value)?.Label ?? row.Value)))
                : snapshots;
            MergeSavedAnswers(savedRows);
        }
        finally { answerSaveGate.Release(); }
        // The count reports answers sent, which may exceed the rows actually merged.
        StatusText.Text = $"Saved {answers.Length} reviewed answers.";
    }
private async void SavePlan_Click(object sender,RoutedEventArgs e)=>await RunAsync("Saving reviewed answers…",()=>SaveAnswersAsync(Plan));
internal static Uri WebUri(string value) { if (!Uri.TryCreate(value.Trim(),UriKind.Absolute,out var uri) || uri.Scheme is not ("https" or "http") || uri.UserInfo.Length > 0) throw new InvalidOperationException("Enter a full https:// job or application URL."); return uri; }
internal static bool ManualOnly(Uri uri) => new[]{"indeed.com","dice.com"}.Any(h=>uri.Host.Equals(h,StringComparison.OrdinalIgnoreCase)||uri.Host.EndsWith("."+h,StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// When no tab or browser exists, the initialization task is cached, so concurrent callers
    /// await the same task instead of creating several first tabs.
    /// </summary>
    internal Task EnsureBrowserAsync() => activeTab is null || browser is null
        ? browserInitialization ??= InitializeBrowserAsync() : Task.CompletedTask;

    private async Task InitializeBrowserAsync()
    {
        try { await CreateBrowserTabAsync(null, null, true, switchTo: true); }
        catch (WebView2RuntimeNotFoundException)
        {
            // Clearing the cached task lets a later call retry after the runtime is installed.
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
        // Navigating while Auto Apply runs stops it and throws, so the requested page is not
        // opened.
        if (autoApplyCancellation is not null)
        {
            StopAutoApply();
            throw new InvalidOperationException("Auto Apply stopped. The saved applications remain in Review.");
        }
        var uri = WebUri(url);
        ShowBrowser();
        await EnsureBrowserAsync();
        // The null-forgiving operator relies on EnsureBrowserAsync having produced a browser.
        browser!.CoreWebView2.Navigate(uri.AbsoluteUri);
        BrowserAddress.Text = uri.AbsoluteUri;
    }
private async void FindJobs_Click(object sender, RoutedEventArgs e) => await RunAsync("Opening job search…", () => NavigateAsync("https://www.linkedin.com/jobs/"));
private void ShowBrowser() { BrowserPanel.Visibility=Visibility.Visible;CompaniesPanel.Visibility=Visibility.Collapsed; ApplicationsNav.Style=(Style)FindResource("SelectedNavigationButton"); LinkedInNav.Style=CompaniesNav.Style=(Style)FindResource("NavigationButton"); }
private void Applications_Click(object sender, RoutedEventArgs e)=>ShowBrowser();
/// <summary>
/// An existing tab whose source passes IsLinkedIn is reused; a new tab is created only when none
/// exists. The navigation highlight is switched after the selection refresh.
/// </summary>
private async void LinkedIn_Click(object sender, RoutedEventArgs e) => await RunAsync("Opening LinkedIn…", async () => { ShowBrowser();var tab=BrowserTabItems.FirstOrDefault(tab=>tab.View.Source is {} source&&IsLinkedIn(source));if(tab is not null)SelectBrowserTab(tab);else await CreateBrowserTabAsync(new Uri("https://www.linkedin.com/jobs/"),null,true,true);await RefreshLinkedInSelectionAsync();ApplicationsNav.Style=(Style)FindResource("NavigationButton"); LinkedInNav.Style=(Style)FindResource("SelectedNavigationButton"); });
/// <summary>
/// Companies load only on the first visit, while allCompanies is empty.
/// </summary>
private async void Companies_Click(object sender,RoutedEventArgs e) { BrowserPanel.Visibility=Visibility.Collapsed;CompaniesPanel.Visibility=Visibility.Visible; ApplicationsNav.Style=LinkedInNav.Style=(Style)FindResource("NavigationButton"); CompaniesNav.Style=(Style)FindResource("SelectedNavigationButton"); if(allCompanies.Count==0)await RunAsync("Loading company atlas…",LoadCompaniesAsync); }
/// <summary>
/// Reserves 270 pixels and clamps the result. A height of 600 gives 330, a height of 400 gives 130,
/// which is raised to 225, and a height of 800 gives 530, which is capped at 425.
/// </summary>
private void QueueSidebar_SizeChanged(object sender, SizeChangedEventArgs e) { if(QueueControls!=null&&e.HeightChanged)QueueControls.MaxHeight=Math.Clamp(e.NewSize.Height-270,225,425); }
private void WorkspaceMenu_Click(object sender,RoutedEventArgs e) { SettingsMenuButton.ContextMenu.PlacementTarget = SettingsMenuButton; SettingsMenuButton.ContextMenu.IsOpen = true; }
private async void Profile_Click(object sender,RoutedEventArgs e)=>await RunAsync("Editing your profile…",async()=>{ ProfileTab.IsSelected=true;await SaveProfileAsync();});
private async void OpenGmail_Click(object sender, RoutedEventArgs e) => await RunAsync("Opening Gmail…", () => NavigateAsync("https://mail.google.com/mail/u/0/#inbox"));
private void Forward_Click(object sender, RoutedEventArgs e) { StopAutoApply(); if (browser?.CanGoForward == true) browser.GoForward(); }
/// <summary>
/// While a page is loading, the same button stops the load instead of reloading.
/// </summary>
private void Reload_Click(object sender, RoutedEventArgs e) { StopAutoApply(); if(browserLoading){browser?.CoreWebView2?.Stop();return;} browser?.Reload(); }
private void BrowserAddress_Changed(object sender,System.Windows.Controls.TextChangedEventArgs e){if(BrowserAddressIcon!=null)BrowserAddressIcon.Text=BrowserAddress.Text.StartsWith("https://",StringComparison.OrdinalIgnoreCase)?"\uE72E":"\uE774";}
/// <summary>
/// The reload button switches to its stop state only when a tab exists and a load is in progress.
/// </summary>
private void UpdateBrowserToolbar(){var active=activeTab?.View;BrowserBackButton.IsEnabled=active?.CanGoBack==true;BrowserForwardButton.IsEnabled=active?.CanGoForward==true;BrowserReloadButton.IsEnabled=active?.CoreWebView2!=null;bool stop=active!=null&&browserLoading;BrowserReloadButton.Content=stop?"×":"↻";AutomationProperties.SetName(BrowserReloadButton,stop?"Stop loading":"Reload page");BrowserLoadingIcon.Visibility=stop?Visibility.Visible:Visibility.Collapsed;}
/// <summary>
/// Index 0 is a placeholder. Resetting to 0 lets the same site be picked again, and an unlisted
/// index maps to an empty target, which is skipped.
/// </summary>
private async void Site_Changed(object sender, SelectionChangedEventArgs e) { if (SiteMenu==null || !cloud.SignedIn || SiteMenu.SelectedIndex < 1) return; var target=SiteMenu.SelectedIndex switch{ 1=>"https://www.linkedin.com/jobs/",2=>"https://www.greenhouse.com/",3=>"https://jobs.ashbyhq.com/",4=>"https://www.myworkday.com/",5=>"https://jobs.lever.co/",6=>"https://www.indeed.com/",7=>"https://www.dice.com/dashboard/login",_=>""};SiteMenu.SelectedIndex=0; if (target.Length>0) await RunAsync("Opening job site…",()=>NavigateAsync(target)); }

    private void ScoreJobs(IEnumerable<JobRow> rows)
    {
        // The matcher is built once per call from the current résumé source and then reused for
        // every row.
        var matcher = KeywordMatcher.CreateResumeMatcher(resumeSource);
        // The full description is preferred over the short description, falling back to an empty
        // string when both are missing.
        foreach (var row in rows) (row.MatchScore, row.MatchedSkills) = matcher(
            row.Title, row.Data["full_description"]?.ToString() ?? row.Data["description"]?.ToString() ?? "");
    }
}
