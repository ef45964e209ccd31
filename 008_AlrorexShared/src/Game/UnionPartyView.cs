using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Game;

/// <summary>
/// The client's union-party state: its membership, where the answer came from, the
/// groups with their members and any invites that got no answer.
/// </summary>
public sealed record UnionPartyView
{
    /// <summary>The membership state of this client in the union party.</summary>
    public UnionMembershipState Membership { get; init; } = UnionMembershipState.Unknown;

    /// <summary>Where this answer came from; empty when unknown.</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// The union-party groups, in display order. Empty when not in a union party.
    /// </summary>
    public IReadOnlyList<UnionPartyGroupView> Groups { get; init; } = Array.Empty<UnionPartyGroupView>();

    /// <summary>
    /// <c>0x3080</c> invites this client sent that got no answer.
    /// </summary>
    public IReadOnlyList<UnknownInviteView> UnknownInvites { get; init; } = Array.Empty<UnknownInviteView>();
}

/// <summary>
/// One union-party group: its number and the members in that group.
/// </summary>
/// <param name="Number">Group number.</param>
/// <param name="Members">Members in group order.</param>
public sealed record UnionPartyGroupView(int Number, IReadOnlyList<string> Members);

/// <summary>
/// One <c>0x3080</c> invite that was sent but got no answer.
/// </summary>
/// <param name="Utc">When the request fired, in UTC.</param>
/// <param name="Type">Request-type byte.</param>
/// <param name="PlayerUid">Target player's UID.</param>
/// <param name="PlayerName">Target player's in-game name.</param>
/// <param name="RawHex">Exact request bytes as hex pairs.</param>
/// <param name="Label">Known meaning of the request, or empty.</param>
public sealed record UnknownInviteView(System.DateTime Utc, byte Type, uint PlayerUid,
    string PlayerName, string RawHex, string Label)
{
    /// <summary>Local wall-clock of the request.</summary>
    [JsonIgnore]
    public System.DateTime Local => Utc.ToLocalTime();

    /// <summary>Display string for the feed.</summary>
    [JsonIgnore]
    public string Text => $"{Local:HH:mm:ss} 0x3080 tür {Type}{(Label.Length > 0 ? " (" + Label + ")" : string.Empty)}: {PlayerName} — yanıt verilmedi";
}
