namespace TallaRa.Services;

/// <summary>Takının türü: ItemData'daki T4 değeri (T3 5 ya da 12).</summary>
public enum ItemAccessoryPart : byte
{
    Earring = 1, Necklace, Ring
}
