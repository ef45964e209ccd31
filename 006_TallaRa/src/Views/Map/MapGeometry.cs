/*
 * Converts between world coordinates, screen pixels around a focus point, and map tile indices.
 */
using System;
using System.Windows;

namespace TallaRa.Views.Map;

public readonly record struct MapFocus(double X, double Y, bool Dungeon, int Region);

public static class MapGeometry
{
    public const double RegionUnits = 192;
    public const double TilePixels = 256;

    /// <summary>
    /// Pixels per world unit: 256 / 192 × zoom, which is about 1.333 at zoom 1.
    /// </summary>
    public static double ScaleOf(double zoom) => TilePixels / RegionUnits * zoom;

    /// <summary>
    /// Puts the focus point at the centre of the view and flips y, so world y grows upward on
    /// screen. ToWorld reverses this transform.
    /// </summary>
    public static Point ToScreen(double x, double y, double focusX, double focusY, double width, double height, double scale) => new(
        width / 2 + (x - focusX) * scale,
        height / 2 - (y - focusY) * scale);

    public static (double X, double Y) ToWorld(Point p, double focusX, double focusY, double width, double height, double scale) => (
        focusX + (p.X - width / 2) / scale,
        focusY - (p.Y - height / 2) / scale);

    /// <summary>
    /// The low 8 bits of region are the tile X and the remaining bits are the tile Y.
    /// </summary>
    public static (int X, int Y) TileOf(int region) => (region & 0xFF, region >> 8);

    public static (double X, double Y) TileOrigin(int tileX, int tileY) => ((tileX - 135) * RegionUnits, (tileY - 92) * RegionUnits);

    /// <summary>
    /// Inverse of TileOrigin. Floor keeps negative world coordinates in the correct tile.
    /// </summary>
    public static (int TileX, int TileY) TileAt(double x, double y) => ((int)Math.Floor(x / RegionUnits) + 135, (int)Math.Floor(y / RegionUnits) + 92);
}
