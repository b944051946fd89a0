/*
 * Provides themed Windows Forms pieces: a menu renderer, a fading snapshot overlay, a modal
 * message dialog built in code, and a log viewer. Colours, fonts and the pixel Scale all come from
 * Theme and are read when a control is built or painted. The renderer draws each menu part itself
 * from those colours. The overlay is stepped by Anim, which lowers its opacity until it closes and
 * frees its bitmap. The dialog measures its body text, lays out its controls from that height, and
 * returns the DialogResult of the button pressed or of Escape.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Nova {
    /// <summary>
    /// Paints menus in the theme's colours. Colours are read at paint time, so an open menu
    /// follows a theme change on its next repaint.
    /// </summary>
    class DarkMenuRenderer : ToolStripProfessionalRenderer {
        /// <summary>
        /// The base method is not called, so this single Surface fill is the whole strip
        /// background.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
            using (SolidBrush brush = new SolidBrush(Theme.Surface))
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        /// <summary>
        /// DrawRectangle also paints the pixel at x + width, so Width - 1 and Height - 1 keep the
        /// outline inside the strip; on a 200-wide strip it spans x = 0 to 199.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
            using (Pen pen = new Pen(Theme.Border))
                e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        /// <summary>
        /// Only a selected item gets a fill; the others show the strip background beneath them.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
            if (!e.Item.Selected) return;
            float s = Theme.Scale;
            // The fill is inset by 4·Scale on each side and by 1 pixel top and bottom. At Scale
            // 1.5, a 180×24 item gets a rectangle at (6, 1) sized 168×22, with a corner radius of
            // 9.
            RectangleF r = new RectangleF(4 * s, 1, e.Item.Width - 8 * s, e.Item.Height - 2);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Theme.RoundRect(r, 6 * s))
            using (SolidBrush brush = new SolidBrush(Theme.SurfaceHover))
                e.Graphics.FillPath(brush, path);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
            // Comparing from the literal means a null Tag simply yields false. Only a Tag equal to
            // the string "danger" gets the Danger colour.
            e.TextColor = "danger".Equals(e.Item.Tag) ? Theme.Danger : Theme.Text;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
            // The integer halving puts the line on the upper middle row for odd heights; a 7-pixel
            // separator draws at y = 3.
            int y = e.Item.Height / 2;
            using (Pen pen = new Pen(Theme.Border))
                e.Graphics.DrawLine(pen, 0, y, e.Item.Width, y);
        }
    }

    /// <summary>
    /// A borderless snapshot of the old frame laid over the window, which fades out to reveal the
    /// restyled window beneath, then closes and frees the bitmap.
    /// </summary>
    class FadeOverlay : Form, IAnimated {
        /// <summary>
        /// Owned by the overlay and disposed together with it.
        /// </summary>
        private readonly Bitmap image;

        /// <summary>
        /// Manual placement makes the form use the Location its caller sets, rather than one
        /// Windows picks.
        /// </summary>
        public FadeOverlay(Bitmap image) {
            this.image = image;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
        }

        // The overlay must not take focus from the window it covers.
        protected override bool ShowWithoutActivation { get { return true; } }

        public void Begin() {
            // A frozen Anim never steps it, so it would cover the window for good.
            if (Anim.Frozen) Close();
            else Anim.Start(this);
        }

        /// <summary>
        /// Returns true to be stepped again. Opacity falls by dt / 0.25 each step, so from 1.0 a
        /// step of 0.125 gives 0.5, and the next step reaches 0 and closes.
        /// </summary>
        public bool Animate(float dt) {
            // An overlay already closed and disposed stops being stepped without touching Opacity.
            if (IsDisposed) return false;
            double next = Opacity - dt / 0.25;
            if (next > 0) { Opacity = next; return true; }
            // Closing a modeless form disposes it, which also releases the bitmap through Dispose
            // below.
            Close();
            return false;
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // The snapshot covers everything; skipping the erase avoids a flash.
        }

        protected override void OnPaint(PaintEventArgs e) {
            // The snapshot is drawn at its own pixel size from the top-left corner, with no
            // scaling.
            e.Graphics.DrawImageUnscaled(image, 0, 0);
        }

        protected override void Dispose(bool disposing) {
            // The bitmap is released only on the disposing path, not from a finalizer.
            if (disposing) image.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>A themed stand-in for MessageBox.Show.</summary>
    static class Notice {
        /// <summary>
        /// Only Warning and Question change the glyph; any other icon keeps the default glyph with
        /// the Accent tint. Only YesNo gets two buttons, and every other button set gets a single
        /// one that answers OK. The using block disposes the form once ShowDialog returns.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) {
            // S converts layout pixels to screen pixels, rounding to the nearest; at Scale 1.25,
            // S(24) is 30 and S(440) is 550.
            Func<float, int> S = v => (int)Math.Round(v * Theme.Scale);
            using (Form form = new Form()) {
                form.Text = caption;
                form.FormBorderStyle = FormBorderStyle.None;
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.CenterParent;
                // All bounds are already scaled through S, so automatic scaling is turned off to
                // keep them from being scaled a second time.
                form.AutoScaleMode = AutoScaleMode.None;
                form.BackColor = Theme.BgRaise;
                form.ForeColor = Theme.Text;
                form.Font = Theme.Font(9.5f);
                // KeyPreview lets the form's KeyDown handler see Escape even while a button has
                // focus.
                form.KeyPreview = true;

                string glyph = "\uE946";
                Color tint = Theme.Accent;
                switch (icon) {
                    case MessageBoxIcon.Warning: glyph = "\uE7BA"; tint = Theme.Warn; break;
                    case MessageBoxIcon.Question: glyph = "\uE9CE"; break;
                }

                // textX leaves a S(40) column for the icon to the left of the body. At Scale 1,
                // width is 440, pad 24 and textX 64, so the body is 352 pixels wide.
                int width = S(440), pad = S(24), textX = pad + S(40);
                Label title = new Label {
                    Text = caption, Font = Theme.Font(11f, true), ForeColor = Theme.Text, BackColor = form.BackColor,
                    UseMnemonic = false, AutoEllipsis = true, Bounds = new Rectangle(pad, S(18), width - pad * 2, S(28))
                };
                // A height of 0 leaves the wrap height open, so the measured height is the wrapped
                // text's height, and everything below the body is placed from it.
                Size size = TextRenderer.MeasureText(text, form.Font, new Size(width - textX - pad, 0), TextFormatFlags.WordBreak);
                Label body = new Label {
                    Text = text, ForeColor = Theme.Text, BackColor = form.BackColor, UseMnemonic = false,
                    Bounds = new Rectangle(textX, S(62), width - textX - pad, size.Height + S(4))
                };
                form.Controls.Add(title);
                form.Controls.Add(body);

                // Buttons sit right-aligned in reading order; Escape answers with the last one (OK or No).
                string[] labels = buttons == MessageBoxButtons.YesNo ? new[] { "Evet", "Hayır" } : new[] { "Tamam" };
                DialogResult[] results = buttons == MessageBoxButtons.YesNo
                    ? new[] { DialogResult.Yes, DialogResult.No } : new[] { DialogResult.OK };
                // Short text still places the buttons at least S(24) below S(92). x right-aligns
                // the row: at Scale 1 with Yes/No, x = 440 − 24 − 216 − 10 = 190, giving buttons
                // at 190 and 308, with the last ending at 416 = width − pad.
                int buttonY = Math.Max(body.Bottom, S(62 + 30)) + S(24), buttonW = S(108), x = width - pad - buttonW * labels.Length - S(10) * (labels.Length - 1);
                for (int i = 0; i < labels.Length; i++) {
                    // A for loop's i is one variable for every pass, so each handler captures its
                    // own copy of the result instead of reading results[i] later.
                    DialogResult result = results[i];
                    FlatButton button = new FlatButton {
                        Text = labels[i], Primary = i == 0, BackColor = form.BackColor, TabIndex = i,
                        Bounds = new Rectangle(x + i * (buttonW + S(10)), buttonY, buttonW, S(38))
                    };
                    // Setting DialogResult on a modal form ends ShowDialog with that value.
                    button.Click += delegate { form.DialogResult = result; };
                    form.Controls.Add(button);
                    // The first button starts with focus and is drawn as primary.
                    if (i == 0) form.ActiveControl = button;
                }
                DialogResult cancel = results[results.Length - 1];
                form.KeyDown += delegate(object sender, KeyEventArgs e) {
                    if (e.KeyCode == Keys.Escape) form.DialogResult = cancel;
                };
                // The client height is the buttons' bottom edge plus a S(20) margin; with the
                // minimum buttonY of 116 at Scale 1, the client is 174 pixels tall.
                form.ClientSize = new Size(width, buttonY + S(38) + S(20));

                // Borderless, so the caption row and empty space drag the dialog.
                MouseEventHandler drag = delegate(object sender, MouseEventArgs e) {
                    if (e.Button == MouseButtons.Left) Native.DragWindow(form.Handle);
                };
                form.MouseDown += drag;
                title.MouseDown += drag;
                // Corner rounding needs a window handle, so it is applied whenever one is created.
                form.HandleCreated += delegate { Native.RoundCorners(form.Handle); };
                form.Paint += delegate(object sender, PaintEventArgs e) {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // The glow and the glyph share one centre, in the icon column beside the body
                    // text.
                    Theme.FillGlow(e.Graphics, new PointF(pad + S(14), S(76)), S(22), tint, 0.22f, 0f);
                    Icons.Draw(e.Graphics, glyph, 15f, new PointF(pad + S(14), S(76)), tint, 0f);
                    // The 1-pixel inset keeps the right and bottom edges of the border inside the
                    // client area.
                    using (Pen pen = new Pen(Theme.Border))
                        e.Graphics.DrawRectangle(pen, 0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1);
                };
                // CenterParent centres the dialog over owner.
                return form.ShowDialog(owner);
            }
        }
    }

    /// <summary>The log file in a read-only, resizable window, loaded as it opens and scrolled to the end.</summary>
    class LogForm : Form {
        /// <summary>
        /// The box fills the client area inside the form's Padding.
        /// </summary>
        private readonly TextBox box = new TextBox {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            BorderStyle = BorderStyle.None, Dock = DockStyle.Fill
        };

        public LogForm() {
            Text = "Kayıtlar";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = false;
            // The sizes are scaled with truncating casts; at Scale 1.5 this gives a 1080×690
            // client area, a 600×360 minimum and 18 pixels of padding.
            ClientSize = new Size((int)(720 * Theme.Scale), (int)(460 * Theme.Scale));
            MinimumSize = new Size((int)(400 * Theme.Scale), (int)(240 * Theme.Scale));
            Padding = new Padding((int)(12 * Theme.Scale));
            BackColor = Theme.Surface;
            box.BackColor = Theme.Surface;
            box.ForeColor = Theme.Text;
            box.Font = Theme.Font(9f);
            Controls.Add(box);
        }

        /// <summary>
        /// The base method runs first so the handle exists and the HandleCreated handlers have run
        /// before the title bar is styled.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            Native.StyleTitleBar(Handle, Theme.TitleBar);
        }

        /// <summary>
        /// The file is read once the window is on screen, on the UI thread. A missing file raises
        /// FileNotFoundException, an IOException, so it leaves the box empty, as does a denied
        /// read.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            List<string> lines = new List<string>();
            try {
                // The log may be appended to while it is read, so the file is opened shared.
                using (FileStream stream = new FileStream(Log.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream)) {
                    string line;
                    while ((line = reader.ReadLine()) != null) lines.Add(line);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Joined with CRLF, the only line break a Windows edit box shows.
            box.Text = string.Join("\r\n", lines);
            // Putting the caret at the end and scrolling to it shows the newest lines.
            box.SelectionStart = box.TextLength;
            box.ScrollToCaret();
        }
    }
}
