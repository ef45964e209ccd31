/*
 * Builds the rows of the imbue picker, picks the starting row, turns a picked row back into a
 * setting and writes a status line. Build always starts with the "off" row. It then adds one row
 * per enabled learned imbue, each rated as usable, low MP, max MP too low or wrong weapon. A saved
 * row is added when the stored setting cannot be resolved. SelectedKey and Status take the same
 * refs, world and saved setting as Build, so the keys they compute match the row keys. The class
 * keeps no state between calls.
 */
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

// El yakma seçici listesini kuran saf mantık: satırlar, başlangıç seçimi, ayara çevirme ve durum metni.
// Uygunluk iki şarttır: silah (kuşanılı silahın tipi) ve MP (önce en çok MP, sonra şu anki MP).

public static class ImbueListLogic
{
    /// <summary>
    /// This key belongs to the first row Build always adds, and SelectedKey falls back to it when
    /// nothing is saved.
    /// </summary>
    public const string NoneKey = "yok";
    public const string NoneName = "Kapalı — el yakma kullanılmaz";

    /// <summary>Seçici satırının ANAHTARI: öğrenilmiş satır = AİLE (GroupId varsa "g{GroupId}", yoksa
    /// "s{kimlik}"); öğrenilmemiş kayıtlı satır = "kayitli-{kimlik}".</summary>
    public static string FamilyKey(RefSkill s) => s.GroupId > 0 ? $"g{s.GroupId}" : $"s{s.Id}";
    /// <summary>
    /// The prefix keeps saved-row keys apart from family keys, so skill 42 with no group gives
    /// "s42" as a learned row but "kayitli-42" as a saved row.
    /// </summary>
    public static string SavedKey(uint skillId) => $"kayitli-{skillId}";

    /// <summary>
    /// The off row has zero id, level and MP, Off availability, and is never active.
    /// </summary>
    private static ImbueChoice NoneRow() => new(
        NoneKey, ImbueRowKind.None, 0, NoneName, string.Empty, 0, 0, 0,
        ImbueElement.None, ImbueAvailability.Off, false, string.Empty, string.Empty,
        "Bot el yakma kullanmaz (ayar boş kaydedilir).");
    /// <summary>
    /// Live data needs a world whose skill list is non-empty; an empty list counts as no data.
    /// </summary>
    private static bool HasLive(WorldSnapshot? world) => world is { Skills.Count: > 0 };
    private static IEnumerable<(uint Id, bool Enabled)> LearnedIds(WorldSnapshot world) =>
        world.Skills.Select(s => (s.Id, s.Enabled));

    /// <summary>Kuşanılı silahın (yer 6, T3 == 6) T4 tipi; silah yoksa null.</summary>
    private static byte? WeaponType(WorldSnapshot world) =>
        world.Equipment.FirstOrDefault(i => i.Slot == 6 && i.T3 == 6)?.T4;

