using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Where a player's equipped item sits. The numeric slot bytes are only
/// defined per client mode, so this never leaks raw wire values.
/// </summary>
public enum PlayerSlotKind
{
    /// <summary>
    /// This order is also the index into PlayerEquipmentMap.Slots, the filled array in Build and
    /// the layout's slot list. A member added or moved here must be moved the same way in Slots, or
    /// fills land in the wrong cell.
    /// </summary>
    Head,
    Shoulder,
    Chest,
    Legs,
    Hands,
    Feet,
    Weapon,
    Shield,
    Earring,
    Necklace,
    Ring1,
    Ring2,
    Job,
    AvatarHat,
    AvatarDress,
    AvatarAttach,
    AvatarFlag,
    AvatarSpirit,
}

/// <summary>One place on the player's doll.</summary>
public sealed record PlayerSlotInfo(
    PlayerSlotKind Kind,
    string Caption,
    string Title,
    bool AvatarList,
    bool Accessory);

/// <summary>The display state of one slot.</summary>
public enum PlayerSlotState
{
    /// <summary>No player selected.</summary>
    None,
    /// <summary>The item list arrived in full and the slot is not in it.</summary>
    Empty,
    /// <summary>The server gives this information elsewhere (or not at all).</summary>
    NotSent,
    /// <summary>We cannot tell whether the slot is empty.</summary>
    Uncertain,
    Filled,
}

/// <summary>One slot's full display fill.</summary>
public sealed record PlayerSlotFill(
    PlayerSlotInfo Info,
    PlayerSlotState State,
    EquippedItemView? Item,
    string Reason);

/// <summary>An item the doll does not hold in its fixed places.</summary>
public sealed record PlayerOtherItem(
    EquippedItemView Item,
    string Name,
    string ToolTip);

/// <summary>
/// The whole doll for one player: every slot classified, and everything
/// the player carries that does not fit a slot.
/// </summary>
public sealed record PlayerEquipmentLayout(
    IReadOnlyList<PlayerSlotFill> Slots,
    IReadOnlyList<PlayerOtherItem> Others,
    bool AccessoriesSent)
{
    /// <summary>One slot's fill.</summary>
    public PlayerSlotFill this[PlayerSlotKind kind] => Slots[(int)kind];
}

/// <summary>
/// Decides where each item the server sent belongs. A slot comes from
/// the item's type and never from the slot byte.
/// </summary>
public static class PlayerEquipmentMap
{
    /// <summary>
    /// The slots in doll order. The layout shows them this way whatever
    /// order they arrive in.
    /// </summary>
    public static IReadOnlyList<PlayerSlotInfo> Slots { get; } =
    [
        new(PlayerSlotKind.Head, "Baş", "Baş", false, false),
        new(PlayerSlotKind.Shoulder, "Omuz", "Omuz", false, false),
        new(PlayerSlotKind.Chest, "Göğüs", "Göğüs", false, false),
        new(PlayerSlotKind.Legs, "Bacak", "Bacak", false, false),
        new(PlayerSlotKind.Hands, "El", "Eller", false, false),
        new(PlayerSlotKind.Feet, "Ayak", "Ayaklar", false, false),
        new(PlayerSlotKind.Weapon, "Silah", "Silah", false, false),
        new(PlayerSlotKind.Shield, "Kalkan/Ok", "Kalkan ya da ok/cıvata", false, false),
        new(PlayerSlotKind.Earring, "Küpe", "Küpe", false, true),
        new(PlayerSlotKind.Necklace, "Kolye", "Kolye", false, true),
        new(PlayerSlotKind.Ring1, "Yüzük", "Yüzük (1)", false, true),
        new(PlayerSlotKind.Ring2, "Yüzük", "Yüzük (2)", false, true),
        new(PlayerSlotKind.Job, "İş", "İş kıyafeti / PvP pelerini", false, false),
        new(PlayerSlotKind.AvatarHat, "Şapka", "Avatar şapka", true, false),
        new(PlayerSlotKind.AvatarDress, "Elbise", "Avatar elbise", true, false),
        new(PlayerSlotKind.AvatarAttach, "Aksesuar", "Avatar aksesuarı", true, false),
        new(PlayerSlotKind.AvatarFlag, "Bayrak", "Avatar bayrak", true, false),
        new(PlayerSlotKind.AvatarSpirit, "Ruh", "Avatar ruhu (şeytan/melek ruhu)", true, false),
    ];

    /// <summary>An empty slot, as it is shown in the cell.</summary>
    public const string EmptyText = "Yuva boş";
    /// <summary>A slot with nothing known about it.</summary>
    public const string NotSentText = "Bilgi gelmedi";
    /// <summary>A slot the player may hold something in.</summary>
    public const string UncertainText = "Belirsiz";
    /// <summary>Shown when the icon cannot be found in Media.pk2.</summary>
    public const string IconMissingText = "Simge bulunamadı";

