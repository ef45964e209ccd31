namespace Alrorex.Shared.Game;

/// <summary>
///     The local player's party as rendered on their unit info object.
/// </summary>
public sealed record PartyView(
    uint PartyId,
    uint LeaderId,
    string Setting,
    IReadOnlyList<PartyMemberView> Members);
