using Alrorex.Engine.Game;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Bir avlama denemesinin tüm zarfı. Her alan bağlıdır; herhangi birinin eksiği varsayıma dönüşmez.
/// </summary>
internal sealed class LureAttempt {
    /// <summary>
    /// The required fields are fixed when the target is selected. The settable ones below are
    /// filled in as the request and the server reply progress.
    /// </summary>
    public required uint TargetUid { get; init; }
    public required uint RefId { get; init; }
    public required string Name { get; init; }
    public required DateTime SelectedUtc { get; init; }
    public required double CenterDistanceAtSelect { get; init; }
    public required double MyDistanceAtSelect { get; init; }
    public required string Why { get; init; }
    /// <summary>Avı seçen kararın kayıt kimliği; istek ilerleyince aynı satır yazılır.</summary>
    public ActionCorrelation? SelectCorrelation { get; set; }
    /// <summary>
    /// Keeps this placeholder until a request is actually sent.
    /// </summary>
    public string Request { get; set; } = "gönderilmedi";
    public ActionCorrelation? Correlation { get; set; }
    public int Requests { get; set; }
    public uint? SkillId { get; set; }
    public bool ServerStarted { get; set; }
    public string ServerResult { get; set; } = "";
    public int? ErrorCode { get; set; }
    public LureMovement Movement { get; set; }
    public string MovementDetail { get; set; } = "";
    public LureOutcome Outcome { get; set; }
    public string OutcomeReason { get; set; } = "";
}

/// <summary> Uyum içi tüketici: kaynak bilgisi olan çağrı onsuz olarak iletilir. </summary>
internal static class LureDecisionLogCompat {
    /// <summary>
    /// The origin argument is accepted but never forwarded; the underlying call always gets null.
    /// </summary>
    public static long OnDecision(this AttackLog log, DateTime utc, uint? targetId, string targetName, string decision, string result, string rule, string note, string origin) => log.OnDecision(utc, targetId, targetName, decision, result, rule, note, null);
}
