/*
 * Shows the log's in-memory tail in a read-only monospace box, scrolled to its newest line, with a
 * line below saying whether the log file is being written. Copy, Show the file, Refresh and Close
 * buttons sit in a row along the bottom. Positions are worked out by hand from the client size,
 * both when the window is built and on every resize.
 */
namespace WowLauncher;

/// <summary>
/// The launcher's log, visible and copyable.
/// </summary>
public sealed class LogWindow : Form
{
    private readonly TextBox _text = new();
    private readonly Label _where = new();

    public LogWindow()
    {
        Text = "Launcher log";
        ClientSize = new Size(860, 520);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Nightstone;
        ForeColor = Theme.Parchment;
        Font = Theme.Body;
        MinimizeBox = false;

        _text.Multiline = true;
        _text.ReadOnly = true;
        _text.ScrollBars = ScrollBars.Both;
        _text.WordWrap = false;
        _text.BackColor = Theme.Slab;
        _text.ForeColor = Theme.Parchment;
        _text.BorderStyle = BorderStyle.None;
        _text.Font = Theme.Mono;

        _where.ForeColor = Theme.Ash;
        _where.Font = Theme.Small;
        _where.AutoSize = false;
        _where.TextAlign = ContentAlignment.MiddleLeft;
        _where.BackColor = Theme.Nightstone;

        var copy = new ActionButton("Copy", false);
        copy.Click += (_, _) =>
        {
            try
            {
                // Clipboard.SetText throws on an empty string, so it is called only when there is
                // text; the button says Copied either way.
                if (_text.TextLength > 0) Clipboard.SetText(_text.Text);
                copy.Text = "Copied";
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Could not copy"); }
        };

        var showFile = new ActionButton("Show the file", false);
        showFile.Click += (_, _) =>
        {
            try
            {
                // On Windows, explorer with /select opens the folder and highlights the log file.
                // On Unix, or when the file does not exist, ShellOpen opens the log's folder or,
                // with no file, the launcher's own folder.
                if (File.Exists(Log.Path) && Environment.OSVersion.Platform != PlatformID.Unix)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + Log.Path + "\"") { UseShellExecute = true });
                else
                    MainForm.ShellOpen(File.Exists(Log.Path) ? Path.GetDirectoryName(Log.Path) : AppContext.BaseDirectory);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Could not open the folder"); }
        };

        var refresh = new ActionButton("Refresh", false);
        refresh.Click += (_, _) => Reload();

        var close = new ActionButton("Close", true);
        close.Click += (_, _) => Close();

        Controls.AddRange(new Control[] { _text, _where, copy, showFile, refresh, close });

        void Layout()
        {
            var w = ClientSize.Width;
            var h = ClientSize.Height;
            // The box fills all but the bottom 100 px, and Math.Max keeps every size at least 1
            // when the window is shrunk; at 860x520 it is 832x420.
            _text.SetBounds(14, 14, Math.Max(1, w - 28), Math.Max(1, h - 100));
            _where.SetBounds(16, h - 78, Math.Max(1, w - 32), 18);
            var top = h - 48;
            const int bh = 34;
            // Buttons are placed right to left, each 10 px left of the previous one, so the row
            // stays right-aligned.
            close.SetBounds(w - 14 - 110, top, 110, bh);
            refresh.SetBounds(close.Left - 10 - 100, top, 100, bh);
            showFile.SetBounds(refresh.Left - 10 - 130, top, 130, bh);
            copy.SetBounds(showFile.Left - 10 - 90, top, 90, bh);
        }
        // ClientSize was set before the Resize handler existed, so the first layout is run
        // directly.
        Layout();
        Resize += (_, _) => Layout();

        Reload();
    }

    private void Reload()
    {
        _text.Text = Log.Text();
        // Moving the caret to the end makes ScrollToCaret show the newest lines.
        _text.SelectionStart = _text.TextLength;
        _text.ScrollToCaret();
        // FileWritable reflects only the most recent write attempt.
        _where.Text = Log.FileWritable ? "Saved to " + Log.Path : "Could not write " + Log.Path + " — this session only. Move the launcher somewhere writable (not Program Files) to keep a log.";
    }
}
