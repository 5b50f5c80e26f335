/*
 * Drives the post-game match report tab's reset and the connection diagnostics page, and holds
 * offline regression checks for both. The diagnostics page is laid out once, then rebuilt from a
 * fresh snapshot of the shared diagnostics object on each refresh. A round-trip probe runs on a
 * worker thread. Its result is kept only if the probe's cancellation source is still the current
 * one and the diagnostics revision has not moved since the probe began. Reset methods cancel
 * pending work, clear the cooldown and shared state, and dispose their timers only while the form
 * is closing. A version-update button is also built here, for both the workspace and the login
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarnoRa {
    internal sealed partial class MainForm : Form {
        private void ResetMatches() {
            // Both epochs advance, so any copy taken before this call no longer equals the current
            // value.
            matchEpoch++;
            matchDetailEpoch++;
            if (matchListCancellation != null) {
                matchListCancellation.Cancel();
                matchListCancellation = null;
            }
            if (matchDetailCancellation != null) {
                matchDetailCancellation.Cancel();
                matchDetailCancellation = null;
            }
            matchListBusy = false;
            matchHasBaseline = false;
            matchUnseen = false;
            latestMatchId = null;
            nextMatchRefreshUtc = DateTime.MinValue;
            // The flag is raised only around the clear and lowered in finally, so it cannot stay
            // set if Clear throws.
            applyingMatchList = true;
            try {
                matchList.Items.Clear();
            } finally {
                applyingMatchList = false;
            }
            ClearMatchDetail();
            matchesState.Text = "完成对局后可查看赛后战报。";
            matchesRefresh.Text = "刷新";
            // After a reset the refresh button stays usable only while a workspace session exists.
            matchesRefresh.Enabled = WorkspaceSession;
            featureTabs[5].Text = "赛后战报";
            // The timer is disposed only when the form is closing; an ordinary reset keeps it for
            // reuse.
            if (closing) matchClock.Dispose();
        }

        /// <summary>
        /// Usable only in offline test mode; it applies an empty match list parsed for the portal's
        /// SteamId and then opens feature tab 5.
        /// </summary>
        internal void PrepareMatchRender() {
            if (!offlineTests) throw new InvalidOperationException();
            ApplyMatchList(MatchReports.ParseList(MatchReportsTests.ListJson(new Dictionary<string, object>[0]), portal.SteamId));
            SelectFeature(5);
        }

        /// <summary>
        /// Runs several match-page scenarios in sequence and throws on the first mismatch. Reading
        /// Handle in each block forces the window handle to be created before controls are
        /// inspected.
        /// </summary>
        internal static void VerifyMatchUiRegression() {
            // A form with no client must hide the match page and its tab and leave refresh
            // disabled.
            using (var anonymous = new MainForm(true, null)) {
                IntPtr force = anonymous.Handle;
                if (anonymous.matchesPage.Visible || anonymous.featureTabs[5].Visible || anonymous.matchesRefresh.Enabled) throw new Exception("Unauthenticated match page visible");
            }
            var client = MatchReportsTests.Client(null);
            client.Login("fixture", "offline", CancellationToken.None);
            using (var form = new MainForm(true, client)) {
                IntPtr force = form.Handle;
                form.SelectFeature(5);
                FinishOffline(form.RefreshMatchesAsync(true));
                if (form.matchList.Items.Count != 1 || !form.matchMetrics.Text.Contains("18") || !form.matchPoints.Text.Contains("+240")) throw new Exception("Match page failed to show metrics");
                int entriesBefore = form.matchList.Items.Count;
                // With the overlay off, presenting a non-demo batch must add exactly one combat
                // history item and leave the match list unchanged.
                form.overlayEnabled.Checked = false;
                var overlayBatch = FeedbackBatch.Sample(0);
                overlayBatch.Demo = false;
                form.Present(overlayBatch);
                if (form.matchList.Items.Count != entriesBefore || form.history.Items.Count != 1) throw new Exception("Match reports interfered with combat list");
                form.SelectFeature(0);
                // A new match arriving while tab 0 is selected must set the unseen marker without
                // switching tabs; opening tab 5 must clear it.
                form.ApplyMatchList(MatchReports.ParseList(MatchReportsTests.ListJson(new[] { MatchReportsTests.MatchData(new string('b', 32), false) }), "76561198000000001"));
                if (!form.matchUnseen || form.selectedFeature != 0) throw new Exception("New match did not quietly mark tab");
                form.SelectFeature(5);
                if (form.matchUnseen) throw new Exception("Reading match did not clear marker");
                // Null kills and points_delta must show as a dash, not zero, and coverage must
                // read as a partial record.
                var missing = MatchReportsTests.MatchData("aabbccddaabbccddaabbccddaabbccdd", true);
                var missingPlayer = (Dictionary<string, object>)missing["player"];
                missingPlayer["kills"] = null;
                missingPlayer["points_delta"] = null;
                form.ShowMatchDetail(MatchReports.ParseList(MatchReportsTests.ListJson(new[] { missing }), "76561198000000001").Matches[0], true);
                if (!form.matchMetrics.Text.Contains("击杀  —") || form.matchPoints.Text != "社区积分  —" || !form.matchCoverage.Text.StartsWith("部分记录")) throw new Exception("Partial UI fabricated zero");
                // An unavailable source must empty both the list and the points text.
                form.ApplyMatchList(MatchReports.ParseList(MatchReportsTests.EmptyJson(true), "76561198000000001"));
                if (form.matchList.Items.Count != 0 || !form.matchesState.Text.Contains("暂不可用") || form.matchPoints.Text != "") throw new Exception("Unavailable source kept false metrics");
                form.PrepareMatchRender();
                form.ClearPrivateViews();
                if (form.matchList.Items.Count != 0 || form.matchPoints.Text != "" || form.matchWeapons.Text != "" || form.latestMatchId != null || form.matchHasBaseline) throw new Exception("Logout retained private match information");
                foreach (var tab in form.featureTabs) if (tab.Right > form.workspaceView.Width - 20) throw new Exception("Feature tabs overflow");
            }

            // Race check: the fake transport signals entry and then blocks until release, so a
            // logout can be issued while the report request is parked.
            using (var entered = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false)) {
                Func<string, CancellationToken, string> match = (path, token) => { entered.Set(); release.WaitOne(3000); return MatchReportsTests.ListJson(new Dictionary<string, object>[0]); };
                var slow = MatchReportsTests.Client(match);
                slow.Login("fixture", "offline", CancellationToken.None);
                using (var form = new MainForm(true, slow)) {
                    IntPtr force = form.Handle;
                    var request = form.RefreshMatchesAsync(true);
                    var deadline = DateTime.UtcNow.AddSeconds(3);
                    // The message loop is pumped in 5 ms steps for up to 3 seconds, so UI-thread
                    // work keeps running while the test waits for the transport to be entered.
                    while (!entered.WaitOne(0) && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(5); }
                    if (!entered.WaitOne(0)) throw new Exception("Delayed report request failed");
                    var logout = form.LogoutAsync();
                    release.Set();
                    FinishOffline(request); FinishOffline(logout);
                    // Once both tasks finish, the late response must not bring back list rows, the
                    // baseline, authentication or the workspace.
                    if (form.matchList.Items.Count != 0 || form.matchHasBaseline || form.portal.Authenticated || form.displayedWorkspace != false) throw new Exception("Late report restored old account data");
                }
            }
        }
        /// <summary>
        /// Builds the diagnostics card at fixed pixel coordinates. diagnosticsPage is assigned
        /// first because DiagnosticLabel adds each label to it. The probe and export handlers are
        /// wired next, and a one-second clock is started. An initial refresh fills the labels.
        /// </summary>
        private void BuildDiagnosticsPage(Panel canvas) {
            diagnosticsPage = CardAt(26, 172, 582, 510);
            canvas.Controls.Add(diagnosticsPage);
            diagnosticsPage.Controls.Add(HeadingAt("连接状态", 22, 14, 340, 38, 24, Theme.Ink));
            DiagnosticLabel(diagnosticState, 22, 60, 536, 26, 11f);
            DiagnosticLabel(diagnosticFrame, 22, 96, 536, 24, 10f);
            DiagnosticLabel(diagnosticCombat, 22, 125, 536, 24, 10f);
            DiagnosticLabel(diagnosticRequest, 22, 161, 405, 26, 10f);
            ButtonAt(diagnosticMeasure, "测量往返", 436, 154, 122, 31, false);
            diagnosticsPage.Controls.Add(diagnosticMeasure);
            DiagnosticLabel(diagnosticWait, 22, 196, 536, 24, 10f);
            // Explains that round-trip time includes service processing and that event wait
            // excludes game reporting and public network transit.
            diagnosticsPage.Controls.Add(LabelAt("往返包含服务处理。事件等待为服务收到事件至生成推送的间隔，\n不含游戏上报与公网传输；完整击杀到屏幕延迟暂不可测。", 22, 225, 536, 44, 8.5f, Theme.Muted, false));
            DiagnosticLabel(diagnosticReason, 22, 282, 536, 24, 10f);
            diagnosticHistory.SetBounds(22, 313, 536, 68);
            diagnosticHistory.Font = Theme.Font(9f);
            diagnosticHistory.BackColor = Theme.Card;
            diagnosticHistory.ForeColor = Theme.Muted;
            diagnosticHistory.BorderStyle = BorderStyle.None;
            diagnosticHistory.IntegralHeight = false;
            diagnosticHistory.AccessibleName = "最近连接中断记录";
            diagnosticsPage.Controls.Add(diagnosticHistory);
            ButtonAt(diagnosticExport, "导出诊断", 22, 394, 132, 34, false);
            diagnosticsPage.Controls.Add(diagnosticExport);
            DiagnosticLabel(diagnosticResult, 167, 400, 391, 35, 9f);
            diagnosticsPage.Controls.Add(LabelAt("仅导出状态、时间、耗时与计数，不含账号、玩家或聊天内容。", 22, 438, 536, 23, 8.5f, Theme.Muted, false));
            diagnosticMeasure.Click += async (sender, eventArgs) => await MeasureDiagnosticAsync();
            diagnosticExport.Click += (sender, eventArgs) => ExportDiagnostic();
            // The update button sits at y 466, below the export privacy note.
            BuildUpdateControls(diagnosticsPage, 466);
            diagnosticClock.Interval = 1000;
            diagnosticClock.Tick += DiagnosticsTimer_Tick;
            diagnosticClock.Start();
            RefreshDiagnosticView();
        }

        /// <summary>
        /// Depends on diagnosticsPage already being set. AutoEllipsis truncates text that overflows
        /// the fixed width instead of wrapping it.
        /// </summary>
        private void DiagnosticLabel(Label label, int x, int y, int width, int height, float size) {
            label.SetBounds(x, y, width, height);
            label.Font = Theme.Font(size);
            label.ForeColor = Theme.Ink;
            label.AutoEllipsis = true;
            diagnosticsPage.Controls.Add(label);
        }

        /// <summary>
        /// A missing value shows a "no record yet" placeholder. Otherwise the UTC value is
        /// converted to local time and formatted with the invariant culture, for example "03-07
        /// 14:05:09".
        /// </summary>
        private static string DiagnosticTime(DateTime? value) {
            if (!value.HasValue) return "尚无记录";
            return value.Value.ToLocalTime().ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The "0" format drops the fraction, so 46.4 becomes "46 毫秒"; a null value shows a "not
        /// measured yet" text.
        /// </summary>
        private static string DiagnosticMilliseconds(double? value) {
            if (!value.HasValue) return "暂无测量";
            return value.Value.ToString("0", CultureInfo.InvariantCulture) + " 毫秒";
        }

        private void RefreshDiagnosticView() {
            // Returns before the page is built, so calls made earlier do nothing.
            if (diagnosticsPage == null) return;
            DiagnosticSnapshot snapshot = diagnostics.Snapshot(overlayEnabled.Checked);
            diagnosticState.Text = ConnectionDiagnostics.StateText(snapshot.State) + "  ·  信息卡" + (snapshot.OverlayEnabled ? "已开启" : "已关闭");
            // Only the reconnecting and authentication states turn the state line red.
            diagnosticState.ForeColor = snapshot.State == "reconnecting" || snapshot.State == "authentication" ? Theme.Red : Theme.Ink;
            diagnosticFrame.Text = "最近有效数据帧    " + DiagnosticTime(snapshot.LastFrameUtc);
            diagnosticCombat.Text = "最近战斗事件        " + DiagnosticTime(snapshot.LastCombatUtc);
            // When the probe failed, its failure text replaces the millisecond figure. The local
            // time of the last probe is appended only when one exists.
            diagnosticRequest.Text = "请求往返    " + (snapshot.ProbeFailure == null ? DiagnosticMilliseconds(snapshot.RequestMilliseconds) : ConnectionDiagnostics.FailureText(snapshot.ProbeFailure)) + (snapshot.LastProbeUtc.HasValue ? "  ·  " + snapshot.LastProbeUtc.Value.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) : "");
            diagnosticWait.Text = "服务端事件等待    " + DiagnosticMilliseconds(snapshot.EventWaitMilliseconds);
            // The latest disconnect is the last array element, so the array runs oldest first.
            DiagnosticDisconnect latest = snapshot.Disconnects.Length > 0 ? snapshot.Disconnects[snapshot.Disconnects.Length - 1] : null;
            diagnosticReason.Text = "最近断连    " + (latest == null ? "无" : ConnectionDiagnostics.FailureText(latest.Code));
            // The list is rebuilt inside BeginUpdate/EndUpdate to avoid repainting once per item.
            // Iterating backwards shows the newest first; with three disconnects the order is
            // indices 2, 1, 0.
            diagnosticHistory.BeginUpdate();
            diagnosticHistory.Items.Clear();
            for (int i = snapshot.Disconnects.Length - 1; i >= 0; i--) {
                diagnosticHistory.Items.Add(DiagnosticTime(snapshot.Disconnects[i].AtUtc) + "    " + ConnectionDiagnostics.FailureText(snapshot.Disconnects[i].Code));
            }
            if (snapshot.Disconnects.Length == 0) diagnosticHistory.Items.Add("正常续连不计为断线。");
            diagnosticHistory.EndUpdate();
            // Measurement stays disabled while a probe is running and until its eight-second
            // cooldown ends.
            diagnosticMeasure.Enabled = WorkspaceSession && !diagnosticBusy && DateTime.UtcNow >= nextDiagnosticProbeUtc;
            diagnosticMeasure.Text = diagnosticBusy ? "测量中…" : "测量往返";
            diagnosticExport.Enabled = WorkspaceSession;
        }

        /// <summary>
        /// Starts one round-trip probe. Busy state and an eight-second cooldown are set before the
        /// first refresh, so the button already shows as disabled with the "measuring" label. The
        /// cooldown is not cleared if the probe fails.
        /// </summary>
        private async Task MeasureDiagnosticAsync() {
            if (!WorkspaceSession || closing || diagnosticBusy) return;
            if (DateTime.UtcNow < nextDiagnosticProbeUtc) return;
            diagnosticCancellation?.Cancel();
            // The source cancels itself after 8000 ms. It is stored in the field so a later probe
            // or a reset can cancel it, and so its identity can be compared later.
            var cancellation = new CancellationTokenSource(8000);
            diagnosticCancellation = cancellation;
            // The revision is captured now; a reset in the meantime makes it differ, and the
            // result is then discarded.
            int epoch = diagnostics.Revision;
            diagnosticBusy = true;
            nextDiagnosticProbeUtc = DateTime.UtcNow.AddSeconds(8);
            RefreshDiagnosticView();
            try {
                double? value = await Task.Run(() =>
                {
                    var stopwatch = Stopwatch.StartNew();
                    portal.MeasureConnection(cancellation.Token);
                    // On the worker thread the result is dropped if a newer probe replaced the
                    // source or the revision changed. Returning null then records nothing.
                    if (!object.ReferenceEquals(diagnosticCancellation, cancellation) || diagnostics.Revision != epoch) return (double?)null;
                    diagnostics.ObservePacket(epoch, false, false, 0, 0, null);
                    // The elapsed time covers the whole account request, including service
                    // processing.
                    return (double?)stopwatch.ElapsedMilliseconds;
                });
                if (value.HasValue && !closing) {
                    // The revision is checked again on the UI thread, since a reset could land
                    // after the worker returned. The throw sends control into the catch below.
                    if (diagnostics.Revision != epoch) throw new OperationCanceledException();
                    diagnostics.Probe(epoch, value.Value);
                    diagnosticResult.Text = "已完成测量。";
                }
            } catch (Exception error) {
                // Only errors the portal client treats as recoverable are shown as a failure
                // message; all others are rethrown.
                if (!PortalClient.IsRecoverable(error)) throw;
                if (!closing) diagnosticResult.Text = "测量失败，请稍后再试。";
            } finally {
                // The field is cleared only if it still holds this probe's source, so a newer
                // probe's source is not lost. This probe's own source is always disposed.
                if (object.ReferenceEquals(diagnosticCancellation, cancellation)) diagnosticCancellation = null;
                cancellation.Dispose();
                diagnosticBusy = false;
                if (!closing) RefreshDiagnosticView();
            }
        }

        private void ExportDiagnostic() {
            // Export needs a workspace session. The default file name carries a local timestamp
            // and a .json extension.
            if (!WorkspaceSession || closing) return;
            using (var dialog = new SaveFileDialog {
                Title = "保存连接诊断",
                FileName = "VelvaVio-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json",
                Filter = "诊断文件 (*.json)|*.json", DefaultExt = "json", AddExtension = true, OverwritePrompt = true
            }) {
                // The session is checked again after the modal dialog closes, because it may have
                // ended while the dialog was open.
                if (dialog.ShowDialog(this) != DialogResult.OK || !WorkspaceSession) return;
                try {
                    // The export is written as UTF-8 without a byte-order mark. Only the listed
                    // file-system exceptions become a user message; any other exception
                    // propagates.
                    File.WriteAllText(dialog.FileName, diagnostics.Export(overlayEnabled.Checked), new UTF8Encoding(false));
                    diagnosticResult.Text = "已导出，可提供给管理员排查。";
                } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is SecurityException || error is ArgumentException || error is NotSupportedException) {
                    diagnosticResult.Text = "无法保存，请换一个文件夹。";
                }
            }
        }

        /// <summary>
        /// Cancels any probe, clears the cooldown so measuring is available at once, and wipes the
        /// recorded diagnostics before refreshing the view. The clock is disposed only while the
        /// form is closing.
        /// </summary>
        private void ResetDiagnostics() {
            diagnosticCancellation?.Cancel();
            diagnosticCancellation = null;
            diagnosticBusy = false;
            nextDiagnosticProbeUtc = DateTime.MinValue;
            diagnostics.Reset();
            diagnosticResult.Text = "";
            RefreshDiagnosticView();
            if (closing) diagnosticClock.Dispose();
        }
        /// <summary>
        /// Test-only seeding in a fixed order: start, a packet, a network-timeout disconnect, a
        /// packet with a 24 ms wait, then a 46 ms probe. The check below looks for exactly these
        /// two numbers.
        /// </summary>
        internal void PrepareDiagnosticRender() {
            if (!offlineTests) throw new InvalidOperationException();
            diagnostics.Start();
            int epoch = diagnostics.Revision;
            diagnostics.ObservePacket(epoch, true, true, 0, 0, null);
            diagnostics.Disconnect(epoch, new ApiException(0, "ignored", "network_timeout"));
            diagnostics.ObservePacket(epoch, true, false, 1, 0, 24d);
            diagnostics.Probe(epoch, 46d);
            RefreshDiagnosticView();
        }
        /// <summary>
        /// Checks that the diagnostics page renders the seeded figures. It also checks that leaving
        /// the page keeps the death-history choice and the selected screen, that logout clears the
        /// records, and that a probe finishing after logout restores nothing.
        /// </summary>
        internal static void VerifyDiagnosticUiRegression() {
            using (var form = FeaturePreview(4, false)) {
                IntPtr force = form.Handle;
                form.PrepareDiagnosticRender();
                if (form.selectedFeature != 4 || form.diagnosticExport.Parent != form.diagnosticsPage || !form.diagnosticRequest.Text.Contains("46") || !form.diagnosticWait.Text.Contains("24")) throw new Exception("诊断页面或指标未呈现");
                Screen display = form.SelectedScreen();
                form.ShowHistory(true);
                form.SelectFeature(0);
                if (!form.showingDeaths || form.SelectedScreen().DeviceName != display.DeviceName) throw new Exception("诊断页改变了战斗设置");
                form.ClearPrivateViews();
                DiagnosticSnapshot cleared = form.diagnostics.Snapshot(false);
                if (cleared.LastCombatUtc != null || cleared.Disconnects.Length != 0 || cleared.RequestMilliseconds != null) throw new Exception("退出未清理诊断记录");
            }
            using (var entered = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false)) {
                int reads = 0;
                // Fake transport: the first account read returns at once and every later read
                // blocks until release. A probe started after login can therefore be held in
                // flight.
                var client = new PortalClient((path, body, token) => {
                    if (path == "/api/session") return "{\"csrf_token\":\"fixture\"}";
                    if (path == "/api/companion/auth/login") return Json.Serializer.Serialize(SelfTests.AssistantSession("assistant", "76561198000000001"));
                    if (path == "/api/companion/account") {
                        if (Interlocked.Increment(ref reads) > 1) { entered.Set(); release.WaitOne(3000); }
                        return SelfTests.AccountJson("assistant", "76561198000000001", null, null, true, false, false, null);
                    }
                    // Any path this fixture does not handle ends in a cancellation exception.
                    throw new OperationCanceledException();
                });
                client.Login("offline-fixture", "offline-password", CancellationToken.None);
                using (var form = new MainForm(true, client)) {
                    IntPtr force = form.Handle;
                    Task request = form.MeasureDiagnosticAsync();
                    DateTime deadline = DateTime.UtcNow.AddSeconds(3);
                    while (!entered.WaitOne(0) && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(5); }
                    if (!entered.WaitOne(0)) throw new Exception("诊断请求未启动");
                    Task logout = form.LogoutAsync();
                    release.Set();
                    FinishOffline(request); FinishOffline(logout);
                    DiagnosticSnapshot cleared = form.diagnostics.Snapshot(false);
                    // After logout the late probe must leave no timing, no failure and no busy
                    // flag behind.
                    if (form.portal.Authenticated || form.displayedWorkspace != false || cleared.RequestMilliseconds != null || cleared.ProbeFailure != null || form.diagnosticBusy) throw new Exception("退出后迟到的诊断请求恢复了旧状态");
                }
            }
        }
        /// <summary>
        /// Places a 142-pixel update button at x 416 and the given top on the parent.
        /// </summary>
        private void BuildUpdateControls(Control parent, int top) {
            Button button = new Button();
            ButtonAt(button, "版本更新", 416, top, 142, 30, false);
            parent.Controls.Add(button);
            button.Click += (sender, eventArgs) => OpenUpdateWindow();
        }
        private void BuildLoginUpdateControls(Control parent) {
            Button button = new Button();
            // Centres the button horizontally; for example, a parent 400 pixels wide gives x 129.
            ButtonAt(button, "版本更新", (parent.Width - 142) / 2, 429, 142, 30, false);
            parent.Controls.Add(button);
            button.Click += (sender, eventArgs) => OpenUpdateWindow();
        }
        /// <summary>
        /// Shows the update window modally. If it reports that installation started, the main form
        /// closes after the dialog returns.
        /// </summary>
        private void OpenUpdateWindow() {
            using (UpdateWindow window = new UpdateWindow()) {
                window.ShowDialog(this);
                if (window.InstallationStarted) Close();
            }
        }
    }
}
