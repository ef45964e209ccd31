using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>Altın değişiminin bilinen nedeni: bir sonraki altın güncellemesi bu nedene yazılır.</summary>
public enum GoldReason
{
    Sales,
    Shop,
    Storage,
}

/// <summary>Profilin kalıcı istatistik toplamı ve son sıfırlanma zamanı.</summary>
public sealed record StatsSave(StatsCounters Total, DateTime? ResetUtc);

/// <summary>
/// Oturum ve profil istatistikleri. Öldürme: bizim saldırdığımız ve sonra ölen canavar (0xB070 → 0x30BF).
/// Altın değişimi, hemen öncesinde bildirilen nedene (satış, alışveriş, depo) ya da yerden toplamaya
/// yazılır; nedeni bilinmeyen fark ayrı tutulur. Çağıran kilitlidir (<see cref="GameWorld"/>).
/// </summary>
internal sealed class StatsTracker
{
    /// <summary>Bir nedenin ardından gelen altın güncellemesinin o nedene sayıldığı süre.</summary>
    public static readonly TimeSpan ReasonWindow = TimeSpan.FromSeconds(10);

    private readonly HashSet<uint> _attacked = [];
    private StatsCounters _session = new() { SoxPicked = 0 };
    private StatsCounters _total = new();
    private DateTime _sessionStartUtc = DateTime.UtcNow;
    private DateTime? _resetUtc;
    private (GoldReason Reason, DateTime Utc)? _reason;
    private long _pickedGoldPending;

    public void LoadTotals(StatsCounters total, DateTime? resetUtc)
    {
        _total = total;
        _resetUtc = resetUtc;
    }

    /// <summary>Kaydedilecek toplam: önceki toplam artı bu oturum.</summary>
    public StatsSave Export(DateTime utc) => new(_total.Add(Session(utc)), _resetUtc);

    public StatsView View(DateTime utc)
    {
        var session = Session(utc);
        return new StatsView(_sessionStartUtc, session, _total.Add(session));
    }

    /// <summary>
    /// Oturum sayaçları sıfırlanır; <paramref name="total"/> değilse oturum önce profil toplamına eklenir,
    /// öyleyse profil toplamı da silinir.
    /// </summary>
    public void Reset(bool total, DateTime utc)
    {
        _total = total ? new StatsCounters() : _total.Add(Session(utc));
        if (total) _resetUtc = utc;
        _session = new StatsCounters { SoxPicked = 0 };
        _sessionStartUtc = utc;
        _attacked.Clear();
    }

    private StatsCounters Session(DateTime utc) => _session with { Seconds = Math.Max(0, (utc - _sessionStartUtc).TotalSeconds) };

    public void OnAttack(uint target) => _attacked.Add(target);

    /// <summary>Görüşten çıkan varlık artık öldürme sayılamaz.</summary>
    public void Forget(uint uid) => _attacked.Remove(uid);

    public void OnEntityDied(uint uid)
    {
        // Each attacked monster counts once, however many death notices follow.
        if (_attacked.Remove(uid)) _session = _session with { Kills = _session.Kills + 1 };
    }

    public void OnDeath() => _session = _session with { Deaths = _session.Deaths + 1 };

    public void OnExp(long gained)
    {
        if (gained > 0) _session = _session with { ExpGained = _session.ExpGained + gained };
    }

    public void OnSp(uint before, uint after)
    {
        if (after > before) _session = _session with { SpGained = _session.SpGained + (after - before) };
    }

    public void OnLevelUp(int levels) => _session = _session with { LevelUps = _session.LevelUps + levels };

    public void OnItemPicked(bool rare) => _session = _session with
    {
        ItemsPicked = _session.ItemsPicked + 1,
        SoxPicked = (_session.SoxPicked ?? 0) + (rare ? 1 : 0),
    };

    /// <summary>Yerden alınan altın; karakterin altın güncellemesinde bu miktar yeniden sayılmaz.</summary>
    public void OnGoldPicked(uint amount, DateTime utc)
    {
        _session = _session with { GoldPicked = _session.GoldPicked + amount };
        _pickedGoldPending += amount;
    }

    public void OnReason(GoldReason reason, DateTime utc) => _reason = (reason, utc);

    public void OnGold(ulong before, ulong after, DateTime utc)
    {
        long delta = (long)after - (long)before;
        if (delta > 0 && _pickedGoldPending > 0)
        {
            var picked = Math.Min(delta, _pickedGoldPending);
            _pickedGoldPending -= picked;
            delta -= picked;
        }
        if (delta == 0) return;
        var reason = _reason is { } r && utc - r.Utc <= ReasonWindow ? r.Reason : (GoldReason?)null;
        _reason = null;
        _session = reason switch
        {
            GoldReason.Sales when delta > 0 => _session with { GoldSales = _session.GoldSales + delta },
            GoldReason.Shop when delta < 0 => _session with { GoldShop = _session.GoldShop - delta },
            GoldReason.Storage when delta < 0 => _session with { GoldStorage = _session.GoldStorage - delta },
            _ => _session with { GoldOther = _session.GoldOther + delta },
        };
    }
}
