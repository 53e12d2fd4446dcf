/*
 * A WPF dialog, built entirely in code, that posts a feedback message and an optional reply email
 * through CloudClient. The Send button runs SubmitAsync, which validates the input, disables the
 * controls, calls the feedback endpoint and reports the result in a status line that screen
 * readers announce. A client request id is kept while the input stays the same, so a resend after
 * a failure reuses it; edited input gets a new id. The window cannot close while a send runs, and
 * after success the form is hidden and later submits are ignored.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace Evrovia.Windows;

internal sealed class ContactWindow : Window
{
    private readonly CloudClient cloud;
    private readonly TextBox message = new() { MaxLength = 5000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox email = new() { MaxLength = 254 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    private readonly Button send = new() { Content = "Send message", MinWidth = 110 };
    private readonly Button close = new() { Content = "Close", Margin = new Thickness(10, 0, 0, 0) };
    private readonly StackPanel form = new();
    private bool working, sent;
    /// <summary>
    /// requestId and previousInput together decide when a new id is needed; see SubmitAsync.
    /// </summary>
    private string requestId = Guid.NewGuid().ToString();
    private string previousInput = "";

    internal ContactWindow(CloudClient cloud)
    {
        this.cloud = cloud;
        Title = "Contact Evrovia"; Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        // Capping the size to the work area, together with the ScrollViewer below, keeps the
        // dialog on screen when content is taller than the display.
        WindowStartupLocation = WindowStartupLocation.CenterOwner; MaxHeight = SystemParameters.WorkArea.Height; MaxWidth = SystemParameters.WorkArea.Width;
        Background = Brushes.White; FontFamily = new FontFamily("Segoe UI");
        var stack = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stack.Children.Add(new TextBlock { Text = "Contact Evrovia", FontSize = 24, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(form);
        form.Children.Add(new TextBlock { Text = "Share feedback, report an issue, or ask a question.", Margin = new Thickness(0, 10, 0, 16), Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
        form.Children.Add(new TextBlock { Text = "Message", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        form.Children.Add(message);
        form.Children.Add(new TextBlock { Text = "Reply email · optional", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) });
        form.Children.Add(email);
        form.Children.Add(new TextBlock { Text = "Your message and app version are saved to Evrovia. Please leave out passwords and verification codes.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, FontSize = 11, Margin = new Thickness(0, 12, 0, 0) });
        stack.Children.Add(status);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        bar.Children.Add(send); bar.Children.Add(close); stack.Children.Add(bar);
        // Automation ids give controls stable names for UI automation, and the polite live setting
        // makes assistive technology announce status text changes.
        AutomationProperties.SetAutomationId(message, "contact.message"); AutomationProperties.SetAutomationId(email, "contact.email"); AutomationProperties.SetAutomationId(send, "contact.send"); AutomationProperties.SetAutomationId(status, "contact.status"); AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // FindResource throws if the application resources lack a "PrimaryButton" style.
        send.Style = (Style)Application.Current.FindResource("PrimaryButton");
        send.Click += async (_, _) => await SubmitAsync();
        close.Click += (_, _) => Close();
        // Closing is cancelled while a send is running, so the await in SubmitAsync always
        // completes with the window open.
        Closing += (_, e) => e.Cancel = working;
    }
    private async Task SubmitAsync()
    {
        // Repeated clicks during a send, or after a success, do nothing.
        if (working || sent) return;
        var text = message.Text.Trim(); var replyEmail = email.Text.Trim();
        // The length is checked after trimming.
        if (text.Length == 0 || text.Length > message.MaxLength) { Error("Enter a message (up to 5,000 characters)."); return; }
        // This is only a loose shape check: no spaces, one "@", and a dot after it.
        if (replyEmail.Length > email.MaxLength || replyEmail.Length > 0 && !Regex.IsMatch(replyEmail, "^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$")) { Error("Enter a valid reply email or leave it blank."); return; }
        // The "\0" separator keeps distinct pairs apart: message "ab" with email "c" and message
        // "a" with email "bc" would otherwise join to the same string and reuse one id.
        var input = text + "\0" + replyEmail; if (input != previousInput) { requestId = Guid.NewGuid().ToString(); previousInput = input; }
        working = true; form.IsEnabled = send.IsEnabled = close.IsEnabled = false; status.Foreground = Brushes.DimGray; status.Text = "Sending…";
        // The owner captured here detects a sign-out or account switch during the request; the
        // reply is then shown as an error even though the server may have saved it.
        var owner = cloud.UserId;
        try { var result = await cloud.CallAsync("v1/feedback", new { message = text, email = replyEmail, client_request_id = requestId, platform = "windows", app_version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown" }); if (owner != cloud.UserId || !cloud.SignedIn) throw new OperationCanceledException("Your account session changed. Sign in and try again."); if (result["saved"]?.GetValue<bool>() != true) throw new InvalidOperationException("Your feedback could not be saved. Please try again."); sent = true; form.Visibility = send.Visibility = Visibility.Collapsed; status.Foreground = Brushes.DarkGreen; status.Text = "Thanks — your message has been received. If you included a reply email, we can follow up there."; }
        catch (Exception ex) { Error(ex.Message); }
        finally { working = false; form.IsEnabled = send.IsEnabled = close.IsEnabled = true; }
    }
    /// <summary>
    /// Errors keep the form visible and editable so the user can correct the input and send again.
    /// </summary>
    private void Error(string text) { status.Foreground = new SolidColorBrush(Color.FromRgb(184, 26, 36)); status.Text = text; }
}
