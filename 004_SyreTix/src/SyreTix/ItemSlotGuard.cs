/*
 * Checks inventory and storage actions before they are sent, refusing any whose slot no longer
 * holds the item the caller expects. Check first applies the deposit safety rule. It then maps the
 * action to a log label and a storage-or-inventory flag, reads the target slot from the world, and
 * asks Compare for a refusal reason. A refusal is recorded in the world's action log and returned,
 * while null lets the action proceed. Describe and Locative only build display text.
 */
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace SyreTix;

/// <summary>
/// İstemci-tarafı TOCTOU koruması: use/store/take/summon için gelen eşya kimliği, hedef yerdeki
/// eşya değiştiyse işlem yapılmadan reddedilir; eşleşme doğrudan eşya kimliği karşılaştırmasıdır.
/// Depola isteği ayrıca eşya güvenlik kuralından geçer.
/// </summary>
internal static class ItemSlotGuard
{
    /// <summary>Engellenirse Refusal dolu döner (sonuç zaten iletilmiş olur); yoksa null.</summary>
    public static ActionOutcome? Check(GameSession s, GameAction action, GameActionArgs a)
    {
        // The deposit safety rule runs before the expected-item check and independently of it, so
        // a deposit can be refused even when no ExpectedItemId is supplied.
        if (action == GameAction.StorageDeposit && a.Slot is { } depositSlot
            && ItemSafety.Refusal(s.World, PickupAssetAction.Store, depositSlot) is { } storeRefusal)
        {
            var unsafeOutcome = new ActionOutcome(false, storeRefusal) { Trace = new ActionTraceInfo { Correlation = ActionCorrelation.None } };
            s.World.RecordAction("Depola", $"yer {depositSlot}", storeRefusal, false, trace: unsafeOutcome.Trace);
            return unsafeOutcome;
        }

        // An action without both an expected item id and a slot has nothing to compare against, so
        // it passes unchecked.
        if (a.ExpectedItemId is not { } expectedItemId || a.Slot is not { } slot) return null;

        // Item1 is the log label and Item2 is true when the target is a storage slot rather than
        // an inventory slot. Actions not listed here yield null and are not guarded.
        var spec = action switch
        {
            GameAction.UseItem     => ("Eşya kullan", false),
            GameAction.StorageDeposit => ("Depola", false),
            GameAction.StorageWithdraw => ("Depodan al", true),
            GameAction.SummonPet   => ("Pet çağır", false),
            _ => ((string, bool)?)null,
        };
        if (spec is null) return null;

        // The name falls back to "?" when the item reference lookup returns null.
        var expectedText = $"{s.World.Refs.Item(expectedItemId)?.Name ?? "?"} [{expectedItemId}]";
        string? reason; string? expectedDetail;
        if (spec.Value.Item2)
        {
            // Depodan al — hedef depo yeridir.
            if (!s.World.StorageLoaded)
            {
                // Depo verisi yok: yer doğrulanamadı.
                reason = $"Depo verisi bu oturumda alınmadı; depo yeri {slot} doğrulanamadı " +
                         $"(beklenen {expectedText}). Depocuyu açıp Depo listesini kontrol edin.";
                // If storage was never loaded, this branch always refuses, because the slot cannot
                // be verified.
                expectedDetail = "depo verisi yok";
            }
            else
            {
                var storedItems = s.World.StorageSnapshot().Items;
                // A slot key missing from the snapshot counts as an empty slot, which Compare
                // reports as holding no item.
                var item = storedItems.TryGetValue(slot, out var t) ? t : null;
                reason = Compare($"Depo yeri {slot}{Locative(slot)}",
                                 expectedItemId, expectedText, item, "Depo listesini kontrol edin.");
                expectedDetail = Describe(item);
            }
        }
        else
        {
            // Envanter hedefi — kullan/depola/pet çağır.
            var item = s.World.Read(
                (PlayerData? pl, IReadOnlyDictionary<uint, EntityData> _) => pl?.Inventory.GetValueOrDefault(slot));
            reason = Compare($"Yer {slot}{Locative(slot)}", expectedItemId, expectedText, item,
                             "Envanter'i yenileyin.");
            expectedDetail = Describe(item);
        }

        if (reason is null) return null;                       // eşleşiyor — olduğu gibi gönder
        var refused = new ActionOutcome(false, reason, Before: expectedDetail) { Trace = new ActionTraceInfo { Correlation = ActionCorrelation.None } };
        // The logged subject pairs the expected item text with the slot number, labelled as a
        // storage slot or an inventory slot according to Item2.
        s.World.RecordAction(spec.Value.Item1, $"{expectedText} ({(spec.Value.Item2 ? "depo yeri" : "yer")} {slot})",
            reason, false, before: expectedDetail, trace: refused.Trace);
        return refused;
    }

    private static string? Compare(string place, uint expected, string expectedText, ItemData? found, string advice)
    {
        // Only item ids are compared, so the same item with a different amount still matches and
        // yields null.
        if (found is not null && found.ItemId != expected)
            return $"{place} artık başka eşya var (beklenen {expectedText}, bulunan {found.Ref?.Name ?? "?"} [{found.ItemId}]); {advice}";
        if (found is null)
            return $"{place} artık eşya yok (beklenen {expectedText}); {advice}";
        return null;
    }

    private static string Describe(ItemData? item) =>
        item is not null ? $"yerde {item.Ref?.Name ?? "?"} [{item.ItemId}] ×{item.Amount}" : "yer boş";

    /// <summary>Türkçe bulunma hâli eki (unlu/ünsüz uyumlu): 1 de, 2 de, 5 te, 10 da, 20 de …</summary>
    internal static string Locative(int n)
    {
        string[] units = ["", "'de", "'de", "'te", "'te", "'te", "'da", "'de", "'de", "'da"];
        string[] tens = ["", "'da", "'de", "'da", "'ta", "'de", "'ta", "'te", "'de", "'da"];
        // The sign is dropped, so -5 gets the same suffix as 5.
        n = Math.Abs(n);
        if (n == 0) return "'da";
        // Any number not ending in zero is decided by its last digit; for example 23 gives
        // units[3], which is "'te".
        if (n % 10 != 0) return units[n % 10];
        // Multiples of ten that are not multiples of 100 are decided by the tens digit; for
        // example 40 gives 40 / 10 % 10 = 4, so tens[4] is "'ta". 100, 200 and similar numbers
        // fall through to "'de".
        if (n % 100 != 0) return tens[n / 10 % 10];
        return "'de";
    }
}
