/*
 * Runs the workspace side of the main window: an embedded LinkedIn flow that watches the session,
 * fills the sign-in form and turns an Easy Apply search into job rows and Auto Apply queue
 * entries; the Context editor for profile facts and saved answers, checked against a saved
 * baseline; per-account search preferences kept in local files; and job selection, adding and
 * clearing. Most actions go through RunAsync, which sets the shared busy flag, skips any action
 * started while it is set and shows failures as status text. allJobs is the full job list, and
 * Jobs is the visible list that ApplyFilters rebuilds from it. Code that awaits the cloud compares
 * cloud.UserId before and after, so results from a previous account are not applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace Evrovia.Windows;
public partial class MainWindow : Window
{
/// <summary>
/// An Id that does not parse as an absolute URI is never treated as a LinkedIn job, whatever its
/// content.
/// </summary>
private static bool IsLinkedInJob(JobRow job) => Uri.TryCreate(job.Id, UriKind.Absolute, out var uri) && IsLinkedIn(uri);
/// <summary>
/// Polls the LinkedIn session every two seconds, but a tick does nothing while a RunAsync action or
/// Auto Apply is running, so the poll does not drive the browser at the same time as they do.
/// </summary>
private void InitializeLinkedInWorkspace() { linkedInTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) }; linkedInTimer.Tick += async (_, _) => { if (!busy && autoApplyCancellation is null) await RefreshLinkedInSessionAsync(); }; linkedInTimer.Start(); }
/// <summary>
/// Resets the LinkedIn panel for the next account: the selection and sign-in flag are dropped, both
/// credential boxes are emptied, and role and location go back to "Backend Engineer" and "Remote".
/// </summary>
private void ClearLinkedInWorkspace() { linkedInSelection = null; linkedInSignedIn = false; LinkedInPasswordInput.Clear(); LinkedInEmailInput.Clear(); LinkedInSessionPanel.Visibility = Visibility.Collapsed; LinkedInRoleInput.Text = "Backend Engineer"; LinkedInLocationInput.Text = "Remote"; }
private async void CheckLinkedInSession_Click(object sender, RoutedEventArgs e) => await RunAsync("Checking LinkedIn session…", RefreshLinkedInSessionAsync);
/// <summary>
/// Fills the sign-in form in the browser with the typed email and password, submits it, then polls
/// for up to 30 seconds until the session reports a signed-in user.
/// </summary>
private async void LinkedInSignIn_Click(object sender, RoutedEventArgs e)
{
    var email = LinkedInEmailInput.Text.Trim();
    // The password is copied out and the box is cleared before anything is awaited, so the box is
    // empty whether the sign-in later succeeds, fails or never runs.
    var secret = LinkedInPasswordInput.Password;
    LinkedInPasswordInput.Clear();
    await RunAsync("Signing into LinkedIn…", async () =>
    {
        // The check runs inside RunAsync so its message shows as status text. The active tab must
        // already be on a LinkedIn address and both fields must be non-empty.
        if (activeTab?.View.Source is not { } currentUri || !IsLinkedIn(currentUri) || email.Length == 0 || secret.Length == 0)
            throw new InvalidOperationException("Open the LinkedIn sign-in form and enter your email and password.");
        // JSON serialization escapes quotes and backslashes, so the credentials can be spliced
        // into the script as a literal object and never as code.
        var credentials = JsonSerializer.Serialize(new { email, password = secret });
        secret = "";
        // The script refuses any host other than linkedin.com or one of its subdomains. It also
        // needs exactly one visible password field, one visible email field and one visible submit
        // button labelled "Sign in"; a verification step or an altered form throws instead. Values
        // are set through the native input setter, and input and change events are raised, so the
        // page's own scripts see the text. After that the button is clicked.
        var script = "(() => { const value=" + credentials + "; if(!/(^|\\.)linkedin\\.com$/.test(location.hostname))throw Error('The sign-in site changed.'); const visible=e=>e.getClientRects().length>0; const passwords=[...document.querySelectorAll('input[type=password]')].filter(visible); const emails=[...document.querySelectorAll('input[type=email],input[autocomplete=username],input[name=session_key]')].filter(visible); const buttons=[...document.querySelectorAll('button[type=submit],input[type=submit]')].filter(e=>visible(e)&&/^sign in$/i.test((e.innerText||e.value||'').trim())); if(passwords.length!==1||emails.length!==1||buttons.length!==1)throw Error('Complete the LinkedIn sign-in or verification directly in the browser.'); const set=Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set; for(const [element,text] of [[emails[0],value.email],[passwords[0],value.password]]){set.call(element,text);element.dispatchEvent(new Event('input',{bubbles:true}));element.dispatchEvent(new Event('change',{bubbles:true}));} buttons[0].click();return true;})()";
        // A script that throws comes back as "null": the page could not be filled.
        if (await browser.ExecuteScriptAsync(script) != "true") throw new InvalidOperationException("Complete the LinkedIn sign-in or verification directly in the browser.");
        // Each pass waits 400 ms before checking, giving the page time to react to the submit, and
        // the loop ends early once RefreshLinkedInSessionAsync sets linkedInSignedIn.
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed < TimeSpan.FromSeconds(30))
        {
            await Task.Delay(400);
            await RefreshLinkedInSessionAsync();
            if (linkedInSignedIn) break;
        }
        if (!linkedInSignedIn) throw new InvalidOperationException("LinkedIn needs your attention. Check sign-in or complete verification in the browser.");
    });
    // The lambda shares this captured variable, so clearing it here also covers the case where
    // RunAsync returned at once because another action was busy and the lambda never ran.
    secret = "";
}
/// <summary>
/// Opens a LinkedIn Easy Apply search for the typed role and location and reads the listed jobs
/// from the page. It replaces the visible list with those jobs, captures the first job's full
/// description and queues the new LinkedIn rows for Auto Apply.
/// </summary>
private async void SearchLinkedInAndStart_Click(object sender, RoutedEventArgs e)
{
    await RunAsync("Searching LinkedIn Easy Apply jobs…", async () =>
    {
        var role = LinkedInRoleInput.Text.Trim();
        var location = LinkedInLocationInput.Text.Trim();
        if (role.Length == 0 || location.Length == 0) throw new InvalidOperationException("Enter a role and location.");
        // Easy Apply postings of the last three days for the role and location.
        await NavigateAsync("https://www.linkedin.com/jobs/search/?f_AL=true&f_TPR=r259200&keywords=" + Uri.EscapeDataString(role) + "&location=" + Uri.EscapeDataString(location));
        // Up to six reads of the page, 1.5 s apart after the first, so results that render late
        // are still picked up; the loop stops at the first read that returns any job. A reply
        // without a "jobs" array counts as empty.
        JsonNode[] found = [];
        for (var attempt = 0; attempt < 6 && found.Length == 0; attempt++)
        {
            if (attempt > 0) await Task.Delay(1500);
            found = JsonNode.Parse(await browser.ExecuteScriptAsync(Script("linkedin-latest")))!["jobs"]?.AsArray().OfType<JsonNode>().ToArray() ?? [];
        }
        // Jobs is cleared only after results arrive, so a search that finds nothing leaves the
        // current list untouched.
        if (found.Length == 0) throw new InvalidOperationException("No current Easy Apply jobs were found. Sign in, wait for LinkedIn to load, then try again.");
        Jobs.Clear();
        // Rows are deduplicated by URL. A row without a URL gets a fresh Guid key, so such rows
        // are never merged with each other. ApplyFilters rebuilds Jobs from allJobs, so a new id
        // joins allJobs and a known id reuses its row.
        foreach (var item in found.DistinctBy(row => row["url"]?.GetValue<string>() ?? Guid.NewGuid().ToString()))
        {
            // The row gets a deep clone, so it holds no nodes of the parsed script result.
            var row = new JobRow { Data = item.DeepClone().AsObject() };
            // When a row with the same Id is already known, that row is kept with its own data and
            // state, and the freshly read fields are dropped.
            if (allJobs.FirstOrDefault(job => job.Id == row.Id) is { } known) row = known; else allJobs.Add(row);
            Jobs.Add(row);
        }
        // Jobs[0] exists because found was non-empty. It is read before ApplyFilters rebuilds
        // Jobs, so the first search result is still what gets captured.
        var first = Jobs[0];
        ScoreJobs(Jobs.ToArray());
        JobsGrid.SelectedIndex = 0;
        ApplyFilters();
        // The description is captured without cancellation, from the active tab, for the first
        // result only.
        await CaptureLinkedInPostingAsync(first, activeTab!, cloud.UserId, CancellationToken.None);
        await SyncLinkedInQueueAsync(cloud.UserId);
    });
}
/// <summary>
/// Starts Auto Apply only when no action and no Auto Apply run is in progress;
/// SyncLinkedInQueueAsync has already filled the queue.
/// </summary>
private void UseLinkedInQueue_Click(object sender, RoutedEventArgs e)
{
    if (busy || autoApplyCancellation is not null) return;
    AutoApply_Click(sender, e);
}
/// <summary>
/// Returns at once for a job that is not on LinkedIn or already has a description of 100 or more
/// characters. Otherwise it reads the tab every 350 ms for up to 30 seconds. It accepts a reading
/// only when the page reports this job's URL with a description of at least 100 characters, so a
/// page still showing another job is never copied.
/// </summary>
private async Task CaptureLinkedInPostingAsync(JobRow job, ApplicationTab tab, string owner, CancellationToken token)
{
    if (!IsLinkedInJob(job) || (job.Data["full_description"]?.ToString().Length ?? 0) >= 100) return;
    var timer = Stopwatch.StartNew();
    while (timer.Elapsed < TimeSpan.FromSeconds(30))
    {
        // Checked on every pass with the owner and token, before the page is read again.
        CheckAutoApply(owner, token);
        var node = JsonNode.Parse(await tab.View.ExecuteScriptAsync(Script("capture-job")));
        if (node?["url"]?.ToString() == job.Id && (node["full_description"]?.ToString().Length ?? 0) >= 100)
        {
            // Only these keys are copied, and only when the page returned them; a key missing from
            // the reading keeps its old value in job.Data.
            foreach (var key in new[] { "title", "company", "full_description", "target_url", "application_url", "site", "location" })
                if (node[key] is not null) job.Data[key] = node[key]!.DeepClone();
            return;
        }
        await Task.Delay(350, token);
    }
    // Reached after 30 seconds without a matching full reading.
    throw new InvalidOperationException("LinkedIn did not expose the selected role’s complete description. Check sign-in and this job in Review.");
}
private Task SyncLinkedInQueueAsync(string owner)
{
    // A search that outlived its account queues nothing for the next one.
    if (owner != cloud.UserId) return Task.CompletedTask;
    // The LinkedIn rows the search left in allJobs join the Auto Apply queue, except those already
    // queued, applied or in Review, the same rows the queue toggle would refuse.
    var reviewed = Reviews.Select(review => AutoApplyPolicy.Destination(review.JobUrl)).ToHashSet();
    // Runs synchronously and returns a completed task. Rows are tested one by one against the
    // applied, queueable, Review and already-queued rules, and the message reports how many were
    // added.
    var added = 0;
    foreach (var job in allJobs.Where(IsLinkedInJob).ToArray())
    {
        // Review entries and jobs are compared through AutoApplyPolicy.Destination, so a Review
        // entry and a job that resolve to the same destination count as one.
        if (AlreadyApplied(job) || !CanQueueForAutoApply(job) || reviewed.Contains(AutoApplyPolicy.Destination(job.Url)) || queuedAutoApply.Any(queued => SameApplication(queued, job))) continue;
        AddJobToAutoApply(job);
        added++;
    }
    AutoApplyMessage.Text = added == 0 ? "No new LinkedIn jobs to queue." : $"Queued {added} LinkedIn jobs. Choose Use LinkedIn queue to start Auto Apply.";
    return Task.CompletedTask;
}
internal string? PublicCompaniesUrl { get; set; }
internal Func<string, CancellationToken, Task<bool>>? AvailabilityCheck { get; set; }
/// <summary>
/// AvailabilityCheck, when set, replaces availability.IsClosedAsync for every closed-posting check
/// in this window.
/// </summary>
Task<bool> IsJobClosedAsync(string url, CancellationToken token = default) => AvailabilityCheck is null ? availability.IsClosedAsync(url, token) : AvailabilityCheck(url, token);
internal BatchObservableCollection<JobRow> Jobs { get; } = [];
internal ObservableCollection<ProfileRow> Profile { get; } = [];
internal ObservableCollection<AnswerRow> Answers { get; } = [];
internal ObservableCollection<AnswerRow> Plan { get; } = [];
internal ObservableCollection<CompanyRow> Companies { get; } = [];
internal WebView2 TestBrowser => browser;
/// <summary>
/// While the active tab shows a LinkedIn page and a LinkedIn selection exists, that selection wins
/// over the grid. With neither a selection nor a grid row, the getter throws, and RunAsync shows
/// its message.
/// </summary>
JobRow Selected => activeTab?.View.Source is { } currentUri && IsLinkedIn(currentUri) && linkedInSelection is { } selected
    ? selected
    : JobsGrid.SelectedItem as JobRow ?? throw new InvalidOperationException("Select an application first.");
void RefreshAppliedToday()
{
    var today = DateTime.Today;
    // Counts across allJobs, including rows hidden by filters. A job counts when its state is
    // "applied" and its applied_at parses and falls on today's local calendar date after
    // conversion to local time. A missing or unparseable timestamp is not counted.
    var count = allJobs.Count(job => job.State == "applied" && DateTimeOffset.TryParse(job.Data["applied_at"]?.ToString(), out var appliedAt) && appliedAt.LocalDateTime.Date == today);
    AppliedTodayCount.Text = $"Applied today {count:N0}";
}
public MainWindow() : this(new CloudClient(), initialize: true) { }
/// <summary>
/// Does nothing if another action holds busy. Otherwise it shows the message, disables the auth
/// panel and the add-job launcher, and runs the work. Failures never escape: a 401 with a local
/// workspace owner asks for sign-in again. A TaskCanceledException or HttpRequestException gets a
/// fixed message, and any other error shows its own message in the status bar, in the auth panel
/// when visible and through showError.
/// </summary>
async Task RunAsync(string message, Func<Task> work, bool showWindowProgress = true, Action<string>? showError = null)
{
    if (busy) return;
    busy = true; if (showWindowProgress) Progress.Visibility = Visibility.Visible;
    AuthError.Text = ""; StatusText.Text = message; UpdateFormActions(); AuthPanel.IsEnabled = AddJobLaunch.IsEnabled = false;
    try { await work(); }
    catch (Exception error) { if (error is ApiException { Status: HttpStatusCode.Unauthorized } && localWorkspaceOwner.Length > 0) RequestReauthentication(); var displayed = error is TaskCanceledException ? "The request timed out. Check your connection and try again." : error is HttpRequestException ? "Could not connect to Evrovia. Check your internet connection and try again." : error.Message; StatusText.Text = displayed; if (AuthPanel.Visibility == Visibility.Visible) AuthError.Text = displayed; showError?.Invoke(displayed); }
    finally { busy = false; Progress.Visibility = Visibility.Collapsed; AuthPanel.IsEnabled = AddJobLaunch.IsEnabled = true; UpdateFormActions(); }
}

/// <summary>
/// Follows next_cursor page by page until a page has no cursor, skipping null entries. A cursor
/// that repeats throws, so a server that loops its pages cannot keep this running forever.
/// </summary>
async Task<List<JobRow>> LoadSavedJobsAsync()
{
    var jobs = new List<JobRow>();
    var seenCursors = new HashSet<string>(StringComparer.Ordinal);
    var path = "v1/bootstrap/jobs";
    while (true)
    {
        var result = await cloud.CallAsync(path);
        foreach (var job in result["jobs"]!.AsArray()) if (job is not null) jobs.Add(new JobRow { Data = job.DeepClone() });
        var next = result["next_cursor"]?.GetValue<string>();
        if (string.IsNullOrEmpty(next)) return jobs;
        if (!seenCursors.Add(next)) throw new InvalidDataException("The service returned a repeated job page. Try again.");
        path = "v1/bootstrap/jobs?after=" + Uri.EscapeDataString(next);
    }
}

/// <summary>
/// When the grids hold unsaved edits, nothing is loaded, not even the résumé status, so typed work
/// is never overwritten. Profile field keys must be unique, because ToDictionary throws on a
/// repeated key.
/// </summary>
void LoadContext(JsonNode onboarding)
{
    if (ContextHasEdits()) { ContextEditStatus.Text = "Your unsaved Context edits were kept. Save or cancel them before refreshing."; return; }
    var context = onboarding["context"]!; var values = context["profile_fields"]!.AsArray().Where(x => x is not null).ToDictionary(x => x!["key"]!.ToString(), x => x!["value"]?.ToString() ?? "");
    Profile.Clear();
    foreach (var (key, label) in ProfileFields)
        Profile.Add(new ProfileRow { Key = key, Label = label, Value = values.GetValueOrDefault(key, key == "tailoring.page_growth_percent" ? "0" : ""), Kind = context["profile_fields"]!.AsArray().FirstOrDefault(row => row?["key"]?.ToString() == key)?["kind"]?.ToString() ?? "text" });
    // Server fields that ProfileFields does not list are added afterwards, in server order, with
    // the key as label when none is sent.
    foreach (var custom in context["profile_fields"]!.AsArray().Where(field => field?["key"] is not null)) { var key = custom!["key"]!.ToString(); if (Profile.All(row => row.Key != key)) Profile.Add(new ProfileRow { Key = key, Label = custom["label"]?.ToString() ?? key, Value = custom["value"]?.ToString() ?? "", Kind = custom["kind"]?.ToString() ?? "text" }); }
    Answers.Clear();
    // Entries that are not JSON objects are skipped.
    foreach (var answer in context["answers"]!.AsArray().OfType<JsonObject>()) Answers.Add(ContextAnswerRow(answer));
    var resumeReady = context["resume_ready"]?.GetValue<bool>() ?? false; var overleafReady = onboarding["resume_source_ready"]?.GetValue<bool>() ?? false;
    ResumeStatus.Text = $"Base résumé: {(resumeReady ? "uploaded" : "needed")}  ·  Overleaf format: {(overleafReady ? "ready" : "upload a readable PDF")}";
    // Taken after the grids are filled, so a fresh load never counts as an edit.
    RememberContextBaseline();
    UpdateContextMetrics();
}
async void RefreshContext_Click(object sender, RoutedEventArgs e) => await RunAsync("Refreshing Context…", async () => LoadContext(await cloud.CallAsync("v1/onboarding")));
/// <summary>
/// The Context header counts the filled profile facts, the saved answers and the jobs with a
/// tailored résumé (the flag the queue's résumé filter reads).
/// </summary>
void UpdateContextMetrics()
{
    // Picks the singular only for exactly one, so 0 gives "0 saved answers", 1 gives "1 saved
    // answer" and 1234 gives "1,234 saved answers" under the N0 format.
    static string Count(int count, string one, string many) => $"{count:N0} {(count == 1 ? one : many)}";
    ContextProfileCount.Text = Count(Profile.Count(row => !string.IsNullOrWhiteSpace(row.Value)), "profile fact", "profile facts");
    ContextAnswerCount.Text = Count(Answers.Count(row => !string.IsNullOrWhiteSpace(row.Label)), "saved answer", "saved answers");
    // A JSON true and the string "true" both read as "true" here; any other value does not count.
    ContextResumeCount.Text = Count(allJobs.Count(job => job.Data["resume_is_tailored"]?.ToString() == "true"), "tailored résumé", "tailored résumés");
}
/// <summary>
/// The profile and answer grids are editable only between Edit and Save or Cancel.
/// </summary>
void SetContextEditing(bool editing)
{
    ProfileGrid.IsReadOnly = AnswersGrid.IsReadOnly = !editing;
    ContextEditActions.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
    ContextEditButton.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
}
void EditContext_Click(object sender, RoutedEventArgs e) { SetContextEditing(true); ContextProfileSection.IsExpanded = true; ContextEditStatus.Text = "Edit your profile and saved answers, then choose Save."; }
async void SaveContextChanges_Click(object sender, RoutedEventArgs e) => await RunAsync("Saving Context…", async () =>
{
    // ContextHasEdits commits the grids' pending edits first, so the rows below hold what was typed.
    if (!ContextHasEdits()) { SetContextEditing(false); ContextEditStatus.Text = "No Context changes to save."; return; }
    // The whole profile is saved when any value differs from the baseline. A row with no baseline
    // entry compares against null, so it always counts as changed.
    if (Profile.Any(row => savedProfile.FirstOrDefault(saved => saved.Key == row.Key)?.Value != row.Value)) await SaveProfileAsync();
    // Only answers with both a question and a value are sent, and only those that are new under
    // ContextAnswerKey or whose value changed.
    var answers = Answers.Where(row => !string.IsNullOrWhiteSpace(row.Label) && !string.IsNullOrWhiteSpace(row.Value) && (!savedAnswers.TryGetValue(ContextAnswerKey(row), out var saved) || saved.Value != row.Value)).ToArray();
    if (answers.Length > 0) await SaveAnswersAsync(answers);
    // The saves move the baseline, so what still differs was not saved: a blank answer or one
    // Context can't reuse. Editing stays open for it.
    if (ContextHasEdits()) { ContextEditStatus.Text = "Blank answers and answers Context can't reuse were not saved. Change them or choose Cancel."; return; }
    SetContextEditing(false);
    ContextEditStatus.Text = "Context saved.";
    RecordTourEvent("contextSaved");
}, true, message => ContextEditStatus.Text = message);
void CancelContextChanges_Click(object sender, RoutedEventArgs e)
{
    if (busy) return;
    // A row still being edited is dropped first; the collections can't be rebuilt under it.
    ProfileGrid.CancelEdit(DataGridEditingUnit.Row); AnswersGrid.CancelEdit(DataGridEditingUnit.Row);
    // The grids are rebuilt from clones of the baseline, so later edits in the grid cannot change
    // the saved copies.
    Profile.Clear(); foreach (var row in savedProfile) Profile.Add(CloneProfile(row));
    Answers.Clear(); foreach (var row in savedAnswers.Values) Answers.Add(CloneAnswer(row));
    SetContextEditing(false);
    ContextEditStatus.Text = "Your Context edits were discarded.";
    UpdateContextMetrics();
}
/// <summary>
/// Answers the server saved become the Context baseline and show in the Answers grid: the row with
/// the same key takes the saved value, and a new question is added.
/// </summary>
void MergeSavedAnswers(IEnumerable<AnswerRow> rows)
{
    foreach (var row in rows)
    {
        var key = ContextAnswerKey(row);
        savedAnswers[key] = CloneAnswer(row);
        // The grid lookup ignores case, so a saved "Notice period?" updates a shown "notice
        // period?" in place instead of adding a second row.
        if (Answers.FirstOrDefault(answer => ContextAnswerKey(answer).Equals(key, StringComparison.OrdinalIgnoreCase)) is { } shown) shown.Value = row.Value;
        else Answers.Add(CloneAnswer(row));
    }
    UpdateContextMetrics();
}
async void AddContextAnswer_Click(object sender, RoutedEventArgs e)
{
    // Both boxes are trimmed, so text made only of spaces counts as empty.
    var row = new AnswerRow { Label = ContextQuestionInput.Text.Trim(), Value = ContextAnswerInput.Text.Trim() };
    if (row.Label.Length == 0 || row.Value.Length == 0) { ContextQuickAddStatus.Text = "Enter a question and your answer."; return; }
    // SaveAnswersAsync skips such a question without a word, so it is refused here.
    if (!CanSaveReviewedAnswer(row)) { ContextQuickAddStatus.Text = "This question can't be stored in reusable Context. Keep passwords in sign-in settings and complete verification or attestations on the employer page."; return; }
    await RunAsync("Saving to Context…", async () =>
    {
        await SaveAnswersAsync([row]);
        ContextQuestionInput.Clear(); ContextAnswerInput.Clear();
        ContextQuickAddStatus.Text = "Saved to Context.";
        RecordTourEvent("contextSaved");
    }, true, message => ContextQuickAddStatus.Text = message);
}
void PasteContext_Click(object sender, RoutedEventArgs e)
{
    string text;
    // Another app can hold the clipboard open for a moment.
    try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
    catch (System.Runtime.InteropServices.ExternalException) { ContextQuickAddStatus.Text = "The clipboard is in use. Try Paste again."; return; }
    if (string.IsNullOrWhiteSpace(text)) { ContextQuickAddStatus.Text = "Copy a question and its answer, then choose Paste."; return; }
    ImportContextText(text, "Clipboard text");
}
/// <summary>
/// Fills the quick-add boxes for review: the lines up to the first one ending in "?" are the
/// question (the first line when none does), and the lines after it are the answer.
/// </summary>
void ImportContextText(string text, string source)
{
    var lines = text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
    if (lines.Length == 0) { ContextQuickAddStatus.Text = source + " has no question to import."; return; }
    var end = Math.Max(0, Array.FindIndex(lines, line => line.EndsWith('?')));
    ContextQuestionInput.Text = string.Join(" ", lines[..(end + 1)]);
    ContextAnswerInput.Text = string.Join("\n", lines[(end + 1)..]);
    ContextQuickAddStatus.Text = source + " imported. Check the question and answer, then choose Add answer.";
}
void ContextSearch_Changed(object sender, TextChangedEventArgs e)
{
    // A view can't refresh while a row is being edited, so the edit is committed first.
    AnswersGrid.CommitEdit(); AnswersGrid.CommitEdit();
    // Refreshing the default view re-applies its filter and sort to Answers.
    System.Windows.Data.CollectionViewSource.GetDefaultView(Answers).Refresh();
}
/// <summary>
/// Forgets this account's Context session: the baseline, quick-add text, queued answer edits (kept
/// on disk by PersistAnswerEdits first) and the Workday settings.
/// </summary>
void ClearContextSession()
{
    answerSaveTimer?.Stop();
    // Queued answer edits and their owner are dropped, so a pending save cannot run for the next
    // account.
    pendingAnswerEdits.Clear();
    answerEditOwner = "";
    // A screenshot still being read is dropped.
    contextImportRevision++;
    savedProfile = [];
    savedAnswers.Clear();
    contextBaselineReady = false;
    SetContextEditing(false);
    ContextQuestionInput.Clear(); ContextAnswerInput.Clear(); ContextSearchInput.Clear();
    ContextQuickAddStatus.Text = ContextEditStatus.Text = AnswerSaveStatus.Text = ResumeStatus.Text = "";
    RetryAnswerSaveButton.Visibility = Visibility.Collapsed;
    ReadContextImageButton.IsEnabled = AddContextAnswerButton.IsEnabled = true;
    workdaySettingsOwner = "";
    WorkdayPasswordSettings.ClearSecret();
    WorkdaySites.ItemsSource = null;
}
/// <summary>
/// Each account gets its own file, named by the first 24 hex characters (12 bytes) of the SHA-256
/// hash of the user id, so the id itself never appears in the path.
/// </summary>
string TargetRolesPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evrovia", "Search", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(cloud.UserId))).Substring(0, 24) + ".txt");
/// <summary>
/// Path.ChangeExtension turns "X.txt" into "X.skills.txt" and "X.filters.json", so the three files
/// sit side by side.
/// </summary>
string SkillKeywordsPath => Path.ChangeExtension(TargetRolesPath, ".skills.txt");
string CatalogPreferencesPath => Path.ChangeExtension(TargetRolesPath, ".filters.json");
/// <summary>
/// Loads only once per account, so a second call for the same user keeps the values in memory.
/// Roles fall back to the profile's current job title when the file is missing or unreadable. A
/// missing, unreadable or malformed filter file leaves empty location and companies and the first
/// item of each filter.
/// </summary>
void LoadTargetRoles()
{
    if (targetRolesOwner == cloud.UserId) return;
    targetRolesOwner = cloud.UserId;
    try { SearchRolesText = File.Exists(TargetRolesPath) ? File.ReadAllText(TargetRolesPath) : Profile.FirstOrDefault(p => p.Key == "experience.current_title")?.Value ?? ""; }
    catch (IOException) { SearchRolesText = Profile.FirstOrDefault(p => p.Key == "experience.current_title")?.Value ?? ""; }
    try {SearchSkillsText=File.Exists(SkillKeywordsPath)?File.ReadAllText(SkillKeywordsPath):"";}catch(IOException){SearchSkillsText="";}
    searchLocationText=searchCompaniesText=string.Empty;
    var postedIndex=0;var workplaceIndex=0;
    try { if(File.Exists(CatalogPreferencesPath)) { var saved=JsonNode.Parse(File.ReadAllText(CatalogPreferencesPath));searchLocationText=saved?["location"]?.ToString()??"";searchCompaniesText=saved?["companies"]?.ToString()??"";postedIndex=ReadFilterIndex(saved?["posted_index"],PostedFilter.Items.Count);workplaceIndex=ReadFilterIndex(saved?["workplace_index"],WorkModeFilter.Items.Count); } } catch (Exception error) when (error is IOException or JsonException) { }
    // The paging state is reset, so the next search starts from offset zero for this account.
    PostedFilter.SelectedIndex=postedIndex;WorkModeFilter.SelectedIndex=workplaceIndex;lastSearchKey="";nextSearchOffset=0;DiscoveryMessage.Text="Set your search · see matches as they arrive";LatestJobsButton.Content="Start search";UpdateSearchSummary();
}
/// <summary>
/// Accepts only an integer inside the list's range; for example, 5 with four items, a negative
/// number or a missing value all give 0.
/// </summary>
static int ReadFilterIndex(JsonNode? value,int count)=>value is JsonValue number&&number.TryGetValue<int>(out var index)&&index>=0&&index<count?index:0;
void UpdateSearchSummary()
{
    // Returns without doing anything while either control is still null.
    if (SelectedRolesSummary is null || EditSearchButton is null) return;
    var roles = CatalogTerms(SearchRolesText);
    SelectedRolesSummary.Visibility = roles.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    // For example, two roles show as "2 selected roles · United States   ›".
    SelectedRolesSummary.Content = $"{roles.Length} selected {(roles.Length == 1 ? "role" : "roles")} · United States   ›";
    SearchDetailsText.Text = string.Join(" · ", roles) + "\nUnited States only · U.S. remote included" + (string.IsNullOrWhiteSpace(SearchSkillsText) ? "" : "\nSkills: " + SearchSkillsText.Trim());
    EditSearchButton.Content = roles.Length == 0 ? "Choose roles" : "Edit search";
}
void ShowSearchDetails_Click(object sender, RoutedEventArgs e) => SearchDetailsPopup.IsOpen = !SearchDetailsPopup.IsOpen;
void QueueFilters_Click(object sender, RoutedEventArgs e) { QueueFiltersPopup.IsOpen = !QueueFiltersPopup.IsOpen; if (QueueFiltersPopup.IsOpen) SearchInput.Focus(); }
void QueueFilters_KeyDown(object sender, KeyEventArgs e) { if (e.Key != Key.Escape) return; QueueFiltersPopup.IsOpen = false; QueueFilters.Focus(); e.Handled = true; }
/// <summary>
/// Writes all three files each time. Directory creation and file errors are not caught here, so
/// they reach the caller.
/// </summary>
void SaveTargetRoles() { UpdateSearchSummary(); Directory.CreateDirectory(Path.GetDirectoryName(TargetRolesPath)!); File.WriteAllText(TargetRolesPath, SearchRolesText.Trim()); File.WriteAllText(SkillKeywordsPath, SearchSkillsText.Trim()); File.WriteAllText(CatalogPreferencesPath, JsonSerializer.Serialize(new{location=searchLocationText,companies=searchCompaniesText,posted_index=PostedFilter.SelectedIndex,workplace_index=WorkModeFilter.SelectedIndex})); }
/// <summary>
/// The entries of a search field as KeywordMatcher.ParseRoles reads them, without its fallback:
/// split on line breaks, commas and semicolons, 2–100 characters, no repeats ignoring case, at
/// most 20. So the summary counts the roles a search sends.
/// </summary>
static string[] CatalogTerms(string text) => [.. System.Text.RegularExpressions.Regex.Split(text, @"[\r\n,;]+").Select(term => term.Trim()).Where(term => term.Length is >= 2 and <= 100).Distinct(StringComparer.OrdinalIgnoreCase).Take(20)];
void EditSearch_Click(object sender, RoutedEventArgs e)
{
    var dialog = new WorkspaceDialog(this, "Edit search", "Roles and skills guide every search. Put each on its own line or separate them with commas.");
    // Both fields are trimmed on save and written to the per-account files through
    // SaveTargetRoles.
    var roles = dialog.AddField("Roles", "search.roles", SearchRolesText, 96, 2100);
    var skills = dialog.AddField("Skills", "search.skills", SearchSkillsText, 72, 3000);
    dialog.AddPrimaryAction("Save search", "search.save", () =>
    {
        SearchRolesText = roles.Text.Trim();
        SearchSkillsText = skills.Text.Trim();
        SaveTargetRoles();
        dialog.Complete();
        return Task.CompletedTask;
    });
    dialog.ShowDialog();
}
async void Refresh_Click(object sender, RoutedEventArgs e) => await RunAsync("Refreshing applications…", LoadWorkspaceAsync);
/// <summary>
/// Updates the details pane for the selected row. Unless Auto Apply is running or the selection
/// comes from a tab, it then loads more data once per newly displayed job. A catalog job with no
/// description fetches it, ignoring a 404. Any other job that is not applied is checked for
/// closure, and if still open its tab is shown.
/// </summary>
async void Job_Changed(object sender, SelectionChangedEventArgs e)
{
    var job = JobsGrid.SelectedItem as JobRow;
    JobActionsPanel.Visibility = job is null ? Visibility.Collapsed : Visibility.Visible;
    UpdateResumeTailoringProgress(); UpdateFormActions();
    if (job is null) { JobTitle.Text = "Select an application"; JobCompany.Text = JobDescription.Text = MatchSummary.Text = ""; return; }
    // JobNode ToString renders a missing location as empty text, and the description falls back
    // from full_description to description to a fixed hint.
    JobTitle.Text = job.Title; JobCompany.Text = job.Company + "  ·  " + job.Data["location"]; MatchSummary.Text = job.MatchSummary; JobDescription.Text = job.Data["full_description"]?.ToString() ?? job.Data["description"]?.ToString() ?? "Open the job posting for details.";
    UpdateResumeFilename(job.Id);
    // Not awaited, so the résumé card loads while the rest of this handler goes on.
    if (Workspace.Visibility == Visibility.Visible) LoadResumeCardAsync(job, false);
    RecordTourEvent("selected", job.Id);
    if (autoApplyCancellation is not null || selectingTabJob) return;
    if (displayedJobId != job.Id)
    {
        if (Workspace.Visibility == Visibility.Visible)
        {
            // Set only once shown, so a job selected while the workspace was hidden opens later.
            displayedJobId = job.Id;
            try
            {
                var owner = cloud.UserId;
                // A catalog job that needs its description skips the closure check; the tab is
                // opened once the detail fetch returns or finds nothing.
                if (job.Data["strategy"]?.ToString() == "backend_catalog" && job.Data["full_description"] is null)
                {
                    try
                    {
                        var response = await cloud.CallAsync("v1/jobs/catalog-detail?url=" + Uri.EscapeDataString(job.Url));
                        job.Data["full_description"] = response["job"]?["full_description"]?.ToString();
                        // The description is shown only if the account and the selected row are
                        // still the same after the await.
                        if (owner == cloud.UserId && (JobsGrid.SelectedItem as JobRow)?.Id == job.Id) JobDescription.Text = job.Data["full_description"]?.ToString() ?? JobDescription.Text;
                    } catch (ApiException exception) when (exception.Status == HttpStatusCode.NotFound) { }
                }
                else if (job.State != "applied" && await IsJobClosedAsync(job.Url))
                {
                    // A closed posting is marked "expired" only for the same account, and
                    // ApplyFilters rebuilds the visible list; its tab is not opened.
                    if (owner == cloud.UserId) { job.Data["detail_error_category"] = "expired"; ApplyFilters(); StatusText.Text = "This posting has closed and was removed from the active queue."; }
                    return;
                }
                // The account and the selection are checked again after the awaits, so a job the
                // user has already left does not open a tab.
                if (owner == cloud.UserId && (JobsGrid.SelectedItem as JobRow)?.Id == job.Id) await ShowJobTabAsync(job);
            }
            catch (Exception error) { StatusText.Text = error.Message; }
        }
    }
}
internal async Task AddJobAsync(string url)
{
    // Adding a job and selecting it later both use the normalized absolute URI, so the new row is
    // found by its Id after the reload.
    var normalized = WebUri(url);
    await cloud.CallAsync("v1/jobs/add", new { url = normalized.AbsoluteUri });
    await LoadWorkspaceAsync();
    // Keeps the current selection when no row with that Id is visible after the reload.
    JobsGrid.SelectedItem = Jobs.FirstOrDefault(j => j.Id == normalized.AbsoluteUri) ?? JobsGrid.SelectedItem;
}
void AddJob_Click(object sender, RoutedEventArgs e)
{
    if (busy) return;
    var dialog = new WorkspaceDialog(this, "Add job", "Paste the link to a job posting or its application page.");
    var url = dialog.AddField("Job URL", "addJob.url", "", 56, 2048);
    dialog.AddPrimaryAction("Add job", "addJob.add", async () =>
    {
        // The dialog stays open with the error when the job could not be added.
        var added = false;
        // Errors go to dialog.Report, so the dialog shows why the job was not added, and added
        // stays false.
        await RunAsync("Adding job…", async () => { await AddJobAsync(url.Text); added = true; }, true, dialog.Report);
        if (added) dialog.Complete();
    });
    dialog.ShowDialog();
}
async void MarkApplied_Click(object sender, RoutedEventArgs e) => await RunAsync("Updating application…", () => MarkJobAppliedAsync(Selected));
    internal string PublicJobsSearchUrl { get; set; } = new Uri(CloudClient.Production, "v1/public/jobs").ToString();
    internal string PublicJobsDetailUrl { get; set; } = new Uri(CloudClient.Production, "v1/public/jobs/").ToString();

    private async void DeleteAll_Click(object sender, RoutedEventArgs e)
    {
        // The prompt counts only jobs not yet applied, the ones that clearing removes.
        var count = allJobs.Count(job => job.State != "applied");
        if (MessageBox.Show(this, $"Clear {count} jobs from your queue? Applied history will be kept.",
            "Clear jobs", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Auto Apply is stopped before the clear runs, so it does not go on working through jobs
        // that are being removed.
        StopAutoApply();
        await RunAsync("Clearing jobs…", ClearActiveQueueAsync);
    }
}
