namespace TallaRa.Services;

/// <summary>Silahın türü: ItemData'daki T4 değeri (T3 6).</summary>
public enum ItemWeaponKind : byte
{
    Sword = 2, Blade, Spear, Glaive, Bow, OneHandAxe, TwoHandAxe, DualAxe, WarlockRod, Staff, Crossbow, Dagger, Instrument, Wand, Fortress
}
