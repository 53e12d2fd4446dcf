/*
 * Builds two dialogs entirely in code, plus the answer types one of them binds to. The account
 * dialog shows the signed-in email and opens billing. It records a sign-out request, and after a
 * password confirmation it deletes the account with a DELETE call through the cloud client. The
 * review dialog draws one card per AnswerRow, with a combo box or text box bound two-way to the
 * row's Value. On save it marks each row's Include and hands every row to a caller-supplied async
 * save delegate. Both dialogs use a busy flag that disables input and cancels Closing while their
 * request is pending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Windows.Storage;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using Microsoft.Web.WebView2.Core;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
}

/// <summary>
/// Reports its outcome through LogoutRequested and AccountDeleted, which the code that opened it
/// can read after the window closes.
/// </summary>
internal sealed class AccountSettingsWindow : Window
{
    internal bool LogoutRequested { get; private set; }
    internal bool AccountDeleted { get; private set; }

    internal AccountSettingsWindow(CloudClient cloud)
    {
        // Remembers which user opened the dialog, so a later sign-in as someone else does not let
        // this window delete that account.
        var owner = cloud.UserId;
        Title = "Evrovia account"; Width = 520; Height = 480; MinWidth = 440; MinHeight = 380; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel { Margin = new Thickness(28) };
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(new TextBlock { Text = "Evrovia account", FontSize = 25, FontWeight = FontWeights.SemiBold });
        body.Children.Add(new TextBlock { Text = cloud.Email, Margin = new Thickness(0, 12, 0, 18) });
        var billingButton = new Button { Content = "Subscription, payment methods & invoices", Margin = new Thickness(0, 0, 0, 10) };
        // Opens billing as a modal child owned by this dialog.
        billingButton.Click += (_, _) => new BillingWindow(cloud) { Owner = this }.ShowDialog();
        body.Children.Add(billingButton);
        var logout = new Button { Content = "Sign out on this PC", Margin = new Thickness(0, 0, 0, 18) };
        body.Children.Add(logout);
        // Signing out does nothing here beyond setting the flag and closing.
        logout.Click += (_, _) => { LogoutRequested = true; Close(); };
        var delete = new Button { Content = "Delete account permanently", HorizontalAlignment = HorizontalAlignment.Left };
        body.Children.Add(delete);
        var confirmation = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 16, 0, 0) };
        body.Children.Add(confirmation);
        confirmation.Children.Add(new TextBlock { Text = "This permanently removes your account, saved cloud Context, uploaded documents, and active sessions. Enter your Evrovia password to confirm." });
        var password = new PasswordBox { MaxLength = 2048, Margin = new Thickness(0, 12, 0, 12) };
        confirmation.Children.Add(password);
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 8) };
        confirmation.Children.Add(status);
        var buttons = new WrapPanel();
        confirmation.Children.Add(buttons);
        var cancel = new Button { Content = "Cancel" };
        var confirmDelete = new Button { Content = "Delete account" };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirmDelete);
        // The first delete button only reveals the password confirmation; the deletion itself is
        // on confirmDelete.
        delete.Click += (_, _) => { confirmation.Visibility = Visibility.Visible; password.Focus(); };
        // Cancelling clears the typed password so it does not linger in the hidden box.
        cancel.Click += (_, _) => { password.Clear(); confirmation.Visibility = Visibility.Collapsed; };
        var working = false;
        confirmDelete.Click += async (_, _) =>
        {
            // Ignores repeat clicks during a request, an empty password, a signed-out client, and
            // a user other than the one captured at construction.
            if (working || password.Password.Length == 0 || !cloud.SignedIn || cloud.UserId != owner) return;
            // Disabling the whole body also disables Cancel and Sign out until the request
            // finishes.
            working = true; body.IsEnabled = false;
            // Copies the password and empties the box at once, so the box is empty again whether
            // the call succeeds or fails.
            var secret = password.Password; password.Clear();
            try
            {
                var response = await cloud.CallAsync("v1/auth/account", new { password = secret }, HttpMethod.Delete);
                // A response with no deleted flag, or one that is false, is treated as a failure
                // and reported through the catch below.
                if (response["deleted"]?.GetValue<bool>() != true) throw new InvalidOperationException("The account could not be deleted.");
                AccountDeleted = LogoutRequested = true;
                // Must be cleared before Close, because the Closing handler cancels the close
                // while working is true.
                working = false;
                Close();
            }
            catch (Exception ex)
            {
                // Shown inside the confirmation panel, which is visible at this point; the dialog
                // stays open for another try.
                status.Text = ex.Message;
            }
            finally
            {
                secret = "";
                working = false;
                body.IsEnabled = true;
            }
        };
        // Keeps the window open while the delete request is in flight.
        Closing += (_, e) => { if (working) e.Cancel = true; };
        Closed += (_, _) => password.Clear();
    }
}

public sealed class AnswerOption
{
    /// <summary>
    /// Both default to an empty string; ToString returns Label, so any control that shows the
    /// object as text shows the label.
    /// </summary>
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
    public override string ToString() => Label;
}

/// <summary>
/// Raises PropertyChanged from its bindable setters so the review dialog's two-way bindings see
/// changes made in code.
/// </summary>
public sealed class AnswerRow : System.ComponentModel.INotifyPropertyChanged
{
    private string value = "";
    /// <summary>
    /// Starts as included; the review dialog recomputes it from Value when saving.
    /// </summary>
    private bool include = true;
    private string label = "";
    private AnswerOption[] options = Array.Empty<AnswerOption>();

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; set; } = "";
    /// <summary>
    /// A null assignment is stored as an empty string, so Label is never null.
    /// </summary>
    public string Label { get => label; set { label = value ?? ""; Changed(); } }
    public string Type { get; set; } = "text";
    /// <summary>
    /// These flags are plain auto-properties and raise no change notification.
    /// </summary>
    internal bool Required { get; set; }
    internal bool HistoryField { get; set; }
    internal bool RequiresEmployerReview { get; set; }
    internal bool ReviewExistingAnswer { get; set; }
    public string Value { get => value; set { this.value = value ?? ""; Changed(); } }
    public AnswerOption[] Options
    {
        get => options;
        // Also raises HasOptions, because that property is derived from Options and has no setter
        // of its own.
        set { options = value ?? Array.Empty<AnswerOption>(); Changed(); Changed(nameof(HasOptions)); }
    }
    /// <summary>
    /// False for an empty array, which is also what a null assignment to Options becomes.
    /// </summary>
    public bool HasOptions => Options.Length > 0;
    public bool Include { get => include; set { include = value; Changed(); } }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, for example "Value" when called from
    /// Value's setter.
    /// </summary>
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

internal sealed class AnswerReviewWindow : Window
{
    /// <summary>
    /// Guards against a second save while one is pending and blocks closing during it.
    /// </summary>
    private bool saving;

    internal AnswerReviewWindow(IEnumerable<AnswerRow> answers, Func<IEnumerable<AnswerRow>, Task> save)
    {
        // Snapshots the rows once, so the cards and the save step work on the same objects.
        var rows = answers.ToArray();
        Width = 640; MinWidth = 490; MinHeight = 370;
        // Grows by 125 per row from a base of 300, kept between MinHeight and the work area less
        // 32; for example 3 rows give 675, and 10 rows give 1550, cut to 1008 on a 1040-high work
        // area.
        Height = Math.Max(MinHeight, Math.Min(SystemParameters.WorkArea.Height - 32, 300 + rows.Length * 125));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Canvas");

        var root = new DockPanel { Margin = new Thickness(26) };
        var title = new TextBlock
        {
            Text = "Complete application answers",
            FontFamily = new System.Windows.Media.FontFamily("Georgia"),
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 16)
        };
        // The title and footer are docked first, so the ScrollViewer added last fills the space
        // left between them.
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        var status = new TextBlock
        {
            Text = "Choose from the employer’s options. Leave uncertain answers blank.",
            Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
            Margin = new Thickness(0, 10, 0, 10)
        };
        footer.Children.Add(status);
        var saveButton = new Button
        {
            Content = "Save selected answers to Context",
            HorizontalAlignment = HorizontalAlignment.Right,
            Style = (Style)FindResource("SignalButton")
        };
        footer.Children.Add(saveButton);
        root.Children.Add(footer);

        var body = new StackPanel();
        foreach (var answer in rows)
        {
            var row = new StackPanel();
            row.Children.Add(new TextBlock
            {
                Text = answer.Label,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 7)
            });
            // Rows with options get a combo box; the rest get a text box or a note.
            if (answer.HasOptions)
            {
                var choice = new ComboBox
                {
                    ItemsSource = answer.Options,
                    DisplayMemberPath = nameof(AnswerOption.Label),
                    SelectedValuePath = nameof(AnswerOption.Value),
                    IsTextSearchEnabled = true,
                    MinHeight = 38,
                    MaxDropDownHeight = 250
                };
                // Names the control after the question so assistive tools announce it.
                AutomationProperties.SetName(choice, answer.Label);
                choice.SetBinding(Selector.SelectedValueProperty, new Binding(nameof(AnswerRow.Value))
                {
                    Source = answer,
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
                row.Children.Add(choice);
            }
            else
            {
                var kind = answer.Type;
                // Choice-type questions whose options are missing get a note instead of a
                // free-text box, so they cannot be given a value that is not one of the employer's
                // choices.
                if (kind is "combobox" or "select" or "select-one" or "radio" or "radio-group" or "checkbox-group")
                    row.Children.Add(new TextBlock
                    {
                        Text = "The employer’s choices could not be read. Answer this question on the form.",
                        Foreground = (System.Windows.Media.Brush)FindResource("Muted")
                    });
                else
                {
                    // Multi-line input that grows to 100 pixels and then scrolls.
                    var text = new TextBox
                    {
                        AcceptsReturn = true,
                        TextWrapping = TextWrapping.Wrap,
                        MinHeight = 38,
                        MaxHeight = 100,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                    };
                    AutomationProperties.SetName(text, answer.Label);
                    // The PropertyChanged trigger writes every keystroke into the row's Value, not
                    // only when focus leaves the box.
                    text.SetBinding(TextBox.TextProperty, new Binding(nameof(AnswerRow.Value))
                    {
                        Source = answer,
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                    row.Children.Add(text);
                }
            }
            body.Children.Add(new Border
            {
                Child = row,
                Background = (System.Windows.Media.Brush)FindResource("HoverSurface"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 6, 10)
            });
        }
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        saveButton.Click += async (_, _) =>
        {
            if (saving) return;
            saving = true;
            // Disables the button and every answer control until the save completes.
            saveButton.IsEnabled = body.IsEnabled = false;
            try
            {
                // Blank or whitespace-only answers are excluded; a row holding "  " ends with
                // Include false.
                foreach (var answer in rows)
                    answer.Include = !string.IsNullOrWhiteSpace(answer.Value);
                // Every row is passed, included or not, so the delegate must check Include.
                await save(rows);
                // Cleared before setting DialogResult, because that closes the window and the
                // Closing handler would otherwise cancel the close.
                saving = false;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with the error shown, and the Include values
                // set above are kept.
                status.Text = ex.Message;
            }
            finally
            {
                saving = false;
                saveButton.IsEnabled = body.IsEnabled = true;
            }
        };
        // Stops the user from closing the window while save is still running.
        Closing += (_, e) => { if (saving) e.Cancel = true; };
    }
}
