/*
 * Owner-drawn WinForms controls painted from Theme colours and fonts: a page rail, a progress
 * strip, a flat button and header chips. Each of the four base controls turns on double buffering
 * and user painting, so OnPaint draws its whole surface. Mouse handlers only record hover state
 * and call Invalidate, and OnPaint picks its colours from that state. NavRail raises
 * SelectedChanged whenever Selected changes, whether by a click or from code. The Chip subclasses
 * supply only a caption and, for UpdateChip, whether it is lit.
 */
namespace WowLauncher;

/// <summary>The page list down the left edge; one entry is always selected.</summary>
public sealed class NavRail : Control
{
    /// <summary>
    /// Items are 40 px tall and start 16 px below the top edge.
    /// </summary>
    private const int ItemH = 40, TopPad = 16;
    private readonly string[] _items;
    /// <summary>
    /// A _hover of -1 means no item is under the pointer.
    /// </summary>
    private int _selected, _hover = -1;

    public event EventHandler? SelectedChanged;

    public NavRail(string[] items)
    {
        _items = items;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Nightstone;
        Font = Theme.Body;
    }

    public int Selected
    {
        get => _selected;
        set
        {
            // Setting the index already selected does nothing, so SelectedChanged fires only on a
            // real change.
            if (value == _selected) return;
            _selected = value;
            Invalidate();
            SelectedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A point above the padding or below the last item gives -1. For example, y = 100 gives (100 -
    /// 16) / 40 = 2, which is item 2 when there are at least three items.
    /// </summary>
    private int Hit(Point p) => p.Y < TopPad ? -1 : (p.Y - TopPad) / ItemH is var i && i < _items.Length ? i : -1;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Nightstone);
        for (int i = 0; i < _items.Length; i++)
        {
            var r = new Rectangle(0, TopPad + i * ItemH, Width - 1, ItemH);
            bool on = i == _selected;
            // The selected item and the hovered item both get the Rime fill. The selected one also
            // gets a 3 px bronze bar, inset 8 px at the top and bottom.
            if (on || i == _hover) using (var b = new SolidBrush(Theme.Rime)) g.FillRectangle(b, r);
            if (on) using (var b = new SolidBrush(Theme.Bronze)) g.FillRectangle(b, 0, r.Y + 8, 3, ItemH - 16);
            // The text starts 22 px in so it clears the bar, and NoPrefix keeps an ampersand
            // literal.
            TextRenderer.DrawText(g, _items[i], Font, new Rectangle(22, r.Y, r.Width - 28, ItemH), on ? Theme.Parchment : Theme.Ash,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
        using var pen = new Pen(Theme.BronzeDim);
        // Draws a one-pixel divider down the right edge.
        g.DrawLine(pen, Width - 1, 0, Width - 1, Height);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int i = Hit(e.Location);
        // The control repaints only when the hovered item changes, not on every move within an
        // item.
        if (i != _hover) { _hover = i; Cursor = i >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // A click outside every item leaves the selection as it is.
        if (Hit(e.Location) is var i && i >= 0) Selected = i;
        base.OnMouseClick(e);
    }
}

/// <summary>A thin bar across the window, filled to <see cref="Value"/> (0..1) while work runs.</summary>
public sealed class ProgressStrip : Control
{
    private double _value;

    public ProgressStrip()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Slab;
    }

    public double Value
    {
        get => _value;
        set { _value = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Theme.Slab);
        using var b = new SolidBrush(Theme.Bronze);
        // The fill width is the strip width times the value, truncated, so 0.5 on a 300 px strip
        // fills 150 px.
        e.Graphics.FillRectangle(b, 0, 0, (int)(Width * _value), Height);
    }
}

/// <summary>A flat button: primary ones are filled bronze, the rest are outlined.</summary>
public sealed class ActionButton : Control
{
    private readonly bool _primary;
    private bool _hot;

    public ActionButton(string text, bool primary = false)
    {
        _primary = primary;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Text = text;
        Font = Theme.Body;
        BackColor = Theme.Nightstone;
        Cursor = Cursors.Hand;
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    /// <summary>
    /// The hover flag is cleared whenever Enabled changes, so the next paint shows the plain look
    /// until the pointer enters again.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); _hot = false; Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        // A primary button is bronze, lightened by 0.2 on hover and dimmed when disabled. Any
        // other button shows Rime on hover and otherwise its background.
        Color fill = _primary ? (Enabled ? (_hot ? ControlPaint.Light(Theme.Bronze, 0.2f) : Theme.Bronze) : Theme.BronzeDim)
            : _hot ? Theme.Rime : BackColor;
        // A primary button's edge matches its fill, so no outline shows. A disabled outlined
        // button gets a translucent dim edge (alpha 70).
        Color edge = _primary ? fill : Enabled ? (_hot ? Theme.Bronze : Theme.BronzeDim) : Color.FromArgb(70, Theme.BronzeDim);
        Color ink = _primary ? (Enabled ? Theme.Nightstone : Theme.Slab) : Enabled ? Theme.Parchment : Theme.Ash;
        using (var b = new SolidBrush(fill)) g.FillRectangle(b, r);
        using (var p = new Pen(edge)) g.DrawRectangle(p, r);
        TextRenderer.DrawText(g, Text, Font, r, ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>A small outlined caption in the header that acts as a button.</summary>
public abstract class Chip : Control
{
    private bool _hot;

    protected Chip()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Slab;
        Cursor = Cursors.Hand;
    }

    protected abstract string Caption { get; }
    protected virtual bool Lit => false;

    /// <summary>
    /// The width is the tracked caption width at 1.5 spacing, rounded up, plus 22 px for the
    /// outline and margins.
    /// </summary>
    public int PreferredWidth(Graphics g) => (int)Math.Ceiling(Theme.MeasureTracked(g, Caption, Theme.Label, 1.5f)) + 22;

    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_hot ? Theme.Rime : Theme.Slab);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Lit takes precedence over hover: a lit chip keeps Frost text and outline even under the
        // pointer.
        Color ink = Lit ? Theme.Frost : _hot ? Theme.Bronze : Theme.Parchment;
        using (var p = new Pen(Lit ? Theme.Frost : _hot ? Theme.Bronze : Theme.BronzeDim)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        float w = Theme.MeasureTracked(g, Caption, Theme.Label, 1.5f);
        // The caption is centred using the same tracked measurement that PreferredWidth uses.
        Theme.DrawTracked(g, Caption, Theme.Label, ink, (Width - w) / 2f, (Height - Theme.Label.Height) / 2f, 1.5f);
    }
}

/// <summary>Opens the log window.</summary>
public sealed class LogChip : Chip
{
    protected override string Caption => "LOG";
}

/// <summary>The launcher's own version state: lit when the realm publishes a newer build.</summary>
public sealed class UpdateChip : Chip
{
    public string? Newest { get; set; }
    public bool Available { get; set; }

    protected override bool Lit => Available;
    /// <summary>
    /// A newer build shows "UPDATE" with its version, an unknown newest shows "UPDATES", and
    /// anything else shows "UP TO DATE".
    /// </summary>
    protected override string Caption => Available ? $"UPDATE {Newest}" : Newest == null ? "UPDATES" : "UP TO DATE";
}
