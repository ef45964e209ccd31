namespace Alrorex.GameData.Navigation;

/// <summary>
/// <c>nv_*.nvm</c> içindeki bir nesne kopyası:
/// nesne referansı, yerel konum, Y ekseninde dönüş ve kimlik bilgileri.
/// </summary>
public readonly record struct NavInstance(
    int ObjectIndex,
    float X,
    float Height,
    float Y,
    float Yaw,
    ushort Id,
    ushort HomeRegion);
