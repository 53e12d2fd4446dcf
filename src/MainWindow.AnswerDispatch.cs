/*
 * Saves accepted, reusable auto-apply answers to a cloud endpoint in batches, and sends answer
 * operations to a page through the "automation-choice" script. Both paths serialize an anonymous
 * object into JSON and parse the JSON the call returns.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Evrovia.Windows;

public partial class MainWindow : Window {
    private async Task SaveReusableAnswersAsync(AutoApplyQuestion[] questions, string owner, CancellationToken token) {
        CheckAutoApply(owner, token);
        // Every question must have an accepted answer, including non-reusable ones, so one missing
        // answer throws before any batch is sent.
        if (questions.Any(q => q.Accepted() is null)) throw new InvalidOperationException("Answer every question using the available options.");
        // Reusable answers are sent in batches of 100, so 250 answers make three calls (100, 100,
        // 50). If a later batch fails, the earlier batches stay saved.
        // The body SaveAnswersAsync sends, with the answer keys Context reads back.
        foreach (var chunk in questions.Where(q => q.Reusable).Select(q => new { question = q.Answer.Label, answer = q.Accepted(), field_type = q.Answer.Type, options = q.Answer.Options.Select(o => new { label = o.Label, value = o.Value }).ToArray() }).Chunk(100)) {
            var saved = await cloud.CallAsync("v1/context/answers/save", new { answers = chunk, fields = Array.Empty<object>(), job_id = (string?)null }, cancellationToken: token);
            CheckAutoApply(owner, token);
            // A missing "saved" count casts to null and never equals the batch size, so it also
            // throws.
            if ((int?)saved["saved"] != chunk.Length) throw new InvalidOperationException("Some answers could not be saved. Try again.");
        }
    }

    private async Task<JsonNode> AutoPageAsync(AutoPage page, string owner, CancellationToken token, string id, string operation) {
        CheckAutoPage(page, owner, token);
        // The payload text replaces the script's "__PAYLOAD__" placeholder.
        var payload = JsonSerializer.Serialize(new { operation, answer = new { id } });
        return JsonNode.Parse(await ExecutePageAsync(page, Script("automation-choice").Replace("__PAYLOAD__", payload)))!;
    }

    /// <summary>
    /// Compares id and value as strings, so a missing value on both sides still counts as a match.
    /// </summary>
    private static bool SameAnswer(JsonNode? answer, JsonNode request) =>
        answer?["id"]?.ToString() == request["id"]?.ToString()
        && answer?["value"]?.ToString() == request["value"]?.ToString();

    /// <summary>
    /// Sends the whole answer node rather than only its id, and runs no CheckAutoPage step first.
    /// </summary>
    private static async Task<JsonNode> DispatchStepAsync(AutoPage page, JsonNode answer, string operation) {
        return JsonNode.Parse(await ExecutePageAsync(page,
            Script("automation-choice").Replace("__PAYLOAD__", JsonSerializer.Serialize(new { operation, answer }))))!;
    }
}
