namespace Alrorex.GameData.Navigation;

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
