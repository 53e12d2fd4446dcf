/*
 * Shows one editable card per answer row in a scrollable dialog and passes the edited rows to a
 * caller-supplied async save callback. Rows with options get a combo box, choice-type rows without
 * readable options get only a notice, and all other rows get a multi-line text box. Each input is
 * two-way bound to the row's Value, so edits land directly on the AnswerRow objects. On save, each
 * row's Include flag is set from its Value, then the callback runs. The window closes with
 * DialogResult true on success, or shows the error and stays open on failure.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Evrovia.Windows;

internal sealed class AnswerReviewWindow : Window {
    /// <summary>
    /// True while the save callback runs, and used to block repeat clicks and window closing until
    /// it finishes.
    /// </summary>
    bool saving;
    internal AnswerReviewWindow(IEnumerable<AnswerRow> answers, Func<IEnumerable<AnswerRow>, Task> save) {
        var rows = answers.ToArray();
        Width = 640; MinWidth = 490; MinHeight = 370;
        // Height grows by 125 per row from a base of 300, is capped at the work area minus 32, and
        // never drops below MinHeight: three rows give 675, while twelve rows give 1800, which is
        // cut to the work area.
        Height = Math.Max(MinHeight, Math.Min(SystemParameters.WorkArea.Height - 32, 300 + rows.Length * 125));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Canvas");
        var root = new DockPanel { Margin = new Thickness(26) };
        var title = new TextBlock {
            Text = "Complete application answers", FontFamily = new FontFamily("Georgia"),
            FontSize = 26, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 16)
        };
        DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
        var footer = new StackPanel();
        // The title and footer are docked before the scroll viewer is added, so the scroll viewer
        // is the last child and fills the space between them.
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        var status = new TextBlock { Text = "Choose from the employer’s options. Leave uncertain answers blank.", Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(0, 10, 0, 10) };
        footer.Children.Add(status);
        var saveButton = new Button { Content = "Save selected answers to Context", HorizontalAlignment = HorizontalAlignment.Right, Style = (Style)FindResource("SignalButton") };
        footer.Children.Add(saveButton);
        var body = new StackPanel();
        foreach (var answer in rows) {
            var rowPanel = new StackPanel();
            rowPanel.Children.Add(new TextBlock { Text = answer.Label, TextWrapping = TextWrapping.Wrap, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 7) });
            if (answer.HasOptions) {
                var combo = new ComboBox {
                    ItemsSource = answer.Options, DisplayMemberPath = "Label", SelectedValuePath = "Value",
                    IsTextSearchEnabled = true, MinHeight = 38, MaxDropDownHeight = 250
                };
                AutomationProperties.SetName(combo, answer.Label);
                combo.SetBinding(Selector.SelectedValueProperty, new System.Windows.Data.Binding("Value") { Source = answer, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                rowPanel.Children.Add(combo);
            } else if (answer.Type is "combobox" or "select" or "select-one" or "radio" or "radio-group" or "checkbox-group") {
                rowPanel.Children.Add(new TextBlock { Text = "The employer’s choices could not be read. Answer this question on the form.", Foreground = (Brush)FindResource("Muted") });
            } else {
                var text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 38, MaxHeight = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                AutomationProperties.SetName(text, answer.Label);
                text.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("Value") { Source = answer, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                rowPanel.Children.Add(text);
            }
            body.Children.Add(new Border {
                Child = rowPanel, Background = (Brush)FindResource("HoverSurface"), BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Margin = new Thickness(0, 0, 6, 10)
            });
        }
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        saveButton.Click += async (_, _) => {
            if (saving) return;
            saving = true; saveButton.IsEnabled = body.IsEnabled = false;
            try {
                // A row is included only when its Value holds non-whitespace text, so answers left
                // blank are not saved.
                foreach (var row in rows) row.Include = !string.IsNullOrWhiteSpace(row.Value);
                // saving is cleared before DialogResult is set because setting it closes the
                // window, and the Closing handler would cancel that close while saving is still
                // true.
                await save(rows); saving = false; DialogResult = true;
            } catch (Exception ex) { status.Text = ex.Message; }
            finally { saving = false; saveButton.IsEnabled = body.IsEnabled = true; }
        };
        Closing += (_, e) => { if (saving) e.Cancel = true; };
    }
}
