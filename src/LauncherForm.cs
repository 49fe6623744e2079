/*
 * Shows a borderless launcher window that checks for and installs updates of the LocalizatorRUS
 * add-on, adds the add-on menu library beside it when missing, then restarts the companion voice
 * program and follows its audio download through a progress file. When the window is first shown
 * it starts loading a news article in parallel, sets up the Windows sign-in startup entry, and
 * runs the update once an install folder is known. The shared busy flag, a named mutex and the
 * closing token keep operations from overlapping and let a close request cancel running work
 * first. Drawing and control placement use a 1080 by 360 design space multiplied by DesignScale.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using TesoVoiceLauncher;

namespace LRUS;

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// One client serves the news, cover and nothing else here; the 15-second timeout applies to
    /// each request on its own.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly Color Gold = Color.FromArgb(215, 190, 123);
    private static readonly Color Ink = Color.FromArgb(17, 18, 20);
    /// <summary>
    /// Starts at the default root and is replaced by the saved location in the constructor or by
    /// ChooseFolder; Addon is always derived from it.
    /// </summary>
    private string addonsRoot = InstallLocation.DefaultRoot;
    private string Addon => Path.Combine(addonsRoot, "LocalizatorRUS");
    private readonly Button folder;
    private readonly ToolTip folderTip;
    private readonly CheckBox gameBar;
    private readonly CheckBox trayOption;
    /// <summary>
    /// With --preview on the command line the three checkboxes ignore clicks, and the Shown handler
    /// skips startup setup and the update run.
    /// </summary>
    private readonly bool preview = Environment.GetCommandLineArgs().Contains("--preview");
    private readonly Button update;
    private readonly Button close;
    private readonly Button read, launch, log;
    private readonly CheckBox startup;
    private const string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Set while code changes startup.Checked itself, so the CheckedChanged handler does not write
    /// that change back to the registry.
    /// </summary>
    private bool loadingStartup;
    /// <summary>
    /// Cancelled when the window closes or is disposed; every network request, install step and
    /// delay waits on its token.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Completed in LoadNews whether or not the article loaded; RefreshAudioProgress will not
    /// auto-close the window before this completes.
    /// </summary>
    private readonly TaskCompletionSource newsLoaded = new();
    internal Task NewsLoaded => newsLoaded.Task;
    private Image? cover;
    private string title = "Новая глава знакомого мира";
    private string summary = "Русская локализация и озвучка The Elder Scrolls Online.";
    /// <summary>
    /// The heading prefix; LoadNews appends the publication date to it.
    /// </summary>
    private string date = "НОВОСТИ ПРОЕКТА";
    private string status = "Готов к проверке обновлений";
    /// <summary>
    /// Both values are percentages that DrawBar turns into bar widths.
    /// </summary>
    private int updatePercent, audioPercent;
    /// <summary>
    /// True while UpdateAndLaunch or RestartAndLaunch runs. It blocks folder clicks and option
    /// changes, silences late progress callbacks, and makes FormClosing cancel instead of close.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Keeps the project site from being opened more than once.
    /// </summary>
    private bool websiteOpened;
    private readonly System.Windows.Forms.Timer audioTimer = new() { Interval = 500 };
    /// <summary>
    /// Progress files last written before this moment are treated as leftovers and ignored.
    /// </summary>
    private DateTime audioNotBefore;
    /// <summary>
    /// Stays default until the first LaunchMod. It drives the 30-second no-data message and tells
    /// the folder button whether polling should resume.
    /// </summary>
    private DateTime audioWaitStarted;
    /// <summary>
    /// When set, the timer no longer reads progress and only waits for this moment to close the
    /// window.
    /// </summary>
    private DateTime? audioFinished;
    private string audioLabel = "Реплики";
    /// <summary>
    /// Per-user folder holding the install location, options, startup marker and log.
    /// </summary>
    private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LocalizatorRUS", "Updater");
    private static readonly string LocationFile = Path.Combine(Data, "install-location.txt");
    private static readonly string OptionsFile = Path.Combine(Data, "options.json");

    internal LauncherForm()
    {
        this.Text = "LocalizatorRUS — обновление";
        ClientSize = new Size(1080, 360);
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        BackColor = Ink;
        DoubleBuffered = true;
        // The window icon is taken from the launcher's own executable.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
        // A failed load is logged and the default root is kept.
        try { addonsRoot = InstallLocation.Load(LocationFile); }
        catch (Exception ex) { WriteLog($"Папка установки: {ex.Message}"); }
        // These bounds are provisional; LayoutDesign replaces bounds and fonts once FitToScreen
        // runs or the client size changes.
        folder = MakeButton("Папка установки…", 410, 318, 190); folderTip = new();
        update = MakeButton("Повторить", 750, 299, 125);
        close = MakeButton("×", 1031, 13, 32);
        read = MakeButton("Читать новость  →", 43, 286, 161);
        launch = MakeButton("Запустить мод", 886, 299, 145);
        log = MakeButton("Лог", 668, 299, 70);
        startup = new() { Text = "Запускать при входе в Windows", AutoSize = true, Location = new(48, 325), ForeColor = Gold, BackColor = Ink, Font = new("Segoe UI", 8) };
        Controls.AddRange([update, close, read, launch, log, startup, folder]);

        // The options are read before the checkboxes exist so their initial Checked comes from
        // disk. The CheckedChanged handlers are attached afterwards, so these initial values
        // trigger no save.
        var options = LauncherOptions.Load(OptionsFile);
        gameBar = new() { Text = "Функция Game Bar", ForeColor = Gold, BackColor = Ink, Font = new("Segoe UI", 8), FlatStyle = FlatStyle.Flat, Checked = options.GameBar, AutoCheck = !preview };
        trayOption = new() { Text = "Значок в трее", ForeColor = Gold, BackColor = Ink, Font = new("Segoe UI", 8), FlatStyle = FlatStyle.Flat, Checked = options.Tray, AutoCheck = !preview };
        // Each toggle saves the options and, if the add-on program is installed, restarts it with
        // the new arguments.
        gameBar.CheckedChanged += async (_, _) => await OptionsChanged();
        trayOption.CheckedChanged += async (_, _) => await OptionsChanged();
        Controls.AddRange([gameBar, trayOption]);
        folderTip.SetToolTip(folder, addonsRoot);
        // The timer is stopped so polling does not change the display while the dialog is open. A
        // confirmed folder runs the full update; a cancelled dialog resumes polling only if a
        // launch had already started waiting.
        folder.Click += async (_, _) =>
        {
            if (busy) return;
            audioTimer.Stop();
            if (ChooseFolder()) await UpdateAndLaunch();
            else if (audioWaitStarted != default) audioTimer.Start();
        };
        // AutoSize is turned off so the bounds set by LayoutDesign are kept.
        startup.AutoSize = false; ClientSizeChanged += (_, _) => LayoutDesign();
        // DPI tracking is attached only outside Mono; the Shown handler likewise assumes 96 DPI
        // under Mono.
        if (Type.GetType("Mono.Runtime") is null) WatchDpi();
        startup.AutoCheck = !preview;
        audioTimer.Tick += (_, _) => RefreshAudioProgress();
        // Skipped while code sets the box itself or while it is disabled. On success the startup
        // marker is written, so InitializeStartup no longer treats the next start as the first. On
        // failure the box is reverted under loadingStartup so the revert does not re-enter this
        // handler.
        startup.CheckedChanged += (_, _) =>
        {
            if (loadingStartup || !startup.Enabled) return;
            try
            {
                SetStartup(startup.Checked);
                Directory.CreateDirectory(Data);
                File.WriteAllText(Path.Combine(Data, "startup-initialized"), "1");
            }
            catch (Exception ex)
            {
                WriteLog("Автозагрузка: " + ex);
                loadingStartup = true;
                startup.Checked = !startup.Checked;
                loadingStartup = false;
                MessageBox.Show(this, ex.Message, "Не удалось изменить автозагрузку");
            }
        };
        // These buttons appear only after a failed update in UpdateAndLaunch.
        update.Visible = launch.Visible = log.Visible = false;
        read.FlatAppearance.BorderSize = 1;
        startup.FlatStyle = FlatStyle.Flat;
        startup.BackColor = Ink;
        close.FlatAppearance.BorderSize = 0;
        // The text is cleared and the Paint handler draws an X that scales with the window. At
        // scale 1.5 each arm reaches 6.75 px from the centre with a 2.1 px pen.
        close.Text = "";
        close.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            var half = 4.5f * DesignScale;
            var cx = close.ClientSize.Width / 2f;
            var cy = close.ClientSize.Height / 2f;
            using var pen = new Pen(Gold, 1.4f * DesignScale);
            g.DrawLine(pen, cx - half, cy - half, cx + half, cy + half);
            g.DrawLine(pen, cx + half, cy - half, cx - half, cy + half);
        };
        // Both handlers capture dragStart and move the borderless window by the cursor's offset
        // since the press. A press at (100, 50) followed by a move to (130, 60) shifts the window
        // 30 px right and 10 px down.
        Point dragStart = default;
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) dragStart = e.Location; };
        MouseMove += (_, e) => { if (e.Button == MouseButtons.Left) Location = new Point(Left + e.X - dragStart.X, Top + e.Y - dragStart.Y); };
        // Launching is only possible once the add-on program exists on disk.
        launch.Enabled = File.Exists(Path.Combine(Addon, "TesoLocalizatorRUS.exe"));
        update.Click += async (_, _) => await UpdateAndLaunch();
        launch.Click += async (_, _) => await RestartAndLaunch();
        close.Click += (_, _) => Close();
        read.Click += (_, _) => Open("https://localization-project.example/#project-news");
        log.Click += (_, _) => { WriteLog("Открытие лога."); Open(Path.Combine(Data, "updater.log")); };
        // The window is fitted before anything else. The news task starts but is awaited only
        // after the update, so both run in parallel. Without a saved location and with the dialog
        // cancelled, only a status prompt is shown.
        Shown += async (_, _) =>
        {
            FitToScreen(Screen.FromControl(this), Type.GetType("Mono.Runtime") is null ? CurrentDpi() : 96);
            var news = LoadNews();
            if (!preview)
            {
                InitializeStartup();
                if (File.Exists(LocationFile) || ChooseFolder()) await UpdateAndLaunch();
                else { status = "Выберите папку установки"; Invalidate(); }
            }
            await news;
        };
        // While busy, the close is refused and the token cancelled. The running operation then
        // calls Close itself after its finally block clears busy. Otherwise the cancel only stops
        // a pending news load.
        FormClosing += (_, e) =>
        {
            if (busy) { e.Cancel = true; closing.Cancel(); status = "Отмена операции…"; Invalidate(); }
            else closing.Cancel();
        };
    }

    private async Task OptionsChanged()
    {
        // When nothing is installed the options are only saved; otherwise polling stops and the
        // companion is restarted with them.
        if (preview || busy) return;
        SaveOptions();
        if (!File.Exists(Path.Combine(Addon, "TesoLocalizatorRUS.exe"))) return;
        audioTimer.Stop();
        await RestartAndLaunch();
    }

    private void SaveOptions()
    {
        // Failures are logged and shown, not rethrown, so the calling toggle handler carries on.
        try { new LauncherOptions(gameBar.Checked, trayOption.Checked).Save(OptionsFile); }
        catch (Exception ex) { WriteLog(ex.ToString()); MessageBox.Show(this, ex.Message, "Не удалось сохранить настройки"); }
    }

    /// <summary>
    /// Returns true only when the user confirms and the normalized path has been saved; addonsRoot
    /// and the tooltip change only after the save succeeds.
    /// </summary>
    private bool ChooseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Выберите папку AddOns игры ESO. В ней будут LocalizatorRUS и LibAddonMenu-2.0.",
            SelectedPath = addonsRoot, ShowNewFolderButton = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        try
        {
            var normalized = InstallLocation.Normalize(dialog.SelectedPath);
            InstallLocation.Save(LocationFile, normalized);
            addonsRoot = normalized;
            folderTip.SetToolTip(folder, addonsRoot);
            WriteLog("Папка установки: " + Addon);
            return true;
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Папка установки"); return false; }
    }
    /// <summary>
    /// On a DPI change the window is refitted to the screen under the suggested rectangle, at the
    /// new DPI.
    /// </summary>
    private void WatchDpi() => DpiChanged += (_, e) => FitToScreen(Screen.FromRectangle(e.SuggestedRectangle), e.DeviceDpiNew);
    private int CurrentDpi() => DeviceDpi;
    /// <summary>
    /// The smaller ratio keeps the whole 1080 by 360 design visible; a 1620 by 540 client gives
    /// 1.5.
    /// </summary>
    private float DesignScale => Math.Min(ClientSize.Width / 1080f, ClientSize.Height / 360f);

    private void FitToScreen(Screen screen, int dpi)
    {
        var area = screen.WorkingArea;
        // The DPI scale is capped at 94% of the working area. Example: 144 DPI gives 1.5; a 1920
        // by 1040 area allows 1.671 and 2.716, so fit is 1.5 and the client becomes 1620 by 540,
        // centred in the area.
        var fit = Math.Min(dpi / 96f, Math.Min(area.Width * .94f / 1080f, area.Height * .94f / 360f));
        ClientSize = new((int)Math.Round(1080 * fit), (int)Math.Round(360 * fit));
        Location = new(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        LayoutDesign();
    }

    private void LayoutDesign()
    {
        // A zero-sized client, as when minimized, would give zero-sized fonts and bounds, so
        // layout is skipped.
        if (ClientSize.Width == 0 || ClientSize.Height == 0) return;
        var scale = DesignScale;
        void Place(Control control, int x, int y, int width, int height, float points)
        {
            control.Bounds = new Rectangle((int)Math.Round(x * scale), (int)Math.Round(y * scale), (int)Math.Round(width * scale), (int)Math.Round(height * scale));
            // Point sizes become pixels at 96/72 and are then scaled: 9 pt is 12 px at scale 1 and
            // 18 px at 1.5. A new font is made only when the unit or size differs, and the
            // replaced one is disposed.
            var old = control.Font; var size = points * 96f / 72f * scale;
            if (old.Unit != GraphicsUnit.Pixel || Math.Abs(old.Size - size) > .001f)
            {
                control.Font = new("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel);
                old.Dispose();
            }
        }

        // Bounds are set explicitly, so ResumeLayout(false) skips a layout pass; Invalidate
        // repaints the parts drawn in OnPaint.
        SuspendLayout();
        Place(update, 760, 314, 124, 32, 9);
        Place(close, 1024, 20, 32, 32, 15);
        Place(read, 40, 252, 164, 32, 9);
        Place(launch, 896, 314, 144, 32, 9);
        Place(log, 680, 314, 68, 32, 9);
        Place(startup, 32, 308, 284, 20, 8);
        Place(gameBar, 32, 333, 166, 20, 8);
        Place(trayOption, 208, 333, 148, 20, 8);
        Place(folder, 382, 316, 192, 32, 9);
        ResumeLayout(false);
        Invalidate();
    }

    private void InitializeStartup()
    {
        // Keeps the checkbox handler from writing the value set here back to the registry.
        loadingStartup = true;
        try
        {
            Directory.CreateDirectory(Data);
            var marker = Path.Combine(Data, "startup-initialized");
            using var key = Registry.CurrentUser.CreateSubKey(StartupKey) ?? throw new IOException("Не удалось открыть настройки автозагрузки.");
            // A missing marker marks the first run, which is passed on to
            // StartupRegistration.Initialize; the returned flag becomes the checkbox state. The
            // marker is written only if this succeeds.
            startup.Checked = StartupRegistration.Initialize(key, LauncherExecutable(), !File.Exists(marker));
            WriteLog("Автозагрузка: " + (startup.Checked ? LauncherExecutable() : "отключена"));
            File.WriteAllText(marker, "1");
        }
        catch (Exception ex)
        {
            WriteLog("Автозагрузка: " + ex);
            MessageBox.Show(this, "Не удалось включить автозапуск: " + ex.Message, "LocalizatorRUS");
        }
        finally { loadingStartup = false; }
    }

    private static void SetStartup(bool enabled)
    {
        // CreateSubKey opens the current user's Run key, or creates it if absent.
        using var key = Registry.CurrentUser.CreateSubKey(StartupKey) ?? throw new IOException("Не удалось открыть настройки автозагрузки.");
        StartupRegistration.Set(key, LauncherExecutable(), enabled);
    }

    private static string LauncherExecutable() => Environment.ProcessPath ?? throw new IOException("Не найден путь к программе.");

    /// <summary>
    /// Gives every button the same flat gold-on-dark look and a height of 34.
    /// </summary>
    private static Button MakeButton(string text, int x, int y, int width)
    {
        var button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Gold,
            BackColor = Ink,
            Font = new("Segoe UI", 9),
            Cursor = Cursors.Hand,
            Bounds = new(x, y, width, 34)
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(91, 80, 56);
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(42, 40, 34);
        return button;
    }

    /// <summary>
    /// Only the first article is used. A missing title, summary or image property throws, and the
    /// exception is logged; null strings keep the defaults.
    /// </summary>
    private async Task LoadNews()
    {
        try
        {
            var json = await Http.GetStringAsync("https://localization-project.example/news.json", closing.Token);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var articles = doc.RootElement.GetProperty("articles");
            if (articles.GetArrayLength() == 0) return;
            var article = articles[0];
            title = article.GetProperty("title").GetString() ?? title;
            summary = article.GetProperty("summary").GetString() ?? summary;
            // The date is appended with Russian month names in day, month, year order, and only
            // when it parses.
            if (article.TryGetProperty("publishedAt", out var published) && DateTimeOffset.TryParse(published.GetString(), out var publishedAt))
                date = $"{date} · {publishedAt.ToString("d MMMM yyyy", new System.Globalization.CultureInfo("ru-RU"))}";
            var image = article.GetProperty("image").GetString();
            // Only relative paths under /assets/ without ".." are fetched, resolved against the
            // project site root.
            if (image != null && image.StartsWith("/assets/", StringComparison.Ordinal) && !image.Contains("..", StringComparison.Ordinal))
            {
                var bytes = await Http.GetByteArrayAsync(new Uri(new Uri("https://localization-project.example/"), image), closing.Token);
                using var stream = new MemoryStream(bytes);
                // The image is copied into a new Bitmap so the stream and decoded source can be
                // disposed right away.
                using var source = Image.FromStream(stream);
                cover = new Bitmap(source);
            }
        }
        catch (Exception ex) { WriteLog("Новость недоступна: " + ex.Message); }
        finally
        { if (!IsDisposed) Invalidate(); newsLoaded.TrySetResult(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var state = g.Save();
        // Everything below is drawn in design units; the saved state is restored at the end.
        g.ScaleTransform(DesignScale, DesignScale);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var area = new Rectangle(0, 0, 1080, 360);
        if (cover != null)
        {
            // The cover is scaled to fill the whole design area and centred, cropping what
            // overflows. A 1920 by 1080 image gets max(0.5625, 0.333) = 0.5625, becomes 1080 by
            // 607.5, and is drawn 123.75 units above the top.
            var scale = Math.Max(1080f / cover.Width, 360f / cover.Height);
            var width = cover.Width * scale; var height = cover.Height * scale;
            g.DrawImage(cover, (1080 - width) / 2, (360 - height) / 2, width, height);
        }
        // The gradient runs from nearly opaque at the left to mostly transparent at the right,
        // darkening the cover behind the text.
        using var veil = new LinearGradientBrush(area, Color.FromArgb(232, 8, 9, 11), Color.FromArgb(15, 8, 9, 11), 0f);
        g.FillRectangle(veil, area);
        // A solid strip fills the bottom 60 units behind the controls, bordered above by the
        // gradient line.
        using var panel = new SolidBrush(Ink); g.FillRectangle(panel, 0, 300, 1080, 60);
        using var frame = new Pen(Color.FromArgb(108, 94, 63)); g.DrawRectangle(frame, .5f, .5f, 1079, 359);
        using var line = new LinearGradientBrush(new Rectangle(0, 299, 1080, 1), Color.FromArgb(115, 99, 64), Color.FromArgb(35, 34, 29), 0f);
        g.FillRectangle(line, 1, 299, 1078, 1);
        using var eyebrow = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Pixel);
        using var headline = new Font("Georgia", 28, FontStyle.Bold, GraphicsUnit.Pixel);
        using var body = new Font("Segoe UI", 13.333333f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var gold = new SolidBrush(Gold);
        using var text = new SolidBrush(Color.FromArgb(237, 235, 219));
        // Text that overflows its rectangle is cut at a word boundary and ended with an ellipsis.
        using var format = new StringFormat { Trimming = StringTrimming.EllipsisWord };
        g.DrawString(date.ToUpperInvariant(), eyebrow, gold, new RectangleF(40, 35, 560, 20), format);
        g.DrawString(title, headline, text, new RectangleF(38, 68, 425, 84), format);
        g.DrawString(summary, body, text, new RectangleF(40, 162, 400, 80), format);
        // The status box holds the status text and the two progress bars at design rows 236 and
        // 269.
        using var updateBox = new SolidBrush(Color.FromArgb(238, 14, 15, 18)); g.FillRectangle(updateBox, 732, 174, 308, 110);
        using var updateLine = new Pen(Color.FromArgb(77, 70, 52)); g.DrawRectangle(updateLine, 732, 174, 308, 110);
        g.DrawString(status, eyebrow, text, new RectangleF(748, 186, 276, 29), format);
        DrawBar(g, 236, updatePercent, "Обновление мода", eyebrow);
        DrawBar(g, 269, audioPercent, audioLabel, eyebrow);
        g.Restore(state);
    }

    private static void DrawBar(Graphics g, int y, int percent, string label, Font font)
    {
        using var white = new SolidBrush(Color.FromArgb(199, 202, 180));
        // The label sits 17 units above the 5-unit track; the fill is 276 × percent / 100 wide, so
        // 50% fills 138 units.
        g.DrawString($"{label} · {percent}%", font, white, 748, y - 17);
        using var track = new SolidBrush(Color.FromArgb(37, 37, 38)); g.FillRectangle(track, 748, y, 276, 5);
        using var fill = new LinearGradientBrush(new Rectangle(748, y, 276, 5), Color.FromArgb(151, 128, 78), Gold, 0f);
        g.FillRectangle(fill, 748, y, 276 * percent / 100f, 5);
        using var border = new Pen(Color.FromArgb(83, 75, 55)); g.DrawRectangle(border, 748, y, 276, 5);
    }

    private async Task UpdateAndLaunch()
    {
        // A named mutex in the session-local namespace allows one update at a time across launcher
        // processes. WaitOne(0) does not wait, and an abandoned mutex still counts as acquired.
        using var single = new Mutex(false, @"Local\LRUS.UpdateInstall");
        bool entered;
        try { entered = single.WaitOne(0); }
        catch (AbandonedMutexException) { entered = true; }
        if (!entered)
        {
            MessageBox.Show(this, "Обновление уже выполняется в другом окне.");
            return;
        }

        busy = true; trayOption.Enabled = gameBar.Enabled = folder.Enabled = update.Enabled = launch.Enabled = false;
        update.Visible = launch.Visible = log.Visible = false;
        status = "Проверяем версию…"; updatePercent = audioPercent = 0; Invalidate();
        var completed = false;
        try
        {
            var updater = new UpdateService();
            // The linked source gives the manifest request its own 20-second limit while still
            // honouring the window close.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            var latest = await updater.GetManifestAsync(timeout.Token);
            WriteLog("Версия на сервере: " + latest.Version);
            // Installation runs only when the server version is newer than the installed one.
            if (UpdateService.IsNewer(UpdateService.GetInstalledVersion(Addon), latest.Version))
            {
                if (GameRunning()) throw new IOException("Закройте ESO перед обновлением. Программу озвучки лаунчер остановит автоматически.");
                // Created on the UI thread, so reports come back on it; they are dropped once the
                // form is disposed or busy is cleared.
                var progress = new Progress<UpdateProgress>(p =>
                {
                    if (IsDisposed || !busy) return;
                    status = p.Message; updatePercent = Math.Clamp(p.Percent, 0, 100); Invalidate();
                });
                // The callback checks for the game, stops the companion program, then checks
                // again, throwing if the game is running at either check.
                await updater.InstallAsync(latest, Addon, progress, closing.Token, async () =>
                {
                    if (GameRunning()) throw new IOException("Игра запущена во время скачивания. Установка отложена.");
                    status = "Останавливаем программу озвучки…"; Invalidate();
                    await CompanionProcess.StopAsync(Path.Combine(Addon, "TesoLocalizatorRUS.exe"), closing.Token);
                    WriteLog("Программа озвучки остановлена для обновления.");
                    if (GameRunning()) throw new IOException("Игра запущена перед установкой. Установка отложена.");
                });
            }
            if (!AddonMenuInstaller.IsInstalled(addonsRoot))
            {
                if (GameRunning()) throw new IOException("Закройте ESO для установки LibAddonMenu-2.0.");
                status = "Устанавливаем LibAddonMenu-2.0…"; Invalidate();
                // The library install runs on the thread pool so the window stays responsive; it
                // happens only when the library is not already present.
                await Task.Run(() => AddonMenuInstaller.InstallIfMissing(addonsRoot, closing.Token), closing.Token);
                WriteLog("LibAddonMenu-2.0 установлен рядом с аддоном.");
            }
            else WriteLog("LibAddonMenu-2.0 уже установлен; файлы не изменены.");

            updatePercent = 100; audioPercent = 0; status = "Запускаем загрузку реплик…"; Invalidate();
            // The completed state stays visible for 700 ms; closing the window cancels this wait
            // too.
            await Task.Delay(700, closing.Token);
            completed = true;
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        catch (Exception ex)
        {
            WriteLog(ex.ToString()); status = "Обновление не завершено";
            // After a failure the retry, launch and log buttons are shown for the user.
            update.Visible = launch.Visible = log.Visible = true; LayoutDesign();
            MessageBox.Show(this, ex.Message, "LocalizatorRUS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { busy = false; trayOption.Enabled = gameBar.Enabled = true; folder.Enabled = true; single.ReleaseMutex(); update.Enabled = true; launch.Enabled = File.Exists(Path.Combine(Addon, "TesoLocalizatorRUS.exe")); Invalidate(); }
        // Finishes a close that FormClosing refused while busy was set.
        if (closing.IsCancellationRequested) { Close(); return; }
        // The companion is restarted only after a fully successful run.
        if (completed) await RestartAndLaunch();
    }

    /// <summary>
    /// Stops any running companion, then starts it afresh; errors are logged and shown. A close
    /// requested meanwhile is completed afterwards.
    /// </summary>
    private async Task RestartAndLaunch()
    {
        busy = true; folder.Enabled = trayOption.Enabled = gameBar.Enabled = update.Enabled = launch.Enabled = false;
        try
        {
            await CompanionProcess.StopAsync(Path.Combine(Addon, "TesoLocalizatorRUS.exe"), closing.Token);
            LaunchMod();
        }
        catch (Exception ex)
        { WriteLog(ex.ToString()); MessageBox.Show(this, ex.Message, "Запуск озвучки"); }
        finally { busy = false; folder.Enabled = trayOption.Enabled = gameBar.Enabled = update.Enabled = launch.Enabled = true; }
        if (closing.IsCancellationRequested) Close();
    }

    private void LaunchMod()
    {
        try
        {
            var path = Path.Combine(Addon, "TesoLocalizatorRUS.exe");
            if (!File.Exists(path)) throw new FileNotFoundException("Приложение мода ещё не установлено.", path);
            var running = Running("TesoLocalizatorRUS");
            audioWaitStarted = DateTime.UtcNow;
            // When the program is already running, progress files from up to 10 seconds before now
            // are still accepted, so a fresh file from that instance counts.
            audioNotBefore = running ? audioWaitStarted.AddSeconds(-10) : audioWaitStarted;
            if (!running)
            {
            // The arguments follow the current checkbox state; the program starts without a shell
            // and with no visible window.
            var start = new ProcessStartInfo(path, new LauncherOptions(gameBar.Checked, trayOption.Checked).Arguments)
            {
                WorkingDirectory = Addon,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
                // Disposing the Process object releases only the handle; the started program keeps
                // running.
                using var p = Process.Start(start);
                if (p == null) throw new IOException("Не удалось запустить приложение мода.");
            }
            update.Visible = launch.Visible = log.Visible = false;
            // Progress state is reset before polling starts, so figures from an earlier run are
            // not shown.
            updatePercent = 100; audioPercent = 0; audioLabel = "Реплики"; audioFinished = null;
            status = "Ожидаем данные о загрузке реплик…";
            audioTimer.Start();
            Invalidate();
        }
        catch (Exception ex)
        { WriteLog(ex.ToString()); status = "Ошибка запуска"; Invalidate(); MessageBox.Show(this, ex.Message); }
    }

    private void RefreshAudioProgress()
    {
        // After completion, each tick only waits until the chosen time has passed, the news has
        // finished loading and no close is pending. The timer then stops, the site opens once and
        // the window closes, for example on the first tick at least one second after completion.
        if (audioFinished is { } at)
        {
            if (DateTime.UtcNow >= at && NewsLoaded.IsCompleted && !closing.IsCancellationRequested)
            {
                audioTimer.Stop();
                audioFinished = null;
                if (!websiteOpened)
                {
                    websiteOpened = true;
                    WriteLog("Обновление и загрузка реплик завершены. Открываем сайт.");
                    Open("https://localization-project.example/");
                }
                Close();
            }
            return;
        }
        try
        {
            var progress = Path.Combine(Addon, ".audio_download_progress.json");
            // A file older than audioNotBefore is a leftover from an earlier run and is ignored.
            if (File.Exists(progress) && File.GetLastWriteTimeUtc(progress) >= audioNotBefore)
            {
                var snapshot = AudioProgressSnapshot.Parse(File.ReadAllText(progress));
                audioPercent = snapshot.Percent;
                audioLabel = snapshot.Total > 0 ? $"Реплики {snapshot.Current:N0}/{snapshot.Total:N0}" : "Реплики";
                status = snapshot.Label;
                // Completion schedules the close one second later; otherwise a file untouched for
                // more than 30 seconds changes the status to a stale-data message.
                if (snapshot.Complete) { status = "Реплики загружены. Озвучка работает."; audioFinished = DateTime.UtcNow.AddSeconds(1); }
                else if (DateTime.UtcNow - File.GetLastWriteTimeUtc(progress) > TimeSpan.FromSeconds(30)) status = "Нет свежих данных о репликах. Можно закрыть окно.";
                Invalidate();
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or FormatException) { }
        // Without usable data 30 seconds after launch, only the message changes; polling
        // continues.
        if (DateTime.UtcNow - audioWaitStarted > TimeSpan.FromSeconds(30))
        { status = "Нет данных о загрузке реплик. Можно закрыть окно."; Invalidate(); }
    }

    private static bool Running(string name)
    {
        // Every returned Process object is disposed in the finally block, whatever the result.
        var processes = Process.GetProcessesByName(name);
        try { return processes.Length > 0; }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// The game counts as running under either process name.
    /// </summary>
    private static bool GameRunning() => Running("eso64") || Running("eso");

    /// <summary>
    /// Shell execution opens a URL or file with its default handler; errors are shown rather than
    /// thrown.
    /// </summary>
    private void Open(string path)
    { try { using var p = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } }

    /// <summary>
    /// Any logging failure is swallowed, so logging never interrupts the caller.
    /// </summary>
    private static void WriteLog(string text)
    { try { Directory.CreateDirectory(Data); File.AppendAllText(Path.Combine(Data, "updater.log"), $"[{DateTime.Now:u}] {text}\n"); } catch { } }

    /// <summary>
    /// Cancelling closing here also stops requests that are still pending when the form is
    /// disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    { if (disposing) { folderTip.Dispose(); audioTimer.Dispose(); closing.Cancel(); cover?.Dispose(); } base.Dispose(disposing); }
}
