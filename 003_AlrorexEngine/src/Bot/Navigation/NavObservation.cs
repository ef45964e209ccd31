using Alrorex.Engine.Game;

namespace Alrorex.Engine.Bot.Navigation;

/// <summary>
/// Bu turda ÖLÇÜLEN dünya — oyuncunun konumu, hareketi, hızı ve durumu tek anlık görüntüde.
/// Hız (birim/sn) hareket ölçümünden gelir; ölçüm yoksa durumdaki yürüme/koşu hızından türetilir,
/// o da yoksa 0'dır.
/// </summary>
public readonly record struct NavObservation(
    GamePosition Position,
    GamePosition Anchor,
    GamePosition? Destination,
    bool RawMoving,
    bool Moving,
    long LastCorrectionTick,
    double LastCorrection,
    bool Alive,
    bool Teleporting,
    float Speed,
    long Now)
{
    /// <summary>Sunucu hareketi durdurmuş: ham hareket bayrağı kapalı ve hedef yok.</summary>
    public bool ServerStopped => !RawMoving && Destination is null;

    /// <summary>
    /// Oyuncunun bulunduğu alan: dünya haritasında <c>null</c>, zindanda zindan bölgesi.
    /// </summary>
    public ushort? Space => Position.IsDungeon ? Position.Region : null;

    /// <summary>Taze okunan <see cref="PlayerData"/>'dan kurar.</summary>
    public static NavObservation Of(PlayerData p, long now)
    {
        var m = p.Motion;
        // With no measured speed, State.Motion 2 picks WalkSpeed and anything else RunSpeed,
        // divided by 10; for example, RunSpeed 100 gives 10 units/s.
        var speed = m.SpeedUnitsPerSecond > 0f ? m.SpeedUnitsPerSecond : (p.State.Motion == 2 ? p.State.WalkSpeed : p.State.RunSpeed) / 10f;
        // Moving is evaluated at now, while RawMoving keeps the stored flag; Anchor is the motion
        // source, not the estimate. Negative speeds become 0.
        return new NavObservation(m.CurrentEstimate(now), m.Source, m.Destination,
            m.Moving, m.IsMovingAt(now), m.LastCorrectionTick, m.LastCorrection,
            p.State.Alive, p.Teleporting, speed > 0 ? speed : 0f, now);
    }

    public static NavObservation? Read(GameWorld world, long? now = null)
    {
        // One tick feeds every time-based estimate, so position and Moving describe the same
        // instant.
        var t = now ?? Environment.TickCount64;
        // Yields null when the world holds no player.
        return world.Read((p, _) => p is null ? (NavObservation?)null : Of(p, t));
    }
}
