/*
 * Turns the town route around the character's position into a per-NPC plan of buys, repairs,
 * sells, storage, withdrawals and guild-storage transfers, plus human-readable notes. Plan drives
 * a fixed sequence: each NPC step becomes a mutable Draft, buys are spread across the shop drafts,
 * drafts are frozen into TownStop records, all sells are attached to one shop stop, and Budget
 * then trims buys by gold and bag room. Only Plan writes to the shared notes list, directly or
 * through its helpers. The public helpers (Need, Buys, Repairs, Sells, Excess, Withdraws,
 * Describe) can also be called on their own with the same RefData, settings and TownState.
 */
namespace Alrorex.GameData;

using System.Globalization;
using Alrorex.Shared.Bot;

/// <summary>
/// Şehir rotasını sabit bir plana çevirir: uğranacak NPC'ler ve her birinde yapılacak alım,
/// onarım, satış, depolama, depodan alma ve guild deposu işleri. NPC'ler konum verisinden,
/// rotadaki en yakın konum adımına göre seçilir.
/// </summary>
public static class TownPlanner
{
    /// <summary>Envanterde 0-16 kuşanılan yerlerdir, çanta 17'den başlar.</summary>
    public const byte FirstBagSlot = 17;
    /// <summary>
    /// Equipment slot read by RepairWhy when it describes the weapon's durability.
    /// </summary>
    public const byte WeaponSlot = 6;

    /// <summary>Rol NPC'si aranırken konum adımına olan en büyük mesafe.</summary>
    public const double NpcSearchRadius = 60.0;

    /// <summary>
    /// Every call builds a fresh plan from the given state; nothing is cached between calls.
    /// </summary>
    public static TownPlan Plan(
        RefData refs,
        IReadOnlyList<TownScript> scripts,
        BotSettings settings,
        TownState state)
    {
        // Location label with coordinates rounded to whole numbers, returned even when no route is
        // found.
        var where = $"{refs.ZoneName(state.Region)} X:{state.X:0} Y:{state.Y:0}";
        var notes = new List<string>();
        // Rule notes are added first, so they lead the notes list even when the method returns
        // early with no location.
        AddRuleNotes(refs, settings, notes);

        // A region of 0 is passed as null, so the search is not limited to one region.
        var location = TownScripts.Locate(scripts, state.X, state.Y,
            TownScripts.TownRadius, state.Region == 0 ? null : state.Region);
        // No route near the character gives a plan with no location and no stops, keeping only the
        // notes gathered so far.
        if (location == null)
            return new TownPlan(null, where, [], notes, null, null);

        // NPC adımları taslağa çevrilir; desteklenmeyen komutlar not düşülür.
        var drafts = new List<Draft>();
        // The step index is kept in each draft, so stops refer back to their position in the
        // route.
        for (var i = 0; i < location.Script.Steps.Count; i++)
        {
            var step = location.Script.Steps[i];
            // Only NPC steps become stops; a command step that is not fully supported only adds a
            // note naming its line and raw text.
            if (step.Kind == TownStepKind.Npc) drafts.Add(DraftStop(refs, settings, state, location.Script, i));
            else if (step is { Kind: TownStepKind.Command, Script: { Info.Support: not ScriptSupport.Supported } cmd })
                notes.Add($"{location.Script.Name} {step.Line}. satır '{step.Raw}': {cmd.Info.SupportText} — {cmd.Info.Implementation}");
        }

        // Her alım bir NPC'ye atanır: rotadaki dükkân + eşya listede.
        AssignBuys(refs, settings, state, drafts);

        // Order matters from here: AssignSells runs before Budget because Budget counts sale
        // income and slots freed by sells. GuildNotes runs last and only reads the stops.
        var stops = drafts.Select(d => ToStop(d, refs, settings, state)).ToList();
        AssignSells(refs, settings, state, stops, notes);
        // Budget may replace entries in stops with trimmed copies, so the checks below see the
        // final buys.
        var budget = Budget(refs, settings, state, stops, notes);
        if (settings.Town.Enabled)
        {
            // Flags each enabled buy entry that no resolved NPC on this route sells, even if the
            // item is already in the bag.
            foreach (var b in settings.Town.BuyList.Where(b => b.Enabled && b.ItemId != 0))
            {
                if (!stops.Any(s => s.Npc != null && refs.ShopsByNpc.TryGetValue(s.Npc.Code, out var slots)
                        && slots.Any(x => x.Item.Id == b.ItemId)))
                    notes.Add($"'{b.Name}' {location.Script.Name} rotasındaki NPC'lerde satılmıyor; bu şehirde alınamaz.");
            }
            // Estimated bag slots for the final buys, one slot per started stack: 250 units with a
            // max stack of 100 need 3 slots. A max stack of 0 or less counts as 1.
            var bagNeed = stops.SelectMany(s => s.Buys)
                .Sum(b => (int)Math.Ceiling((double)b.Amount / Math.Max(1, b.Slot.Item.MaxStack)));
            // Skipped when Budget already reported missing bag space, so the same problem is not
            // noted twice.
            if (state.FreeBagSlots is { } freeSlots && bagNeed > freeSlots && budget.MissingBagSpace.Count == 0)
                notes.Add($"Alım için yaklaşık {bagNeed} çanta yeri gerekiyor, çantada {freeSlots} boş yer var; satış/depolama yer açmazsa sığmayan alım sunucu tarafından reddedilir.");
            foreach (var b in settings.Town.BuyList.Where(b => b.Enabled && b.ItemId != 0 && b.Once && !state.BoughtOnce.Contains(b.ItemId)))
            {
                // Notes partial progress of "once" buys, e.g. target 200 with 120 done means only
                // 80 more are bought.
                if (state.OnceProgress?.GetValueOrDefault(b.ItemId) is { } done and > 0)
                    notes.Add($"'{b.Name}' (Bir kez): daha önce {done}/{b.TargetAmount} alındı; yalnız kalan {Math.Max(0, b.TargetAmount - done)} adet alınır.");
            }
        }
        GuildNotes(refs, settings, state, location, stops, notes);
        return new TownPlan(location, where, stops, notes, budget.MissingGold, budget.MissingBagSpace);
    }

