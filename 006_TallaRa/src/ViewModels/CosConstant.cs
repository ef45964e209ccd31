using System.Runtime.CompilerServices;

using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

public sealed class ContentClock
{
    private string? _key;

    public DateTime? SinceUtc { get; private set; }
    public DateTime? PrevLookUtc { get; private set; }
    public DateTime? LastLookUtc { get; private set; }

    // Feed one observation. Returns true when the key changed (SinceUtc restamped).
    public bool Observe(string key, DateTime utc)
    {
        if (string.Equals(key, _key, StringComparison.Ordinal))
        {
            // Only a later time moves the look stamp, so an out-of-order observation of the same
            // key never moves it back.
            if (LastLookUtc is not { } prev || utc > prev) LastLookUtc = utc;
            return false;
        }

        _key = key;
        // Keep the last look before the change, so callers can tell how long the change could have
        // gone unseen.
        PrevLookUtc = LastLookUtc;
        // A null key clears SinceUtc. On a fresh clock, a null key matches the initial state and
        // changes nothing.
        SinceUtc = key is null ? null : utc;
        LastLookUtc = utc;
        return true;
    }
}

public readonly record struct CosInputs(WorldSnapshot World, bool InGame, string Connection, Func<uint, string> Species, (DateTime First, DateTime App)? Refreshed, DateTime NowUtc, bool ObserverContinuous);

/// <summary>
/// Guild-vault observer. Keeps one record of the vault, stamped with the
/// character that opened it; a different holder or changed content seeds a
/// new record, an unchanged look only moves LastSeenUtc forward.
/// </summary>
public sealed class GuildStorageBook
{
    public GuildStorageRecord? Record { get; private set; }
    private DateTime? _lastLookUtc;

    public bool Observe(WorldSnapshot w)
    {
        bool seeded = false;

        // Outside Front or Back membership, or with no storage in view, the existing Record is
        // kept, not cleared.
        if (w.Character is { } me
            && w.Guild is { } g && g.Membership is GuildMembership.Own
            && g.Storage is { } s)
        {
            string print = PrintOf(s);
            if (Record is { } r && string.Equals(r.Character, me.Name, StringComparison.Ordinal)
                && string.Equals(r.Print, print, StringComparison.Ordinal))
            {
                if (w.Utc > r.LastSeenUtc) Record = r with { LastSeenUtc = w.Utc };
            }
            else
            {
                // Holder or content changed: seed a new record.
                Record = new GuildStorageRecord(me.Name, g.GuildId, g.Name, s.Gold, s.Capacity,
                    CosInventoryLogic.RowsOf(s), print, w.Utc, w.Utc, _lastLookUtc);
                seeded = true;
            }
        }

        // This must come after seeding, so a new record's PrevLookUtc holds the previous look
        // rather than this one.
        if (_lastLookUtc is not { } prevLook || w.Utc > prevLook) _lastLookUtc = w.Utc;

        return seeded;
    }

    /// <summary>Gold + capacity + grid in one print: any of them moving re-stamps.</summary>
    public static string PrintOf(GuildStorageView s)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(s.Gold).Append('|').Append(s.Capacity);
        // Slot order keeps the print stable whatever order Items arrive in. For example, gold 500,
        // capacity 30 and one item in slot 2 give "500|30|2:7:1:0:100".
        foreach (var it in s.Items.OrderBy(i => i.Slot))
            sb.Append('|').Append(it.Slot).Append(':').Append(it.ItemId).Append(':').Append(it.Amount)
              .Append(':').Append(it.OptLevel).Append(':').Append(it.Durability);
        return sb.ToString();
    }
}

public sealed record GuildStorageRecord(string Character, uint GuildId, string GuildName,
    ulong Gold, int Capacity, IReadOnlyList<CosItemRow> Rows, string Print,
    DateTime FirstSeenUtc, DateTime LastSeenUtc, DateTime? PrevLookUtc);
