namespace Alrorex.Shared.Game;

/// <summary>One party member.</summary>
public sealed record PartyMemberView(
    uint MemberId,
    string Name,
    string Guild,
    byte Level,
    byte? HpPercent,
    byte? MpPercent,
    ushort Region,
    float X,
    float Y);
