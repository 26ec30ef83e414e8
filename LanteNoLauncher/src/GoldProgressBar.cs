using System.Drawing;
using System.Windows.Forms;

namespace LanteNo.Launcher;

/// <summary>
/// Gold fill on a dark track. Pass a numeric Value
/// when there is a real fraction, or set Marquee while counting is not possible.
/// </summary>
internal sealed class GoldProgressBar : Control
{
    private double _value;
    private bool _marquee;
    private int _offset;
    private readonly System.Windows.Forms.Timer _animation = new System.Windows.Forms.Timer { Interval = 30 };

    public Color TrackColor { get; set; } = Color.DimGray;
    public Color FillColor { get; set; } = Color.Gold;

    public GoldProgressBar()
    {
        // double-buffered: the animation and updates must not flicker
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        _animation.Tick += (_, _) =>
        {
            // The block is Width/4 wide and drawn starting at _offset - Width/4, so wrapping at
            // Width + Width/4 + 1 lets it slide fully off the right edge before restarting; at
            // Width 200 the offset runs 0 to 250.
            _offset = (_offset + 8) % (Width + Width / 4 + 1);
            Invalidate();
        };
    }

    /// <summary>0 to 1. Ignored while Marquee is on.</summary>
    public double Value
    {
        get => _value;
        set
        {
            // Out-of-range input is clamped rather than rejected, so 1.5 paints a full bar and
            // -0.2 an empty one.
            _value = Math.Clamp(value, 0, 1);
            Invalidate();
        }
    }

    /// <summary>A moving block while counting is not possible.</summary>
    public bool Marquee
    {
        get => _marquee;
        set
        {
            // Setting the same state twice returns early and leaves the timer and the current
            // offset untouched.
            if (_marquee == value) return;
            _marquee = value;
            _animation.Enabled = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var track = new SolidBrush(TrackColor);
        using var fill = new SolidBrush(FillColor);
        e.Graphics.FillRectangle(track, ClientRectangle);
        if (_marquee)
        {
            var w = Width / 4;
            e.Graphics.FillRectangle(fill, _offset - w, 0, w, Height);
        }
        else
        {
            // The cast truncates, so at Width 200 a Value of 0.999 paints 199 pixels.
            e.Graphics.FillRectangle(fill, 0, 0, (int)(Width * _value), Height);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is owned here and stopped with the control so no Tick fires after disposal.
        if (disposing) _animation.Dispose();
        base.Dispose(disposing);
    }
}
