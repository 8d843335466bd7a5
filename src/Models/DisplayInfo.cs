/*
 * Describes one screen: device name, list position, primary flag and pixel bounds, with Label
 * combining them into one readable line.
 */
namespace MivaVel.Models;

public sealed class DisplayInfo
{
    public string DeviceName { get; set; } = string.Empty;
    public int Index { get; set; }
    public bool IsPrimary { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    public string Label => $"{DeviceName} ({Width}x{Height} @ {X},{Y})";
}
