using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.GameData;

/// <summary>
/// The planned levels for one skill chain, from its current level towards a target.
/// </summary>
public sealed record SkillChainPlan(SkillChain Chain, byte Current, byte Target,
    IReadOnlyList<SkillPlanStep> Steps, SkillLearnCheck? Blocker)
{
    /// <summary>
    /// With no steps, the reachable level is the current one.
    /// </summary>
    public byte Reachable => Steps.Count > 0 ? Steps[^1].Level.Level : Current;
    public bool ReachesTarget => Reachable >= Target;

    /// <summary>
    /// Why the plan stops short, for log lines and the UI: the learning check
    /// that stops the next level, or nothing left to plan.
    /// </summary>
    public string StopText =>
        Current >= Target ? "hedefte" :
        !ReachesTarget ? Blocker is { } blocker ? $"sv{Reachable + 1}: {blocker.StateText}" : "plan durdu" :
        "hedefe ulaşılır";
}

/// <summary>
/// A whole upgrade pass over several chains, with the SP balance before and after it.
/// </summary>
public sealed record SkillUpgradePlan(IReadOnlyList<SkillChainPlan> Chains, uint SpBefore, uint SpAfter)
{
    public IEnumerable<SkillPlanStep> Steps => Chains.SelectMany(c => c.Steps);
    public int StepCount => Chains.Sum(c => c.Steps.Count);

    /// <summary>
    /// SP cost of the whole pass.
    /// </summary>
    public long TotalCost => (long)SpBefore - SpAfter;
}

/// <summary>
/// Names of the mastery learning rejection codes.
/// </summary>
public static class MasteryRejectCodes
{
    public const int Invalid = 0x138;
    public const int NotEnoughSp = 0x238;
    public const int MasteryLimit = 0x438;
    public const int TotalLimit = 0x538;

    /// <summary>What a code means, or null when unknown — never guessed.</summary>
    public static string? Text(int? code) => code switch
    {
        Invalid => "geçersiz koşul (UIIT_STT_SKILL_LEARN_MASTERY_INVALID)",
        NotEnoughSp => "SP yetersiz (UIIT_STT_SKILL_POINT_INSUFFICIENCY_MASTERY)",
        MasteryLimit => "uzmanlık sınırı (UIIT_STT_SKILL_LEARN_MASTERY_LIMIT)",
        TotalLimit => "toplam uzmanlık sınırı (UIIT_STT_SKILL_LEARN_MASTERY_TOTAL_LIMIT)",
        _ => null,
    };
}

/// <summary>
/// What is known about the learn-skill request, in one place.
/// </summary>
public static class SkillLearnFormat
{
    /// <summary>Short reason for `Send failed` logs.</summary>
    public const string ShortReason = "0x70A1 istek biçimi doğrulanmadı (gerçek örnek yok)";

    /// <summary>One line for the plan menu: why no learning request is sent.</summary>
    public const string MissingEvidence =
        "Beceri öğrenme isteği (0x70A1) doğrulanmadı: OasisBot kaynağında istek kurucusu yok (yalnız 0xB0A1 yanıt işleyicisi var); " +
        "oyun kayıtlarında (reports\\oyun-kayitlari) ve phBot köprü kayıtlarında (phbot-paket) 0x70A1/0xB0A1 örneği yok. " +
        "Tahmini paket gönderilmez; hiçbir SP harcanmadı. Gereken kabul örneği: docs\\referans\\BECERI-OGRENME-KABUL.md.";

    /// <summary>
    /// Whether the request format is confirmed.
    /// </summary>
    public static bool RequestVerified => false;
}

public sealed record StallPlanLine(StallRule Rule, byte? BagSlot, int Amount, ulong? Total, string? Problem)
{
    /// <summary>
    /// A line is listable only with a slot and no problem. Every skipped line has amount 0 and a
    /// reason.
    /// </summary>
    public bool Listable => Problem is null && BagSlot is not null;
}

/// <summary>
/// Decides what a stall opening packs from the listing rules, with the bot's own
/// protection rules: equipped gear, guarded pins and keep-amounts are never
/// listed.
/// </summary>
public static class StallPlanner
{
    /// <summary>First bag slot; lower slots are never listed.</summary>
    public const byte FirstBagSlot = 17;

    /// <summary>Null when the slot may be listed; the reason otherwise.</summary>
    public static string? Refusal(RefData refs, BotSettings settings, TownState state, TownItem item, int amount, IReadOnlyDictionary<byte, int> magicOptions)
    {
        // Protection is checked first, so its reason wins over a keep violation.
        var protection = PickupFilterPlan.Protection(refs, settings, state, item, PickupAssetAction.Sell, magicOptions);
        if (protection is not null)
        {
            return protection;
        }

        // The count covers every bag stack of the item, so the keep rule sees the whole bag.
        var count = state.Items.Where(i => i.Slot >= FirstBagSlot && i.ItemId == item.ItemId).Sum(i => i.Amount);
        return PickupFilterPlan.KeepViolation(settings, refs.Item(item.ItemId), item.ItemId, PickupAssetAction.Sell, count, amount);
    }

    /// <summary>
    /// Manual listing is a user action on a concrete slot: the item's protection still applies,
    /// but the amount keep rule does not.
    /// </summary>
    public static string? ManualRefusal(RefData refs, BotSettings protection, TownState state, TownItem item, IReadOnlyDictionary<byte, int> magicOptions) =>
        PickupFilterPlan.Protection(refs, protection, state, item, PickupAssetAction.Sell, magicOptions);

