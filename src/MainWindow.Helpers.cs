/*
 * Gathers helpers the window uses while scanning pages and editing the profile. Text is normalized
 * and hashed into short keys, and JSON is shaped for key events and profile sections. A guard
 * compares the navigation revision, URL and selected job id captured at scan start with the
 * current state. The profile setup flow fetches onboarding context, shows a modal dialog, then
 * either signs out or reloads the workspace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Evrovia.Windows;
public partial class MainWindow : Window
{

    /// <summary>
    /// The key string fills both key and code, and virtualKey fills both the Windows and native
    /// codes.
    /// </summary>
    static string KeyEventJson(string type, string key, int virtualKey)
        => JsonSerializer.Serialize(new { type, key, code = key, windowsVirtualKeyCode = virtualKey, nativeVirtualKeyCode = virtualKey });

    static JsonArray ProjectEntries(JsonNode source, string kind, string first, string second)
    {
        // A missing or non-array section yields an empty array.
        var rows = source[kind] as JsonArray ?? new JsonArray();
        return new JsonArray(rows.Select(row => (JsonNode)new JsonObject
        {
            // Each entry keeps only these five fields as strings, and absent or null values become
            // "".
            [first] = row?[first]?.ToString() ?? "",
            [second] = row?[second]?.ToString() ?? "",
            ["dates"] = row?["dates"]?.ToString() ?? "",
            ["description"] = row?["description"]?.ToString() ?? "",
            ["location"] = row?["location"]?.ToString() ?? ""
        }).ToArray());
    }

    bool AutoAcceptCheckboxesEnabled() => localWorkspace.AutoAcceptCheckboxes;

    internal static string NormalizeText(string text)
        => Regex.Replace(text.Normalize(NormalizationForm.FormKC), "\\s+", " ").Trim();

    void EnsureScanTargetUnchanged(long revision, string pageUrl, string jobId)
    {
        // Any mismatch with the captured values aborts the scan with an exception.
        if (revision != navigationRevision || browser?.Source?.AbsoluteUri != pageUrl || (JobsGrid.SelectedItem as JobRow)?.Id != jobId)
            throw new InvalidOperationException("The page or selected job changed. Scan the current application again.");
    }

    internal static string ShortHash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 24);

    static void AddBeforeAfter(Panel body, string heading, string before, string after)
    {
        body.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 8) });
        // The heading is always added, and an empty before or after text adds no box.
        if (before.Length > 0)
            body.Children.Add(new TextBox { Text = "BEFORE\n" + before, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        if (after.Length > 0)
            body.Children.Add(new TextBox { Text = "AFTER\n" + after, IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
    }

    async Task OpenProfileSetupAsync()
    {
        var context = await cloud.CallAsync("v1/onboarding", null, null, default);
        // resume_ready counts as false when the onboarding context omits it.
        var setup = new ProfileSetupWindow(cloud, Profile, context["context"]?["resume_ready"]?.GetValue<bool>() ?? false, WorkdayVault, RefreshWorkdaySites, () => localWorkspace.AutoAcceptCheckboxes, SaveAutomaticCheckboxPreference) { Owner = this };
        setup.ShowDialog();
        // Sign-out takes precedence over the dialog result and any resume change.
        if (setup.LogoutRequested)
            await SignOutWorkspaceAsync();
        else
        {
            if (setup.ResumeChanged) InvalidateResumeDocumentCache();
            // The workspace reloads after a changed resume even if the dialog was cancelled.
            if (setup.DialogResult == true || setup.ResumeChanged) { contextBaselineReady = false; await LoadWorkspaceAsync(); }
        }
    }
}
