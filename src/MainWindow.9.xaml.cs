using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
	private async Task LinkedInSearchAsync()
    {
        await RefreshLinkedInSelectionAsync();
        if (!linkedInSignedIn) throw new InvalidOperationException("Sign in to LinkedIn before searching.");
        var role = LinkedInRoleInput.Text.Trim();
        var location = LinkedInLocationInput.Text.Trim();
        if (role.Length == 0 || location.Length == 0) throw new InvalidOperationException("Enter a role and location.");
        await NavigateAsync("https://www.linkedin.com/jobs/search/?f_AL=true&f_TPR=r259200" +
            "&keywords=" + Uri.EscapeDataString(role) +
            "&location=" + Uri.EscapeDataString(location));
        var tab = activeTab; await WaitForTabAsync(tab);
        var found = new JobRow[0]; var timer = Stopwatch.StartNew();
        // Polls every 500 ms, so about 30 tries before giving up with no results.
        while (timer.Elapsed < TimeSpan.FromSeconds(15))
        {
            // Captured tab lets the poll fail fast if the user switches tabs or leaves the site
            // mid-search.
            if (activeTab != tab || tab.View.Source == null || !IsLinkedIn(tab.View.Source)) throw new InvalidOperationException("The LinkedIn search page changed.");
            // Returns at most 25 distinct job ids, rebuilt as canonical view URLs.
            var links = JsonNode.Parse(await tab.View.ExecuteScriptAsync(
                "[...new Set([...document.querySelectorAll('a[href*=\"/jobs/view/\"]')].map(link=>link.href.match(/\\/jobs\\/view\\/(\\d+)/)?.[1]).filter(Boolean))].slice(0,25).map(id=>'https://www.linkedin.com/jobs/view/'+id+'/')")) as JsonArray;
            // Links already in allJobs are dropped, so found holds only new rows and the status
            // count excludes known jobs. The loop stops at the first non-empty poll, even if more
            // results load later.
            if (links?.Count > 0) { found = links.Select(link => link.ToString()).Where(link => allJobs.All(job => job.Id != link)).Select(link => allJobs.FirstOrDefault(job => job.Id == link) ?? new JobRow { IsDiscovered = true, Data = new JsonObject { ["id"]=link, ["url"]=link, ["title"]="LinkedIn role", ["company"]="LinkedIn", ["state"]="new" } }).ToArray(); break; }
            await Task.Delay(500);
        }
        foreach (var job in found) if (!allJobs.Any(existing => existing.Id == job.Id)) allJobs.Add(job);
        ApplyFilters(null);
        LinkedInSessionStatus.Text = found.Length == 0 ? "No recent Easy Apply results matched this search." : $"Found {found.Length} LinkedIn jobs. Add the jobs you want to Auto Apply first.";
    }
}
