/*
 * Builds the form's two session views, a compact login panel and a larger workspace panel, inside
 * one scrolling page, along with the footer and the post-match report page. UpdateSessionView
 * matches the portal's authentication state against workspaceOpened, shows one panel and hides the
 * other, and refits and recenters the window only when the displayed view changes.
 * ClearPrivateViews and ReconcileSessionLoss wipe account-bound data when a session ends. Match
 * data goes from ApplyMatchList into the list box and then into ShowMatchDetail. Epoch counters
 * and MatchSessionCurrent let stale asynchronous results be recognised.
 * VerifyLoginLayoutRegression drives these paths offline with scripted portals and throws on the
 * first broken expectation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarnoRa
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Must run before UpdateSessionView, which does nothing while sessionPage is still null.
        /// Both panels share the page origin, so visibility alone decides which one the user sees.
        /// </summary>
        private void BuildSessionViews()
        {
            sessionPage = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
            Controls.Add(sessionPage);
            // These sizes are the natural content sizes. UpdateSessionView clamps them to the
            // screen's working area, and AutoScroll on sessionPage covers the rest.
            loginView = new Panel { Size = new Size(440, 478), BackColor = Theme.Background, AccessibleName = "登录田园助手" };
            workspaceView = new Panel { Size = new Size(634, 792), BackColor = Theme.Background, AccessibleName = "助手功能", Visible = false };
            sessionPage.Controls.Add(loginView);
            sessionPage.Controls.Add(workspaceView);

            HeroPanel logo = new HeroPanel { Left = 24, Top = 4, Width = 392, Height = 77 };
            loginView.Controls.Add(logo);
            logo.Controls.Add(new PictureBox { Image = Theme.Logo, SizeMode = PictureBoxSizeMode.Zoom, Left = 0, Top = 10, Width = 60, Height = 60 });
            logo.Controls.Add(HeadingAt("田园助手", 72, 9, 285, 42, 28F, Theme.Red));
            logo.Controls.Add(LabelAt("制作：MiteRio  ·  1.7.0", 74, 53, 300, 19, 8.5F, Theme.Muted, false));
            Panel card = CardAt(24, 94, 392, 275); loginView.Controls.Add(card);
            card.Controls.Add(LabelAt("网站账号", 22, 20, 348, 23, 10F, Theme.Ink, false));
            // Tab order runs account, password, login button, then the register link (0 to 3).
            InputAt(username, 22, 50, 348); username.MaxLength = 32; username.AccessibleName = "网站账号"; username.TabIndex = 0; card.Controls.Add(username);
            card.Controls.Add(LabelAt("密码", 22, 101, 348, 23, 10F, Theme.Ink, false));
            InputAt(password, 22, 131, 348); password.UseSystemPasswordChar = true; password.MaxLength = 128; password.AccessibleName = "网站密码"; password.TabIndex = 1; card.Controls.Add(password);
            ButtonAt(login, "登录", 22, 190, 348, 38, true); login.TabIndex = 2; card.Controls.Add(login);
            LinkLabel register = new LinkLabel { Text = "注册 / 绑定游戏账号", Left = 22, Top = 243, Width = 348, Height = 22, LinkColor = Theme.Muted, ActiveLinkColor = Theme.Red, VisitedLinkColor = Theme.Muted, Font = Theme.Font(9F, FontStyle.Regular), TabIndex = 3 };
            // The link is inert in offline test mode or while closing. If the shell launch throws,
            // the failure is reported through State rather than propagating out of the event
            // handler.
            register.LinkClicked += delegate { if (offlineTests || closing) return; try { Process.Start(new ProcessStartInfo("https://community.example/#my-record") { UseShellExecute = true }); } catch { State("暂时无法打开网站，请访问 https://community.example", true); } };
            card.Controls.Add(register);
            loginStatus.SetBounds(26, 385, 388, 41); loginStatus.Font = Theme.Font(9F); loginStatus.ForeColor = Theme.Muted; loginStatus.Text = ""; loginView.Controls.Add(loginStatus);
            BuildLoginUpdateControls(loginView);

            HeroPanel workspaceHero = new HeroPanel { Left = 26, Top = 0, Width = 582, Height = 65 };
            workspaceView.Controls.Add(workspaceHero);
            workspaceHero.Controls.Add(new PictureBox { Image = Theme.Logo, SizeMode = PictureBoxSizeMode.Zoom, Left = 0, Top = 7, Width = 52, Height = 52 });
            workspaceHero.Controls.Add(HeadingAt("田园助手", 65, 5, 310, 37, 26F, Theme.Red));
            workspaceHero.Controls.Add(LabelAt("制作：MiteRio  ·  1.7.0", 67, 44, 310, 18, 8.5F, Theme.Muted, false));
            Panel accountBar = CardAt(26, 75, 582, 43); workspaceView.Controls.Add(accountBar);
            accountSummary.SetBounds(14, 10, 448, 24); accountSummary.Font = Theme.Font(10F); accountSummary.ForeColor = Theme.Ink; accountSummary.AutoEllipsis = true; accountBar.Controls.Add(accountSummary);
            ButtonAt(logout, "退出登录", 472, 7, 96, 30, false); logout.Font = Theme.Font(9F); accountBar.Controls.Add(logout);
            // Seeding from the portal means a form created with an already authenticated portal
            // starts in the workspace.
            workspaceOpened = portal.Authenticated;
        }
        private void BuildWorkspaceFooter()
        {
            // The divider and footer controls sit between y 699 and 779, inside the 792-pixel
            // workspace panel.
            workspaceView.Controls.Add(new Panel { Left = 26, Top = 699, Width = 582, Height = 1, BackColor = Theme.Line });
            ButtonAt(listen, "开始监听", 26, 712, 165, 38, true); workspaceView.Controls.Add(listen);
            status.SetBounds(209, 709, 399, 40); status.Font = Theme.Font(9F); status.ForeColor = Theme.Ink; workspaceView.Controls.Add(status);
            hotkeyHint.SetBounds(26, 759, 308, 20); hotkeyHint.ForeColor = Theme.Muted; hotkeyHint.Font = Theme.Font(8.5F); hotkeyHint.Text = "Ctrl + Shift + F8  暂停信息卡"; workspaceView.Controls.Add(hotkeyHint);
            lastEvent.SetBounds(342, 759, 266, 20); lastEvent.ForeColor = Theme.Muted; lastEvent.Font = Theme.Font(8.5F); lastEvent.AutoEllipsis = true; workspaceView.Controls.Add(lastEvent);
        }

        /// <summary>
        /// Used when the identity goes away. Every feature area is reset and the password is
        /// cleared, so nothing from the previous account survives into the login view or a later
        /// login.
        /// </summary>
        private void ClearPrivateViews()
        {
            ClearFeedback(); displayMenu.Close();
            ResetPreferences(); ResetFeatures(); ResetRecords(); ResetDiagnostics(); ResetMatches();
            account.Text = ""; accountSummary.Text = ""; lastEvent.Text = ""; password.Clear();
        }
        /// <summary>
        /// Returns true only when the workspace had been opened and the portal has since lost
        /// authentication. The teardown is handed to StopForIdentity, and callers can use the
        /// result to stop their own work.
        /// </summary>
        private bool ReconcileSessionLoss()
        {
            if (!closing && workspaceOpened && !portal.Authenticated) { StopForIdentity("登录已失效，请重新登录。"); return true; }
            return false;
        }
        private void UpdateSessionView(bool forceSize = false)
        {
            if (sessionPage == null) return;
            // A lost session is detected here, and private views are cleared before the login view
            // is shown, so stale account data never stays on screen.
            if (!portal.Authenticated && workspaceOpened) { workspaceOpened = false; ClearPrivateViews(); State("登录已失效，请重新登录。", true); }
            bool workspace = WorkspaceSession;
            // While closing, both panels end up hidden.
            workspaceView.Visible = workspace; loginView.Visible = !workspace && !closing;
            if (closing) return;
            // Enter submits the login only while the login view is showing.
            AcceptButton = workspace ? null : login;
            // Resizing and recentering happen only when the shown view changes, unless forceSize
            // is passed, so routine refreshes do not move the window.
            if (displayedWorkspace == workspace && !forceSize) return;
            displayedWorkspace = workspace;
            // Both suspensions are undone in the finally block, even if sizing throws.
            SuspendLayout(); sessionPage.SuspendLayout();
            try
            {
                sessionPage.AutoScrollPosition = Point.Empty;
                Panel view = workspace ? workspaceView : loginView; view.Location = Point.Empty; view.BringToFront();
                Rectangle work = Screen.FromControl(this).WorkingArea;
                Size frame = SizeFromClientSize(Size.Empty);
                // Each dimension is capped by the view size and by the working area minus the
                // frame and a margin, never going below 320. Example: area 1366×728 with a 16×39
                // frame gives width min(634, 1318) = 634 and height min(792, 641) = 641, so the
                // workspace scrolls vertically.
                Size fitted = new Size(Math.Min(view.Width, Math.Max(320, work.Width - frame.Width - 32)), Math.Min(view.Height, Math.Max(320, work.Height - frame.Height - 48)));
                MaximizeBox = workspace;
                // Restoring the normal state first makes the client size set below apply to the
                // visible window rather than a maximized one.
                if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                // The minimum client size is 500 wide for the workspace or 360 for login, by 340
                // high, and never larger than the fitted size.
                MinimumSize = SizeFromClientSize(new Size(Math.Min(fitted.Width, workspace ? 500 : 360), Math.Min(fitted.Height, 340)));
                // The centre is captured before resizing so the window grows or shrinks around the
                // same point. The new location is then clamped so the whole frame stays inside the
                // working area.
                Point center = new Point(Left + Width / 2, Top + Height / 2);
                ClientSize = fitted;
                // Before the first show, the location is left to the form's startup positioning.
                if (wasShown) Location = new Point(Math.Max(work.Left, Math.Min(work.Right - Width, center.X - Width / 2)), Math.Max(work.Top, Math.Min(work.Bottom - Height, center.Y - Height / 2)));
                if (!workspace)
                {
                    displayMenu.Close();
                    // While busy, nothing is focused. Otherwise focus goes to the empty account
                    // box, or to the password once an account name is present.
                    if (busy) ActiveControl = null; else if (string.IsNullOrEmpty(username.Text)) username.Select(); else password.Select();
                }
            }
            finally { sessionPage.ResumeLayout(true); ResumeLayout(true); }
        }

        /// <summary>
        /// Offline self-check. Each block builds a fresh form, drives one scenario and disposes the
        /// form. Reading Handle forces creation of the window handle, so layout and queued UI
        /// callbacks behave as they do on a real window.
        /// </summary>
        internal static void VerifyLoginLayoutRegression()
        {
            using (MainForm form = new MainForm(true, null))
            {
                IntPtr attachedHandle = form.Handle;
                if (form.displayedWorkspace != false || form.workspaceOpened || form.ClientSize.Width > 480 || form.login.Parent == form.workspaceView) throw new Exception("启动没有显示独立小登录窗");
                foreach (Button tab in form.featureTabs) if (tab.Visible) throw new Exception("未登录显示了功能菜单");
                if (form.preview.Visible || form.listen.Visible) throw new Exception("未登录显示了私有功能或预览");
                // Submitting empty credentials must keep the small login view, show a message and
                // leave the login button usable.
                form.username.Text = ""; form.password.Text = ""; FinishOffline(form.LoginAsync());
                if (form.displayedWorkspace != false || form.loginStatus.Text.Length == 0 || !form.login.Enabled) throw new Exception("空登录没有留在登录窗显示错误");
            }
            using (MainForm form = FeaturePreview(3, false))
            {
                IntPtr attachedHandle = form.Handle;
                form.UpdateControls();
                if (form.displayedWorkspace != true || form.account.Parent != form.profilePage || form.accountSummary.Parent == form.loginView || form.mutePersonal.Parent.Parent != form.combatPage) throw new Exception("工作区仍包含旧账户侧栏");
                // A 50-character name and a distant expiry stress the account summary.
                // AutoEllipsis must keep it clear of the logout button and inside the bar.
                form.portal.AccountInfo.DisplayName = new string('名', 50); form.portal.AccountInfo.ExpiresAt = new DateTimeOffset(2030, 12, 31, 23, 59, 0, TimeSpan.Zero); form.ShowAccount();
                if (form.accountSummary.Right > form.logout.Left || form.accountSummary.Bottom > form.accountSummary.Parent.Height) throw new Exception("长账户信息遮挡退出入口");
                form.overlayEnabled.Checked = false;
                FeedbackBatch sample = FeedbackBatch.Sample(0);
                sample.Demo = false;
                form.Present(sample); form.hornText.Text = "旧账户草稿"; form.profileSignature.Text = "旧签名";
                // A callback queued for the current generation must never run after
                // StopForIdentity, because it would reopen the workspace with the old account's
                // data.
                int userGeneration = form.generation;
                bool lateRan = false;
                form.OnUi(userGeneration, delegate
                {
                    lateRan = true;
                    form.workspaceOpened = true; form.UpdateControls();
                });
                form.StopForIdentity("登录已失效");
                // Pumps the message queue so any callback still queued would run before the
                // checks.
                Application.DoEvents();
                if (lateRan || form.displayedWorkspace != false || form.portal.Authenticated || form.history.Items.Count != 0 || form.hornText.Text.Length != 0 || form.account.Text.Length != 0 || form.profileSignature.Text.Length != 0) throw new Exception("失效或迟到回调重新显示了私有数据");
                if (form.loginStatus.Text != "登录已失效" || !form.login.Enabled) throw new Exception("失效后登录窗不可用");
            }

            using (MainForm regression = FeaturePreview(0, false))
            {
                IntPtr attachedHandle = regression.Handle;
                regression.overlayEnabled.Checked = false;
                FeedbackBatch sample = FeedbackBatch.Sample(3);
                sample.Demo = false;
                regression.Present(sample);
                regression.hornText.Text = "旧数据";
                // Clearing the portal and bumping generation simulates an identity change without
                // calling StopForIdentity, so UpdateControls alone must detect it and wipe the old
                // data.
                regression.portal.Clear();
                regression.generation++;
                regression.UpdateControls();
                if (regression.displayedWorkspace != false || regression.history.Items.Count != 0 || regression.deathHistory.Items.Count != 0 || regression.dogtag != null || regression.hornText.Text.Length != 0) throw new Exception("未认证身份切换未清除旧数据");
                // After logging in again, the previous account's death history and dogtag must not
                // come back.
                regression.portal.Login("offline-preview", "offline-password", CancellationToken.None); regression.workspaceOpened = true; regression.ShowAccount(); regression.UpdateControls();
                if (regression.displayedWorkspace != true || regression.deathHistory.Items.Count != 0 || regression.dogtag != null) throw new Exception("再次登录恢复了旧账户数据");
                // The checks run before the logout task finishes: the old session must already be
                // detached, and only re-enabling login waits for completion.
                Task logout = regression.LogoutAsync();
                if (regression.portal.Authenticated || regression.displayedWorkspace != false || regression.workspaceOpened || regression.history.Items.Count != 0) throw new Exception("退出未立即分离旧会话");
                FinishOffline(logout);
                if (!regression.login.Enabled) throw new Exception("退出完成后无法重新登录");
            }
            // The session endpoint answers with a token, and every other call fails with 401,
            // producing a rejected login.
            PortalClient failingPortal = new PortalClient(delegate(string path, string body, CancellationToken token)
            {
                if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                throw new ApiException(401, "账号或密码错误。", null);
            });
            using (MainForm regression = new MainForm(true, failingPortal))
            {
                IntPtr attachedHandle = regression.Handle;
                regression.username.Text = "offline-user"; regression.password.Text = "offline-password";
                FinishOffline(regression.LoginAsync());
                // A rejected login must also clear the typed password.
                if (regression.displayedWorkspace != false || regression.portal.Authenticated || regression.password.Text.Length != 0 || regression.loginStatus.Text != "账号或密码错误。" || !regression.login.Enabled) throw new Exception("登录失败没有安全返回小登录窗");
            }
            using (ManualResetEvent entered = new ManualResetEvent(false))
            using (ManualResetEvent release = new ManualResetEvent(false))
            {
                // The login call signals entered, then blocks for up to 3 seconds on release. This
                // lets the test close the form while a login is still in flight.
                Func<string, string, CancellationToken, string> delayedIdentity = delegate(string path, string body, CancellationToken token)
                {
                    if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                    if (path == "/api/companion/auth/login") { entered.Set(); release.WaitOne(3000); return Json.Serializer.Serialize(SelfTests.AssistantSession("assistant", "76561190000000001")); }
                    if (path == "/api/companion/account") return SelfTests.AccountJson("assistant", "76561190000000001", null, null, true, false, false, null);
                    throw new OperationCanceledException();
                };
                PortalClient delayedPortal = new PortalClient(delayedIdentity);
                using (MainForm regression = new MainForm(true, delayedPortal))
                {
                    IntPtr attachedHandle = regression.Handle;
                    regression.username.Text = "offline-user"; regression.password.Text = "offline-password";
                    Task delayed = regression.LoginAsync();
                    DateTime deadline = DateTime.UtcNow.AddSeconds(3);
                    // Messages are pumped while waiting, so the async login can reach the portal
                    // on a 3-second deadline.
                    while (!entered.WaitOne(0) && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(5); }
                    if (!entered.WaitOne(0)) throw new Exception("离线延迟登录没有启动");
                    // Shutdown comes before release, so the login result arrives only after
                    // closing and must not reopen the workspace.
                    regression.Shutdown(); release.Set(); FinishOffline(delayed);
                    if (regression.portal.Authenticated || regression.workspaceOpened || regression.workspaceView.Visible) throw new Exception("关闭后迟到的登录重新打开功能区");
                }
            }
        }


        /// <summary>
        /// Builds the match card with a list of matches and a scrolling detail viewport. The canvas
        /// inside the viewport is resized to its content by ShowMatchDetail and ClearMatchDetail.
        /// </summary>
        private void BuildMatchesPage(Panel canvas)
        {
            matchesPage = CardAt(26, 172, 582, 510); canvas.Controls.Add(matchesPage);
            matchesPage.Controls.Add(HeadingAt("赛后战报", 22, 12, 330, 38, 24F, Theme.Ink));
            ButtonAt(matchesRefresh, "刷新", 462, 17, 96, 31, false); matchesPage.Controls.Add(matchesRefresh);
            FeatureLabel(matchesState, matchesPage, 22, 57, 536, 27); matchesState.Font = Theme.Font(9F); matchesState.AutoEllipsis = true;
            matchList.SetBounds(22, 88, 536, 104); matchList.Font = Theme.Font(9.5F); matchList.BackColor = Theme.Card; matchList.ForeColor = Theme.Ink; matchList.BorderStyle = BorderStyle.FixedSingle; matchList.IntegralHeight = false; matchList.HorizontalScrollbar = true; matchList.AccessibleName = "最近二十局赛后战报"; matchesPage.Controls.Add(matchList);
            matchDetailViewport = new Panel { Left = 22, Top = 205, Width = 536, Height = 284, AutoScroll = true, BackColor = Theme.Card, AccessibleName = "本局个人战报" };
            matchesPage.Controls.Add(matchDetailViewport);
            matchDetailCanvas = new Panel { Left = 0, Top = 0, Width = 512, Height = 363, BackColor = Theme.Card };
            matchDetailViewport.Controls.Add(matchDetailCanvas);
            MatchLabel(matchTitle, 0, 0, 512, 28, 15F);
            MatchLabel(matchTime, 0, 36, 512, 22, 9F); matchTime.ForeColor = Theme.Muted;
            MatchLabel(matchOutcome, 0, 65, 512, 25, 10F);
            // Three score columns, 166 wide at a 172-pixel stride, start at x 0, 172 and 344. The
            // last one ends at 510, inside the 512-pixel canvas.
            for (int column = 0; column < 3; column++) { MatchLabel(matchScores[column], column * 172, 99, 166, 49, 10F); matchScores[column].BackColor = Theme.Background; matchScores[column].Padding = new Padding(9, 5, 3, 2); }
            MatchLabel(matchMetrics, 0, 160, 512, 51, 10F); MatchLabel(matchPoints, 0, 219, 512, 25, 11F); MatchLabel(matchCoverage, 0, 251, 512, 28, 9F); matchCoverage.ForeColor = Theme.Muted; MatchLabel(matchWeapons, 0, 289, 512, 74, 9.5F);
            matchesRefresh.Click += async delegate { await RefreshMatchesAsync(true); };
            matchList.SelectedIndexChanged += async delegate { await LoadMatchDetailAsync(); };
            // The timer ticks every 10 seconds, but refreshes only while in a workspace session
            // with the match tab (feature 5) selected.
            matchClock.Interval = 10000; matchClock.Tick += async delegate { if (WorkspaceSession && selectedFeature == 5) await RefreshMatchesAsync(false); }; matchClock.Start();
            ResetMatches();
        }
        private void MatchLabel(Label label, int x, int y, int width, int height, float size)
        {
            label.SetBounds(x, y, width, height);
            label.Font = Theme.Font(size); label.ForeColor = Theme.Ink; label.AutoEllipsis = true; matchDetailCanvas.Controls.Add(label);
        }
        /// <summary>
        /// An asynchronous result may be applied only if the form is still open and in a workspace
        /// session, matchEpoch is unchanged, and the Steam identity matches the one captured at the
        /// request.
        /// </summary>
        private bool MatchSessionCurrent(int epoch, string steam) { return !closing && !IsDisposed && WorkspaceSession && matchEpoch == epoch && portal.SteamId == steam; }
        private void ClearMatchDetail()
        {
            matchTitle.Text = "选择一局查看详情"; matchTime.Text = matchOutcome.Text = matchMetrics.Text = matchPoints.Text = matchWeapons.Text = matchCoverage.Text = "";
            foreach (Label score in matchScores) score.Text = "";
            matchDetailViewport.AutoScrollPosition = Point.Empty;
            // The canvas is at least as tall as the viewport, so the empty state shows no
            // scrollbar.
            matchDetailCanvas.Height = Math.Max(matchDetailViewport.Height, matchWeapons.Top + matchWeapons.Height);
        }
        private void ShowMatchDetail(PersonalMatch value, bool resetScroll = true)
        {
            if (resetScroll) matchDetailViewport.AutoScrollPosition = Point.Empty;
            matchTitle.Text = value.Map; matchTime.Text = PersonalMatch.Time(value.StartedAt) + " — " + PersonalMatch.Time(value.EndedAt) + "  ·  北京时间 / 采集区间";
            // The winner text is a pending label for the conflict and unknown statuses. Otherwise
            // it is Winner, falling back to a draw label for draw and a pending label in every
            // other case.
            matchOutcome.Text = value.OutcomeText + "  ·  我的阵营：" + (value.Faction ?? "未记录") + "  ·  获胜：" + (value.Status == "conflict" ? "待核对" : value.Status == "unknown" ? "待确认" : value.Winner ?? (value.Status == "draw" ? "平局" : "待确认"));
            // The outcome is highlighted only for a win whose status is completed.
            matchOutcome.ForeColor = value.Outcome == "win" && value.Status == "completed" ? Theme.Red : Theme.Ink;
            for (int index = 0; index < 3; index++)
            {
                string faction = MatchReports.Factions[index];
                // Columns follow the order of MatchReports.Factions. A missing score list, or a
                // faction with no entry, shows a dash.
                MatchScore item = value.Scores == null ? null : value.Scores.FirstOrDefault(delegate(MatchScore score) { return score.Faction == faction; });
                // The invariant "0.##" format drops trailing zeros: 30 shows as "30", 12.5 as
                // "12.5" and 12.345 as "12.35".
                matchScores[index].Text = faction + "\n" + (item == null ? "—" : item.Score.ToString("0.##", CultureInfo.InvariantCulture));
            }
            matchMetrics.Text = "击杀  " + PersonalMatch.Count(value.Kills) + "       死亡  " + PersonalMatch.Count(value.Deaths) + "       爆头  " + PersonalMatch.Count(value.Headshots) + "\n最长连杀  " + PersonalMatch.Count(value.LongestStreak) + "       最远击杀  " + PersonalMatch.Distance(value.MaxDistance);
            // Positive deltas get an explicit "+", negatives keep their own minus, and zero shows
            // as "0". A missing delta shows a dash.
            matchPoints.Text = "社区积分  " + (value.PointsDelta.HasValue ? (value.PointsDelta.Value > 0 ? "+" : "") + value.PointsDelta.Value.ToString(CultureInfo.InvariantCulture) : "—");
            matchCoverage.Text = value.CoverageText;
            string[] weaponLines = value.Weapons.Select(delegate(MatchWeapon weapon) { return weapon.Name + "   " + PersonalMatch.Count(weapon.Kills) + " 杀 · " + PersonalMatch.Count(weapon.Headshots) + " 爆头 · " + PersonalMatch.Distance(weapon.MaxDistance); }).ToArray();
            // With no weapon rows, the message depends on whether coverage is complete.
            matchWeapons.Text = "武器表现\n" + (weaponLines.Length == 0 ? value.Coverage == "complete" ? "没有武器击杀记录" : "尚无已记录的武器表现" : string.Join("\n", weaponLines));
            // One row height is measured from sample text in the weapons font, plus 5 pixels of
            // spacing.
            int rowHeight = TextRenderer.MeasureText("武器 Ag", matchWeapons.Font).Height + 5;
            // Height covers a heading plus rows, with a floor of three rows. Example: a 22-pixel
            // row with 5 weapons gives max(66, 132) = 132, and the canvas becomes 289 + 132 + 11 =
            // 432 tall.
            int weaponHeight = Math.Max(rowHeight * 3, rowHeight * (1 + (weaponLines.Length == 0 ? 1 : weaponLines.Length)));
            matchWeapons.Height = weaponHeight; matchDetailCanvas.Height = matchWeapons.Top + weaponHeight + rowHeight / 2;
        }
        private void ApplyMatchList(MatchReportList value)
        {
            // Bumping the detail epoch and cancelling any detail load in progress keeps a detail
            // for the previous list from being applied.
            matchDetailEpoch++;
            if (matchDetailCancellation != null) matchDetailCancellation.Cancel();
            PersonalMatch selected = matchList.SelectedItem as PersonalMatch;
            string previous = selected == null ? null : selected.Id;
            string latest = value.Matches.Length == 0 ? null : value.Matches[0].Id;
            // The first list only sets the baseline. After that, a changed newest id marks the tab
            // as unseen unless the match tab is already selected.
            if (matchHasBaseline && latest != null && latest != latestMatchId && selectedFeature != 5) matchUnseen = true;
            latestMatchId = latest; matchHasBaseline = true;
            // The flag is raised only while the list is repopulated, and the finally block always
            // lowers it, even if adding items throws.
            applyingMatchList = true; matchList.BeginUpdate();
            try
            {
                matchList.Items.Clear(); foreach (PersonalMatch match in value.Matches) matchList.Items.Add(match);
                // The previous selection is kept by Id where it still exists. Otherwise the first
                // row is selected, or none (-1) if the list is empty. Example: a selected id now
                // at index 2 stays selected there.
                int row = Array.FindIndex(value.Matches, delegate(PersonalMatch match) { return match.Id == previous; });
                matchList.SelectedIndex = row >= 0 ? row : value.Matches.Length > 0 ? 0 : -1;
            }
            finally { matchList.EndUpdate(); applyingMatchList = false; }
            // A trailing dot on the tab title marks new matches not yet viewed.
            featureTabs[5].Text = matchUnseen ? "赛后战报 ·" : "赛后战报";
            matchesState.Text = value.Matches.Length == 0
                 ? (value.SourceStatus == "unavailable" ? "战报来源暂不可用，请稍后刷新。" : "暂无个人赛后战报；完成对局后自动更新。")
                 : "最近 " + value.Matches.Length + " 局" + (value.HasMore ? " / 共 " + value.Total + " 局" : "") + "  ·  每分钟自动更新" + (value.SourceStatus == "unavailable" ? "  ·  同步暂不可用" : "");
            PersonalMatch selectedMatch = matchList.SelectedItem as PersonalMatch;
            if (selectedMatch == null) { ClearMatchDetail(); return; }
            // The scroll position is kept so a periodic refresh does not jump the detail view back
            // to the top.
            ShowMatchDetail(selectedMatch, false);
        }
    }
}