    /// <summary>
    /// Working record for one NPC step while the plan is being built. Its lists are filled step by
    /// step and copied into a TownStop by ToStop.
    /// </summary>
    private sealed class Draft
    {
        public required int Index;
        public required string Role;
        public required string RoleText;
        public string? Suffix;
        public NpcSpot? Npc;
        public string? Blocked;
        public readonly List<TownItem> Repairs = [];
        public readonly List<TownItem> Stores = [];
        public readonly List<TownWithdraw> Withdraws = [];
        public readonly List<TownItem> GuildStores = [];
        public readonly List<TownBuy> Buys = [];
        public readonly List<string> Why = [];
        /// <summary>
        /// A draft can receive buys only if its NPC was found, it is not blocked and its role
        /// counts as a shop role.
        /// </summary>
        public bool IsShop => Npc != null && Blocked == null && TownScripts.IsShopRole(Suffix);
        /// <summary>
        /// Buys are left out on purpose, so AssignBuys can tell whether a shop will be visited
        /// anyway; it checks Buys separately.
        /// </summary>
        public bool HasOtherWork =>
            Repairs.Count + Stores.Count + Withdraws.Count + GuildStores.Count > 0;
    }

    /// <summary>
    /// Builds the draft for one NPC step and fills its non-buy work from the role's suffix. Buys
    /// are added later by AssignBuys.
    /// </summary>
    private static Draft DraftStop(RefData refs, BotSettings settings, TownState state,
        TownScript script, int index)
    {
        var role = script.Steps[index].Role ?? string.Empty;
        // The suffix decides both how the NPC is looked up and which kind of work the stop gets.
        var d = new Draft { Index = index, Role = role, RoleText = TownScripts.RoleText(role), Suffix = TownScripts.NpcSuffix(role) };
        // A role with no known suffix is blocked at once and gets no NPC, naming the script
        // command's support status when one is found.
        if (d.Suffix == null)
        {
            var cmd = ScriptCommands.Find(role);
            d.Blocked = cmd == null
                ? $"'{role}' adımı bu sürümde desteklenmiyor"
                : $"'{role}' adımı bu sürümde desteklenmiyor ({cmd.SupportText}: {cmd.Implementation})";
            return d;
        }
        // The nearest walk point before or after the step stands in for the NPC's position.
        var anchor = Anchor(script, index);
        // "#JUPITER" takes any NPC with a non-empty shop within 30 units; other suffixes match NPC
        // codes by role within NpcSearchRadius.
        d.Npc = d.Suffix == "#JUPITER"
            ? ResolveShopNpc(refs, anchor, 30)
            : ResolveNpc(refs, d.Suffix, anchor);
        // The NPC is resolved before this check, so a disabled town run still shows which NPC
        // would have been used.
        if (!settings.Town.Enabled)
        {
            d.Blocked = "şehir turu kapalı (Şehir Turu > etkinleştir)";
            return d;
        }
        // Jupiter: adım NPC konum verisinde yoksa uğranmaz.
        if (d.Suffix == "#JUPITER" && d.Npc == null)
        {
            d.Blocked = "Jupiter levazım NPC'si konum verisinde bulunamadı";
            return d;
        }
        // Suffixes not listed here (plain shop roles) get no work now and can only gain buys or
        // sells later.
        switch (d.Suffix)
        {
            case "_WAREHOUSE":
                DraftStorage(refs, settings, state, d);
                break;
            case "#GUILD":
                DraftGuildStorage(refs, settings, state, d);
                break;
            case "_SMITH":
            case "#JUPITER":
                // Jupiter levazımcısı da onarımcı gibi onarım yapar.
                d.Repairs.AddRange(Repairs(refs, settings.Town.Repair, state));
                if (d.Repairs.Count == 0) d.Why.Add(RepairWhy(refs, settings.Town.Repair, state));
                break;
        }
        return d;
    }

    /// <summary>
    /// Fills a warehouse draft. The role text decides whether the step stores, withdraws or both.
    /// </summary>
    private static void DraftStorage(RefData refs, BotSettings settings, TownState state, Draft d)
    {
        // Item1 of the tuple says whether the step stores and Item2 whether it withdraws.
        var (store, withdraw) = TownScripts.StorageMode(d.Role);
        var stores = store ? Stores(refs, settings, state) : [];
        string? nothingToStore = null;
        if (store)
        {
            // Gives the first reason that stops storing, or null when there is something to store.
            // The checks run in order: a Store rule, the asset-action switch, then an empty store
            // list.
            nothingToStore = AnyRule(settings, PickupAssetAction.Store)
                ? (settings.Pickup.AllowAssetActions ? stores.Count == 0 ? "çantada depolanacak eşya yok" : null
                    : "Toplama Filtresi'nde 'satış/depo/guild aktarımına izin ver' kapalı")
                : "Toplama Filtresi'nde 'Depola' seçili eşya yok";
            // Depoya konacak eşya deponun boş yeriyle sınırlanır.
            if (nothingToStore == null && stores.Count > 0 && state.Storage is { } existing
                && state.StorageCapacity is { } cap)
            {
                // Free storage is capacity minus used slots, e.g. capacity 150 with 148 used
                // leaves 2, so only the first 2 planned items are kept.
                var free = Math.Max(0, cap - existing.Count);
                // A full warehouse becomes a reason not to store, and the list is cleared so
                // nothing is stored.
                if (free == 0)
                {
                    nothingToStore = $"depo dolu ({existing.Count}/{cap} yer)";
                    stores = [];
                }
                else if (stores.Count > free)
                {
                    stores = stores.Take(free).ToList();
                }
            }
        }
        // Withdrawing is considered only when at least one rule with an item id asks for it.
        var withdrawing = withdraw && settings.Pickup.Rules.Any(r => r.Withdraw && r.ItemId != 0);
        var withdraws = withdrawing ? Withdraws(refs, settings, state) : [];
        var nothingToWithdraw = !withdrawing ? null
            : withdraws.Count == 0 ? "depodan alınacak eksik yok (çantada yeterli ya da depoda yok)" : null;
        // A reason is recorded only when the step has no work at all. If storing has nothing but
        // withdrawing has work, no reason is added and the step goes ahead with withdrawals only.
        if (!store) { if (!withdrawing) d.Why.Add("Toplama Filtresi'nde 'Depoya Al' seçili eşya yok (adım yalnız depodan alır)"); else if (nothingToWithdraw != null) d.Why.Add(nothingToWithdraw); }
        else if (nothingToStore != null) { if (!withdrawing || nothingToWithdraw != null) d.Why.Add(withdrawing ? nothingToStore + "; " + nothingToWithdraw : nothingToStore); }
        // Any reason means the step is skipped, so the NPC check below applies only to steps with
        // real work.
        if (d.Why.Count > 0) return;
        // A missing warehouse NPC blocks the step only when there is work to do.
        if (d.Npc == null) { d.Blocked = "depo NPC'si konum verisinde bulunamadı"; return; }
        // A part with a reason is left empty, so a step may only store or only withdraw.
        if (nothingToStore == null) d.Stores.AddRange(stores);
        if (nothingToWithdraw == null) d.Withdraws.AddRange(withdraws);
    }

