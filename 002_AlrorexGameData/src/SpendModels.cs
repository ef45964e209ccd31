/*
 * Models the decision to spend points on learning a skill or raising a mastery level, and renders
 * it as Turkish display text. A SpendDecision holds a list of SpendCondition results plus an
 * OperationSupport record. Its Verdict is derived from the decisive conditions and drives every
 * text property as well as CanSend. OperationSupport.For picks the support record for an
 * operation, and a request can be sent only when the verdict is Met and that record is marked
 * supported. PrerequisiteCheck is a separate row describing one required group level.
 */
namespace Alrorex.GameData;

/// <summary>
/// Decisive conditions decide the verdict. A non-decisive condition only appears as a caveat, and
/// only while it is not Met.
/// </summary>
public sealed record SpendCondition(
    string Label,
    ConditionState State,
    string Detail,
    string Short,
    bool Decisive = true)
{
    /// <summary>
    /// Any state other than Met or NotMet, including Unknown, is shown as a question mark.
    /// </summary>
    public string Marker => State switch
    {
        ConditionState.Met => "✔",
        ConditionState.NotMet => "✖",
        _ => "?",
    };

    public string Text => $"{Marker} {Label}: {Detail}";
}

public sealed record OperationSupport(
    SpendOperation Operation,
    bool Supported,
    string Short,
    string Reason)
{
    /// <summary>
    /// Because this property is expression-bodied, RequestVerified is read and a new record is
    /// built on every access. MasteryLevelUp, by contrast, is created once and reused.
    /// </summary>
    public static OperationSupport SkillLearn => SkillLearnFormat.RequestVerified
        ? new OperationSupport(
            SpendOperation.SkillLearn,
            Supported: true,
            Short: "öğrenme destekli",
            Reason: "Beceri öğrenme isteği (0x70A1) doğrulandı.")
        : new OperationSupport(
            SpendOperation.SkillLearn,
            Supported: false,
            Short: "öğrenme desteklenmiyor",
            Reason: "Beceri öğrenme isteği (0x70A1) doğrulanmadı: OasisBot kaynağında "
                + "istek kurucusu yok (yalnız 0xB0A1 yanıt işleyicisi var); oyun kayıtlarında "
                + "(reports\\oyun-kayitlari) ve phBot köprü kayıtlarında (phbot-paket) 0x70A1/0xB0A1 "
                + "örneği yok. Tahmini paket gönderilmez; hiçbir SP harcanmadı. Gereken kabul "
                + "örneği: docs\\referans\\BECERI-OGRENME-KABUL.md.");

    public static OperationSupport MasteryLevelUp { get; } = new(
        SpendOperation.MasteryLevelUp,
        Supported: true,
        Short: "+1 destekli",
        Reason: "Uzmanlık +1 uygulamada destekli: 0x70A2 [kimlik][1] → 0xB0A2 (OasisBot "
            + "LearnMasteryHandler); onay kutusuyla, bir seferde bir istek.");

    /// <summary>
    /// Every operation except MasteryLevelUp falls back to the SkillLearn record.
    /// </summary>
    public static OperationSupport For(SpendOperation op) => op switch
    {
        SpendOperation.MasteryLevelUp => MasteryLevelUp,
        _ => SkillLearn,
    };
}

