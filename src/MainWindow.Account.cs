/*
 * Manages the window's shared state and the account flow. It covers switching between sign-in and
 * sign-up, checking credentials, authenticating, confirming an email address by code, and signing
 * out, which clears everything loaded for the account. SubmitCredentials_Click and Verify_Click
 * both run AuthenticateAccountAsync through RunAsync. That call either shows the confirmation
 * step, when the server asks for it, or loads the workspace, after clearing any workspace that
 * belongs to a different user. Every path that changes the session first stops auto apply and
 * awaits the run in autoApplyCompletion. The file also covers the per-account Workday sign-in
 * vault, the six-hourly update check, and the guided tour, whose steps advance on recorded events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Timers;
using System.Threading.Channels;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.Logging;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// creatingAccount selects sign-up or sign-in for the submit button and the password rules;
    /// busy makes the auth click handlers return early.
    /// </summary>
    bool creatingAccount, busy;
    /// <summary>
    /// Email waiting for its confirmation code; empty means no confirmation is pending, and
    /// Verify_Click and ResendCode_Click then do nothing.
    /// </summary>
    string verificationEmail = "";
    readonly HttpClient updateHttp = new() { Timeout = TimeSpan.FromMinutes(2) };
    WindowsAppRelease? availableRelease;
    DispatcherTimer? updateTimer;
    bool checkingUpdates;
    int? presentedUpdateBuild;
    WorkspaceState localWorkspace = new();
    /// <summary>
    /// User id that localWorkspace was loaded for, or empty when none is loaded; sign-in clears the
    /// workspace when this differs from the newly signed-in user.
    /// </summary>
    string localWorkspaceOwner = "";
    WorkspaceStateStore? workspaceStore;
    readonly ObservableCollection<JobRow> queuedAutoApply = [];
    CancellationTokenSource? autoApplyCancellation;
    bool autoApplyStarting, nativeDecisionSupportsNoScreenshot;
    TaskCompletionSource<bool>? autoApplyCompletion;
    readonly Dictionary<string, Dictionary<string, string>> popupAnswers = new(StringComparer.Ordinal);
    readonly HashSet<string> answeredQuestionKeys = new(StringComparer.Ordinal);
    readonly List<PendingQuestions> pendingQuestions = [];
    CoreWebView2Environment? browserEnvironment;
    ApplicationTab? activeTab, automationTab;
    bool selectingTabJob;
    readonly SemaphoreSlim answerSaveGate = new(1, 1), answerFlushGate = new(1, 1);
    /// <summary>
    /// Keyed by object identity, so two AnswerRow instances with equal content are still tracked as
    /// separate pending edits.
    /// </summary>
    readonly Dictionary<AnswerRow, AnswerRow> pendingAnswerEdits = new(ReferenceEqualityComparer.Instance);
    DispatcherTimer? answerSaveTimer;
    string answerEditOwner = "";
    /// <summary>
    /// User id whose vault the Workday editor was last configured for; ConfigureWorkdaySettings
    /// skips repeat calls for the same user.
    /// </summary>
    string workdaySettingsOwner = "";
    int contextImportRevision;
    ProfileRow[] savedProfile = [];
    readonly Dictionary<string, AnswerRow> savedAnswers = new(StringComparer.OrdinalIgnoreCase);
    bool contextBaselineReady;
    string inboxOwner = "";
    CancellationTokenSource? inboxOperation;
    DispatcherTimer? linkedInTimer;
    bool checkingLinkedIn;
    bool linkedInSignedIn;
    JobRow? linkedInSelection;
    readonly CloudClient cloud;
    Microsoft.Web.WebView2.Wpf.WebView2? browser;
    Task? browserInitialization;
    bool windowClosed;
    string? scannedUrl;
    /// <summary>
    /// The document (main page or frame) the plan was scanned from; fill and attach run in it.
    /// </summary>
    AutoPage? scannedPage;
    long navigationRevision;
    bool browserLoading;
    string? displayedJobId;
    string? resumeSource;
    string? targetRolesOwner;
    string? lastSearchKey;
    /// <summary>
    /// The saved search as typed: roles and skills, and the location and companies stored beside
    /// them (LoadTargetRoles, SaveTargetRoles).
    /// </summary>
    internal string SearchRolesText { get; set; } = "";
    internal string SearchSkillsText { get; set; } = "";
    string searchLocationText = "", searchCompaniesText = "";
    string companyScope = "";
    long companyLoadRevision;
    CompanyRow? companySearchTarget;
    int nextSearchOffset;
    CancellationTokenSource? searchCancellation;
    /// <summary>
    /// Raised when the workspace is cleared, alongside cancelling searchCancellation.
    /// </summary>
    int searchEpoch;
    int queueLimit;
    bool cachedQueueHasMore;
    List<JobRow> preparedBatch = [];
    bool searchHasMore;
    bool waitingAtQueueEnd;
    string? queueFilterKey;
    readonly List<JobRow> allJobs = [];
    List<JobRow> filteredQueue = [];
    readonly HashSet<string> latestSearchJobIds = [];
    readonly JobAvailability availability;
    readonly List<CompanyRow> allCompanies = [];
    readonly HttpClient publicJobsHttp;
    readonly DispatcherTimer appliedTodayTimer;
    readonly Dictionary<string, JsonNode> resumeDocuments = new();
    readonly Dictionary<string, Task<JsonNode>> resumeDocumentRequests = new();
    readonly Dictionary<string, long> resumeDocumentGenerations = new();
    readonly HashSet<string> resumePreviewFiles = [];
    long resumeCardRevision;
    /// <summary>
    /// Raised on each authentication and on sign-out.
    /// </summary>
    long resumeSessionRevision;
    string? tailoringJobId;
    bool resumeCardTailored;
    string? resumeConditionsJobId;
    string resumeFilenameJob = "";
    bool updatingResumeFilename;
    readonly HashSet<string> unavailableWorkdaySites = [];
    /// <summary>
    /// tourStep indexes TourSteps; tourJob is the id of the job the tour follows, set by the
    /// "selected" event.
    /// </summary>
    int tourStep;
    string? tourJob;

    /// <summary>
    /// Builds the window for a given cloud session and binds the grids and lists to their
    /// collections. It starts in sign-in mode without taking focus, then restores the saved session
    /// in the background without awaiting it.
    /// </summary>
    internal MainWindow(CloudClient cloud, bool initialize)
    {
        this.cloud = cloud;
        availability = new JobAvailability();
        publicJobsHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        appliedTodayTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        appliedTodayTimer.Tick += RefreshAppliedTodayOnTick;
        // Resolved against the production base address using the standard Uri rules for combining
        // a base with a relative path.
        PublicCompaniesUrl = new Uri(CloudClient.Production, "v1/public/companies").ToString();
        // The named controls used below only exist after InitializeComponent has run, so all
        // ItemsSource assignments follow it.
        InitializeComponent();
        Loaded += StartAppliedTodayTimer;
        Closed += ReleaseWindowResources;
        JobsGrid.ItemsSource = Jobs;
        AutoApplyQueueList.ItemsSource = queuedAutoApply;
        // The "Queued N" heading and the Auto Apply button follow every change to the queue.
        queuedAutoApply.CollectionChanged += (_, _) => RefreshAutoApplyQueue();
        BrowserTabs.ItemsSource = BrowserTabItems;
        ProfileGrid.ItemsSource = Profile;
        AnswersGrid.ItemsSource = Answers;
        PlanList.ItemsSource = Plan;
        CompaniesGrid.ItemsSource = Companies;
        InitializeLinkedInWorkspace();
        InitializeContextWorkspace();
        ConfigureApplicationCheckboxSettings();
        // Passing focus as false leaves the status text and keyboard focus untouched while the
        // window is still being built.
        SetAccountMode(false, false);
        _ = RestoreSessionAsync(initialize);
    }

    /// <summary>
    /// Compares keys with ordinal equality against the ProfileFields list.
    /// </summary>
    internal static bool IsSetupProfileField(string key) => ProfileFields.Any(field => field.Key == key);

    /// <summary>
    /// Checks only the date of birth row; a missing row or a blank value passes. For example,
    /// "1990-05-01" passes and "1990-5-1" fails the exact format. Any date after today fails, and
    /// so does a year more than 120 before the current year: with current year Y, year Y-120 passes
    /// and Y-121 fails.
    /// </summary>
    internal static void ValidateProfileDates(IEnumerable<ProfileRow> rows)
    {
        var value = rows.FirstOrDefault(row => row.Key == "personal.date_of_birth")?.Value.Trim();
        if (!string.IsNullOrEmpty(value) && (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date > DateOnly.FromDateTime(DateTime.Today) || date.Year < DateTime.Today.Year - 120))
            throw new InvalidOperationException("Date of birth must be a valid past date in YYYY-MM-DD format.");
    }

    void SignInMode_Click(object sender, RoutedEventArgs e) => SetAccountMode(false, true);

    void CreateMode_Click(object sender, RoutedEventArgs e) => SetAccountMode(true, true);

    void SwitchAuthMode_Click(object sender, RoutedEventArgs e) => SetAccountMode(!creatingAccount, true);

    void BackToCredentials_Click(object sender, RoutedEventArgs e) => SetAccountMode(creatingAccount, true);

    /// <summary>
    /// Resets the credential form for the chosen mode. It keeps the typed email but clears both
    /// passwords, the code and the pending verification email. It swaps the highlighted mode button
    /// and returns to the credentials step. With focus false it stops before setting the status
    /// text and moving focus.
    /// </summary>
    void SetAccountMode(bool create, bool focus = true)
    {
        creatingAccount = create;
        verificationEmail = "";
        PasswordInput.Clear();
        PasswordConfirmationInput.Clear();
        CodeInput.Clear();
        AuthError.Text = AuthConfirmationStatus.Text = "";
        AuthTitle.Text = create ? "Create your Evrovia account" : "Welcome back";
        AuthSubtitle.Text = create ? "Set up your Context and résumé in about three minutes." : "Open your private application workspace.";
        AuthSubmitButton.Content = create ? "Create account" : "Sign in to Evrovia";
        AutomationProperties.SetAutomationId(AuthSubmitButton, create ? "auth.create" : "auth.signin");
        AutomationProperties.SetHelpText(SignInModeButton, create ? "" : "Selected");
        AutomationProperties.SetHelpText(CreateModeButton, create ? "Selected" : "");
        var signal = (Style)FindResource("SignalButton");
        var secondary = (Style)FindResource(typeof(Button));
        SignInModeButton.Style = create ? secondary : signal;
        CreateModeButton.Style = create ? signal : secondary;
        AuthSwitchButton.Content = create ? "Already have an account? Sign in" : "New to Evrovia? Create account";
        PasswordConfirmationPanel.Visibility = create ? Visibility.Visible : Visibility.Collapsed;
        ShowConfirmationStep(false);
        if (!focus) return;
        StatusText.Text = create ? "Create your Evrovia account." : "Sign in to your Evrovia account.";
        // When an email is already filled in, focus goes straight to the password box.
        if (string.IsNullOrWhiteSpace(EmailInput.Text)) EmailInput.Focus(); else PasswordInput.Focus();
    }

    /// <summary>
    /// Shows either the credentials group or the verification group, never both. The default button
    /// is moved so that Enter triggers whichever step is visible.
    /// </summary>
    void ShowConfirmationStep(bool show)
    {
        CredentialsPanel.Visibility = AuthSubmitButton.Visibility =
            AuthSwitchButton.Visibility = AuthPrivacyText.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        VerificationPanel.Visibility = ConfirmAccountButton.Visibility =
            ResendCodeButton.Visibility = AuthConfirmationStatus.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ConfirmAccountButton.IsDefault = show;
        AuthSubmitButton.IsDefault = !show;
    }

    async void SubmitCredentials_Click(object sender, RoutedEventArgs e)
    {
        // Returning while the verification panel is open stops Enter from resubmitting the
        // credentials during code entry.
        if (busy || VerificationPanel.Visibility == Visibility.Visible) return;
        var email = EmailInput.Text.Trim();
        var password = PasswordInput.Password;
        if (email.Length == 0) { ShowCredentialError("Enter your email address.", EmailInput); return; }
        if (!System.Net.Mail.MailAddress.TryCreate(email, out var address) || address.Address != email || !address.Host.Contains('.'))
        { ShowCredentialError("Enter a valid email address.", EmailInput); return; }
        if (password.Length == 0) { ShowCredentialError("Enter your password.", PasswordInput); return; }
        // Counts Unicode scalar values rather than UTF-16 chars, so an emoji made of a surrogate
        // pair counts as one character toward the 12.
        if (password.EnumerateRunes().Count() < 12) { ShowCredentialError("Password must contain at least 12 characters.", PasswordInput); return; }
        if (creatingAccount)
        {
            if (PasswordConfirmationInput.Password.Length == 0) { ShowCredentialError("Confirm your password.", PasswordConfirmationInput); return; }
            if (password != PasswordConfirmationInput.Password) { ShowCredentialError("Passwords do not match.", PasswordConfirmationInput); return; }
            // The character-class rules and the 256 limit apply only when creating an account;
            // sign-in checks only the 12-character minimum.
            var runes = password.EnumerateRunes().ToArray();
            var hasUppercase = runes.Any(System.Text.Rune.IsUpper);
            var hasLowercase = runes.Any(System.Text.Rune.IsLower);
            var hasDigit = runes.Any(System.Text.Rune.IsDigit);
            // A symbol is any rune that is neither a letter nor a digit, so a space or punctuation
            // satisfies this rule.
            var hasSymbol = runes.Any(rune => !System.Text.Rune.IsLetterOrDigit(rune));
            if (runes.Length > 256 || !hasUppercase || !hasLowercase || !hasDigit || !hasSymbol)
            {
                ShowCredentialError("Use at least 12 characters with uppercase, lowercase, a number, and a symbol.", PasswordInput);
                return;
            }
        }
        // The password boxes are emptied before the request; the value captured in password is
        // what gets sent.
        PasswordInput.Clear();
        PasswordConfirmationInput.Clear();
        var action = creatingAccount ? "sign-up" : "sign-in";
        await RunAsync(creatingAccount ? "Creating your account…" : "Signing in…", () => AuthenticateAccountAsync(action, email, password));
    }

    void ShowCredentialError(string message, Control field)
    { AuthError.Text = message; field.Focus(); }

    /// <summary>
    /// Shared by sign-in, sign-up and email verification, with action naming the server operation
    /// and secret holding the password or the code. Pending answer edits are saved and auto apply
    /// is stopped and awaited before the session is changed.
    /// </summary>
    async Task AuthenticateAccountAsync(string action, string email, string secret)
    {
        PersistAnswerEdits();
        StopAutoApply();
        if (autoApplyCompletion?.Task is { } activeRun) _ = await activeRun;
        var response = await cloud.AuthenticateAsync(action, email, secret);
        // The window can close while the server call is pending; nothing is touched afterwards in
        // that case.
        if (windowClosed) return;
        // The server asked for email confirmation, so the email is kept for Verify_Click and
        // ResendCode_Click and the code step is shown instead of loading a workspace.
        if (response["verification_required"]?.GetValue<bool>() == true)
        {
            verificationEmail = email;
            var destination = response["destination"]?.GetValue<string>();
            VerificationDestination.Text = string.IsNullOrWhiteSpace(destination)
                ? "Enter the six-digit confirmation code sent to your email."
                : $"Enter the six-digit code sent to {destination}.";
            AuthConfirmationStatus.Text = "Check your inbox for the confirmation code.";
            ShowConfirmationStep(true);
            // Deferred at Input priority so focus is set after the panel's visibility change has
            // been processed.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => CodeInput.Focus()));
            StatusText.Text = "Email confirmation required.";
            return;
        }
        // An empty owner means no workspace is loaded; only a workspace that belongs to a
        // different user is cleared.
        if (localWorkspaceOwner.Length > 0 && localWorkspaceOwner != cloud.UserId) ClearWorkspaceForSignOut();
        CodeInput.Clear();
        // Cached résumé requests are dropped and the session counter is raised before the new
        // workspace loads.
        resumeDocumentRequests.Clear();
        resumeSessionRevision++;
        await LoadWorkspaceAsync();
    }

    /// <summary>
    /// Exactly six ASCII digits: "012345" passes, while "12345", "1234567" and non-ASCII digits
    /// fail.
    /// </summary>
    static bool IsConfirmationCode(string code) => code.Length == 6 && code.All(char.IsAsciiDigit);

    void ConfirmationCode_Changed(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while the XAML is loading, before the button field has been
        // assigned.
        if (ConfirmAccountButton is not null) ConfirmAccountButton.IsEnabled = IsConfirmationCode(CodeInput.Text.Trim());
    }

    async void Verify_Click(object sender, RoutedEventArgs e)
    {
        var code = CodeInput.Text.Trim();
        if (busy || !IsConfirmationCode(code) || verificationEmail.Length == 0) return;
        // Copied so the request uses the email that was pending at click time.
        var email = verificationEmail;
        await RunAsync("Confirming your email…", () => AuthenticateAccountAsync("verify-email", email, code));
    }

    async void ResendCode_Click(object sender, RoutedEventArgs e)
    {
        if (busy || verificationEmail.Length == 0) return;
        var email = verificationEmail;
        // The email is copied at click time, as in Verify_Click.
        await RunAsync("Sending a new code…", () => ResendConfirmationAsync(email));
    }

    /// <summary>
    /// Stops auto apply and awaits its run before opening the modal settings dialog. After the
    /// dialog closes, a logout request signs out, and a deleted account only updates the status
    /// text.
    /// </summary>
    async void AccountSettings_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("Account settings…", async () =>
        {
            StopAutoApply();
            if (autoApplyCompletion?.Task is { } run) _ = await run;
            var settings = new AccountSettingsWindow(cloud) { Owner = this };
            settings.ShowDialog();
            if (settings.LogoutRequested) await SignOutWorkspaceAsync();
            if (settings.AccountDeleted) StatusText.Text = "Your Evrovia account was deleted.";
        });

    /// <summary>
    /// Ends the cloud session, stops running work and clears this account's workspace, then shows
    /// the sign-in panel. The local session is gone even when the server call fails.
    /// </summary>
    async Task SignOutWorkspaceAsync()
    {
        PersistAnswerEdits();
        StopAutoApply();
        if (autoApplyCompletion?.Task is { } run) _ = await run;
        // Failures from the server call are swallowed, so the local sign-out below still runs.
        try { await cloud.SignOutAsync(); }
        catch (Exception error) when (error is ApiException or HttpRequestException or OperationCanceledException) { }
        // Clearing happens before the windowClosed check, so account data is dropped even when the
        // window is closing.
        ClearWorkspaceForSignOut();
        if (windowClosed) return;
        Workspace.Visibility = WorkspaceActions.Visibility = Visibility.Collapsed;
        AuthPanel.Visibility = SignInUpdateButton.Visibility = Visibility.Visible;
        SetAccountMode(false, false);
        StatusText.Text = "Signed out.";
    }

    /// <summary>
    /// The server refused the session, so the person signs in again.
    /// </summary>
    async void RequestReauthentication()
    {
        // Signs out first and then writes the message, so the reset done by SetAccountMode during
        // sign-out does not wipe it.
        await SignOutWorkspaceAsync();
        AuthError.Text = StatusText.Text = "Your session ended. Sign in again.";
    }

    /// <summary>
    /// Forgets everything loaded for the previous account, so the next account starts from its own
    /// workspace.
    /// </summary>
    void ClearWorkspaceForSignOut()
    {
        // Cancels any running search and raises searchEpoch before the job lists are emptied.
        searchCancellation?.Cancel();
        searchEpoch++;
        ClearInbox();
        ClearLinkedInWorkspace();
        ClearResumeDocuments();
        ClearContextSession();
        DisposeBrowserTabs();
        allJobs.Clear();
        Jobs.Clear();
        queuedAutoApply.Clear();
        Reviews.Clear();
        Profile.Clear();
        Answers.Clear();
        ResetPlan();
        Companies.Clear();
        allCompanies.Clear();
        localWorkspace = new();
        localWorkspaceOwner = "";
        // Without a store, workspace saves do nothing until the next workspace load sets one.
        workspaceStore = null;
        targetRolesOwner = null;
        lastSearchKey = null;
        nextSearchOffset = 0;
        preparedBatch = [];
        companySearchTarget = null;
        unavailableWorkdaySites.Clear();
        searchHasMore = waitingAtQueueEnd = false;
        resumeSessionRevision++;
        SetResumeSource("");
        TourPanel.Visibility = Visibility.Collapsed;
        AccountText.Text = "";
    }

    /// <summary>
    /// Refuses unless the loaded workspace belongs to the signed-in user. If saving fails, the
    /// previous value is restored and the error rethrown, so memory matches what is stored.
    /// </summary>
    void SaveAutomaticCheckboxPreference(bool enabled)
    {
        if (localWorkspaceOwner != cloud.UserId || !cloud.SignedIn)
            throw new InvalidOperationException("Sign in to save this preference.");
        var previous = localWorkspace.AutoAcceptCheckboxes;
        localWorkspace.AutoAcceptCheckboxes = enabled;
        try { workspaceStore?.Save(localWorkspace); }
        catch { localWorkspace.AutoAcceptCheckboxes = previous; throw; }
    }

    void ConfigureApplicationCheckboxSettings()
    {
        // Replaces any existing settings control, so calling this again leaves exactly one.
        ApplicationCheckboxSettingsHost.Children.Clear();
        // The control reads the current value through the getter and saves changes through
        // SaveAutomaticCheckboxPreference.
        ApplicationCheckboxSettingsHost.Children.Add(new ApplicationCheckboxSettings(
            () => localWorkspace.AutoAcceptCheckboxes, SaveAutomaticCheckboxPreference));
    }

    /// <summary>
    /// The signed-in account's Workday sign-ins, encrypted on this PC.
    /// </summary>
    WorkdayCredentialVault WorkdayVault => new(cloud.UserId);

    /// <summary>
    /// Points the Context tab's Workday editor at this account's vault, once per account, so a
    /// workspace reload doesn't clear a password being typed.
    /// </summary>
    void ConfigureWorkdaySettings()
    {
        if (workdaySettingsOwner == cloud.UserId) return;
        workdaySettingsOwner = cloud.UserId;
        // As in setup, the email follows the profile and falls back to the account email.
        WorkdayPasswordSettings.Configure(WorkdayVault, () => Profile.FirstOrDefault(row => row.Key == "personal.email")?.Value ?? cloud.Email, RefreshWorkdaySites);
        RefreshWorkdaySites();
    }

    /// <summary>
    /// Lists the employer sites with a saved sign-in. An unreadable vault lists none, as the editor
    /// shows its own message for it.
    /// </summary>
    void RefreshWorkdaySites()
    {
        // Only I/O, access, cryptographic and JSON errors are caught; any other exception still
        // propagates.
        try { WorkdaySites.ItemsSource = WorkdayVault.Sites(); }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or CryptographicException or JsonException) { WorkdaySites.ItemsSource = null; }
    }

    async void ForgetWorkday_Click(object sender, RoutedEventArgs e)
    {
        // The site list holds plain strings; without a selection only a hint is shown.
        if (WorkdaySites.SelectedItem is not string site) { StatusText.Text = "Select a Workday site to forget its sign-in."; return; }
        await RunAsync("Forgetting the Workday sign-in…", () =>
        {
            WorkdayVault.Remove(site);
            RefreshWorkdaySites();
            StatusText.Text = "Sign-in for " + site + " forgotten. The shared Workday password is kept.";
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// An update is required only when the release is newer than the installed build and the
    /// installed build is below the release's minimum supported build.
    /// </summary>
    bool RequiredUpdate => availableRelease is { } release && release.Build > InstalledWindowsBuild && InstalledWindowsBuild < release.MinimumSupportedBuild;
    static Version InstalledWindowsVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new(1, 0, 0);
    /// <summary>
    /// Packs the version into a single comparable number: 2.3.45 becomes 2_003_045. A missing build
    /// component (-1) counts as 0.
    /// </summary>
    static int InstalledWindowsBuild => InstalledWindowsVersion.Major * 1_000_000 + InstalledWindowsVersion.Minor * 1_000 + Math.Max(0, InstalledWindowsVersion.Build);

    /// <summary>
    /// Checks once immediately, without awaiting, and then every six hours for as long as the timer
    /// runs.
    /// </summary>
    void InitializeAppUpdates()
    {
        updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync();
        updateTimer.Start();
        _ = CheckForUpdatesAsync();
    }

    void ShowUpdatePanel()
    {
        // Auto apply is stopped only when the update is required; an optional update just shows
        // the panel.
        if (RequiredUpdate) StopAutoApply();
        Workspace.Visibility = Visibility.Hidden;
        UpdatePanel.Visibility = Visibility.Visible;
        RenderUpdatePanel(null);
    }

    void StartTour_Click(object sender, RoutedEventArgs e) => StartTour();

    /// <summary>
    /// The tour follows one job from search to a recorded application; each step advances when its
    /// event is recorded or Next is pressed.
    /// </summary>
    void StartTour()
    {
        tourStep = 0;
        tourJob = null;
        TourPanel.Visibility = Visibility.Visible;
        ShowTourStep();
    }

    /// <summary>
    /// Shows the step at tourStep and labels the button Finish on the last one. The Open button
    /// appears only for the steps that wait on the Context save or on opening the form.
    /// </summary>
    void ShowTourStep()
    {
        var step = TourSteps[tourStep];
        TourProgress.Text = $"Step {tourStep + 1} of {TourSteps.Length}";
        TourTitle.Text = step.Title;
        TourDetail.Text = step.Body;
        TourNextButton.Content = tourStep == TourSteps.Length - 1 ? "Finish" : "Next";
        TourOpenButton.Visibility = step.Expected is "contextSaved" or "formOpened" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Events for another job than the one the tour follows are ignored once a job is selected.
    /// </summary>
    void RecordTourEvent(string name, string? jobId = null)
    {
        // Ignored when the tour is hidden or the event is not the one the current step waits for.
        if (TourPanel.Visibility != Visibility.Visible || TourSteps[tourStep].Expected != name) return;
        // The "selected" event sets the followed job. Later events advance unless both their job
        // id and the followed job are set and differ.
        if (name == "selected") tourJob = jobId;
        else if (jobId is not null && tourJob is not null && jobId != tourJob) return;
        // Advances through the Next handler, so the last step closes the tour as a manual Finish
        // would.
        TourNext_Click(this, new RoutedEventArgs());
    }

    void TourNext_Click(object sender, RoutedEventArgs e)
    {
        // Past the last step, the tour closes and is recorded as presented.
        if (tourStep < TourSteps.Length - 1) { tourStep++; ShowTourStep(); }
        else CloseTour_Click(sender, e);
    }

    /// <summary>
    /// Opens where the current step happens: the Context tab, or the followed job's application.
    /// </summary>
    async void TourOpen_Click(object sender, RoutedEventArgs e)
    {
        // The Context step opens the profile tab. Other steps open the followed job, falling back
        // to the grid selection when that job is not in allJobs.
        if (TourSteps[tourStep].Expected == "contextSaved") { InspectorTabs.SelectedItem = ProfileTab; return; }
        var job = allJobs.FirstOrDefault(row => row.Id == tourJob) ?? JobsGrid.SelectedItem as JobRow;
        if (job is not null) await RunAsync("Opening the application…", () => ShowJobTabAsync(job));
    }

    /// <summary>
    /// Ending the tour is remembered in the local workspace, so it does not start again at the
    /// next load.
    /// </summary>
    void CloseTour_Click(object sender, RoutedEventArgs e)
    {
        // Both finishing and closing mark the tour as presented and save the local workspace.
        TourPanel.Visibility = Visibility.Collapsed;
        localWorkspace.TourPresented = true;
        SaveLocalWorkspace();
    }
}
