using System;
using System.Collections.Generic;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// The session's own notifications, kept in time order, capped at <see cref="Capacity"/>. A repeat of the
/// same kind and text within <see cref="DedupeWindow"/> is dropped, as is anything not newer than the last clear.
/// </summary>
public sealed class SessionNotificationLog
{
    public const int Capacity = 200;
    public static readonly TimeSpan DedupeWindow = TimeSpan.FromSeconds(30);

    private readonly List<NotificationView> _items = [];

    public SessionNotificationLog(DateTime? clearedUtc = null)
    {
        ClearedUtc = clearedUtc;
    }

    public DateTime? ClearedUtc { get; private set; }

    public IReadOnlyList<NotificationView> Items => _items;

    public bool Add(NotificationView n)
    {
        // Anything at or before the clear mark is rejected, so re-delivered older entries cannot
        // reappear after a clear.
        if (ClearedUtc is { } cleared && n.Utc <= cleared) return false;
        // Scans newest to oldest. Items 30 s or more newer are skipped, and the scan stops at the
        // first item 30 s or more older, because the list is time-sorted.
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            NotificationView existing = _items[i];
            if (existing.Utc - n.Utc >= DedupeWindow) continue;
            if (n.Utc - existing.Utc >= DedupeWindow) break;
            if (existing.Kind == n.Kind && existing.Text == n.Text) return false;
        }
        int index = _items.Count;
        while (index > 0 && _items[index - 1].Utc > n.Utc) index--;
        _items.Insert(index, n);
        // At most one item over capacity per insert, so dropping the single oldest is enough.
        if (_items.Count > Capacity) _items.RemoveAt(0);
        return true;
    }

    /// <summary>Empties the log and moves the clear mark to the newest item; returns the mark.</summary>
    public DateTime? Clear()
    {
        if (_items.Count > 0)
        {
            DateTime newest = _items[^1].Utc;
            // The mark never moves backward.
            ClearedUtc = ClearedUtc is { } cleared && cleared > newest ? cleared : newest;
        }
        _items.Clear();
        // On an empty log the mark is returned unchanged, possibly null.
        return ClearedUtc;
    }
}
