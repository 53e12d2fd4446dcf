/*
 * Manages the in-window browser tabs, each a WebView2 view, that the job application pages open
 * in. CreateBrowserTabAsync builds one browser environment whose profile folder is tied to the
 * signed-in account, attaches each new view to BrowserHost, wires its page events and adds it to
 * BrowserTabItems. SelectBrowserTab is the single place that makes a tab current: it updates
 * activeTab, browser and browserLoading, syncs the tab strip, the address bar and the jobs grid,
 * and hides every other view. Closing or disposing tabs removes them from both the collection and
 * BrowserHost and disposes their views.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace Evrovia.Windows;
public partial class MainWindow {
    internal ObservableCollection<ApplicationTab> BrowserTabItems { get; } = [];
    /// <summary>
    /// Throws OperationCanceledException if the signed-in account changes during any await, so one
    /// account's tab never opens in another account's session.
    /// </summary>
    private async Task<ApplicationTab> CreateBrowserTabAsync(Uri? url, JobRow? job, bool navigate = true, bool activate = true) {
        var account = cloud.UserId;
        var tab = new ApplicationTab { Job = job, Title = job?.Title ?? url?.Host ?? "New tab" };
        if (browserEnvironment == null) {
            // The profile folder name is the first 24 hex characters (12 bytes) of the SHA-256 of
            // the account id, so each account gets its own cookies and storage.
            var accountKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))).Substring(0, 24);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evrovia", "Browser", accountKey));
            // The new environment is cached only if the account is still the same after the await.
            if (account == cloud.UserId) browserEnvironment = environment;
        }
        if (account != cloud.UserId) throw new OperationCanceledException();
        // The view joins BrowserHost before initialization, so the catch below must take it out
        // again and dispose it on any failure.
        BrowserHost.Children.Add(tab.View);
        try {
            await tab.View.EnsureCoreWebView2Async(browserEnvironment);
            if (account != cloud.UserId) throw new OperationCanceledException();
            var core = tab.View.CoreWebView2; core.Settings.AreDevToolsEnabled = false;
            core.LaunchingExternalUriScheme += CoreWebView2_LaunchingExternalUriScheme;
            core.NavigationStarting += CoreWebView2_NavigationStarting;
            core.NavigationCompleted += CoreWebView2_NavigationCompleted;
            core.HistoryChanged += CoreWebView2_HistoryChanged;
            core.DocumentTitleChanged += (_, _) => tab.Title = core.DocumentTitle;
            core.FrameCreated += CoreWebView2_FrameCreated;
            core.NewWindowRequested += CoreWebView2_NewWindowRequested;
            BrowserTabItems.Add(tab);
            // A tab opened in the background stays hidden until it is selected.
            if (activate) SelectBrowserTab(tab); else tab.View.Visibility = Visibility.Hidden;
            if (url != null && navigate) core.Navigate(url.AbsoluteUri);
            return tab;
        } catch {
            BrowserHost.Children.Remove(tab.View); tab.View.Dispose(); throw;
        }
    }
    private void SelectBrowserTab(ApplicationTab tab) {
        // navigationRevision is bumped and the plan reset only on a real switch, so reselecting
        // the current tab keeps its plan.
        if (!ReferenceEquals(activeTab, tab)) { navigationRevision++; ResetPlan(); }
        activeTab = tab; browser = tab.View; browserLoading = tab.Loading;
        // Every other view is hidden; the chosen view's own visibility is decided by
        // UpdateBrowserEmptyState.
        foreach (var item in BrowserTabItems) if (!ReferenceEquals(item, tab)) item.View.Visibility = Visibility.Hidden;
        UpdateBrowserEmptyState();
        if (!ReferenceEquals(BrowserTabs.SelectedItem, tab)) BrowserTabs.SelectedItem = tab;
        BrowserTabs.ScrollIntoView(tab);
        BrowserAddress.Text = tab.View.Source?.AbsoluteUri ?? "";
        if (tab.Job != null && autoApplyCancellation == null) {
            // selectingTabJob marks the grid change as coming from the tab, and finally clears it
            // even if the setter throws. Skipped while Auto Apply runs.
            selectingTabJob = true;
            try { JobsGrid.SelectedItem = Jobs.FirstOrDefault(job => job.Id == tab.Job.Id); } finally { selectingTabJob = false; }
        }
        UpdateFormActions(); ShowBrowser();
    }
    private void UpdateBrowserEmptyState() {
        // The placeholder shows when there is no active tab, it is loading, or its source is null
        // or not http/https.
        var showEmpty = activeTab is not {
            Loading: false,
            View.Source.Scheme: "http" or "https"
        };
        BrowserEmptyState.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
        if (activeTab != null) activeTab.View.Visibility = showEmpty ? Visibility.Hidden : Visibility.Visible;
        UpdateBrowserToolbar();
    }
    private void BrowserTab_Changed(object sender, SelectionChangedEventArgs e) {
        if (BrowserTabs.SelectedItem is not ApplicationTab tab || ReferenceEquals(activeTab, tab)) return;
        if (autoApplyCancellation != null) StopAutoApply();
        SelectBrowserTab(tab);
    }
    private void BrowserTabs_MouseWheel(object sender, MouseWheelEventArgs e) {
        // Wheel delta scrolls the strip sideways: a delta of +120 moves the offset 120 to the
        // left. Nothing happens when the strip does not overflow.
        if (BrowserTabs.Template.FindName("ScrollViewer", BrowserTabs) is not System.Windows.Controls.ScrollViewer viewer || viewer.ScrollableWidth <= 0) return;
        viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - e.Delta);
        e.Handled = true;
    }
    private async void NewBrowserTab_Click(object sender, RoutedEventArgs e) => await RunAsync("Opening tab…", async () => { StopAutoApply(); await CreateBrowserTabAsync(new Uri("https://www.linkedin.com/jobs/"), null); });
    private void CloseBrowserTab_Click(object sender, RoutedEventArgs e) {
        if ((sender as System.Windows.Controls.Button)?.Tag is not ApplicationTab tab) return;
        // Closing is refused while Auto Apply runs.
        if (autoApplyCancellation != null) { StatusText.Text = "Stop Auto Apply before closing application tabs."; return; }
        // Reviews prepared in this tab and not yet applied lose their ready state.
        foreach (var review in Reviews.Where(row => row.TabId == tab.Id && row.State != "applied")) { review.Ready = false; review.Message = "The browser tab was closed. Retry preparation to reopen it."; }
        BrowserTabItems.Remove(tab); BrowserHost.Children.Remove(tab.View); tab.View.Dispose();
        if (ReferenceEquals(activeTab, tab)) {
            activeTab = null; browser = null;
            // The last remaining tab becomes current; with none left, the browser state is
            // cleared.
            var next = BrowserTabItems.LastOrDefault();
            if (next != null) SelectBrowserTab(next);
            else { browserInitialization = null; BrowserAddress.Clear(); UpdateBrowserEmptyState(); ResetPlan(); }
        }
        SaveLocalWorkspace(); RefreshReviews();
    }
    private async Task ShowJobTabAsync(JobRow job) {
        // An existing tab for the same job id is reused, the most recent one if there are several.
        var existing = BrowserTabItems.LastOrDefault(tab => tab.Job?.Id == job.Id);
        if (existing != null) { SelectBrowserTab(existing); return; }
        var tab = await CreateBrowserTabAsync(WebUri(job.Url), job, activate: false);
        // The tab opens hidden and is selected only if the grid still shows this job after the
        // await and Auto Apply is idle.
        if (autoApplyCancellation == null && (JobsGrid.SelectedItem as JobRow)?.Id == job.Id) SelectBrowserTab(tab);
    }
    private void DisposeBrowserTabs() {
        activeTab = automationTab = null; browser = null; browserLoading = false;
        // A snapshot is iterated so disposing cannot disturb the collection being cleared.
        foreach (var tab in BrowserTabItems.ToArray()) tab.View.Dispose();
        // Dropping the environment makes the next tab build a new one for the current account.
        BrowserTabItems.Clear(); BrowserHost.Children.Clear(); browserEnvironment = null;
        UpdateBrowserEmptyState();
    }
}
