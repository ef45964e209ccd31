/*
 * Immutable invite record with a UTC receipt time; PartySetting is optional.
 */
namespace Alrorex.Engine.Game;

public sealed record PendingInvite(byte Type, uint PlayerUniqueId, byte? PartySetting, DateTime ReceivedUtc);
