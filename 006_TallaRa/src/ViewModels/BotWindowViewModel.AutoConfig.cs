/*
 * Reads the current character, analyses it with AutoConfigurator, and fills the choice lists, fact
 * rows and suggestion text of the auto-config tab without changing settings. The analysis is
 * cached in _autoAnalysis, which RebuildPrimaryWeaponChoices and UseAutoConfigSuggestion depend
 * on, so the character must be read before they can do anything. Previewing computes a plan,
 * stores it with a JSON snapshot of the settings in _autoPreviewBase, and lists per-section change
 * rows. Applying only goes ahead while the settings still serialise to that snapshot; otherwise it
 * previews again. An applied change records the before and after JSON for a single undo step.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Services;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    // ── dinamik öneri kutucukları ───────────────────────────────────────────

    /// <summary>Karakteri okuyup uzmanlık / tür / Güç öğesi / EU zincirini kutucuklara yazar. Ayar
    /// kaydedilmez. Ayrıca karakterden okunan bilgilere göre öneriler gösterir.</summary>
    [RelayCommand]
    private async Task RefreshWeapons()
    {
        // When the inputs are unavailable, the positional pattern fails (it does not match null)
        // and the command returns, leaving every list and message as it was.
        var input = await AutoConfigInputsAsync();
        if (input is not (var refs, var facts)) return;
        var a = AutoConfigurator.Analyze(refs, facts);
        _autoAnalysis = a;
        // Records the world revision this analysis was taken at, or -1 when there is no world.
        _autoAnalysisRevision = World?.Revision ?? -1;
        // The counter is raised around clearing and refilling the choice lists and lowered in
        // finally, so an exception while building labels still restores it.
        _autoChoiceSync++;
        try
        {
            WeaponChoices.Clear();
            foreach (var m in a.Masteries)
                WeaponChoices.Add(new Choice<uint>(m.Id,
                    $"{m.Name} sv{m.Level}{(m.Equipped ? " · kuşanılmış" : string.Empty)} ({m.Skills} beceri)"));

            ForceChoices.Clear();
            // The force list gets entries only when the analysis found force elements; otherwise
            // it stays empty, with no automatic entry either. ForceElement.None is used as the
            // automatic choice.
            if (a.ForceElements.Count > 0)
            {
                ForceChoices.Add(new Choice<ForceElement>(ForceElement.None,
                    "Otomatik (en çok beceri öğrenilen öğe)"));
                foreach (var f in a.ForceElements)
                    ForceChoices.Add(new Choice<ForceElement>(f.Element,
                        $"{f.Name} · {f.Skills} beceri"
                        + (f.BestImbue is { } imbue
                            ? $" · el yakma: {imbue.Name} sv{imbue.Level}"
                            : " · el yakma yok")));
            }

            EuPrimaryMasteryChoices.Clear();
            EuSecondaryMasteryChoices.Clear();
            // Both European lists share the same labels. Id 0 is the automatic or none entry,
            // matching the != 0 checks that treat 0 as "not chosen".
            if (a.EuMasteries.Count > 0)
            {
                EuPrimaryMasteryChoices.Add(new Choice<uint>(0, "Otomatik (kuşanılmış silahın uzmanlığı)"));
                EuSecondaryMasteryChoices.Add(new Choice<uint>(0, "Yok / otomatik"));
                foreach (var m in a.EuMasteries)
                {
                    // The label is the mastery name and level, its weapon type names joined with
                    // "/", a marker if one matches the equipped weapon, and the skill count.
                    var label = $"{m.Name} sv{m.Level} · silah: "
                                + string.Join("/", m.Weapons.Select(t => AutoConfigurator.WeaponTypeName(refs, t)))
                                + (m.MatchesEquipped ? " · kuşanılmış silah" : string.Empty)
                                + $" ({m.Skills} beceri)";
                    EuPrimaryMasteryChoices.Add(new Choice<uint>(m.Id, label));
                    EuSecondaryMasteryChoices.Add(new Choice<uint>(m.Id, label));
                }
            }
        }
        finally { _autoChoiceSync--; }

        // This runs after the counter block because it manages the counter itself and reads the
        // _autoAnalysis just stored.
        RebuildPrimaryWeaponChoices();

        var c = World.Character;
        AutoConfigCharacterText =
            $"Irk: {a.RaceText} · Sınıf: {a.ClassText} · Lv{c.Level} · bilinen beceri {facts.LearnedSkillIds.Count}"
            + (a.ShieldEquipped ? " · kalkan kuşanılmış" : string.Empty);

        // ── Öneriler + karakterden okunan bilgiler ──────────────────────────
        var hints = new List<string>();
        // The hint rules use the same race gates as UseAutoConfigSuggestion, so the text lists
        // exactly what that command would write. Non-European gets mastery, build and force.
        // European gets primary and secondary mastery. Non-Chinese gets primary weapon. Zero, Auto
        // or None suggestions are skipped.
        if (a.Race != SkillRace.European && a.SuggestedMastery != 0) hints.Add($"silah {refs.MasteryName(a.SuggestedMastery)}");
        if (a.Race != SkillRace.European && a.SuggestedBuild != ChineseBuild.Auto)
            hints.Add($"tür {(a.SuggestedBuild == ChineseBuild.PureStr ? "STR" : "INT")}"
                      + (facts.StatsKnown ? $" (STR {facts.Str}, INT {facts.Int})" : string.Empty));
        if (a.Race != SkillRace.European && a.SuggestedForce != ForceElement.None)
            hints.Add($"Güç öğesi {AutoConfigurator.ForceElementName(a.SuggestedForce)}");
        if (a.Race == SkillRace.European && a.SuggestedPrimaryMastery != 0)
            hints.Add($"birincil uzmanlık {refs.MasteryName(a.SuggestedPrimaryMastery)}"
                      + (a.SuggestedSecondaryMastery != 0 ? $", ikincil {refs.MasteryName(a.SuggestedSecondaryMastery)}" : string.Empty));
        if (a.Race != SkillRace.Chinese && a.SuggestedWeapon != 0)
            hints.Add($"birincil silah {AutoConfigurator.WeaponTypeName(refs, a.SuggestedWeapon)}");
        // For example, a European analysis with a primary mastery and weapon gives "Öneri:
        // birincil uzmanlık X, birincil silah Y." Analysis notes follow, separated by spaces.
        var hint = hints.Count == 0 ? "Öneri yok." : $"Öneri: {string.Join(", ", hints)}.";
        AutoConfigSuggestion = hint + (a.Notes.Count == 0 ? string.Empty : " " + string.Join(" ", a.Notes));

        // The fact rows, settings rows and selection notifications are refreshed before the final
        // message replaces any earlier one.
        RebuildAutoConfigCharacterRows(refs, a, c);
        RefreshAutoConfigSettingsRows();
        NotifyAutoConfigSelection();
        AutoConfigMessage = "Karakter okundu (ayar değişmedi).";
    }

    /// <summary>Bu türden bir silah çantadaysa " · çantada" (silah: T2 1, T3 6, tür T4).</summary>
    private string BagNote(byte weaponType) =>
        World?.Inventory.Any(i => i.Slot >= 13 && i.T2 == 1 && i.T3 == 6 && i.T4 == weaponType) == true ? " · çantada" : string.Empty;

    /// <summary>Birincil silah listesini analizdeki silah türlerinden yeniden kurar; seçili birincil
    /// uzmanlığa uyan silahlar önce gelir.</summary>
    private void RebuildPrimaryWeaponChoices()
    {
        // Does nothing until both an analysis and the reference data are available.
        var a = _autoAnalysis;
        if (a is null || _refs is null) return;
        // A primary mastery chosen in settings wins over the suggested one. When both are 0, no
        // mastery is found, primary is null and the first sort key is false for every weapon.
        var primaryId = Settings.AutoConfig.EuPrimaryMastery != 0
            ? Settings.AutoConfig.EuPrimaryMastery : a.SuggestedPrimaryMastery;
        // Sort order: weapons of the primary mastery first, then equipped, then more skills, then
        // the lower type number as a stable tie-break. For example, if the mastery covers types 3
        // and 5 and type 8 is equipped, 3 and 5 still come before 8.
        var primary = a.EuMasteries.FirstOrDefault(m => m.Id == primaryId);
        // Uzmanlığa uyan silahlar birincil adayıdır.
        var weapons = a.WeaponTypes
            .OrderByDescending(t => primary?.Weapons.Contains(t.Type) == true)
            .ThenByDescending(t => t.Equipped)
            .ThenByDescending(t => t.Skills)
            .ThenBy(t => t.Type)
            .ToList();
        _autoChoiceSync++;
        try
        {
            PrimaryWeaponChoices.Clear();
            foreach (var t in weapons)
                PrimaryWeaponChoices.Add(new Choice<byte>(t.Type,
                    $"{t.Name}{BagNote(t.Type)}{(t.Equipped ? " · kuşanılmış" : string.Empty)} ({t.Skills} beceri)"));
        }
        finally { _autoChoiceSync--; }
        // Raised after the list is replaced so the bound selection reads the setting again against
        // the new entries.
        OnPropertyChanged(nameof(SelectedPrimaryWeapon));
    }

    /// <summary>Okunan karakterin bilgilerini kutucuklara döker: seviye, stat, silah/kalkan, uzmanlık,
    /// beceri ve iksir durumu.</summary>
    private void RebuildAutoConfigCharacterRows(RefData refs, AutoConfigAnalysis a, CharacterView c)
    {
        // Rebuilds six rows in a fixed order. The third argument carries the longer per-item text
        // and is empty where there is none.
        AutoConfigCharacterRows.Clear();
        AutoConfigCharacterRows.Add(new AutoConfigFactRow(
            "Irk / seviye", $"{a.RaceText} · Lv{c.Level} · {c.Name}", string.Empty));
        // Shows placeholder text instead of zeros when the stats have not been received.
        AutoConfigCharacterRows.Add(new AutoConfigFactRow(
            "STR / INT", a.StatsKnown ? $"STR {a.Str} · INT {a.Int}" : "henüz gelmedi (0x303D)", string.Empty));
        AutoConfigCharacterRows.Add(new AutoConfigFactRow(
            "Silah / kalkan",
            (a.EquippedWeaponName.Length == 0 ? "silah kuşanılmamış" : a.EquippedWeaponName)
            + (a.ShieldEquipped ? " · kalkan kuşanılmış" : " · kalkan yok"),
            string.Empty));
        // An empty mastery list shows a fixed "no mastery data" text instead of an empty join.
        var masteries = a.AllMasteries.Select(m => $"{m.Name} sv{m.Level}").ToList();
        AutoConfigCharacterRows.Add(new AutoConfigFactRow(
            "Uzmanlıklar",
            masteries.Count == 0 ? "uzmanlık verisi yok" : string.Join(" · ", masteries),
            string.Join(Environment.NewLine,
                a.AllMasteries.Select(m => $"{m.Name} (kimlik {m.Id}): seviye {m.Level}, öğrenilmiş etkin beceri {m.LearnedActive}"))));
        var counts = a.Counts;
        // Attack, buff, imbue and passive counts always appear. The other, disabled-in-game and
        // other-race parts appear only when non-zero.
        AutoConfigCharacterRows.Add(new AutoConfigFactRow(
            "Öğrenilmiş beceriler",
            $"saldırı {counts.Attack} · buff {counts.Buff} · el yakma {counts.Imbue} · pasif {counts.Passive}"
            + (counts.Other > 0 ? $" · diğer {counts.Other}" : string.Empty)
            + (counts.Disabled > 0 ? $" · oyunda kapalı {counts.Disabled}" : string.Empty)
            + (counts.OtherRace > 0 ? $" · başka ırk {counts.OtherRace}" : string.Empty),
            "Yalnız karakterin öğrendiği beceriler (0x3013). 'Diğer': süresiz ya da başka oyuncuya/düşmana"
            + " atılan, şifa, diriltme gibi saldırı/buff listesine girmeyenler."));
        AutoConfigCharacterRows.Add(new AutoConfigFactRow(
            "İksirler (çanta)", PotionText(a.Potions),
            string.Join(Environment.NewLine, a.Potions.Select(p => $"{p.Name} ×{p.Amount}"))));
    }

    /// <summary>Çantadaki iksirlerin sade özeti; aynı türdeki birden çok eşya tek satıra özetlenir.</summary>
    internal static string PotionText(IReadOnlyList<PotionStock> potions)
    {
        // An empty bag gives a fixed text instead of an empty join.
        if (potions.Count == 0) return "çantada iksir/hap yok";
        // Potions are grouped by kind and ordered by kind value, and amounts are summed with N0
        // formatting. For example, two different HP items of 1200 and 300 give the HP name,
        // "1,500" with culture separators, and "(2 tür)". A single item id shows no count.
        return string.Join(" · ",
            potions.GroupBy(p => p.Kind).OrderBy(g => g.Key).Select(g =>
                $"{AutoConfigurator.PotionKindName(g.Key)} {g.Sum(p => p.Amount):N0}"
                + (g.Select(p => p.ItemId).Distinct().Count() > 1
                    ? $" ({g.Select(p => p.ItemId).Distinct().Count()} tür)"
                    : string.Empty)));
    }

    /// <summary>Sekmedeki özet ayar kutucuklarını güncel ayarlardan yeniler.</summary>
    internal void RefreshAutoConfigSettingsRows()
    {
        // Rebuilds five summary rows from the current Settings object each time.
        var s = Settings;
        AutoConfigSettingsRows.Clear();
        AutoConfigSettingsRows.Add(new AutoConfigFactRow("Saldırı sırası",
            $"{s.Attack.AttackSkills.Count} beceri · modül {(s.Attack.Enabled ? "açık" : "kapalı")}",
            s.Attack.AttackSkills.Count == 0 ? "boş"
                : string.Join(Environment.NewLine, s.Attack.AttackSkills.Select((k, i) => $"{i + 1}. {k.Name}"))));
        AutoConfigSettingsRows.Add(new AutoConfigFactRow("Buff / el yakma",
            $"{s.Attack.BuffSkills.Count} buff · el yakma: {s.Attack.Imbue?.Name ?? "kapalı"}",
            s.Attack.BuffSkills.Count == 0 ? "buff listesi boş"
                : string.Join(Environment.NewLine, s.Attack.BuffSkills.Select(k => k.Name))));
        // Each potion threshold shows its percent or minimum count only when that switch is on,
        // otherwise "kapalı".
        AutoConfigSettingsRows.Add(new AutoConfigFactRow("Koruma (iksir)",
            $"Oto HP {(s.Potions.AutoHp ? $"%{s.Potions.AutoHpPercent}" : "kapalı")} · Oto MP {(s.Potions.AutoMp ? $"%{s.Potions.AutoMpPercent}" : "kapalı")} · "
            + $"dönüş: HP {(s.Return.HpPotionsLow ? $"≤ {s.Return.HpPotionsMin}" : "kapalı")}, MP {(s.Return.MpPotionsLow ? $"≤ {s.Return.MpPotionsMin}" : "kapalı")}",
            string.Empty));
        AutoConfigSettingsRows.Add(new AutoConfigFactRow("Toplama Filtresi", SettingsImportLogic.PickupSummary(s), string.Empty));
        // The buy-list note is added only once reference data is loaded; before that, the town row
        // carries only its summary.
        var buyNote = _refs is { } refs ? BuyPotionNote(refs, s) : string.Empty;
        AutoConfigSettingsRows.Add(new AutoConfigFactRow("Şehir", SettingsImportLogic.TownSummary(s)
            + (buyNote.Length == 0 ? string.Empty : " · " + buyNote), string.Empty));
    }

    /// <summary>Alım listesindeki etkin eşyalarda HP ve MP iksiri olup olmadığını yazar.</summary>
    internal static string BuyPotionNote(RefData refs, BotSettings s)
    {
        // Disabled buy entries are ignored. OfType keeps only PotionKind values, so lookups that
        // yield no kind (such as null) are dropped.
        var kinds = s.Town.BuyList.Where(b => b.Enabled)
            .Select(b => AutoConfigurator.PotionKindOf(refs.Item(b.ItemId)))
            .OfType<PotionKind>().ToHashSet();
        // If the list holds only an HP potion, missing is the MP name alone and the result is
        // "alım listesinde <MP> yok". If neither is present, both names are joined with " ve ".
        var missing = new[] { PotionKind.Hp, PotionKind.Mp }.Where(k => !kinds.Contains(k))
            .Select(AutoConfigurator.PotionKindName).ToList();
        return missing.Count == 0 ? "alım listesinde HP/MP iksiri var" : "alım listesinde " + string.Join(" ve ", missing) + " yok";
    }

    /// <summary>Karakterden okunan önerileri kaydedilecek ayara seçer (elle düzenlenebilir); kaydetmez.</summary>
    [RelayCommand]
    private void UseAutoConfigSuggestion()
    {
        var a = _autoAnalysis;
        // Requires a prior character read; nothing in settings is touched otherwise.
        if (a is null) { AutoConfigMessage = "Önce 'Karakteri oku'."; return; }
        // These use the same race gates as the hint text. Zero, Auto or None suggestions leave the
        // existing setting unchanged.
        if (a.Race != SkillRace.European && a.SuggestedMastery != 0) Settings.AutoConfig.WeaponMastery = a.SuggestedMastery;
        if (a.Race != SkillRace.European && a.SuggestedBuild != ChineseBuild.Auto) Settings.AutoConfig.Build = a.SuggestedBuild;
        if (a.Race != SkillRace.European && a.SuggestedForce != ForceElement.None) Settings.AutoConfig.Force = a.SuggestedForce;
        if (a.Race == SkillRace.European && a.SuggestedPrimaryMastery != 0)
        {
            Settings.AutoConfig.EuPrimaryMastery = a.SuggestedPrimaryMastery;
            // The secondary is copied even when it is 0, which clears an earlier secondary choice.
            Settings.AutoConfig.EuSecondaryMastery = a.SuggestedSecondaryMastery;
        }
        if (a.Race != SkillRace.Chinese && a.SuggestedWeapon != 0) Settings.AutoConfig.PrimaryWeapon = a.SuggestedWeapon;
        // The primary mastery may have changed, so the weapon order is rebuilt from it.
        RebuildPrimaryWeaponChoices();
        NotifyAutoConfigSelection();
        AutoConfigMessage = "Öneri seçildi; uygulamak için 'Farkları göster' ve 'Yapılandır'.";
    }

    // ── otomatik saldırı yapılandırması ────────────────────────────────────

    /// <summary>Verilen ayarlarla planı hesaplar; silah dalı gerekli ama seçilmemişse önizleme durduruluyor.</summary>
    private async Task<(RefData refs, AutoConfigOptions options, AutoConfigPlan plan)?> ComputeAutoConfigAsync()
    {
        var input = await AutoConfigInputsAsync();
        if (input is not (var refs, var facts)) return null;
        // Race is detected from fresh inputs rather than from _autoAnalysis, so previewing does
        // not need a prior character read.
        var race = AutoConfigurator.DetectRace(refs, facts);
        var choices = AutoConfigOptions.From(Settings.AutoConfig, race, facts.ShieldEquipped);
        // Stops only when the character has at least one learned, active, enabled, own-race weapon
        // skill and neither a weapon mastery nor a primary weapon is chosen. A character with no
        // such skill proceeds with both at 0.
        if (facts.LearnedSkillIds.Select(refs.Skill).OfType<RefSkill>()
                .Any(s => !s.IsPassive && !facts.DisabledSkillIds.Contains(s.Id)
                          && !AutoConfigurator.IsOtherRace(s, race) && AutoConfigurator.IsWeaponSkill(s))
            && choices.WeaponMastery == 0 && choices.PrimaryWeapon == 0)
        {
            AutoConfigMessage = race == SkillRace.European
                ? "Birincil silahı seçin (ya da 'Öneriyi kullan')."
                : "Silah dalını seçin (ya da 'Öneriyi kullan').";
            return null;
        }
        return (refs, choices, AutoConfigurator.Plan(refs, facts, choices));
    }

    [RelayCommand]
    private async Task PreviewAutoConfig()
    {
        // Null means the inputs were missing or a weapon choice is required; in the latter case
        // the message is already set.
        var prepared = await ComputeAutoConfigAsync();
        if (prepared is null) return;
        ShowAutoConfigPreview(prepared.Value.plan, prepared.Value.options);
        // Messages in order of priority: some rows preselected, then rows that can apply but are
        // unchecked, then no changes at all.
        AutoConfigMessage = AutoConfigChanges.Any(c => c.Selected)
            ? "Önizleme: ayarlar henüz değişmedi. Uygulanacak satırları işaretleyip 'Yapılandır'."
            : AutoConfigChanges.Any(c => c.CanApply)
                ? "Önizleme: değişen bölümler elle değiştirilmiş ya da isteğe bağlı (işaretsiz); uygulamak için işaretleyin."
                : "Önizleme: değişiklik yok.";
    }

    /// <summary>
    /// Stores the plan and options together with the settings JSON the preview was built against.
    /// ApplyAutoConfig compares that JSON to detect later edits.
    /// </summary>
    private void ShowAutoConfigPreview(AutoConfigPlan plan, AutoConfigOptions options)
    {
        _autoPlan = plan;
        _autoOptions = options;
        _autoPreviewBase = Settings.ToJson();
        AutoConfigChanges.Clear();
        foreach (var c in AutoConfigurator.Preview(Settings, plan, options))
            AutoConfigChanges.Add(new AutoConfigChangeRow(c));
        AutoConfigPlanNotes.Clear();
        // Duplicate notes are removed and the list is capped at AttackLogShown entries.
        foreach (var n in plan.Notes.Distinct().Take(AttackLogShown)) AutoConfigPlanNotes.Add(n);
        OnPropertyChanged(nameof(HasAutoConfigPlanNotes));
        OnPropertyChanged(nameof(AutoConfigPlanNotesText));
    }

    /// <summary>Plana giremeyen beceriler ve nedenleri.</summary>
    public bool HasAutoConfigPlanNotes => AutoConfigPlanNotes.Count > 0;
    public string AutoConfigPlanNotesText => $"Plana girmeyen {AutoConfigPlanNotes.Count} bilinen beceri ve nedeni";

    [RelayCommand]
    private async Task ApplyAutoConfig()
    {
        // Applying is refused if there is no plan or if the settings changed since the preview.
        // The current JSON must equal the stored snapshot exactly.
        if (_autoPlan is null || _autoPreviewBase != Settings.ToJson())
        {
            // Cleared so that, after the await, a non-null plan proves a fresh preview was built.
            // If no preview could be built, the message from ComputeAutoConfigAsync stays.
            _autoPlan = null;
            await PreviewAutoConfig(); // silah seçimi/ayar değiştiyse önce yeni önizleme gösterilir
            if (_autoPlan is not null)
                 AutoConfigMessage = "Önce farklar gösterildi (seçim ya da ayar önizlemeden sonra değişmişti). Satırları kontrol edip yeniden 'Yapılandır'.";
            return;
        }
        // Only rows that are both checked and applicable are used.
        var selected = AutoConfigChanges.Where(c => c.Selected && c.CanApply).ToList();
        if (selected.Count == 0) { AutoConfigMessage = "Uygulanacak satır işaretli değil; ayarlar değişmedi."; return; }

        // The pre-change JSON is captured for undo before the new settings object is built.
        var before = Settings.ToJson();
        // ApplySections returns the updated settings, which replace Settings only after the undo
        // data is recorded. The UTC time is passed along with the sections.
        var updated = AutoConfigurator.ApplySections(Settings, _autoPlan,
            selected.Select(c => c.Change.Section), DateTime.UtcNow);
        RememberUndo(before, updated, "Otomatik yapılandırma");
        // The plan and options are kept so the preview can be rebuilt against the new settings.
        // This also renews _autoPreviewBase, so a second Apply is not treated as stale.
        var plan = _autoPlan;
        // Falls back to default options when none were stored.
        var options = _autoOptions ?? new AutoConfigOptions();
        Settings = updated;
        RefreshLists();
        ShowAutoConfigPreview(plan, options);
        NotifyAutoConfigSelection();
        RefreshAutoConfigSettingsRows();
        AutoConfigMessage = $"Uygulandı: {string.Join(", ", selected.Select(r => r.Title))}. Kalıcı olması için 'Ayarları Kaydet'; 'Geri al' önceki ayara döner.";
    }

    /// <summary>
    /// Holds a single undo step: each call overwrites the earlier before and after JSON and its
    /// label.
    /// </summary>
    private void RememberUndo(string beforeJson, BotSettings applied, string what)
    {
        _undoJson = beforeJson;
        _appliedJson = applied.ToJson();
        _undoWhat = what;
        CanUndoAutoConfig = true;
        UndoAutoConfigText = $"Geri al: {what}";
    }

    private void ClearUndo()
    {
        // Clears all three undo fields together and resets the button state and text.
        _undoJson = _appliedJson = _undoWhat = null;
        CanUndoAutoConfig = false;
        UndoAutoConfigText = "Geri al";
    }

    /// <summary>Karşılaştırma için ayarların JSON'u; aynı bilgisayardaki karakter listesi boşaltılır.</summary>
    private static string Comparable(string json)
    {
        // Round-trips the JSON and empties SameComputerCharacters, so two settings that differ
        // only in that list produce the same string.
        var s = BotSettings.FromJson(json);
        s.Party.SameComputerCharacters = new();
        return s.ToJson();
    }
}