    /// <summary>
    /// Fills a guild-storage draft. Only store-mode guild steps are supported; any other mode
    /// blocks the step.
    /// </summary>
    private static void DraftGuildStorage(RefData refs, BotSettings settings, TownState state, Draft d)
    {
        if (!TownScripts.StorageMode(d.Role).Item1)
        {
            d.Blocked = $"'{d.Role}' desteklenmiyor — kanıt yok ({ScriptCommands.Find(d.Role)?.Implementation})";
            return;
        }
        var town = settings.Town;
        var guildRuleActive = AnyRule(settings, PickupAssetAction.GuildStore);
        var stores = guildRuleActive && settings.Pickup.AllowAssetActions ? GuildStores(refs, settings, state) : [];
        // Only the first failing condition is reported, in the order shown. Unlike the warehouse,
        // a missing NPC here is a skip reason, not a block.
        var nothing = !town.UseGuildStorage ? "guild deposu kapalı (Şehir › Seçenekler › 'Guild deposunu kullan')"
            : !guildRuleActive ? "Toplama Filtresi'nde 'Guilde aktar' seçili eşya yok"
            : !settings.Pickup.AllowAssetActions ? "Toplama Filtresi'nde 'satış/depo/guild aktarımına izin ver' kapalı"
            : stores.Count == 0 ? "çantada guild deposuna konacak eşya yok"
            : d.Npc == null ? "guild deposu NPC'si (…_GUILD) konum verisinde bulunamadı" : null;
        if (nothing != null) { d.Why.Add(nothing); return; }
        d.GuildStores.AddRange(stores);
    }

    /// <summary>
    /// Gives each needed buy to exactly one shop draft on the route, so an item is never bought at
    /// two stops.
    /// </summary>
    private static void AssignBuys(RefData refs, BotSettings settings, TownState state, List<Draft> drafts)
    {
        var town = settings.Town;
        if (!town.Enabled) return;
        var plan = new List<(BuyItem Buy, List<(Draft Draft, ShopSlot Slot)> Candidates, int Need, int Have)>();
        // Entries below the character's level are left out. When the same item appears more than
        // once, only its first entry in the buy list is used.
        foreach (var b in town.BuyList.Where(b => b.Enabled && b.ItemId != 0 && state.Level >= b.FromLevel)
                     .GroupBy(b => b.ItemId).Select(g => g.First()))
        {
            // Items already at their target, or "once" items already bought, give a need of 0 and
            // are dropped.
            var (need, have) = Need(b, state);
            if (need <= 0) continue;
            // Each candidate pairs a shop draft with the first shop slot that sells the item.
            var candidates = drafts
                .Where(d => d.IsShop && refs.ShopsByNpc.TryGetValue(d.Npc!.Code, out var slots)
                    && slots.Any(s => s.Item.Id == b.ItemId))
                .Select(d => (d, slot: refs.ShopsByNpc[d.Npc!.Code].First(s => s.Item.Id == b.ItemId)))
                .ToList();
            if (candidates.Count > 0) plan.Add((b, candidates, need, have));
        }
        // Items sold by only one NPC are assigned first, because they leave no choice. The sort is
        // stable, so buy-list order holds within each group.
        foreach (var (b, candidates, need, have) in plan.OrderBy(p => p.Candidates.Count > 1 ? 1 : 0))
        {
            // downstream iş olan dükkân öncelikli
            var pick = candidates.FirstOrDefault(c => c.Draft.HasOtherWork || c.Draft.Buys.Count > 0);
            // No candidate has other work yet, so the first shop on the route is used.
            if (pick.Draft == null) pick = candidates[0];
            pick.Draft.Buys.Add(new TownBuy(pick.Slot, need, have, b.TargetAmount, Limit: null));
        }
        // Buys at each stop follow the order of the settings buy list, found by the first entry
        // with the same item id.
        foreach (var d in drafts) d.Buys.Sort((a, c) => town.BuyList.FindIndex(x => x.ItemId == a.Slot.Item.Id)
            .CompareTo(town.BuyList.FindIndex(x => x.ItemId == c.Slot.Item.Id)));
    }

    /// <summary>
    /// Freezes a draft into a TownStop. The lists are copied, so later changes to the draft do not
    /// reach the stop.
    /// </summary>
    private static TownStop ToStop(Draft d, RefData refs, BotSettings settings, TownState state)
    {
        // Blocked drafts give a stop with no work, with the block text as its reason.
        if (d.Blocked != null)
            return new TownStop(d.Index, d.Role, d.RoleText, d.Npc, [], [], [], d.Blocked);
        // A stop with any work at all counts as needed and gets no skip reason.
        var needed = d.Buys.Count + d.Repairs.Count + d.Stores.Count + d.Withdraws.Count + d.GuildStores.Count > 0;
        string? skip = null;
        // The skip reason joins the draft's own reasons with a shop-specific explanation.
        if (!needed)
        {
            var why = new List<string>(d.Why);
            if (TownScripts.IsShopRole(d.Suffix))
                why.Add(d.Npc == null ? d.Suffix == "#JUPITER"
                        ? "Jupiter levazım NPC'si konum verisinde bulunamadı"
                        : "NPC konum verisinde bulunamadı" : "alım listesinde bu NPC'nin sattığı ve eksik olan eşya yok");
            // Falls back to a generic "no work" text when nothing explains the skip.
            skip = why.Count == 0 ? "yapılacak iş yok" : string.Join("; ", why);
        }
        // Empty withdraw and guild-store lists are passed as null rather than empty lists.
        return new TownStop(d.Index, d.Role, d.RoleText, d.Npc, d.Buys.ToList(), d.Repairs.ToList(), d.Stores.ToList(), skip,
            null,
            d.Withdraws.Count > 0 ? d.Withdraws.ToList() : null,
            d.GuildStores.Count > 0 ? d.GuildStores.ToList() : null);
    }

