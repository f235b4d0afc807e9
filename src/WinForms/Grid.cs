using System.Drawing;
using System.Drawing.Drawing2D;

namespace WowLauncher;

/// <summary>
/// A click-through grid of cells. Columns are chosen from the width and cells wrap.
///
/// Each cell shows a name and a state line. A cell with a description gets an info dot whose
/// tooltip carries it; a cell without a click of its own shows its Why on hover.
/// </summary>
public sealed class Grid : Panel
{
    /// <summary>
    /// MinCellW sets the column count; MaxCellH caps how tall a cell grows when there are few rows.
    /// InfoDot is the side of the info dot's square hit area.
    /// </summary>
    private const int MinCellW = 196, MaxCellH = 62, Gap = 6, InfoDot = 14, HeadH = 34;

    public string? Header;

    /// <summary>Where the cells start: below the header strip when there is one.</summary>
    private int CellsTop => Header is { Length: > 0 } ? 6 + HeadH : 6;

    private readonly List<Cell> _cells = new();
    /// <summary>
    /// One tooltip serves the whole control, and OnMouseMove swaps its text as the pointer moves
    /// between cells and dots.
    /// </summary>
    private readonly ToolTip _tip = new() { AutoPopDelay = 20000, InitialDelay = 350, ReshowDelay = 150 };
    private string _tipText = "";
    /// <summary>
    /// -1 means no cell is under the pointer. Clear resets it so a stale index never points past
    /// the end of a shorter list.
    /// </summary>
    private int _hover = -1;

