/*
 * Fills a page's questions in two stages: a page script fills what it can, then each question it
 * hands back as a native choice is retried through DevTools keyboard or mouse input. Every await
 * is followed by CheckAutoPage with the same page, owner and token, so an abandoned or cancelled
 * page stops the work between steps. The remaining set and the filled count start from the
 * script's first report and are updated only when a later step confirms an answer.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using UglyToad.PdfPig;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
    private async Task<JsonNode> AutoAnswerQuestionsAsync(AutoPage page, JsonArray answers, CancellationToken token, string owner)
    {
        // The answers array is written into the script as JSON text in place of the __ANSWERS__
        // marker.
        var result = await RunPagePromiseAsync(page, Script("automation-fill").Replace("__ANSWERS__", answers.ToJsonString(), StringComparison.Ordinal), token, true);
        CheckAutoPage(page, owner, token);
        var nativeChoices = result["nativeChoices"] as JsonArray;
        // Without a nativeChoices array, the script's result is returned unchanged.
        if (nativeChoices is null) return result;

        var skipped = result["skipped"] as JsonArray ?? [];
        var remaining = skipped.Select(value => value!.ToString()).ToHashSet();
        var filled = result["filled"]?.GetValue<int>() ?? 0;
        // Requests are grouped by id, and only the first of each group is handled, so each answer
        // is driven at most once.
        foreach (var request in nativeChoices.Where(request => request is not null).GroupBy(request => request!["id"]!.ToString()).Select(group => group.First()))
        {
            var answer = answers.SingleOrDefault(candidate => candidate?["id"]?.ToString() == request!["id"]?.ToString());
            if (answer is null) continue;
            // Each native-choice step sends the whole answer, since select and verify need its value.
            Task<JsonNode> RunChoiceStepAsync(AutoPage p, string mode) => DispatchStepAsync(p, answer, mode);

            // Inside a frame, or when the script did not ask for select, the answer starts with
            // the open path.
            var operation = page.Frame is not null || request!["operation"]?.ToString() != "select" ? "open" : "select";
            var tried = new HashSet<string>();
            // HashSet.Add fails on a repeat, so each operation runs at most once per answer and
            // the loop makes at most two passes.
            while (tried.Add(operation))
            {
                CheckAutoPage(page, owner, token);
                if (page.Frame is not null && operation == "select") break;
                var state = await RunChoiceStepAsync(page, operation == "open" ? "inspect-options" : operation);
                CheckAutoPage(page, owner, token);
                // Any state other than native-ready falls back to open; if open was already tried,
                // the while condition ends the loop.
                if (state?["state"]?.ToString() != "native-ready")
                {
                    operation = "open";
                    continue;
                }

                var coreWebView = page.Tab.View.CoreWebView2;
                if (operation == "open")
                {
                    await PressChoiceKeyAsync(page, "ArrowDown", 40, owner, token);
                }
                else
                {
                    var x = state!["x"]!.GetValue<double>();
                    var y = state["y"]!.GetValue<double>();
                    await coreWebView.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type = "mousePressed", x, y, button = "left", clickCount = 1 }));
                    // A failed check between press and release is held back so that mouseReleased
                    // is still sent, then rethrown at 75 with its original stack.
                    Exception? primaryFailure = null;
                    try
                    {
                        CheckAutoPage(page, owner, token);
                    }
                    catch (Exception failure)
                    {
                        primaryFailure = failure;
                    }

                    await coreWebView.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type = "mouseReleased", x, y, button = "left", clickCount = 1 }));
                    if (primaryFailure is not null) ExceptionDispatchInfo.Capture(primaryFailure).Throw();
                    await RunChoiceStepAsync(page, "blur");
                    await Task.Delay(180, token);
                    CheckAutoPage(page, owner, token);
                    var observed = await RunChoiceStepAsync(page, "verify");
                    CheckAutoPage(page, owner, token);
                    if (observed?["state"]?.ToString() == "committed")
                    {
                        // Removing from remaining before counting keeps an id from being counted
                        // twice.
                        if (remaining.Remove(answer["id"]!.ToString())) filled++;
                        break;
                    }
                }
                await Task.Delay(100, token);
                CheckAutoPage(page, owner, token);
                // The fill script is run again with only this answer, so its filled value is 0 or
                // 1 for this question.
                result = await RunPagePromiseAsync(page, Script("automation-fill").Replace("__ANSWERS__", new JsonArray([answer.DeepClone()]).ToJsonString(), StringComparison.Ordinal), token, true);
                CheckAutoPage(page, owner, token);
                if (operation == "open")
                {
                    await RunChoiceStepAsync(page, "end-options");
                }
                if (result["filled"]?.GetValue<int>() == 1) { if (remaining.Remove(answer["id"]!.ToString())) filled++; break; }
                else
                {
                    // The next pass follows the new result's first native choice, or open if it
                    // has none.
                    operation = ((result["nativeChoices"] as JsonArray)?.FirstOrDefault()?["operation"]?.ToString() == "select") ? "select" : "open";
                }
            }
        }
        // A fresh object is returned, so any fields of the first script result other than filled
        // and skipped are dropped.
        return new JsonObject { ["filled"] = filled, ["skipped"] = new JsonArray(remaining.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray()) };
    }
}
