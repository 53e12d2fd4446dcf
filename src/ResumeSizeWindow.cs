/*
 * Shows a small window where the user picks how long one job's tailored résumé should be, then
 * re-renders it. The constructor builds the whole layout in code. On Apply, ApplyAsync checks the
 * typed percentage, sends it with the job id to the cloud client and hands the JSON reply to the
 * install callback the caller passed in. The working flag is shared by the re-entry check in
 * ApplyAsync and the Closing handler, so a running request can't be started twice or orphaned by
 * closing the window.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Evrovia.Windows;

/// <summary>
/// Re-renders one job's tailored résumé at another length. The length follows the profile's
/// résumé length rule: 0 keeps one page, 1–200 lets it grow by that percentage.
/// </summary>
sealed class ResumeSizeWindow : Window
{
    /// <summary>
    /// Dark red used for validation and request errors. ApplyAsync switches feedback to DimGray
    /// while rendering, and it stays that colour after success.
    /// </summary>
    static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(184, 26, 36));
    readonly CloudClient cloud;
    readonly JobRow job;
    /// <summary>
    /// Receives the reply from the cloud call and is awaited inside the same try block, so a
    /// failure while installing shows in feedback just as a failed request does.
    /// </summary>
    readonly Func<JsonNode, Task> install;
    /// <summary>
    /// MaxLength 3 means at most three characters can be entered, so "200" fits but "1000" can't.
    /// ApplyAsync still checks the range.
    /// </summary>
    readonly TextBox growth = new() { Text = "0", MaxLength = 3, MinHeight = 34 };
    readonly TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 10) };
    readonly Button apply = new() { Content = "Update résumé size" }, close = new() { Content = "Close", Margin = new(8, 0, 0, 0) };
    /// <summary>
    /// Set only after validation passes and cleared in the finally block, so an invalid entry never
    /// locks the window.
    /// </summary>
    bool working;
    internal ResumeSizeWindow(CloudClient cloud, JobRow job, Func<JsonNode, Task> install)
    {
        this.cloud = cloud; this.job = job; this.install = install;
        Title = "Résumé size · " + job.Title; Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws if the key is missing, so "Canvas", "Muted" and "PrimaryButton" must
        // exist in the application resources or construction fails.
        Background = (Brush)Application.Current.FindResource("Canvas");
        var root = new StackPanel { Margin = new(26) };
        root.Children.Add(new TextBlock { Text = "Résumé size", FontSize = 26, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = job.Title + " · " + job.Company, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Muted"), Margin = new(0, 5, 0, 16) });
        root.Children.Add(new TextBlock { Text = "Résumé length (0 = one page; 1–200 = growth %)", FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 6) });
        root.Children.Add(growth);
        root.Children.Add(feedback);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // IsDefault lets Enter press Apply, and IsCancel lets Escape press Close. Both buttons are
        // disabled while working, so neither key acts during a request.
        apply.Style = (Style)Application.Current.FindResource("PrimaryButton"); apply.IsDefault = true; close.IsCancel = true;
        actions.Children.Add(apply); actions.Children.Add(close); root.Children.Add(actions);
        Content = root;
        // The automation ids give UI tests stable handles. The Polite live setting lets screen
        // readers announce each new feedback message.
        AutomationProperties.SetAutomationId(growth, "resumeSize.growth"); AutomationProperties.SetName(growth, "Résumé length"); AutomationProperties.SetAutomationId(apply, "resumeSize.apply"); AutomationProperties.SetAutomationId(feedback, "resumeSize.feedback"); AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
        // ApplyAsync catches its own request and install failures, so this async void handler
        // doesn't let those escape to the dispatcher.
        apply.Click += async (_, _) => await ApplyAsync(); close.Click += (_, _) => Close();
        // Closing is blocked while a request runs, so its result is always installed.
        Closing += (_, e) => e.Cancel = working;
    }
    /// <summary>
    /// Accepts the trimmed text only as a whole number from 0 to 200. For example, " 150 " gives
    /// 150, while "1.5", "-5" and "abc" each show the error and send nothing.
    /// </summary>
    async Task ApplyAsync()
    {
        // Apply is disabled while working, but the check also stops a second call that arrives
        // before the controls are disabled.
        if (working) return;
        // The same range the profile's page growth accepts.
        if (!int.TryParse(growth.Text.Trim(), out var percent) || percent is < 0 or > 200) { feedback.Text = "Enter a whole number from 0 to 200. Use 0 for one page."; feedback.Foreground = ErrorBrush; return; }
        // Close is disabled along with Apply, and the Closing handler cancels window-chrome
        // closes, so the request always finishes with the window open.
        working = true; growth.IsEnabled = apply.IsEnabled = close.IsEnabled = false; feedback.Foreground = Brushes.DimGray; feedback.Text = "Rendering your résumé…";
        try
        {
            // Sends the job id and the percent nested under a sizing object, for example page
            // growth 0 for one page.
            var result = await cloud.CallAsync("v1/applications/resume-size", new { job_id = job.Id, sizing = new { page_growth_percent = percent } });
            // The PDF is installed by the caller, which caches it and refreshes what shows it.
            await install(result);
            // Reached only when both the request and install completed without throwing.
            feedback.Text = "PDF updated. Reattach this version on any application where you already uploaded a résumé.";
        }
        catch (Exception ex) { feedback.Text = ex.Message + " Your last saved PDF is kept."; feedback.Foreground = ErrorBrush; }
        finally { working = false; growth.IsEnabled = apply.IsEnabled = close.IsEnabled = true; }
    }
}
