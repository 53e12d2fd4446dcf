/*
 * Rebuilds the signed-in account's workspace. It fetches saved jobs and onboarding state in
 * parallel and merges the saved jobs with previously discovered ones. It then loads the resume
 * source, rescores and filters the jobs, and swaps the sign-in panel for the workspace. If
 * onboarding is incomplete, a modal setup dialog either ends in sign-out or triggers a fresh
 * onboarding fetch and rescoring. Later checks reuse the first onboarding response.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Evrovia.Windows;

public partial class MainWindow : Window
{
    private async Task LoadWorkspaceAsync()
    {
        // Pending answer edits are flushed before any job data is fetched or replaced.
        await FlushAnswerEditsAsync();
        var savedJobsTask = LoadSavedJobsAsync();
        var onboardingTask = cloud.CallAsync("v1/onboarding");
        // Awaiting either task again below only reads its finished result.
        await Task.WhenAll(savedJobsTask, onboardingTask);
        var selectedId = (JobsGrid.SelectedItem as JobRow)?.Id;
        // Discovered jobs survive the reload only when the stored target roles belong to the
        // current user.
        var discovered = targetRolesOwner == cloud.UserId
            ? allJobs.Where(j => j.IsDiscovered).ToList()
            : new List<JobRow>();
        allJobs.Clear();
        allJobs.AddRange(await savedJobsTask);
        // Ids and URLs share one case-insensitive set, so a discovered job is dropped if its id or
        // URL matches any saved job's id or URL.
        var savedUrls = allJobs.SelectMany(j => new[] { j.Id, j.Url }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        allJobs.AddRange(discovered.Where(j => !savedUrls.Contains(j.Id) && !savedUrls.Contains(j.Url)));
        RefreshAppliedToday();
        // A missing or null flag counts as false and clears the resume source.
        if ((await onboardingTask)["resume_source_ready"]?.GetValue<bool>() ?? false)
        {
            try
            {
                SetResumeSource(Encoding.UTF8.GetString(await cloud.DownloadAsync("v1/context/resume/source")));
            }
            catch (ApiException error) when (error.Status == HttpStatusCode.NotFound)
            {
                SetResumeSource("");
            }
        }
        else SetResumeSource("");
        ScoreJobs(allJobs);
        ApplyFilters(selectedId);
        // Queue validation is started without being awaited.
        _ = ValidateQueueAsync(cloud.UserId);
        LoadContext(await onboardingTask);
        LoadTargetRoles();
        LoadLocalWorkspace();
        var fullName = Profile.FirstOrDefault(row => row.Key == "personal.full_name")?.Value;
        AccountText.Text = string.IsNullOrEmpty(fullName) ? cloud.Email : fullName;
        WorkspaceActions.Visibility = Visibility.Visible;
        Workspace.Visibility = Visibility.Visible;
        SignInUpdateButton.Visibility = Visibility.Collapsed;
        // Hidden rather than collapsed, so the workspace keeps its layout space behind the update
        // panel.
        if (UpdatePanel.Visibility == Visibility.Visible) Workspace.Visibility = Visibility.Hidden;
        AuthPanel.Visibility = Visibility.Collapsed;
        LoadInboxIfSelectedAsync();
        StatusText.Text = "";
        // Only an explicit true counts as completed; a missing flag opens setup.
        if ((await onboardingTask)["completed"]?.GetValue<bool>() != true)
        {
            InspectorTabs.SelectedIndex = 1;
            var resumeReady = (await onboardingTask)["context"]?["resume_ready"]?.GetValue<bool>() ?? false;
            var setup = new ProfileSetupWindow(cloud, Profile, resumeReady, WorkdayVault, RefreshWorkdaySites, () => localWorkspace.AutoAcceptCheckboxes, SaveAutomaticCheckboxPreference) { Owner = this };
            setup.ShowDialog();
            if (setup.LogoutRequested)
            {
                // Signing out ends the load, skipping the remaining settings and tour.
                await SignOutWorkspaceAsync();
                return;
            }
            if (setup.ResumeChanged) InvalidateResumeDocumentCache();
            if (setup.DialogResult == true || setup.ResumeChanged)
            {
                // Fetched again because the dialog may have changed onboarding and resume state.
                var onboarding = await cloud.CallAsync("v1/onboarding");
                LoadContext(onboarding);
                try
                {
                    SetResumeSource(onboarding["resume_source_ready"]?.GetValue<bool>() == true
                        ? Encoding.UTF8.GetString(await cloud.DownloadAsync("v1/context/resume/source")) : "");
                }
                catch (ApiException error) when (error.Status == HttpStatusCode.NotFound)
                {
                    SetResumeSource("");
                }
                ScoreJobs(allJobs);
                ApplyFilters(selectedId);
            }
        }
        // The selected job opens in its own tab, which later selections of it reuse.
        if (JobsGrid.SelectedItem is JobRow job && browser is null) await ShowJobTabAsync(job);
        ConfigureWorkdaySettings();
        // Rebuilt now that this account's workspace is loaded, so the checkbox shows its preference.
        ConfigureApplicationCheckboxSettings();
        UpdateContextMetrics();
        if (JobsGrid.SelectedItem is JobRow selected) await LoadResumeCardAsync(selected, false);
        // This uses the first onboarding response, so an account that completes setup during this
        // load gets no tour until a later load.
        if (!localWorkspace.TourPresented && TourPanel.Visibility != Visibility.Visible && ((await onboardingTask)["completed"]?.GetValue<bool>() ?? false))
            StartTour();
    }
}
