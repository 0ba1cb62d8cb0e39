/*
 * Runs a Windows Forms window and a tray icon that import a connection key, keep it as a per-user
 * protected profile file, and run a separate core executable as a child process to open and close
 * the tunnel. To connect, the profile is read and unprotected, the core is started with redirected
 * pipes, and the profile is written to its stdin as one newline-terminated line. The core then
 * reports status words line by line on stdout, and these drive the on-screen state while stderr is
 * drained in parallel. The `engine` field holds the running process and gates key import, key
 * replacement, connect and disconnect. Disconnect writes "stop" to stdin and waits, and kills the
 * core if it doesn't exit in time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Both views are fixed-pixel layouts for a 440-wide client area: a 28 px margin on each side
/// leaves 384 px of content width (28 + 384 + 28 = 440).
/// </summary>
internal sealed class BeldalorClient : Form
{
    private readonly NotifyIcon tray = new NotifyIcon();
    private readonly Panel mainView = new Panel();
    private readonly Panel keyView = new Panel();
    private readonly PowerButton power = new PowerButton();
    private readonly Label stateTitle = new Label();
    private readonly Label stateDetail = new Label();
    private readonly Label channelValue = new Label();
    private readonly Label uptimeValue = new Label();
    private readonly Label serverValue = new Label();
    private readonly FlatAction pasteKey = new FlatAction("Вставить ключ", true);
    private readonly TextBox manualKey = new TextBox();
    private readonly Label keyHint = new Label();
    private readonly LinkLabel backLink = new LinkLabel();
    /// <summary>
    /// Runs only while the state is Connected, because SetState starts and stops it; each tick
    /// recomputes the uptime from connectedSince.
    /// </summary>
    private readonly Timer uptimeTimer = new Timer { Interval = 1000 };
    private readonly ToolStripMenuItem trayToggle = new ToolStripMenuItem("Подключить");
    private readonly string profilePath = ConnectionStore.ProfilePath;
    /// <summary>
    /// The core is expected next to the client's own executable; ConnectAsync throws before
    /// starting anything if it is absent.
    /// </summary>
    private readonly string binaryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "beldalor-client-core.exe");

    /// <summary>
    /// Set once the core has started, and cleared in ConnectAsync's finally block after the core
    /// exits; most actions check it first.
    /// </summary>
    private Process engine;
    /// <summary>
    /// Keeps DisconnectAsync from running twice when the power button and the tray item are both
    /// used.
    /// </summary>
    private bool stopping;
    /// <summary>
    /// Set only by the tray Exit item, so that FormClosing lets that close through instead of
    /// hiding the window.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Keeps an error on screen: RefreshView and the end of MonitorAsync skip the reset to
    /// Disconnected while it is set.
    /// </summary>
    private bool hadError;
    private DateTime connectedSince;
    private LinkState state = LinkState.Disconnected;

    internal BeldalorClient(bool connectOnOpen)
    {
        Text = "BELDALOR VPN";
        ClientSize = new Size(440, 640);
        MinimumSize = new Size(456, 680);
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Palette.Background;
        ForeColor = Palette.Text;
        Font = new Font("Segoe UI", 10f);
        Icon = SystemIcons.Shield;
        AllowDrop = true;

        // Both panels fill the whole form; RefreshView and ShowKeyView keep exactly one of them
        // visible.
        BuildMainView();
        BuildKeyView();
        Controls.Add(mainView);
        Controls.Add(keyView);
        BuildTray();

        // Dark title bar.
        HandleCreated += (s, e) => { int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4); };

        DragEnter += (s, e) => { e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Text) ? DragDropEffects.Copy : DragDropEffects.None; };
        DragDrop += async (s, e) => await ImportDroppedAsync(e);
        // Refreshes only when no core is running, so focusing the window mid-session doesn't
        // overwrite live status; it also picks up a profile file that has appeared or been
        // removed.
        Activated += (s, e) => { if (engine == null) RefreshView(); };
        FormClosing += (sender, e) => {
            // The tray Exit path asks the core to stop and hides the icon so it doesn't linger
            // after the process ends.
            if (exiting) { StopPipe(); tray.Visible = false; return; }
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Closing the window never drops a working tunnel — BELDALOR stays in the tray.
                e.Cancel = true;
                Hide();
                if (engine != null) tray.ShowBalloonTip(2500, "BELDALOR работает в фоне", "VPN остаётся включённым. Значок BELDALOR — в области уведомлений.", ToolTipIcon.Info);
            }
            else { StopPipe(); tray.Visible = false; }
        };
        uptimeTimer.Tick += (s, e) => { if (state == LinkState.Connected) uptimeValue.Text = FormatUptime(DateTime.UtcNow - connectedSince); };

        ConnectionStore.EnsurePrivateDirectory();
        RefreshView();
        // Deferred to Shown so the window is on screen before the state starts changing; it only
        // happens when a profile already exists.
        if (connectOnOpen && File.Exists(profilePath)) Shown += async delegate { await ConnectAsync(); };
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    // MARK: Construction

    private static Label MakeLabel(string text, float size, FontStyle style, Color color)
    {
        // AutoSize is off so the bounds set by the callers stay fixed.
        return new Label { Text = text, AutoSize = false, Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent };
    }

    private void BuildMainView()
    {
        mainView.Dock = DockStyle.Fill;
        mainView.BackColor = Palette.Background;

        Label title = MakeLabel("BELDALOR", 20, FontStyle.Bold, Palette.Text);
        title.SetBounds(28, 18, 200, 40);
        Label subtitle = MakeLabel("Защищённое подключение компьютера", 9.5f, FontStyle.Regular, Palette.Muted);
        subtitle.SetBounds(30, 56, 360, 22);

        // Centred horizontally: 120 + 200 + 120 = 440.
        power.SetBounds(120, 96, 200, 200);
        power.Click += async delegate { await ToggleAsync(); };

        stateTitle.SetBounds(28, 310, 384, 36);
        stateTitle.Font = new Font("Segoe UI Semibold", 17f);
        stateTitle.ForeColor = Palette.Text;
        stateTitle.TextAlign = ContentAlignment.MiddleCenter;
        stateDetail.SetBounds(28, 348, 384, 46);
        stateDetail.ForeColor = Palette.Muted;
        stateDetail.TextAlign = ContentAlignment.TopCenter;

        Panel info = new Panel { BackColor = Palette.Card };
        info.SetBounds(28, 404, 384, 120);
        // Width - 1 and Height - 1 because DrawRectangle includes the right and bottom edges.
        info.Paint += (s, e) => { using (var pen = new Pen(Palette.Border)) e.Graphics.DrawRectangle(pen, 0, 0, info.Width - 1, info.Height - 1); };
        AddInfoRow(info, 0, "Канал", channelValue);
        AddInfoRow(info, 1, "В сети", uptimeValue);
        AddInfoRow(info, 2, "Сервер", serverValue);

        FlatAction replace = new FlatAction("Заменить ключ", false);
        replace.SetBounds(28, 540, 186, 44);
        // Replacing the key is refused while a core is running.
        replace.Click += delegate { if (engine == null) ShowKeyView(true); else MessageBox.Show(this, "Сначала отключите VPN.", "BELDALOR VPN"); };
        FlatAction exclusions = new FlatAction("Исключения…", false);
        exclusions.SetBounds(226, 540, 186, 44);
        exclusions.Click += delegate { using (ExclusionsDialog dialog = new ExclusionsDialog()) dialog.ShowDialog(this); };

        Label hint = MakeLabel("Закрытие окна не выключает VPN — BELDALOR остаётся в трее.", 8.5f, FontStyle.Regular, Palette.Muted);
        hint.SetBounds(28, 596, 384, 22);
        hint.TextAlign = ContentAlignment.MiddleCenter;

        mainView.Controls.AddRange(new Control[] { title, subtitle, power, stateTitle, stateDetail, info, replace, exclusions, hint });
    }

    private static void AddInfoRow(Panel parent, int index, string caption, Label value)
    {
        Label label = MakeLabel(caption, 9.5f, FontStyle.Regular, Palette.Muted);
        // Rows are spaced 34 px apart: index 2 gives y = 12 + 68 = 80, so that row ends at 104,
        // inside the 120 px panel.
        label.SetBounds(16, 12 + index * 34, 120, 24);
        value.SetBounds(130, 12 + index * 34, 240, 24);
        value.Font = new Font("Segoe UI Semibold", 10f);
        value.ForeColor = Palette.Text;
        value.BackColor = Color.Transparent;
        value.TextAlign = ContentAlignment.MiddleRight;
        value.Text = "—";
        parent.Controls.Add(label);
        parent.Controls.Add(value);
    }

    private void BuildKeyView()
    {
        keyView.Dock = DockStyle.Fill;
        keyView.BackColor = Palette.Background;

        Label title = MakeLabel("BELDALOR", 20, FontStyle.Bold, Palette.Text);
        title.SetBounds(28, 18, 200, 40);
        Label heading = MakeLabel("Добавьте ключ подключения", 17, FontStyle.Bold, Palette.Text);
        heading.SetBounds(28, 78, 384, 36);
        Label steps = MakeLabel(
            "1.  Попросите у владельца сервера ключ подключения для компьютера.\n" +
            "     Владелец выдаёт его в BELDALOR на телефоне («Управление» → «Новое устройство» → «ПК»).\n\n" +
            "2.  Передайте ключ LIMVPN1… на компьютер (например, через «Избранное» мессенджера) и скопируйте его.\n\n" +
            "3.  Нажмите «Вставить ключ» — BELDALOR возьмёт ключ из буфера обмена.\n" +
            "     Можно также перетащить в это окно текстовый файл с ключом.", 9.5f, FontStyle.Regular, Palette.Muted);
        steps.SetBounds(28, 124, 390, 190);

        pasteKey.SetBounds(28, 324, 384, 52);
        pasteKey.Click += async delegate { await ImportFromClipboardAsync(); };

        Label manualCaption = MakeLabel("или вставьте ключ вручную", 9f, FontStyle.Regular, Palette.Muted);
        manualCaption.SetBounds(28, 392, 384, 20);
        manualKey.SetBounds(28, 414, 384, 28);
        manualKey.BackColor = Palette.Card;
        manualKey.ForeColor = Palette.Text;
        manualKey.BorderStyle = BorderStyle.FixedSingle;
        // Masks the key on screen; the text is read and cleared as soon as Save is pressed.
        manualKey.UseSystemPasswordChar = true;
        manualKey.MaxLength = 4096;
        FlatAction save = new FlatAction("Сохранить ключ", false);
        save.SetBounds(28, 452, 384, 42);
        // The text is taken and the box cleared before the await, so the key leaves the box
        // whether the import succeeds or fails.
        save.Click += async delegate { string code = manualKey.Text; manualKey.Clear(); await ImportKeyAsync(code, false); };

        keyHint.SetBounds(28, 504, 384, 60);
        keyHint.ForeColor = Palette.Muted;
        keyHint.BackColor = Color.Transparent;
        backLink.Text = "← Вернуться без замены ключа";
        backLink.LinkColor = Palette.Accent;
        backLink.ActiveLinkColor = Palette.Accent;
        backLink.BackColor = Color.Transparent;
        backLink.SetBounds(28, 580, 300, 24);
        // RefreshView returns to the main view because a profile exists; the link is shown only
        // when replacing an existing key.
        backLink.LinkClicked += delegate { RefreshView(); };

        keyView.Controls.AddRange(new Control[] { title, heading, steps, pasteKey, manualCaption, manualKey, save, keyHint, backLink });
        // Rechecks the clipboard each time the key view becomes visible, so the paste button
        // reflects what was copied meanwhile.
        keyView.VisibleChanged += delegate { if (keyView.Visible) HighlightClipboardKey(); };
    }

    private void BuildTray()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Открыть BELDALOR", null, delegate { ShowWindow(); });
        trayToggle.Click += async delegate { await ToggleAsync(); };
        menu.Items.Add(trayToggle);
        menu.Items.Add(new ToolStripSeparator());
        // exiting is set before DisconnectAsync so the Close that follows passes through
        // FormClosing instead of being turned into a hide.
        menu.Items.Add("Выход", null, async delegate { exiting = true; await DisconnectAsync(); Close(); });
        tray.Icon = SystemIcons.Shield;
        tray.Text = "BELDALOR VPN — отключён";
        tray.ContextMenuStrip = menu;
        tray.Visible = true;
        tray.DoubleClick += delegate { ShowWindow(); };
    }

    private void ShowWindow()
    {
        Show();
        // Restores the window both when it is hidden in the tray and when it is minimised.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void RefreshView()
    {
        bool hasProfile = File.Exists(profilePath);
        // With no profile the key view opens in first-run mode, with no back link.
        if (!hasProfile) { ShowKeyView(false); return; }
        keyView.Visible = false;
        mainView.Visible = true;
        // Resets to the idle text only when there is no session and no pending error, so an error
        // message survives.
        if (engine == null && !hadError) SetState(LinkState.Disconnected, "Не подключено", "Нажмите на кнопку, чтобы защитить интернет компьютера.");
        serverValue.Text = "vpn-server.example";
    }

    private void ShowKeyView(bool replacing)
    {
        mainView.Visible = false;
        keyView.Visible = true;
        backLink.Visible = replacing && File.Exists(profilePath);
        keyHint.ForeColor = Palette.Muted;
        keyHint.Text = replacing ? "Новый ключ заменит сохранённый." : "";
        HighlightClipboardKey();
    }

    private void HighlightClipboardKey()
    {
        bool available = false;
        // The clipboard can throw ExternalException when another process holds it open; that case
        // is treated as no key.
        try { available = Clipboard.ContainsText() && Clipboard.GetText().Trim().StartsWith("LIMVPN1.", StringComparison.Ordinal); } catch (ExternalException) { }
        pasteKey.Text = available ? "✓  Вставить ключ из буфера" : "Вставить ключ";
        pasteKey.BackColor = available ? Palette.GreenFill : Palette.AccentFill;
        pasteKey.FlatAppearance.MouseOverBackColor = available ? Palette.GreenFillHover : Palette.AccentFillHover;
    }

    /// <summary>
    /// Keeps the power button, its accessibility text, the labels, the tray menu and tooltip, and
    /// the uptime timer consistent with one state value.
    /// </summary>
    private void SetState(LinkState next, string title, string detail)
    {
        state = next;
        power.SetState(next);
        power.AccessibleName = next == LinkState.Stopping ? "Отключение…" : (next == LinkState.Connected ? "Отключить VPN" : (next == LinkState.Connecting || next == LinkState.Reconnecting ? "Отменить подключение" : "Подключить VPN"));
        power.AccessibleDescription = title + ". " + detail;
        stateTitle.Text = title;
        stateTitle.ForeColor = next == LinkState.Error ? Palette.Red : (next == LinkState.Connected ? Palette.Green : Palette.Text);
        stateDetail.Text = detail;
        // Connecting, Reconnecting, Stopping and Connected all count as active, so the tray item
        // offers Disconnect in each of them.
        bool active = next != LinkState.Disconnected && next != LinkState.Error;
        trayToggle.Text = active ? "Отключить" : "Подключить";
        // Limits tray tooltip text, which has a length limit: the 15-character prefix plus at most
        // 40 characters of title.
        tray.Text = next == LinkState.Connected ? "BELDALOR VPN — подключён" : "BELDALOR VPN — " + (title.Length > 40 ? title.Substring(0, 40) : title);
        // The channel label stays during Connecting, Reconnecting and Stopping and is cleared only
        // on Disconnected or Error.
        if (next == LinkState.Connected) uptimeTimer.Start(); else { uptimeTimer.Stop(); uptimeValue.Text = "—"; if (!active) channelValue.Text = "—"; }
    }

    /// <summary>
    /// Uses TotalHours so hours go past 24: 26 h 5 m 3 s becomes "26:05:03".
    /// </summary>
    private static string FormatUptime(TimeSpan span) { return string.Format("{0:00}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds); }

    // MARK: Keys

    private async Task ImportFromClipboardAsync()
    {
        string text = null;
        try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch (ExternalException) { }
        if (string.IsNullOrEmpty(text) || !text.Trim().StartsWith("LIMVPN1.", StringComparison.Ordinal))
        {
            keyHint.ForeColor = Palette.Amber;
            keyHint.Text = "В буфере обмена нет ключа LIMVPN1…. Скопируйте ключ целиком и нажмите ещё раз.";
            return;
        }
        // Passes the untrimmed text so that the equality check in ImportKeyAsync can match the
        // clipboard exactly and clear it.
        await ImportKeyAsync(text, true);
    }

    private async Task ImportDroppedAsync(DragEventArgs e)
    {
        string text = null;
        try
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Reads only a single dropped file of at most 8192 bytes; a drop of several files
                // is ignored.
                if (paths.Length == 1 && new FileInfo(paths[0]).Length <= 8192) text = File.ReadAllText(paths[0], Encoding.UTF8);
            }
            else if (e.Data.GetDataPresent(DataFormats.Text)) text = (string)e.Data.GetData(DataFormats.Text);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        if (text == null) return;
        // The key runs from the first "LIMVPN1." up to the next whitespace: "key: LIMVPN1.abc\n"
        // gives start 5 and the substring "LIMVPN1.abc".
        int start = text.IndexOf("LIMVPN1.", StringComparison.Ordinal);
        if (start < 0) { keyHint.ForeColor = Palette.Amber; keyHint.Text = "В файле не найден ключ LIMVPN1…."; return; }
        int end = start;
        while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
        // A drop while a core is running is ignored without a message.
        if (engine == null) await ImportKeyAsync(text.Substring(start, end - start), false);
    }

    private async Task ImportKeyAsync(string code, bool fromClipboard)
    {
        if (engine != null) { MessageBox.Show(this, "Сначала отключите VPN, затем замените ключ.", "BELDALOR VPN"); return; }
        keyHint.ForeColor = Palette.Muted;
        keyHint.Text = "Проверяем ключ…";
        // The paste button is disabled for the duration of the await so it can't start a second
        // import.
        pasteKey.Enabled = false;
        try
        {
            await ConnectionStore.ImportAsync(code, binaryPath);
            // Clears the clipboard only if it still holds exactly the imported text, leaving
            // anything copied since untouched.
            if (fromClipboard) { try { if (Clipboard.ContainsText() && Clipboard.GetText() == code) Clipboard.Clear(); } catch (ExternalException) { } }
            hadError = false;
            keyHint.Text = "";
            RefreshView();
            // Called after RefreshView so this title replaces the generic idle text that
            // RefreshView sets.
            SetState(LinkState.Disconnected, "Ключ сохранён", "Нажмите на кнопку, чтобы подключиться.");
        }
        catch (Exception)
        {
            keyHint.ForeColor = Palette.Red;
            keyHint.Text = "Ключ не подошёл: он неполный, повреждён или сервер не удалось найти. Прежний ключ сохранён.";
        }
        finally { pasteKey.Enabled = true; }
    }

    // MARK: VPN lifecycle

    private async Task ToggleAsync()
    {
        if (engine == null) await ConnectAsync();
        else await DisconnectAsync();
    }

    /// <summary>
    /// The returned task completes only when the session ends, because it awaits monitoring of the
    /// core until it exits.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (engine != null)
        {
            return;
        }
        if (!File.Exists(profilePath)) { ShowKeyView(false); return; }
        byte[] protectedProfile = null;
        byte[] profile = null;
        Process current = null;
        hadError = false;
        try
        {
            if (!File.Exists(binaryPath)) throw new InvalidOperationException("core missing");
            FileInfo profileFile = new FileInfo(profilePath);
            // The file size is checked before reading: anything under 1 byte or over 131072 bytes
            // is rejected.
            if (profileFile.Length < 1 || profileFile.Length > 131072) throw new InvalidOperationException("profile size");
            protectedProfile = File.ReadAllBytes(profilePath);
            // Uses the CurrentUser scope, so only the same Windows user account can decrypt the
            // profile.
            profile = ProtectedData.Unprotect(protectedProfile, null, DataProtectionScope.CurrentUser);
            // The newline byte is the terminator on stdin, so the profile itself may not contain
            // one; it must be 1 to 65534 bytes long.
            if (profile.Length == 0 || profile.Length > 65534 || Array.IndexOf(profile, (byte)10) >= 0) throw new InvalidOperationException("profile format");
            current = new Process();
            current.StartInfo = new ProcessStartInfo(binaryPath, "--run")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (!current.Start()) throw new InvalidOperationException("core start");
            // engine is assigned only after Start succeeds, so a failed start never leaves a stale
            // process in it.
            engine = current;
            stopping = false;
            SetState(LinkState.Connecting, "Подключаемся…", "Проверяем сеть и ищем доступный канал.");
            // Writes raw bytes to BaseStream, so no text encoding is applied to the profile.
            current.StandardInput.BaseStream.Write(profile, 0, profile.Length);
            current.StandardInput.BaseStream.WriteByte(10);
            current.StandardInput.BaseStream.Flush();
            // Both buffers are zeroed once handed over; the finally block repeats this for the
            // paths that throw earlier.
            Array.Clear(profile, 0, profile.Length);
            profile = null;
            Array.Clear(protectedProfile, 0, protectedProfile.Length);
            protectedProfile = null;
            // stderr is read concurrently so the core can't stall on a full stderr pipe while
            // stdout is being read.
            Task drainer = DrainErrorsAsync(current);
            await MonitorAsync(current);
            await drainer;
        }
        catch (Exception)
        {
            hadError = true;
            SetState(LinkState.Error, "Не удалось запустить VPN", "Проверьте сохранённый ключ. Если ошибка повторится — замените ключ.");
            // Kills a core that has already started, for example when writing the profile to it
            // failed.
            if (current != null) { try { if (!current.HasExited) { current.Kill(); current.WaitForExit(5000); } } catch (Exception) { stateDetail.Text = "Не удалось остановить ядро. Закройте BELDALOR и запустите снова."; } }
        }
        finally
        {
            if (profile != null) Array.Clear(profile, 0, profile.Length);
            if (protectedProfile != null) Array.Clear(protectedProfile, 0, protectedProfile.Length);
            // engine is cleared only if it still refers to this process.
            if (engine == current) engine = null;
            if (current != null) current.Dispose();
        }
    }

    private static async Task DrainErrorsAsync(Process current)
    {
        // Lines are discarded; the loop exists only to keep the pipe empty until it closes.
        while (await current.StandardError.ReadLineAsync() != null) { }
    }

    /// <summary>
    /// The awaits resume on the UI thread, so each status line updates the controls directly.
    /// </summary>
    private async Task MonitorAsync(Process current)
    {
        string @event;
        int attempt = 1;
        bool celebrated = false;
        while ((@event = await current.StandardOutput.ReadLineAsync()) != null)
        {
            // Every raw line is recorded before it is interpreted, including unknown ones.
            ConnectionStore.RecordState(@event);
            // After "RETRY_2", later attempt messages carry the prefix "Попытка 2 из 3 · ".
            string attemptPrefix = attempt > 1 ? "Попытка " + attempt + " из 3 · " : "";
            if (@event == "CONNECTING") SetState(LinkState.Connecting, "Подключаемся…", "Проверяем сеть и ищем доступный канал.");
            else if (@event == "ATTEMPT_TLS") stateDetail.Text = attemptPrefix + "Пробуем прямой защищённый канал (TLS)…";
            else if (@event == "ATTEMPT_HTTPS") stateDetail.Text = attemptPrefix + "Прямой канал недоступен. Пробуем HTTPS через сайт…";
            else if (@event == "ATTEMPT_QUIC") stateDetail.Text = attemptPrefix + "Пробуем быстрый канал QUIC…";
            else if (@event.StartsWith("RETRY_", StringComparison.Ordinal))
            {
                int next;
                // "RETRY_" has 6 characters, so "RETRY_3" gives 3; a suffix that doesn't parse
                // keeps the previous attempt number.
                if (int.TryParse(@event.Substring(6), out next)) attempt = next;
                stateDetail.Text = "Сервер не ответил. Попытка " + attempt + " из 3…";
            }
            else if (@event == "TRANSPORT_TLS") channelValue.Text = "TLS · напрямую";
            else if (@event == "TRANSPORT_HTTPS") channelValue.Text = "HTTPS · через сайт";
            else if (@event == "TRANSPORT_QUIC") channelValue.Text = "QUIC";
            else if (@event == "CONFIGURING") stateDetail.Text = "Канал установлен. Настраиваем сеть Windows…";
            else if (@event == "CONNECTED")
            {
                connectedSince = DateTime.UtcNow;
                // Resets the attempt number, so retries after a later reconnect count from 1
                // again.
                attempt = 1;
                SetState(LinkState.Connected, "Компьютер защищён", "Интернет и DNS идут через ваш сервер BELDALOR, кроме исключений.");
                uptimeValue.Text = "00:00:00";
                // The balloon appears once per session, not again after each reconnect.
                if (!celebrated)
                {
                    celebrated = true;
                    tray.ShowBalloonTip(2000, "BELDALOR подключён", "Канал: " + channelValue.Text, ToolTipIcon.Info);
                }
            }
            else if (@event == "RECONNECTING") SetState(LinkState.Reconnecting, "Связь потеряна", "Восстанавливаем канал — интернет вернётся через несколько секунд.");
            else if (@event == "TRAFFIC_STALL") SetState(LinkState.Reconnecting, "Связь зависла", "Перезапускаем канал…");
            else if (@event == "ERROR_NETWORK")
            {
                hadError = true;
                SetState(LinkState.Error, "Сервер недоступен из этой сети", "Не ответил ни один канал (TLS, HTTPS, QUIC). Проверьте интернет или попробуйте другую сеть.");
                tray.ShowBalloonTip(4000, "BELDALOR не подключился", "Сервер недоступен из этой сети.", ToolTipIcon.Warning);
            }
            else if (@event == "ERROR_CONFIG")
            {
                hadError = true;
                SetState(LinkState.Error, "Ключ не подходит", "Попросите владельца сервера выдать новый ключ и замените его.");
            }
            else if (@event.StartsWith("ERROR_", StringComparison.Ordinal))
            {
                hadError = true;
                SetState(LinkState.Error, "Ошибка VPN", "Не удалось настроить сеть Windows (" + SafeCode(@event) + "). Перезапустите BELDALOR и повторите.");
            }
        }
        // Waits off the UI thread, because stdout can close before the process has fully exited.
        await Task.Run(delegate { current.WaitForExit(); });
        // A reported error stays on screen instead of being replaced by the idle text.
        if (!hadError) SetState(LinkState.Disconnected, "Не подключено", "VPN выключен. Нажмите на кнопку, чтобы подключиться.");
    }

    private static string SafeCode(string value)
    {
        if (value == "ERROR_CONFIG" || value == "ERROR_NETWORK" || value == "ERROR_RUNTIME" || value == "ERROR_ADAPTER") return value;
        // Unknown codes are shown as ERROR_RUNTIME, so arbitrary core output never reaches the
        // label: "ERROR_XYZ" becomes "ERROR_RUNTIME".
        return "ERROR_RUNTIME";
    }

    private void StopPipe()
    {
        if (engine == null) return;
        // Sends the "stop" line and then closes stdin, so the core also sees end of input.
        try { engine.StandardInput.WriteLine("stop"); engine.StandardInput.Flush(); engine.StandardInput.Close(); }
        catch (Exception) { stateDetail.Text = "Связь с ядром прервана; ожидаем очистку сети."; }
    }

    /// <summary>
    /// Doesn't clear engine; the finally block in ConnectAsync does that once monitoring ends. The
    /// core gets 12 s to exit, then it is killed and given another 5 s.
    /// </summary>
    private async Task DisconnectAsync()
    {
        if (engine == null || stopping) return;
        stopping = true;
        SetState(LinkState.Stopping, "Отключаемся…", "Возвращаем обычную сеть Windows.");
        Process current = engine;
        StopPipe();
        try
        {
            bool exited = await Task.Run(delegate { return current.WaitForExit(12000); });
            if (!exited) { current.Kill(); await Task.Run(delegate { current.WaitForExit(5000); }); }
        }
        catch (InvalidOperationException) { }
        finally { stopping = false; }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        bool first;
        // A named mutex in the Local namespace allows one instance per user session; it is held
        // until Application.Run returns.
        using (var mutex = new System.Threading.Mutex(true, @"Local\LIMVPNClientWindow", out first))
        {
            if (!first) { MessageBox.Show("BELDALOR уже запущен. Откройте его значок в области уведомлений.", "BELDALOR VPN"); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // "--connect" anywhere in the arguments turns on auto-connect when a profile exists.
            Application.Run(new BeldalorClient(Array.IndexOf(args, "--connect") >= 0));
        }
    }
}
