/*
 * Hosts the launcher's borderless main window. Load, play and repair events are forwarded to a
 * LauncherService that is built with a reference to this window. The window also exposes update
 * methods (status, progress, download info, log, button state) that marshal onto the UI thread, so
 * other code can push changes to the display. The window's close button only hides it to a Windows
 * Forms system-tray icon; the tray menu's close entry goes through CloseApplication, which kills
 * processes named WoW and shuts the application down. CustomContextMenuRenderer and
 * CustomColorTable paint that menu dark with gold text.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using WoWLauncher.Services;

namespace WoWLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor with this window passed in; every button handler and the
        /// Loaded handler only delegate to it.
        /// </summary>
        private readonly LauncherService _launcherService;
        /// <summary>
        /// Set on both paths of SetupNotifyIcon, so the null checks in HideToTray and ShowFromTray
        /// only matter if even the fallback construction fails; disposed in CloseApplication so the
        /// icon leaves the tray on exit.
        /// </summary>
        private NotifyIcon? _notifyIcon;

        public MainWindow()
        {
            InitializeComponent();
            // InitializeComponent must run first so the service receives a window whose named
            // controls already exist.
            _launcherService = new LauncherService(this);
            
            // Service start-up waits for Loaded rather than running here, so its async work starts
            // once the window is shown instead of during construction.
            Loaded += MainWindow_Loaded;
            
            SetupNotifyIcon();
        }

        private void SetupNotifyIcon()
        {
            try
            {
                // Resolved against the executable's folder rather than the working directory, so a
                // shortcut with a different start folder still finds the icon.
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "icon.ico");
                
                // Starts as the stock application icon, so a missing or unreadable .ico leaves a
                // usable icon; the inner catch swallows load errors for the same reason.
                Icon? customIcon = System.Drawing.SystemIcons.Application;
                if (System.IO.File.Exists(iconPath))
                {
                    try
                    {
                        customIcon = new System.Drawing.Icon(iconPath);
                    }
                    catch { }
                }

                // Hidden at first; HideToTray makes it visible only while the window itself is
                // hidden.
                _notifyIcon = new NotifyIcon
                {
                    Icon = customIcon ?? System.Drawing.SystemIcons.Application,
                    Visible = false,
                    Text = "WoW Posada Launcher"
                };

                // Double-click and the "Abrir" entry both restore the window; Dispatcher.Invoke
                // runs ShowFromTray on the WPF UI thread, where window calls must happen.
                _notifyIcon.DoubleClick += (s, e) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        ShowFromTray();
                    });
                };

                System.Windows.Forms.ContextMenuStrip contextMenu = new System.Windows.Forms.ContextMenuStrip
                {
                    BackColor = System.Drawing.Color.FromArgb(25, 25, 25),
                    ForeColor = System.Drawing.Color.FromArgb(212, 175, 55),
                    Renderer = new CustomContextMenuRenderer()
                };

                contextMenu.Items.Add("Abrir Launcher", null, (s, e) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        ShowFromTray();
                    });
                }).ForeColor = System.Drawing.Color.FromArgb(212, 175, 55);

                // A "-" text makes the menu create a separator item, which is drawn by
                // OnRenderSeparator.
                contextMenu.Items.Add("-");

                // This entry is the tray path that exits the application; the window's own close
                // button just hides to the tray.
                contextMenu.Items.Add("Cerrar Launcher", null, (s, e) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        CloseApplication();
                    });
                }).ForeColor = System.Drawing.Color.FromArgb(212, 175, 55);

                _notifyIcon.ContextMenuStrip = contextMenu;
            }
            catch (Exception)
            {
                // si falla el ico, ponemos uno por defecto para evitar crasheos
                _notifyIcon = new NotifyIcon
                {
                    Icon = System.Drawing.SystemIcons.Application,
                    Visible = false,
                    Text = "WoW Posada Launcher"
                };
            }
        }

        /// <summary>
        /// Runs the service's start-up once the window has loaded; the handler is async void to
        /// match the routed event handler signature.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await _launcherService.InitializeAsync();
        }

        /// <summary>
        /// Lets the borderless window be dragged from any point that raises this event; DragMove
        /// may only be called while the left button is down, hence the check.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Hides to the tray instead of closing, so the launcher keeps running in the background.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            HideToTray();
        }

        /// <summary>
        /// Kills every process named WoW (name without extension) and waits up to 5 seconds for
        /// each one. Failures such as access denied or an already exited process are ignored. The
        /// method then removes the tray icon and ends the WPF application, so shutdown happens even
        /// if a kill throws.
        /// </summary>
        public void CloseApplication()
        {
            try
            {
                var processes = Process.GetProcessesByName("WoW");
                foreach (var process in processes)
                {
                    try
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                    catch { }
                }
            }
            catch { }
            
            _notifyIcon?.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Shows the tray icon before hiding the window so a restore path exists; with no tray icon
        /// it does nothing, which keeps the window from disappearing with no way back.
        /// </summary>
        public void HideToTray()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = true;
                this.Hide();
            }
        }

        /// <summary>
        /// Hides the tray icon, then shows, un-minimises and focuses the window; WindowState is
        /// reset because the window may have been minimised before it was hidden.
        /// </summary>
        public void ShowFromTray()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                this.Show();
                this.WindowState = WindowState.Normal;
                this.Activate();
            }
        }

        /// <summary>
        /// Play and Repair only await the service's methods; the buttons stay as they are during
        /// the await unless something calls EnablePlayButton or EnableRepairButton.
        /// </summary>
        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            await _launcherService.LaunchGameAsync();
        }

        private async void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            await _launcherService.StartRepairAsync();
        }

        /// <summary>
        /// This and the update methods below go through Dispatcher.Invoke, so they can be called
        /// from background threads; Invoke blocks the caller until the UI thread has applied the
        /// change.
        /// </summary>
        public void UpdateStatus(string status, string detail)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = status;
                DetailText.Text = detail;
            });
        }

        /// <summary>
        /// value is a percentage for both the bar and its label. For example, value 42.34, current
        /// 3 and total 10 display "42.3%" and "3 / 10 archivos". currentFile defaults to empty,
        /// which clears the file label.
        /// </summary>
        public void UpdateProgress(double value, int current, int total, string currentFile = "")
        {
            Dispatcher.Invoke(() =>
            {
                MainProgressBar.Value = value;
                ProgressText.Text = $"{value:F1}%";
                FileCountText.Text = $"{current} / {total} archivos";
                CurrentFileText.Text = currentFile;
            });
        }

        /// <summary>
        /// Speed and size are shown with one decimal, e.g. 1536.04 becomes "1536.0 KB/s";
        /// timeRemaining is displayed exactly as passed.
        /// </summary>
        public void UpdateDownloadInfo(double speedKBps, string timeRemaining, double sizeMB)
        {
            Dispatcher.Invoke(() =>
            {
                SpeedText.Text = $"{speedKBps:F1} KB/s";
                TimeRemainingText.Text = timeRemaining;
                SizeText.Text = $"{sizeMB:F1} MB";
            });
        }

        /// <summary>
        /// Appends one line prefixed with the local time, e.g. "[14:05:09] message"; the log text
        /// only ever grows.
        /// </summary>
        public void AddLog(string message)
        {
            Dispatcher.Invoke(() =>
            {
                LogText.Text += $"[{DateTime.Now:HH:mm:ss}] {message}\n";
            });
        }

        public void EnablePlayButton(bool enable)
        {
            Dispatcher.Invoke(() =>
            {
                PlayButton.IsEnabled = enable;
            });
        }

        /// <summary>
        /// Unlike the play button, the repair button is also collapsed out of the layout when
        /// disabled and reappears when enabled.
        /// </summary>
        public void EnableRepairButton(bool enable)
        {
            Dispatcher.Invoke(() =>
            {
                RepairButton.IsEnabled = enable;
                RepairButton.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
            });
        }
    }

    /// <summary>
    /// Draws the tray menu with flat fills instead of the professional renderer's gradients; the
    /// colours the base class still uses come from CustomColorTable.
    /// </summary>
    public class CustomContextMenuRenderer : System.Windows.Forms.ToolStripProfessionalRenderer
    {
        private static readonly System.Drawing.Color MenuBackground = System.Drawing.Color.FromArgb(25, 25, 25);
        /// <summary>
        /// An alpha of 60 out of 255 makes the selection highlight a faint gold tint over the dark
        /// background.
        /// </summary>
        private static readonly System.Drawing.Color OrangeGold = System.Drawing.Color.FromArgb(60, 212, 175, 55);
        private static readonly System.Drawing.Color BrownBorder = System.Drawing.Color.FromArgb(139, 69, 19);

        public CustomContextMenuRenderer() : base(new CustomColorTable())
        {
        }

        protected override void OnRenderToolStripBackground(System.Windows.Forms.ToolStripRenderEventArgs e)
        {
            using (var brush = new System.Drawing.SolidBrush(MenuBackground))
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderMenuItemBackground(System.Windows.Forms.ToolStripItemRenderEventArgs e)
        {
            // Bounds start at the origin because the Graphics here is in item coordinates; a
            // selected (hovered) item gets the tint, others the plain background.
            var bounds = new System.Drawing.Rectangle(System.Drawing.Point.Empty, e.Item.Size);
            if (e.Item.Selected)
            {
                using (var brush = new System.Drawing.SolidBrush(OrangeGold))
                    e.Graphics.FillRectangle(brush, bounds);
            }
            else
            {
                using (var brush = new System.Drawing.SolidBrush(MenuBackground))
                    e.Graphics.FillRectangle(brush, bounds);
            }
        }

        protected override void OnRenderItemText(System.Windows.Forms.ToolStripItemTextRenderEventArgs e)
        {
            // Forces gold text on every item regardless of its own ForeColor, then lets the base
            // class draw the text.
            e.TextColor = System.Drawing.Color.FromArgb(212, 175, 55);
            base.OnRenderItemText(e);
        }

        /// <summary>
        /// Clears the separator area, then draws a 1-pixel line indented 30 pixels on each side at
        /// half the content height. For example, with Left 2 and Width 200 the line spans x 32 to
        /// 172.
        /// </summary>
        protected override void OnRenderSeparator(System.Windows.Forms.ToolStripSeparatorRenderEventArgs e)
        {
            using (var brush = new System.Drawing.SolidBrush(MenuBackground))
                e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
            
            var bounds = new System.Drawing.Rectangle(
                e.Item.ContentRectangle.Left + 30, 
                e.Item.ContentRectangle.Height / 2,
                e.Item.ContentRectangle.Width - 60, 
                1
            );
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(100, 212, 175, 55)))
                e.Graphics.FillRectangle(brush, bounds);
        }

        protected override void OnRenderToolStripBorder(System.Windows.Forms.ToolStripRenderEventArgs e)
        {
            // Width and height are reduced by one because a 1-pixel DrawRectangle covers the right
            // and bottom edge pixels, which would otherwise fall outside the strip.
            using var pen = new System.Drawing.Pen(BrownBorder, 1);
            e.Graphics.DrawRectangle(
                pen, 
                new System.Drawing.Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1)
            );
        }

        /// <summary>
        /// Left empty so that no image margin is painted beside the items.
        /// </summary>
        protected override void OnRenderImageMargin(System.Windows.Forms.ToolStripRenderEventArgs e)
        {
        }
    }

    /// <summary>
    /// Supplies matching colours for the parts ProfessionalColorTable drives, so anything the
    /// renderer leaves to the base class (item borders, gradients) stays in the dark-and-gold
    /// scheme.
    /// </summary>
    public class CustomColorTable : System.Windows.Forms.ProfessionalColorTable
    {
        private static readonly System.Drawing.Color MenuBackground = System.Drawing.Color.FromArgb(25, 25, 25);
        private static readonly System.Drawing.Color GoldAccent = System.Drawing.Color.FromArgb(212, 175, 55);
        private static readonly System.Drawing.Color BrownBorder = System.Drawing.Color.FromArgb(139, 69, 19);

        public override System.Drawing.Color MenuBorder => BrownBorder;
        public override System.Drawing.Color MenuItemBorder => GoldAccent;
        public override System.Drawing.Color MenuItemSelected => System.Drawing.Color.FromArgb(60, 212, 175, 55);
        public override System.Drawing.Color MenuItemSelectedGradientBegin => System.Drawing.Color.FromArgb(60, 212, 175, 55);
        public override System.Drawing.Color MenuItemSelectedGradientEnd => System.Drawing.Color.FromArgb(60, 212, 175, 55);

        public override System.Drawing.Color ToolStripDropDownBackground => MenuBackground;
        public override System.Drawing.Color ImageMarginGradientBegin => MenuBackground;
        public override System.Drawing.Color ImageMarginGradientMiddle => MenuBackground;
        public override System.Drawing.Color ImageMarginGradientEnd => MenuBackground;

        public override System.Drawing.Color SeparatorDark => GoldAccent;
        public override System.Drawing.Color SeparatorLight => MenuBackground;
    }
}
