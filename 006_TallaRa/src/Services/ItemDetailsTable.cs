/*
 * Holds item data read from one source: stat sets keyed by item id, UI texts keyed by text key,
 * and set names keyed by set id. Of returns null for an unknown id. ItemUiText gathers the text
 * keys an item tooltip needs, and maps weapon, armor, mount, accessory and avatar kind bytes to
 * further keys. Its Fallback dictionary holds a text for every one of those constant and mapped
 * keys. Clean normalises a text before it is shown.
 */
using System;
using System.Collections.Generic;

namespace TallaRa.Services;

/// <summary>
/// Eşya özellikleri, arayüz metinleri ve set adlarından oluşan tablo; <see cref="Source"/>
/// verinin okunduğu kaynağı belirtir.
/// </summary>
public sealed class ItemDetailsTable
{
    /// <summary>
    /// Stores the four arguments as given, with no null checks or copying.
    /// </summary>
    public ItemDetailsTable(IReadOnlyDictionary<uint, ItemStats> stats,
        IReadOnlyDictionary<string, string> texts,
        IReadOnlyDictionary<int, string> setNames,
        string source)
    {
        Stats = stats;
        Texts = texts;
        SetNames = setNames;
        Source = source;
    }

    /// <summary>
    /// Keyed by item id; nothing here checks that a key equals the Id of the ItemStats stored under
    /// it.
    /// </summary>
    public IReadOnlyDictionary<uint, ItemStats> Stats { get; }

    /// <summary>Arayüz metin anahtarından (ör. UIIT_*, PARAM_*) metne sözlük.</summary>
    public IReadOnlyDictionary<string, string> Texts { get; }

    /// <summary>
    /// Keyed by set id, matching ItemStats.SetId, where 0 means the set is unknown.
    /// </summary>
    public IReadOnlyDictionary<int, string> SetNames { get; }
    public string Source { get; }

    /// <summary>
    /// Returns null for a missing id, because ItemStats is a reference type.
    /// </summary>
    public ItemStats? Of(uint id) => Stats.GetValueOrDefault(id);
}

/// <summary>
/// Eşya bilgi kutusunda kullanılan arayüz metin anahtarları ve bunların Türkçe yedek metinleri.
/// </summary>
public static class ItemUiText
{
    public const string ItemType = "UIIT_STT_ITEM_TYPE";
    /// <summary>
    /// The fallback text carries a printf-style %d, not a .NET {0}, so string.Format leaves it
    /// untouched; the number must be substituted separately.
    /// </summary>
    public const string Degree = "UIIT_TOOLTIP_EQUIPMENT_CLASS";     // "Derece: %d derece"
    public const string MountPart = "UIIT_STT_ARMOR_POSITION";      // "Montaj parçası"
    public const string PhyAtk = "PARAM_PA";
    public const string MagAtk = "PARAM_MA";
    public const string PhyDef = "PARAM_PD";
    public const string MagDef = "PARAM_MD";
    public const string PhyAbsorb = "PARAM_PR";
    public const string MagAbsorb = "PARAM_MR";
    public const string HitRate = "PARAM_HR";
    public const string Parry = "PARAM_ER";
    public const string Critical = "PARAM_CRITICAL";
    public const string Block = "PARAM_BLOCKING";
    public const string PhyReinforce = "PARAM_PHYSICAL_SPECIALIZE";
    public const string MagReinforce = "PARAM_MAGICAL_SPECIALIZE";
    public const string Durability = "PARAM_DUR";
    public const string MaxDurability = "PARAM_MAX_DURABILITY";
    public const string Range = "PARAM_RANGE";
    public const string ReqLevel = "PARAM_REQ_LV";
    public const string Male = "PARAM_MAIL";
    public const string Female = "PARAM_FEMAIL";
    public const string Chinese = "UIO_NEWCHAR_CTL_CHINESE";
    public const string European = "UIO_NEWCHAR_CTL_EUROPEAN";
    public const string SealStar = "PARAM_RARE_FIRST";
    public const string SealMoon = "PARAM_RARE_SECOND";
    public const string SealSun = "PARAM_RARE_THIRD";
    public const string Str = "PARAM_STR";
    public const string Int = "PARAM_INT";
    public const string Astral = "PARAM_ASTRAL";
    public const string Immortal = "PARAM_ATHANASIA";
    public const string Steady = "PARAM_SOLID";
    public const string Lucky = "PARAM_LUCK";
    public const string Socket = "UIIT_CTL_SOCKET_TAP_TITLE";
    public const string AdvancedElixir = "UIIT_STT_SOCKET_TIP_UPPER_REINFOREC_USED"; // "Advanced elixir etkisi devam ediyor [+%d]"
    public const string Shield = "UIIT_STT_SHIELD";
    public const string Nasrun = "PARAM_NASRUN";
    public const string Amalrun = "PARAM_AMALRUN";
    public const string Arrow = "UIIT_CTL_WK_ARTICLES_ARROW";
    public const string Relic = "SN_ITEM_HR";

