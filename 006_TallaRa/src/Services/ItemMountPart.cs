namespace TallaRa.Services;

/// <summary>Zırh parçasının yeri: ItemData'daki T4 değeri.</summary>
public enum ItemMountPart : byte
{
    Head = 1, Shoulder, Breast, Leg, Hand, Foot
}
