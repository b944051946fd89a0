using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Nova {
    /// <summary>Draws Segoe MDL2 Assets glyphs through GDI+, which, unlike TextRenderer, follows rotation.</summary>
    static class Icons {
        private static readonly Dictionary<string, Font> Fonts = new Dictionary<string, Font>();
        private static readonly StringFormat Centred = new StringFormat {
            Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center
        };

        /// <summary>Draws glyph centred on centre; size is in points like Theme.Font.</summary>
        public static void Draw(Graphics g, string glyph, float size, PointF centre, Color colour, float angle) {
            if (string.IsNullOrEmpty(glyph)) return;
            string key = size + "|" + Theme.Scale;
            Font font;
            if (!Fonts.TryGetValue(key, out font)) {
                font = new Font("Segoe MDL2 Assets", size * 96f / 72f * Theme.Scale, GraphicsUnit.Pixel);
                Fonts[key] = font;
            }
            GraphicsState state = g.Save();
            try {
                g.TranslateTransform(centre.X, centre.Y);
                if (angle != 0) g.RotateTransform(angle);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                float box = font.Size * 2;
                using (SolidBrush brush = new SolidBrush(colour))
                    g.DrawString(glyph, font, brush, new RectangleF(-box / 2, -box / 2, box, box), Centred);
            } finally { g.Restore(state); }
        }
    }

    /// <summary>
    /// A rounded button with an optional icon glyph. Primary fills it with the accent, Square makes
    /// it an icon-only square, and Spinning turns the glyph while work runs.
    /// </summary>
    class FlatButton : PaintedControl {
        private string glyph = "";
        private bool primary, square, spinning;
        private float hoverT, pressT, angle;

        public FlatButton() {
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
        }

        public string Glyph {
            get { return glyph; }
            set { glyph = value; Invalidate(); }
        }

        public bool Primary {
            get { return primary; }
            set { primary = value; Invalidate(); }
        }

        public bool Square {
            get { return square; }
            set { square = value; Invalidate(); }
        }

        public bool Spinning {
            get { return spinning; }
            set {
                if (spinning == value) return;
                spinning = value;
                // Stopping puts the glyph back upright rather than freezing it mid-turn.
                if (!value) angle = 0f;
                Kick();
                Invalidate();
            }
        }

        protected override void OnTextChanged(EventArgs e) {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override bool AnimateContent(float dt) {
            float wantHover = Hover && Enabled ? 1f : 0f, wantPress = Down ? 1f : 0f;
            hoverT = Ease.Damp(hoverT, wantHover, 14f, dt);
            pressT = Ease.Damp(pressT, wantPress, 28f, dt);
            // One turn every 0.9 s.
            if (spinning) angle = (angle + dt * 400f) % 360f;
            if (!Minimized()) Invalidate();
            return spinning || hoverT != wantHover || pressT != wantPress;
        }

        protected override void PaintContent(Graphics g) {
            Color fill, edge, ink;
            if (primary) {
                fill = Theme.Mix(Theme.Mix(Theme.Accent, Theme.AccentLight, hoverT * 0.3f), Theme.AccentDeep, pressT * 0.6f);
                edge = Theme.Mix(fill, Theme.AccentLight, 0.35f);
                ink = Theme.AccentText;
            } else {
                fill = Theme.Mix(Theme.Mix(Theme.Surface, Theme.SurfaceHover, hoverT), Theme.Border, pressT * 0.5f);
                edge = Theme.Mix(Theme.Border, Theme.Mix(Theme.Border, Theme.Accent, 0.4f), hoverT);
                ink = Theme.Text;
            }
            if (!Enabled) {
                fill = Theme.Mix(fill, Theme.Bg, 0.55f);
                edge = Theme.Mix(edge, Theme.Bg, 0.5f);
                ink = Theme.TextDim;
            }
            using (GraphicsPath path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), S(square ? 9 : 11))) {
                using (SolidBrush brush = new SolidBrush(fill)) g.FillPath(brush, path);
                using (Pen pen = new Pen(edge)) g.DrawPath(pen, path);
            }

            // A press nudges the content down a pixel, so the button feels pushed.
            float mid = Height / 2f + pressT * S(1);
            if (square) {
                Icons.Draw(g, glyph, 10f, new PointF(Width / 2f, mid), ink, angle);
                return;
            }
            Font font = Theme.Font(9.5f, true);
            float icon = glyph == "" ? 0 : S(16), gap = glyph == "" ? 0 : S(9);
            float textW = Math.Min(TextRenderer.MeasureText(Text, font, Size.Empty, TextFormatFlags.NoPadding).Width + 2,
                Width - S(24) - icon - gap);
            float x = (Width - icon - gap - textW) / 2f;
            Icons.Draw(g, glyph, 10.5f, new PointF(x + icon / 2f, mid), ink, angle);
            TextRenderer.DrawText(g, Text, font,
                new Rectangle((int)(x + icon + gap), (int)(mid - Height / 2f), (int)Math.Ceiling(textW), Height), ink,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// A card of label/value rows. A value can carry a status dot that pulses, and a row can show a
    /// loading shimmer until its next value arrives.
    /// </summary>
    class InfoCard : PaintedControl {
        private sealed class Row {
            public string Label, Value = "";
            public Color Colour;
            public Color? Dot;
            public bool Pulse, Loading;
            /// <summary>0→1 fade-in of the current value.</summary>
            public float Fade = 1f;
        }

        private readonly List<Row> rows = new List<Row>();
        private float time;

        public void AddRow(string label) {
            rows.Add(new Row { Label = label, Colour = Theme.Text });
            Invalidate();
        }

        public void SetValue(int row, string text, Color colour, Color? dot, bool pulse) {
            Row r = rows[row];
            // Re-applying the same text (as a theme change does) recolours without fading again.
            // A frozen Anim would never finish the fade, so the value then shows at once.
            if (r.Loading || r.Value != text) r.Fade = Anim.Frozen ? 1f : 0f;
            r.Value = text;
            r.Colour = colour;
            r.Dot = dot;
            r.Pulse = pulse;
            r.Loading = false;
            Kick();
            Invalidate();
        }

        public void SetLoading(int row) {
            rows[row].Loading = true;
            Kick();
            Invalidate();
        }

        public override void Snap() {
            base.Snap();
            foreach (Row r in rows) r.Fade = 1f;
        }

        protected override bool AnimateContent(float dt) {
            time = (time + dt) % 3600f;
            bool busy = false;
            foreach (Row r in rows) {
                if (r.Fade < 1f) { r.Fade = Math.Min(1f, r.Fade + dt / 0.35f); busy = true; }
                // Shimmers and pulses loop, so the card stays registered while any is shown.
                if (r.Loading || (r.Pulse && r.Dot.HasValue)) busy = true;
            }
            if (busy && !Minimized()) Invalidate();
            return busy;
        }

        protected override void PaintContent(Graphics g) {
            using (GraphicsPath path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), S(14))) {
                using (SolidBrush brush = new SolidBrush(Theme.Surface)) g.FillPath(brush, path);
                using (Pen pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
            }
            float pad = S(20), rowH = (Height - S(8)) / rows.Count;
            Font labelFont = Theme.Font(9.5f), valueFont = Theme.Font(9.5f, true);
            const TextFormatFlags Line = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            for (int i = 0; i < rows.Count; i++) {
                Row r = rows[i];
                float top = S(4) + i * rowH, mid = top + rowH / 2f, right = Width - pad;
                if (i > 0)
                    using (Pen pen = new Pen(Theme.Border)) g.DrawLine(pen, pad, top, right, top);
                TextRenderer.DrawText(g, r.Label, labelFont,
                    new Rectangle((int)pad, (int)top, (int)(Width / 2f - pad), (int)rowH), Theme.TextMuted, Line);

                if (r.Loading) {
                    PaintShimmer(g, new RectangleF(right - S(96), mid - S(5), S(96), S(10)));
                    continue;
                }
                // TextRenderer ignores alpha, so the new value fades in by mixing from the card colour.
                float e = Ease.OutCubic(r.Fade);
                float textW = Math.Min(TextRenderer.MeasureText(r.Value, valueFont, Size.Empty, TextFormatFlags.NoPadding).Width + 2,
                    Width / 2f - pad);
                TextRenderer.DrawText(g, r.Value, valueFont,
                    new Rectangle((int)(right - textW), (int)top, (int)Math.Ceiling(textW), (int)rowH),
                    Theme.Mix(Theme.Surface, r.Colour, e), Line | TextFormatFlags.Right);
                if (!r.Dot.HasValue) continue;
                PointF c = new PointF(right - textW - S(12), mid);
                float radius = S(3.5f);
                if (r.Pulse) {
                    // A halo grows to 2.6× the dot and fades out, once every 1.8 s.
                    float k = time % 1.8f / 1.8f, halo = radius * (1f + 1.6f * k);
                    using (SolidBrush brush = new SolidBrush(Theme.Alpha(r.Dot.Value, 0.35f * (1f - k) * e)))
                        g.FillEllipse(brush, c.X - halo, c.Y - halo, halo * 2, halo * 2);
                }
                using (SolidBrush brush = new SolidBrush(Theme.Alpha(r.Dot.Value, e)))
                    g.FillEllipse(brush, c.X - radius, c.Y - radius, radius * 2, radius * 2);
            }
        }

        /// <summary>A placeholder pill with a lighter band sweeping across it every 1.2 s.</summary>
        private void PaintShimmer(Graphics g, RectangleF pill) {
            using (GraphicsPath path = Theme.RoundRect(pill, pill.Height / 2))
            using (SolidBrush brush = new SolidBrush(Theme.Alpha(Theme.TextDim, 0.16f)))
                g.FillPath(brush, path);
            float band = pill.Width * 0.4f;
            float x = pill.X - band + (pill.Width + band) * (time % 1.2f / 1.2f);
            // The band is cut to the pill by plain rectangle intersection, with no clipping region.
            RectangleF lit = RectangleF.Intersect(pill, new RectangleF(x, pill.Y, band, pill.Height));
            if (lit.Width <= 0) return;
            using (GraphicsPath path = Theme.RoundRect(lit, pill.Height / 2))
            using (SolidBrush brush = new SolidBrush(Theme.Alpha(Theme.TextDim, 0.22f)))
                g.FillPath(brush, path);
        }
    }

    /// <summary>A warning strip: an icon and word-wrapped text on a Warn-tinted card.</summary>
    class Banner : PaintedControl {
        protected override void OnTextChanged(EventArgs e) {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void PaintContent(Graphics g) {
            Color fill = Theme.Mix(Theme.Bg, Theme.Warn, 0.1f);
            using (GraphicsPath path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), S(12))) {
                using (SolidBrush brush = new SolidBrush(fill)) g.FillPath(brush, path);
                using (Pen pen = new Pen(Theme.Alpha(Theme.Warn, 0.45f))) g.DrawPath(pen, path);
            }
            Icons.Draw(g, "\uE7BA", 13f, new PointF(S(28), Height / 2f), Theme.Warn, 0f);
            // Multi-line text ignores VerticalCenter, so it is measured and centred by hand.
            const TextFormatFlags Flags = TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            Font font = Theme.Font(9f);
            int x = (int)S(52), w = Width - x - (int)S(18);
            if (w <= 0) return;
            int h = Math.Min(Height, TextRenderer.MeasureText(Text, font, new Size(w, 0), Flags).Height);
            TextRenderer.DrawText(g, Text, font, new Rectangle(x, (Height - h) / 2, w, h),
                Theme.Mix(Theme.Text, Theme.Warn, 0.3f), Flags);
        }
    }

    /// <summary>
    /// The footer line. Text is the resting hint in TextMuted; ShowToast swaps in a coloured
    /// message for 2.5 s, crossfading both ways like TextLine.
    /// </summary>
    class ToastBar : PaintedControl {
        private struct Line {
            public string Text, Glyph;
            /// <summary>Null for the resting line, which takes the theme's current TextMuted.</summary>
            public Color? Colour;
        }

        private Line shown, prev;
        private float t = 1f, hold;

        public void ShowToast(string text, string glyph, Color colour) {
            Swap(new Line { Text = text, Glyph = glyph, Colour = colour });
            hold = 2.5f;
        }

        public override void Snap() {
            base.Snap();
            prev = new Line();
            t = 1f;
        }

        protected override void OnTextChanged(EventArgs e) {
            // A new resting line waits until any toast on show has run its time.
            if (hold <= 0f) Swap(Resting());
            base.OnTextChanged(e);
        }

        private Line Resting() {
            return new Line { Text = Text, Glyph = "\uE946" };
        }

        private void Swap(Line next) {
            prev = shown;
            shown = next;
            t = Anim.Frozen ? 1f : 0f;
            Kick();
            Invalidate();
        }

        protected override bool AnimateContent(float dt) {
            if (hold > 0f) {
                hold -= dt;
                if (hold <= 0f) Swap(Resting());
            }
            if (t < 1f) {
                t = Math.Min(1f, t + dt / 0.32f);
                if (!Minimized()) Invalidate();
            }
            return t < 1f || hold > 0f;
        }

        protected override void PaintContent(Graphics g) {
            Color fill = Theme.Mix(Theme.Bg, Theme.Surface, 0.6f);
            using (GraphicsPath path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), S(12))) {
                using (SolidBrush brush = new SolidBrush(fill)) g.FillPath(brush, path);
                using (Pen pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
            }
            // As in TextLine: the old line is gone by e ≈ 0.63 while drifting up, the new one rises
            // from below; fading mixes toward the fill because TextRenderer ignores alpha.
            float e = Ease.OutCubic(t);
            float drift = S(7);
            if (e < 1f) PaintLine(g, prev, -drift * e, Math.Min(1f, e * 1.6f), fill);
            PaintLine(g, shown, drift * (1f - e), 1f - e, fill);
        }

        private void PaintLine(Graphics g, Line line, float dy, float fade, Color fill) {
            if (string.IsNullOrEmpty(line.Text) && string.IsNullOrEmpty(line.Glyph)) return;
            Color colour = line.Colour ?? Theme.TextMuted;
            float x = S(18);
            if (!string.IsNullOrEmpty(line.Glyph)) {
                Color tint = line.Colour ?? Theme.TextDim;
                Icons.Draw(g, line.Glyph, 10f, new PointF(x + S(7), Height / 2f + dy), Theme.Mix(tint, fill, fade), 0f);
                x += S(26);
            }
            TextRenderer.DrawText(g, line.Text, Theme.Font(9f), new Rectangle((int)x, (int)dy, Width - (int)x - (int)S(18), Height),
                Theme.Mix(colour, fill, fade),
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }
}
