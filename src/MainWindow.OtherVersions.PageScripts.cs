/*
 * Drives application forms inside browser tabs by running scripts in the page or a frame and by
 * sending key events through the DevTools protocol. An AutoPage pins a tab, an optional frame and
 * the tab's revision at the time it was observed. CheckAutoPage and the polling loops throw once
 * that tab is no longer active, its revision has changed or it has been closed, so no action lands
 * on a different page. RunPagePromiseAsync starts a page promise, polls window markers tagged with
 * a per-run key until a result or an error appears, and then clears them.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace Evrovia.Windows;
public partial class MainWindow {
    private static string QuestionKey(AnswerRow row, string jobId) {
        var key = AutoApplyPolicy.QuestionKey(row.Label, row.Type, row.Options.Select(o => o.Label), jobId);
        // Answers marked for review get the job id and a review suffix added, so they never share
        // a key with the ordinary answer to the same question.
        return row.ReviewExistingAnswer ? $"{key}\u001F{jobId}\u001Freview" : key;
    }
    private static AnswerOption[] AutoQuestionOptions(JsonNode? field) {
        // Options with an empty value or label are dropped.
        var options = FieldOptions(field).Where(o => o.Value.Length > 0 && o.Label.Length > 0).ToArray();
        // Checkboxes without semantic options get only a binary Yes/No decision.
        return options.Length == 0 && field?["type"]?.ToString() == "checkbox"
            ? [new AnswerOption { Label = "Yes", Value = "Yes" }, new AnswerOption { Label = "No", Value = "No" }]
            : options;
    }
    /// <summary>
    /// Fills fields from answers given in the popup for this job, found by normalized label.
    /// Answered manual fields move to planned; the loop runs over a snapshot, so the arrays can be
    /// changed inside it.
    /// </summary>
    private void ApplyBatchAnswers(JobRow job, JsonObject plan) {
        if (!popupAnswers.TryGetValue(job.Id, out var answers)) return;
        var planned = plan["planned"]!.AsArray();
        var manual = plan["manual"]!.AsArray();
        foreach (var field in planned.Concat(manual).Where(f => f != null).ToArray()) {
            var label = field!["label"]?.ToString() ?? ""; var type = field["type"]?.ToString() ?? "text";
            if (!AutoApplyPolicy.Answerable(label, type) || !answers.TryGetValue(AutoApplyPolicy.Normalize(label), out var answer)) continue;
            field["value"] = answer; field["source"] = "human popup";
            if (manual.Contains(field)) { manual.Remove(field); planned.Add(field); }
        }
    }

    private async Task<AnswerOption[]> ReadActualChoiceOptionsAsync(AutoPage page, string id, string? owner, CancellationToken token)
    {
        var state = await RunActionAsync(page, id, "action", "inspect-options", owner, token);
        // Nothing is read unless the inspect step reports native-ready.
        if (state?["state"]?.ToString() != "native-ready") return Array.Empty<AnswerOption>();
        try
        {
            await PressChoiceKeyAsync(page, "ArrowDown", 40, owner, token);
            // Up to 8 reads, with waits of 40 ms three times and then 90 ms, about 570 ms at most.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                if (await RunActionAsync(page, id, "action", "read-options", owner, token) is JsonArray read && read.Count > 0)
                    return AutoQuestionOptions(new JsonObject { ["options"] = (JsonNode)read.DeepClone() });
                await Task.Delay(attempt < 3 ? 40 : 90, token);
            }
            return Array.Empty<AnswerOption>();
        }
        finally
        {
            // The list is closed in finally, even after a return, but only while the run is still
            // valid, so keys are never sent to a page that has changed.
            if (!token.IsCancellationRequested && page.Tab.Revision == page.Revision && ReferenceEquals(activeTab, page.Tab))
            {
                await PressChoiceKeyAsync(page, "Escape", 27, owner, token);
                await RunActionAsync(page, id, "action", "end-options", owner, token);
            }
        }
    }
    private async Task PressChoiceKeyAsync(AutoPage page, string key, int virtualKey, string owner, CancellationToken token) {
        CheckAutoPage(page, owner, token);
        var core = page.Tab.View.CoreWebView2;
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", P("keyDown"));
        // keyUp is sent in finally, so a keyDown is never left without its keyUp even when the
        // check throws.
        try { CheckAutoPage(page, owner, token); }
        finally { await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", P("keyUp")); }
        string P(string eventType) => JsonSerializer.Serialize(new { type = eventType, key, code = key, windowsVirtualKeyCode = virtualKey, nativeVirtualKeyCode = virtualKey });
    }
    private void CheckAutoPage(AutoPage page, string owner, CancellationToken token) {
        CheckAutoApply(owner, token);
        if (!ReferenceEquals(activeTab, page.Tab) || page.Tab.Revision != page.Revision || !BrowserTabItems.Contains(page.Tab))
            throw new InvalidOperationException("The application page changed. Retry this job from Review.");
    }
    /// <summary>
    /// The script runs in the page's frame when one was chosen, otherwise in the tab's main
    /// document.
    /// </summary>
    private static Task<string?> ExecutePageAsync(AutoPage page, string script) => page.Frame?.ExecuteScriptAsync(script) ?? page.Tab.View.ExecuteScriptAsync(script);
    private async Task<JsonNode?> RunPagePromiseAsync(AutoPage page, string expression, CancellationToken token, bool fill = false) {
        // A unique key, as a JSON string literal, replaces __RUN_KEY__ and tags this run's
        // markers, so a late promise from an earlier run cannot overwrite them.
        var key = Guid.NewGuid().ToString("N"); var quoted = JsonSerializer.Serialize(key);
        var name = fill ? "__evroviaFillResult" : "__evroviaAutoResult";
        expression = expression.Replace("__RUN_KEY__", quoted);
        await ExecutePageAsync(page, $"window.{name}={{key:{quoted}}}; window.__evroviaScanRun={quoted}; Promise.resolve({expression}).then(result=>{{if(window.{name}?.key==={quoted}) window.{name}.result=result;}},error=>{{if(window.{name}?.key==={quoted}) window.{name}.error=String(error);}});");
        var timer = Stopwatch.StartNew();
        try {
            // Fill runs may take up to 120 s and other runs up to 45 s, polled every 60 ms.
            while (timer.Elapsed < TimeSpan.FromSeconds(fill ? 120 : 45)) {
                token.ThrowIfCancellationRequested();
                if (page.Tab.Revision != page.Revision || !ReferenceEquals(activeTab, page.Tab)) throw new InvalidOperationException("The form changed while preparing it.");
                // The script returns null until this run's marker holds a result or an error.
                var state = JsonNode.Parse(await ExecutePageAsync(page, $"window.{name}?.key==={quoted} ? window.{name} : null"));
                if (state?["error"] is { } error) throw new InvalidOperationException(error.ToString());
                if (state?["result"] is { } result) return result;
                await Task.Delay(60, token);
            }
            throw new TimeoutException("The application form took too long to respond. Retry it from Review.");
        } finally {
            // Clear this run's markers so a stale result is never read later.
            try { await ExecutePageAsync(page, $"if(window.{name}?.key==={quoted}) window.{name}=null; if(window.__evroviaScanRun==={quoted}) window.__evroviaScanRun=null;"); }
            catch { }
        }
    }
    private async Task<JsonArray> ScanAutoPageAsync(AutoPage page, CancellationToken token) {
        // The checkbox setting is put on the page before the scan script is evaluated.
        var result = await RunPagePromiseAsync(page, "(() => { window.__evroviaAutomaticCheckboxes=" + (localWorkspace.AutoAcceptCheckboxes ? "true" : "false") + "; return " + Script("automation-scan") + "; })()", token);
        return result!.AsArray();
    }
    private async Task<AutoPage> ObserveApplicationAsync(ApplicationTab tab, CancellationToken token) {
        var revision = tab.Revision;
        // The main document wins whenever it reports any fields. Otherwise the frame with the
        // strictly highest count is used, so ties keep the earlier frame. Frames that fail are
        // skipped, except on cancellation.
        var best = new AutoPage(tab, null, revision, JsonNode.Parse(await tab.View.ExecuteScriptAsync(Script("automation-observe")))!.AsObject());
        var bestCount = best.Result["fieldCount"]?.GetValue<int>() ?? 0;
        if (bestCount != 0) return best;
        foreach (var frame in tab.Frames.ToArray()) {
            token.ThrowIfCancellationRequested();
            try {
                var result = JsonNode.Parse(await frame.ExecuteScriptAsync(Script("automation-observe")))!.AsObject();
                var count = result["fieldCount"]?.GetValue<int>() ?? 0;
                if (count > bestCount) { bestCount = count; best = new AutoPage(tab, frame, revision, result); }
            } catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
        return best;
    }
    private static async Task WaitForTabAsync(ApplicationTab tab, CancellationToken token) {
        // Waits 180 ms before the first check, then polls every 100 ms for up to 45 s.
        await Task.Delay(180, token);
        var timer = Stopwatch.StartNew();
        while (tab.Loading) {
            if (timer.Elapsed > TimeSpan.FromSeconds(45)) throw new TimeoutException("The application page did not finish loading.");
            await Task.Delay(100, token);
        }
    }
    private void AddToolHistory(ApplicationReview review, JsonObject action, bool succeeded) {
        review.ToolHistory.Add(new JsonObject { ["succeeded"] = succeeded, ["action"] = new JsonObject { ["kind"] = action["kind"]?.ToString(), ["target"] = action["target"]?.ToString() }, ["appliedAt"] = DateTime.UtcNow.ToString("O") });
        // Only the last 6 entries are kept: adding a seventh drops the oldest.
        if (review.ToolHistory.Count > 6) review.ToolHistory.RemoveAt(0);
        SaveLocalWorkspace();
    }
}
