using System;
using System.Globalization;
namespace Alrorex.Shared.Game;
/// <summary>
/// A single combat-log entry, ready for display on the Combat activity tab.
/// Raw wire values stay available, and the detail rows shown for an attack are
/// already composed: direction, damage, death and techniques.
/// </summary>
public sealed record AttackLogView(long Id, DateTime Utc, AttackLogKind Kind)
{
    /// <summary>
    /// Mine only changes the text for kinds other than the four named ones, which read as a death.
    /// </summary>
    public bool Mine { get; init; }
    public string Actor { get; init; } = string.Empty;
    public uint? TargetId { get; init; }
    public string Target { get; init; } = string.Empty;
    public uint? SkillId { get; init; }
    public string Skill { get; init; } = string.Empty;
    public string SkillIcon { get; init; } = string.Empty;
    public string Request { get; init; } = string.Empty;
    public string Server { get; init; } = string.Empty;
    public ActionCorrelation Correlation { get; init; } = ActionCorrelation.Unmatched;
    public int? ErrorCode { get; init; }
    public string Reason { get; init; } = string.Empty;
    public long? Damage { get; init; }
    public int Hits { get; init; }
    public bool Critical { get; init; }
    public bool Blocked { get; init; }
    public bool Killed { get; init; }
    public string Note { get; init; } = string.Empty;
    public string Origin { get; init; } = string.Empty;
    public long? ActionRecordId { get; init; }
    public uint? ServerActionId { get; init; }

    public DateTime Local => Utc.ToLocalTime();

    /// <summary>Direction label, without a trailing action verb.</summary>
    public string KindText => Kind switch
    {
        AttackLogKind.MyAction    => "Benim",
        AttackLogKind.Received    => "Bana",
        AttackLogKind.OtherPlayer => "Başka oyuncu",
        AttackLogKind.Decision    => "Karar",
        _                         => Mine ? "Ölüm (benim)" : "Ölüm"
    };

    /// <summary>
    /// Damage value, with its critical/block qualifiers. Never invented: a dash when
    /// no damage is known and the hit was not blocked.
    /// </summary>
    public string DamageText
    {
        get
        {
            // With no amount known, a blocked hit reads "blok" and anything else a dash; no number
            // is shown without a Damage value.
            if (Damage is not { } d)
                return Blocked ? "blok" : "—";
            // Turkish grouping with no decimals: 1234567 reads "1.234.567". The critical qualifier
            // comes before the block qualifier.
            return d.ToString("N0", CultureInfo.GetCultureInfo("tr-TR"))
                 + (Critical ? " (kritik)" : string.Empty)
                 + (Blocked  ? " (blok)"   : string.Empty);
        }
    }

    /// <summary>Target-death note. Empty when the target did not die.</summary>
    public string DeathText => Killed ? "öldü" : string.Empty;

    /// <summary>
    /// Technique line: the correlation, the raw result code, the server action id,
    /// the action record id, the hit count and the note.
    /// </summary>
    public string TechText
    {
        get
        {
            // Correlation is always present; every other part is null when absent, including zero
            // or negative hits and an empty note. Hex shows a negative code as its 32-bit pattern:
            // -1 reads "ham kod 0xFFFFFFFF".
            var parts = new string[]
            {
                ActionTraceText.Correlation(Correlation),
                ErrorCode is { } code                ? $"ham kod 0x{code:X}"  : null,
                ServerActionId is { } sa             ? $"sunucu eylem #{sa}"  : null,
                ActionRecordId is { } rec            ? $"eylem kaydı #{rec}"  : null,
                Hits > 0                              ? $"{Hits} isabet"        : null,
                Note.Length > 0                       ? Note                    : null,
            };
            return ActionTraceText.Join(parts);
        }
    }
}
