/*
 * Decides whether a career-site posting has closed by fetching the page and treating HTTP 404 or
 * 410, or closed-posting wording in a successful page, as closed. Fetches run at most four at a
 * time, results are cached per URL for five minutes, and network failures or timeouts count as
 * open.
 */
using System.Net.Http;
using System.Net;
using System.Text.RegularExpressions;

namespace Evrovia.Windows;

internal sealed class JobAvailability : IDisposable
{
    private static readonly Regex ClosedText = new(
        @"(?:this\s+(?:job|position|vacancy|requisition)(?:\s+posting)?\s+(?:is|has\s+been|was)\s+(?:closed|expired|filled|removed)|(?:job|position|posting)\s+(?:is\s+)?no\s+longer\s+available|no\s+longer\s+accepting\s+applications)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Tags are replaced with spaces and entities decoded before the wording is searched; non-2xx
    /// statuses other than 404 and 410 count as open.
    /// </summary>
    internal static bool ConfirmedClosed(HttpStatusCode status, string html) =>
        status is HttpStatusCode.NotFound or HttpStatusCode.Gone ||
        ((int)status is >= 200 and < 300 && ClosedText.IsMatch(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " "))));

    /// <summary>
    /// A timeout surfaces as OperationCanceledException with the caller's token not cancelled,
    /// which the filter below turns into open.
    /// </summary>
    private readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(8) };
    private readonly SemaphoreSlim throttle = new(4);
    /// <summary>
    /// Keys ignore case; each entry keeps its check time for the five-minute expiry.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset Checked, bool Closed)> cache =
        new(StringComparer.OrdinalIgnoreCase);

    internal async Task<bool> IsClosedAsync(string url, CancellationToken token = default)
    {
        // Non-career URLs are never fetched and always report open.
        if (!KeywordMatcher.DirectCareerUrl(url)) return false;
        // Locked because concurrent calls share the dictionary.
        lock (cache) if (cache.TryGetValue(url, out var hit) &&
            DateTimeOffset.UtcNow - hit.Checked < TimeSpan.FromMinutes(5)) return hit.Closed;
        await throttle.WaitAsync(token);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("Mozilla/5.0 Evrovia/1.2.8");
            using var response = await client.SendAsync(request, token);
            var status = response.StatusCode;
            var html = await response.Content.ReadAsStringAsync(token);
            var closed = ConfirmedClosed(status, html);
            lock (cache) cache[url] = (DateTimeOffset.UtcNow, closed);
            return closed;
        }
        catch (HttpRequestException) { return false; }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
        finally { throttle.Release(); }
    }

    public void Dispose() => client.Dispose();
}
