/*
 * Immutable view records describing party activity: members, leader changes, invites we sent or
 * received, and our own matching post. Timestamps are kept in UTC and turned into local time only
 * when a display property is read. Status and purpose text is built on each read from the stored
 * codes, partly through PartyTexts helpers.
 */
using System;

namespace Alrorex.Shared.Game;

/// <summary>Partiye katılan bir oyuncunun satırı.</summary>
public sealed record PartyMemberInfoView(
    uint MemberId, string RegionName, bool PositionKnown, DateTime? JoinedUtc);

/// <summary>Parti lideri değişimi — alınan olay.</summary>
public sealed record PartyLeaderChangeView(
    DateTime Utc, uint OldLeaderId, string OldLeader, uint NewLeaderId, string NewLeader)
{
    /// <summary>
    /// Recomputed on every read; a Utc value whose Kind is Unspecified is treated as UTC by
    /// ToLocalTime, while one already Local is returned unchanged.
    /// </summary>
    public DateTime Local => Utc.ToLocalTime();
}

/// <summary>Bizim gönderdiğimiz parti daveti ve bilinen durumu.</summary>
public sealed record PartyOutgoingInviteView(
    uint PlayerUniqueId, string Player, byte PartyType, DateTime SentUtc,
    PartyOutgoingInviteState State, DateTime? DoneUtc, int? ErrorCode)
{
    /// <summary>Durumun okunur metni.</summary>
    public string StateText => State switch
    {
        PartyOutgoingInviteState.Pending => $"davet gönderildi {SentUtc.ToLocalTime():HH:mm:ss} · yanıt bekleniyor",
        PartyOutgoingInviteState.Joined => "daveti kabul etti (sunucu)",
        PartyOutgoingInviteState.AcceptedNoData => "sunucu kabul etti; parti verisi gelmedi",
        PartyOutgoingInviteState.Refused => $"davet reddedildi{PartyTexts.InviteCode(ErrorCode)}",
        _ => "yanıt yok (davet düştü)"
    };
}

/// <summary>Aldığımız davet.</summary>
public sealed record PartyInviteView(
    DateTime Utc, byte Type, uint PlayerUniqueId, string Player, byte? Setting)
{
    /// <summary>Tip 2 veya 3 ise parti davetidir.</summary>
    public bool IsParty => Type is 2 or 3;
    /// <summary>
    /// Same local conversion as the leader-change view, so both events show times in one zone.
    /// </summary>
    public DateTime Local => Utc.ToLocalTime();
}

/// <summary>Kendi parti ilanımız.</summary>
public sealed record PartyMatchingOwnView(
    uint Id, DateTime PostedUtc, byte PartyType, byte Purpose,
    byte MinLevel, byte MaxLevel, string Title)
{
    /// <summary>
    /// Not stored: the Purpose byte is mapped through PartyTexts on each access.
    /// </summary>
    public string PurposeText => PartyTexts.Purpose(Purpose);
}
