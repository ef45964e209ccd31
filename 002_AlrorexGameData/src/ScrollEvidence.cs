namespace Alrorex.GameData;

/// <summary>Bir çiftin kayıtta birlikte görüldüğü yer, türü ve kaç kez görüldüğü.</summary>
public sealed record ScrollObservation(string Where, string KindText, long Count);

/// <summary>Bir sınıf çiftinin kayıttaki gözlemi: açık buff erken kalktı mı, ilk görülen beceri çifti.</summary>
public sealed record ScrollClassObservation(bool Early, ScrollObservation Seen, uint SkillA, uint SkillB);

/// <summary>
/// Eski oyun kayıtlarından çıkarılan scroll/buff birliktelik gözlemleri. Gözlem tablosu bu depoda
/// yok; tablolar boştur, bu yüzden çakışma olmayan her çift "doğrulanmadı" kalır.
/// </summary>
public static class ScrollEvidence
{
    /// <summary>Tam çift gözlemleri: (scroll becerisi, açık beceri) → gözlem.</summary>
    private static readonly Dictionary<(uint Scroll, uint Active), ScrollObservation> Pairs = new();

    /// <summary>Sınıf çifti gözlemleri; anahtar küçük sınıf önce.</summary>
    private static readonly Dictionary<(long, long), ScrollClassObservation> Classes = new();

    /// <summary>R2'nin kapsadığı Overlap sınıfları.</summary>
    private static readonly HashSet<int> Rule2Classes = [];

    public static string Rule2Scope => Rule2Classes.Count == 0
        ? "R2 kapsamı: kayıt verisinde kapsam sınıfı yok."
        : "R2 kapsamı: Overlap sınıfları " + string.Join(", ", Rule2Classes.Order().Select(ScrollCompatibility.Ov)) + ".";

    public static ScrollObservation? Exact(uint scrollSkillId, uint activeSkillId) =>
        Pairs.GetValueOrDefault((scrollSkillId, activeSkillId));

    /// <summary>Sınıf: Action_Overlap; 0 ise beceri kimliği.</summary>
    public static long ClassOf(BuffIdentity b) => b.Overlap != 0 ? b.Overlap : b.SkillId;

    public static ScrollClassObservation? Class(long a, long b) =>
        Classes.GetValueOrDefault(a <= b ? (a, b) : (b, a));

    public static string ClassText(BuffIdentity b) =>
        b.Overlap != 0 ? $"Overlap {ScrollCompatibility.Ov(b.Overlap)}" : $"beceri {b.SkillId}";

    public static bool InRule2(int overlap) => Rule2Classes.Contains(overlap);
}
