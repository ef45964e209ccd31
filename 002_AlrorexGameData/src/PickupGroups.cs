/*
 * Maps an item to one pickup group through a switch whose arms are tried in order, so the first
 * match wins. The element code-name test comes before all the others, so a stackable element is an
 * Element even when other flags also hold. Stackable items with T3 11 that match none of the
 * stone, tablet or material T4 values hit a null arm before the quest check, so they get no group
 * even if quest-flagged. Definition supplies the description for each group.
 */
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

/// <summary>
/// Eşyaları TypeID'lerine (elementleri kod adına) göre toplama gruplarına ayırır ve her grubun
/// açıklamasını verir.
/// </summary>
public static class PickupGroups
{
    /// <summary>
    /// Eşyanın toplama grubunu döner; hiçbir gruba uymuyorsa <c>null</c>.
    /// </summary>
    public static PickupGroup? Of(RefItem? item) => item switch
    {
        null => null,
        // Elementler kod adıyla ayrılır.
        { IsStackable: true, Code: var code } when code.StartsWith("ITEM_ETC_ARCHEMY_ELEMENT_", StringComparison.OrdinalIgnoreCase) => PickupGroup.Element,
        { IsWeapon: true } => PickupGroup.Weapon,
        { IsArmor: true } or { IsShield: true } => PickupGroup.Armor,
        { IsHpPotion: true } => PickupGroup.HpPotion,
        { IsMpPotion: true } => PickupGroup.MpPotion,
        { IsVigorPotion: true } => PickupGroup.VigorPotion,
        { IsUniversalPill: true } => PickupGroup.UniversalPill,
        { IsPurificationPill: true } => PickupGroup.PurificationPill,
        { IsStackable: true, T3: 10, T4: 1 } => PickupGroup.Elixir,
        { IsStackable: true, T3: 11, T4: 1 or 2 or 7 } => PickupGroup.Stone,
        { IsStackable: true, T3: 11, T4: 3 } => PickupGroup.Tablet,
        { IsStackable: true, T3: 11, T4: 4 } => PickupGroup.Material,
        { IsStackable: true, T3: 11 } => null,
        { IsQuest: true } => PickupGroup.Quest,
        _ => null,
    };

    /// <summary>
    /// Any group without an arm here gets an empty string rather than an exception.
    /// </summary>
    public static string Definition(PickupGroup group) => group switch
    {
        PickupGroup.Armor => "Zırh parçaları (TypeID 3/1/1–3 ve 9–11: başlık, omuz, göğüs, pantolon, eldiven, ayakkabı) ve kalkan (3/1/4). Aksesuar, avatar ve iş kıyafeti bu gruba girmez.",
        PickupGroup.Weapon => "Bütün silahlar (TypeID 3/1/6/x).",
        PickupGroup.HpPotion => "HP iksirleri (TypeID 3/3/1/1).",
        PickupGroup.MpPotion => "MP iksirleri (TypeID 3/3/1/2).",
        PickupGroup.VigorPotion => "Vigor (HP+MP) iksirleri (TypeID 3/3/1/3).",
        PickupGroup.UniversalPill => "Universal Pill (TypeID 3/3/2/6).",
        PickupGroup.PurificationPill => "Purification Pill (TypeID 3/3/2/1).",
        PickupGroup.Elixir => "Güçlendirme elixirleri (TypeID 3/3/10/1; OasisBot AlchemyItemHelper). Lucky powder ve diğer 3/3/10/x girmez.",
        PickupGroup.Material => "Simya malzemeleri (TypeID 3/3/11/4, ITEM_ETC_ARCHEMY_MATERIAL_*; ALROREX Media.pk2).",
        PickupGroup.Element => "Elementler (kod adı ITEM_ETC_ARCHEMY_ELEMENT_*; ALROREX tablet tariflerinde geçer). TypeID eşlemesi doğrulanmadığı için kod adıyla ayrılır.",
        PickupGroup.Tablet => "Tabletler (TypeID 3/3/11/3, ITEM_ETC_ARCHEMY_*TABLET_*; ALROREX Media.pk2).",
        PickupGroup.Stone => "Büyü ve özellik taşları (TypeID 3/3/11/1, 3/3/11/2) ve şans taşları (3/3/11/7). Soket taşı ve kırma taşı girmez.",
        PickupGroup.Quest => "Görev eşyaları (TypeID 3/3/9/x). Depolanamaz; phBot Ez Filter'da da yalnız Topla, pet pick ve Sat var.",
        _ => string.Empty,
    };

    /// <summary>
    /// Built once at type initialisation from every declared enum value, in ascending order of
    /// their underlying values.
    /// </summary>
    public static IReadOnlyList<PickupGroup> All { get; } = Enum.GetValues<PickupGroup>();
}