    /// <summary>Satırlar: yok · öğrenilmiş ve oyunda açık el yakma aileleri · öğrenilmemiş ya da
    /// kullanılamayan kayıtlı ayar için "Kayıtlı:" satırı.</summary>
    public static IReadOnlyList<ImbueChoice> Build(RefData? refs, WorldSnapshot world, SkillRef? saved)
    {
        // Filled by WeaponFits for each skill and then reused in that same skill's tooltip.
        IReadOnlyList<byte> weapons;
        var rows = new List<ImbueChoice> { NoneRow() };
        // Without refs or live skills, only the off row and, if a setting exists, a NoLiveData
        // saved row are returned; the status text tells the two causes apart.
        if (refs is null || !HasLive(world))
        {
            if (saved is not null)
                rows.Add(SavedRow(refs, saved, null,
                    refs is null ? "referans verisi yükleniyor" : "canlı beceri verisi yok", ImbueAvailability.NoLiveData));
            return rows;
        }
        // With no character, MP is 0 and max MP is null, so the max-MP check is skipped and every
        // skill with a positive cost ends up LowMp.
        var mp = world.Character?.Mp ?? 0;
        var maxMp = world.Character?.MaxMp;
        var weapon = WeaponType(world);
        // Active buffs are mapped to their reference entries, and ids with no entry are dropped by
        // OfType.
        var activeBuffs = world.Buffs.Select(b => refs.Skill(b.SkillId)).OfType<RefSkill>().ToList();
        foreach (var l in ImbueCatalog.Learned(refs, LearnedIds(world)).Where(l => l.Enabled))
        {
            var s = l.Skill;
            ImbueAvailability availability;
            string detail;
            // The first failing check wins: weapon first, then max MP, then current MP. For
            // example, a cost of 80 with MaxMp 60 gives MaxMpTooLow, while MaxMp 200 with Mp 50
            // gives LowMp.
            if (!ImbueCatalog.WeaponFits(s, weapon, out weapons))
            {
                availability = ImbueAvailability.WeaponMismatch;
                detail = $"kullanılamaz: silah uymuyor (ister {string.Join("/", weapons)})";
            }
            else if (maxMp is int cap && cap < s.ConsumeMp)
            {
                availability = ImbueAvailability.MaxMpTooLow;
                detail = $"kullanılamaz: en çok MP {cap} < {s.ConsumeMp}";
            }
            else if (mp < s.ConsumeMp)
            {
                availability = ImbueAvailability.LowMp;
                detail = $"MP yetersiz (şu an {mp})";
            }
            else
            {
                availability = ImbueAvailability.Usable;
                detail = "kullanılabilir";
            }
            // A row is marked active when any current buff is in the same family as the skill, not
            // only when it is the exact skill.
            var active = activeBuffs.Any(b => ImbueCatalog.SameFamily(s, b));
            if (active) detail += " · şu an etkin";
            // The family's max level is used when known; otherwise the skill's own level is shown
            // as the max.
            var maxLevel = l.Family?.MaxLevel ?? s.Level;
            rows.Add(new ImbueChoice(FamilyKey(s), ImbueRowKind.Learned, s.Id, s.Name, s.Icon,
                s.Level, maxLevel, s.ConsumeMp, l.Element, availability, active,
                $" · {ImbueCatalog.ElementShort(l.Element)} · Sv {s.Level}/{maxLevel} · MP {s.ConsumeMp}",
                detail, Tooltip(s, l.Family, weapons)));
        }
        // A saved setting that resolves as Ready gets no extra row, because its learned family row
        // already stands for it.
        if (saved is not null)
        {
            var r = ImbueCatalog.Resolve(refs, saved.SkillId,
                world.Skills.Select(s => (s.Id, s.Enabled)));
            if (r.Kind != ImbueResolutionKind.Ready)
                rows.Add(SavedRow(refs, saved, r, NotUsableReason(r), ImbueAvailability.NotUsable));
        }
        return rows;
    }

    /// <summary>
    /// The default arm covers every other non-Ready kind as "not on the character".
    /// </summary>
    private static string NotUsableReason(ImbueResolution r) => r.Kind switch
    {
        ImbueResolutionKind.UnknownSkill => "Media.pk2'de yok — kullanılmaz",
        ImbueResolutionKind.NotImbue => "el yakma değil — kullanılmaz",
        ImbueResolutionKind.Disabled => "oyunda kapalı — kullanılmaz",
        _ => "karakterde yok — kullanılmaz"
    };
    private static ImbueChoice SavedRow(RefData? refs, SkillRef saved, ImbueResolution? r, string status,
        ImbueAvailability availability)
    {
        // The entry is taken from the effective skill, then the selected one, then a plain
        // reference lookup. If all are null, the name falls back to the saved name or "beceri
        // {id}", and the detail shows only the id.
        var entry = r?.Effective ?? r?.Selected ?? refs?.Skill(saved.SkillId);
        var name = entry?.Name ?? (string.IsNullOrWhiteSpace(saved.Name)
            ? $"beceri {saved.SkillId}"
            : saved.Name);
        var detail = entry is null
            ? $" · kimlik {saved.SkillId}"
            : $" · {ImbueCatalog.ElementShort(entry.ImbueElement)} · Sv {entry.Level} · MP {entry.ConsumeMp}";
        // Saved rows are never active, and they report the same level as both current and max.
        return new ImbueChoice(
            SavedKey(saved.SkillId), ImbueRowKind.Saved, saved.SkillId, "Kayıtlı: " + name,
            entry?.Icon ?? string.Empty, entry?.Level ?? 0, entry?.Level ?? 0, entry?.ConsumeMp ?? 0,
            entry?.ImbueElement ?? default, availability, false, detail, status,
            $"Kayıtlı ayar (kimlik {saved.SkillId}): {status}. Ayar değiştirilmedi; başka bir satır seçip kaydedin.");
    }

    private static string Tooltip(RefSkill s, ImbueFamilyInfo? f, IReadOnlyList<byte> weapons)
    {
        // Durations are converted from milliseconds to seconds with at most one decimal, so 12500
        // shows as 12.5 seconds; a missing duration shows "?".
        var dur = s.BuffDurationMs is { } d ? $"{d / 1000d:0.#} sn" : "?";
        var family = f is null
            ? $"aile {s.GroupId}"
            : $"aile {f.GroupId} ({ImbueCatalog.ElementShort(f.Element)} kademe {f.Tier}, sv 1–{f.MaxLevel}, sv1 uzmanlık {f.RequiredMasteryLevel} ister)";
        // An empty weapon list means no weapon requirement.
        var weapon = weapons.Count == 0
            ? "silah koşulu yok (SkillData silah sütunları 255, reqi yok)"
            : "silah türü ister: " + string.Join("/", weapons);
        return $"{s.Name} — {ImbueCatalog.ElementName(s.ImbueElement)}; seviye {s.Level}, MP {s.ConsumeMp}, "
            + $"süre {dur}, bekleme {s.ReuseMs / 1000d:0.#} sn; {family}; kimlik {s.Id}; {weapon}. "
            + "Seçilen ailenin öğrenilmiş en yüksek seviyesi kullanılır.";
    }

