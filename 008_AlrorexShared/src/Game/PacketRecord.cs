/*
 * Immutable record of one captured packet, or of a free-text note when Note is set, whose derived
 * properties ToLine joins into a single readable log line.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Alrorex.Shared.Game;

/// <remarks>
/// A parsed log line; equality covers every field.
/// </remarks>
public sealed record PacketRecord(
    long Seq,
    DateTime Utc,
    bool FromServer,
    ushort Opcode,
    bool Encrypted,
    bool Massive,
    int Length,
    string Hex,
    bool Redacted = false,
    bool Truncated = false,
    string? Note = null)
{
    /// <summary>
    /// A non-null Note makes this a marker line: Direction, OpcodeText, Name and ToLine then ignore
    /// the packet fields.
    /// </summary>
    public bool IsNote => Note != null;

    public string Direction => IsNote ? "NOT" : FromServer ? "S→C" : "C→S";

    public string OpcodeText => IsNote ? "-" : $"0x{Opcode:X4}";

    public string Name => IsNote ? Note! : PacketNames.Describe(Opcode, FromServer);

    public string ToLine()
    {
        var ts = Utc.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        if (IsNote) return $"{ts} --- {Note}";
        var extra = (Encrypted ? " şifreli" : "") + (Massive ? " massive" : "");
        var body = Redacted
            ? "[içerik gizlendi: giriş/kimlik paketi]"
            : PacketHex.Spaced(Hex ?? "")
                + (Truncated ? " …(kısaltıldı)" : "");
        // Length, not the Hex text, decides '(veri yok)': zero length prints it even for a
        // redacted record.
        return $"{ts} {Direction} {OpcodeText} [{Length}]{extra} {Name}: "
             + $"{(Length == 0 ? "(veri yok)" : body)}";
    }
}
