/*
 * Builds a settings panel with one checkbox whose initial state comes from get and whose changes
 * go straight to save, plus a status line that reports the outcome. If save throws, the checkbox
 * is reset to the stored value from get. The changing flag keeps that reset from triggering
 * another save.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Evrovia.Windows;

internal sealed class ApplicationCheckboxSettings : StackPanel {
    internal ApplicationCheckboxSettings(Func<bool> get, Action<bool> save) {
        var toggle = new CheckBox { IsChecked = get() };
        toggle.Content = new TextBlock { Text = "Automatically accept application terms and consent checkboxes", FontWeight = FontWeights.SemiBold };
        AutomationProperties.SetAutomationId(toggle, "onboarding.autoAcceptCheckboxes");
        Children.Add(toggle);
        Children.Add(new TextBlock { Text = "Saved on this PC for all employers, including Workday account creation with your saved password. Factual answers come from Context. CAPTCHA, verification, and final submission stay with you.", FontSize = 10, Margin = new Thickness(0, 6, 0, 0) });
        var status = new TextBlock { FontSize = 10, Margin = new Thickness(0, 5, 0, 0) };
        Children.Add(status); bool changing = false;
        void changed() {
            if (changing) return;
            try { save(toggle.IsChecked == true); status.Text = "Preference saved on this PC."; }
            catch (Exception) { changing = true; toggle.IsChecked = get(); changing = false; status.Text = "Could not save this preference. Try again."; }
        }
        // Checked and Unchecked are separate events, so both are routed to the same handler.
        toggle.Checked += (_, _) => changed(); toggle.Unchecked += (_, _) => changed();
    }
}
