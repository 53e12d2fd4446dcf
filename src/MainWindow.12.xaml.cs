using System.Text;
using System.Text.Json.Nodes;
using System.Windows;

namespace Evrovia.Windows;

public partial class MainWindow
{
    private async Task RefreshAsync()
    {
        // Edits are flushed before saved jobs are reloaded so unsaved answers are not replaced by
        // the stored copy.
        await FlushAnswerEditsAsync();
        Task<List<JobRow>> localSnapshotTask = LoadSavedJobsAsync();
        Task<JsonNode> contextTask = cloud.CallAsync("v1/onboarding");
        await Task.WhenAll(localSnapshotTask, contextTask);
        // The selection is read before allJobs is cleared so ApplyFilters can restore it.
        string? selectedId = (JobsGrid.SelectedItem as JobRow)?.Id;
        // Discovered jobs survive a refresh only when the target roles belong to the signed-in
        // user; otherwise they are dropped.
        List<JobRow> discovered = targetRolesOwner == cloud.UserId
            ? allJobs.Where(j => j.IsDiscovered).ToList()
            : [];
        allJobs.Clear();
        allJobs.AddRange(await localSnapshotTask);
        // A discovered job is skipped when its Id or Url matches any saved job's Id or Url,
        // ignoring case, so saved rows win.
        HashSet<string> savedUrls = allJobs
            .SelectMany(j => new[] { j.Id, j.Url })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        allJobs.AddRange(discovered.Where(j => !savedUrls.Contains(j.Id) && !savedUrls.Contains(j.Url)));
        RefreshAppliedToday();
        JsonNode context = await contextTask;
        bool ready = context["resume_source_ready"]?.GetValue<bool>() == true;
        if (ready)
        {
            try
            {
                byte[] resumeSource = await cloud.DownloadAsync("v1/context/resume/source");
                SetResumeSource(Encoding.UTF8.GetString(resumeSource));
            }
            catch (ApiException error) when (error.Status == System.Net.HttpStatusCode.NotFound)
            {
                SetResumeSource("");
            }
        }
        else SetResumeSource("");
        ScoreJobs(allJobs);
        ApplyFilters(selectedId);
        // Not awaited; refresh continues while the queue is validated.
        _ = ValidateQueueAsync(cloud.UserId);
        context = await contextTask;
        LoadContext(context);
        LoadTargetRoles();
        LoadLocalWorkspace();
        AccountText.Text = Profile.FirstOrDefault(r => r.Key == "personal.full_name")?.Value is { Length: > 0 } name
            ? name : cloud.Email;
        WorkspaceActions.Visibility = Visibility.Visible; Workspace.Visibility = Visibility.Visible;
        // Hidden rather than Collapsed keeps the workspace laid out behind the update panel.
        SignInUpdateButton.Visibility = Visibility.Collapsed; if (UpdatePanel.Visibility == Visibility.Visible) Workspace.Visibility = Visibility.Hidden;
        AuthPanel.Visibility = Visibility.Collapsed;
        _ = LoadInboxIfSelectedAsync();
        StatusText.Text = "";
        bool onboardingComplete = (await contextTask)["completed"]?.GetValue<bool>() == true;
        if (!onboardingComplete)
        {
            InspectorTabs.SelectedIndex = 1;
            ProfileSetupWindow setup = new(
                cloud, Profile, (await contextTask)["context"]?["resume_ready"]?.GetValue<bool>() == true, WorkdayVault,
                RefreshWorkdaySites, () => !ignoreAutomaticSettingsChange, SaveAutomaticCheckboxPreference)
            { Owner = this };
            setup.ShowDialog();
            if (setup.LogoutRequested)
            {
                await SignOutWorkspaceAsync();
                return;
            }
            if (setup.ResumeChanged) InvalidateResumeDocumentCache();
            if (setup.DialogResult == true || setup.ResumeChanged)
            {
                context = await cloud.CallAsync("v1/onboarding");
                LoadContext(context);
                byte[] resumeSource = await cloud.DownloadAsync("v1/context/resume/source");
                SetResumeSource(Encoding.UTF8.GetString(resumeSource));
                ScoreJobs(allJobs);
                ApplyFilters(selectedId);
            }
        }
        // Navigates only when no browser exists yet.
        if (JobsGrid.SelectedItem is JobRow selectedJob && browser is null)
            await NavigateAsync(selectedJob.Url);
        ConfigureWorkdaySettings();
        UpdateContextMetrics();
        if (JobsGrid.SelectedItem is JobRow selectedResumeJob) await LoadResumeCardAsync(selectedResumeJob, false);
        // The tour runs at most once, and only after onboarding is complete.
        if (!localWorkspace.TourPresented && (await contextTask)["completed"]?.GetValue<bool>() == true)
            StartTour();
    }
}
