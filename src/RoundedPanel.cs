/*
 * Draws the panel as a rounded rectangle with a fill and a one-pixel border, with a transparent
 * back color so the parent shows at the corners.
 */
using System.Drawing.Drawing2D;

namespace SanVPN.Windows;

public class RoundedPanel : Panel
{
    public RoundedPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.Transparent;
    }

    public Color FillColor { get; set; } = Ui.Surface;
    public Color BorderColor { get; set; } = Ui.StrokeSoft;
    public int Radius { get; set; } = 8;

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width - 1 and Height - 1 keep the right and bottom strokes of the border inside the
        // client area, where they would otherwise be clipped.
        using var path = Ui.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        using var fill = new SolidBrush(FillColor);
        using var border = new Pen(BorderColor);
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(border, path);
        base.OnPaint(e);
    }
}
