namespace TallaRa.Services;

/// <summary>Zırhın sınıfı: ItemData'daki T3 değeri (Çin 1-3, Avrupa 9-11).</summary>
public enum ItemArmorOrigin : byte
{
    Chinese = 1, ChineseLight = 2, ChineseHeavy = 3,
    European = 9, EuropeanLight = 10, EuropeanHeavy = 11
}
