/*
 * Runs the launcher window for the game's update cycle. When the window is first shown it checks
 * the channel and may self-update and restart; otherwise it offers PLAY, INSTALL or UPDATE based
 * on the check result. The action button either launches the game, or applies the update, installs
 * prerequisites and runs the check again. The fields _u, _ch and _r hold the current updater,
 * channel and last result, and OnAction runs a fresh check while any of them is null. _busy gates
 * progress reports, status polling, the close prompt and the enabled state of the controls. A
 * "screenshot" option renders the window off-screen, saves PNGs at set stages and then closes.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Agon.Patch;

namespace AgonLauncher;

internal sealed class MainForm : Form
{
    readonly Settings _settings;
    readonly Opts _opts;
    readonly string[] _rawArgs;
    /// <summary>
    /// Set to ExitCodes.Generic by Fail and to ExitCodes.SelfUpdated before a self-update restart,
    /// so it keeps the last outcome reached.
    /// </summary>
    public int ExitCode { get; private set; }

    // root state
    Updater? _u;
    Channel? _ch;
    CheckResult? _r;
    /// <summary>
    /// _shotProgressTaken makes sure the mid-download screenshot is saved at most once per run.
    /// </summary>
    bool _busy, _shotProgressTaken;
    readonly NotesView _notes = new();
    readonly GoldButton _action = new() { Text = "Checking…", Enabled = false };
    readonly GoldProgress _bar = new();
    readonly Label _phase = MakeLabel(Theme.Dim, 9.0f), _statusText = MakeLabel(Theme.Text, 10.0f, FontStyle.Bold),
                   _statusMsg = MakeLabel(Theme.Dim, 9.0f), _versions = MakeLabel(Theme.Dim, 9.0f);
    readonly LinkLabel _menu = new() { Text = "Settings ▾", AutoSize = true, LinkColor = Theme.Gold,
                                       ActiveLinkColor = Theme.Text, BackColor = Color.Transparent };
    Color _statusColor = Theme.Dim;
    ContextMenuStrip? _settingsMenu;
    /// <summary>
    /// Polls server status once a minute; Startup starts it only outside screenshot mode.
    /// </summary>
    readonly System.Windows.Forms.Timer _statusTimer = new() { Interval = 60_000 };
    /// <summary>
    /// Cancelled when the form closes; the fetch, check, self-update and apply calls all take its
    /// token.
    /// </summary>
    CancellationTokenSource _cts = new();
    readonly List<string> _log = new();

    public MainForm(Settings settings, Opts opts, string[] rawArgs)
    {
        _settings = settings; _opts = opts; _rawArgs = rawArgs;
        Text = "Agon - Pre-Alpha Launcher";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.None;      // we own every pixel
        // The layout is designed at 940x580 logical pixels and scaled by Px, so at 144 DPI the
        // client area becomes 1410x870.
        ClientSize = new Size(Px(940), Px(580));
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 9.5f);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        if (_opts.Has("screenshot"))
        {
            StartPosition = FormStartPosition.Manual;
            // Placed far off-screen so screenshot runs can render without showing a visible
            // window.
            Location = new Point(-4000, -4000);
            ShowInTaskbar = false;      // hidden-window render for mid-install captures
        }

        // These logical positions line up with the rectangles drawn in OnPaint after its scale
        // transform; for example, the notes view at 28,112 sits inside the border drawn at 27,111
        // with size 561x441.
        _notes.SetBounds(Px(28), Px(112), Px(560), Px(440));
        _statusText.SetBounds(Px(632), Px(130), Px(276), Px(24));
        _statusMsg.SetBounds(Px(612), Px(158), Px(296), Px(64));
        _versions.SetBounds(Px(612), Px(232), Px(296), Px(72));
        _menu.Location = new Point(Px(612), Px(312));
        _phase.SetBounds(Px(612), Px(410), Px(296), Px(26));
        _bar.SetBounds(Px(612), Px(440), Px(296), Px(14));
        _action.SetBounds(Px(612), Px(474), Px(296), Px(66));
        Controls.AddRange(new Control[] { _notes, _statusText, _statusMsg, _versions, _menu,
                                          _phase, _bar, _action });

        _action.Click += async (_, _) => await OnAction();
        _menu.LinkClicked += (_, _) => ShowMenu();
        _statusTimer.Tick += async (_, _) => await RefreshStatus();
        Shown += async (_, _) => await Startup();
        // While busy, and outside screenshot mode, answering anything but Yes cancels the close.
        // Otherwise the shared token is cancelled, so any running operation ends with
        // OperationCanceledException, which the flow methods ignore.
        FormClosing += (_, e) =>
        {
            if (_busy && !_opts.Has("screenshot") &&
                MessageBox.Show(this, "An update is running. Stop it? (it resumes next time)",
                    "Agon", MessageBoxButtons.YesNo) != DialogResult.Yes)
            { e.Cancel = true; return; }
            _cts.Cancel();
        };
    }

    /// <summary>
    /// Scale factor from the window's DPI, e.g. 120 DPI gives 1.25, so Px(940) returns 1175.
    /// </summary>
    float S => DeviceDpi / 96f;
    int Px(int v) => (int)Math.Round(v * S);

    /// <summary>
    /// AutoSize is off so each label keeps the bounds the constructor gives it, including
    /// multi-line areas.
    /// </summary>
    static Label MakeLabel(Color c, float size, FontStyle st = FontStyle.Regular) => new()
    {
        ForeColor = c, BackColor = Color.Transparent,
        Font = new Font("Segoe UI", size, st), AutoSize = false
    };

    // ------------------------------------------------------------------ painting

    protected override void OnPaint(PaintEventArgs e)
    {
        // The background gradient is filled in device pixels before scaling; everything after the
        // transform uses the 940x580 logical layout.
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (var bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(42, 30, 16), Theme.Bg, 90f))
            g.FillRectangle(bg, ClientRectangle);

        g.ScaleTransform(S, S);      // everything below is in logical pixels

        // faint flourish behind the wordmark
        using (var flo = new SolidBrush(Color.FromArgb(40, Theme.Gold)))
        using (var path = new GraphicsPath())
        { path.AddBezier(0, 96, 220, 60, 420, 104, 640, 76);
          path.AddBezier(640, 76, 780, 58, 880, 84, 940, 70);
          path.AddLine(940, 70, 940, 100); path.AddLine(940, 100, 0, 100);
          path.CloseFigure(); g.FillPath(flo, path); }

        using var serifTitle = new Font(Theme.Serif, 42.0f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var serifSub   = new Font(Theme.Serif, 15.0f, FontStyle.Italic, GraphicsUnit.Pixel);
        using var uiBold     = new Font("Segoe UI", 11f, FontStyle.Bold, GraphicsUnit.Pixel);
        // The wordmark width is measured so the subtitle starts 6 logical pixels after "AGON",
        // whatever serif font Theme picked.
        var wordW = g.MeasureString("AGON", serifTitle).Width;
        using (var gb = new LinearGradientBrush(new Rectangle(24, 14, 200, 52), Theme.Gold, Theme.GoldDark, 90f))
            g.DrawString("AGON", serifTitle, gb, 22f, 18f);
        using (var dim = new SolidBrush(Theme.Dim))
            g.DrawString("Pre-alpha  ·  invited friends only", serifSub, dim, 22f + wordW + 6, 42f);

        using var border = new Pen(Theme.Border);
        g.DrawLine(border, 0, 100, 940, 100);

        // status card
        var card = new Rectangle(600, 112, 316, 440);
        using (var panel = new SolidBrush(Theme.Panel)) g.FillRectangle(panel, card);
        g.DrawRectangle(border, card);
        using (var heading = new SolidBrush(Theme.GoldDark))
            g.DrawString("REALM", uiBold, heading, 610f, 116f);
        // The dot colour comes from _statusColor, which SetStatus changes before invalidating only
        // this area.
        using (var dot = new SolidBrush(_statusColor))
            g.FillEllipse(dot, 614, 137, 11, 11);

        // notes card border
        g.DrawRectangle(border, new Rectangle(27, 111, 561, 441));
    }

    // ------------------------------------------------------------------ helpers

    void Log(string s)
    {
        // The in-memory list is locked; file write failures are swallowed, so logging never throws
        // back into the caller.
        lock (_log) _log.Add($"{DateTime.Now:HH:mm:ss} {s}");
        try { File.AppendAllText(Path.Combine(_settings.Profile, "launcher.log"),
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}{Environment.NewLine}"); } catch { }
    }

    void SetStatus(ServerStatus? s)
    {
        // A null status or an unrecognised state both fall through to the dim "unknown" look.
        var (color, text) = (s?.State ?? "unknown") switch
        { "up" => (Theme.Green, "Server online"), "maintenance" => (Theme.Amber, "Maintenance"),
          "down" => (Theme.Red, "Server offline"), _ => (Theme.Dim, "Server status unknown") };
        _statusColor = color;
        _statusText.Text = text;
        _statusMsg.Text = s?.Message ?? "";
        // The invalidated box (logical 608,128, size 24x24) covers the status dot drawn at 614,137
        // with size 11, so only the dot repaints.
        Invalidate(new Rectangle(Px(608), Px(128), Px(24), Px(24)));
    }

    void SetBusy(bool busy, string? phase = null)
    {
        // Disabling the action button and menu while busy blocks a second check or apply from
        // starting at the same time.
        _busy = busy; _action.Enabled = !busy; _menu.Enabled = !busy;
        if (phase != null) _phase.Text = phase;
    }

    /// <summary>
    /// Puts the form back into an idle, clickable state with the message shown in red; clicking
    /// Retry goes through OnAction.
    /// </summary>
    void Fail(string msg)
    {
        Log("ERROR " + msg);
        _phase.Text = msg; _phase.ForeColor = Theme.Red;
        _action.Text = "Retry"; _action.Enabled = true; _menu.Enabled = true;
        _busy = false;
        ExitCode = ExitCodes.Generic;
    }

    // ------------------------------------------------------------------ startup

    async Task Startup()
    {
        Log($"AgonLauncher {Baked.LauncherVersion} started{(_opts.Has("after-self-update") ? " after self-update" : "")}");
        // In screenshot mode the 300 ms delays give the window time to repaint before
        // DrawToBitmap. "2-progress" is captured inside MakeProgress during OnAction, between
        // "1-checked" and "3-ready".
        await CheckNow();

        var shot = _opts.Get("screenshot");
        if (shot != null)
        {
            await Task.Delay(300);
            Snap(shot, "1-checked");
            if (_opts.Has("auto-update") && _r is { UpToDate: false }) await OnAction();
            if (_opts.Has("auto-update"))
            {
                await Task.Delay(300);
                Snap(shot, "3-ready");
            }
            Close();
        }
        else _statusTimer.Start();
    }

    /// <summary>
    /// Saves next to the given path with a suffix, e.g. basePath "out/shot.png" and suffix
    /// "1-checked" give "out/shot-1-checked.png".
    /// </summary>
    void Snap(string basePath, string suffix)
    {
        using var bmp = new Bitmap(Width, Height);
        DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
        var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(basePath))!,
                                Path.GetFileNameWithoutExtension(basePath) + "-" + suffix + ".png");
        bmp.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Returns false on cancel and leaves the stored token unchanged; on OK the Token setter
    /// encrypts the value before Save writes it.
    /// </summary>
    bool AskToken(string prompt)
    {
        using var dlg = new TokenDialog(prompt);
        if (dlg.ShowDialog(this) != DialogResult.OK) return false;
        _settings.Token = dlg.Token;
        _settings.Save();
        return true;
    }

    /// <summary>
    /// Disposes the previous updater so only one is alive, falling back to the default install
    /// folder and baked URL, and to an empty token when none is stored.
    /// </summary>
    Updater NewUpdater()
    {
        _u?.Dispose();
        _u = new Updater(_settings, _settings.InstallDir ?? Settings.DefaultInstallDir,
                         _settings.BaseUrl ?? Baked.BaseUrl, _settings.Token ?? "", Log);
        return _u;
    }

    /// <summary>
    /// Progress&lt;T&gt; created on the UI thread runs this callback there, so controls can be
    /// touched directly. Reports that arrive while not busy are dropped so they cannot overwrite
    /// the final text.
    /// </summary>
    Progress<ProgressInfo> MakeProgress() => new(p =>
    {
        if (!_busy) return;
        _bar.Value = p.Total > 0 ? (float)p.Done / p.Total : 0;
        _phase.ForeColor = Theme.Dim;
        // Verify percent uses integer math, e.g. Done 30 of Total 120 gives 25%; Math.Max keeps
        // Total 0 from dividing by zero.
        _phase.Text = p.Phase switch
        {
            "download"  => $"Downloading  {p.Text}",
            "scan"      => "Checking local files…",
            "check"     => "Checking files…",
            "verify"    => $"Verifying  {p.Done * 100 / Math.Max(1, p.Total)}%",
            "build"     => "Installing…",
            "launcher"  => "Updating the launcher…",
            _ => p.Text
        };
        if (_opts.Get("screenshot") is { } shot && !_shotProgressTaken && p.Phase == "download" && _bar.Value >= 0.4f)
        { _shotProgressTaken = true; Snap(shot, "2-progress"); }
    });

    // ------------------------------------------------------------------ core flow

    async Task CheckNow(bool fullVerify = false)
    {
        SetBusy(true, fullVerify ? "Verifying every file…" : "Contacting the realm…");
        _phase.ForeColor = Theme.Dim;
        _bar.Value = 0;
        try
        {
            var u = NewUpdater();
            // An interrupted install is finished before the channel is fetched, so the check sees
            // a consistent install.
            if (u.RecoverIfNeeded()) Log("finished an interrupted install");

            (_ch, _) = await u.FetchChannel(_cts.Token);

            // A successful self-update relaunches with the original arguments minus
            // "--after-self-update", sets the exit code and closes, skipping the check.
            if (SelfUpdate.IsNeeded(_ch) && await SelfUpdate.Run(u, _ch, Log, MakeProgress(), _cts.Token))
            {
                SelfUpdate.Restart(_rawArgs.Where(a => a != "--after-self-update"));
                ExitCode = ExitCodes.SelfUpdated;
                Close();
                return;
            }

            _r = await u.Check(_ch, fullVerify, MakeProgress(), _cts.Token);
            _notes.Markdown = _r.Notes;
            SetStatus(_r.Status);
            _versions.Text = $"Installed:  {_r.InstalledVersion ?? "—"}\n" +
                             $"Latest:       {_r.Manifest.Version}\n" +
                             $"Launcher:   {Baked.LauncherVersion}";
            // A full bar means up to date; an empty bar means an update or install is pending.
            _bar.Value = _r.UpToDate ? 1 : 0;

            // _busy is cleared directly instead of through SetBusy, because SetBusy(false) would
            // re-enable PLAY during maintenance.
            if (_r.UpToDate)
            {
                _action.Text = "PLAY";
                _phase.Text = _r.Status?.State == "maintenance" ? "The realm is in maintenance - try again soon." : "Ready.";
                _action.Enabled = _r.Status?.State != "maintenance";
                _menu.Enabled = true;
                _busy = false;
            }
            else
            {
                // A null installed version means nothing is installed yet, so the button reads
                // INSTALL and otherwise UPDATE, with the estimated download size.
                _action.Text = _r.InstalledVersion == null ? "INSTALL  (" + Mb(_r.EstimatedDownload) + ")"
                                                           : "UPDATE  (" + Mb(_r.EstimatedDownload) + ")";
                SetBusy(false, _r.InstalledVersion == null
                    ? "Not installed yet."
                    : $"Update available: {_r.Manifest.Version}");
            }
        }
        catch (PatchException pe) when (pe.ExitCode == ExitCodes.TokenRejected)
        {
            // After a rejected token, and outside screenshot mode, the user is asked for a token;
            // the wording depends on whether one was stored. On OK the same kind of check runs
            // again, and on cancel the Retry state from Fail remains.
            Fail(pe.Message);
            if (!_opts.Has("screenshot"))
                if (AskToken(string.IsNullOrEmpty(_settings.Token)
                        ? "This download server needs an invite token. Paste it here:"
                        : "Your invite token was not accepted. Paste it again:"))
                    await CheckNow(fullVerify);
        }
        catch (PatchException pe) { Fail(pe.Message); }
        catch (OperationCanceledException) { }
        catch (Exception e) { Fail("Unexpected error: " + e.Message); }
    }

    /// <summary>
    /// Sizes under 1 GiB (1L &lt;&lt; 30) show in MB with a floor of 0.1, so 0 shows "0.1 MB" and
    /// 52,428,800 shows "50.0 MB"; 3,221,225,472 shows "3.0 GB".
    /// </summary>
    static string Mb(long b) => b < 1L << 30 ? $"{Math.Max(0.1, b / 1048576.0):0.0} MB"
                                             : $"{b / 1073741824.0:0.0} GB";

    async Task OnAction()
    {
        // Until a check has produced an updater, a channel and a result, the button only runs a
        // check.
        if (_r == null || _ch == null || _u == null) { await CheckNow(); return; }
        if (_r.UpToDate)
        {
            try
            {
                // After launching, the message stays for 1.5 seconds and then the window
                // minimises; a launch error shows through Fail.
                _u.Play(_r.Manifest, _ch);
                _phase.Text = "Have fun - see you in game.";
                await Task.Delay(1500);
                WindowState = FormWindowState.Minimized;
            }
            catch (Exception e) { Fail(e.Message); }
            return;
        }
        // After applying, prerequisites run on a worker thread. The closing CheckNow then resets
        // busy, labels and the button from the fresh state.
        SetBusy(true, "Starting…");
        try
        {
            await _u.Apply(_r, MakeProgress(), _cts.Token);
            _phase.Text = "Installing prerequisites…";
            var m = _r.Manifest;
            // The manifest is copied into a local before the lambda runs on another thread.
            await Task.Run(() => _u.RunPrereqs(m, true));
            await CheckNow();
        }
        catch (PatchException pe) { Fail(pe.Message); }
        catch (OperationCanceledException) { }
        catch (Exception e) { Fail("Unexpected error: " + e.Message); }
    }

    /// <summary>
    /// Skipped while busy or before the first check creates an updater. Every error is swallowed,
    /// so the indicator keeps its last state.
    /// </summary>
    async Task RefreshStatus()
    {
        if (_busy || _u == null) return;
        try
        {
            using var http = new System.Net.Http.HttpClient();
            if (!string.IsNullOrEmpty(_settings.Token)) http.DefaultRequestHeaders.Add("X-Agon-Token", _settings.Token);
            var body = await http.GetByteArrayAsync(new Uri(new Uri(_u.BaseUrl), "status.json"));
            var status = Json.Parse<ServerStatus>(body);
            SetStatus(status);
            // The action button is touched only when it is PLAY, so a pending INSTALL or UPDATE
            // stays clickable during maintenance.
            if (_r is { UpToDate: true })
                _action.Enabled = status.State != "maintenance";
        }
        catch { }
    }

    void ShowMenu()
    {
        // A new menu is built on each open, and the previous one is disposed.
        _settingsMenu?.Dispose();
        var m = _settingsMenu = new ContextMenuStrip { BackColor = Theme.Panel, ForeColor = Theme.Text, ShowImageMargin = false };
        // Runs the check with fullVerify so every file is verified, not just a quick check.
        m.Items.Add("Verify / repair game files", null, async (_, _) => await CheckNow(fullVerify: true));
        m.Items.Add("Change invite token…", null, async (_, _) =>
            { if (AskToken("New invite token:")) await CheckNow(); });
        m.Items.Add("Change install folder…", null, async (_, _) =>
        {
            using var fb = new FolderBrowserDialog { SelectedPath = _settings.InstallDir ?? Settings.DefaultInstallDir };
            if (fb.ShowDialog(this) != DialogResult.OK) return;
            // A non-null result describes why the folder is unusable; the old folder then stays in
            // place and nothing is saved.
            var trouble = Updater.InstallDirProblem(fb.SelectedPath);
            if (trouble != null)
            { MessageBox.Show(this, trouble, "Agon", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            _settings.InstallDir = fb.SelectedPath;
            _settings.Save();
            await CheckNow();
        });
        m.Items.Add("Open install folder", null, (_, _) =>
        {
            var dir = _settings.InstallDir ?? Settings.DefaultInstallDir;
            // The folder is created first so Explorer opens it even before the first install.
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true });
        });
        // Opens the log file through its shell file association.
        m.Items.Add("Open launcher log", null, (_, _) =>
            Process.Start(new ProcessStartInfo(Path.Combine(_settings.Profile, "launcher.log")) { UseShellExecute = true }));
        // Shown just below the Settings link.
        m.Show(_menu, new Point(0, _menu.Height));
    }
}