    /// <summary>
    /// Bir alımın yapılacak miktarı ve çantadaki adet. "Bir kez" alımlar daha önce alınmışsa
    /// atlanır, kısmen alınmışsa kalan adetle sınırlanır; sonuç hiçbir zaman eksi olmaz.
    /// </summary>
    public static (int Need, int Have) Need(BuyItem b, TownState state)
    {
        // Counts every inventory entry with this item id, equipped slots included.
        var inBag = state.Items.Where(i => i.ItemId == b.ItemId).Sum(i => i.Amount);
        // A "once" item already bought needs nothing, whatever the bag holds.
        if (b.Once && state.BoughtOnce.Contains(b.ItemId)) return (0, inBag);
        // PerVisit always buys the full target. Otherwise only the gap is bought, e.g. target 200
        // with 150 in the bag gives 50.
        var need = b.Mode == BuyMode.PerVisit ? b.TargetAmount : b.TargetAmount - inBag;
        // Worked case: TopUp, target 200, 30 in bag, 120 done earlier gives 170, capped at 200 -
        // 120 = 80.
        if (b.Once && state.OnceProgress?.GetValueOrDefault(b.ItemId) is { } done and > 0)
            need = Math.Min(need, b.TargetAmount - done);
        return (Math.Max(0, need), inBag);
    }

    /// <summary>
    /// Alımları eldeki altın (satış geliri dahil) ve çantadaki boş yere (atılacak, satılacak ve
    /// depolanacak eşyaların açtığı yerler dahil) göre sınırlar. Hiç karşılanamayan alım düşer
    /// ve not eklenir; yapacak işi kalmayan durak atlanır.
    /// </summary>
    private static (List<string> MissingGold, List<string> MissingBagSpace)
        Budget(RefData refs, BotSettings settings, TownState state, List<TownStop> stops, List<string> notes)
    {
        var missingGold = new List<string>();
        var missingBagSpace = new List<string>();
        if (!settings.Town.Enabled || !stops.Any(s => s.Buys.Count > 0)) return (missingGold, missingBagSpace);

        // Held gold is capped at half of long.MaxValue, so adding sale income below cannot
        // overflow.
        long? gold = state.Gold is { } held ? (long)Math.Min(held, (ulong)(long.MaxValue / 2)) : null;
        // Sale income counts each sold unit at its item's sell price; unknown items and negative
        // prices add nothing.
        if (gold != null)
            gold += stops.SelectMany(s => s.SellItems)
                .Sum(i => Math.Max(0L, refs.Item(i.ItemId)?.SellPrice ?? 0L) * i.Amount);

        // Plandaki eşya yığının tamamını götürüyorsa yeri boşalır.
        bool FreesSlot(TownItem planned) =>
            state.Items.FirstOrDefault(i => i.Slot == planned.Slot) is { } current && current.Amount <= planned.Amount;

        // Room stays null when the free bag slot count is unknown, and bag limits are then
        // skipped.
        int? free = null;
        if (state.FreeBagSlots is { } freeSlots)
        {
            // Each planned drop counts as one freed slot. Sold, stored and guild-stored items
            // count only when they take the whole stack in their slot, and each slot only once.
            var freed = Drops(refs, settings, state).Count
                + stops.SelectMany(s => s.SellItems).Where(FreesSlot).Select(i => i.Slot).Distinct().Count()
                + stops.SelectMany(s => s.Stores.Concat(s.GuildStoreItems)).Where(FreesSlot).Select(i => i.Slot).Distinct().Count();
            free = freeSlots + freed;
        }
        // With neither gold nor bag room known, no buy can be checked and the stops stay as they
        // are.
        if (gold == null && free == null) return (missingGold, missingBagSpace);

        // Gold and room are used up in route order and then buy order, so earlier buys have
        // priority over later ones.
        for (var t = 0; t < stops.Count; t++)
        {
            var stop = stops[t];
            if (stop.Buys.Count == 0) continue;
            var buys = new List<TownBuy>();
            var why = new List<string>();
            foreach (var buy in stop.Buys)
            {
                var item = buy.Slot.Item;
                var amount = buy.Amount;
                string? limit = null;
                // Items with no price are never limited by gold.
                if (gold is { } money && item.Price > 0)
                {
                    // Example: 10,000 gold at price 30 with 400 wanted gives 333.
                    var affordable = (int)Math.Min(amount, money / item.Price);
                    if (affordable <= 0)
                    {
                        missingGold.Add(item.Name);
                        why.Add(item.Name + ": altın yetmiyor");
                        notes.Add($"'{item.Name}' alınamaz: altın yetmiyor (eldeki + satış geliri ≈ {money:N0}; birim fiyat {item.Price:N0}). NPC'ye bu iş için gidilmez.");
                        continue;
                    }
                    if (affordable < amount)
                    {
                        limit = $"altın en çok {affordable} adede yetiyor (istenen {amount})";
                        amount = affordable;
                    }
                }
                // Bag room is checked against the amount that is already limited by gold.
                if (free is { } room)
                {
                    var stack = Math.Max(1, item.MaxStack);
                    // Slots needed, one per started stack, e.g. 600 units with a max stack of 250
                    // need 3.
                    var slots = (int)Math.Ceiling((double)amount / stack);
                    if (room <= 0)
                    {
                        missingBagSpace.Add(item.Name);
                        why.Add(item.Name + ": çantada boş yer yok");
                        notes.Add($"'{item.Name}' alınamaz: çantada boş yer kalmıyor (satış/depolama sonrası da). NPC'ye bu iş için gidilmez.");
                        continue;
                    }
                    // With 2 free slots and a max stack of 250, at most 500 fit, so 600 becomes
                    // 500.
                    if (slots > room)
                    {
                        var fits = room * stack;
                        limit = (limit == null ? string.Empty : limit + "; ") + $"çantada {room} yer var, en çok {fits} adet sığar (istenen {amount})";
                        amount = Math.Min(amount, fits);
                        slots = room;
                    }
                    // The room left is carried on to later buys, including buys at later stops.
                    free = room - slots;
                }
                // Gold is taken off using the final amount, after both limits.
                if (gold != null && item.Price > 0)
                    gold -= item.Price * amount;
                buys.Add(buy with { Amount = amount, Limit = limit });
            }
            // An unchanged stop is left as it was; TownBuy values are compared item by item.
            if (buys.Count == stop.Buys.Count && buys.Zip(stop.Buys).All(p => p.First == p.Second)) continue;
            // A stop that lost all its buys is still visited if it has any other work.
            var needed = buys.Count > 0
                || stop.Repairs.Count + stop.Stores.Count + stop.SellItems.Count + stop.WithdrawItems.Count + stop.GuildStoreItems.Count > 0;
            // A stop left with no work keeps any skip reason it already had; otherwise the reasons
            // for its dropped buys are joined.
            stops[t] = stop with { Buys = buys, SkipReason = needed ? null : stop.SkipReason ?? string.Join("; ", why) };
        }
        return (missingGold, missingBagSpace);
    }

