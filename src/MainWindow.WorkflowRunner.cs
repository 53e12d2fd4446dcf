using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evrovia.Windows;

public partial class MainWindow
{
    private async Task<JsonNode> RunAutomationFillAsync(AutoPage page, JsonArray answers, string owner, CancellationToken token)
    {
        var result = await RunPagePromiseAsync(page, Script("automation-fill").Replace("__ANSWERS__", answers.ToJsonString()), token, true);
        CheckAutoPage(page, owner, token);
        if (result["nativeChoices"] is not JsonArray nativeChoices)
            return result;
        var skipped = result["skipped"] as JsonArray ?? new JsonArray();
        var skippedIds = skipped.Select(value => value.ToString()).ToHashSet();
        var filled = result["filled"]?.GetValue<int>() ?? 0;
        // Duplicate ids are handled once, using the first request.
        var requests = nativeChoices.Where(request => request is not null)
            .GroupBy(request => request["id"].ToString())
            .Select(group => group.First());
        foreach (var request in requests)
        {
            var answer = answers.SingleOrDefault(value => value is not null && KeywordMatches(
                value["keywords"]?.AsArray() ?? new JsonArray(), request["pairHay"]?.ToString() ?? "",
                value["field"]?.ToString() is "operator" or "operatorEmployee" || (request["hay"]?.ToString()?.Contains("currently employee") ?? false)));
            if (answer is null)
                continue;
            Task<JsonNode> nativeCall(string mode) => RunAutomationNativeCallAsync(page, request, answer, mode);
            // Inside a frame the click path is never used, so only "open" is tried there.
            var operation = page.Frame is null && request["operation"]?.ToString() == "select" ? "select" : "open";
            var tried = new HashSet<string>();
            // Each operation is tried at most once, so one answer gets at most an "open" pass and
            // a "select" pass before the loop gives up.
            while (tried.Add(operation))
            {
                CheckAutoPage(page, owner, token);
                if (page.Frame is not null && operation == "select")
                    break;
                var native = await nativeCall(operation == "open" ? "inspect-options" : operation);
                CheckAutoPage(page, owner, token);
                // When the control is not ready, fall back to "open"; if "open" was already tried,
                // the loop ends.
                if (native?["state"]?.ToString() != "native-ready")
                {
                    operation = "open";
                    continue;
                }
                var tab = page.Tab.View.CoreWebView2;
                if (operation == "open")
                {
                    await PressChoiceKeyAsync(page, "ArrowDown", 40, owner, token);
                }
                else
                {
                    var x = native["x"].GetValue<double>();
                    var y = native["y"].GetValue<double>();
                    await tab.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                        JsonSerializer.Serialize(new { type = "mousePressed", x, y, button = "left", clickCount = 1 }));
                    // The release sits in a finally block so the mouse is never left pressed when
                    // the page check throws after the press.
                    try
                    {
                        CheckAutoPage(page, owner, token);
                    }
                    finally
                    {
                        await tab.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                            JsonSerializer.Serialize(new { type = "mouseReleased", x, y, button = "left", clickCount = 1 }));
                    }
                    // Blur, then wait 180 ms, so the page can commit the chosen value before
                    // "verify" reads it back.
                    await nativeCall("blur");
                    await Task.Delay(180, token);
                    CheckAutoPage(page, owner, token);
                    var committed = await nativeCall("verify");
                    CheckAutoPage(page, owner, token);
                    if (committed?["state"]?.ToString() == "committed")
                    {
                        // Remove is true only while the id is still listed as skipped, so one
                        // answer never raises the count twice.
                        if (skippedIds.Remove(answer["id"].ToString()))
                            filled += 1;
                        break;
                    }
                }
                await Task.Delay(100, token);
                CheckAutoPage(page, owner, token);
                // Fill again with only this answer, after the key press has opened the options.
                var answered = await RunPagePromiseAsync(page, Script("automation-fill").Replace("__ANSWERS__", new JsonArray(answer.DeepClone()).ToJsonString()), token, true);
                CheckAutoPage(page, owner, token);
                // Close the options that "inspect-options" opened, whether or not the fill took.
                if (operation == "open")
                    await nativeCall("end-options");
                if (answered["filled"]?.GetValue<int>() == 1)
                {
                    if (skippedIds.Remove(answer["id"].ToString()))
                        filled += 1;
                    break;
                }
                // The retry decides the next operation; an operation already tried ends the loop.
                operation = (answered["nativeChoices"] as JsonArray)?.FirstOrDefault()?["operation"]?.ToString() == "select" ? "select" : "open";
            }
        }
        // Only the count and the still-skipped ids are returned.
        return new JsonObject
        {
            ["filled"] = filled,
            ["skipped"] = new JsonArray(skippedIds.Select(id => (JsonNode)JsonValue.Create(id)).ToArray())
        };
    }

    private async Task LoadCompanies()
    {
        var query = CompanySearch.Text.Trim();
        var collection = companyScope == "saved" ? "" : companyScope;
        // This connection belongs to the account that initiated it; a later
        // profile switch must not cache or display those rows under another user.
        var originUserId = cloud.UserId;
        // A newer load bumps this counter; every older load then drops its results.
        var revision = ++companyLoadRevision;
        var fetched = new List<CompanyRow>();
        var indexUnavailable = false;
        // Up to 10 pages of 100 rows when browsing, 2 pages when searching.
        for (var offset = 0; offset < (query.Length == 0 ? 1000 : 200); offset += 100)
        {
            try
            {
                var separator = PublicCompaniesUrl.Contains('?') ? "&" : "?";
                var search = query.Length == 0 ? "" : "&q=" + Uri.EscapeDataString(query);
                var filter = collection.Length == 0 ? "" : $"&collections={Uri.EscapeDataString(collection)}";
                using var response = await publicJobs.GetAsync(
                    $"{PublicCompaniesUrl}{separator}limit=100&offset={offset}{search}{filter}");
                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync();
                var rows = JsonNode.Parse(bytes)?["data"]?.AsArray() ?? new JsonArray();
                // Stop on an empty page, or once this load is superseded or the user has changed.
                if (rows.Count == 0 || revision != companyLoadRevision || originUserId != cloud.UserId)
                    break;
                foreach (var row in rows)
                {
                    if (row is null)
                        continue;
                    var slug = row["slug"]?.ToString() ?? "";
                    // A known career page URL takes precedence over the index URL.
                    CareerPages.TryGetValue(slug, out var page);
                    fetched.Add(new CompanyRow
                    {
                        Name = row["name"]?.ToString() ?? "",
                        Slug = slug,
                        JobCount = int.TryParse(row["job_count"]?.ToString(), out var count) ? count : 0,
                        CareersUrl = page?.Url ?? row["careers_url"]?.ToString() ?? "",
                        Tagline = row["tagline"]?.ToString() ?? ""
                    });
                }
                // A short page is the last one.
                if (rows.Count < 100)
                    break;
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
            {
                indexUnavailable = true;
                break;
            }
        }
        if (originUserId != cloud.UserId || revision != companyLoadRevision)
            return;
        // Local career pages are added only for slugs the index did not return, ignoring case;
        // JobCount -1 marks a row with no live count.
        var seen = fetched.Select(company => company.Slug).ToHashSet(StringComparer.OrdinalIgnoreCase);
        fetched.AddRange(
            CareerPages.Values
                .Where(page => !seen.Contains(page.Slug) && (((collection is "" or "all") && page.IsWork) || (collection == "us" && page.Us) || (collection == "non-us" && !page.Us)))
                .Select(page => new CompanyRow
                {
                    Name = page.Name, Slug = page.Slug, CareersUrl = page.Url, JobCount = -1, Tagline = string.Join(" · ", page.Roles)
                }));
        allCompanies.Clear();
        allCompanies.AddRange(fetched);
        FilterCompanies();
        StatusText.Text = indexUnavailable
            ? "Showing available career pages. Live company counts are unavailable."
            : "";
    }
}
