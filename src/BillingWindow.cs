/*
 * Shows the signed-in user's Stripe subscriptions and plans, and starts checkout or the billing
 * portal in the default browser. Every button click and refresh goes through WorkAsync. It runs
 * one action at a time, disables the layout meanwhile, shows failures in the error line, and
 * closes the window if the user signed out or the account changed. A refresh runs on load and on
 * each activation, so coming back from the browser updates the status. Checkout and portal request
 * ids are reused until a browser launch succeeds, so retries after a failure resend the same id.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json.Nodes;

namespace Evrovia.Windows;

internal sealed class BillingWindow : Window {
    private readonly CloudClient cloud;
    private readonly string owner;
    /// <summary>
    /// plans is rebuilt on each refresh; content is the whole layout, disabled while an action
    /// runs.
    /// </summary>
    private readonly StackPanel plans = new(), content = new() { Margin = new Thickness(28) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
    private readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Request id per plan, kept until the browser opens for that plan.
    /// </summary>
    private readonly Dictionary<string, string> requests = [];
    private string portalRequest = Guid.NewGuid().ToString();
    /// <summary>
    /// blocking turns off every Subscribe button; closed stops async results from touching a closed
    /// window.
    /// </summary>
    private bool busy, blocking, closed;

    public BillingWindow(CloudClient client) {
        // The account that opened the window; each action compares against it to detect a change
        // of user.
        cloud = client; owner = client.UserId;
        Title = "Evrovia — Subscription"; Width = 620; Height = 660; MinWidth = 480; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Canvas");
        var header = new DockPanel();
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock { Text = "Subscription", FontSize = 26, FontWeight = FontWeights.Bold });
        content.Children.Add(header);
        content.Children.Add(new TextBlock { Text = "Pay securely on Stripe’s website in your default browser.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        content.Children.Add(status); content.Children.Add(plans);
        content.Children.Add(Button("Manage billing & invoices", PortalAsync));
        content.Children.Add(Button("Refresh payment status", RefreshAsync));
        content.Children.Add(error);
        content.Children.Add(new TextBlock { Text = "Subscription status is verified after payment. Usage limits will be defined later.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 18, 0, 0) });
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Loaded += async (_, _) => await WorkAsync(RefreshAsync);
        // Refreshing on activation catches status changes after the user returns from the browser.
        Activated += async (_, _) => { if (IsLoaded) await WorkAsync(RefreshAsync); };
        Closed += (_, _) => closed = true;
    }
    private Button Button(string label, Func<Task> action) {
        var button = new Button { Content = label, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Click += async (_, _) => await WorkAsync(action);
        return button;
    }
    private async Task WorkAsync(Func<Task> action) {
        // Clicks during a running action are dropped, not queued.
        if (busy || closed) return;
        // A sign-out or different user closes the window rather than showing another account's
        // billing.
        if (!cloud.SignedIn || cloud.UserId != owner) { Close(); return; }
        busy = true; content.IsEnabled = false; error.Text = "";
        try { await action(); }
        catch (Exception ex) { if (!closed) error.Text = ex.Message; }
        finally { busy = false; content.IsEnabled = true; }
    }
    private async Task RefreshAsync() {
        // Both requests start before either is awaited, so they run concurrently.
        var catalogueRequest = cloud.CallAsync("v1/billing/plans", null, HttpMethod.Get);
        var summaryRequest = cloud.CallAsync("v1/billing/summary", null, HttpMethod.Get);
        await Task.WhenAll(catalogueRequest, summaryRequest);
        if (closed) return;
        var catalogue = await catalogueRequest; var body = await summaryRequest;
        // Identity is checked again because sign-in may change while the requests are pending.
        if (!cloud.SignedIn || cloud.UserId != owner) { Close(); return; }
        var subs = body["subscriptions"]!.AsArray();
        // Any subscription in one of these states blocks a new checkout; a "canceled" one does
        // not.
        blocking = subs.Any(s => new[] { "active", "trialing", "past_due", "unpaid", "incomplete", "paused" }.Contains(s?["status"]?.GetValue<string>()));
        // Maps plan id to display name; a duplicate plan id in the catalogue throws here.
        var labels = catalogue["plans"]!.AsArray().ToDictionary(p => p!["plan"]!.GetValue<string>(), p => p!["name"]!.GetValue<string>());
        // Each subscription becomes a line like "Pro — past due"; unknown plan ids show raw. A
        // positive period end adds "Ends" or "Current period ends" depending on
        // cancel_at_period_end.
        status.Text = subs.Count == 0 ? "No subscription" : string.Join("\n", subs.Select(s =>
            string.Join(", ", s!["plans"]!.AsArray().Select(p => labels.GetValueOrDefault(p!.GetValue<string>(), p.GetValue<string>())))
            + " — " + s["status"]!.GetValue<string>().Replace('_', ' ')
            + (long.TryParse(s["current_period_end"]?.ToString(), out var end) && end > 0
                ? "\n" + ((s["cancel_at_period_end"]?.GetValue<bool>() ?? false) ? "Ends " : "Current period ends ") + DateTimeOffset.FromUnixTimeSeconds(end).ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture)
                : "")));
        plans.Children.Clear();
        foreach (var node in catalogue["plans"]!.AsArray()) {
            // Amount is in minor units: 1999 with "eur" gives "19.99 EUR"; a missing or null
            // amount shows the pricing fallback.
            var plan = node!["plan"]!.GetValue<string>(); var price = node["amount"] is null ? "See Stripe for pricing" : (node["amount"]!.GetValue<int>() / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + node["currency"]!.GetValue<string>().ToUpperInvariant(); var count = node["interval_count"]!.GetValue<int>();
            var row = new DockPanel();
            // Each row's button captures its own plan id; the automation id has the form
            // billing.subscribe.<plan>.
            var go = Button("Subscribe", () => CheckoutAsync(plan)); AutomationProperties.SetAutomationId(go, "billing.subscribe." + plan); go.IsEnabled = !blocking; DockPanel.SetDock(go, Dock.Right); row.Children.Add(go);
            var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = node["name"]!.GetValue<string>(), FontSize = 15, FontWeight = FontWeights.SemiBold });
            // interval_count 3 with "month" reads "/ 3 month"; a count of 1 reads "/ month".
            text.Children.Add(new TextBlock { Text = price + " / " + (count > 1 ? count + " " : "") + node["interval"]!.GetValue<string>(), Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 5, 0, 0) });
            row.Children.Add(text); plans.Children.Add(new Border { Child = row, Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(12), Background = (Brush)FindResource("SignalSoft"), BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(1) });
        }
        error.Text = body["entitled"]?.GetValue<bool>() ?? false ? "Your subscription is active." : "Payment status refreshed.";
    }
    private async Task CheckoutAsync(string plan) {
        // A retry after a failure reuses the id from the earlier attempt for this plan.
        var request = requests.GetValueOrDefault(plan) ?? Guid.NewGuid().ToString();
        requests[plan] = request;
        var session = await cloud.CallAsync("v1/billing/checkout-session", new { plan, request });
        // Returning here keeps the stored id for the next attempt.
        if (closed || !cloud.SignedIn || cloud.UserId != owner) return;
        if (Process.Start(new ProcessStartInfo(BillingLink.Parse(session["checkout_url"]!.GetValue<string>()).AbsoluteUri) { UseShellExecute = true }) is null) throw new InvalidOperationException("Could not open your browser. Try again.");
        // Only a successful launch clears the id, so the next checkout gets a fresh one.
        requests.Remove(plan);
        error.Text = "Complete checkout in your browser, then return here to refresh payment status.";
    }
    private async Task PortalAsync() {
        var body = await cloud.CallAsync("v1/billing/portal", new { request = portalRequest });
        if (closed || !cloud.SignedIn || cloud.UserId != owner) return;
        if (Process.Start(new ProcessStartInfo(BillingLink.Parse(body["url"]!.GetValue<string>(), portal: true).AbsoluteUri) { UseShellExecute = true }) is null) throw new InvalidOperationException("Could not open your browser. Try again.");
        // Like checkout: the portal id changes only after the browser opened.
        portalRequest = Guid.NewGuid().ToString();
        error.Text = "Manage your subscription, payment method, and invoices in Stripe.";
    }
}
