/*
 * Builds a modal Workday sign-in or account-creation dialog entirely in code and reports the
 * user's choice through Answer once the window closes with DialogResult true. The constructor lays
 * out the form and wires three exits: skip, which leaves Answer null; the optional switch button;
 * and submit, which validates before it sets Answer. When a shared credential is given, the email,
 * password, reuse and remember controls are not shown, and that credential is returned as is. A
 * cancellation token closes the window from any thread, and closing clears both password boxes.
 */
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

#nullable enable

namespace Evrovia.Windows;

sealed class WorkdayAccountWindow : Window
{
    /// <summary>
    /// Stays null unless the switch button or a submit that passes every check sets it, so
    /// skipping, Esc or cancellation all leave it null.
    /// </summary>
    internal WorkdayAccountAnswer? Answer { get; private set; }
    internal WorkdayAccountWindow(
        string site,
        string email,
        bool creating,
        bool canSwitch,
        WorkdayCredential? shared,
        string[] agreements,
        string requirements,
        CancellationToken token)
    {
        Title = creating ? "Create a Workday account" : "Sign in to Workday";
        Width = 560;
        Height = 680;
        MinHeight = 420;
        MinWidth = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The footer is added before the ScrollViewer because a DockPanel lets its last child fill
        // the remaining space, so the buttons stay pinned at the bottom while the form scrolls.
        DockPanel surface = new() { Margin = new Thickness(24) };
        StackPanel footer = new();
        DockPanel.SetDock(footer, Dock.Bottom);
        surface.Children.Add(footer);
        TextBlock status = new() { Margin = new Thickness(0, 8, 0, 8) };
        footer.Children.Add(status);
        WrapPanel buttons = new();
        footer.Children.Add(buttons);
        StackPanel content = new();
        surface.Children.Add(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = surface;
        content.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 23,
            FontWeight = FontWeights.SemiBold
        });
        content.Children.Add(new TextBlock
        {
            Text = site,
            Margin = new Thickness(0, 10, 0, 12)
        });
        content.Children.Add(new TextBlock
        {
            Text = creating
                ? "Create an account for this employer, then continue this application. Email activation or CAPTCHA may need your attention."
                : "Use your existing account for this employer. Evrovia tries once and continues on success."
        });
        TextBox username = new() { Text = email, Margin = new Thickness(0, 12, 0, 8) };
        // MaxLength matches the 2048-character limit in WorkdayCredential.Valid, so typed input
        // cannot exceed it.
        PasswordBox password = new() { Margin = new Thickness(0, 0, 0, 8), MaxLength = 2048 };
        PasswordBox confirmation = new() { Margin = new Thickness(0, 0, 0, 8), MaxLength = 2048 };
        if (shared is not null)
        {
            content.Children.Add(new TextBlock
            {
                Text = "Using your saved Workday sign-in: " + shared.Username,
                Margin = new Thickness(0, 12, 0, 12)
            });
        }
        else
        {
            content.Children.Add(new TextBlock { Text = "Workday email", Margin = new Thickness(0, 10, 0, 0) });
            content.Children.Add(username);
            content.Children.Add(new TextBlock { Text = "Password" });
            content.Children.Add(password);
            if (creating)
            {
                content.Children.Add(new TextBlock { Text = "Confirm password" });
                content.Children.Add(confirmation);
            }
        }
        if (creating && requirements.Length > 0)
            content.Children.Add(new TextBlock { Text = requirements, FontSize = 11, Margin = new Thickness(0, 8, 0, 8) });
        foreach (string agreement in agreements)
            content.Children.Add(new TextBlock { Text = agreement, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) });
        CheckBox agreed = new()
        {
            Content = new TextBlock { Text = "I accept the employer’s account terms shown above" },
            Margin = new Thickness(0, 12, 0, 12)
        };
        if (agreements.Length > 0)
            content.Children.Add(agreed);
        CheckBox reuse = new()
        {
            Content = new TextBlock { Text = "Use this email and password for all Workday employers" },
            IsChecked = true,
            Margin = new Thickness(0, 8, 0, 8)
        };
        // When a shared credential is used these two boxes are never shown, yet their defaults
        // still reach Answer: remember stays true, and reuse is forced to false by the shared
        // check at submit.
        CheckBox remember = new() { Content = "Remember this employer’s sign-in", IsChecked = true, Margin = new Thickness(0, 0, 0, 12) };
        if (shared is null)
        {
            content.Children.Add(reuse);
            content.Children.Add(remember);
        }
        content.Children.Add(new TextBlock
        {
            Text = "Passwords stay encrypted on this PC, separate from reusable Context and AI traces.",
            FontSize = 10,
            Margin = new Thickness(0, 8, 0, 8)
        });
        // IsCancel lets Esc close the dialog with DialogResult false, without any handler.
        Button skip = new() { Content = "Skip employer", IsCancel = true };
        buttons.Children.Add(skip);
        if (canSwitch)
        {
            Button alternate = new() { Content = creating ? "Use existing account" : "Create an account" };
            alternate.Click += (_, _) =>
            {
                // Unlike submit, this answer carries no credential and passes true in the fourth
                // position, which is how the two exits can be told apart.
                Answer = new WorkdayAccountAnswer(null, true, true, true, false);
                DialogResult = true;
            };
            buttons.Children.Add(alternate);
        }
        Button submit = new() { Content = creating ? "Create account & continue" : "Sign in & continue", IsDefault = true };
        buttons.Children.Add(submit);
        submit.Click += (_, _) =>
        {
            // Ignores the click once cancellation is requested, so a closing window never produces
            // an Answer.
            if (token.IsCancellationRequested)
                return;
            WorkdayCredential credential = shared ?? new WorkdayCredential(username.Text.Trim(), password.Password);
            if (!credential.Valid || !MailAddress.TryCreate(credential.Username, out _))
            {
                status.Text = "Enter an email address and password.";
                return;
            }
            // The match and requirement checks apply only to a new account being typed in, never
            // to a shared credential.
            if (creating && shared is null && password.Password != confirmation.Password)
            {
                status.Text = "The two passwords must match.";
                return;
            }
            // A new account's password meets the requirements shown, as the credential vault needs.
            if (creating && shared is null && !WorkdayPasswordRequirements.Valid(credential.Password))
            {
                status.Text = "Use a password that meets every requirement above.";
                return;
            }
            if (agreements.Length > 0 && agreed.IsChecked != true)
            {
                status.Text = "Review and accept the account terms to continue, or skip this employer.";
                return;
            }
            // Agreement is reported true when no terms were shown, so callers can read it without
            // also checking agreements.
            Answer = new(credential, remember.IsChecked == true, shared is null && reuse.IsChecked == true, false, agreements.Length == 0 || agreed.IsChecked == true);
            // Both boxes are cleared before closing so the plaintext does not outlive the dialog's
            // use of it.
            password.Clear();
            confirmation.Clear();
            DialogResult = true;
        };
        bool closed = false;
        // Token callbacks can run on any thread, so Close is marshalled onto the window's
        // dispatcher; if the token is already cancelled, Register runs this at once and the close
        // is queued.
        CancellationTokenRegistration registration = token.Register(() => Dispatcher.BeginInvoke(() =>
        {
            // Skips Close when the window has already closed, since a queued close may arrive
            // after the user has dismissed it.
            if (!closed)
                Close();
        }));
        Closed += (_, _) =>
        {
            closed = true;
            password.Clear();
            confirmation.Clear();
            // Disposing the registration here stops a later cancellation from reaching this closed
            // window.
            registration.Dispose();
        };
    }
}
