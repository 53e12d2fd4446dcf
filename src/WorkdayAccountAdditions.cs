/*
 * Provides a WPF editor for one shared Workday email and password, an encrypted per-account
 * credential store keyed by site, a small modal dialog with a stoppable primary action, and an
 * encrypted per-account workspace state store. The editor reads and writes through the vault,
 * which loads its whole dictionary, changes one entry and rewrites the file. Both stores name
 * their file by the uppercase hex SHA-256 of the account string and encrypt it with DPAPI in
 * current-user scope. Callers build the dialog with AddField and AddPrimaryAction, then drive a
 * running action with Begin, Report, End and Complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;

namespace Evrovia.Windows;

/// <summary>
/// Keeps a masked PasswordBox and a plain TextBox mirrored so the Show checkbox only swaps which
/// one is visible. Saving is possible only after Configure supplies a vault.
/// </summary>
public sealed class WorkdayPasswordEditor : StackPanel
{
    readonly TextBox email = new();
    readonly PasswordBox secret = new() { MaxLength = 2048 };
    readonly TextBox revealed = new() { MaxLength = 2048, Visibility = Visibility.Collapsed };
    readonly CheckBox show = new() { Content = "Show password", Margin = new Thickness(0, 8, 0, 8) };
    readonly StackPanel checks = new();
    readonly TextBlock message = new() { FontSize = 10, Margin = new Thickness(0, 8, 0, 0) };
    readonly Button save = new() { Content = "Save Workday password" };
    readonly Button forget = new() { Content = "Forget shared sign-in" };
    WorkdayCredentialVault? vault;
    /// <summary>
    /// Fallback for the email field when no valid shared credential is stored.
    /// </summary>
    Func<string>? applicationEmail;
    Action? onSaved;
    /// <summary>
    /// Reentrancy guard for the two password fields' change handlers.
    /// </summary>
    bool syncing;
    public WorkdayPasswordEditor()
    {
        Children.Add(new TextBlock { Text = "Workday sign-in", FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold });
        Children.Add(new TextBlock { Text = "Save one email and password for Workday employers. Existing employer sign-ins are retained when you change this default.", FontSize = 10, Margin = new Thickness(0, 7, 0, 10) });
        Children.Add(new TextBlock { Text = "Workday email", FontSize = 10, Margin = new Thickness(0, 0, 0, 4) }); Children.Add(email);
        Children.Add(new TextBlock { Text = "Workday password", FontSize = 10, Margin = new Thickness(0, 8, 0, 4) }); Children.Add(secret);
        Children.Add(revealed); Children.Add(show); Children.Add(checks);
        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) }; row.Children.Add(save); row.Children.Add(forget); Children.Add(row); Children.Add(message);
        Children.Add(new TextBlock { Text = "Encrypted only on this PC, separately from cloud Context and AI prompts. Saving here does not reset an employer’s password.", FontSize = 10, Margin = new Thickness(0, 8, 0, 0) });
        AutomationProperties.SetAutomationId(email, "context.workday.email");
        AutomationProperties.SetAutomationId(secret, "onboarding.workdayPassword");
        AutomationProperties.SetAutomationId(revealed, "onboarding.workdayPasswordVisible");
        AutomationProperties.SetAutomationId(show, "onboarding.showWorkdayPassword");
        AutomationProperties.SetAutomationId(save, "onboarding.saveWorkdayPassword");
        AutomationProperties.SetAutomationId(message, "onboarding.workdayPasswordStatus");
        // Setting the other field raises its own change event, and the flag makes that handler
        // return. Each keystroke is therefore copied once instead of bouncing between the two
        // boxes. UpdateChecks runs after the flag is reset.
        secret.PasswordChanged += (_, _) => { if (syncing) return; syncing = true; revealed.Text = secret.Password; syncing = false; UpdateChecks(); };
        revealed.TextChanged += (_, _) => { if (syncing) return; syncing = true; secret.Password = revealed.Text; syncing = false; UpdateChecks(); };
        email.TextChanged += (_, _) => UpdateChecks();
        show.Checked += (_, _) => { secret.Visibility = Visibility.Collapsed; revealed.Visibility = Visibility.Visible; };
        show.Unchecked += (_, _) => { revealed.Visibility = Visibility.Collapsed; secret.Visibility = Visibility.Visible; };
        save.Click += (_, _) => Save();
        // Only the shared entry is removed; per-site entries in the same file stay. Only the
        // storage exceptions listed in StorageError are caught.
        forget.Click += (_, _) => { try { vault?.RemoveShared(); ClearSecret(); message.Text = "Shared Workday sign-in forgotten. Saved employer sign-ins are retained."; onSaved?.Invoke(); } catch (Exception ex) when (StorageError(ex)) { message.Text = "Could not forget the shared sign-in. Try again."; } };
        Loaded += (_, _) => Reload();
        // Clearing on unload keeps the password out of the controls while the editor is off
        // screen.
        Unloaded += (_, _) => ClearSecret();
        UpdateChecks();
    }
    /// <summary>
    /// The old secret is cleared before switching vaults. An already loaded editor reloads at once;
    /// otherwise the Loaded handler does it.
    /// </summary>
    internal void Configure(WorkdayCredentialVault vault, Func<string> getEmail, Action? onSaved = null)
    {
        ClearSecret(); this.vault = vault; applicationEmail = getEmail; this.onSaved = onSaved;
        if (IsLoaded) Reload();
    }
    /// <summary>
    /// Exceptions treated as storage failures. Anything else, such as the InvalidOperationException
    /// from WriteShared, propagates to the caller.
    /// </summary>
    static bool StorageError(Exception ex) => ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException;
    void Reload()
    {
        ClearSecret(); message.Text = "";
        // Email precedence is the saved username, then the application email, then empty. Forget
        // is enabled only when a valid shared entry exists, because ReadShared returns null for
        // invalid stored entries.
        try { var current = vault?.ReadShared(); email.Text = current?.Username ?? applicationEmail?.Invoke() ?? ""; secret.Password = current?.Password ?? ""; forget.IsEnabled = current is not null; }
        catch (Exception ex) when (StorageError(ex)) { message.Text = "Could not read the saved Workday password. Try reopening settings."; }
        UpdateChecks();
    }
    /// <summary>
    /// Unchecking Show first means the next reveal starts from the masked view.
    /// </summary>
    internal void ClearSecret() { show.IsChecked = false; secret.Clear(); revealed.Clear(); }
    void UpdateChecks()
    {
        checks.Children.Clear();
        // The list is rebuilt on every change. Each requirement shows a check mark and the Accent
        // brush when met, or a circle and the Muted brush when not.
        foreach (var (label, met) in WorkdayPasswordRequirements.Checks(secret.Password)) checks.Children.Add(new TextBlock { Text = (met ? "✓  " : "○  ") + label, FontSize = 10, Margin = new Thickness(0, 2, 0, 0), Foreground = (Brush)FindResource(met ? "Accent" : "Muted") });
        save.IsEnabled = vault is not null && MailAddress.TryCreate(email.Text.Trim(), out _) && WorkdayPasswordRequirements.Valid(secret.Password);
    }
    void Save()
    {
        // The enabled state is rechecked here because Save can be called while the controls have
        // gone stale, for example before a vault exists.
        if (vault is null || !save.IsEnabled) return;
        try { vault.WriteShared(new WorkdayCredential(email.Text.Trim(), secret.Password)); show.IsChecked = false; forget.IsEnabled = true; message.Text = "Workday password saved in encrypted local storage."; onSaved?.Invoke(); }
        catch (Exception ex) when (StorageError(ex)) { message.Text = "Could not save the Workday password. Try again."; }
    }
}

/// <summary>Separate, per-Windows-account encrypted Workday credentials, bound to their HTTPS site and
/// keyed by exact site. It deliberately does not use cloud Context or the shared AI prompt.</summary>
sealed class WorkdayCredentialVault
{
    /// <summary>
    /// Reserved dictionary key for the shared sign-in, stored beside the site entries. Sites
    /// filters it out.
    /// </summary>
    const string SharedKey = "evrovia:shared-workday";
    readonly string file;
    public WorkdayCredentialVault(string account, string? directory = null)
    {
        // The file name reveals only a hash of the account. Passing directory overrides the
        // default folder under LocalApplicationData.
        file = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evrovia", "Credentials"),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))) + ".dat");
    }
    /// <summary>
    /// A missing file or JSON null yields an empty dictionary. Decryption, I/O and JSON errors are
    /// not caught here and reach the caller.
    /// </summary>
    Dictionary<string, WorkdayCredential> Load() => File.Exists(file)
        ? JsonSerializer.Deserialize<Dictionary<string, WorkdayCredential>>(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)) ?? new()
        : new();
    /// <summary>
    /// Stored entries whose Valid is false are reported as absent.
    /// </summary>
    internal WorkdayCredential? Read(string origin) => Load().GetValueOrDefault(origin) is { Valid: true } value ? value : null;
    /// <summary>
    /// Ordinal ordering gives a stable, culture-independent list of site keys.
    /// </summary>
    internal IReadOnlyList<string> Sites() => Load().Keys.Where(key => key != SharedKey).Order(StringComparer.Ordinal).ToArray();
    internal WorkdayCredential? ReadShared() => Read(SharedKey);
    internal void WriteShared(WorkdayCredential credential)
    {
        // The username must parse as a mail address, and the password must pass
        // WorkdayPasswordRequirements.Valid.
        if (!MailAddress.TryCreate(credential.Username, out _) || !WorkdayPasswordRequirements.Valid(credential.Password))
            throw new InvalidOperationException("Enter your application email and a password meeting all six requirements.");
        // Read-modify-write of the whole file, so other entries survive.
        var values = Load(); values[SharedKey] = credential; Save(values);
    }
    internal void RemoveShared() => Remove(SharedKey);
    internal void Write(string origin, WorkdayCredential credential)
    {
        // The origin must already be in the exact form CredentialSite returns for it, so each site
        // maps to one key. new Uri throws on a malformed string before any load.
        if (WorkdaySite.CredentialSite(new Uri(origin)) != origin || !credential.Valid) throw new InvalidOperationException("Invalid employer sign-in.");
        var values = Load(); values[origin] = credential; Save(values);
    }
    internal void Remove(string origin)
    {
        // Removing a key that is not present still rewrites the file.
        var values = Load(); values.Remove(origin); Save(values);
    }
    void Save(Dictionary<string, WorkdayCredential> values)
    {
        // Creates the folder on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The encrypted bytes go to a temporary file that then replaces the real one. An
        // interrupted write therefore leaves the previous file intact.
        File.WriteAllBytes(file + ".tmp", ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(values), null, DataProtectionScope.CurrentUser));
        File.Move(file + ".tmp", file, true);
    }
}

/// <summary>Small modern modal with input fields and a stoppable primary action.</summary>
sealed class WorkspaceDialog : Window
{
    readonly StackPanel fields = new(); readonly StackPanel actions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
    readonly Button cancel = new() { Content = "Cancel", IsCancel = true, MinWidth = 86 };
    /// <summary>
    /// A non-null stop means an action is running. It changes how Cancel behaves and blocks
    /// closing.
    /// </summary>
    Button? primary; Action? stop;
    internal WorkspaceDialog(Window owner, string title, string description)
    {
        Owner = owner; Title = title; Width = 480; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false; Background = System.Windows.Media.Brushes.White;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        var panel = new StackPanel { Margin = new Thickness(26) };
        Content = new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        // Caps the height at the work area; the ScrollViewer handles the overflow.
        MaxHeight = SystemParameters.WorkArea.Height;
        panel.Children.Add(new TextBlock { Text = title, FontFamily = new System.Windows.Media.FontFamily("Georgia"), FontSize = 26 });
        panel.Children.Add(new TextBlock { Text = description, Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 9, 0, 16) });
        panel.Children.Add(fields); panel.Children.Add(status); panel.Children.Add(actions);
        actions.Children.Add(cancel); AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // When idle, Cancel closes the dialog. While running, it requests a stop, disables itself
        // until End, and shows progress text.
        cancel.Click += (_, _) => { if (stop is null) { Close(); return; } stop(); cancel.IsEnabled = false; Report("Stopping after the current link…"); };
        // Blocks every close, including the title-bar button, while an action runs.
        Closing += (_, e) => e.Cancel = stop is not null;
    }
    internal System.Windows.Controls.TextBox AddField(string name, string id, string text, double height, int maxLength)
    {
        var input = new System.Windows.Controls.TextBox { Text = text, AcceptsReturn = true, Height = height, MaxLength = maxLength, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 12) };
        fields.Children.Add(new Label { Content = name, Target = input, Padding = new Thickness(0, 0, 0, 5) }); fields.Children.Add(input); AutomationProperties.SetAutomationId(input, id);
        // A count of two means this is the first label and input pair, so only the first field
        // gets focus once the window renders.
        if (fields.Children.Count == 2) ContentRendered += (_, _) => input.Focus();
        return input;
    }
    internal Button AddPrimaryAction(string text, string id, Func<Task> action)
    {
        var button = new Button { Content = text, IsDefault = true, MinWidth = 110, Style = (Style)FindResource("SignalButton") };
        primary = button;
        AutomationProperties.SetAutomationId(button, id); actions.Children.Add(button);
        // Any exception from the action is shown in the status line rather than propagating out of
        // the click handler.
        button.Click += async (_, _) => { try { await action(); } catch (Exception ex) { Report(ex.Message); } };
        return button;
    }
    internal void Begin(string text, Action stopAction)
    {
        // Requires AddPrimaryAction first, because primary is dereferenced. Clearing IsCancel
        // stops Escape from triggering the stop button.
        stop = stopAction; primary!.IsEnabled = false; cancel.IsCancel = false; cancel.Content = text;
    }
    internal void Report(string text)
    {
        status.Text = text; status.Visibility = Visibility.Visible;
    }
    internal void End()
    {
        // Restores the idle state Begin changed, re-enabling Cancel if a stop request disabled it.
        stop = null; primary!.IsEnabled = true; cancel.IsEnabled = cancel.IsCancel = true; cancel.Content = "Cancel";
    }
    internal void Complete()
    {
        // End runs first so that stop is null. Otherwise the Closing handler would cancel the
        // close that setting DialogResult starts.
        End(); DialogResult = true;
    }
}

/// <summary>User choices kept separate from cloud Context and encrypted locally per Windows user.</summary>
sealed class WorkspaceState
{
    /// <summary>
    /// Serialized as JSON through its public properties. Initializers supply defaults for
    /// properties missing from older or empty data.
    /// </summary>
    public List<ApplicationReview> Reviews { get; set; } = new();
    public Dictionary<string, string> ResumeNames { get; set; } = new();
    public string SharedResumeName { get; set; } = "";
    public List<string> PreviousResumeNames { get; set; } = new();
    public bool TourPresented { get; set; }
    public bool AutoAcceptCheckboxes { get; set; }
    public List<CompanyRow> SavedCompanies { get; set; } = new();
    public List<AnswerRow> PendingAnswerEdits { get; set; } = new();
    public List<System.Text.Json.Nodes.JsonNode> QueuedJobs { get; set; } = new();
}
sealed class WorkspaceStateStore(string account, string? directory = null)
{
    readonly string file = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evrovia", "Workspace"),
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))) + ".dat");
    /// <summary>
    /// A missing file yields fresh state without touching the disk.
    /// </summary>
    internal WorkspaceState Load() => !File.Exists(file) ? new() : TryLoad();
    /// <summary>
    /// Undecryptable or malformed data silently yields fresh state, unlike the credential vault,
    /// which lets these errors through. I/O errors still propagate.
    /// </summary>
    WorkspaceState TryLoad() { try { return JsonSerializer.Deserialize<WorkspaceState>(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)) ?? new(); }
        catch (Exception ex) when (ex is JsonException or CryptographicException) { return new(); } }
    internal void Save(WorkspaceState state)
    {
        // Encryption happens before any disk access. The same temporary-file replace as the vault
        // keeps the previous state if writing fails.
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file + ".tmp", bytes); File.Move(file + ".tmp", file, true);
    }
}
