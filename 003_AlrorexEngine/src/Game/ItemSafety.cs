using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Toplama/silme aksiyonları kuşanılmış, SOX/nadir ya da referans verisinde olmayan eşyaya
/// uygulanamaz — kapatılamaz koruma.
/// </summary>
public static class ItemSafety
{
    /// <summary>
    /// Aksiyonun <paramref name="slot"/>'taki <paramref name="item"/>'a uygulanması yasaksa
    /// ret mesajını, değilse null döner. 0–16 arası yerler kuşanılmış sayılır.
    /// </summary>
    public static string? Refusal(GameData.PickupAssetAction action, byte slot, ItemData? item)
    {
        // The verb is resolved first so every refusal, including the empty-slot one, names the
        // action.
        string verb = GameData.PickupFilterPlan.Verb(action);
        // An empty slot is refused, not allowed.
        if (item == null)
            return $"yer {slot} boş; {verb}";
        string name = item.Ref?.Name ?? $"eşya {item.ItemId}";
        // The equipped check comes before the reference checks, so an equipped item is refused
        // even if its reference data is missing.
        if (slot < InventoryConstants.WearCount)
            return $"{name} kuşanılmış (yer {slot}): {verb} (kapatılamaz koruma)";
        // Missing reference data is refused because rarity cannot be checked.
        if (item.Ref is null)
            return $"{name} referans verisinde yok: SOX olup olmadığı doğrulanamadığı için {verb} (kapatılamaz koruma)";
        if (item.Ref.IsRare)
            return $"{name} SOX/nadir eşya: {verb} (kapatılamaz koruma)";
        return null;
    }

    /// <summary>
    /// Oyuncunun envanterindeki <paramref name="slot"/> için <see cref="Refusal(GameData.PickupAssetAction, byte, ItemData?)"/>.
    /// </summary>
    public static string? Refusal(GameWorld world, GameData.PickupAssetAction action,
        byte slot)
        => world.Read((pl, _) => Refusal(action, slot,
            pl?.Inventory.GetValueOrDefault(slot)));

    /// <summary>
    /// Tutma kuralı denetimi: yerdeki eşyanın taşınan envanterdeki toplam adediyle
    /// <see cref="GameData.PickupFilterPlan.KeepViolation"/>'a sorar; yer boşsa null.
    /// </summary>
    public static string? KeepRefusal(GameWorld world, Shared.Bot.BotSettings settings,
        GameData.PickupAssetAction action, byte slot, int amount)
        => world.Read((pl, _) =>
        {
            var item = pl?.Inventory.GetValueOrDefault(slot);
            // Unlike Refusal, an empty slot here yields null, meaning no keep objection.
            if (item == null) return null;
            // Counts only slots 17 and up, across all stacks with the same ItemId, including this
            // slot. Stacks of 30 and 20 give 50.
            int planned = pl!.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot
                && i.ItemId == item.ItemId).Sum(i => i.Amount);
            return GameData.PickupFilterPlan.KeepViolation(settings, item.Ref,
                item.ItemId, action, planned, amount);
        });
}
