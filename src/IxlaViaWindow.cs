/*
 * A borderless Windows Forms launcher window that checks a game client folder, keeps it up to date
 * and starts it. Main picks the client folder from a `--local` argument, the launcher's own
 * directory, or a remembered path, then opens the window. On first show the window runs
 * VerifyClient, which may hand off to a launcher upgrade, then checks or updates the client on a
 * worker thread. The shared `working` flag blocks re-entry and window closing while a task runs.
 * Play is only accepted after a successful verification has set `ready`.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class IxlaViaWindow : Form
{
    /// <summary>
    /// Palette shared by painting, buttons, labels and the text pop-ups.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(19, 16, 24);
    static readonly Color Gold = Color.FromArgb(225, 183, 118);
    static readonly Color Parchment = Color.FromArgb(248, 234, 211);
    static readonly Color Muted = Color.FromArgb(192, 175, 174);
    readonly Button play, check, folder, settings;
    readonly Label status, detail;
    readonly Image artwork;
    readonly StringBuilder log = new StringBuilder();
    /// <summary>
    /// Set once from the constructor; in local mode nothing is downloaded and the chosen folder is
    /// not remembered.
    /// </summary>
    readonly bool local;
    readonly string launcherDirectory = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Client folder; it can change after construction through ChooseFolder.
    /// </summary>
    string root;
    /// <summary>
    /// `working` is true while a verification or launch runs and makes FormClosing cancel; `ready`
    /// is set only after a verification succeeds, and Play ignores clicks without it.
    /// </summary>
    bool working, ready;
    /// <summary>
    /// `percent` drives the painted progress bar. `lastProgress` is the Stopwatch tick of the last
    /// progress update passed to the UI, used for throttling.
    /// </summary>
    int percent;
    long lastProgress;

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    IxlaViaWindow(string root, bool local, bool preview = false)
    {
        this.root = root;
        this.local = local;
        Text = "IxlaVia";
        BackColor = Ink;
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(1056, 660);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        // The image is copied into a new Bitmap because GDI+ needs the source stream kept open for
        // the life of an Image.FromStream result, and the stream is disposed here. If the resource
        // is missing, `artwork` stays null and painting skips the background.
        using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxlaVia.Background"))
            if (resource != null) using (var source = Image.FromStream(resource)) artwork = new Bitmap(source);

        folder = AddButton("Carpeta del juego", 139, 4, 145, 32, ChooseFolder);
        settings = AddButton("Configuración", 349, 4, 125, 32, OpenSettings);
        AddButton("Registro", 528, 4, 110, 32, ShowLog);
        AddButton("−", 964, 6, 30, 27, () => WindowState = FormWindowState.Minimized);
        AddButton("×", 1009, 6, 30, 27, Close);

        var news = AddButton("Ver novedades", 100, 426, 217, 31, ShowNews);
        news.ForeColor = Color.FromArgb(36, 20, 9);
        news.Font = new Font("Georgia", 15, FontStyle.Bold);
        status = AddLabel("Comprobando el cliente…", 88, 526, 620, 30, 18, Parchment);
        detail = AddLabel("", 88, 563, 620, 26, 10, Parchment);
        check = AddButton("Buscar actualizaciones", 765, 611, 229, 25, () => VerifyClient());
        play = AddButton("JUGAR", 755, 533, 248, 54, Play);
        play.ForeColor = Color.FromArgb(54, 27, 7);
        play.Font = new Font("Georgia", 27, FontStyle.Bold);
        play.Enabled = false;
        // Preview mode leaves out the automatic check so Main can render a fixed state without
        // touching the disk or network.
        if (!preview) Shown += (sender, args) => VerifyClient();
        FormClosing += (sender, args) => { if (working) args.Cancel = true; };
    }

    /// <summary>
    /// Adds a flat, borderless button at a fixed pixel position; scaling is off, so these
    /// coordinates match the artwork. The click runs `action` on the UI thread.
    /// </summary>
    Button AddButton(string text, int x, int y, int width, int height, Action action)
    {
        var button = new Button
        {
            Text = text, Bounds = new Rectangle(x, y, width, height), FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent, ForeColor = Parchment, Font = new Font("Segoe UI Semibold", 9),
            Cursor = Cursors.Hand, UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(50, Gold);
        button.Click += (sender, args) => action();
        Controls.Add(button);
        return button;
    }

    Label AddLabel(string text, int x, int y, int width, int height, int size, Color color)
    {
        var label = new Label
        {
            Text = text, Bounds = new Rectangle(x, y, width, height),
            BackColor = Color.Transparent, ForeColor = color, Font = new Font("Segoe UI", size),
            TextAlign = ContentAlignment.TopLeft
        };
        Controls.Add(label);
        return label;
    }

    protected override void OnPaint(PaintEventArgs args)
    {
        base.OnPaint(args);
        var graphics = args.Graphics;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        if (artwork != null) graphics.DrawImage(artwork, ClientRectangle);

        using (var title = new SolidBrush(Parchment))
        using (var heading = new Font("Georgia", 23, FontStyle.Bold))
        using (var body = new Font("Georgia", 14))
        {
            graphics.DrawString("Novedades", heading, title, 125, 244);
            graphics.DrawString("Últimos cambios", body, title, 142, 303);
            graphics.DrawString("Actualizaciones del cliente", body, title, 142, 369);
        }

        // The bar fills from the left in proportion to percent, capped at 100; for example 50
        // gives 591 * 50 / 100 = 295 pixels. At 0 nothing is drawn.
        if (percent > 0) using (var progress = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(95, 600, 591, 12), Color.FromArgb(255, 225, 144), Color.FromArgb(173, 105, 22), 90))
            graphics.FillRectangle(progress, 95, 600, 591 * Math.Min(100, percent) / 100, 12);
    }

    /// <summary>
    /// A left press in the top 57 pixels lets the user drag the borderless window.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs args)
    {
        base.OnMouseDown(args);
        if (args.Button == MouseButtons.Left && args.Y < 57)
        {
            ReleaseCapture();
            // Sends WM_NCLBUTTONDOWN with HTCAPTION, so Windows treats the press as one on a title
            // bar and moves the window. Capture must be released first.
            SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
        }
    }

    /// <summary>
    /// Must run on the UI thread. A new line goes to the log only when the headline changes, so
    /// repeated progress updates with the same phase do not flood it. Only the progress-bar strip
    /// is repainted.
    /// </summary>
    void SetStatus(string headline, string subtext, int value)
    {
        if (status.Text != headline) log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + headline);
        status.Text = headline;
        detail.Text = subtext;
        percent = value;
        Invalidate(new Rectangle(90, 595, 607, 23));
    }

    void SaveLog()
    {
        try { File.WriteAllText(Path.Combine(launcherDirectory, "Registro-IxlaVia.txt"), log.ToString()); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Throws on the first missing file, and its message names that file. Paths are relative to
    /// `directory`.
    /// </summary>
    static void CheckClientFiles(string directory)
    {
        foreach (var required in new[] { "python27.dll", "granny2.dll", "MSS32.DLL", "pack/root.eix", "pack/root.epk", "pack/maps.eix", "pack/maps.epk" })
            if (!File.Exists(Path.Combine(directory, required)))
                throw new IOException("Falta " + required + ". Extrae el cliente completo en esta carpeta.");
    }

    /// <summary>
    /// Runs on the UI thread. The slow calls are awaited through Task.Run so the window keeps
    /// painting. Every exit path passes through the finally block, which re-enables the buttons,
    /// clears `working` and writes the log.
    /// </summary>
    async void VerifyClient()
    {
        if (working) return;
        ready = false;
        working = true;
        play.Enabled = check.Enabled = settings.Enabled = folder.Enabled = false;
        try
        {
            var launcherSource = Path.Combine(launcherDirectory, "Servidor-Parche.txt");
            if (File.Exists(launcherSource))
            {
                SetStatus("Comprobando el launcher…", "Buscando una versión nueva.", 0);
                // Hands the local mode and folder to the restarted launcher. The folder is quoted
                // so paths with spaces survive, and trailing backslashes are doubled so a drive
                // root's backslash does not escape the closing quote.
                string launchArgs = local ? "--local \"" + root + new string('\\', root.Length - root.TrimEnd('\\').Length) + "\"" : "";
                // If the upgrade check reports true, the window closes. `working` is cleared
                // first, because FormClosing would otherwise cancel the close.
                if (await Task.Run(() => LauncherUpgrade.Check(IxlaViaLauncher.ReadSource(launcherDirectory), launchArgs)))
                {
                    working = false;
                    Close();
                    return;
                }
            }

            if (!File.Exists(Path.Combine(root, "metin2client.exe")))
                throw new IOException("Selecciona la carpeta que contiene metin2client.exe.");
            if (IxlaViaLauncher.IsClientRunning(root))
                throw new IOException("Cierra solo el cliente de esta carpeta de IxlaVia para actualizar. Otros servidores pueden seguir abiertos.");
            SetStatus("Comprobando el cliente…", root, 0);

            if (local)
            {
                CheckClientFiles(root);
                SetStatus("Cliente local listo", "Entra a CH1 cuando el servidor MKM esté en marcha.", 100);
            }
            else
            {
                // With a patch-source file beside the launcher, that directory supplies the update
                // source; otherwise the client folder does.
                var sourceDirectory = File.Exists(launcherSource) ? launcherDirectory : root;
                var source = IxlaViaLauncher.ReadSource(sourceDirectory);
                int changed = await Task.Run(() => IxlaViaLauncher.Update(root, source, ReportProgress));
                CheckClientFiles(root);
                SetStatus("Cliente actualizado", changed == 0 ? "Tienes la última versión publicada." : "Archivos actualizados: " + changed, 100);
            }
            // Reached only when no exception was thrown, so a failed check leaves Play disabled
            // and `ready` false.
            play.Enabled = ready = true;
        }
        catch (Exception exception)
        {
            SetStatus("La comprobación necesita tu atención", exception.Message, 0);
            log.AppendLine(exception.GetType().Name + " · " + exception.Message);
        }
        finally
        {
            check.Enabled = folder.Enabled = true;
            settings.Enabled = File.Exists(Path.Combine(root, "config.exe"));
            working = false;
            SaveLog();
        }
    }

    /// <summary>
    /// Called from the update's worker thread. Updates arrive at most about twelve times a second,
    /// except the final one where transferred reaches expected, which always passes.
    /// </summary>
    void ReportProgress(string phase, long transferred, long expected)
    {
        long now = Stopwatch.GetTimestamp();
        if (transferred < expected && now - lastProgress < Stopwatch.Frequency / 12) return;
        lastProgress = now;
        // For example, 3 of 4 bytes gives 75. A zero expected size counts as complete.
        int value = expected > 0 ? (int)(100L * transferred / expected) : 100;
        // Marshals to the UI thread. The `working` test drops callbacks that arrive after the
        // verification has finished, so they cannot overwrite the final status.
        BeginInvoke(new Action(() =>
        {
            if (working) SetStatus(phase, string.Format("{0:N1} de {1:N1} MB", transferred / 1048576.0, expected / 1048576.0), value);
        }));
    }

    /// <summary>
    /// Starts the client through the shell, which can show a Windows elevation prompt. Success
    /// means the process is still running after four seconds.
    /// </summary>
    async void Play()
    {
        if (!ready || working) return;
        bool closeAfterLaunch = false;
        working = true;
        play.Enabled = check.Enabled = settings.Enabled = folder.Enabled = false;
        try
        {
            if (IxlaViaLauncher.IsClientRunning(root)) throw new IOException("IxlaVia ya está abierto.");
            CheckClientFiles(root);
            SetStatus("Abriendo IxlaVia…", "Comprobando el arranque del cliente.", percent);
            using (var process = Process.Start(new ProcessStartInfo(Path.Combine(root, "metin2client.exe"))
            {
                WorkingDirectory = root,
                UseShellExecute = true
            }))
            {
            if (process == null) throw new IOException("Windows no inició el cliente.");
            // WaitForExit returning true means the client exited within four seconds, so that is
            // reported as a startup failure with its exit code in eight-digit hex.
            if (await Task.Run(() => process.WaitForExit(4000)))
                throw new IOException(string.Format("El cliente se cerró al arrancar (código 0x{0:X8}).", process.ExitCode));
            }
            closeAfterLaunch = true;
        }
        catch (Exception exception)
        {
            log.AppendLine(exception.GetType().Name + " · " + exception.Message);
            var win32 = exception as Win32Exception;
            // 1223 is the cancellation code Windows reports when the user declines the elevation
            // prompt.
            if (win32 != null && win32.NativeErrorCode == 1223)
                SetStatus("Se canceló el inicio del juego", "Pulsa Jugar y acepta el aviso de Windows para iniciar IxlaVia.", percent);
            else
                SetStatus("No se pudo abrir el juego", exception.Message, percent);
        }
        finally
        {
            working = false;
            folder.Enabled = check.Enabled = play.Enabled = true;
            settings.Enabled = File.Exists(Path.Combine(root, "config.exe"));
            SaveLog();
        }
        // Closing waits until after the finally block. While `working` is still true, FormClosing
        // would cancel the close.
        if (closeAfterLaunch) Close();
    }

    /// <summary>
    /// Any folder the user confirms becomes the root, even one without the client, and is then
    /// re-verified. It is remembered only outside local mode, and only when it contains the client
    /// executable.
    /// </summary>
    void ChooseFolder()
    {
        using (var dialog = new FolderBrowserDialog { Description = "Elige la carpeta de IxlaVia", SelectedPath = root })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            root = dialog.SelectedPath;
        }
        if (!local && File.Exists(Path.Combine(root, "metin2client.exe")))
        {
            try { File.WriteAllText(Path.Combine(launcherDirectory, "Carpeta-Juego.txt"), root); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        VerifyClient();
    }

    void OpenSettings()
    {
        try { Process.Start(new ProcessStartInfo(Path.Combine(root, "config.exe")) { WorkingDirectory = root }); }
        catch (Exception exception) { SetStatus("No se pudo abrir la configuración", exception.Message, percent); }
    }

    void ShowNews()
    {
        ShowText("Novedades de IxlaVia",
            "El launcher comprueba tus archivos y descarga las actualizaciones del cliente antes de jugar.\r\n\r\nEl parche acumulado incluye los efectos del Akatsuki PvM, los cambios de monturas y los avisos de cuenta.");
    }

    void ShowLog() { ShowText("Registro de actualización", log.Length == 0 ? "Todavía no hay comprobaciones." : log.ToString()); }

    /// <summary>
    /// Shows a modal, read-only text window centred on the launcher. Both the window and the text
    /// box are disposed when it closes.
    /// </summary>
    void ShowText(string title, string text)
    {
        using (var window = new Form { Text = title, ClientSize = new Size(530, 275), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, BackColor = Ink })
        using (var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = text, BackColor = Ink, ForeColor = Parchment, Font = new Font("Segoe UI", 12) })
        {
            window.Controls.Add(box);
            window.ShowDialog(this);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The artwork bitmap is owned by this form, so it is released together with the form.
        if (disposing && artwork != null) artwork.Dispose();
        base.Dispose(disposing);
    }

    [STAThread]
    static void Main(string[] args)
    {
        // When ReplaceMode returns true, the launcher exits without showing any window.
        if (LauncherUpgrade.ReplaceMode(args)) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Sets TLS 1.2 for the whole process before any window or update code runs.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        if (args.Length == 2 && args[0] == "--preview")
        {
            using (var window = new IxlaViaWindow(".", true, true))
            using (var snapshot = new Bitmap(window.Width, window.Height))
            {
                window.Show();
                Application.DoEvents();
                window.SetStatus("Cliente actualizado", "Todo listo para entrar a IxlaVia", 100);
                window.play.Enabled = true;
                window.DrawToBitmap(snapshot, new Rectangle(Point.Empty, snapshot.Size));
                snapshot.Save(args[1]);
            }
            return;
        }

        // `--local <folder>` forces local mode on the given folder. Any other arguments fall back
        // to the launcher directory.
        bool forcedLocal = args.Length == 2 && args[0] == "--local";
        string root = forcedLocal ? Path.GetFullPath(args[1]) : AppDomain.CurrentDomain.BaseDirectory;
        if (!forcedLocal && !File.Exists(Path.Combine(root, "metin2client.exe")))
        {
            string remembered = Path.Combine(root, "Carpeta-Juego.txt");
            try
            {
                if (File.Exists(remembered))
                {
                    string chosen = File.ReadAllText(remembered).Trim();
                    // A remembered folder is used only if it is an absolute path that contains the
                    // client executable. Read errors leave the launcher directory as the root.
                    if (Path.IsPathRooted(chosen) && File.Exists(Path.Combine(chosen, "metin2client.exe"))) root = chosen;
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        Application.Run(new IxlaViaWindow(root, forcedLocal));
    }
}
