using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Whether two entity rows describe the same thing for the table.
///
/// Deliberately names the compared properties one by one rather than falling back to
/// <c>Equals</c>: a property that grows per-frame state (a timestamp, a counter) would
/// otherwise defeat the comparison silently and put the table back to rebuilding itself
/// every snapshot.
/// </summary>
internal sealed class EntityRowComparer : IEqualityComparer<EntityView>
{
    /// <summary>
    /// Holds no state, so one shared instance serves every table.
    /// </summary>
    public static readonly EntityRowComparer Instance = new();

    public bool Equals(EntityView? a, EntityView? b)
    {
        // Also makes two nulls equal.
        if (ReferenceEquals(a, b)) return true;
        // A null row never equals a non-null one.
        if (a is null || b is null) return false;
        return a.UniqueId == b.UniqueId
            && a.Kind == b.Kind
            && a.Name == b.Name
            && a.Level == b.Level
            && a.X.Equals(b.X)
            && a.Y.Equals(b.Y)
            && a.Hp == b.Hp
            && a.Dead == b.Dead
            && a.Rarity == b.Rarity
            && a.AttackingMe == b.AttackingMe
            && a.Owner == b.Owner;
    }

    // A hash over a subset of the compared fields is enough: rows equal by Equals share it.
    public int GetHashCode(EntityView e) => HashCode.Combine(e.UniqueId, e.X, e.Y, e.Hp);
}
