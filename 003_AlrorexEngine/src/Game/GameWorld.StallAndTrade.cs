/*
 * Turns incoming server packets about the player's own store and live trade into state kept in
 * GameWorld, and builds copies of that state under the _gate lock. Store replies (0xB0BA) and
 * store entity actions (0x30B7) update _stall's items, selling flag, title, visitors and sales
 * history. The local request methods set pending states (Opening, Closing, PendingTitle). Server
 * replies then confirm those states, or StallRequestFailed rolls them back. Trade packets enter
 * through OnTradePacket, OnTradeInvite and OnTradeOperation and act on a single _trade session, in
 * which any change to an offer goes through InvalidateOffer and FinishTrade ends the session.
 * Before building a snapshot, StallInfo and StallViewLocked run StallSyncLocked, so a world reload
 * after the last store state change first marks the store closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Thread-safe snapshot owner for passive world-game packets.
/// </summary>
public sealed partial class GameWorld
{
    // --- own private store (0xB0BA replies, 0x30B7 store actions) --

    // Stores only the observed owner's own store state. Packet text and action
    // formats are SourceOnly.
    private void OnStallUpdateReply(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // Without a loaded player there is no owner whose store could be tracked, so the packet is
        // dropped unread.
        if (_player is null) return;
        byte result = p.ReadByte();
        // A packet that carries only the result byte cannot say which part of the store it
        // concerns, so the state is left as it is and a warning is recorded.
        if (p.Remaining == 0)
        {
            AddWarning($"0xB0BA (tezgâh güncellemesi) sonuç {result}: tür baytı yok; tezgâh durumu değiştirilmedi.");
            return;
        }
        byte action = p.ReadByte();
        // Maps sub-action codes to labels used in LastEvent text. An unmapped code falls back to a
        // generic label, so action 9 yields "tür 9".
        var whatMap = new Dictionary<byte, string>
        {
            [1] = "eşya güncelle", [2] = "eşya ekle", [3] = "eşya çıkar",
            [4] = "pazar kipi", [5] = "satış durumu", [6] = "mesaj", [7] = "başlık",
        };
        string what = whatMap.GetValueOrDefault(action, $"tür {action}");
        // Any result other than 1 is a rejection. The server's code is the optional trailing
        // ushort and is read only when at least two bytes remain.
        if (result != 1)
        {
            ushort? serverCode = p.Remaining >= 2 ? p.ReadUShort() : null;
            StallTouch($"0xB0BA tür {action} ret ({SourceOnly})");
            // A rejected title change (action 7) drops the pending title, so a later successful
            // type 7 cannot apply it. Other rejections keep any pending title.
            _stall.PendingTitle = action == 7 ? null : _stall.PendingTitle;
            _stall.LastEvent = $"Tezgâh {what} reddedildi (0xB0BA sonuç {result}): "
                + (serverCode.HasValue ? StallEvidence.CodeText(serverCode.Value) : "kod yok");
            return;
        }
        switch (action)
        {
            case 1: // update one store slot
            {
                // Payload order is slot byte, amount ushort, line total ulong, then an optional
                // ushort.
                byte slot = p.ReadByte();
                ushort amount = p.ReadUShort();
                ulong lineTotal = p.ReadULong();
                if (p.Remaining >= 2) p.ReadUShort(); // per-item time unit, unused
                StallTouch($"0xB0BA tür 1 ({SourceOnly})");
                // Only a slot already in the local list is changed. An unknown slot is not added
                // and shows up only in LastEvent.
                int index = _stall.Items.FindIndex(x => x.Slot == slot);
                // The `with` expression builds a changed copy of the entry, which is stored back
                // at the same index.
                if (index >= 0) _stall.Items[index] = _stall.Items[index] with { Amount = amount, TotalPrice = lineTotal };
                _stall.LastEvent = $"Tezgâh yeri {slot} güncellendi: ×{amount}, yer fiyatı {StallMath.Gold(lineTotal)}";
                break;
            }
            case 2 or 3:
            {
                // Add and remove replies both carry the whole store list, so the local list is
                // replaced rather than patched.
                p.ReadUShort(); // skipped, unused
                List<StallEntry> listed = ReadStallList(p);
                StallTouch($"0xB0BA tür {action} ({SourceOnly})");
                // Parsing finishes before Clear, so if ReadStallList throws, the previous list
                // stays intact.
                _stall.Items.Clear();
                _stall.Items.AddRange(listed);
                _stall.LastEvent = $"Tezgâh {what}: sunucu listesi {listed.Count} yer";
                break;
            }
            case 4:
            {
                byte mode = p.ReadByte();
                StallTouch($"0xB0BA tür 4 ({SourceOnly})");
                _stall.LastEvent = $"Tezgâh pazar kipi {mode} (0xB0BA tür 4)";
                break;
            }
            case 5: // open/close store for sale
            {
                bool open = p.ReadBool();
                if (p.Remaining >= 2) p.ReadUShort(); // unknown variable
                StallTouch($"0xB0BA tür 5 ({SourceOnly})");
                _stall.Selling = open;
                // A close counts as a user pause only if StallUserPausing ran before this reply.
                // The request flag is reset on every type-5 reply, so it cannot carry over to a
                // later close.
                _stall.PausedByUser = !open && _stall.PauseRequestedByUser;
                _stall.PauseRequestedByUser = false;
                // An open confirmation promotes any state, such as Opening, to Open. A close only
                // clears Selling and leaves State unchanged.
                if (open && _stall.State != StallState.Open) _stall.State = StallState.Open;
                _stall.LastEvent = open
                    ? "Tezgâh satışa açıldı (açılış onayı 0xB0BA tür 5)"
                    : "Tezgâh satışa kapatıldı, düzenleme kipinde (0xB0BA tür 5)";
                break;
            }
            case 6:
            {
                string message = p.ReadString();
                StallTouch($"0xB0BA tür 6 ({SourceOnly})");
                _stall.LastEvent = $"Tezgâh mesajı: '{message}'";
                break;
            }
            case 7:
            {
                StallTouch($"0xB0BA tür 7 ({SourceOnly})");
                // Type 7 carries no title text. The title applied is the one stored earlier by
                // StallRequestStarting, and Title stays unchanged when nothing is pending.
                var requested = _stall.PendingTitle;
                if (requested is not null) _stall.Title = requested;
                _stall.PendingTitle = null;
                _stall.LastEvent = $"Tezgâh başlığı değişti: '{_stall.Title}' (0xB0BA tür 7)";
                break;
            }
            default:
                // The unread bytes are left in the packet.
                AddWarning($"0xB0BA bilinmeyen tezgâh güncelleme türü {action} ({p.Remaining} bayt okunmadı); tezgâh durumu değiştirilmedi.");
                break;
        }
    }

    // Only 0x30B7 subactions 1/2/3 are handled. Sales are recorded only while
    // our own store is open for sale.
    private void OnStallEntityAction(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (_player is null) return;
        byte action = p.ReadByte();
        // Sub-action 3 is a sale notice: slot byte, buyer name, then the store list that remains
        // after the sale.
        if (action == 3)
        {
            byte slot = p.ReadByte();
            string buyer = p.ReadString();
            // The remaining list is read before the Open check, so the whole payload is consumed
            // even when the sale is not recorded.
            var remaining = ReadStallList(p);
            if (_stall.State != StallState.Open)
            {
                AddWarning($"0x30B7 satış bildirimi (yer {slot}, alıcı {buyer}) geldi ama tezgâhımız kurulu görünmüyor; kaydedilmedi.");
                return;
            }
            StallTouch($"0x30B7 tür 3 ({SourceOnly})");
            var when = DateTime.UtcNow;
            // The sold item is looked up in the list as it was before this sale. The replacement
            // further down must therefore come after this lookup, or the sold slot would already
            // be gone.
            var sold = _stall.Items.FirstOrDefault(x => x.Slot == slot);
            // The name falls back from the referenced item name to the item id. When the slot was
            // not in the list, it falls back to a slot marker.
            string name = sold?.Item.Ref?.Name ?? (sold is null ? $"yer {slot} (listede yoktu)" : $"eşya {sold.Item.ItemId}");
            // A sale from an unlisted slot is recorded with item id 0, amount 0 and price 0.
            var sale = new StallSaleView(when, sold?.Item.ItemId ?? 0, name, sold?.Amount ?? 0, sold?.TotalPrice ?? 0, buyer)
            {
                StallSlot = slot,
                Source = $"0x30B7 tür 3 — {SourceOnly}",
                Icon = sold?.Item.Ref?.Icon ?? string.Empty,
            };
            _stall.Sales.Add(sale);
            // SalesTotal counts every recorded sale, while Sales keeps only the newest
            // StallMaxSales entries. With a cap of 50, the 51st sale removes the first entry but
            // SalesTotal reads 51.
            _stall.SalesTotal++;
            if (_stall.Sales.Count > StallMaxSales) _stall.Sales.RemoveAt(0);
            _stall.Items.Clear();
            _stall.Items.AddRange(remaining);
            // Reports a sales gold reason to the stats tracker, stamped with the sale time.
            _stats.OnReason(GoldReason.Sales, when);
            string saleText = sold is null
                ? $"Tezgâh satışı: yer {slot} → {buyer} (satılan eşya listemizde yoktu; tutar bilinmiyor)"
                : $"Tezgâh satışı: {name} ×{sold.Amount} → {buyer}, {StallMath.Gold(sold.TotalPrice)} altın";
            _stall.LastEvent = saleText;
            Note("Tezgâh", saleText);
            // An empty remaining list means nothing is left to sell, so the sold-out time is
            // stamped.
            if (remaining.Count == 0)
            {
                _stall.SoldOutUtc = when;
                Note("Tezgâh", "Tezgâhta satılacak ürün kalmadı");
            }
            return;
        }

        switch (action)
        {
            case 1 or 2:
            {
                // Sub-actions 1 and 2 carry a visitor's unique id. The id is read even when the
                // store is not open, so the payload is consumed.
                uint uniqueId = p.ReadUInt();
                if (_stall.State != StallState.Open) return;
                StallTouch($"0x30B7 tür {action} ({SourceOnly})");
                // Sub-action 2 adds the visitor and 1 removes it. Only the count of Visitors
                // reaches StallView.
                if (action == 2) _stall.Visitors.Add(uniqueId);
                else _stall.Visitors.Remove(uniqueId);
                break;
            }
            default:
                AddWarning($"0x30B7 bilinmeyen tezgâh eylemi {action} ({p.Remaining} bayt okunmadı).");
                break;
        }
    }

    /// <summary>
    /// Reads store entries until the 0xFF sentinel. Each entry is a slot byte, an item body, an
    /// amount byte, a time ushort and a price ulong.
    /// </summary>
    private List<StallEntry> ReadStallList(Packet p)
    {
        var list = new List<StallEntry>();
        while (true)
        {
            byte slot = p.ReadByte();
            if (slot == 0xFF) return list; // store-list sentinel
            // Rejects any slot of 10 or more, and an eleventh entry before the sentinel. For
            // example, ten entries in slots 0–9 followed by any byte other than 0xFF throw
            // GameParseException.
            if (slot >= 10 || list.Count >= 10)
                throw new GameParseException($"tezgâh listesinde geçersiz yer {slot} (en çok {10} yer, 0–9)");
            ItemData item = AlrorexParsers.ReadItem(p, _refs, slot);
            byte amount = p.ReadByte();
            ushort time = p.ReadUShort(); // unused store time
            ulong price = p.ReadULong();
            list.Add(new StallEntry(slot, item, amount, time, price));
        }
    }

    // A world reload after the last store state change counts as the store closing.
    private void StallSyncLocked()
    {
        // Treats the store as closed only when all of these hold: its state is Opening, Open or
        // Closing, a world load time is known, that load is later than the last store state
        // change, and that change time was ever set (MinValue means it never was).
        if (_stall.State is StallState.Opening or StallState.Open or StallState.Closing &&
            WorldLoadedUtc is { } loaded &&
            loaded > _stall.StateUtc &&
            _stall.StateUtc != DateTime.MinValue)
        {
            // Moving StateUtc to now makes the load time no longer later than it, so repeated
            // calls do not close the store again until another reload.
            _stall.Version++;
            _stall.StateUtc = DateTime.UtcNow;
            // The user's close request is captured and cleared first. ClosedByUser is written
            // after StallClosed returns, so it replaces whatever StallClosed leaves there.
            bool requestedByUser = _stall.CloseRequestedByUser;
            _stall.CloseRequestedByUser = false;
            StallClosed("dünya yeniden yüklendi (ışınlanma/yeniden giriş); tezgâh kapanmış sayıldı — sunucu bildirimi yok, doğrulanmadı", null);
            _stall.ClosedByUser = requestedByUser;
        }
    }

    /// <summary>
    /// Builds the public store snapshot under the lock, after the reload check. Items is copied
    /// with ToList, so later list changes do not reach the caller.
    /// </summary>
    public StallSnapshotInfo StallInfo()
    {
        lock (_gate)
        {
            StallSyncLocked();
            return new StallSnapshotInfo(
                _stall.State, _stall.Selling, _stall.Title, _stall.Items.ToList(),
                _stall.SalesTotal, _stall.ClosedByUser, _stall.ClosedUtc,
                _stall.Version, _stall.PausedByUser);
        }
    }

    public IReadOnlyList<StallSaleView> StallSales()
    {
        // Returns a copy of the sales history, taken under the lock.
        lock (_gate) return _stall.Sales.ToList();
    }

    // Open/close/title requests and their immediate pending states.
    internal void StallRequestStarting(StallRequestKind kind, string? title, bool byUser)
    {
        lock (_gate)
        {
            // Any request marks the store active, which makes StallViewLocked return a view from
            // then on.
            _stall.Active = true;
            // Version and _revision change on every request, whatever its kind.
            _stall.Version++;
            _stall.StateUtc = DateTime.UtcNow;
            switch (kind)
            {
                case StallRequestKind.Create:
                    _stall.State = StallState.Opening;
                    // The title stays pending until a successful 0xB0BA type 7 moves it into
                    // Title.
                    _stall.PendingTitle = title;
                    _stall.LastEvent = $"Tezgâh kurma isteği gönderiliyor: '{title}'";
                    break;
                case StallRequestKind.Destroy:
                    // Close moves to Closing only from Open; a store still opening
                    // keeps its state.
                    if (_stall.State == StallState.Open) _stall.State = StallState.Closing;
                    // The flag is read by StallSyncLocked, and cleared by StallRequestFailed if
                    // the close fails.
                    _stall.CloseRequestedByUser = byUser;
                    _stall.LastEvent = byUser ? "Kullanıcı tezgâhı kapatıyor" : "Otomatik tezgâh kapatıyor";
                    break;
                case StallRequestKind.Rename:
                    _stall.PendingTitle = title;
                    break;
            }
            _revision++;
        }
    }

    internal void StallUserPausing()
    {
        // Read and then reset by the next 0xB0BA type-5 reply.
        lock (_gate) _stall.PauseRequestedByUser = true;
    }

    internal void StallRequestFailed(StallRequestKind kind, string reason)
    {
        // A state is rolled back only if it still holds the pending value. A failed Create changes
        // Opening to Failed, and a failed Destroy returns Closing to Open. Version, LastEvent and
        // _revision are updated in every case.
        lock (_gate)
        {
            _stall.Version++;
            switch (kind)
            {
                case StallRequestKind.Create when _stall.State == StallState.Opening:
                    _stall.State = StallState.Failed;
                    _stall.PendingTitle = null;
                    break;
                case StallRequestKind.Destroy when _stall.State == StallState.Closing:
                    _stall.State = StallState.Open;
                    _stall.CloseRequestedByUser = false;
                    break;
                case StallRequestKind.Rename:
                    _stall.PendingTitle = null;
                    break;
            }
            _stall.LastEvent = reason;
            _revision++;
        }
    }

    public void SetStallAuto(bool active, string status)
    {
        lock (_gate)
        {
            // When neither value changes, _revision is not incremented, so observers keyed on it
            // see no change.
            if (_stall.AutoActive == active && _stall.AutoStatus == status) return;
            _stall.AutoActive = active;
            _stall.AutoStatus = status;
            _revision++;
        }
    }

    private StallView? StallViewLocked()
    {
        StallSyncLocked();
        // There is no view when no store request was ever made, auto mode is off and the auto
        // status is empty.
        if (!_stall.Active && !_stall.AutoActive && _stall.AutoStatus.Length == 0) return null;
        // Item views fall back to an empty code and icon, and to a name built from the item id,
        // when an item has no reference data.
        return new StallView(_stall.State, _stall.Title)
        {
            Items = _stall.Items.Select(e => new StallItemView(e.Slot, e.SourceSlot, e.Item.ItemId, e.Item.Ref?.Code ?? string.Empty, e.Item.Ref?.Name ?? $"eşya {e.Item.ItemId}", e.Amount, e.UnitPrice, e.Item.OptLevel, e.Item.Ref?.Icon ?? string.Empty) { TotalPrice = e.TotalPrice }).ToList(),
            Sales = _stall.Sales.ToList(),
            LastEvent = _stall.LastEvent,
            OpenedUtc = _stall.OpenedUtc,
            ClosedByUser = _stall.ClosedByUser,
            AutoActive = _stall.AutoActive,
            AutoStatus = _stall.AutoStatus,
            Selling = _stall.Selling,
            Visitors = _stall.Visitors.Count,
            ClosedUtc = _stall.ClosedUtc,
            CloseReason = _stall.CloseReason,
            SoldOutUtc = _stall.SoldOutUtc,
            LastServerPacket = _stall.LastPacket,
        };
    }

    public CharacterSummary? Summary(DateTime utc)
    {
        PlayerData? p;
        StatsView stats;
        string guild;
        long exp;
        lock (_gate)
        {
            p = _player;
            // With no player there is no summary. Everything below is read inside the same lock.
            if (p is null) return null;
            stats = _stats.View(utc);
            guild = GuildViewLocked().Name;
            // Race is derived from the model's country: 0 gives Chinese, 1 gives European, and
            // anything else gives an empty string. ExpToNext is null when the level is missing
            // from LevelExp or maps to zero.
            return new CharacterSummary
            {
                Utc = utc,
                Name = p.Name,
                Server = _server,
                Race = p.ModelRef?.Country switch { 0 => "Chinese", 1 => "European", _ => string.Empty },
                Guild = string.IsNullOrWhiteSpace(guild) ? null : guild,
                Level = p.Level,
                Exp = p.Exp,
                ExpToNext = _refs.LevelExp.TryGetValue(p.Level, out exp) && exp > 0 ? exp : null,
                SkillPoints = p.SkillPoints,
                Gold = p.Gold,
                Hp = p.Hp,
                MaxHp = p.MaxHp,
                Mp = p.Mp,
                MaxMp = p.MaxMp,
                AttributesKnown = p.StatsKnown,
                Str = p.Str,
                Int = p.Int,
                StatPoints = p.StatPoints,
                Alive = p.State.Alive,
                Session = stats.Session,
                Total = stats.Total,
                SessionStartUtc = stats.SessionStartUtc,
            };
        }
    }

    private bool OnTradeInvite(byte type, uint player, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // Only type 1 is a trade invite. Returning false lets other invite types be handled
        // elsewhere.
        if (type != 1) return false;
        string name = TradePartnerName(player);
        // A repeat invite from the same player replaces the old entry and moves it to the end. The
        // list is then trimmed from the oldest entry down to MaxTradeRequests.
        _tradeRequests.RemoveAll(r => r.PlayerUid == player);
        _tradeRequests.Add(new TradeRequestView(player, name, DateTime.UtcNow));
        while (_tradeRequests.Count > MaxTradeRequests) _tradeRequests.RemoveAt(0);
        Note("Davet", $"Takas isteği: {name} (yanıt gönderilmez: istek biçimi ALROREX'da doğrulanmadı)");
        return true;
    }

    // The live trade of the single logged-in player. Only identified packets
    // are reduced here; anything else returns false.
    private bool OnTradePacket(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        switch (p.Opcode)
        {
            // A fixed set of opcodes is handled here. 0x3085 carries the partner's uid directly.
            case 0x3085: OpenTradeWindow(p.ReadUInt(), "0x3085"); return true;
            case 0x308C: OnTradeItems(p, raise); return true;
            case 0x3087: OnTradeCompleted(); return true;
            case 0x3088: OnTradeCancelled(); return true;
            case 0xB081: OnTradeStartReply(p); return true;
        }
        // Other opcodes are matched against the notice formats from TradeFormats. Returning false
        // means the packet is not a trade packet.
        if (TradeFormats.Notice(p.Opcode) is { } notice)
        {
            OnTradeNotice(notice, p); return true;
        }
        return false;
    }

    private bool OnTradeOperation(byte type, Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // Only operation types 4, 5 and 13 belong to trades. Any other type returns false.
        if (type is not (4 or 5 or 13)) return false;

        string action = type switch
        {
            4 => "takasa eşya kondu (SP_ADD_EXCHANGE)",
            5 => "takastan eşya çıkarıldı (SP_DEL_EXCHANGE)",
            _ => "altın teklifi güncellendi (SP_UPDATE_EXCHANGE_GOLD)",
        };
        var trade = _trade;
        // With no open window, the packet still counts as handled (true), but its contents are
        // left unread.
        if (trade is null || !trade.Active || !trade.WindowOpen)
        {
            AddWarning($"Takas: açık pencere yokken 0xB034 tür {type} ({action}) geldi; içeriği okunmadı.");
            return true;
        }
        // Any offer change invalidates earlier locks and approvals. The returned flag says whether
        // any were actually dropped.
        bool dropped = InvalidateOffer(trade);
        if (type == 13) trade.MyGoldKnown = false; // contents unread: stale amount must not be used
        TradeEvent(trade, $"Sunucu: {action} (0xB034 tür {type}; içerik biçimi kaynakta yok, okunmadı; sürüm {trade.Revision})" +
                          (dropped ? ": önceki kilit/onay geçersiz" : string.Empty));
        return true;
    }

    // 0xB081 is the server's verdict on a trade request: on success it opens
    // the window, otherwise it ends a trade still waiting for its window.
    private void OnTradeStartReply(Packet p)
    {
        byte result = p.ReadByte();
        // On success the payload continues with the partner's uid.
        if (result == 1) { OpenTradeWindow(p.ReadUInt(), "0xB081"); return; }

        // Up to eight trailing bytes are shown in hex in the rejection text.
        string extra = p.Remaining > 0 ? $", ham {Convert.ToHexString(p.ReadBytes(Math.Min(p.Remaining, 8)))}" : string.Empty;
        var reply = $"Sunucu takas isteğini reddetti (0xB081 sonuç {result}{extra}; ret kodunun anlamı kaynakta yok)";
        var waiting = _trade;
        // A rejection ends only a session that is active and still waiting for its window.
        // Otherwise it is only logged as a warning.
        if (waiting is not null && waiting.Active && !waiting.WindowOpen) { FinishTrade(waiting, TradeState.Failed, reply); return; }
        AddWarning("Takas: " + reply + "; bekleyen takas isteğimiz yokken geldi, uygulanmadı.");
    }

    private void OpenTradeWindow(uint uid, string via)
    {
        string name = TradePartnerName(uid);
        var session = _trade;
        // For the same partner, a repeated open notice is only logged. A first notice marks the
        // window open and gives the session a new revision.
        if (session is not null && session.Active && session.PartnerUid == uid)
        {
            if (session.WindowOpen) { TradeEvent(session, $"Pencere açılış bildirimi yinelendi ({via})."); return; }
            session.WindowOpen = true;
            session.PartnerName = name;
            session.Revision = ++_tradeRevisionSeq;
        }
        else
        {
            // A server-created window while another trade is still recorded:
            // that trade is over now.
            if (session is not null && session.Active)
                FinishTrade(session, TradeState.Failed, $"Sunucu başka oyuncuyla ({name}) takas penceresi açtı ({via}); bu takas sonuçlanmadan kapandı sayıldı.");
            // The new session replaces _trade. Revisions come from the shared _tradeRevisionSeq,
            // so they keep increasing across sessions.
            session = _trade = new TradeSession { PartnerUid = uid, PartnerName = name, StartedUtc = DateTime.UtcNow, WindowOpen = true, Revision = ++_tradeRevisionSeq };
        }
        TradeEvent(session, $"Takas penceresi açıldı ({via}, sunucu): {name}. Kaynak: OasisBot biçimi, ALROREX'da doğrulanmadı.");
        // Any pending invite from this partner is removed once the window is open.
        _tradeRequests.RemoveAll(r => r.PlayerUid == uid);
    }

    // U32 owner + u8 count, then per item an own-bag source slot (own list
    // only), a trade slot and an item body; leftover bytes mark the list unread.
    private void OnTradeItems(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        uint ownerUid = p.ReadUInt();
        byte count = p.ReadByte();
        var session = _trade;
        if (session is null || !session.Active || !session.WindowOpen)
        {
            AddWarning($"Takas: açık pencere yokken eşya listesi geldi (0x308C, sahip {ownerUid:X8}, {count} eşya); okunmadı.");
            return;
        }
        // The list is ours when its owner matches our player's uid. With no player, the comparison
        // is against null and gives false.
        bool mine = ownerUid == _player?.UniqueId;
        var items = new List<TradeItemView>(count);
        string? problem = null;
        try
        {
            for (int i = 0; i < count; i++)
            {
                // The source-slot byte is read only for our own items. Reading it for a partner
                // list would shift every later field.
                byte? from = mine ? p.ReadByte() : null; // own-bag source slot; absent for a partner item
                byte toSlot = p.ReadByte();              // trade slot
                ItemData item = AlrorexParsers.ReadItem(p, _refs, 255);
                items.Add(new TradeItemView(toSlot, from, item.ItemId, item.Ref?.Code ?? string.Empty,
                    item.Ref?.Name ?? item.ItemId.ToString(), item.Amount, item.OptLevel, item.Ref?.Icon ?? string.Empty)
                {
                    Rare = item.Ref?.IsRare ?? false,
                });
            }
            // Leftover bytes mean the assumed format did not match, so the list counts as unread
            // even though every item parsed.
            if (p.Remaining > 0)
                problem = $"{count} eşya okundu ama pakette {p.Remaining} bayt arttı (OasisBot biçimi tutmadı)";
        }
        catch (Exception ex) when (ex is PacketReadException or GameParseException)
        {
            problem = $"{count} eşyadan {items.Count} tanesi okunabildi: {ex.Message}";
        }
        if (problem is not null)
        {
            // A partly read list is discarded whole. Only the problem text is stored, and it
            // blocks lock and final approval.
            items.Clear();
            AddWarning($"0x308C takas eşya listesi okunamadı: {problem}");
            raise(WorldEventKind.ParseWarning, $"0x308C takas eşya listesi okunamadı: {problem}", null, null);
        }

        // A list that disagrees with the claimed owner is not stored as the
        // other player's offer.
        bool contradicts = !mine && ownerUid != session!.PartnerUid;
        var current = mine ? session!.Mine : session!.Theirs;
        var storedProblem = mine ? session!.MyProblem : session.TheirProblem;
        // An identical repeat with no current or stored problem leaves the revision, locks and
        // approvals untouched.
        if (problem is null && storedProblem is null && !contradicts && current.SequenceEqual(items))
        {
            TradeEvent(session, $"{(mine ? "Teklifimiz" : "Karşı tarafın teklifi")} aynen yinelendi (0x308C, {items.Count} eşya; sürüm {session.Revision} değişmedi).");
            return;
        }
        bool dropped = InvalidateOffer(session);
        string text;
        if (mine)
        {
            session.Mine = items; session.MyProblem = problem;
            text = $"Teklifimiz güncellendi (0x308C, {items.Count} eşya, sürüm {session.Revision})";
        }
        else
        {
            // A contradicting list is stored as empty, with the reason kept as the partner's
            // problem.
            session.Theirs = contradicts ? [] : items;
            session.TheirProblem = problem ?? (contradicts ? $"listenin sahibi ({ownerUid:X8}) takas ortağı ({session.PartnerUid:X8}) değil" : null);
            text = $"Karşı taraf teklifini değiştirdi (0x308C, {items.Count} eşya, sürüm {session.Revision})";
            if (contradicts) text += $"; listenin sahibi ({ownerUid:X8}) takas ortağı ({session.PartnerUid:X8}) değil — kilit/son onay verilmez";
        }
        if (dropped) text += ": önceki kilit/onay geçersiz";
        if (problem is not null) text += $"; LİSTE OKUNAMADI ({problem}) — kilit/son onay verilmez";
        TradeEvent(session, text);
    }

    // The server's completion announcement is trusted; bag slots are not
    // moved by guesswork.
    private void OnTradeCompleted()
    {
        var trade = _trade;
        if (trade is null || !trade.Active || !trade.WindowOpen)
        {
            AddWarning("Takas: açık pencere yokken tamamlanma bildirimi geldi (0x3087); 'tamamlandı' gösterilmedi.");
            return;
        }
        // Records whether our own approval had been seen before the flags are forced below, so the
        // completion text can warn if it had not.
        bool ownApprovalSeen = trade.MyApproved;
        // The server's completion notice sets all four lock and approval flags, whatever was
        // observed before.
        trade.MyLocked = trade.TheirLocked = trade.MyApproved = trade.TheirApproved = true;
        FinishTrade(trade, TradeState.Completed,
            "Takas tamamlandı (0x3087, sunucu: iki tarafın son onayı sunucuda doğrulandı). Çanta yerleri sunucu ayrıca " +
            "bildirmedikçe güncellenmez (tahminle taşınmaz)." + (ownApprovalSeen ? string.Empty :
            $" UYARI: bu teklif sürümü ({trade.Revision}) için kendi son onayımızın sunucu yanıtı görülmemişti; sunucu yine de tamamlandı bildirdi."));
        AddWarning("Takas tamamlandı (0x3087): çanta ve altın sunucu ayrıca bildirmedikçe güncellenmez; yeni 0x3013/0xB034/0x304E gelene kadar eksik ya da fazla görünebilir.");
    }

    // The cancel packet carries no canceller or reason.
    private void OnTradeCancelled()
    {
        var trade = _trade;
        // Unlike the other trade notices, a cancel is applied even before the window is open.
        if (trade is null || !trade.Active)
        {
            AddWarning("Takas: açık takas yokken iptal bildirimi geldi (0x3088); uygulanmadı.");
            return;
        }
        // CancelRequested separates our own cancel from one by the partner or the server.
        FinishTrade(trade, TradeState.Cancelled,
            trade.CancelRequested ? "İptal isteğimiz sunucuca uygulandı (0x3088)." :
                "Takas iptal edildi (0x3088, sunucu): karşı taraf ya da sunucu iptal etti (iptal eden pakette yok).");
    }

    private void OnTradeNotice(TradeNoticeFormat n, Packet p)
    {
        var trade = _trade;
        if (trade is null || !trade.Active || !trade.WindowOpen) { AddWarning($"Takas: açık pencere yokken bildirim geldi (0x{p.Opcode:X4}, {n.Kind}); uygulanmadı."); return; }
        switch (n.Kind)
        {
            case TradeNoticeKind.PartnerLocked:
                trade.TheirLocked = true;
                TradeEvent(trade, $"Karşı taraf teklifini kilitledi (0x{p.Opcode:X4}, sürüm {trade.Revision}).");
                break;
            case TradeNoticeKind.PartnerApproved:
                // A partner approval is ignored unless both sides have locked.
                if (!trade.MyLocked || !trade.TheirLocked)
                {
                    TradeEvent(trade, $"Karşı tarafın son onay bildirimi iki taraf kilitlemeden geldi (0x{p.Opcode:X4}): uygulanmadı.");
                    break;
                }
                trade.TheirApproved = true;
                TradeEvent(trade, $"Karşı taraf son onayı verdi (0x{p.Opcode:X4}); tamamlanma için sunucu bildirimi (0x3087) bekleniyor.");
                break;
            case TradeNoticeKind.PartnerGold:
            {
                // ReadGold is dereferenced with `!`, so every PartnerGold format must supply it.
                ulong gold = n.ReadGold!(p);
                // A gold change invalidates earlier locks and approvals, just as an item change
                // does.
                bool dropped = InvalidateOffer(trade);
                trade.TheirGold = gold;
                trade.TheirGoldKnown = true;
                TradeEvent(trade, $"Karşı taraf altın teklifini değiştirdi: {gold:N0} (0x{p.Opcode:X4}, sürüm {trade.Revision}){(dropped ? ": önceki kilit/onay geçersiz" : string.Empty)}.");
                break;
            }
        }
    }
}
