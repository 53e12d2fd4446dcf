/*
 * Tracks unsaved edits to the Profile and Answers grids against a snapshot, and saves answer edits
 * to the cloud Context with a debounce. QueueAnswerEdit stores a clone of each edited row in
 * pendingAnswerEdits, keyed by the row object, and restarts a 650 ms timer. When the timer fires
 * it calls FlushAnswerEditsAsync, which a semaphore keeps to one run at a time. That method saves
 * batches until nothing is pending; if a save fails it persists the edits locally and shows the
 * retry button.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
namespace Evrovia.Windows;
public partial class MainWindow {
    private void Contact_Click(object sender, RoutedEventArgs e) {
        if (!cloud.SignedIn) { StatusText.Text = "Sign in before sending feedback."; return; }
        new ContactWindow(cloud) { Owner = this }.ShowDialog();
    }
    /// <summary>
    /// The row is copied so later grid edits do not change the saved baseline.
    /// </summary>
    private static ProfileRow CloneProfile(ProfileRow row) => new() { Key = row.Key, Label = row.Label, Value = row.Value, Kind = row.Kind };
    private void RememberContextBaseline() {
        savedProfile = Profile.Select(CloneProfile).ToArray();
        savedAnswers.Clear();
        // The key is the trimmed label, so if two answers share a label, the later one wins.
        foreach (var answer in Answers) savedAnswers[answer.Label.Trim()] = CloneAnswer(answer);
        contextBaselineReady = true;
        ContextEditStatus.Text = "";
    }
    private bool ContextHasEdits() {
        if (!contextBaselineReady) return false;
        // Each grid gets two CommitEdit calls: the first commits the cell and the second the row,
        // so values still being typed are counted.
        ProfileGrid.CommitEdit(); ProfileGrid.CommitEdit(); AnswersGrid.CommitEdit(); AnswersGrid.CommitEdit();
        // A profile row with no baseline entry counts as edited unless its value is null. Answers
        // with blank labels are ignored, and a new label counts as an edit.
        return Profile.Any(row => savedProfile.FirstOrDefault(saved => saved.Key == row.Key)?.Value != row.Value) ||
            Answers.Any(row => !string.IsNullOrWhiteSpace(row.Label) && (!savedAnswers.TryGetValue(row.Label.Trim(), out var saved) || saved.Value != row.Value));
    }
    private void InitializeContextWorkspace() {
        answerSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(650) };
        // The timer is stopped first, so each burst of edits gives one flush. Errors are swallowed
        // here because the flush has already set the status text and the retry button.
        answerSaveTimer.Tick += async (_, _) => { answerSaveTimer.Stop(); try { await FlushAnswerEditsAsync(); } catch (Exception) { } };
        // An empty search shows every answer. Otherwise the search is a case-insensitive substring
        // match on label, a space and value.
        CollectionViewSource.GetDefaultView(Answers).Filter = value => value is AnswerRow row && (ContextSearchInput.Text.Trim() is not { Length: > 0 } query || (row.Label + " " + row.Value).Contains(query, StringComparison.OrdinalIgnoreCase));
    }
    private static AnswerRow CloneAnswer(AnswerRow row) => new() { Id = row.Id, Label = row.Label, Value = row.Value, Type = row.Type, Options = row.Options.ToArray(), Include = row.Include };
    private void QueueAnswerEdit(AnswerRow row) {
        if (!cloud.SignedIn || string.IsNullOrWhiteSpace(row.Label) || !AutoApplyPolicy.Answerable(row.Label, row.Type)) return;
        // Pending edits from a previous account are dropped when the user changes.
        if (answerEditOwner != cloud.UserId) { pendingAnswerEdits.Clear(); answerEditOwner = cloud.UserId; }
        var clone = CloneAnswer(row); clone.Include = true;
        // Clearing a value withdraws that row's pending edit instead of saving an empty answer.
        if (string.IsNullOrWhiteSpace(clone.Value)) pendingAnswerEdits.Remove(row);
        else pendingAnswerEdits[row] = clone;
        AnswerSaveStatus.Text = pendingAnswerEdits.Count == 0 ? "Your edits save to Context automatically." : "Saving answers to Context…";
        RetryAnswerSaveButton.Visibility = Visibility.Collapsed;
        // Restarting the timer debounces edits: edits at 0 ms and 400 ms give one save at about
        // 1050 ms.
        answerSaveTimer?.Stop();
        if (pendingAnswerEdits.Count > 0) answerSaveTimer?.Start();
    }
    private async Task FlushAnswerEditsAsync() {
        answerSaveTimer?.Stop();
        await answerFlushGate.WaitAsync();
        try {
            while (pendingAnswerEdits.Count > 0) {
                if (!cloud.SignedIn || answerEditOwner != cloud.UserId) { pendingAnswerEdits.Clear(); return; }
                // A snapshot is saved, so edits queued during the await stay pending.
                var batch = pendingAnswerEdits.ToArray();
                AnswerSaveStatus.Text = "Saving answers to Context…";
                try { await SaveAnswersAsync(batch.Select(pair => pair.Value)); }
                catch {
                    PersistAnswerEdits();
                    AnswerSaveStatus.Text = "Couldn’t save to Context. Your edits are kept for retry.";
                    RetryAnswerSaveButton.Visibility = Visibility.Visible;
                    throw;
                }
                // An entry is removed only if it is still the clone that was sent. If the row was
                // edited during the save, its newer clone stays and the loop saves it next.
                foreach (var saved in batch) if (pendingAnswerEdits.TryGetValue(saved.Key, out var current) && ReferenceEquals(current, saved.Value)) pendingAnswerEdits.Remove(saved.Key);
            }
            if (answerEditOwner.Length > 0) AnswerSaveStatus.Text = "Answers saved to Context";
            // After a successful flush, the locally persisted copies of the edits are no longer
            // needed.
            if (localWorkspace.PendingAnswerEdits.Count > 0) { localWorkspace.PendingAnswerEdits.Clear(); SaveLocalWorkspace(); }
            RetryAnswerSaveButton.Visibility = Visibility.Collapsed;
        } finally { answerFlushGate.Release(); }
    }
    private async void RetryAnswerSave_Click(object sender, RoutedEventArgs e) => await RunAsync("Saving your answers…", FlushAnswerEditsAsync);
}
