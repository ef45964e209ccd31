/*
 * Decides, once per tick, whether to cast a Devil's Spirit skill and builds the Turkish status
 * text for the result. Decide checks in order that the feature is on, that the avatar and skills
 * exist, and that ConditionReason finds a casting condition, then walks the available skills. It
 * casts the first skill not blocked by an open buff, a buff of its overlap group, a cooldown, a
 * retry backoff or low MP. Per-skill state comes from the DevilSpiritMemory it is passed, and each
 * skill it checks gets an entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot;

// ---- Rules -------------------------------------------------------------------------------------
//
// The decision lives in its own class so tests exercise it without standing up a session
// or a bot tick, matching the Imbue rules split.

/// <summary>The cast decision, pure so tests drive it without a session or a tick.</summary>
internal static class DevilSpiritRules
{
    /// <summary>How long to wait for the server's reply before reporting that none came.</summary>
    public static readonly TimeSpan ObserveWindow = TimeSpan.FromSeconds(3);

    /// <summary>Why the casting conditions hold, or null when they do not.</summary>
    public static string? ConditionReason(
        DevilSpiritSettings config,
        int attackers,
        byte rarity,
        bool isEvent,
        string targetName)
    {
        // A setting of 0 becomes 1 and 80 becomes 50. The count must exceed the limit: with limit
        // 3, four attackers trigger a cast and three do not.
        var limit = Math.Clamp(config.AttackingAmount, 1, 50);
        if (config.Attacking && attackers > limit)
        {
            return $"{attackers} canavar saldırıyor (> {limit})";
        }

        // The target check does not look at the attacker count, and the first condition that holds
        // supplies the reason.
        if (config.MatchesTarget(rarity, isEvent))
        {
            return $"hedef türü: {targetName} ({RarityText(rarity, isEvent)})";
        }

        if (!config.Ready)
        {
            return null;
        }

        // Without ReadyEvenIfNotAttacked, the Ready fallback needs at least one attacker.
        if (!config.ReadyEvenIfNotAttacked && attackers <= 0)
        {
            return null;
        }

        return attackers <= 0
            ? "hazır (saldıran canavar olmasa da)"
            : $"hazır ({attackers} canavar saldırıyor)";
    }

    public static string RarityText(byte rarity, bool isEvent)
    {
        if (isEvent)
        {
            return "olay canavarı";
        }

        // Any value not listed falls back to a generic label that shows the raw number.
        return rarity switch
        {
            0 => "genel",
            1 => "şampiyon",
            3 or 8 => "unique",
            4 => "dev",
            5 => "titan",
            6 => "elit",
            7 => "güçlü elit",
            16 => "parti genel",
            17 => "parti şampiyon",
            19 or 24 => "parti unique",
            20 => "parti dev",
            21 => "parti titan",
            22 => "parti elit",
            _ => $"nadirlik {rarity}",
        };
    }

    public static DevilSpiritDecision Decide(
        DevilSpiritSettings config,
        DevilSpiritInputs input,
        DevilSpiritMemory memory,
        long now)
    {
        if (config is null || !config.Enabled)
        {
            return new DevilSpiritDecision(DevilSpiritStep.Off, null, "Devil's Spirit kapalı", "off");
        }

        // Any non-null Missing text stops the decision. The key tells a missing avatar apart from
        // a missing skill.
        if (input.Availability.Missing is { } missing)
        {
            return new DevilSpiritDecision(
                DevilSpiritStep.NoSpirit,
                null,
                missing,
                input.Availability.Avatar is null ? "no-avatar" : "no-skill");
        }

        var condition = ConditionReason(
            config,
            input.Attackers,
            input.TargetRarity,
            input.TargetIsEvent,
            input.TargetName);
        if (condition is null)
        {
            return new DevilSpiritDecision(DevilSpiritStep.NoCondition, null, "koşul tutmadı", "no-condition");
        }

        var notReady = new List<string>();
        // The order of Skills sets the priority, because the first skill that passes every check
        // is cast.
        foreach (var skill in input.Availability.Skills)
        {
            if (input.Buffs.Any(b => b.SkillId == skill.Id))
            {
                notReady.Add($"{skill.Name}: buff açık");
                continue;
            }

            // An open buff of the same overlap group means this skill cannot take effect and
            // the server would only refuse the cast, so it waits like any other busy state.
            if (skill.Overlap != 0
                && input.Buffs.FirstOrDefault(b => b.Skill is { } other
                    && other.Id != skill.Id
                    && other.Overlap == skill.Overlap).Skill is { } open)
            {
                notReady.Add($"{skill.Name}: aynı çakışma grubundaki {open.Name} açık");
                continue;
            }

            // Get creates an empty state the first time a skill is looked up.
            var state = memory.Get(skill.Id);
            // The cooldown is never shorter than one second, so a ReuseMs of 0 still blocks for
            // 1000 ms after a confirmed cast.
            if (state.ConfirmedTick is { } confirmed
                && now - confirmed < Math.Max(1000, skill.ReuseMs))
            {
                var left = Math.Max(1000, skill.ReuseMs) - (now - confirmed);
                // Minutes round up: 61,000 ms left gives (61,000 + 59,999) / 60,000 = 2 dk.
                notReady.Add($"{skill.Name}: bekleme süresi ({(left + 59_999) / 60_000} dk)");
                continue;
            }

            if (now < state.RetryAfterTick)
            {
                // Seconds round up the same way: 1,500 ms left shows as 2 sn.
                notReady.Add($"{skill.Name}: önceki sonuç sonrası bekleme ({(state.RetryAfterTick - now + 999) / 1000} sn; {state.LastResult})");
                continue;
            }

            if (input.Mp < skill.ConsumeMp)
            {
                notReady.Add($"{skill.Name}: MP yetersiz ({input.Mp} < {skill.ConsumeMp})");
                continue;
            }

            return new DevilSpiritDecision(DevilSpiritStep.Cast, skill, condition, "cast");
        }

        // Each blocked skill's reason is joined after the condition. With no skills, the list
        // stays empty and the text ends after "hazır değil: ".
        return new DevilSpiritDecision(
            DevilSpiritStep.NotReady,
            null,
            $"{condition}; hazır değil: " + string.Join("; ", notReady),
            "not-ready");
    }
}
