using System.Collections.Generic;

namespace Alrorex.Shared.Game;

/// <summary>Authoritative state of one two-player trade.</summary>
public sealed record TradeView(
    TradeState                  State,
    uint                        PartnerUid,
    string                      PartnerName,
    System.DateTime             StartedUtc,
    long                        Revision)
{
    /// <summary>
    /// Both item lists default to empty arrays, so readers can enumerate them without null checks
    /// on records built without items.
    /// </summary>
    public IReadOnlyList<TradeItemView> MyItems    { get; init; } = System.Array.Empty<TradeItemView>();
    public IReadOnlyList<TradeItemView> TheirItems { get; init; } = System.Array.Empty<TradeItemView>();

    /// <summary>
    /// Zero is also the record default, so check MyGoldKnown and TheirGoldKnown before reading
    /// either gold value as an actual offer.
    /// </summary>
    public ulong MyGold    { get; init; }
    public ulong TheirGold { get; init; }

    /// <summary>
    /// Lock and approval flags default to false. TheirLocked being false is not proof of an
    /// unlocked partner unless TheirLockKnown is true.
    /// </summary>
    public bool MyLocked      { get; init; }
    public bool TheirLocked   { get; init; }
    /// <summary>
    /// Approval is tracked separately per side, so a trade can be approved by one peer while the
    /// other flag is still false.
    /// </summary>
    public bool MyApproved    { get; init; }
    public bool TheirApproved { get; init; }

    /// <summary>Human string for the last thing the server said
    /// happened ("your trade offer is now locked in").</summary>
    public string LastEvent    { get; init; } = string.Empty;

    /// <summary>UTC time the local runtime observed the trade leave
    /// the active or pending state. Null while the trade is active.</summary>
    public System.DateTime? EndedUtc { get; init; }

    /// <summary>True only when this peer's last native gold command has
    /// been acknowledged by a later native trade read. Until then
    /// <see cref="MyGold"/> is an unknown baseline, not an offered value.</summary>
    public bool MyGoldKnown { get; init; }

    /// <summary>True only when the observed partner's native window has
    /// shown a gold-offer value (including an explicit zero), not merely
    /// the zero default of the record.</summary>
    public bool TheirGoldKnown { get; init; }

    /// <summary>True only when a native partner slot itself carries a lock
    /// flag. Partner item-list hashes can remain unchanged across a lock.</summary>
    public bool TheirLockKnown { get; init; }

    /// <summary>Concrete acquisition failure for this peer's full current
    /// item bag, or empty when all shown items have stable slot/key identity.</summary>
    public string MyOfferProblem { get; init; }

    /// <summary>Concrete acquisition failure for the observed partner's
    /// full current item bag, or empty when stable.</summary>
    public string TheirOfferProblem { get; init; }

    /// <summary>All bounded lifecycle events retained for operator display.</summary>
    public IReadOnlyList<string> Events { get; init; } = System.Array.Empty<string>();

    /// <summary>Advisory reason a trade cannot yet be claimed authoritative.</summary>
    public string Evidence { get; init; } = string.Empty;
}
