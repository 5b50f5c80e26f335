/*
 * A check and an install follow the same pattern. The async handler runs on the UI thread, sets
 * working, stores a fresh cancellation source, and hands the blocking updater call to a pool
 * thread with Task.Run. When that call returns, the handler checks closed again before touching
 * any control. CheckAsync, InstallAsync and OnFormClosing share the flags working, installing and
 * closed and the cancellation field. Install is possible only after a check has stored a newer
 * manifest in offered, and download progress is sent back from the worker thread with BeginInvoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarnoRa {
    /// <summary>
    /// The "版本更新" dialog. It checks the signed update notice as soon as it is shown, offers a
    /// newer version with its notes, downloads and stages it with progress, then starts the
    /// install helper and sets InstallationStarted so the main window can close. Closing the
    /// dialog cancels a check or download that is still running.
    /// </summary>
    internal sealed class UpdateWindow : Form {
        private readonly Label status = new Label();
        private readonly Label notes = new Label();
        private readonly Label progressText = new Label();
        private readonly ProgressLine progress = new ProgressLine();
        private readonly Button recheck = new Button();
        private readonly Button install = new Button();
        private readonly Button close = new Button();
        /// <summary>
        /// The source of the check or download now running, or null when idle. Each operation
        /// clears it only if the field still holds that operation's own source.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// The newer manifest found by the last check. It is null until one is found and every new
        /// check resets it, which keeps Install disabled in between.
        /// </summary>
        private UpdateManifest offered;
        /// <summary>
        /// True while a check or download runs. Both operations return at once when it is set, so
        /// they never overlap.
        /// </summary>
        private bool working;
        /// <summary>
        /// True only from the start of BeginInstall until it returns. During that time
        /// OnFormClosing refuses closes made by the user.
        /// </summary>
        private bool installing;
        /// <summary>
        /// Set once a close goes ahead and never reset. Every continuation checks it so that no
        /// control is touched after the dialog has closed.
        /// </summary>
        private bool closed;

        /// <summary>
        /// True once the install helper has been started; the caller then closes the main window
        /// so the helper can replace its files.
        /// </summary>
        public bool InstallationStarted { get; private set; }

        public UpdateWindow() {
            Text = "版本更新 · 田园助手"; Icon = Theme.WindowIcon; BackColor = Theme.Background; ForeColor = Theme.Ink;
            Font = Theme.Font(9f); AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(460, 352);

            PaperCard card = new PaperCard { Left = 16, Top = 16, Width = 428, Height = 270 };
            Controls.Add(card);
            card.Controls.Add(new BrushLabel { Text = "版本更新", Left = 20, Top = 12, Width = 220, Height = 38, BrushSize = 22, ForeColor = Theme.Ink });
            card.Controls.Add(new Label { Text = "当前版本 " + AppInfo.Version, Left = 268, Top = 22, Width = 140, Height = 22, Font = Theme.Font(9f), ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleRight, BackColor = Theme.Card });
            status.SetBounds(22, 60, 386, 48); status.Font = Theme.Font(10.5f); status.ForeColor = Theme.Ink; status.BackColor = Theme.Card;
            status.AccessibleName = "更新状态";
            card.Controls.Add(status);
            notes.SetBounds(22, 112, 386, 108); notes.Font = Theme.Font(9f); notes.ForeColor = Theme.Muted; notes.BackColor = Theme.Card;
            notes.AccessibleName = "更新说明";
            card.Controls.Add(notes);
            progress.SetBounds(22, 232, 300, 14); progress.Visible = false;
            card.Controls.Add(progress);
            progressText.SetBounds(328, 228, 80, 22); progressText.Font = Theme.Font(9f); progressText.ForeColor = Theme.Muted; progressText.BackColor = Theme.Card;
            progressText.TextAlign = ContentAlignment.MiddleRight; progressText.Visible = false;
            card.Controls.Add(progressText);

            StyleButton(recheck, "重新检查", 16, 302, 110, 34, false);
            StyleButton(install, "下载并安装", 214, 302, 120, 34, true);
            StyleButton(close, "关闭", 344, 302, 100, 34, false);
            Controls.Add(recheck); Controls.Add(install); Controls.Add(close);
            // The handlers await the operations, whose own try blocks turn failures into status
            // text.
            recheck.Click += async (sender, eventArgs) => await CheckAsync();
            install.Click += async (sender, eventArgs) => await InstallAsync();
            close.Click += (sender, eventArgs) => Close();
            // Esc triggers the close button, which goes through OnFormClosing like any other
            // close.
            CancelButton = close;
            // Install comes first in tab order, although it sits between the other two buttons.
            install.TabIndex = 0; recheck.TabIndex = 1; close.TabIndex = 2;
            // Runs before the first check, so Install starts out disabled because nothing is
            // offered yet.
            UpdateButtons();
            // The first check starts only once the dialog is visible, so its status text is on
            // screen while it runs.
            Shown += async (sender, eventArgs) => await CheckAsync();
        }

        /// <summary>
        /// The same flat look as the main window's buttons, including the disabled colours.
        /// </summary>
        private static void StyleButton(Button button, string text, int x, int y, int width, int height, bool primary) {
            button.SetBounds(x, y, width, height); button.Text = text; button.Font = Theme.Font(10f); button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = primary ? Theme.Red : Theme.Line;
            button.FlatAppearance.MouseOverBackColor = primary ? ColorTranslator.FromHtml("#8d131b") : Theme.Hover;
            button.FlatAppearance.MouseDownBackColor = primary ? ColorTranslator.FromHtml("#711019") : ColorTranslator.FromHtml("#e3dacb");
            button.UseVisualStyleBackColor = false; button.Cursor = Cursors.Hand;
            // Runs once now and again on every EnabledChanged, so the colours follow the state
            // that UpdateButtons sets. A disabled button of either kind gets the same hover
            // background, muted text and line border.
            EventHandler paint = delegate {
                button.BackColor = button.Enabled ? (primary ? Theme.Red : Theme.Card) : Theme.Hover;
                button.ForeColor = button.Enabled ? (primary ? Theme.Background : Theme.Ink) : Theme.Muted;
                button.FlatAppearance.BorderColor = button.Enabled && primary ? Theme.Red : Theme.Line;
            };
            paint(button, EventArgs.Empty);
            button.EnabledChanged += paint;
        }

        private void UpdateButtons() {
            // Close is never disabled, so a running operation can always be abandoned.
            recheck.Enabled = !working;
            install.Enabled = !working && offered != null;
        }

        private async Task CheckAsync() {
            if (working || closed) return;
            // offered is cleared first, so a recheck that fails or is cancelled leaves nothing to
            // install.
            working = true; offered = null;
            status.ForeColor = Theme.Ink; status.Text = "正在检查更新…"; notes.Text = "";
            progress.Visible = false; progressText.Visible = false;
            UpdateButtons();
            // The local keeps this operation's own source for the lambda and the finally block,
            // whatever the field holds later.
            CancellationTokenSource source = new CancellationTokenSource();
            cancellation = source;
            try {
                // The request blocks, so it runs off the UI thread; Check has its own deadline.
                UpdateManifest manifest = await Task.Run(() => AssistantUpdater.Check(source.Token));
                // Returning here still runs the finally block, which disposes the source and
                // clears working without touching the buttons.
                if (closed) return;
                if (manifest.IsNewer) {
                    offered = manifest;
                    status.Text = "发现新版本 " + manifest.VersionText + "，可以下载并安装。";
                    notes.Text = NotesText(manifest);
                } else {
                    status.Text = "当前已经是最新版本（" + AppInfo.Version + "）。";
                }
            } catch (Exception error) {
                if (closed) return;
                // Cancellation, timeouts and updater errors all end up here and are turned into a
                // status line by ShowError.
                ShowError(error, "检查更新失败，请稍后重试。");
            } finally {
                // A later operation may have stored its own source in the field, and that source
                // must stay reachable for OnFormClosing.
                if (cancellation == source) cancellation = null;
                source.Dispose();
                working = false;
                if (!closed) UpdateButtons();
            }
        }

        private async Task InstallAsync() {
            // Copied to a local so that the download and the install use this manifest even if
            // offered changes meanwhile.
            UpdateManifest manifest = offered;
            if (manifest == null || working || closed) return;
            working = true;
            status.ForeColor = Theme.Ink; status.Text = "正在下载新版本 " + manifest.VersionText + "…";
            progress.Value = 0; progress.Visible = true; progressText.Text = "0%"; progressText.Visible = true;
            UpdateButtons();
            CancellationTokenSource source = new CancellationTokenSource();
            cancellation = source;
            PreparedUpdate prepared = null;
            try {
                // Starts at -1 so the first report is always posted. After that, a repeated
                // percentage is dropped before it reaches the UI queue.
                int shown = -1;
                prepared = await Task.Run(() => AssistantUpdater.Download(manifest, source.Token, delegate (int percent) {
                    // Called on the download thread; only a changed value is posted to the UI.
                    if (percent == shown) return;
                    shown = percent;
                    try {
                        // BeginInvoke throws InvalidOperationException once the window handle is
                        // gone. The report is then dropped and the download carries on.
                        BeginInvoke(new Action(delegate { if (!closed) ShowProgress(percent); }));
                    } catch (InvalidOperationException) {
                    }
                }));
                if (closed) {
                    // Closed just as the download finished: the stage is not used.
                    DiscardStage(prepared);
                    return;
                }
                // Sets the bar to 100 in case the last report posted was lower or is still waiting
                // in the queue.
                ShowProgress(100);
                status.Text = "下载完成，正在校验并启动安装…";
                // From here the helper may start, so the dialog stays open until it has.
                installing = true;
                PreparedUpdate ready = prepared;
                await Task.Run(() => AssistantUpdater.BeginInstall(ready));
                // Set before Close so that OnFormClosing lets this close through and the caller
                // sees the flag.
                InstallationStarted = true;
                installing = false;
                status.Text = "安装程序已启动，助手将关闭并自动更新。";
                Close();
            } catch (Exception error) {
                installing = false;
                // A failed download or install discards the staged files, so a retry starts from a
                // fresh download.
                DiscardStage(prepared);
                if (closed) return;
                progress.Visible = false; progressText.Visible = false;
                ShowError(error, "更新失败，当前版本未修改，请稍后重试。");
            } finally {
                if (cancellation == source) cancellation = null;
                source.Dispose();
                working = false;
                if (!closed) UpdateButtons();
            }
        }

        /// <summary>
        /// Null means nothing was staged. A failed delete is ignored so that it cannot replace the
        /// error being reported.
        /// </summary>
        private static void DiscardStage(PreparedUpdate prepared) {
            if (prepared == null) return;
            try {
                UpdatePaths.DeleteStage(prepared.Id);
            } catch {
            }
        }

        private void ShowProgress(int percent) {
            progress.Value = percent;
            // The progress control clamps in its own setter, and the text clamps here the same
            // way, so 130 shows "100%" and -5 shows "0%".
            progressText.Text = Math.Max(0, Math.Min(100, percent)) + "%";
        }

        /// <summary>
        /// The updater's own messages are written for users and are shown as they are. Anything
        /// else gets a fixed sentence, so no system text or path reaches the dialog.
        /// </summary>
        private void ShowError(Exception error, string fallback) {
            string message;
            // This type is tested first, so a cancellation and its derived exceptions always show
            // the cancelled text, whichever operation raised them.
            if (error is OperationCanceledException) message = "已取消。";
            else if (error is UpdateException || error is ReleaseVerificationException || error is TimeoutException || error is FormatException) message = error.Message;
            else if (error is IOException || error is UnauthorizedAccessException) message = "无法写入更新文件，请检查磁盘空间和权限后重试。";
            else message = fallback;
            status.ForeColor = Theme.Red;
            // An updater exception with an empty message still shows the fallback sentence.
            status.Text = string.IsNullOrEmpty(message) ? fallback : message;
        }

        private static string NotesText(UpdateManifest manifest) {
            // Missing or empty notes give one fixed sentence instead of a blank area.
            if (manifest.Notes == null || manifest.Notes.Length == 0) return "此版本没有附带更新说明。";
            string[] lines = new string[manifest.Notes.Length];
            // Each note becomes one bulleted line. Two notes give two lines joined by the platform
            // newline.
            for (int i = 0; i < lines.Length; i++) lines[i] = "· " + manifest.Notes[i];
            return string.Join(Environment.NewLine, lines);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // While the helper is being started, a user close would leave it waiting for a main
            // window that never exits, so the close is refused until BeginInstall returns.
            if (installing && !InstallationStarted && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                return;
            }
            // The base call raises the FormClosing handlers, which may cancel. Only a close that
            // gets past them sets closed and cancels the running work.
            base.OnFormClosing(e);
            if (e.Cancel) return;
            closed = true;
            if (cancellation != null) {
                try {
                    // The token carries the cancellation to the updater call, and the awaiting
                    // method then sees closed and leaves the controls alone.
                    // ObjectDisposedException from a source that is already disposed is ignored.
                    cancellation.Cancel();
                } catch (ObjectDisposedException) {
                }
            }
        }

        /// <summary>
        /// A thin track with a red fill, drawn like the volume slider.
        /// </summary>
        private sealed class ProgressLine : Control {
            /// <summary>
            /// Always between 0 and 100, because the setter clamps it.
            /// </summary>
            private int value;
            public int Value {
                get { return value; }
                // An unchanged value skips Invalidate, so repeated reports cause no repaint.
                set { int next = Math.Max(0, Math.Min(100, value)); if (next == this.value) return; this.value = next; Invalidate(); }
            }
            public ProgressLine() {
                // Double buffering, with all painting done in WM_PAINT, keeps the line from
                // flickering while it is redrawn.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Card; TabStop = false; AccessibleRole = AccessibleRole.ProgressBar; AccessibleName = "下载进度";
            }
            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                int center = Height / 2;
                // The integer product is divided by 100f. With Width 300 and value 50, the fill
                // ends at 299 * 50 / 100 = 149.5.
                float end = (Width - 1) * value / 100f;
                // The grey track is drawn across the whole width first, and the red fill is drawn
                // over it.
                using (Pen line = new Pen(Theme.Line, 4)) e.Graphics.DrawLine(line, 0, center, Width - 1, center);
                // Nothing red is drawn at zero.
                if (value > 0) using (Pen red = new Pen(Theme.Red, 4)) e.Graphics.DrawLine(red, 0, center, end, center);
            }
        }
    }
}
