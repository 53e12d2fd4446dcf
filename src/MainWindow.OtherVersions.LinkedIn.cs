/*
 * Links the embedded browser's LinkedIn pages to the job queue. A two-second timer polls the
 * active tab with an injected status script while no other work or auto-apply runs. From the
 * result it takes the current job link and the signed-in flag, storing them in linkedInSelection
 * and linkedInSignedIn, which Selected and the sign-in wait read. Sign-in fills the visible
 * LinkedIn form in the page and then polls the same status for up to 30 seconds. A search loads
 * LinkedIn jobs and hands a capped queue to auto-apply, during which CaptureLinkedInPostingAsync
 * copies a short posting's full details from the page into the job.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using UglyToad.PdfPig;

namespace Evrovia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// A job is a LinkedIn job when its Id parses as an absolute URI on a host IsLinkedIn accepts;
    /// any other Id is never LinkedIn.
    /// </summary>
    private static bool IsLinkedInJob(JobRow job)
        => Uri.TryCreate(job.Id, UriKind.Absolute, out var uri) && IsLinkedIn(uri);

    private void InitializeLinkedInWorkspace()
    {
        linkedInTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        linkedInTimer.Tick += async (_, _) =>
        {
            // Skips a tick while RunAsync work or auto-apply is running, so the poll never races
            // those paths for the browser.
            if (!busy && autoApplyCancellation is null)
                await RefreshLinkedInSelectionAsync();
        };
        linkedInTimer.Start();
    }

    private void ClearLinkedInWorkspace()
    {
        linkedInSelection = null;
        linkedInSignedIn = false;
        LinkedInPasswordInput.Clear();
        LinkedInEmailInput.Clear();
        LinkedInSessionPanel.Visibility = Visibility.Collapsed;
        LinkedInRoleInput.Text = "Backend Engineer";
        LinkedInLocationInput.Text = "Remote";
    }

    private async Task RefreshLinkedInSelectionAsync()
    {
        var tab = activeTab;
        // Does nothing unless the active tab shows a LinkedIn page, which leaves the previous
        // selection in place.
        if (tab is null || !IsLinkedIn(tab.View.Source))
            return;
        try
        {
            var status = await browser.ExecuteScriptAsync(Script("linkedin-status"));
            // Takes the href of the element marked aria-current="true". The optional backslashes
            // match both raw and JSON-escaped quotes in the script result, and the character class
            // stops at '#', so a fragment is dropped. With no match the URL is empty.
            var url = Regex.IsMatch(status, @"href=\\?""([^""#\\]+)\\?"", aria-current=\\?""true\\?""") ? Regex.Replace(status, @".*href=\\?""([^""#\\]+)\\?"", aria-current=\\?""true\\?"".*", "$1") : "";
            var selected = Jobs.FirstOrDefault(job => job.Id == url);
            // A LinkedIn job that is not in Jobs gets a placeholder row with generic title and
            // company and no application URL, so Selected still has something to act on.
            if (selected is null && Uri.TryCreate(url, UriKind.Absolute, out var actual) && IsLinkedIn(actual))
                selected = new JobRow { Id = url, Data = new JsonObject { ["url"] = url, ["target_url"] = url, ["title"] = "LinkedIn role", ["company"] = "LinkedIn", ["site"] = "LinkedIn", ["application_url"] = "" } };
            linkedInSelection = selected;
            tab.SelectedJobId = selected?.Id ?? "";
            linkedInSignedIn = Regex.IsMatch(status, "\"signed_in\"\\s*:\\s*true");
            LinkedInSessionSummary.Text = selected is null ? "Open a LinkedIn job or search page" : selected.Title;
            // The session panel appears only when no job is selected and the role box is blank.
            LinkedInSessionPanel.Visibility = (LinkedInRoleInput.Text.Trim().Length == 0 && selected is null) ? Visibility.Visible : Visibility.Collapsed;
            MatchSummary.Text = selected is null ? "" : selected.MatchSummary;
            // Prefers the full description and falls back to the short one, then to empty.
            JobDescription.Text = selected?.Data["full_description"]?.ToString() ?? selected?.Data["description"]?.ToString() ?? "";
        }
        catch (Exception) when (browser is null)
        {
        }
    }

    private async void CheckLinkedInSession_Click(object sender, RoutedEventArgs e)
        => await RunAsync("Checking LinkedIn session…", RefreshLinkedInSelectionAsync);

    private async void LinkedInSignIn_Click(object? sender, RoutedEventArgs? e)
    {
        var email = LinkedInEmailInput.Text.Trim();
        // The password is read and the box cleared before any awaiting, so it is never left on
        // screen during the sign-in.
        var password = LinkedInPasswordInput.Password;
        LinkedInPasswordInput.Clear();
        await RunAsync("Signing into LinkedIn…", async () =>
        {
            if (activeTab?.View.Source is not { } source || !IsLinkedIn(source) || email.Length == 0 || password.Length == 0)
                throw new InvalidOperationException("Open the LinkedIn sign-in form and enter your email and password.");
            // Serializing to JSON escapes the values, so they enter the script as a literal object
            // rather than as code.
            var secrets = System.Text.Json.JsonSerializer.Serialize(new
            {
                email,
                password,
            });
            password = "";
            // The script refuses to run off linkedin.com or its subdomains. It requires exactly
            // one visible email field, password field and "Sign in" button. It sets each value
            // through the native input setter and raises input and change events so the page's own
            // handlers see the text, then clicks the button.
            var script = @"(() => { const value=__SECRETS__; if(!/(^|\.)linkedin\.com$/.test(location.hostname))throw Error('The sign-in site changed.'); const visible=e=>e.getClientRects().length>0; const passwords=[...document.querySelectorAll('input[type=password]')].filter(visible); const emails=[...document.querySelectorAll('input[type=email],input[autocomplete=username],input[name=session_key]')].filter(visible); const buttons=[...document.querySelectorAll('button[type=submit],input[type=submit]')].filter(e=>visible(e)&&/^sign in$/i.test((e.innerText||e.value||'').trim())); if(passwords.length!==1||emails.length!==1||buttons.length!==1)throw Error('Complete the LinkedIn sign-in or verification directly in the browser.'); const set=Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set; for(const [element,text] of [[emails[0],value.email],[passwords[0],value.password]]){set.call(element,text);element.dispatchEvent(new Event('input',{bubbles:true}));element.dispatchEvent(new Event('change',{bubbles:true}));} buttons[0].click();return true;})()".Replace("__SECRETS__", secrets);
            await browser.ExecuteScriptAsync(script);
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 400 ms for up to 30 seconds, about 75 checks. It calls the refresh
            // directly because busy makes the timer skip during RunAsync.
            while (timer.Elapsed < TimeSpan.FromSeconds(30))
            {
                await Task.Delay(400);
                await RefreshLinkedInSelectionAsync();
                if (linkedInSignedIn)
                    break;
            }
            // Verification or a failed sign-in ends here, and RunAsync shows this message.
            if (!linkedInSignedIn)
                throw new InvalidOperationException("LinkedIn needs your attention. Check sign-in or complete verification in the browser.");
        });
        password = "";
    }

    private async void SearchLinkedInAndStart_Click(object sender, RoutedEventArgs e)
    {
        // Declared outside the lambda so the result survives RunAsync; if the work throws,
        // RunAsync swallows the error and the array stays empty.
        JobRow[] found = [];
        await RunAsync("Searching LinkedIn Easy Apply jobs…", async () =>
        {
            var role = LinkedInRoleInput.Text.Trim();
            var location = LinkedInLocationInput.Text.Trim();
            if (role.Length == 0)
                throw new InvalidOperationException("Enter the role to search for.");
            await LoadLinkedInJobsAsync(role, location);
            // Only LinkedIn jobs are queued, up to LinkedInSearchAutomation.MaximumJobs of them,
            // in Jobs order.
            found = Jobs.Where(IsLinkedInJob).Take(LinkedInSearchAutomation.MaximumJobs).ToArray();
            if (found.Length == 0)
                throw new InvalidOperationException("LinkedIn did not show an Easy Apply job for that search.");
            StatusText.Text = $"{found.Length} LinkedIn Easy Apply job{(found.Length == 1 ? "" : "s")} queued. Evrovia will open each posting before its application.";
        });
        // Started only after RunAsync has cleared busy, because UseLinkedInQueue_Click does
        // nothing while busy is set.
        if (found.Length > 0) UseLinkedInQueue_Click(sender, e);
    }

    private async void UseLinkedInQueue_Click(object sender, RoutedEventArgs e)
    {
        if (busy || autoApplyCancellation is not null) return;
        AutoApply_Click(sender, e);
        await Task.CompletedTask;
    }

    private async Task CaptureLinkedInPostingAsync(JobRow job, ApplicationTab tab, string owner, CancellationToken token)
    {
        // Leaves non-LinkedIn jobs and jobs whose full description already has 100 or more
        // characters as they are.
        if (!IsLinkedInJob(job) || (job.Data["full_description"]?.ToString().Length ?? 0) >= 100)
            return;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        while (timer.Elapsed < TimeSpan.FromSeconds(30))
        {
            CheckAutoApply(owner, token);
            // The capture is accepted only when the page reports this job's URL and a description
            // of at least 100 characters, so a page still loading another job is ignored.
            var captured = JsonNode.Parse(await tab.View.ExecuteScriptAsync(Script("capture-job")));
            if (captured?["url"]?.ToString() == job.Id && (captured["full_description"]?.ToString().Length ?? 0) >= 100)
            {
                foreach (var key in new[] { "title", "company", "full_description", "target_url", "application_url", "site", "location" })
                    if (captured[key] is { } value) job.Data[key] = value.DeepClone();
                return;
            }
            // The token also ends this wait early.
            await Task.Delay(350, token);
        }
        throw new InvalidOperationException("LinkedIn did not expose the selected role’s complete description. Check sign-in and this job in Review.");
    }
}
