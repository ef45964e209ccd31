namespace TallaRa.ViewModels;

/// <summary>One entry of a rarity dropdown.</summary>
public sealed record RarityChoice(byte Rarity, string Name);
