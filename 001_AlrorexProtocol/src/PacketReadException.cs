/*
 * Reports a read past the end of a locked packet, keeping the opcode as a property and putting
 * position, count and length in the message.
 */
namespace Alrorex.Protocol;

/// <summary>Paket sonunun ötesine okuma denendiğinde fırlatılır.</summary>
public sealed partial class PacketReadException : Exception
{
    public ushort Opcode { get; }

    public PacketReadException(ushort opcode, int position, int count, int length)
        : base($"0x{opcode:X4} paketi okunamadı: {position}. bayttan {count} bayt istendi, paket {length} bayt.")
        => Opcode = opcode;
}
