/*
 * Runs three jobs for the main window: checking a JSON update feed, walking the automation browser
 * tab into a Workday application (signing in or creating an account on the way), and keeping the
 * Review list and Auto Apply queue in step with the signed-in user's saved local workspace. An
 * update check reads a size-capped feed and keeps the release only when its build is newer than
 * the installed one. It re-renders the panel once the check ends, whether it succeeded or failed.
 * ReachWorkdayApplicationAsync repeatedly observes the page and calls AuthenticateWorkdayAsync,
 * clicking a lone Apply control until a form shows. Queue and review changes go through
 * SaveLocalWorkspace, which writes only when the loaded workspace belongs to the current signed-in
 * user. Marking a job applied calls the cloud endpoint, updates local jobs and reviews, saves, and
 * reloads the workspace.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using UglyToad.PdfPig;

namespace Evrovia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds every update control from availableRelease, RequiredUpdate and checkingUpdates, so
    /// it is safe to call at any point in a check; a null message keeps whatever message is already
    /// shown, which is how the final call in CheckForUpdatesAsync keeps the result text.
    /// </summary>
    private void RenderUpdatePanel(string? message = null)
    {
        UpdateInstalled.Text = $"Installed: {InstalledWindowsVersion.ToString(3)} · build {InstalledWindowsBuild}";
        // Three headings: no release gives the plain title, a required release the blocking one,
        // and any other release the optional one.
        UpdateHeading.Text = availableRelease == null ? "Evrovia updates" : RequiredUpdate ? "Update Evrovia to continue" : "A better Evrovia is ready";
        if (message != null) UpdateMessage.Text = message;
        UpdateVersion.Text = availableRelease is { } release
            ? $"Version {release.Version} · build {release.Build}"
            : "";
        // With no release the notes source becomes null, which empties the list.
        UpdateNotes.ItemsSource = availableRelease?.Notes.Select(note => "✓  " + note).ToArray();
        UpdateInstructions.Text = availableRelease == null
            ? ""
            : "Download the update and run its Windows installer. For ZIP releases, extract the entire archive first. Your saved workspace and sign-ins stay on this PC.";
        DownloadUpdateButton.Visibility = availableRelease == null ? Visibility.Collapsed : Visibility.Visible;
        // A required update hides Later, and DismissUpdate_Click checks the same flag, so the
        // panel cannot be closed.
        DismissUpdateButton.Visibility = RequiredUpdate ? Visibility.Collapsed : Visibility.Visible;
        DismissUpdateButton.Content = availableRelease == null ? "Done" : "Later";
        CheckUpdateAgainButton.IsEnabled = !checkingUpdates;
        UpgradeButton.Visibility = availableRelease == null ? Visibility.Collapsed : Visibility.Visible;
        UpgradeButton.Content = RequiredUpdate ? "Upgrade · Update required" : "Upgrade · New version";
    }

    /// <summary>
    /// Does nothing while a check is running or after the window has closed; checkingUpdates is set
    /// here and cleared only in the finally block.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (checkingUpdates || windowClosed) return;
        checkingUpdates = true;
        RenderUpdatePanel("Checking for updates…");
        try
        {
            // One 15-second token covers sending, reading the stream and every chunk read, so a
            // slow body also times out.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var request = new HttpRequestMessage(HttpMethod.Get, WindowsUpdateFeed);
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.CacheControl = new() { NoCache = true };
            // ResponseHeadersRead returns once headers arrive, so the URI and length checks below
            // run before any body is read.
            using var response = await updateHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // Rejects the response when its final request URI is not the feed address, which
            // HttpClient changes when it follows a redirect, or when the declared length is over
            // 32768 bytes; a missing length passes here and is capped by the loop.
            if (response.RequestMessage?.RequestUri != WindowsUpdateFeed ||
                response.Content.Headers.ContentLength is > 32768)
                throw new InvalidDataException();
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(chunk, timeout.Token)) > 0)
            {
                // Counts bytes as they arrive, so a body without a length, or longer than
                // declared, still stops at 32768: eight full 4096-byte chunks reach exactly 32768
                // and are kept, and any further byte throws.
                if (buffer.Length + read > 32768) throw new InvalidDataException();
                buffer.Write(chunk, 0, read);
            }
            var release = WindowsAppRelease.Parse(buffer.ToArray());
            // Only a strictly higher build counts; an equal or lower build clears
            // availableRelease, which hides the download and upgrade buttons.
            availableRelease = release.Build > InstalledWindowsBuild ? release : null;
            RenderUpdatePanel(availableRelease == null
                ? "You’re using the latest published Evrovia build."
                : "A newer Evrovia build is ready.");
            // presentedUpdateBuild makes the panel open by itself once per build; a later check
            // that finds the same build only refreshes the text.
            if (availableRelease != null && presentedUpdateBuild != release.Build)
            {
                presentedUpdateBuild = release.Build;
                ShowUpdatePanel();
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or JsonException or OperationCanceledException or ObjectDisposedException)
        {
            RenderUpdatePanel("Couldn’t check for updates. Try again when you’re connected.");
        }
        finally
        {
            // Cleared before the last render so the Check again button is enabled again.
            checkingUpdates = false;
            RenderUpdatePanel();
        }
    }

    /// <summary>
    /// The panel is shown before awaiting so the checking message is visible while the request
    /// runs.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        ShowUpdatePanel();
        await CheckForUpdatesAsync();
    }

    private void DismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        // A required update cannot be dismissed, matching the hidden Later button.
        if (RequiredUpdate) return;
        UpdatePanel.Visibility = Visibility.Collapsed;
        // The workspace comes back only for a signed-in user; otherwise both stay hidden.
        Workspace.Visibility = cloud.SignedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Only a URL that passes TrustedDownload is opened; a click with no release or another URL
        // does nothing.
        if (availableRelease is { } release && WindowsAppRelease.TrustedDownload(release.DownloadUrl))
        {
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it with the system's
                // default handler.
                Process.Start(new ProcessStartInfo(release.DownloadUrl) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                // A failure to launch is shown in the panel rather than thrown out of the click
                // handler.
                UpdateMessage.Text = "Couldn’t open the download: " + exception.Message;
            }
        }
    }

    private void DisposeAppUpdates()
    {
        // The timer stops first so no new check starts; a check already running then fails with
        // ObjectDisposedException, which CheckForUpdatesAsync catches.
        updateTimer?.Stop();
        updateHttp.Dispose();
    }

    /// <summary>
    /// Returns at once unless the automation tab is on a Workday origin. Otherwise it loops for up
    /// to 120 seconds: observe the page, stop if the job is unavailable, sign in, re-observe,
    /// return once the application form shows, else click a single Apply control and wait 350 ms.
    /// It throws when a step fails or time runs out, and each message says that no résumé tailoring
    /// was requested.
    /// </summary>
    private async Task ReachWorkdayApplicationAsync(
        JobRow job, ApplicationReview review, HashSet<string> attempted,
        string owner, CancellationToken token)
    {
        var source = automationTab?.View.Source;
        if (source == null || WorkdayOrigin(source) == null) return;
        var timer = Stopwatch.StartNew();
        var entryAttempts = new HashSet<string>();
        while (timer.Elapsed < TimeSpan.FromSeconds(120))
        {
            // CheckAutoApply is rechecked on every pass and again after sign-in, which may have
            // waited on a dialog.
            CheckAutoApply(owner, token);
            // A closed automation tab ends the loop as a cancellation.
            var tab = automationTab ?? throw new OperationCanceledException();
            await WaitForTabAsync(tab, token);
            var page = await ObserveApplicationAsync(tab, token);
            CheckAutoPage(page, owner, token);
            // An unavailable job stops the run before any sign-in is tried.
            if (AutoApplyPolicy.IsUnavailable(page.Snapshot))
                throw new InvalidOperationException(
                    "The employer says this job is unavailable. No résumé tailoring was requested.");
            review.Message = "Opening and signing into Workday before tailoring…"; RefreshReviews();
            // Null means no account step showed or it went through; any text is the reason sign-in
            // could not finish.
            var signInFailure = await AuthenticateWorkdayAsync(page, attempted, owner, token);
            CheckAutoApply(owner, token);
            if (signInFailure != null)
            {
                // The failure is logged as resumable before throwing, so the workflow log shows
                // where the run stopped.
                await RecordAutomationEventAsync(job, review, "authenticate-employer",
                    new { success = false, resumable = true }, token);
                throw new InvalidOperationException(signInFailure);
            }
            // Observed again because signing in may have moved the tab to another page.
            page = await ObserveApplicationAsync(tab, token);
            CheckAutoPage(page, owner, token);
            var origin = WorkdayOrigin(tab.View.Source);
            if (origin != null)
            {
                var inspection = await InspectWorkdayAsync(page, origin, token);
                // Because && binds tighter than ||, this returns when no account step shows and
                // either the URL is an /apply step with a form on the page, or the snapshot is
                // marked final.
                if (inspection["state"]?.ToString() == "none" &&
                    ((inspection["applicationReady"]?.GetValue<bool>() ?? false) &&
                     (page.Snapshot["hasForm"]?.GetValue<bool>() ?? false) ||
                     (page.Snapshot["final"]?.GetValue<bool>() ?? false)))
                {
                    await RecordAutomationEventAsync(job, review, "authenticate-employer",
                        new { success = true, resumable = true }, token);
                    return;
                }
            }
            else if ((page.Snapshot["hasForm"]?.GetValue<bool>() ?? false) &&
                string.IsNullOrEmpty(page.Snapshot["blocked"]?.ToString()))
                return;

            // A non-empty blocked reason ends the run with that text as the error.
            if ((page.Snapshot["blocked"]?.ToString() ?? "").Length > 0)
                throw new InvalidOperationException(page.Snapshot["blocked"]!.ToString());
            JsonNode? apply = null;
            // Manual-entry labels are tried before Apply labels such as "Apply", "Apply now" or
            // "Apply for this job". Exactly one match picks that control; two or more stop the
            // search with nothing picked, so an ambiguous page just waits for the next pass; none
            // moves on to the next pattern.
            foreach (var pattern in new[] { "^(?:apply manually|enter manually)$",
                "^apply(?: now| for (?:this )?job)?$" })
            {
                var matches = (page.Snapshot["controls"] as JsonArray ?? new JsonArray())
                    .Where(item => Regex.IsMatch(item?["label"]?.ToString() ?? "", pattern,
                        RegexOptions.IgnoreCase)).ToArray();
                if (matches.Length == 1) { apply = matches[0]; break; }
                if (matches.Length > 1) break;
            }
            if (apply != null)
            {
                // The key joins page URL, control id and label; seeing the same key twice means
                // the earlier click did not lead anywhere, so the loop stops instead of clicking
                // forever.
                var attemptKey = page.Snapshot["url"]?.ToString() + "|" + apply["id"] + "|" + apply["label"];
                if (!entryAttempts.Add(attemptKey))
                    throw new InvalidOperationException(
                        "Workday did not open the application after Apply. No résumé tailoring was requested.");
                var action = new JsonObject
                {
                    ["kind"] = "click",
                    ["target"] = apply["id"]?.ToString()
                };
                // The click runs through the automation-act script, whose __PAYLOAD__ marker is
                // replaced with the serialized action; includeTop is true when the page was
                // observed inside a frame.
                await ExecutePageAsync(page, Script("automation-act").Replace("__PAYLOAD__",
                    JsonSerializer.Serialize(new
                    {
                        action,
                        pageReference = page.Snapshot["id"]!.ToString(),
                        visited = new JsonArray(),
                        includeTop = page.Frame != null
                    })));
                await RecordAutomationEventAsync(job, review,
                    "open-application-before-tailoring", new { success = true }, token);
            }
            // A short pause before observing again; the token cancels the wait too.
            await Task.Delay(350, token);
        }
        throw new InvalidOperationException(
            "Workday authentication could not be verified. No résumé tailoring was requested.");
    }

    /// <summary>
    /// Callers treat null as a page outside Workday.
    /// </summary>
    private static string? WorkdayOrigin(Uri? url) => WorkdaySite.Origin(url);

    /// <summary>
    /// Reads the Workday account step an observed page shows: "sign-in" has one password box,
    /// "create-account" a password and its confirmation, "verification" asks to activate a new
    /// account from its email, and "none" is anything else. applicationReady is true on the
    /// application's /apply steps. Only a document on the given origin counts.
    /// </summary>
    private static Task<JsonNode> InspectWorkdayAsync(AutoPage page, string origin, CancellationToken token)
    {
        // Honours cancellation before reading the snapshot; the rest is synchronous and returns a
        // completed task.
        token.ThrowIfCancellationRequested();
        // A missing or relative URL leaves url null, so the page is not on the origin; url! below
        // is only reached once onOrigin is true.
        Uri.TryCreate(page.Snapshot["url"]?.ToString(), UriKind.Absolute, out var url);
        var onOrigin = WorkdayOrigin(url) == origin;
        // The password box count decides the step: two or more mean create-account, one means
        // sign-in, and none falls through to the text check for verification wording.
        var passwords = (page.Snapshot["controls"] as JsonArray ?? []).Count(control => control?["type"]?.ToString() == "password");
        var state = !onOrigin ? "none" : passwords > 1 ? "create-account" : passwords == 1 ? "sign-in" :
            Regex.IsMatch(page.Snapshot["text"]?.ToString() ?? "", @"verify your (?:email|account)|verification email", RegexOptions.IgnoreCase)
                ? "verification" : "none";
        return Task.FromResult<JsonNode>(new JsonObject
        {
            ["state"] = state,
            ["applicationReady"] = onOrigin && Regex.IsMatch(url!.AbsolutePath, @"/apply(?:/|$)", RegexOptions.IgnoreCase)
        });
    }

    /// <summary>
    /// Signs in to, or creates, the Workday account a page asks for, with the saved sign-in or the
    /// one given in WorkdayAccountWindow. Returns null when no account step shows or the step went
    /// through, and otherwise why it could not.
    /// </summary>
    private async Task<string?> AuthenticateWorkdayAsync(AutoPage page, HashSet<string> attempted, string owner, CancellationToken token)
    {
        // A page outside Workday returns null, since there is no account step to handle.
        Uri.TryCreate(page.Snapshot["url"]?.ToString(), UriKind.Absolute, out var url);
        if (WorkdayOrigin(url) is not { } origin) return null;
        // Any state other than the two below returns null, and verification returns its own
        // message without filling anything.
        var state = (await InspectWorkdayAsync(page, origin, token))["state"]?.ToString();
        if (state == "verification")
            return "Activate the new Workday account from the email Workday sent, then retry this application from Review.";
        if (state is not ("sign-in" or "create-account")) return null;
        // Sign-ins are saved per employer site; a skipped site is not asked again this session.
        var site = WorkdaySite.CredentialSite(url);
        // A URL with no credential site, or a site skipped earlier, gets a message instead of the
        // dialog.
        if (site is null || unavailableWorkdaySites.Contains(site))
            return "Sign in to this employer’s Workday site on its page, then retry this application from Review.";
        // Each site and step is tried once per application, so a step that shows again after its
        // attempt was refused by Workday.
        var key = site + "\n" + state;
        // attempted is shared with the caller for the whole application, with keys such as the
        // site, a newline and "sign-in".
        if (!attempted.Add(key))
            return "Workday did not accept the sign-in. Check this employer’s account on its page, then retry from Review.";
        var creating = state == "create-account";
        // Only object entries are kept, so null or malformed controls are ignored by FindControl
        // and the typing below.
        var controls = (page.Snapshot["controls"] as JsonArray ?? []).OfType<JsonObject>().ToArray();
        // The last match is taken because the form's own button follows any header link.
        JsonObject? FindControl(string pattern, params string[] types) => controls.LastOrDefault(control =>
            types.Contains(control["type"]?.ToString()) && Regex.IsMatch(control["label"]?.ToString() ?? "", pattern, RegexOptions.IgnoreCase));
        // Builds a script that finds the element tagged data-evrovia-control with this id; the id
        // is JSON-serialized and then passed through CSS.escape so quotes in it cannot break the
        // script or selector, and the action sees box as null when nothing matches.
        Task<string> RunOnControl(JsonObject control, string action) => ExecutePageAsync(page,
            $"(() => {{ const box = document.querySelector('[data-evrovia-control=\"' + CSS.escape({JsonSerializer.Serialize(control["id"]?.ToString())}) + '\"]'); {action} }})()");
        // On a create-account step this looks for a Sign in button or link, and on a sign-in step
        // for Create account, so the dialog can offer the other step.
        var switchModeControl = FindControl(creating ? "^sign in$" : "^create account$", "button", "link");
        // The terms a new account accepts are the checkboxes on its page, shown by their labels.
        var checkboxes = creating ? controls.Where(control => control["type"]?.ToString() == "checkbox").ToArray() : [];
        var agreements = checkboxes.Select(control => control["label"]?.ToString() ?? "").ToArray();
        // Approval is keyed to this exact joined text, so any change in the checkbox labels asks
        // the user again.
        var termsText = string.Join("\n", agreements);
        var vault = WorkdayVault;
        var terms = new WorkdayTermsVault(cloud.UserId, null);
        // A credential saved for this site wins over the shared one.
        var credential = vault.Read(site) ?? vault.ReadShared();
        var switching = false;
        // Because && binds first, the dialog shows when there is no credential at all, or when the
        // page has terms this user has not approved for this site, username and text.
        if (credential is null || agreements.Length > 0 && !terms.Approved(site, credential.Username, termsText))
        {
            // The profile's personal.email is used when it is non-empty; otherwise the cloud
            // account email is used.
            var email = Profile.FirstOrDefault(row => row.Key == "personal.email")?.Value is { Length: > 0 } saved ? saved : cloud.Email;
            // The requirement labels come from checking an empty password, so every requirement's
            // label is passed to the dialog.
            var window = new WorkdayAccountWindow(site, email, creating, switchModeControl is not null, credential, agreements,
                string.Join("\n", WorkdayPasswordRequirements.Checks("").Select(check => check.Label)), token) { Owner = this };
            // Closing or cancelling the dialog gives a null answer.
            var answer = window.ShowDialog() == true ? window.Answer : null;
            // Rechecked after the modal dialog, because the page or the run may have changed while
            // it was open.
            CheckAutoPage(page, owner, token);
            if (answer is null)
            {
                // Remembered in unavailableWorkdaySites, so later applications on this site get
                // the message above without the dialog.
                unavailableWorkdaySites.Add(site);
                return "You skipped signing in to this employer’s Workday site. Sign in on its page, then retry from Review.";
            }
            if (answer.SwitchMode)
            {
                // The other step is asked for once the page shows it.
                attempted.Remove(key);
                // Switching skips filling this step; the wait loop below sees the state change and
                // handles the other step by recursion.
                switching = true;
                await RunOnControl(switchModeControl!, "box?.click();");
            }
            else
            {
                // Remember saves for this site; Reuse saves as the shared sign-in only when the
                // password meets the requirements; terms approval is stored for this site and
                // username.
                credential = answer.Credential;
                if (answer.Remember) vault.Write(site, credential);
                // Only a password that meets the requirements is shared with every employer.
                if (answer.Reuse && WorkdayPasswordRequirements.Valid(credential.Password)) vault.WriteShared(credential);
                if (answer.ApprovedTerms && agreements.Length > 0) terms.Approve(site, credential.Username, termsText);
                RefreshWorkdaySites();
            }
        }
        if (!switching)
        {
            // The submit button's label matches the step being filled.
            var submit = FindControl(creating ? "^create account$" : "^sign in$", "button");
            // The form needs an email or text box labelled email or e-mail, and the submit button;
            // without either, nothing is typed.
            if (FindControl("e-?mail", "email", "text") is not { } emailBox || submit is null)
                return "Workday’s sign-in form could not be read. Sign in on the employer’s page, then retry from Review.";
            // Text goes in through the browser's own typing, after the box is focused and its text
            // selected so that the typing replaces it.
            var typing = new List<(JsonObject Box, string Text)> { (emailBox, credential!.Username) };
            // Password boxes are taken in page order, two on a create-account step for the
            // password and its confirmation, one on sign-in, and each gets the same password.
            typing.AddRange(controls.Where(control => control["type"]?.ToString() == "password")
                .Take(creating ? 2 : 1).Select(box => (box, credential.Password)));
            foreach (var (box, text) in typing)
            {
                // Focusing and selecting first makes the inserted text replace anything already in
                // the box.
                await RunOnControl(box, "box?.focus(); box?.select?.();");
                CheckAutoPage(page, owner, token);
                // Input.insertText is the DevTools Protocol command that inserts text at the
                // focused element the way typing does.
                await page.Tab.View.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.insertText", JsonSerializer.Serialize(new { text }));
            }
            // Only unticked boxes are clicked, so an already ticked box stays ticked; on sign-in
            // the list is empty.
            foreach (var checkbox in checkboxes) await RunOnControl(checkbox, "if (box && !box.checked) box.click();");
            CheckAutoPage(page, owner, token);
            await RunOnControl(submit, "box?.click();");
        }
        // The page gets 30 seconds to leave this step; the step it shows next is handled the same
        // way, so a new account's verification or the other step is reported or completed here.
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed < TimeSpan.FromSeconds(30))
        {
            // Polls every 500 ms, re-observing the automation tab each time.
            await Task.Delay(500, token);
            var tab = automationTab ?? throw new OperationCanceledException();
            await WaitForTabAsync(tab, token);
            var next = await ObserveApplicationAsync(tab, token);
            CheckAutoPage(next, owner, token);
            // Any change of step recurses with the new page and the same attempted set: no step
            // returns null, verification returns its message, the other step is filled once, and a
            // step already in attempted returns the refusal message.
            if ((await InspectWorkdayAsync(next, origin, token))["state"]?.ToString() != state)
                return await AuthenticateWorkdayAsync(next, attempted, owner, token);
        }
        // The page stayed on the same step for 30 seconds, which is treated as a refused sign-in.
        return "Workday did not accept the sign-in. Check this employer’s account on its page, then retry from Review.";
    }

    /// <summary>
    /// Adds a step of the preparation to the review's workflow log, which is saved with Review.
    /// </summary>
    private Task RecordAutomationEventAsync(JobRow job, ApplicationReview review, string name, object details, CancellationToken token)
    {
        // Cancellation is checked before anything is written to the log.
        token.ThrowIfCancellationRequested();
        // A missing events entry, or one that is not an array, is replaced by a new empty array.
        if (review.Workflow["events"] is not JsonArray events) review.Workflow["events"] = events = [];
        // Each event records the job id and a UTC time in round-trip "O" format, and the details
        // object serialized as JSON.
        events.Add(new JsonObject
        {
            ["event"] = name,
            ["job_id"] = job.Id,
            ["at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["details"] = JsonSerializer.SerializeToNode(details)
        });
        // Saves at once, so each logged step survives a restart.
        SaveLocalWorkspace();
        return Task.CompletedTask;
    }

    private void ApplyAutomaticCheckboxes(JsonObject plan)
    {
        // Does nothing unless the workspace preference to accept checkboxes is on.
        if (!localWorkspace.AutoAcceptCheckboxes) return;
        var planned = plan["planned"].AsArray();
        var manual = plan["manual"].AsArray();
        // The fields are copied to an array first because the loop moves nodes between the manual
        // and planned arrays.
        foreach (var field in manual.Concat(planned).Where(field => field != null).ToArray())
        {
            if (!ApplicationCheckboxPolicy.Eligible(new AnswerRow
            {
                Label = field["label"]?.ToString() ?? "",
                Type = field["type"]?.ToString() ?? ""
            })) continue;
            // Fields in a history section, and fields whose reason mentions verification, captcha
            // or a security challenge, are left as they are.
            if (field["historySection"] != null) continue;
            if (Regex.IsMatch(field["reason"]?.ToString() ?? "", "verification|captcha|security challenge", RegexOptions.IgnoreCase))
                continue;
            field["value"] = "Yes";
            field["source"] = "automatic checkbox preference";
            // A JsonNode can have only one parent, so the field must leave manual before it is
            // added to planned.
            if (manual.Contains(field))
            {
                manual.Remove(field);
                planned.Add(field);
            }
        }
    }

    /// <summary>
    /// Observable so the Review list updates when reviews are added or removed.
    /// </summary>
    internal ObservableCollection<ApplicationReview> Reviews { get; } = [];
    internal string? LocalWorkspaceDirectory { get; set; }
    internal Func<IReadOnlyList<AutoApplyQuestion>, CancellationToken, Task<bool>>? AutoApplyQuestionsHandler { get; set; }
    /// <summary>
    /// A copy, so callers can enumerate it while Reviews changes.
    /// </summary>
    internal IReadOnlyList<ApplicationReview> ApplicationReviews => Reviews.ToArray();
    /// <summary>
    /// True while a run's cancellation source exists.
    /// </summary>
    internal bool IsAutoApplying => autoApplyCancellation != null;
    internal IReadOnlyList<JobRow> QueuedAutoApplyJobs => queuedAutoApply.ToArray();

    private void LoadLocalWorkspace()
    {
        // For the same owner this only drops queued jobs that have since been applied, and saves
        // only if any were dropped.
        if (localWorkspaceOwner == cloud.UserId)
        {
            var appliedQueued = queuedAutoApply.Where(AlreadyApplied).ToArray();
            foreach (var job in appliedQueued) queuedAutoApply.Remove(job);
            if (appliedQueued.Length > 0) SaveLocalWorkspace();
            return;
        }
        // A new store and workspace are loaded for the current user and directory.
        workspaceStore = new(cloud.UserId, LocalWorkspaceDirectory);
        localWorkspace = workspaceStore.Load();
        // The owner changes only after a good load: after a read error saves stay off and the next
        // load tries again.
        localWorkspaceOwner = cloud.UserId;
        RestoreAnswerEdits();
        queuedAutoApply.Clear();
        Reviews.Clear();
        // Each saved queued job is rebuilt from a deep copy; one with no id, already applied, or
        // the same application as an earlier one is skipped, and a job already in allJobs is
        // queued as that same row.
        foreach (var data in localWorkspace.QueuedJobs.OfType<JsonObject>())
        {
            var job = new JobRow { Data = data.DeepClone(), IsDiscovered = true };
            if (job.Id.Length > 0 && !AlreadyApplied(job) &&
                !queuedAutoApply.Any(queued => SameApplication(queued, job)))
                queuedAutoApply.Add(allJobs.FirstOrDefault(saved => saved.Id == job.Id) ?? job);
        }
        // The restore count is shown only when something was restored.
        if (queuedAutoApply.Count > 0)
            AutoApplyMessage.Text = $"{queuedAutoApply.Count} unstarted jobs restored. Choose Auto Apply to continue.";
        foreach (var review in localWorkspace.Reviews)
        {
            // A process cannot preserve its WebView when the package is replaced.
            // Saved work is safely retryable, but is not advertised as already
            // loaded until its own tab is reconstructed.
            if (review.State != "applied")
            {
                review.Ready = false;
                review.State = "needs_attention";
                review.Message = "Reopen this application to restore its browser form.";
            }
            Reviews.Add(review);
        }
        // The default view hides applied reviews and groups the rest by ReviewGroup; groups are
        // cleared first because this runs on every user change and would otherwise stack
        // duplicates.
        var reviewView = CollectionViewSource.GetDefaultView(Reviews);
        reviewView.Filter = value => value is ApplicationReview review && review.State != "applied";
        reviewView.GroupDescriptions.Clear();
        reviewView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ApplicationReview.ReviewGroup)));
        // The job queue is grouped by QueueGroup, with the same clear-then-add pattern.
        var queueView = CollectionViewSource.GetDefaultView(Jobs);
        queueView.GroupDescriptions.Clear();
        queueView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(JobRow.QueueGroup)));
        ReviewList.ItemsSource = reviewView;
        BrowserTabs.ItemsSource = BrowserTabItems;
        // The résumé filename follows the selected job after the reload.
        if (JobsGrid.SelectedItem is JobRow selected) UpdateResumeFilename(selected.Id);
        // Reviews was empty when queued jobs were restored, so this second pass drops jobs that a
        // restored review marks applied.
        foreach (var restored in queuedAutoApply.Where(AlreadyApplied).ToArray()) queuedAutoApply.Remove(restored);
        // Saves the pruned queue and the reviews reset above.
        SaveLocalWorkspace();
        RefreshReviews();
        RefreshWorkdaySites();
    }

    // An empty id or URL names no application, so two jobs without one are not the same.
    private static bool SameApplication(JobRow first, JobRow second) =>
        first.Id.Length > 0 && first.Id == second.Id ||
        first.Url.Length > 0 && AutoApplyPolicy.Destination(first.Url) == AutoApplyPolicy.Destination(second.Url);

    /// <summary>
    /// A job counts as applied when its own state says so, when an applied job in allJobs is the
    /// same application, or when an applied review has its id or its URL's destination.
    /// </summary>
    private bool AlreadyApplied(JobRow job) => job.State == "applied" ||
        allJobs.Any(saved => saved.State == "applied" && SameApplication(saved, job)) ||
        Reviews.Any(review => review.State == "applied" &&
            (review.JobId.Length > 0 && review.JobId == job.Id ||
             review.JobUrl.Length > 0 && AutoApplyPolicy.Destination(review.JobUrl) == AutoApplyPolicy.Destination(job.Url)));

    private void RefreshAutoApplyQueue()
    {
        // Removing is allowed only when no run is starting or running and a queued job is
        // selected.
        AutoApplyQueuePanel.Header = $"Queued {queuedAutoApply.Count}";
        RemoveQueuedApplicationButton.IsEnabled = !autoApplyStarting && autoApplyCancellation == null &&
            AutoApplyQueueList.SelectedItem is JobRow;
        // Auto Apply stays enabled while a run exists or the queue has jobs, and is disabled while
        // a run is starting.
        AutoApplyButton.IsEnabled = !autoApplyStarting && (autoApplyCancellation != null || queuedAutoApply.Count > 0);
        RefreshQueueRowActions();
    }

    private void RefreshQueueRowActions()
    {
        // Queued and reviewed jobs are matched by URL destination only, not by id.
        var queued = queuedAutoApply.Select(job => AutoApplyPolicy.Destination(job.Url)).ToHashSet();
        var reviewed = Reviews.Select(review => AutoApplyPolicy.Destination(review.JobUrl)).ToHashSet();
        foreach (var job in Jobs)
        {
            var destination = AutoApplyPolicy.Destination(job.Url);
            // Each row shows whether it is queued, and can act only when no run is active, the job
            // can be queued, and no review has the same destination.
            job.UpdateQueueAction(queued.Contains(destination), !autoApplyStarting &&
                autoApplyCancellation == null && CanQueueForAutoApply(job) && !reviewed.Contains(destination));
        }
    }

    private async void ToggleQueuedJob_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks from rows whose action is disabled.
        if (sender is not Button { DataContext: JobRow job } || !job.QueueActionEnabled) return;
        if (queuedAutoApply.Any(queuedJob => SameApplication(queuedJob, job)))
        {
            RemoveQueuedApplication(job);
            SaveLocalWorkspace();
            AutoApplyMessage.Text = $"Removed {job.Title} from Auto Apply.";
        }
        else await RunAsync("Adding to Auto Apply…", () => { AddJobToAutoApply(job); return Task.CompletedTask; });
    }

    private void QueuedAutoApply_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshAutoApplyQueue();

    private void RemoveQueuedAutoApply_Click(object sender, RoutedEventArgs e)
    {
        // The queue cannot change while a run is starting or running.
        if (autoApplyStarting || autoApplyCancellation != null) return;
        if (AutoApplyQueueList.SelectedItem is not JobRow job) return;
        // Removes only the selected row itself, not other entries for the same application.
        queuedAutoApply.Remove(job);
        SaveLocalWorkspace();
        AutoApplyMessage.Text = $"Removed {job.Title} from Auto Apply.";
    }

    private void RemoveQueuedApplication(JobRow job)
    {
        // Every queued entry that is the same application, by id or URL destination, is removed;
        // copied first because the collection changes.
        foreach (var queued in queuedAutoApply.Where(queued => SameApplication(queued, job)).ToArray())
            queuedAutoApply.Remove(queued);
    }

    private void AddJobToAutoApply(JobRow job)
    {
        // No duplicate check is made here; QueueJobAsync removes matches first.
        queuedAutoApply.Add(job);
        SaveLocalWorkspace();
        AutoApplyMessage.Text = $"Added {job.Title} to Auto Apply.";
    }

    // Auto Apply opens the job's own web page, so a job needs an id and an http or https address
    // on a site that allows it; an applied job is never prepared again.
    private bool CanQueueForAutoApply(JobRow job) =>
        job.Id.Length > 0 && !AlreadyApplied(job) &&
        Uri.TryCreate(job.Url, UriKind.Absolute, out var url) && url.Scheme is "http" or "https" && !ManualOnly(url);

    private void SaveLocalWorkspace()
    {
        // Writes only when the loaded workspace belongs to the current signed-in user, so a failed
        // load or a user change never overwrites another user's file.
        if (localWorkspaceOwner != cloud.UserId || !cloud.SignedIn) return;
        localWorkspace.Reviews = Reviews.ToList();
        // Queued jobs are saved as deep copies of their JSON, without any that are already
        // applied.
        localWorkspace.QueuedJobs = queuedAutoApply
            .Where(job => !AlreadyApplied(job))
            .Select(job => job.Data.DeepClone()).ToList();
        // With no store nothing is written; the listed I/O, permission and cryptography errors
        // appear in the status bar and any other exception is thrown.
        try { workspaceStore?.Save(localWorkspace); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { StatusText.Text = "Forms are retained in their open tabs, but saving Review locally failed: " + exception.Message; }
    }

    private void RefreshReviews()
    {
        // Refreshing the items re-runs the filter and grouping, since a review's state change does
        // not change the collection.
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
        // The summary counts only reviews that are not applied.
        QueueSummary.Text = Reviews.Count(r => r.State != "applied").ToString();
        ClearQueueButton.Visibility = Visibility.Collapsed;
        QueueReviewTab.Background = (Brush)FindResource("Accent");
        QueueReviewTab.Foreground = Brushes.White;
        foreach (var tab in new[] { QueueJobsTab, QueueAppliedTab })
        {
            tab.Background = (Brush)FindResource("Panel");
            tab.Foreground = (Brush)FindResource("Muted");
        }
    }

    private async void OpenReview_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Opening saved application…", async () =>
        {
            // A prepared form cannot be opened while a run may still be using the browser.
            if (autoApplyCancellation != null)
                throw new InvalidOperationException("Stop Auto Apply before reviewing a prepared application.");
            if (ReviewList.SelectedItem is not ApplicationReview review)
                throw new InvalidOperationException("Select an application in Review.");
            // The review's tab is found by TabId; a closed tab means the form is gone.
            var tab = BrowserTabItems.FirstOrDefault(item => item.Id == review.TabId) ??
                throw new InvalidOperationException("This form's browser tab was closed. Choose Retry preparation to reopen it.");
            // The tab's address must equal the saved URL exactly, so any navigation away, even a
            // changed query, asks for a retry.
            if (tab.View.Source?.AbsoluteUri != review.Url)
                throw new InvalidOperationException("This application page changed. Retry preparation before opening it for submission.");
            SelectBrowserTab(tab);
            StatusText.Text = "Review the completed form. Submit it yourself, then choose Mark applied.";
        });
    }

    private async void RetryReview_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Restarting application…", async () =>
        {
            if (autoApplyCancellation != null)
                throw new InvalidOperationException("Stop Auto Apply before retrying a prepared application.");
            if (ReviewList.SelectedItem is not ApplicationReview review)
                throw new InvalidOperationException("Select an application in Review.");
            // The match is by Id rather than by reference. The review is removed before
            // requeueing so the job is no longer blocked as reviewed.
            var index = Reviews.ToList().FindIndex(r => r.Id == review.Id);
            if (index < 0) throw new InvalidOperationException("Select an application in Review.");
            Reviews.RemoveAt(index);
            // Uses the known job row when there is one, or else builds a minimal one from the
            // review's id, URL, title and company.
            var job = allJobs.FirstOrDefault(item => item.Id == review.JobId) ?? new JobRow { Data = new JsonObject { ["id"] = review.JobId, ["url"] = review.JobUrl, ["title"] = review.Title, ["company"] = review.Company } };
            // Unhidden so the job shows in the list again.
            job.Hidden = false;
            await QueueJobAsync(job);
        });
    }

    /// <summary>
    /// Puts a job back in the Auto Apply queue, once, and saves it with Review for the next run.
    /// </summary>
    private Task QueueJobAsync(JobRow job)
    {
        // Removing every match before adding keeps one queue entry per application.
        RemoveQueuedApplication(job);
        AddJobToAutoApply(job);
        // Refreshes the review count and the queue row actions, which no longer see a review for
        // this job.
        RefreshReviews();
        AutoApplyMessage.Text = $"{job.Title} is queued again. Choose Auto Apply to prepare it.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only when the user chooses Yes.
    /// </summary>
    private bool Confirm(string message) =>
        MessageBox.Show(this, message, "Evrovia", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private async void MarkReviewApplied_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Updating application…", async () =>
        {
            if (ReviewList.SelectedItem is not ApplicationReview review)
                throw new InvalidOperationException("Select an application in Review.");
            // Marking needs the cloud account, since the job is marked through the cloud call.
            if (!cloud.SignedIn) throw new InvalidOperationException("Sign in before marking applications.");
            // The match is a browser tab, and its job is marked through the normal path.
            if (BrowserTabItems.FirstOrDefault(tab => tab.Id == review.TabId)?.Job is { } job)
                await MarkJobAppliedAsync(job);
            else
            {
                // Answering No returns from the action with nothing changed.
                if (!Confirm("No browser form is open for this review. Mark it applied only if it was submitted outside Evrovia.")) return;
                // The same shape as MarkJobAppliedAsync: the id, and the posting under "job".
                var body = new JsonObject
                {
                    ["id"] = review.JobId,
                    ["job"] = new JsonObject
                    {
                        ["title"] = review.Title,
                        ["company"] = review.Company,
                        ["url"] = review.JobUrl,
                        ["match_score"] = allJobs.FirstOrDefault(item => item.Id == review.JobId)?.MatchScore
                    }
                };
                // The cloud call runs first, so a failure leaves local jobs and the review
                // unchanged.
                await cloud.CallAsync("v1/jobs/mark-applied", body);
                // Every local row with this id is marked applied with the local UTC time and
                // hidden.
                foreach (var local in allJobs.Where(item => item.Id == review.JobId))
                {
                    local.Data["state"] = "applied";
                    local.Data["applied_at"] = DateTimeOffset.UtcNow.ToString("O");
                    local.Hidden = true;
                }
                // With no local row, a stub holding only the id still removes queued entries that
                // have that id.
                RemoveQueuedApplication(allJobs.FirstOrDefault(item => item.Id == review.JobId) ?? new JobRow { Data = new JsonObject { ["id"] = review.JobId } });
                review.State = "applied";
                review.Ready = false;
                review.Message = "Marked applied by you.";
                SaveLocalWorkspace();
                RefreshReviews();
                // Reloads the workspace after the local changes are saved.
                await LoadWorkspaceAsync();
            }
        });
    }

    private async Task MarkJobAppliedAsync(JobRow job)
    {
        // The server gets the job's id and posting, with location, posting time and match score.
        var response = await cloud.CallAsync("v1/jobs/mark-applied", new
        {
            id = job.Id,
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
        // The applied time comes from the server's response, and is null when the response has
        // none.
        job.Data["applied_at"] = response["job"]?["applied_at"]?.DeepClone();
        // The job is added to allJobs when missing, so AlreadyApplied sees it from now on.
        if (!allJobs.Any(saved => saved.Id == job.Id)) allJobs.Add(job);
        RemoveQueuedApplication(job);
        RefreshAppliedToday();
        RecordTourEvent("applied", job.Id);
        // Every review for this job id is marked applied, which takes it out of the Review list
        // after the refresh.
        foreach (var review in Reviews.Where(r => r.JobId == job.Id))
        {
            review.State = "applied";
            review.Ready = false;
            review.Message = "Marked applied by you.";
        }
        // Saves, refreshes Review and reloads the workspace, in that order.
        SaveLocalWorkspace();
        RefreshReviews();
        await LoadWorkspaceAsync();
    }
}
