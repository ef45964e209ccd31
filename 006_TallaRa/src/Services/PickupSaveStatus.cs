namespace TallaRa.Services;

/// <summary>How saving the pickup settings turned out. <see cref="ChangedElsewhere"/> means another program
/// changed the stored settings since they were read.</summary>
public enum PickupSaveStatus
{
    /// <summary>
    /// Saved is 0, so a default status reads as saved.
    /// </summary>
    Saved,
    Invalid,
    StoredUnreadable,
    ChangedElsewhere,
}
