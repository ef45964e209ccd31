/*
 * Holds the game's reference tables as read-only collections set once through init, plus lookup
 * helpers that return null or a fallback text when an id is missing. SkillByCode and MasteryName
 * build their indexes from Skills on first use and keep them in private fields, so later calls
 * reuse that first result. LoadFrom passes the client folder to RefDataLoader with null as the
 * second argument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Alrorex.GameData;

/// <summary>
/// Oyunun nesne adları, id eşleri ve ekonomisi.
/// </summary>
public sealed class RefData
{
    public required IReadOnlyDictionary<uint, RefItem> Items { get; init; }
    public required IReadOnlyDictionary<uint, RefChar> Chars { get; init; }
    public required IReadOnlyDictionary<uint, RefSkill> Skills { get; init; }
    /// <summary>Seviye → bir sonraki seviyeye gereken EXP.</summary>
    public required IReadOnlyDictionary<byte, long> LevelExp { get; init; }
    /// <summary>Bölge id → oyun ismi.</summary>
    public required IReadOnlyDictionary<string, string> ZoneNames { get; init; }
    /// <summary>Eşya KODU → eşya id'si.</summary>
    public required IReadOnlyDictionary<string, uint> ItemIdsByCode { get; init; }
    /// <summary>Mağaza NPC AD KODU → satış sırası.</summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<ShopSlot>> ShopsByNpc { get; init; }
    public required string SourceDescription { get; init; }
    public IReadOnlySet<uint> DurabilityOptionIds { get; init; } = new HashSet<uint>();
    public IReadOnlyList<NpcSpot> NpcSpots { get; init; } = Array.Empty<NpcSpot>();
    /// <summary>Teleport konum listesi.</summary>
    public IReadOnlyList<TeleportPoint> TeleportPoints { get; init; } = Array.Empty<TeleportPoint>();
    public IReadOnlyList<TeleportDataRow> TeleportRows { get; init; } = Array.Empty<TeleportDataRow>();
    public IReadOnlyList<TeleportLinkRow> TeleportLinks { get; init; } = Array.Empty<TeleportLinkRow>();
    /// <summary>Seviye → yetenek noktası.</summary>
    public IReadOnlyDictionary<byte, int> MasterySp { get; init; } = new Dictionary<byte, int>();
    /// <summary>Uzmanlık listesi.</summary>
    public IReadOnlyList<RefMastery> MasteryTable { get; init; } = Array.Empty<RefMastery>();
    internal IReadOnlyList<ScrollItem>? ScrollItems { get; set; }
    /// <summary>
    /// Stays null until SkillByCode first runs, then holds one skill per code.
    /// </summary>
    private Dictionary<string, RefSkill>? _skillsByCode;
    private Dictionary<int, string>? _masteryNames;

    /// <summary>İstemci klasöründeki Media.pk2'den önbelleksiz okur.</summary>
    public static RefData LoadFrom(string silkroadDirectory) => RefDataLoader.Load(silkroadDirectory, null);

    public RefItem? Item(uint id) => Items.GetValueOrDefault(id);
    public RefChar? Char(uint id) => Chars.GetValueOrDefault(id);
    public RefSkill? Skill(uint id) => Skills.GetValueOrDefault(id);
    public RefSkill? SkillByCode(string code)
        => (_skillsByCode ??= Skills.Values.GroupBy(s => s.Code, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal)).GetValueOrDefault(code);
    /// <summary>
    /// Two steps, code to id and then id to item; a miss at either step returns null.
    /// </summary>
    public RefItem? ItemByCode(string code) => ItemIdsByCode.TryGetValue(code, out var id) ? Items.GetValueOrDefault(id) : null;
    public (byte TypeId1, byte TypeId2, byte TypeId3, byte TypeId4)? TypeOf(uint id)
    {
        // Chars is checked before Items, so an id present in both returns the character's type
        // bytes.
        if (Chars.TryGetValue(id, out var c)) return (c.T1, c.T2, c.T3, c.T4);
        if (Items.TryGetValue(id, out var i)) return (i.T1, i.T2, i.T3, i.T4);
        return null;
    }
    /// <summary>Bölge id'sinden oyunda GÖRÜNEN isim — "bölge 88" yerine "Tamor İslands".</summary>
    public string ZoneName(ushort region) => ZoneNames.GetValueOrDefault(region.ToString(CultureInfo.InvariantCulture))
        ?? $"bölge {region}";
    /// <summary>Uzmanlık id'sinden İSİM; tabloda yoksa yetenek kodlarından türetilir.</summary>
    public string MasteryName(uint id)
    {
        // A table entry with an empty name is skipped, and the lookup falls through to the name
        // built from skill codes.
        foreach (var m in MasteryTable)
            if (m.Id == id && m.Name.Length > 0) return m.Name;
        // Only skills with Mastery1 above zero and a SKILL_ prefix count. Each code gives its
        // second and third underscore parts, so SKILL_CH_SWORD_BASE gives CH_SWORD. The most
        // frequent fragment per mastery becomes its name, and on a tie the fragment seen first
        // wins.
        _masteryNames ??= Skills.Values.Where(s => s.Mastery1 > 0 && s.Code.StartsWith("SKILL_", StringComparison.Ordinal))
            .GroupBy(s => s.Mastery1)
            .ToDictionary(g => g.Key, g => g.Select(s => string.Join('_', s.Code.Split('_').Skip(1).Take(2))).GroupBy(f => f).OrderByDescending(f => f.Count()).First().Key);
        return _masteryNames.TryGetValue((int)id, out var n) ? n : $"uzmanlık {id}";
    }
    /// <summary>
    /// Ordered by mastery level first, then by skill level.
    /// </summary>
    public IEnumerable<RefSkill> SkillsOfMastery(uint id) => Skills.Values
        .Where(s => s.Mastery1 == (int)id).OrderBy(s => s.MasteryLevel1).ThenBy(s => s.Level);
}
