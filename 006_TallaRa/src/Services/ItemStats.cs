using System;
using System.Collections.Generic;

namespace TallaRa.Services;

/// <summary>
/// Bir eşyanın özellik değerleri; her <see cref="ItemStat"/> için bir değer tutulur.
/// </summary>
public sealed class ItemStats
{
    public static readonly int Count = Enum.GetValues<ItemStat>().Length;

    public ItemStats(uint id, float[] values, int setId = 0,
        IReadOnlyList<(int Level, int Rarity)>? extraRequirements = null, byte maxMagicOptions = 0)
    {
        // The indexer uses an ItemStat as an array index, so the array needs exactly one slot per
        // enum member.
        if (values.Length != Count)
            throw new ArgumentException($"{Count} değer beklenir.", nameof(values));

        Id = id;
        // The array is kept as passed in, so later changes by the caller show through the indexer
        // and Values.
        _values = values;
        SetId = setId;
        ExtraRequirements = extraRequirements ?? [];
        MaxMagicOptions = maxMagicOptions;
    }

    public uint Id { get; }

    /// <summary>Eşyanın ait olduğu setin kimliği. Bilinmiyorsa 0.</summary>
    public int SetId { get; }

    /// <summary>Ek gereksinimler (seviye, nadirlik). Yoksa boş liste.</summary>
    public IReadOnlyList<(int Level, int Rarity)> ExtraRequirements { get; }

    /// <summary>Büyülü seçenek sayısının üst sınırı. Bilinmiyorsa 0.</summary>
    public byte MaxMagicOptions { get; }

    /// <summary>
    /// This assumes ItemStat members are numbered 0 to Count - 1.
    /// </summary>
    public float this[ItemStat stat] => _values[(int)stat];

    /// <summary>Bir özelliğin tablo dosyasındaki sütunu.</summary>
    public static int Column(ItemStat stat) => stat >= ItemStat.PAtkMinL
        ? 95 + ((int)stat - (int)ItemStat.PAtkMinL)
        : 65 + (int)stat;

    internal float[] Values => _values;
    private readonly float[] _values;
}
