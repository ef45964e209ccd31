/*
 * Builds one display row per equipment slot and checks whether an item's four type bytes fit a
 * slot. Build indexes the reported items by slot number, then walks Slots in display order and
 * gives each row one state: NoData, Empty, Unknown, Mismatch or Filled. IsKnown runs before
 * Accepts, so the type bytes of an item without reference data are never compared. Slots has 13
 * rows, with slot 8 last, and slots 13 to 16 of SlotCount have no row, so items reported there
 * never reach the output.
 */
#pragma warning disable SA1649 // File name should match first type name

namespace TallaRa.ViewModels;

using Alrorex.Shared.Game;

/// <summary>Bir yer için ekranın kuracağı satır.</summary>
public sealed record EquipmentSlotFill(
    EquipmentSlotInfo Slot,
    EquipmentSlotState State,
    ItemView? Item,
    string Reason);

/// <summary>
/// Bedendeki eşya yerlerinin çizelgesi ve her yere hangi eşya türünün uyduğu.
/// Yer 8 (Job) çizelgede en sona konur.
/// </summary>
public static class EquipmentSlotMap
{
    /// <summary>Bedendeki yer sayısı.</summary>
    public const int SlotCount = 17;

    /// <summary>Görünüm panelinin çizdiği yer sayısı.</summary>
    public const int ShownSlotCount = 13;

    /// <summary>O yerde hiçbir eşya yok.</summary>
    public const string EmptyText = "Yuva boş";

    /// <summary>Worker o yeri hiç bildirmemiş.</summary>
    public const string NoDataText = "Veri yok";

    /// <summary>Eşyanın ne olduğu bilinmiyor.</summary>
    public const string UnknownText = "Bilinmeyen eşya";

    /// <summary>Eşya türü bu yere uymuyor.</summary>
    public const string MismatchText = "Beklenmeyen tür";

    /// <summary>
    /// Shared opening of the expected-type text for slots 0 to 5; Build shows it in Mismatch
    /// reasons through info.Expected.
    /// </summary>
    private const string Armor =
        "zırh (giysi/hafif/ağır, Çin ya da Avrupa)";

    /// <summary>Yer çizelgesi, ekranda gösterildiği sırayla.</summary>
    public static IReadOnlyList<EquipmentSlotInfo> Slots { get; } =
    [
        new EquipmentSlotInfo(0, "Başlık", "Baş", "Başlık (yer 0)", EquipmentSlotGroup.Armor, Armor + ", baş parçası (T4 1)") { First = true, GroupStart = true },
        new EquipmentSlotInfo(1, "Göğüslük", "Göğüs", "Göğüslük (yer 1)", EquipmentSlotGroup.Armor, Armor + ", göğüs parçası (T4 3)"),
        new EquipmentSlotInfo(2, "Omuz", "Omuz", "Omuz (yer 2)", EquipmentSlotGroup.Armor, Armor + ", omuz parçası (T4 2)"),
        new EquipmentSlotInfo(3, "Kol", "Kol", "Kol — eldiven/bileklik (yer 3)", EquipmentSlotGroup.Armor, Armor + ", el parçası (T4 5)"),
        new EquipmentSlotInfo(4, "Pantolon", "Pant.", "Pantolon (yer 4)", EquipmentSlotGroup.Armor, Armor + ", bacak parçası (T4 4)"),
        new EquipmentSlotInfo(5, "Ayakkabı", "Ayak", "Ayakkabı (yer 5)", EquipmentSlotGroup.Armor, Armor + ", ayak parçası (T4 6)"),
        new EquipmentSlotInfo(
            6, "Silah", "Silah", "Silah (yer 6)", EquipmentSlotGroup.Hands, "silah (T3 6)") { GroupStart = true },
        new EquipmentSlotInfo(
            7, "Kalkan / ok", "Kalkan", "Kalkan ya da ok/cıvata — ikinci el (yer 7)", EquipmentSlotGroup.Hands, "kalkan (T3 4) ya da ok/cıvata (T2 3, T3 4)"),
        new EquipmentSlotInfo(9, "Küpe", "Küpe", "Küpe (yer 9)", EquipmentSlotGroup.Accessory, "küpe (T3 5/12, T4 1)") { GroupStart = true },
        new EquipmentSlotInfo(10, "Kolye", "Kolye", "Kolye (yer 10)", EquipmentSlotGroup.Accessory, "kolye (T3 5/12, T4 2)"),
        new EquipmentSlotInfo(11, "Yüzük 1", "Yüzük", "Yüzük 1 (yer 11)", EquipmentSlotGroup.Accessory, "yüzük (T3 5/12, T4 3)"),
        new EquipmentSlotInfo(12, "Yüzük 2", "Yüzük", "Yüzük 2 (yer 12)", EquipmentSlotGroup.Accessory, "yüzük (T3 5/12, T4 3)"),

        // Yer 8 — Job; iş kıyafetiyle PvP pelerini aynı yerde, ayrılmıyorlar.
        new EquipmentSlotInfo(8, "Job", "Job", "Job — iş kıyafeti / PvP pelerini (yer 8)", EquipmentSlotGroup.Job, "iş kıyafeti ya da PvP pelerini (T3 7)") { GroupStart = true },
    ];

