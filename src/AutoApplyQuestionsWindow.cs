/*
 * Builds one card per question, with an editor bound two-way to that question's answer row, and
 * keeps the action buttons in step with those rows. Each property change on an answer row runs the
 * local UpdateButton. It clears a draft label once the person edits a suggestion, counts questions
 * whose Accepted() is null, and enables continuing only when that count is zero. The draft and
 * save callbacks are awaited under a shared saving flag that blocks overlapping actions: a
 * successful save sets DialogResult to true, and leaving sets it to false. Cancelling the token
 * closes the window, and Closed detaches every row handler.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Evrovia.Windows;

/// <summary>Collects the answers to employer questions that are still missing before the applications continue.</summary>
internal sealed class AutoApplyQuestionsWindow : Window
{
    /// <summary>
    /// True while the draft or save callback is awaited. It stops both buttons from re-entering,
    /// keeps UpdateButton from enabling anything, and stops UpdateButton from treating answers
    /// written by drafting as the person's own edits.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Set only by the Closed handler. Async continuations check it before touching controls,
    /// because the window can close during an await.
    /// </summary>
    private bool closed;

    /// <summary>
    /// save is awaited only after every question has an accepted answer, draft returns how many
    /// answers it filled, and token closes the window when cancelled.
    /// </summary>
    internal AutoApplyQuestionsWindow(IReadOnlyList<AutoApplyQuestion> questions, Func<Task> save,
        Func<Task<int>> draft, CancellationToken token)
    {
        // Counts jobs, not questions: two questions asked by the same job give 1, which selects
        // the singular wording below.
        int distinctJobs = questions.SelectMany(question => question.Applications)
            .Select(app => app.JobId).Distinct().Count();
        Title = distinctJobs == 1 ? "Finish this application" : "Finish your applications";
        Width = 640;
        MinWidth = 520;
        MinHeight = 460;
        // Grows 120 per question from a base of 335, within 460 and 690, and never taller than the
        // work area less 32 unless that falls below 460. One question gives 455, raised to 460;
        // three give 695, capped at 690.
        Height = Math.Max(MinHeight, Math.Min(SystemParameters.WorkArea.Height - 32, Math.Clamp(335 + questions.Count * 120, MinHeight, 690)));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Canvas");
        AutomationProperties.SetAutomationId(this, "autoApply.questions");

        // The header and action bar are docked before the scroll viewer is added last, so the
        // scroll viewer fills the space left between them.
        DockPanel root = new() { Margin = new Thickness(24) };
        StackPanel header = new();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        Brush muted = (Brush)FindResource("Muted");
        Brush line = (Brush)FindResource("Line");
        Brush signal = (Brush)FindResource("AccentInk");
        header.Children.Add(new TextBlock
        {
            Text = Title,
            FontFamily = new FontFamily("Georgia"),
            FontSize = 26,
            FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = distinctJobs == 1
                ? "Answer the remaining questions to prepare this application for review. You submit it yourself."
                : "Answer the remaining questions to prepare these applications for review. You submit each one yourself.",
            Foreground = muted,
            FontSize = 13,
            Margin = new Thickness(0, 8, 0, 18)
        });

        StackPanel actions = new();
        Border actionBar = new()
        {
            Child = actions,
            BorderBrush = line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0),
            Margin = new Thickness(0, 10, 0, 0)
        };
        DockPanel.SetDock(actionBar, Dock.Bottom);
        root.Children.Add(actionBar);
        // Its text and visibility come from UpdateButton; clicking it jumps to the first
        // unanswered card.
        Button next = new()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)FindResource("OutlineSignalButton"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        AutomationProperties.SetAutomationId(next, "autoApply.firstMissingAnswer");
        actions.Children.Add(next);
        // Stays collapsed until drafting or a failed or incomplete save has something to report.
        TextBlock status = new()
        {
            Foreground = muted,
            FontSize = 12,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        Button draftButton = new()
        {
            Content = "Draft missing answers",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0)
        };
        DockPanel actionsRow = new() { Margin = new Thickness(0, 0, 0, 12) };
        actionsRow.Children.Add(draftButton);
        actionsRow.Children.Add(status);
        actions.Children.Add(actionsRow);
        // With LastChildFill off, the continue button docks right at its natural width instead of
        // stretching across the row.
        DockPanel buttons = new() { LastChildFill = false };
        actions.Children.Add(buttons);
        Button stop = new() { Content = "Leave unfinished in Review" };
        DockPanel.SetDock(stop, Dock.Left);
        buttons.Children.Add(stop);
        Button use = new()
        {
            Content = distinctJobs == 1 ? "Use answers & continue" : "Use answers & finish applications",
            IsDefault = true,
            Style = (Style)Application.Current.FindResource("SignalButton"),
            Margin = new Thickness(0)
        };
        DockPanel.SetDock(use, Dock.Right);
        buttons.Children.Add(use);
        AutomationProperties.SetAutomationId(draftButton, "autoApply.draftAnswers");

        StackPanel body = new();
        // Both maps are keyed by question instance, so a question listed twice would make Add
        // throw.
        Dictionary<AutoApplyQuestion, TextBlock> draftLabels = [];
        Dictionary<AutoApplyQuestion, (Border Card, Control? Editor)> questionCards = [];
        foreach (AutoApplyQuestion question in questions)
        {
            AnswerRow row = question.Answer;
            StackPanel card = new();
            Border cardBorder = new()
            {
                Child = card,
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 7, 10),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = line,
                Background = (Brush)FindResource("HoverSurface")
            };
            card.Children.Add(new TextBlock
            {
                Text = row.Label,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            // Lists each distinct company and title pair after the count, for example "2
            // applications · Acme · Engineer" when both applications share that pair.
            card.Children.Add(new TextBlock
            {
                Text = $"{question.Applications.Count} application{(question.Applications.Count == 1 ? "" : "s")} · {string.Join(", ", question.Applications.Select(a => $"{a.Company} · {a.Title}").Distinct())}",
                Foreground = muted,
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 9)
            });
            TextBlock draftLabel = new()
            {
                Text = "Suggested answer · verify before continuing",
                Visibility = Visibility.Collapsed,
                Foreground = signal,
                Margin = new Thickness(0, 0, 0, 7)
            };
            draftLabels.Add(question, draftLabel);
            card.Children.Add(draftLabel);
            // Shown when the row flags its saved answer for review against this form's options.
            if (row.ReviewExistingAnswer)
                card.Children.Add(new TextBlock
                {
                    Text = "Your saved answer doesn’t match the choices offered here. Select the option for this application.",
                    Foreground = signal,
                    Margin = new Thickness(0, 0, 0, 8)
                });

            // Stays null when choices could not be loaded, so the jump button can only scroll to
            // that card.
            Control? editor = null;
            if (row.HasOptions)
            {
                ComboBox combo = new()
                {
                    ItemsSource = row.Options,
                    DisplayMemberPath = "Label",
                    SelectedValuePath = "Value",
                    IsTextSearchEnabled = true,
                    MinHeight = 38,
                    MaxDropDownHeight = 250
                };
                AutomationProperties.SetName(combo, row.Label);
                AutomationProperties.SetHelpText(combo, "Choose an option offered by the employer. You can type to find an option.");
                // SelectedValue maps each option's Value into row.Value on every change, so
                // picking an option reaches the row straight away and raises its PropertyChanged.
                combo.SetBinding(Selector.SelectedValueProperty, new Binding("Value")
                {
                    Source = row,
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
                card.Children.Add(combo);
                editor = combo;
            }
            else if (question.NeedsChoiceOptions)
            {
                // Preparation could not load the website's fixed options, so no editor is
                // offered; the application stays in Review until preparation is retried.
                card.Children.Add(new TextBlock
                {
                    Text = "The website’s choices could not be loaded. Leave this application in Review and retry preparation to load them.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(145, 89, 19))
                });
            }
            else
            {
                // Only the textarea type accepts Return and starts taller. Every text answer is
                // capped at 20000 characters and scrolls past 140 pixels.
                TextBox value = new()
                {
                    AcceptsReturn = row.Type == "textarea",
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = row.Type == "textarea" ? 78 : 38,
                    MaxHeight = 140,
                    MaxLength = 20000,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
                AutomationProperties.SetName(value, row.Label);
                value.SetBinding(TextBox.TextProperty, new Binding("Value")
                {
                    Source = row,
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
                card.Children.Add(value);
                editor = value;
            }
            // A question that needs choice options is never described as reusable, even when it is
            // flagged Reusable.
            card.Children.Add(new TextBlock
            {
                Text = question.Reusable && !question.NeedsChoiceOptions ? "Saved to Context and reused for matching questions." : "Used only for the listed application.",
                FontSize = 11,
                Foreground = muted,
                Margin = new Thickness(0, 8, 0, 0)
            });
            questionCards.Add(question, (cardBorder, editor));
            // The local UpdateButton is declared further down. The Closed handler removes this
            // subscription.
            row.PropertyChanged += UpdateButton;
            body.Children.Add(cardBorder);
        }

        // The keyed resource restyles every ScrollBar inside this viewer with the compact style.
        ScrollViewer scroll = new()
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Resources = { [typeof(ScrollBar)] = Application.Current.FindResource("CompactVerticalScrollBar") }
        };
        root.Children.Add(scroll);
        Content = root;
        // Sets the initial button states, so prefilled answers can enable continuing at once.
        UpdateButton();

        next.Click += (_, _) =>
        {
            // Picks the first question in list order that still has no accepted answer.
            AutoApplyQuestion? target = questions.FirstOrDefault(item => item.Accepted() is null);
            if (target is null) return;
            (Border card, Control? editor) = questionCards[target];
            card.BringIntoView();
            editor?.Focus();
        };

        // Setting DialogResult to false closes the dialog and leaves the applications in Review.
        stop.Click += (_, _) => DialogResult = false;
        draftButton.Click += async (_, _) =>
        {
            // Ignores clicks while another callback runs, after closing, or once cancelled.
            if (saving || closed || token.IsCancellationRequested) return;
            saving = true;
            // The body is disabled so the person cannot type while draft answers are being written
            // into the rows.
            use.IsEnabled = body.IsEnabled = draftButton.IsEnabled = false;
            // With saving set, this leaves the continue, draft and jump buttons disabled.
            UpdateButton();
            status.Text = "Drafting answers from your Context and résumé…";
            status.Visibility = Visibility.Visible;
            try
            {
                int drafted = await draft();
                // The window may have closed or been cancelled during the await, so no controls
                // are touched then.
                if (closed || token.IsCancellationRequested) return;
                // Draft provenance appears only while the card still needs verification.
                foreach (KeyValuePair<AutoApplyQuestion, TextBlock> item in draftLabels)
                    if (item.Key.IsDraft) item.Value.Visibility = Visibility.Visible;
                // Zero drafted answers means no suggestion was possible, so the message points the
                // person to typing answers instead.
                status.Text = drafted > 0
                    ? "Check the suggested answers before continuing."
                    : "Enter answers for questions that need more information.";
            }
            catch (OperationCanceledException) { if (!closed) Close(); }
            catch (Exception)
            {
                // A draft failure is not fatal; the editors stay available for manual answers.
                if (!closed) status.Text = "Couldn’t draft answers. Try again or enter them below.";
            }
            finally
            {
                // The continue and draft buttons are not simply re-enabled; UpdateButton
                // recalculates them from the current answers.
                saving = false;
                if (!closed)
                {
                    body.IsEnabled = true;
                    UpdateButton();
                }
            }
        };

        use.Click += async (_, _) =>
        {
            if (saving || closed || token.IsCancellationRequested) return;
            // Re-checks every question on each click, and reports instead of saving if any answer
            // is still missing.
            if (questions.Any(q => q.Accepted() is null))
            {
                status.Text = "Answer each question using the available options.";
                status.Visibility = Visibility.Visible;
                return;
            }
            saving = true;
            use.IsEnabled = body.IsEnabled = false;
            UpdateButton();
            try
            {
                await save();
                // Setting DialogResult to true closes the dialog as successful, but only if
                // nothing closed or cancelled it while save ran.
                if (!closed && !token.IsCancellationRequested) DialogResult = true;
            }
            catch (OperationCanceledException) { if (!closed) Close(); }
            catch (Exception error)
            {
                if (!closed)
                {
                    // The save failure's own message is shown, and the window stays open so the
                    // person can retry.
                    status.Text = error.Message;
                    status.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // As in drafting, the body is re-enabled and button states are rebuilt only while
                // the window is still open.
                saving = false;
                if (!closed)
                {
                    body.IsEnabled = true;
                    UpdateButton();
                }
            }
        };

        // The token callback can run on another thread, so the close is marshalled to the window's
        // dispatcher and checked against closed there.
        CancellationTokenRegistration registration = token.Register(() => Dispatcher.BeginInvoke(() =>
        {
            if (!closed) Close();
        }));
        Closed += (_, _) =>
        {
            // Set before anything else, so pending continuations see the window as gone.
            closed = true;
            // Disposing the registration stops a later cancellation from queuing a Close on a
            // window that is already closed.
            registration.Dispose();
            foreach (AnswerRow row in questions.Select(question => question.Answer))
                row.PropertyChanged -= UpdateButton;
        };

        // Default parameters let it be called directly as well as from PropertyChanged. The sender
        // is matched to a question by reference against its answer row.
        void UpdateButton(object? sender = null, PropertyChangedEventArgs? e = null)
        {
            // A suggestion the person edits is their own answer, so its draft label goes.
            if (!saving && questions.FirstOrDefault(question => ReferenceEquals(question.Answer, sender)) is { IsDraft: true } edited)
            {
                edited.IsDraft = false;
                draftLabels[edited].Visibility = Visibility.Collapsed;
            }
            // Every refresh recounts all questions, so the counts never drift from the rows.
            int missing = questions.Count(question => question.Accepted() is null);
            use.IsEnabled = !saving && missing == 0;
            // Drafting stays available only while some draftable question still has a blank or
            // whitespace-only answer.
            draftButton.IsEnabled = !saving && questions.Any(question =>
                question.CanDraft && string.IsNullOrWhiteSpace(question.Answer.Value));
            next.Visibility = missing == 0 ? Visibility.Collapsed : Visibility.Visible;
            next.IsEnabled = !saving;
            // With three missing answers this reads "Go to next unanswered question (3 left)";
            // with zero missing the button is hidden.
            next.Content = missing == 1 ? "Go to unanswered question" : $"Go to next unanswered question ({missing} left)";
        }
    }
}
