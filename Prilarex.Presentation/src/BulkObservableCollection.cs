using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Prilarex.Presentation;

/// <summary>
/// An ObservableCollection that swaps its items in ONE Reset notification instead of one Add per
/// row. Binding re-measures per notification, so a large list refreshes once.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Items is written to directly, so no per-item events fire. The three events at the end stand
    /// in for all of them.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Throws if a handler of this collection's own events is changing it again.
        CheckReentrancy();
        Items.Clear();
        foreach (var item in items) Items.Add(item);
        // "Count" and "Item[]" are the property names bindings listen to, matching what the base
        // class raises.
        OnPropertyChanged(new("Count"));
        OnPropertyChanged(new("Item[]"));
        OnCollectionChanged(new(NotifyCollectionChangedAction.Reset));
    }
}