    /// <summary>
    /// Enumerates every Fallback key, including the keys reached through the Weapon, Armor, Mount,
    /// Accessory and Avatar maps, not just the named constants.
    /// </summary>
    public static IEnumerable<string> Keys => Fallback.Keys;

    /// <summary>
    /// Metni kırpar, ardışık boşlukları teke indirir ve sondaki tek noktayı atar;
    /// üç nokta ("..") ile biten metinler olduğu gibi kalır.
    /// </summary>
    public static string Clean(string text)
    {
        // Only runs of two or more whitespace characters are collapsed, including tabs and
        // newlines; a single tab or newline inside the text stays. Example: "  Fiz.   Emilim "
        // becomes "Fiz. Emilim".
        var result = System.Text.RegularExpressions.Regex.Replace(text.Trim(), @"\s{2,}", " ");
        // The Length > 1 check keeps a lone "." as it is. The ".." check keeps ellipses, so
        // "Bekleyin..." is unchanged while "Kalkan." becomes "Kalkan". Only one final dot is
        // removed.
        return result.Length > 1 && result.EndsWith('.') && !result.EndsWith("..", StringComparison.Ordinal)
            ? result[..^1]
            : result;
    }

    /// <summary>
    /// Lookup is by the enum's byte value, and the key decides the text. For example, Glaive maps
    /// to the TBLADE key, whose fallback is "Glavie". The indexer throws KeyNotFoundException for a
    /// byte not listed, so callers holding arbitrary bytes need TryGetValue.
    /// </summary>
    public static readonly IReadOnlyDictionary<byte, string> Weapon = new Dictionary<byte, string>
    {
        [(byte)ItemWeaponKind.Sword] = "PARAM_WEAPON_SWORD",
        [(byte)ItemWeaponKind.Blade] = "PARAM_WEAPON_BLADE",
        [(byte)ItemWeaponKind.Spear] = "PARAM_WEAPON_SPEAR",
        [(byte)ItemWeaponKind.Glaive] = "PARAM_WEAPON_TBLADE",
        [(byte)ItemWeaponKind.Bow] = "PARAM_WEAPON_BOW",
        [(byte)ItemWeaponKind.OneHandAxe] = "PARAM_WEAPON_OSWORD",
        [(byte)ItemWeaponKind.TwoHandAxe] = "PARAM_WEAPON_TSWORD",
        [(byte)ItemWeaponKind.DualAxe] = "PARAM_WEAPON_DUELAXE",
        [(byte)ItemWeaponKind.WarlockRod] = "PARAM_WEAPON_W_WAND",
        [(byte)ItemWeaponKind.Staff] = "PARAM_WEAPON_STAFF",
        [(byte)ItemWeaponKind.Crossbow] = "PARAM_WEAPON_CROSSBOW",
        [(byte)ItemWeaponKind.Dagger] = "PARAM_WEAPON_DAGGER",
        [(byte)ItemWeaponKind.Instrument] = "PARAM_WEAPON_HARP",
        [(byte)ItemWeaponKind.Wand] = "PARAM_WEAPON_WAND",
        [(byte)ItemWeaponKind.Fortress] = "UIIT_CTL_WK_FORTWAR_WEAPON",
    };

