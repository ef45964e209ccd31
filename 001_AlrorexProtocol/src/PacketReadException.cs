namespace Alrorex.Protocol;

/// <summary>Paket sonunun ötesine okuma denendiğinde fırlatılır.</summary>
public sealed partial class PacketReadException : Exception
{
    /// <summary>
    /// Opcode of the packet whose read went past its end.
    /// </summary>
    public ushort Opcode { get; }
}
