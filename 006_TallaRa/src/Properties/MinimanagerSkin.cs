namespace TallaRa.Properties;

/// <summary>
/// Görünüş ayarları (Settings sınıfı biçiminde): XAML {x:Static MinimanagerSkin.Default} ile okur.
/// </summary>
public sealed class MinimanagerSkin
{
    public static MinimanagerSkin Default { get; } = new();

    /// <summary>Bilgi/özet satırlarının yazı boyutu (DIP).</summary>
    public double MessageTextSizeValue { get; set; } = 11;
}
