/*
 * Loads the company list from a paged public index, merges in locally known career pages, and
 * filters the result by search text and the chosen scope. LoadCompanies fills allCompanies, and
 * FilterCompanies copies the matching rows into Companies, marking each one as saved or not. The
 * scope buttons, the Enter key and the refresh button all reload through RunAsync, while typing
 * only refilters. The save button toggles a company in the workspace and refilters, and
 * double-clicking a company starts a job search aimed at it.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Evrovia.Windows;

public partial class MainWindow
{
    private async Task LoadCompanies()
    {
        var query = CompanySearch.Text.Trim();
        // The saved scope sends no collection to the index; FilterCompanies narrows the rows to
        // saved companies afterwards.
        var collection = companyScope == "saved" ? "" : companyScope;
        // This connection belongs to the account that initiated it; a later
        // profile switch must not cache or display those rows under another user.
        var originUserId = cloud.UserId;
        // Each load takes a new revision number, so a load that a newer one has overtaken stops
        // fetching and throws away its rows.
        var revision = ++companyLoadRevision;
        var fetched = new List<CompanyRow>();
        var indexUnavailable = false;
        // Pages hold 100 rows each. With no search text the loop fetches up to 10 pages (offsets 0
        // to 900); with search text it fetches only 2 (offsets 0 and 100).
        for (var offset = 0; offset < (query.Length == 0 ? 1000 : 200); offset += 100)
        {
            try
            {
                // The query string is appended with & if the configured URL already has one,
                // otherwise with ?.
                var separator = PublicCompaniesUrl.Contains('?') ? "&" : "?";
                var search = query.Length == 0 ? "" : "&q=" + Uri.EscapeDataString(query);
                var filter = collection.Length == 0 ? "" : $"&collections={Uri.EscapeDataString(collection)}";
                using var response = await publicJobsHttp.GetAsync(
                    $"{PublicCompaniesUrl}{separator}limit=100&offset={offset}{search}{filter}");
                response.EnsureSuccessStatusCode();
                // A body with no data array counts as an empty page, which ends the loop below.
                var rows = JsonNode.Parse(await response.Content.ReadAsByteArrayAsync())?["data"]?.AsArray() ?? new JsonArray();
                if (rows.Count == 0 || revision != companyLoadRevision || originUserId != cloud.UserId)
                    break;
                foreach (var row in rows)
                {
                    if (row is null)
                        continue;
                    var slug = row["slug"]?.ToString() ?? "";
                    // A local career page's URL takes precedence over the index's careers_url for
                    // the same slug.
                    CareerPages.TryGetValue(slug, out var careerPage);
                    fetched.Add(new CompanyRow
                    {
                        Name = row["name"]?.ToString() ?? "",
                        Slug = slug,
                        JobCount = int.TryParse(row["job_count"]?.ToString(), out var count) ? count : 0,
                        CareersUrl = careerPage?.Url ?? row["careers_url"]?.ToString() ?? "",
                        Tagline = row["tagline"]?.ToString() ?? ""
                    });
                }
                // A page shorter than 100 rows is the last one.
                if (rows.Count < 100)
                    break;
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
            {
                // After a failed request or a timeout, the rows fetched so far are kept and the
                // status text reports that counts are unavailable.
                indexUnavailable = true;
                break;
            }
        }
        // Rows are dropped if the account changed or a newer load began while this one waited.
        if (originUserId != cloud.UserId || revision != companyLoadRevision)
            return;
        // Career pages the index did not return are appended with JobCount -1. The collection
        // decides which pages qualify: empty or "all" takes work pages, "us" takes US pages,
        // "non-us" the rest, and any other value adds none.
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

    /// <summary>
    /// Shows the loaded companies whose name, slug or tagline holds the search text; under the
    /// saved scope, only those saved in this workspace.
    /// </summary>
    private void FilterCompanies()
    {
        var query = CompanySearch.Text.Trim();
        // The saved flag is refreshed on every loaded row, not only on the rows shown.
        var saved = localWorkspace.SavedCompanies.Select(company => company.Slug).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Companies.Clear();
        foreach (var company in allCompanies)
        {
            company.SetSaved(saved.Contains(company.Slug));
            if ((companyScope != "saved" || company.IsSaved) && (Matches(query, company.Name) || Matches(query, company.Slug) || Matches(query, company.Tagline)))
                Companies.Add(company);
        }
        // N0 groups thousands, so 1234 rows shows as "1,234 companies".
        CompanyShownCount.Text = $"{Companies.Count:N0} companies";
        NoMatchingCompanies.Visibility = Companies.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void RefreshCompanies_Click(object sender, RoutedEventArgs e) => await RunAsync("Loading company atlas…", LoadCompanies);

    private void CompanySearch_Changed(object sender, TextChangedEventArgs e) => FilterCompanies();

    private void SaveCompany_Click(object sender, RoutedEventArgs e)
    {
        // The row's button adds the company to this workspace's saved companies, or removes it.
        if ((sender as FrameworkElement)?.DataContext is not CompanyRow company) return;
        // RemoveAll returns 0 when the slug is not saved (compared case-insensitively), and only
        // then is the company added, so each click toggles it.
        if (localWorkspace.SavedCompanies.RemoveAll(saved => string.Equals(saved.Slug, company.Slug, StringComparison.OrdinalIgnoreCase)) == 0)
            localWorkspace.SavedCompanies.Add(company);
        // The workspace is saved and then refiltered, so the saved mark updates and, under the
        // saved scope, an unsaved row disappears.
        SaveLocalWorkspace();
        FilterCompanies();
    }

    private async void CompanySearch_KeyDown(object sender, KeyEventArgs e)
    {
        // Typing filters what is loaded; Enter asks the index for the text.
        if (e.Key == Key.Enter) await RunAsync("Searching companies…", LoadCompanies);
    }

    private async void CompanyScope_Changed(object sender, RoutedEventArgs e)
    {
        // The scope is the chosen button's Tag, sent as the index's collection.
        companyScope = (sender as FrameworkElement)?.Tag as string ?? "";
        await RunAsync("Loading company atlas…", LoadCompanies);
    }

    private async void Company_Open(object sender, MouseButtonEventArgs e)
    {
        // Nothing happens unless a company row is selected.
        if (CompaniesGrid.SelectedItem is not CompanyRow company) return;
        // A second search call would stop the running one instead of starting this company's.
        if (searchCancellation is not null) { StatusText.Text = "Stop the current search, then open the company again."; return; }
        // The target holds while the company's search runs or can be continued (LatestJobs_Click).
        companySearchTarget = company;
        await SearchJobsAsync(null);
    }
}
