using System.Globalization;
using TallaRa;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>What one observation changed in the offer under the trade pipe. Each side is
/// judged separately so a lock alert can say WHOSE line moved: a silent change while a
/// side is locked voids that lock and both approvals on the game side (server_trade.c), a
/// change the reader could not attribute may still be either side and is reported as such
/// rather than guessed.</summary>
internal sealed record TradeOfferChange(
    long From,
    long To,
    bool Theirs,
    bool Mine)
{
    /// <summary>Neither side's content could be attributed: the revision moved but neither
    /// offer reads differently. The locks are voided either way (revision_changed).</summary>
    public bool Unattributed => !Theirs && !Mine;
}

/// <summary>Pure rules and predicates of the trade pane — no WPF, no pipes, so a test
/// can pin the button set, the enabled conditions and the offer-watch decision. One
/// vocabulary, two suppliers: the pane renders it and the test drives the same
/// predicates.</summary>
internal static class TradeOfferLogic
{
    /// <summary>Visible slots of the partner's window; the game's clickable matrix is
    /// independent of this and reaches 24 (protocol doc §22).</summary>
    public const int WindowSlots = 12;

    /// <summary>First backpack slot: slots 0-16 are the worn equipment; items are sold,
    /// dropped and traded from the bag only.</summary>
    public static byte FirstBagSlot => 17;

    /// <summary>A request is still a request (WAITING_OTHER) or an answered window.</summary>
    public static bool IsActive(TradeState s) =>
        s is TradeState.RequestSent or TradeState.WindowOpen or TradeState.OneLocked or TradeState.BothLocked;

    /// <summary>The window's content is live: the game sends every content change only in
    /// these states (server_trade.c).</summary>
    public static bool WindowOpen(TradeView? t) =>
        t is not null && t.State is TradeState.WindowOpen or TradeState.OneLocked or TradeState.BothLocked;

    /// <summary>Two observations belong to the same trade: a new session opens with a new
    /// StartedUtc and a different partner even before the worker has reset.</summary>
    public static bool SameTrade(TradeView? a, TradeView? b) =>
        a is not null && b is not null && a.StartedUtc == b.StartedUtc && a.PartnerUid == b.PartnerUid;

    /// <summary>
    /// A fixed Turkish culture makes the grouping independent of the machine's culture. For
    /// example, 1234567 shows as "1.234.567", and with AmountText as "×1.234.567".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>Quantity as the game's own quantity_ex shows it: "×" and grouped
    /// digits.</summary>
    public static string AmountText(int amount) => "×" + amount.ToString("N0", Tr);

    /// <summary>An item name as the game shows it: the upgrade suffix and the SOX
    /// marker.</summary>
    public static string ItemName(string name, byte optLevel, bool rare) =>
        (optLevel > 0 ? $"{name} +{optLevel.ToString(CultureInfo.InvariantCulture)}" : name)
        + (rare ? " (SOX)" : string.Empty);

    /// <summary>Display gold: grouped like the game's own output (digit_groupings style).</summary>
    public static string Gold(ulong gold) => gold.ToString("N0", Tr);

