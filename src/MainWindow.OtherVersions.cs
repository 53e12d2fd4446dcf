// Copies of MainWindow members from other versions of the program. Each member here has a kept
// copy in the build, or belongs to a version whose code the program does not call; this file stays
// out of the build (see README).
namespace Evrovia.Windows;

public partial class MainWindow
{
/// <summary>
/// Hands ReadInboxAsync to RunInboxAsync, so the scan gets that method's one-at-a-time guard,
/// four-minute timeout and error messages; the click returns at once when another inbox operation
/// is running.
/// </summary>
private async void ScanInbox_Click(object sender, RoutedEventArgs e) => await RunInboxAsync(ReadInboxAsync);
}

public partial class MainWindow
{
/// <summary>
/// Fills the inbox view from one read: the message list, the empty card and three counters. It runs
/// inside RunInboxAsync, which supplies a GmailInbox for the captured user and a token that a
/// timeout or ClearInbox can cancel.
/// </summary>
private async Task ReadInboxAsync(GmailInbox inbox, CancellationToken token)
{
    InboxStatus.Text = "Scanning Gmail for application responses…";
    var messages = await inbox.ReadAsync(token);
    // A cancellation that lands while the read is finishing stops here, before any control is
    // changed, so a cleared or timed-out scan never shows its messages.
    token.ThrowIfCancellationRequested();
    InboxMessages.ItemsSource = messages;
    // The empty card shows only for zero messages; the metrics panel is shown either way, so a
    // zero total is still displayed.
    InboxEmptyCard.Visibility = messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    InboxTotal.Text = messages.Count.ToString();
    // Categories are matched exactly and case-sensitively; for example 5 messages with 2 tagged
    // INTERVIEW and 1 OFFER show 5, 2 and 1, and any other category counts only toward the total.
    InboxInterviews.Text = messages.Count(row => row.Category == "INTERVIEW").ToString();
    InboxOffers.Text = messages.Count(row => row.Category == "OFFER").ToString();
    InboxMetrics.Visibility = Visibility.Visible;
    // The timestamp replaces the scanning text only after every step above has succeeded, in the
    // current culture's general short date and time.
    InboxStatus.Text = $"Last scanned {DateTime.Now:g}";
}
}

public partial class MainWindow
{
/// <summary>
/// Runs one inbox operation at a time. The new token source is stored in inboxOperation, which
/// marks the running operation for the button states, for ClearInbox and for the filters below;
/// owner is the user id taken before the await, so a sign-out or account switch during the call can
/// be told apart.
/// </summary>
private async Task RunInboxAsync(Func<GmailInbox, CancellationToken, Task> work)
{
    // Returns without a message when signed out or when an operation is already in flight;
    // UpdateInboxActions keeps the buttons disabled in the second case.
    if (!cloud.SignedIn || inboxOperation is not null) return;
    var owner = cloud.UserId;
    // The source cancels itself after four minutes, which surfaces as an
    // OperationCanceledException inside the work and as the timed-out message below.
    var operation = new CancellationTokenSource(TimeSpan.FromMinutes(4));
    inboxOperation = operation;
    // Called after the field is set, so Connect, Disconnect and Scan stay disabled for the whole
    // operation.
    UpdateInboxActions();
    // Errors are shown only while this operation is still current and the same user is signed in;
    // OperationCanceledException reads as a timeout and a token refresh failure asks to reconnect.
    // When ClearInbox has replaced the field, the second filter swallows the error. The finally
    // clears the field and re-enables buttons only if it still holds this operation, and always
    // disposes this operation's source.
    try { await work(new GmailInbox(owner), operation.Token); }
    catch (Exception error) when (ReferenceEquals(inboxOperation, operation) && owner == cloud.UserId) { InboxStatus.Text = error is OperationCanceledException ? "The Gmail request timed out. Try again." : error is Google.Apis.Auth.OAuth2.Responses.TokenResponseException ? "Google could not refresh the connection. Disconnect and connect Gmail again." : "Gmail could not complete the request. " + error.Message; }
    catch when (!ReferenceEquals(inboxOperation, operation)) { }
    finally { if (ReferenceEquals(inboxOperation, operation)) { inboxOperation = null; UpdateInboxActions(); } operation.Dispose(); }
}
}

public partial class MainWindow
{
/// <summary>
/// Switches the inbox panel between connected and disconnected from one value: a non-blank address
/// counts as connected. Disconnecting also clears the list, the empty card and the metrics, so no
/// mail from the previous account stays visible.
/// </summary>
private void ShowInboxConnection(string? address)
{
    var connected = !string.IsNullOrWhiteSpace(address);
    InboxConnection.Text = connected ? "Gmail connected · Read only" : "Gmail not connected";
    // The address text is also what UpdateInboxActions checks to enable scanning, so it is set
    // before that call at the end.
    InboxAddress.Text = address ?? "";
    // One chained assignment shows or hides the address and the Disconnect button together.
    InboxAddress.Visibility = DisconnectInboxButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
    ConnectInboxButton.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
    if (!connected)
    {
        InboxMessages.ItemsSource = null;
        InboxEmptyCard.Visibility = InboxMetrics.Visibility = Visibility.Collapsed;
        InboxStatus.Text = "Choose a Google Desktop OAuth client to connect your Gmail account.";
    }
    // Runs last because the Scan button depends on the address text written above.
    UpdateInboxActions();
}
}

public partial class MainWindow
{
/// <summary>
/// Derives button states from two values: no operation in flight enables Connect and Disconnect,
/// and scanning also needs a non-empty address; for example a shown address with a running scan
/// leaves all three disabled.
/// </summary>
private void UpdateInboxActions()
{
    ConnectInboxButton.IsEnabled = DisconnectInboxButton.IsEnabled = inboxOperation is null;
    ScanInboxButton.IsEnabled = inboxOperation is null && InboxAddress.Text.Length > 0;
}
}

public partial class MainWindow
{
/// <summary>
/// Cancels before clearing the field, so a running RunInboxAsync sees a different inboxOperation,
/// reports nothing and leaves the field alone in its finally; ShowInboxConnection(null) then
/// empties the panel and re-enables the buttons.
/// </summary>
private void ClearInbox() { inboxOperation?.Cancel(); inboxOperation = null; inboxOwner = ""; ShowInboxConnection(null); }
}

