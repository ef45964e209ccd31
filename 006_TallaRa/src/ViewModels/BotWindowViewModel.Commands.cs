/*
 * Provides the command handlers and state for the bot session window. The commands edit the
 * resurrect, heal and party-buff lists, send teleport requests, preview the town shopping plan and
 * redraw the trade tab. List commands change the Settings collections in place and then call
 * RefreshSkillLists or RefreshPartyBuffLists so the shown rows are rebuilt from those collections.
 * Their messages remind the user to save, because nothing is written to disk here. A teleport
 * passes through a confirmation delegate and is remembered under a new Guid, which ObserveTeleport
 * later matches against RecentActions in each incoming world snapshot. The town preview turns
 * World into a TownState and runs TownPlanner, then writes both the overlay rows and the status of
 * each buy-list line.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Services;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

/// <summary>
/// Bot oturum penceresi: parti buff düzenleme, teleport, şehir önizlemesi ve takas sekmesi.
/// </summary>
public sealed partial class BotWindowViewModel
{
    [RelayCommand]
    private void AddResurrectSkill()
    {
        // With nothing selected on the left, only ResurrectListStatus changes and Settings stays
        // untouched. Otherwise a new SkillRef copying the skill's Id and Name is appended.
        if (SelectedAvailableResurrect is not { } choice) { ResurrectListStatus = "Önce soldaki listeden bir diriltme becerisi seçin."; return; }
        Settings.Resurrect.Skills.Add(new SkillRef(choice.Skill.Id, choice.Skill.Name));
        RefreshSkillLists();
        SettingsMessage = $"{choice.Skill.Name} diriltme listesine eklendi. Kaydetmeyi unutmayın.";
    }

    [RelayCommand]
    private void RemoveResurrectSkill()
    {
        // RemoveSame's result gates the rest, so when nothing was removed the lists and message
        // stay as they were. After a removal the selection moves to the first remaining row, or
        // null if the list is now empty.
        if (SelectedResurrectSkill is not { } skill || !SkillListLogic.RemoveSame(Settings.Resurrect.Skills, skill)) return;
        RefreshSkillLists();
        SelectedResurrectSkill = ResurrectSkillList.FirstOrDefault();
        SettingsMessage = $"{skill.Name} diriltme listesinden çıkarıldı. Kaydetmeyi unutmayın.";
    }

    [RelayCommand]
    private void AddResurrectPlayer()
    {
        // Yazılan ad önce gelir; kutu boşsa yakındakiler listesinde seçili ad.
        var name = (string.IsNullOrWhiteSpace(NewResurrectPlayer) ? SelectedNearbyPlayer : NewResurrectPlayer)?.Trim();
        // Trimming happens before the check, and the check ignores case, so " Ali " and "ali" both
        // match an existing "Ali". A blank result from both sources is dropped without any
        // message.
        if (string.IsNullOrEmpty(name) || Settings.Resurrect.Players.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
        Settings.Resurrect.Players.Add(name);
        // Clearing the box makes the next add fall back to the selection in the nearby-players
        // list.
        NewResurrectPlayer = string.Empty;
        RefreshSkillLists();
        SettingsMessage = $"'{name}' diriltilecek oyunculara eklendi. Kaydetmeyi unutmayın.";
    }

    [RelayCommand]
    private void RemoveResurrectPlayer()
    {
        // Only a non-empty selected name goes on. Unlike the other removals, this one shows no
        // message.
        if (SelectedResurrectPlayer is not { Length: > 0 } name) return;
        Settings.Resurrect.Players.Remove(name);
        RefreshSkillLists();
        SelectedResurrectPlayer = ResurrectPlayers.FirstOrDefault();
    }

    [RelayCommand]
    private void AddHealSkill()
    {
        // The heal list reports a missing selection through its own status text, not through
        // SettingsMessage.
        if (SelectedAvailableHeal is not { } choice) { HealListStatus = "Önce soldaki listeden bir iyileştirme becerisi seçin."; return; }
        Settings.Healing.Skills.Add(new SkillRef(choice.Skill.Id, choice.Skill.Name));
        RefreshSkillLists();
        // Unlike the resurrect add, this moves the selection to the last row of the rebuilt heal
        // list.
        SelectedHealSkill = HealSkillList.LastOrDefault();
        SettingsMessage = $"{choice.Skill.Name} iyileştirme listesine eklendi. Kaydetmeyi unutmayın.";
    }

    [RelayCommand]
    private void RemoveHealSkill()
    {
        // Same gate as the resurrect removal: nothing changes unless RemoveSame actually removed
        // the selected skill.
        if (SelectedHealSkill is not { } skill || !SkillListLogic.RemoveSame(Settings.Healing.Skills, skill)) return;
        RefreshSkillLists();
        SelectedHealSkill = HealSkillList.FirstOrDefault();
    }

    /// <summary>
    /// Both move commands pass the heal settings list, the current selection and a direction word
    /// to MoveSkill. The order of this list is the order in which heal skills are kept in settings.
    /// </summary>
    [RelayCommand]
    private void MoveHealSkillUp() => MoveSkill(Settings.Healing.Skills, SelectedHealSkill, "up");

    [RelayCommand]
    private void MoveHealSkillDown() => MoveSkill(Settings.Healing.Skills, SelectedHealSkill, "down");

    // Parti buff kuralı + oyuncu listesi düzenleme komutları (Ayarlar › SKİLL).

    [RelayCommand]
    private void AddPartyBuffRule()
    {
        // Party-buff commands report a missing selection through SettingsMessage, not through a
        // list-specific status.
        if (SelectedAvailablePartyBuff is not { } choice)
        {
            SettingsMessage = "Önce soldaki listeden bir parti buff becerisi seçin.";
            return;
        }
        // A new rule starts with only its skill set; its players are added afterwards through the
        // player commands below.
        var rule = new PartyBuffRule { Skill = new SkillRef(choice.Skill.Id, choice.Skill.Name) };
        Settings.PartyBuffs.Rules.Add(rule);
        RefreshPartyBuffLists();
        // The new row is found by reference to the rule object, not by skill. So if two rules use
        // the same skill, the one just created is the one that gets selected.
        SelectedPartyBuffRule = PartyBuffRuleRows.FirstOrDefault(r => ReferenceEquals(r.Rule, rule));
        SettingsMessage = $"{choice.Skill.Name} parti buff'ı eklendi; şimdi oyuncu ekleyin. Kaydetmeyi unutmayın.";
    }

    [RelayCommand]
    private void RemovePartyBuffRule()
    {
        // The row is captured first because the selection is cleared before the rebuild. The final
        // message still reads the removed rule's skill name from this captured row.
        var selected = SelectedPartyBuffRule;
        if (selected is null)
        {
            SettingsMessage = "Önce ortadaki listeden bir parti buff'ı seçin.";
            return;
        }
        // The boolean result of RemoveSame is ignored here, so the selection is cleared and the
        // message shown even if the rule was not found.
        SkillListLogic.RemoveSame(Settings.PartyBuffs.Rules, selected.Rule);
        SelectedPartyBuffRule = null;
        RefreshPartyBuffLists();
        SettingsMessage = $"{selected.Rule.Skill.Name} parti buff'ı kaldırıldı. Kaydetmeyi unutmayın.";
    }

    /// <summary>Aday listeden ya da metin kutusundan seçili kurala oyuncu ekler.</summary>
    [RelayCommand]
    private void AddPartyBuffPlayer()
    {
        var selected = SelectedPartyBuffRule;
        if (selected is null)
        {
            SettingsMessage = "Önce ortadaki listeden bir parti buff'ı seçin.";
            return;
        }
        // Same precedence as the resurrect players: a typed name wins, otherwise the selected
        // candidate is used.
        var name = (string.IsNullOrWhiteSpace(NewPartyBuffPlayer) ? SelectedPartyBuffCandidate : NewPartyBuffPlayer)?.Trim();
        // The duplicate check covers only this rule, ignoring case, so the same player may appear
        // under several rules.
        if (string.IsNullOrEmpty(name) || selected.Rule.Players.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }
        selected.Rule.Players.Add(name);
        NewPartyBuffPlayer = string.Empty;
        RefreshPartyBuffLists();
        SettingsMessage = $"'{name}' → {selected.Rule.Skill.Name}. Kaydetmeyi unutmayın.";
    }

    /// <summary>Bu karakterin parti panelindeki üyelerini (kendisi hariç) hedef oyuncu
    /// listesine ekler — "Oyuncular"da tek tek yazmak yerine. Zaten listede olanlar atlanır.</summary>
    [RelayCommand]
    private void AddPartyMembersToPartyBuff()
    {
        PartyBuffRuleRow? row = SelectedPartyBuffRule;
        if (row is null)
        {
            SettingsMessage = "Önce ortadaki listeden bir parti buff'ı seçin.";
            return;
        }
        // A null World or Party gives an empty sequence, which leads to the "not in party" message
        // below.
        IEnumerable<string> members = this.World?.Party?.Members.Select(m => m.Name) ?? Array.Empty<string>();
        // Skips empty names, the session's own character (ignoring case) and names the rule
        // already has. Example: members Me, Ayla and Bora, character "me", rule already holding
        // "bora": only Ayla is added.
        List<string> toAdd = members
            .Where(n => n.Length > 0
                        && !string.Equals(n, this.World?.Character?.Name, StringComparison.OrdinalIgnoreCase)
                        && !row.Rule.Players.Contains(n, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (toAdd.Count == 0)
        {
            // A null Party means not in a party. Otherwise every member was filtered out,
            // including the case where the only member is the character itself.
            SettingsMessage = this.World?.Party is null
                ? "Partide değilsiniz; eklenecek üye yok."
                : $"{row.Rule.Skill.Name}: bütün parti üyeleri zaten listede.";
            return;
        }
        // All new names are appended at once and the lists are rebuilt a single time.
        row.Rule.Players.AddRange(toAdd);
        RefreshPartyBuffLists();
        SettingsMessage = $"{row.Rule.Skill.Name}: {toAdd.Count} parti üyesi eklendi ({string.Join(", ", toAdd)}). Kaydetmeyi unutmayın.";
    }

    [RelayCommand]
    private void RemovePartyBuffPlayer()
    {
        PartyBuffRuleRow? row = SelectedPartyBuffRule;
        // Both a selected rule and a selected player are needed; otherwise nothing happens and no
        // message is set.
        if (row is not null && SelectedPartyBuffPlayer is { } name)
        {
            row.Rule.Players.Remove(name);
            RefreshPartyBuffLists();
        }
    }

    [RelayCommand]
    private void AddPartyBuffNearbyName()
    {
        string name = NewPartyBuffNearbyName.Trim();
        // Nearby names belong to the party-buff settings as a whole, not to a single rule. A
        // trimmed empty name or a name already present (ignoring case) is ignored.
        if (name.Length == 0 || Settings.PartyBuffs.NearbyNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }
        Settings.PartyBuffs.NearbyNames.Add(name);
        NewPartyBuffNearbyName = string.Empty;
        RefreshPartyBuffLists();
    }

    [RelayCommand]
    private void RemovePartyBuffNearbyName()
    {
        // Without a selected nearby name the command does nothing.
        if (SelectedPartyBuffNearbyName is not { } name)
        {
            return;
        }
        Settings.PartyBuffs.NearbyNames.Remove(name);
        RefreshPartyBuffLists();
    }

    // Teleport çubuğu (Manager › Harita). Gönderim görünür onaya bağlıdır.
    internal TeleportGate? TeleportGate { get; set; }

    /// <summary>Onay diyaloğu (ileti, başlık); true = onaylandı. Pencere kurar; testte yerine geçer.</summary>
    internal Func<string, string, bool>? TeleportAsk { get; set; }

    /// <summary>Testlere açık: son gönderilen ışınlanma isteğindeki komut.</summary>
    internal TeleportCommand? LastTeleportCommandForTests { get; private set; }

    /// <summary>Sağ tık menüsünün içeriği; <paramref name="clicked"/> null ise boş alana.
    /// Referans verisi yoksa yüklemesi başlatılır.</summary>
    public TeleportMenu BuildTeleportMenu(EntityView? clicked)
    {
        // When the reference data is not loaded, a load starts without being awaited. The menu is
        // still built now from the current refs, which may be null, so only a later call sees the
        // loaded data.
        RefData? refs = this._refs;
        if (refs is null)
        {
            _ = this.RefsAsync();
        }
        return clicked is null
            ? TeleportMenuLogic.ForMap(this.World, refs!, this.TeleportGate)
            : TeleportMenuLogic.ForEntity(this.World, refs!, this.TeleportGate, clicked);
    }

    public async Task TeleportAsync(TeleportMenuEntry entry)
    {
        // Disabled entries and entries without a command are never sent. The message quotes the
        // first reason from the tooltip, extracted by FirstLine.
        if (!entry.Enabled || entry.Command is not { } command)
        {
            this.GameActionMessage = $"{entry.Label}: gönderilmedi — {FirstLine(entry.ToolTip)}";
            return;
        }
        // DesignateRecall asks whether to set the return point at the NPC. Other kinds show the
        // NPC, the destination and the fee formatted with tr-TR and N0, so 12500 prints as
        // "12.500". A null fee leaves that spot empty.
        string question = command.Kind == TeleportCommandKind.DesignateRecall
            ? $"Dönüş noktası {command.NpcName} NPC'sinin noktası olarak belirlensin mi? (Haritadaki nokta kullanılmaz.)"
            : $"{command.NpcName} ile {command.DestinationName} hedefine ışınlanılsın mı? Ücret: {command.ExpectedFee?.ToString("N0", CultureInfo.GetCultureInfo("tr-TR"))} altın (Media.pk2). Gerçek oyunda altın harcanır ve karakter ışınlanır; sonuç yalnız sunucu yanıtıyla doğrulanır.";
        // TeleportAsk must be assigned before this runs, either by the window or by a test. The
        // dialog title also depends on the command kind.
        bool ok = this.TeleportAsk!.Invoke(question, command.Kind == TeleportCommandKind.DesignateRecall ? "Ana Şehir Ayarla" : "Teleport");
        if (!ok)
        {
            this.GameActionMessage = $"{entry.Label}: gönderilmedi — kullanıcı vazgeçti.";
            return;
        }
        // Only one teleport is tracked at a time, so a new send replaces any earlier pending id
        // and label. The id is stored before SendGame so that ObserveTeleport can match the result
        // as soon as it appears.
        this.LastTeleportCommandForTests = command;
        var id = Guid.NewGuid();
        this._teleportPending = (id, entry.Label);
        await this.SendGame(GameAction.Teleport, new GameActionArgs { Teleport = command }, entry.Label, "Manager › Harita (sağ tık: Teleport)", id);
    }

    /// <summary>Uygulama her yayında çağırır: bekleyen ışınlanmanın sonucu kopyanın
    /// RecentActions listesindeki aynı komut kimliğinden okunur; son eşleşen kayıt geçerlidir.</summary>
    internal void ObserveTeleport(WorldSnapshot? value)
    {
        // Returns immediately when nothing is pending or the snapshot is null.
        if (this._teleportPending is not { } pending || value is null)
        {
            return;
        }
        // If the command id appears more than once, the last matching record is the one that
        // counts.
        ActionView? last = value.RecentActions.LastOrDefault(a => a.CommandId == pending.Id);
        // With no match yet the teleport stays pending, and the next snapshot is checked again.
        if (last is null)
        {
            return;
        }
        // The pending entry is cleared first, so each teleport result is reported only once.
        this._teleportPending = null;
        this.GameActionMessage = $"{pending.Label}: {(last.Success ? "BAŞARILI" : "başarısız")} — {last.Result}";
    }

    private static string FirstLine(string text)
    {
        // Biçimlenmiş sebep başlık + madde satırlarıdır: ilk madde sebebin özetidir.
        string[] lines = text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // A header line ending in ':' means the second line holds the summary, stripped of leading
        // bullets and spaces. Example: "Reason:" then "• NPC too far" gives "NPC too far".
        // Single-line text comes back unchanged, and empty text gives an empty string.
        return lines.Length > 1 && lines[0].EndsWith(':') ? lines[1].TrimStart('•', ' ') : lines.FirstOrDefault() ?? string.Empty;
    }

    // Ana şehir alışverişi önizlemesi: oturumun karakterinden TownState üretilir.

    /// <summary>Overlay listesi: planın uğrak yerleri.</summary>
    public ObservableCollection<TownStopRow> TownPreviewStops { get; }

    /// <summary>Testler için durum girdisi.</summary>
    internal static TownState? TownStateFrom(
        Alrorex.Shared.Game.WorldSnapshot? world,
        IReadOnlyCollection<uint> once,
        IReadOnlyDictionary<uint, int> progress)
    {
        // Without a character there is no town state, and callers treat null as "not in the
        // world".
        Alrorex.Shared.Game.CharacterView? c = world?.Character;
        if (c is null)
        {
            return null;
        }
        // Equipment items come first, then inventory, all mapped to TownItem with their durability
        // fields.
        var items = world!.Equipment.Concat(world.Inventory)
            .Select(i => new TownItem(i.Slot, i.ItemId, i.Amount, i.Durability, i.DurabilityMax, i.Worn, i.DurabilityKnown, i.DurabilitySource, i.OptLevel)).ToList();
        // Only slots from FirstBagSlot upward get magic options. GroupBy keeps ToDictionary from
        // throwing on repeated slots, and the first item in each slot wins.
        var magicBySlot = world.Inventory.Where(i => i.Slot >= TradeOfferLogic.FirstBagSlot)
            .GroupBy(i => i.Slot)
            .ToDictionary(g => g.Key, g => g.First().MagicOptions);
        // Storage is included only once it has loaded. Otherwise it is null, and its capacity is
        // passed as null as well.
        var storage = world.StorageLoaded
            ? world.Storage.Select(i => new TownItem(i.Slot, i.ItemId, i.Amount, null, null, false, true, DurabilitySource.None, i.OptLevel)).ToList()
            : null;
        return new TownState(c.X, c.Y, c.Region, c.Level, items, once, world.InventoryFree, storage, c.Gold, progress,
            storage is null ? null : world.StorageCapacity, null, magicBySlot);
    }

    /// <summary>Overlay satırlarını planla yeniler; canlı durum yoksa boş durur.
    /// <paramref name="force"/> engeli atlat (buton ve planlayıcı testi).</summary>
    public void RefreshTownPreview(bool force = false)
    {
        // Zorlanmadıkça en çok saniyede bir yenilenir.
        if (!force && (DateTime.UtcNow - this._lastTownPreviewUtc) < TimeSpan.FromSeconds(1))
        {
            return;
        }
        // The timestamp is updated before the refs check, so a "loading" pass also starts the
        // one-second throttle.
        this._lastTownPreviewUtc = DateTime.UtcNow;
        if (this._refs is null)
        {
            // Referanslar arka planda yüklenir.
            this.TownPreviewDetection = "Şehir: referans verisi yükleniyor…";
            // The load is not awaited, and the overlay rows keep their previous contents until a
            // later call finds the refs loaded.
            _ = this.RefsAsync();
            return;
        }
        // The once-bought ids and progress are read per session row id.
        var once = new TownOnceStore(this.Row.Id);
        TownState? state = TownStateFrom(this.World, once.Ids, once.Progress);
        if (state is null)
        {
            // Without live state all texts and rows are cleared. SetBuyPlanStatus(null) then shows
            // "not in town" for every enabled line.
            this.TownPreviewDetection = "Şehir: canlı konum yok (oturum dünyada değil).";
            this.TownPreviewSummary = string.Empty;
            this.TownPreviewNotes = string.Empty;
            // UiStats records whether SyncList rebuilt the collection or left it unchanged.
            UiStats.List("sehir-onizleme",
                ScrollViewLogic.SyncList(this.TownPreviewStops, Array.Empty<TownStopRow>()) ? ListSync.Rebuilt : ListSync.Unchanged);
            this.SetBuyPlanStatus(null);
            return;
        }

        TownPlan plan = TownPlanner.Plan(this._refs, TownScripts.BuiltIn, this.Settings, state);
        TownLocation? location = plan.Location;
        // Not in town: the text names how many built-in town routes exist. In town: it shows the
        // route name, the distance to its nearest point and the step number, which is one-based,
        // so StepIndex 0 shows as step 1.
        this.TownPreviewDetection = location is null
            ? $"Konum: {plan.Place} → şehirde değil ({TownScripts.BuiltIn.Count} şehir rotasının hiçbiri {80d:0} birim içinde değil)"
            : $"Konum: {plan.Place} → şehir: {location.Script.Name} (rotanın en yakın noktası {location.Distance:0} birim, {location.StepIndex + 1}. adım)";

        // One row per stop, carrying the stop's Needed flag and the planner's description.
        var stops = plan.Stops.Select(stop => new TownStopRow(stop.Needed, TownPlanner.Describe(this._refs, stop))).ToList();
        UiStats.List("sehir-onizleme",
            ScrollViewLogic.SyncList(this.TownPreviewStops, stops) ? ListSync.Rebuilt : ListSync.Unchanged);

        this.TownPreviewSummary = SummaryOf(plan, state);
        // Notes are joined one per line with bullets; with no notes the text is empty.
        this.TownPreviewNotes = plan.Notes.Count == 0
            ? string.Empty
            : "Notlar:" + Environment.NewLine + string.Join(Environment.NewLine, plan.Notes.Select(n => "• " + n));
        // Alışveriş listesi satırlarına plan durumu yazılır.
        this.SetBuyPlanStatus(plan);
    }

    internal static string SummaryOf(TownPlan plan, TownState state)
    {
        // The summary is empty whenever the plan found no town location.
        if (plan.Location is null)
        {
            return string.Empty;
        }
        // Parts are joined with " · ". Example: 2 needed stops, cost 1500, gold 3000 and 5 free
        // slots give the stop list, "alım ≈ 1,500 / altın 3,000" (grouped in the current culture)
        // and "çantada 5 boş yer".
        var parts = new List<string>
        {
            plan.Needed.Count == 0
                ? "uğranacak NPC yok (tur yürünmez)"
                : $"uğranacak {plan.Needed.Count} NPC: {string.Join(", ", plan.Needed.Select(s => s.RoleText))}",
        };
        if (plan.BuyCost > 0)
        {
            // Gold appears next to the cost only when the state knows it.
            parts.Add(state.Gold is { } g ? $"alım ≈ {plan.BuyCost:N0} / altın {g:N0}" : $"alım ≈ {plan.BuyCost:N0} altın");
        }
        if (state.FreeBagSlots is { } free)
        {
            parts.Add($"çantada {free} boş yer");
        }
        if (plan.Unaffordable is { Count: > 0 } unaffordable)
        {
            parts.Add("altın yetmeyen: " + string.Join(", ", unaffordable));
        }
        if (plan.NoBagRoom is { Count: > 0 } noRoom)
        {
            parts.Add("yer olmayan: " + string.Join(", ", noRoom));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>Alışveriş listesinin her satırına plandaki durumunu yazar; bir satır
    /// değiştiyse liste görünümü yenilenir.</summary>
    private void SetBuyPlanStatus(Alrorex.GameData.TownPlan? plan)
    {
        // Only lines whose text actually changes are written, and the view is refreshed only when
        // at least one changed.
        bool changed = false;
        foreach (Alrorex.Shared.Bot.BuyItem line in this.Settings.Town.BuyList)
        {
            string text = BuyPlanText(plan, line, this.Settings.Town.Enabled);
            if (line.PlanStatus != text)
            {
                line.PlanStatus = text;
                changed = true;
            }
        }
        if (changed)
        {
            // Satırların durum hücreleri yenilensin diye görünüm yenilenir.
            System.Windows.Data.CollectionViewSource.GetDefaultView(this.BuyList)?.Refresh();
        }
    }

    internal static string BuyPlanText(Alrorex.GameData.TownPlan? plan, Alrorex.Shared.Bot.BuyItem line, bool townEnabled)
    {
        // Checks run in a fixed order: town tour off, line off, not in town, a stop selling the
        // item, unaffordable, no bag room, a "not sold" note, then nothing missing.
        if (!townEnabled)
        {
            return "şehir turu kapalı";
        }
        if (!line.Enabled)
        {
            return "satır kapalı";
        }
        if (plan?.Location is null)
        {
            return "şehirde değil";
        }
        // A stop selling the item decides the result even when the item's name also appears in
        // Unaffordable or NoBagRoom.
        foreach (Alrorex.GameData.TownStop stop in plan.Stops)
        {
            // Aynı eşyayı iki mağaza da satıyorsa listedeki ilk uğrak kazanır.
            Alrorex.GameData.TownBuy? sell = stop.Buys.FirstOrDefault(b => b.Slot.Item.Id == line.ItemId);
            if (sell is not null)
            {
                 // A needed stop shows the amount, the stop's role and, if set, the limit in
                 // parentheses. A stop that is not needed shows its skip reason.
                 return stop.Needed
                    ? $"×{sell.Amount} · {stop.RoleText}{(sell.Limit is null ? string.Empty : " (" + sell.Limit + ")")}"
                    : "alınmaz: " + stop.SkipReason;
            }
        }
        if (plan.Unaffordable?.Contains(line.Name) == true)
        {
            return "alınmaz: altın yetmiyor";
        }
        if (plan.NoBagRoom?.Contains(line.Name) == true)
        {
            return "alınmaz: çantada yer yok";
        }
        // A note matches only when it starts with the line name in single quotes and contains
        // "satılmıyor", both compared ordinally.
        if (plan.Notes.Any(n => n.StartsWith("'" + line.Name + "'", StringComparison.Ordinal) && n.Contains("satılmıyor", StringComparison.Ordinal)))
        {
            return "bu şehirde satılmıyor";
        }
        // Lines marked Once get wording that also covers an item already bought once.
        return line.Once ? "eksik yok ya da bir kez alındı" : "eksik yok (hedefte)";
    }

    [RelayCommand]
    private void RefreshTownPreviewNow() => this.RefreshTownPreview(force: true);

    /// <summary>Sekmenin oyuncuya bakan açıklaması (xaml'da da gösterilir).</summary>
    public static string TradeGateNote =>
        "Bu sürümde oyuna hiçbir takas isteği gönderilmez: istek biçimleri ALROREX'da doğrulanmadı (OasisBot'ta takas isteği kurucusu yok, ALROREX kayıtlarında takas örneği yok). Gelen istekler ve takas penceresi sunucu verisiyle (salt okuma, OasisBot biçimi) gösterilir.";

    /// <summary>Takas protokolü satırları ve kayıt özetiyle birlikte ipucu metni.</summary>
    public static string TradeProtocolTip =>
        "Takas protokolü (kaynak → ALROREX kanıtı → kullanım):" + Environment.NewLine +
        string.Join(Environment.NewLine, TradeEvidence.Protocol.Select(r =>
            $"• {r.Direction} {r.Opcode} {r.Layout} — {r.Source}; ALROREX: {r.Alrorex}; {r.Use}")) + Environment.NewLine +
        "ALROREX oyun kayıtları (reports\\oyun-kayitlari, 25 dosya, 29.11–01.12.2026, salt okuma): takas opcode'u (0x308x/0x708x/0xB08x) hiç yok; 0x3080'in 7 örneği parti daveti (tür 2/3); 0xB034'ün 33 başarı yanıtında tür yalnız 0, 2, 3, 6, 8, 15 (takas türü 4/5/13 yok); phBot köprü kayıtları (phbot-paket) boş.";

    /// <summary>Takas düğmelerinin "neden gri" ipucu — kapı nedenleri + protokol kanıtı.</summary>
    public static string TradeGateTip => TradeGateNote + Environment.NewLine + Environment.NewLine + TradeProtocolTip;

    /// <summary>Gelen takas istekleri; en yeni üstte, görünür oyuncular işaretli.</summary>
    public SnapshotCollection<TradeRequestRow> TradeRequestRows { get; }

    /// <summary>Bizim tarafın takas öğeleri.</summary>
    public SnapshotCollection<TradeItemRow> TradeMyItems { get; }

    /// <summary>Karşı tarafın takas öğeleri.</summary>
    public SnapshotCollection<TradeItemRow> TradeTheirItems { get; }

    /// <summary>Çanta tarafı teklif seçimi.</summary>
    public SnapshotCollection<TradeBagChoice> TradeBagChoices { get; }

    // Oyunda kullanılmayan kapı, testler için: true/false kapının cevabı, null gerçek kapı.
    internal Func<TradeCommandKind, bool>? TradeGateForTests { get; set; }

    /// <summary>Testler için kapıdan geçen komut.</summary>
    internal TradeCommand? LastTradeCommandForTests { get; private set; }

    /// <summary>Testler için: bekleyen takas komutunu kaydeder.</summary>
    internal void TrackTradeCommandForTests(Guid id, string label) =>
        this._tradePending.Add((id, label, DateTime.UtcNow));

    /// <summary>Takas onay diyaloğu; true = onaylandı.</summary>
    internal Func<string, string, bool>? TradeAsk { get; set; }

    /// <summary>Gösterilen takas durumu: son görülen pencere, o da yoksa canlı durum.</summary>
    private TradeView? DisplayedTrade => this._tradeLost ?? this.World?.Trade;

    /// <summary>Takas durumu etkin mi?</summary>
    private static bool IsActiveTrade(TradeState s) => TradeOfferLogic.IsActive(s);

    /// <summary>Takas penceresi açık mı?</summary>
    private static bool WindowOpen(TradeView? t) => TradeOfferLogic.WindowOpen(t);

    /// <summary>Takas sekmesini gösterilen duruma göre yeniden çizer.</summary>
    private void RefreshTradeTab(bool force)
    {
        // The trade shown is the last seen window from _tradeLost if there is one, otherwise the
        // live World.Trade.
        var c = this.World;
        TradeView? shown = this.DisplayedTrade;
        // _tradeSyncing stays true for the whole span of the collection syncs and is reset in
        // finally even if one of them throws.
        this._tradeSyncing = true;
        try
        {
            this.RefreshTradePlayerList(force);
            this.SyncTradeRequests(c);
            // Each side's items are sorted by TradeSlot and matched by TradeSlot during sync.
            this.TradeMyItems.Sync(ItemRows(shown?.MyItems), r => r.TradeSlot);
            this.TradeTheirItems.Sync(ItemRows(shown?.TheirItems), r => r.TradeSlot);
            // Bag rows depend on the inventory, the shown trade and the current search text, and
            // are matched by Slot.
            this.UiStats.List("takas-canta",
                this.TradeBagChoices.Sync(TradeOfferLogic.BagRows(c?.Inventory ?? Array.Empty<ItemView>(), shown, this._tradeBagSearch), r => r.Slot));
        }
        finally
        {
            this._tradeSyncing = false;
        }
        // _tradeShown is updated only after the banner update, so while UpdateTradeChangeBanner
        // runs the field still holds the previously shown trade.
        this.UpdateTradeChangeBanner(shown);
        this._tradeShown = shown;
        this.RaiseTradeDetail();
    }

    internal void RefreshTradeTabForTests() => this.RefreshTradeTab(force: true);

    /// <summary>
    /// The trade tab counts as visible only when the inventory section is on screen and its Trade
    /// tab is selected.
    /// </summary>
    private bool TradeTabOnScreen => this.SectionOnScreen("inventory") && this.InventoryTabSelected == InventoryTab.Trade;

    /// <summary>Gelen takas istekleri, en yeni üstte; isteği yapan oyuncu görünürse işaretlenir.</summary>
    internal static IReadOnlyList<TradeRequestRow> BuildTradeRequests(WorldSnapshot? w)
    {
        if (w is null)
        {
            return Array.Empty<TradeRequestRow>();
        }
        // Builds the set of unique ids of visible entities of kind "Player", used to mark requests
        // from players who are in view.
        var visible = w.Entities.Where(e => e.Kind == "Player").Select(e => e.UniqueId).ToHashSet();
        // Reverses the snapshot's order, so the last request in it appears first.
        return w.TradeRequests.Reverse().Select(r => new TradeRequestRow(r.PlayerUid, r.PlayerName, r.Utc, visible.Contains(r.PlayerUid))).ToList();
    }

    /// <summary>
    /// A null item list gives an empty row list instead of null.
    /// </summary>
    private static IReadOnlyList<TradeItemRow> ItemRows(IReadOnlyList<TradeItemView>? items) =>
        items is null
            ? new List<TradeItemRow>()
            : items.OrderBy(i => i.TradeSlot).Select(i => new TradeItemRow(i.TradeSlot, i.BagSlot, i.ItemId, i.Name, i.Amount, i.OptLevel, i.Icon, i.Rare)).ToList();

    /// <summary>Çanta seçim listesini arama metnine göre yeniler.</summary>
    private void SyncTradeBag()
    {
        // Resyncs only the bag rows, for example after the search text changes, using the same
        // flag pattern as RefreshTradeTab.
        this._tradeSyncing = true;
        try
        {
            this.UiStats.List("takas-canta",
                this.TradeBagChoices.Sync(TradeOfferLogic.BagRows(this.World?.Inventory ?? Array.Empty<ItemView>(), this.DisplayedTrade, this._tradeBagSearch), r => r.Slot));
        }
        finally
        {
            this._tradeSyncing = false;
        }
        // The detail refresh runs after the flag is cleared, as it does in RefreshTradeTab.
        this.RaiseTradeDetail();
    }

}
