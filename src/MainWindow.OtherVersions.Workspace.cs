/*
 * Holds the main window's shared collections and the path that loads a signed-in workspace.
 * RunAsync wraps user actions: it admits one at a time through busy, shows progress and status,
 * and turns failures into messages, requesting re-authentication on a 401. LoadWorkspaceAsync
 * calls the service in a fixed order: onboarding context and target roles, paged saved jobs,
 * application state, then the workspace bootstrap for credits, automation, inbox and proof. Target
 * roles and skill keywords live in per-account files under local application data. A grid
 * selection fills the detail pane first, then checks whether the posting closed and opens its tab,
 * guarding each await against an account change.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Apis.Auth.OAuth2;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.RegularExpressions;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
    internal string PublicCompaniesUrl { get; set; } = UiWorkflowService.CompaniesUrl;
    internal Func<string, CancellationToken, Task<bool>>? AvailabilityCheck { get; set; }

    /// <summary>
    /// When AvailabilityCheck is set it replaces availability.IsClosedAsync entirely.
    /// </summary>
    private Task<bool> IsJobClosedAsync(string url, CancellationToken token = default)
        => AvailabilityCheck?.Invoke(url, token) ?? availability.IsClosedAsync(url, token);

    internal BatchObservableCollection<JobRow> Jobs { get; } = [];

    internal ObservableCollection<ProfileRow> Profile { get; } = [];
    internal ObservableCollection<AnswerRow> Answers { get; } = [];
    internal ObservableCollection<AnswerRow> Plan { get; } = [];
    internal ObservableCollection<CompanyRow> Companies { get; } = [];
    internal WebView2 TestBrowser => browser;
    /// <summary>
    /// While a LinkedIn page is active with a recognised job, that job wins over the grid row.
    /// Otherwise, having no row selected throws a message meant to be shown to the user.
    /// </summary>
    private JobRow Selected
    {
        get
        {
            var activeUrl = activeTab?.View.Source;
            if (activeUrl is not null && IsLinkedIn(activeUrl) && linkedInSelection is not null)
                return linkedInSelection;
            return JobsGrid.SelectedItem as JobRow ?? throw new InvalidOperationException("Select an application first.");
        }
    }

    private void RefreshAppliedToday()
    {
        var today = DateTime.Today;
        // Counts allJobs, not only the filtered Jobs, whose state is "applied" and whose
        // applied_at parses to today's local date; rows with a missing or unparseable date are not
        // counted.
        var appliedToday = allJobs.Count(job => job.State == "applied" &&
            DateTimeOffset.TryParse(job.Data["applied_at"]?.ToString(), out var appliedAt) &&
            appliedAt.LocalDateTime.Date == today);
        AppliedTodayCount.Text = $"Applied today {appliedToday:N0}";
    }
    public MainWindow() : this(new CloudClient(), true)
    {
    }

    private async Task RunAsync(string message, Func<Task> work, bool showWindowProgress = true, Action<string>? showError = null)
    {
        // A second action while one runs is dropped silently, not queued.
        if (busy)
            return;
        busy = true;
        if (showWindowProgress)
            Progress.Visibility = Visibility.Visible;
        AuthError.Text = "";
        StatusText.Text = message;
        UpdateFormActions();
        AuthPanel.IsEnabled = AddJobLaunch.IsEnabled = false;
        try { await work(); }
        catch (Exception error)
        {
            // Only a 401 while a local workspace owner is set asks for sign-in again; the message
            // is still shown below.
            if (error is ApiException { Status: HttpStatusCode.Unauthorized } && localWorkspaceOwner.Length > 0)
                RequestReauthentication();
            // HttpClient reports timeouts as TaskCanceledException, so that type gets the timeout
            // text, and other errors show their own message.
            var displayed = error is TaskCanceledException ? "The request timed out. Check your connection and try again." :
                error is HttpRequestException ? "Could not connect to Evrovia. Check your internet connection and try again." :
                error.Message;
            StatusText.Text = displayed;
            if (AuthPanel.Visibility == Visibility.Visible) AuthError.Text = displayed;
            showError?.Invoke(displayed);
        }
        finally
        {
            // Always restores the window, so a failing action cannot leave the controls disabled.
            busy = false;
            Progress.Visibility = Visibility.Collapsed;
            AuthPanel.IsEnabled = AddJobLaunch.IsEnabled = true;
            UpdateFormActions();
        }
    }

    private async Task<List<JobRow>> LoadSavedJobsAsync()
    {
        var result = new List<JobRow>();
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        var path = "v1/bootstrap/jobs";
        // Follows next_cursor page by page until it is missing or empty. A cursor seen before
        // throws, so pages "a", "b", "a" stop at the third instead of looping forever.
        while (true)
        {
            var payload = await cloud.CallAsync(path);
            foreach (var entry in payload["jobs"]!.AsArray())
                if (entry is not null) result.Add(new JobRow { Data = entry.DeepClone() });
            var next = payload["next_cursor"]?.GetValue<string>();
            if (string.IsNullOrEmpty(next)) return result;
            if (!seenCursors.Add(next))
                throw new InvalidDataException("The service returned a repeated job page. Try again.");
            path = "v1/bootstrap/jobs?after=" + Uri.EscapeDataString(next);
        }
    }

    internal async Task LoadWorkspaceAsync()
    {
        // Capture counters are reset before loading so counts from an earlier account do not carry
        // over.
        passiveCaptureCount = 0;
        respondedCaptureHead = "";
        emptyCaptureScans = 0;
        var onboarding = await cloud.CallAsync("v1/bootstrap/onboarding");
        // Context must load before target roles, because the roles fall back to the profile's
        // current title.
        LoadContext(onboarding["status"]!);
        LoadTargetRoles();
        var savedJobs = await LoadSavedJobsAsync();
        await LoadApplicationStateAsync();
        var bootstrap = await cloud.CallAsync("v1/bootstrap/workspace");
        var latestSanitation = LatestSanitationInitiation();
        Balance.Text = bootstrap["credits"]?["description"]?.ToString() ?? "20 credits per application";
        // A missing or JSON-null automation_enabled counts as enabled; only an explicit false
        // disables automation.
        AutomationEnabled = bootstrap["automation_enabled"] is null ||
            (bootstrap["automation_enabled"]?.GetValue<bool>() ?? false);
        BillingText.Text = AutomationEnabled ? "Automation is enabled." : "Purchase credits to start the automatic queue.";
        AutomationBanner.Visibility = AutomationEnabled ? Visibility.Collapsed : Visibility.Visible;
        UpdateAutomationControls();
        allJobs = savedJobs.ToList();
        // A missing inbox address shows the tab as not connected.
        ShowInboxConnection(bootstrap["inbox"]?["address"]?.GetValue<string>());
        ProofText.Text = latestSanitation?["summary"]?.ToString() ?? "Your applications appear here.";
        ProofScreenshot.Source = null;
        ProofScreenshot.Visibility = Visibility.Collapsed;
        await LoadBalanceAsync();
    }

    private void LoadContext(JsonNode onboarding)
    {
        // Unsaved edits are kept, and the profile, answers and résumé status stay as they were.
        if (ContextHasEdits())
        {
            ContextEditStatus.Text = "Your unsaved Context edits were kept. Save or cancel them before refreshing.";
            return;
        }
        var context = onboarding["context"]!;
        // Duplicate keys in profile_fields make ToDictionary throw, so a refresh with duplicates
        // fails as a whole.
        var map = context["profile_fields"]!.AsArray().Where(static x => x is not null)
            .ToDictionary(x => x!["key"]!.ToString(), x => x!["value"]?.ToString() ?? "");
        // Known fields come first in ProfileFields order. A missing value becomes empty, except
        // tailoring.page_growth_percent, which defaults to "0", and the kind defaults to "text".
        Profile.Clear(); foreach (var (key, label) in ProfileFields)
            Profile.Add(new ProfileRow
            {
                Key = key,
                Label = label,
                Value = map.GetValueOrDefault(key, key == "tailoring.page_growth_percent" ? "0" : ""),
                Kind = context["profile_fields"]!.AsArray()
                .FirstOrDefault(row => row?["key"]?.ToString() == key)?["kind"]?.ToString() ?? "text",
            });
        // Server fields not in ProfileFields are then appended in server order, with the label
        // falling back to the key.
        foreach (var field in context["profile_fields"]!.AsArray().Where(static field => field?["key"] is not null))
        {
            var key = field!["key"]!.ToString();
            if (Profile.All(row => row.Key != key))
                Profile.Add(new ProfileRow
                {
                    Key = key,
                    Label = field["label"]?.ToString() ?? key,
                    Value = field["value"]?.ToString() ?? "",
                    Kind = field["kind"]?.ToString() ?? "text",
                });
        }
        Answers.Clear();
        foreach (var answer in context["answers"]!.AsArray().Where(static x => x is not null))
        {
            var options = FieldOptions(answer!);
            Answers.Add(new AnswerRow
            {
                Label = answer!["question"]!.ToString(),
                Value = ChoiceValue(answer["answer"]!.ToString(), options),
                Type = answer["field_type"]?.ToString() ?? "text",
                Options = options
            });
        }
        var resumeReady = context["resume_ready"]?.GetValue<bool>() ?? false;
        var sourceReady = onboarding["resume_source_ready"]?.GetValue<bool>() ?? false;
        ResumeStatus.Text = "Base résumé: " + (resumeReady ? "uploaded" : "needed") +
            "  ·  Overleaf format: " + (sourceReady ? "ready" : "upload a readable PDF");
        // Runs only after every row is filled, so the baseline covers the whole loaded context.
        RememberContextBaseline();
        UpdateContextMetrics();
    }

    /// <summary>
    /// The file name is the first 24 hex characters, or 12 bytes, of the SHA-256 of the UTF-8 user
    /// id. Each account gets its own file, and the id does not appear in the name.
    /// </summary>
    private string TargetRolesPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Evrovia", "Search",
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(cloud.UserId))).Substring(0, 24) + ".txt");

    /// <summary>
    /// ChangeExtension replaces ".txt", so the skills sit beside the roles as
    /// "&lt;hash&gt;.skills.txt".
    /// </summary>
    private string SkillKeywordsPath => Path.ChangeExtension(TargetRolesPath, ".skills.txt");

    private void LoadTargetRoles()
    {
        // Reads the files once per account; later workspace refreshes keep the in-memory text.
        if (targetRolesOwner == cloud.UserId)
            return;
        targetRolesOwner = cloud.UserId;
        // Without a saved file, or on a read error, the roles fall back to the profile's current
        // title, or to empty.
        try { SearchRolesText = File.Exists(TargetRolesPath) ? File.ReadAllText(TargetRolesPath) : (Profile.FirstOrDefault(p => p.Key == "experience.current_title")?.Value ?? ""); }
        catch (IOException) { SearchRolesText = Profile.FirstOrDefault(p => p.Key == "experience.current_title")?.Value ?? ""; }
        try { SearchSkillsText = File.Exists(SkillKeywordsPath) ? File.ReadAllText(SkillKeywordsPath) : ""; }
        catch (IOException) { SearchSkillsText = ""; }
        // A different account starts searching from the first result again.
        lastSearchKey = "";
        nextSearchOffset = 0;
        DiscoveryMessage.Text = "Set your search · see matches as they arrive";
        LatestJobsButton.Content = "Start search";
        UpdateSearchSummary();
    }

    private void UpdateSearchSummary()
    {
        // Returns while these elements do not exist yet.
        if (SelectedRolesSummary is null || EditSearchButton is null)
            return;
        // Roles are split on newlines, commas and semicolons, and blanks are dropped. For example,
        // "Backend, Data\nQA;" gives three roles and "3 selected roles".
        var roles = Regex.Split(SearchRolesText.Trim(), @"[\r\n,;]+").Select(role => role.Trim()).Where(role => role.Length > 0).ToArray();
        SelectedRolesSummary.Visibility = roles.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        SelectedRolesSummary.Content = $"{roles.Length} selected {(roles.Length == 1 ? "role" : "roles")} · United States   ›";
        SearchDetailsText.Text = string.Join(" · ", roles) + "\nUnited States only · U.S. remote included"
            + (string.IsNullOrWhiteSpace(SearchSkillsText) ? "" : "\nSkills: " + SearchSkillsText.Trim());
        EditSearchButton.Content = roles.Length == 0 ? "Choose roles" : "Edit search";
    }

    private void ShowSearchDetails_Click(object sender, RoutedEventArgs e)
        => SearchDetailsPopup.IsOpen = !SearchDetailsPopup.IsOpen;

    private void QueueFilters_Click(object sender, RoutedEventArgs e)
    {
        QueueFiltersPopup.IsOpen = !QueueFiltersPopup.IsOpen;
        if (QueueFiltersPopup.IsOpen)
            SearchInput.Focus();
    }

    private void QueueFilters_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Enter closes the filter popup, returns focus to its button, and is marked handled so it
        // goes no further.
        QueueFiltersPopup.IsOpen = false;
        QueueFilters.Focus();
        e.Handled = true;
    }

    private void SaveTargetRoles()
    {
        UpdateSearchSummary();
        // Creates the Search folder first; write errors are not caught here and reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(TargetRolesPath)!);
        File.WriteAllText(TargetRolesPath, SearchRolesText.Trim());
        File.WriteAllText(SkillKeywordsPath, SearchSkillsText.Trim());
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await RunAsync("Refreshing applications…", LoadWorkspaceAsync);

    private async void Job_Changed(object sender, SelectionChangedEventArgs e)
    {
        var job = JobsGrid.SelectedItem as JobRow;
        // The detail pane updates for every selection change, before any of the early returns
        // below.
        JobActionsPanel.Visibility = job is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateResumeTailoringProgress();
        UpdateFormActions();
        if (job is null)
        {
            JobTitle.Text = "Select an application";
            JobCompany.Text = ""; JobDescription.Text = ""; MatchSummary.Text = "";
            return;
        }
        JobTitle.Text = job.Title;
        JobCompany.Text = job.Company + "  ·  " + job.Data["location"]?.ToString();
        MatchSummary.Text = job.MatchSummary;
        JobDescription.Text = job.Data["full_description"]?.ToString() ?? job.Data["description"]?.ToString() ?? "Open the job posting for details.";
        UpdateResumeFilename(job.Id);
        if (Workspace.Visibility == Visibility.Visible) LoadResumeCardAsync(job, false);
        RecordTourEvent("selected", job.Id);
        // Availability checks and tab opening are skipped during auto-apply, while a tab is
        // driving the selection, and when the job is already displayed.
        if (autoApplyCancellation is not null || selectingTabJob) return;
        if (displayedJobId == job.Id) return;
        // Recorded before the visibility check and the availability call, so reselecting the same
        // job later does not repeat them.
        displayedJobId = job.Id;
        if (Workspace.Visibility != Visibility.Visible) return;
        try
        {
            var owner = cloud.UserId;
            // Applied jobs skip the check. For others, the account check and the still-selected
            // check after each await keep a slow response from changing another account's or
            // another row's view.
            if (job.State != "applied" && await IsJobClosedAsync(job.Url))
            {
                if (owner == cloud.UserId)
                {
                    // Marking the job expired and re-running the filters takes it out of the
                    // active queue.
                    job.Data["detail_error_category"] = "expired";
                    ApplyFilters();
                    StatusText.Text = "This posting has closed and was removed from the active queue.";
                }
                return;
            }
            if (owner == cloud.UserId && (JobsGrid.SelectedItem as JobRow)?.Id == job.Id)
                await ShowJobTabAsync(job);
        }
        catch (Exception error) { StatusText.Text = error.Message; }
    }

    internal async Task AddJobAsync(string url)
    {
        // The job is added and found by its absolute URI, and the whole workspace is reloaded. If
        // the new row is not found, the previous selection stays.
        var uri = WebUri(url);
        await cloud.CallAsync("v1/jobs/add", new { url = uri.AbsoluteUri });
        await LoadWorkspaceAsync();
        JobsGrid.SelectedItem = Jobs.FirstOrDefault(j => j.Id == uri.AbsoluteUri) ?? JobsGrid.SelectedItem;
    }

    private async void MarkApplied_Click(object sender, RoutedEventArgs e)
        => await RunAsync("Updating application…", () => MarkJobAppliedAsync(Selected));

    private async void DeleteJob_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Runs outside RunAsync, so it is not blocked by busy, and errors, including having no
            // row selected, go straight to the status line.
            await MarkJobExpiredAsync(Selected);
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }
}
