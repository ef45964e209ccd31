namespace TallaRa.ViewModels;

/// <summary>Whether an imbue can be used, and if not, why.</summary>
public enum ImbueAvailability
{
    /// <summary>
    /// Off is 0, the value of an unset field.
    /// </summary>
    Off,
    Usable,
    LowMp,
    MaxMpTooLow,
    WeaponMismatch,
    NoLiveData,
    NotUsable,
}
