/*
 * Runs three window automations: it reads question-and-answer text from a screenshot with Windows
 * OCR, checks the active browser tab for LinkedIn session state and captures the open job posting,
 * and starts auto-apply when a review entry is selected. The async handlers record the signed-in
 * user and a revision counter before awaiting, then compare them afterwards. Late results from an
 * older import, a different user or a changed tab are dropped this way. Shared flags such as busy,
 * checkingLinkedIn and contextImportRevision stop overlapping runs from acting.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace Evrovia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Runs OCR on a chosen image and hands the recognised lines to ImportContextText, unless the
    /// user, a newer import or the text boxes changed during the read.
    /// </summary>
    private async void ReadContextImage_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var dialog = new OpenFileDialog { Filter = "Screenshot|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff" };
        if (dialog.ShowDialog(this) != true) return;
        var signedInUser = cloud.UserId;
        // Each click bumps the revision, which makes any earlier run stale. With clicks giving 4
        // then 5, run 4 sees 5 when it finishes and returns without setting status or re-enabling
        // buttons; only run 5 does that.
        var importVersion = ++contextImportRevision;
        // These snapshots are compared after OCR, so text typed during the read is never
        // overwritten.
        var originalQuestion = ContextQuestionInput.Text;
        var originalAnswer = ContextAnswerInput.Text;
        ReadContextImageButton.IsEnabled = AddContextAnswerButton.IsEnabled = false;
        ContextQuickAddStatus.Text = "Reading screenshot…";
        try
        {
            // The size is checked before the file is opened; the limit is 20,000,000 bytes.
            if (new FileInfo(dialog.FileName).Length > 20_000_000)
                throw new InvalidOperationException("Choose an image smaller than 20 MB.");
            var engine = OcrEngine.TryCreateFromUserProfileLanguages() ?? throw new InvalidOperationException("Install a Windows OCR language pack, or paste the question and answer instead.");
            var file = await StorageFile.GetFileFromPathAsync(dialog.FileName);
            using var stream = await file.OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // OCR refuses images wider or taller than MaxImageDimension, so such images fail here
            // with a cropping hint.
            if (decoder.PixelWidth > OcrEngine.MaxImageDimension || decoder.PixelHeight > OcrEngine.MaxImageDimension)
                throw new InvalidOperationException("Crop this screenshot to the question and answer, then try again.");
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var result = await engine.RecognizeAsync(bitmap);
            if (signedInUser != cloud.UserId || importVersion != contextImportRevision) return;
            if (ContextQuestionInput.Text != originalQuestion || ContextAnswerInput.Text != originalAnswer)
            {
                ContextQuickAddStatus.Text = "The question or answer changed while reading. Your edits were kept; read the screenshot again to import it.";
                return;
            }
            ImportContextText(string.Join("\n", result.Lines.Select(line => line.Text)), "Screenshot text");
        }
        catch (Exception ex) { if (signedInUser == cloud.UserId && importVersion == contextImportRevision) ContextQuickAddStatus.Text = ex.Message; }
        finally { if (importVersion == contextImportRevision) ReadContextImageButton.IsEnabled = AddContextAnswerButton.IsEnabled = true; }
    }

    private async Task RefreshLinkedInSessionAsync()
    {
        if (checkingLinkedIn || !cloud.SignedIn) return;
        // Off LinkedIn, the panel is hidden and both the captured selection and any typed password
        // are cleared.
        if (activeTab is not { } tab || tab.View.Source is null || !IsLinkedIn(tab.View.Source))
        {
            LinkedInSessionPanel.Visibility = Visibility.Collapsed;
            linkedInSelection = null;
            LinkedInPasswordInput.Clear();
            return;
        }
        LinkedInSessionPanel.Visibility = Visibility.Visible;
        ApplicationsNav.Style = CompaniesNav.Style = (Style)FindResource("NavigationButton");
        LinkedInNav.Style = (Style)FindResource("SelectedNavigationButton");
        // While the page loads, only the panel and navigation styles change; the page check waits
        // for a later call.
        if (tab.Loading) return;
        var userId = cloud.UserId;
        var revision = tab.Revision;
        checkingLinkedIn = true;
        try
        {
            // The script reports three flags: a visible password field, a checkpoint path or
            // visible captcha or code input, and nav elements present only when signed in.
            var session = JsonNode.Parse(await tab.View.ExecuteScriptAsync("""
                (() => { const visible=e=>e.getClientRects().length>0; const password=[...document.querySelectorAll('input[type=password]')].some(visible); const challenge=/checkpoint|challenge/.test(location.pathname)||[...document.querySelectorAll('input,iframe')].some(e=>visible(e)&&/captcha|one-time-code|verification.?code/i.test([e.name,e.title,e.autocomplete,e.getAttribute('src')].join(' '))); const signedIn=!!document.querySelector('.global-nav__me,a[href*="/mynetwork/"],button[data-control-name="nav.settings"]'); return {password,challenge,signedIn}; })()
                """));
            // This is rechecked after every await, because a tab switch, user change or tab
            // revision change makes the script result stale.
            if (tab != activeTab || userId != cloud.UserId || revision != tab.Revision) return;
            linkedInSignedIn = session?["signedIn"]?.GetValue<bool>() == true;
            LinkedInLoginFields.Visibility = session?["password"]?.GetValue<bool>() == true ? Visibility.Visible : Visibility.Collapsed;
            // A challenge message wins, then the signed-out messages (which depend on a password
            // field), and otherwise the signed-in message.
            LinkedInSessionStatus.Text = session?["challenge"]?.GetValue<bool>() == true ? "Complete LinkedIn verification in this browser, then check the session." : !linkedInSignedIn ? session?["password"]?.GetValue<bool>() == true ? "Sign in once. LinkedIn’s session stays in this account’s browser." : "Open LinkedIn sign-in in the browser, or select a job to continue." : "LinkedIn signed in · persistent browser ready";
            var job = JsonNode.Parse(await tab.View.ExecuteScriptAsync(Script("capture-job")))!;
            // Only absolute /jobs/view/ URLs with a description of at least 100 characters are
            // taken. The same posting is skipped if already selected, so /jobs/search/ pages are
            // ignored.
            if (tab != activeTab || userId != cloud.UserId || revision != tab.Revision || !Uri.TryCreate(job["url"]?.ToString(), UriKind.Absolute, out var posting) || !posting.AbsolutePath.StartsWith("/jobs/view/", StringComparison.OrdinalIgnoreCase) || (job["full_description"]?.ToString().Length ?? 0) < 100 || linkedInSelection?.Id == posting.AbsoluteUri) return;
            job["id"] = posting.AbsoluteUri;
            // An existing job with the same URL id is reused; otherwise the captured JSON becomes
            // a new discovered job.
            linkedInSelection = allJobs.FirstOrDefault(j => j.Id == posting.AbsoluteUri) ?? new() { Data = job, IsDiscovered = true };
            tab.Job = linkedInSelection;
            JobTitle.Text = linkedInSelection.Title; JobCompany.Text = linkedInSelection.Company; JobDescription.Text = linkedInSelection.Data["full_description"]?.ToString() ?? ""; ScoreJobs([linkedInSelection]); MatchSummary.Text = linkedInSelection.MatchSummary;
            UpdateResumeFilename(linkedInSelection.Id);
            await LoadResumeCardAsync(linkedInSelection);
        }
        catch (Exception) { }
        finally { checkingLinkedIn = false; }
    }

    private async void Review_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reviews already applied are ignored, as are all selections while auto-apply is running
        // or the window is busy.
        if (ReviewList.SelectedItem is not ApplicationReview review || review.State == "applied" || autoApplyCancellation is not null || busy) return;
        // A review whose job is no longer in allJobs gets a minimal job built from its id, URL,
        // title and company.
        var job = allJobs.FirstOrDefault(j => j.Id == review.JobId) ?? new() { Data = new JsonObject { ["id"] = review.JobId, ["url"] = review.JobUrl, ["title"] = review.Title, ["company"] = review.Company } };
        await StartAutoApplyAsync([job], true);
    }
}
