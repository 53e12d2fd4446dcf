/*
 * Fills approved answers into a scanned employer form and then attaches the résumé for the
 * selected job. FillResumeUploadAsync runs FillAsync first, then fetches and verifies the stored
 * document and asks a page script to attach it, re-running the script while the page reports a
 * pending state. If nothing is attached, the script is asked only for candidate upload fields, a
 * local model picks one, and the script runs again with that choice. Between awaited steps the
 * code rechecks the page against the user, navigation revision and URL captured at the start.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
	/// <summary>
	/// The click handler is async void, so RunAsync, which gets the status text and the work to
	/// run, is what handles the outcome of the fill.
	/// </summary>
	private async void Fill_Click(object sender, RoutedEventArgs e) => await RunAsync("Filling approved fields…", FillResumeUploadAsync);

	private async Task FillResumeUploadAsync()
	{
		var page = scannedPage ?? throw new InvalidOperationException("Scan the application before filling it.");
		var topUrl = scannedUrl;
		var owner = cloud.UserId;
		var pageUrl = page.Snapshot["url"]!.ToString();
		// These captured values let each later CheckReviewedPageAsync call notice a navigation, a
		// new scan or a change of user while awaits are pending.
		var revision = navigationRevision;
		// The résumé is the one the résumé buttons act on.
		var jobId = (await SelectedOrLinkedInJobAsync()).Id;
		// FillAsync runs outside the try, so its failures surface without the "Fields were filled"
		// wrapper used below.
		await FillAsync();
		const int attempts = 16;
		try
		{
			await CheckReviewedPageAsync(page, owner, revision, topUrl);
			var storedDocument = await cloud.CallAsync("v1/application-documents", new { job_id = jobId, preview = false });
			var document = Documents.VerifiedBytes(storedDocument);
			var filename = DocumentFilename(jobId ?? "", storedDocument);
			await CheckReviewedPageAsync(page, owner, revision, topUrl);
			// The script receives these values as JSON substituted for the __DOCUMENT__
			// placeholder, with the filename, hash, previous résumé names and base64 content.
			var sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(document));
			var previousResumes = localWorkspace.PreviousResumeNames.ToArray();
			var arguments = JsonSerializer.Serialize(new { snapshot = pageUrl, filename, sha256, previousResumes, content = Convert.ToBase64String(document) });
			var result = JsonNode.Parse(await ExecutePageAsync(page, Script("attach-resume").Replace("__DOCUMENT__", arguments)));
			await CheckReviewedPageAsync(page, owner, revision, topUrl);
			// Up to 16 re-runs 250 ms apart, about 4 seconds in all, continuing only while the
			// reason is one of the two pending values.
			for (var attempt = 0; attempt < attempts && result?["reason"]?.ToString() is "replacement_pending" or "upload_acknowledgement_pending"; attempt++)
			{
				await Task.Delay(250);
				await CheckReviewedPageAsync(page, owner, revision, topUrl);
				result = JsonNode.Parse(await ExecutePageAsync(page, Script("attach-resume").Replace("__DOCUMENT__", arguments)));
			}
			if (result?["reason"]?.ToString() == "existing_resume_needs_review")
				throw new InvalidOperationException("Check the existing résumé in the employer form. Evrovia did not upload a duplicate.");
			// Any result not explicitly attached, including a null parse, falls back to asking the
			// local model.
			if (result?["attached"]?.GetValue<bool>() != true)
			{
				FormStatus.Text = "Using local CLM to identify the résumé upload field…";
				// With offerOnly set and no content, the script returns candidate fields rather
				// than attaching.
				var offer = JsonNode.Parse(await ExecutePageAsync(page, Script("attach-resume").Replace("__DOCUMENT__", JsonSerializer.Serialize(new { snapshot = pageUrl, offerOnly = true }))));
				var fields = offer?["fields"] as JsonArray;
				var chosenId = await ResumeUploadModel.ChooseAsync(fields, null);
				await CheckReviewedPageAsync(page, owner, revision, topUrl);
				var chosenField = fields?.FirstOrDefault(field => field?["id"]?.ToString() == chosenId);
				// The model's id is used only if it matches a field from the offered list.
				if (chosenId != null && chosenField != null)
				{
					var choice = JsonSerializer.Serialize(new { snapshot = pageUrl, filename, content = Convert.ToBase64String(document), chosenId, label = chosenField["label"]?.ToString() });
					result = JsonNode.Parse(await ExecutePageAsync(page, Script("attach-resume").Replace("__DOCUMENT__", choice)));
					await CheckReviewedPageAsync(page, owner, revision, topUrl);
				}
			}
			if (result?["attached"]?.GetValue<bool>() != true)
				throw new InvalidOperationException("Could not identify a unique résumé upload field. Select the résumé attachment on the page, or use Download PDF and attach it manually.");
			FormStatus.Text += " Résumé attached. Review before applying.";
			StatusText.Text = FormStatus.Text;
		}
		catch (Exception error)
		{
			// Every error in the try, page-check failures included, is rethrown with the original
			// as the inner exception.
			FormStatus.Text += " Résumé was not attached.";
			throw new InvalidOperationException("Fields were filled, but résumé attachment needs attention. " + error.Message, error);
		}
	}

	private async Task<int> FillAsync()
	{
		// Pending answer edits are flushed first so Plan holds current values.
		await FlushAnswerEditsAsync();
		var page = scannedPage ?? throw new InvalidOperationException("Review this page's form before filling it.");
		var topUrl = scannedUrl;
		var owner = cloud.UserId;
		var revision = navigationRevision;
		await CheckReviewedPageAsync(page, owner, revision, topUrl);
		// Only approved rows with a value are filled; the answerable ones are saved to Context first.
		var approved = Plan.Where(row => row.Include && !string.IsNullOrWhiteSpace(row.Value)).ToArray();
		var saved = approved.Where(row => AutoApplyPolicy.Answerable(row.Label, row.Type)).ToArray();
		if (saved.Length > 0)
		{
			await SaveAnswersAsync(saved);
			await CheckReviewedPageAsync(page, owner, revision, topUrl);
		}
		var answers = JsonSerializer.SerializeToNode(approved.Select(row => new { id = row.Id, value = row.Value, type = row.Type, options = row.Options.Select(option => new { label = option.Label, value = option.Value }) }))!.AsArray();
		var result = await FillAutoPageAsync(page, answers, owner, CancellationToken.None);
		await CheckReviewedPageAsync(page, owner, revision, topUrl);
		// A missing "skipped" array is treated as no skipped answers.
		var filled = result["filled"]!.GetValue<int>();
		var skippedIds = result["skipped"]?.AsArray().Select(x => x?.ToString()).ToHashSet() ?? new HashSet<string?>();
		var unconfirmed = skippedIds.Count;
		// Answers the form could not confirm are unchecked, and rows with options are marked for
		// review of the existing answer.
		foreach (var row in Plan.Where(answer => skippedIds.Contains(answer.Id)))
		{
			row.Include = false;
			row.ReviewExistingAnswer = row.HasOptions;
		}
		var detail = unconfirmed > 0 ? $" {unconfirmed} answers could not be confirmed by the form. Review them on the employer page or scan again." : " Review the form before continuing.";
		FormStatus.Text = $"Filled {filled} answers." + detail;
		StatusText.Text = FormStatus.Text;
		// The tour event is recorded only when at least one answer was filled.
		if (filled > 0)
			RecordTourEvent("filled", (JobsGrid.SelectedItem as JobRow)?.Id);
		return filled;
	}
}
