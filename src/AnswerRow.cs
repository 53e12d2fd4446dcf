/*
 * Holds one application question and its answer, and raises property-change notifications so bound
 * controls stay in sync. The Label, Value and Options setters turn null into an empty value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Evrovia.Windows;

public sealed class AnswerRow : INotifyPropertyChanged {
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Id { get; set; } = "";
    public string Type { get; set; } = "text";
    string value = "";
    bool include = true;
    string label = "";
    AnswerOption[] options = Array.Empty<AnswerOption>();
    public string Label {
        get => label;
        set { label = value ?? ""; Changed(); }
    }
    public string Value {
        get => value;
        set { this.value = value ?? ""; Changed(); }
    }
    internal bool Required { get; set; }
    internal bool HistoryField { get; set; }
    internal bool RequiresEmployerReview { get; set; }
    internal bool ReviewExistingAnswer { get; set; }
    public AnswerOption[] Options {
        get => options;
        set {
            options = value ?? Array.Empty<AnswerOption>();
            // HasOptions is computed from Options, so it gets its own notification for any control
            // bound to it.
            Changed(); Changed(nameof(HasOptions));
        }
    }
    public bool HasOptions => Options.Length != 0;
    public bool Include {
        get => include;
        set { include = value; Changed(); }
    }
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call Changed() with no
    /// argument.
    /// </summary>
    void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
