/*
 * Runs the application's main borderless window on top of a connection engine. The constructor
 * sets the scale, builds the painted controls, lays them out, pre-renders a backdrop bitmap and
 * hooks the engine's progress, step and confirmation callbacks. One UiState field, assigned only
 * inside SetState, decides the status pill, the loop control's mode and caption, the action button
 * text and which buttons are enabled. Connecting, disconnecting, uninstalling, update checks and
 * reachability checks run through Task.Run and resume on the UI thread, and engine callbacks are
 * marshalled back with BeginInvoke or Invoke. The Demo methods and ApplyPreview drive the same
 * state paths with fixed data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;

namespace Nova
{
    /// <summary>
    /// Main window. Shows the connection engine's state and progress and lets the user
    /// connect, disconnect and manage preferences.
    /// </summary>
    internal class MainForm : Form, IBackdropHost, IAnimated
    {
        /// <summary>Preview capture mode: renders without motion so every seam is measurable.</summary>
        internal static bool PreviewMode;

        /// <summary>
        /// Indexes into the info card's rows and into the parallel infoText, infoKind and
        /// infoLoading arrays. They must match the order of the three AddRow calls in BuildUi.
        /// </summary>
        private const int RowIsp = 0;
        private const int RowDiscord = 1;
        private const int RowMethod = 2;

        /// <summary>
        /// ApplyInfoRow maps each kind to a text colour and an optional status dot. Normal and
        /// Muted rows get no dot.
        /// </summary>
        enum InfoKind { Normal, Muted, Good, Warn, Bad }

        readonly Engine engine;
        readonly bool justInstalled;
        readonly StartupInfo startup;
        /// <summary>
        /// Scales a design-space length by Theme.Scale and rounds it to whole pixels. At a scale of
        /// 1.5, S(28) gives 42. Layout, backdrop geometry and menu padding all go through it, so
        /// Theme.ConfigureScale must run before any of them.
        /// </summary>
        int S(float v) { return (int)Math.Round(v * Theme.Scale); }

        readonly HeaderBar header = new HeaderBar();
        readonly LoopButton loop = new LoopButton();
        readonly FlatButton connectionAction = new FlatButton();
        readonly TextLine title = new TextLine();
        readonly TextLine detail = new TextLine();
        readonly TextLine connectionLabel = new TextLine();
        readonly TextLine infoLabel = new TextLine();
        readonly TextLine settingsLabel = new TextLine();
        readonly TextLine versionLabel = new TextLine();
        readonly StatusPill statusPill = new StatusPill();
        readonly InfoCard info = new InfoCard();
        readonly ToggleCard autoCard = new ToggleCard();
        readonly FlatButton rescanBtn = new FlatButton();
        readonly FlatButton discordBtn = new FlatButton();
        readonly FlatButton menuBtn = new FlatButton();
        readonly FlatButton themeBtn = new FlatButton();
        readonly FlatButton minimizeBtn = new FlatButton();
        readonly FlatButton closeBtn = new FlatButton();
        readonly Banner banner = new Banner();
        readonly ToastBar footer = new ToastBar();
        readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// Polls every three seconds so the Discord button's caption follows whether the app is
        /// running. It only starts in OnShown.
        /// </summary>
        readonly System.Windows.Forms.Timer discordTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        /// <summary>
        /// Ticks every thirty minutes (30 × 60 × 1000 ms) for a silent update check. Its Tick
        /// handler is attached in OnShown, not here.
        /// </summary>
        readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 30 * 60 * 1000 };

        // Current text and kind of each info row, kept so the rows can be repainted
        // after a theme change.
        readonly string[] infoText = new string[3];
        readonly InfoKind[] infoKind = new InfoKind[3];
        /// <summary>
        /// Rows in a loading state. ApplyThemeColors re-applies the loading look for these instead
        /// of the stored text, which may be stale.
        /// </summary>
        readonly bool[] infoLoading = new bool[3];

        /// <summary>
        /// Only SetState assigns this. The click, close, update and engine-callback handlers read
        /// it to decide what is allowed.
        /// </summary>
        UiState state;
        float fade = 1f;
        /// <summary>
        /// Non-null only while RunConnect awaits the engine. OnLoopPressed cancels through it, and
        /// OnEngineProgress checks it so the stopping notice stays on the detail line.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// Generation counter for Discord access checks. Each check takes the next number and
        /// throws its result away if a later check or a connect has bumped the counter since.
        /// </summary>
        int accessCheckId;
        int stepsTotal;
        /// <summary>
        /// updating stops update checks from overlapping. installingUpdate stays true while a
        /// chosen update downloads, and it blocks connects, action presses and user closes.
        /// </summary>
        bool updating, installingUpdate;
        /// <summary>
        /// The version the user declined in the update prompt. Automatic checks stay quiet about
        /// that same version; manual checks still ask.
        /// </summary>
        string deferredVersion;
        LogForm logForm;
        /// <summary>
        /// backdrop caches the painted window background. fadingIn and fadingOut drive Animate.
        /// closeConfirmed lets OnFormClosing pass a close straight through, after the fade-out or
        /// before an update install.
        /// </summary>
        Bitmap backdrop; bool fadingIn, fadingOut, closeConfirmed;
        public MainForm(Engine engine, bool justInstalled, StartupInfo startup)
        {
            this.engine = engine;
            this.justInstalled = justInstalled;
            this.startup = startup;

            // The scale comes from the desktop Graphics DPI and the working area of the screen
            // under the cursor. It is set before BuildUi, because fonts and paddings there already
            // read Theme.Scale through S.
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero))
                Theme.ConfigureScale(screen.DpiX / 96f, area.Width, area.Height);

            Text = "Nova";
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Font(9.5f);
            DoubleBuffered = true;
            // Outside preview the window starts fully transparent with fade at 0. The fade-in
            // begun in OnShown raises Opacity to 1.
            if (!PreviewMode) { Opacity = 0; fade = 0f; }
            // A failure to extract the icon is swallowed and leaves Icon unchanged.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            BuildUi();

            // startup may be null; FinishStartup then starts its own checks. Only results that are
            // already available are used here, so construction does not wait on the checks.
            if (startup != null)
            {
                string av = StartupInfo.ValueOr<string>(startup.Antivirus, null);
                // The banner is made visible before the first DoLayout, so the layout and the
                // backdrop both reserve its 74 scaled pixels.
                if (av != null) { Log.Info("Engelleyen antivirüs bulundu: " + av); banner.Text = AntivirusWarning(av); banner.Visible = true; }
                // Applied here only if the service task has already finished. Otherwise the state
                // stays Checking and FinishStartup awaits the task later.
                if (startup.Service.IsCompleted) ApplyServiceState(StartupInfo.ValueOr<ServiceState>(startup.Service, ServiceState.None));
            }

            // The order matters. RevealOrder includes the banner only when it is visible, so
            // controls are hidden for the reveal only after the banner decision and the layout.
            DoLayout();
            RenderBackdrop();
            if (!PreviewMode)
                foreach (PaintedControl pc in RevealOrder()) pc.HideForReveal();

            // The progress and step handlers post their work to the UI thread with BeginInvoke.
            // Confirm is answered through a blocking Invoke in AskOnUiThread.
            engine.Progress += OnEngineProgress;
            engine.Step += OnEngineStep;
            engine.Confirm = AskOnUiThread;
            discordTimer.Tick += delegate { UpdateDiscordButton(); };
        }

        /// <summary>
        /// Records the row's text and kind, clears its loading flag and pushes the row to the card.
        /// The stored values let ApplyThemeColors rebuild the row later in new colours.
        /// </summary>
        void SetInfo(int row, string text, InfoKind kind)
        {
            infoText[row] = text;
            infoKind[row] = kind;
            infoLoading[row] = false;
            ApplyInfoRow(row);
        }

        /// <summary>
        /// Only the flag and the card change. The stored text and kind stay as they were and are
        /// not shown again until the next SetInfo.
        /// </summary>
        void InfoLoading(int row)
        {
            infoLoading[row] = true;
            info.SetLoading(row);
        }

        /// <summary>Pushes one row's current text and kind into the card, whether updating it
        /// from new data or repainting after a theme change.</summary>
        void ApplyInfoRow(int row)
        {
            // Only Good rows pulse their dot. Normal falls through to the default branch with the
            // main text colour and no dot, and a null text shows as a dash.
            Color color;
            Color? dot = null; bool pulse = false;
            switch (infoKind[row])
            {
                case InfoKind.Muted: color = Theme.TextMuted; break;
                case InfoKind.Good: color = Theme.Success; dot = Theme.Success; pulse = true; break;
                case InfoKind.Warn: color = Theme.Warn; dot = Theme.Warn; break;
                case InfoKind.Bad: color = Theme.Danger; dot = Theme.Danger; break;
                default: color = Theme.Text; break;
            }
            info.SetValue(row, infoText[row] ?? "—", color, dot, pulse);
        }

        /// <summary>
        /// Same mapping that SetState applies to the pill. ApplyThemeColors calls it to read the
        /// colour again from the newly active theme.
        /// </summary>
        Color StatusTint(UiState s)
        {
            switch (s)
            {
                case UiState.Error: return Theme.Danger;
                case UiState.Active: return Theme.Success;
                case UiState.Busy:
                case UiState.Checking: return Theme.AccentLight;
                default: return Theme.TextMuted;
            }
        }

        /// <summary>Flips the app theme at runtime: snapshot the current frame, restyle the
        /// window, then fade the snapshot out over the re-rendered controls.</summary>
        void ToggleTheme()
        {
            // The snapshot is taken before the theme changes, so it holds the old colours. If the
            // capture throws, the bitmap is disposed and the theme still switches, only without
            // the fade.
            Bitmap snapshot = null;
            try
            {
                snapshot = new Bitmap(ClientSize.Width, ClientSize.Height);
                DrawToBitmap(snapshot, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
            }
            catch (Exception) { if (snapshot != null) { snapshot.Dispose(); snapshot = null; } }

            AppTheme next = (Theme.Mode == AppTheme.Dark) ? AppTheme.Light : AppTheme.Dark;
            Theme.SetMode(next);
            // Stored as "light" or "dark". A failed save is swallowed, so the switch still applies
            // to the running window.
            engine.Settings.Theme = next == AppTheme.Light ? "light" : "dark";
            try { engine.Settings.Save(); } catch (Exception) { }

            themeBtn.Glyph = next == AppTheme.Light ? "\uE708" : "\uE706"; // dark mode → offer light
            BackColor = Theme.Bg;
            Native.StyleTitleBar(Handle, Theme.TitleBar);
            ApplyThemeColors();
            footer.ShowToast(next == AppTheme.Light ? "Açık tema" : "Koyu tema",
                             "\uE771", Theme.Accent);

            // Runs after ApplyThemeColors, so the overlay fades the old frame out over controls
            // already repainted in the new colours.
            if (snapshot != null) ShowThemeFade(snapshot);
        }

        /// <summary>
        /// Colours assigned from Theme are set on each control again here, because values taken
        /// earlier still belong to the previous theme.
        /// </summary>
        void ApplyThemeColors()
        {
            // The title keeps its Danger colour in the Error state, matching SetState.
            title.TextColor = (state == UiState.Error) ? Theme.Danger : Theme.Text;
            detail.TextColor = Theme.TextMuted;
            connectionLabel.TextColor = Theme.TextDim;
            infoLabel.TextColor = Theme.TextDim;
            settingsLabel.TextColor = Theme.TextDim;
            versionLabel.TextColor = Theme.TextDim;
            statusPill.Tint = StatusTint(state);
            statusPill.Invalidate();
            // Loading rows keep their loading look. The other rows are rebuilt from the stored
            // text and kind, so their colours follow the new theme.
            for (int i = 0; i < 3; i++)
                if (infoLoading[i]) info.SetLoading(i); else ApplyInfoRow(i);
            loop.Snap();

            // The backdrop bitmap has the theme colours baked in, so it is painted again before
            // the whole tree is invalidated.
            RenderBackdrop();
            Invalidate(true);
            foreach (Control c in Controls) c.Invalidate();
        }

        void ShowThemeFade(Bitmap old)
        {
            var overlay = new FadeOverlay(old);
            // The overlay is a separate window owned by the form. RectangleToScreen turns the
            // client rectangle into screen coordinates so the overlay sits exactly over the client
            // area.
            overlay.Bounds = RectangleToScreen(new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
            overlay.Show(this);
            overlay.Begin();
        }
        /// <summary>
        /// Sets text, fonts, flags and handlers and adds every control to Controls. Bounds come
        /// later from DoLayout, which is why the title font is fitted again there.
        /// </summary>
        void BuildUi()
        {
            connectionAction.Click += OnLoopPressed; connectionAction.Primary = true;
            connectionAction.AccessibleName = "Bağlan";
            // A left press on the header starts a native window drag, because the window has no
            // system caption.
            header.MouseDown += delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) Native.DragWindow(Handle);
            };

            minimizeBtn.Glyph = "\uE921"; minimizeBtn.Square = true;
            minimizeBtn.AccessibleName = "Simge durumuna küçült";
            minimizeBtn.Click += delegate { WindowState = FormWindowState.Minimized; };
            closeBtn.Glyph = "\uE8BB"; closeBtn.Square = true;
            closeBtn.AccessibleName = "Pencereyi kapat";
            closeBtn.Click += delegate { Close(); };

            title.Font = Theme.Font(19f, true); title.TextColor = Theme.Text;
            detail.Font = Theme.Font(9.5f); detail.TextColor = Theme.TextMuted;
            detail.Flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
                           | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            footer.Text = "Pencereyi kapatmak arka plandaki bağlantıyı durdurmaz.";
            connectionLabel.Text = "BAĞLANTI MERKEZİ";
            infoLabel.Text = "AĞ BİLGİLERİ";
            settingsLabel.Text = "TERCİHLER";
            versionLabel.Text = "NOVA SCRIPTS     /     v1.3.0     /     Windows x64";
            // The three section labels and the version line share a small bold font.
            // connectionLabel then overrides its flags to centre horizontally over its column.
            foreach (TextLine line in new[] { connectionLabel, infoLabel, settingsLabel, versionLabel })
            {
                line.Font = Theme.Font(8f, true);
                line.TextColor = Theme.TextDim;
                line.Flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            }
            connectionLabel.Flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

            // The row order here fixes the meaning of RowIsp, RowDiscord and RowMethod.
            info.AddRow("İnternet sağlayıcı");
            info.AddRow("Discord erişimi");
            info.AddRow("Aktif yöntem");
            // A provider the engine already knows shows immediately. FinishStartup may replace it
            // with a fresh result.
            if (engine.CurrentIsp != null) SetInfo(RowIsp, engine.CurrentIsp, InfoKind.Normal);
            autoCard.Text = "Windows ile başlat";
            autoCard.Subtext = "Bağlantıyı açılışta otomatik etkinleştir";
            autoCard.Checked = engine.Settings.AutoStart;
            autoCard.Snap();
            // The handler is attached only after the stored value is set, so loading that value
            // cannot run OnAutoStartChanged.
            autoCard.CheckedChanged += OnAutoStartChanged;
            rescanBtn.Text = "Yeniden tara";
            rescanBtn.Glyph = "\uE895";
            // Ignored while a scan or check is running. Otherwise it starts a connect with
            // fullScan set to true.
            rescanBtn.Click += delegate { if (state != UiState.Busy && state != UiState.Checking) RunConnect(true); };
            discordBtn.Glyph = "\uE768";
            discordBtn.Text = "Discord'u başlat";
            discordBtn.Primary = true;
            discordBtn.Click += OnDiscordClick;

            menuBtn.Glyph = "\uE712";
            menuBtn.Square = true; menuBtn.AccessibleName = "Menü";
            // Right-aligns the menu under the button. The x offset is the button width minus the
            // menu width, and y is the button height plus 4 scaled pixels.
            menuBtn.Click += delegate { menu.Show(menuBtn, new Point(menuBtn.Width - menu.Width, menuBtn.Height + S(4))); };
            themeBtn.Square = true;
            themeBtn.Glyph = Theme.Mode == AppTheme.Light ? "\uE708" : "\uE706"; // offer the opposite state
            themeBtn.AccessibleName = "Temayı değiştir";
            themeBtn.Click += delegate { ToggleTheme(); };

            banner.Visible = false;
            BuildMenu();

            foreach (Control c in new Control[] { header, menuBtn, themeBtn, minimizeBtn, closeBtn, banner,
                loop, connectionAction, title, detail, info, autoCard, rescanBtn, discordBtn, footer,
                connectionLabel, infoLabel, settingsLabel, versionLabel, statusPill })
                Controls.Add(c);

            // The window starts in Checking and stays there until ApplyServiceState picks Idle or
            // Active.
            SetState(UiState.Checking, "Kontrol ediliyor…", "");
        }

        /// <summary>Order in which the controls play their intro reveal.</summary>
        IEnumerable<PaintedControl> RevealOrder()
        {
            yield return header; yield return menuBtn; yield return statusPill;
            yield return connectionLabel; yield return infoLabel; yield return settingsLabel; yield return versionLabel;
            // A hidden banner is skipped, so it is neither hidden for the reveal nor played.
            // Callers stagger the controls in this order.
            if (banner.Visible) yield return banner;
            yield return loop; yield return connectionAction; yield return title; yield return detail;
            yield return info; yield return autoCard; yield return rescanBtn; yield return discordBtn;
            yield return footer;
        }

        void BuildMenu()
        {
            menu.Renderer = new DarkMenuRenderer();
            menu.ShowImageMargin = false;
            menu.Font = Theme.Font(9.5f);
            // Vertical padding only. Item side padding is set per item in MenuItem.
            menu.Padding = new Padding(0, S(4), 0, S(4));
            menu.Items.Add(MenuItem("Kayıtları göster", delegate { ShowLogs(); }));
            menu.Items.Add(MenuItem("Kayıt klasörünü aç", delegate { OpenDataFolder(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(MenuItem("Güncellemeleri kontrol et", delegate { CheckUpdate(true); }));
            menu.Items.Add(MenuItem("Hakkında", delegate { ShowAbout(); }));
            var uninst = MenuItem("Nova'yı tamamen kaldır", delegate { RunUninstall(); });
            uninst.Tag = "danger";
            menu.Items.Add(uninst);
        }

        ToolStripMenuItem MenuItem(string text, EventHandler onClick)
        {
            return new ToolStripMenuItem(text, null, onClick) { Padding = new Padding(S(6), S(5), S(18), S(5)) };
        }

        void DoLayout()
        {
            // W is the fixed design width and M the side margin. At scale 1, CW = 860 − 2 × 28 =
            // 804.
            int W = S(860), M = S(28), CW = W - M * 2;

            header.Bounds = new Rectangle(M, S(24), S(280), S(48));
            // The header controls are placed leftward from the right margin W − M. Each square
            // button is 34 wide with a 40 pixel pitch.
            statusPill.Bounds = new Rectangle(W - M - S(312), S(33), S(146), S(30));
            themeBtn.Bounds = new Rectangle(W - M - S(150), S(31), S(34), S(34));
            menuBtn.Bounds = new Rectangle(W - M - S(110), S(31), S(34), S(34));
            minimizeBtn.Bounds = new Rectangle(W - M - S(70), S(31), S(34), S(34));
            closeBtn.Bounds = new Rectangle(W - M - S(30), S(31), S(34), S(34));

            int y = S(110);
            // A visible banner pushes everything below it down by 74 (58 of banner plus a 16 gap).
            // RenderBackdrop applies the same offset to its panel and lines.
            if (banner.Visible) { banner.Bounds = new Rectangle(M, y, CW, S(58)); y += S(74); }

            int colW = S(330);
            // The left column starts at M and is 330 wide. The right column starts at 382, so at
            // scale 1 rightW = 860 − 28 − 382 = 450.
            int rightX = S(382), rightW = W - M - rightX;

            connectionLabel.Bounds = new Rectangle(M + S(16), y + S(14), colW - S(32), S(22));
            loop.Bounds = new Rectangle(M + S(20), y + S(38), colW - S(40), S(208));
            connectionAction.Bounds = new Rectangle(M + S(28), y + S(370), colW - S(56), S(46));

            title.Bounds = new Rectangle(M + S(18), y + S(248), colW - S(36), S(40));
            // A state set before the first layout fitted its title to a zero width, so the fit is taken again.
            title.Font = Theme.Font(TextRenderer.MeasureText(title.Text, Theme.Font(19f, true)).Width > title.Width ? 15f : 19f, true);
            detail.Bounds = new Rectangle(M + S(22), y + S(300), colW - S(44), S(60));

            infoLabel.Bounds = new Rectangle(rightX, y + S(8), rightW, S(24));
            info.Bounds = new Rectangle(rightX, y + S(44), rightW, S(192));

            settingsLabel.Bounds = new Rectangle(rightX, y + S(254), rightW, S(24));
            autoCard.Bounds = new Rectangle(rightX, y + S(290), rightW, S(72));
            // The two buttons split the right column around a 12 pixel gap. At scale 1, halfW =
            // (450 − 12) / 2 = 219, and an odd remainder goes to the Discord button.
            int halfW = (rightW - S(12)) / 2;
            rescanBtn.Bounds = new Rectangle(rightX, y + S(386), halfW, S(54));
            discordBtn.Bounds = new Rectangle(rightX + halfW + S(12), y + S(386), rightW - halfW - S(12), S(54));

            footer.Bounds = new Rectangle(M, y + S(458), CW, S(48));
            versionLabel.Bounds = new Rectangle(M, y + S(524), CW, S(22));

            // The client height follows the content: 110 + 558 = 668 at scale 1 without the
            // banner, 742 with it. The backdrop is then re-rendered at the new size.
            ClientSize = new Size(W, y + S(558));
            RenderBackdrop();
            Invalidate(true);
        }

        /// <summary>Blits the pre-rendered backdrop into the given area, filling any part
        /// outside the bitmap with the background colour.</summary>
        public void PaintBackdrop(Graphics g, Rectangle area)
        {
            // The bitmap is created lazily. It stays null while the client area has zero size, and
            // in that case the target is just cleared.
            if (backdrop == null) RenderBackdrop();
            if (backdrop == null) { g.Clear(Theme.Bg); return; }

            // area is in client coordinates. For example, with an 860 wide backdrop, area (800, 0,
            // 100, 50) intersects as (800, 0, 60, 50), so the target is cleared and only 60 pixels
            // are blitted.
            var part = Rectangle.Intersect(area, new Rectangle(0, 0, backdrop.Width, backdrop.Height));
            // Uncovered part of `area`, outside the bitmap entirely — opaque fill so a stale
            // frame can't show through.
            if (part.Width < area.Width || part.Height < area.Height) g.Clear(Theme.Bg);
            if (part.Width <= 0 || part.Height <= 0) return; // no intersection — nothing to blit

            // Shifts the part so that area's top-left lands on the Graphics origin. In the example
            // above, dest becomes (0, 0, 60, 50).
            var dest = new Rectangle(part.X - area.X, part.Y - area.Y, part.Width, part.Height);
            g.DrawImage(backdrop, dest, part, GraphicsUnit.Pixel);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Replaces the default background erase with the cached backdrop, so the form never
            // flashes plain BackColor under it.
            PaintBackdrop(e.Graphics, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
        }

        /// <summary>
        /// Reuses the bitmap while the client size stays the same and replaces it when the size
        /// changes. A zero or negative size returns early and leaves any existing bitmap as it was.
        /// </summary>
        void RenderBackdrop()
        {
            int width = ClientSize.Width, height = ClientSize.Height;
            if (width <= 0 || height <= 0) return;
            if (backdrop == null || backdrop.Width != width || backdrop.Height != height)
            {
                if (backdrop != null) backdrop.Dispose();
                // Format32bppRgb: the whole window is opaque, so no alpha channel. Not 24bpp: Mono's
                // libgdiplus/cairo defers drawing a 24bpp image until the Graphics is disposed, after
                // Mono's double buffer has already copied to the screen, so each paint was lost.
                backdrop = new Bitmap(width, height, PixelFormat.Format32bppRgb);
            }
            using (var g = Graphics.FromImage(backdrop))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Theme.Bg);

                // Rounded panel behind the connection column.
                int top = S(110) + (banner.Visible ? S(74) : 0);
                // The panel mirrors DoLayout's left column: x 28, width 330, top equal to
                // DoLayout's y.
                using (var panel = Theme.RoundRect(new RectangleF(S(28), top, S(330), S(440)), S(16)))
                {
                    using (var fill = new LinearGradientBrush(
                        new Rectangle(S(28), top, S(330), S(440)),
                        Theme.BgRaise, Theme.Surface, 90f)) g.FillPath(fill, panel);
                    using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, panel);
                }
                // The glow is centred on the column's horizontal middle, 140 scaled pixels below
                // its top, behind the loop control.
                Theme.FillGlow(g, new PointF(S(28 + 330 / 2.0f), top + S(140)), S(138), Theme.Accent, 0.075f, 0f);

                using (var pen = new Pen(Theme.Border))
                {
                    // The header divider at 90 is also the lower edge of the drag zone that
                    // OnMouseDown uses.
                    g.DrawLine(pen, S(28), S(90), width - S(28), S(90));
                    // Sits between the footer, which ends at y + 506, and the version label, which
                    // starts at y + 524.
                    g.DrawLine(pen, S(28), top + S(516), width - S(28), top + S(516));
                    // Width − 1 and height − 1 keep the right and bottom edges of the one-pixel
                    // frame inside the bitmap.
                    g.DrawRectangle(pen, 0, 0, width - 1, height - 1);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only presses on the form's own surface reach here. Presses on child controls go to
            // those controls.
            if (e.Button == MouseButtons.Left && e.Y < S(90)) Native.DragWindow(Handle);
        }

        /// <summary>
        /// dt is elapsed seconds, and the return value reports whether a fade is still running. The
        /// fade-in lasts 0.30 s, so a dt of 0.016 adds about 0.053 to fade per call; the fade-out
        /// lasts 0.22 s.
        /// </summary>
        public bool Animate(float dt)
        {
            if (IsDisposed) return false;
            bool active = false;
            if (fadingIn)
            {
                fade = Math.Min(1f, fade + dt / 0.30f);
                Opacity = fade;
                fadingIn = fade < 1f;
                active |= fadingIn;
            }
            if (fadingOut)
            {
                fade = Math.Max(0f, fade - dt / 0.22f);
                Opacity = fade;
                // closeConfirmed is set before Close, so OnFormClosing lets this close through
                // instead of starting another fade.
                if (fade <= 0f) { fadingOut = false; closeConfirmed = true; Close(); return false; }
                active = true;
            }
            return active;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Both calls need a native handle, so they run once the handle exists. ToggleTheme
            // restyles the title bar again later.
            Native.StyleTitleBar(Handle, Theme.TitleBar);
            Native.RoundCorners(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A child reads as hidden until its window is shown, so a banner set before then is
            // laid out now.
            if (banner.Visible) DoLayout();
            if (PreviewMode) return;
            fadingIn = true;
            // Starts the fade-in that Animate carries to full opacity.
            Anim.Start(this);

            // The content settles together instead of snapping in: each control plays its
            // reveal in one staggered sequence.
            float t = 0.08f;
            // Start times are 0.08, 0.14, 0.20 seconds and so on, one step for each control in
            // RevealOrder.
            foreach (PaintedControl pc in RevealOrder()) { pc.PlayReveal(t); t += 0.06f; }

            UpdateDiscordButton();
            discordTimer.Start();
            FinishStartup();
            // The handler is attached here, after the preview return, so no automatic update check
            // runs in preview mode.
            updateTimer.Tick += delegate { CheckUpdate(false); };
            updateTimer.Start();
            // Runs one silent check right away; after that the timer repeats it every thirty
            // minutes.
            CheckUpdate(false);
        }

        /// <summary>
        /// A manual check shows the "up to date" and failure dialogs; an automatic one stays
        /// silent. Nothing happens while another check runs or a scan is busy.
        /// </summary>
        async void CheckUpdate(bool manual)
        {
            if (updating || state == UiState.Busy) return;
            updating = true;
            Release release = null;
            try
            {
                release = await Task.Run(delegate { return Updater.Check(); });
                // The window may have closed during the network call, so no UI is touched after
                // disposal.
                if (IsDisposed || Disposing) return;
                if (release == null)
                {
                    if (manual) Notice.Show(this, "Nova v1.3.0 güncel. Yeni bir sürüm yayınlandığında burada haber vereceğiz.", "Uygulama güncel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The state is checked again because a scan may have started during the network
                // call. Automatic checks skip a version the user has already declined.
                if (state == UiState.Busy || (!manual && deferredVersion == release.version)) return;

                string question = "Yeni sürüm: " + release.version + "\n\n" + release.notes +
                    "\n\nGüncelleme indirilecek, uygulama kapanıp yeni sürümle açılacak.";
                var answer = Notice.Show(this, question, "Nova güncellemesi", release.mandatory ? MessageBoxButtons.OK : MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                // Mandatory releases show only OK, so they always go on to download. Otherwise any
                // answer other than Yes records the declined version.
                if (!release.mandatory && answer != DialogResult.Yes) { deferredVersion = release.version; return; }

                // Set before the controls are disabled. OnFormClosing and OnLoopPressed read it to
                // refuse user closes and presses during the download.
                installingUpdate = true;
                menuBtn.Enabled = false; loop.Enabled = false; connectionAction.Enabled = false; rescanBtn.Enabled = false;
                footer.ShowToast("Güncelleme indiriliyor…", "", Theme.Accent);
                string script = await Task.Run(delegate { return Updater.Download(release); });
                if (IsDisposed || Disposing) return;
                Updater.InstallAfterExit(script);
                // closeConfirmed lets this Close pass the update guard and skip the fade-out.
                closeConfirmed = true;
                Close();
            }
            catch (Exception ex)
            {
                // Failures in either the check or the download are logged, and only a manual check
                // reports them to the user.
                Log.Info("Güncelleme kontrolü: " + ex.Message);
                if (manual && !IsDisposed) Notice.Show(this, "Güncelleme yapılamadı:\n" + ex.Message, "Nova", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The finally block runs on every exit, early returns included. It restores the
                // enabled flags from the current state.
                updating = false;
                installingUpdate = false;
                if (!IsDisposed)
                {
                    // Same rule as SetState's canAct. The loop control is always re-enabled here.
                    menuBtn.Enabled = state != UiState.Busy && state != UiState.Checking;
                    loop.Enabled = true;
                    connectionAction.Enabled = state != UiState.Checking;
                    rescanBtn.Enabled = menuBtn.Enabled;
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // During a download, user closes are cancelled without a message. Closes for other
            // reasons go through.
            if (installingUpdate && !closeConfirmed && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                return;
            }
            // Don't close while a scan is running; the user has to stop it first.
            if (state == UiState.Busy && e.CloseReason == CloseReason.UserClosing && !PreviewMode)
            {
                Notice.Show(this, "İşlem sürüyor. Kapatmadan önce ortadaki butondan durdurabilirsin.",
                            "Nova", MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true;
                return;
            }
            // Quiet exit: the window fades away instead of cutting out.
            if (!closeConfirmed && !PreviewMode && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                if (!fadingOut) { fadingOut = true; fadingIn = false; Anim.Start(this); }
                return;
            }
            base.OnFormClosing(e);
        }
        void SetState(UiState newState, string titleText, string detailText)
        {
            state = newState;
            // Idle, and any state not named here, gets the ready text.
            statusPill.Text = newState == UiState.Active ? "BAĞLANTI AKTİF" :
                newState == UiState.Busy ? "TARANIYOR" :
                newState == UiState.Error ? "ERİŞİM YOK" :
                newState == UiState.Checking ? "KONTROL EDİLİYOR" : "BAĞLANMAYA HAZIR";
            statusPill.Tint = newState == UiState.Error ? Theme.Danger :
                              newState == UiState.Active ? Theme.Success :
                              (newState == UiState.Busy || newState == UiState.Checking ? Theme.AccentLight : Theme.TextMuted);
            // The pill repaints only when told: neither its Text nor Tint invalidates it.
            statusPill.Invalidate();
            switch (newState)
            {
                // Checking and Busy share the busy loop mode, but Checking shows no caption.
                case UiState.Checking: loop.Mode = LoopMode.Busy; loop.Caption = ""; break;
                case UiState.Idle: loop.Mode = LoopMode.Idle; loop.Caption = "BAĞLAN"; break;
                case UiState.Busy: loop.Mode = LoopMode.Busy; loop.Caption = "DURDUR"; break;
                case UiState.Active: loop.Mode = LoopMode.Active; loop.Caption = "AKTİF"; break;
                case UiState.Error: loop.Mode = LoopMode.Error; loop.Caption = "TEKRAR DENE"; break;
            }
            header.Mode = loop.Mode;
            loop.AccessibleName = loop.Caption;
            connectionAction.Text = newState == UiState.Busy ? "Taramayı durdur" :
                newState == UiState.Active ? "Bağlantıyı kes" :
                newState == UiState.Error ? "Yeniden dene" : newState == UiState.Checking ? "Kontrol ediliyor…" : "Bağlan";
            connectionAction.AccessibleName = connectionAction.Text;
            // Primary styling marks the states where a press starts a connect in OnLoopPressed,
            // namely Idle and Error.
            connectionAction.Primary = newState == UiState.Idle || newState == UiState.Error;
            // Stays disabled during an update download even when the state would allow pressing.
            connectionAction.Enabled = newState != UiState.Checking && !installingUpdate;
            connectionAction.Invalidate();
            title.Text = titleText;
            // Falls back from 19 to 15 points when the title, measured at 19 points, is wider than
            // its box.
            title.Font = Theme.Font(TextRenderer.MeasureText(titleText, Theme.Font(19f, true)).Width > title.Width ? 15f : 19f, true);
            title.TextColor = (newState == UiState.Error) ? Theme.Danger : Theme.Text;
            detail.Text = detailText;

            // Rescan and the menu are usable only when no scan or check is running.
            bool canAct = newState != UiState.Busy && newState != UiState.Checking;
            rescanBtn.Enabled = canAct;
            menuBtn.Enabled = canAct;

            // The rescan button spins only while a scan is running.
            rescanBtn.Spinning = (newState == UiState.Busy);
            rescanBtn.Text = (newState == UiState.Busy) ? "Taranıyor…" : "Yeniden tara";

            // The method row shows the current method's name only when Active, and resets to a
            // dash when Idle or Error. In Busy and Checking it is left for OnEngineStep and
            // RunConnect.
            var m = engine.CurrentMethod;
            if (newState == UiState.Active && m != null) SetInfo(RowMethod, m.Name, InfoKind.Normal);
            else if (canAct) SetInfo(RowMethod, "—", InfoKind.Muted);
            Anim.Start(this);
        }

        static string AntivirusWarning(string av)
        {
            return av + " bağlantı sürücüsünü engelleyebilir. Bağlantı kurulamıyorsa güvenlik yazılımınızın ayarlarını kontrol edin.";
        }

        /// <summary>
        /// Awaits the task and returns the fallback on any exception. The startup and access checks
        /// then show an unknown value instead of throwing out of async void methods.
        /// </summary>
        static async Task<T> Safe<T>(Task<T> task, T fallback)
        {
            try { return await task; } catch (Exception) { return fallback; }
        }

        /// <summary>
        /// Applies the startup checks in order. The service state comes first if the constructor
        /// did not apply it, then the provider, then the Discord result, which runs alongside.
        /// </summary>
        async void FinishStartup()
        {
            // Reuses checks started before the window existed, or starts them now.
            var checks = startup ?? StartupInfo.Begin(engine);
            // The service check can be slow, so startup never waits on it. It is applied here
            // unless the constructor already did, which leaves the state Checking no longer.
            if (state == UiState.Checking) ApplyServiceState(await Safe(checks.Service, ServiceState.None));
            // The loading look is shown only when the provider is still pending and the engine
            // knows none yet.
            if (!checks.Isp.IsCompleted && engine.CurrentIsp == null) InfoLoading(RowIsp);
            // Started but not awaited yet, so the Discord check overlaps the wait for the
            // provider. It is awaited at the end.
            Task accessCheck = ApplyAccessCheck(checks.Discord);
            string isp = await Safe(checks.Isp, null);
            // A found provider is stored on the engine too. A failure keeps any known provider and
            // shows the unknown value only when there is none.
            if (isp != null) { engine.CurrentIsp = isp; SetInfo(RowIsp, isp, InfoKind.Normal); }
            else if (engine.CurrentIsp == null) SetInfo(RowIsp, "Bilinmiyor", InfoKind.Muted);
            await accessCheck;
        }

        /// <summary>
        /// RunningOurs leads to Active, and RunningForeign leads to Idle with a takeover hint.
        /// Anything else, None included, leads to Idle with a first-run or a regular hint.
        /// </summary>
        void ApplyServiceState(ServiceState svc)
        {
            var m = engine.CurrentMethod;
            switch (svc)
            {
                case ServiceState.RunningOurs:
                    SetState(UiState.Active, "Bağlı", "Nova arka planda çalışıyor." +
                        (m == null ? " Yöntem bilgisi bulunamadı, yeniden tarayabilirsin." : ""));
                    break;
                case ServiceState.RunningForeign:
                    SetState(UiState.Idle, "Bağlı değil",
                        "Önceki bir bağlantı kurulumu çalışıyor. Bağlan'a basarsan Nova devralır.");
                    break;
                default:
                    SetState(UiState.Idle, "Bağlı değil", justInstalled
                               ? "Kurulum tamam, masaüstüne kısayol eklendi. Başlamak için ortadaki butona bas."
                               : "Discord erişimini etkinleştirmek için Bağlan seçeneğini kullanın.");
                    break;
            }
        }

        Task RefreshDiscordAccess()
        {
            // Runs a fresh reachability check on a worker and feeds it through ApplyAccessCheck,
            // so the same generation rules apply.
            return ApplyAccessCheck(Task.Run(delegate { return NetCheck.CheckDiscord(6000); }));
        }

        async Task ApplyAccessCheck(Task<DiscordCheck> check)
        {
            // Example: the startup check takes id 1, then RunConnect bumps the counter to 2, and
            // when check 1 finishes, 1 ≠ 2 drops its result.
            int checkId = ++accessCheckId;
            // Results that are already complete skip the loading look, so the row does not
            // flicker.
            if (!check.IsCompleted) InfoLoading(RowDiscord);
            DiscordCheck d = await Safe(check, null);
            // Also dropped while a scan is busy. The connect runs its own check when it finishes.
            if (checkId != accessCheckId || state == UiState.Busy) return;
            if (d == null) { SetInfo(RowDiscord, "Bilinmiyor", InfoKind.Muted); return; }
            Log.Info("Discord erişimi: " + d);
            // Full access shows as good. API-only access shows as a warning, and anything else
            // shows as blocked.
            if (d.Full) SetInfo(RowDiscord, "Açık", InfoKind.Good);
            else if (d.Api.Ok) SetInfo(RowDiscord, "Kısmen açık", InfoKind.Warn);
            else SetInfo(RowDiscord, "Engelli", InfoKind.Bad);
            // While connected, an unreachable API replaces the detail line with a rescan hint.
            if (state == UiState.Active && !d.Api.Ok)
                detail.Text = "Bağlı ama Discord'a ulaşılamıyor. \"Yeniden tara\"yı dene.";
        }

        void OnLoopPressed(object sender, EventArgs e)
        {
            // Handler for the action button. Presses do nothing while an update downloads.
            if (installingUpdate) return;
            if (state == UiState.Idle || state == UiState.Error) RunConnect(false);
            else if (state == UiState.Busy)
            {
                // Cancels only once. Later presses while stopping do nothing until the engine
                // returns.
                if (cts != null && !cts.IsCancellationRequested) { cts.Cancel(); detail.Text = "Durduruluyor…"; }
            }
            else if (state == UiState.Active)
            {
                if (Notice.Show(this, "Bağlantı kesilsin mi? Discord tekrar engellenir.",
                               "Nova", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) RunDisconnect();
            }
        }

        async void RunConnect(bool fullScan)
        {
            if (installingUpdate) return;
            // Created before the state changes, so a press in Busy always finds a source to
            // cancel.
            cts = new CancellationTokenSource();
            var token = cts.Token;
            // The bump drops any pending access check, so it cannot overwrite the Discord row
            // during the connect.
            accessCheckId++;
            // Reset so the first step report always calls BeginSteps, even when its total equals
            // the previous run's.
            stepsTotal = 0;
            SetState(UiState.Busy, "Bağlantı kuruluyor", "Hazırlanıyor…");
            InfoLoading(RowDiscord);
            SetInfo(RowMethod, "Aranıyor…", InfoKind.Muted);
            ConnectResult result = await Task.Run(delegate { return engine.Connect(fullScan, token); });
            // Disposed and cleared once Connect returns. Progress reports posted after this see
            // null and update the detail line again.
            cts.Dispose();
            cts = null;
            if (engine.CurrentIsp != null) SetInfo(RowIsp, engine.CurrentIsp, InfoKind.Normal);
            // A result can be both successful and cancelled. It then counts as connected but shows
            // the stopped toast.
            if (result.Success)
            {
                SetState(UiState.Active, result.Title, result.Message);
                if (result.Cancelled) footer.ShowToast("Tarama durduruldu", "\uE711", Theme.TextMuted);
                else footer.ShowToast(result.Partial ? "Bağlandı (kısmen)" : "Bağlantı kuruldu", "\uE73E",
                                      result.Partial ? Theme.Warn : Theme.Success);
            }
            else if (result.Cancelled)
            {
                SetState(UiState.Idle, result.Title, result.Message);
                footer.ShowToast("Tarama durduruldu", "\uE711", Theme.TextMuted);
            }
            else
            {
                // The detail line shows only the first line of the message; the dialog shows all
                // of it.
                SetState(UiState.Error, result.Title, result.Message.Split('\n')[0]);
                Notice.Show(this, result.Message, "Nova · " + result.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // A fresh access check follows every connect, whatever the outcome.
            await RefreshDiscordAccess();
        }

        async void RunDisconnect()
        {
            // Checking disables the action, rescan and menu buttons while the engine disconnects.
            SetState(UiState.Checking, "Bağlantı kesiliyor…", "");
            await Task.Run(delegate { engine.Disconnect(); });
            SetState(UiState.Idle, "Bağlı değil", "Bağlantı kesildi. Tekrar açmak için butona bas.");
            footer.ShowToast("Bağlantı kesildi", "\uE7E8", Theme.TextMuted);
            await RefreshDiscordAccess();
        }

        async void RunUninstall()
        {
            if (Notice.Show(this, "Nova bilgisayardan tamamen kaldırılacak (servis, sürücü, ayarlar ve kısayollar). Discord tekrar engellenir.\n\nDevam edilsin mi?",
                           "Nova", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            SetState(UiState.Checking, "Kaldırılıyor…", "");
            // Engine cleanup runs before the installer removal, both on one worker.
            await Task.Run(delegate { engine.Uninstall(); Installer.Remove(); });
            Notice.Show(this, "Nova kaldırıldı.", "Nova", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        void OnEngineProgress(string titleText, string detailText, double fraction)
        {
            // Checked before BeginInvoke, which needs a live handle.
            if (IsDisposed) return;
            BeginInvoke((MethodInvoker)delegate {
                // Reports that arrive after the scan has left Busy are ignored, so they cannot
                // overwrite the final title.
                if (state != UiState.Busy) return;
                title.Text = titleText;
                // Once a stop has been requested, the detail line keeps the stopping notice.
                if (cts == null || !cts.IsCancellationRequested) detail.Text = detailText;
            });
        }

        void OnEngineStep(int index, int total, int score, string name)
        {
            if (IsDisposed) return;
            BeginInvoke((MethodInvoker)delegate {
                if (state != UiState.Busy) return;
                // A new total restarts the loop's segments. Example: total 11 with index 2 and
                // score −1 marks the third of 11 segments and puts that method's name in the
                // method row.
                if (stepsTotal != total) { stepsTotal = total; loop.BeginSteps(total); }
                loop.SetStep(index, score);
                // A score of -1 means this method is being tried right now.
                if (score == -1) SetInfo(RowMethod, name, InfoKind.Muted);
            });
        }

        /// <summary>Asks the user a yes/no question on the UI thread on behalf of a worker.</summary>
        bool AskOnUiThread(string question)
        {
            // Invoke blocks the calling worker until the user answers. Only Yes returns true.
            return (bool)Invoke((Func<bool>)delegate {
                return Notice.Show(this, question, "Nova", MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Question) == DialogResult.Yes;
            });
        }

        async void OnAutoStartChanged(object sender, EventArgs e)
        {
            // The toast appears immediately, before the setting is applied on a worker.
            bool on = autoCard.Checked;
            footer.ShowToast(on ? "Otomatik başlatma açık" : "Otomatik başlatma kapalı", "\uE7E8",
                             on ? Theme.Accent : Theme.TextMuted);
            // Keep the UI thread responsive while the setting is applied.
            await Task.Run(delegate { engine.SetAutoStart(on); });
        }

        /// <summary>Restarts Discord if it is running, otherwise launches it.</summary>
        async void OnDiscordClick(object sender, EventArgs e)
        {
            // Read once before acting. It decides between restart and launch and picks the toast
            // text.
            bool running = DiscordApp.IsRunning();
            discordBtn.Enabled = false;
            // UpdateDiscordButton returns early while Spinning is set, so the timer cannot change
            // the caption mid-operation.
            discordBtn.Spinning = true;
            footer.ShowToast(running ? "Discord yeniden başlatılıyor…" : "Discord başlatılıyor…",
                             "\uE768", Theme.Accent);
            await Task.Run(delegate { if (running) DiscordApp.Restart(); else DiscordApp.Launch(); });
            // Give Discord a moment to appear before re-reading its state.
            await Task.Delay(1500);
            discordBtn.Spinning = false;
            discordBtn.Enabled = true;
            // Refreshes the caption from the app's new running state.
            UpdateDiscordButton();
        }

        void UpdateDiscordButton()
        {
            // Skipped while a launch or restart is in progress.
            if (discordBtn.Spinning) return;
            bool running = DiscordApp.IsRunning();
            string want = running ? "Discord'u yeniden aç" : "Discord'u başlat";
            // Returns when the caption already matches, so the three-second poll repaints only on
            // a change.
            if (discordBtn.Text == want) return;
            discordBtn.Text = want;
            discordBtn.Glyph = running ? "\uE72C" : "\uE768";
            discordBtn.Invalidate();
        }

        void ShowLogs()
        {
            // A closed log window is disposed; create a new one in that case.
            if (logForm == null || logForm.IsDisposed) logForm = new LogForm();
            // Shown with the form as owner. Activate brings an already open window to the front.
            logForm.Show(this);
            logForm.Activate();
        }

        void OpenDataFolder()
        {
            try
            {
                // Creating the folder first means Explorer always opens an existing path. The path
                // is quoted so spaces survive, and any failure is swallowed.
                Directory.CreateDirectory(AppPaths.Root);
                Process.Start("explorer.exe", "\"" + AppPaths.Root + "\"");
            }
            catch (Exception) { }
        }

        void ShowAbout()
        {
            Notice.Show(this, "Nova Scripts\nNova 1.3.0 · Windows x64\n\n" +
                "İnternet sağlayıcına uygun bağlantı yöntemini otomatik bulur ve arka planda yönetir.\n\n" +
                "© " + DateTime.Now.Year + " Nova Scripts\n" +
                "Üçüncü taraf açık kaynak bileşenler: GoodbyeDPI (Apache 2.0), WinDivert (LGPLv3).\n" +
                "Lisans metinleri: " + Path.Combine(AppPaths.Bin, "licenses"),
                "Hakkında", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Preview engine: plays the intro reveal.</summary>
        internal void DemoIntro()
        {
            // Same stagger as OnShown, with an earlier first start of 0.05 s.
            float t = 0.05f;
            foreach (PaintedControl pc in RevealOrder()) { pc.PlayReveal(t); t += 0.06f; }
        }

        /// <summary>Preview engine: drives the full state vocabulary with plausible data so every
        /// component can be visually verified without touching the real connection engine.</summary>
        internal void DemoState(string name)
        {
            switch (name)
            {
                case "busy":
                    // Reset so the next DemoStep starts a fresh set of segments.
                    stepsTotal = 0;
                    SetState(UiState.Busy, "Bağlantı kuruluyor", "Hazırlanıyor…");
                    InfoLoading(RowDiscord);
                    break;
                case "active":
                    // This writes to the engine's settings object, which SetState reads through
                    // engine.CurrentMethod.
                    engine.Settings.MethodId = "alt4";   // keeps the method row non-empty
                    SetState(UiState.Active, "Bağlı", "Discord erişimi kullanılabilir.");
                    SetInfo(RowDiscord, "Açık", InfoKind.Good);
                    footer.ShowToast("Bağlantı kuruldu", "\uE73E", Theme.Success);
                    break;
                case "error":
                    SetState(UiState.Error, "Bağlantı kurulamadı", "Hiçbir yöntem Discord'u açamadı.");
                    SetInfo(RowDiscord, "Engelli", InfoKind.Bad);
                    break;
            }
        }

        /// <summary>Preview engine: mirrors the real per-step report.</summary>
        internal void DemoStep(int index, int total, int score, string name)
        {
            title.Text = "Bağlantı kuruluyor";
            // The detail shows a 1-based position, so index 2 of 11 reads 3/11.
            detail.Text = "Yöntem " + (index + 1) + "/" + total + " · " + name;
            // Same segment handling as OnEngineStep, but without the UI-thread hop or the Busy
            // check.
            if (stepsTotal != total) { stepsTotal = total; loop.BeginSteps(total); }
            loop.SetStep(index, score);
            if (score == -1) SetInfo(RowMethod, name, InfoKind.Muted);
        }

        internal void ApplyPreview(string name)
        {
            SetInfo(RowIsp, "Türksat Kablonet", InfoKind.Normal);

            // The banner is visible only for the warning preview. Its visibility changes the
            // layout offsets, which DoLayout applies below.
            banner.Visible = (name == "warning");
            if (banner.Visible) banner.Text = AntivirusWarning("Kaspersky");

            switch (name)
            {
                case "idle":
                case "warning":
                    SetState(UiState.Idle, "Bağlı değil", "Discord erişimini etkinleştirmek için Bağlan seçeneğini kullanın.");
                    SetInfo(RowDiscord, "Engelli", InfoKind.Bad);
                    break;
                case "busy":
                    SetState(UiState.Busy, "Bağlantı kuruluyor", "Yöntem 3/11 · Alternatif 3");
                    // Prepares 11 segments and sets the first three to scores 0, 2 and −1.
                    loop.BeginSteps(11);
                    loop.SetStep(0, 0);  // engellendi
                    loop.SetStep(1, 2);  // olası çalışıyor
                    loop.SetStep(2, -1); // deniyor
                    InfoLoading(RowDiscord);
                    SetInfo(RowMethod, "Alternatif 3", InfoKind.Muted);
                    break;
                case "active":
                    engine.Settings.MethodId = "std";
                    SetState(UiState.Active, "Bağlı", "Discord erişimi kullanılabilir.");
                    SetInfo(RowDiscord, "Açık", InfoKind.Good);
                    footer.ShowToast("Bağlantı kuruldu", "\uE73E", Theme.Success);
                    break;
                case "error":
                    SetState(UiState.Error, "Bağlantı kurulamadı", "Hiçbir yöntem Discord'u açamadı.");
                    SetInfo(RowDiscord, "Engelli", InfoKind.Bad);
                    break;
            }
            // Layout and backdrop are redone for the banner change. Snap is then called on every
            // painted child.
            DoLayout(); RenderBackdrop();
            foreach (Control c in Controls) { PaintedControl pc = c as PaintedControl; if (pc != null) pc.Snap(); }
            Invalidate(true);
        }

        protected override void Dispose(bool disposing)
        {
            // The timers, the menu and the backdrop are not in Controls, so they are disposed
            // here. Child controls go with base.Dispose.
            if (disposing)
            {
                discordTimer.Dispose();
                updateTimer.Dispose();
                menu.Dispose();
                if (backdrop != null) backdrop.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
