/*
 * Holds one shard's identity and status byte, and derives from that byte the label and online flag
 * that ToEntry copies into a ServerEntry.
 */
using System.Net.Sockets;
using Alrorex.Protocol;
using Alrorex.Shared;

namespace Alrorex.Engine.Login;

public sealed record ShardInfo(ushort Id, string Name, byte Status, byte Extra)
{
    /// <summary>Shard açık mı? (status=4 bakımda, diğerleri açık)</summary>
    public bool IsOnline => Status != 4;

    /// <summary>
    /// Any status outside 0–4 gets a label with the raw number, e.g. status 7 yields "Bilinmeyen
    /// (7)".
    /// </summary>
    public string StatusText => Status switch
    {
        0 => "Dolu",
        1 => "Kalabalık",
        2 => "Normal",
        3 => "Rahat",
        4 => "Bakımda",
        _ => $"Bilinmeyen ({Status})",
    };

    public ServerEntry ToEntry() => new(Id, Name, Status, StatusText, IsOnline);
}
