namespace Alrorex.GameData;

/// <summary>
/// Çantadaki bir iksir/hap yığını: türü, eşya id'si, adı ve adedi.
/// </summary>
public sealed record PotionStock(PotionKind Kind, uint ItemId, string Name, int Amount);
