namespace TallaRa.ViewModels;

/// <summary>
/// What a <see cref="SnapshotCollection{T}"/> pass did to its items. The three outcomes
/// are exclusive so callers and tests can name what they expect.
/// </summary>
internal enum ListSync
{
    /// <summary>Already equal; nothing was raised, so nothing was drawn. Unchanged is 0, the default result.</summary>
    Unchanged,

    /// <summary>
    /// The same items changed in place: rows were removed, inserted or replaced one by one.
    /// Rows that did not change were left alone, which keeps selection and scroll position.
    /// </summary>
    InPlace,

    /// <summary>
    /// The change could not be expressed cheaply as remove/insert/replace — kept rows
    /// changed order, a key was duplicated, or too many rows changed. It rebuilds.
    /// </summary>
    Rebuilt,
}
