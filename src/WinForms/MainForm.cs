/*
 * Runs the launcher's main window: it reads the portal's manifest and content index over one
 * shared HttpClient, then shows the game folder, client files, addons, optional patches and server
 * modules as rows it rebuilds from its own fields. Startup goes from the constructor to LoadAsync
 * once the window is shown, which fetches the manifest, then RefreshContentAsync (content index
 * and patches), then the launcher version check, and finally Refill. Install, check, addon, patch
 * and self-update work each create a new _cts, bracket themselves with Working(true) and
 * Working(false), and end by rebuilding rows so the screen matches _manifest, _content, _plan,
 * _gameDir and _state. Refill and its helpers read those fields only, so any code that changes
 * them has to call Refill (or RefillPatches) afterwards for the rows to change.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WowLauncher;

/// <summary>
/// Where the portal is, named once: the launcher only follows, it does not keep its own idea of
/// where anything lives.
/// </summary>
public sealed class MainForm : Form
{
    static readonly string Portal = Environment.GetEnvironmentVariable("WOWLAUNCHER_PORTAL")?.TrimEnd('/') ?? "https://play.realm.example";
    /// <summary>
    /// These four addresses are computed once, when the type initialises, so a changed environment
    /// variable only takes effect after a restart.
    /// </summary>
    static readonly string ManifestUrl = Portal + "/api/launcher/manifest";
    static readonly string AccountUrl = Portal + "/panel";
    static readonly string ContentUrl = Portal + "/api/content/player-client";
    static readonly string LoginUrl = Portal + "/api/launcher/login";
    /// <summary>
    /// Layout constants that LayoutWindow and LayoutPage derive every position from: header height,
    /// nav rail width and bottom bar height.
    /// </summary>
    const int HeaderH = 92;
    const int RailW = 168;
    const int BarH = 76;

    static string SettingsFile => Paths.Settings;
    static string Version => typeof(MainForm).Assembly.GetName().Version?.ToString() ?? "?";

    /// <summary>
    /// One client serves the manifest, content index, readme, sign-in and all downloads; the long
    /// timeout leaves room for large files, and a timeout surfaces as a cancellation that Explain
    /// reports as "timed out".
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };
    readonly Panel _header = new();
    /// <summary>
    /// The label order here has to match the order of _pages built in the constructor, because
    /// ShowPage is given the rail's selected index.
    /// </summary>
    readonly NavRail _nav = new(new[] { "Game", "Addons", "Settings", "Help", "Your account" });
    readonly Ledger _gameList = new();
    readonly Ledger _addonList = new();
    readonly Ledger _patchList = new();
    readonly Grid _moduleGrid = new() { Header = "Server modules" };
    readonly ProgressStrip _strip = new();
    readonly Label _status = new();
    readonly Label _version = new();
    readonly ActionButton _play = new ActionButton("Play", true);
    readonly ActionButton _install = new("Install / update");
    readonly ActionButton _refresh = new("Refresh");
    readonly LogChip _logChip = new();
    readonly UpdateChip _updateChip = new();
    readonly ToolTip _tips = new();
    readonly ActionButton _cancel = new("Cancel");
    /// <summary>
    /// Assigned in the constructor after the controls are created; LayoutWindow returns early while
    /// it is still null.
    /// </summary>
    readonly Panel[] _pages;
    readonly Auth _auth = Auth.Load();
    /// <summary>
    /// Per-file records keyed by published path, or by "addon:" plus the addon's Id or Name;
    /// AddonRow reads them and installs add to them.
    /// </summary>
    readonly LocalState _state = LocalState.Load();
    readonly List<Patch> _patches = new();
    /// <summary>
    /// Null while no content index has been read, or after reading it failed; Refill then shows
    /// "nothing published".
    /// </summary>
    ContentIndex _content;
    /// <summary>
    /// Null means the client files have not been compared yet; CheckAsync fills it and
    /// SyncClientAsync clears it once it has downloaded everything in it.
    /// </summary>
    SyncPlan _plan;
    /// <summary>
    /// Set by SyncClientAsync so InstallAsync can report how many client files were fetched after
    /// _plan has been cleared.
    /// </summary>
    int _clientFilesSynced;
    /// <summary>
    /// Set when the content index asks for a sign-in; Refill and RefillPatches then show a sign-in
    /// row instead of content rows.
    /// </summary>
    bool _needSignIn;
    /// <summary>
    /// Built here and rebuilt by RemakeDisplayFonts once the game's typeface may be in use;
    /// PaintHeader and each page's Paint handler read them.
    /// </summary>
    Font _hero = Theme.DisplayFont(21f, FontStyle.Regular), _pageTitle = Theme.DisplayFont(13f, FontStyle.Regular);

    Manifest _manifest;
    string _gameDir;
    /// <summary>
    /// Replaced by each long operation; the Cancel button cancels whichever source is current.
    /// </summary>
    CancellationTokenSource _cts;
    string _lastHost;   // last address contacted, for naming the host on a failure
    /// <summary>
    /// The saved game folder is loaded before the display fonts are made, because the typeface can
    /// come from that folder; the pages are built after the rail's handler is attached.
    /// </summary>
    public MainForm()
    {
        Text = "WotLK-Playerbots";
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Nightstone;
        ForeColor = Theme.Parchment;
        Font = Theme.Body;
        Theme.Buffer(this);
        Log.Banner(Version);
        Log.Write("data root: " + Paths.Root + (Paths.Portable ? " (portable)" : " (installed; app folder is read-only)"));
        if (Paths.MigrationNote is { } note) Log.Write(note);
        // Runs before anything else writes to the updates folder, so builds left by an earlier
        // self-update are removed at each start.
        SweepUpdates();
        // A folder saved in settings wins; GameFolder.Guess is only asked when nothing is saved.
        _gameDir = LoadSettings() ?? GameFolder.Guess();
        Log.Write($"game folder: {_gameDir ?? "(not set)"} [{GameFolder.Classify(_gameDir)}]");
        if (Theme.TryWearGameFont(_gameDir)) Log.Write("using the client's own typeface");
        // The hero and page-title fonts are rebuilt here because TryWearGameFont may have just
        // changed the face Theme hands out.
        RemakeDisplayFonts();

        Theme.Buffer(_header);
        _header.Paint += PaintHeader;
        _logChip.Click += (_, _) => { using var p = new LogWindow(); p.ShowDialog(this); };
        _header.Controls.Add(_logChip);
        // A click reloads the manifest first and then, if a newer launcher is published, offers to
        // download it.
        _updateChip.Click += (_, _) => CheckForUpdateAsync(byHand: true);
        _header.Controls.Add(_updateChip);

        _nav.SelectedChanged += (_, _) => ShowPage(_nav.Selected);
        _pages = new Panel[] { GamePage(), AddonsPage(), SettingsPage(), HelpPage(), AccountPage() };

        _status.AutoSize = false;
        _status.ForeColor = Theme.Ash;
        _status.Font = Theme.Small;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.BackColor = Theme.Nightstone;
        _version.AutoSize = false;
        _version.Font = Theme.Small;
        _version.ForeColor = Color.FromArgb(96, 105, 112);
        _version.BackColor = Theme.Nightstone;
        _version.TextAlign = ContentAlignment.MiddleLeft;
        _version.Text = $"v{Version}   ·   {(Environment.Is64BitProcess ? "64-bit" : "32-bit")}";
        _strip.Visible = false;

        _refresh.Click += async (_, _) => await LoadAsync();
        _install.Click += async (_, _) => await InstallAsync();
        _play.Click += (_, _) => Play();
        _cancel.Visible = false;
        // Cancel only signals the token; the running operation notices it and writes its own
        // "stopped" message in its catch block.
        _cancel.Click += (_, _) => { _cts?.Cancel(); Say("stopping…"); };

        Controls.Add(_header);
        Controls.Add(_nav);
        foreach (var page in _pages) Controls.Add(page);
        Controls.AddRange(new Control[] { _strip, _status, _version, _refresh, _cancel, _install, _play });

        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;

        // Bounded by the work area so the bottom bar stays above the taskbar on small screens.
        int height = 720;
        try
        {
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Keeps the height between 560 and the work area minus 48: a 700-pixel work area gives
            // min(720, 652) = 652, a 500-pixel one gives 452, raised to 560. If the screen query
            // throws, 720 stays.
            height = Math.Max(560, Math.Min(height, area.Height - 48));
        }
        catch { }
        ClientSize = new Size(960, height);
        // Shows the Game page and fills rows from the folder alone; the manifest-dependent rows
        // appear once LoadAsync, started by Shown, calls Refill.
        ShowPage(0);
        LayoutWindow();
        Refill();
        Shown += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Rebuilds the display faces (the realm name, the page titles), which may change once the
    /// game's own typeface has been picked up.
    /// </summary>
    void RemakeDisplayFonts()
    {
        // Only the fields are replaced; callers invalidate the header and pages so the next paint
        // picks up the new faces.
        _hero = Theme.DisplayFont(21f, FontStyle.Regular);
        _pageTitle = Theme.DisplayFont(13f, FontStyle.Regular);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutWindow();
    }

    void LayoutWindow()
    {
        // OnResize can run before the constructor has built the pages, so layout waits until they
        // exist.
        if (_pages == null) return;
        int width = Math.Max(1, ClientSize.Width);
        int height = Math.Max(1, ClientSize.Height);
        // For a 720-pixel client height the bar starts at 644 and the main area between header and
        // bar is 720 - 92 - 76 = 552 pixels.
        int barTop = Math.Max(0, height - BarH);
        int main = Math.Max(1, height - HeaderH - BarH);
        _header.SetBounds(0, 0, width, HeaderH);
        // The log chip is pinned 20 pixels from the right edge; FitUpdateChip runs after it
        // because it positions itself from the log chip's Left.
        _logChip.SetBounds(Math.Max(0, width - 20 - 62), 54, 62, 22);
        FitUpdateChip();
        _nav.SetBounds(0, HeaderH, Math.Min(RailW, width), main);
        // Pages always start at RailW, whatever the width, and take the rest of it.
        int pageW = Math.Max(1, width - RailW);
        foreach (var page in _pages) page.SetBounds(RailW, HeaderH, pageW, main);

        _strip.SetBounds(0, barTop, width, 3);
        int h = 38, gap = 10;
        // Centres the 38-pixel buttons in the bar, two pixels low: with barTop 644 this is 644 +
        // 19 + 2 = 665.
        int bottomY = barTop + (BarH - h) / 2 + 2;
        // Buttons are placed right to left, each from the left edge of the one before it, so
        // changing one width shifts all buttons to its left.
        _play.SetBounds(width - 20 - 150, bottomY, 150, h);
        _install.SetBounds(_play.Left - gap - 152, bottomY, 152, h);
        _refresh.SetBounds(_install.Left - gap - 96, bottomY, 96, h);
        // Cancel sits exactly where Refresh is; Working shows one and hides the other.
        _cancel.SetBounds(_refresh.Left, bottomY, 96, h);
        // The status label stretches from x = 20 to 12 pixels short of Refresh, never narrower
        // than 60 pixels.
        _status.SetBounds(20, barTop + 12, Math.Max(60, _refresh.Left - 32), 24);
        _version.SetBounds(20, barTop + 38, 260, 16);
        foreach (var page in _pages) LayoutPage(page);
    }

    /// <summary>
    /// Places each page's children by the Tag strings that SettingsPage, HelpPage and LaterPage
    /// set; controls with neither tag nor a list type keep the bounds they were created with, as on
    /// the account page.
    /// </summary>
    void LayoutPage(Panel page)
    {
        // The intro label keeps its own fixed rectangle; anything else fills to the bottom with a
        //  top margin.
        bool hasIntro = false;
        foreach (Control c in page.Controls)
        {
            if (c.Tag as string == "intro") { hasIntro = true; c.SetBounds(24, 52, Math.Max(1, page.Width - 48), BarH); }
        }
        // With an intro, which occupies 52 to 128, lists start at 136; without one they start
        // under the title at 52.
        int listTop = hasIntro ? 136 : 52;
        foreach (Control c in page.Controls)
        {
            // Lists and grids run edge to edge across the page and down to its bottom, with no
            // side margin.
            if (c is Ledger ll) ll.SetBounds(0, listTop, Math.Max(1, page.Width), Math.Max(1, page.Height - listTop));
            else if (c is Grid g) g.SetBounds(0, listTop, Math.Max(1, page.Width), Math.Max(1, page.Height - listTop));
            else if (c.Tag as string == "fill") c.SetBounds(24, 52, Math.Max(1, page.Width - 48), Math.Max(1, page.Height - 60));
        }
    }

    /// <summary>
    /// Any index outside the array hides all pages.
    /// </summary>
    void ShowPage(int i)
    {
        for (int p = 0; p < _pages.Length; p++)
        {
            _pages[p].Visible = p == i;
        }
    }

    /// <summary>
    /// Paints the realm name, the signed-in user, the realm address and a coloured up/down marker;
    /// all of it comes from _manifest and _auth, so the header is invalidated whenever those
    /// change.
    /// </summary>
    void PaintHeader(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Slab);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Before a manifest has loaded, the header shows the fixed fallback name.
        string name = _manifest?.Realm?.Name ?? "WotLK-Playerbots";
        using (var brush = new SolidBrush(Theme.Parchment))
        {
            g.DrawString(name, _hero, brush, 18, 18);
        }

        if (!string.IsNullOrWhiteSpace(_auth.Username))
        {
            float nameWidth = g.MeasureString(name, _hero).Width;
            // The signed-in label starts 10 pixels right of the measured name, and its y places
            // its bottom near the bottom of the large name's line.
            Theme.DrawTracked(g, $"SIGNED IN AS {_auth.Username.ToUpperInvariant()}", Theme.Label, Theme.Bronze, 18 + nameWidth + 10, 18 + _hero.Height - Theme.Label.Height - 5, 1.5f);
        }

        var address = _manifest?.Realm?.Realmlist;
        TextRenderer.DrawText(g, address ?? "realm address not published yet", Theme.Mono,
            new Rectangle(21, 56, Math.Max(1, _header.Width - 240), 20), Theme.Ash,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // Realm.Up is three-state: true and false pick frost or ember, and null (or no manifest)
        // shows ash with "state unknown".
        var (dot, word) = _manifest?.Realm?.Up is { } up
            ? up ? (Theme.Frost, "realm up") : (Theme.Ember, "realm down")
            : (Theme.Ash, "state unknown");
        float wordSize = Theme.MeasureTracked(g, word.ToUpperInvariant(), Theme.Label, 1.6f);
        // The word is right-aligned 20 pixels from the header's edge, and the 8-pixel dot is drawn
        // 18 pixels to its left.
        float wordX = _header.Width - 20 - wordSize;
        Theme.DrawTracked(g, word.ToUpperInvariant(), Theme.Label, dot, wordX, 30, 1.6f);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var fill = new SolidBrush(dot))
        {
            g.FillEllipse(fill, wordX - 18, 32, 8, 8);
        }
        g.SmoothingMode = SmoothingMode.Default;

        // A single hairline for separation; no gradients, no pips.
        using (var pen = new Pen(Theme.BronzeDim))
        {
            g.DrawLine(pen, 0, _header.Height - 1, _header.Width, _header.Height - 1);
        }
    }

    /// <summary>
    /// The title is drawn on every paint with the current _pageTitle, so a rebuilt font appears
    /// after the page is invalidated.
    /// </summary>
    Panel NewPage(string title)
    {
        var p = new Panel { BackColor = Theme.Nightstone, Visible = false };
        Theme.Buffer(p);
        p.Paint += (_, e) =>
        {
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var b = new SolidBrush(Theme.Parchment);
            e.Graphics.DrawString(title, _pageTitle, b, 18, 16);
        };
        return p;
    }

    Panel GamePage()
    {
        var page = NewPage("Your installation");
        page.Controls.Add(_gameList);
        return page;
    }

    Panel AddonsPage()
    {
        var page = NewPage("Addons");
        page.Controls.Add(_addonList);
        return page;
    }

    Panel SettingsPage()
    {
        var page = NewPage("Settings");
        page.Controls.Add(new Label
        {
            Tag = "intro",
            ForeColor = Theme.Ash,
            Font = Theme.Body,
            BackColor = Theme.Nightstone,
            Text = "Where the game folder, the download location and how updates are applied will live.\n\nNothing here yet. The game folder is on the Game page.",
        });
        page.Controls.Add(_patchList);
        return page;
    }

    Panel HelpPage()
    {
        var page = NewPage("Help");
        page.Controls.Add(new Label
        {
            Tag = "intro",
            ForeColor = Theme.Ash,
            Font = Theme.Body,
            BackColor = Theme.Nightstone,
            Text = "Connecting, addons, and what to do when the realm will not let you in are covered by the portal's Help menu.\n\nBelow is what this realm actually runs. Hover the (i) for what a module does; Open goes to its source.",
        });
        page.Controls.Add(_moduleGrid);
        return page;
    }

    /// <summary>
    /// Rebuilds the Help page's module grid from the manifest; with no manifest or no modules the
    /// grid is simply left empty.
    /// </summary>
    void RefillModules()
    {
        _moduleGrid.Clear();
        foreach (var m in _manifest?.Modules ?? new List<Manifest.Module>())
        {
            // Enabled is three-state: true gives "on" and Live, false gives "off" and Quiet, and
            // null gives "installed" and Neutral.
            var (state, tone) = m.Enabled is { } on
                ? (on ? "on" : "off", on ? Tone.Live : Tone.Quiet)
                : ("installed", Tone.Neutral);
            bool link = !string.IsNullOrWhiteSpace(m.Url);
            _moduleGrid.Add(new Grid.Cell
            {
                Label = m.Name ?? m.Id ?? "?",
                State = state,
                Tone = tone,
                Description = string.IsNullOrWhiteSpace(m.Description) ? (string.IsNullOrWhiteSpace(m.Id) ? null : m.Id)
                    : m.Description + (string.IsNullOrWhiteSpace(m.Id) ? "" : "\n\n" + m.Id) + (link ? "\n\nClick to open its source." : ""),
                OnClick = link ? () => Open(m.Url) : null,
                Why = link ? null : "No source link published for this module.",
            });
        }
        _moduleGrid.Done();
    }

    /// <summary>
    /// Makes a page with one body label tagged "fill", which LayoutPage stretches to the page's
    /// width and height.
    /// </summary>
    Panel LaterPage(string title, string what, string meanwhile)
    {
        var page = NewPage(title);
        var body = new Label
        {
            Tag = "fill",
            ForeColor = Theme.Ash,
            Font = Theme.Body,
            BackColor = Theme.Nightstone,
            Text = what + "\n\n" + meanwhile,
        };
        page.Controls.Add(body);
        return page;
    }

    /// <summary>
    /// Both buttons open the same portal account page; the controls have fixed bounds and no tag,
    /// so LayoutPage leaves them where they are.
    /// </summary>
    Panel AccountPage()
    {
        var page = NewPage("Your account");
        var lead = new Label
        {
            Bounds = new Rectangle(20, 56, 520, 60),
            ForeColor = Theme.Ash,
            Font = Theme.Body,
            BackColor = Theme.Nightstone,
            Text = "Your characters, your password and the addresses allowed to reach the realm all live on the portal. The launcher opens it rather than keeping a second copy.",
        };
        var sign = new ActionButton("Open my account") { Bounds = new Rectangle(20, 130, 180, 38) };
        sign.Click += (_, _) => Open(AccountUrl);
        var address = new ActionButton("My address changed") { Bounds = new Rectangle(212, 130, 190, 38) };
        address.Click += (_, _) => Open(AccountUrl);
        page.Controls.AddRange(new Control[] { lead, sign, address });
        return page;
    }

    /// <summary>
    /// Accepts only absolute http or https addresses; anything else, or a failure to start the
    /// browser, is reported in a message box rather than thrown.
    /// </summary>
    static void Open(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            MessageBox.Show("Not a web address: " + url, "Could not open the browser");
            return;
        }
        try { ShellOpen(uri.AbsoluteUri); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Could not open the browser"); }
    }

    /// <summary>Mono's shell execute opens neither web addresses nor folders: there xdg-open does.</summary>
    internal static void ShellOpen(string target) =>
        Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + target + "\"")
            : new ProcessStartInfo(target) { UseShellExecute = true });

    /// <summary>
    /// Returns null when the file is missing, is not valid JSON, has no gameDir, or holds a gameDir
    /// that is not a string, since GetString throws for those and the catch turns every failure
    /// into null.
    /// </summary>
    string LoadSettings()
    {
        try
        {
            if (!File.Exists(SettingsFile)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            return doc.RootElement.TryGetProperty("gameDir", out var g) ? g.GetString() : null;
        }
        catch { return null; }
    }

    void SaveSettings()
    {
        // Rewrites the whole file with gameDir as its only property; a failure is only shown in
        // the status line.
        try { File.WriteAllText(SettingsFile, JsonSerializer.Serialize(new { gameDir = _gameDir }, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) { Say($"could not save settings: {ex.Message}"); }
    }

    void Say(string text) => _status.Text = text;

    /// <summary>
    /// A missing folder is refused, a non-empty folder without Wow.exe needs the player's
    /// confirmation, and game or empty folders are taken as they are. Any refusal or cancel returns
    /// with _gameDir unchanged, which the callers check for.
    /// </summary>
    void PickFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose your World of Warcraft folder, or an empty folder to install into",
            ShowNewFolderButton = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        var kind = GameFolder.Classify(dialog.SelectedPath);
        if (kind is GameFolder.Kind.Missing or GameFolder.Kind.Occupied)
        {
            if (kind == GameFolder.Kind.Missing)
            {
                MessageBox.Show(this, $"That folder does not exist.", "Cannot use that folder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (MessageBox.Show(this,
                    "That folder has files in it but no Wow.exe.\n\n" + dialog.SelectedPath + "\n\nInstall here anyway? Files will be unpacked into it.",
                    "Not a game folder yet", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
        }

        _gameDir = dialog.SelectedPath;
        Log.Write($"game folder chosen: {_gameDir} [{GameFolder.Classify(_gameDir)}]");
        SaveSettings();
        // A newly chosen folder may carry the game's typeface, so the fonts are rebuilt and the
        // header and every page repainted.
        if (Theme.TryWearGameFont(_gameDir))
        {
            RemakeDisplayFonts();
            _header.Invalidate();
            foreach (var p in _pages) p.Invalidate();
        }

        Refill();
    }

    /// <summary>
    /// Chooses a message from the innermost exception: certificate failures (an
    /// AuthenticationException, or a message mentioning a remote certificate or SSL) get the clock
    /// and root-certificate advice with this PC's date; cancellations read as timeouts; anything
    /// else returns its raw message. The certificate test comes first, so a cancellation whose
    /// message mentions SSL gets the certificate text.
    /// </summary>
    string Explain(Exception ex, string host)
    {
        var root = ex.GetBaseException();
        bool certificate = root is System.Security.Authentication.AuthenticationException
            || root.Message.Contains("remote certificate", StringComparison.OrdinalIgnoreCase)
            || root.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase);
        if (certificate)
        {
            return
                $"Could not verify the secure connection to {host}.\n\n" +
                $"This PC's date is {DateTime.Now:dddd d MMMM yyyy, HH:mm}.\n\n" +
                "Two things cause this, both on this PC rather than the server:\n\n" +
                "  1. The clock is wrong. If the date above is not today, fix it — a certificate " +
                "issued this week looks invalid to a PC set to last month.\n\n" +
                "  2. Windows is missing current root certificates. Install pending Windows " +
                "updates and restart.\n\n" +
                $"To tell them apart, open https://{host} in Edge. If Edge also complains, it is " +
                "this PC. If Edge is fine, send this message on.\n\n" +
                "Technical detail: " + root.Message;
        }
        if (root is TaskCanceledException or OperationCanceledException)
        {
            return $"The connection to {host} timed out.\n\nTechnical detail: " + root.Message;
        }
        return root.Message;
    }

    /// <summary>
    /// Fetches the manifest, logs every published file, then refreshes the content index and
    /// patches, checks the launcher version and rebuilds the rows. If the fetch throws, _manifest
    /// keeps its earlier value and Refill is not called, so the screen stays as it was.
    /// </summary>
    async Task LoadAsync()
    {
        try
        {
            Say("reading the manifest…");
            Log.Write("GET " + ManifestUrl);
            // The manifest is assigned before it is logged; the log line below reads Groups
            // directly, so the manifest is expected to carry that list.
            _manifest = await Manifest.FetchAsync(ManifestUrl, _http);
            Log.Write($"manifest v{_manifest.Version} generated {_manifest.Generated}; " +
                $"realm {_manifest.Realm?.Name} at {_manifest.Realm?.Realmlist} " +
                $"(up={_manifest.Realm?.Up?.ToString() ?? "unknown"}); {_manifest.Groups.Count} group(s)");
            foreach (var g in _manifest.Groups)
            {
                foreach (var f in g.Files)
                {
                    Log.Write($"  [{g.Id}] {f.Name} -> {f.Url ?? "(no link)"}" +
                        (f.IsBrowserOnly ? "  (host serves a page, not a file)" : "") +
                        (string.IsNullOrWhiteSpace(f.Sha256) ? "  (no hash published)" : ""));
                }
            }
            _header.Invalidate();
            Say($"manifest generated {_manifest.Generated}");
            // Which client the public list expects, so install knows how much it has to move.
            // Fetched before Refill so the rows show it. A failure is not fatal.
            await RefreshContentAsync();
            // With byHand false this only updates the update chip and the status line; it never
            // downloads. A manual check calls LoadAsync, which comes back here with false, so the
            // two do not loop.
            await CheckForUpdateAsync(false);
            Refill();
        }
        catch (Exception ex)
        {
            // Every failure in this block is reported against the manifest's host, even when a
            // later step threw.
            var host = new Uri(ManifestUrl).Host;
            Log.Error($"fetching the manifest from {host}", ex);
            Say($"could not reach {host} — " + ex.GetBaseException().Message);
            _header.Invalidate();
            MessageBox.Show(this, Explain(ex, host), "Could not reach the realm",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Rebuilds the Game and Addons lists from scratch, then the patch list and module grid, then
    /// the Play and Install buttons, all from fields; each list is cleared first and closed with
    /// Done.
    /// </summary>
    void Refill()
    {
        // The folder's kind drives the folder row, whether a realm address can be read, and both
        // bottom buttons.
        var kind = GameFolder.Classify(_gameDir);
        _gameList.Clear();
        _gameList.Add(new Ledger.Row { Label = "Setup", Header = true });
        _gameList.Add(new Ledger.Row
        {
            Label = "Game folder",
            Mono = kind != GameFolder.Kind.Missing,
            State = kind switch
            {
                GameFolder.Kind.Game => _gameDir,
                GameFolder.Kind.Empty => _gameDir + "   (empty — the client installs here)",
                GameFolder.Kind.Occupied => _gameDir + "   (no Wow.exe here yet)",
                _ => "not chosen yet — click to pick where the game is, or an empty folder",
            },
            Tone = kind switch
            {
                GameFolder.Kind.Game => Tone.Neutral,
                GameFolder.Kind.Missing => Tone.Bad,
                _ => Tone.Warn,
            },
            OnClick = PickFolder,
        });

        var wanted = _manifest?.Realm?.Realmlist;
        var current = kind == GameFolder.Kind.Missing ? null : GameFolder.CurrentRealmlist(_gameDir);
        // The comparison ignores case; if either side is missing the row counts as not aligned and
        // is not shown with a check mark.
        bool aligned = current != null && wanted != null && current.Equals(wanted, StringComparison.OrdinalIgnoreCase);
        _gameList.Add(new Ledger.Row
        {
            Label = "Realm address",
            Mono = current != null,
            State = current == null
                ? (kind == GameFolder.Kind.Missing ? "set once you choose a folder" : "not set yet — Install / update writes it")
                : aligned ? $"{current}   ✓" : $"{current}   (should be {wanted ?? "?"})",
            Tone = current == null ? Tone.Quiet : aligned ? Tone.Live : Tone.Warn,
        });
        // The Config.wtf warning row only appears for a folder with Wow.exe, and only when it
        // names a realm different from the published one.
        if (kind == GameFolder.Kind.Game)
        {
            // Config.wtf is applied after realmlist.wtf, so a stray line there silently wins.
            string over = GameFolder.ConfigOverride(_gameDir);
            if (over != null && wanted != null && !over.Equals(wanted, StringComparison.OrdinalIgnoreCase))
            {
                _gameList.Add(new Ledger.Row { Label = "Config.wtf", State = $"overrides the realm address with {over} — remove that line", Tone = Tone.Bad });
            }
        }
        _gameList.Add(new Ledger.Row { Label = "Client files", Header = true });
        // Sign-in comes first, then the missing-index case; only with an index are the Published,
        // On this PC and Verify rows shown.
        if (_needSignIn)
        {
            _gameList.Add(new Ledger.Row { Label = "Sign in", State = "sign in with your realm account to see what you need", Tone = Tone.Warn, OnClick = () => SignInAsync() });
        }
        else if (_content == null)
        {
            _gameList.Add(new Ledger.Row { Label = "Published", State = "nothing published yet — the realm has not put a client up", Tone = Tone.Quiet });
        }
        else
        {
            _gameList.Add(new Ledger.Row
            {
                Label = "Published",
                State = $"{_content.Count} files, {_content.Bytes / 1073741824.0:0.00} GiB" + (_auth.Username == null ? "" : $"   ·   signed in as {_auth.Username}"),
                Tone = Tone.Quiet,
            });
            _gameList.Add(new Ledger.Row
            {
                Label = "On this PC",
                State = _plan is null
                    ? "not checked yet — click to compare with what is published"
                    : _plan.NothingToDo
                        ? $"up to date — {_plan.UpToDate} file(s) verified"
                        : $"{_plan.Download.Count} file(s) missing or wrong — {_plan.Bytes / 1073741824.0:0.00} GiB to download",
                Tone = _plan is null ? Tone.Quiet : _plan.NothingToDo ? Tone.Live : Tone.Warn,
                OnClick = () => CheckAsync(false),
            });
            _gameList.Add(new Ledger.Row
            {
                Label = "Verify",
                State = "read every file and re-download anything that does not match",
                Tone = Tone.Quiet,
                OnClick = () => CheckAsync(true),
            });
        }
        _addonList.Clear();
        var files = new List<(Manifest.Group G, Manifest.Item F)>();
        if (_manifest != null)
        {
            foreach (var g in _manifest.Groups)
            {
                foreach (var f in g.Files) files.Add((g, f));
            }
        }

        // Files in the group with id "addons" go to the Addons page; files in every other group
        // become Download rows on the Game page.
        var installers = files.Where(x => x.G.Id != "addons").ToList();
        var addons = files.Where(x => x.G.Id == "addons").ToList();
        if (installers.Count > 0)
        {
            _gameList.Add(new Ledger.Row { Label = "Download", Header = true });
            foreach (var (_, f) in installers)
            {
                _gameList.Add(FileRow(f));
            }
        }

        // Addons are split by their Ours flag into two sections; the "Nothing published" row
        // appears only when both are empty.
        var ours = addons.Where(x => x.F.Ours).Select(x => x.F).ToList();
        var others = addons.Where(x => !x.F.Ours).Select(x => x.F).ToList();
        if (ours.Count > 0)
        {
            _addonList.Add(new Ledger.Row { Label = "Our addons", Header = true });
            foreach (var f in ours) _addonList.Add(AddonRow(f));
        }

        if (others.Count > 0)
        {
            _addonList.Add(new Ledger.Row { Label = "Other addons", Header = true });
            foreach (var f in others) _addonList.Add(AddonRow(f));
        }

        if (ours.Count == 0 && others.Count == 0)
        {
            _addonList.Add(new Ledger.Row { Label = "Nothing published", State = "no addons are switched on in the portal yet", Tone = Tone.Quiet });
        }
        _gameList.Done();
        _addonList.Done();
        RefillPatches();
        RefillModules();
        // Play needs a folder with Wow.exe, while Install only needs a folder that exists.
        _play.Enabled = kind == GameFolder.Kind.Game;
        _install.Enabled = kind != GameFolder.Kind.Missing;
    }

    /// <summary>
    /// The state key is "addon:" plus Id, else Name, else "?", matching what InstallAddonAsync and
    /// InstallAsync write. With a published hash the recorded hash decides between not installed,
    /// up to date and update available; without one a record only says it was installed here once.
    /// </summary>
    Ledger.Row AddonRow(Manifest.Item f)
    {
        string key = $"addon:{f.Id ?? f.Name ?? "?"}";
        _state.Files.TryGetValue(key, out var recorded);
        string state;
        Tone tone;
        if (!string.IsNullOrWhiteSpace(f.Sha256))
        {
            if (recorded == null)
            {
                state = "not installed";
                tone = Tone.Warn;
            }
            else if (recorded.Sha256.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                state = "installed · up to date";
                tone = Tone.Live;
            }
            else
            {
                state = "update available";
                tone = Tone.Warn;
            }
        }
        else if (recorded != null)
        {
            state = "installed here once — no checksum published, so this cannot be checked";
            tone = Tone.Quiet;
        }
        else
        {
            state = "no checksum published — download it and keep track yourself";
            tone = Tone.Quiet;
        }
        // Tag carries the manifest item so InstallAsync can find this row among the list's rows.
        return new Ledger.Row
        {
            Label = f.Name ?? f.Id ?? "?",
            State = state,
            Tone = tone,
            Tag = f,
            Description = string.IsNullOrWhiteSpace(f.Description) ? null : f.Description,
            Buttons =
            {
                new Ledger.RowButton
                {
                    // Install is enabled only for an internally hosted URL and Open only for an
                    // external page; a disabled button shows its Why text.
                    Label = "Install",
                    Enabled = !string.IsNullOrWhiteSpace(f.UrlInternal),
                    Why = "Only addons we host can be installed from here.",
                    OnClick = () => InstallAddonAsync(f),
                },
                new Ledger.RowButton
                {
                    Label = "Open",
                    Enabled = !string.IsNullOrWhiteSpace(f.UrlExternal),
                    Why = "This addon has no external page.",
                    OnClick = () => Open(f.UrlExternal),
                },
            },
        };
    }

    /// <summary>
    /// Downloads an addon archive into the downloads folder under its Id (or name) with ".zip",
    /// passing the published hash to the downloader, then unpacks it under the game folder. Without
    /// a game folder the picker opens first, and the install stops if no usable folder results.
    /// </summary>
    async Task InstallAddonAsync(Manifest.Item f)
    {
        if (string.IsNullOrWhiteSpace(f.UrlInternal)) return;
        if (GameFolder.Classify(_gameDir) == GameFolder.Kind.Missing)
        {
            PickFolder();
            // A cancelled or refused pick leaves _gameDir unchanged, so it is classified again.
            if (GameFolder.Classify(_gameDir) == GameFolder.Kind.Missing) return;
        }

        _cts = new CancellationTokenSource();
        Working(true);
        try
        {
            string name = f.Name ?? f.Id ?? "addon";
            var progress = new Progress<Progress>(p =>
            {
                _strip.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
                string rate = p.Rate > 0 ? $"   ·   {p.Rate / 1048576.0:0.0} MB/s" : "";
                Say($"{name} — {p.Done / 1048576.0:0.0} / {p.Total / 1048576.0:0.0} MB{rate}");
            });
            // Kept so the error message can name the host if the download fails.
            _lastHost = new Uri(f.UrlInternal).Host;
            string tmp = Path.Combine(Paths.Downloads, (f.Id ?? name) + ".zip");
            Log.Write($"installing addon {name} from {f.UrlInternal}");
            await Downloader.FetchAsync(_http, f.UrlInternal, tmp, f.Sha256, progress, _cts.Token);
            // Unpack always, even when the archive turns out to be one we already have, so a click
            // here is always a repair too.
            Downloader.Unpack(tmp, InsideGameDir(f.Path ?? "Interface/AddOns"), progress);
            // A record is written only when a hash is published, since AddonRow compares only
            // hashes; its size is the archive's, and its Mtime is 0.
            if (!string.IsNullOrWhiteSpace(f.Sha256))
            {
                _state.Files[$"addon:{f.Id ?? name}"] = new LocalState.Record
                {
                    Size = new FileInfo(tmp).Length, Mtime = 0, Sha256 = f.Sha256,
                };
                _state.Save();
            }
            Log.Write($"addon {name} installed and verified");
            Say($"{name} installed");
        }
        catch (OperationCanceledException) { Say("stopped"); }
        catch (Exception ex)
        {
            Log.Error("installing an addon", ex);
            MessageBox.Show(this, Explain(ex, _lastHost ?? "the realm"), "Could not install the addon", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Working(false);
            // Runs after success, cancel or failure, so the addon row's state is recomputed from
            // _state each time.
            Refill();
        }
    }

    /// <summary>
    /// Browser-only items are marked Warn ahead of everything else; the rest are Quiet without a
    /// folder or link and Neutral when they are ready.
    /// </summary>
    Ledger.Row FileRow(Manifest.Item f)
    {
        var row = new Ledger.Row { Label = f.Name ?? f.Id ?? "?", Tag = f, State = StateOf(f) };
        row.Tone = f.IsBrowserOnly ? Tone.Warn
            : GameFolder.Classify(_gameDir) == GameFolder.Kind.Missing ? Tone.Quiet
            : string.IsNullOrWhiteSpace(f.Url) ? Tone.Quiet : Tone.Neutral;
        // A link that opens a page is not a download; send it to the browser rather than
        // leaving a dead row.
        if (f.IsBrowserOnly && !string.IsNullOrWhiteSpace(f.Url))
        {
            row.OnClick = () => Open(f.Url);
            row.OnDoubleClick = () => Open(f.Url);
        }
        return row;
    }

    /// <summary>
    /// Checks run in a fixed order, so a browser-only item says so even when no folder is chosen.
    /// </summary>
    string StateOf(Manifest.Item f)
    {
        if (f.IsBrowserOnly) return "this host serves a page, not a file — click to open it";
        if (GameFolder.Classify(_gameDir) == GameFolder.Kind.Missing) return "choose a folder first";
        if (string.IsNullOrWhiteSpace(f.Url)) return "no link published yet";
        return string.IsNullOrWhiteSpace(f.Sha256) ? "ready to install (no hash published — cannot verify)" : "ready to install";
    }

    /// <summary>
    /// Replaces the launcher's own executable with <paramref name="staged"/>, on the assumption
    /// that Windows lets a running image be renamed -- which it does.
    /// </summary>
    bool SwapInPlace(string staged, string version)
    {
        string exe = Paths.Exe;
        string previous = Path.Combine(Paths.Updates, "previous.exe");
        // File.Move throws when the destination exists, so an earlier previous.exe has to go
        // first; if it cannot be deleted, the move below fails and is logged.
        try { if (File.Exists(previous)) File.Delete(previous); }
        catch (Exception ex) { Log.Write($"could not clear the previous build: {ex.Message}"); }
        try
        {
            File.Move(exe, previous);
        }
        catch (Exception ex)
        {
            Log.Error("moving the running launcher aside", ex);
            return false;
        }
        try
        {
            File.Move(staged, exe);
            Log.Write($"replaced {exe} with version {version}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("putting the new launcher in place", ex);
            try { File.Move(previous, exe); Log.Write("rolled back; the old launcher is intact"); }
            catch (Exception rb) { Log.Error("ROLLBACK FAILED -- launcher is at " + previous, rb); }
            return false;
        }
    }

    /// <summary>
    /// Deletes every launcher build in the updates folder except the running one. Called at
    /// startup.
    /// </summary>
    static void SweepUpdates()
    {
        try
        {
            foreach (var f in Directory.GetFiles(Paths.Updates, "*.exe"))
            {
                if (string.Equals(f, Paths.Exe, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(f); Log.Write("removed old build " + Path.GetFileName(f)); }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Clears the index, the plan and the sign-in flag before fetching, so a failure shows "nothing
    /// published" rather than old counts. It passes CancellationToken.None, so the Cancel button
    /// does not stop this fetch.
    /// </summary>
    async Task RefreshContentAsync()
    {
        _content = null;
        _plan = null;
        _needSignIn = false;
        try
        {
            Log.Write("GET " + ContentUrl);
            _content = await ContentIndex.FetchAsync(_http, ContentUrl, _auth.Token, CancellationToken.None);
            Log.Write($"content index: {_content.Count} file(s), {_content.Bytes / 1073741824.0:0.00} GiB, base {_content.Base}");
            await LoadPatchesAsync(_content);
        }
        catch (NotSignedInException)
        {
            _needSignIn = true;
            Log.Write("the content index needs a sign-in");
        }
        catch (Exception ex)
        {
            // Leave the rest of the screen working.
            Log.Error("fetching the content index", ex);
        }
    }

    /// <summary>
    /// Reads the portal's list of optional client patches from the published readme and sizes
    /// each one from the content index.
    /// </summary>
    async Task LoadPatchesAsync(ContentIndex ix)
    {
        _patches.Clear();
        try
        {
            var readme = ix.Files.FirstOrDefault(f => Patch.IsOptional(f.Path) && f.Path.EndsWith("readme.txt", StringComparison.OrdinalIgnoreCase));
            if (readme?.Url == null)
            {
                Log.Write("no patch readme published — Patches section stays empty");
                return;
            }

            // The rest runs back on the UI thread, which also reads _patches when it rebuilds the rows.
            var parsed = Patch.Parse(await _http.GetStringAsync(readme.Url));
            foreach (var p in parsed)
            {
                foreach (var file in p.Files)
                {
                    // The index path has the optional prefix on it; match ignoring that much
                    var entry = ix.Files.FirstOrDefault(f => Patch.IsOptional(f.Path) && f.Path.EndsWith("/" + file, StringComparison.OrdinalIgnoreCase));
                    // A file with no index entry adds nothing, so Bytes counts only the published
                    // files; PatchRow disables Download when any file lacks an entry.
                    if (entry != null) p.Bytes += entry.Size;
                }
            }
            _patches.AddRange(parsed);
            Log.Write($"patches published: {_patches.Count} set(s), {Patch.Human(_patches.Sum(x => x.Bytes))} in total");
        }
        catch (Exception ex)
        {
            Log.Error("reading the patch list", ex);
        }
    }

    /// <summary>
    /// Same suffix rule as the sizing loop; returns null while no content index is loaded.
    /// </summary>
    ContentIndex.Entry PatchEntry(string file) =>
        _content?.Files.FirstOrDefault(f => Patch.IsOptional(f.Path) && f.Path.EndsWith("/" + file, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rebuilds the patch list alone, so toggles and patch downloads can refresh it without
    /// rebuilding the other pages.
    /// </summary>
    void RefillPatches()
    {
        _patchList.Clear();
        _patchList.Add(new Ledger.Row { Label = "Patches", Header = true });
        if (_patches.Count == 0)
        {
            _patchList.Add(new Ledger.Row
            {
                Label = "Optional HD patches",
                State = _needSignIn ? "sign in to see what is published" : "none published, or the list could not be read",
                Tone = Tone.Quiet,
            });
            _patchList.Done();
            return;
        }

        foreach (var p in _patches) _patchList.Add(PatchRow(p));
        _patchList.Done();
    }

    /// <summary>
    /// Reads the patch's state from the game folder at build time and turns it into the row text,
    /// the tone and two buttons.
    /// </summary>
    Ledger.Row PatchRow(Patch p)
    {
        var state = Patch.StateOf(p, _gameDir);
        var (word, colour) = state switch
        {
            Patch.State.Enabled => ("enabled — the client loads it", Tone.Live),
            Patch.State.Disabled => ("downloaded, not enabled", Tone.Neutral),
            Patch.State.Partial => ("half-moved — toggle it once to settle it", Tone.Warn),
            _ => (p.Bytes > 0 ? $"not downloaded · {Patch.Human(p.Bytes)}" : "not downloaded", Tone.Quiet),
        };
        var names = string.Join(", ", p.Files);
        var row = new Ledger.Row
        {
            Label = p.Name,
            State = word,
            Tone = colour,
            Tag = p,
            Description = names + (p.Bytes > 0 ? "   ·   " + Patch.Human(p.Bytes) : "")
                + (string.IsNullOrWhiteSpace(p.Credit) ? "" : "   ·   by " + p.Credit)
                + "\n\nEnabled files sit in Data and are loaded by the game; disabled ones wait in Data\\Patches.",
        };
        // The buttons count a folder as usable when it exists at all, not only when it has
        // Wow.exe.
        bool have = GameFolder.Classify(_gameDir) != GameFolder.Kind.Missing;
        row.Buttons.Add(new Ledger.RowButton
        {
            Label = state == Patch.State.Enabled ? "Disable" : "Enable",
            Enabled = have && state != Patch.State.NotInstalled,
            Why = state == Patch.State.NotInstalled ? "Download it first." : "Choose the game folder first.",
            OnClick = () => TogglePatch(p),
        });
        row.Buttons.Add(new Ledger.RowButton
        {
            Label = "Download",
            Enabled = have && state == Patch.State.NotInstalled && p.Files.All(f => PatchEntry(f) != null),
            Why = !have ? "Choose the game folder first." : state != Patch.State.NotInstalled ? "Already downloaded." : "This patch is not published for download.",
            OnClick = () => DownloadPatchAsync(p),
        });
        return row;
    }

    /// <summary>
    /// The current state is read again on click rather than taken from when the row was built, so a
    /// toggle that only half-moved the files is settled by the next toggle. A failure shows the
    /// message with a hint to close the game, and the list is rebuilt either way.
    /// </summary>
    void TogglePatch(Patch p)
    {
        if (_gameDir == null) { PickFolder(); if (_gameDir == null) return; }
        try
        {
            bool disable = Patch.StateOf(p, _gameDir) == Patch.State.Enabled;
            string about = disable ? Patch.Disable(p, _gameDir) : Patch.Enable(p, _gameDir);
            Log.Write(about);
            Say($"{about} — restart the game for it to take effect");
        }
        catch (Exception ex)
        {
            Log.Error($"moving {p.Name}", ex);
            MessageBox.Show(this, ex.GetBaseException().Message + "\n\nClose the game before changing patches: the client holds these files open while it runs.",
                "Could not change that patch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        RefillPatches();
    }

    /// <summary>
    /// Downloads each file of the patch to Patch.DownloadTarget, creating its directory first; a
    /// file with no index entry or URL is skipped without a message. Cancel and errors only reach
    /// the status line.
    /// </summary>
    async Task DownloadPatchAsync(Patch p)
    {
        if (_gameDir == null) { PickFolder(); if (_gameDir == null) return; }
        _cts = new CancellationTokenSource();
        Working(true);
        try
        {
            foreach (var file in p.Files)
            {
                var entry = PatchEntry(file);
                // Skips a file without an index entry or URL, so a patch can finish with some
                // files not downloaded.
                if (entry?.Url == null) continue;
                var target = Patch.DownloadTarget(_gameDir, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                Say($"downloading {file}…");
                Log.Write($"GET {entry.Url} -> {target}");
                var progress = new Progress<Progress>(pr =>
                {
                    _strip.Value = pr.Total > 0 ? (double)pr.Done / pr.Total : 0;
                    Say($"{p.Name} · {file} · {Patch.Human(pr.Done)} of {Patch.Human(pr.Total)}" + (pr.Rate > 0 ? $" · {pr.Rate / 1048576.0:0.0} MB/s" : ""));
                });
                await Downloader.FetchAsync(_http, entry.Url, target, entry.Sha256, progress, _cts.Token);
                Log.Write($"{file} done, sha256 {entry.Sha256}");
            }
            Say($"{p.Name} downloaded — enable it when you want it");
        }
        catch (OperationCanceledException) { Say("download stopped"); }
        catch (Exception ex)
        {
            Log.Error($"downloading {p.Name}", ex);
            Say("could not download — " + ex.GetBaseException().Message);
        }
        finally
        {
            Working(false);
            RefillPatches();
        }
    }

    /// <summary>
    /// Places the update chip to the left of the log chip, as wide as its text needs.
    /// </summary>
    void FitUpdateChip()
    {
        if (_logChip.Width == 0) return;
        int width = 82;
        try
        {
            using var g = _header.CreateGraphics();
            width = _updateChip.PreferredWidth(g);
        }
        catch { }
        _updateChip.SetBounds(Math.Max(0, _logChip.Left - 12 - width), 54, width, 22);
        _updateChip.Invalidate();
    }

    /// <summary>
    /// Updates the chip from the launcher version in the manifest. Only a manual check goes on,
    /// after the player's confirmation, to download the build for this process's bitness, swap it
    /// in and restart.
    /// </summary>
    async Task CheckForUpdateAsync(bool byHand)
    {
        // A manual check reloads the manifest first, so it compares against the latest published
        // version.
        if (byHand) await LoadAsync();
        var info = _manifest?.Launcher;
        var published = info?.Version;
        _updateChip.Newest = published;
        _updateChip.Available = Versions.IsNewer(published, Version);
        FitUpdateChip();
        _tips.SetToolTip(_updateChip, _updateChip.Available
            ? $"Version {published} is available — click to install it"
            : $"You are on {Version} — click to check again");
        Log.Write($"update check: running {Version}, realm publishes {published ?? "(nothing)"}");
        if (!_updateChip.Available)
        {
            if (byHand) Say(published == null ? "the realm does not publish a launcher version" : $"you are on the current version ({Version})");
            return;
        }

        Say($"version {published} is available — you are on {Version}");
        // An automatic check stops at the status message; it never asks or downloads.
        if (!byHand) return;
        var build = info.ForThisProcess();
        // ForThisProcess chooses a build by bitness; without a URL for that build the player is
        // told and nothing is downloaded.
        if (build?.Url == null)
        {
            MessageBox.Show(this, $"Version {published} is available, but no {(Environment.Is64BitProcess ? "64" : "32")}-bit " +
                "build is published for it.", "Update available", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, $"Version {published} is available. You are running {Version}.\n\n" +
            (string.IsNullOrWhiteSpace(info.Notes) ? "" : info.Notes + "\n\n") +
            "Download and install it now?\n\nThe launcher will replace itself and restart. Your settings, sign-in and game folder are kept.",
            "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;

        _cts = new CancellationTokenSource();
        Working(true);
        // Named per version, so a new copy cannot overwrite the image Windows is holding.
        // We swap over rather than overwrite.
        string staged = Path.Combine(Paths.Updates, $"WowLauncher-{published}.exe");
        try
        {
            var progress = new Progress<Progress>(p =>
            {
                _strip.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
                string rate = p.Rate > 0 ? $"   ·   {p.Rate / 1048576.0:0.0} MB/s" : "";
                Say($"downloading version {published} — {p.Done / 1048576.0:0.0} / {p.Total / 1048576.0:0.0} MB{rate}");
            });
            Log.Write($"downloading update {published} from {build.Url}");
            // The staged file is written to the updates folder with the published hash passed
            // along; SwapInPlace runs only after this returns.
            await Downloader.FetchAsync(_http, build.Url, staged, build.Sha256, progress, _cts.Token);
            Log.Write($"staged {staged}");

            // Swap ourselves out. Windows allows renaming the file that is running -- it only
            // refuses to overwrite it -- so move this exe aside and put the new one in its place,
            // then start it. Same path means the Desktop shortcut and taskbar pin keep working.
            // The `previous.exe` copy is the rollback: if anything between the two moves fails
            // the old launcher is still runnable under that name.
            if (SwapInPlace(staged, published))
            {
                // The new build sits at the same path, so it is started from Paths.Exe and this
                // process exits.
                Process.Start(new ProcessStartInfo(Paths.Exe) { UseShellExecute = true });
                Log.Write($"restarting into {published}");
                Application.Exit();
                return;
            }

            Say($"version {published} downloaded, but this copy could not be replaced");
            // If the swap failed, the player is offered a file-explorer window with the staged
            // build selected, to run by hand.
            if (MessageBox.Show(this, $"Version {published} is downloaded and its checksum matches, but this " +
                $"launcher could not replace itself.\n\n{staged}\n\nClose this window and " +
                "run that file instead.\n\nShow it now?", "Update downloaded",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + staged + "\"") { UseShellExecute = true }); }
                catch (Exception ex) { Log.Error("opening the folder", ex); }
            }
        }
        catch (OperationCanceledException) { Say("update download stopped"); }
        catch (Exception ex)
        {
            Log.Error("downloading the update", ex);
            // The error names the build's host, not the portal's.
            MessageBox.Show(this, Explain(ex, new Uri(build.Url).Host), "Could not download the update", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Working(false);
        }
    }

    /// <summary>
    /// Cancelling the dialog leaves the stored sign-in untouched; on success the token and name are
    /// saved, and the content index is fetched again with the new token before rows are rebuilt.
    /// </summary>
    async Task SignInAsync()
    {
        using var dlg = new SignInDialog(_http, LoginUrl, _auth.Username);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _auth.Token = dlg.Token;
        _auth.Username = dlg.Username;
        _auth.Save();
        Say($"signed in as {_auth.Username}");
        await RefreshContentAsync();
        Refill();
    }

    /// <summary>
    /// Builds the sync plan on a worker thread; a full repair reads every file, otherwise SyncPlan
    /// compares against the published index. It returns without doing anything while no index or
    /// folder is known; a cancel or failure leaves _plan null.
    /// </summary>
    async Task CheckAsync(bool repair)
    {
        if (_content == null || _gameDir == null) return;
        _cts = new CancellationTokenSource();
        Working(true);
        Say(repair ? "verifying every file…" : "checking what is missing…");
        Log.Write(repair ? "verify: reading every file" : "check: comparing against the published index");
        try
        {
            // SyncPlan calls this from the worker thread; BeginInvoke moves the progress update
            // back to the UI thread, which owns the strip and label.
            void Tell(string what, long done, long total)
            {
                BeginInvoke(() =>
                {
                    _strip.Value = total > 0 ? (double)done / total : 0;
                    double percent = total > 0 ? 100.0 * done / total : 0;
                    // With 1 GiB of 4 GiB read this shows "25%" and "1.00 of 4.00 GiB".
                    Say($"checking {what} — {percent:0}%   ·   {done / 1073741824.0:0.00} of {total / 1073741824.0:0.00} GiB");
                });
            }
            _plan = await Task.Run(() => SyncPlan.Build(_content, _gameDir, _state, repair, Tell, _cts.Token), _cts.Token);
            Log.Write($"check finished: {_plan.UpToDate} up to date, {_plan.Download.Count} to fetch, " +
                $"{_plan.Bytes / 1073741824.0:0.00} GiB, {_plan.Checked} read from disk");
            // Only the first 40 files to fetch are logged with their reasons; with 55 the log adds
            // "…and 15 more".
            foreach (var f in _plan.Download.Take(40))
            {
                Log.Write($"  to fetch: {f.Path}  ({f.Size} bytes)  — {_plan.WhyOf(f.Path)}");
            }
            if (_plan.Download.Count > 40) Log.Write($"  …and {_plan.Download.Count - 40} more");
            Say(_plan.NothingToDo
                ? $"all {_plan.UpToDate} client file(s) are present and verified"
                : $"{_plan.Download.Count} file(s) to download — {_plan.Bytes / 1073741824.0:0.00} GiB");
        }
        catch (OperationCanceledException) { Say("check stopped"); Log.Write("check cancelled"); }
        catch (Exception ex)
        {
            Log.Error("checking the client files", ex);
            Say("check failed: " + ex.GetBaseException().Message);
        }
        finally
        {
            Working(false);
            Refill();
        }
    }

    /// <summary>
    /// Brings the game folder up to the verified client, computing the plan first if the player
    /// has not already looked at it. Returns true when there is nothing more to fetch.
    /// </summary>
    async Task<bool> SyncClientAsync(IProgress<Progress> progress)
    {
        _clientFilesSynced = 0;
        if (_content == null || _gameDir == null) return true;
        // CheckAsync sets _plan, or leaves it null when the check was cancelled or failed; a null
        // plan then stops the install, and the check's own message stays. CheckAsync ends by
        // hiding Cancel; the install goes on, so Working shows it again.
        if (_plan == null) { await CheckAsync(false); Working(true); }
        if (_plan == null) return false;
        if (_plan.NothingToDo) return true;

        // A negative free value skips the check. The margin is 1 GiB: a 2 GiB plan needs 3 GiB
        // free, so 2.5 GiB free stops the install here.
        long free = SyncPlan.FreeSpace(_gameDir);
        // Headroom for growth between releases; below that the client stops mid-patch.
        if (free >= 0 && free < _plan.Bytes + 1024L * 1024 * 1024)
        {
            string msg = $"Not enough space on that drive.\n\nNeeded: {(_plan.Bytes + 1024L * 1024 * 1024) / 1073741824.0:0.0} GiB\nFree:   {free / 1073741824.0:0.0} GiB";
            Log.Write("aborted: " + msg.Replace("\n", " "));
            MessageBox.Show(this, msg, "Not enough space", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Progress is totalled across files: with files of 100 MB and 50 MB, 20 MB into the second
        // reports 120 of 150 MB.
        long done = 0, total = _plan.Bytes;
        int index = 0;
        // Iterates over a copy of the download list.
        foreach (var f in _plan.Download.ToList())
        {
            _cts.Token.ThrowIfCancellationRequested();
            index++;
            // Published paths use '/'; they are converted to the local separator and checked by
            // InsideGameDir, whose exception ends the whole install.
            string dest = InsideGameDir(f.Path.Replace('/', Path.DirectorySeparatorChar));
            _lastHost = Uri.TryCreate(f.Url, UriKind.Absolute, out var u) ? u.Host : null;
            Log.Write($"downloading {f.Path} ({f.Size} bytes) from {f.Url}");
            long already = done;
            await Downloader.FetchAsync(_http, f.Url, dest, f.Sha256, new Progress<Progress>(pp =>
            {
                progress.Report(new Progress(f.Path, already + pp.Done, total, $"{index} of {_plan.Download.Count} · {(already + pp.Done) / 1073741824.0:0.00} of {total / 1073741824.0:0.00} GiB", pp.Rate));
            }), _cts.Token);
            done += f.Size;
            var info = new FileInfo(dest);
            // Only files that exist after the download and have a published hash are recorded, so
            // the next check can match them from the record.
            if (info.Exists && !string.IsNullOrWhiteSpace(f.Sha256)) _state.Remember(f.Path, info, f.Sha256);
        }
        // The state is saved once, after the loop has finished.
        _state.Save();
        Log.Write($"client sync finished: {_plan.Download.Count} file(s), {total} bytes");
        // The plan is spent; clearing it makes the Game page offer a fresh check rather than show
        // stale counts. Install reads the count of what was fetched from _clientFilesSynced.
        _clientFilesSynced = _plan.Download.Count;
        _plan = null;
        return true;
    }

    /// <summary>
    /// Resolves a published relative path against the game folder and refuses one that would
    /// land outside it.
    /// </summary>
    string InsideGameDir(string relative)
    {
        string root = Path.GetFullPath(_gameDir);
        string full = Path.GetFullPath(Path.Combine(root, relative));
        string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("published path points outside the game folder: " + relative);
        }
        return full;
    }

    /// <summary>
    /// Install is disabled and Cancel shown in Refresh's place while busy; the strip resets to zero
    /// when work ends. Play is not touched here.
    /// </summary>
    void Working(bool busy)
    {
        _install.Enabled = !busy;
        _refresh.Visible = !busy;
        _cancel.Visible = busy;
        _strip.Visible = busy;
        if (!busy) _strip.Value = 0;
    }

    /// <summary>
    /// Makes sure a manifest and a folder exist, syncs the client files, downloads every manifest
    /// item now on the Game and Addons rows, writes the realm address and checks Config.wtf. The
    /// finally block always rebuilds the rows.
    /// </summary>
    async Task InstallAsync()
    {
        if (_manifest == null)
        {
            await LoadAsync();
            if (_manifest == null) return;
        }
        if (_gameDir == null)
        {
            PickFolder();
            if (_gameDir == null) return;
        }

        // Captured before anything is written, so the realm note can tell a freshly created folder
        // from an existing game.
        var kindBefore = GameFolder.Classify(_gameDir);
        Log.Write($"install started; folder is {kindBefore}");
        _cts = new CancellationTokenSource();
        Working(true);

        var progress = new Progress<Progress>(p =>
        {
            _strip.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
            string rate = p.Rate > 0 ? $"   ·   {p.Rate / 1048576.0:0.0} MB/s" : "";
            // A non-empty Note comes from SyncClientAsync's combined progress; other downloads
            // report plain megabytes of the current file.
            Say(p.Note.Length > 0
                ? $"{p.Note} · {p.What}" + rate
                : $"{p.What} — {p.Done / 1048576.0:0.0} / {p.Total / 1048576.0:0.0} MB{rate}");
        });

        string cache = Paths.Downloads;
        string realmNote = "";
        try
        {
            // A false result returns through the finally block, so Working(false) and Refill still
            // run.
            if (!await SyncClientAsync(progress)) return;
            // Counted by SyncClientAsync, which clears _plan on success and may run the check itself.
            int clientFiles = _clientFilesSynced;
            // The work list is whatever item-tagged rows the two lists show now: Download rows
            // from FileRow and addon rows from AddonRow. Header rows have no item, and patch rows
            // are not included.
            var work = _gameList.Rows.Concat(_addonList.Rows)
                .Where(r => r.Tag is Manifest.Item)
                .ToList();

            int fetched = 0, byHand = 0, unpublished = 0;
            foreach (var row in work)
            {
                var f = (Manifest.Item)row.Tag;
                // Being on the Addons list picks the default unpack folder and whether an addon
                // state record is written.
                bool addon = _addonList.Rows.Contains(row);
                if (f.IsBrowserOnly)
                {
                    // Published, but only as a web page: it needs a human click, so it gets
                    // its own count.
                    byHand++;
                    Log.Write($"skipped {f.Name}: {new Uri(f.Url).Host} serves a web page, not a file " +
                        "-- it has to be downloaded by hand");
                    continue;
                }
                if (string.IsNullOrWhiteSpace(f.Url))
                {
                    unpublished++;
                    Log.Write($"skipped {f.Name}: no link published yet");
                    continue;
                }

                fetched++;
                Log.Write($"downloading {f.Name} from {f.Url}");
                row.State = "downloading…";
                row.Tone = Tone.Live;
                _gameList.Invalidate();
                _addonList.Invalidate();

                _lastHost = Uri.TryCreate(f.Url, UriKind.Absolute, out var u) ? u.Host : null;
                // The cache file name is the item's Id, or a new GUID when there is none, with
                // ".bin".
                string tmp = Path.Combine(cache, (f.Id ?? Guid.NewGuid().ToString()) + ".bin");
                await Downloader.FetchAsync(_http, f.Url, tmp, f.Sha256, progress, _cts.Token);
                if (f.Unpack)
                {
                    row.State = "unpacking…";
                    _gameList.Invalidate();
                    _addonList.Invalidate();
                    // A null Path unpacks an addon into Interface/AddOns, as its row's Install does,
                    // and anything else straight into the game folder root.
                    Downloader.Unpack(tmp, InsideGameDir(f.Path ?? (addon ? "Interface/AddOns" : "")), progress);
                }
                // Recorded under AddonRow's key, as InstallAddonAsync does, so the Addons page shows it.
                if (addon && !string.IsNullOrWhiteSpace(f.Sha256))
                {
                    _state.Files[$"addon:{f.Id ?? f.Name ?? "?"}"] = new LocalState.Record { Size = new FileInfo(tmp).Length, Mtime = 0, Sha256 = f.Sha256 };
                    _state.Save();
                }
                row.State = string.IsNullOrWhiteSpace(f.Sha256) ? "installed (unverified — no hash published)" : "installed and verified";
                row.Tone = string.IsNullOrWhiteSpace(f.Sha256) ? Tone.Warn : Tone.Neutral;
                _gameList.Invalidate();
                _addonList.Invalidate();
            }

            // Always (re)write it: this is how the launcher switches realms.
            var wanted = _manifest.Realm?.Realmlist;
            if (!string.IsNullOrWhiteSpace(wanted))
            {
                // When the folder held no Wow.exe before the install, the note reports that
                // Data\enUS was created.
                bool created = kindBefore != GameFolder.Kind.Game;
                var wrote = GameFolder.WriteRealmlist(_gameDir, wanted);
                foreach (var path in wrote) Log.Write("wrote " + path);
                // An empty list of written paths is reported as a possibly read-only folder;
                // otherwise the note names the realm address.
                realmNote = wrote.Length == 0
                    ? "could not write realmlist.wtf — is the folder read-only?"
                    : created ? $"created Data\\enUS and set the realm to {wanted}" : $"realm address set to {wanted}";
            }

            WarnIfConfigOverrides();

            // The first matching case wins: with 12 client files and 3 items fetched the line is
            // "12 client file(s) and 3 addon(s) installed"; every fetched item is counted as an
            // addon in that wording.
            string what = clientFiles > 0 ? $"{clientFiles} client file(s) and {fetched} addon(s) installed"
                : fetched > 0 ? $"{fetched} file(s) installed"
                : byHand > 0 ? $"nothing to download automatically — {byHand} item(s) must be fetched " +
                    "by hand (open them from the Addons page)"
                : unpublished > 0 ? $"nothing to download — {unpublished} item(s) have no link published yet"
                : "nothing to download yet — no client files or addons are published";
            Log.Write($"install finished: {fetched} downloaded, {byHand} by hand, {unpublished} unpublished");
            Say(realmNote.Length > 0 ? realmNote + " · " + what : what);
            if (Theme.TryWearGameFont(_gameDir))
            {
                RemakeDisplayFonts();
                _header.Invalidate();
            }
            Refill();
        }
        catch (OperationCanceledException)
        {
            Say("stopped — partly downloaded files are kept, so it resumes next time");
            Log.Write("install cancelled by the player");
        }
        catch (Exception ex)
        {
            // Names the last host contacted, or the portal's host when none was recorded.
            var host = _lastHost ?? new Uri(ManifestUrl).Host;
            Log.Error("installing from " + host, ex);
            Say($"stopped at {host}: " + ex.GetBaseException().Message);
            MessageBox.Show(this, Explain(ex, host), "Install failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Working(false);
            Refill();
        }
    }

    /// <summary>
    /// Shows a warning only when Config.wtf sets a realm that differs, ignoring case, from the
    /// published address; with no folder, no line or no published address it stays silent.
    /// </summary>
    void WarnIfConfigOverrides()
    {
        if (_gameDir == null) return;
        var over = GameFolder.ConfigOverride(_gameDir);
        var wanted = _manifest?.Realm?.Realmlist;
        if (over == null || wanted == null || over.Equals(wanted, StringComparison.OrdinalIgnoreCase)) return;
        MessageBox.Show(this,
            $"Config.wtf also sets a realm, and it wins over realmlist.wtf:\n\n  {over}\n\n" +
            $"The client will connect there, not to {wanted}. Remove that line from WTF\\Config.wtf.",
            "Config.wtf overrides the realmlist", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Starts Wow.exe with the game folder as its working directory after GameFolder.Looks confirms
    /// the folder; a failure to start is shown in a message box.
    /// </summary>
    void Play()
    {
        if (!GameFolder.Looks(_gameDir))
        {
            MessageBox.Show(this, "There is no Wow.exe in that folder yet. Install the client first, " +
                "or point the launcher at an existing installation.",
                "Nothing to start", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var exe = Path.Combine(_gameDir, "Wow.exe");
        try
        {
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = _gameDir, UseShellExecute = true });
            Log.Write($"started {exe}");
            Say($"started {exe}");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not start Wow.exe", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
