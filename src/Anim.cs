/*
 * Runs frame-by-frame animation for custom-painted WinForms controls. The static Anim scheduler
 * keeps a list of IAnimated items and runs a 15 ms UI timer while any item reports it is still
 * busy. It hands each item a clamped time step. PaintedControl adds a rise-and-fade reveal on top
 * of each subclass's AnimateContent, paints everything over its parent's backdrop, and
 * re-registers itself through Kick whenever input or state changes. Subclasses advance per-frame
 * state such as springs, crossfade progress and colour blends in AnimateContent, read it in
 * PaintContent, and jump it to its end value in Snap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Nova {
    static class Anim {
        /// <summary>
        /// Holds each registered item at most once, because Start checks Contains before adding.
        /// Tick drops items that return false or throw.
        /// </summary>
        private static readonly List<IAnimated> Items = new List<IAnimated>();
        /// <summary>
        /// Created lazily on the first Start. Because this is a WinForms Timer, Tick runs on the UI
        /// thread, where the controls' Invalidate calls belong.
        /// </summary>
        private static Timer timer;
        /// <summary>
        /// Clock reading in seconds at the previous tick. It is reset whenever the timer restarts,
        /// so the idle gap is never fed in as one step.
        /// </summary>
        private static double last;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// Master switch: when true, Start ignores new animations and the timer is
        /// never started.
        /// </summary>
        public static bool Frozen = false;

        /// <summary>
        /// Registers the item and makes sure the timer is running. Calling it again for an item
        /// already in the list only re-checks the timer.
        /// </summary>
        public static void Start(IAnimated item) {
            if (Frozen) return;
            if (!Items.Contains(item)) Items.Add(item);
            if (timer == null) {
                timer = new Timer { Interval = 15 };
                timer.Tick += Tick;
            }
            // Resetting last before starting makes the first dt measure from now, not from when
            // the timer last stopped.
            if (!timer.Enabled) {
                last = Clock.Elapsed.TotalSeconds;
                timer.Start();
            }
        }

        private static void Tick(object sender, EventArgs e) {
            double now = Clock.Elapsed.TotalSeconds;
            // Clamps the step to between 1 ms and 50 ms. For example, a tick that arrives 200 ms
            // late yields dt 0.05, so motion slows down instead of jumping. Two ticks at the same
            // instant yield 0.001 rather than zero.
            float dt = (float)Math.Max(1.0 / 1000, Math.Min(1.0 / 20, now - last));
            last = now;
            // Iterates over a copy because Animate can call Start and add items, and Remove runs
            // inside the loop. Either would break an enumerator over the live list.
            IAnimated[] snapshot = Items.ToArray();
            foreach (IAnimated a in snapshot) {
                bool alive;
                // An exception counts as finished, so one failing item is dropped and does not
                // throw on every tick.
                try { alive = a.Animate(dt); }
                catch (Exception x) { Log.Info("Animasyon hatası: " + x.Message); alive = false; }
                if (!alive) Items.Remove(a);
            }
            // Stops the timer once nothing is left; the next Start restarts it.
            if (Items.Count == 0) timer.Stop();
        }
    }

    /// <summary>
    /// Critically-damped spring over a scalar -- the single primitive that makes every
    /// state change redirectable mid-flight without snapping. Velocity carries across
    /// target changes, so turning a toggle "off" while it is halfway "on" reverses
    /// smoothly instead of teleporting back to zero.
    /// </summary>
    struct Spring {
        public float Value;
        public float Velocity;

        /// <summary>
        /// Advances the spring by one step, updating velocity first and then moving the value with
        /// the new velocity. Example: Value 0, Velocity 0, target 1, stiffness 380, damping 24, dt
        /// 0.015 gives accel 380, Velocity 5.7, Value 0.0855. Once the value is within 0.0005 of
        /// the target and the speed is under 0.005, it sets both exactly and returns false. Callers
        /// can then compare against the target exactly.
        /// </summary>
        public bool Step(float target, float dt, float stiffness, float damping) {
            float accel = (target - Value) * stiffness - Velocity * damping;
            Velocity += accel * dt;
            Value += Velocity * dt;
            bool busy = Math.Abs(target - Value) > 0.0005f || Math.Abs(Velocity) > 0.005f;
            if (!busy) { Value = target; Velocity = 0; }
            return busy;
        }
    }

    abstract class PaintedControl : Control, IAnimated {
        /// <summary>
        /// Set by the mouse handlers below and read by subclasses when painting or animating.
        /// </summary>
        protected bool Hover;
        protected bool Down;
        protected abstract void PaintContent(Graphics g);

        /// <summary>
        /// Whole-control visibility, animated independently of content: 0 hides the
        /// control entirely (parent shows through), 1 is fully shown. This is how cards
        /// slide in instead of popping -- the control itself travels, so the glass behind
        /// it always matches and only the content ever sits on top of it.
        /// </summary>
        float reveal = 1f;
        /// <summary>
        /// Seconds still to wait before the reveal starts growing; Animate counts it down.
        /// </summary>
        float revealDelay;
        /// <summary>
        /// True while a reveal is pending or running. HideForReveal leaves it false, so the control
        /// stays blank until PlayReveal or Snap.
        /// </summary>
        bool revealing;

        protected PaintedControl() {
            // Together these flags make all drawing happen off-screen in OnPaint, so repainting
            // every frame does not flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
        }

        /// <summary>
        /// Converts a design-size length to pixels using Theme.Scale.
        /// </summary>
        protected static float S(float v) { return v * Theme.Scale; }

        /// <summary>
        /// Hides the control without registering it for animation, so nothing happens until
        /// PlayReveal or Snap is called.
        /// </summary>
        public void HideForReveal() {
            reveal = 0f;
            revealing = false;
        }

        /// <summary>Rise into place -- cards call this as the page settles.</summary>
        public void PlayReveal(float delay) {
            // Kick registers the control so that Animate counts down the delay and then grows
            // reveal.
            reveal = 0f;
            revealDelay = delay;
            revealing = true;
            Invalidate();
            Kick();
        }

        /// <summary>
        /// Jumps straight to the end state. Overrides call base first and then settle their own
        /// content fields.
        /// </summary>
        public virtual void Snap() {
            reveal = 1f;
            revealing = false;
            Invalidate();
        }

        protected void Kick() {
            // A disposed control is never registered. Animate also returns false if disposal
            // happens after registration.
            if (!IsDisposed) Anim.Start(this);
        }

        /// <summary>
        /// Called by Anim on each tick. While a delay remains it only counts down, and any leftover
        /// negative delay is not carried over. After that, reveal grows by dt/0.55, so a 15 ms step
        /// adds about 0.027. The control stays registered while either the reveal or its content is
        /// busy.
        /// </summary>
        public bool Animate(float dt) {
            if (IsDisposed) return false;
            bool revealBusy = false;
            if (revealing) {
                if (revealDelay > 0) revealDelay -= dt;
                else {
                    reveal = Math.Min(1f, reveal + dt / 0.55f);
                    Invalidate();
                }
                // During the delay reveal is still 0, so revealing stays true.
                revealing = reveal < 1f;
                revealBusy = revealing;
            }
            // Called on every tick and not short-circuited, so content and reveal animate
            // together.
            bool contentBusy = AnimateContent(dt);
            return revealBusy || contentBusy;
        }

        /// <summary>
        /// By default there is no content motion, so only the reveal keeps the control registered.
        /// </summary>
        protected virtual bool AnimateContent(float dt) { return false; }

        protected static void Smooth(Graphics g) {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        }

        /// <summary>
        /// True while the owning form is minimized; repaints are skipped until the
        /// window is visible again.
        /// </summary>
        protected bool Minimized() {
            // FindForm can return null before the control is parented; that case counts as not
            // minimized.
            Form owner = FindForm();
            return owner != null && owner.WindowState == FormWindowState.Minimized;
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // Intentionally empty: everything is drawn in OnPaint over the parent's glow.
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Paints the backdrop at the control's true position first. At reveal 0 the control
            // therefore shows only what lies behind it.
            PaintBackdrop(g, 0);

            // Below 0.001 only the backdrop is shown. At 0.999 or more, content is painted
            // directly without the bitmap path.
            float v = Ease.OutCubic(reveal);
            if (v <= 0.001f || Width <= 0 || Height <= 0) return;
            if (v >= 0.999f) {
                Smooth(g);
                PaintContent(g);
                // The focus rectangle is drawn only when keyboard cues are shown, and never for
                // LoopButton.
                if (TabStop && Focused && ShowFocusCues && !(this is LoopButton))
                    ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -5, -5), Theme.Text, Theme.Surface);
                return;
            }

            // Mid-reveal: render the content offset downward at its own alpha, over the
            // backdrop painted at the shifted position -- the card genuinely rises up out
            // of the page rather than fading in place.
            int offset = (int)Math.Round((1f - v) * S(18));
            // The 24-bit buffer has no alpha channel, so it is fully opaque. The shifted backdrop
            // plus content is then faded as a whole over the unshifted backdrop already painted.
            using (Bitmap buffer = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
                using (Graphics bg = Graphics.FromImage(buffer)) {
                    PaintBackdrop(bg, offset);
                    Smooth(bg);
                    PaintContent(bg);
                }
                using (System.Drawing.Imaging.ImageAttributes attrs = new System.Drawing.Imaging.ImageAttributes()) {
                    // Matrix33 scales each pixel's alpha by v, so the whole buffer is drawn at v
                    // opacity.
                    attrs.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = v });
                    // Drawn offset pixels lower. The bottom rows of the buffer fall outside the
                    // control, and the top offset rows keep only the real backdrop.
                    g.DrawImage(buffer, new Rectangle(0, offset, Width, Height),
                        0, 0, Width, Height, GraphicsUnit.Pixel, attrs);
                }
            }
        }

        private void PaintBackdrop(Graphics g, int shiftY) {
            // The host is asked to paint the parent-coordinate rectangle that lies under where the
            // buffer will land, so the shifted copy still lines up with the glass.
            IBackdropHost host = Parent as IBackdropHost;
            if (host != null) host.PaintBackdrop(g, new Rectangle(Left, Top + shiftY, Width, Height));
            else g.Clear(BackColor);
        }

        /// <summary>
        /// Each handler calls Kick so that subclasses easing towards Hover or Down resume
        /// animating, and Invalidate for an immediate repaint.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) {
            Hover = true;
            Kick();
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e) {
            Hover = false;
            // Leaving also clears Down, so a press dragged outside the control does not stay
            // pressed.
            Down = false;
            Kick();
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            // Only the left button sets Down, while OnMouseUp clears it for any button.
            if (e.Button == MouseButtons.Left) { Down = true; Kick(); Invalidate(); }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            Down = false;
            Kick();
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnEnabledChanged(EventArgs e) {
            Kick();
            Invalidate();
            base.OnEnabledChanged(e);
        }

        /// <summary>
        /// Repaints so the focus rectangle appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e) {
            Invalidate();
            base.OnLostFocus(e);
        }
    }

    /// <summary>
    /// The instrument at the center of the page, redrawn natively at any size.
    /// Busy spins a needle and a slower counter-rotating marker over a ring of
    /// per-method segments, Active fades in a check mark, Error an exclamation mark.
    /// </summary>
    sealed class LoopButton : PaintedControl {
        private LoopMode mode;
        /// <summary>
        /// Per-step scores. BeginSteps fills them with -2; -1 pulses as the current step; 3 or more
        /// shows success; 0 to 2 shows muted. The array is null outside Busy.
        /// </summary>
        private int[] steps;
        /// <summary>
        /// Wraps at 100 seconds and drives the pulse of the current segment.
        /// </summary>
        private float time;
        /// <summary>
        /// Fade level from 0 to 1 for the check mark; error below is the same for the exclamation
        /// mark.
        /// </summary>
        private float active;
        private float error;
        private string caption = "";
        /// <summary>
        /// Starts at -90 degrees, which Polar maps to straight up because screen y grows downward.
        /// </summary>
        private float angle = -90f;
        /// <summary>
        /// Progress from 0 to 1 of the blend from fromColor to TargetColor, which runs over 0.45
        /// seconds.
        /// </summary>
        private float transition = 1f;
        private Color fromColor = Theme.Accent;
        private Color currentColor = Theme.Accent;

        public LoopButton() {
            // Kept out of the tab order, which matches its exclusion from the focus rectangle in
            // OnPaint.
            TabStop = false;
            Cursor = Cursors.Default;
        }

        public LoopMode Mode {
            get { return mode; }
            // Blends from the current, possibly mid-blend, colour so a mode change never jumps.
            // Leaving Busy discards the step data.
            set {
                if (mode == value) return;
                fromColor = currentColor;
                transition = 0;
                mode = value;
                if (value != LoopMode.Busy) steps = null;
                Kick();
                Invalidate();
            }
        }

        public string Caption {
            get { return caption; }
            set {
                // Null becomes the empty string, which also serves as the accessible name.
                caption = value ?? "";
                AccessibleName = caption;
                Invalidate();
            }
        }

        /// <summary>
        /// A total of zero or less leaves steps null. The ring then shows 12 plain segments and the
        /// counter text is hidden.
        /// </summary>
        public void BeginSteps(int total) {
            steps = total > 0 ? new int[total] : null;
            if (steps != null) for (int i = 0; i < steps.Length; i++) steps[i] = -2;
            Kick();
            Invalidate();
        }

        public void SetStep(int index, int score) {
            // Calls made before BeginSteps, or with an out-of-range index, are ignored.
            if (steps == null || index < 0 || index >= steps.Length) return;
            steps[index] = score;
            Invalidate();
        }

        /// <summary>
        /// Active maps to success, Error to danger, and every other mode to the accent colour.
        /// </summary>
        private Color TargetColor {
            get {
                if (mode == LoopMode.Active) return Theme.Success;
                if (mode == LoopMode.Error) return Theme.Danger;
                return Theme.Accent;
            }
        }

        /// <summary>
        /// Settles the colour blend and both mark fades at the values for the current mode.
        /// </summary>
        public override void Snap() {
            base.Snap();
            transition = 1f;
            active = mode == LoopMode.Active ? 1f : 0f;
            error = mode == LoopMode.Error ? 1f : 0f;
            currentColor = fromColor = TargetColor;
        }

        protected override bool AnimateContent(float dt) {
            // One clock drives all looping motion.
            if (mode == LoopMode.Busy) { angle = (angle + dt * 72f) % 360f; time = (time + dt) % 100f; }
            transition = Math.Min(1f, transition + dt / 0.45f);
            currentColor = Theme.Mix(fromColor, TargetColor, Ease.OutCubic(transition));
            float wantActive = mode == LoopMode.Active ? 1f : 0f;
            float wantError = mode == LoopMode.Error ? 1f : 0f;
            // The check fades with a step of dt/0.42 per tick and the exclamation with dt/0.30.
            active = Ease.Approach(active, wantActive, dt / 0.42f);
            error = Ease.Approach(error, wantError, dt / 0.30f);
            // While minimized it keeps animating but skips the repaint.
            if (!Minimized()) Invalidate();
            // Busy keeps the control registered indefinitely. Otherwise it is released once the
            // colour blend ends and both fades equal their targets exactly.
            return mode == LoopMode.Busy || transition < 1f || active != wantActive || error != wantError;
        }

        protected override void PaintContent(Graphics g) {
            // Lays out content in a 200 by 205 design box, shrunk to fit but never larger than
            // Theme.Scale. Example: width 150, height 300 and scale 1 give min(1, 0.75, 1.46) =
            // 0.75.
            float s = Math.Min(Theme.Scale, Math.Min(Width / 200f, Height / 205f));
            if (s <= 0) return;
            PointF c = new PointF(Width / 2f, 92f * s);
            // Restoring in finally keeps the transforms from affecting the counter text below and
            // the focus drawing in OnPaint.
            System.Drawing.Drawing2D.GraphicsState state = g.Save();
            try {
                g.TranslateTransform(c.X, c.Y);
                g.ScaleTransform(s, s);
                PointF p = PointF.Empty;
                Color tint = currentColor;
                float resolved = Ease.OutCubic(active);
                bool busy = mode == LoopMode.Busy;
                Theme.FillGlow(g, p, 89f, tint, busy ? 0.09f : 0.045f, 0.02f);
                using (Pen ghost = new Pen(Theme.Alpha(Theme.TextDim, 0.14f), 0.8f))
                    g.DrawEllipse(ghost, -80, -80, 160, 160);
                // Draws 60 ticks, 6 degrees apart. Every fifth tick runs from 83 to 88 instead of
                // 85 to 88 and is brighter and thicker.
                for (int i = 0; i < 60; i++) {
                    bool large = i % 5 == 0;
                    using (Pen tick = new Pen(Theme.Alpha(Theme.TextDim, large ? 0.44f : 0.18f), large ? 1.2f : 0.7f))
                        g.DrawLine(tick, Polar(large ? 83f : 85f, i * 6), Polar(88f, i * 6));
                }
                DrawMethodRing(g, tint, resolved);
                using (Pen field = new Pen(Theme.Alpha(tint, 0.10f + resolved * 0.08f)))
                    g.DrawEllipse(field, -55f, -55f, 110f, 110f);
                if (busy) {
                    // The needle trail follows angle, while the marker trail turns the other way
                    // at 0.67 times the speed, offset by 120 degrees.
                    DrawTrail(g, 55f, angle, 65f, tint, 1.9f);
                    DrawTrail(g, 47f, -angle * 0.67f + 120f, 42f, Theme.AccentLight, 1.1f);
                    PointF needle = Polar(55f, angle);
                    Theme.FillGlow(g, needle, 8f, tint, 0.28f, 0.04f);
                    using (SolidBrush nodeBrush = new SolidBrush(tint))
                        g.FillEllipse(nodeBrush, needle.X - 2.2f, needle.Y - 2.2f, 4.4f, 4.4f);
                    PointF marker = Polar(47f, -angle * 0.67f + 120f);
                    using (SolidBrush markerBrush = new SolidBrush(Theme.Alpha(tint, 0.8f)))
                        g.FillEllipse(markerBrush, marker.X - 1.4f, marker.Y - 1.4f, 2.8f, 2.8f);
                } else {
                    // When not busy, two static 48-degree arcs sit on opposite sides, starting at
                    // -75 and 105 degrees.
                    using (Pen signal = new Pen(Theme.Alpha(tint, 0.28f), 1.2f) {
                        StartCap = System.Drawing.Drawing2D.LineCap.Round,
                        EndCap = System.Drawing.Drawing2D.LineCap.Round
                    }) {
                        g.DrawArc(signal, -55f, -55f, 110f, 110f, -75f, 48f);
                        g.DrawArc(signal, -55f, -55f, 110f, 110f, 105f, 48f);
                    }
                }
                using (System.Drawing.Drawing2D.LinearGradientBrush fill = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new RectangleF(-38, -38, 76, 76), Theme.Mix(Theme.Surface, tint, 0.11f), Theme.Mix(Theme.Surface, Theme.Bg, 0.3f), 90f))
                    g.FillEllipse(fill, -38, -38, 76, 76);
                using (Pen ring = new Pen(Theme.Alpha(tint, 0.26f), 1f))
                    g.DrawEllipse(ring, -38, -38, 76, 76);
                // The brand mark fades out as the check or the exclamation fades in. For example,
                // resolved 0.3 and error 0 leave it at 0.7 opacity.
                float idle = 1f - Math.Max(resolved, error);
                if (idle > 0.002f) Brand.DrawMark(g, p, 17f, 3.4f, Theme.Alpha(tint, idle), Theme.Alpha(Theme.Text, idle), 0.72f);
                if (resolved > 0f) DrawCheck(g, tint, resolved);
                if (error > 0f) {
                    using (Pen mark = new Pen(Theme.Alpha(tint, error), 3f) {
                        StartCap = System.Drawing.Drawing2D.LineCap.Round,
                        EndCap = System.Drawing.Drawing2D.LineCap.Round
                    })
                        g.DrawLine(mark, 0, -12, 0, 3);
                    using (SolidBrush dotBrush = new SolidBrush(Theme.Alpha(tint, error)))
                        g.FillEllipse(dotBrush, -1.8f, 10f, 3.6f, 3.6f);
                }
            } finally { g.Restore(state); }
            // Drawn after Restore, in plain client pixels, starting 187 × s from the top.
            if (mode == LoopMode.Busy && steps != null && steps.Length > 0) {
                int ready = 0;
                // Counts only steps with a score of 0 or more; -2 and -1 are not counted as
                // tested.
                for (int i = 0; i < steps.Length; i++) if (steps[i] >= 0) ready++;
                TextRenderer.DrawText(g, ready + " / " + steps.Length + " YÖNTEM TEST EDİLDİ", Theme.Font(7.0f, true),
                    new Rectangle(0, (int)(187 * s), Width, Math.Max(1, Height - (int)(187 * s))),
                    Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private void DrawMethodRing(Graphics g, Color tint, float resolved) {
            int total = steps == null || steps.Length == 0 ? 12 : steps.Length;
            // The gap between segments is 5 degrees or 22% of a slot, whichever is smaller. With
            // 12 segments: slot 30, gap 5, so each arc spans 25 degrees, starting at -87.5 + 30i.
            // With 40 segments the gap is 1.98.
            float slot = 360f / total, gap = Math.Min(5f, slot * 0.22f);
            for (int i = 0; i < total; i++) {
                Color color = Theme.Alpha(Theme.TextDim, 0.2f); float width = 2f;
                if (steps != null && steps.Length > 0) {
                    int score = steps[i];
                    // The current step's alpha swings between 0.44 and 1.0, repeating every 2π/3
                    // seconds, about 2.1.
                    if (score == -1) { color = Theme.Alpha(Theme.Accent, 0.72f + 0.28f * (float)Math.Sin(time * 3)); width = 3f; }
                    else if (score >= 3) color = Theme.Success;
                    else if (score >= 0) color = Theme.Alpha(Theme.TextDim, 0.58f);
                } else if (resolved > 0f) color = Theme.Mix(color, Theme.Alpha(tint, 0.68f), resolved);
                using (Pen p = new Pen(color, width) {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round
                })
                    g.DrawArc(p, -69f, -69f, 138f, 138f, -90f + i * slot + gap / 2f, slot - gap);
            }
        }

        /// <summary>
        /// Angles run clockwise from the positive x axis because y points down.
        /// </summary>
        private static PointF Polar(float radius, float degrees) {
            double r = degrees * Math.PI / 180.0;
            return new PointF((float)Math.Cos(r) * radius, (float)Math.Sin(r) * radius);
        }

        /// <summary>
        /// Draws the trail as 16 short arcs from head - sweep up to head. Alpha rises from 0.08 to
        /// 0.85 towards the head, and each piece is 0.4 degrees longer than its slot to hide seams.
        /// </summary>
        private static void DrawTrail(Graphics g, float radius, float head, float sweep, Color tint, float width) {
            const int n = 16;
            for (int i = 0; i < n; i++)
                using (Pen pen = new Pen(Theme.Alpha(tint, 0.08f + 0.77f * i / (n - 1)), width))
                    g.DrawArc(pen, -radius, -radius, radius * 2, radius * 2,
                        head - sweep + sweep * i / n, sweep / n + 0.4f);
        }

        /// <summary>
        /// Up to progress 0.36 the short stroke grows from a to m. The rest of progress extends the
        /// long stroke from m to z, so the check is drawn as one motion while its alpha also
        /// follows progress.
        /// </summary>
        private static void DrawCheck(Graphics g, Color tint, float progress) {
            PointF a = new PointF(-12f, 0f), m = new PointF(-3f, 9f), z = new PointF(14f, -10f);
            using (Pen pen = new Pen(Theme.Alpha(tint, progress), 3.1f) {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            }) {
                if (progress < 0.36f) g.DrawLine(pen, a, Brand.Lerp(a, m, progress / 0.36f));
                else g.DrawLines(pen, new[] { a, m, Brand.Lerp(m, z, (progress - 0.36f) / 0.64f) });
            }
        }
    }

    class StatusPill : PaintedControl {
        /// <summary>
        /// Assigning Tint does not repaint; the caller must invalidate.
        /// </summary>
        public Color Tint = Theme.TextMuted;

        protected override void PaintContent(Graphics g) {
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundRect(
                new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), S(15))) {
                using (SolidBrush fill = new SolidBrush(Theme.Alpha(Tint, 0.08f)))
                    g.FillPath(fill, path);
                using (Pen pen = new Pen(Theme.Alpha(Tint, 0.25f)))
                    g.DrawPath(pen, path);
            }
            using (SolidBrush dot = new SolidBrush(Tint))
                g.FillEllipse(dot, S(12), Height / 2f - S(2.5f), S(5), S(5));
            TextRenderer.DrawText(g, Text, Theme.Font(7.0f, true),
                new Rectangle((int)S(23), 0, Width - (int)S(30), Height), Tint,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    class HeaderBar : PaintedControl {
        public LoopMode Mode { set { Invalidate(); } }

        protected override void PaintContent(Graphics g) {
            // The tile sits at the left, and both text lines start 58 design units in.
            Brand.DrawTile(g, new RectangleF(S(1), S(3), S(44), S(44)), Theme.Text, Theme.Bg, S(13));
            int x = (int)S(58);
            TextRenderer.DrawText(g, "Nova", Theme.Font(16.0f, true),
                new Rectangle(x, 0, Width - x, (int)S(28)), Theme.Text,
                TextFormatFlags.Bottom | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, "SCRIPTS", Theme.Font(7.0f, true),
                new Rectangle(x, (int)S(32), Width - x, (int)S(16)), Theme.TextMuted,
                TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Status text that crossfades and slides when the message changes, while its
    /// colour eases towards the new tint.
    /// </summary>
    class TextLine : PaintedControl {
        /// <summary>
        /// The text now displayed; prev is the text fading out during a crossfade.
        /// </summary>
        private string shown = "";
        private string prev = "";
        /// <summary>
        /// Crossfade progress from 0 to 1, where 1 means no transition is running.
        /// </summary>
        private float t = 1f;
        private Color color = Theme.Text;
        private Color target = Theme.Text;
        public TextFormatFlags Flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        public Color TextColor {
            get { return target; }
            // The getter returns the target, not the colour currently shown. Kick lets the shown
            // colour ease towards the new value.
            set { target = value; Kick(); }
        }

        public override void Snap() {
            base.Snap();
            prev = "";
            t = 1f;
            color = target;
        }

        protected override void OnTextChanged(EventArgs e) {
            // Only a real change restarts the crossfade. Rapid changes fade out from the latest
            // shown text, and older text is dropped.
            if (Text != shown) {
                prev = shown;
                shown = Text;
                t = 0f;
                Kick();
            }
            base.OnTextChanged(e);
        }

        protected override bool AnimateContent(float dt) {
            // The crossfade lasts 0.32 seconds.
            t = Math.Min(1f, t + dt / 0.32f);
            color = Ease.DampColor(color, target, 10f, dt);
            Invalidate();
            // The control stays registered until the crossfade ends and Same reports that the
            // colour has reached its target.
            return t < 1f || !Ease.Same(color, target);
        }

        protected override void PaintContent(Graphics g) {
            float e = Ease.OutCubic(t);
            int drift = (int)S(7);
            // The old text rises by up to drift and reaches a full Bg mix at e 0.625, while the
            // new text comes up from drift below. Example at scale 1 and e 0.5: old text sits at y
            // -3 with mix weight 0.8; new text sits at y 3 with mix weight 0.5.
            if (e < 1f && prev != "")
                TextRenderer.DrawText(g, prev, Font, new Rectangle(0, (int)(-drift * e), Width, Height),
                    Theme.Mix(color, Theme.Bg, Math.Min(1f, e * 1.6f)), Flags);
            if (shown != "")
                TextRenderer.DrawText(g, shown, Font, new Rectangle(0, (int)(drift * (1f - e)), Width, Height),
                    Theme.Mix(color, Theme.Bg, 1f - e), Flags);
        }
    }

    /// <summary>
    /// A switch card: setting Checked changes the state silently, while a click or
    /// Space/Enter flips it and raises CheckedChanged.
    /// </summary>
    class ToggleCard : PaintedControl {
        /// <summary>
        /// The logical state; knob springs towards 1 when on and 0 when off.
        /// </summary>
        private bool isOn;
        private Spring knob;
        /// <summary>
        /// Hover blend from 0 to 1, used for the card fill and border.
        /// </summary>
        private float hoverT;

        public string Subtext = "";
        public event EventHandler CheckedChanged;

        public ToggleCard() {
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.CheckButton;
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            // Space and Enter act as a click only while Enabled, and the key press is suppressed.
            if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) {
                e.Handled = true;
                e.SuppressKeyPress = true;
                OnClick(EventArgs.Empty);
            }
            base.OnKeyDown(e);
        }

        public bool Checked {
            get { return isOn; }
            set {
                // Changing the value raises no event. It updates the accessible description and
                // calls Kick so the knob animates.
                if (isOn == value) return;
                isOn = value;
                AccessibleDescription = isOn ? "Açık" : "Kapalı";
                Kick();
            }
        }

        public override void Snap() {
            base.Snap();
            // Places the knob at rest at its end position, with zero velocity.
            knob = new Spring { Value = isOn ? 1f : 0f };
        }

        protected override void OnClick(EventArgs e) {
            // The state flips before the event is raised, so handlers read the new Checked value.
            Checked = !Checked;
            if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            base.OnClick(e);
        }

        protected override bool AnimateContent(float dt) {
            bool knobBusy = knob.Step(isOn ? 1f : 0f, dt, 380f, 24f);
            float wantHover = Hover ? 1f : 0f;
            hoverT = Ease.Damp(hoverT, wantHover, 14f, dt);
            Invalidate();
            // The hover half of the check relies on Damp reaching wantHover exactly.
            return knobBusy || hoverT != wantHover;
        }

        protected override void PaintContent(Graphics g) {
            float s = Theme.Scale;
            RectangleF full = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundRect(full, 12 * s)) {
                using (SolidBrush fill = new SolidBrush(Theme.Mix(Theme.Surface, Theme.SurfaceHover, hoverT)))
                    g.FillPath(fill, path);
                using (Pen pen = new Pen(Theme.Mix(Theme.Border, Theme.Mix(Theme.Border, Theme.Accent, 0.3f), hoverT * 0.5f)))
                    g.DrawPath(pen, path);
            }

            // Spring carries between Checked values, so flipping the switch mid-flight
            // redirects instead of snapping back to an endpoint.
            float m = Ease.Clamp01(knob.Value);

            // The track is 40 by 22 design units, 16 from the right edge and centred vertically.
            float trackW = 40 * s, trackH = 22 * s;
            RectangleF track = new RectangleF(Width - trackW - 16 * s, (Height - trackH) / 2, trackW, trackH);
            using (System.Drawing.Drawing2D.GraphicsPath trackPath = Theme.RoundRect(track, trackH / 2))
                using (SolidBrush trackFill = new SolidBrush(Theme.Mix(Theme.Border, Theme.AccentDeep, m)))
                    g.FillPath(trackFill, trackPath);

            // The knob stretches along its travel direction in proportion to speed --
            // a small surface trick that makes the spring read as mass, not tween.
            float kd = trackH - 6 * s;
            // Example: speed 5 gives stretch 1.3. The cap of 1.5 applies from a speed of about
            // 8.33.
            float stretch = 1 + Math.Min(0.5f, Math.Abs(knob.Velocity) * 0.06f);
            float kw = kd * stretch;
            // At s 1 with no stretch, kd is 16. The knob runs from track.X + 3 at m 0 to track.X +
            // 21 at m 1, leaving its right edge 3 units inside the track.
            float kx = track.X + 3 * s + (trackW - kw - 6 * s) * m;
            float ky = track.Y + 3 * s;
            // The shadow has the knob's shape, one s lower, and is drawn first so the knob covers
            // it.
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
            using (System.Drawing.Drawing2D.GraphicsPath shadePath = Theme.RoundRect(new RectangleF(kx, ky + s, kw, kd), kd / 2))
                g.FillPath(shade, shadePath);
            using (SolidBrush knobBrush = new SolidBrush(Theme.Mix(Theme.Text, Theme.AccentText, m)))
            using (System.Drawing.Drawing2D.GraphicsPath knobPath = Theme.RoundRect(new RectangleF(kx, ky, kw, kd), kd / 2))
                g.FillPath(knobBrush, knobPath);

            int textX = (int)(16 * s);
            // The text ends 10 design units before the track.
            int textW = (int)(track.X - 10 * s) - textX;
            int mid = Height / 2;
            // The title is bottom-aligned into the upper half. The subtext fills the lower half,
            // starting 2 design units below the middle.
            TextRenderer.DrawText(g, Text, Theme.Font(10.0f, false),
                new Rectangle(textX, 0, textW, mid + (int)(1 * s)), Theme.Text,
                TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, Subtext, Theme.Font(8.5f, false),
                new Rectangle(textX, mid + (int)(2 * s), textW, mid), Theme.TextMuted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }
}
