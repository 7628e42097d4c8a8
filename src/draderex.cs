/*
 * Launches a core executable from the launcher's own folder behind a borderless splash, allowing
 * one run per session. Main takes a named mutex and looks for a visible window with the main
 * title. If either shows another run, it restores that window and exits. Otherwise the splash's
 * Shown handler starts the core with BuildArgs output. A 100 ms UI timer then polls until the
 * core's window appears or the core exits, and closes the splash, which ends Application.Run.
 * Every message is Portuguese or English according to DetectPortuguese.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// DRADEREX Eye-Tracker launcher.
///
/// Shows a splash screen right away, then starts draderex_core.exe. When the
/// application window becomes visible, the splash closes.
static class Program {
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session. The mutex is held until Main
    /// leaves its using block, after the splash has closed.
    /// </summary>
    const string MutexName = @"Local\DRADEREX_EyeTracker_PyLauncher_2026";
    const string CoreExeName = "draderex_core.exe";
    const string SplashName = "draderex.gif";
    /// <summary>
    /// Matched as a case-insensitive substring of visible window titles, not as an exact title.
    /// </summary>
    const string MainWindowTitle = "DRADEREX Eye_tracker";
    /// <summary>
    /// Set once in Main before any message or splash text is built; true selects the Portuguese
    /// strings.
    /// </summary>
    public static bool Pt;

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc f, IntPtr p);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    const int SW_RESTORE = 9;

    [STAThread]
    static int Main(string[] args)
    {
        try { SetProcessDPIAware(); } catch { }

        bool first;
        using (var mutex = new Mutex(true, MutexName, out first))
        {
            IntPtr existing = FindDraderexWindow();
            // first is false while another launcher holds the mutex. The window check covers a
            // core that outlives its launcher, since the mutex is released once that launcher's
            // splash closes.
            if (!first || existing != IntPtr.Zero)
            {
                // Already running (or starting): bring it forward and stay out of the way.
                if (existing != IntPtr.Zero)
                {
                    // SW_RESTORE un-minimizes before focusing. When only the mutex is taken and no
                    // window exists yet, nothing is brought forward and this launcher just returns
                    // 0.
                    ShowWindow(existing, SW_RESTORE);
                    SetForegroundWindow(existing);
                }
                return 0;
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Pt = DetectPortuguese(baseDir);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string coreExe = Path.Combine(baseDir, CoreExeName);
            // Checked before the splash is built, so a missing core gives an error and exit code 1
            // without showing the splash.
            if (!File.Exists(coreExe))
            {
                MessageBox.Show((Pt ? "Executável não encontrado:\n" : "Application executable not found:\n") + coreExe,
                    "DRADEREX Eye-Tracker", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            var splash = new SplashForm(Path.Combine(baseDir, SplashName),
                Pt ? "Carregando DRADEREX Eye-Tracker..." : "Loading DRADEREX Eye-Tracker...");
            Process core = null;
            bool seen = false;
            // Start time for the 60-second limit after which the user may close the splash.
            DateTime t0 = DateTime.Now;

            var timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                try
                {
                    if (core == null) return;
                    if (core.HasExited)
                    {
                        timer.Stop();
                        // An exit with code 0 before any window appeared is reported. A nonzero
                        // exit closes the splash with no message here.
                        if (!seen && core.ExitCode == 0)
                        {
                            splash.Hide();
                            MessageBox.Show(Pt ? "O DRADEREX Eye-Tracker fechou durante a abertura."
                                               : "DRADEREX Eye-Tracker closed during startup.",
                                "DRADEREX Eye-Tracker", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        // AllowClose must be set before each Close(), or OnFormClosing would
                        // cancel it.
                        splash.AllowClose = true;
                        splash.Close();
                        return;
                    }

                    if (FindDraderexWindow() != IntPtr.Zero)
                    {
                        seen = true;
                        timer.Stop();
                        splash.AllowClose = true;
                        splash.Close();
                        return;
                    }
                    // After 60 s without the window, the splash stays but the user can now close
                    // it; polling continues.
                    if ((DateTime.Now - t0).TotalSeconds > 60) splash.AllowClose = true;
                }
                catch { }
            };

            splash.Shown += delegate
            {
                // Draw the GIF first, quickly; only then start the core.
                splash.Refresh();
                // The Refresh above paints synchronously, so the GIF is on screen before the
                // blocking Process.Start call.
                try
                {
                    var si = new ProcessStartInfo(coreExe, BuildArgs(args));
                    si.WorkingDirectory = baseDir;
                    // With UseShellExecute false the file is started directly as a child process,
                    // in the launcher's folder as working directory.
                    si.UseShellExecute = false;
                    core = Process.Start(si);     // ONE process, a child of this launcher.
                }
                catch (Exception ex)
                {
                    splash.Hide();
                    MessageBox.Show((Pt ? "Não foi possível iniciar:\n\n" : "Could not start:\n\n") + ex.Message,
                        "DRADEREX Eye-Tracker", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    splash.AllowClose = true;
                    splash.Close();
                    return;
                }
                // Polling starts only once core is assigned; a failed start returns earlier and
                // never starts the timer.
                timer.Start();
            };

            // Returns when the splash closes. The core process keeps running and is not waited on.
            Application.Run(splash);
            timer.Dispose();
            return 0;
        }
    }

    static string BuildArgs(string[] args)
    {
        // The main program receives "--launched" first. Each user argument is quoted with its
        // inner quotes escaped and its trailing backslashes doubled, so ab"c becomes "ab\"c" and
        // dir\ becomes "dir\\", whose closing quote then stays a quote.
        var sb = new StringBuilder("--launched");
        // The number of trailing backslashes to add is the length difference after TrimEnd('\\').
        // An empty argument still yields a quoted "" so its position is kept.
        foreach (string a in args) sb.Append(" \"").Append(a.Replace("\"", "\\\"")).Append('\\', a.Length - a.TrimEnd('\\').Length).Append('"');
        return sb.ToString();
    }

    // Language chosen in Settings (draderex_py_settings.ini) - Portuguese when selected.
    static bool DetectPortuguese(string baseDir)
    {
        try
        {
            string ini = Path.Combine(baseDir, "draderex_py_settings.ini");
            if (File.Exists(ini))
                foreach (string ln in File.ReadAllLines(ini))
                {
                    string t = ln.Trim();
                    // The first trimmed line starting with Language and holding '=' decides, and
                    // later lines are not read. For example, Language = pt-BR gives true and
                    // Language=en gives false.
                    if (t.StartsWith("Language", StringComparison.OrdinalIgnoreCase) && t.Contains("="))
                        return t.Substring(t.IndexOf('=') + 1).Trim().StartsWith("pt", StringComparison.OrdinalIgnoreCase);
                }
        }
        catch { }
        // Reached when the file is absent, has no such line, or reading it throws; falls back to
        // the Windows UI language.
        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt";
    }

    static IntPtr FindDraderexWindow()
    {
        IntPtr result = IntPtr.Zero;
        // The callback returns false to stop enumeration at the first match. result is therefore
        // the first visible top-level window, in enumeration order, whose title contains the name.
        EnumWindows(delegate(IntPtr h, IntPtr p) {
            if (!IsWindowVisible(h)) return true;
            var sb = new StringBuilder(512);
            // Titles longer than the buffer are truncated to 511 characters before matching.
            GetWindowText(h, sb, sb.Capacity);
            string t = sb.ToString();
            if (t.IndexOf(MainWindowTitle, StringComparison.OrdinalIgnoreCase) >= 0) { result = h; return false; }
            return true;
        }, IntPtr.Zero);
        return result;
    }
}

/// Borderless startup splash: the animated eye on black with a loading
/// caption underneath.
sealed class SplashForm : Form
{
    /// <summary>
    /// Set by Program just before each Close() it makes, or after the 60-second timeout so the user
    /// can close the splash.
    /// </summary>
    public bool AllowClose { get; set; }

    public SplashForm(string gifPath, string loadingText)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;                // "transparente": nada além do olho no preto
        ShowInTaskbar = true;                   // entra na barra de tarefas como o app
        TopMost = true;
        Text = "DRADEREX Eye-Tracker";               // título da barra de tarefas
        Cursor = Cursors.AppStarting;           // cursor de processo a iniciar

        // Use the icon embedded in this executable for the taskbar.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Example: a 1920x1040 working area gives eye = 312 and fs = max(12, 14) = 14. That makes
        // a 312x354 client with a 42-pixel caption band.
        int eye = (int)(Math.Min(wa.Width, wa.Height) * 0.30);   // huge eye, fills the splash
        int fs = Math.Max(12, eye / 22);
        var pic = new PictureBox();
        pic.BackColor = Color.Black;
        pic.SizeMode = PictureBoxSizeMode.Zoom;
        pic.SetBounds(0, 0, eye, eye);
        // A missing or unreadable GIF leaves the picture empty, and the splash still shows with
        // its caption.
        try { if (File.Exists(gifPath)) pic.Image = Image.FromFile(gifPath); } catch { }
        Controls.Add(pic);

        var label = new Label();
        label.Text = loadingText;
        label.ForeColor = Color.FromArgb(204, 204, 204);
        label.BackColor = Color.Black;
        label.TextAlign = ContentAlignment.MiddleCenter;
        label.Font = new Font("Segoe UI", fs, GraphicsUnit.Pixel);
        label.SetBounds(0, eye, eye, fs * 3);
        Controls.Add(label);

        ClientSize = new Size(eye, eye + fs * 3);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes reported as UserClosing are blocked while AllowClose is false. Other
        // reasons, such as Windows shutting down, always pass.
        if (!AllowClose && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }
}