    /// <summary>
    /// Yer numarasına göre çizelgedeki satır — bilinmiyorsa null.
    /// </summary>
    public static EquipmentSlotInfo? BySlot(int slot)
        => Slots.FirstOrDefault(s => s.Slot == slot);

    /// <summary>Eşyanın türü bu yere uyuyor mu.</summary>
    public static bool Accepts(EquipmentSlotInfo slot, ItemView item)
        => Accepts(slot.Slot, item.T1, item.T2, item.T3, item.T4);

    /// <summary>Eşyanın türü referans verisinden biliniyor mu (false = Unknown).</summary>
    public static bool IsKnown(ItemView item)
        => item.Code.Length > 0 && item.T1 != 0;

    /// <summary>
    /// Checks type bytes against the rule for one slot number. Every slot needs T1 3, and every
    /// slot but 7 also needs T2 1. Any slot number missing from the switch returns false.
    /// </summary>
    public static bool Accepts(byte slot, byte t1, byte t2, byte t3, byte t4)
    {
        // Rejects every slot before the switch when T1 is not 3, so the rules below can assume T1
        // is 3.
        if (t1 != 3)
        {
            return false;
        }

        // Example: item 3/1/2/5 at slot 3 goes to ArmorPiece(5), where T2 is 1, T3 2 is in the
        // armor set and T4 is 5, so it is true; the same item at slot 4 needs T4 4 and is false.
        // Slots 11 and 12 share one ring rule, so a ring fits either.
        return slot switch
        {
            0 => ArmorPiece(1),
            1 => ArmorPiece(3),
            2 => ArmorPiece(2),
            3 => ArmorPiece(5),
            4 => ArmorPiece(4),
            5 => ArmorPiece(6),
            6 => t2 == 1 && t3 == 6,
            7 => (t2 == 1 && t3 == 4) || (t2 == 3 && t3 == 4),
            8 => t2 == 1 && t3 == 7,
            9 => Accessory(1),
            10 => Accessory(2),
            11 or 12 => Accessory(3),
            _ => false,
        };

        // Zırh parçası: giysi/hafif/ağır (T3 1-3, 9-11), T4 parçanın yeri.
        bool ArmorPiece(byte piece)
            => t2 == 1 && (t3 is 1 or 2 or 3 or 9 or 10 or 11) && t4 == piece;

        // Takı: T3 5 ya da 12, T4 takının türü.
        bool Accessory(byte kind)
            => t2 == 1 && (t3 is 5 or 12) && t4 == kind;
    }

    /// <summary>
    /// Returns exactly Slots.Count rows in Slots order, whatever the input holds. noDataReason is
    /// used only when equipment is null.
    /// </summary>
    public static IReadOnlyList<EquipmentSlotFill> Build(
        IReadOnlyList<ItemView>? equipment,
        string noDataReason = "")
    {
        // Aynı yer iki kez gelirse ilki kalır.
        var list = new List<EquipmentSlotFill>(Slots.Count);
        var bySlot = new Dictionary<int, ItemView>();
        // A null list is read as empty here, so the index stays empty; the null case itself is
        // handled per row below.
        foreach (var item in equipment ?? Array.Empty<ItemView>())
        {
            bySlot.TryAdd(item.Slot, item);
        }

        foreach (var info in Slots)
        {
            // Null means the worker sent no equipment at all, which marks every row NoData. An
            // empty list instead marks every row Empty.
            if (equipment is null)
            {
                list.Add(new EquipmentSlotFill(info, EquipmentSlotState.NoData, null, noDataReason));
                continue;
            }

            // A slot with no reported item gets the Empty state and a reason naming the slot
            // number.
            if (!bySlot.TryGetValue(info.Slot, out var item))
            {
                list.Add(new EquipmentSlotFill(
                    info,
                    EquipmentSlotState.Empty,
                    null,
                    $"Worker görüntüsünde yer {info.Slot} boş"));
                continue;
            }

            // Runs before Accepts because an item with an empty Code or T1 0 would always fail
            // Accepts and be shown wrongly as Mismatch.
            if (!IsKnown(item))
            {
                list.Add(new EquipmentSlotFill(
                    info,
                    EquipmentSlotState.Unknown,
                    item,
                    $"kimlik {item.ItemId} Worker'ın referans verisinde yok: ad, tür ve simge bilinmiyor"));
                continue;
            }

            // A mismatched item stays in its reported slot. The reason gives the expected text and
            // the raw bytes, for example 3/1/2/4.
            if (!Accepts(info, item))
            {
                list.Add(new EquipmentSlotFill(
                    info,
                    EquipmentSlotState.Mismatch,
                    item,
                    $"yer {info.Slot} için beklenen {info.Expected}; eşyanın türü {item.T1}/{item.T2}/{item.T3}/{item.T4}. Eşya sunucunun bildirdiği yerde gösterildi"));
                continue;
            }

            // Only a known item whose type fits its slot gets Filled, with an empty reason.
            list.Add(new EquipmentSlotFill(info, EquipmentSlotState.Filled, item, string.Empty));
        }

        return list;
    }
}
