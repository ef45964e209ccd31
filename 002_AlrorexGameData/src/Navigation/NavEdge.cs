namespace Alrorex.GameData.Navigation;

/// <summary>Navmesh kenarı, bölge içi koordinatlarda.</summary>
public readonly record struct NavEdge(float X1, float Y1, float X2, float Y2, NavEdgeFlags Flags)
{
    /// <summary>
    /// This tests only the Blocked flag. Railing and Internal filtering is left to the caller.
    /// </summary>
    public bool Blocks => (Flags & NavEdgeFlags.Blocked) != 0;
}