public partial class MainWindow
{
/// <summary>
/// Deletes the selected job after a Yes answer. The cloud delete runs first; if it throws, nothing
/// after it in the lambda runs, so the local caches, the cache file and the browser state stay as
/// they were.
/// </summary>
async void DeleteJob_Click(object sender, RoutedEventArgs e)
{
    // The confirmation text comes from the WordingDeleteJobConfirm resource when it is a string,
    // otherwise from the fallback; any answer but Yes ends the handler.
    var job = Selected; if (MessageBox.Show(TryFindResource("WordingDeleteJobConfirm") as string ?? "Remove this application and its draft from your job queue?", "Evrovia", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
    // After the cloud call the job's entries leave both in-memory caches, the cache file is
    // deleted with any error ignored, browser state for the job is removed, and the workspace is
    // reloaded last so the list reflects the deletion.
    await RunAsync("Removing application…", async () => { await cloud.CallAsync("v1/jobs/delete", new { urls = new[] { job.Id } }); catalogHouseMatches.Remove(job.Id); saveStatusCache.Remove(job.Id); try { File.Delete(SaveStatusCachePath); } catch { } await RemoveJobsAndBrowserStateAsync(new[] { job }); await LoadWorkspaceAsync(); });
}
}

public partial class MainWindow
{
        
        /// <summary>
        /// Deletes the job whose row button was clicked, or else the selected grid row. Discovered
        /// jobs exist only locally and are removed without a cloud call; other jobs are deleted in
        /// the cloud first, then removed locally and reloaded.
        /// </summary>
        private async void DeleteJob_Click(object sender, global::System.Windows.RoutedEventArgs e) {
            // Does nothing while another operation or auto apply is running or starting.
            if (busy || IsAutoApplying || autoApplyStarting) return;
            // A button's Tag wins over the grid selection, so a delete button on a row that is not
            // selected still targets its own row.
            JobRow? job = (sender as global::System.Windows.Controls.Button)?.Tag as JobRow ?? JobsGrid.SelectedItem as JobRow;
            if (job is null) return;
            if (global::System.Windows.MessageBox.Show(this, $"Remove {job.Company} — {job.Title} from your queue?", "Delete job", global::System.Windows.MessageBoxButton.YesNo, global::System.Windows.MessageBoxImage.Warning) != global::System.Windows.MessageBoxResult.Yes) return;
            // Auto apply is stopped before any list changes, on either path below.
            StopAutoApply();
            // Discovered rows are removed from allJobs and the application queue, the local
            // workspace is saved and the view refiltered; no request is sent.
            if (job.IsDiscovered) {
                allJobs.Remove(job);
                RemoveQueuedApplication(job);
                SaveLocalWorkspace();
                ApplyFilters();
                return;
            }
            // If the cloud delete throws, the local removal below is not reached.
            await RunAsync("Deleting job…", async () => await cloud.CallAsync("v1/discovered-jobs/delete", new { jobId = job.Id }));
            // The local row is found by Id among queued rows rather than by reference to job.
            var queued = allJobs.FirstOrDefault(row => row.IsQueued && row.Id == job.Id);
            if (queued is not null) allJobs.Remove(queued);
            RemoveQueuedApplication(job);
            ApplyFilters();
            // Reloads from the cloud after the local removal, so the list reflects the server
            // state.
            await RefreshCloudAsync();
        }
}

public partial class MainWindow
{
        
        /// <summary>
        /// Fills the scanned form with the included answers and returns how many the page reported
        /// filled. It refuses to run unless the page is still the one ScanFormAsync reviewed, saves
        /// reusable answers first, then runs the fill script and polls a window variable for its
        /// result, stopping on navigation, script error or a 120-second limit. Fields the page
        /// skipped are cleared and excluded from the plan.
        /// </summary>
        private async global::System.Threading.Tasks.Task<int> FillAsync() {
            await FlushAnswerEditsAsync();
            // scannedUrl is set only by a successful scan, so filling requires a scan of this
            // exact address.
            if (string.IsNullOrEmpty(scannedUrl) || browser?.Source?.AbsoluteUri != scannedUrl) throw new InvalidOperationException("Review this page's form before filling it.");
            // Only included, non-blank answers that AutoApplyPolicy.Answerable accepts are saved
            // for reuse; the fill below does not apply that test.
            var saved = Plan.Where(row => row.Include && !string.IsNullOrWhiteSpace(row.Value) && AutoApplyPolicy.Answerable(row.Label, row.Type)).ToArray();
            if (saved.Length > 0) await SaveAnswersAsync(saved);
            // Saving awaits a network call, so the address is checked again before touching the
            // page.
            if (browser?.Source?.AbsoluteUri != scannedUrl) throw new InvalidOperationException("The page changed while saving. Scan the current form again.");
            // Each answer goes to the page as id, value and type; excluded or blank rows are left
            // out.
            var answers = JsonSerializer.Serialize(Plan.Where(x => x.Include && !string.IsNullOrWhiteSpace(x.Value)).Select(x => new { id = x.Id, value = x.Value, type = x.Type }));
            // Any navigation in the active tab increments navigationRevision, so a differing value
            // while polling means the page was replaced.
            long targetRevision = navigationRevision;
            // Serializing the GUID gives a quoted string literal that can be pasted into the
            // script and compared there; a new key per call lets a later run take over from an
            // earlier one.
            string runKey = JsonSerializer.Serialize(Guid.NewGuid().ToString("N"));
            string script = Script("fill").Replace("__RUN_KEY__", runKey).Replace("__ANSWERS__", answers);
            // The script's promise writes its result or error onto window.__evroviaFillResult only
            // while the key still matches this run, so a result from an older fill is never read
            // as this one's.
            await browser.ExecuteScriptAsync("window.__evroviaFillResult = {key:" + runKey + "}; Promise.resolve(" + script + ").then(result => { if(window.__evroviaFillResult?.key === " + runKey + ") window.__evroviaFillResult.result = result; }, error => { if(window.__evroviaFillResult?.key === " + runKey + ") window.__evroviaFillResult.error = String(error); });");
            JsonNode? result = null;
            var deadline = DateTime.UtcNow.AddSeconds(120);
            while (result is null) {
                // Checked before every poll, so leaving the page ends the wait at once instead of
                // at the deadline.
                if (targetRevision != navigationRevision || browser.Source?.AbsoluteUri != scannedUrl) throw new InvalidOperationException("The page changed. Scan the new form again.");
                // Returns the JSON text of the window object, or null when another run has taken
                // the slot; JsonNode.Parse turns that null into a null node, so the loop keeps
                // waiting.
                var body = await browser.ExecuteScriptAsync("window.__evroviaFillResult?.key === " + runKey + " ? window.__evroviaFillResult : null");
                var pending = JsonNode.Parse(body);
                // A rejected fill promise stops the method at the first poll that sees it.
                if (pending?["error"] is not null) throw new InvalidOperationException("Form filling failed. Scan again and retry.");
                result = pending?["result"];
                if (result is null) {
                    // Example: with no result 120 seconds after the script started, the slot is
                    // cleared so a late result is not kept, and the method throws.
                    if (DateTime.UtcNow > deadline) {
                        await browser.ExecuteScriptAsync("if(window.__evroviaFillResult?.key === " + runKey + ") window.__evroviaFillResult = null;");
                        throw new InvalidOperationException("Form filling timed out. Review the page and scan again.");
                    }
                    // Polls every 50 ms on the dispatcher.
                    await Task.Delay(50);
                }
            }
            // The page reports filled as an integer; skipped is an optional array of field ids.
            int filled = result["filled"].GetValue<int>();
            var skippedArray = result["skipped"];
            var skipped = skippedArray is null ? null : skippedArray.AsArray().Select(x => x?.ToString()).ToHashSet();
            var skippedIds = skipped ?? new HashSet<string?>();
            // Counts every id the page returned, including ids with no row in the plan.
            int newlySkipped = skippedIds.Count;
            // Skipped rows are emptied and unchecked so a repeated fill does not try them again;
            // the user answers those on the page.
            foreach (var row in Plan.Where(row => skippedIds.Contains(row.Id))) {
                row.Value = "";
                row.Include = false;
            }
            // For example 5 filled with 2 skipped ids reads Filled 5 answers. 2 answers could not
            // be selected; review those fields. With none skipped the text asks for a review
            // instead.
            string missed = newlySkipped > 0 ? $" {newlySkipped} answers could not be selected; review those fields." : " Review the form before continuing.";
            FormStatus.Text = $"Filled {filled} answers." + missed;
            StatusText.Text = FormStatus.Text;
            // The tour's filled step is recorded only when at least one field was filled, for the
            // job selected in the grid.
            if (filled > 0) RecordTourEvent("filled", (JobsGrid.SelectedItem as JobRow)?.Id);
            return filled;
        }
}

public partial class MainWindow
{

    /// <summary>
    /// Checks that history fields are covered before automation continues. It loads the account's
    /// application context, reuses the last tool action only when recent, lets
    /// CoordinateAutomationHistoryAsync work on the plan, then asks MissingAutomationFields what is
    /// left. It returns normally only when nothing is missing or auto apply has stopped; otherwise
    /// it may first run one guided learning pass for this job and then throws to stop the
    /// application.
    /// </summary>
    private async Task CheckHistoryCoverageAsync(AutoPage page, JsonObject plan, ApplicationReview review, string? owner, CancellationToken token)
    {
        var context = await RequestAsync(HttpMethod.Get, "/v1/me/application-context", null, true);
        var last = context["last_application"] as JsonObject ?? new JsonObject();
        var toolAction = new JsonObject();
        var lastTool = review.ToolHistory.LastOrDefault();
        // The last tool action counts only when its appliedAt parses and lies within
        // LearningFieldWindowMinutes of now in UTC; for example with a window of 15, an action 10
        // minutes old is used and one 20 minutes old is replaced by an empty object.
        if (lastTool?["action"] is JsonObject action && DateTime.TryParse(lastTool["appliedAt"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var toolTime) && (DateTime.UtcNow - toolTime.ToUniversalTime()).TotalMinutes <= localWorkspace.LearningFieldWindowMinutes) toolAction = action;
        await CoordinateAutomationHistoryAsync(page.Tab.Automation, plan, review, last, toolAction, page.Tab.Revision);
        var coverage = MissingAutomationFields(plan);
        var missing = coverage["missing"]?.AsArray() ?? new JsonArray();
        // autoApplyCancellation is null once auto apply has stopped, so a stopped run leaves here
        // without prompting or throwing.
        if (missing.Count == 0 || autoApplyCancellation is null) return;
        // The learning pass runs at most once per job: the entry added to popupAnswers below is
        // what this test finds on a later call.
        if (coverage["learningDetected"]?.GetValue<bool>() == true && !popupAnswers.ContainsKey(review.Job.Id))
        {
            CheckAutoPage(page, owner, token);
            popupAnswers[review.Job.Id] = new(StringComparer.Ordinal);
            ShowAutomationPrompt("Evrovia needs your help", "Please complete this application question. Evrovia will practice and verify each step before trying future applications automatically.", null, true);
            // The event is raised on the dispatcher thread.
            await Dispatcher.InvokeAsync(() => ClientLearningDetected?.Invoke(this, EventArgs.Empty));
            await page.Tab.Automation?.DisablePopupAsync()!;
            // The scan starts before the wait loop and is awaited after it, so it runs while the
            // user answers.
            var learningUpdate = page.Tab.Automation is null ? null : CoordinateAutomationScanAsync(page, null, token);
            // Polls every 100 ms until no popup question for this job is outstanding or auto apply
            // stops; CheckAutoPage runs each round, and the delay throws
            // OperationCanceledException once the token is canceled.
            while (autoApplyCancellation is not null && OutstandingPopupQuestion(review.Job.Id) is not null)
            {
                CheckAutoPage(page, owner, token);
                await Task.Delay(100, token);
            }
            if (learningUpdate is not null) await learningUpdate;
            _ = ShowAutomationPrompt("Status", "Applying…", null, false);
            if (autoApplyCancellation is not null)
            {
                // Only a still-running auto apply saves the completed history fields for this job,
                // then clears the learning handler.
                await RequestAsync(HttpMethod.Post, "/v1/me/answers/history", new { job_id = review.Job.Id, status = review.State, fields = CompletedFillFields(review.History, MissingProfileUpdates(plan)) }, true);
                await Dispatcher.InvokeAsync(() => ClientLearningDetected = null);
            }
        }
        // Even after a learning pass, missing fields stop the application here unless auto apply
        // was stopped meanwhile.
        if (autoApplyCancellation is null) return;
        CheckAutoPage(page, owner, token);
        throw new InvalidOperationException("Evrovia stopped the application because a required field was outside a learned path.");
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Built once when MainWindow's static fields are initialized and, being static readonly, never
    /// reassigned.
    /// </summary>
    static readonly Uri WindowsUpdateFeed = new("https://updates.example/downloads/windows/latest.json");
}

public partial class MainWindow
{

    /// <summary>
    /// Each entry pairs a dotted section.field key with its display label; RefreshAsync reads the
    /// personal.full_name key from Profile for the account name, and SearchGptLinks reads
    /// experience.current_title.
    /// </summary>
    static readonly (string Key, string Label)[] ProfileFields = { ("personal.full_name","Full name"),("personal.legal_name","Legal name (optional)"),("personal.date_of_birth","Date of birth (YYYY-MM-DD; optional)"),("personal.email","Email"),("personal.phone","Phone"),("personal.address","Street address"),("personal.city","City"),("personal.province_state","State / province"),("personal.postal_code","Postal code"),("personal.country","Country"),("experience.current_title","Current title"),("experience.years_of_experience_total","Years of experience"),("experience.education_level","Highest degree"),("resume_facts.preserved_school","School"),("tailoring.page_growth_percent","Résumé length (0 = one page; 1–200 = growth %)"),("work_authorization.legally_authorized_to_work","Authorized to work?"),("work_authorization.require_sponsorship","Require sponsorship?"),("work_authorization.work_permit_type","Work permit type"),("availability.earliest_start_date","Available start date"),("employment_preferences.family_members_employed_any_company","Family employed by prospective employers?"),("employment_preferences.outside_employment_on_start","Outside employment or commitments after joining?"),("personal.linkedin_url","LinkedIn URL"),("personal.github_url","GitHub URL"),("personal.portfolio_url","Portfolio URL") };
}

public partial class MainWindow
{

    /// <summary>
    /// Ordered tour steps; each Event is a name the code here also passes to RecordTourEvent, such
    /// as searched, scanned and filled, and the last step has an empty Event.
    /// </summary>
    static readonly (string Title, string Text, string Event)[] TourSteps = {
        ("Start searching for U.S. jobs", "Choose your roles and skills, then start searching. Matches appear in batches of ten. This guide follows your actions.", "searched"),
        ("Filter your results", "Choose a status or sort order, or open Filters to choose a match score, posting date, workplace, or résumé option.", "filtered"),
        ("Choose one job", "Select a job in the queue. Read its requirements; we’ll follow this same job through tailoring, Context, and the application form.", "selected"),
        ("Prepare your application", "Tailor the selected job’s résumé using your saved Context. You can set tailoring conditions and the shared upload filename. Preview the PDF when it is ready.", "tailored"),
        ("Save a question in Context", "Open Context. Enter a real application question and your truthful answer in the quick-add card, then choose Add to Context. Wait for the save to succeed.", "contextSaved"),
        ("Open the application form", "Open Apply in a new tab, then follow the employer’s Apply link and sign in if needed. Confirm below when the actual application form is visible.", "formOpened"),
        ("Scan the application fields", "Choose Scan application fields. Evrovia reads the form and prepares answers from Context. If it finds no fields, open the actual application form and try again.", "scanned"),
        ("Review answers, then fill", "Review the proposed answers, correct anything missing or inaccurate, and choose Fill fields + attach résumé. The guide waits for a successful fill.", "filled"),
        ("Review and submit", "Review every field and the attached résumé. Resolve remaining questions and submit when ready. Then choose Mark applied to record the application.", "applied"),
        ("Your application is recorded", "This job is now in Applied. Your saved Context answer is reusable for future applications. Repeat this workflow for your next role.", "") };
}

public partial class MainWindow
{

    /// <summary>
    /// Marks the review selected in ReviewList as applied, unless auto apply is running. When its
    /// job is no longer in allJobs, a temporary row built from the review's id, URL, title and
    /// company is passed instead, so reviews whose job left the queue can still be marked.
    /// </summary>
    async Task MarkSelectedReviewAppliedAsync()
    {
        if (autoApplyCancellation != null || ReviewList.SelectedItem is not ApplicationReview review)
            return;
        var job = allJobs.FirstOrDefault(j => j.Id == review.JobId)
            ?? new JobRow { Data = new JsonObject { ["id"] = review.JobId, ["url"] = review.JobUrl, ["title"] = review.Title, ["company"] = review.Company } };
        await MarkJobAppliedAsync(job);
    }
}

public partial class MainWindow
{

    /// <summary>
    /// Groups what automation needs about one page: the tab, the frame, a revision number and a
    /// JSON snapshot; RunAutomationFillAsync treats a null Frame differently from a frame when
    /// choosing how to answer a native choice.
    /// </summary>
    sealed record AutoPage(ApplicationTab Tab, CoreWebView2Frame Frame, long Revision, JsonObject Snapshot);
}

public partial class MainWindow
{
    /// <summary>
    /// Holds the questions still open for one job's page, with the tab, revision, frame and page
    /// address they were read from.
    /// </summary>
    sealed record PendingQuestions(JobRow Job, ApplicationReview Review, ApplicationTab Tab, long Revision, CoreWebView2Frame Frame, string PageUrl, List<AnswerRow> Questions);
}

public partial class MainWindow
{
    /// <summary>
    /// Serializes one key event using DevTools Input.dispatchKeyEvent parameter names; key and code
    /// both take a.key, and both virtual key codes take a.virtualKey.
    /// </summary>
    private static string AutoEvent(string type, ref DesktopKeyboardAction a)
    {
        return JsonSerializer.Serialize(new
        {
            type,
            key = a.key,
            code = a.key,
            windowsVirtualKeyCode = a.virtualKey,
            nativeVirtualKeyCode = a.virtualKey
        });
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Copies the array under a.source[kind] into new objects with five string properties, the two
    /// named ones plus dates, description and location; a missing array gives an empty result and a
    /// missing property an empty string. For example kind work with first title and second company
    /// gives title, company, dates, description and location for each row.
    /// </summary>
    private static JsonArray AutoRows(string kind, string first, string second, ref DesktopResumeState a)
    {
        return new JsonArray((a.source[kind] as JsonArray ?? new JsonArray()).Select(row => (JsonNode)new JsonObject
        {
            [first] = row?[first]?.ToString() ?? "",
            [second] = row?[second]?.ToString() ?? "",
            ["dates"] = row?["dates"]?.ToString() ?? "",
            ["description"] = row?["description"]?.ToString() ?? "",
            ["location"] = row?["location"]?.ToString() ?? ""
        }).ToArray());
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Adds a semibold heading, then read-only wrapping boxes labelled BEFORE and AFTER, each only
    /// when its text is non-empty; for example an empty before and a non-empty after add the
    /// heading and the AFTER box only.
    /// </summary>
    private static void AddDiffRows(string heading, string before, string after, ref ArtifactLogRow a)
    {
        a.body.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 8) });
        if (before.Length > 0) a.body.Children.Add(new TextBox { Text = "BEFORE\n" + before, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        if (after.Length > 0) a.body.Children.Add(new TextBox { Text = "AFTER\n" + after, IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
    }
}

public partial class MainWindow
{

    /// <summary>
    /// Creates and shows a new browser tab, or hands an application link to a sibling application
    /// tab. The new tab copies upload details from ThreadTab, tracks its frames, blocks navigations
    /// that EmbeddedBrowserPolicy refuses, opens allowed pop-ups as further tabs for the same job,
    /// and routes every web request to HandleAssetUploadRequest.
    /// </summary>
    ApplicationTab CreateBrowserTab(Uri? source = null)
    {
        // inApp is taken from the active tab, and incognito needs both inApp and an incognito
        // profile on that tab.
        var inApp = activeTab.WatchesSource;
        var incognito = inApp && Profiles.IsIncognito(activeTab.Profile);
        // Sibling handling applies only in incognito, or when links do not open in their own
        // window while ApplicationListening is set, and only when the active tab has a source
        // address.
        if ((incognito || (!OpenLinksInOwnWindow && ApplicationListening)) && activeTab.View.Source is Uri current)
        {
            // When SiblingTarget gives an address and a tab whose ApplicationInheritance equals it
            // exists, this new tab navigates there instead; with none, MenuService opens one and
            // the method returns the last entry in Tabs without building a tab here.
            var sibling = ApplicationNavigation.SiblingTarget(activeTab.View.Source.AbsoluteUri, source?.AbsoluteUri);
            if (sibling != null)
            {
                RecordEmbeddedNavigationPolicy(sibling.AbsoluteUri);
                var first = Tabs.FirstOrDefault(tab => ApplicationInheritance(tab) == sibling.AbsoluteUri);
                if (first == null)
                {
                    MenuService.CreateBrowserTab(sibling, incognito: incognito);
                    StatusText.Text = "Opened a new application tab.";
                    return Tabs[^1];
                }
                source = sibling;
            }
        }
        // A following tab keeps tracking on BrowserTrackingList and is not marked as the embedded
        // browser; only incognito tabs get the effective profile.
        var follow = inApp && OpenLinksInOwnWindow;
        var tab = new ApplicationTab
        {
            Title = "New Tab",
            Profile = incognito ? Profiles.EffectiveProfile : null,
            IsEmbeddedBrowser = !follow,
            List = follow ? BrowserTrackingList : null
        };
        // The upload hash and filename carry over from ThreadTab, or stay null when there is none.
        tab.UploadedHash = ThreadTab?.UploadedHash; tab.UploadedFilename = ThreadTab?.UploadedFilename;
        var core = tab.View.CoreWebView2;
        // The title falls back from the page title to the job's title, then to Application, for
        // example for a blank page title on a tab without a job.
        core.DocumentTitleChanged += (_, _) => tab.Title = core.DocumentTitle is { Length: > 0 } title ? title : tab.Job?.Title ?? "Application";
        core.SourceChanged += (_, _) =>
        {
            // Only the active tab redraws the toolbar when its address changes.
            if (activeTab == tab) UpdateBrowserToolbar();
        };
        // Frames created later are registered through this handler; frames already present are
        // added after the tab is listed below.
        core.FrameCreated += (_, args) => AddFrame(args.Frame);
        void AddFrame(CoreWebView2Frame frame)
        {
            tab.Frames.Add(frame);
            frame.Destroyed += (_, _) => tab.Frames.Remove(frame);
            // Each frame navigation is cancelled when the policy refuses the address; an allowed
            // one increments the tab's Revision, so work that captured the old revision can detect
            // the change.
            frame.NavigationStarting += (_, args) =>
            {
                if (!EmbeddedBrowserPolicy.CanNavigate(args.Uri)) { args.Cancel = true; return; }
                tab.Revision++;
            };
        }
        // Every new-window request is handled here, so WebView2 never opens its own window; a
        // refused address just returns without setting NewWindow, which leaves the pop-up
        // unopened. The deferral holds the request open across the await and is completed by the
        // using at the end.
        core.NewWindowRequested += async (_, args) =>
        {
            using var deferral = args.GetDeferral();
            args.Handled = true;
            try
            {
                if (!EmbeddedBrowserPolicy.CanNavigate(args.Uri))
                    return;
                // Allowed pop-ups become a tab for the same job with the same upload details, and
                // if automation was driving the opener it moves to the new tab.
                var newTab = await CreateBrowserTabAsync(null, tab.Job, false, true);
                newTab.UploadedHash = tab.UploadedHash;
                newTab.UploadedFilename = tab.UploadedFilename;
                args.NewWindow = newTab.View.CoreWebView2;
                if (automationTab == tab) automationTab = newTab;
            }
            catch (Exception fault) { StatusText.Text = "Could not open application tab: " + fault.Message; }
        };
        // Removing and re-adding ControlsPanel keeps it after every tab host in the panel's
        // children, so the controls are drawn above the new host.
        GrowMain.Children.Remove(ControlsPanel);
        GrowMain.Children.Add(tab.Host);
        GrowMain.Children.Add(ControlsPanel);
        Tabs.Add(tab);
        // Frames that existed before the FrameCreated handler was attached are registered the same
        // way.
        foreach (CoreWebView2Frame frame in core.FrameManager.Frames) AddFrame(frame);
        // The wildcard filter for all resource contexts makes every request raise
        // WebResourceRequested; the returned task is not awaited.
        _ = core.AddWebResourceRequestedFilterAsync("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += HandleAssetUploadRequest;
        // The waiter reads the uploadFiles field each time it is called, so a replaced source is
        // seen.
        tab.UploadWaiter = () => uploadFiles.Task;
        ShowApplicationTab(tab);
        // Navigation starts only when a source was given or a sibling replaced it.
        if (source != null) NavigateTab(tab, source.AbsoluteUri, source);
        if (ApplicationListening)
        {
            StatusText.Text = "Evrovia is watching this tab and will apply when it reaches the employer.";
            // A listening session starts the apply loop unless it is already running.
            if (!applyRunning) _ = ApplyLoopAsync();
        }
        ShowTab(tab);
        return tab;
    }
}

public partial class MainWindow
{

    /// <summary>
    /// Opens a search in the active tab and polls the page for job links for up to 15 seconds. The
    /// first poll that finds links decides the result: postings already applied, in allJobs or in
    /// Reviews, are left out, known postings reuse their row, and others get a placeholder row
    /// marked discovered. New rows are then added to allJobs and the view refiltered.
    /// </summary>
    async Task SearchLinkedInAsync()
    {
        JobRow[] found = [];
        await RefreshLinkedInSelectionAsync();
        if (!linkedInSignedIn) throw new InvalidOperationException("Sign in to LinkedIn before searching.");
        var role = LinkedInRoleInput.Text.Trim();
        var location = LinkedInLocationInput.Text.Trim();
        if (role.Length == 0 || location.Length == 0) throw new InvalidOperationException("Enter a role and location.");
        // Role and location are URL-escaped before being appended to the fixed search address.
        var search = "https://www.linkedin.com/jobs/search/?f_AL=true&f_TPR=r259200"
            + "&keywords=" + Uri.EscapeDataString(role)
            + "&location=" + Uri.EscapeDataString(location);
        await NavigateAsync(search);
        var tab = activeTab;
        // The tab is captured after navigating so each poll can confirm it is still active and
        // still on LinkedIn.
        await WaitForTabAsync(tab);
        var started = Stopwatch.StartNew();
        while (started.Elapsed < TimeSpan.FromSeconds(15))
        {
            if (activeTab != tab || tab.View.Source is not { } open || !IsLinkedIn(open))
                throw new InvalidOperationException("The LinkedIn search page changed.");
            // The script collects the numeric id from each job view link, removes repeats, keeps
            // the first 25 and rebuilds one address pattern for each, so a link with extra query
            // text and one without give the same entry.
            var raw = await tab.View.ExecuteScriptAsync(
                "[...new Set([...document.querySelectorAll('a[href*=\"/jobs/view/\"]')]"
                + ".map(link=>link.href.match(/\\/jobs\\/view\\/(\\d+)/)?.[1]).filter(Boolean))]"
                + ".slice(0,25).map(id=>'https://www.linkedin.com/jobs/view/'+id+'/')");
            // An empty array or a non-array result means the results have not rendered yet, so the
            // loop waits and tries again.
            if (JsonNode.Parse(raw) is JsonArray links && links.Count > 0)
            {
                // A link is skipped when a queue row or a review with that id is already applied;
                // otherwise an existing row is reused with its data and scores.
                found = links.Select(link => link.ToString())
                    .Where(link => !allJobs.Any(job => job.Id == link && job.State == "applied")
                        && !Reviews.Any(review => review.JobId == link && review.State == "applied"))
                    .Select(link => allJobs.FirstOrDefault(job => job.Id == link) ?? new JobRow
                    {
                        IsDiscovered = true,
                        Data = new JsonObject
                        {
                            ["id"] = link,
                            ["url"] = link,
                            ["title"] = "LinkedIn role",
                            ["company"] = "LinkedIn",
                            ["state"] = "new"
                        }
                    }).ToArray();
                // Stops at the first non-empty poll; after 15 seconds with none, found stays
                // empty.
                break;
            }
            await Task.Delay(500);
        }
        // Only rows not already in allJobs are added, so reused rows are not listed twice.
        foreach (var job in found)
            if (!allJobs.Any(existing => existing.Id == job.Id)) allJobs.Add(job);
        ApplyFilters();
        // The count includes reused rows that were not added again.
        LinkedInSessionStatus.Text = found.Length == 0
            ? "No recent Easy Apply results matched this search."
            : $"Found {found.Length} LinkedIn jobs. Add the jobs you want to Auto Apply first.";
    }
}

public partial class MainWindow
{
/// <summary>
/// Syncs the job selection with the active tab. Off LinkedIn it clears the selection and hides the
/// session panel; on LinkedIn it reads the session script's snapshot and, when signed in with a
/// captured posting, copies its fields into the matching row of Jobs, adding one if needed, and
/// selects it in the grid.
/// </summary>
private async Task RefreshLinkedInSelectionAsync()
{
    if (activeTab?.View.Source is not { } selectedUri || !IsLinkedIn(selectedUri))
    {
        linkedInSelection = null;
        LinkedInSessionPanel.Visibility = Visibility.Collapsed;
        // The grid is cleared only when Jobs holds a LinkedIn job, and selectingTabJob is true
        // just for that assignment; the finally resets it even if the assignment throws.
        if (Jobs.Any(IsLinkedInJob))
        {
            selectingTabJob = true;
            try { JobsGrid.SelectedItem = null; }
            finally { selectingTabJob = false; }
        }
        return;
    }
    // The session script runs in browser, and its result must be a JSON object; a null or other
    // kind of result throws here.
    var snapshot = JsonNode.Parse(await browser.ExecuteScriptAsync(Script("linkedin-session")))!.AsObject();
    SetLinkedInStatus(snapshot);
    if (linkedInSignedIn && snapshot["job"] is JsonObject capture)
    {
        var url = capture["url"]!.GetValue<string>();
        // A missing row gets a new JobRow whose Data starts with only the id.
        var selected = Jobs.FirstOrDefault(row => row.Id == url) ?? new JobRow { Data = new JsonObject { ["id"] = url } };
        // Only these keys are copied and only when present, so fields the capture lacks keep their
        // old values; DeepClone is needed because a JsonNode that already has a parent in the
        // snapshot cannot be attached to Data.
        foreach (var key in new[] { "title", "company", "full_description", "target_url", "application_url", "site", "location" })
            if (capture[key] is { } value) selected.Data[key] = value.DeepClone();
        // Added only once; an existing row was updated in place above.
        if (!Jobs.Contains(selected)) Jobs.Add(selected);
        linkedInSelection = selected;
        selectingTabJob = true;
        try { JobsGrid.SelectedItem = selected; }
        finally { selectingTabJob = false; }
    }
    else linkedInSelection = null;
}
}

public partial class MainWindow
{
    /// <summary>
    /// Reloads the signed-in workspace. Saved jobs and the onboarding context load concurrently;
    /// discovered jobs of the same user survive unless a saved job now has the same id or URL. It
    /// then sets the résumé source, rescores, restores the selection, loads context, target roles
    /// and the local workspace, and shows the workspace. Unfinished onboarding opens the modal
    /// setup dialog and reloads what it changed; the tour starts at the end when not yet presented
    /// and onboarding is complete.
    /// </summary>
    private async Task RefreshAsync()
    {
        await FlushAnswerEditsAsync();
        // Both requests start before either is awaited, so they run at the same time.
        Task<List<JobRow>> localSnapshotTask = LoadSavedJobsAsync();
        Task<JsonNode> contextTask = cloud.CallAsync("v1/onboarding");
        await Task.WhenAll(localSnapshotTask, contextTask);
        // The selected id is read before allJobs is replaced, so ApplyFilters can select the same
        // job again afterwards.
        string? selectedId = (JobsGrid.SelectedItem as JobRow)?.Id;
        // Discovered rows are kept only when the target roles belong to the current user; after an
        // account switch the list starts with saved jobs alone.
        List<JobRow> discovered = targetRolesOwner == cloud.UserId
            ? allJobs.Where(j => j.IsDiscovered).ToList()
            : [];
        allJobs.Clear();
        allJobs.AddRange(await localSnapshotTask);
        // Ids and URLs of saved jobs go into one case-insensitive set; a discovered job is dropped
        // when its id or its URL appears there, for example when its id differs only in letter
        // case from a saved job's URL.
        HashSet<string> savedUrls = allJobs
            .SelectMany(j => new[] { j.Id, j.Url })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        allJobs.AddRange(discovered.Where(j => !savedUrls.Contains(j.Id) && !savedUrls.Contains(j.Url)));
        RefreshAppliedToday();
        JsonNode context = await contextTask;
        // The résumé source is downloaded only when the context says it is ready; a 404 sets it
        // empty, and other errors escape the method.
        bool ready = context["resume_source_ready"]?.GetValue<bool>() == true;
        if (ready)
        {
            try
            {
                byte[] resumeSource = await cloud.DownloadAsync("v1/context/resume/source");
                SetResumeSource(Encoding.UTF8.GetString(resumeSource));
            }
            catch (ApiException error) when (error.Status == System.Net.HttpStatusCode.NotFound)
            {
                SetResumeSource("");
            }
        }
        else SetResumeSource("");
        ScoreJobs(allJobs);
        ApplyFilters(selectedId);
        // Queue validation runs without being awaited, tagged with the current user id.
        _ = ValidateQueueAsync(cloud.UserId);
        context = await contextTask;
        LoadContext(context);
        LoadTargetRoles();
        LoadLocalWorkspace();
        // The account label shows the profile's full name when non-empty, else the account email.
        AccountText.Text = Profile.FirstOrDefault(r => r.Key == "personal.full_name")?.Value is { Length: > 0 } name
            ? name : cloud.Email;
        WorkspaceActions.Visibility = Visibility.Visible; Workspace.Visibility = Visibility.Visible;
        // While the update panel is visible the workspace is hidden, though its layout space stays
        // reserved.
        SignInUpdateButton.Visibility = Visibility.Collapsed; if (UpdatePanel.Visibility == Visibility.Visible) Workspace.Visibility = Visibility.Hidden;
        AuthPanel.Visibility = Visibility.Collapsed;
        // Inbox loading runs without being awaited.
        _ = LoadInboxIfSelectedAsync();
        StatusText.Text = "";
        // contextTask has already completed, so awaiting it again returns the same node.
        bool onboardingComplete = (await contextTask)["completed"]?.GetValue<bool>() == true;
        if (!onboardingComplete)
        {
            // Switches the inspector to its second tab before the dialog opens.
            InspectorTabs.SelectedIndex = 1;
            ProfileSetupWindow setup = new(
                cloud, Profile, (await contextTask)["context"]?["resume_ready"]?.GetValue<bool>() == true, WorkdayVault,
                RefreshWorkdaySites, () => !ignoreAutomaticSettingsChange, SaveAutomaticCheckboxPreference)
            { Owner = this };
            // ShowDialog blocks until the setup window closes.
            setup.ShowDialog();
            // Logout from the dialog signs out and ends the refresh.
            if (setup.LogoutRequested)
            {
                await SignOutWorkspaceAsync();
                return;
            }
            if (setup.ResumeChanged) InvalidateResumeDocumentCache();
            // Context and résumé source are reloaded and jobs rescored when the dialog was
            // accepted or the résumé changed, keeping the earlier selection; a 404 again means an
            // empty source.
            if (setup.DialogResult == true || setup.ResumeChanged)
            {
                context = await cloud.CallAsync("v1/onboarding");
                LoadContext(context);
                try
                {
                    byte[] resumeSource = await cloud.DownloadAsync("v1/context/resume/source");
                    SetResumeSource(Encoding.UTF8.GetString(resumeSource));
                }
                catch (ApiException error) when (error.Status == System.Net.HttpStatusCode.NotFound)
                {
                    SetResumeSource("");
                }
                ScoreJobs(allJobs);
                ApplyFilters(selectedId);
            }
        }
        // The selected job's page is opened only when no browser exists yet.
        if (JobsGrid.SelectedItem is JobRow selectedJob && browser is null)
            await NavigateAsync(selectedJob.Url);
        ConfigureWorkdaySettings();
        UpdateContextMetrics();
        if (JobsGrid.SelectedItem is JobRow selectedResumeJob) await LoadResumeCardAsync(selectedResumeJob, false);
        // Reads the context loaded last, so a setup completed in the dialog above can start the
        // tour in this same call.
        if (!localWorkspace.TourPresented && context["completed"]?.GetValue<bool>() == true)
            StartTour();
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Opens the setup dialog on demand. It reloads the workspace only when the dialog was accepted
    /// or the résumé changed; logging out from it signs out instead.
    /// </summary>
    private async Task RunSetupAsync()
    {
        var context = await cloud.CallAsync("v1/onboarding");
        var setup = new ProfileSetupWindow(cloud, Profile,
            context["context"]?["resume_ready"]?.GetValue<bool>() ?? false,
            WorkdayVault, RefreshWorkdaySites,
            () => localWorkspace.AutoAcceptCheckboxes,
            SaveAutomaticCheckboxPreference) { Owner = this };
        setup.ShowDialog();
        if (setup.LogoutRequested)
        {
            await SignOutWorkspaceAsync();
            return;
        }
        if (setup.ResumeChanged) InvalidateResumeDocumentCache();
        // A null DialogResult counts as not accepted.
        if (!setup.DialogResult.GetValueOrDefault() && !setup.ResumeChanged) return;
        // The context baseline is marked stale before LoadWorkspaceAsync runs.
        contextBaselineReady = false;
        await LoadWorkspaceAsync();
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Cancels every external-scheme launch from a page and shows a status message instead, so no
    /// outside application is opened from here.
    /// </summary>
    private void HandleExternalLaunch(object? _, CoreWebView2LaunchingExternalUriSchemeEventArgs args) {
        args.Cancel = true;
        StatusText.Text = "Keep this application in Evrovia. Open the employer's web application link here.";
    }
}

public partial class MainWindow
{

    /// <summary>
    /// Runs for each top-level navigation of a tab. A refused address is cancelled before any state
    /// changes. Otherwise it bumps the tab's revision, marks it loading and forgets its frames;
    /// outside auto apply it flags the tab's unapplied reviews as needing attention; for the active
    /// tab it also bumps navigationRevision and resets the plan, which invalidates any running scan
    /// or fill.
    /// </summary>
    private void PageNavigationStarting(ApplicationTab tab, object? _, CoreWebView2NavigationStartingEventArgs args) {
        if (!EmbeddedBrowserPolicy.CanNavigate(args.Uri)) {
            args.Cancel = true;
            return;
        }
        tab.Revision++;
        tab.Loading = true;
        // Frames of the old document are dropped; the FrameCreated handler registers those of the
        // new one.
        tab.Frames.Clear();
        // Reviews change only while auto apply is not running; each matching non-applied review
        // loses Ready, gets the needs_attention state, and the change is saved at once.
        if (autoApplyCancellation is null) {
            foreach (var review in Reviews.Where(r => r.TabId == tab.Id && r.State != "applied")) {
                review.Ready = false;
                review.State = "needs_attention";
                review.Message = "The application page changed. Review it or retry preparation.";
            }
            SaveLocalWorkspace();
            RefreshReviews();
        }
        if (ReferenceEquals(activeTab, tab)) {
            // ScanFormAsync, FillAsync and AttachResume compare this counter with the value they
            // captured and throw when it differs.
            navigationRevision++;
            browserLoading = true;
            UpdateBrowserEmptyState();
            ResetPlan();
        }
    }
}

public partial class MainWindow
{

    /// <summary>
    /// Clears the loading flag for any tab, but updates the address bar, empty state and form
    /// buttons only for the active one. A failed load shows a message only for the active tab and
    /// not when the navigation was cancelled.
    /// </summary>
    private void PageNavigationCompleted(ApplicationTab tab, object? _, CoreWebView2NavigationCompletedEventArgs args) {
        tab.Loading = false;
        if (ReferenceEquals(activeTab, tab)) {
            browserLoading = false;
            BrowserAddress.Text = tab.View.Source?.AbsoluteUri ?? "";
            UpdateBrowserEmptyState();
            UpdateFormActions();
        }
        if (!args.IsSuccess
            && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
            && ReferenceEquals(activeTab, tab))
            StatusText.Text = "The page could not load. Check the URL and try again.";
    }
}

public partial class MainWindow
{
	/// <summary>
	/// Opens a search in the active tab and polls up to 15 seconds, every 500 ms, for job links,
	/// with the same page checks as SearchLinkedInAsync. Here only links with no row in allJobs
	/// pass, whatever its state, and reviews are not consulted, so every found entry is a new
	/// placeholder row marked discovered.
	/// </summary>
	private async Task LinkedInSearchAsync()
    {
        await RefreshLinkedInSelectionAsync();
        if (!linkedInSignedIn) throw new InvalidOperationException("Sign in to LinkedIn before searching.");
        var role = LinkedInRoleInput.Text.Trim();
        var location = LinkedInLocationInput.Text.Trim();
        if (role.Length == 0 || location.Length == 0) throw new InvalidOperationException("Enter a role and location.");
        await NavigateAsync("https://www.linkedin.com/jobs/search/?f_AL=true&f_TPR=r259200" +
            "&keywords=" + Uri.EscapeDataString(role) +
            "&location=" + Uri.EscapeDataString(location));
        var tab = activeTab; await WaitForTabAsync(tab);
        var found = new JobRow[0]; var timer = Stopwatch.StartNew();
        while (timer.Elapsed < TimeSpan.FromSeconds(15))
        {
            if (activeTab != tab || tab.View.Source == null || !IsLinkedIn(tab.View.Source)) throw new InvalidOperationException("The LinkedIn search page changed.");
            var links = JsonNode.Parse(await tab.View.ExecuteScriptAsync(
                "[...new Set([...document.querySelectorAll('a[href*=\"/jobs/view/\"]')].map(link=>link.href.match(/\\/jobs\\/view\\/(\\d+)/)?.[1]).filter(Boolean))].slice(0,25).map(id=>'https://www.linkedin.com/jobs/view/'+id+'/')")) as JsonArray;
            if (links?.Count > 0) { found = links.Select(link => link.ToString()).Where(link => allJobs.All(job => job.Id != link)).Select(link => allJobs.FirstOrDefault(job => job.Id == link) ?? new JobRow { IsDiscovered = true, Data = new JsonObject { ["id"]=link, ["url"]=link, ["title"]="LinkedIn role", ["company"]="LinkedIn", ["state"]="new" } }).ToArray(); break; }
            await Task.Delay(500);
        }
        foreach (var job in found) if (!allJobs.Any(existing => existing.Id == job.Id)) allJobs.Add(job);
        // Refilters with no job to reselect.
        ApplyFilters(null);
        LinkedInSessionStatus.Text = found.Length == 0 ? "No recent Easy Apply results matched this search." : $"Found {found.Length} LinkedIn jobs. Add the jobs you want to Auto Apply first.";
    }
}

public partial class MainWindow
{
    // Selects the current LinkedIn posting shown in the active tab.
    async Task LinkedInSelectAsync() {
        // checkingLinkedIn keeps a second call from starting while one is running, and nothing
        // happens while signed out of the cloud account.
        if (checkingLinkedIn || !cloud.SignedIn) return;
        // The tab, user and, below, the revision are captured so results that arrive after a
        // switch, sign-out or navigation are dropped.
        var tab = activeTab; var user = cloud.UserId;
        var current = tab?.View.Source;
        // Off LinkedIn the panel hides, the selection clears and any typed password is wiped.
        if (current is null || !IsLinkedIn(current)) { LinkedInSessionPanel.Visibility = Visibility.Collapsed; linkedInSelection = null; LinkedInPasswordInput.Clear(); return; }
        LinkedInSessionPanel.Visibility = Visibility.Visible;
        ApplicationsNav.Style = CompaniesNav.Style = (System.Windows.Style)FindResource("NavigationButton");
        LinkedInNav.Style = (System.Windows.Style)FindResource("SelectedNavigationButton");
        // A loading tab is left for a later call, after the panel and navigation styles are
        // already shown.
        if (tab!.Loading) return;
        var revision = tab.Revision; checkingLinkedIn = true;
        // Any exception from the scripts or parsing is swallowed by the empty catch, and the
        // finally always clears checkingLinkedIn.
        try {
            // The page script reports three flags: a visible password input, a verification
            // challenge in the path or a visible captcha or code field, and a signed-in navigation
            // element.
            var state = JsonNode.Parse(await tab.View.ExecuteScriptAsync("(() => { const visible=e=>e.getClientRects().length>0; const password=[...document.querySelectorAll('input[type=password]')].some(visible); const challenge=/checkpoint|challenge/.test(location.pathname)||[...document.querySelectorAll('input,iframe')].some(e=>visible(e)&&/captcha|one-time-code|verification.?code/i.test([e.name,e.title,e.autocomplete,e.getAttribute('src')].join(' '))); const signedIn=!!document.querySelector('.global-nav__me,a[href*=\"/mynetwork/\"],button[data-control-name=nav.settings]'); return {password,challenge,signedIn}; })()"));
            // The same staleness test follows each await.
            if (activeTab != tab || user != cloud.UserId || revision != tab.Revision) return;
            linkedInSignedIn = state?["signedIn"]?.GetValue<bool>() == true;
            LinkedInLoginFields.Visibility = state?["password"]?.GetValue<bool>() == true ? Visibility.Visible : Visibility.Collapsed;
            // Status priority: a challenge first, then signed in, then a visible password field,
            // then the default prompt.
            LinkedInSessionStatus.Text = state?["challenge"]?.GetValue<bool>() == true ? "Complete LinkedIn verification in this browser, then check the session." : linkedInSignedIn ? "LinkedIn signed in · persistent browser ready":  state?["password"]?.GetValue<bool>() == true ? "Sign in once. LinkedIn’s session stays in this account’s browser." : "Open LinkedIn sign-in in the browser, or select a job to continue.";
            var result = JsonNode.Parse(await tab.View.ExecuteScriptAsync(Script("capture-job")));
            if (activeTab != tab || user != cloud.UserId || revision != tab.Revision) return;
            // A capture is accepted only with an absolute address under /jobs/view/ and a
            // description of at least 100 characters; a 99-character description leaves the
            // current selection unchanged.
            if (!Uri.TryCreate(result?["url"]?.ToString(), UriKind.Absolute, out var posting) || !posting.AbsolutePath.StartsWith("/jobs/view/", StringComparison.OrdinalIgnoreCase) || (result?["full_description"]?.ToString().Length ?? 0) < 100) return;
            // The same posting selected again is not reloaded.
            if (linkedInSelection?.Id == posting.AbsoluteUri) return;
            // The id is set to the parsed absolute address so it matches row ids in allJobs; a new
            // row then takes this captured object as its Data.
            result!["id"] = posting.AbsoluteUri;
            linkedInSelection = allJobs.FirstOrDefault(j => j.Id == posting.AbsoluteUri) ?? new JobRow { Data = result, IsDiscovered = true };
            // The tab keeps the job so its pop-ups open for the same job, and the detail panel is
            // filled from the row.
            tab.Job = linkedInSelection; JobTitle.Text = linkedInSelection.Title; JobCompany.Text = linkedInSelection.Company;
            JobDescription.Text = linkedInSelection.Data["full_description"]?.ToString() ?? "";
            // Only this row is scored before its match summary is shown; the résumé filename and
            // card then follow its id.
            ScoreJobs(new(linkedInSelection)); MatchSummary.Text = linkedInSelection.MatchSummary; UpdateResumeFilename(linkedInSelection.Id);
            await LoadResumeCardAsync(linkedInSelection, false);
        } catch (Exception) {
        } finally { checkingLinkedIn = false; }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Scans the current page's form and builds the answer plan. It requires a loaded page that is
    /// not manual-only, runs the scan script keyed to this call and polls for up to 45 seconds,
    /// sends the fields to the application-plan endpoint, and checks the page again after every
    /// wait. Planned answers become included rows; manual fields become excluded rows. scannedUrl
    /// is set only at the end, which is what FillAsync checks.
    /// </summary>
    private async Task ScanFormAsync()
    {
        await FlushAnswerEditsAsync();
        await EnsureBrowserAsync();
        ShowBrowser();
        // The old plan is cleared before any check, so a failed scan leaves an empty plan.
        ResetPlan();
        if(browserLoading)throw new InvalidOperationException("Wait for the application page to finish loading, then scan again.");
        string? page=browser.Source?.AbsoluteUri;
        if(page is null)throw new InvalidOperationException("Open an application form first.");
        long revision=navigationRevision;
        // Sites marked manual-only are refused before any script runs.
        if(ManualOnly(WebUri(page)))throw new InvalidOperationException("This site requires you to complete the application manually.");
        // A quoted GUID literal identifies this scan; the script stores its result only while
        // __evroviaScanRun still equals it, so an earlier scan's late result is ignored.
        string scanId=JsonSerializer.Serialize(Guid.NewGuid().ToString("N"));
        await browser.ExecuteScriptAsync($"window.__evroviaScanRun={scanId}; window.__evroviaScanResult=null; Promise.resolve({Script("scan")}).then(fields => {{if(window.__evroviaScanRun==={scanId}) window.__evroviaScanResult={{fields,unlabeledRequired:window.__evroviaUnlabeledRequired}};}}, error => {{if(window.__evroviaScanRun==={scanId}) window.__evroviaScanResult={{error:String(error)}};}});");
        JsonArray? fields=null;
        bool hasUnlabeledRequired=false;
        // The delay sits in the loop's step, so the first poll runs at once and later ones every
        // 50 ms until 45 seconds pass.
        for(DateTime deadline=DateTime.UtcNow.AddSeconds(45);DateTime.UtcNow<=deadline;await Task.Delay(50)){
            if(revision!=navigationRevision||browser.Source?.AbsoluteUri!=page)throw new InvalidOperationException("The page changed. Scan the new form again.");
            JsonNode? message=JsonNode.Parse(await browser.ExecuteScriptAsync($"window.__evroviaScanRun==={scanId} ? window.__evroviaScanResult : null"));
            if(message?["error"]!=null)throw new InvalidOperationException("Could not read this form. Open the application and scan again.");
            // A null message or one without fields keeps the loop polling.
            fields=message?["fields"]?.AsArray();
            if(fields!=null){hasUnlabeledRequired=message?["unlabeledRequired"]?.GetValue<bool>()==true;break;}
        }
        // After the deadline the run marker is cleared so a late result is not stored, then the
        // scan fails.
        if(fields==null){await browser.ExecuteScriptAsync($"if(window.__evroviaScanRun==={scanId}) window.__evroviaScanRun=null;");throw new InvalidOperationException("Scanning timed out. Open the form and try again.");}
        // An empty field list fails with a hint about an unlabeled required field when the page
        // reported one.
        if(fields.Count==0)throw new InvalidOperationException(hasUnlabeledRequired?"Complete the unlabeled required field directly on the employer’s form.":"No supported application fields are visible. Open the application form and try again.");
        // The job id is null when no grid row is selected.
        JsonNode result=await cloud.CallAsync("v1/application-plan",new{job_id=(JobsGrid.SelectedItem as JobRow)?.Id,fields});
        // The server call awaits, so the page is checked again before its plan is used.
        if(revision!=navigationRevision||browser.Source?.AbsoluteUri!=page)throw new InvalidOperationException("The page changed. Scan the new form again.");
        // Maps each field id to its options; fields without an id are skipped, and two fields with
        // the same id make ToDictionary throw ArgumentException.
        var fieldsById=fields.Where(field=>field?["id"]!=null).ToDictionary(field=>field!["id"]!.ToString(),FieldOptions,StringComparer.Ordinal);
        foreach(JsonNode? answer in result["plan"]?["planned"]?.AsArray()??[])if(answer!=null){
            string id=answer["id"]!.ToString();
            // A planned answer whose id was not scanned gets no options.
            AnswerOption[] options=fieldsById.GetValueOrDefault(id)??[];
            // ChoiceValue fits the proposed value to the field's options; the type defaults to
            // text.
            Plan.Add(new AnswerRow{Id=id,Label=answer["label"]!.ToString(),Value=ChoiceValue(answer["value"]?.ToString()??"",options),Type=answer["type"]?.ToString()??"text",Options=options});
        }
        JsonArray manual=result["plan"]?["manual"]?.AsArray()??[];
        // Password, file and hidden fields are never listed; other manual fields are added
        // unchecked with no value, for the user to answer.
        foreach(JsonNode? manualField in manual.Where(x=>x!=null&&x["type"]?.ToString()is not("password"or"file"or"hidden"))){
            string id=manualField!["id"]!.ToString();
            AnswerOption[] options=fieldsById.GetValueOrDefault(id)??[];
            Plan.Add(new AnswerRow{Id=id,Label=manualField["label"]!.ToString(),Type=manualField["type"]?.ToString()??"text",Options=options,Include=false});
        }
        // Recording scannedUrl here, after every check, is what lets FillAsync run on this page.
        scannedUrl=page;PlanPanel.Visibility=Visibility.Visible;InspectorTabs.SelectedIndex=0;
        // With auto accept on, each eligible row is set to Yes and included unless its scanned
        // field belongs to a history section or its manual reason mentions verification, captcha
        // or a security challenge, matched case-insensitively.
        if(localWorkspace.AutoAcceptCheckboxes)foreach(AnswerRow row in Plan.Where(ApplicationCheckboxPolicy.Eligible)){
            JsonNode? source=fields.FirstOrDefault(field=>field?["id"]?.ToString()==row.Id);
            JsonNode? issue=manual.FirstOrDefault(field=>field?["id"]?.ToString()==row.Id);
            if(source?["history_section"]==null&&!System.Text.RegularExpressions.Regex.IsMatch(issue?["reason"]?.ToString()??"","verification|captcha|security challenge",System.Text.RegularExpressions.RegexOptions.IgnoreCase)){row.Value="Yes";row.Include=true;}
        }
        // The change handler is attached after the auto-accepted values were set, so those edits
        // do not raise it.
        foreach(AnswerRow row in Plan)row.PropertyChanged+=PlanAnswerChanged;
        ScanButtonLabel.Text="Scan again";FormStatus.Text="Review the answers below, then fill approved fields.";ApplicationScroll.ScrollToTop();UpdateFormActions();
        // The count includes manual rows; for example 8 planned and 3 manual text fields read 11
        // questions and 3 fields needing attention.
        PlanInfo.Text=$"{Plan.Count} questions to review. {manual.Count} fields need your attention. Uncheck any answer you do not want to fill.";
        if(hasUnlabeledRequired)FormStatus.Text+=" Complete the unlabeled required field directly on the employer’s form.";
        StatusText.Text=hasUnlabeledRequired?"Complete the unlabeled required field directly on the employer’s form.":"Review the answers, then choose Fill approved fields.";
        RecordTourEvent("scanned",(JobsGrid.SelectedItem as JobRow)?.Id);
    }
}

public partial class MainWindow
{
        
        /// <summary>
        /// Fills the form, then attaches the job's résumé. FillAsync errors surface unchanged; any
        /// failure after it, including a page change, is rethrown with a note that fields were
        /// filled and the résumé needs attention. The document is fetched and checked, sent to the
        /// attach script, retried while the page reports a pending upload, and when nothing
        /// attaches a model picks among upload candidates for a second try.
        /// </summary>
        private async global::System.Threading.Tasks.Task AttachResume() {
            // Job, page address and revision are captured before filling, and RequirePage compares
            // against them after each await.
            var jobId = (JobsGrid.SelectedItem as JobRow)?.Id;
            var pageUrl = scannedUrl;
            var revision = navigationRevision;
            void RequirePage() {
                if (navigationRevision != revision || browser?.Source?.AbsoluteUri != pageUrl) throw new InvalidOperationException("The page changed. Scan the new form again.");
            }
            await FillAsync();
            try {
                RequirePage();
                var document = await cloud.CallAsync("v1/application-documents", new { jobId });
                // Documents.VerifiedBytes supplies the bytes that are hashed and uploaded.
                var bytes = Documents.VerifiedBytes(document);
                var filename = DocumentFilename(jobId ?? "", document);
                RequirePage();
                // The hash is the uppercase hex SHA-256 of the bytes, 64 characters; previous
                // résumé names go along with the document.
                var result = JsonSerializer.Serialize(new { pageUrl, filename, hash = Convert.ToHexString(SHA256.HashData(bytes)), usedResumeNames = localWorkspace.PreviousResumeNames.ToArray(), bytes = Convert.ToBase64String(bytes) });
                var raw = await browser.ExecuteScriptAsync(Script("attach-resume").Replace("__DOCUMENT__", result));
                var action = JsonNode.Parse(raw);
                RequirePage();
                // Retries at most 16 times, 250 ms apart, about four seconds, while the script
                // reports a replacement or upload acknowledgement pending; the same payload is
                // sent each time.
                for (var attempt = 0; attempt < 16 && action?["reason"]?.ToString() is "replacement_pending" or "upload_acknowledgement_pending"; attempt++) {
                    await Task.Delay(250);
                    RequirePage();
                    raw = await browser.ExecuteScriptAsync(Script("attach-resume").Replace("__DOCUMENT__", result));
                    action = JsonNode.Parse(raw);
                }
                // A résumé already on the form stops the upload rather than adding a second one;
                // this error is also wrapped by the catch below.
                if (action?["reason"]?.ToString() == "existing_resume_needs_review") throw new InvalidOperationException("Check the existing résumé in the employer form. Evrovia did not upload a duplicate.");
                if (action?["attached"]?.GetValue<bool>() != true) {
                    // Only when nothing was attached, the script lists upload candidates and
                    // ResumeUploadModel picks one by field id.
                    FormStatus.Text = "Using local CLM to identify the résumé upload field…";
                    var fieldReport = JsonSerializer.Serialize(new { pageUrl, uploadCandidates = true });
                    var fields = JsonNode.Parse(await browser.ExecuteScriptAsync(Script("attach-resume").Replace("__DOCUMENT__", fieldReport)))?["fields"] as JsonArray;
                    var chosenId = await ResumeUploadModel.ChooseAsync(fields);
                    RequirePage();
                    var chosen = fields?.FirstOrDefault(field => field?["fieldId"]?.ToString() == chosenId);
                    // The second attempt names the chosen field and omits the hash and previous
                    // names; a null or unknown choice leaves the failed result.
                    if (chosenId is not null && chosen is not null) {
                        result = JsonSerializer.Serialize(new { pageUrl, filename, bytes = Convert.ToBase64String(bytes), fieldId = chosenId, label = chosen["label"]?.ToString() });
                        action = JsonNode.Parse(await browser.ExecuteScriptAsync(Script("attach-resume").Replace("__DOCUMENT__", result)));
                        RequirePage();
                    }
                }
                // Still unattached after both attempts ends in an error.
                if (action?["attached"]?.GetValue<bool>() != true) {
                    throw new InvalidOperationException("Could not identify a unique résumé upload field. Select the résumé attachment on the page, or use Download PDF and attach it manually.");
                }
                FormStatus.Text += " Résumé attached. Review before applying.";
                StatusText.Text = FormStatus.Text;
            } catch (Exception ex) {
                // The failure note is appended to the fill status before the exception is wrapped
                // with the inner message.
                FormStatus.Text += " Résumé was not attached.";
                throw new InvalidOperationException("Fields were filled, but résumé attachment needs attention. " + ex.Message, ex);
            }
        }
}

public partial class MainWindow
{

    /// <summary>
    /// Asks the cloud GPT search for jobs matching target roles and skills, then merges them into
    /// allJobs. The button stays disabled until the handler ends. Roles are parsed with the current
    /// title as input and capped at 8 entries of up to 100 characters; skills are capped at 20.
    /// Errors other than cancellation show in the status bar.
    /// </summary>
    private async void SearchGptLinks(object sender, RoutedEventArgs e)
    {
        var button = (sender as Button)!;
        button.IsEnabled = false;
        try
        {
            var currentTitle = Profile.FirstOrDefault(p => p.Key == "experience.current_title")?.Value ?? "";
            var roles = KeywordMatcher.ParseRoles(SearchRolesText, currentTitle).Where(value => value.Length <= 100).Take(8).ToArray();
            if (roles.Length == 0) throw new InvalidOperationException("Choose at least one target role before searching.");
            SaveTargetRoles();
            // Skills split on commas and newlines, trimmed, with empties dropped; for example C#,
            // , SQL followed by Go on a new line gives C#, SQL and Go.
            var skills = SearchSkillsText.Split([',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(value => value.Length <= 100).Take(20).ToArray();
            var signedInUserId = cloud.UserId;
            var response = await cloud.CallAsync("v1/jobs/gpt-search", new { roles, skills });
            // The response is dropped when the window closed, the user signed out or a different
            // user signed in during the call.
            if (windowClosed || !cloud.SignedIn || cloud.UserId != signedInUserId) return;
            var jobs = new List<JobRow>();
            foreach (var current in ((response["jobs"] as JsonArray) ?? []).OfType<JsonObject>())
            {
                // Each row gets a deep copy of its object, so it shares no nodes with the
                // response.
                var job = new JobRow { Data = current.DeepClone() };
                // Already applied postings are skipped entirely.
                if (AlreadyApplied(job)) continue;
                // A row for the same application is replaced in place, keeping its position;
                // others are appended.
                var existing = allJobs.FindIndex(saved => SameApplication(saved, job));
                if (existing >= 0) allJobs[existing] = job;
                else allJobs.Add(job);
                jobs.Add(job);
            }
            // Rescoring, refiltering and the tour event happen only when at least one job was
            // kept.
            if (jobs.Count > 0)
            {
                ScoreJobs(allJobs);
                ApplyFilters(null);
                RecordTourEvent("searched", null);
            }
            var sources = ((response["sources"] as JsonArray) ?? []).OfType<JsonObject>().ToArray();
            // Jobs whose destination already has a ready review are left out before the matches
            // are reviewed with the sources.
            var selected = ReviewGptMatches(jobs.Where(job => !Reviews.Any(review => review.Ready && AutoApplyPolicy.Destination(review.JobUrl) == AutoApplyPolicy.Destination(job.Url))).ToArray(), sources);
            DiscoveryMessage.Text = jobs.Count == 0
                ? "GPT found no verified matches."
                : $"GPT found {jobs.Count} verified matches.";
            StatusText.Text = DiscoveryMessage.Text;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            // Re-enabled in every case, including a cancellation that the filter lets through.
            button.IsEnabled = true;
        }
    }
}

public partial class MainWindow
{

    /// <summary>
    /// Runs one catalog search page at a time. A call made while a search runs cancels it, unless
    /// prepareOnly, and returns. The query signature decides whether paging restarts; results
    /// update known rows, batch new ones and record their order. The finally merges the ranked
    /// batch only if the same user and search epoch are still current; prepareOnly stores it for
    /// later instead of showing it.
    /// </summary>
    private async Task ContinueDiscoveryAsync(bool prepareOnly = false, string? queryOverride = null)
    {
        if (searchCancellation is not null)
        {
            // A visible call stops the running search; a prepare call leaves it alone.
            if (!prepareOnly) searchCancellation.Cancel();
            return;
        }
        // The source is disposed when the method ends, after the finally has cleared
        // searchCancellation.
        using var cancellation = new CancellationTokenSource();
        searchCancellation = cancellation;
        var token = cancellation.Token;
        var userId = cloud.UserId;
        // Capturing the user and epoch lets a response for an older search or another user be
        // discarded.
        var epoch = searchEpoch;
        var searched = 0;
        var batch = new List<JobRow>();
        // seen stops an id from being batched twice within one response, in any letter case.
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
            // Filter indexes map to day limits, for example index 2 to 3 days; index 0 or any
            // other gives no limit.
            var days = PostedFilter.SelectedIndex switch { 1 => 1, 2 => 3, 3 => 7, _ => (int?)null };
            var workMode = WorkModeFilter.SelectedIndex switch { 1 => "remote", 2 => "hybrid", 3 => "onsite", _ => "" };
            // Any change in roles, collection, company, skills, days, work mode, location or
            // companies gives a new signature, which restarts paging from offset 0 with the
            // prepared batch cleared.
            var signature = string.Join("\n", roles) + "|" + collection + "|" + company?.Slug + "|"
                + string.Join("\n", skills) + "|" + days + "|" + workMode + "|"
                + searchLocationText + "|" + string.Join("\n", companies);
            // A visible search after the last page was reached also starts over from offset 0.
            var resetFeed = !searchHasMore && !prepareOnly;
            if (resetFeed) nextSearchOffset = 0;
            if (signature != lastSearchKey)
            {
                nextSearchOffset = 0;
                preparedBatch.Clear();
                lastSearchKey = signature;
                resetFeed = true;
            }
            var query = new Dictionary<string, object?> { ["roles"] = roles, ["skills"] = skills, ["company_slug"] = company?.Slug ?? "", ["collection"] = collection, ["work_mode"] = workMode, ["location"] = searchLocationText, ["companies"] = companies, ["offset"] = nextSearchOffset };
            // The day limit is capped by catalogMaxDays; for example 7 with a cap of 3 sends 3.
            if (days is not null) query["days"] = Math.Min(days.Value, catalogMaxDays);
            // The catalog generation from the previous page goes only with continuation pages.
            if (nextSearchOffset > 0 && latestCatalogGeneration is not null) query["catalog_generation"] = latestCatalogGeneration.Value;
            var response = await cloud.SearchCatalogAsync(query, token);
            // The user may stop the visible search, or a previous one may finish late; neither may
            // add stale jobs to the table they are already reviewing.
            if (userId != cloud.UserId || epoch != searchEpoch) throw new OperationCanceledException();
            // The recorded order is cleared on a restarted feed or when the server says it reset.
            if (resetFeed || (response["reset"]?.GetValue<bool>() ?? false)) latestSearchJobOrder.Clear();
            latestCatalogGeneration = response["refreshed_at"]?.GetValue<long>();
            var jobs = response["jobs"]?.AsArray() ?? [];
            // Without a searched count, the number of returned jobs is used.
            searched = response["searched"]?.GetValue<int>() ?? jobs.Count;
            // Keeps the first row for each id, case-insensitively, so repeated ids in allJobs do
            // not make ToDictionary throw.
            var known = allJobs.GroupBy(job => job.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            foreach (JsonNode? node in jobs)
            {
                if (node is not JsonObject data || string.IsNullOrWhiteSpace(data["id"]?.ToString())) continue;
                var id = data["id"]!.ToString();
                // Applied jobs are skipped and not recorded in the order.
                if (known.TryGetValue(id, out var job) && job.State == "applied") continue;
                var score = data["fit_score"]?.GetValue<int>();
                var matchedSkills = data["matched_skills"]?.AsArray()
                    .Select(skill => skill?.ToString() ?? "").ToArray() ?? [];
                // Known rows get the new score and skills in place; unknown ids become discovered
                // rows with a deep-copied object, once per id.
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
                // TryAdd keeps the first position; for example ids A, B, A record A at 0 and B at
                // 1.
                latestSearchJobOrder.TryAdd(id, latestSearchJobOrder.Count);
            }
            searchHasMore = response["has_more"]?.GetValue<bool>() ?? false;
            // A missing next offset resets to 0.
            nextSearchOffset = response["next_offset"]?.GetValue<int>() ?? 0;
            RecordTourEvent("searched");
            // Without a server total, the number of recorded jobs is shown.
            var matches = response["total"]?.GetValue<int>() ?? latestSearchJobOrder.Count;
            if (response["policy"] is JsonObject policy) ApplyCatalogPolicy(policy);
            DiscoveryMessage.Text = $"{catalogTitle} · {matches:N0} matches";
            if (response["notice"]?.ToString() is { Length: > 0 } notice) DiscoveryMessage.Text += $" · {notice}";
            StatusText.Text = DiscoveryMessage.Text;
        }
        catch (OperationCanceledException)
        {
            // Only a cancellation while this search is still current reports the pause and sets
            // searchHasMore so the button offers Continue; the check above throws only when it is
            // not current, so that case passes silently.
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
            // Merging happens only if the user and epoch are unchanged; rows batched before an
            // error are kept too.
            if (userId == cloud.UserId && epoch == searchEpoch)
            {
                var existing = allJobs.SelectMany(j => new[] { j.Id, j.Url })
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Ranked new rows are kept only when their URL is not already an id or URL in
                // allJobs.
                var newJobs = RankJobs(batch).Where(j => !existing.Contains(j.Url)).ToList();
                if (prepareOnly) preparedBatch = newJobs; else allJobs.AddRange(newJobs);
                // A prepared batch is appended at once when the queue end is already waiting for
                // it.
                if (waitingAtQueueEnd && prepareOnly) AppendPreparedJobs();
                if (!prepareOnly)
                {
                    // A visible search clears the text search and sets the status and sort filters
                    // to fixed entries before refiltering.
                    SearchInput.Clear();
                    StatusFilter.SelectedIndex = 5;
                    SortFilter.SelectedIndex = 4;
                }
                ApplyFilters();
                // The button offers Continue while the server reported more pages.
                LatestJobsButton.Content = searchHasMore ? "Continue search" : "Start search";
            }
            // Cleared in every case, so the next call can start a search.
            searchCancellation = null;
        }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Fills answers on an automation page and retries native choice fields one by one. When the
    /// fill reports no native choices its result is returned unchanged. Otherwise each choice,
    /// taken once per id, is matched to the single answer whose keywords fit, then tried by opening
    /// its options with the keyboard or by clicking it, each operation at most once. The returned
    /// object holds only the updated filled count and the ids still skipped.
    /// </summary>
    private async Task<JsonNode> RunAutomationFillAsync(AutoPage page, JsonArray answers, string owner, CancellationToken token)
    {
        var result = await RunPagePromiseAsync(page, Script("automation-fill").Replace("__ANSWERS__", answers.ToJsonString()), token, true);
        CheckAutoPage(page, owner, token);
        if (result["nativeChoices"] is not JsonArray nativeChoices)
            return result;
        var skipped = result["skipped"] as JsonArray ?? new JsonArray();
        var skippedIds = skipped.Select(value => value.ToString()).ToHashSet();
        var filled = result["filled"]?.GetValue<int>() ?? 0;
        // Only the first request for each id is tried.
        var requests = nativeChoices.Where(request => request is not null)
            .GroupBy(request => request["id"].ToString())
            .Select(group => group.First());
        foreach (var request in requests)
        {
            // SingleOrDefault throws InvalidOperationException when two answers match one request;
            // no match skips the request.
            var answer = answers.SingleOrDefault(value => value is not null && KeywordMatches(
                value["keywords"]?.AsArray() ?? new JsonArray(), request["pairHay"]?.ToString() ?? "",
                value["field"]?.ToString() is "operator" or "operatorEmployee" || (request["hay"]?.ToString()?.Contains("currently employee") ?? false)));
            if (answer is null)
                continue;
            Task<JsonNode> nativeCall(string mode) => RunAutomationNativeCallAsync(page, request, answer, mode);
            // select is tried first only on the top document when the request asks for it; inside
            // a frame the keyboard path is used.
            var operation = page.Frame is null && request["operation"]?.ToString() == "select" ? "select" : "open";
            var tried = new HashSet<string>();
            // tried lets each operation run at most once: for example a select that is not ready
            // falls back to open, and an open that fails ends the loop.
            while (tried.Add(operation))
            {
                CheckAutoPage(page, owner, token);
                // A select inside a frame is not attempted.
                if (page.Frame is not null && operation == "select")
                    break;
                // The open path first asks the page to inspect the options; the select path gets
                // the point to click.
                var native = await nativeCall(operation == "open" ? "inspect-options" : operation);
                CheckAutoPage(page, owner, token);
                if (native?["state"]?.ToString() != "native-ready")
                {
                    operation = "open";
                    continue;
                }
                var tab = page.Tab.View.CoreWebView2;
                if (operation == "open")
                {
                    // ArrowDown is pressed on the open path, and the single-answer fill below then
                    // picks the option.
                    await PressChoiceKeyAsync(page, "ArrowDown", 40, owner, token);
                }
                else
                {
                    // Press and release go to the same point; the release sits in a finally so a
                    // failed page check between them still lifts the button.
                    var x = native["x"].GetValue<double>();
                    var y = native["y"].GetValue<double>();
                    await tab.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                        JsonSerializer.Serialize(new { type = "mousePressed", x, y, button = "left", clickCount = 1 }));
                    try
                    {
                        CheckAutoPage(page, owner, token);
                    }
                    finally
                    {
                        await tab.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                            JsonSerializer.Serialize(new { type = "mouseReleased", x, y, button = "left", clickCount = 1 }));
                    }
                    // After the click the field is blurred and given 180 ms before verify checks
                    // that it committed.
                    await nativeCall("blur");
                    await Task.Delay(180, token);
                    CheckAutoPage(page, owner, token);
                    var committed = await nativeCall("verify");
                    CheckAutoPage(page, owner, token);
                    if (committed?["state"]?.ToString() == "committed")
                    {
                        // filled grows only when the id was still in the skipped set, so one field
                        // is never counted twice.
                        if (skippedIds.Remove(answer["id"].ToString()))
                            filled += 1;
                        break;
                    }
                }
                await Task.Delay(100, token);
                CheckAutoPage(page, owner, token);
                // Re-runs the fill with just this answer, then ends the options on the open path.
                var answered = await RunPagePromiseAsync(page, Script("automation-fill").Replace("__ANSWERS__", new JsonArray(answer.DeepClone()).ToJsonString()), token, true);
                CheckAutoPage(page, owner, token);
                if (operation == "open")
                    await nativeCall("end-options");
                // Example: a re-run reporting filled 1 removes the id from skipped and adds one to
                // filled; any other value tries the next operation.
                if (answered["filled"]?.GetValue<int>() == 1)
                {
                    if (skippedIds.Remove(answer["id"].ToString()))
                        filled += 1;
                    break;
                }
                // The next operation follows the re-run's first native choice, select or else
                // open.
                operation = (answered["nativeChoices"] as JsonArray)?.FirstOrDefault()?["operation"]?.ToString() == "select" ? "select" : "open";
            }
        }
        // Other properties of the first fill result are not carried into this object.
        return new JsonObject
        {
            ["filled"] = filled,
            ["skipped"] = new JsonArray(skippedIds.Select(id => (JsonNode)JsonValue.Create(id)).ToArray())
        };
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Checks the page first, then sends one choice operation for a field id to the
    /// automation-choice script and parses its reply, which must not be null.
    /// </summary>
    private async Task<JsonNode> AutomationChoiceAsync(AutoPage page, ApplicationTab owner, CancellationToken token, string id, string operation)
    {
        CheckAutoPage(page, owner, token);
        var payload = JsonSerializer.Serialize(new { kind = operation, value = new { id } });
        return JsonNode.Parse(await ExecutePageAsync(page, Script("automation-choice").Replace("__PAYLOAD__", payload)))!;
    }
}

public partial class MainWindow
{

    /// <summary>
    /// Sends a whole answer to the automation-choice script under the given kind, without a page
    /// check, and parses the reply.
    /// </summary>
    private static async Task<JsonNode> SendChoiceAnswerAsync(AutoPage page, JsonNode answer, string kind)
    {
        var input = await ExecutePageAsync(page, Script("automation-choice").Replace("__PAYLOAD__", JsonSerializer.Serialize(new { kind, value = answer })));
        return JsonNode.Parse(input)!;
    }
}

public partial class MainWindow
{

    /// <summary>
    /// Compares id and value as strings; two missing values count as equal, so a request without a
    /// value matches an answer with the same id and no value.
    /// </summary>
    private static bool ChoiceAnswerMatches(JsonNode request, JsonNode answer)
    {
        return answer?["id"]?.ToString() == request["id"]?.ToString() && answer?["value"]?.ToString() == request["value"]?.ToString();
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Records how much work and education history the page needs and has saved. It returns when
    /// the plan lacks summary or resume_history. Otherwise it hashes the history and counts, resets
    /// saved counts and verified flags when the hash changed, stores the expected counts and asks
    /// the page script; only a page that reports history as required sets the required flags and
    /// copies saved and verified values for each section it observed.
    /// </summary>
    async Task RecordHistoryCoverageAsync(AutoPage page, ApplicationReview review, JsonObject plan, string owner, CancellationToken token)
    {
        if (plan["summary"] is not JsonObject summary || summary["resume_history"] is not JsonObject source) return;
        var history = new JsonObject
        {
            ["work"] = HistoryEntries(source, "work", "title", "company"),
            ["education"] = HistoryEntries(source, "education", "school", "degree")
        };
        // Missing counts read as 0.
        var counts = new JsonObject
        {
            ["work"] = summary["work_history_count"]?.GetValue<int>() ?? 0,
            ["education"] = summary["education_history_count"]?.GetValue<int>() ?? 0
        };
        var payload = JsonSerializer.Serialize(new { history, counts });
        // The fingerprint is the uppercase hex SHA-256 of the serialized payload, so any change in
        // an entry or count gives a new value.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        // A new fingerprint discards saved counts and verification from the previous history.
        if (review.HistoryFingerprint != fingerprint)
        {
            review.HistoryFingerprint = fingerprint;
            review.SavedWork = 0;
            review.SavedEducation = 0;
            review.WorkHistoryVerified = false;
            review.EducationHistoryVerified = false;
        }
        review.ExpectedWork = counts["work"]!.GetValue<int>();
        review.ExpectedEducation = counts["education"]!.GetValue<int>();
        var coverage = JsonNode.Parse(await ExecutePageAsync(page, Script("automation-history-coverage").Replace("__PAYLOAD__", payload)));
        CheckAutoPage(page, owner, token);
        // A page that does not require history leaves the required flags untouched.
        if (coverage?["required"]?.GetValue<bool>() != true) return;
        review.HistoryRequired = true;
        if (coverage["workObserved"]?.GetValue<bool>() ?? false)
        {
            review.WorkHistoryRequired = true;
            review.SavedWork = coverage["work"]?["saved"]?.GetValue<int>() ?? 0;
            review.WorkHistoryVerified = coverage["work"]?["verified"]?.GetValue<bool>() ?? false;
        }
        if (coverage["educationObserved"]?.GetValue<bool>() ?? false)
        {
            review.EducationHistoryRequired = true;
            review.SavedEducation = coverage["education"]?["saved"]?.GetValue<int>() ?? 0;
            review.EducationHistoryVerified = coverage["education"]?["verified"]?.GetValue<bool>() ?? false;
        }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Starts auto apply for the selected review unless it is applied, auto apply is running or
    /// another operation is busy; a review whose job left allJobs gets a temporary row built from
    /// its id, URL, title and company.
    /// </summary>
    async void ReviewApplication(object? sender, RoutedEventArgs? e) {
        if (ReviewList.SelectedItem is not ApplicationReview review || review.State == "applied" || autoApplyCancellation is not null || busy) return; var job = allJobs.FirstOrDefault(j => j.Id == review.JobId) ?? new JobRow { Data = new JsonObject { ["id"] = review.JobId, ["url"] = review.JobUrl, ["title"] = review.Title, ["company"] = review.Company } };
        await StartAutoApplyAsync(new(job), true, false);
    }
}
