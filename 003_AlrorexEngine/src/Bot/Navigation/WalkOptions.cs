using Alrorex.Engine;
using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot.Navigation;

/// <summary>
/// Bir gidis isteginin ayarlari: nereye kadar, ne kadar surede, nelere dayanarak.
/// Kullanici ayarlari <see cref="MovementSettings"/> uzerinden gelir.
/// </summary>
public sealed record WalkOptions
{
    /// <summary>Hedefe bu mesafeye kadar yaklasildiginda varilmis sayilir.</summary>
    public double ArriveDistance { get; init; } = 3;

    /// <summary>Hedefe varmadan birkaç birim önce de yetinir.</summary>
    public bool StopShort { get; init; }

    /// <summary>Tek adımın verildiği en uzak nokta.</summary>
    public double MaxHop { get; init; } = 100;

    /// <summary>Tüm isteğin zaman aşımı.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>Rota önünde bir engel görünse etrafından dolanmayı dener.</summary>
    public bool NavigateObstacles { get; init; } = true;

    /// <summary>En fazla dolanma denemesi.</summary>
    public int MaxDetours { get; init; } = 8;

    /// <summary>Dolanma adımının uzunluğu.</summary>
    public double DetourDistance { get; init; } = 30;

    /// <summary>Yol planlamasında çarpışma haritası kullanılır.</summary>
    public bool UseCollisionMap { get; init; } = true;

    /// <summary>Engellenen bir yolun yeniden denenmesinden önce beklenen süre.</summary>
    public TimeSpan BlockedRetry { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Engel belleğindeki kayıtların ömrü.</summary>
    public TimeSpan? ObstacleLifetime { get; init; } = TimeSpan.FromMinutes(60);

    /// <summary>İlerleme olmadan izin verilen deneme sayısı.</summary>
    public int MaxNoProgress { get; init; } = 2;

    /// <summary>İzin verilen en fazla ret sayısı.</summary>
    public int MaxRejects { get; init; } = 3;

    /// <summary>Bir istekte verilecek en fazla hareket sayısı.</summary>
    public int MaxMoves { get; init; } = 400;

    /// <summary>Durduktan sonra konumun oturması için beklenen süre (ms).</summary>
    public int StopGraceMs { get; init; } = 1200;

    /// <summary>Bu mesafeden ötede kalmışsak son adım düzeltilir.</summary>
    public double CorrectionTolerance { get; init; } = 3;

    /// <summary>Takip edilen hedefin en fazla uzaklığı.</summary>
    public double MaxFollowDistance { get; init; } = 300;

    /// <summary>Takip edilen hedefin güncel konumu.</summary>
    public Func<NavTarget?>? Follow { get; init; }

    /// <summary>Girilmemesi gereken noktalar için doğru döner.</summary>
    public Func<double, double, bool>? Avoid { get; init; }

    /// <summary>Hareketin son kapısı; bir metin dönerse hareket durdurulur.</summary>
    public Func<string?>? Gate { get; init; }

    /// <summary>Rota gözlemlerinin yazıldığı yer.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>Hareket ayarlarından (sınırlanmış olarak) gidiş ayarlarını üretir.</summary>
    public static WalkOptions From(MovementSettings settings)
    {
        // A null settings object falls back to defaults, and Clamped is applied before any value
        // is read.
        MovementSettings current = (settings ?? new MovementSettings()).Clamped();
        // Only the fields listed here come from settings. StopShort, MaxMoves, the retry limits
        // and all callbacks keep their defaults. When obstacle navigation is off, MaxDetours is
        // forced to 0 so no detour is tried.
        return new WalkOptions
        {
            ArriveDistance = current.ArriveDistance,
            MaxHop = current.MaxHop,
            Timeout = TimeSpan.FromSeconds(current.WalkTimeoutSeconds),
            NavigateObstacles = current.NavigateObstacles,
            MaxDetours = current.NavigateObstacles ? current.MaxDetours : 0,
            DetourDistance = current.DetourDistance,
            UseCollisionMap = current.UseNavMesh,
            BlockedRetry = TimeSpan.FromSeconds(current.BlockedRetrySeconds),
            ObstacleLifetime = TimeSpan.FromMinutes(current.ObstacleMemoryMinutes),
        };
    }

    /// <summary>NPC'ye yaklaşma mesafesiyle, hedefin önünde duracak şekilde bir kopya döner.</summary>
    public WalkOptions ForNpc(MovementSettings settings)
    {
        // The with copy keeps every other value, including the callbacks. Only the arrival
        // distance and StopShort change, and the receiver stays unchanged.
        return this with
        {
            ArriveDistance = (settings ?? new MovementSettings()).Clamped().NpcApproachDistance,
            StopShort = true
        };
    }

    /// <summary>Değerleri güvenli aralıklara çeker.</summary>
    internal WalkOptions Safe() => this with
    {
        ArriveDistance = double.IsFinite(ArriveDistance) ? Math.Clamp(ArriveDistance, 0.5, 200) : 3,
        MaxHop = double.IsFinite(MaxHop) ? Math.Clamp(MaxHop, 5, 140) : 100,
        Timeout = Timeout > TimeSpan.Zero ? Timeout : TimeSpan.FromSeconds(120),
        MaxDetours = Math.Clamp(MaxDetours, 0, 30),
        DetourDistance = double.IsFinite(DetourDistance) ? Math.Clamp(DetourDistance, 5, 80) : 30,
        MaxNoProgress = Math.Clamp(MaxNoProgress, 1, 10),
        MaxRejects = Math.Clamp(MaxRejects, 1, 10),
        MaxMoves = Math.Clamp(MaxMoves, 1, 2000),
        StopGraceMs = Math.Clamp(StopGraceMs, 0, 10000),
    };
}
