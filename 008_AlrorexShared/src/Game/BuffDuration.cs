namespace Alrorex.Shared.Game;
/// <summary>
/// How an active timed effect's remaining time is known.
///
/// The wire carries one signed int32 per effect, in milliseconds. The value is read
/// in the unsigned 32-bit domain; a reading that is not a whole number of seconds is
/// checked for a missing multiple of 2³² ms that would make it a whole number of hours.
/// </summary>
public readonly record struct BuffDuration(BuffDurationKind Kind, long? Ms, int? Raw)
{
    /// <summary>One full unsigned 32-bit span, in milliseconds.</summary>
    public const long UInt32Span = 0x1_0000_0000L;
    private const long Second     = 1000L;
    private const long Hour       = 3600L * Second;

    /// <summary>Upper bound for a reconstructed duration: 315,532,800,000 ms.</summary>
    private const long MaxReconstructedMs = 315_532_800_000L;

    /// <summary>No signal: nothing was sent.</summary>
    public static BuffDuration Unknown => new(BuffDurationKind.Unknown, null, null);

    /// <summary>Whether <see cref="Ms"/> is a known, positive duration.</summary>
    public bool Known => Kind is not BuffDurationKind.Unknown && Ms is > 0;

    /// <summary>Whether the raw wire value was negative.</summary>
    public bool Wrapped => Raw is < 0;

    /// <summary>
    /// Whether the duration is exact or reconstructed, and positive.
    /// </summary>
    public bool Definite => Kind is BuffDurationKind.Exact or BuffDurationKind.Reconstructed
                         && Ms is > 0;

    /// <summary>
    /// Derives the entry's duration from the server's raw value. Zero or absent is
    /// Unknown; a whole number of seconds is Exact; a value that becomes a whole number
    /// of hours after adding a multiple of 2³² ms is Reconstructed; otherwise a
    /// non-negative value is Exact and a negative one is AtLeast.
    /// </summary>
    public static BuffDuration FromRaw(int? raw)
    {
        // Zero carries no signal, so it is Unknown, but the raw value is still kept.
        if (raw is not { } signed || signed == 0)
            return new BuffDuration(BuffDurationKind.Unknown, null, raw);

        // Reinterprets the bits: -1 becomes 4,294,967,295.
        long unsigned = (uint)signed;
        // This check comes before any reconstruction, so a whole-second reading is never widened,
        // even when negative.
        if (unsigned % Second == 0)
            return new BuffDuration(BuffDurationKind.Exact, unsigned, signed);

        // The cap allows k up to 73, since 74 × 2³² exceeds it, and the smallest matching k wins.
        // Raw 3,432,704 plus 2³² gives 4,298,400,000 ms, which is 1,194 hours.
        for (long k = 1; unsigned + k * UInt32Span <= MaxReconstructedMs; k++)
        {
            long ms = unsigned + k * UInt32Span;
            if (ms % Hour == 0)
                return new BuffDuration(BuffDurationKind.Reconstructed, ms, signed);
        }

        // With no match, a set top bit means only a lower bound is known.
        return signed >= 0
            ? new BuffDuration(BuffDurationKind.Exact, unsigned, signed)
            : new BuffDuration(BuffDurationKind.AtLeast, unsigned, signed);
    }

    /// <summary>
    /// Builds a duration from either a raw int32 value or a millisecond count. The raw
    /// value wins when present; an in-range millisecond count is treated as a raw value.
    /// </summary>
    public static BuffDuration FromWire(long? ms, int? raw)
    {
        if (raw is not null)
            return FromRaw(raw);
        if (ms is not { } m || m == 0)
            return Unknown;
        // Beyond int32 there is no multiple of 2³² to add, so the number is taken as is.
        if (m is >= int.MinValue and <= int.MaxValue)
            return FromRaw((int)m);
        // Reached only below int.MinValue, since the range check above handles everything else.
        if (m <= 0)
            return Unknown;
        // Raw stays null here, so Wrapped is false.
        return new BuffDuration(BuffDurationKind.Reconstructed, m, null);
    }
}
