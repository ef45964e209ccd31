/*
 * Defines movement limits for walking, NPC approach and obstacle detours, and keeps each bound as
 * a constant so Clamped and Validate check the same ranges. Clamped returns a copy with each
 * numeric value forced into its range. Validate and Problems leave the values as they are and
 * produce one message per value outside its range.
 */
namespace Alrorex.Shared.Bot;

/// <summary>Hareket kuralları — "Kasılma › Çarpışma" alanları.</summary>
public sealed record MovementSettings
{
    public const int MinHop = 20;
    public const int MaxHopLimit = 140;
    public const int MinArrive = 1;
    public const int MaxArrive = 20;
    public const int MinNpc = 2;
    public const int MaxNpc = 30;
    public const int MinTimeout = 15;
    public const int MaxTimeout = 900;
    /// <summary>
    /// MaxDetours and ObstacleMemoryMinutes have no Min constant; Clamped and Validate both use 0
    /// as their lower bound.
    /// </summary>
    public const int MaxDetourLimit = 30;
    public const int MinDetourDistance = 10;
    public const int MaxDetourDistance = 80;
    public const int MaxMemoryMinutes = 240;
    public const int MinRetrySeconds = 10;
    public const int MaxRetrySeconds = 900;

    public bool NavigateObstacles { get; set; } = true;
    public bool UseNavMesh { get; set; } = true;
    public bool CollisionDetection { get; set; } = false;
    public bool NavigateDrops { get; set; } = true;

    /// <summary>Tek adım hareketi en çok kaç birim.</summary>
    public int MaxHop { get; set; } = 100;

    /// <summary>Varış payı: hedefe bu kadar yakın geldiğimizde varılmış sayılır.</summary>
    public int ArriveDistance { get; set; } = 3;

    /// <summary>NPC yaklaşma mesafesi (birim).</summary>
    public int NpcApproachDistance { get; set; } = 5;

    /// <summary>Yürüyüş zaman aşımı (saniye).</summary>
    public int WalkTimeoutSeconds { get; set; } = 120;

    /// <summary>Alternatif ara nokta sayısı.</summary>
    public int MaxDetours { get; set; } = 8;

    /// <summary>Ara nokta uzaklığı (birim).</summary>
    public int DetourDistance { get; set; } = 30;

    /// <summary>Engel belleği (dakika).</summary>
    public int ObstacleMemoryMinutes { get; set; } = 30;

    /// <summary>Ulaşılamayan hedefi yeniden deneme süresi (saniye).</summary>
    public int BlockedRetrySeconds { get; set; } = 60;

    /// <summary>Tüm değerleri izin verilen aralıklara sıkıştırılmış bir kopya.</summary>
    public MovementSettings Clamped()
    {
        // The with-expression copies the record and replaces only the listed properties, so the
        // four bool flags carry over and this instance is left unchanged. Example: MaxHop 200
        // becomes 140, ArriveDistance 0 becomes 1, and DetourDistance 30 stays 30.
        return this with
        {
            MaxHop = Math.Clamp(MaxHop, MinHop, MaxHopLimit),
            ArriveDistance = Math.Clamp(ArriveDistance, MinArrive, MaxArrive),
            NpcApproachDistance = Math.Clamp(NpcApproachDistance, MinNpc, MaxNpc),
            WalkTimeoutSeconds = Math.Clamp(WalkTimeoutSeconds, MinTimeout, MaxTimeout),
            MaxDetours = Math.Clamp(MaxDetours, 0, MaxDetourLimit),
            DetourDistance = Math.Clamp(DetourDistance, MinDetourDistance, MaxDetourDistance),
            ObstacleMemoryMinutes = Math.Clamp(ObstacleMemoryMinutes, 0, MaxMemoryMinutes),
            BlockedRetrySeconds = Math.Clamp(BlockedRetrySeconds, MinRetrySeconds, MaxRetrySeconds)
        };
    }

    internal void Validate(List<string> e)
    {
        // The local function captures e, so each failing check adds one message that includes the
        // allowed range and the current value. Example: MaxHop 10 adds a message naming 20–140 and
        // 10.
        void Range(int v, int min, int max, string name)
        {
            if (v < min || v > max) e.Add($"Kasılma › Çarpışma: {name} {min}–{max} olmalı (şu an {v}).");
        }

        Range(MaxHop, MinHop, MaxHopLimit, "tek adım (birim)");
        Range(ArriveDistance, MinArrive, MaxArrive, "varış payı (birim)");
        Range(NpcApproachDistance, MinNpc, MaxNpc, "NPC yaklaşma mesafesi (birim)");
        Range(WalkTimeoutSeconds, MinTimeout, MaxTimeout, "yürüyüş zaman aşımı (sn)");
        // Zero detours is allowed here, matching the 0 floor used in Clamped.
        Range(MaxDetours, 0, MaxDetourLimit, "alternatif ara nokta sayısı");
        Range(DetourDistance, MinDetourDistance, MaxDetourDistance, "ara nokta uzaklığı (birim)");
        Range(ObstacleMemoryMinutes, 0, MaxMemoryMinutes, "engel belleği (dk)");
        Range(BlockedRetrySeconds, MinRetrySeconds, MaxRetrySeconds, "ulaşılamayan hedefi yeniden deneme (sn)");
    }

    /// <summary>
    /// Runs Validate into a fresh list. An empty result means every value is within its range.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var list = new List<string>();
        Validate(list);
        return list;
    }
}