    public Grid()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Theme.Nightstone;
    }

    public void Clear() { _cells.Clear(); _hover = -1; }

    public Cell Add(Cell c) { _cells.Add(c); return c; }

    /// <summary>Call once after adding. Safe to call again after changing a cell's text.</summary>
    public void Done() => Invalidate();

    /// <summary>
    /// The 40 is the 20-pixel left and right margins; adding one Gap lets the last column go
    /// without a trailing gap. At a width of 650, (650 - 40 + 6) / 202 gives 3 columns. The result
    /// is never below 1, even on a narrow panel.
    /// </summary>
    private int Columns => Math.Max(1, (Width - 40 + Gap) / (MinCellW + Gap));

    private void Measure()
    {
        int n = _cells.Count;
        if (n == 0) return;
        int cols = Columns;
        int rows = (n + cols - 1) / cols;
        // At a width of 650 with 3 columns, (610 - 12) / 3 gives cells 199 pixels wide.
        int w = Math.Max(1, (Width - 40 - (cols - 1) * Gap)) / cols;
        // Rows share the height, capped at MaxCellH. Below 28 rows are too short to read, so floor it there.
        int h = Math.Max(28, Math.Min(MaxCellH, Math.Max(1, Height - CellsTop - 6 - (rows - 1) * Gap) / rows));

        // Cells fill row by row, left to right, in the order they were added.
        for (int i = 0; i < n; i++)
        {
            int r = i / cols, c = i % cols;
            _cells[i].Rect = new Rectangle(20 + c * (w + Gap), CellsTop + r * (h + Gap), w, h);
            // Info dot hugs the Rect's top-right corner.
            _cells[i].InfoHit = string.IsNullOrWhiteSpace(_cells[i].Description)
                ? Rectangle.Empty
                : new Rectangle(_cells[i].Rect.Right - InfoDot - 8, _cells[i].Rect.Y + 6, InfoDot, InfoDot);
        }
    }

    /// <summary>
    /// Rects are stored in the cells, so they must be recomputed here. Hit-testing between paints
    /// would otherwise use the old layout.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); Measure(); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Theme.Nightstone);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Header strip: letterspaced title with a rule running out to the right edge.
        if (Header is { Length: > 0 })
        {
            string head = Header.ToUpperInvariant();
            // The title sits in the strip just above CellsTop, so it follows whatever CellsTop says.
            float x = 20f, y = CellsTop - Theme.Label.Height - 10;
            Theme.DrawTracked(g, head, Theme.Label, Theme.Bronze, x, y, 1.8f);
            float tw = Theme.MeasureTracked(g, head, Theme.Label, 1.8f);
            using (Pen line = new(Color.FromArgb(120, Theme.BronzeDim)))
            {
                int ly = 26;
                g.DrawLine(line, (int)(x + tw + 12f), ly, Width - 20, ly);
            }
        }

        if (_cells.Count == 0)
        {
            TextRenderer.DrawText(g, "Nothing published yet.", Theme.Body, new Rectangle(20, CellsTop + 8, Width - 40, 30), Theme.Ash,
                TextFormatFlags.Default);
            return;
        }

        // Measuring on every paint covers cells added or changed since the last resize, because
        // Done only invalidates.
        Measure();
        for (int i = 0; i < _cells.Count; i++)
        {
            Cell c = _cells[i];
            Rectangle r = c.Rect;
            bool hot = i == _hover;

            // The hover fill is drawn first so the border and text land on top of it.
            if (hot) using (SolidBrush b = new(Theme.Rime)) g.FillRectangle(b, r);
            using (Pen p = new(Color.FromArgb(hot ? 150 : 60, Theme.BronzeDim))) g.DrawRectangle(p, r);

            // Header: the name of what it does, leaving room for the info dot.
            Rectangle lbl = new(r.X + 8, r.Y + 4, r.Width - 16 - (c.InfoHit.IsEmpty ? 0 : InfoDot + 6), 20);
            TextRenderer.DrawText(g, c.Label, Theme.Body, lbl, Theme.Parchment,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            // State line, small, under the name.
            Rectangle st = new(r.X + 8, r.Y + r.Height - 22, r.Width - 16, 18);
            TextRenderer.DrawText(g, c.State, Theme.Small, st, Ledger.ToneColor(c.Tone),
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            if (!c.InfoHit.IsEmpty)
            {
                // Anti-aliasing is turned on only for the ring and reset right after, so the cell
                // rectangles stay crisp.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen ring = new(hot ? Theme.Bronze : Theme.BronzeDim)) g.DrawEllipse(ring, c.InfoHit);
                TextRenderer.DrawText(g, "i", Theme.Label, c.InfoHit, hot ? Theme.Bronze : Theme.BronzeDim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                g.SmoothingMode = SmoothingMode.Default;
            }
        }
    }

    private int HitCell(Point p)
    {
        // The first cell that contains the point wins. Cells never overlap, so at most one can
        // match.
        for (int i = 0; i < _cells.Count; i++) if (_cells[i].Rect.Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int i = HitCell(e.Location);
        if (i != _hover)
        {
            _hover = i;
            // The cursor and the repaint are only touched when the hovered cell changes, not on
            // every pixel of movement.
            Cursor = i >= 0 && _cells[i].OnClick is not null ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        // The info dot shows the description; a cell without a click of its own shows its Why.
        string tip = "";
        if (i >= 0)
        {
            Cell c = _cells[i];
            // The dot's hit area is 4 pixels larger on each side than the drawn dot, so it is
            // easier to hit.
            Rectangle dot = c.InfoHit.IsEmpty ? Rectangle.Empty : Rectangle.Inflate(c.InfoHit, 4, 4);
            if (!dot.IsEmpty && dot.Contains(e.Location)) tip = c.Description ?? "";
            else if (c.OnClick is null && c.Why is not null) tip = c.Why;
        }
        // SetToolTip is called only when the text changes. Calling it on every move would keep
        // restarting the tooltip's delay.
        if (tip != _tipText)
        {
            _tipText = tip;
            _tip.SetToolTip(this, Ledger.Wrap(tip, 64));
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        int i = HitCell(e.Location);
        // Clicking a cell with no OnClick does nothing. Its hover text says why.
        if (i >= 0 && _cells[i].OnClick is { } go) go();
        base.OnMouseClick(e);
    }

    public sealed class Cell
    {
        public string  Label = "", State = "";
        public Tone    Tone;
        public string? Description;   // shown as a tooltip over the info dot
        public Action? OnClick;
        internal Rectangle Rect, InfoHit;
        public string? Why;           // hover text for cells without a click of their own
    }
}
