namespace Alrorex.Shared.Game;

public sealed record ChatView(
    DateTime Utc,
    byte TypeCode,
    string? Type,
    string? Sender,
    string Message,
    bool Outgoing = false)
{
    /// <summary>
    /// ToLocalTime treats an Unspecified value as UTC and leaves a Local one unchanged.
    /// </summary>
    public DateTime Local => Utc.ToLocalTime();
}