    /// <summary>
    /// Stores, GuildStores and Drops pass the state's magic options to PickupFilterPlan along with
    /// the other inputs.
    /// </summary>
    public static List<TownItem> Stores(RefData refs, BotSettings settings, TownState state) =>
        PickupFilterPlan.Stores(refs, settings, state, state.MagicOptions);

    public static List<TownItem> GuildStores(RefData refs, BotSettings settings, TownState state) =>
        PickupFilterPlan.GuildStores(refs, settings, state, state.MagicOptions);

    /// <summary>Toplama Filtresi'nde 'Sat' seçili eşyalar ve aynı yerde olmayan fazlalıklar.</summary>
    public static List<TownItem> Sells(RefData refs, BotSettings settings, TownState state)
    {
        // Without the asset-action switch nothing is sold, surplus included.
        if (!settings.Pickup.AllowAssetActions) return [];
        var result = PickupFilterPlan.Sells(refs, settings, state, state.MagicOptions);
        // Surplus stacks already chosen by the pickup filter are not added again, so no slot
        // appears twice.
        var excess = Excess(refs, settings, state).Where(e => result.All(r => r.Slot != e.Slot)).ToList();
        result.AddRange(excess);
        return result;
    }

    /// <summary>
    /// True when any rule with an item id, or any group, has the given action. Store and
    /// guild-store groups count only when their group allows storing; other actions check only item
    /// rules.
    /// </summary>
    private static bool AnyRule(BotSettings settings, PickupAssetAction action) => action switch
    {
        PickupAssetAction.Sell => settings.Pickup.Rules.Any(r => r.Sell && r.ItemId != 0)
            || settings.Pickup.Groups.Any(g => g.Sell),
        PickupAssetAction.Store => settings.Pickup.Rules.Any(r => r.Store && r.ItemId != 0)
            || settings.Pickup.Groups.Any(g => g.Store && PickupGroupNames.AllowsStore(g.Group)),
        PickupAssetAction.GuildStore => settings.Pickup.Rules.Any(r => r.GuildStore && r.ItemId != 0)
            || settings.Pickup.Groups.Any(g => g.GuildStore && PickupGroupNames.AllowsStore(g.Group)),
        _ => settings.Pickup.Rules.Any(r => r.Drop && r.ItemId != 0),
    };

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so potions and pills depend on SellExcessPotions and
    /// ammunition on SellExcessAmmo.
    /// </summary>
    public static bool IsExcessKind(RefItem item, TownSettings town) =>
        town.SellExcessPotions && (item.IsHpPotion || item.IsMpPotion || item.IsVigorPotion || item.IsUniversalPill || item.IsPurificationPill)
        || town.SellExcessAmmo && item.IsAmmunition;

    /// <summary>Alım hedefini aşan iksir/mühimmat; önce küçük yığınlardan satılır.</summary>
    public static List<TownItem> Excess(RefData refs, BotSettings settings, TownState state)
    {
        var result = new List<TownItem>();
        var town = settings.Town;
        // Needs the asset-action switch, an enabled town run and at least one of the surplus
        // options.
        if (!settings.Pickup.AllowAssetActions || !town.Enabled || !town.SellExcessPotions && !town.SellExcessAmmo)
            return result;
        // Only TopUp entries count, using the first entry for each item id.
        foreach (var b in town.BuyList.Where(b => b.Enabled && b.ItemId != 0 && b.Mode == BuyMode.TopUp)
                     .GroupBy(b => b.ItemId).Select(g => g.First()))
        {
            var item = refs.Item(b.ItemId);
            // Unknown and rare items are never treated as surplus.
            if (item == null || item.IsRare || !IsExcessKind(item, town)) continue;
            // Surplus is worked out over all slots but taken only from bag slots.
            var surplus = state.Items.Where(i => i.ItemId == b.ItemId).Sum(i => i.Amount) - b.TargetAmount;
            // Smallest stacks go first. Target 500 with bag stacks of 300, 250 and 40 gives a
            // surplus of 90: the whole 40 stack, then 50 from the 250 stack.
            foreach (var stack in state.Items.Where(i => i.Slot >= FirstBagSlot && i.ItemId == b.ItemId && i.Amount > 0)
                         .OrderBy(i => i.Amount).ThenBy(i => i.Slot))
            {
                if (surplus <= 0) break;
                var take = Math.Min(stack.Amount, surplus);
                result.Add(stack with { Amount = take });
                surplus -= take;
            }
        }
        return result;
    }

