/*
 * A WPF window for editing a job's tailored résumé one point at a time, next to a WebView2 preview
 * of the last saved PDF. LoadAsync asks the cloud for the editor state, and InstallState builds
 * one text box per point from that JSON, resetting the saved baseline and the local undo history.
 * Each keystroke pushes a snapshot of every box's text. Undo and redo replay those snapshots first
 * and call the server only when the local stack is empty. UpdateAsync sends the texts, conditions
 * and revision, gets a PDF path from the install callback, then reinstalls state and repoints the
 * preview. The working flag allows one call at a time, and RenderActions derives every enabled
 * state from it, the stacks and the state.
 */
using Microsoft.Web.WebView2.Wpf;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Evrovia.Windows;

sealed class ResumeEditorWindow : Window
{
    static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(184, 26, 36));
    readonly CloudClient cloud;
    readonly JobRow job;
    /// <summary>
    /// Receives the whole cloud result and returns the PDF path to preview; it is awaited before
    /// InstallState, so a failure here leaves the old state and boxes untouched.
    /// </summary>
    readonly Func<JsonNode, Task<string>> install;
    readonly StackPanel pointPanel = new() { Margin = new(20) };
    readonly TextBox conditions = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 64, MaxLength = 2000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) }, version = new() { Margin = new(0, 0, 0, 8), Foreground = Brushes.DimGray }, previewNote = new() { Text = "Preview shows the last saved PDF.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new(0, 8, 0, 0) };
    readonly Button undo = new() { Content = "↶ Undo" }, redo = new() { Content = "↷ Redo" }, save = new() { Content = "Update résumé" }, ai = new() { Content = "✦ Update with AI" }, close = new() { Content = "Close" };
    readonly WebView2 preview = new();
    /// <summary>
    /// The points list follows the order of the state's points array, and every draft snapshot is a
    /// string array indexed the same way.
    /// </summary>
    JsonNode? state; readonly List<(string Id, string Section, string Heading, TextBox Box)> points = []; readonly List<string[]> undoDrafts = [], redoDrafts = [];
    /// <summary>
    /// saved is the baseline from the last InstallState; lastDraft is the snapshot that the next
    /// edit pushes onto the undo stack.
    /// </summary>
    string[] saved = [], lastDraft = []; string[] Values() => [.. points.Select(p => p.Box.Text)];
    /// <summary>
    /// Compares element by element, so typing a change and then typing it back makes the window
    /// clean again.
    /// </summary>
    bool Dirty => !Values().SequenceEqual(saved);
    /// <summary>
    /// rendering is true while code writes box texts, so the TextChanged handlers skip those writes
    /// and leave the undo history alone.
    /// </summary>
    bool working, rendering;
    internal bool Changed { get; private set; }
    internal ResumeEditorWindow(CloudClient cloud, JobRow job, string previewPath, Func<JsonNode, Task<string>> install)
    {
        this.cloud = cloud; this.job = job; this.install = install;
        // Sizes are clamped to the work area; on a 680-pixel-tall work area, MinHeight and Height
        // both become 680.
        Title = "Edit tailored résumé · " + job.Title; Width = 1120; Height = 820; MinWidth = 1000; MinHeight = 700; var work = SystemParameters.WorkArea; MinWidth = Math.Min(MinWidth, work.Width); MinHeight = Math.Min(MinHeight, work.Height); Width = Math.Min(Width, work.Width); Height = Math.Min(Height, work.Height); WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
        var root = new DockPanel(); var top = new DockPanel { Margin = new(24) };
        var tools = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right }; tools.Children.Add(undo); tools.Children.Add(redo); tools.Children.Add(close); DockPanel.SetDock(tools, Dock.Right); top.Children.Add(tools);
        var title = new StackPanel(); title.Children.Add(new TextBlock { Text = "Edit tailored résumé", FontSize = 26, FontWeight = FontWeights.SemiBold }); title.Children.Add(new TextBlock { Text = job.Title + " · " + job.Company, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new(0, 5, 10, 0) }); top.Children.Add(title); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        var bottom = new StackPanel { Margin = new(20) }; bottom.Children.Add(new TextBlock { Text = "Tailoring conditions · optional", FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 8) }); bottom.Children.Add(conditions); bottom.Children.Add(feedback); var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right }; ai.Margin = new(0, 0, 8, 0); save.Style = (Style)Application.Current.FindResource("PrimaryButton"); actions.Children.Add(ai); actions.Children.Add(save); bottom.Children.Add(actions); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        var grid = new Grid(); grid.ColumnDefinitions.Add(new() { Width = new(3, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new() { Width = new(2, GridUnitType.Star) });
        grid.Children.Add(new ScrollViewer { Content = pointPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var previewPanel = new Grid { Margin = new(20), Background = new SolidColorBrush(Color.FromRgb(246, 248, 255)) }; previewPanel.RowDefinitions.Add(new() { Height = GridLength.Auto }); previewPanel.RowDefinitions.Add(new()); previewPanel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        previewPanel.Children.Add(version); Grid.SetRow(preview, 1); previewPanel.Children.Add(preview); Grid.SetRow(previewNote, 2); previewPanel.Children.Add(previewNote); Grid.SetColumn(previewPanel, 1); grid.Children.Add(previewPanel);
        root.Children.Add(grid); Content = root;
        AutomationProperties.SetAutomationId(undo, "resumeEditor.undo"); AutomationProperties.SetAutomationId(redo, "resumeEditor.redo"); AutomationProperties.SetAutomationId(save, "resumeEditor.save"); AutomationProperties.SetAutomationId(ai, "resumeEditor.ai"); AutomationProperties.SetAutomationId(conditions, "resumeEditor.conditions"); AutomationProperties.SetAutomationId(feedback, "resumeEditor.feedback"); AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
        // Local undo pushes the current texts onto redo before restoring. With no local history it
        // falls back to a server undo, which replaces the whole state.
        close.Click += (_, _) => Close(); undo.Click += async (_, _) => { if (working) return; if (undoDrafts.Count > 0) { redoDrafts.Add(Values()); SetValues(Pop(undoDrafts)); } else await UpdateAsync("undo"); };
        redo.Click += async (_, _) => { if (working) return; if (redoDrafts.Count > 0) { undoDrafts.Add(Values()); SetValues(Pop(redoDrafts)); } else await UpdateAsync("redo"); };
        save.Click += async (_, _) => await UpdateAsync("manual");
        ai.Click += async (_, _) => await UpdateAsync("ai");
        conditions.TextChanged += (_, _) => RenderActions();
        // Closing is refused while a call is running, and when there are unsaved edits it is
        // allowed only if the user answers Yes.
        Closing += (_, e) => { if (working) e.Cancel = true; else if (Dirty && MessageBox.Show(this, "Discard unsaved résumé edits? Your last saved PDF will be kept.", "Unsaved edits", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) e.Cancel = true; };
        Closed += (_, _) => preview.Dispose(); Loaded += async (_, _) => { preview.Source = new Uri(previewPath); await LoadAsync(); };
        RenderActions();
    }
    /// <summary>
    /// Expects a non-empty list; both callers check Count first.
    /// </summary>
    static string[] Pop(List<string[]> values) { var last = values[^1]; values.RemoveAt(values.Count - 1); return last; }
    void SetValues(string[] values)
    {
        rendering = true;
        // Assumes values has at least points.Count entries. This holds because InstallState clears
        // both stacks whenever it rebuilds the boxes.
        try { for (var i = 0; i < points.Count; i++) points[i].Box.Text = values[i]; } finally { rendering = false; }
        // Resetting lastDraft means the next keystroke pushes the restored texts, not the ones
        // that were there before the undo.
        lastDraft = Values(); feedback.Text = Dirty ? "Unsaved changes · preview shows the last saved PDF." : "Manual updates save your words as written."; feedback.Foreground = Brushes.DimGray; RenderActions();
    }
    void InstallState(JsonNode next)
    {
        rendering = true; try {
        // The window keeps its own deep copy of the editor JSON.
        state = next.DeepClone(); points.Clear(); pointPanel.Children.Clear(); var heading = "";
        foreach (var item in state["points"]!.AsArray()!)
        {
            var id = item!["id"]!.ToString();
            var section = item["section"]!.ToString();
            var pointHeading = item["heading"]!.ToString();
            // A section and heading label is added whenever the heading differs from the previous
            // point's. A heading that comes back after a different one gets a second label, and
            // only the first label has no top margin.
            if (heading != pointHeading) { pointPanel.Children.Add(new TextBlock { Text = section.ToUpperInvariant(), Foreground = Brushes.DimGray, FontSize = 10, Margin = new(0, points.Count == 0 ? 0 : 16, 0, 5) }); pointPanel.Children.Add(new TextBlock { Text = pointHeading, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 8) }); heading = pointHeading; }
            var box = new TextBox { Text = item["text"]!.ToString(), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 82, MaxHeight = 160, MaxLength = 4000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new(0, 0, 0, 10) };
            AutomationProperties.SetAutomationId(box, "resumeEditor." + id); AutomationProperties.SetName(box, pointHeading + ", point " + (points.Count + 1));
            // Each edit pushes the previous snapshot, drops the oldest one past 100 entries and
            // clears redo, because redo no longer applies after a new edit.
            points.Add((id, section, pointHeading, box)); pointPanel.Children.Add(box); box.TextChanged += (_, _) => { if (rendering) return; undoDrafts.Add(lastDraft); if (undoDrafts.Count > 100) undoDrafts.RemoveAt(0); redoDrafts.Clear(); lastDraft = Values(); feedback.Text = "Unsaved changes · preview shows the last saved PDF."; feedback.Foreground = Brushes.DimGray; RenderActions(); };
        }
        // saved and lastDraft share one array; this is fine because snapshots are replaced, never
        // changed in place.
        saved = lastDraft = Values(); undoDrafts.Clear(); redoDrafts.Clear(); version.Text = $"SAVED PDF · Version {state["version_number"]} of {state["total_versions"]}";
        } finally { rendering = false; }
        RenderActions();
    }
    /// <summary>
    /// Server redo is offered only when nothing is dirty, because it would rebuild the boxes over
    /// the unsaved text. Save needs a loaded state and real changes.
    /// </summary>
    void RenderActions() { undo.IsEnabled = !working && (undoDrafts.Count > 0 || state?["can_undo"]?.GetValue<bool>() == true); redo.IsEnabled = !working && (redoDrafts.Count > 0 || !Dirty && state?["can_redo"]?.GetValue<bool>() == true); save.IsEnabled = !working && state is not null && Dirty; ai.IsEnabled = !working && state is not null; pointPanel.IsEnabled = conditions.IsEnabled = close.IsEnabled = !working; }
    async Task LoadAsync()
    {
        // Runs only when no other call is in progress; the boxes stay disabled until finally.
        if (working) return; working = true; RenderActions(); feedback.Text = "Loading your résumé points…";
        try { var result = await cloud.CallAsync("v1/jobs/resume-editor", new { job_id = job.Id, action = "load" }); InstallState(result["editor"]!); feedback.Text = "Manual updates save your words as written."; feedback.Foreground = Brushes.DimGray; }
        catch (Exception ex) { feedback.Text = ex.Message; feedback.Foreground = ErrorBrush; var retry = new Button { Content = "Retry loading" }; retry.Click += async (_, _) => { pointPanel.Children.Clear(); await LoadAsync(); }; pointPanel.Children.Add(retry); }
        finally { working = false; RenderActions(); }
    }
    async Task UpdateAsync(string action)
    {
        // state stays null until a load succeeds, so nothing can be sent before then.
        if (working || state is null) return;
        // Only manual and AI updates check for blank points; undo and redo ignore the draft texts
        // because the server's version replaces them.
        if (action is "manual" or "ai" && points.Any(p => string.IsNullOrWhiteSpace(p.Box.Text))) {
            feedback.Text = "Each résumé point needs text.";
            feedback.Foreground = ErrorBrush;
            return;
        }
        if (action == "ai" && string.IsNullOrWhiteSpace(conditions.Text)) { feedback.Text = "Enter tailoring conditions before updating with AI."; feedback.Foreground = ErrorBrush; return; }
        working = true; RenderActions(); feedback.Foreground = Brushes.DimGray; feedback.Text = action == "ai" ? "Updating with AI…" : action is "undo" or "redo" ? "Restoring saved version…" : "Updating résumé…";
        try
        {
            // Sends the revision of the state being edited, along with every point's id and
            // current text.
            var result = await cloud.CallAsync("v1/jobs/resume-editor", new { job_id = job.Id, revision = state["revision"]!.ToString(), action, conditions = conditions.Text, points = points.Select(p => new { id = p.Id, text = p.Box.Text }).ToArray() });
            var path = await install(result);
            InstallState(result["editor"]!);
            // The preview moves to the new PDF only after the state has been rebuilt.
            preview.Source = new Uri(path);
            Changed = true;
            feedback.Text = "PDF updated. Reattach this version on any application where you already uploaded a résumé.";
        }
        catch (Exception ex) { feedback.Text = ex.Message + " Your draft and the last saved PDF are preserved."; feedback.Foreground = ErrorBrush; }
        finally { working = false; RenderActions(); }
    }
}
