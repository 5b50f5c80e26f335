using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GarnoRa
{
    /// <summary>
    /// The on-screen info cards (信息卡): one small top-most window per opponent, stacked at the
    /// top centre or top right of the chosen screen, newest on top. The windows never take focus
    /// and let clicks through, like ScreenEffects' EffectWindow. Each closes when its event
    /// expires; demo cards after a few seconds. Everything here runs on the UI thread.
    /// </summary>
    internal sealed class OpponentOverlay : IDisposable
    {
        /// <summary>
        /// Card size, margin from the screen edge and gap between cards, in 96-DPI pixels.
        /// </summary>
        private const int CardWidth = 340, CardHeight = 136, Margin = 16, Gap = 10;
        private static readonly TimeSpan DemoLifetime = TimeSpan.FromSeconds(5);
        private readonly List<CardWindow> windows = new List<CardWindow>();
        private readonly Timer timer = new Timer { Interval = 200 };
        private readonly Func<DateTime> utcClock;
        private bool topRight = true;
        private Screen screen;
        private bool disposed;

        /// <summary>
        /// Supplies an opponent's statistics by Steam ID (null when none are known yet). Asked
        /// when a card is filled and whenever Invalidate repaints the cards.
        /// </summary>
        public Func<string, OpponentStats> ProfileLookup { get; set; }

        public OpponentOverlay() : this(() => DateTime.UtcNow) { }
        internal OpponentOverlay(Func<DateTime> utcClock)
        {
            this.utcClock = utcClock;
            timer.Tick += (o, e) => CloseExpired();
        }

        /// <summary>
        /// The card windows open right now, as a copy: closing one while walking it is safe.
        /// </summary>
        public Form[] OpenForms { get { return windows.Where(window => !window.IsDisposed).ToArray<Form>(); } }

        public void Present(List<KillEvent> fresh, bool demo, bool topRight, Screen screen)
        {
            if (disposed || fresh == null) { return; }
            screen = screen ?? Screen.PrimaryScreen;
            if (screen == null) { return; }
            this.topRight = topRight;
            this.screen = screen;
            DateTime now = utcClock();
            foreach (KillEvent item in fresh)
            {
                if (item == null) { continue; }
                DateTime expires = demo ? now + DemoLifetime : item.ExpiresUtc;
                if (now >= expires) { continue; }
                // One window per opponent: a newer event for the same player refreshes it. Demo
                // and live cards never share a window.
                string id = OpponentCard.Identity(item);
                string key = (demo ? "demo\n" : "live\n") + (id ?? "name\n" + item.OpponentName);
                CardWindow window = windows.FirstOrDefault(open => open.Key == key && !open.IsDisposed);
                if (window == null)
                {
                    window = new CardWindow(key);
                    window.FormClosed += (o, e) => windows.Remove(window);
                }
                else { windows.Remove(window); }
                windows.Add(window);
                window.ExpiresUtc = expires;
                window.Card.Opponent = item;
                window.Card.Demo = demo;
                window.Card.Stats = demo ? null : Lookup(id);
                window.Card.Invalidate();
            }
            Arrange();
            if (windows.Count > 0) { timer.Start(); }
        }

        private OpponentStats Lookup(string id)
        {
            Func<string, OpponentStats> lookup = ProfileLookup;
            return id != null && lookup != null ? lookup(id) : null;
        }

        /// <summary>
        /// Newest card first, from the top of the screen's working area down. Older cards that
        /// would run off the bottom are closed.
        /// </summary>
        private void Arrange()
        {
            if (screen == null) { return; }
            float scale;
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero)) { scale = Math.Max(1f, Math.Min(3f, probe.DpiX / 96f)); }
            Rectangle area = screen.WorkingArea;
            int width = Math.Min(area.Width, (int)Math.Round(CardWidth * scale)), height = (int)Math.Round(CardHeight * scale);
            int margin = (int)Math.Round(Margin * scale), gap = (int)Math.Round(Gap * scale);
            int x = topRight ? Math.Max(area.Left, area.Right - margin - width) : area.Left + (area.Width - width) / 2;
            int y = area.Top + margin;
            foreach (CardWindow window in windows.AsEnumerable().Reverse().ToArray())
            {
                if (y + height > area.Bottom) { Close(window); continue; }
                window.Bounds = new Rectangle(x, y, width, height);
                if (!window.Visible) { window.Show(); }
                y += height + gap;
            }
        }

        private void Close(CardWindow window)
        {
            windows.Remove(window);
            if (!window.IsDisposed)
            {
                window.Close();
                // Close does not dispose a window whose handle was never created.
                window.Dispose();
            }
        }

        private void CloseExpired()
        {
            if (disposed) { return; }
            DateTime now = utcClock();
            bool closed = false;
            foreach (CardWindow window in windows.ToArray())
            {
                if (window.IsDisposed || now >= window.ExpiresUtc) { Close(window); closed = true; }
            }
            if (windows.Count == 0) { timer.Stop(); }
            else if (closed) { Arrange(); }
        }

        /// <summary>
        /// Repaints the open cards with the statistics ProfileLookup knows now.
        /// </summary>
        public void Invalidate()
        {
            foreach (CardWindow window in windows.ToArray())
            {
                if (window.IsDisposed) { continue; }
                window.Card.Stats = window.Card.Demo || window.Card.Opponent == null ? null : Lookup(OpponentCard.Identity(window.Card.Opponent));
                window.Card.Invalidate();
            }
        }

        public void Clear()
        {
            timer.Stop();
            foreach (CardWindow window in windows.ToArray()) { Close(window); }
            windows.Clear();
        }

        public void Dispose()
        {
            if (disposed) { return; }
            Clear();
            disposed = true;
            timer.Dispose();
        }

        /// <summary>
        /// The EffectWindow pattern: borderless, top-most, out of the taskbar, shown without
        /// activation, never activated by a click and transparent to the mouse.
        /// </summary>
        private sealed class CardWindow : ClickThroughWindow
        {
            internal readonly string Key;
            internal readonly OpponentCard Card = new OpponentCard();
            internal DateTime ExpiresUtc;

            public CardWindow(string key)
            {
                Key = key;
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; ShowIcon = false; TopMost = true; StartPosition = FormStartPosition.Manual;
                // The overlay sizes the window for the DPI itself, so WinForms must not rescale it.
                AutoScaleMode = AutoScaleMode.None;
                Text = "信息卡"; BackColor = Theme.Card; DoubleBuffered = true;
                // Below 1 so WinForms sets the layered attributes the extended style below needs;
                // a layered window without them is never drawn.
                Opacity = 0.94d;
                SetStyle(ControlStyles.Selectable, false);
                Card.Dock = DockStyle.Fill;
                Controls.Add(Card);
            }
        }
    }
}
