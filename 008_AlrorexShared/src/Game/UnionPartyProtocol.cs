using System;
using System.Collections.Generic;
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Game;

/// <summary>Birlik partisi paketlerinin doğrulama kaydı ve kapı gerekçesi.</summary>
public static class UnionPartyProtocol
{
    /// <summary>
    /// Every ClosedReason repeats this text after the operation name, so rewording it changes the
    /// message of every closed union operation at once.
    /// </summary>
    public const string Why =
        "ALROREX'da birlik partisi paketlerinin biçimi bilinmiyor (OasisBot/RSBot'ta ve SilkroadDoc paket listesinde yok; " +
        "26 eski ALROREX oyun kaydında örnek yok). Deneme paketi gönderilmez.";

    /// <summary>Bayt doğrulanmış birlik partisi işlemleri; şu an hiçbiri yok.</summary>
    public static IReadOnlySet<UnionPartyOp> Verified { get; } = new HashSet<UnionPartyOp>();

    /// <summary>
    /// Verified is an empty set, so this returns false for every operation: ClosedReason never
    /// returns null and AnyRequestVerified stays false. Adding an operation to the set is the
    /// single switch that opens its gate. ReadGroups, InviteReceived and InviteResult do not count
    /// toward AnyRequestVerified.
    /// </summary>
    public static bool IsVerified(UnionPartyOp op) => Verified.Contains(op);

    /// <summary>Doğrulanmamış işlemin kapalı olma gerekçesi; doğrulanmışta null.</summary>
    public static string? ClosedReason(UnionPartyOp op) =>
        IsVerified(op) ? null : $"{OpText(op)}: kapalı — {Why}";

    /// <summary>Bayt doğrulanmış herhangi bir birlik istek işlemi var mı (buton etkin mi)?</summary>
    public static bool AnyRequestVerified =>
        IsVerified(UnionPartyOp.Accept) || IsVerified(UnionPartyOp.Refuse) || IsVerified(UnionPartyOp.Invite) ||
        IsVerified(UnionPartyOp.SetType) || IsVerified(UnionPartyOp.Disperse) || IsVerified(UnionPartyOp.Leave);

    /// <summary>
    /// Values without a case fall back to the enum member name, so a newly added UnionPartyOp still
    /// gets a label, just untranslated.
    /// </summary>
    public static string OpText(UnionPartyOp op) => op switch
    {
        UnionPartyOp.ReadGroups => "Birlik grupları ve üyeleri",
        UnionPartyOp.InviteReceived => "Gelen birlik daveti",
        UnionPartyOp.Accept => "Birlik davetini kabul",
        UnionPartyOp.Refuse => "Birlik davetini ret",
        UnionPartyOp.Invite => "Birlik partisine davet",
        UnionPartyOp.InviteResult => "Davet sonucu",
        UnionPartyOp.SetType => "Birlik türü",
        UnionPartyOp.Disperse => "Birliği dağıt",
        UnionPartyOp.Leave => "Birlikten ayrıl",
        _ => op.ToString(),
    };
}
