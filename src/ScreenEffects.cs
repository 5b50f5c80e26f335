/*
 * Shows a brief hit mark in the centre of a chosen monitor, sized by that monitor's DPI and drawn
 * in a topmost, click-through window. Present either starts a new effect or merges a batch into
 * the one running. A 34 ms WinForms timer then lowers the window opacity and repaints until
 * Expired reports the end. Clear then hides the window and records the finish time, so a new batch
 * arriving within 160 ms with nothing active is dropped. EffectWindow.OnPaint and the public
 * DrawEffect both draw through DrawEffectCore.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GarnoRa
{
    /// <summary>击杀与爆头反馈共用的屏幕中心提示：按显示器 DPI 缩放，在置顶、不抢焦点、鼠标穿透的窗口中绘制。</summary>
    internal sealed class ScreenEffects : IDisposable
    {
        private const int FrameMilliseconds = 34;
        /// <summary>
        /// After an effect ends, a new batch arriving this soon is ignored rather than starting a
        /// fresh effect.
        /// </summary>
        private const double QuietMilliseconds = 160d;
        private readonly EffectWindow window;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Runs from construction and is used only to timestamp lastFinished for the quiet period.
        /// </summary>
        private readonly Stopwatch lifetime = Stopwatch.StartNew();
        /// <summary>
        /// Times the current effect; progress is its elapsed time divided by duration.
        /// </summary>
        private readonly Stopwatch animation = new Stopwatch();
        private FeedbackBatch active;
        private double duration;
        private bool disposed;
        private bool reducedMotion;
        /// <summary>
        /// Starting far in the past means the first Present is never blocked: 0 − (−10000) = 10000
        /// ≥ 160.
        /// </summary>
        private double lastFinished = -10000d;

        public ScreenEffects()
        {
            window = new EffectWindow(this);
            timer = new System.Windows.Forms.Timer { Interval = FrameMilliseconds };
            timer.Tick += Tick;
        }
        public bool ReducedMotion
        {
            get { return reducedMotion; }
            // Any running effect is cleared before switching, so it does not keep a duration
            // computed for the old setting.
            set { if (reducedMotion == value) return; Clear(); reducedMotion = value; }
        }
        /// <summary>
        /// The screen argument is used only when starting; a merged batch stays on the monitor
        /// where the effect began.
        /// </summary>
        public void Present(FeedbackBatch batch, Screen screen)
        {
            if (disposed || batch == null || batch.Count <= 0 || screen == null) return;
            // Do not show or merge an already-expired batch.
            if (!batch.Demo && DateTime.UtcNow >= batch.ExpiresUtc) return;
            // Clearing a finished effect here also sets lastFinished, so the incoming batch then
            // falls into the quiet period and is dropped.
            if (active != null && Expired()) Clear();
            if (active != null)
            {
                // Counts add but are capped at 64, e.g. 60 + 10 gives 64.
                active.Count = Math.Min(64, active.Count + Math.Min(64, batch.Count));
                active.Streak = Math.Max(active.Streak, batch.Streak);
                active.Headshot |= batch.Headshot;
                if (!batch.Demo)
                {
                    // A real batch takes the earlier of the two expiries, or replaces a demo's
                    // expiry outright, since demo expiry is never checked.
                    active.ExpiresUtc = active.Demo ? batch.ExpiresUtc :
                        (active.ExpiresUtc < batch.ExpiresUtc ? active.ExpiresUtc : batch.ExpiresUtc);
                }
                // The merged effect counts as a demo only if both batches are.
                active.Demo = active.Demo && batch.Demo;
                // The animation clock is not restarted, so a merge can only extend the effect,
                // e.g. from 560 to 740 ms once Count reaches 2.
                duration = Math.Max(duration, Duration(active, reducedMotion));
                return;
            }
            if (lifetime.Elapsed.TotalMilliseconds - lastFinished < QuietMilliseconds) return;
            // A copy is kept so later merges never change the caller's batch.
            active = new FeedbackBatch { Count = Math.Min(64, batch.Count), Streak = batch.Streak, Headshot = batch.Headshot, Demo = batch.Demo, ExpiresUtc = batch.ExpiresUtc };
            duration = Duration(active, reducedMotion);
            window.Bounds = CenterBounds(screen.Bounds, MonitorDpi(screen.Bounds));
            animation.Restart();
            // The effect starts at 0.9 opacity, the ceiling Tick fades down from.
            window.Opacity = 0.9d;
            if (!window.Visible) window.Show();
            timer.Start();
        }
        private static double Duration(FeedbackBatch batch, bool reduced)
        {
            // Reduced motion is always 420 ms; otherwise a streak (Count ≥ 2) is 740, a single
            // headshot 640 and a plain hit 560.
            return reduced ? 420d : (batch.Count >= 2 ? 740d : (batch.Headshot ? 640d : 560d));
        }
        private bool Expired()
        {
            // Ends when animation time reaches duration or, for non-demo batches, when the
            // wall-clock expiry passes.
            return active == null || animation.Elapsed.TotalMilliseconds >= duration || (!active.Demo && DateTime.UtcNow >= active.ExpiresUtc);
        }
        private void Tick(object sender, EventArgs e)
        {
            if (disposed || Expired()) { Clear(); return; }
            // At progress 0.68, Fade gives (0.32/0.64)² = 0.25, so opacity is 0.225; the 0.01
            // floor keeps the layered window from reaching zero.
            window.Opacity = Math.Max(0.01d, 0.9d * Fade(animation.Elapsed.TotalMilliseconds / duration));
            window.Invalidate();
        }
        public void Clear()
        {
            if (disposed) return;
            timer.Stop();
            // The finish time is recorded only when something was showing, so clearing while idle
            // starts no quiet period.
            if (active != null) lastFinished = lifetime.Elapsed.TotalMilliseconds;
            active = null;
            animation.Reset();
            if (!window.IsDisposed && window.Visible) window.Hide();
        }
        public void Dispose()
        {
            if (disposed) return;
            // Clear must run before disposed is set, because it returns early once disposed is
            // true.
            Clear();
            disposed = true;
            timer.Tick -= Tick;
            timer.Dispose();
            window.Dispose();
            lifetime.Stop();
        }

        internal static Rectangle CenterBounds(Rectangle monitor, uint dpi)
        {
            // DPI scale is clamped to 1–3; for example, 144 DPI gives 1.5 and a 450 px square.
            double scale = Math.Max(1d, Math.Min(3d, dpi / 96d));
            int desired = (int)Math.Round(300d * scale);
            // The size is also limited to the monitor's shorter side. A 1920×1080 monitor at the
            // origin with a 450 px square gives left 735 and top 315.
            int diameter = Math.Max(1, Math.Min(desired, Math.Min(monitor.Width, monitor.Height)));
            return new Rectangle(
                monitor.Left + (monitor.Width - diameter) / 2,
                monitor.Top + (monitor.Height - diameter) / 2,
                diameter,
                diameter);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromRect(ref NativeRect rect, uint flags);
        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);

        private static uint MonitorDpi(Rectangle bounds)
        {
            try
            {
                NativeRect native = new NativeRect { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
                const uint monitorDefaultNull = 2;
                const int effectiveDpi = 0;
                uint x, y;
                // Flag 2 returns a null handle when the rectangle touches no monitor;
                // GetDpiForMonitor then fails and the system DPI below is used. Type 0 requests
                // effective DPI, and values outside 96–480 are rejected.
                IntPtr monitor = MonitorFromRect(ref native, monitorDefaultNull);
                if (GetDpiForMonitor(monitor, effectiveDpi, out x, out y) == 0 && x >= 96 && x <= 480)
                    return x;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // This fallback reads the desktop DPI, floored at 96, when the per-monitor query is
            // unavailable or gives an unusable result.
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero))
            {
                return (uint)Math.Max(96f, probe.DpiX);
            }
        }

        /// <summary>Full opacity for the first 36% of the animation, then a quadratic fade to zero.</summary>
        private static double Fade(double progress)
        {
            // At progress 0.5: (0.5/0.64)² ≈ 0.61.
            if (progress <= 0.36d) return 1.0d;
            double linear = Math.Max(0d, (1d - progress) / 0.64d);
            return linear * linear;
        }

        /// <summary>Draws the effect onto any surface.</summary>
        public static void DrawEffect(Graphics graphics, Rectangle area, FeedbackBatch batch, double progress, bool reducedMotion)
        {
            DrawEffectCore(graphics, area, batch, progress, reducedMotion, false);
        }

        /// <summary>
        /// colorKeySurface selects opaque, non-antialiased drawing for the transparency-keyed
        /// window; DrawEffect passes false to fade alpha instead.
        /// </summary>
        private static void DrawEffectCore(Graphics graphics, Rectangle area, FeedbackBatch batch, double progress, bool reduced, bool colorKeySurface)
        {
            if (graphics == null) throw new ArgumentNullException("graphics");
            // Non-finite progress, progress outside [0, 1), an empty area or an empty batch draws
            // nothing.
            if (batch == null || batch.Count <= 0 || area.Width <= 0 || area.Height <= 0 || double.IsNaN(progress) || double.IsInfinity(progress) || progress < 0d || progress >= 1d) return;
            // Clip and smoothing changes are undone in finally, so the caller's Graphics is left
            // as it was.
            GraphicsState state = graphics.Save();
            try
            {
                graphics.SetClip(area, CombineMode.Intersect);
                // Geometry is laid out on a 300-unit square and mapped onto the area by this
                // scale.
                float scale = Math.Min(area.Width, area.Height) / 300f;
                float cx = area.Left + area.Width / 2f, cy = area.Top + area.Height / 2f;
                // Keep the center hit area visually clean; the window is click-through in any case.
                using (GraphicsPath hole = new GraphicsPath())
                {
                    hole.AddEllipse(cx - 11f * scale, cy - 11f * scale, 22f * scale, 22f * scale);
                    using (Region region = new Region(hole)) graphics.ExcludeClip(region);
                }
                // Antialiased edges would blend with the magenta key into colours that are not
                // transparent, so the keyed window draws hard edges at full alpha. Its fading
                // comes from window Opacity instead.
                graphics.SmoothingMode = colorKeySurface ? SmoothingMode.None : SmoothingMode.AntiAlias;
                int alpha = colorKeySurface ? 255 : (int)Math.Round(255d * Fade(progress));
                Color ink = Color.FromArgb(alpha, 38, 33, 29), paper = Color.FromArgb(alpha, 244, 235, 214), red = Color.FromArgb(alpha, 183, 44, 39);
                bool streak = batch.Count >= 2;
                // Ease-out cubic pushes marks outward by up to 4 units; at progress 0.5 travel is
                // (1 − 0.125) × 4 = 3.5.
                float travel = reduced ? 0f : (float)(1d - Math.Pow(1d - progress, 3d)) * 4f;
                float inner = (17f + travel) * scale, outer = ((streak ? 36f : 30f) + travel) * scale;
                for (int index = 0; index < 4; index++)
                {
                    // The four ticks sit on the diagonals: 45°, 135°, 225° and 315°.
                    double angle = (45 + index * 90) * Math.PI / 180d;
                    PointF p = Polar(cx, cy, inner, angle), q = Polar(cx, cy, outer, angle);
                    // A wider dark stroke under a narrower light or red one gives each tick an
                    // outline.
                    Stroke(graphics, ink, 4.4f * scale, p, q); Stroke(graphics, batch.Headshot ? red : paper, (streak ? 2.8f : 2.2f) * scale, p, q);
                }
                if (batch.Headshot)
                {
                    float radius = (31f + travel * 0.55f) * scale;
                    using (Pen halo = new Pen(ink, 4f * scale)) graphics.DrawEllipse(halo, cx - radius, cy - radius, radius * 2f, radius * 2f);
                    using (Pen reticle = new Pen(red, 2.4f * scale)) graphics.DrawEllipse(reticle, cx - radius, cy - radius, radius * 2f, radius * 2f);
                    for (int index = 0; index < 4; index++)
                    {
                        double angle = index * Math.PI / 2d;
                        // The outer end is turned 0.035 rad, so each cardinal tick is slightly
                        // skewed.
                        PointF p = Polar(cx, cy, (40f + travel) * scale, angle), q = Polar(cx, cy, (48f + travel) * scale, angle + 0.035d);
                        Stroke(graphics, paper, 3.6f * scale, p, q); Stroke(graphics, ink, 1.8f * scale, p, q);
                    }
                }
                if (streak)
                {
                    float arcRadius = (49f + travel) * scale;
                    using (Pen outerArc = new Pen(ink, 4.4f * scale))
                    using (Pen innerArc = new Pen(batch.Headshot ? red : paper, 2.6f * scale))
                    {
                        // Each 56° arc starts at 17° + k·90°, so it is centred on a diagonal (17 +
                        // 28 = 45).
                        for (int index = 0; index < 4; index++) { graphics.DrawArc(outerArc, cx - arcRadius, cy - arcRadius, arcRadius * 2f, arcRadius * 2f, index * 90 + 17f, 56f); graphics.DrawArc(innerArc, cx - arcRadius, cy - arcRadius, arcRadius * 2f, arcRadius * 2f, index * 90 + 17f, 56f); }
                    }
                    // At most three marks are drawn, centred under the mark; Count 2 gives offsets
                    // of −5 and +5 units.
                    int paws = Math.Min(3, batch.Count);
                    for (int index = 0; index < paws; index++)
                    {
                        float x = cx + (index - (paws - 1) / 2f) * 10f * scale, y = cy + 66f * scale;
                        Stroke(graphics, ink, 4f * scale, new PointF(x, y), new PointF(x, y + 5f * scale)); Stroke(graphics, red, 2f * scale, new PointF(x, y), new PointF(x, y + 5f * scale));
                    }
                }
            }
            finally { graphics.Restore(state); }
        }
        private static PointF Polar(float x, float y, float radius, double angle)
        {
            return new PointF(x + radius * (float)Math.Cos(angle), y + radius * (float)Math.Sin(angle));
        }
        private static void Stroke(Graphics graphics, Color color, float width, PointF from, PointF to)
        {
            // Widths are floored at 0.5 px so very small areas still draw visible strokes.
            using (Pen pen = new Pen(color, Math.Max(.5f, width))) { pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; graphics.DrawLine(pen, from, to); }
        }
        /// <summary>
        /// Paints the current effect of its owner on a magenta background that TransparencyKey
        /// turns see-through.
        /// </summary>
        private sealed class EffectWindow : ClickThroughWindow
        {
            private static readonly Color Key = Color.FromArgb(255, 0, 255);
            private readonly ScreenEffects owner;
            public EffectWindow(ScreenEffects owner)
            {
                this.owner = owner;
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; ShowIcon = false; TopMost = true; StartPosition = FormStartPosition.Manual;
                AutoScaleMode = AutoScaleMode.None;
                BackColor = Key; TransparencyKey = Key; DoubleBuffered = true;
                // Not selectable, so it cannot take keyboard focus.
                SetStyle(ControlStyles.Selectable, false);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                // Repainting the key colour first ensures the previous frame leaves nothing
                // behind.
                e.Graphics.Clear(Key);
                if (owner.disposed || owner.Expired()) return;
                // Progress comes from the owner's animation clock; the keyed-surface mode keeps
                // pixels opaque.
                DrawEffectCore(e.Graphics, ClientRectangle, owner.active, owner.animation.Elapsed.TotalMilliseconds / owner.duration, owner.reducedMotion, true);
            }
        }
    }

    /// <summary>
    /// A window shown over the game: never activated, by showing or by a click, and transparent
    /// to the mouse. The kill effect and the info cards use it.
    /// </summary>
    internal class ClickThroughWindow : Form
    {
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                // No-activate, tool window, click-through, layered.
                createParams.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020 | 0x00080000;
                return createParams;
            }
        }
        protected override void WndProc(ref Message message)
        {
            const int WM_MOUSEACTIVATE = 0x0021, WM_NCHITTEST = 0x0084;
            // HTTRANSPARENT (−1) passes mouse hit tests to whatever window lies underneath.
            if (message.Msg == WM_NCHITTEST) { message.Result = new IntPtr(-1); return; }
            // MA_NOACTIVATEANDEAT (3) neither activates the window nor passes the click on.
            if (message.Msg == WM_MOUSEACTIVATE) { message.Result = new IntPtr(3); return; }
            base.WndProc(ref message);
        }
    }
}
