using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Evrovia.Windows;

/// <summary>
/// A job in the queue. Its posting fields are read live from Data, so a change such as
/// Data["state"] = "applied" shows at once; absent keys read as "". Rows are shared between lists
/// by reference.
/// </summary>
public sealed class JobRow : INotifyPropertyChanged {
    public event PropertyChangedEventHandler? PropertyChanged;
    string? id;
    int? matchScore;
    string[] matchedSkills = [];
    public JsonNode Data { get; init; } = new JsonObject();
    /// <summary>
    /// An Id given at creation wins over Data["id"].
    /// </summary>
    public string Id { get => id ?? Text("id"); init => id = value; }
    public string Url => Text("url");
    public string Title => Text("title");
    public string Company => Text("company");
    public string State => Text("state");
    public string Location => Text("location");
    public string WorkMode => Text("work_mode");
    public bool IsDiscovered { get; init; }
    public int? MatchScore {
        get => matchScore;
        set { matchScore = value; Changed(); Changed(nameof(MatchSummary)); }
    }
    public string[] MatchedSkills {
        get => matchedSkills;
        set { matchedSkills = value ?? []; Changed(); Changed(nameof(MatchSummary)); }
    }
    /// <summary>
    /// On the 0–100 scale the match filter uses.
    /// </summary>
    public string MatchSummary => JobQueuePolicy.MatchScore(this) is not { } score ? "" : $"Match {score}" + (MatchedSkills.Length == 0 ? "" : " · " + string.Join(", ", MatchedSkills));
    public JobQueueGroup? QueueGroup { get; set; }
    public bool IsQueued { get; private set; }
    public bool QueueActionEnabled { get; private set; }
    internal bool Hidden { get; set; }
    internal void UpdateQueueAction(bool queued, bool enabled) {
        // Returns early on no change so bindings are not notified without a change.
        if (IsQueued == queued && QueueActionEnabled == enabled) return;
        IsQueued = queued; QueueActionEnabled = enabled;
        Changed(nameof(IsQueued)); Changed(nameof(QueueActionEnabled));
    }
    string Text(string key) => Data[key]?.ToString() ?? "";
    void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
