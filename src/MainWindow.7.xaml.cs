using System.Threading.Tasks;

namespace Evrovia.Windows;

public partial class MainWindow
{
    private async Task RunSetupAsync()
    {
        var context = await cloud.CallAsync("v1/onboarding");
        var setup = new ProfileSetupWindow(cloud, Profile,
            context["context"]?["resume_ready"]?.GetValue<bool>() ?? false,
            WorkdayVault, RefreshWorkdaySites,
            () => localWorkspace.AutoAcceptCheckboxes,
            SaveAutomaticCheckboxPreference) { Owner = this };
        setup.ShowDialog();
        // Signing out skips cache invalidation and the reload.
        if (setup.LogoutRequested)
        {
            await SignOutWorkspaceAsync();
            return;
        }
        if (setup.ResumeChanged) InvalidateResumeDocumentCache();
        // A resume change reloads the workspace even after a cancelled dialog; otherwise only a
        // confirmed dialog reloads.
        if (!setup.DialogResult.GetValueOrDefault() && !setup.ResumeChanged) return;
        contextBaselineReady = false;
        await LoadWorkspaceAsync();
    }
}
