using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Açık bir canlı testin bütçesi: senaryo ayarı ve süre sınırı. Süre dolunca test biter ve yeni
/// hareket gönderilmez.
/// </summary>
public sealed class LiveTestGuard(LiveTestSettings settings)
{
    private readonly long _startedTick = Environment.TickCount64;
    private readonly object _gate = new();
    private bool _draining;

    public LiveTestRecord Record { get; } = new(settings);

    public bool Ended => Environment.TickCount64 - _startedTick >= Record.Settings.MaxMinutes * 60_000L;

    public LiveTestState State => Ended ? LiveTestState.Ended : _draining ? LiveTestState.Draining : LiveTestState.Running;

    /// <summary>Yeni hedef, hareket ve beceri yalnız test sürerken ve sonlandırılmıyorken.</summary>
    public bool HuntAllowed => State == LiveTestState.Running;

    /// <summary>Güvenli sonlandırma: yeni av yok, yalnız koruma ve tanımlı dönüş; ilk sebep kalır.</summary>
    public void BeginDrain(string reason, LiveTestSnapshot now)
    {
        lock (_gate)
        {
            if (_draining) return;
            _draining = true;
            Record.DrainReason = reason;
            Record.DrainSnapshot = now;
        }
    }

    /// <summary>Hedef bütçeden bir hedef alır; aynı hedef yeniden sayılmaz. Bütçe doluysa false.</summary>
    public bool TryStartTarget(uint targetUid, LiveTestSnapshot now)
    {
        lock (_gate)
        {
            if (!HuntAllowed) return false;
            if (Record.Targets.Any(t => t.Uid == targetUid)) return true;
            if (Record.Targets.Count >= Record.MaxTargets) return false;
            Record.Targets.Add((targetUid, now));
            return true;
        }
    }
}

/// <summary>Testin kaydı: senaryo, alınan hedefler ve sonlandırma sebebi.</summary>
public sealed class LiveTestRecord(LiveTestSettings settings)
{
    public LiveTestSettings Settings { get; } = settings;
    public string ScenarioId => Settings.ScenarioId;
    public int MaxTargets => Settings.MaxTargets;
    public List<(uint Uid, LiveTestSnapshot At)> Targets { get; } = [];
    public string? DrainReason { get; internal set; }
    public LiveTestSnapshot? DrainSnapshot { get; internal set; }
}

/// <summary>Karakterin o anki koruma kaynakları: HP/MP ve çantadaki HP iksiri ve dönüş parşömeni.</summary>
public sealed record LiveTestSnapshot(DateTime Utc, int Hp, int Mp, int HpPotions, int ReturnScrolls);
