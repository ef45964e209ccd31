using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// One buff on a unit and its timing.
/// </summary>
public sealed class BuffData
{
    public uint SkillId;
    public uint Token;
    public RefSkill? Ref;
    /// <summary>
    /// When the client first saw the buff — not necessarily when it was cast.
    /// </summary>
    public DateTime FirstSeenUtc = DateTime.UtcNow;

    /// <summary>
    /// Alias of FirstSeenUtc, so setting either one changes both.
    /// </summary>
    public DateTime StartedUtc { get => FirstSeenUtc; set => FirstSeenUtc = value; }

    /// <summary>
    /// Whether <see cref="FirstSeenUtc"/> is the buff's actual start time.
    /// </summary>
    public bool StartKnown;

    public BuffView ToView()
    {
        BuffDuration d = Duration;
        // Without a reference skill the name falls back to the skill id in invariant culture. An
        // unknown duration is passed as null.
        return new BuffView(SkillId, Token, Ref?.Name ?? SkillId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            FirstSeenUtc, d.Known ? d.Ms : null)
                   { StartKnown = StartKnown, DurationWrapped = d.Wrapped, DurationRaw = d.Raw, DurationKind = d.Kind };
    }

    /// <summary>Takes over the first-seen time and its certainty from a recorded sighting.</summary>
    internal void Apply(BuffSighting s)
    {
        FirstSeenUtc = s.FirstSeenUtc;
        StartKnown = s.StartKnown;
    }

    /// <summary>The buff sighting ledger of a world, created on first use.</summary>
    internal static BuffSightings LedgerOf(GameWorld world) =>
        Ledgers.GetOrCreateValue(world);

    /// <summary>
    /// Keyed weakly by world: a ledger lives exactly as long as its world and needs no explicit
    /// removal.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameWorld, BuffSightings> Ledgers = new();

    /// <summary>Duration derived from the reference skill's raw buff duration.</summary>
    public BuffDuration Duration => BuffDuration.FromRaw(Ref?.BuffDurationRaw);
}
