namespace Alrorex.Shared.Game;

/// <summary>
/// The session-start resync verdict and the remaining-time derivation for one bag entry.
/// </summary>
public static class BuffTiming
{
    /// <summary>Tells whether the session's first snapshots have settled.</summary>
    /// <remarks>Entering the world is followed by a burst of buff snapshots a short time apart. Ten seconds
    /// is well past that burst and short next to any buff worth timing.</remarks>
    public static bool IsStartEvent(DateTime? worldLoadedUtc, bool teleporting, DateTime nowUtc) =>
        !teleporting && worldLoadedUtc is { } loaded && nowUtc - loaded >= ResyncWindow;

    /// <summary>
    /// Derives what the timer needs from a bag snapshot. The end is always taken from the first sighting
    /// plus the length, never from the live clock, and a start counts as known only when the sightings
    /// memory says it was observed.
    /// </summary>
    public static BuffClock Evaluate(DateTime firstSeenUtc, bool startKnown, BuffDuration duration, DateTime nowUtc)
    {
        if (!duration.Known)
        {
            return new(BuffRemainingKind.Unknown, null, null);
        }

        // Relies on a known duration always carrying milliseconds.
        var length = TimeSpan.FromMilliseconds(duration.Ms!.Value);

        // The default DateTime marks a copy with no recorded first sighting.
        if (firstSeenUtc == default)
        {
            // No sighting has anchored this copy. A definite one has at most its full length left;
            // an indefinite one has nothing to show.
            return duration.Definite
                ? new(BuffRemainingKind.AtMost, length, null)
                : new(BuffRemainingKind.Unknown, null, null);
        }

        var elapsed = nowUtc - firstSeenUtc;
        // A first sighting later than now is treated as just started. This keeps the time left
        // from ever exceeding the length.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }
        var left = length - elapsed;
        // The end is fixed by the first sighting. With a 60 s length and 20 s elapsed, 40 s are
        // left and the end is first seen + 60 s, whatever the current time.
        var endsUtc = firstSeenUtc + length;

        if (!duration.Definite)
        {
            // An estimated length: time left is real, but the end may come later.
            return startKnown && left > TimeSpan.Zero
                ? new(BuffRemainingKind.AtLeast, left, endsUtc)
                : new(BuffRemainingKind.Unknown, null, null);
        }

        // Past the end, report zero and keep the end time, never a negative remainder.
        return left <= TimeSpan.Zero
            ? new(BuffRemainingKind.Overdue, TimeSpan.Zero, endsUtc)
            : new(startKnown ? BuffRemainingKind.Exact : BuffRemainingKind.AtMost, left, endsUtc);
    }

    /// <summary>How long after the world loaded the start of a new copy can be trusted.</summary>
    public static readonly TimeSpan ResyncWindow = TimeSpan.FromSeconds(10);
}

/// <summary>The per-observation result of <see cref="BuffSightings.Observe"/>.</summary>
/// <param name="SkillId">The skill confirmed at this token.</param>
/// <param name="FirstSeenUtc">When that token was first witnessed (fresh if <see cref="IsNew"/>).</param>
/// <param name="StartKnown">The start was observed as it happened, not estimated after the fact.</param>
/// <param name="IsNew">A new token, or a different skill now occupies a known token.</param>
public readonly record struct BuffSighting(
    uint SkillId,
    DateTime FirstSeenUtc,
    bool StartKnown,
    bool IsNew);

/// <summary>
/// A capped memory of what the client has seen: when each bag entry first appeared, and whether its
/// start was witnessed. Keyed by token; once the capacity is exceeded, the least recently observed
/// tokens are evicted. Not thread-safe.
/// </summary>
public sealed class BuffSightings
{
    /// <summary>The hard ceiling; past it the map is trimmed back to three quarters of this size.</summary>
    public const int Capacity = 1024;

    private long _clock;

    public int Count => _items.Count;