    /// <summary>
    /// Puts all planned sells on a single shop stop and notes why selling may be skipped.
    /// </summary>
    private static void AssignSells(RefData refs, BotSettings settings, TownState state, List<TownStop> stops, List<string> notes)
    {
        var sellRules = settings.Pickup.Rules.Where(r => r.Sell && r.ItemId != 0).ToList();
        var anySell = AnyRule(settings, PickupAssetAction.Sell);
        var sellExcess = settings.Town.SellExcessPotions || settings.Town.SellExcessAmmo;
        // Returns without a note when there is nothing to sell or the town run is off.
        if (!anySell && !sellExcess || !settings.Town.Enabled) return;
        if (!settings.Pickup.AllowAssetActions)
        {
            notes.Add(anySell
                ? "Toplama Filtresi'nde 'Sat' seçili eşya var ama 'satış/depo/guild aktarımına izin ver' kapalı; satış yapılmaz."
                : "Şehir › Seçenekler'de fazlalık satışı açık ama Toplama Filtresi'ndeki 'satış/depo/guild aktarımına izin ver' kapalı; satış yapılmaz.");
            return;
        }
        // The next two loops only add notes; the sell list itself comes from Sells.
        foreach (var r in sellRules.Where(r => settings.Town.BuyList.Any(b => b.Enabled && b.ItemId == r.ItemId)))
            notes.Add($"'{refs.Item(r.ItemId)?.Name ?? r.ItemId.ToString()}' hem şehir alım listesinde hem 'Sat' seçili; satılmaz (alınıp satılma döngüsü olmasın).");
        foreach (var r in sellRules.Where(r => refs.Item(r.ItemId) is { IsRare: true }))
            notes.Add($"'{refs.Item(r.ItemId)!.Name}' SOX/nadir eşya; güvenlik için satılmaz.");
        // The sell list is built once here and given whole to one stop.
        var sells = Sells(refs, settings, state);
        if (sells.Count == 0) return;

        // A shop stop needs a resolved NPC, a shop role and a shop table with at least one slot.
        bool IsShop(TownStop s) => s.Npc != null && TownScripts.IsShopRole(TownScripts.NpcSuffix(s.Role))
            && refs.ShopsByNpc.TryGetValue(s.Npc.Code, out var slots) && slots.Count > 0;

        // Önce zaten uğranacak bir dükkân, yoksa rotadaki ilk dükkân.
        var index = stops.FindIndex(s => s.Needed && IsShop(s));
        // When no needed shop exists, an otherwise skipped shop is chosen and made needed by
        // clearing its skip reason.
        if (index < 0) index = stops.FindIndex(IsShop);
        if (index < 0)
        {
            notes.Add("Satılacak eşya var ama bu şehrin rotasında dükkân NPC'si bulunamadı; satış yapılmaz.");
            return;
        }
        // The skip reason is cleared so the chosen stop is visited even if it had no other work.
        stops[index] = stops[index] with { Sells = sells, SkipReason = null };
    }

    /// <summary>
    /// Adds notes about guild storage; it never changes the stops.
    /// </summary>
    private static void GuildNotes(RefData refs, BotSettings settings, TownState state, TownLocation location,
        List<TownStop> stops, List<string> notes)
    {
        if (!settings.Town.Enabled || !AnyRule(settings, PickupAssetAction.GuildStore)) return;
        // Looks for a guild step in store mode anywhere on the route, whatever happened to that
        // step.
        if (!stops.Any(s => TownScripts.NpcSuffix(s.Role) == "#GUILD" && TownScripts.StorageMode(s.Role).Item1))
        {
            notes.Add($"Toplama Filtresi'nde 'Guilde aktar' seçili eşya var ama {location.Script.Name} rotasında DoGuildStorage adımı yok (gömülü phBot rotaları; phBot da bu rotayla guild deposuna gitmez). Guild deposuna gidilmez.");
            return;
        }
        // The guild-membership note depends on the guild-storage option, not on the route.
        if (settings.Town.UseGuildStorage && state.GuildName == null)
            notes.Add("Guild deposu: karakterin guild üyeliği bilinmiyor (guild verisi yok); sunucu reddederse depoya konmaz.");
    }

    /// <summary>NPC adımına en yakın konum adımı: önce geriye, sonra ileriye bakılır.</summary>
    private static (float X, float Y) Anchor(TownScript script, int index)
    {
        // A step with no walk points on either side gets NaN coordinates, so every distance is NaN
        // and fails the radius check, and no NPC is found.
        for (var i = index - 1; i >= 0; i--)
            if (script.Steps[i].Kind == TownStepKind.Walk) return (script.Steps[i].X, script.Steps[i].Y);
        for (var i = index + 1; i < script.Steps.Count; i++)
            if (script.Steps[i].Kind == TownStepKind.Walk) return (script.Steps[i].X, script.Steps[i].Y);
        // The NaN result is what makes the NPC lookups return null for such a step.
        return (float.NaN, float.NaN);
    }

    /// <summary>
    /// Closest NPC whose code matches the role suffix, by straight-line distance within
    /// NpcSearchRadius; null when none is in range.
    /// </summary>
    public static NpcSpot? ResolveNpc(RefData refs, string suffix, (float X, float Y) at) =>
        refs.NpcSpots
            .Where(s => TownScripts.NpcMatchesRole(s.Code, suffix))
            .Select(s => (Spot: s, Distance: Math.Sqrt(Math.Pow(s.X - at.X, 2) + Math.Pow(s.Y - at.Y, 2))))
            .Where(t => t.Distance <= NpcSearchRadius)
            .OrderBy(t => t.Distance)
            .Select(t => t.Spot)
            .FirstOrDefault();

    /// <summary>
    /// Like ResolveNpc, but any NPC with a non-empty shop qualifies and the caller sets the radius.
    /// </summary>
    public static NpcSpot? ResolveShopNpc(RefData refs, (float X, float Y) at, double within) =>
        refs.NpcSpots
            .Where(s => refs.ShopsByNpc.TryGetValue(s.Code, out var slots) && slots.Count > 0)
            .Select(s => (Spot: s, Distance: Math.Sqrt(Math.Pow(s.X - at.X, 2) + Math.Pow(s.Y - at.Y, 2))))
            .Where(t => t.Distance <= within)
            .OrderBy(t => t.Distance)
            .Select(t => t.Spot)
            .FirstOrDefault();

