/*
 * Holds one traced game action (timing, outcome, before/after state and optional protocol
 * correlation) and turns it into display text through the static helpers. TechText gathers the
 * opcodes in hex, the raw error code, notes, the command and session numbers and the record id,
 * and Join drops any missing piece.
 */
namespace Alrorex.Shared.Game;

public sealed record ActionView(
    long Id,
    DateTime Utc,
    string Kind,
    string Detail,
    string Result,
    bool Success,
    int? ResponseMs,
    string? Before,
    string? After)
{
    public string Origin { get; init; } = "kaynak belirtilmedi";
    public Guid? CommandId { get; init; }
    public int? SessionNumber { get; init; }
    public ushort? RequestOpcode { get; init; }
    public ushort? ResponseOpcode { get; init; }
    /// <summary>
    /// Defaults to Unmatched when not set, so CorrelationText falls to the unmatched wording.
    /// </summary>
    public ActionCorrelation Correlation { get; init; } = ActionCorrelation.Unmatched;
    public int? ErrorCode { get; init; }
    public string CorrelationNote { get; init; } = string.Empty;
    public string LateNote { get; init; } = string.Empty;
    public DateTime Local => Utc.ToLocalTime();
    public string CorrelationText => ActionTraceText.Correlation(Correlation);
    /// <summary>
    /// Example: RequestOpcode 0x12 with no ResponseOpcode gives the request part with 0x0012 and no
    /// arrow. The command id is cut to its first eight characters, and the record id is always the
    /// last part.
    /// </summary>
    public string TechText => ActionTraceText.Join(
        RequestOpcode is { } q ? $"istek 0x{q:X4}" + (ResponseOpcode is { } r ? $" → yanıt 0x{r:X4}" : string.Empty) : null,
        ErrorCode is { } code ? $"ham kod 0x{code:X}" : null,
        CorrelationNote.Length > 0 ? CorrelationNote : null,
        LateNote.Length > 0 ? LateNote : null,
        CommandId is { } c ? $"komut {c.ToString()[..8]}" : null,
        SessionNumber is { } n ? $"oturum #{n}" : null,
        $"kayıt #{Id}");
}

public static class ActionTraceText
{
    /// <summary>
    /// Any value other than these four, Unmatched included, maps to the unmatched text.
    /// </summary>
    public static string Correlation(ActionCorrelation correlation) => correlation switch
    {
        ActionCorrelation.Accepted => "sunucu kabul etti",
        ActionCorrelation.Rejected => "sunucu reddetti",
        ActionCorrelation.NoResponse => "yanıt alınamadı",
        ActionCorrelation.NotSent => "gönderilmedi",
        _ => "ilişkilendirilemedi",
    };

    /// <summary>
    /// A null or unlisted correlation falls back to plain success or failure. For Accepted and
    /// Unmatched, success picks between two wordings.
    /// </summary>
    public static string Outcome(bool success, ActionCorrelation? correlation) => correlation switch
    {
        ActionCorrelation.NotSent => "gönderilmedi",
        ActionCorrelation.Rejected => "sunucu reddetti",
        ActionCorrelation.NoResponse => "yanıt alınamadı",
        ActionCorrelation.Accepted => success ? "başarılı (sunucu kabul etti)" : "sunucu kabul etti; sonuç süresinde gelmedi",
        ActionCorrelation.Unmatched => success ? "gönderildi; sonuç ilişkilendirilemedi" : "başarısız; yanıt ilişkilendirilemedi",
        _ => success ? "başarılı" : "başarısız",
    };

    /// <summary>
    /// Skips null and empty parts, so no doubled separators appear.
    /// </summary>
    public static string Join(params string?[] parts)
        => string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));
}
