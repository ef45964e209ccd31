using System;
using System.Linq;
using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>İstemcide "eşya düşürdü" / "PvP öldürüldü" bildirimlerini  <see cref="AttackLog"/>'daki alıcı-bakış
/// atış akışından, <see cref="GameWorld"/> olaylarına tepki vererek üretir. Yalnız okunur — dünyaya dokunmaz; ona
/// tek giden şey <see cref="GameWorld.AddNotification"/> ile eklenen bildirimlerdir.</summary>
public sealed class NotificationWatcher : IDisposable
{
    /// <summary>Düşüş ile onu doğuran yenilgi arasındaki azami süre (<see cref="AttackLog.DeathMergeWindow"/> ile
    /// aynı ölçüt).</summary>
    public static readonly TimeSpan KillWindow = AttackLog.DeathMergeWindow;
    /// <summary>
    /// Only the newest 128 log rows are examined per lookup. With 500 rows the scan covers indices
    /// 499 down to 372, even if older rows are still inside KillWindow.
    /// </summary>
    private const int ScanRows = 128;

    private readonly GameWorld _world;
    private bool _attached;

    private NotificationWatcher(GameWorld world) { _world = world; }

    /// <summary>Kancayı bağlar. Birden fazla izleyici bağlanabilir (<see cref="GameWorld.Event"/> çok abonelidir);
    /// her birinin kendi atılma flag'i vardır.</summary>
    public static NotificationWatcher Attach(GameWorld world)
    {
        var w = new NotificationWatcher(world);
        world.Event += w.OnEvent;
        // Set only after subscribing, so Dispose unsubscribes only a handler that was actually
        // added.
        w._attached = true;
        return w;
    }

    public void Dispose()
    {
        // A second Dispose returns here and does not unsubscribe again.
        if (!_attached) return;
        _attached = false;
        _world.Event -= OnEvent;
    }

    private void OnEvent(WorldEvent e)
    {
        switch (e.Kind)
        {
            case WorldEventKind.Spawned when e.Data is EntityKind k && k == EntityKind.Item && e.UniqueId is { } item:
                OnItemSpawned(item);
                break;
            case WorldEventKind.EntityDied when e.UniqueId is { } uid:
                OnEntityDied(uid);
                break;
            case WorldEventKind.Died:
                OnMyDeath();
                break;
        }
    }

    // --- Düşüş: bir eşya doğdu ve varlıkta onu düşüren kaydedilmiş. Düşüren son KillWindow içinde sizin
    //     vuruşunuzla ölmüşse bildir. Altın düşüşleri bildirilmez. ---
    private void OnItemSpawned(uint item)
    {
        // A DroppedByUid of 0 counts as no dropper, so no notice is raised.
        var drop = _world.Read((_, ents) =>
            ents.TryGetValue(item, out var it) && it.Kind == EntityKind.Item && it.DroppedByUid is { } d and not 0
                ? new Drop(it.Name, it.RefId, it.OptLevel, d)
                : null);
        if (drop is null) return;
        var r = _world.Refs.Item(drop.RefId);
        // Only item refs known to be gold are skipped. An unknown ref (null) still produces a
        // notice.
        if (r is not null && r.IsGold) return;   // altın düşüşleri bildirilmez
        var death = FindDeath(drop.Dropper, x => x.Mine);
        if (death is null) return;   // öldürdüğünüz varlık değil
        // An empty name falls back to the ref id, e.g. "eşya 1234".
        string what = drop.Name.Length > 0 ? drop.Name : $"eşya {drop.RefId}";
        _world.AddNotification("Eşya düşmesi", $"Eşya düştü: {what}{(drop.Plus > 0 ? $" +{drop.Plus}" : string.Empty)} (öldürdüğünüz {Label(death.Target, drop.Dropper)})");
    }

    // --- PvP: başka bir oyuncu karakteri ölüyor ve son ölüm kaydındaki öldüren vuruş sizin ---
    private void OnEntityDied(uint victim)
    {
        // The player's own death and non-character victims are excluded. With no player loaded,
        // nothing is reported.
        var name = _world.Read((pl, ents) =>
            pl is not null && victim != pl.UniqueId && ents.TryGetValue(victim, out var en) && en.Kind == EntityKind.Player
                ? en.Name : null);
        if (name is null) return;
        if (FindDeath(victim, x => x.Mine) is null) return;
        _world.AddNotification("PvP öldürme", $"PvP: {Label(name, victim)} öldürüldü (öldüren vuruş sizin)");
    }

    // --- Kendim öldüm (PvP): hedefi ben olan son ölüm kaydındaki vuran, görünen bir oyuncu karakteriyse bildir. ---
    private void OnMyDeath()
    {
        if (_world.PlayerUniqueId is not { } me) return;
        // Rows with an empty actor or the literal "Ben" are passed over, so the newest row naming
        // someone else is used.
        var killer = FindDeath(me, x => x.Actor.Length > 0 && !string.Equals(x.Actor, "Ben", StringComparison.Ordinal));
        if (killer is null) return;
        string k = killer.Actor;
        // A notice is raised only if a currently known character has exactly this name (ordinal).
        // Otherwise the death is not treated as PvP.
        bool byChar = _world.Read((_, ents) => ents.Values.Any(en => en.Kind == EntityKind.Player && string.Equals(en.Name, k, StringComparison.Ordinal)));
        if (byChar) _world.AddNotification("PvP ölümü", $"PvP: {k} sizi öldürdü");
    }

    // --- Ortak: hedefi eşleşen son "ölüm" kaydı — en yenisi önce, en çok ScanRows satır, KillWindow içinde ---
    private AttackLogView? FindDeath(uint uid, Func<AttackLogView, bool> match)
    {
        var snap = _world.AttackLog.Snapshot();
        // Rows older than this cutoff are ignored even if they fall within ScanRows.
        var since = DateTime.UtcNow - KillWindow;
        for (int i = snap.Count - 1; i >= 0 && i >= snap.Count - ScanRows; i--)
        {
            var row = snap[i];
            if (row.Kind == AttackLogKind.Death && row.TargetId == uid && row.Utc >= since && match(row))
                return row;
        }
        return null;
    }

    /// <summary>
    /// Empty or purely numeric names fall back to the id, e.g. "12345" becomes "#77".
    /// </summary>
    private static string Label(string name, uint uid) => name.Length > 0 && !uint.TryParse(name, out _) ? name : $"#{uid}";

    private sealed record Drop(string Name, uint RefId, byte Plus, uint Dropper);
}
