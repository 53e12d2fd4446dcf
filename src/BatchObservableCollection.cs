/*
 * Observable collection that swaps in a whole new sequence while raising a single Reset
 * notification instead of one event per item.
 */
using System.Collections.ObjectModel;

namespace Evrovia.Windows;
internal sealed class BatchObservableCollection<T> : ObservableCollection<T> {
    internal void ReplaceWith(IEnumerable<T> values) {
        // Copying to an array first means a sequence built lazily from this collection is read
        // before Clear empties it.
        var replacement = values.ToArray();
        // Equal contents raise no events at all.
        if (this.SequenceEqual(replacement)) return;
        CheckReentrancy();
        Items.Clear();
        // Writing to Items skips per-item events; the three notifications below stand in for all
        // of them.
        foreach (var item in replacement) Items.Add(item);
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
