using System.Collections.Generic;

namespace Alrorex.GameData;

/// <summary>
/// Parsed <c>RefTeleportLink</c> row, one per directed link.
/// </summary>
public sealed record TeleportLinkRow(
    uint Owner,
    uint Target,
    long Fee,
    int RestrictBindMethod,
    int CheckResult,
    IReadOnlyList<TeleportRestriction> Restrictions,
    int? Extra21,
    int? Extra22);
