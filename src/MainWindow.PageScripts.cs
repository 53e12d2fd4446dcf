/*
 * Drives job-application pages inside WebView2 tabs, and manages those tabs and the Context answer
 * edits. Scripts packaged in the assembly run in the page or in a chosen frame. Long-running
 * scripts start a promise whose outcome is written into a window slot tagged with a fresh run key,
 * and the C# side polls that slot until it gets a result or an error, times out, or finds the page
 * changed. An AutoPage pairs a tab with the revision seen when it was observed, and polling and
 * key presses throw once that tab is no longer active or has moved on. Answer edits are queued per
 * row, debounced for 650 ms, sent to Context in batches, and kept in the local workspace when
 * sending fails.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using UglyToad.PdfPig;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Evrovia.Windows;

public partial class MainWindow
{
    private static string QuestionKey(AnswerRow row, string jobId)
    {
        // The key combines the label, type, option labels and job id.
        var key = AutoApplyPolicy.QuestionKey(row.Label, row.Type, row.Options.Select(option => option.Label), jobId);
        // A review row gets the job id and a "review" marker appended after unit separators, so
        // its key never equals the ordinary key for the same question.
        return row.ReviewExistingAnswer ? key + "\x1F" + jobId + "\x1Freview" : key;
    }

    private static AnswerOption[] AutoQuestionOptions(JsonNode field)
    {
        var options = FieldOptions(field).Where(option => option.Value.Length > 0 && option.Label.Length > 0).ToArray();
        // A checkbox with no usable options is offered as a Yes/No choice, so it can still be
        // asked as a question.
        return options.Length == 0 && field["type"]?.ToString() == "checkbox"
            ? new[] { new AnswerOption { Label = "Yes", Value = "Yes" }, new AnswerOption { Label = "No", Value = "No" } }
            : options;
    }

    private void ApplyBatchAnswers(JobRow job, JsonObject plan)
    {
        // Popup answers are keyed by normalized label, so each planned or manual field is matched
        // through AutoApplyPolicy.Normalize of its own label.
        if (!popupAnswers.TryGetValue(job.Id, out var answers)) return;
        var planned = plan["planned"]!.AsArray();
        var manual = plan["manual"]!.AsArray();
        // ToArray takes a snapshot because the loop moves fields from manual to planned while it
        // runs. Both arrays must exist in the plan, or the null-forgiving accesses above throw.
        foreach (var field in planned.Concat(manual).Where(field => field != null).ToArray())
        {
            var label = field!["label"]?.ToString() ?? "";
            var type = field["type"]?.ToString() ?? "text";
            if (!AutoApplyPolicy.Answerable(label, type) || !answers.TryGetValue(AutoApplyPolicy.Normalize(label), out var answer)) continue;
            field["value"] = answer;
            field["source"] = "human popup";
            // Planned fields are only overwritten; a manual field that now has an answer is also
            // moved into planned.
            if (!manual.Contains(field)) continue;
            manual.Remove(field);
            planned.Add(field);
        }
    }
    private async Task<AnswerOption[]> ReadActualChoiceOptionsAsync(AutoPage page, string id, string owner, CancellationToken token) {
        // The action and the control id are JSON-serialized, so they reach the script as quoted
        // string literals.
        async Task<JsonNode?> call(string action) => await RunPagePromiseAsync(page, $"({Script("automation-options")})({JsonSerializer.Serialize(action)}, {JsonSerializer.Serialize(id)})", token);
        // Only a control the script reports as "native-ready" is opened; any other state yields no
        // options.
        var inspection = await call("inspect-options"); if (inspection?["state"]?.ToString() != "native-ready") return [];
        try {
            // Open the native list briefly so its live options can be read; it is closed again afterwards.
            await PressChoiceKeyAsync(page, "ArrowDown", 40, owner, token);
            // Up to eight reads are made, with 40 ms waits after the first three and 90 ms after
            // the rest, so a list that never fills costs about 3×40 + 5×90 = 570 ms of delay
            // before returning empty.
            for (var attempt = 0; attempt < 8; attempt++) {
                if (await call("read-options") is JsonArray read && read.Count > 0)
                    return AutoQuestionOptions(new JsonObject { ["options"] = read.DeepClone() });
                // Short early delay catches fast native dropdowns; longer later delay allows slow lists.
                await Task.Delay(attempt < 3 ? 40 : 90, token);
            }
            return [];
        } finally {
            // Escape (virtual key 27) and "end-options" are sent only while the same tab is still
            // active at the same revision, so a key is never pressed into a page that has since
            // changed.
            if (!token.IsCancellationRequested && page.Tab.Revision == page.Revision && ReferenceEquals(activeTab, page.Tab)) {
                await PressChoiceKeyAsync(page, "Escape", 27, owner, token);
                await call("end-options");
            }
        }
    }

    private async Task PressChoiceKeyAsync(AutoPage page, string key, int virtualKey, string? owner, CancellationToken token)
    {
        // The page is checked before the key goes down. If the check between keyDown and keyUp
        // throws, the finally block still sends keyUp, so the key is not left held.
        CheckAutoPage(page, owner, token);
        var core = page.Tab.View.CoreWebView2;
        var values = new
        {
            type = "keyDown",
            key,
            windowsVirtualKeyCode = virtualKey,
            nativeVirtualKeyCode = virtualKey,
            autoRepeat = false,
            isKeypad = false,
            isSystemKey = false
        };
        // The event is sent through the DevTools protocol with matching Windows and native virtual
        // key codes, e.g. "ArrowDown" with 40.
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", JsonSerializer.Serialize(values));
        try { CheckAutoPage(page, owner, token); }
        finally { await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", JsonSerializer.Serialize(new { type = "keyUp", values.key, values.windowsVirtualKeyCode, values.nativeVirtualKeyCode, values.autoRepeat, values.isKeypad, values.isSystemKey })); }
    }

    private void CheckAutoPage(AutoPage page, string? owner, CancellationToken token)
    {
        CheckAutoApply(owner, token);
        // Throws when another tab is active, when this tab has a newer revision than the observed
        // one, or when the tab has been closed.
        if (!ReferenceEquals(activeTab, page.Tab) || page.Tab.Revision != page.Revision || !BrowserTabItems.Contains(page.Tab))
            throw new InvalidOperationException("The application page changed. Retry this job from Review.");
    }

    /// <summary>
    /// The page script src/Scripts/name.js, shipped in the assembly.
    /// </summary>
    private static string Script(string name)
    {
        // The resource is read on every call; a name with no matching resource throws instead of
        // returning an empty script.
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Evrovia.Windows.Scripts." + name + ".js")
            ?? throw new InvalidOperationException("The page script " + name + " is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    /// <summary>
    /// An AutoPage with a frame runs its scripts in that frame; otherwise they run in the tab's
    /// main document. The result comes back as a JSON string.
    /// </summary>
    private static Task<string> ExecutePageAsync(AutoPage page, string script) => page.Frame is null ? page.Tab.View.ExecuteScriptAsync(script) : page.Frame.ExecuteScriptAsync(script);

    private async Task<JsonNode?> FillAutoPageAsync(AutoPage page, JsonArray answers, string? owner, CancellationToken token)
    {
        // A run key of 32 hex digits, serialized as a quoted JS string literal so it can be pasted
        // straight into the scripts below.
        var quoted = JsonSerializer.Serialize(Guid.NewGuid().ToString("N"));
        // The answers are spliced into the fill script as JSON in place of __ANSWERS__. The
        // promise writes its result or error only while the slot still carries this run's key, so
        // an older run that settles late cannot overwrite a newer one.
        await ExecutePageAsync(page, $"window.__evroviaFillResult={{key:{quoted}}}; window.__evroviaScanRun={quoted}; Promise.resolve({Script("automation-fill").Replace("__ANSWERS__", answers.ToJsonString())}).then(result=>{{if(window.__evroviaFillResult?.key==={quoted}) window.__evroviaFillResult.result=result;}},error=>{{if(window.__evroviaFillResult?.key==={quoted}) window.__evroviaFillResult.error=String(error);}});");
        var timer = Stopwatch.StartNew();
        try
        {
            // Polls every 60 ms for at most 120 seconds. Each pass also re-checks the page and the
            // auto-apply owner, so a tab switch or stop ends the wait with an exception.
            while (timer.Elapsed < TimeSpan.FromSeconds(120))
            {
                token.ThrowIfCancellationRequested();
                CheckAutoPage(page, owner, token);
                // The page answers null when the slot belongs to another run, which parses to null
                // and keeps the loop waiting.
                var envelope = JsonNode.Parse(await ExecutePageAsync(page, $"window.__evroviaFillResult?.key==={quoted} ? window.__evroviaFillResult : null"));
                if (envelope?["error"] is { } error) throw new InvalidOperationException(error.ToString());
                if (envelope?["result"] is { } value) return value;
                await Task.Delay(60, token);
            }
            throw new TimeoutException("The application form took too long to respond. Retry it from Review.");
        }
        finally
        {
            // Cleanup clears the slots only if they still hold this run's key, leaving a newer run
            // intact; a failed cleanup is ignored and cancellation propagates.
            try { await ExecutePageAsync(page, $"if(window.__evroviaFillResult?.key==={quoted}) window.__evroviaFillResult=null; if(window.__evroviaScanRun==={quoted}) window.__evroviaScanRun=null;"); }
            catch (Exception error) when (error is not OperationCanceledException) { }
        }
    }

    /// <summary>
    /// The general form of the fill runner. The fill flag selects the fill slot and a 120 s limit;
    /// without it, the auto slot is used with a 45 s limit.
    /// </summary>
    private async Task<JsonNode?> RunPagePromiseAsync(AutoPage page, string expression, CancellationToken token, bool fill = false)
    {
        var quoted = JsonSerializer.Serialize(Guid.NewGuid().ToString("N"));
        var slot = fill ? "__evroviaFillResult" : "__evroviaAutoResult";
        // A script can contain __RUN_KEY__ to learn its own run key and compare it with
        // window.__evroviaScanRun.
        expression = expression.Replace("__RUN_KEY__", quoted, StringComparison.Ordinal);
        await ExecutePageAsync(page, $"window.{slot}={{key:{quoted}}}; window.__evroviaScanRun={quoted}; Promise.resolve({expression}).then(result=>{{if(window.{slot}?.key==={quoted}) window.{slot}.result=result;}},error=>{{if(window.{slot}?.key==={quoted}) window.{slot}.error=String(error);}});");
        var timer = Stopwatch.StartNew();
        try
        {
            while (timer.Elapsed < TimeSpan.FromSeconds(fill ? 120 : 45))
            {
                token.ThrowIfCancellationRequested();
                // Only the tab and revision are checked here, not the auto-apply owner, so
                // preparation can run outside an auto-apply session.
                if (page.Tab.Revision != page.Revision || !ReferenceEquals(activeTab, page.Tab)) throw new InvalidOperationException("The form changed while preparing it.");
                var envelope = JsonNode.Parse(await ExecutePageAsync(page, $"window.{slot}?.key==={quoted} ? window.{slot} : null"));
                if (envelope?["error"] is { } error) throw new InvalidOperationException(error.ToString());
                if (envelope?["result"] is { } value) return value;
                await Task.Delay(60, token);
            }
            throw new TimeoutException("The application form took too long to respond. Retry it from Review.");
        }
        finally
        {
            // Unlike the fill runner, this cleanup swallows every exception, cancellation
            // included, so the original exception or result is what the caller sees.
            try
            {
                await ExecutePageAsync(page, $"if(window.{slot}?.key==={quoted}) window.{slot}=null; if(window.__evroviaScanRun==={quoted}) window.__evroviaScanRun=null;");
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The checkbox setting is placed on the window before the scan script is evaluated. The result
    /// must be a JSON array, or AsArray throws.
    /// </summary>
    private async Task<JsonArray> ScanAutoPageAsync(AutoPage page, CancellationToken token) =>
        (await RunPagePromiseAsync(page, $"(() => {{ window.__evroviaAutomaticCheckboxes={(localWorkspace.AutoAcceptCheckboxes ? "true" : "false")}; return {Script("automation-scan")}; }})()", token))!.AsArray();

    private async Task<AutoPage> ObserveApplicationAsync(ApplicationTab tab, CancellationToken token)
    {
        // The revision is captured before any script runs, so a navigation during observation
        // makes the returned AutoPage stale and later checks reject it.
        var revision = tab.Revision;
        var main = JsonNode.Parse(await tab.View.ExecuteScriptAsync(Script("automation-observe")))!.AsObject();
        var best = new AutoPage(tab, null, revision, main);
        var count = main["fieldCount"]?.GetValue<int>() ?? 0;
        // Frames are probed only when the main document reports no fields. The frame with the
        // strictly largest field count wins, so with main 0, frame A 3 and frame B 5, B is chosen,
        // and ties keep the earlier frame.
        if (count == 0)
            foreach (var frame in tab.Frames.ToArray())
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var observed = JsonNode.Parse(await frame.ExecuteScriptAsync(Script("automation-observe")))!.AsObject();
                    var frameCount = observed["fieldCount"]?.GetValue<int>() ?? 0;
                    if (frameCount <= count) continue;
                    count = frameCount;
                    best = new AutoPage(tab, frame, revision, observed);
                }
                catch (Exception error) when (error is not OperationCanceledException) { }
            }
        // With no better frame, the main document is returned even when it has zero fields.
        return best;
    }

    private static async Task WaitForTabAsync(ApplicationTab tab, CancellationToken token)
    {
        // The first 180 ms pause gives a just-started navigation time to set Loading. After it,
        // the 45 s limit counts only the polling.
        await Task.Delay(180, token);
        var timer = Stopwatch.StartNew();
        while (tab.Loading)
        {
            if (timer.Elapsed > TimeSpan.FromSeconds(45)) throw new TimeoutException("The application page did not finish loading.");
            await Task.Delay(100, token);
        }
    }

    private void AddToolHistory(ApplicationReview review, JsonObject action, bool succeeded)
    {
        // Only the action's kind and target are stored, with a UTC round-trip ("O") timestamp.
        review.ToolHistory.Add(new JsonObject { ["succeeded"] = succeeded, ["action"] = new JsonObject { ["kind"] = action["kind"]?.ToString(), ["target"] = action["target"]?.ToString() }, ["appliedAt"] = DateTime.UtcNow.ToString("O") });
        // Keeps the most recent six entries by dropping the oldest after each add.
        if (review.ToolHistory.Count > 6) review.ToolHistory.RemoveAt(0);
        SaveLocalWorkspace();
    }

    /// <summary>
    /// The open tabs in order. The last entry is used as the replacement when the active tab closes
    /// and as the preferred tab for a job.
    /// </summary>
    internal ObservableCollection<ApplicationTab> BrowserTabItems { get; } = new();

    private async Task<ApplicationTab> CreateBrowserTabAsync(Uri? url, JobRow? job, bool navigate = true, bool activate = true)
    {
        // The account is captured up front. After each await it is compared again, and a sign-in
        // change abandons the tab with OperationCanceledException.
        var account = cloud.UserId;
        var tab = new ApplicationTab { Job = job, Title = job?.Title ?? url?.Host ?? "New tab" };
        if (browserEnvironment is null)
        {
            // Each account gets its own WebView2 user data folder under
            // LocalApplicationData\Evrovia\Browser, named by the first 24 hex digits of the
            // SHA-256 of its user id.
            var profileFolder = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))).Substring(0, 24);
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evrovia", "Browser", profileFolder));
            // The environment is cached only if the same account is still signed in once creation
            // finishes.
            if (account == cloud.UserId) browserEnvironment = environment;
        }
        if (account != cloud.UserId) throw new OperationCanceledException();
        BrowserHost.Children.Add(tab.View);
        try
        {
            await tab.View.EnsureCoreWebView2Async(browserEnvironment);
            if (account != cloud.UserId) throw new OperationCanceledException();
            var core = tab.View.CoreWebView2;
            // Dev tools and external protocol launches are blocked; popups open as tabs instead
            // (AttachBrowserTabEvents).
            core.Settings.AreDevToolsEnabled = false;
            // Title changes refresh the tab strip only for the active tab.
            core.DocumentTitleChanged += (_, _) => { tab.Title = tab.View.CoreWebView2.DocumentTitle; if (ReferenceEquals(activeTab, tab)) { BrowserTabs.Items.Refresh(); BrowserTabs.ScrollIntoView(tab); } };
            AttachBrowserTabEvents(tab, core);
            BrowserTabItems.Add(tab);
            if (activate) SelectBrowserTab(tab);
            else tab.View.Visibility = Visibility.Collapsed;
            if (url is not null && navigate) core.Navigate(url.AbsoluteUri);
            return tab;
        }
        catch
        {
            // On any failure the half-built view is removed from the host and disposed before the
            // exception is rethrown.
            BrowserHost.Children.Remove(tab.View);
            tab.View.Dispose();
            throw;
        }
    }

    private void SelectBrowserTab(ApplicationTab tab)
    {
        // Switching to a different tab bumps navigationRevision and resets the plan; reselecting
        // the active tab keeps both.
        if (!ReferenceEquals(activeTab, tab))
        {
            navigationRevision++;
            ResetPlan();
        }
        // activeTab is set before BrowserTabs.SelectedItem below, so the SelectionChanged handler
        // sees this tab as already active and does not run again.
        activeTab = tab;
        // Names the shown tab's job, so selecting any other job opens that job's tab.
        displayedJobId = tab.Job?.Id;
        browser = tab.View;
        browserLoading = tab.Loading;
        // Other tabs are collapsed here; this tab's own visibility is decided by
        // UpdateBrowserEmptyState.
        foreach (var item in BrowserTabItems) if (!ReferenceEquals(item, tab)) item.View.Visibility = Visibility.Collapsed;
        UpdateBrowserEmptyState();
        if (!ReferenceEquals(BrowserTabs.SelectedItem, tab)) BrowserTabs.SelectedItem = tab;
        BrowserTabs.ScrollIntoView(tab);
        BrowserAddress.Text = tab.View.Source?.AbsoluteUri ?? "";
        // The jobs grid follows the tab only when auto apply is idle. selectingTabJob is raised
        // while the grid changes and is reset in finally even if the change throws.
        if (tab.Job is not null && autoApplyCancellation is null)
        {
            selectingTabJob = true;
            // A job the queue does not list (a tracked LinkedIn posting) leaves the selection alone.
            try { if (Jobs.FirstOrDefault(job => job.Id == tab.Job.Id) is { } row) JobsGrid.SelectedItem = row; }
            finally { selectingTabJob = false; }
        }
        UpdateFormActions();
        ShowBrowser();
    }

    private void UpdateBrowserEmptyState()
    {
        // A page counts as shown only when the active tab has finished loading an http or https
        // address. Otherwise the empty state shows and the view is hidden.
        var hasPage = activeTab is not null && !activeTab.Loading && activeTab.View.Source?.Scheme is "http" or "https";
        BrowserEmptyState.Visibility = hasPage ? Visibility.Collapsed : Visibility.Visible;
        if (activeTab is not null) activeTab.View.Visibility = hasPage ? Visibility.Visible : Visibility.Hidden;
        UpdateBrowserToolbar();
    }

    private void BrowserTab_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Acts only on a user pick of a different tab, and stops any running auto apply first.
        if (BrowserTabs.SelectedItem is ApplicationTab tab && !ReferenceEquals(activeTab, tab))
        {
            if (autoApplyCancellation is not null) StopAutoApply();
            SelectBrowserTab(tab);
        }
    }

    private void BrowserTabs_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Turns the vertical wheel into horizontal scrolling of the tab strip when it overflows; a
        // wheel notch down (delta −120) moves it 120 units right.
        if (BrowserTabs.Template.FindName("ScrollViewer", BrowserTabs) is not ScrollViewer scroll || scroll.ScrollableWidth <= 0) return;
        scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private async void NewBrowserTab_Click(object sender, RoutedEventArgs e)
    {
        // Any running auto apply is stopped, then a new active tab with no job opens on the
        // LinkedIn jobs page.
        await RunAsync("Opening tab…", async () => { StopAutoApply(); await CreateBrowserTabAsync(new Uri("https://www.linkedin.com/jobs/"), null); });
    }

    private void CloseBrowserTab_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ApplicationTab tab) return;
        if (autoApplyCancellation is not null) { StatusText.Text = "Stop Auto Apply before closing application tabs."; return; }
        // Reviews tied to this tab that are not yet applied lose their ready state and explain
        // why. Applied reviews are left untouched.
        foreach (var review in Reviews.Where(row => row.TabId == tab.Id && row.State != "applied")) { review.Ready = false; review.Message = "The browser tab was closed. Retry preparation to reopen it."; }
        BrowserTabItems.Remove(tab);
        BrowserHost.Children.Remove(tab.View);
        tab.View.Dispose();
        if (ReferenceEquals(activeTab, tab))
        {
            activeTab = null;
            browser = null;
            // The last remaining tab takes over. With none left, browser initialization and the
            // address bar are cleared.
            if (BrowserTabItems.LastOrDefault() is { } replacement) SelectBrowserTab(replacement);
            else { browserInitialization = null; BrowserAddress.Clear(); UpdateBrowserEmptyState(); ResetPlan(); }
        }
        SaveLocalWorkspace();
        RefreshReviews();
    }

    private async Task ShowJobTabAsync(JobRow job)
    {
        // An existing tab for the job is reused, the most recently opened one first.
        if (BrowserTabItems.LastOrDefault(tab => tab.Job?.Id == job.Id) is { } existingTab) SelectBrowserTab(existingTab);
        else
        {
            var newTab = await CreateBrowserTabAsync(WebUri(job.Url), job, activate: false);
            // The new tab opens hidden and is shown only if auto apply is idle and the job is
            // still selected, since the selection may have moved on during creation.
            if (autoApplyCancellation is null && (JobsGrid.SelectedItem as JobRow)?.Id == job.Id) SelectBrowserTab(newTab);
        }
    }

    private void DisposeBrowserTabs()
    {
        activeTab = automationTab = null;
        browser = null;
        browserLoading = false;
        foreach (var tab in BrowserTabItems.ToArray()) tab.View.Dispose();
        BrowserTabItems.Clear();
        BrowserHost.Children.Clear();
        // Dropping the environment makes the next tab build one for whichever account is then
        // signed in; EnsureBrowserAsync then opens a new first tab.
        browserEnvironment = null;
        browserInitialization = null;
        UpdateBrowserEmptyState();
    }

    private void Contact_Click(object sender, RoutedEventArgs e)
    {
        if (!cloud.SignedIn) { StatusText.Text = "Sign in before sending feedback."; return; }
        new ContactWindow(cloud) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Copies the four profile fields into a new row, so later edits to the grid rows do not change
    /// the baseline.
    /// </summary>
    private static ProfileRow CloneProfile(ProfileRow row) => new() { Key = row.Key, Label = row.Label, Value = row.Value, Kind = row.Kind };

    private void RememberContextBaseline()
    {
        // Snapshots the profile and answers that ContextHasEdits compares against. Answers with
        // the same context key collapse to the last one.
        savedProfile = Profile.Select(CloneProfile).ToArray();
        savedAnswers.Clear();
        foreach (var row in Answers) savedAnswers[ContextAnswerKey(row)] = CloneAnswer(row);
        contextBaselineReady = true;
        ContextEditStatus.Text = "";
    }

    private bool ContextHasEdits()
    {
        // Before a baseline exists, nothing counts as edited.
        if (!contextBaselineReady) return false;
        // CommitEdit is called twice per grid: the first call commits the cell and the second the
        // row, so text still being typed is counted.
        ProfileGrid.CommitEdit();
        ProfileGrid.CommitEdit();
        AnswersGrid.CommitEdit();
        AnswersGrid.CommitEdit();
        // A profile row with no saved counterpart compares against null and counts as edited.
        // Answers with blank labels are ignored, and any answer missing from the baseline counts.
        return Profile.Any(row => savedProfile.FirstOrDefault(saved => saved.Key == row.Key)?.Value != row.Value) ||
               Answers.Any(row => !string.IsNullOrWhiteSpace(row.Label) && (!savedAnswers.TryGetValue(ContextAnswerKey(row), out var saved) || saved.Value != row.Value));
    }
    private void InitializeContextWorkspace()
    {
        answerSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
        // Each tick stops the timer and flushes once. Failures are ignored here because the flush
        // already shows the error and the retry button.
        answerSaveTimer.Tick += async (_, _) => { answerSaveTimer.Stop(); try { await FlushAnswerEditsAsync(); } catch (Exception) { } };
        // An empty search shows every answer; otherwise the trimmed text must appear, ignoring
        // case, in the label or value.
        CollectionViewSource.GetDefaultView(Answers).Filter = value => value is AnswerRow row && (string.IsNullOrWhiteSpace(ContextSearchInput.Text) || (row.Label + " " + row.Value).Contains(ContextSearchInput.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        // Context opens read-only; Edit unlocks the grids.
        SetContextEditing(false);
    }
    /// <summary>
    /// Options are copied into a new array, so the clone does not share the list with the source
    /// row.
    /// </summary>
    private static AnswerRow CloneAnswer(AnswerRow row) => new() { Id = row.Id, Label = row.Label, Value = row.Value, Type = row.Type, Options = row.Options.ToArray(), Include = row.Include, Required = row.Required, HistoryField = row.HistoryField, RequiresEmployerReview = row.RequiresEmployerReview, ReviewExistingAnswer = row.ReviewExistingAnswer };

    private void QueueAnswerEdit(AnswerRow row)
    {
        if (!cloud.SignedIn || !CanSaveReviewedAnswer(row)) return;
        // If a different account is now signed in, the previous account's pending edits are
        // discarded before this one is queued.
        if (answerEditOwner != cloud.UserId) { pendingAnswerEdits.Clear(); answerEditOwner = cloud.UserId; }
        var saved = CloneAnswer(row);
        saved.Include = true;
        // Clearing an answer withdraws its pending save rather than sending a blank value. Edits
        // are keyed by row instance, so repeated edits to one row replace each other.
        if (string.IsNullOrWhiteSpace(saved.Value)) pendingAnswerEdits.Remove(row);
        else pendingAnswerEdits[row] = saved;
        AnswerSaveStatus.Text = pendingAnswerEdits.Count == 0 ? "Your edits save to Context automatically." : "Saving answers to Context…";
        RetryAnswerSaveButton.Visibility = Visibility.Collapsed;
        // Restarting the timer on every edit debounces typing: nothing is sent until 650 ms pass
        // without another change.
        answerSaveTimer?.Stop();
        if (pendingAnswerEdits.Count > 0) answerSaveTimer?.Start();
    }

    private async Task FlushAnswerEditsAsync()
    {
        answerSaveTimer?.Stop();
        // The gate lets only one flush run at a time; a flush that arrives later waits and then
        // sends whatever is still queued.
        await answerFlushGate.WaitAsync();
        try
        {
            while (pendingAnswerEdits.Count > 0)
            {
                // Signing out or switching account mid-flush drops the queue instead of saving it
                // under another user.
                if (!cloud.SignedIn || answerEditOwner != cloud.UserId) { pendingAnswerEdits.Clear(); return; }
                var batch = pendingAnswerEdits.ToArray();
                AnswerSaveStatus.Text = "Saving answers to Context…";
                try { await SaveAnswersAsync(batch.Select(pair => pair.Value)); }
                catch
                {
                    // On failure the queue is written to the local workspace for a later retry,
                    // and the exception is rethrown to the caller.
                    PersistAnswerEdits();
                    AnswerSaveStatus.Text = "Couldn’t save to Context. Your edits are kept for retry.";
                    RetryAnswerSaveButton.Visibility = Visibility.Visible;
                    throw;
                }
                // A sent entry is removed only if its queued clone is still the one that was sent.
                // An edit made during the save stays queued and is sent on the next pass of the
                // loop.
                foreach (var sent in batch)
                    if (pendingAnswerEdits.TryGetValue(sent.Key, out var current) && ReferenceEquals(current, sent.Value)) pendingAnswerEdits.Remove(sent.Key);
            }
            if (answerEditOwner.Length > 0) AnswerSaveStatus.Text = "Answers saved to Context";
            // After a full success, the copy kept in the local workspace is cleared too.
            if (localWorkspace.PendingAnswerEdits.Count > 0) { localWorkspace.PendingAnswerEdits.Clear(); SaveLocalWorkspace(); }
            RetryAnswerSaveButton.Visibility = Visibility.Collapsed;
        }
        finally { answerFlushGate.Release(); }
    }

    private async void RetryAnswerSave_Click(object sender, RoutedEventArgs e) => await RunAsync("Saving your answers…", FlushAnswerEditsAsync);

    /// <summary>
    /// A plan answer the user changes is queued for the 650 ms auto-save to Context.
    /// </summary>
    private void PlanAnswerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is AnswerRow row && e.PropertyName == nameof(AnswerRow.Value)) QueueAnswerEdit(row);
    }

    /// <summary>
    /// Keeps unsaved answer edits in the owner's local workspace, so they are sent after the next
    /// sign-in or start.
    /// </summary>
    private void PersistAnswerEdits()
    {
        // Edits are written only into the workspace of the account that made them.
        if (answerEditOwner.Length == 0 || answerEditOwner != localWorkspaceOwner) return;
        // Writing an empty queue over a non-empty stored list clears it; when both are empty
        // nothing is saved.
        if (pendingAnswerEdits.Count == 0 && localWorkspace.PendingAnswerEdits.Count == 0) return;
        localWorkspace.PendingAnswerEdits = pendingAnswerEdits.Values.Select(row =>
        {
            // Internal flags are not stored, so a reviewed choice keeps its catalog type in Type.
            var saved = CloneAnswer(row);
            saved.Type = StoredAnswerType(row);
            return saved;
        }).ToList();
        SaveLocalWorkspace();
    }

    /// <summary>
    /// Queues the edits kept by PersistAnswerEdits for the account whose workspace just loaded.
    /// </summary>
    private void RestoreAnswerEdits()
    {
        // Any queued edits are replaced with the stored ones, now owned by the current user, and
        // the timer sends them after 650 ms.
        pendingAnswerEdits.Clear();
        answerEditOwner = cloud.UserId;
        foreach (var row in localWorkspace.PendingAnswerEdits) pendingAnswerEdits[row] = CloneAnswer(row);
        if (pendingAnswerEdits.Count == 0) return;
        AnswerSaveStatus.Text = "Saving answers to Context…";
        answerSaveTimer?.Start();
    }

    private static AnswerRow ContextAnswerRow(JsonObject record)
    {
        var options = FieldOptions(record);
        var raw = record["answer"]?.ToString() ?? "";
        // The stored answer is mapped to an option value when one matches. For options [{label
        // "Yes", value "1"}], "yes" becomes "1", while "maybe" matches none and is kept as
        // "maybe".
        var matched = ChoiceValue(raw, options);
        return new() { Label = record["question"]?.ToString() ?? "", Value = matched.Length == 0 ? raw : matched, Type = record["field_type"]?.ToString() ?? "text", Options = options };
    }

    /// <summary>
    /// The field's options [{label, value}]; entries with an empty label or value are dropped.
    /// </summary>
    private static AnswerOption[] FieldOptions(JsonNode? field) =>
        (field?["options"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(option => new AnswerOption { Label = option["label"]?.ToString() ?? "", Value = option["value"]?.ToString() ?? "" })
            .Where(option => option.Label.Length > 0 && option.Value.Length > 0).ToArray();

    /// <summary>
    /// The value of the option whose value or label (ignoring case) is the answer, or "" when none
    /// is. Without options the answer is free text and is returned as given.
    /// </summary>
    private static string ChoiceValue(string raw, AnswerOption[] options)
    {
        // Free text is returned untrimmed. A choice is trimmed, then matched exactly on value
        // first and on label ignoring case second.
        if (options.Length == 0) return raw;
        var answer = raw.Trim();
        return (options.FirstOrDefault(option => option.Value == answer)
            ?? options.FirstOrDefault(option => option.Label.Equals(answer, StringComparison.OrdinalIgnoreCase)))?.Value ?? "";
    }

    private static string ContextAnswerKey(AnswerRow row)
    {
        var storedType = StoredAnswerType(row);
        var key = AutoApplyPolicy.Normalize(row.Label);
        // Non-catalog answers are keyed by normalized label alone.
        if (!storedType.StartsWith("catalog-", StringComparison.Ordinal)) return key;
        // Catalog answers also carry their normalized option labels, sorted ordinally and joined
        // by unit separators, so the same question with different option sets stays distinct while
        // option order does not matter.
        return key + "\x1F" + string.Join("\x1F", row.Options.Select(option => AutoApplyPolicy.Normalize(option.Label)).Order(StringComparer.Ordinal));
    }
}
