namespace Alrorex.Engine.Bot;

/// <summary>
/// Birlik daveti kararına girdi olan parti, bilet ve görünürlük bilgilerini taşır.
/// </summary>
/// <param name="InParty">Partide olunup olunmadığı.</param>
/// <param name="VisiblePlayers">Şu an görünen oyuncu adları.</param>
public sealed record UnionContext(
    bool InParty,
    bool AmPartyLeader,
    int Tickets,
    IReadOnlyCollection<string> VisiblePlayers,
    IReadOnlyCollection<string> PartyMembers);
