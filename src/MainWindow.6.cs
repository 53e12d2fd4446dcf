#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Evrovia.Windows {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : global::System.Windows.Window {
        
        private async void DeleteJob_Click(object sender, global::System.Windows.RoutedEventArgs e) {
            if (busy || IsAutoApplying || autoApplyStarting) return;
            JobRow? job = (sender as global::System.Windows.Controls.Button)?.Tag as JobRow ?? JobsGrid.SelectedItem as JobRow;
            if (job is null) return;
            if (global::System.Windows.MessageBox.Show(this, $"Remove {job.Company} — {job.Title} from your queue?", "Delete job", global::System.Windows.MessageBoxButton.YesNo, global::System.Windows.MessageBoxImage.Warning) != global::System.Windows.MessageBoxResult.Yes) return;
            StopAutoApply();
            // Discovered jobs exist only in the local workspace, so no cloud call is made.
            if (job.IsDiscovered) {
                allJobs.Remove(job);
                RemoveQueuedApplication(job);
                SaveLocalWorkspace();
                ApplyFilters();
                return;
            }
            await RunAsync("Deleting job…", async () => await cloud.CallAsync("v1/discovered-jobs/delete", new { jobId = job.Id }));
            // The queued copy is found by Id, not by reference.
            var queued = allJobs.FirstOrDefault(row => row.IsQueued && row.Id == job.Id);
            if (queued is not null) allJobs.Remove(queued);
            RemoveQueuedApplication(job);
            ApplyFilters();
            await RefreshCloudAsync();
        }
        
        private async global::System.Threading.Tasks.Task AttachResume() {
            var jobId = (JobsGrid.SelectedItem as JobRow)?.Id;
            var pageUrl = scannedUrl;
            var revision = navigationRevision;
            // Revision and URL are captured before filling and rechecked after every await, so a
            // résumé is never attached to a page other than the one scanned.
            void RequirePage() {
                if (navigationRevision != revision || browser?.Source?.AbsoluteUri != pageUrl) throw new InvalidOperationException("The page changed. Scan the new form again.");
            }
            await FillAsync();
            try {
                RequirePage();
                var document = await cloud.CallAsync("v1/application-documents", new { jobId });
                var bytes = Documents.VerifiedBytes(document);
                var filename = DocumentFilename(jobId ?? "", document);
                RequirePage();
                var result = JsonSerializer.Serialize(new { pageUrl, filename, hash = Convert.ToHexString(SHA256.HashData(bytes)), usedResumeNames = localWorkspace.PreviousResumeNames.ToArray(), bytes = Convert.ToBase64String(bytes) });
                var raw = await browser.ExecuteScriptAsync(Script("attach-resume").Replace("__DOCUMENT__", result));
                var action = JsonNode.Parse(raw);
                RequirePage();
                // Up to 16 retries at 250 ms, about four extra seconds, while the page reports a
                // pending replacement or upload acknowledgement.
                for (var attempt = 0; attempt < 16 && action?["reason"]?.ToString() is "replacement_pending" or "upload_acknowledgement_pending"; attempt++) {
                    await Task.Delay(250);
                    RequirePage();
                    raw = await browser.ExecuteScriptAsync(Script("attach-resume").Replace("__DOCUMENT__", result));
                    action = JsonNode.Parse(raw);
                }
                if (action?["reason"]?.ToString() == "existing_resume_needs_review") throw new InvalidOperationException("Check the existing résumé in the employer form. Evrovia did not upload a duplicate.");
                if (action?["attached"]?.GetValue<bool>() != true) {
                    FormStatus.Text = "Using local CLM to identify the résumé upload field…";
                    // With uploadCandidates set, the script returns the candidate fields instead
                    // of attaching anything.
                    var fieldReport = JsonSerializer.Serialize(new { pageUrl, uploadCandidates = true });
                    var fields = JsonNode.Parse(await browser.ExecuteScriptAsync(Script("attach-resume").Replace("__DOCUMENT__", fieldReport)))?["fields"] as JsonArray;
                    var chosenId = await ResumeUploadModel.ChooseAsync(fields);
                    RequirePage();
                    var chosen = fields?.FirstOrDefault(field => field?["fieldId"]?.ToString() == chosenId);
                    // If the model names an id that is not in the list, nothing is attached and
                    // the error below is raised.
                    if (chosenId is not null && chosen is not null) {
                        result = JsonSerializer.Serialize(new { pageUrl, filename, bytes = Convert.ToBase64String(bytes), fieldId = chosenId, label = chosen["label"]?.ToString() });
                        action = JsonNode.Parse(await browser.ExecuteScriptAsync(Script("attach-resume").Replace("__DOCUMENT__", result)));
                        RequirePage();
                    }
                }
                if (action?["attached"]?.GetValue<bool>() != true) {
                    throw new InvalidOperationException("Could not identify a unique résumé upload field. Select the résumé attachment on the page, or use Download PDF and attach it manually.");
                }
                FormStatus.Text += " Résumé attached. Review before applying.";
                StatusText.Text = FormStatus.Text;
            } catch (Exception ex) {
                FormStatus.Text += " Résumé was not attached.";
                throw new InvalidOperationException("Fields were filled, but résumé attachment needs attention. " + ex.Message, ex);
            }
        }
        
        private async global::System.Threading.Tasks.Task<int> FillAsync() {
            await FlushAnswerEditsAsync();
            if (string.IsNullOrEmpty(scannedUrl) || browser?.Source?.AbsoluteUri != scannedUrl) throw new InvalidOperationException("Review this page's form before filling it.");
            // Only answerable rows are saved for reuse, but every included row with a value is
            // filled.
            var saved = Plan.Where(row => row.Include && !string.IsNullOrWhiteSpace(row.Value) && AutoApplyPolicy.Answerable(row.Label, row.Type)).ToArray();
            if (saved.Length > 0) await SaveAnswersAsync(saved);
            if (browser?.Source?.AbsoluteUri != scannedUrl) throw new InvalidOperationException("The page changed while saving. Scan the current form again.");
            var answers = JsonSerializer.Serialize(Plan.Where(x => x.Include && !string.IsNullOrWhiteSpace(x.Value)).Select(x => new { id = x.Id, value = x.Value, type = x.Type }));
            long targetRevision = navigationRevision;
            // Serializing the GUID turns it into a quoted JavaScript string literal, ready to
            // splice into the scripts.
            string runKey = JsonSerializer.Serialize(Guid.NewGuid().ToString("N"));
            string script = Script("fill").Replace("__RUN_KEY__", runKey).Replace("__ANSWERS__", answers);
            // ExecuteScriptAsync does not wait for the fill promise, so its outcome is parked on
            // window under this run's key and polled below. A result from an earlier or abandoned
            // run carries a different key and is never read.
            await browser.ExecuteScriptAsync("window.__evroviaFillResult = {key:" + runKey + "}; Promise.resolve(" + script + ").then(result => { if(window.__evroviaFillResult?.key === " + runKey + ") window.__evroviaFillResult.result = result; }, error => { if(window.__evroviaFillResult?.key === " + runKey + ") window.__evroviaFillResult.error = String(error); });");
            JsonNode? result = null;
            // Two minutes of 50 ms polls is roughly 2,400 checks before giving up.
            var deadline = DateTime.UtcNow.AddSeconds(120);
            while (result is null) {
                // A navigation or URL change ends the wait at once, because the result would
                // belong to a form that is gone.
                if (targetRevision != navigationRevision || browser.Source?.AbsoluteUri != scannedUrl) throw new InvalidOperationException("The page changed. Scan the new form again.");
                var body = await browser.ExecuteScriptAsync("window.__evroviaFillResult?.key === " + runKey + " ? window.__evroviaFillResult : null");
                var pending = JsonNode.Parse(body);
                if (pending?["error"] is not null) throw new InvalidOperationException("Form filling failed. Scan again and retry.");
                result = pending?["result"];
                if (result is null) {
                    if (DateTime.UtcNow > deadline) {
                        // Clearing the slot makes a late completion of this run fail the key
                        // check, so it stores nothing.
                        await browser.ExecuteScriptAsync("if(window.__evroviaFillResult?.key === " + runKey + ") window.__evroviaFillResult = null;");
                        throw new InvalidOperationException("Form filling timed out. Review the page and scan again.");
                    }
                    await Task.Delay(50);
                }
            }
            // A result without "filled" throws here.
            int filled = result["filled"].GetValue<int>();
            var skippedArray = result["skipped"];
            var skipped = skippedArray is null ? null : skippedArray.AsArray().Select(x => x?.ToString()).ToHashSet();
            var skippedIds = skipped ?? new HashSet<string?>();
            int newlySkipped = skippedIds.Count;
            // Skipped rows are cleared and excluded so a later fill does not try them again.
            foreach (var row in Plan.Where(row => skippedIds.Contains(row.Id))) {
                row.Value = "";
                row.Include = false;
            }
            string missed = newlySkipped > 0 ? $" {newlySkipped} answers could not be selected; review those fields." : " Review the form before continuing.";
            FormStatus.Text = $"Filled {filled} answers." + missed;
            StatusText.Text = FormStatus.Text;
            if (filled > 0) RecordTourEvent("filled", (JobsGrid.SelectedItem as JobRow)?.Id);
            return filled;
        }
    }
}