    /// <summary>
    /// Buys for one NPC's shop, in buy-list order. Items in skip are left out. Entries are not
    /// grouped by item id here, unlike AssignBuys.
    /// </summary>
    public static List<TownBuy> Buys(RefData refs, TownSettings town, TownState state, string npcCode,
        IReadOnlySet<uint>? skip = null)
    {
        var result = new List<TownBuy>();
        if (!town.Enabled || !refs.ShopsByNpc.TryGetValue(npcCode, out var slots)) return result;
        // Only enabled entries at or below the character's level count, the same level rule as
        // AssignBuys.
        foreach (var b in town.BuyList.Where(b => b.Enabled && b.ItemId != 0 && state.Level >= b.FromLevel))
        {
            if (skip != null && skip.Contains(b.ItemId)) continue;
            var slot = slots.FirstOrDefault(s => s.Item.Id == b.ItemId);
            if (slot == null) continue;
            var (need, have) = Need(b, state);
            if (need > 0) result.Add(new TownBuy(slot, need, have, b.TargetAmount, Limit: null));
        }
        return result;
    }

    /// <summary>
    /// Lists equipped items to repair. Slots below FirstBagSlot count only when they have
    /// durability data and are worn, or their durability is unknown.
    /// </summary>
    public static List<TownItem> Repairs(RefData refs, RepairMode mode, TownState state)
    {
        if (mode == RepairMode.Off) return [];
        // All also takes armor; the other modes take weapons and shields only.
        return state.Items.Where(i => i.Slot < FirstBagSlot && i.Durability != null && (i.Worn || !i.DurabilityKnown)
                && refs.Item(i.ItemId) is { } item
                && (mode == RepairMode.All ? item.IsWeapon || item.IsShield || item.IsArmor : item.IsWeapon || item.IsShield))
            .ToList();
    }

    /// <summary>
    /// Explains why no repair was planned, describing the weapon in WeaponSlot.
    /// </summary>
    private static string RepairWhy(RefData refs, RepairMode mode, TownState state)
    {
        if (mode == RepairMode.Off) return "onarım kapalı";
        // An empty weapon slot and a weapon with no durability data are both reported as no
        // weapon.
        var weapon = state.Items.FirstOrDefault(i => i.Slot == WeaponSlot);
        var text = weapon == null || weapon.Durability == null
            ? "silah yok"
            : $"{refs.Item(weapon.ItemId)?.Name ?? weapon.ItemId.ToString()} {weapon.DurabilityText}";
        return mode == RepairMode.All
            ? $"donanımın dayanıklılığı düşmedi (silah: {text})"
            : $"silahın dayanıklılığı düşmedi ({text})";
    }

    /// <summary>
    /// Checks return-to-town rules against the buy list. Only enabled buy entries whose item is
    /// known count.
    /// </summary>
    private static void AddRuleNotes(RefData refs, BotSettings settings, List<string> notes)
    {
        var ret = settings.Return;
        var buy = settings.Town.BuyList.Where(b => b.Enabled && b.ItemId != 0)
            .Select(b => (Buy: b, Item: refs.Item(b.ItemId)))
            .Where(t => t.Item != null)
            .ToList();

        // Notes a return rule that is on while nothing of its item kind is in the buy list.
        void Missing(bool on, string rule, Func<RefItem, bool> kind, string what)
        {
            if (on && !buy.Any(t => kind(t.Item!)))
                notes.Add($"Koruma > Dönüş: '{rule}' açık ama alım listesinde {what} yok; şehre dönülür ama {what} alınmaz.");
        }

        // Targets for one kind are summed over all its entries. With a return minimum of 50, a
        // total target of 50 or less is flagged.
        void Threshold(bool on, int min, Func<RefItem, bool> kind, string what)
        {
            var target = buy.Where(t => kind(t.Item!)).Sum(t => t.Buy.TargetAmount);
            // The check is skipped when the rule is off or nothing of that kind is being bought.
            if (on && target > 0 && target <= min)
                notes.Add($"{what} hedef miktarı ({target}) Dönüş eşiğinden ({min}) büyük olmalı; yoksa şehirden çıkar çıkmaz yine dönülür.");
        }

        Missing(ret.HpPotionsLow, "HP potu <=", i => i.IsHpPotion, "HP iksiri");
        Missing(ret.MpPotionsLow, "MP potu <=", i => i.IsMpPotion, "MP iksiri");
        Missing(ret.UniversalPillsOut, "Universal Pill bitince", i => i.IsUniversalPill, "universal pill");
        Missing(ret.VigorOut, "Vigor bitince", i => i.IsVigorPotion, "vigor iksiri");
        Missing(ret.ArrowsOut, "Arrows/bolts bitince", i => i.IsAmmunition, "ok/cıvata");
        Missing(ret.SpeedDrugOut, "Speed drug bitince", i => i.IsSpeedDrug, "hız ilacı");
        Threshold(ret.HpPotionsLow, ret.HpPotionsMin, i => i.IsHpPotion, "HP iksiri");
        Threshold(ret.MpPotionsLow, ret.MpPotionsMin, i => i.IsMpPotion, "MP iksiri");

        // Durability and full-inventory rules count here even though they have no buy checks.
        var anyReturn = ret.HpPotionsLow || ret.MpPotionsLow || ret.UniversalPillsOut || ret.VigorOut || ret.ArrowsOut
            || ret.SpeedDrugOut || ret.WeaponDurability || ret.ShieldDurability || ret.ArmorDurability || ret.InventoryFull;
        // With the town run off, the note about running the tour after return is left out.
        if (anyReturn && !settings.Town.Enabled)
        {
            notes.Add("Dönüş kuralları açık ama şehir turu kapalı: şehre dönülür, alım/onarım yapılmaz.");
            return;
        }
        if (anyReturn && !settings.Town.RunAfterReturn)
            notes.Add("'Dönüş kuralıyla şehre dönünce şehir turunu hemen çalıştır' kapalı: dönüşten sonra tur kendiliğinden başlamaz.");
    }

