/*
 * Checks trade commands from the screen against the current world state before they are sent.
 * CheckTrade holds _gate for the whole check. It captures a text description and the trade-state
 * text first, then runs checks for each command kind, comparing the values the screen reported
 * (UID, name, slot, item id, revision) with live state. The result is either a denial reason or a
 * TradeRequestContext holding the resolved partner, item, amount and gold. PartnerChanged,
 * CheckExpected and RevokeReason give reasons shared by several kinds. The same partial keeps a
 * bounded list of unrecognised 0x3080 invite types and builds item, buff and equipped-item view
 * records from reference data.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameWorld
{
    /// <summary>Bir takas komutu ağa gitmeden önce yerel durumla denetlenir.
    ///
    /// Gönderilen her değer ekran anlık görüntüsünden alınır (UID/ad/eşya/yerler); ekranda
    /// görülenle şimdiki durum uyuşmazsa komut reddedilir. Bot çalışırken takas başlatılmaz
    /// ve teklif değiştirilmez.</summary>
    internal TradeCheck CheckTrade(TradeCommand c, bool botRunning)
    {
        // Every read below happens under _gate, so all checks in one call see a single consistent
        // snapshot of player, trade, entities and requests.
        lock (_gate)
        {
            var detail = DescribeTradeCommand(c);
            // Taken before any check, so both Deny and Base results carry the same description and
            // pre-command state text.
            var before = TradeStateTextLocked();
            var me = _player;
            // A session that exists but is not Active is treated exactly like no session; later
            // cases only test t for null.
            var t = _trade is not null && _trade.Active ? _trade : null;
            // This runs before the switch, so every kind, Cancel included, is denied until player
            // data exists.
            if (me is null)
                return Deny("karakter verisi yok (dünyaya giriş doğrulanmadı)");
            switch (c.Kind)
            {
                // Request needs no live session, a target UID other than our own, and a Player
                // entity under that UID whose current name matches the screen name ordinally. A
                // case difference alone denies.
                case TradeCommandKind.Request: // [1][1]
                    if (botRunning)
                        return Deny("bot çalışırken takas başlatılmaz ve teklif değiştirilmez (önce Botu Durdur)");
                    if (!me.State.Alive)
                        return Deny("karakter ölü");
                    if (t is not null)
                        return Deny($"zaten süren bir takas var ({TradeStateName(StateOf(t))} — {t.PartnerName}); önce iptal edin");
                    if (c.TargetUid is not { } tuid)
                        return Deny("hedef oyuncu kimliği yok");
                    if (tuid == me.UniqueId)
                        return Deny("kendinize takas isteği gönderilmez");
                    // A UID missing from _entities or now held by a non-player entity is denied,
                    // so the screen list must be refreshed first.
                    if (!_entities.TryGetValue(tuid, out var tent) || tent.Kind != EntityKind.Player)
                        return Deny($"oyuncu görüş alanında değil (UID {tuid:X8}); liste yenilenmeli");
                    if (c.TargetName is not { Length: > 0 } tname)
                        return Deny("ekranda görülen oyuncu adı bildirilmedi");
                    if (!string.Equals(tent.Name, tname, StringComparison.Ordinal))
                        return Deny($"oyuncu değişti: ekranda '{tname}', bu kimlikte şimdi '{tent.Name}'");
                    // The context carries the entity's current name and revision 0, since t is
                    // null here.
                    return Base(tuid, tent.Name);

                case TradeCommandKind.AcceptRequest:  // [1][3]
                case TradeCommandKind.DeclineRequest:    // [1][4]
                    // Decline skips the bot, alive, live-trade and invite-ambiguity checks,
                    // because each of those is guarded by accept.
                    var accept = c.Kind == TradeCommandKind.AcceptRequest;
                    if (accept && botRunning)
                        return Deny("bot çalışırken takas başlatılmaz ve teklif değiştirilmez (önce Botu Durdur)");
                    if (c.TargetUid is not { } ruid)
                        return Deny("isteyen oyuncunun kimliği yok");
                    // Kabul/reddetme kimlik taşımaz: son inen bekleyen istek (GetLatestRequest).
                    var req = _tradeRequests.LastOrDefault(x => x.PlayerUid == ruid);
                    // LastOrDefault picks the newest stored request from that UID if several are
                    // present.
                    if (req is null)
                        return Deny($"bu oyuncudan (UID {ruid:X8}) bekleyen takas isteği yok");
                    var rname = TradePartnerName(ruid, req.PlayerName);
                    // For accept and decline the screen name is optional; it is compared only when
                    // non-empty.
                    if (c.TargetName is { Length: > 0 } gn && !string.Equals(gn, rname, StringComparison.Ordinal))
                        return Deny($"oyuncu değişti: ekranda '{gn}', bu kimlikte şimdi '{rname}'");
                    if (accept && t is not null)
                        return Deny($"zaten süren bir takas var ({TradeStateName(StateOf(t))} — {t.PartnerName})");
                    if (accept && !me.State.Alive)
                        return Deny("karakter ölü");
                    // Kabul paketi (0x3080 [1][1]) tür taşımıyor: bekleyen birlik partisi daveti varken
                    // hangisine uygulanacağı belirsiz.
                    if (accept && PendingInvite is { } pendingInv
                        && DateTime.UtcNow - pendingInv.ReceivedUtc < TradeAcceptAmbiguityWindow)
                        return Deny($"aynı anda bekleyen "
                            + (pendingInv.Type is 2 or 3 ? "parti daveti" : $"0x3080 tür {pendingInv.Type} isteği")
                            + " var: kabul paketi (0x3080 [1][1]) tür taşımadığı için hangisine uygulanacağı belirsiz");
                    // An accept reaches here only if any pending invite arrived at least
                    // TradeAcceptAmbiguityWindow ago. For example, an invite received 70 s earlier
                    // passes, while one received 40 s earlier denies.
                    return Base(ruid, rname);

                // Cancel has no bot check, so a running bot does not block cancelling. The partner
                // check applies only when the command carries a UID.
                case TradeCommandKind.Cancel:
                    if (t is null)
                        return Deny("iptal edilecek süren takas yok");
                    var gone = PartnerChanged(c, t);
                    return gone is null ? Base(t.PartnerUid, t.PartnerName) : Deny(gone);

                // AddItem checks run in order: window open, same partner, offer unlocked, slot
                // given, not an equipment slot, item present with the expected id and known
                // reference data, not already offered, and free window space.
                case TradeCommandKind.AddItem: // [2][1]
                    if (botRunning)
                        return Deny("bot çalışırken takas başlatılmaz ve teklif değiştirilmez (önce Botu Durdur)");
                    if (t is null || !t.WindowOpen)
                        return Deny("takas penceresi açık değil (sunucu açılışı doğrulamadı)");
                    var partnerGone = PartnerChanged(c, t);
                    if (partnerGone is not null) return Deny(partnerGone);
                    if (t.MyLocked) return Deny("teklifimiz kilitli: eşya eklenemez");
                    if (c.Slot is not { } bagSlot)
                        return Deny("çanta yeri bildirilmedi");
                    // Slots below WearCount hold worn equipment; bag slots start at WearCount.
                    if (bagSlot < InventoryConstants.WearCount)
                        return Deny($"kuşanılmış eşya takasa konamaz (yer {bagSlot})");
                    if (!me.Inventory.TryGetValue(bagSlot, out var item))
                        return Deny($"yer {bagSlot} boş (eşya artık yok); Envanter'i yenileyin");
                    if (c.ExpectedItemId is not { } want)
                        return Deny("ekranda görülen eşya bildirilmedi");
                    if (item.ItemId != want)
                        return Deny($"yer {bagSlot}'de artık başka eşya var (beklenen [{want}], bulunan {item.Ref?.Name ?? "?"} [{item.ItemId}])");
                    // An item whose id matches but has no reference entry is still refused.
                    if (item.Ref is null)
                        return Deny($"eşya [{item.ItemId}] referans verisinde yok: doğrulanamadığı için takasa konmaz");
                    // The duplicate check runs before the capacity check, so a repeated slot gets
                    // the more specific reason even when the window is full.
                    if (t.Mine.Any(v => v.BagSlot == bagSlot))
                        return Deny($"yer {bagSlot}'deki eşya zaten takasta");
                    if (t.Mine.Count >= TradeWindowSlots)
                        return Deny($"takas penceresi dolu ({TradeWindowSlots} yer; OasisBot ExchangeInstance listesi 12)");
                    // A missing Amount means the whole stack. With a stack of 20, amounts of 0 or
                    // 25 deny, 20 passes, and null sends 20.
                    if (c.Amount is { } amount1 && (amount1 < 1 || amount1 > item.Amount))
                        return Deny($"adet geçersiz ya da azaldı (istenen {amount1}, yerde {item.Amount})");
                    return Base(t.PartnerUid, t.PartnerName, bag: bagSlot, item: item.ItemId, amount: c.Amount ?? item.Amount);

                // RemoveItem has no bot check, and the expected item id is optional. Bag slot,
                // item and amount come from the session's own entry, not from the command.
                case TradeCommandKind.RemoveItem: // [2][2]
                    if (t is null || !t.WindowOpen)
                        return Deny("takas penceresi açık değil");
                    var partnerGone2 = PartnerChanged(c, t);
                    if (partnerGone2 is not null) return Deny(partnerGone2);
                    if (t.MyLocked) return Deny("teklifimiz kilitli: eşya çıkarılamaz");
                    if (c.TradeSlot is not { } tradeSlot)
                        return Deny("takas yeri bildirilmedi");
                    var ours = t.Mine.FirstOrDefault(v => v.TradeSlot == tradeSlot);
                    if (ours is null)
                        return Deny($"takas yeri {tradeSlot}'de eşyamız yok");
                    if (c.ExpectedItemId is { } want2 && want2 != ours.ItemId)
                        return Deny($"takas yeri {tradeSlot}'de artık başka eşya var (beklenen [{want2}], bulunan {ours.Name} [{ours.ItemId}])");
                    return Base(t.PartnerUid, t.PartnerName, bag: ours.BagSlot, item: ours.ItemId, amount: ours.Amount, tradeSlot: tradeSlot);

                // Any amount up to the character's gold passes, including 0 and exactly me.Gold.
                // The unsigned comparison leaves no negative case.
                case TradeCommandKind.SetGold:
                    if (botRunning)
                        return Deny("bot çalışırken takas başlatılmaz ve teklif değiştirilmez (önce Botu Durdur)");
                    if (t is null || !t.WindowOpen)
                        return Deny("takas penceresi açık değil");
                    var partnerGone3 = PartnerChanged(c, t);
                    if (partnerGone3 is not null) return Deny(partnerGone3);
                    if (t.MyLocked) return Deny("teklifimiz kilitli: altın değiştirilemez");
                    if (c.Gold is not { } gold1)
                        return Deny("altın miktarı bildirilmedi");
                    if (gold1 > me.Gold)
                        return Deny($"yetersiz altın (istenen {gold1:N0}, karakterde {me.Gold:N0})");
                    return Base(t.PartnerUid, t.PartnerName, gold: gold1);

                // Lock checks partner, existing lock, the screen revision through CheckExpected,
                // and then unreadable offers through RevokeReason.
                case TradeCommandKind.Lock:    // [2][5]
                    if (botRunning)
                        return Deny("bot çalışırken takas başlatılmaz ve teklif değiştirilmez (önce Botu Durdur)");
                    if (t is null || !t.WindowOpen)
                        return Deny("takas penceresi açık değil");
                    var partnerGone4 = PartnerChanged(c, t);
                    if (partnerGone4 is not null) return Deny(partnerGone4);
                    if (t.MyLocked) return Deny("teklifimiz zaten kilitli");
                    var block4 = CheckExpected("kilit", c, t);
                    if (block4 is not null) return Deny(block4);
                    var revokeWhy = RevokeReason(t);
                    if (revokeWhy is not null) return Deny($"{revokeWhy}: kilit verilmez");
                    return Base(t.PartnerUid, t.PartnerName);

                // Approve needs both sides locked. When TradeFormats cannot read the partner-lock
                // notice, TheirLocked stays unconfirmed and the longer message explains why.
                case TradeCommandKind.Approve: // [2][6]
                    if (botRunning)
                        return Deny("bot çalışırken takas başlatılmaz ve teklif değiştirilmez (önce Botu Durdur)");
                    if (t is null || !t.WindowOpen)
                        return Deny("takas penceresi açık değil");
                    var partnerGone5 = PartnerChanged(c, t);
                    if (partnerGone5 is not null) return Deny(partnerGone5);
                    if (!t.MyLocked || !t.TheirLocked)
                        return Deny(TradeFormats.Reads(TradeNoticeKind.PartnerLocked)
                            ? "iki taraf da kilitlemeden son onay verilmez"
                            : "iki taraf da kilitlemeden son onay verilmez (karşı tarafın kilidi okunamıyor: bildirim biçimi kaynakta yok)");
                    if (t.MyApproved)
                        return Deny("son onayımız zaten verildi");
                    var block5 = CheckExpected("son onay", c, t);
                    if (block5 is not null) return Deny(block5);
                    var revokeWhy5 = RevokeReason(t);
                    if (revokeWhy5 is not null) return Deny($"{revokeWhy5}: son onay verilmez");
                    return Base(t.PartnerUid, t.PartnerName);

                default:
                    // Any kind not listed above is denied rather than passed through.
                    return Deny($"bilinmeyen takas işlemi ({c.Kind})");
            }

            // A denial has a null context, which is how callers tell a refusal from an approval.
            TradeCheck Deny(string why) => new(why, null, detail, before);

            // Base stamps the session revision as of this check, or 0 when no session is live
            // (Request, Accept, Decline).
            TradeCheck Base(uint uid, string name,
                byte? bag = null, uint? item = null, int? amount = null,
                byte? tradeSlot = null, ulong? gold = null)
                => new(null, new TradeRequestContext(c, uid, name, bag, item, amount, tradeSlot, gold, t?.Revision ?? 0), detail, before);
        }
    }

    /// <summary>
    /// Builds only display text and validates nothing; missing fields show as "?". Item names come
    /// from _refs, with the bracketed id when no entry exists.
    /// </summary>
    private string DescribeTradeCommand(TradeCommand c) => c.Kind switch
    {
        TradeCommandKind.Request or TradeCommandKind.AcceptRequest or TradeCommandKind.DeclineRequest
            => $"{c.TargetName ?? (c.TargetUid is { } uid ? TradePartnerName(uid, null) : "?")} [UID {c.TargetUid?.ToString("X8") ?? "?"}]",
        TradeCommandKind.AddItem => $"yer {c.Slot?.ToString() ?? "?"}: {(c.ExpectedItemId is { } id ? (_refs.Item(id)?.Name ?? $"[{id}]") : "?")}{(c.Amount is { } an ? $" ×{an}" : "")}",
        TradeCommandKind.RemoveItem => $"takas yeri {c.TradeSlot?.ToString() ?? "?"}",
        TradeCommandKind.SetGold => $"{c.Gold?.ToString("N0") ?? "?"} altın",
        TradeCommandKind.Lock or TradeCommandKind.Approve => $"sürüm {c.ExpectedRevision?.ToString() ?? "?"}",
        _ => _trade?.PartnerName ?? "-",
    };

    // Birlik / parti daveti türleri (0x3080): tanınan türler 1–6, 8 ve 9. Diğerleri yanıt
    // verilmeden kaydedilir ve uyarı olarak yazılır.
    public static bool IsKnownInviteType(byte type) => type is >= 1 and <= 6 or 8 or 9;

    /// <summary>
    /// Public static time windows; in this partial only TradeAcceptAmbiguityWindow is read.
    /// </summary>
    public static readonly TimeSpan RepairSettle = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan RepairLateWindow = TimeSpan.FromSeconds(15);

    public static readonly TimeSpan InviteExpiryMinAge = TimeSpan.FromSeconds(25);
    public static readonly TimeSpan MatchingRequestLifetime = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan OutgoingInviteLifetime = TimeSpan.FromSeconds(35);
    public static readonly TimeSpan OutgoingInviteShown = TimeSpan.FromMinutes(2);

    public static readonly TimeSpan TradeRequestHorizon = TimeSpan.FromMinutes(5);
    // Kabul paketi (0x3080 [1][1]) tür taşımıyor ama davet yolu da 0x3080 — bekleyen birlik
    // partisi (tür 2/3) varken hangisine uygulanacağı belirsiz; bu süre içinde bekleyen bir
    // davet varsa kabul reddediliyor.
    public static readonly TimeSpan TradeAcceptAmbiguityWindow = TimeSpan.FromMinutes(1);

    /// <summary>Davet türü için yerel etiket; şu an yalnız tür 10 bilinir.</summary>
    private static string InviteLabel(byte type)
        => type == 10 ? "OasisBot: GuildWar" : string.Empty;

    /// <summary>Tanınmayan 0x3080 türünü kaydeder (son 10 kayıt) ve uyarı yazar; yanıt
    /// gönderilmez.</summary>
    private void ObserveUnknownInvite(byte type, uint player, Packet p)
    {
        // Recognised types return before anything is recorded or logged.
        if (IsKnownInviteType(type)) return;
        var payloadSpan = p.PayloadSpan;

        // Uses the entity name when known and non-empty, otherwise the UID as "#" followed by 8
        // hex digits.
        var name = _entities.TryGetValue(player, out var er) && er.Name.Length > 0
            ? er.Name : $"#{player:X8}";
        // Only the first 32 payload bytes are kept, giving at most 64 hex characters per record.
        _unknownInvites.Add(new UnknownInviteView(
            DateTime.UtcNow, type, player, name,
            Convert.ToHexString(payloadSpan[..Math.Min(payloadSpan.Length, 32)]),
            InviteLabel(type)));
        // Drops the oldest entry, so the list never grows past MaxUnknownInvites after an add.
        if (_unknownInvites.Count > MaxUnknownInvites)
            _unknownInvites.RemoveAt(0);
        AddWarning($"0x3080 tanınmayan davet/istek türü {type} ({name}): yanıt verilmedi; "
            + "birlik partisi daveti olabilir — doğrulanmadı.");
    }

    /// <summary>Üyelik bilinmiyor; yalnız tanınmayan davetler döner.</summary>
    private UnionPartyView UnionPartyViewLocked() => new()
    {
        Membership = UnionMembershipState.Unknown,
        Source = string.Empty,
        UnknownInvites = _unknownInvites.ToList(),
    };

    /// <summary>0x3080'in tür baytını oku + bilinmeyeni kaydet + sürüm (gözlem tarafı).</summary>
    internal void HandleUnknownInviteForTests(Packet p)
    {
        // Takes _gate like the live paths, so the test entry mutates the list and revision under
        // the same rules.
        lock (_gate)
        {
            // Rewinds the packet so the type byte and the inviter UID are read from the start of
            // the payload, in that order.
            p.Seek(0);
            var type = p.ReadByte();
            var invitedBy = p.ReadUInt();
            ObserveUnknownInvite(type, invitedBy, p);
            // Bumps the world revision after recording, the same way a state change is signalled
            // elsewhere.
            _revision++;
        }
    }

    internal UnionPartyView UnionPartyViewForTests()
    {
        // Returns a snapshot; UnknownInvites is copied with ToList so callers never hold the live
        // list.
        lock (_gate) return UnionPartyViewLocked();
    }

    /// <summary>
    /// A command without a UID passes this check; only an explicit UID that differs from the
    /// session partner yields a reason.
    /// </summary>
    private static string? PartnerChanged(TradeCommand c, TradeSession t)
        => c.TargetUid is { } uid && uid != t.PartnerUid
            ? $"takas ortağı değişti (ekranda UID {uid:X8}, açık takasta {t.PartnerName} [{t.PartnerUid:X8}])"
            : null;

    /// <summary>
    /// Kilit ve son onay yalnız ekranda görülen teklif sürümüne verilir; sürüm bildirilmediyse ya da teklif o
    /// sürümden sonra değiştiyse nedeni döner.
    /// </summary>
    private static string? CheckExpected(string label, TradeCommand c, TradeSession t)
        => c.ExpectedRevision is not { } seen
            ? $"ekranda görülen teklif sürümü bildirilmedi: {label} verilmez"
            : seen != t.Revision
                ? $"teklif değişti (ekranda sürüm {seen}, şimdi {t.Revision}): {label} verilmez"
                : null;

    /// <summary>
    /// Okunamayan ya da çelişkili bir teklif listesi, ya da okunamayan kendi altın teklifimiz varken kilit ve
    /// son onay verilmez; nedeni döner.
    /// </summary>
    private static string? RevokeReason(TradeSession t)
        => t.TheirProblem is { } theirs ? $"karşı tarafın teklifi okunamadı ({theirs})"
            : t.MyProblem is { } mine ? $"teklifimiz okunamadı ({mine})"
            : !t.MyGoldKnown ? "altın teklifimiz bilinmiyor (sunucu güncellemesi okunamadı)"
            : null;

    /// <summary>
    /// The first matching flag wins, so the order matters. A stackable HP potion reports "HP
    /// iksiri", not "Sarf", and an item with no flags reports "Diğer".
    /// </summary>
    internal static string ItemClass(RefItem? r) => r is null ? "?" :
        r.IsWeapon ? "Silah" :
        r.IsShield ? "Kalkan" :
        r.IsArmor ? "Zırh" :
        r.IsAccessory ? "Aksesuar" :
        r.IsHpPotion ? "HP iksiri" :
        r.IsMpPotion ? "MP iksiri" :
        r.IsVigorPotion ? "Vigor" :
        r.IsUniversalPill ? "Universal pill" :
        r.IsPurificationPill ? "Purification pill" :
        r.IsReturnScroll ? "Dönüş parşömeni" :
        r.IsAmmunition ? "Ok/cıvata" :
        r.IsSpeedDrug ? "Hız ilacı" :
        r.IsPet ? "Pet" :
        r.IsQuest ? "Görev" :
        r.IsStackable ? "Sarf" :
        "Diğer";

    private ItemView InvView(ItemData i)
    {
        // With no durability data the view gets a null max, not worn, source None and Known
        // true.
        var dura = DurabilityState(i);
        // Without reference data the name falls back to the numeric item id, strings are empty,
        // and numeric fields are 0.
        return new ItemView(i.Slot, i.ItemId, i.Ref?.Code ?? string.Empty, i.Ref?.Name ?? i.ItemId.ToString(), i.Amount,
            i.OptLevel, i.Durability, i.MagicOptions.Count, ItemClass(i.Ref), i.Ref?.IsRare ?? false, i.Ref?.ReqLevel1 ?? 0, i.Ref?.T1 ?? 0, i.Ref?.T2 ?? 0, i.Ref?.T3 ?? 0, i.Ref?.T4 ?? 0, i.Ref?.Icon ?? string.Empty,
            dura?.Max, dura?.Worn ?? false, dura?.Source ?? DurabilitySource.None, dura?.Estimated, dura?.Observed,
            dura?.Known ?? true);
    }

    private BuffView BuffView(BuffData b)
    {
        // Updates the buff from the shared ledger's observation of its token, skill and first-seen
        // time before the view is taken, so the view reflects that ledger state.
        b.Apply(BuffData.LedgerOf(this).Observe(b.Token, b.SkillId, b.FirstSeenUtc, b.StartKnown));
        return b.ToView();
    }

    private void AddEquip((uint ItemId, byte Slot) it, bool costume, int order, List<EquippedItemView> list)
    {
        var r = _refs.Item(it.ItemId);
        // An item missing from reference data still gets a row, flagged not-known, with empty
        // strings and zero values.
        list.Add(r is null
            ? new EquippedItemView(it.ItemId, it.Slot, costume, order, false, string.Empty, string.Empty, string.Empty, 0, 0, 0, 0, 0, 0, false)
            : new EquippedItemView(it.ItemId, it.Slot, costume, order, true, r.Name, r.Code, r.Icon, r.T1, r.T2, r.T3, r.T4, r.Degree, r.ReqLevel1, r.IsRare));
    }
}
