namespace TallaRa.ViewModels;

/// <summary>
/// One row of the near-ground listing, with why the bot would (or would
/// not) go for it. Plain data.
/// </summary>
public sealed record PickupGroundRow(uint UniqueId, string Name, string Icon, string Distance, string Ownership, string Decision, bool Wanted);
