using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Eşya başına dayanıklılık azamisi bilgisi: önceki oturumlardan öğrenilen azami (bağlı bellekte saklanır),
/// bu oturumda görülen en yüksek değer ve ikinci onarımda değişmeme kanıtı. Çağıran kilitlidir.
/// </summary>
internal sealed class DurabilityBook
{
    private IDurabilityMemory? _memory;
    private readonly Dictionary<string, LearnedDurability> _learned = [];
    private readonly Dictionary<DurabilityKey, uint> _seen = [];
    private readonly Dictionary<DurabilityKey, uint> _unchanged = [];

    /// <summary>Belleği bağlar ve öğrenilmiş azamileri yükler (bu oturumda öğrenilenler korunur).</summary>
    public void Attach(IDurabilityMemory memory)
    {
        _memory = memory;
        foreach (var (key, value) in memory.Load())
            _learned.TryAdd(key, value);
    }

    /// <summary>Oturumda görülen en yüksek değer; hiç görülmediyse 0.</summary>
    public uint Seen(DurabilityKey key) => _seen.GetValueOrDefault(key);

    /// <summary>
    /// Görülen değeri kaydeder. Öğrenilmiş azamiden yüksekse azami düzeltilir ve (eski, görülen) döner;
    /// aksi hâlde <c>null</c>.
    /// </summary>
    public (uint, uint)? Observe(DurabilityKey key, uint value)
    {
        if (value > Seen(key)) _seen[key] = value;
        if (!_learned.TryGetValue(key.Text, out var learned) || value <= learned.Max) return null;
        Learn(key, value, DurabilitySource.Session, learned.Name);
        return (learned.Max, value);
    }

    public void Learn(DurabilityKey key, uint max, DurabilitySource source, string? name)
    {
        var learned = new LearnedDurability(max, source, DateTime.UtcNow, name);
        _learned[key.Text] = learned;
        _memory?.Save(key.Text, learned);
    }

    /// <summary>
    /// Kabul edilen bir onarımda değer değişmedi: aynı değer önceki bir onarımda da değişmediyse <c>true</c>,
    /// ilk kezse kaydedip <c>false</c> döner.
    /// </summary>
    public bool UnchangedAgain(DurabilityKey key, uint value)
    {
        if (_unchanged.TryGetValue(key, out var earlier) && earlier == value) return true;
        _unchanged[key] = value;
        return false;
    }

    /// <summary>
    /// Şimdiki değerin durumu. Öğrenilmiş azami varsa o esastır (bilinen); yoksa görülen en yüksek değer ve
    /// ItemData hesabı birleştirilir (<see cref="Durability.Assess"/>), azami bilinmiyor sayılır.
    /// </summary>
    public DurabilityInfo Assess(DurabilityKey key, uint now, uint? estimate)
    {
        var seen = Math.Max(Seen(key), now);
        if (_learned.TryGetValue(key.Text, out var learned))
        {
            var max = Math.Max(learned.Max, seen);
            return new DurabilityInfo(now, max, learned.Evidence, max, estimate, seen, now + Durability.Tolerance(max) < max, true);
        }
        var (assessed, exceeded, fromModel) = Durability.Assess(now, seen, estimate);
        var source = fromModel && estimate is not null ? DurabilitySource.Estimate : assessed is null ? DurabilitySource.None : DurabilitySource.Session;
        return new DurabilityInfo(now, assessed, source, seen > now ? seen : null, estimate, seen, exceeded, false);
    }
}
