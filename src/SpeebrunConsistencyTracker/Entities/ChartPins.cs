/*
 * Keeps the list of labels the user pinned on a chart. Toggle adds or removes a pin, and Locate
 * moves pins to their new places when the chart's layout revision changes. TakeFrom carries the
 * pins over to a new chart and forces them to be located afresh.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.SpeebrunConsistencyTracker.Entities;

/// <summary>
/// Pinned chart labels — hover text the user clicked to keep. The holder is the chart
/// rather than the overlay, so a Replace can carry every pin from the old chart to the
/// new one.
/// </summary>
public sealed class ChartPins
{
    // Layout revision the pins were last located against.
    private int? _locatedAt;

    /// <summary>
    /// Items are kept in the order they were pinned. Locate replaces an entry in place, so a
    /// re-found pin keeps its position in the list.
    /// </summary>
    private readonly List<HoverInfo> _items = new List<HoverInfo>();

    public IReadOnlyList<HoverInfo> Items => _items;
    public int Count => _items.Count;

    /// <summary>Add this element's pin, or remove it if already pinned. Identified by
    /// Key when it has one — an element is what it says it is, not the moment it was
    /// hovered — and by Label for a chart whose markers are nothing to re-find later.</summary>
    public void Toggle(HoverInfo hover)
    {
        // A pin with a key matches another pin with the same key, even if its label text changed.
        // A pin without a key matches on its label.
        int i = hover.Key != null
            ? _items.FindIndex(p => p.Key == hover.Key)
            : _items.FindIndex(p => p.Label == hover.Label);
        if (i >= 0) _items.RemoveAt(i);
        else _items.Add(hover);
    }

    public void Clear() => _items.Clear();

    /// <summary>
    /// Re-find each pin once the layout revision changes. A pin still found takes its
    /// new place; one not found loses its marker if the pins were located before, and
    /// is dropped otherwise.
    /// </summary>
    /// <param name="revision">The layout revision — only a change repositions.</param>
    /// <param name="locate">The chart's Locate().</param>
    /// <returns>True if the pins were re-located.</returns>
    public bool Locate(int revision, Func<string, HoverInfo?> locate)
    {
        // The revision is recorded even when the list is empty, so pins added later are not
        // re-located until the revision changes again.
        if (_locatedAt == revision) return false;
        // The first Locate after construction or TakeFrom drops pins that cannot be found. Later
        // Locates keep them and only clear their marker.
        bool locatedBefore = _locatedAt != null;
        _locatedAt = revision;

        if (_items.Count == 0) return false;

        // Backwards, so losing one does not shift the next.
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            var fresh = locate(_items[i].Key!);
            if (fresh != null)
                _items[i] = fresh;
            else if (locatedBefore)
                _items[i] = _items[i] with { Mark = -1 };
            else
                _items.RemoveAt(i);
        }
        return true;
    }

    /// <summary>Copy the previous chart's pins with their markers reset; they are
    /// located again on the next Locate.</summary>
    public void TakeFrom(ChartPins previous)
    {
        _items.Clear();
        foreach (var pin in previous._items)
            _items.Add(pin with { Mark = -1 });

        // The stored revision is reset, so the next Locate runs whatever revision it is given and
        // removes any pin the new chart cannot find.
        _locatedAt = null;
    }
}
