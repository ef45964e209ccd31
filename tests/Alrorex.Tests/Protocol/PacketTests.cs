using Alrorex.Protocol;
using Xunit;

namespace Alrorex.Tests.Protocol;

public class PacketTests
{
    [Fact]
    public void Reading_past_the_end_throws_with_the_opcode_and_keeps_the_position()
    {
        var packet = new Packet(0x1234).WriteUShort(5).WriteByte(1).Lock();
        Assert.Equal(5, packet.ReadUShort());
        var ex = Assert.Throws<PacketReadException>(() => packet.ReadUInt());
        Assert.Equal(0x1234, ex.Opcode);
        Assert.Equal(1, packet.ReadByte());
        packet.Seek(0);
        // The string prefix (5) asks for more bytes than follow it.
        Assert.Throws<PacketReadException>(() => packet.ReadString());
    }

    [Fact]
    public void Writing_after_lock_throws()
    {
        var packet = new Packet(0x1234).WriteByte(1).Lock();
        Assert.Throws<InvalidOperationException>(() => packet.WriteByte(2));
    }
}
