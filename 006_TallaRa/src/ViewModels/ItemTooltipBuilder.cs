using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using Alrorex.GameData;
using TallaRa.Services;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Turns one resolved inventory item into an <see cref="ItemTooltipModel"/>. Display values
/// come from <b>Media.pk2</b> (reference row, stats and text banks) and from the per-instance
/// data carried in <see cref="ItemTooltipInstance"/>: plus, durability, blue options, sockets
/// and the advanced elixir. Every field that is not known is named as such rather than shown
/// as a default.
/// </summary>
public static class ItemTooltipBuilder
{
    // Section titles and column captions.
    public const string BaseSection = "Temel değerler (Media.pk2, +0)";
    public const string WhiteMin = "beyaz %0";
    public const string WhiteMax = "beyaz %100";
    public const string PerPlus = "Artı başına";
    public const string InstanceSection = "Bu eşya (görünme paketi)";
    public const string OwnInstanceSection = "Bu eşya (sunucudan)";
    public const string PlusLabel = "Artı";
    public const string SpawnPlusNote = "görünme paketindeki artı";
    public const string UnknownHeader = "Bilgi alınamadı — sunucu başka oyuncunun eşya ayrıntısını göndermiyor:";
    public const string LoadingNote = "Media.pk2 temel değerleri yükleniyor…";
    public const string MissingNote = "Media.pk2 temel değerleri okunamadı";
    public const string NoStatsNote = "Media.pk2 istatistik ekinde bu kimlik yok.";
    public const string UnverifiedSeal = "Nadir (SOX) — mühür türü doğrulanmadı";
    public const string RareNoSeal = "Nadir eşya";
    public const string OutOfViewNote = "Oyuncu görüş alanından çıktı: son bilinen eşya.";
    public const string IconMissingNote = "Simge bulunamadı (Media.pk2'de yok ya da okunamadı).";
    public const string InventoryPlusNote = "envanter verisi; advanced elixir hariç";
    public const string MagicOptionLabel = "Blue (sihirli seçenek)";
    public const string AmountLabel = "Adet";
    public const string OwnUnknownHeader = "Bilgi alınamadı — Manager'a gelen envanter görüntüsünde yok:";

