using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Xunit;

namespace Alrorex.Tests.GameData;

public sealed class PickupFilterTests
{
    /// <summary>
    /// Me is the owner id given to the filter. The drop owned by 0x200 belongs to someone else.
    /// </summary>
    private const uint Me = 0x100;
    private static readonly RefItem Potion = Item(5, "ITEM_ETC_HP_POTION_01", 3, 1, 1, maxStack: 50);
    private static readonly RefItem Sword = Item(6, "ITEM_CH_SWORD_01_A", 1, 6, 2, itemClass: 1);
    private static readonly RefItem Gold = Item(1, "ITEM_ETC_GOLD_01", 3, 5, 0);

    [Theory]
    [InlineData("eşya satırı", true, false)]
    [InlineData("grup derece dışı", false, false)]   // Silah grubu en az derece 2; kılıç derece 1
    [InlineData("altın kapalı", false, false)]
    [InlineData("başkasının düşüşü", false, false)]  // 'Yalnız sahipliği doğrulanmış' açık
    [InlineData("çanta dolu", true, true)]           // pet toplar, karakter alamaz
    public void EvaluateFollowsRulesOwnershipAndBag(string scenario, bool wanted, bool characterBlocked)
    {
        var settings = new PickupSettings
        {
            PickupGold = scenario != "altın kapalı",
            Rules = [new PickupRule { ItemId = Sword.Id, Pickup = scenario != "grup derece dışı", Pet = scenario == "çanta dolu" }],
            Groups = [new PickupGroupRule { Group = PickupGroup.Weapon, Pickup = true, MinDegree = 2 }],
        };
        // With the item rule gone, only the weapon group rule and its MinDegree 2 decide about the
        // sword.
        if (scenario == "grup derece dışı") settings.Rules.Clear();
        var ground = new PickupGroundItem(1, scenario == "altın kapalı" ? Gold.Id : Sword.Id,
            scenario == "başkasının düşüşü" ? 0x200u : null, 0, 3);
        // The potion stack is already at its maxStack of 50 and the sword stacks to 1, so neither
        // existing stack can take the dropped sword.
        var bag = scenario == "çanta dolu"
            ? PickupBag.From(19, [(17, Potion.Id, 50), (18, Sword.Id, 1)], Lookup)
            : PickupBag.From(45, [], Lookup);

        var verdict = PickupFilter.Evaluate(settings, Lookup, bag, Me, ground);

        Assert.Equal(wanted, verdict.Wanted);
        Assert.Equal(characterBlocked, verdict.CharacterBlock is not null);
    }

    /// <summary>
    /// Unknown ids give null, as a missing reference row would.
    /// </summary>
    private static RefItem? Lookup(uint id) => new[] { Potion, Sword, Gold }.FirstOrDefault(i => i.Id == id);

    private static RefItem Item(uint id, string code, byte t2, byte t3, byte t4, byte itemClass = 0, int maxStack = 1) =>
        new(id, code, code, 0, 0, 3, t2, t3, t4, 0, 0, 1, 1, 0, 1, 10, 5, maxStack, 0, itemClass, 0, 0, 0, 0, 0, 0, 0, "");
}
