using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

/// <summary>Karakterin kategori bazında skill sayıları.</summary>
public sealed record SkillCounts(int Attack, int Buff, int Imbue, int Passive, int Other, int Disabled, int OtherRace)
{
    /// <summary>
    /// Disabled and OtherRace skills are counted too, so (3,2,1,4,0,1,2) gives 13, not the 10
    /// usable ones.
    /// </summary>
    public int Total => Attack + Buff + Imbue + Passive + Other + Disabled + OtherRace;
}

/// <summary>
/// Otomatik konfigürasyon analizinin UI'dan bağımsız, saf hesaplama sonucu.
/// </summary>
public sealed record AutoConfigAnalysis(
    SkillRace Race,
    string ClassText,
    IReadOnlyList<WeaponMasteryOption> Masteries,
    IReadOnlyList<WeaponTypeOption> WeaponTypes,
    uint SuggestedMastery,
    byte SuggestedWeapon,
    ChineseBuild SuggestedBuild,
    bool ShieldEquipped,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// This explicit property replaces the generated one and is initialised from the constructor
    /// parameter, so the constructor, `with` expressions and RaceText all see the same value.
    /// </summary>
    public SkillRace Race { get; init; } = Race;
    /// <summary>
    /// Any SkillRace other than Chinese or European gets the "bilinmiyor" label, so a newly added
    /// race shows that label until it gets its own arm here.
    /// </summary>
    public string RaceText => Race switch
    {
        SkillRace.Chinese => "Çin",
        SkillRace.European => "Avrupa",
        _ => "bilinmiyor",
    };
    /// <summary>Karakter seviyesi.</summary>
    public byte Level { get; init; }
    /// <summary>STR değeri.</summary>
    public ushort Str { get; init; }
    /// <summary>INT değeri.</summary>
    public ushort Int { get; init; }
    /// <summary>Seviye ve stat bilgilerinin gelip gelmediği.</summary>
    public bool StatsKnown { get; init; }
    /// <summary>Kuşanılmış silahın türü.</summary>
    public byte EquippedWeaponType { get; init; }
    /// <summary>Kuşanılmış silahın adı.</summary>
    public string EquippedWeaponName { get; init; } = string.Empty;
    /// <summary>Tüm ustalıklar ve seviyeleri.</summary>
    public IReadOnlyList<MasteryLevelInfo> AllMasteries { get; init; } = [];
    /// <summary>Force element seçenekleri.</summary>
    public IReadOnlyList<ForceElementOption> ForceElements { get; init; } = [];
    /// <summary>Önerilen Force elementi.</summary>
    public ForceElement SuggestedForce { get; init; }
    /// <summary>Avrupa ustalık seçenekleri.</summary>
    public IReadOnlyList<EuMasteryOption> EuMasteries { get; init; } = [];
    /// <summary>Önerilen birincil ustalık.</summary>
    public uint SuggestedPrimaryMastery { get; init; }
    /// <summary>Önerilen ikincil ustalık.</summary>
    public uint SuggestedSecondaryMastery { get; init; }
    /// <summary>Kategori bazında skill sayıları.</summary>
    public SkillCounts Counts { get; init; } = new(0, 0, 0, 0, 0, 0, 0);
    /// <summary>İksir stokları.</summary>
    public IReadOnlyList<PotionStock> Potions { get; init; } = [];
}
