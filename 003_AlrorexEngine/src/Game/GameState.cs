namespace Alrorex.Engine.Game;

/// <summary>
/// World position as a region plus offsets in tenths of a unit. Outside dungeons a region spans 192 units,
/// region X is counted from 135 and region Y from 92; in dungeons (high bit of the region set) the offsets
/// alone give the coordinate.
/// </summary>
public struct GamePosition
{
    public ushort Region;
    public float XOffset, ZOffset, YOffset;

    public GamePosition(ushort region, float xOffset, float zOffset, float yOffset)
    {
        Region = region; XOffset = xOffset; ZOffset = zOffset; YOffset = yOffset;
    }

    /// <summary>High bit of the region = dungeon.</summary>
    public readonly bool IsDungeon => (Region & 0x8000) != 0;

    /// <summary>
    /// Low byte is region X and high byte is region Y. For region 0x5C87 that gives X 135 and Y 92,
    /// the zero point of both axes.
    /// </summary>
    public readonly byte RegionX => (byte)(Region & 0xFF);
    public readonly byte RegionY => (byte)(Region >> 8);

    /// <summary>World X coordinate.</summary>
    public readonly float X => IsDungeon ? XOffset / 10f : (RegionX - 135) * 192f + XOffset / 10f;

    /// <summary>World Y coordinate.</summary>
    public readonly float Y => IsDungeon ? YOffset / 10f : (RegionY - 92) * 192f + YOffset / 10f;

    public readonly double DistanceTo(GamePosition other)
    {
        float dx = X - other.X, dy = Y - other.Y;
        // Planar distance only: ZOffset is ignored.
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// World coordinate → region + offset representation. The region is derived by rounding, so floating error
    /// at an exact region border does not shift it.
    /// </summary>
    public static GamePosition FromWorld(float x, float y, float zOffset = 0f)
    {
        // For x = −10: 10 % 192 × 10 = 100, wrapped to 1820. The region is then round((−10 − 182)
        // / 192 + 135) = 134.
        float xOff = Math.Abs(x) % 192f * 10f;
        if (x < 0f) xOff = 1920f - xOff; // negative-coordinate wrap
        float yOff = Math.Abs(y) % 192f * 10f;
        if (y < 0f) yOff = 1920f - yOff;

        byte rx = (byte)MathF.Round((x - xOff / 10f) / 192f + 135f);
        byte ry = (byte)MathF.Round((y - yOff / 10f) / 192f + 92f);
        // Float rounding at the boundary: the position "rolled" to the next region — normalize into 0..1919.
        if (xOff >= 1920f) { xOff -= 1920f; rx++; }
        if (yOff >= 1920f) { yOff -= 1920f; ry++; }

        // Packs rx into the low byte and ry into the high byte, matching RegionX and RegionY.
        return new GamePosition((ushort)(rx | (ry << 8)), xOff, zOffset, yOff);
    }

    public override readonly string ToString() => $"X:{X:0.0} Y:{Y:0.0} (bölge {Region})";
}

/// <summary>
/// Movement of a unit and its displayed (estimated) position: source + direction × speed × elapsed time,
/// clamped at the destination.
/// </summary>
public sealed class MotionState
{
    /// <summary>Origin where the current movement started.</summary>
    public GamePosition Source;
    /// <summary>Destination of the current movement. Empty if there is no destination.</summary>
    public GamePosition? Destination;
    /// <summary>Whether there is an active movement.</summary>
    public bool Moving;
    /// <summary>Local tick (ms) when the current movement started.</summary>
    public long StartedTick;
    /// <summary>Speed in world units/second. 0 = unknown.</summary>
    public float SpeedUnitsPerSecond;
    /// <summary>Last direction as sent by the server; not used in the estimate.</summary>
    public short Angle;
    public double LastCorrection;
    public long LastCorrectionTick;

    /// <summary>Whether the unit is still moving at <paramref name="nowTick"/>.</summary>
    public bool IsMovingAt(long nowTick)
    {
        if (!Moving) return false;
        if (Destination is not { } dest) return true; // no destination to arrive at
        // Without a speed, arrival can't be estimated: count as moving for up to 10 s.
        if (SpeedUnitsPerSecond <= 0f) return nowTick - StartedTick < 10000;
        // Example: 30 units at 15 units/s gives 2000 ms. With the 3000 ms grace the unit counts as
        // moving until 5000 ms, unless the estimate comes within 0.5 of the destination first.
        double duration = Source.DistanceTo(dest) / SpeedUnitsPerSecond * 1000;
        if (nowTick - StartedTick < duration + 3000) return CurrentEstimate(nowTick).DistanceTo(dest) > 0.5;
        return false;
    }

    /// <summary>
    /// Source + direction × (SpeedUnitsPerSecond × (nowTick − StartedTick) / 1000) where
    /// direction = (target − source) / distance; the destination itself once the distance is covered.
    /// </summary>
    public GamePosition CurrentEstimate(long nowTick)
    {
        if (!Moving || Destination is not { } dest || SpeedUnitsPerSecond <= 0f)
            return Source; // replay of old recordings may not have a speed sample: only show the origin
        double distance = Source.DistanceTo(dest);
        // Under 0.5 units apart counts as arrived, which also avoids dividing by a near-zero
        // distance.
        if (distance < 0.5) return dest;
        double traveled = SpeedUnitsPerSecond * (nowTick - StartedTick) / 1000.0;
        if (traveled >= distance) return dest; // arrival time reached
        float t = (float)(traveled / distance);

        float x = Source.X + (dest.X - Source.X) * t;
        float y = Source.Y + (dest.Y - Source.Y) * t;
        // In a dungeon the world coordinate is offset / 10, so the source region is kept and the
        // offsets are the coordinate × 10. FromWorld would compute an outdoor region.
        if (Source.IsDungeon)
            return new GamePosition(Source.Region, x * 10f, Source.ZOffset, y * 10f);
        return GamePosition.FromWorld(x, y, Source.ZOffset);
    }
}
