namespace TallaRa.ViewModels;

/// <summary>What a left-list row was built from. Rows that are not an item carry <see cref="None"/>.</summary>
public enum ImbueRowKind
{
    /// <summary>
    /// None is 0, so a default row kind reads as not an item.
    /// </summary>
    None,
    /// <summary>A catalogue item.</summary>
    Learned,
    /// <summary>A saved key the catalogue does not carry.</summary>
    Saved,
}
