/*
 * Runs the main window's account flow: it switches the form between sign-in and create modes,
 * checks the email and password locally, then sends them through the cloud client inside RunAsync.
 * When the server answers that verification is required, it stores the email and swaps the form to
 * a six-digit code step; Verify and Resend both reuse that stored email. A successful answer
 * clears the local workspace if it belonged to another user, resets résumé request state and loads
 * the workspace. It also holds update state and the installed-build number, date-of-birth
 * validation, and the auto-accept checkbox preference, which is rolled back if saving fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text;
using System.Net.Http;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;

namespace Evrovia.Windows;
public partial class MainWindow : Window
{
    /// <summary>
    /// A non-empty verificationEmail means a code step is pending; Verify and Resend do nothing
    /// while it is empty.
    /// </summary>
    private bool creatingAccount;
    private string verificationEmail = "";

    private void SignInMode_Click(object sender, RoutedEventArgs e) => SetAccountMode(false, true);
    private void CreateMode_Click(object sender, RoutedEventArgs e) => SetAccountMode(true, true);
    private void SwitchAuthMode_Click(object sender, RoutedEventArgs e) => SetAccountMode(!creatingAccount, true);
    /// <summary>
    /// Keeps the current mode but runs the full reset, so going back hides the code step and
    /// forgets the pending email.
    /// </summary>
    private void BackToCredentials_Click(object sender, RoutedEventArgs e) => SetAccountMode(creatingAccount, true);

    /// <summary>
    /// Every call wipes both password boxes, the code and any messages, so switching modes never
    /// carries a typed secret over; the focus flag only decides whether status text and keyboard
    /// focus change.
    /// </summary>
    private void SetAccountMode(bool create, bool focus = true)
    {
        creatingAccount = create;
        verificationEmail = "";
        PasswordInput.Clear();
        PasswordConfirmationInput.Clear();
        CodeInput.Clear();
        AuthError.Text = "";
        AuthConfirmationStatus.Text = "";
        AuthTitle.Text = create ? "Create your Evrovia account" : "Welcome back";
        AuthSubtitle.Text = create
            ? "Set up your Context and résumé in about three minutes."
            : "Open your private application workspace.";
        AuthSubmitButton.Content = create ? "Create account" : "Sign in to Evrovia";
        AutomationProperties.SetAutomationId(AuthSubmitButton, create ? "auth.create" : "auth.signin");
        AutomationProperties.SetHelpText(SignInModeButton, create ? "" : "Selected");
        AutomationProperties.SetHelpText(CreateModeButton, create ? "Selected" : "");
        // The selected mode's tab button gets the SignalButton style and the other gets the
        // default Button style.
        var primary = (Style)FindResource("SignalButton");
        var secondary = (Style)FindResource(typeof(Button));
        SignInModeButton.Style = create ? secondary : primary;
        CreateModeButton.Style = create ? primary : secondary;
        AuthSwitchButton.Content = create ? "Already have an account? Sign in" : "New to Evrovia? Create account";
        PasswordConfirmationPanel.Visibility = create ? Visibility.Visible : Visibility.Collapsed;
        // Always returns to the credentials step, even when called from the code step.
        ShowConfirmationStep(false);
        if (focus)
        {
            StatusText.Text = create ? "Create your Evrovia account." : "Sign in to your Evrovia account.";
            if (string.IsNullOrWhiteSpace(EmailInput.Text)) EmailInput.Focus();
            else PasswordInput.Focus();
        }
    }

    private void ShowConfirmationStep(bool show)
    {
        // The credentials controls and the verification controls are shown as opposite groups, and
        // the Enter key (IsDefault) moves to whichever submit button is visible.
        CredentialsPanel.Visibility = AuthSubmitButton.Visibility = AuthSwitchButton.Visibility = AuthPrivacyText.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        VerificationPanel.Visibility = ConfirmAccountButton.Visibility = ResendCodeButton.Visibility = AuthConfirmationStatus.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ConfirmAccountButton.IsDefault = show;
        AuthSubmitButton.IsDefault = !show;
    }

    private async void SubmitCredentials_Click(object sender, RoutedEventArgs e)
    {
        // Blocks re-entry while another operation runs and blocks credential submission while the
        // code step is showing.
        if (busy || VerificationPanel.Visibility == Visibility.Visible) return;
        string email = EmailInput.Text.Trim();
        string password = PasswordInput.Password;
        if (email.Length == 0) { ShowCredentialError("Enter your email address.", EmailInput); return; }
        if (!System.Net.Mail.MailAddress.TryCreate(email, out var parsedEmail)
            || parsedEmail.Address != email
            || !parsedEmail.Host.Contains('.'))
        {
            ShowCredentialError("Enter a valid email address.", EmailInput);
            return;
        }
        if (password.Length == 0) { ShowCredentialError("Enter your password.", PasswordInput); return; }
        // Counts runes rather than UTF-16 chars, so eleven letters plus one emoji count as 12 even
        // though Length is 13.
        if (password.EnumerateRunes().Count() < 12) { ShowCredentialError("Password must contain at least 12 characters.", PasswordInput); return; }
        if (creatingAccount)
        {
            if (PasswordConfirmationInput.Password.Length == 0) { ShowCredentialError("Confirm your password.", PasswordConfirmationInput); return; }
            if (password != PasswordConfirmationInput.Password) { ShowCredentialError("Passwords do not match.", PasswordConfirmationInput); return; }
            var characters = password.EnumerateRunes().ToArray();
            // Extra rules apply only when creating: at most 256 runes, an uppercase, a lowercase
            // and a digit, plus at least one rune that is not a letter or digit. For example,
            // "Abcdefghijk1" fails and "Abcdefghij1!" passes.
            if (characters.Length > 256 || !characters.Any(Rune.IsUpper) || !characters.Any(Rune.IsLower) || !characters.Any(Rune.IsDigit) || characters.All(Rune.IsLetterOrDigit))
            {
                ShowCredentialError("Use at least 12 characters with uppercase, lowercase, a number, and a symbol.", PasswordInput);
                return;
            }
        }
        // The boxes are emptied before the request; the password survives only in the local
        // captured by the lambda, so a failed attempt needs retyping.
        PasswordInput.Clear();
        PasswordConfirmationInput.Clear();
        string action = creatingAccount ? "sign-up" : "sign-in";
        await RunAsync(creatingAccount ? "Creating your account…" : "Signing in…", () => AuthenticateAccountAsync(action, email, password));
    }

    private void ShowCredentialError(string message, Control field)
    {
        AuthError.Text = message;
        field.Focus();
    }

    /// <summary>
    /// Shared by sign-up, sign-in and verify-email; secret is the password or the six-digit code.
    /// Edits are saved and any running auto-apply is awaited before the cloud call.
    /// </summary>
    private async Task AuthenticateAccountAsync(string action, string email, string secret)
    {
        PersistAnswerEdits();
        StopAutoApply();
        if (autoApplyCompletion is not null) await autoApplyCompletion.Task;
        var response = await cloud.AuthenticateAsync(action, email, secret);
        // The window may have closed during the await; if so, no UI is touched.
        if (windowClosed) return;
        if (response["verification_required"]?.GetValue<bool>() == true)
        {
            verificationEmail = email;
            string? destination = response["destination"]?.GetValue<string>();
            VerificationDestination.Text = string.IsNullOrWhiteSpace(destination)
                ? "Enter the six-digit confirmation code sent to your email."
                : "Enter the six-digit code sent to " + destination + ".";
            AuthConfirmationStatus.Text = "Check your inbox for the confirmation code.";
            ShowConfirmationStep(true);
            // Focus is queued on the dispatcher instead of set directly, because the code panel
            // was only just made visible in this same pass.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => CodeInput.Focus());
            StatusText.Text = "Email confirmation required.";
            return;
        }
        // The old workspace is cleared only when it has a recorded owner that differs from the
        // newly authenticated user id.
        if (localWorkspaceOwner.Length > 0 && localWorkspaceOwner != cloud.UserId)
            ClearWorkspaceForSignOut();
        CodeInput.Clear();
        resumeDocumentRequests.Clear();
        // Pending résumé document requests are dropped and the session revision bumped before the
        // new account's workspace loads.
        resumeSessionRevision++;
        await LoadWorkspaceAsync();
    }

    /// <summary>
    /// Exactly six ASCII digits; "12345" and six non-ASCII digits both fail.
    /// </summary>
    private static bool IsConfirmationCode(string code) => code.Length == 6 && code.All(char.IsAsciiDigit);

    private void ConfirmationCode_Changed(object sender, TextChangedEventArgs e)
    {
        // The null check covers TextChanged firing while XAML is still loading, before the button
        // field is assigned.
        if (ConfirmAccountButton is not null) ConfirmAccountButton.IsEnabled = IsConfirmationCode(CodeInput.Text.Trim());
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        string code = CodeInput.Text.Trim();
        // Repeats the code check, because the default-button path can reach here even if the
        // enabled state was bypassed.
        if (busy || !IsConfirmationCode(code) || verificationEmail.Length == 0) return;
        string email = verificationEmail;
        await RunAsync("Confirming your email…", () => AuthenticateAccountAsync("verify-email", email, code));
    }

    private async void ResendCode_Click(object sender, RoutedEventArgs e)
    {
        if (busy || verificationEmail.Length == 0) return;
        string email = verificationEmail;
        await RunAsync("Sending a new code…", async () =>
        {
            // Resend sends an empty secret and only updates the status texts; the form stays on
            // the code step.
            var response = await cloud.AuthenticateAsync("resend-confirmation", email, "");
            if (!windowClosed)
            {
                string? destination = response["destination"]?.GetValue<string>();
                AuthConfirmationStatus.Text = string.IsNullOrWhiteSpace(destination)
                    ? "A new confirmation code was sent to your email."
                    : $"A new confirmation code was sent to {destination}.";
                StatusText.Text = "Confirmation code sent.";
            }
        });
    }

    /// <summary>
    /// One client lives as long as the window, with a 20-second timeout per request.
    /// </summary>
    private readonly HttpClient updateHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    private WindowsAppRelease? availableRelease;
    private DispatcherTimer? updateTimer;
    private bool checkingUpdates;
    private int? presentedUpdateBuild;

    /// <summary>
    /// Auto-apply is stopped and awaited before the modal dialog opens; sign-out runs only if the
    /// dialog reports a logout request.
    /// </summary>
    private async void AccountSettings_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Account settings…", async () =>
        {
            StopAutoApply();
            if (autoApplyCompletion is not null) await autoApplyCompletion.Task;
            var settings = new AccountSettingsWindow(cloud) { Owner = this };
            settings.ShowDialog();
            if (settings.LogoutRequested) await SignOutWorkspaceAsync();
        });
    }

    internal static bool IsSetupProfileField(string key) => ProfileFields.Any(field => field.Key == key);
    /// <summary>
    /// An update is required only when the offered build is newer than the installed one and the
    /// installed build is below the release's minimum supported build.
    /// </summary>
    private bool RequiredUpdate => availableRelease is { } release && release.Build > InstalledWindowsBuild && InstalledWindowsBuild < release.MinimumSupportedBuild;
    private static Version InstalledWindowsVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    /// <summary>
    /// Packs the version into one integer: 2.3.45 gives 2×1,000,000 + 3×1,000 + 45 = 2,003,045; an
    /// undefined Build (-1) counts as 0.
    /// </summary>
    private static int InstalledWindowsBuild => InstalledWindowsVersion.Major * 1_000_000 + InstalledWindowsVersion.Minor * 1_000 + Math.Max(0, InstalledWindowsVersion.Build);

    private void InitializeAppUpdates()
    {
        // Checks every six hours and once immediately; the immediate task is not awaited.
        updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync();
        updateTimer.Start();
        _ = CheckForUpdatesAsync();
    }

    internal static void ValidateProfileDates(IEnumerable<ProfileRow> rows)
    {
        // Only the date-of-birth row is checked, and a blank or missing value passes.
        string? value = rows.FirstOrDefault(row => row.Key == "personal.date_of_birth")?.Value.Trim();
        // Requires exact yyyy-MM-dd, no future date, and a year no more than 120 below the current
        // year.
        if (!string.IsNullOrEmpty(value) &&
            (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
             date > DateOnly.FromDateTime(DateTime.Today) || date.Year < DateTime.Today.Year - 120))
        {
            throw new InvalidOperationException("Date of birth must be a valid past date in YYYY-MM-DD format.");
        }
    }

    private void SaveAutomaticCheckboxPreference(bool enabled)
    {
        // Refuses unless the local workspace belongs to the signed-in user.
        if (localWorkspaceOwner != cloud.UserId || !cloud.SignedIn) throw new InvalidOperationException("Sign in to save this preference.");
        bool previous = localWorkspace.AutoAcceptCheckboxes;
        localWorkspace.AutoAcceptCheckboxes = enabled;
        // If saving throws, the in-memory flag reverts to its earlier value and the exception
        // propagates; with no store, only memory changes.
        try { workspaceStore?.Save(localWorkspace); }
        catch { localWorkspace.AutoAcceptCheckboxes = previous; throw; }
    }

    private void ConfigureApplicationCheckboxSettings()
    {
        // Clearing first keeps a single settings control when this runs again; the getter reads
        // the live workspace value each time.
        ApplicationCheckboxSettingsHost.Children.Clear();
        ApplicationCheckboxSettingsHost.Children.Add(new ApplicationCheckboxSettings(
            () => localWorkspace.AutoAcceptCheckboxes,
            SaveAutomaticCheckboxPreference));
    }

    private void ShowUpdatePanel()
    {
        // Auto-apply stops only for a required update; in both cases the workspace is hidden
        // rather than collapsed.
        if (RequiredUpdate) StopAutoApply();
        Workspace.Visibility = Visibility.Hidden;
        UpdatePanel.Visibility = Visibility.Visible;
        RenderUpdatePanel(null);
    }
}