public sealed record SpendDecision(
    SpendOperation Operation,
    IReadOnlyList<SpendCondition> Conditions,
    OperationSupport Support,
    bool Done = false)
{
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Checked in order: Done wins, then any decisive NotMet, then any decisive Unknown. An empty
    /// condition list yields Met. Example: one decisive NotMet plus one decisive Unknown gives
    /// NotMet, because failures are checked before missing data.
    /// </summary>
    public PrereqVerdict Verdict => Done
        ? PrereqVerdict.Done
        : Failing.Any() ? PrereqVerdict.NotMet
        : Missing.Any() ? PrereqVerdict.Unknown
        : PrereqVerdict.Met;

    public IEnumerable<SpendCondition> Failing => Conditions.Where(c => c.Decisive && c.State == ConditionState.NotMet);

    public IEnumerable<SpendCondition> Missing => Conditions.Where(c => c.Decisive && c.State == ConditionState.Unknown);

    /// <summary>
    /// Only the Met branches of the text properties surface caveats, so under NotMet or Unknown
    /// they are dropped from the output.
    /// </summary>
    public IEnumerable<SpendCondition> Caveats => Conditions.Where(c => !c.Decisive && c.State != ConditionState.Met);

    /// <summary>
    /// An unsupported operation stays blocked even when every prerequisite is met.
    /// </summary>
    public bool CanSend => Verdict == PrereqVerdict.Met && Support.Supported;

    public string PrereqText => Verdict switch
    {
        PrereqVerdict.Done => "tamam",
        PrereqVerdict.Met => Caveats.Any()
            ? "önkoşul uygun · " + string.Join(" · ", Caveats.Select(c => c.Short))
            : "önkoşul uygun",
        PrereqVerdict.NotMet => "eksik: " + string.Join(" · ", Failing.Select(c => c.Short)),
        _ => string.Join(" · ", Missing.Select(c => c.Short)),
    };

    public string PrereqLine => Verdict switch
    {
        PrereqVerdict.Done => "yapılacak işlem yok (en üst seviye)",
        PrereqVerdict.Met => Caveats.Any()
            ? $"bilinen önkoşullar uygun; {string.Join("; ", Caveats.Select(c => c.Label.ToLower(Tr) + " bilinmiyor"))}"
            : "bilinen önkoşullar uygun",
        PrereqVerdict.NotMet => "eksik — " + string.Join(" ", Failing.Select(c => $"{c.Label}: {c.Detail}")),
        _ => "bilinmiyor — " + string.Join(" ", Missing.Select(c => $"{c.Label}: {c.Detail}")),
    };

    public string SupportLine => !Support.Supported
        ? "öğrenme komutu desteklenmiyor — 0x70A1 istek biçimi doğrulanmadı (gerçek örnek yok)"
        : Operation == SpendOperation.MasteryLevelUp
            ? "Uzmanlık +1 destekli (0x70A2 → 0xB0A2)"
            : "öğrenme destekli";

    public string Headline
    {
        get
        {
            if (Verdict == PrereqVerdict.Done)
                return "İşlem yok: en üst seviye öğrenilmiş.";
            var prereq = Verdict switch
            {
                PrereqVerdict.Met => Caveats.Any()
                    ? $"Bilinen önkoşullar uygun; {string.Join("; ", Caveats.Select(c => c.Label.ToLower(Tr) + " bilinmiyor"))}"
                    : "Bilinen önkoşullar uygun",
                PrereqVerdict.NotMet => $"Önkoşul eksik: {string.Join(" · ", Failing.Select(c => c.Short))}",
                _ => $"Önkoşul belirsiz: {string.Join(" · ", Missing.Select(c => c.Short))}",
            };

            var name = Operation == SpendOperation.MasteryLevelUp ? "Uzmanlık +1" : "öğrenme";
            // The wording with "da" is used when the command is unsupported and the prerequisites
            // also fail.
            var command = Support.Supported
                ? Verdict == PrereqVerdict.Met
                    ? $"{name} komutu destekli."
                    : $"{name} komutu destekli ama koşul tutmadığı için gönderilmez."
                : Verdict == PrereqVerdict.Met
                    ? $"{name} komutu henüz desteklenmiyor."
                    : $"{name} komutu da henüz desteklenmiyor.";
            return $"{prereq} — {command}";
        }
    }

    public string? BlockReason
        => CanSend ? null
        : Support.Supported
            ? Verdict switch
            {
                PrereqVerdict.NotMet => string.Join(" ", Failing.Select(c => $"{c.Label}: {c.Detail}")),
                PrereqVerdict.Done => "en üst seviye öğrenilmiş",
                _ => string.Join(" ", Missing.Select(c => $"{c.Label}: {c.Detail}")),
            }
            : SupportLine + " · önkoşul durumu: " + PrereqText;
}

public sealed record PrerequisiteCheck(int GroupId, string Name, byte Required, byte Current, bool Met)
{
    /// <summary>
    /// Uses the stored Met flag. Required and Current are only displayed and are never compared
    /// here.
    /// </summary>
    public string Text => $"{(Met ? "✔" : "✖")} {Name} sv{Required} (şu an {Current})";
}