    /// <summary>
    /// Six armor kinds keyed by ItemArmorOrigin; the first three keys are the CH_ variants and the
    /// last three the EU_ variants.
    /// </summary>
    public static readonly IReadOnlyDictionary<byte, string> Armor = new Dictionary<byte, string>
    {
        [(byte)ItemArmorOrigin.Chinese] = "UIIT_CTL_WK_CH_ARMOR_CLOTHES",
        [(byte)ItemArmorOrigin.ChineseLight] = "UIIT_CTL_WK_CH_ARMOR_LIGHT",
        [(byte)ItemArmorOrigin.ChineseHeavy] = "UIIT_CTL_WK_CH_ARMOR_HEAVY",
        [(byte)ItemArmorOrigin.European] = "UIIT_CTL_WK_EU_ARMOR_ROBE",
        [(byte)ItemArmorOrigin.EuropeanLight] = "UIIT_CTL_WK_EU_ARMOR_LIGHT",
        [(byte)ItemArmorOrigin.EuropeanHeavy] = "UIIT_CTL_WK_EU_ARMOR_HEAVY",
    };

    /// <summary>
    /// Body-part keys for ItemMountPart values; the label shown before them uses the MountPart key.
    /// </summary>
    public static readonly IReadOnlyDictionary<byte, string> Mount = new Dictionary<byte, string>
    {
        [(byte)ItemMountPart.Head] = "UIIT_STT_ARMOR_POSITION_HEAD",
        [(byte)ItemMountPart.Shoulder] = "UIIT_STT_ARMOR_POSITION_SHOULDER",
        [(byte)ItemMountPart.Breast] = "UIIT_STT_ARMOR_POSITION_BREAST",
        [(byte)ItemMountPart.Leg] = "UIIT_STT_ARMOR_POSITION_LEG",
        [(byte)ItemMountPart.Hand] = "UIIT_STT_ARMOR_POSITION_HAND",
        [(byte)ItemMountPart.Foot] = "UIIT_STT_ARMOR_POSITION_FOOT",
    };

    /// <summary>
    /// Three accessory parts keyed by ItemAccessoryPart; other byte values are absent.
    /// </summary>
    public static readonly IReadOnlyDictionary<byte, string> Accessory = new Dictionary<byte, string>
    {
        [(byte)ItemAccessoryPart.Earring] = "UIIT_STT_ACCESSARY_EARRING",
        [(byte)ItemAccessoryPart.Necklace] = "UIIT_STT_ACCESSARY_NECKLACE",
        [(byte)ItemAccessoryPart.Ring] = "UIIT_STT_ACCESSARY_RING",
    };

    /// <summary>
    /// Four avatar parts keyed by ItemAvatarPart; other byte values are absent.
    /// </summary>
    public static readonly IReadOnlyDictionary<byte, string> Avatar = new Dictionary<byte, string>
    {
        [(byte)ItemAvatarPart.Hat] = "UIIT_CTL_WK_AVATAR_HAT",
        [(byte)ItemAvatarPart.Dress] = "UIIT_CTL_WK_AVATAR_DRESS",
        [(byte)ItemAvatarPart.Attachment] = "UIIT_CTL_WK_AVATAR_ATTACH",
        [(byte)ItemAvatarPart.Flag] = "UIIT_CTL_WK_AVATAR_FLAG",
    };

