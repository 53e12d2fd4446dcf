/*
 * Keeps an application browser tab inside the embedded browser by checking every top-level, frame
 * and popup navigation against EmbeddedBrowserPolicy and cancelling external scheme launches. Each
 * permitted navigation raises the tab's Revision and clears its tracked frames. Unless auto-apply
 * is running, it also marks the tab's unapplied reviews as needing attention. Window-wide fields
 * such as browserLoading, navigationRevision and the toolbar change only when the tab is
 * activeTab. The remaining helpers build filters over jobs and reviews, resend a confirmation code
 * and limit a dialog's selection to three jobs.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using UglyToad.PdfPig;
using WinRT.Interop;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
    private void AttachBrowserTabEvents(ApplicationTab tab, CoreWebView2 core)
    {
        core.LaunchingExternalUriScheme += (_, args) =>
        {
            // External scheme launches are always cancelled; the user only sees a status message.
            args.Cancel = true;
            StatusText.Text = "Keep this application in Evrovia. Open the employer's web application link here.";
        };
        core.NavigationStarting += (_, args) =>
        {
            if (!EmbeddedBrowserPolicy.CanNavigate(args.Uri))
            {
                args.Cancel = true;
                return;
            }
            // Frame navigations below also raise Revision, so any page change in the tab moves it
            // forward.
            tab.Revision++;
            tab.Loading = true;
            // The new document reports its frames again through FrameCreated, so the old list is
            // dropped here.
            tab.Frames.Clear();
            // With no auto-apply run in progress, every unapplied review for this tab loses
            // readiness, e.g. a ready review becomes Ready false and "needs_attention". During a
            // run the reviews are left unchanged.
            if (autoApplyCancellation is null)
            {
                foreach (var review in Reviews.Where(r => r.TabId == tab.Id && r.State != "applied"))
                {
                    review.Ready = false;
                    review.State = "needs_attention";
                    review.Message = "The application page changed. Review it or retry preparation.";
                }
                SaveLocalWorkspace();
                RefreshReviews();
            }
            // Only the active tab drives the window's loading state and plan; background tabs
            // update just their own fields.
            if (activeTab == tab)
            {
                navigationRevision++;
                browserLoading = true;
                UpdateBrowserEmptyState();
                ResetPlan();
            }
        };
        core.NavigationCompleted += (_, args) =>
        {
            tab.Loading = false;
            if (activeTab == tab)
            {
                browserLoading = false;
                BrowserAddress.Text = tab.View.Source?.AbsoluteUri ?? "";
                UpdateBrowserEmptyState();
                UpdateFormActions();
            }
            // Cancelled navigations produce no message, and load errors in background tabs are not
            // reported.
            if (!args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && activeTab == tab)
            {
                StatusText.Text = "The page could not load. Check the URL and try again.";
            }
        };
        core.HistoryChanged += (_, _) =>
        {
            if (activeTab == tab) UpdateBrowserToolbar();
        };
        core.DocumentTitleChanged += (_, _) =>
        {
            // An empty document title falls back to the job's title, then to "Application".
            tab.Title = core.DocumentTitle is { Length: > 0 } d ? d : (tab.Job?.Title ?? "Application");
        };
        core.FrameCreated += (_, args) => TrackFrame(args.Frame);
        core.NewWindowRequested += async (_, args) =>
        {
            // The deferral keeps the request open across the await so NewWindow can be set once
            // the new tab's WebView2 exists. Setting Handled stops WebView2 from opening its own
            // window.
            using var deferral = args.GetDeferral();
            args.Handled = true;
            try
            {
                // A disallowed popup is still marked handled, so nothing opens at all.
                if (!EmbeddedBrowserPolicy.CanNavigate(args.Uri)) return;
                var created = await CreateBrowserTabAsync(null, tab.Job, false, true);
                // The popup tab inherits the opener's uploaded file details.
                created.UploadedHash = tab.UploadedHash;
                created.UploadedFilename = tab.UploadedFilename;
                args.NewWindow = created.View.CoreWebView2;
                // If automation was driving the opener, it moves to the popup tab.
                if (automationTab == tab)
                {
                    automationTab = created;
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not open application tab: " + ex.Message;
            }
        };

        // Frames stay in tab.Frames until Destroyed, and their navigations pass the same policy
        // check and Revision bump as the top level.
        void TrackFrame(CoreWebView2Frame frame)
        {
            tab.Frames.Add(frame);
            frame.Destroyed += (_, _) => tab.Frames.Remove(frame);
            frame.NavigationStarting += (_, args) =>
            {
                if (!EmbeddedBrowserPolicy.CanNavigate(args.Uri))
                {
                    args.Cancel = true;
                    return;
                }
                tab.Revision++;
            };
        }
    }

    /// <summary>
    /// This is the same filter the NavigationStarting loop uses for a tab's open reviews.
    /// </summary>
    private static Func<ApplicationReview, bool> OpenReviewOf(ApplicationTab tab)
    {
        return row => row.TabId == tab.Id && row.State != "applied";
    }

    private Func<Task> ResendVerificationCode(string email)
    {
        return async () =>
        {
            await cloud.ResendVerificationAsync(email);
            // The await may finish after the window closes, so controls are not touched then.
            if (windowClosed) return;
            CodeInput.Clear();
            AuthConfirmationStatus.Text = "A new confirmation code was sent.";
            StatusText.Text = AuthConfirmationStatus.Text;
            // Focus is queued at Input priority so it runs after the current UI work.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => CodeInput.Focus()));
        };
    }

    private static void WirePrepareChoices(Window dialog, Button prepare, List<(CheckBox box, JobRow row)> choices)
    {
        void Update()
        {
            var checkedCount = choices.Count(item => item.box.IsChecked == true);
            prepare.Content = $"Prepare {checkedCount} for review";
            prepare.IsEnabled = checkedCount > 0;
            // At three checked, the unchecked boxes are disabled but checked ones stay enabled so
            // they can be cleared, e.g. three ticks give "Prepare 3 for review".
            foreach (var item in choices) item.box.IsEnabled = checkedCount < 3 || item.box.IsChecked == true;
        }

        foreach (var item in choices)
        {
            item.box.Checked += (_, _) => Update();
            item.box.Unchecked += (_, _) => Update();
        }
        // Setting DialogResult closes a modal dialog with a true result.
        prepare.Click += (_, _) => dialog.DialogResult = true;
    }

    private static Func<JobRow, bool> SamePosting(Uri posting)
    {
        return job => job.Id == posting.AbsoluteUri;
    }

    private bool NotAppliedLink(string link)
    {
        // A link counts as not applied only if no job and no review with that id is in the
        // "applied" state.
        return !allJobs.Any(job => job.Id == link && job.State == "applied") && !Reviews.Any(review => review.JobId == link && review.State == "applied");
    }

    private JobRow JobForLink(string link)
    {
        var job = allJobs.FirstOrDefault(candidate => candidate.Id == link);
        // An unknown link gets a placeholder discovered job in state "new"; it is not added to
        // allJobs here.
        job ??= new JobRow { IsDiscovered = true, Data = new JsonObject { ["id"] = link, ["url"] = link, ["title"] = "LinkedIn role", ["company"] = "LinkedIn", ["state"] = "new" } };
        return job;
    }
}
