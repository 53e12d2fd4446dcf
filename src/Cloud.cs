/*
 * Runs a three-step onboarding wizard and defines the row types that list views bind to. The
 * constructor copies the caller's profile rows into drafts. Render rebuilds the current step's
 * controls and binds them two-way to those drafts. ContinueAsync validates the step, posts that
 * step's section to v1/onboarding and then advances; the last step finishes only when the server
 * reports the résumé ready. Every server call runs through WorkAsync, whose working flag blocks a
 * second operation, navigation and closing until the first one ends.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Evrovia.Windows;

/// <summary>
/// Bindable company row whose only change notification is for SaveLabel, raised when the saved
/// state flips.
/// </summary>
public sealed class CompanyRow : System.ComponentModel.INotifyPropertyChanged {
    /// <summary>
    /// GetNextTextElement takes the first whole text element, so a surrogate pair or combined
    /// accent stays intact before upper-casing; an empty name shows a middle dot.
    /// </summary>
    public string CompanyInitial => Name.Length == 0 ? "·" : System.Globalization.StringInfo.GetNextTextElement(Name).ToUpperInvariant();
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public string Name { get; init; } = "";
    public string Slug { get; init; } = "";
    public string Tagline { get; init; } = "";
    public string CareersUrl { get; init; } = "";
    public int JobCount { get; init; }
    /// <summary>
    /// N0 follows the current culture, e.g. 12345 gives "12,345 jobs" in en-US. A career page with
    /// no live count (JobCount -1) shows none.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string JobCountLabel => JobCount < 0 ? "" : $"{JobCount:N0} jobs";
    /// <summary>
    /// Kept out of JSON, so the saved state comes only from SetSaved and never from deserialized
    /// data.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool IsSaved { get; private set; }
    /// <summary>
    /// Returns early when nothing changes, so bindings are not refreshed needlessly; it notifies
    /// SaveLabel rather than IsSaved because the UI shows the label.
    /// </summary>
    internal void SetSaved(bool value) {
        if (IsSaved == value) return;
        IsSaved = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SaveLabel)));
    }
    [System.Text.Json.Serialization.JsonIgnore] public string SaveLabel => IsSaved ? "Saved" : "Save";
}

public sealed class ProfileRow {
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string Kind { get; set; } = "text";
    /// <summary>
    /// True for any boolean-kind row, and also for these four keys whatever their Kind is.
    /// </summary>
    public bool HasOptions => Kind == "boolean" || Key is
        "work_authorization.legally_authorized_to_work" or
        "work_authorization.require_sponsorship" or
        "employment_preferences.family_members_employed_any_company" or
        "employment_preferences.outside_employment_on_start";
    /// <summary>
    /// The leading empty option lets an answer stay blank; a new array is built on every read.
    /// </summary>
    public AnswerOption[] Options => HasOptions ? [
        new() { Label = "", Value = "" },
        new() { Label = "Yes", Value = "Yes" },
        new() { Label = "No", Value = "No" }] : [];
}

sealed class ProfileSetupWindow : Window {
    readonly CloudClient cloud;
    readonly List<ProfileRow> drafts;
    readonly StackPanel body = new();
    readonly TextBlock heading = new() { FontSize = 24, FontWeight = FontWeights.SemiBold };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 10) };
    readonly Button next = new(), back = new() { Content = "Back" };
    /// <summary>
    /// Maps a field key to its input and its inline error text; Render clears it, so it holds only
    /// the current step's fields and stays empty on the résumé step.
    /// </summary>
    readonly Dictionary<string, (Control Control, TextBlock Message)> fieldViews = new();
    readonly static Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(184, 26, 36));
    /// <summary>
    /// attemptedContinue turns on live revalidation while typing after the first Continue;
    /// validationFeedback records that errors were shown, so "Ready to save" appears only once they
    /// clear.
    /// </summary>
    bool attemptedContinue, validationFeedback;
    /// <summary>
    /// working blocks Back, Continue, upload, Subscription, Log out and closing while a request is
    /// in flight.
    /// </summary>
    bool working, resumeReady;
    /// <summary>
    /// Step index from 0 to 2; it indexes the three titles in Render.
    /// </summary>
    int step;
    readonly WorkdayPasswordEditor? workday;
    readonly ApplicationCheckboxSettings? checkboxSettings;
    internal bool LogoutRequested { get; private set; }
    internal bool ResumeChanged { get; private set; }
    internal ProfileSetupWindow(
        CloudClient cloud,
        IEnumerable<ProfileRow> profile,
        bool resumeReady,
        WorkdayCredentialVault? vault = null,
        Action? onCredentialSaved = null,
        Func<bool>? getCheckboxes = null,
        Action<bool>? setCheckboxes = null
        ) {
        this.cloud = cloud;
        this.resumeReady = resumeReady;
        // Edits change only these copies, never the caller's rows, and reach the server only
        // through ContinueAsync.
        drafts = [.. profile.Select(p => new ProfileRow { Key = p.Key, Label = p.Label, Value = p.Value, Kind = p.Kind })];
        var country = drafts.FirstOrDefault(p => p.Key == "personal.country");
        // Defaults a blank country before the first render, so the country check passes unless the
        // user clears it.
        if (country is not null && string.IsNullOrWhiteSpace(country.Value))
            country.Value = "United States";
        // The checkbox panel is built only when both the getter and the setter are supplied.
        if (getCheckboxes is not null && setCheckboxes is not null)
            checkboxSettings = new ApplicationCheckboxSettings(getCheckboxes, setCheckboxes) { Margin = new(0, 18, 0, 0) };
        if (vault is not null) {
            workday = new WorkdayPasswordEditor { Margin = new(0, 22, 0, 12) };
            // The lambda reads the draft email each time it is called, so it reflects unsaved
            // edits; cloud.Email is used only when no personal.email row exists, while an empty
            // row yields "".
            workday.Configure(vault, () => drafts.FirstOrDefault(p => p.Key == "personal.email")?.Value ?? cloud.Email, onCredentialSaved);
        }
        Title = "Your application Context"; Width = 680; Height = 700; MinWidth = 480; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Canvas");
        var billing = new Button { Content = "Subscription" };
        billing.Click += (_, _) => { if (!working) new BillingWindow(cloud) { Owner = this }.ShowDialog(); };
        var logout = new Button { Content = "Log out" };
        // LogoutRequested is set before Close so the owner can read it after the dialog returns.
        logout.Click += (_, _) => { if (!working) { LogoutRequested = true; Close(); } };
        AutomationProperties.SetAutomationId(logout, "onboarding.logout");
        AutomationProperties.SetAutomationId(billing, "account.billing");
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { billing, logout } };
        DockPanel.SetDock(actions, Dock.Right);
        // The actions panel is docked right before the heading is added, so the heading fills the
        // remaining width.
        var header = new DockPanel { Children = { actions, heading } };
        DockPanel.SetDock(header, Dock.Top);
        var footer = new StackPanel {
            Children = {
                status,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { back, next } },
            },
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        // The ScrollViewer is the last child, so it takes the space between header and footer.
        Content = new DockPanel {
            Margin = new(28),
            Children = {
                header,
                footer,
                new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            },
        };
        // Closing is cancelled while working, so a request cannot be cut off. Closed clears the
        // Workday secret. The assertive live setting makes screen readers announce status changes.
        // Render runs last, after every handler is attached.
        back.Click += (_, _) => { if (!working && step > 0) { step--; Render(); } }; next.Click += async (_, _) => await ContinueAsync(); Closing += (_, e) => { if (working) e.Cancel = true; }; Closed += (_, _) => workday?.ClearSecret(); AutomationProperties.SetAutomationId(status, "onboarding.status"); AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Assertive); AutomationProperties.SetAutomationId(next, "onboarding.continue"); Render();
    }
    /// <summary>
    /// Resets the validation flags on every step change, so errors from one step never carry into
    /// the next.
    /// </summary>
    void Render() {
        body.Children.Clear();
        fieldViews.Clear();
        attemptedContinue = false;
        validationFeedback = false;
        status.Foreground = Brushes.DimGray;
        status.Text = "Leave uncertain facts blank. Saved answers are reused on future applications.";
        string[] titles = ["Your essentials", "Work preferences", "Your résumé"];
        heading.Text = $"Step {step + 1} of 3 · {titles[step]}";
        back.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;
        next.Content = step == 2 ? "Save and finish" : "Save and continue";
        // The résumé step shows only the upload controls and returns before any profile fields are
        // built.
        if (step == 2) {
            body.Children.Add(new TextBlock { Text = "Upload your PDF or DOCX. Evrovia preserves your content in the résumé format.", Margin = new(0, 24, 0, 18) });
            var upload = new Button { Content = resumeReady ? "Replace résumé" : "Choose PDF or DOCX", HorizontalAlignment = HorizontalAlignment.Left };
            upload.Click += async (_, _) => {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Résumé (PDF or DOCX)|*.pdf;*.docx" };
                if (dialog.ShowDialog(this) != true) return;
                // WorkAsync disables body, which contains this button, so a second upload cannot
                // start mid-request.
                await WorkAsync(async () => {
                    await cloud.UploadResumeAsync(dialog.FileName);
                    ResumeChanged = true;
                    var onboarding = await cloud.CallAsync("v1/onboarding");
                    // Only an explicit true counts; a missing or false flag leaves the résumé
                    // marked not ready.
                    resumeReady = onboarding["resume_source_ready"]?.GetValue<bool>() == true;
                    status.Foreground = resumeReady ? Brushes.DimGray : ErrorBrush;
                    status.Text = resumeReady ? Path.GetFileName(dialog.FileName) + " saved and ready for tailoring." : "Upload saved, but formatting is not ready. Retry or choose another PDF or DOCX.";
                    upload.Content = "Replace résumé";
                });
            };
            body.Children.Add(upload);
            body.Children.Add(new TextBlock { Text = resumeReady ? "Your saved base résumé is available." : "A résumé is needed before setup can finish.", Margin = new(0, 16, 0, 0) });
            return;
        }
        // Step 0 takes personal.* keys except links ending in _url; step 1 takes everything else,
        // so personal.linkedin_url lands on step 1. ContinueAsync repeats this split and must stay
        // in step with it.
        foreach (var r in drafts.Where(p => MainWindow.IsSetupProfileField(p.Key)).Where(p => step == 0
            ? p.Key.StartsWith("personal.") && !p.Key.EndsWith("_url")
            : !p.Key.StartsWith("personal.") || p.Key.EndsWith("_url"))) {
            body.Children.Add(new TextBlock { Text = r.Label, FontWeight = FontWeights.SemiBold, Margin = new(0, 16, 0, 6) });
            Control field;
            if (r.HasOptions) {
                // Items are plain strings matching ProfileRow.Options values, so SelectedItem
                // binds directly to Value.
                var combo = new ComboBox { ItemsSource = new[] { "", "Yes", "No" }, MinHeight = 34 };
                combo.SetBinding(Selector.SelectedItemProperty, new System.Windows.Data.Binding(nameof(r.Value)) { Source = r, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                body.Children.Add(combo);
                field = combo;
            } else {
                var text = new TextBox { MinHeight = 34 };
                text.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(r.Value)) { Source = r, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                body.Children.Add(text);
                field = text;
                // Only text boxes revalidate while the user types; combo changes are checked at
                // the next Continue.
                text.TextChanged += (_, _) => { if (attemptedContinue && !working) ShowValidationErrors(false); };
            }
            AutomationProperties.SetAutomationId(field, "onboarding." + r.Key);
            var validation = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ErrorBrush, Visibility = Visibility.Collapsed, Margin = new(0, 5, 0, 0) };
            // Keyed by profile key, so a duplicate key keeps only its last control.
            fieldViews[r.Key] = (field, validation);
            body.Children.Add(validation);
            if (r.Key == "personal.date_of_birth")
                body.Children.Add(new TextBlock { Text = "Used to calculate age questions. Your birth date is excluded from AI answer prompts.", FontSize = 10, Margin = new(0, 5, 0, 0) });
            if (r.Key == "employment_preferences.outside_employment_on_start")
                body.Children.Add(new TextBlock { Text = "A saved No is reusable across companies. A Yes needs the specific employer’s details.", FontSize = 10, Margin = new(0, 5, 0, 0) });
        }
        // The checkbox and Workday panels follow the fields, and only on step 0.
        if (step == 0 && checkboxSettings is not null) body.Children.Add(checkboxSettings);
        if (step == 0 && workday is not null) body.Children.Add(workday);
    }
    /// <summary>
    /// A call made while another is running returns without running its action; a thrown exception
    /// becomes the red status text instead of escaping the event handler.
    /// </summary>
    async Task WorkAsync(Func<Task> action) {
        if (working) return; working = true; body.IsEnabled = next.IsEnabled = back.IsEnabled = false; status.Text = "Saving…"; status.Foreground = Brushes.DimGray;
        try {
            await action();
        } catch (Exception ex) {
            status.Text = ex.Message;
            status.Foreground = ErrorBrush;
        } finally { working = false; body.IsEnabled = next.IsEnabled = back.IsEnabled = true; }
    }
    /// <summary>
    /// Trims the draft value; a missing key yields "", which the required checks treat as blank.
    /// </summary>
    string Value(string key) => drafts.FirstOrDefault(r => r.Key == key)?.Value.Trim() ?? "";
    /// <summary>
    /// Returns true when the current step has no errors; step 2 has no field checks.
    /// </summary>
    bool ShowValidationErrors(bool focusFirst) {
        var errors = new Dictionary<string, string>();
        if (step == 0) {
            if (Value("personal.full_name").Length == 0) errors["personal.full_name"] = "Enter your full name.";
            var email = Value("personal.email");
            if (email.Length == 0) errors["personal.email"] = "Enter your email address.";
            else if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) errors["personal.email"] = "Enter a valid email address, such as you@example.com.";
            try {
                // Any date problem raised here is shown under the birth date field, whichever date
                // caused it.
                MainWindow.ValidateProfileDates(drafts);
            } catch (InvalidOperationException ex) {
                errors["personal.date_of_birth"] = ex.Message;
            }
            if (Value("personal.country").Length == 0) errors["personal.country"] = "Enter your country.";
        } else if (step == 1) {
            // Must parse as an integer from 0 to 200: "0" and "200" pass, "" and "250" fail, as
            // does "12.5".
            if (!int.TryParse(Value("tailoring.page_growth_percent"), out var growth) || growth is < 0 or > 200)
                errors["tailoring.page_growth_percent"] = "Résumé length must be a whole number from 0 to 200. Use 0 for one page.";
        }
        // Clears the message of every field that is now valid, and keeps the help text in step
        // with it for assistive tech.
        foreach (var (key, (_, message)) in fieldViews) {
            message.Text = errors.GetValueOrDefault(key, "");
            message.Visibility = errors.ContainsKey(key) ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetHelpText(fieldViews[key].Control, message.Text);
        }
        if (errors.Count > 0) {
            validationFeedback = true;
            // The status line repeats one error, so the footer shows a problem even when its field
            // is scrolled out of view.
            status.Text = errors.First().Value;
            status.Foreground = ErrorBrush;
            if (focusFirst && fieldViews.TryGetValue(errors.First().Key, out var first)) {
                first.Control.BringIntoView();
                // Focus is deferred through the dispatcher so it runs after the current event and
                // layout pass.
                Dispatcher.BeginInvoke(new Action(() => first.Control.Focus()));
            }
        } else if (validationFeedback) {
            validationFeedback = false;
            status.Text = "Ready to save. Select Save and continue.";
            status.Foreground = Brushes.DimGray;
        }
        return errors.Count == 0;
    }
    async Task ContinueAsync() {
        await WorkAsync(async () => {
            attemptedContinue = true;
            // A validation failure ends the action quietly; the error text replaces "Saving…" in
            // the status line.
            if (!ShowValidationErrors(focusFirst: true)) return;
            if (step == 2) {
                // Asks the server again instead of trusting the local resumeReady flag, which
                // could be stale.
                var onboarding = await cloud.CallAsync("v1/onboarding");
                if (onboarding["resume_source_ready"]?.GetValue<bool>() != true)
                    throw new InvalidOperationException("Upload a résumé PDF and wait for conversion before finishing.");
            }
            // On step 2 the filter is always false, so only the completion flag is sent, with an
            // empty profile.
            var section = drafts
                .Where(p => step != 2 && MainWindow.IsSetupProfileField(p.Key) && (step == 0 ? p.Key.StartsWith("personal.") && !p.Key.EndsWith("_url") : !p.Key.StartsWith("personal.") || p.Key.EndsWith("_url")))
                .Select(p => new { key = p.Key, value = p.Value, kind = p.Kind }).ToArray();
            // complete is true only on the final step.
            await cloud.CallAsync("v1/onboarding", new { complete = step == 2, profile = section });
            // working is cleared first because setting DialogResult closes the window, and the
            // Closing handler would cancel that close while working is true.
            if (step == 2) { working = false; DialogResult = true; }
            else { step++; Render(); }
        });
    }
}
