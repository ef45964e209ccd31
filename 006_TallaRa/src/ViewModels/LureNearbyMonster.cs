namespace TallaRa.ViewModels;

/// <summary>Çevredeki bir canavar örneği (Lure "Çevredekiler" listesi için ek eşleme).</summary>
public sealed record LureNearbyMonster(uint RefId, string Name, string Rarity, byte? Level, double Distance)
{
    /// <summary>"Madun Shaman [1234] Lv57 · Epic · 500 birim" gibi gösterim.</summary>
    public string Display =>
        $"{Name} [{RefId}]{(Level is { } lv ? $" Lv{lv}" : string.Empty)}{(Rarity.Length > 0 ? " · " + Rarity : string.Empty)} · {Distance:0} birim";
}
