/*
 * Brings an observable collection of rows into line with a freshly built, ordered list of items,
 * and reuses the same row object for a key across calls. The caller owns byKey and rows and passes
 * both back on every rebuild, so the two must describe the same rows. By default it removes rows
 * whose key is gone, then moves or inserts rows until their order matches the items. With
 * positions held, it only updates existing rows and appends new ones.
 */
namespace FreeMyMemory.Core.Pages;

using System.Collections.ObjectModel;

/// <summary>
/// Reconciles a bound collection with freshly built items: rows live once per
/// key, survive rebuilds and keep their sort position, so the list never
/// reorders mid-gesture. Pure over the collection, no XAML.
/// </summary>
public static class KeyedSync
{
    /// <param name="ordered">Desired display order; first occurrence per key wins.</param>
    /// <param name="byKey">The page's persistent row objects.</param>
    /// <param name="create">Build a row for a key new this rebuild (not yet in <paramref name="byKey"/>).</param>
    /// <param name="update">Mutate a surviving row in place.</param>
    /// <param name="holdPositions">
    /// Never move or shift an existing row: positions hold and only new rows
    /// append.
    /// </param>
    public static void Apply<TItem, TRow>(
        ObservableCollection<TRow> rows,
        IDictionary<string, TRow> byKey,
        IReadOnlyList<TItem> ordered,
        Func<TItem, string> keyOf,
        Func<TItem, TRow> create,
        Action<TRow, TItem> update,
        bool holdPositions = false)
        where TRow : class
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(byKey);
        ArgumentNullException.ThrowIfNull(ordered);
        ArgumentNullException.ThrowIfNull(keyOf);
        ArgumentNullException.ThrowIfNull(create);
        ArgumentNullException.ThrowIfNull(update);

        // Keys compare ordinally, so keys that differ only in case get separate rows. A key's slot
        // comes from its first occurrence, but the item handed to create or update is the last one
        // with that key: keys a, b, a give the order a, b and use the second a's item.
        var itemOf = new Dictionary<string, TItem>(StringComparer.Ordinal);
        var desired = new List<string>(ordered.Count);
        foreach (var item in ordered)
        {
            var key = keyOf(item);
            if (!itemOf.ContainsKey(key))
            {
                desired.Add(key);
            }
            itemOf[key] = item;
        }

        // In this mode nothing is removed or moved, and rows whose key vanished stay in both rows
        // and byKey without being updated.
        if (holdPositions)
        {
            foreach (var key in desired)
            {
                if (byKey.TryGetValue(key, out var row))
                {
                    update(row, itemOf[key]);
                }
                else
                {
                    row = create(itemOf[key]);
                    byKey[key] = row;
                    rows.Add(row);
                }
            }

            return;
        }

        // Remove rows whose key vanished (reverse scan keeps indices valid).
        var rowKey = new Dictionary<TRow, string>(ReferenceEqualityComparer.Instance);
        // The reverse map works by reference. A row in the collection that byKey does not hold has
        // no key, so it is removed without touching byKey.
        foreach (var (key, row) in byKey)
        {
            rowKey[row] = key;
        }

        for (var i = rows.Count - 1; i >= 0; i--)
        {
            var row = rows[i];
            if (!rowKey.TryGetValue(row, out var key) || !itemOf.ContainsKey(key))
            {
                rows.RemoveAt(i);
                if (key != null)
                {
                    byKey.Remove(key);
                }
            }
        }

        // Walk the desired order: update in place, move only what must move, so a
        // stable reorder never touches rows whose relative order survived.
        for (var target = 0; target < desired.Count; target++)
        {
            var key = desired[target];
            if (byKey.TryGetValue(key, out var row))
            {
                update(row, itemOf[key]);

                // After the removals, earlier slots already hold earlier keys, so current is never
                // below target. For example, rows b, a, c with order a, b, c: a moves from 1 to 0,
                // and b and c stay put. IndexOf is a linear scan, and every row kept in byKey is
                // expected to be in rows.
                var current = rows.IndexOf(row);
                if (current != target)
                {
                    rows.Move(current, target);
                }
            }
            else
            {
                row = create(itemOf[key]);
                byKey[key] = row;
                rows.Insert(target, row);
            }
        }
    }
}
