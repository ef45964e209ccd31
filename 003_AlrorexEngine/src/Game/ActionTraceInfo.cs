using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Bir eylemin protokol izi: hangi istek gitti, hangi yanıt onu karşıladı, yanıt isteğe ne kadar kesin bağlandı.
/// Eylem kaydına (<see cref="ActionView"/>) ve arayüze damgalanır.
/// </summary>
public sealed record ActionTraceInfo
{
    public ushort? RequestOpcode { get; init; }
    public ushort? ResponseOpcode { get; init; }
    public ActionCorrelation Correlation { get; init; } = ActionCorrelation.Unmatched;
    /// <summary>Sunucunun ham hata kodu (yalnız ret yanıtlarında).</summary>
    public int? ErrorCode { get; init; }
    public string CorrelationNote { get; init; } = string.Empty;
    /// <summary>Saldırı/beceri isteğinin ayrıntısı; saldırı kaydına bu eylem satırıyla birlikte geçer.</summary>
    public AttackRequestInfo? Attack { get; init; }
    /// <summary>İstek defterindeki kimlik; 0 = deftere girmedi.</summary>
    public long LedgerId { get; init; }
}

/// <summary>Saldırı ya da beceri isteği: beceri (null = düz saldırı), hedef, sunucunun verdiği eylem kimliği ve sonuç nedeni.</summary>
public sealed record AttackRequestInfo(uint? SkillId, uint? TargetId, uint? ServerActionId, string Reason);