    /// <summary>Başlangıç seçimi: ayar aileye çevrilir — aile anahtarlı öğrenilmiş satır seçili, değilse
    /// kayıtlı satırın anahtarı, ayar yoksa yok.</summary>
    public static string SelectedKey(IReadOnlyList<ImbueChoice> rows, RefData? refs, SkillRef? saved)
    {
        // With no setting the off row is chosen, and refs are never consulted.
        if (saved is null) return NoneKey;
        var s = refs?.Skill(saved.SkillId);
        if (s is not null)
        {
            var fam = FamilyKey(s);
            // Matching is by family key, so a saved lower-level skill of group 7 still selects the
            // learned "g7" row.
            var fromList = rows.FirstOrDefault(r => r.Kind == ImbueRowKind.Learned && r.Key == fam);
            if (fromList is not null) return fromList.Key;
        }
        // This is the key Build gives the saved row when the setting cannot be matched to a
        // learned family.
        return SavedKey(saved.SkillId);
    }

    /// <summary>Yalnız öğrenilmiş satır ayara çevrilir (kimlik ve ad); diğer satırlar null verir.</summary>
    public static SkillRef? ToSetting(ImbueChoice row) =>
        row.Kind == ImbueRowKind.Learned ? new SkillRef(row.SkillId, row.Name) : null;

    /// <summary>
    /// The checks run in the same order as Build: refs first, then live skills, then learned rows.
    /// </summary>
    public static string Status(IReadOnlyList<ImbueChoice> rows, RefData? refs, WorldSnapshot world, SkillRef? saved)
    {
        if (refs is null)
            return "El yakma: referans verisi (Media.pk2) yükleniyor…" + SavedText(saved);
        if (!HasLive(world))
            return "El yakma: canlı beceri verisi yok (oturum dünyada değil); liste karakter dünyaya girince dolar."
                + SavedText(saved);
        // Only learned rows are counted; the off row and saved rows are left out.
        var all = rows.Where(r => r.Kind == ImbueRowKind.Learned).ToList();
        if (all.Count == 0)
            return "Karakterde el yakma yok (el yakma = Media.pk2 SkillData'da Activity 1, hedefsiz, 'dura' ve 'att' parametreli beceri; Çin'de Güç uzmanlığının Buz/Elektrik/Ateş el yakma aileleri)."
                + SavedText(saved);
        // The rows are grouped by element and ordered by ElementOrder, each group showing its
        // short name and count.
        var fams = string.Join(", ", all.GroupBy(r => r.Element).OrderBy(g => ImbueCatalog.ElementOrder(g.Key))
            .Select(g => $"{ImbueCatalog.ElementShort(g.Key)} {g.Count()}"));
        var s1 = $"Karakterde {all.Count} el yakma ({fams}) · kullanılabilir {all.Count(r => r.Usable)}";
        if (saved is null) return s1 + " · seçim: kapalı.";
        // The setting is resolved again, not read from the rows, so the text can show both the
        // saved level and the level actually used.
        var sel = ImbueCatalog.Resolve(refs, saved.SkillId, world.Skills.Select(s => (s.Id, s.Enabled)));
        if (sel.Kind == ImbueResolutionKind.Ready)
        {
            var e = sel.Effective;
            var s2 = s1 + $" · seçili: {e.Name} sv{e.Level} ({ImbueCatalog.ElementShort(e.ImbueElement)}), MP {e.ConsumeMp}";
            // When LevelChanged is set, the saved skill and the effective skill differ, and both
            // ids are reported.
            if (sel.LevelChanged)
                s2 += $" — kayıtlı sv{sel.Selected.Level} (kimlik {sel.Selected.Id}); motor öğrenilmiş en yüksek "
                    + $"seviyeyi (kimlik {e.Id}) kullanır";
            return s2 + ".";
        }
        return s1 + $" · kayıtlı seçim kullanılmaz ({saved.Name}, kimlik {saved.SkillId}: "
            + $"{NotUsableReason(sel)}).";
    }

    /// <summary>
    /// The text starts with a space because it is appended directly to a sentence.
    /// </summary>
    private static string SavedText(SkillRef? saved) =>
        saved is { } s ? $" Kayıtlı seçim: {s.Name} (kimlik {s.SkillId})." : " Kayıtlı seçim: kapalı.";
}
