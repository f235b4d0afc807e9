/*
 * An owner-drawn, scrolling list of rows whose layout is recomputed on every resize and every
 * paint. Callers call Clear, Add rows, then Done. Rows and their buttons are mutable objects, and
 * the Rect fields that Measure sets drive both painting and hit testing. Mouse moves map the
 * pointer through the scroll offset to a button or row, then set the cursor, highlight and
 * tooltip, and clicks run that button's or row's action. Wrap breaks the tooltip text into lines.
 */
using System.Drawing.Drawing2D;
using System.Text;

namespace WowLauncher;

/// <summary>
/// A page-filling list of rows: section titles, and label / state lines with buttons on the
/// right. Rows may change in place (state, tone) while work runs, so paint reads them each time
/// and the owner calls Invalidate.
/// </summary>
public sealed class Ledger : Panel
{
    /// <summary>
    /// All sizes are pixels: rows are 38 tall and headers 42, the label column is 190 wide, buttons
    /// are 84 by 26, and the info ring is 14.
    /// </summary>
    private const int RowH = 38, HeadH = 42, LabelW = 190, ButtonW = 84, ButtonH = 26, InfoDot = 14;

    private readonly List<Row> _rows = new();
    private readonly ToolTip _tip = new() { AutoPopDelay = 20000, InitialDelay = 350, ReshowDelay = 150 };
    /// <summary>
    /// Holds the last text given to the tooltip, so SetToolTip runs only when the text changes.
    /// </summary>
    private string _tipText = "";
    private object? _hover;   // the row or button under the pointer

