/*
 * Starts the program and chooses a mode from the command-line arguments. Updater commands go
 * first, then self-tests, help, sound export and release checks. The render modes draw a hidden
 * main form to a PNG file, and with no matching mode the main window runs under a per-session
 * single-instance mutex. Theme holds the shared colors, embedded images, window icon and a brush
 * font loaded from memory. The custom controls below paint themselves with Theme, and the render
 * paths build their images through CreateChildren.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Threading;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.Media;
using System.Text.RegularExpressions;

namespace GarnoRa
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Every mode runs inside this try. The catch writes a FAIL report for --self-test or
            // --verify-release when a report path is given, and returns 1.
            try
            {
                // These settings come before the updater check, so any HTTPS request made later in
                // the process uses the protocols the OS allows and checks certificate revocation.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                ServicePointManager.CheckCertificateRevocationList = true;
                int updateResult;
                // Updater commands take precedence over every other flag. When one is handled, its
                // result becomes the process exit code.
                if (AssistantUpdater.TryHandleCommand(args, out updateResult))
                {
                    return updateResult;
                }
                if (args.Length > 0 && args[0] == "--self-test")
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Only the first two reports are joined with a line break. The others are
                    // appended directly.
                    String report = SelfTests.Run() + "\r\n" + DiagnosticTests.Run() + UpdaterTests.Run() + OverlayTests.Run() + MatchReportsTests.Run();
                    // The return values of these checks are not used, so a failure surfaces only
                    // as an exception, which the catch reports as FAIL with exit code 1.
                    EffectsTests.Run();
                    MainForm.VerifyUiRegression();
                    MainForm.VerifyFeatureUiRegression();
                    MainForm.VerifyLoginLayoutRegression();
                    MainForm.VerifyDiagnosticUiRegression();
                    MainForm.VerifyMatchUiRegression();
                    MainForm.VerifyPreferenceRegression();
                    // These PASS lines are fixed text. They are appended only because the checks
                    // above returned without throwing.
                    report += "\r\nPASS: screen effects bitmap/geometry checks\r\nPASS: 30 transparent display-menu open/select/close cycles, combat lists, selected-ID copy target, death preview, privacy reset\r\nPASS: dogtag tabs, pending horn no-resend, feature denial keeps account, feature privacy reset\r\nPASS: compact login gate, menu relocation, expired identity privacy reset, stale UI callbacks, immediate logout detach\r\nPASS: match page login gate, quiet new-report marker, incomplete metrics, combat coexistence and logout/stale response privacy\r\nPASS: mute preference click saves, version conflict re-reads the server, next click saves\r\n";
                    // The optional second argument is the path of the report file. The report is
                    // also printed either way.
                    if (args.Length > 1)
                    {
                        File.WriteAllText(args[1], report, Encoding.UTF8);
                    }
                    Console.WriteLine(report);
                    return 0;
                }
                if (args.Length > 0 && (args[0] == "--help"))
                {
                    Console.WriteLine("EvnotraAssistant.exe [--self-test [report.txt] | --verify-release [report.txt] | --render preview.png | --render-access preview.png | --render-death preview.png | --render-effects preview.png | --export-sounds directory]");
                    return 0;
                }
                // This mode needs exactly two arguments. Index 0 writes normal-kill.wav and index
                // 1 writes headshot.wav, each from the matching FeedbackBatch sample.
                if (args.Length == 2 && args[0] == "--export-sounds")
                {
                    Directory.CreateDirectory(args[1]);
                    String[] names = {"normal-kill", "headshot"};
                    for (int soundIndex = 0; soundIndex < names.Length; soundIndex++)
                    {
                        File.WriteAllBytes(Path.Combine(args[1], names[soundIndex] + ".wav"), SoundFeedback.Wave(FeedbackBatch.Sample(soundIndex), 60));
                    }
                    return 0;
                }
                // The report line is fixed text. It is reached only if VerifyCurrentInstallation
                // returns without throwing.
                if (args.Length > 0 && args[0] == "--verify-release")
                {
                    ReleaseVerifier.VerifyCurrentInstallation(CancellationToken.None);
                    String releaseReport = "PASS: official release verified / 1.7.0 / ExamplePublisher";
                    if (args.Length > 1)
                    {
                        File.WriteAllText(args[1], releaseReport, Encoding.UTF8);
                    }
                    Console.WriteLine(releaseReport);
                    return 0;
                }

                // Visual styles are set once here, before any form exists, for both the render
                // modes and a normal launch.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Each of these render modes needs a second argument, which is the output PNG
                // path.
                if (args.Length > 1 && (args[0] == "--render-matches" || args[0] == "--render-diagnostics" || args[0] == "--render-workspace" || args[0] == "--render-horn" || args[0] == "--render-broadcast" || args[0] == "--render-profile" || args[0] == "--render-access" || args[0] == "--render-death"))
                {
                    // Maps the flag to a preview tab: matches 5, diagnostics 4, horn 1, broadcast
                    // 2, profile or access 3. Workspace and death fall through to 0.
                    int tab = args[0] == "--render-matches" ? 5 : args[0] == "--render-diagnostics" ? 4 : args[0] == "--render-horn" ? 1 : args[0] == "--render-broadcast" ? 2 : (args[0] == "--render-profile" || args[0] == "--render-access") ? 3 : 0;
                    using (MainForm form = MainForm.FeaturePreview(tab, false))
                    {
                        // Opacity 0 keeps the shown form invisible. Show followed by DoEvents lets
                        // pending messages run, so the form is live before the Prepare calls.
                        form.Opacity = 0;
                        form.Show();
                        Application.DoEvents();
                        if (args[0] == "--render-death")
                        {
                            form.PrepareDeathRender();
                        }
                        if (args[0] == "--render-diagnostics")
                        {
                            form.PrepareDiagnosticRender();
                        }
                        if (args[0] == "--render-matches")
                        {
                            form.PrepareMatchRender();
                        }
                        // The first pass, with no capture, forces native handles for the whole
                        // control tree so that layout and DrawToBitmap work on real windows.
                        CreateChildren(form);
                        form.PerformLayout();
                        using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                            // The offset is the client area's origin relative to the window's
                            // top-left corner. For example, a window at (100,100) with its client
                            // origin at screen (108,131) gives (8,31), so children land below the
                            // title bar.
                            CreateChildren(form, bitmap, form.RectangleToScreen(form.ClientRectangle).Location - (Size)form.Location);
                            bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                        }
                        form.Hide();
                    }
                    return 0;
                }
                // The login render uses the plain MainForm(true) constructor instead of a feature
                // preview, but captures it with the same two passes.
                if (args.Length > 1 && (args[0] == "--render" || args[0] == "--render-login"))
                {
                    using (MainForm form = new MainForm(true))
                    {
                        form.Opacity = 0;
                        form.Show();
                        Application.DoEvents();
                        CreateChildren(form);
                        form.PerformLayout();
                        using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                            CreateChildren(form, bitmap, form.RectangleToScreen(form.ClientRectangle).Location - (Size)form.Location);
                            bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                        }
                        form.Hide();
                    }
                    return 0;
                }
                if (args.Length > 1 && args[0] == "--render-effects")
                {
                    RenderEffects(args[1]);
                    return 0;
                }
                bool owned;
                // Local\ scopes the name to the current session. owned is false when another
                // instance in this session already holds the mutex, and that case returns 0 after
                // the notice.
                using (Mutex single = new Mutex(true, "Local\\EvnotraAssistant", out owned))
                {
                    if (!owned)
                    {
                        MessageBox.Show("田园助手已运行。", "田园助手", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return 0;
                    }
                    try
                    {
                        using (MainForm app = new MainForm())
                        {
                            // BeginInvoke queues MarkStartupReady on the UI thread, so it runs
                            // after the Shown handlers return and the window has appeared.
                            app.Shown += delegate { app.BeginInvoke(new MethodInvoker(() => AssistantUpdater.MarkStartupReady(args))); };
                            Application.Run(app);
                        }
                    }
                    finally
                    {
                        // This is reached only when owned is true, so the mutex being released is
                        // always one this process holds.
                        single.ReleaseMutex();
                    }
                    return 0;
                }
            }
            catch (Exception ex)
            {
                if (args.Length > 0 && (args[0] == "--self-test" || args[0] == "--verify-release") && args.Length > 1)
                {
                    File.WriteAllText(args[1], "FAIL: " + ex, Encoding.UTF8);
                }
                // Any argument at all means console use, so the error goes to stderr rather than
                // to a message box.
                if (args.Length > 0)
                {
                    Console.Error.WriteLine(ex);
                    return 1;
                }
                MessageBox.Show("无法启动：" + ex.Message, "田园助手", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Draws three 300×300 tiles at x 15, 330 and 645, which leaves a 15-pixel margin on each
        /// side of the 960-pixel width. Labels sit below the tiles at y 322 with a height of 38,
        /// and the bitmap is 370 tall.
        /// </summary>
        private static void RenderEffects(String path)
        {
            using (Bitmap bitmap = new Bitmap(960, 370))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Theme.Background);
                String[] labels = {"普通击杀", "爆头", "连杀"};
                for (int effectIndex = 0; effectIndex < 3; effectIndex++)
                {
                    Rectangle target = new Rectangle(15 + effectIndex * 315, 15, 300, 300);
                    using (SolidBrush dark = new SolidBrush(Color.FromArgb(58, 60, 53)))
                    {
                        graphics.FillRectangle(dark, target);
                    }
                    // Each tile passes its own index to FeedbackBatch.Sample, so tile 2 shows the
                    // sample labelled 连杀. Every tile uses the same fixed 0.25 and false.
                    ScreenEffects.DrawEffect(graphics, target, FeedbackBatch.Sample(effectIndex), 0.25, false);
                    Theme.BrushText(graphics, labels[effectIndex], 20, new RectangleF(target.Left + 15, 322, 270, 38), Theme.Ink);
                }
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Without a capture, reading Handle and calling CreateControl builds native windows down
        /// the tree. With a capture, children are painted onto it at origin plus their Location.
        /// </summary>
        private static void CreateChildren(Control control, Bitmap capture = null, Point origin = default(Point))
        {
            IntPtr handle = control.Handle;
            control.CreateControl();
            foreach (Control child in control.Controls)
            {
                // With a capture, each visible child is drawn again at its offset, with its own
                // children inside it: Mono's Form.DrawToBitmap paints only the form's own
                // background, while Windows already drew the same pixels there.
                if (capture == null)
                {
                    // This pass recurses into every child, visible or not, so hidden controls also
                    // get handles.
                    CreateChildren(child);
                }
                else if (child.Visible && child.Width > 0 && child.Height > 0)
                {
                    // Each child gets its own bitmap so that its subtree can be composited first
                    // and then placed as a single image.
                    using (Bitmap part = new Bitmap(child.Width, child.Height))
                    using (Graphics graphics = Graphics.FromImage(capture))
                    {
                        child.DrawToBitmap(part, new Rectangle(Point.Empty, part.Size));
                        // Point.Empty is passed because the part bitmap already starts at the
                        // child's origin, so grandchildren are placed at their own Location inside
                        // it.
                        CreateChildren(child, part, Point.Empty);
                        // child.Location is relative to the parent's client area, which is why
                        // origin is added before drawing.
                        graphics.DrawImage(part, origin + (Size)child.Location);
                    }
                }
            }
        }
    }

    internal static class Theme
    {
        public static readonly Color Background = ColorTranslator.FromHtml("#f6f2e9");
        public static readonly Color Card = ColorTranslator.FromHtml("#fcf9f2");
        public static readonly Color Ink = ColorTranslator.FromHtml("#161616");
        public static readonly Color Muted = ColorTranslator.FromHtml("#756d61");
        public static readonly Color Red = ColorTranslator.FromHtml("#b21c22");
        public static readonly Color Line = ColorTranslator.FromHtml("#d2cdc3");
        public static readonly Color Hover = ColorTranslator.FromHtml("#eee6d9");
        /// <summary>
        /// Gold is the same as Red and Green is the same as Ink, so code using either name draws in
        /// those colors.
        /// </summary>
        public static readonly Color Gold = Red;
        public static readonly Color Green = Ink;
        private static readonly PrivateFontCollection brushFonts = new PrivateFontCollection();
        /// <summary>
        /// AddMemoryFont needs this block to stay valid while the collection is in use, so it is
        /// held in a static field and never freed here.
        /// </summary>
        private static readonly IntPtr brushMemory = IntPtr.Zero;
        public static readonly Image Logo;
        public static readonly Image Battlefield;
        public static readonly Icon WindowIcon;

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Logo must load before MakeIcon, which draws it. A missing image throws inside this
        /// static constructor, so the first use of Theme fails. A missing font resource is allowed
        /// and makes Brush fall back to KaiTi.
        /// </summary>
        static Theme()
        {
            Logo = LoadImage("Evnotra.Logo.png");
            Battlefield = LoadImage("Evnotra.Battlefield.png");
            WindowIcon = MakeIcon();
            using (Stream font = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Evnotra.Brush.ttf"))
            {
                if (font != null)
                {
                    byte[] fontData = new byte[font.Length];
                    int fontRead = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full. A read of 0 before that means the stream ended early.
                    while (fontRead < fontData.Length)
                    {
                        int read = font.Read(fontData, fontRead, fontData.Length - fontRead);
                        if (read == 0)
                        {
                            throw new EndOfStreamException();
                        }
                        fontRead += read;
                    }
                    brushMemory = Marshal.AllocHGlobal(fontData.Length);
                    Marshal.Copy(fontData, 0, brushMemory, fontData.Length);
                    brushFonts.AddMemoryFont(brushMemory, fontData.Length);
                }
            }
        }

        /// <summary>
        /// Image.FromStream needs its stream for as long as the image is alive. Copying into a new
        /// Bitmap lets the stream be disposed here.
        /// </summary>
        private static Image LoadImage(String name)
        {
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("界面素材不完整，请重新下载软件。");
                }
                using (Image source = Image.FromStream(stream))
                {
                    return new Bitmap(source);
                }
            }
        }

        /// <summary>
        /// Scales Logo into a 32×32 icon. Icon.FromHandle does not own the handle that GetHicon
        /// made, so the clone is returned and the handle is destroyed in finally.
        /// </summary>
        private static Icon MakeIcon()
        {
            using (Bitmap bitmap = new Bitmap(32, 32))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(Logo, new Rectangle(0, 0, 32, 32));
                }
                IntPtr handle = bitmap.GetHicon();
                try
                {
                    using (Icon source = Icon.FromHandle(handle))
                    {
                        return (Icon)source.Clone();
                    }
                }
                finally
                {
                    DestroyIcon(handle);
                }
            }
        }

        /// <summary>
        /// Every call creates a new Font, which the caller owns and must dispose.
        /// </summary>
        public static Font Font(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Microsoft YaHei UI", size, style);
        }

        /// <summary>
        /// Uses the first embedded font family if there is one, otherwise KaiTi. The caller
        /// disposes the returned font.
        /// </summary>
        public static Font Brush(float size)
        {
            return brushFonts.Families.Length > 0 ? new Font(brushFonts.Families[0], size) : new Font("KaiTi", size);
        }

        /// <summary>
        /// Null becomes "" and line breaks become spaces. Text that is too long keeps length−1
        /// characters plus an ellipsis, so "abcdef" clipped to 4 gives "abc…". A length of 0 with
        /// non-empty text makes Substring throw.
        /// </summary>
        public static String Clip(String value, int length)
        {
            value = (value ?? "").Replace('\r', ' ').Replace('\n', ' ');
            return value.Length <= length ? value : value.Substring(0, length - 1) + "…";
        }

        /// <summary>
        /// Draws one line, centered vertically and left-aligned, trimmed with an ellipsis when it
        /// overflows. A brush font is created and disposed on every call.
        /// </summary>
        public static void BrushText(Graphics graphics, String text, float size, RectangleF bounds, Color color)
        {
            using (Font font = Brush(size))
            using (SolidBrush fill = new SolidBrush(color))
            using (StringFormat format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center })
            {
                graphics.DrawString(text, font, fill, bounds, format);
            }
        }
    }

    /// <summary>
    /// Text is drawn in the brush font through Theme.BrushText. BrushSize is a plain field read at
    /// paint time, so a change shows on the next repaint.
    /// </summary>
    internal sealed class BrushLabel : Control
    {
        public float BrushSize = 20;

        public BrushLabel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = Theme.Ink;
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Theme.BrushText(e.Graphics, Text, BrushSize, ClientRectangle, ForeColor);
        }
    }

    /// <summary>
    /// Width−1 and Height−1 keep the right and bottom border lines inside the control. The red 27×3
    /// strip then covers the top-left corner of the border.
    /// </summary>
    internal sealed class PaperCard : Panel
    {
        public PaperCard() { DoubleBuffered = true; BackColor = Theme.Card; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen line = new Pen(Theme.Line)) e.Graphics.DrawRectangle(line, 0, 0, Width - 1, Height - 1);
            using (SolidBrush red = new SolidBrush(Theme.Red)) e.Graphics.FillRectangle(red, 0, 0, 27, 3);
        }
    }

    internal sealed class HeroPanel : Panel
    {
        public HeroPanel() { DoubleBuffered = true; BackColor = Theme.Background; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Layout scales from a 952-pixel design width: at Width 476, scale = 0.5, so the image
            // starts at x 280 and is 195 wide. The y of -100 hides the top 100 of its 260-pixel
            // height.
            float scale = Width / 952f;
            Rectangle target = new Rectangle((int)(560 * scale), -100, (int)(390 * scale), 260);
            using (ImageAttributes attributes = new ImageAttributes())
            {
                // This is the identity matrix except for Matrix33, the alpha factor, so the
                // battlefield image is drawn at 32% opacity.
                ColorMatrix matrix = new ColorMatrix();
                matrix.Matrix33 = 0.32f;
                attributes.SetColorMatrix(matrix);
                graphics.DrawImage(Theme.Battlefield, target, 0, 0, Theme.Battlefield.Width, Theme.Battlefield.Height, GraphicsUnit.Pixel, attributes);
            }
            // The strip starts at the image's left edge and is 160×scale wide, which is 80 pixels
            // at scale 0.5. The gradient runs left to right from opaque background to transparent,
            // so the image fades in from the left.
            Rectangle fade = new Rectangle((int)(560 * scale), 0, (int)(160 * scale), Height);
            using (LinearGradientBrush brush = new LinearGradientBrush(fade, Theme.Background, Color.FromArgb(0, Theme.Background), 0f))
            {
                graphics.FillRectangle(brush, fade);
            }
            // A one-pixel line in the Line color across the bottom row separates the panel from
            // the content below.
            using (Pen line = new Pen(Theme.Line)) graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }
    }

    /// <summary>
    /// A slider with a default range of 0 to 100 and a starting value of 25. Mouse, keyboard and
    /// code all change the value through the Value setter.
    /// </summary>
    internal sealed class PaperSlider : Control
    {
        public event EventHandler ValueChanged;
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public int SmallChange { get; set; }
        public int LargeChange { get; set; }
        private int value = 25;
        public int Value
        {
            get { return value; }
            set
            {
                // Clamps to the range, so with a Maximum of 100, setting 130 gives 100.
                // ValueChanged fires only when the stored value actually changes. Changing Minimum
                // or Maximum later does not re-clamp the current value.
                int next = Math.Max(Minimum, Math.Min(Maximum, value));
                if (this.value == next) return;
                this.value = next;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        public PaperSlider()
        {
            Minimum = 0; Maximum = 100; SmallChange = 5; LargeChange = 10;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true; AccessibleRole = AccessibleRole.Slider; AccessibleName = "击杀音效音量";
            Cursor = Cursors.Hand; BackColor = Theme.Card;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int center = Height / 2;
            // Maps the value onto a track from x 10 to Width−10. With Width 220 and Value 25 of
            // 0–100, position is 10+200·25/100 = 60. Max(1, …) keeps the division valid when
            // Minimum equals Maximum.
            float position = 10 + (float)((Width - 20) * (Value - Minimum)) / Math.Max(1, Maximum - Minimum);
            using (Pen line = new Pen(Theme.Line, 3)) e.Graphics.DrawLine(line, 10, center, Width - 10, center);
            using (Pen red = new Pen(Theme.Red, 3)) e.Graphics.DrawLine(red, 10, center, position, center);
            // The thumb is a 10×14 block centered on position and on the track line.
            using (SolidBrush red = new SolidBrush(Theme.Red)) e.Graphics.FillRectangle(red, position - 5, center - 7, 10, 14);
            if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(1, 1, Width - 2, Height - 2), Theme.Red, BackColor);
        }

        /// <summary>
        /// This is the inverse of the paint mapping, with the fraction clamped to 0–1. With Width
        /// 220, x 60 gives (60−10)/200 = 0.25, which sets Value to 25, and any x past either end
        /// gives Minimum or Maximum.
        /// </summary>
        private void SetFromX(int x) { Value = Minimum + (int)Math.Round((Maximum - Minimum) * Math.Max(0, Math.Min(1, (x - 10.0) / Math.Max(1, Width - 20)))); }
        /// <summary>
        /// Capturing the mouse lets a drag keep updating the value after the pointer leaves the
        /// control, until the button is released.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Focus(); Capture = true; SetFromX(e.X); } }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Capture && e.Button == MouseButtons.Left) SetFromX(e.X); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Capture = false; }
        /// <summary>
        /// Marking the arrows, Home and End as input keys sends them to OnKeyDown instead of using
        /// them for focus navigation.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { switch (keyData & Keys.KeyCode) { case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End: return true; default: return base.IsInputKey(keyData); } }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                // Each change goes through the Value setter, so it is clamped to the range and
                // raises ValueChanged only when the value moves.
                case Keys.Left: case Keys.Down: Value -= SmallChange; break;
                case Keys.Right: case Keys.Up: Value += SmallChange; break;
                case Keys.Home: Value = Minimum; break;
                case Keys.End: Value = Maximum; break;
                case Keys.PageDown: Value -= LargeChange; break;
                case Keys.PageUp: Value += LargeChange; break;
                // Any other key returns without marking the event handled, so normal processing
                // continues.
                default: return;
            }
            e.Handled = true; e.SuppressKeyPress = true;
        }
        /// <summary>
        /// Repainting on focus change draws or clears the focus rectangle that OnPaint shows only
        /// while Focused.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    }
    }
