using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Text.Json.Nodes;
using System.Windows;
using Google.Apis.Auth.OAuth2;
using UglyToad.PdfPig;
using W = System.Windows.Controls;
using System.Security.Cryptography;
using System.Linq;
using UglyToad.PdfPig.Content;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
namespace Evrovia.Windows;

/// <summary>User intents and panel updates that orchestrate the window's services.</summary>
public partial class MainWindow {
    // Selects the current LinkedIn posting shown in the active tab.
    async Task LinkedInSelectAsync() {
        if (checkingLinkedIn || !cloud.SignedIn) return;
        var tab = activeTab; var user = cloud.UserId;
        var current = tab?.View.Source;
        // Leaving LinkedIn clears the selection and the typed password.
        if (current is null || !IsLinkedIn(current)) { LinkedInSessionPanel.Visibility = Visibility.Collapsed; linkedInSelection = null; LinkedInPasswordInput.Clear(); return; }
        LinkedInSessionPanel.Visibility = Visibility.Visible;
        ApplicationsNav.Style = CompaniesNav.Style = (System.Windows.Style)FindResource("NavigationButton");
        LinkedInNav.Style = (System.Windows.Style)FindResource("SelectedNavigationButton");
        if (tab!.Loading) return;
        // The checkingLinkedIn flag stops overlapping checks and is always cleared in finally,
        // even when the script result fails to parse.
        var revision = tab.Revision; checkingLinkedIn = true;
        try {
            var state = JsonNode.Parse(await tab.View.ExecuteScriptAsync("(() => { const visible=e=>e.getClientRects().length>0; const password=[...document.querySelectorAll('input[type=password]')].some(visible); const challenge=/checkpoint|challenge/.test(location.pathname)||[...document.querySelectorAll('input,iframe')].some(e=>visible(e)&&/captcha|one-time-code|verification.?code/i.test([e.name,e.title,e.autocomplete,e.getAttribute('src')].join(' '))); const signedIn=!!document.querySelector('.global-nav__me,a[href*=\"/mynetwork/\"],button[data-control-name=nav.settings]'); return {password,challenge,signedIn}; })()"));
            // Each await can outlast a tab switch, an account change or a navigation, so a stale
            // result is dropped here rather than applied to the new state.
            if (activeTab != tab || user != cloud.UserId || revision != tab.Revision) return;
            linkedInSignedIn = state?["signedIn"]?.GetValue<bool>() == true;
            LinkedInLoginFields.Visibility = state?["password"]?.GetValue<bool>() == true ? Visibility.Visible : Visibility.Collapsed;
            // A verification challenge is reported before the signed-in state, even when both are
            // true.
            LinkedInSessionStatus.Text = state?["challenge"]?.GetValue<bool>() == true ? "Complete LinkedIn verification in this browser, then check the session." : linkedInSignedIn ? "LinkedIn signed in · persistent browser ready":  state?["password"]?.GetValue<bool>() == true ? "Sign in once. LinkedIn’s session stays in this account’s browser." : "Open LinkedIn sign-in in the browser, or select a job to continue.";
            var result = JsonNode.Parse(await tab.View.ExecuteScriptAsync(Script("capture-job")));
            // The same check runs again after the second script, which can also outlast a
            // navigation.
            if (activeTab != tab || user != cloud.UserId || revision != tab.Revision) return;
            // Only "/jobs/view/" URLs with a description of at least 100 characters are taken, so
            // other pages and short descriptions are skipped.
            if (!Uri.TryCreate(result?["url"]?.ToString(), UriKind.Absolute, out var posting) || !posting.AbsolutePath.StartsWith("/jobs/view/", StringComparison.OrdinalIgnoreCase) || (result?["full_description"]?.ToString().Length ?? 0) < 100) return;
            // Returning when the posting is already selected avoids rescoring and reloading the
            // résumé card on repeated checks.
            if (linkedInSelection?.Id == posting.AbsoluteUri) return;
            result!["id"] = posting.AbsoluteUri;
            // An existing row is reused by URL id so scores stay shared; otherwise a new
            // discovered row wraps the captured data.
            linkedInSelection = allJobs.FirstOrDefault(j => j.Id == posting.AbsoluteUri) ?? new JobRow { Data = result, IsDiscovered = true };
            tab.Job = linkedInSelection; JobTitle.Text = linkedInSelection.Title; JobCompany.Text = linkedInSelection.Company;
            JobDescription.Text = linkedInSelection.Data["full_description"]?.ToString() ?? "";
            ScoreJobs(new(linkedInSelection)); MatchSummary.Text = linkedInSelection.MatchSummary; UpdateResumeFilename(linkedInSelection.Id);
            await LoadResumeCardAsync(linkedInSelection, false);
        } catch (Exception) {
        } finally { checkingLinkedIn = false; }
    }
    async void ReadContextImageClick(object sender, RoutedEventArgs e) {
        if (busy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Screenshot|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff" };
        if (dialog.ShowDialog(this) != true) return;
        // Incrementing the revision supersedes earlier reads, so only the latest read updates the
        // status or re-enables the buttons.
        var user = cloud.UserId; var revision = ++contextImportRevision;
        // These snapshots let the import be skipped if the user edits either field while OCR runs.
        string question = ContextQuestionInput.Text, answer = ContextAnswerInput.Text;
        ReadContextImageButton.IsEnabled = AddContextAnswerButton.IsEnabled = false;
        ContextQuickAddStatus.Text = "Reading screenshot…";
        try {
            // The limit is 20,000,000 bytes.
            if (new FileInfo(dialog.FileName).Length > 20000000L) throw new InvalidOperationException("Choose an image smaller than 20 MB.");
            var engine = OcrEngine.TryCreateFromUserProfileLanguages() ?? throw new InvalidOperationException("Install a Windows OCR language pack, or paste the question and answer instead.");
            var file = await StorageFile.GetFileFromPathAsync(dialog.FileName);
            using var stream = await file.OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Size is checked from the decoder before the full bitmap is decoded.
            if (decoder.PixelWidth > OcrEngine.MaxImageDimension || decoder.PixelHeight > OcrEngine.MaxImageDimension) throw new InvalidOperationException("Crop this screenshot to the question and answer, then try again.");
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var recognized = await engine.RecognizeAsync(bitmap);
            if (user == cloud.UserId && revision == contextImportRevision) {
                if (ContextQuestionInput.Text == question && ContextAnswerInput.Text == answer) ImportContextText(string.Join("\n", recognized.Lines.Select(line => line.Text)), "Screenshot text");
                else ContextQuickAddStatus.Text = "The question or answer changed while reading. Your edits were kept; read the screenshot again to import it.";
            }
        } catch (Exception exception) {
            if (user == cloud.UserId && revision == contextImportRevision) ContextQuickAddStatus.Text = exception.Message;
        } finally {
            if (revision == contextImportRevision) ReadContextImageButton.IsEnabled = AddContextAnswerButton.IsEnabled = true;
        }
    }
    async void ReviewApplication(object? sender, RoutedEventArgs? e) {
        // Applied reviews are skipped, and a minimal row is built from the review when the job is
        // no longer listed.
        if (ReviewList.SelectedItem is not ApplicationReview review || review.State == "applied" || autoApplyCancellation is not null || busy) return; var job = allJobs.FirstOrDefault(j => j.Id == review.JobId) ?? new JobRow { Data = new JsonObject { ["id"] = review.JobId, ["url"] = review.JobUrl, ["title"] = review.Title, ["company"] = review.Company } };
        await StartAutoApplyAsync(new(job), true, false);
    }
}