    /// <summary>
    /// Records one confirmed bag entry. A new token is stamped with <paramref name="seenUtc"/>; a known token
    /// keeps its original stamp. If the skill behind a known token changed, the sighting restarts:
    /// identity is (token, skill), so one buff's expected end is never carried into another.
    /// </summary>
    public BuffSighting Observe(uint token, uint skillId, DateTime seenUtc, bool startObserved)
    {
        // A counter that ticks once per call and orders entries by how recently they were
        // observed. It is not wall time, so equal timestamps never tie.
        _clock++;
        // A matching skill keeps the first stamp and the start flag. A different skill falls
        // through and overwrites the token as a fresh sighting.
        if (_items.TryGetValue(token, out var existing) && existing.SkillId == skillId)
        {
            existing.LastActive = _clock;
            return new BuffSighting(existing.SkillId, existing.FirstSeenUtc, existing.StartKnown, false);
        }

        _items[token] = new Entry(skillId, seenUtc, startObserved, _clock);
        if (_items.Count > Capacity)
        {
            // Trim past the cap, oldest LastActive first, never the token just written. Reaching
            // 1025 entries removes 1025 - 768 = 257, leaving 768.
            foreach (var victim in _items
                         .Where(kv => kv.Key != token)
                         .OrderBy(kv => kv.Value.LastActive)
                         .Take(_items.Count - (int)(Capacity * 0.75))
                         .Select(kv => kv.Key)
                         .ToList())
            {
                _items.Remove(victim);
            }
        }
        return new BuffSighting(skillId, seenUtc, startObserved, true);
    }

    /// <summary>The pure lookup: no mutation, no "last active" touch.</summary>
    public bool TryGet(uint token, out BuffSighting sighting)
    {
        if (_items.TryGetValue(token, out var e))
        {
            // A lookup never reports a new sighting.
            sighting = new BuffSighting(e.SkillId, e.FirstSeenUtc, e.StartKnown, false);
            return true;
        }
        sighting = default;
        return false;
    }

    private readonly Dictionary<uint, Entry> _items = new();

    /// <summary>
    /// A class, not a struct, so touching LastActive on the instance read from the map updates the
    /// stored entry without writing it back.
    /// </summary>
    private sealed class Entry(uint skillId, DateTime firstSeenUtc, bool startKnown, long lastActive)
    {
        public readonly uint SkillId = skillId;
        public readonly DateTime FirstSeenUtc = firstSeenUtc;
        public readonly bool StartKnown = startKnown;
        public long LastActive = lastActive;
    }
}

/// <summary>
/// What the overlay renders: one line per buff or debuff the character has.
/// </summary>
public sealed record BuffView(uint SkillId, uint Token, string Name, DateTime StartedUtc, long? DurationMs)
{
    /// <summary>The start of this copy was observed as it happened.</summary>
    public bool StartKnown { get; init; }

    /// <summary>The duration was reported as wrapped back to a fresh start. See <see cref="DurationRaw"/>.</summary>
    public bool DurationWrapped { get; init; }

    /// <summary>The raw log-scale wire value, kept for inspection.</summary>
    public int? DurationRaw { get; init; }

    /// <summary>How the protocol classed the duration. Set by the decoder, never inferred from the value in here.</summary>
    public BuffDurationKind DurationKind { get; init; }

    /// <summary>
    /// Resolves the usable duration from the decoded milliseconds and the raw wire value.
    /// </summary>
    public BuffDuration ResolveDuration() => BuffDuration.FromWire(DurationMs, DurationRaw);
}

/// <summary>One row in scroll use history. The display name comes from the skill catalog via
/// <see cref="SkillId"/>, except for a scroll without a known skill, which carries a captured name and no skill id.
/// Everything but the item id defaults to an empty settled row.</summary>
public sealed record ScrollUseView(uint ItemId)
{
    public string Name { get; init; } = string.Empty;

    public uint SkillId { get; init; }

    public string SkillGroup { get; init; } = string.Empty;

    public int Overlap { get; init; }

    public ScrollUseState State { get; init; }

    public DateTime AttemptUtc { get; init; }

    public DateTime? RetryAfterUtc { get; init; }

    public int AmountBefore { get; init; }

    public int Attempts { get; init; }

    public int Ambiguous { get; init; }

    public int Rejections { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string Detail { get; init; } = string.Empty;
}
