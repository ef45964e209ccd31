/*
 * Tracks kill, experience and gold counters; Add merges two sets field by field into a new record,
 * and StatsView pairs a session set and a total set with the session start time.
 */
namespace Alrorex.Shared.Game;

public sealed record StatsCounters
{
    public int Kills { get; init; }
    public int Deaths { get; init; }
    public long ExpGained { get; init; }
    public long SpGained { get; init; }
    public int LevelUps { get; init; }
    public int ItemsPicked { get; init; }
    public long GoldPicked { get; init; }
    public long GoldShop { get; init; }
    public long GoldRepair { get; init; }
    public long GoldStorage { get; init; }
    public long GoldSales { get; init; }
    public long GoldOther { get; init; }
    public double Seconds { get; init; }
    /// <summary>
    /// Nullable, unlike the other counters; Add keeps null only when both sides are null.
    /// </summary>
    public int? SoxPicked { get; init; }

    /// <summary>
    /// Income minus spending: picked 500, sales 200, other 0, shop 300, repair 50 and storage 0
    /// give 350.
    /// </summary>
    public long GoldNet => GoldPicked + GoldSales + GoldOther - GoldShop - GoldRepair - GoldStorage;

    public StatsCounters Add(StatsCounters o) => new()
    {
        Kills = Kills + o.Kills,
        Deaths = Deaths + o.Deaths,
        ExpGained = ExpGained + o.ExpGained,
        SpGained = SpGained + o.SpGained,
        LevelUps = LevelUps + o.LevelUps,
        ItemsPicked = ItemsPicked + o.ItemsPicked,
        GoldPicked = GoldPicked + o.GoldPicked,
        GoldShop = GoldShop + o.GoldShop,
        GoldRepair = GoldRepair + o.GoldRepair,
        GoldStorage = GoldStorage + o.GoldStorage,
        GoldSales = GoldSales + o.GoldSales,
        GoldOther = GoldOther + o.GoldOther,
        Seconds = Seconds + o.Seconds,
        SoxPicked = SoxPicked is not null || o.SoxPicked is not null
            ? (SoxPicked ?? 0) + (o.SoxPicked ?? 0)
            : null,
    };
}

public sealed record StatsView(DateTime SessionStartUtc, StatsCounters Session, StatsCounters Total)
{
    /// <summary>
    /// Returns 0 below 60 seconds, so zero or tiny durations never divide; 120 over 1800 seconds
    /// gives 240.
    /// </summary>
    public static double PerHour(double value, double seconds) => seconds < 60 ? 0 : value * 3600.0 / seconds;
}