    /// <summary>A tooltip without an item: "None", "Empty", "Information not received", or a
    /// reason — never an item.</summary>
    public static ItemTooltipModel ForSlot(string slotTitle, PlayerSlotState state, string reason)
    {
        List<ItemTooltipLine> lines = new();
        string status = state switch
        {
            PlayerSlotState.None => "Oyuncu seçilmedi.",
            PlayerSlotState.Empty => "Yuva boş",
            PlayerSlotState.NotSent => "Bilgi gelmedi",
            PlayerSlotState.Uncertain => "Belirsiz",
            _ => string.Empty,
        };
        // States outside the switch yield an empty status and add no line. NotSent uses the
        // Missing kind so it reads as absent data, not as a note.
        if (status.Length > 0)
            lines.Add(new ItemTooltipLine(
                state == PlayerSlotState.NotSent ? ItemTooltipLineKind.Missing : ItemTooltipLineKind.Note,
                status));
        // reason must not be null. Only its first character is raised, with Turkish casing (i
        // becomes İ), and a full stop is added.
        if (reason.Length > 0)
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Note, Capital(reason) + "."));
        return new ItemTooltipModel { Title = slotTitle, IsItem = false, Lines = lines };
    }

    /// <summary>An item slot, resolved. <paramref name="outOfView"/> marks an item the server
    /// no longer reports because the worn items left the player's view — the last known one.</summary>
    public static ItemTooltipModel ForItem(
        EquippedItemView item,
        ItemTooltipSources sources,
        ItemTooltipInstance instance,
        ImageSource? icon = null,
        bool iconMissing = false,
        bool outOfView = false)
    {
        Texts t = new Texts(sources.Details);
        List<ItemTooltipLine> lines = new();
        // An unknown item returns early with its own layout. The shared list is handed over so
        // nothing is built twice.
        if (!item.Known)
            return Unknown(item, instance, outOfView, lines);

        RefItem? refItem = sources.Refs?.Item(item.ItemId);
        ItemStats? stats = sources.Details?.Of(item.ItemId);
        bool gear = IsGear(item);

        // Name first, then the reference details — required Lv, class, attack range,
        // nation/sex.
        string? type = TypeName(item, t);
        if (type != null && type.Length > 0)
            lines.Add(Pair(t["UIIT_STT_ITEM_TYPE"], type));

        // Worn armour carries its position as an extra class row.
        if (!item.Avatar && item.T2 == 1
            && (item.T3 == 1 || item.T3 == 2 || item.T3 == 3 || item.T3 == 9 || item.T3 == 10)
            && ItemUiText.Mount.TryGetValue(item.T4, out string? mountKey))
        {
            // The position row appears only for non-avatar items with T2 1, one of the listed T3
            // values, and a Mount entry for T4.
            lines.Add(Pair(t["UIIT_STT_ARMOR_POSITION"], t[mountKey]));
        }

        if (gear && item.Degree > 0)
            lines.Add(DegreeLine(t, item.Degree));
        // The range is stored in tenths of a metre: 250 prints "25 m" and 255 prints "25.5 m". It
        // is shown only for T3 6, the case TypeName resolves through the weapon map.
        if (refItem != null && refItem.Range > 0 && item.T2 == 1 && item.T3 == 6)
            lines.Add(Pair(t["PARAM_RANGE"],
                (refItem.Range / 10.0).ToString("0.#", CultureInfo.InvariantCulture) + " m"));

        if (refItem != null)
        {
            // refItem can only be non-null when Refs is, so the null-forgiving operator holds
            // here.
            Requirement(lines, t, sources.Refs!, refItem.ReqLevelType1, refItem.ReqLevel1, first: true);
            foreach ((int reqType, int reqLevel) in stats?.ExtraRequirements
                         ?? System.Array.Empty<(int, int)>())
                Requirement(lines, t, sources.Refs!, reqType, reqLevel, first: false);
            // Country and gender values other than 0 and 1 add no row.
            if (refItem.Country == 0) lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Text, t["UIO_NEWCHAR_CTL_CHINESE"]));
            else if (refItem.Country == 1) lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Text, t["UIO_NEWCHAR_CTL_EUROPEAN"]));
            if (refItem.ReqGender == 0) lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Text, t["PARAM_FEMAIL"]));
            else if (refItem.ReqGender == 1) lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Text, t["PARAM_MAIL"]));
        }

        // stats is non-null only when Details was, so Details is dereferenced safely.
        if (stats != null && stats.SetId > 0
            && sources.Details!.SetNames.TryGetValue(stats.SetId, out string? setName))
            lines.Add(Pair("Set", setName));

        if (iconMissing)
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Note, IconMissingNote));

        List<ItemTooltipLine> baseRows = BaseRows(t, refItem, stats);
        if (baseRows.Count > 0)
        {
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Section, BaseSection));
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Columns, string.Empty, WhiteMin, WhiteMax));
            lines.AddRange(baseRows);
        }
        else if (gear && (stats == null || refItem == null))
        {
            // This is reached only for gear when no base row could be built. Loading takes
            // precedence. A missing text bank or reference row reports the read failure, with the
            // error text when there is one. Otherwise only the stats row is missing.
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Missing,
                !sources.Loading
                    ? (sources.Details == null || refItem == null
                        ? (sources.Error is { Length: > 0 } error
                            ? MissingNote + " (" + error + ")."
                            : MissingNote + ".")
                        : NoStatsNote)
                    : LoadingNote));
        }

        lines.AddRange(InstanceLines(t, item, refItem, stats, instance, gear, outOfView));
        lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Id,
            item.Code + " · kimlik " + item.ItemId + (item.Avatar ? " · avatar listesinden" : string.Empty)));

        // The title gets a plus suffix only for a positive plus on a T2 1 item. A plus of 0 or
        // null adds nothing.
        return new ItemTooltipModel
        {
            Title = item.Name + (instance.Plus is > 0 and var _ && item.T2 == 1
                ? $" (+{instance.Plus})"
                : string.Empty),
            IsItem = true,
            Seal = SealOf(item, refItem, t),
            Icon = icon,
            IconMark = iconMissing ? "▣" : string.Empty,
            ShowIcon = true,
            Rare = item.Rare,
            Lines = lines,
            Complete = sources.Complete,
        };
    }

    /// <summary>A known, non-avatar equipment item: weapon, shield, armour or accessory.</summary>
    public static bool IsGear(EquippedItemView item) =>
        item.Known && !item.Avatar && item.T1 == 3 && item.T2 == 1
        && item.T3 is (>= 1 and <= 6) or (>= 9 and <= 12);

    // A named item the banks carry no row for. Every Media value is dropped — nothing here is
    // known to be wrong, it is only not in the client's files (or was never read from them).
    private static ItemTooltipModel Unknown(
        EquippedItemView item, ItemTooltipInstance instance, bool outOfView, List<ItemTooltipLine> lines)
    {
        lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Note,
            "Kimlik " + item.ItemId + " Media.pk2 referansında yok: ad, tür, simge ve temel değerler bilinmiyor."));
        lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Section,
            instance.OtherPlayer ? InstanceSection : OwnInstanceSection));
        // For an unknown item the raw byte is shown whatever its value and T2, because the item
        // type cannot be checked.
        if (instance.Plus is { } plus)
            lines.Add(Pair("Paketteki bayt", $"{plus} ({instance.PlusSource})"));
        if (outOfView)
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Note, OutOfViewNote));
        foreach (string note in instance.Notes ?? System.Array.Empty<string>())
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Note, note));
        if (instance.OtherPlayer)
        {
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Unknown, UnknownHeader));
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Missing,
                "eşyanın kendisi ve bütün değerleri"));
        }
        lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Id,
            "kimlik " + item.ItemId + (item.Avatar ? " · avatar listesinden" : string.Empty)));
        return new ItemTooltipModel
        {
            Title = "#" + item.ItemId + " (referansta yok)",
            IsItem = true,
            ShowIcon = true,
            Lines = lines,
        };
    }

    // ------------------------------------------------------------------ helpers

    private static ItemTooltipLine DegreeLine(Texts t, int degree)
    {
        // "+4 ~ 15" — the row label keeps no colon, the value holds the bare degree.
        string text = t["UIIT_TOOLTIP_EQUIPMENT_CLASS"]
            .Replace("%d", degree.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        // The line splits at the first ": " only. Example: "Derece: 4" becomes label "Derece" and
        // value "4". Text without that separator, or starting with it, stays a single text line.
        int colon = text.IndexOf(": ", StringComparison.Ordinal);
        return colon > 0
            ? Pair(text[..colon], text[(colon + 2)..])
            : new ItemTooltipLine(ItemTooltipLineKind.Text, text);
    }

    /// <summary>A required ability row from one (type, level) pair.</summary>
    private static void Requirement(
        List<ItemTooltipLine> lines, Texts t, RefData refs, int type, int level, bool first)
    {
        // A requirement with a zero or negative type or level shows nothing.
        if (type <= 0 || level <= 0)
            return;
        // Type 1 shows only the level. Types 513 to 518 are resolved through the mastery names,
        // and any other type is shown by its number.
        string name = type switch
        {
            1 => string.Empty,
            2 => "Tüccar",
            3 => "Hırsız",
            4 => "Avcı",
            >= 513 and <= 518 => refs.MasteryName((uint)type),
            _ => $"tür {type}",
        };
        // Example: level 30 with type 4 gives "30 (şart: Avcı)", while type 1 gives just "30".
        string value = name.Length == 0 ? level.ToString(CultureInfo.InvariantCulture) : level + " (şart: " + name + ")";
        lines.Add(Pair(first ? t["PARAM_REQ_LV"] : "Ek şart", value));
    }

    private static string TypeName(EquippedItemView item, Texts t)
    {
        if (item.T1 != 3)
            return string.Empty;
        // Arrow/bolt bundles carry no class variant, so they are shown with the plain name.
        if (item.T2 == 3 && item.T3 == 4)
            return item.T4 == 1 ? t["UIIT_CTL_WK_ARTICLES_ARROW"] : item.T4 == 2 ? "Cıvata" : string.Empty;
        // Only T2 1 items get a type name beyond the arrow and bolt case above.
        if (item.T2 != 1)
            return string.Empty;
        // When a guard finds no map entry, the case falls through to the empty default, and line
        // 92 then skips the type row. For T3 14, the code text picks which of two text keys is
        // used.
        return item.T3 switch
        {
            6 when ItemUiText.Weapon.TryGetValue(item.T4, out string? k) => t[k],
            4 => t["UIIT_STT_SHIELD"],
            1 or 2 or 3 or 9 or 10 or 11 when ItemUiText.Armor.TryGetValue(item.T3, out string? k) => t[k],
            5 or 12 when ItemUiText.Accessory.TryGetValue(item.T4, out string? k) => t[k],
            7 => item.T4 switch { 1 or 6 => "Tüccar kıyafeti", 2 => "Hırsız kıyafeti", 3 or 7 => "Avcı kıyafeti", 5 => "PvP pelerini", _ => string.Empty },
            13 when ItemUiText.Avatar.TryGetValue(item.T4, out string? k) => t[k],
            14 => t[item.Code.Contains("AMALRUN", StringComparison.Ordinal) ? "PARAM_AMALRUN" : "PARAM_NASRUN"],
            15 => t["SN_ITEM_HR"],
            _ => string.Empty,
        };
    }

    private static List<ItemTooltipLine> BaseRows(Texts t, RefItem? refItem, ItemStats? s)
    {
        List<ItemTooltipLine> rows = new();
        // Both local functions dereference s without a check. Call them only inside the s != null
        // block or after the early return below.
        void Range(string key, ItemStat low, ItemStat high, System.Func<float, string> f)
        {
            if (s![low] != 0 || s[high] != 0)
                rows.Add(new ItemTooltipLine(ItemTooltipLineKind.Pair, t[key], f(s[low]), f(s[high])));
        }

        void MinMax(string key, ItemStat minL, ItemStat minU, ItemStat maxL, ItemStat maxU, System.Func<float, string> f)
        {
            // The first column is the white 0% pair and the second the white 100% pair, which
            // matches the Columns header row. Example: lower bounds 10 and 15 with upper bounds 12
            // and 18 give "10 ~ 15" and "12 ~ 18". The row is dropped only when all four values
            // are zero.
            if (s![minL] != 0 || s[minU] != 0 || s[maxL] != 0 || s[maxU] != 0)
                rows.Add(new ItemTooltipLine(ItemTooltipLineKind.Pair, t[key],
                    f(s[minL]) + " ~ " + f(s[maxL]), f(s[minU]) + " ~ " + f(s[maxU])));
        }

        if (s != null)
        {
            // The damage and defense pairs.
            MinMax("PARAM_PA", ItemStat.PAtkMinL, ItemStat.PAtkMinU, ItemStat.PAtkMaxL, ItemStat.PAtkMaxU, Whole);
            MinMax("PARAM_MA", ItemStat.MAtkMinL, ItemStat.MAtkMinU, ItemStat.MAtkMaxL, ItemStat.MAtkMaxU, Whole);
            Range("PARAM_PD", ItemStat.PdL, ItemStat.PdU, OneDecimal);
            Range("PARAM_MD", ItemStat.MdL, ItemStat.MdU, OneDecimal);
        }

        // Durability comes from the reference row, not the stats, so it is added before the return
        // that ends the row list when stats are missing.
        if (refItem != null && refItem.DurHigh > 0)
            rows.Add(new ItemTooltipLine(ItemTooltipLineKind.Pair, t["PARAM_MAX_DURABILITY"],
                Whole(refItem.DurLow), Whole(refItem.DurHigh)));

        if (s == null)
            return rows;

        // Hit/evasion/block/critical.
        Range("PARAM_HR", ItemStat.HrL, ItemStat.HrU, Whole);
        Range("PARAM_ER", ItemStat.ErL, ItemStat.ErU, Whole);
        Range("PARAM_BLOCKING", ItemStat.BrL, ItemStat.BrU, Whole);
        Range("PARAM_CRITICAL", ItemStat.ChrL, ItemStat.ChrU, Whole);

        // Spec percentages, stored in tenths.
        MinMax("PARAM_PHYSICAL_SPECIALIZE", ItemStat.PStrMinL, ItemStat.PStrMinU, ItemStat.PStrMaxL, ItemStat.PStrMaxU, Percent);
        MinMax("PARAM_MAGICAL_SPECIALIZE", ItemStat.MIntMinL, ItemStat.MIntMinU, ItemStat.MIntMaxL, ItemStat.MIntMaxU, Percent);
        Range("PARAM_PHYSICAL_SPECIALIZE", ItemStat.PdStrL, ItemStat.PdStrU, Percent);
        Range("PARAM_MAGICAL_SPECIALIZE", ItemStat.MdIntL, ItemStat.MdIntU, Percent);
        Range("PARAM_PR", ItemStat.ParL, ItemStat.ParU, OneDecimal);
        Range("PARAM_MR", ItemStat.MarL, ItemStat.MarU, OneDecimal);

        // The per-plus bonuses, two to a row.
        List<string> incs = new();
        void Inc(string label, ItemStat stat)
        {
            // A zero bonus is left out entirely. Example: 1.5 prints "+1.5" and 2.25 prints
            // "+2.25".
            if (s[stat] != 0)
                incs.Add(label + " +" + s[stat].ToString("0.##", CultureInfo.InvariantCulture));
        }

        Inc("Fiz. atk.", ItemStat.PAtkInc);
        Inc("Büyü. atk.", ItemStat.MAtkInc);
        Inc("Fiz. savnm.", ItemStat.PdInc);
        Inc("Büyü. savnm.", ItemStat.MdInc);
        Inc(t["PARAM_HR"], ItemStat.HrInc);
        Inc(t["PARAM_ER"], ItemStat.ErInc);
        Inc(t["PARAM_PR"], ItemStat.ParInc);
        Inc(t["PARAM_MR"], ItemStat.MarInc);
        // Bonuses are packed two per row, and only the first row carries the label. Three bonuses
        // give two rows, and the second has an empty right column.
        for (int i = 0; i < incs.Count; i += 2)
            rows.Add(new ItemTooltipLine(ItemTooltipLineKind.Pair,
                i == 0 ? PerPlus : string.Empty,
                incs[i],
                i + 1 < incs.Count ? incs[i + 1] : string.Empty));
        return rows;
    }

    /// <summary>The seal name for a "_A/B/C_RARE" code — shown only when confirmed: the letter
    /// form is matched against <c>class = (seal × 3) + type</c>. A mismatched letter is named
    /// as unverified instead of shown as truth.</summary>
    internal static string SealOf(EquippedItemView item, RefItem? refItem, Texts t)
    {
        // The suffix must end the code or be followed by an underscore, so "..._B_RARE" and
        // "..._B_RARE_..." match. Avatar items never get a seal name even when they carry the
        // suffix; they fall back to the plain rare label.
        Match m = SealSuffix.Match(item.Code);
        if (!m.Success || item.Avatar)
            return item.Rare ? RareNoSeal : string.Empty;
        // The suffix letter becomes a zero-based seal index: A gives 0, B gives 1, C gives 2. The
        // regex guarantees one letter from A to C, so reading the first character cannot fail.
        int seal = m.Groups[1].Value[0] - 'A';
        // At these degrees the seal cannot be confirmed from the definition.
        if (item.Degree is 11 or 12)
            return UnverifiedSeal;
        // Degrees 11 and 12 have already returned as unverified above, so this class check never
        // runs for them. The check is skipped when the class is missing or zero. Example:
        // ItemClass 5 gives (5 - 1) % 3 = 1, which confirms a B suffix and marks an A or C suffix
        // as unverified.
        if (refItem != null && refItem.ItemClass > 0 && (refItem.ItemClass - 1) % 3 != seal)
            return UnverifiedSeal;
        return t[seal switch { 0 => "PARAM_RARE_FIRST", 1 => "PARAM_RARE_SECOND", _ => "PARAM_RARE_THIRD" }];
    }

    private static IEnumerable<ItemTooltipLine> InstanceLines(
        Texts t, EquippedItemView item, RefItem? refItem, ItemStats? stats,
        ItemTooltipInstance instance, bool gear, bool outOfView)
    {
        // The section header is always added, even when no instance row follows it.
        List<ItemTooltipLine> lines = new()
        {
            new ItemTooltipLine(ItemTooltipLineKind.Section,
                instance.OtherPlayer ? InstanceSection : OwnInstanceSection),
        };

        // Plus.
        if (instance.Plus is { } plus && item.T2 == 1)
            lines.Add(Pair(PlusLabel,
                instance.PlusSource.Length > 0 ? $"+{plus} ({instance.PlusSource})" : $"+{plus}"));

        // Durability — current, with the maximum when known.
        if (instance.Durability is { } cur)
        {
            // Example: current 80 with maximum 120 gives "80/120". Without a maximum the current
            // value stands alone.
            string value = instance.DurabilityMax is { } max ? $"{cur}/{max}" : $"{cur}";
            lines.Add(Pair(t["PARAM_DUR"],
                instance.DurabilitySource.Length > 0 ? value + " (" + instance.DurabilitySource + ")" : value));
        }

        if (instance.MagicOptionCount is { } magic)
            lines.Add(Pair(MagicOptionLabel, magic == 0 ? "yok" : $"{magic} adet"));
        // Turkish grouping prints 12345 as "12.345".
        if (instance.Amount is { } amount)
            lines.Add(Pair(AmountLabel, amount.ToString("N0", CultureInfo.GetCultureInfo("tr-TR"))));

        // Named blue options and sockets.
        foreach (string blue in instance.Blues ?? System.Array.Empty<string>())
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Special, blue));
        foreach (string socket in instance.Sockets ?? System.Array.Empty<string>())
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Special, t["UIIT_CTL_SOCKET_TAP_TITLE"] + ": " + socket));
        if (instance.AdvancedElixir is { } elixir && elixir > 0)
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Text,
                t["UIIT_STT_SOCKET_TIP_UPPER_REINFOREC_USED"]
                    .Replace("%d", elixir.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)));

        if (outOfView)
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Note, OutOfViewNote));
        foreach (string note in instance.Notes ?? System.Array.Empty<string>())
            lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Note, note));

        // What the item-detail reply would have displayed for another character.
        if (instance.OtherPlayer)
        {
            List<string>? unknown = UnknownFields(t, item, refItem, stats, gear);
            if (unknown is { Count: > 0 })
            {
                lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Unknown, UnknownHeader));
                lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Missing, string.Join(" · ", unknown)));
            }
        }

        // Own item: what the inventory image does not carry is said aloud, never masked.
        if (instance.OwnItem)
            if (OwnUnknownFields(t, item, refItem, stats, instance, gear) is { Count: > 0 } ownUnknown)
            {
                lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Unknown, OwnUnknownHeader));
                lines.Add(new ItemTooltipLine(ItemTooltipLineKind.Missing, string.Join(" · ", ownUnknown)));
            }

        return lines;
    }

    /// <summary>An own item: what the inventory image still lacks for the real tooltip's
    /// grid — current durability, white percentages, blue values, sockets, advanced elixir.</summary>
    private static List<string> OwnUnknownFields(
        Texts t, EquippedItemView item, RefItem? refItem, ItemStats? stats,
        ItemTooltipInstance instance, bool gear)
    {
        // The durability row is listed only when the instance lacks a current value. When there is
        // no reference row, the rule is gear that is not an accessory. For blues, a known count
        // above zero means only the values are missing, a count of zero lists nothing, and an
        // unknown count falls back to the stats limit or the gear and avatar rule.
        List<string> unknown = new();
        bool accessory = item.T3 is 5 or 12;
        // Durability: the Media value is only the base maximum.
        if (instance.Durability is null
            && (refItem != null ? refItem.DurHigh > 0 : (gear && !accessory)))
            unknown.Add("güncel dayanıklılık");
        // White values: unknown whenever a Media range is not a single value.
        bool whiteAtPlus = stats is null
            ? gear
            : WhiteRanges.Any(p => stats[p.Low] != stats[p.High])
              || (refItem is { } ri && ri.DurLow != ri.DurHigh);
        // With no stats row, white values count as unknown for all gear. Otherwise they are
        // unknown when any low/high pair differs, including the durability range from the
        // reference row.
        if (whiteAtPlus)
            unknown.Add("beyaz %");
        // Blues are shown when the inventory image grounds them; otherwise named as unknown.
        if (instance.MagicOptionCount is > 0)
            unknown.Add($"blue değerleri ({instance.MagicOptionCount} adet)");
        else if (instance.MagicOptionCount is null && (stats != null ? stats.MaxMagicOptions > 0 : (gear || item.Avatar)))
            unknown.Add(gear
                ? $"blue özellikler ({t["PARAM_STR"]}, {t["PARAM_INT"]}, {t["PARAM_ASTRAL"]}, "
                  + $"{t["PARAM_ATHANASIA"]}, {t["PARAM_SOLID"]}, {t["PARAM_LUCK"]} …)"
                : "blue özellikler");
        // Sockets are listed from degree 11 up. The advanced elixir covers degrees 1 to 11, so
        // degree 12 lists sockets without the elixir.
        if (gear && item.Degree >= 11)
            unknown.Add("soket");
        if (gear && item.Degree is > 0 and < 12)
            unknown.Add("advanced elixir");
        return unknown;
    }

    /// <summary>What a worn item's tooltip would have read from the item-detail reply for
    /// another character.</summary>
    private static List<string>? UnknownFields(
        Texts t, EquippedItemView item, RefItem? refItem, ItemStats? stats, bool gear)
    {
        // Unlike the own-item version, durability and blues are listed whatever the instance
        // carries, because another player's instance data never fills them.
        List<string> unknown = new();
        bool accessory = item.T3 is 5 or 12;
        // Durability.
        if (refItem != null ? refItem.DurHigh > 0 : (gear && !accessory))
            unknown.Add("güncel dayanıklılık");
        // White values: unknown whenever a Media range is not a single value.
        bool whiteUnknown = stats is null
            ? gear
            : WhiteRanges.Any(p => stats[p.Low] != stats[p.High])
              || (refItem is { } ri && ri.DurLow != ri.DurHigh);
        if (whiteUnknown)
            unknown.Add("beyaz %");
        // Per-instance blue and socket fields.
        if (stats != null ? stats.MaxMagicOptions > 0 : (gear || item.Avatar))
            unknown.Add(gear
                ? $"blue özellikler ({t["PARAM_STR"]}, {t["PARAM_INT"]}, {t["PARAM_ASTRAL"]}, "
                  + $"{t["PARAM_ATHANASIA"]}, {t["PARAM_SOLID"]}, {t["PARAM_LUCK"]} …)"
                : "blue özellikler");
        if (gear && item.Degree >= 11)
            unknown.Add("soket");
        // Advanced elixir on an enhanced item.
        if (gear && item.Degree is > 0 and < 12)
            unknown.Add("advanced elixir");
        return unknown;
    }

    private static ItemTooltipLine Pair(string label, string value, string value2 = "") =>
        new(ItemTooltipLineKind.Pair, label, value, value2);

    /// <summary>
    /// The 0.001 keeps a float stored just below a whole number from dropping a unit: 24.9996
    /// prints 25. Real fractions are cut off, not rounded: 12.7 prints 12.
    /// </summary>
    private static string Whole(float v) =>
        System.Math.Floor(v + 0.001).ToString(CultureInfo.InvariantCulture);
    private static string OneDecimal(float v) =>
        v.ToString("0.#", CultureInfo.InvariantCulture);
    /// <summary>
    /// The value is stored in tenths, so 125 prints "12.5 %" and 0 prints "0.0 %".
    /// </summary>
    private static string Percent(float v) =>
        (v / 10.0).ToString("0.0", CultureInfo.InvariantCulture) + " %";

    // The letter form of Media's seal suffix; which of the three seal types the item carries
    // is matched against the item class instead.
    private static readonly Regex SealSuffix = new(@"_([ABC])_RARE(?:_|$)",
        RegexOptions.CultureInvariant);

    // The white-% rows Media carries, as (low, high) pairs.
    private static readonly (ItemStat Low, ItemStat High)[] WhiteRanges =
    {
        (ItemStat.PdL, ItemStat.PdU), (ItemStat.ErL, ItemStat.ErU),
        (ItemStat.ParL, ItemStat.ParU), (ItemStat.BrL, ItemStat.BrU),
        (ItemStat.MdL, ItemStat.MdU), (ItemStat.MarL, ItemStat.MarU),
        (ItemStat.PdStrL, ItemStat.PdStrU), (ItemStat.MdIntL, ItemStat.MdIntU),
        (ItemStat.PAtkMinL, ItemStat.PAtkMinU), (ItemStat.PAtkMaxL, ItemStat.PAtkMaxU),
        (ItemStat.MAtkMinL, ItemStat.MAtkMinU), (ItemStat.MAtkMaxL, ItemStat.MAtkMaxU),
        (ItemStat.PStrMinL, ItemStat.PStrMinU), (ItemStat.PStrMaxL, ItemStat.PStrMaxU),
        (ItemStat.MIntMinL, ItemStat.MIntMinU), (ItemStat.MIntMaxL, ItemStat.MIntMaxU),
        (ItemStat.HrL, ItemStat.HrU), (ItemStat.ChrL, ItemStat.ChrU),
    };

    /// <summary>Raises only the first character, in Turkish casing.</summary>
    private static string Capital(string s) =>
        s.Length == 0 ? s : char.ToUpper(s[0], CultureInfo.GetCultureInfo("tr-TR")) + s[1..];

    /// <summary>Per-tooltip text lookup: the pk2 block first, then the canonical outside map,
    /// then the key itself — always cleaned.</summary>
    internal sealed class Texts
    {
        private readonly ItemDetailsTable? _details;

        /// <summary>The lookup over one tooltip's text block, falling back to the canonical
        /// outside map.</summary>
        public Texts(ItemDetailsTable? details) => _details = details;

        /// <summary>The string for a reference key — the pk2 block first, then the canonical map.</summary>
        public string this[string key]
        {
            get
            {
                // This lookup never yields null, because the key itself is the last fallback.
                // Every result, including that bare key, passes through Clean.
                string? value = _details?.Texts.GetValueOrDefault(key)
                                ?? ItemUiText.Fallback.GetValueOrDefault(key)
                                ?? key;
                return ItemUiText.Clean(value);
            }
        }
    }
}
