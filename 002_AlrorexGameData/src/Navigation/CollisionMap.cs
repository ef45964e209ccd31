namespace Alrorex.GameData.Navigation;

/// <summary>
/// Bir sorgunun cevabı. <see cref="CollisionVerdict.Unknown"/> elimizde
/// cevabı gösterecek veri olmadığını, "bilmiyorum" demek.
/// </summary>
/// <param name="Verdict">Sorgulanan çizginin cevabı.</param>
/// <param name="Detail">Cevaba eşlik eden açıklama, varsa.</param>
public sealed record CollisionQuery(CollisionVerdict Verdict, string? Detail = null)
{
    /// <summary>
    /// Shared instances with no Detail. Record equality still compares by value.
    /// </summary>
    public static readonly CollisionQuery ClearResult = new(CollisionVerdict.Clear);
    public static readonly CollisionQuery UnknownResult = new(CollisionVerdict.Unknown);
}

public enum CollisionVerdict
{
    /// <summary>
    /// Clear is the first member, so default(CollisionVerdict) means Clear. Unknown must be set
    /// explicitly.
    /// </summary>
    Clear,
    Blocked,
    Unknown,
}

/// <summary>
/// Noktadaki ya da doğrudaki engelin cevabı.
/// </summary>
public interface ICollisionMap
{
    /// <summary>Okuyucunun nereden geldiği (mesela "map/*.nvm"); teşhis için.</summary>
    string Source { get; }

    /// <summary>
    /// Answers for the straight segment from (x1, y1) to (x2, y2).
    /// </summary>
    CollisionQuery Raycast(double x1, double y1, double x2, double y2);

    /// <summary>Noktanın bulunduğu hücre engelli mi, yani oraya gidilebilir mi.</summary>
    CollisionQuery Probe(double x, double y);
}
