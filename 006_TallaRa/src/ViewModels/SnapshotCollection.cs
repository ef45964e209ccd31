using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TallaRa.ViewModels;

/// <summary>
/// A collection that takes a whole new frame of items and raises only the notifications
/// needed to get there.
///
/// A wholesale <c>Clear</c> + <c>Add</c> makes a bound items control throw away its rows,
/// scroll position and mouse capture. This collection therefore (1) relates the new frame
/// to the old by key, (2) emits only real remove/insert/replace changes, and (3) falls back
/// to a single reset when that would cost more than a rebuild.
///
/// Same items in the same order → no notification at all.
/// </summary>
public sealed class SnapshotCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Remove/insert/replace updates only: no <c>Clear()</c>, pairing by <paramref name="key"/>
    /// with <paramref name="sameRow"/> deciding whether a row needs redrawing at all. Every
    /// check is done before the first notification, so a rejected attempt has not already
    /// drawn anything.
    ///
    /// While the kept keys keep their relative order, removing the rows that are gone,
    /// replacing the unequal survivors in place and inserting the new rows at their positions
    /// yields the new order exactly. If the kept keys changed order, or keys are duplicated,
    /// the pass rebuilds instead.
    /// </summary>
    internal ListSync Sync<TKey>(IReadOnlyList<T> source, Func<T, TKey> key,
        IEqualityComparer<T>? sameRow = null)
    {
        // Without sameRow, the default comparer falls back to T's own Equals.
        var same = sameRow ?? EqualityComparer<T>.Default;
        var comparer = EqualityComparer<TKey>.Default;

        // The common case is a frame that changed nothing: it must not pay for building keyed
        // maps and hash sets. Positional equality is the same notion of sameness the diff
        // itself uses.
        if (Count == source.Count)
        {
            bool persistent = true;
            // Stops at the first mismatch, so a frame that changed early costs little here.
            for (int i = 0; i < source.Count && persistent; i++)
                persistent = same.Equals(Items[i], source[i]);
            if (persistent) return ListSync.Unchanged;
        }

        // A key must name one row. A duplicate key in the new frame makes the pairing ambiguous,
        // so the pass resets.
        var wanted = new Dictionary<TKey, T>(source.Count);
        foreach (var item in source)
            if (!wanted.TryAdd(key(item), item))
                return Reset(source);

        // rows currently present whose key the new frame still has, in current order; rows
        // with the same key but a different payload are counted as changed
        var kept = new List<TKey>(Count);
        // Catches duplicate keys among the rows currently shown, which the new-frame check cannot
        // see.
        var seen = new HashSet<TKey>();
        int removed = 0;
        int changed = 0;
        foreach (var item in Items)
        {
            var k = key(item);
            // Colliding keys make a row set ambiguous (two rows, one slot): a reset is the only
            // honest answer.
            if (!seen.Add(k)) return Reset(source);
            if (!wanted.TryGetValue(k, out var next)) { removed++; continue; }
            kept.Add(k);
            if (!same.Equals(item, next)) changed++;
        }

        // the kept keys must appear in the new frame in the same relative order:
        // rows added → ok / order moves → reset / rows removed → ok
        int p = 0;
        // p only moves forward, so each kept key must be found after the previous one. For
        // example, current A,B,C and new B,A gives kept A,B: A is found at 1, B is searched from
        // 2, not found, and the pass resets.
        foreach (var k in kept)
        {
            while (p < source.Count && !comparer.Equals(key(source[p]), k)) p++;
            // a kept key not found further on means the order moved
            if (p == source.Count) return Reset(source);
            p++;
        }

        // New rows to insert. 10 source rows with 7 kept gives 3. The limit below is half the new
        // frame with a floor of 8: 40 rows allow 20 changes, 10 rows allow 8.
        int add = source.Count - kept.Count;

        // Once most rows would be removed, inserted or replaced, one reset is cheaper than
        // many single notifications in a row.
        if (removed + add + changed > Math.Max(8, source.Count / 2)) return Reset(source);

        // Removing back to front keeps the indexes of rows not yet visited valid.
        for (int i = Count - 1; i >= 0; i--)
            if (!wanted.ContainsKey(key(Items[i]))) RemoveAt(i);

        // After the removals, Items holds the kept rows in new-frame order. So at each i the key
        // either matches, and the row is replaced only if it differs, or the new row is inserted
        // there.
        for (int i = 0; i < source.Count; i++)
        {
            if (i < Count && comparer.Equals(key(Items[i]), key(source[i])))
            {
                if (!same.Equals(Items[i], source[i])) this[i] = source[i];
            }
            else Insert(i, source[i]);
        }
        return ListSync.InPlace;
    }

    /// <summary>
    /// The rebuild path, taken in one move: the items are replaced and a single
    /// <c>Reset</c> notification is raised.
    /// </summary>
    internal ListSync Reset(IReadOnlyList<T> source)
    {
        // Same guard the base mutators apply: it refuses a change made from inside a
        // CollectionChanged handler.
        CheckReentrancy();
        // Writing to Items directly raises nothing, so the three notifications below are the only
        // ones this rebuild sends.
        Items.Clear();
        foreach (var item in source) Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the indexer property name bindings watch for.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        return ListSync.Rebuilt;
    }
}
