/*
 * Lists the screens reported by Windows Forms as DisplayInfo entries in Screen.AllScreens order,
 * and can leave out the primary screen.
 */
using System.Windows.Forms;
using MivaVel.Models;

namespace MivaVel.Services;

public sealed class MonitorService
{
    public IReadOnlyList<DisplayInfo> GetDisplays()
    {
        var displays = new List<DisplayInfo>();
        // Index counts from 1 and is a position in this list, not a system display number.
        var index = 1;

        foreach (var screen in Screen.AllScreens)
        {
            var bounds = screen.Bounds;
            displays.Add(new DisplayInfo
            {
                DeviceName = screen.DeviceName,
                Index = index,
                IsPrimary = screen.Primary,
                X = bounds.X,
                Y = bounds.Y,
                Width = bounds.Width,
                Height = bounds.Height
            });

            index++;
        }

        return displays;
    }

    public IReadOnlyList<DisplayInfo> GetSecondaryDisplays()
    {
        return GetDisplays().Where(d => !d.IsPrimary).ToList();
    }
}
