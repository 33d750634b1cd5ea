/*
 * Paints the icon into a 32×32 bitmap, then converts it to an icon handle.
 */
using System.Drawing;

namespace WifiScannerReceiver.Helpers;

public static class TrayIconHelper
{
    /// <summary>Draws the tray icon in code: barcode bars on a blue square.</summary>
    public static Icon CreateScannerIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.FromArgb(21, 101, 192));
            int[] widths = { 2, 1, 3, 1, 2, 1, 1, 3, 2 };
            var x = 4;
            foreach (var width in widths)
            {
                g.FillRectangle(Brushes.White, x, 7, width, 18);
                // Bars sit one pixel apart. The widths total 16 plus 8 gaps, so the last bar ends
                // at x = 28, leaving 4 pixels on each side.
                x += width + 1;
            }
        }

        return Icon.FromHandle(bitmap.GetHicon());
    }
}
