using System;
using System.Collections.Generic;
using Alrorex.Shared.Game;

namespace Alrorex.Shared.Ipc;

/// <summary>
/// A batch of decoded <see cref="PacketRecord"/>s captured by one tap.
/// </summary>
/// <param name="ProfileId">The client profile the captured packets belong to.</param>
/// <param name="TapId">The id of the tap that produced the batch.</param>
/// <param name="Packets">Decoded, direction-tagged packets.</param>
/// <param name="Backlog">True when the records were buffered before the current reader attached.</param>
public sealed record PacketBatchMessage(
    Guid ProfileId,
    Guid TapId,
    IReadOnlyList<PacketRecord> Packets,
    bool Backlog
) : IpcMessage;
