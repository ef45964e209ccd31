namespace Alrorex.GameData.Navigation;

/// <summary>
/// Bir nesne dosyasının çözülmüş hali: içindeki engel çizgileri ve
/// bunların okunduğu dosyanın yolu.
/// </summary>
public sealed class NavObjectMesh
{
    /// <summary>Engel çizgilerinin okunduğu dosyanın yolu.</summary>
    public required string Path { get; init; }

    /// <summary>Ağın kendi engel çizgileri: önce sınır boyunca olanlar (Global), sonra içindeki (Internal).</summary>
    public required IReadOnlyList<NavEdge> Edges { get; init; }

    /// <summary><see cref="NavEdgeFlags.Railing"/> bayraklı bir satır var mı.</summary>
    public bool HasRailing { get; init; }
}