    /// <summary>
    /// Uses ordinal comparison, so a lookup key must match in exact case. Some entries hold Turkish
    /// text and others English. Keys that are only in Texts have no fallback here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Fallback =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ItemType] = "İtem çeşidi",
            [Degree] = "Derece: %d derece",
            [MountPart] = "Montaj parçası",
            [PhyAtk] = "Fiz. atk. gücü",
            [MagAtk] = "Büyü. atk. gücü",
            [PhyDef] = "Fiz. savnm. Gücü",
            [MagDef] = "Büyü. savnm. Gücü",
            [PhyAbsorb] = "Fiz. Emilim",
            [MagAbsorb] = "Büyü. Emilim",
            [HitRate] = "Saldırı Oranı",
            [Parry] = "Bertaraf Oranı",
            [Critical] = "Kritik",
            [Block] = "Bloke etme oranı",
            [PhyReinforce] = "Fiz. Takviye",
            [MagReinforce] = "Büyü. takviye",
            [Durability] = "Dayanıklılık",
            [MaxDurability] = "Maksimum dayanıklılık",
            [Range] = "Saldırı uzaklığı",
            [ReqLevel] = "Gerekli seviye",
            [Male] = "Erkek",
            [Female] = "Kadın",
            [Chinese] = "Çinli",
            [European] = "Avrupalı",
            [SealStar] = "Yıldız mührü",
            [SealMoon] = "Ay mührü",
            [SealSun] = "Güneş mührü",
            [Str] = "Str",
            [Int] = "Int",
            [Astral] = "Astral",
            [Immortal] = "Ölümsüz",
            [Steady] = "Durağan",
            [Lucky] = "Şanslı",
            [Socket] = "Soket",
            [AdvancedElixir] = "Advanced elixir etkisi devam ediyor [+%d]",
            [Shield] = "Kalkan",
            [Nasrun] = "Canlandırma Eşyası",
            [Amalrun] = "Angel's Spirit",
            [Arrow] = "Arrow",
            [Relic] = "Relic",
            ["PARAM_WEAPON_SWORD"] = "Sword",
            ["PARAM_WEAPON_BLADE"] = "Blade",
            ["PARAM_WEAPON_SPEAR"] = "Spear",
            ["PARAM_WEAPON_TBLADE"] = "Glavie",
            ["PARAM_WEAPON_BOW"] = "Bow",
            ["PARAM_WEAPON_OSWORD"] = "One-handed Sword",
            ["PARAM_WEAPON_TSWORD"] = "Two-handed Sword",
            ["PARAM_WEAPON_DUELAXE"] = "Dual Axe",
            ["PARAM_WEAPON_W_WAND"] = "Warlock Rod",
            ["PARAM_WEAPON_STAFF"] = "Staff",
            ["PARAM_WEAPON_CROSSBOW"] = "Crossbow",
            ["PARAM_WEAPON_DAGGER"] = "Dagger",
            ["PARAM_WEAPON_HARP"] = "Musical Instrument",
            ["PARAM_WEAPON_WAND"] = "Clerid Rod",
            ["UIIT_CTL_WK_FORTWAR_WEAPON"] = "Kale Savaş Silahları",
            ["UIIT_CTL_WK_CH_ARMOR_CLOTHES"] = "Garment",
            ["UIIT_CTL_WK_CH_ARMOR_LIGHT"] = "Protector",
            ["UIIT_CTL_WK_CH_ARMOR_HEAVY"] = "Armor",
            ["UIIT_CTL_WK_EU_ARMOR_ROBE"] = "Robe",
            ["UIIT_CTL_WK_EU_ARMOR_LIGHT"] = "Light Armor",
            ["UIIT_CTL_WK_EU_ARMOR_HEAVY"] = "Heavy Armor",
            ["UIIT_STT_ARMOR_POSITION_HEAD"] = "Baş",
            ["UIIT_STT_ARMOR_POSITION_SHOULDER"] = "Omuz",
            ["UIIT_STT_ARMOR_POSITION_BREAST"] = "Göğüs",
            ["UIIT_STT_ARMOR_POSITION_LEG"] = "Bacaklar",
            ["UIIT_STT_ARMOR_POSITION_HAND"] = "Eller",
            ["UIIT_STT_ARMOR_POSITION_FOOT"] = "Ayak",
            ["UIIT_STT_ACCESSARY_EARRING"] = "Küpe",
            ["UIIT_STT_ACCESSARY_NECKLACE"] = "Kolye",
            ["UIIT_STT_ACCESSARY_RING"] = "Yüzük",
            ["UIIT_CTL_WK_AVATAR_HAT"] = "Avatar Hat",
            ["UIIT_CTL_WK_AVATAR_DRESS"] = "Avatar Dress",
            ["UIIT_CTL_WK_AVATAR_ATTACH"] = "Attachment",
            ["UIIT_CTL_WK_AVATAR_FLAG"] = "Flag",
        };
}
