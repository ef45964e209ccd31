using Alrorex.Engine.Game;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Bir canlı test açıkken oyun aksiyonlarına güvenlik izni verir. Tek doğruluk kaynağı,
/// aksiyon gönderen her yolun aynı kararı kullanması için buradan yapılır.
/// </summary>
public static class LiveTestGate
{
    /// <summary>
    /// Yalnız buna izinli: korumada ve deterministik kurtarmada kullanılacak normal dönüş kâğıdının
    /// kodu.
    /// </summary>
    public const string NormalReturnScrollCode = "ITEM_ETC_SCROLL_RETURN_01";

    /// <summary>
    /// İzin varsa <c>null</c>; yoksa niye reddedildiği.
    /// Koruma aksiyonları (iksir/hap/vigor) HİÇBİR zaman reddedilmez, aksi halde canlı testin emniyeti
    /// elden gider. <paramref name="test"/> null ya da bitmiş ise her zaman <c>null</c>.
    /// </summary>
    public static string? Decide(LiveTestGuard? test, GameAction action, GameActionArgs args,
        Func<byte, Alrorex.GameData.RefItem?> itemAt, Func<uint, EntityKind?> kindOf, LiveTestSnapshot now)
    {
        // With no test, or an ended one, every action is allowed.
        if (test is null || test.Ended)
            return null;
        var id = test.Record.ScenarioId;
        switch (action)
        {
            // These pass even after the budget runs out, because they are checked before
            // HuntAllowed.
            case GameAction.Select:
            case GameAction.CancelAction:
            case GameAction.Pickup:
                return null;
            case GameAction.IncreaseStat:
            case GameAction.LearnSkill:
            case GameAction.InjectPacket:
            case GameAction.Chat:
            case GameAction.RespondInvite:
            case GameAction.InviteParty:
            case GameAction.StorageDeposit:
            case GameAction.StorageWithdraw:
            case GameAction.SummonPet:
            case GameAction.UnsummonPet:
            case GameAction.LeaveParty:
            case GameAction.PartyMatching:
            case GameAction.Trade:
            case GameAction.Stall:
            case GameAction.Teleport:
                // These are refused for the whole test, whatever budget remains.
                return $"canlı test '{id}' açıkken bu işlem yapılmaz (SP/stat, ham paket, sohbet/davet, depo, pet, parti, takas, tezgâh ve teleport işlemleri test dışıdır)";
        }

        var huntAllowed = test.HuntAllowed;
        if (action == GameAction.UseItem && args.Slot is { } usedSlot)
        {
            var used = itemAt(usedSlot);
            // A slot with no known item is let through rather than refused.
            if (used is null)
                return null;
            // Protection items are checked before the budget, so they keep passing after it ends.
            if (used.IsHpPotion || used.IsMpPotion || used.IsVigorPotion || used.IsUniversalPill
                || used.IsPurificationPill || used.IsAbnormalPotion)
                return null;
            // Only this exact code passes, in any letter case; other return scrolls fall through
            // to refusal.
            if (used.IsReturnScroll
                && string.Equals(used.Code, NormalReturnScrollCode, StringComparison.OrdinalIgnoreCase))
                return null;
            // Any item whose four type fields are all 3 is refused even while hunting is allowed.
            if (used is { T1: 3, T2: 3, T3: 3, T4: 3 })
                return $"canlı test '{id}': Reverse Return elle kullanılmaz; yalnız yürütücünün doğrulanmış yolu (son dönüş noktası) ve senaryonun izniyle";
            if (!huntAllowed)
                return $"canlı test '{id}' bütçesi bitti: yalnız koruma (iksir) ve tanımlı dönüş (normal Return Scroll)";
            return $"canlı test '{id}' açıkken '{used.Name}' elle kullanılmaz (yalnız iksir ve normal Return Scroll)";
        }
        // Everything not passed above stops here once the budget is gone, including UseItem sent
        // without a slot.
        if (!huntAllowed)
            return $"canlı test '{id}' bütçesi bitti ya da sonlandırılıyor: yeni hareket/hedef/beceri komutu gönderilmez (yalnız koruma ve tanımlı dönüş)";
        // TryStartTarget runs only for targets known to be monsters. Unknown or non-monster
        // targets pass without touching the target count.
        if (action is GameAction.Attack or GameAction.Cast
            && args.TargetId is { } target)
        {
            // Yalnız şu KESİN olanı reddet: varlık canavar olarak biliniyor ve bütçeden artık hedef alınamıyor.
            // Varlık türü bilinmiyorsa reddedilmez.
            if (kindOf(target) == EntityKind.Monster && !test.TryStartTarget(target, now))
                return $"canlı test '{id}': hedef ya da süre sınırı doldu ({test.Record.Targets.Count}/{test.Record.MaxTargets} hedef)";
        }
        return null;
    }
}

public readonly record struct ScrollUseResult(
    ActionCorrelation Server,
    int? ErrorCode,
    string? ServerText,
    bool OwnBuffSeen,
    int AmountAfter,
    IReadOnlyList<string> LostBuffs);

public readonly record struct ScrollUseCheck(int Amount, bool OwnBuffSeen);
