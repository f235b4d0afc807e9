using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace WowLauncher.Views;

/// <summary>
/// TextBlock with a multi-line ellipsis: when text doesn't fit within MaxLines, cut it to the longest
/// prefix that fits and append "…". Also exposes <see cref="RenderedTextForTests"/> for unit tests.
/// </summary>
public class EllipsisTextBlock : TextBlock
{
    private const string Ellipsis = "…";

    // Works in unit tests without an active Application (no ControlThemes).
    protected override Type StyleKeyOverride => typeof(TextBlock);

    /// <summary>The string actually rendered (tests).</summary>
    internal string? RenderedTextForTests { get; private set; }

    protected override TextLayout CreateTextLayout(string text)
    {
        // Set before any early return, so tests see the original text whenever no shorter
        // candidate is chosen.
        RenderedTextForTests = text;
        var layout = base.CreateTextLayout(text);

        if (string.IsNullOrEmpty(text) || MaxLines <= 0 || TextTrimming == TextTrimming.None)
            return layout;

        // Only re-cut when the base layout hid text without drawing its own collapse mark;
        // otherwise its result already shows a mark.
        if (!IsCutWithoutMark(layout, text))
            return layout;

        // Binary search for the longest prefix whose width (with ellipsis) fits.
        TextLayout? best = null;
        // The upper bound stops below text.Length because the full text is already known not to
        // fit; mid 0 tries "…" alone.
        int lo = 0, hi = text.Length - 1;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            // Trailing spaces are dropped so the mark follows a word, e.g. "Hello world" at mid 6
            // gives "Hello…".
            string candidate = text.Substring(0, mid).TrimEnd() + Ellipsis;
            var cand = base.CreateTextLayout(candidate);
            if (ShowsAll(cand, candidate))
            {
                best = cand;
                RenderedTextForTests = candidate;
                lo = mid + 1;
            }
            else hi = mid - 1;
        }

        // Even the empty prefix doesn't fit: keep the original.
        return best ?? layout;
    }

    private bool IsCutWithoutMark(TextLayout layout, string text)
    {
        var lines = layout.TextLines;
        // Text counts as cut when the lines fill MaxLines and their lengths sum to less than the
        // text.
        return lines.Count >= MaxLines && Shown(layout) < text.Length && !lines[^1].HasCollapsed;
    }

    private bool ShowsAll(TextLayout layout, string text)
    {
        // A candidate is accepted only if every character lands within MaxLines and no line was
        // collapsed.
        if (layout.TextLines.Count <= MaxLines && Shown(layout) >= text.Length)
            return !layout.TextLines.Any(l => l.HasCollapsed);
        return false;
    }

    private static int Shown(TextLayout l) => l.TextLines.Sum(ln => ln.Length);
}