    public Ledger()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Nightstone;
        AutoScroll = true;
    }

    public IEnumerable<Row> Rows => _rows;

    /// <summary>
    /// The hover reference is dropped along with the rows it may point to.
    /// </summary>
    public void Clear() { _rows.Clear(); _hover = null; }

    public Row Add(Row r) { _rows.Add(r); return r; }

    /// <summary>Call once after adding.</summary>
    public void Done() { Measure(); Invalidate(); }

    public static Color ToneColor(Tone tone) => tone switch
    {
        Tone.Live => Theme.Frost,
        Tone.Quiet => Theme.Ash,
        Tone.Warn => Color.FromArgb(224, 174, 86),
        Tone.Bad => Theme.Ember,
        _ => Theme.Parchment,
    };

    /// <summary>Word-wraps each line of <paramref name="text"/> at <paramref name="width"/> characters, keeping its own line breaks.</summary>
    public static string Wrap(string text, int width)
    {
        var sb = new StringBuilder();
        bool first = true;
        // Windows line breaks are normalized first, so each source line is wrapped on its own.
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (!first) sb.Append('\n');
            first = false;
            int col = 0;
            foreach (var word in line.Split(' '))
            {
                // A word goes to a new line when a space plus the word would pass the width. A
                // word longer than the width is put alone on its line without being split. For
                // example, at width 10, "alpha beta gamma" becomes "alpha beta" and "gamma",
                // because beta reaches exactly 10.
                if (col > 0 && col + 1 + word.Length > width) { sb.Append('\n'); col = 0; }
                else if (col > 0) { sb.Append(' '); col++; }
                sb.Append(word);
                col += word.Length;
            }
        }
        return sb.ToString();
    }

    /// <summary>Rows stack from the top; buttons line up from the right edge.</summary>
    private void Measure()
    {
        // Layout starts 4 px down and uses the current client width.
        int y = 4, width = ClientSize.Width;
        foreach (var r in _rows)
        {
            int h = r.Header ? HeadH : RowH;
            r.Rect = new Rectangle(0, y, width, h);
            // The last button sits 20 px from the right edge, and earlier ones step left by 92 px,
            // keeping list order left to right. For example, at width 600 the last button is at x
            // 496 and the one before it at 404.
            int x = width - 20 - ButtonW;
            for (int i = r.Buttons.Count - 1; i >= 0; i--, x -= ButtonW + 8)
                r.Buttons[i].Rect = new Rectangle(x, y + (h - ButtonH) / 2, ButtonW, ButtonH);
            y += h;
        }
        // The scroll range is the total height plus an 8 px margin. It is assigned only when it
        // differs, because Measure runs on every paint.
        var want = new Size(0, y + 8);
        if (AutoScrollMinSize != want) AutoScrollMinSize = want;
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Measure(); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Nightstone);
        // Measuring again here picks up rows added or changed since Done.
        Measure();
        // Rects are in content coordinates, and the transform shifts them by the scroll position,
        // which is zero or negative.
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var rule = new Pen(Color.FromArgb(40, Theme.BronzeDim));
        foreach (var r in _rows)
        {
            var b = r.Rect;
            if (r.Header)
            {
                // A header is drawn as an upper-cased tracked caption near its bottom, with a rule
                // from 12 px after the text to 20 px from the right.
                string head = r.Label.ToUpperInvariant();
                float y = b.Bottom - Theme.Label.Height - 10;
                Theme.DrawTracked(g, head, Theme.Label, Theme.Bronze, 24, y, 1.8f);
                float tw = Theme.MeasureTracked(g, head, Theme.Label, 1.8f);
                using var line = new Pen(Color.FromArgb(120, Theme.BronzeDim));
                int ly = (int)(y + Theme.Label.Height / 2f);
                g.DrawLine(line, (int)(24 + tw + 12), ly, b.Right - 20, ly);
                continue;
            }
            // Only rows with a click action are highlighted under the pointer.
            if (_hover == r && r.OnClick != null) using (var fill = new SolidBrush(Theme.Rime)) g.FillRectangle(fill, b.X + 12, b.Y, b.Width - 24, b.Height);
            g.DrawLine(rule, b.X + 20, b.Bottom - 1, b.Right - 20, b.Bottom - 1);

            // The label column narrows when the row needs room for the info ring.
            var label = new Rectangle(24, b.Y, LabelW - (r.Description == null ? 8 : 8 + InfoDot + 6), b.Height);
            TextRenderer.DrawText(g, r.Label, Theme.Body, label, Theme.Parchment,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (r.Description != null)
            {
                var dot = new Rectangle(24 + LabelW - InfoDot - 10, b.Y + (b.Height - InfoDot) / 2, InfoDot, InfoDot);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var ring = new Pen(_hover == r ? Theme.Bronze : Theme.BronzeDim)) g.DrawEllipse(ring, dot);
                g.SmoothingMode = SmoothingMode.Default;
                TextRenderer.DrawText(g, "i", Theme.Label, dot, _hover == r ? Theme.Bronze : Theme.BronzeDim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }

            // The state text runs up to 12 px before the leftmost button, or to the right margin
            // when there are no buttons. Math.Max keeps its width at least 1.
            int right = r.Buttons.Count > 0 ? r.Buttons[0].Rect.Left - 12 : b.Right - 20;
            var state = new Rectangle(24 + LabelW, b.Y, Math.Max(1, right - 24 - LabelW), b.Height);
            TextRenderer.DrawText(g, r.State ?? "", r.Mono ? Theme.Mono : Theme.Body, state, ToneColor(r.Tone),
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            foreach (var btn in r.Buttons)
            {
                // A disabled button never shows as hot.
                bool hot = _hover == btn && btn.Enabled;
                if (hot) using (var fill = new SolidBrush(Theme.Rime)) g.FillRectangle(fill, btn.Rect);
                using (var edge = new Pen(!btn.Enabled ? Color.FromArgb(70, Theme.BronzeDim) : hot ? Theme.Bronze : Theme.BronzeDim))
                    g.DrawRectangle(edge, btn.Rect);
                TextRenderer.DrawText(g, btn.Label, Theme.Small, btn.Rect, btn.Enabled ? Theme.Parchment : Theme.Ash,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }
    }

    /// <summary>The button under the point, else the row; a point below the rows hits nothing.</summary>
    private object? HitAt(Point p)
    {
        // The first row containing the point wins, and its buttons are tested before the row
        // itself.
        foreach (var r in _rows)
        {
            if (!r.Rect.Contains(p)) continue;
            foreach (var btn in r.Buttons) if (btn.Rect.Contains(p)) return btn;
            return r.Header ? null : r;
        }
        return null;
    }

    /// <summary>
    /// Client points are turned into content coordinates by subtracting the scroll offset, which
    /// matches the Rects set by Measure.
    /// </summary>
    private object? HitMouse(Point p) => HitAt(new Point(p.X - AutoScrollPosition.X, p.Y - AutoScrollPosition.Y));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var hit = HitMouse(e.Location);
        if (hit != _hover)
        {
            _hover = hit;
            // The hand cursor appears only over an enabled button or a row that has a click
            // action.
            Cursor = hit is RowButton { Enabled: true } || hit is Row { OnClick: not null } ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        // A disabled button says why; a row says what it is.
        string tip = hit switch
        {
            RowButton { Enabled: false } btn => btn.Why ?? "",
            Row row => row.Description ?? "",
            _ => "",
        };
        if (tip != _tipText)
        {
            _tipText = tip;
            // Tooltip text is wrapped at 64 characters.
            _tip.SetToolTip(this, Wrap(tip, 64));
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _hover = null; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        Focus();   // so the wheel scrolls a long list
        switch (HitMouse(e.Location))
        {
            // A disabled button ignores the click. Because HitAt returns the button first, a click
            // on a button never runs the row's action.
            case RowButton { Enabled: true } btn: btn.OnClick?.Invoke(); break;
            case Row { OnClick: { } go }: go(); break;
        }
        base.OnMouseClick(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // Double clicks act only on rows, so a double click on a button does nothing here.
        if (HitMouse(e.Location) is Row { OnDoubleClick: { } go }) go();
        base.OnMouseDoubleClick(e);
    }

    public sealed class Row
    {
        public string Label = "";
        public bool Header;          // a section title
        public bool Mono;            // paths and addresses in the fixed-width face
        public string? State;
        public Tone Tone;
        public object? Tag;
        public string? Description;  // shown as a tooltip over the row
        public Action? OnClick, OnDoubleClick;
        public List<RowButton> Buttons { get; } = new();
        /// <summary>
        /// Set by Measure and read by both painting and hit testing.
        /// </summary>
        internal Rectangle Rect;
    }

    public sealed class RowButton
    {
        public string Label = "";
        /// <summary>
        /// Defaults to false, so a button added without setting it is drawn dimmed and ignores
        /// clicks.
        /// </summary>
        public bool Enabled;
        public string? Why;          // hover text while disabled
        public Action? OnClick;
        internal Rectangle Rect;
    }
}
