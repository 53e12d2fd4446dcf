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
    }
}
