namespace Alrorex.GameData.Navigation;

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
/// Bir sorgunun cevabı. <see cref="CollisionVerdict.Unknown"/> elimizde
/// cevabı gösterecek veri olmadığını, "bilmiyorum" demek.
/// </summary>
public readonly record struct CollisionQuery(
    CollisionVerdict Verdict,
    double X,
    double Y,
    string Detail)
{
    public bool Blocked => Verdict == CollisionVerdict.Blocked;
    public bool Clear => Verdict == CollisionVerdict.Clear;

    public static CollisionQuery Free(double x, double y) => new(CollisionVerdict.Clear, x, y, string.Empty);

    /// <summary>
    /// Unknown keeps its reason in Detail, while Free always leaves Detail empty.
    /// </summary>
    public static CollisionQuery NoData(double x, double y, string why) => new(CollisionVerdict.Unknown, x, y, why);
}