    /// <summary>
    /// One-line summary of a stop: a skipped stop shows only its reason; otherwise the parts appear
    /// in the order sell, repair, buy, store, withdraw, guild store.
    /// </summary>
    public static string Describe(RefData refs, TownStop stop)
    {
        if (!stop.Needed) return stop.NpcText + ": uğranmayacak — " + stop.SkipReason;
        string Name(uint id) => refs.Item(id)?.Name ?? id.ToString();
        // A target of 0 means everything and is shown as "hepsi".
        string Target(int target) => target == 0 ? "hepsi" : target.ToString(CultureInfo.InvariantCulture);
        var parts = new List<string>();
        if (stop.SellItems.Count > 0)
            parts.Add("sat: " + string.Join(", ", stop.SellItems.Select(i => $"{Name(i.ItemId)} ×{i.Amount}")));
        if (stop.Repairs.Count > 0)
            parts.Add("onar: " + string.Join(", ", stop.Repairs.Select(i => Name(i.ItemId) + " " + i.DurabilityText)));
        if (stop.Buys.Count > 0)
            parts.Add("al: " + string.Join(", ", stop.Buys.Select(b =>
                $"{b.Slot.Item.Name} ×{b.Amount} (çantada {b.Have}, hedef {b.Target}"
                + (b.Slot.Item.Price > 0 ? $", ≈{b.Cost:N0} altın" : string.Empty)
                + (b.Limit == null ? string.Empty : "; " + b.Limit)
                + ")")));
        if (stop.Stores.Count > 0)
            parts.Add("depola: " + string.Join(", ", stop.Stores.Select(i => $"{Name(i.ItemId)} ×{i.Amount}")));
        // A withdrawal with no storage slot means storage contents were unknown, so only the
        // missing amount is shown.
        if (stop.WithdrawItems.Count > 0)
            parts.Add("depodan al: " + string.Join(", ", stop.WithdrawItems.Select(w => Name(w.ItemId) + " "
                + (w.StorageSlot != null
                    ? $"×{w.Amount} (depo yeri {w.StorageSlot}; çantada {w.Have}, hedef {Target(w.Target)})"
                    : $"(depo içeriği bilinmiyor; çantada {w.Have}, hedef {Target(w.Target)})"))));
        if (stop.GuildStoreItems.Count > 0)
            parts.Add("guild deposuna koy: " + string.Join(", ", stop.GuildStoreItems.Select(i => $"{Name(i.ItemId)} ×{i.Amount}")));
        return stop.NpcText + ": " + string.Join("; ", parts);
    }

    /// <summary>
    /// 'Depoya Al' kuralları: çantadaki adet hedefin altındaysa depodan alınacak yığınlar.
    /// Depo içeriği bilinmiyorsa yalnız eksik miktar yazılır.
    /// </summary>
    public static List<TownWithdraw> Withdraws(RefData refs, BotSettings settings, TownState state)
    {
        // Builds withdrawals from the first Withdraw rule for each item id.
        var result = new List<TownWithdraw>();
        foreach (var rule in settings.Pickup.Rules.Where(r => r.Withdraw && r.ItemId != 0)
                     .GroupBy(r => r.ItemId).Select(g => g.First()))
        {
            var item = refs.Item(rule.ItemId);
            if (item == null || item.IsRare) continue;
            // Only bag slots are counted, unlike Need, which counts every slot.
            var have = state.Items.Where(i => i.Slot >= FirstBagSlot && i.ItemId == rule.ItemId).Sum(i => i.Amount);
            // A negative amount is treated as 0, which means take every stack of the item.
            var target = Math.Max(0, rule.WithdrawAmount);
            // A positive target already met in the bag needs nothing from storage.
            if (target > 0 && have >= target) continue;
            // Unknown storage gives a single entry with no slot, holding the missing amount, or 0
            // when the target is "all".
            if (state.Storage == null)
            {
                result.Add(new TownWithdraw(rule.ItemId, null, target == 0 ? 0 : target - have, have, target));
                continue;
            }
            // Stacks are read in slot order, and the chosen stacks keep that order.
            var stacks = state.Storage.Where(i => i.ItemId == rule.ItemId && i.Amount > 0).OrderBy(i => i.Slot).ToList();
            // Whole stacks are withdrawn, so the amount can go past the need.
            foreach (var stack in ChooseStacks(stacks, target == 0 ? int.MaxValue : target - have))
                result.Add(new TownWithdraw(rule.ItemId, stack.Slot, stack.Amount, have, target));
        }
        return result;
    }

    /// <summary>
    /// İhtiyacı en az artıkla, eşitlikte en az yığınla karşılayan yığınlar. 12'den fazla yığında
    /// büyükten küçüğe seçilir.
    /// </summary>
    private static List<TownItem> ChooseStacks(List<TownItem> stacks, int need)
    {
        // "All" requests, and storage holding no more than the need, take every stack, including
        // an empty list.
        if (need == int.MaxValue || stacks.Sum(s => (long)s.Amount) <= need) return stacks;
        // Beyond 12 stacks, subset search (2^n masks) is replaced by a greedy pick: need 100 with
        // largest stacks 80 and 60 takes both.
        if (stacks.Count > 12)
        {
            var picked = new List<TownItem>();
            // Largest stacks first, ties broken by slot, until the need is covered.
            foreach (var stack in stacks.OrderByDescending(s => s.Amount).ThenBy(s => s.Slot))
            {
                if (need <= 0) break;
                picked.Add(stack);
                need -= stack.Amount;
            }
            return picked.OrderBy(s => s.Slot).ToList();
        }
        // Mask 0 never stays as the best, because the total is above the need here, so the full
        // set always qualifies.
        var best = 0;
        var bestWaste = long.MaxValue;
        var bestCount = int.MaxValue;
        // Tries every non-empty subset, at most 4095 for 12 stacks.
        for (var mask = 1; mask < 1 << stacks.Count; mask++)
        {
            long sum = 0;
            for (var i = 0; i < stacks.Count; i++)
                if ((mask & 1 << i) != 0) sum += stacks[i].Amount;
            if (sum < need) continue;
            var waste = sum - need;
            // Counts the stacks in the subset for the tie-break.
            var count = System.Numerics.BitOperations.PopCount((uint)mask);
            // Stacks 50, 30 and 25 with need 55: {30,25} wastes 0 and beats {50,30}, which wastes
            // 25. On a full tie the lower mask, found first, is kept.
            if (waste < bestWaste || waste == bestWaste && count < bestCount)
            {
                best = mask;
                bestWaste = waste;
                bestCount = count;
            }
        }
        // Keeps the chosen stacks in their input slot order.
        return stacks.Where((_, i) => (best & 1 << i) != 0).ToList();
    }

    /// <summary>
    /// Planned drops; Budget counts each one as a freed bag slot.
    /// </summary>
    public static List<TownItem> Drops(RefData refs, BotSettings settings, TownState state) =>
        PickupFilterPlan.Drops(refs, settings, state, state.MagicOptions);
}
