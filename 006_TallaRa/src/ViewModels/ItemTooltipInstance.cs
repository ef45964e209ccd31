using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Per-instance state for a tooltip: the facts one item instance carries that its
/// definition does not. Spawn items get it through <see cref="FromSpawn"/>, inventory
/// items through <see cref="FromInventory"/>.
/// Every member is nullable, so callers set only the lines they know.
/// </summary>
public sealed record ItemTooltipInstance
{
    /// <summary>Visible plus (opt_level). Equipment only; null for other kinds.</summary>
    public byte? Plus { get; init; }
    /// <summary>Origin of <see cref="Plus"/>, shown beside it.</summary>
    public string PlusSource { get; init; } = string.Empty;
    /// <summary>The item belongs to another player and was read from their spawn.</summary>
    public bool OtherPlayer { get; init; }
    /// <summary>
    /// FromSpawn sets neither durability value.
    /// </summary>
    public uint? Durability { get; init; }
    public uint? DurabilityMax { get; init; }
    /// <summary>Advanced-elixir slot bonuses (bluecodes). Values as their source wrote them.</summary>
    public IReadOnlyList<string>? Blues { get; init; }
    /// <summary>Jewel slots in socket order.</summary>
    public IReadOnlyList<string>? Sockets { get; init; }
    public byte? AdvancedElixir { get; init; }
    public string DurabilitySource { get; init; } = string.Empty;
    /// <summary>Declared magic-option count of an equipment item.</summary>
    public int? MagicOptionCount { get; init; }
    /// <summary>
    /// Set only by FromInventory. FromSpawn marks OtherPlayer instead.
    /// </summary>
    public bool OwnItem { get; init; }
    /// <summary>Budget warnings and the like, bottom line.</summary>
    public IReadOnlyList<string>? Notes { get; init; }
    /// <summary>Server amount of a kind-3 stack. Kind 3 has no +N, so the title carries it
    /// instead.</summary>
    public int? Amount { get; init; }

    /// <summary>Passenger view of a spawning item: its worn plus. A known non-equipment
    /// item gets no plus.</summary>
    public static ItemTooltipInstance FromSpawn(EquippedItemView item) => new()
    {
        Plus = item.Known && item.T2 != 1 ? null : item.Plus,
        PlusSource = item.Known
            ? "görünme paketindeki artı"
            : "paketteki sonraki bayt; artı olduğu doğrulanmadı",
        OtherPlayer = true,
    };

    public static ItemTooltipInstance FromInventory(ItemView item, IReadOnlyList<string>? notes = null)
    {
        // Without a code and a nonzero T1, no plus, magic-option count or amount is taken. Beyond
        // that, plus and magic options need T2 1 and amount needs T2 3.
        var isItem = item.Code.Length > 0 && item.T1 != 0;
        // Whether durability is shown depends on DurabilityText being present, not on the number.
        // Its max is carried only alongside it.
        uint? durability = item.DurabilityText.Length > 0 ? item.Durability : null;
        var durabilitySource = durability is null ? string.Empty
            : item.DurabilitySource == Alrorex.Shared.Game.DurabilitySource.Unknown ? "azami bilinmiyor" : item.DurabilitySourceText;
        // The worn mark follows any source text: "azami bilinmiyor" becomes "azami bilinmiyor ·
        // düştü", and an empty source becomes just "düştü".
        if (durability is not null && item.Worn)
            durabilitySource = durabilitySource.Length > 0 ? durabilitySource + " · düştü" : "düştü";

        // PlusSource is filled even when Plus stays null.
        return new()
        {
            Plus = isItem && item.T2 == 1 ? item.OptLevel : null,
            PlusSource = "envanter verisi; advanced elixir hariç",
            OtherPlayer = false,
            OwnItem = true,
            Durability = durability,
            DurabilityMax = durability is not null ? item.DurabilityMax : null,
            DurabilitySource = durabilitySource,
            MagicOptionCount = isItem && item.T2 == 1 ? item.MagicOptions : null,
            Amount = isItem && item.T2 == 3 ? item.Amount : null,
            Notes = notes,
        };
    }
}