    /// <summary>Turkish-aware folding for the list filter: I, İ and ı fold to i, every
    /// other character is lowered with Turkish rules.</summary>
    internal static string Fold(string text)
    {
        // Mapping is char by char, so the output has the same length as the input. Turkish
        // lowering alone turns 'I' into 'ı', which a typed "i" would not match. For example,
        // "KILIÇ" folds to "kiliç".
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            chars[i] = chars[i] switch
            {
                'I' or 'İ' or 'ı' => 'i',
                _ => char.ToLower(chars[i], Tr),
            };
        }
        return new string(chars);
    }

    /// <summary>Whitespace-separated fragments, all of which must be contained anywhere:
    /// "sdem kı" finds "SDEM kılıcı".</summary>
    public static bool Matches(string text, string query)
    {
        // An empty or whitespace-only query accepts every text.
        if (string.IsNullOrWhiteSpace(query))
            return true;
        var hay = Fold(text);
        // A null separator splits on any whitespace, and RemoveEmptyEntries drops runs of spaces.
        // Fragments may appear in any order and may overlap in the text.
        foreach (var frag in query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!hay.Contains(Fold(frag), StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>The bag as the adder offers it: non-empty slots at or above FirstBagSlot,
    /// which excludes equipped gear, filtered by the query and minus items already in the
    /// window (the game allows one entry per slot).</summary>
    public static IReadOnlyList<TradeBagChoice> BagRows(
        IReadOnlyList<ItemView> inventory,
        TradeView? trade,
        string query)
    {
        // Built once per call. It is empty unless the window is open, so with no live window every
        // bag item is offered.
        var offered = OfferedBagSlots(trade);
        return inventory
            .Where(i => i.Slot >= FirstBagSlot && !offered.Contains(i.Slot))
            .OrderBy(i => i.Slot)
            .Select(i => new TradeBagChoice(i.Slot, i.ItemId, i.Name, i.Amount, i.OptLevel, i.Rare, i.Icon))
            .Where(c => Matches(c.NameText, query))
            .ToList();
    }

    /// <summary>The bag slots already in the own offer of an open window; empty
    /// otherwise.</summary>
    public static IReadOnlySet<byte> OfferedBagSlots(TradeView? trade) =>
        WindowOpen(trade)
            ? trade!.MyItems.Where(i => i.BagSlot is not null).Select(i => i.BagSlot!.Value).ToHashSet()
            : new HashSet<byte>();

    /// <summary>Thousands separators ('.', ',' and spaces) are accepted and dropped;
    /// anything else, negative and overflow included, is refused (protocol doc: uint64
    /// gold, §7.3).</summary>
    public static ulong? ParseGold(string? text) =>
        ulong.TryParse(
            (text ?? string.Empty).Trim().Replace(".", string.Empty).Replace(",", string.Empty).Replace(" ", string.Empty),
            NumberStyles.None, CultureInfo.InvariantCulture, out var g)
            ? g
            : (ulong?)null;

    /// <summary>Why the entry text cannot be submitted (digits only, no more than the
    /// character's gold, not the amount already offered); null when it can.</summary>
    public static string? GoldProblem(string? input, ulong? available, TradeView trade)
    {
        // ParseGold uses NumberStyles.None after stripping '.', ',' and spaces. So "1.250.000"
        // gives 1250000, while "-5", "1e3", an empty entry and anything above ulong.MaxValue give
        // null. Separator positions are not checked: "1,5" gives 15.
        var amount = ParseGold(input);
        if (amount is not { } a)
            return "altın miktarı geçersiz (yalnız rakam)";
        // When the available gold is unknown (null), there is no upper bound check.
        if (available is { } have && a > have)
            return $"karakterdeki altından fazla (kullanılabilir {Gold(have)})";
        // Re-offering the same amount is refused only when the own gold is known. With unknown
        // gold, any valid amount passes.
        if (trade.MyGoldKnown && a == trade.MyGold)
            return "teklifinizdeki altın zaten bu miktar";
        return null;
    }

    /// <summary>Why a command cannot be submitted right now, or null when it can. The
    /// messages describe the condition, not the setting: the operator must be told what is
    /// missing rather than shown a disabled button.</summary>
    public static string? Block(TradeCommandKind kind, TradeUiState s)
    {
        // The policy gate runs before any state check, so its message wins even when the game
        // state would also block.
        if (s.Gate(kind) is { } policy)
            return policy;
        if (!s.Live)
            return "canlı oyun verisi yok";
        var t = s.Trade;
        // Waiting counts as active, so an unanswered outgoing request also blocks a new request or
        // accept and allows cancel.
        var active = t is not null && IsActive(t.State);
        switch (kind)
        {
            // Request, Accept, Decline and Cancel always return inside this switch. Only the
            // window-content commands go on to the open-window check.
            case TradeCommandKind.Request:
                if (s.PlayerName is not { } player)
                    return s.PlayerGoneName is { } gone
                        ? $"seçili oyuncu ({gone}) listede yok: yeniden oyuncu seçin"
                        : "önce üstten bir oyuncu seçin";
                if (!s.PlayerVisible)
                    return $"seçili oyuncu ({player}) artık görüş alanında değil: Yenile ile listeyi güncelleyin";
                return active ? "süren bir takas var; önce iptal edin" : null;
            case TradeCommandKind.AcceptRequest:
                if (s.TargetRequest is null)
                    return "bekleyen takas isteği seçilmedi";
                return active ? "süren bir takas var; önce iptal edin" : null;
            case TradeCommandKind.DeclineRequest:
                // Decline does not depend on an active trade, only on a selected request.
                return s.TargetRequest is null ? "bekleyen takas isteği seçilmedi" : null;
            case TradeCommandKind.Cancel:
                return active ? null : "iptal edilecek süren takas yok";
        }
        // Every command past this point needs live window content, which also makes t non-null
        // below.
        if (!WindowOpen(t))
            return "takas penceresi açık değil (sunucu açılışı bildirmedi)";
        // An unreadable offer on either side blocks Lock and Approve but not item or gold edits.
        var problem = t!.MyOfferProblem is not null || t.TheirOfferProblem is not null;
        switch (kind)
        {
            case TradeCommandKind.AddItem:
                if (t.MyLocked)
                    return "teklifiniz kilitli: eşya eklenemez";
                if (!s.BagSelected)
                    return "envanterden bir eşya seçin";
                // The limit is the 12 visible slots, not the game's larger matrix. The 12th own
                // item fills the window.
                return t.MyItems.Count >= WindowSlots
                    ? $"takas penceresi dolu ({WindowSlots} yer)"
                    : null;
            case TradeCommandKind.RemoveItem:
                if (t.MyLocked)
                    return "teklifiniz kilitli: eşya çıkarılamaz";
                return s.MyItemSelected ? null : "teklifinizden bir eşya seçin";
            case TradeCommandKind.SetGold:
                return t.MyLocked ? "teklifiniz kilitli: altın değiştirilemez" : GoldProblem(s.GoldInput, s.AvailableGold, t);
            case TradeCommandKind.Lock:
                if (t.MyLocked)
                    return "teklifiniz zaten kilitli";
                // Staleness is checked before the read problem. A null shown revision refuses, and
                // so does shown 5 against current 6.
                var lockStale = Stale(s.ShownRevision, t, "kilit");
                if (lockStale is not null)
                    return lockStale;
                return problem ? "teklif okunamadı: kilit verilmez" : null;
            case TradeCommandKind.Approve:
                // The game's acceptance is self-only: its own lock, then its own approval,
                // once the partner has locked (same_self_lock / other_self_lock,
                // accept_trade; protocol doc: least common denominator = own approval).
                if (!t.MyLocked)
                    return "önce 'Kabul Et' ile teklifinizi kilitleyin";
                if (!t.TheirLocked)
                {
                    // When the partner's lock cannot be read, a waiting approval button
                    // would be a trap, so say the state is unreadable instead of saying
                    // the partner has not locked.
                    return t.TheirLockKnown
                        ? "karşı taraf henüz kilitlemedi"
                        : "karşı tarafın kilidi sunucudan okunamıyor (bildirim biçimi kaynakta yok): son onay verilmez";
                }
                // Checked only after both locks, so a missing lock is reported in preference to
                // "already approved".
                if (t.MyApproved)
                    return "son onayınız zaten verildi";
                var approveStale = Stale(s.ShownRevision, t, "son onay");
                if (approveStale is not null)
                    return approveStale;
                return problem ? "teklif okunamadı: son onay verilmez" : null;
            default:
                return null;
        }
    }

    /// <summary>The operator's confirm must name the offer revision on screen: the server
    /// targets the window how it is now, not what was shown.</summary>
    private static string? Stale(long? shown, TradeView trade, string what) => shown switch
    {
        null => $"teklif henüz ekranda gösterilmedi: {what} verilmez",
        var s when s.Value != trade.Revision => $"ekrandaki teklif (sürüm {s}) güncel değil (şimdi {trade.Revision}): yeni teklif ekrana gelmeden {what} verilmez",
        _ => null,
    };

    /// <summary>Decline-all needs nothing from the selection: the backend cancels its
    /// queue one entry at a time (each with its own single confirmation), which also
    /// cancels an active trade among them — that is what the button offers.</summary>
    public static string? DeclineAllBlock(TradeUiState s)
    {
        // Uses the Decline gate, since decline-all issues declines.
        if (s.Gate(TradeCommandKind.DeclineRequest) is { } policy)
            return policy;
        if (!s.Live)
            return "canlı oyun verisi yok";
        // A positive request count is enough here, with no selection needed.
        return s.PendingRequests > 0 ? null : "bekleyen takas isteği yok";
    }


    /// <summary>Gold entry is editable only while the window content is live and the own
    /// offer is unlocked: a lock freezes gold with the whole offer, so editing while
    /// locked could never submit.</summary>
    public static bool GoldEditable(TradeUiState s) =>
        s.Gate(TradeCommandKind.SetGold) is null && s.Live && WindowOpen(s.Trade) && !s.Trade!.MyLocked;

    /// <summary>What an observation changed in the window's content. Each side is compared
    /// by items, gold, whether the gold is known and the problem verdict; a revision
    /// movement no side accounts for still yields a change (Theirs false, Mine false): the
    /// game voids the locks on a bare revision change too, and the pane must say so.</summary>
    public static TradeOfferChange? Diff(TradeView? shown, TradeView next)
    {
        // Returns null for a different trade, a null shown, an inactive state or an unchanged
        // revision. SameTrade is false for null, so shown is non-null past this check.
        if (!SameTrade(shown, next) || !IsActive(next.State) || shown!.Revision == next.Revision)
            return null;
        bool theirs =
            !shown.TheirItems.SequenceEqual(next.TheirItems) ||
            shown.TheirGold != next.TheirGold ||
            shown.TheirGoldKnown != next.TheirGoldKnown ||
            shown.TheirOfferProblem != next.TheirOfferProblem;
        bool mine =
            !shown.MyItems.SequenceEqual(next.MyItems) ||
            shown.MyGold != next.MyGold ||
            shown.MyGoldKnown != next.MyGoldKnown ||
            shown.MyOfferProblem != next.MyOfferProblem;
        // Returned even when both flags are false, because a bare revision move still voids the
        // locks.
        return new TradeOfferChange(shown.Revision, next.Revision, theirs, mine);
    }

    /// <summary>A change counts as acknowledged once the own offer is locked again at the
    /// changed revision or a later one.</summary>
    public static bool Acknowledged(TradeOfferChange change, TradeView trade) =>
        trade.MyLocked && trade.Revision >= change.To;

    /// <summary>Banner text; the operator must decide again with the new offer in view. A
    /// bare revision change with no attributable side reports exactly that, not a
    /// guess.</summary>
    public static string TheirBanner(TradeOfferChange c) => !c.Theirs
        ? $"Teklif sürümü değişti ({c.From} → {c.To}; değişen taraf okunamadı): önceki kilit ve onaylar GEÇERSİZ."
        : $"Karşı taraf teklifi değiştirdi (sürüm {c.From} → {c.To}): önceki kilit ve onaylar GEÇERSİZ.";

    public static string MyBanner(TradeOfferChange c) =>
        $"Teklifiniz değişti (sürüm {c.From} → {c.To}): kilit ve son onay yeniden verilmeli.";
}
