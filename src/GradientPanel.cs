/*
 * Fills the panel's background with a vertical gradient from Ui.WindowTop to Ui.WindowBottom,
 * repainting whenever it is resized.
 */
using System.Drawing.Drawing2D;

namespace SanVPN.Windows;

public class GradientPanel : Panel
{
    public GradientPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // LinearGradientBrush throws on a zero-size rectangle, so a collapsed panel paints
        // nothing.
        if (ClientRectangle.Width == 0 || ClientRectangle.Height == 0)
        {
            return;
        }

        using var brush = new LinearGradientBrush(ClientRectangle, Ui.WindowTop, Ui.WindowBottom, LinearGradientMode.Vertical);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }
}
