/*
 * Builds the visible notification list by merging world and session notifications into one
 * newest-first sequence, then filtering by per-kind settings, the kind filter and chat hiding;
 * Flashing applies the flash setting to fresh items.
 */
using System.Collections.Generic;
using System.Linq;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Merges world and session notifications newest first and applies the display and flash settings.</summary>
public static class NotificationFeed
{
    public const string AllKinds = "Tümü";

    /// <summary>Süzgeç kutusunun seçenekleri: Tümü ve katalogdaki her tür.</summary>
    public static IReadOnlyList<string> Filters { get; } = [AllKinds, .. NotificationCatalog.AllKinds];

    public static IReadOnlyList<NotificationView> Visible(IReadOnlyList<NotificationView> world,
        IReadOnlyList<NotificationView> session, NotificationSettings settings, ChatSettings? chat, string filter)
    {
        // A notification stays only if its kind is shown, it matches the filter (or the filter is
        // AllKinds), and chat does not hide it; a null chat hides nothing.
        bool Keep(NotificationView n) =>
            settings.Shows(n.Kind)
            && (filter == AllKinds || n.Kind == filter)
            && chat?.HidesNotification(n.Kind, n.Text) != true;

        List<NotificationView> visible = new(world.Count + session.Count);
        // Both inputs are read from the end, so each is taken as ordered oldest to newest.
        int w = world.Count - 1;
        int s = session.Count - 1;
        while (w >= 0 || s >= 0)
        {
            // On equal times the world item goes first; world [1, 3] and session [2] yield 3, 2,
            // 1.
            NotificationView n = s < 0 || (w >= 0 && world[w].Utc >= session[s].Utc) ? world[w--] : session[s--];
            if (Keep(n)) visible.Add(n);
        }
        return visible;
    }

    public static IReadOnlyList<NotificationView> Flashing(IEnumerable<NotificationView> fresh,
        NotificationSettings settings, ChatSettings? chat) =>
        fresh.Where(n => settings.Flashes(n.Kind) && chat?.HidesNotification(n.Kind, n.Text) != true).ToList();
}
