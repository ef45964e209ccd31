namespace Alrorex.Shared.Bot;

/// <summary>
/// Berserk strategy: when to trigger, either unconditionally, after enough monsters attack,
/// or against targets of selected rarities.
/// </summary>
public sealed record BerserkSettings
{
    public bool Full { get; set; }

    public bool FullEvenIfNotAttacked { get; set; }

    public bool Attacking { get; set; }
    public int AttackingAmount { get; set; } = 3;

    public bool Giant { get; set; }
    public bool PartyGeneral { get; set; }
    public bool PartyChampion { get; set; }
    public bool PartyGiant { get; set; }
    public bool Titan { get; set; }

    /// <summary>Rarities 6 and 22.</summary>
    public bool Elite { get; set; }

    public bool Strong { get; set; }

    /// <summary>Event monsters, decided by the caller's flag rather than the rarity byte.</summary>
    public bool Event { get; set; }

    /// <summary>Rarities 3, 8, 19, 24.</summary>
    public bool Unique { get; set; }

    /// <summary>
    /// Computed, so it is never saved; FullEvenIfNotAttacked is left out and cannot enable the
    /// strategy by itself.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AnyEnabled =>
        Full || Attacking || Giant || PartyGeneral || PartyChampion || PartyGiant
        || Titan || Elite || Strong || Event || Unique;

    /// <summary>
    /// Whether <paramref name="rarity"/>/<paramref name="isEventMonster"/> is one this strategy
    /// reacts to.
    /// </summary>
    public bool MatchesTarget(byte rarity, bool isEventMonster)
    {
        // Event is checked before the rarity switch, so an event monster matches whatever its
        // rarity byte is.
        if (Event && isEventMonster)
            return true;

        // Any rarity not listed never matches.
        return rarity switch
        {
            4 => Giant,
            5 or 21 => Titan,
            6 or 22 => Elite,
            7 => Strong,
            3 or 8 or 19 or 24 => Unique,
            16 => PartyGeneral,
            17 => PartyChampion,
            20 => PartyGiant,
            _ => false,
        };
    }

    internal void Validate(List<string> e)
    {
        // The count is checked only while Attacking is on, so an out-of-range value can stay saved
        // while it is off.
        if (Attacking && AttackingAmount is < 1 or > 50)
            e.Add("Berserk: saldıran canavar sayısı 1–50 olmalı.");
    }
}