    /// <summary>
    /// The slot an item belongs in, or null when it has none.
    /// </summary>
    public static PlayerSlotKind? KindOf(EquippedItemView item)
    {
        // Only items of the first type 3 can take a slot. An item missing from the reference has
        // no type to go by, so it always goes to the other-items list.
        if (!item.Known || item.T1 != 3) return null;
        if (item.Avatar)
        {
            // Avatar items need second type 1. Hats, dresses, attachments and flags are third type
            // 13, and the spirit is 14/1.
            if (item.T2 != 1) return null;
            return item.T3 switch
            {
                13 => item.T4 switch
                {
                    1 => PlayerSlotKind.AvatarHat,
                    2 => PlayerSlotKind.AvatarDress,
                    3 => PlayerSlotKind.AvatarAttach,
                    4 => PlayerSlotKind.AvatarFlag,
                    _ => null,
                },
                14 => item.T4 is 1 ? PlayerSlotKind.AvatarSpirit : null,
                _ => null,
            };
        }
        // Every ring maps to Ring1 here. Build moves the second ring it meets into Ring2.
        return item.T2 switch
        {
            // Arrows and bolts ride in the shield hand.
            3 when item.T3 == 4 && item.T4 is 1 or 2 => PlayerSlotKind.Shield,
            1 => item.T3 switch
            {
                1 or 2 or 3 or 9 or 10 or 11 => item.T4 switch
                {
                    1 => PlayerSlotKind.Head,
                    2 => PlayerSlotKind.Shoulder,
                    3 => PlayerSlotKind.Chest,
                    4 => PlayerSlotKind.Legs,
                    5 => PlayerSlotKind.Hands,
                    6 => PlayerSlotKind.Feet,
                    _ => null,
                },
                4 => PlayerSlotKind.Shield,
                5 or 12 => item.T4 switch
                {
                    1 => PlayerSlotKind.Earring,
                    2 => PlayerSlotKind.Necklace,
                    3 => PlayerSlotKind.Ring1,
                    _ => null,
                },
                6 => PlayerSlotKind.Weapon,
                7 => PlayerSlotKind.Job,
                _ => null,
            },
            _ => null,
        };
    }

    /// <summary>An item that may ride in one of the two accessory slots.</summary>
    public static bool IsAccessory(EquippedItemView item) =>
        item.Known && !item.Avatar && item.T1 == 3 && item.T2 == 1
        && item.T3 is 5 or 12;

    /// <summary>
    /// Every slot of the doll for one player's full item list.
    /// </summary>
    public static PlayerEquipmentLayout Build(EntityView player)
    {
        // Items are placed first come, first served in list order. A later item aimed at a filled
        // slot goes to the others list with that slot named as the reason. A third ring, for
        // example, finds both ring slots taken.
        var items = player.EquipmentItems;
        var filled = new EquippedItemView[Slots.Count];
        var others = new List<PlayerOtherItem>();
        foreach (var item in items)
        {
            var kind = KindOf(item);
            // The second ring exists as a place; the first occurrence is
            // the first ring and the next one fills the second.
            if (kind == PlayerSlotKind.Ring1 && filled[Slot(PlayerSlotKind.Ring1)] != null)
                kind = PlayerSlotKind.Ring2;
            if (kind is { } slot && filled[Slot(slot)] == null)
            {
                filled[Slot(slot)] = item;
                continue;
            }
            others.Add(Other(item, kind is { } taken ? Slots[Slot(taken)] : null));
        }
        // When the list holds no earring, necklace or ring at all, the accessory slots show
        // NotSent instead of Empty. This does not check the fourth type, so any 5 or 12 accessory
        // counts.
        var accessoriesSent = items.Any(IsAccessory);
        // Unknown items are kept in two groups so each only casts doubt on its own list. For
        // example, one unknown non-avatar item #123 makes every empty equipment slot Uncertain but
        // leaves the avatar slots Empty.
        var unknown = items.Where(i => !i.Known && !i.Avatar).Select(i => $"#{i.ItemId}").ToList();
        var unknownAvatar = items.Where(i => !i.Known && i.Avatar).Select(i => $"#{i.ItemId}").ToList();

        var built = new List<PlayerSlotFill>(Slots.Count);
        foreach (var slot in Slots)
        {
            var item = filled[Slot(slot.Kind)];
            if (item != null)
            {
                built.Add(new(slot, PlayerSlotState.Filled, item, string.Empty));
                continue;
            }
            var strays = slot.AvatarList ? unknownAvatar : unknown;
            // The checks run in a fixed order. An unfinished parse wins over everything, then
            // unsent accessories, then unknown items, and only then Empty. A slot that got an item
            // stays Filled even when the parse did not finish.
            built.Add(!player.EquipmentParsed
                ? new(slot, PlayerSlotState.NotSent, null,
                    "eşya listesi paketten sonuna kadar okunamadı")
                : slot.Accessory && !accessoriesSent
                    ? new(slot, PlayerSlotState.NotSent, null,
                        "sunucu oyuncu görünme paketinde küpe, kolye ve yüzük göndermiyor")
                    : strays.Count > 0
                        ? new(slot, PlayerSlotState.Uncertain, null,
                            $"listede referansta olmayan eşya var ({string.Join(", ", strays)}); bu yuvaya ait olabilir")
                        : new(slot, PlayerSlotState.Empty, null,
                            slot.AvatarList
                                ? "sunucunun gönderdiği avatar listesinde bu yuvaya ait eşya yok"
                                : "sunucunun gönderdiği eşya listesinde bu yuvaya ait eşya yok"));
        }
        // Build never produces None; only PlayerSlotView.Clear does.
        return new(built, others, accessoriesSent);
    }

