/*
 * Immutable display records for party matching listings, pages, join requests and member
 * departures, turning raw byte and uint codes into text through PartySettings and PartyTexts
 * lookups and UTC times into local time.
 */
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Game;

public sealed record PartyMatchingEntryView(
    uint Id,
    uint LeaderUniqueId,
    string Leader,
    byte Race,
    byte Members,
    byte PartyType,
    byte Purpose,
    byte MinLevel,
    byte MaxLevel,
    string Title)
{
    public int MaxMembers => PartySettings.MaxMembers(PartyType);

    /// <summary>
    /// Race code 0 gives "CH" and 1 gives "EU"; any other code, for example 7, gives "?7".
    /// </summary>
    public string RaceText => Race switch
    {
        0 => "CH",
        1 => "EU",
        _ => $"?{Race}"
    };

    public string PurposeText => PartyTexts.Purpose(Purpose);

    /// <summary>
    /// Pairs Members with the capacity that PartySettings derives from PartyType.
    /// </summary>
    public string MembersText => $"{Members}/{MaxMembers}";

    public string LevelText => $"{MinLevel}~{MaxLevel}";

    public string TypeText => PartyTexts.Type(PartyType);

    public string TypeName => PartyTexts.TypeName(PartyType);
}

/// <summary>
/// Page is zero-based, so Page 0 with PageCount 3 yields "1/3".
/// </summary>
public sealed record PartyMatchingPageView(
    DateTime Utc,
    byte Page,
    byte PageCount,
    IReadOnlyList<PartyMatchingEntryView> Entries)
{
    /// <summary>"1/3" biçiminde; sayfa yoksa "0/0".</summary>
    public string PageText => PageCount == 0 ? "0/0" : $"{Page + 1}/{PageCount}";
}

public sealed record PartyMatchingRequestView(
    DateTime Utc,
    uint RequestId,
    uint RequestType)
{
    public DateTime Local => Utc.ToLocalTime();
}

public sealed record PartyDepartureView(
    DateTime Utc,
    uint MemberId,
    string Name,
    byte? Reason)
{
    public DateTime Local => Utc.ToLocalTime();

    /// <summary>
    /// Only reason code 4 reads as kicked; a missing code or any other code reads as leaving, with
    /// the unrecognised code shown.
    /// </summary>
    public string ReasonText => Reason switch
    {
        null => "ayrıldı (neden kodu yok)",
        4 => "atıldı",
        _ => $"ayrıldı (kod {Reason}; anlamı doğrulanmadı)"
    };
}
