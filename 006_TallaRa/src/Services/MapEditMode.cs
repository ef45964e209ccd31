namespace TallaRa.Views;

/// <summary>Haritaya tıklamanın ne düzenlediği; değerler Kasılma sekmesindeki harita kipi listesinin sırasıdır (0..3).</summary>
public enum MapEditMode
{
    None, Center, Polygon, Route
}
