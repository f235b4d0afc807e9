using System.Drawing.Text;
using System.Reflection;

namespace WowLauncher;

/// <summary>
/// How a state line is coloured. A row that sets no tone gets the first member, so the plain one
/// comes first.
/// </summary>
public enum Tone { Neutral, Live, Quiet, Warn, Bad }

/// <summary>
/// The launcher's colours and faces, named once. The display faces switch to the client's own
/// typeface once a game folder with its fonts is known.
/// </summary>
public static class Theme
{
    public static readonly Color Nightstone = Color.FromArgb(17, 20, 24);
    public static readonly Color Parchment = Color.FromArgb(226, 217, 198);
    public static readonly Color Slab = Color.FromArgb(25, 29, 34);
    public static readonly Color Ash = Color.FromArgb(128, 136, 142);
    public static readonly Color Bronze = Color.FromArgb(186, 148, 92);
    public static readonly Color BronzeDim = Color.FromArgb(112, 90, 58);
    public static readonly Color Rime = Color.FromArgb(31, 38, 45);
    public static readonly Color Frost = Color.FromArgb(126, 196, 226);
    public static readonly Color Ember = Color.FromArgb(214, 98, 66);

    static readonly string Sans = Face("Segoe UI", "DejaVu Sans", "Nimbus Sans") ?? FontFamily.GenericSansSerif.Name;
    static readonly string Serif = Face("Palatino Linotype", "Georgia", "P052", "DejaVu Serif") ?? FontFamily.GenericSerif.Name;

    public static readonly Font Body = new(Sans, 9.5f);
    public static readonly Font Small = new(Sans, 8.25f);
    public static readonly Font Mono = new(Face("Consolas", "DejaVu Sans Mono") ?? FontFamily.GenericMonospace.Name, 9f);
    public static readonly Font Label = new(Sans, 7.5f, FontStyle.Bold);

    /// <summary>The client's own family once picked up; the fonts file it came from is kept so it is loaded once.</summary>
    static FontFamily? _game;
    static string? _gameFile;
    static readonly PrivateFontCollection Loaded = new();

    static string? Face(params string[] names)
    {
        var have = new HashSet<string>(FontFamily.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        return names.FirstOrDefault(have.Contains);
    }

    public static Font DisplayFont(float size, FontStyle style)
        => _game != null ? new Font(_game, size, style) : new Font(Serif, size, style);

    /// <summary>Switches double buffering on from outside the control, where the property is protected.</summary>
    public static void Buffer(Control c)
        => typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(c, true, null);

    /// <summary>
    /// Picks up the client's display typeface from its Fonts folder. True when the display faces
    /// changed and should be rebuilt; false when there is no folder, no font, or it is already worn.
    /// </summary>
    public static bool TryWearGameFont(string? gameDir)
    {
        try
        {
            var fonts = gameDir == null ? null : Path.Combine(gameDir, "Fonts");
            if (fonts == null || !Directory.Exists(fonts)) return false;
            var file = Directory.GetFiles(fonts).FirstOrDefault(f => Path.GetFileName(f).Equals("FRIZQT__.TTF", StringComparison.OrdinalIgnoreCase));
            if (file == null || file == _gameFile) return false;
            Loaded.AddFontFile(file);
            var family = Loaded.Families.Last();
            // Under Mono a face from a private collection can throw once it is measured: try it
            // before wearing it.
            using (var probe = new Font(family, 12f)) _ = probe.Height;
            _game = family;
            _gameFile = file;
            return true;
        }
        catch { return false; }
    }

    /// <summary>Letter-spaced caption: each glyph drawn on its own, <paramref name="tracking"/> px apart.</summary>
    public static void DrawTracked(Graphics g, string text, Font font, Color colour, float x, float y, float tracking)
    {
        using var brush = new SolidBrush(colour);
        foreach (char ch in text)
        {
            g.DrawString(ch.ToString(), font, brush, x, y, StringFormat.GenericTypographic);
            x += Advance(g, ch, font) + tracking;
        }
    }

    public static float MeasureTracked(Graphics g, string text, Font font, float tracking)
        => text.Length == 0 ? 0 : text.Sum(ch => Advance(g, ch, font) + tracking) - tracking;

    /// <summary>Typographic measuring drops trailing spaces, so a space is given a third of the em.</summary>
    static float Advance(Graphics g, char ch, Font font)
        => ch == ' ' ? font.SizeInPoints * g.DpiX / 72f / 3f : g.MeasureString(ch.ToString(), font, PointF.Empty, StringFormat.GenericTypographic).Width;
}
