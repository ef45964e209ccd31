using System;

namespace Alrorex.GameData;

/// <summary>
/// One <c>(type, data1, data2)</c> triple from a <c>RefTeleportLink</c> row.
/// Consumers look at <see cref="Type"/> and interpret
/// <see cref="Data1"/> / <see cref="Data2"/> accordingly.
/// </summary>
public readonly record struct TeleportRestriction(int Type, int Data1, int Data2);
