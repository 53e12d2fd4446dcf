using System;
using System.Linq;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Evrovia.Windows;

public partial class MainWindow : Window {
    private void HandleExternalLaunch(object? _, CoreWebView2LaunchingExternalUriSchemeEventArgs args) {
        args.Cancel = true;
        StatusText.Text = "Keep this application in Evrovia. Open the employer's web application link here.";
    }

    private void PageNavigationStarting(ApplicationTab tab, object? _, CoreWebView2NavigationStartingEventArgs args) {
        // Refused navigations return before the revision bump, so the tab's state and reviews are
        // left unchanged.
        if (!EmbeddedBrowserPolicy.CanNavigate(args.Uri)) {
            args.Cancel = true;
            return;
        }
        // Revision changes on every allowed navigation, so any earlier captured value stops
        // matching.
        tab.Revision++;
        tab.Loading = true;
        // Frames belong to the previous page.
        tab.Frames.Clear();
        // Reviews are only downgraded when no auto-apply run is active. Reviews already marked
        // applied keep their state.
        if (autoApplyCancellation is null) {
            foreach (var review in Reviews.Where(r => r.TabId == tab.Id && r.State != "applied")) {
                review.Ready = false;
                review.State = "needs_attention";
                review.Message = "The application page changed. Review it or retry preparation.";
            }
            SaveLocalWorkspace();
            RefreshReviews();
        }
        // Window-level browser state follows only the active tab.
        if (ReferenceEquals(activeTab, tab)) {
            navigationRevision++;
            browserLoading = true;
            UpdateBrowserEmptyState();
            ResetPlan();
        }
    }

    private void PageNavigationCompleted(ApplicationTab tab, object? _, CoreWebView2NavigationCompletedEventArgs args) {
        tab.Loading = false;
        if (ReferenceEquals(activeTab, tab)) {
            browserLoading = false;
            BrowserAddress.Text = tab.View.Source?.AbsoluteUri ?? "";
            UpdateBrowserEmptyState();
            UpdateFormActions();
        }
        // A cancelled navigation, such as one refused above, ends with OperationCanceled and is
        // not reported as a load failure.
        if (!args.IsSuccess
            && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
            && ReferenceEquals(activeTab, tab))
            StatusText.Text = "The page could not load. Check the URL and try again.";
    }
}