    /// <summary>
    /// This holds only while the enum order matches Slots.
    /// </summary>
    private static int Slot(PlayerSlotKind kind) => (int)kind;

    private static PlayerOtherItem Other(EquippedItemView item, PlayerSlotInfo? taken)
    {
        if (!item.Known)
            return new(item, $"#{item.ItemId} (referansta yok)",
                $"Kimlik {item.ItemId} Media.pk2 referansında yok: ad, simge ve yuvası bilinmiyor."
                + (item.Avatar ? " (avatar listesinden)" : string.Empty));
        // The +N suffix shows only for second type 1 items with a plus above zero, so +0 is left
        // off the name.
        var name = item.Plus > 0 && item.T2 == 1 ? $"{item.Name} +{item.Plus}" : item.Name;
        var why = taken is not null
            ? $"{taken.Title} yuvasında zaten eşya var"
            : $"tür {item.T1}/{item.T2}/{item.T3}/{item.T4} bir yuvaya eşlenmiyor";
        return new(item, name,
            $"{item.Name}{System.Environment.NewLine}Yuvaya konmadı: {why}.{System.Environment.NewLine}" +
            $"Kod: {item.Code} · kimlik {item.ItemId}");
    }

    /// <summary>Builds one slot's tooltip text.</summary>
    public static string ToolTip(PlayerSlotInfo slot, PlayerSlotState state,
        EquippedItemView? item, string reason, bool iconMissing)
    {
        var nl = System.Environment.NewLine;
        // None adds no reason line. A Filled state with no item falls back to the bare title.
        return state switch
        {
            PlayerSlotState.None => slot.Title + nl + "Oyuncu seçilmedi.",
            PlayerSlotState.Empty => $"{slot.Title}: {EmptyText}{nl}{Capital(reason)}.",
            PlayerSlotState.NotSent => $"{slot.Title}: {NotSentText}{nl}{Capital(reason)}.",
            PlayerSlotState.Uncertain => $"{slot.Title}: {UncertainText}{nl}{Capital(reason)}.",
            _ => item is null ? slot.Title : ItemText(slot, item, iconMissing),
        };
    }

    private static string ItemText(PlayerSlotInfo slot, EquippedItemView item, bool iconMissing)
    {
        var lines = new List<string> { slot.Title, item.Name };
        // Unlike the name, this line is shown even at +0.
        if (item.T2 == 1)
            lines.Add($"Artı: +{item.Plus}");
        // The degree line covers non-avatar gear with these third types, shields included but job
        // wear (7) not, and only when the degree is above zero.
        if (!item.Avatar && item.T2 == 1 && item.T3 is 1 or 2 or 3 or 4 or 5 or 6 or 9 or 10 or 11 or 12
            && item.Degree > 0)
            lines.Add($"Derece: {item.Degree}");
        if (item.ReqLevel > 0)
            lines.Add($"Gereken seviye: {item.ReqLevel}");
        if (item.Rare)
            lines.Add("SOX (nadir)");
        if (item.Avatar)
            lines.Add("Avatar listesinden");
        lines.Add($"Kod: {item.Code} · kimlik {item.ItemId}");
        if (iconMissing)
            lines.Add("Simge bulunamadı (Media.pk2'de yok ya da okunamadı).");
        return string.Join(System.Environment.NewLine, lines);
    }

    /// <summary>
    /// Turkish casing is used so that a leading 'i' becomes 'İ' and not 'I'. An empty reason is
    /// returned unchanged.
    /// </summary>
    private static string Capital(string s) =>
        s.Length == 0 ? s
        : char.ToUpper(s[0], CultureInfo.GetCultureInfo("tr-TR")) + s[1..];
}