    /// <summary>
    /// `soldThisRun` is what has already been listed this open, per item — the
    /// rule's amount is a target, not a per-opening allowance.
    /// </summary>
    public static IReadOnlyList<StallPlanLine> Plan(RefData refs, BotSettings settings, TownState state,
        IReadOnlyDictionary<byte, int> magicOptions, IReadOnlyDictionary<uint, int> soldThisRun,
        IReadOnlyCollection<byte> listedBagSlots, int freeSlots)
    {
        var lines = new List<StallPlanLine>();
        // A negative free count is treated as a full stall.
        var free = Math.Max(0, freeSlots);
        foreach (var rule in settings.Stall.Items)
        {
            var problem = StallSettings.RuleProblem(rule);
            if (problem is not null)
            {
                lines.Add(new StallPlanLine(rule, null, 0, null, problem));
                continue;
            }

            // A negative sold count is treated as zero, so it cannot raise the target. With an
            // amount of 50 and 20 already sold, 30 are left.
            var left = rule.Amount - Math.Max(0, soldThisRun.GetValueOrDefault(rule.ItemId));
            if (left <= 0)
            {
                lines.Add(new StallPlanLine(rule, null, 0, null, $"kural adedi satıldı ({rule.Amount})"));
                continue;
            }

            // A stack already on the stall is not doubled.
            var stacks = state.Items
                .Where(i => i.Slot >= FirstBagSlot && i.ItemId == rule.ItemId && i.Amount > 0 && !listedBagSlots.Contains(i.Slot))
                .OrderByDescending(i => i.Amount).ThenBy(i => i.Slot)
                .ToList();
            if (stacks.Count == 0)
            {
                // This tells stacks that are all already listed apart from an item missing from
                // the bag.
                lines.Add(new StallPlanLine(rule, null, 0, null, listedBagSlots.Count > 0 && state.Items.Any(i => i.ItemId == rule.ItemId && listedBagSlots.Contains(i.Slot))
                    ? "çantadaki yığınlar zaten tezgâhta"
                    : "çantada yok"));
                continue;
            }

            // The pickup rule's sell keep applies here too: the copies it keeps
            // in the bag are not listed.
            var sellingThisPass = 0;
            var pickupRule = PickupFilter.RuleFor(settings.Pickup, rule.ItemId, refs.Item(rule.ItemId));
            // This total counts every bag stack, including those already listed, because the keep
            // applies to the whole bag.
            var totalHeld = state.Items.Where(i => i.Slot >= FirstBagSlot && i.ItemId == rule.ItemId).Sum(i => i.Amount);
            // With a selling pickup rule that keeps copies, only what exceeds the keep may be
            // listed across all stacks: 30 held with keep 10 gives 20. Otherwise int.MaxValue
            // means no floor applies.
            var protectedFloor = pickupRule.Sell && pickupRule.Keep > 0 ? Math.Max(0, totalHeld - pickupRule.Keep) : int.MaxValue;
            foreach (var stack in stacks)
            {
                // Once the target is met, the remaining stacks get no line.
                if (left <= 0)
                {
                    break;
                }

                // One line holds at most 65535, so a stack of 70000 lists 65535 even when more is
                // left.
                var take = Math.Min(left, Math.Min(stack.Amount, StallMath.MaxAmount));
                if (protectedFloor != int.MaxValue)
                {
                    // The floor is shared by all stacks of the item, so what earlier stacks took
                    // this pass is subtracted. With floor 20 and 15 already taken, this stack can
                    // give at most 5.
                    take = Math.Min(take, protectedFloor - sellingThisPass);
                }

                if (take <= 0)
                {
                    lines.Add(new StallPlanLine(rule, stack.Slot, 0, null, $"çantada kalsın {pickupRule.Keep}: çantada {totalHeld}, bu açılışta {sellingThisPass} satışta ({pickupRule.SourceText})"));
                    continue;
                }

                // The keep check gets the running amount for this pass, not just this stack, so
                // two stacks cannot each pass the check on their own.
                var refusal = Refusal(refs, settings, state, stack, sellingThisPass + take, magicOptions);
                if (refusal is not null)
                {
                    lines.Add(new StallPlanLine(rule, stack.Slot, 0, null, refusal));
                    continue;
                }

                // Free space is checked only after the refusals, so a refused stack never uses up
                // a stall slot.
                if (free == 0)
                {
                    lines.Add(new StallPlanLine(rule, stack.Slot, 0, null, "tezgâh dolu (10 yer)"));
                    continue;
                }

                var total = StallMath.Total(take, rule.Price);
                // Line totals above 1,000,000,000 are refused, using LineProblem's reason when it
                // gives one.
                if (total is not <= StallMath.MaxSlotPrice)
                {
                    lines.Add(new StallPlanLine(rule, stack.Slot, 0, null, StallMath.LineProblem(take, rule.Price) ?? "toplam tutar sınır dışı"));
                    continue;
                }

                lines.Add(new StallPlanLine(rule, stack.Slot, take, total, null));
                // The counters move only for a listed line, so skipped stacks leave the target,
                // the floor and the free space unchanged.
                left -= take;
                sellingThisPass += take;
                free--;
            }
        }

        return lines;
    }
}
