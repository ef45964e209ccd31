namespace TallaRa.Services;

/// <summary>Avatar parçası: ItemData'daki T4 değeri (T3 13).</summary>
public enum ItemAvatarPart : byte
{
    Hat = 1, Dress, Attachment, Flag
}
