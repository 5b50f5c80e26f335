/*
 * Builds the dogtag feature tabs: horn messages, kill broadcasts and the personal card. It loads
 * their data from PortalClient on a worker thread and recomputes which controls are enabled after
 * every state change. Each portal call is bracketed by BeginFeature and EndFeature, which share
 * featureEpoch, featureBusy and featureCancellation; a result is applied only if
 * FeatureSessionCurrent still matches the captured epoch and account id, so a sign-out or reset
 * during a call discards its outcome. ResetFeatures wipes all private data. The static preview and
 * regression helpers drive the same paths through an in-memory PortalClient transport.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarnoRa {
    internal sealed partial class MainForm : Form {
        private const int PauseHotkey = 0x5441;
        private Panel combatPage;
        private Panel hornPage;
        private Panel broadcastPage;
        private Panel profilePage;
        /// <summary>
        /// Token source for the one running feature call. BeginFeature creates it, EndFeature
        /// disposes it, and ResetFeatures cancels and disposes it.
        /// </summary>
        private CancellationTokenSource featureCancellation;
        /// <summary>
        /// Incremented by BeginFeature and ResetFeatures. A call captures the value and compares it
        /// later to tell whether it is still the latest call.
        /// </summary>
        private int featureEpoch;
        private int selectedFeature;
        /// <summary>
        /// True from BeginFeature until the matching EndFeature, which keeps a second dogtag call
        /// from starting and keeps edit controls disabled.
        /// </summary>
        private bool featureBusy;
        /// <summary>
        /// Set while PopulateDogtag fills the editors, so the custom-template TextChanged handler
        /// does not recompute access for each intermediate value.
        /// </summary>
        private bool applyingFeatures;
        /// <summary>
        /// Last dogtag payload. It is null before the first load and after ResetFeatures, and most
        /// edit controls need it to be non-null.
        /// </summary>
        private DogtagData dogtag;
        /// <summary>
        /// Id of a horn request whose outcome is not known yet. While it is set, sending and
        /// editing stay disabled so that the same message is never sent twice.
        /// </summary>
        private string hornPendingId;
        private string hornPendingText;
        private Panel sessionPage;
        private Panel loginView;
        private Panel workspaceView;
        private bool workspaceOpened;
        private bool signingOut;
        private bool? displayedWorkspace;
        private Panel matchesPage;
        private Panel matchDetailViewport;
        private Panel matchDetailCanvas;
        private CancellationTokenSource matchListCancellation;
        private CancellationTokenSource matchDetailCancellation;
        private bool matchListBusy;
        private bool applyingMatchList;
        private bool matchHasBaseline;
        private bool matchUnseen;
        private int matchEpoch;
        private int matchDetailEpoch;
        private string latestMatchId;
        private Panel diagnosticsPage;
        private CancellationTokenSource diagnosticCancellation;
        private bool diagnosticBusy;
        private readonly PortalClient portal;
        private CancellationTokenSource sessionCancellation;
        private CancellationTokenSource pollCancellation;
        private Task pollTask;
        private int generation;
        private int profileRevision;
        private bool closing;
        private bool busy;
        private bool shutdownLogoutStarted;
        private readonly bool offlineTests;
        private NotificationPreferences preferences;
        private CancellationTokenSource preferenceCancellation;
        private bool preferenceBusy;
        private bool applyingPreferences;
        private int preferenceEpoch;
        private string selectedDisplay;
        private bool hotkeyRegistered;
        private bool wasShown;
        private bool showingDeaths;
        [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool UnregisterHotKey(IntPtr window, int id);

        /// <summary>
        /// Creates the six tab buttons and the horn, broadcast and card pages, which share one
        /// 582×510 area at (26,172). It then builds the diagnostics and match pages and shows tab
        /// 0.
        /// </summary>
        private void BuildFeaturePages(Panel canvas) {
            string[] tabs = {"战斗信息", "全服喇叭", "击杀播报", "名片", "连接状态", "赛后战报"};
            for (int i = 0; i < featureTabs.Length; i++) {
                // Copies the loop variable so that each click handler captures its own tab index
                // instead of the final loop value.
                int index = i;
                // Tabs are spaced 98 pixels apart. For example, tab 2 starts at 26 + 2 × 98 = 222.
                ButtonAt(featureTabs[i], tabs[i], 26 + i * 98, 130, 92, 31, false);
                featureTabs[i].Font = Theme.Font(9.0f, FontStyle.Regular);
                canvas.Controls.Add(featureTabs[i]);
                featureTabs[i].Click += delegate { SelectFeature(index); };
            }

            combatPage = new Panel { Left = 26, Top = 172, Width = 582, Height = 510, BackColor = Theme.Background };
            canvas.Controls.Add(combatPage);
            hornPage = CardAt(26, 172, 582, 510);
            broadcastPage = CardAt(26, 172, 582, 510);
            profilePage = CardAt(26, 172, 582, 510);
            canvas.Controls.Add(hornPage);
            canvas.Controls.Add(broadcastPage);
            canvas.Controls.Add(profilePage);

            hornPage.Controls.Add(HeadingAt("全服喇叭", 22, 15, 300, 38, 24.0f, Theme.Ink));
            FeatureLabel(hornState, hornPage, 22, 58, 533, 32);
            FeatureLabel(hornBalance, hornPage, 22, 100, 258, 25);
            FeatureLabel(hornCooldown, hornPage, 280, 100, 278, 25);
            hornText.SetBounds(22, 140, 536, 128);
            hornText.Multiline = true;
            hornText.MaxLength = 100;
            hornText.Font = Theme.Font(12.0f, FontStyle.Regular);
            hornText.BackColor = Theme.Background;
            hornText.BorderStyle = BorderStyle.FixedSingle;
            hornText.AccessibleName = "全服喇叭内容";
            hornPage.Controls.Add(hornText);
            ButtonAt(hornSend, "发送喇叭", 22, 287, 159, 38, true);
            ButtonAt(hornCheck, "查询发送结果", 193, 287, 159, 38, false);
            ButtonAt(hornRefresh, "刷新", 462, 17, 96, 31, false);
            hornPage.Controls.Add(hornSend);
            hornPage.Controls.Add(hornCheck);
            hornPage.Controls.Add(hornRefresh);
            FeatureLabel(hornResult, hornPage, 22, 341, 536, 70);
            // Both the check button and the refresh button re-read the dogtag without touching the
            // editors. PopulateDogtag then resolves any pending horn request from the server's
            // recent list.
            hornSend.Click += async delegate { await SendHornAsync(); };
            hornRefresh.Click += async delegate { await LoadDogtagAsync(false); };
            hornCheck.Click += async delegate { await LoadDogtagAsync(false); };

            broadcastPage.Controls.Add(HeadingAt("击杀播报", 22, 15, 300, 38, 24.0f, Theme.Ink));
            FeatureLabel(broadcastState, broadcastPage, 22, 57, 536, 40);
            for (int i = 0; i < 3; i++) {
                broadcastPage.Controls.Add(LabelAt("预设 " + (i + 1).ToString(CultureInfo.InvariantCulture), 22, 105 + i * 43, 128, 25, 10.0f, Theme.Ink));
                FeatureChoice(presetChoices[i], broadcastPage, 154, 101 + i * 43, 404);
            }
            broadcastPage.Controls.Add(LabelAt("传奇自定义", 22, 239, 180, 25, 10.0f, Theme.Ink));
            InputAt(broadcastCustom, 22, 270, 536);
            broadcastCustom.MaxLength = 100;
            broadcastCustom.AccessibleName = "自定义击杀播报";
            broadcastPage.Controls.Add(broadcastCustom);
            // Typing a custom template disables the preset pickers through ApplyFeatureAccess. The
            // guard skips this while PopulateDogtag is writing the text.
            broadcastCustom.TextChanged += delegate { if (!applyingFeatures) ApplyFeatureAccess(); };
            broadcastPage.Controls.Add(LabelAt("字段：{victim} {weapon} {distance} {headshot} {count} {points}", 22, 305, 536, 24, 8.5f, Theme.Muted));
            ButtonAt(broadcastSave, "保存播报", 22, 341, 159, 36, true);
            ButtonAt(broadcastRefresh, "刷新", 462, 17, 96, 31, false);
            broadcastPage.Controls.Add(broadcastSave);
            broadcastPage.Controls.Add(broadcastRefresh);
            FeatureLabel(broadcastResult, broadcastPage, 22, 388, 536, 39);
            // The broadcast page saves with true and the card page with false, so one save path
            // serves both pages.
            broadcastSave.Click += async delegate { await SaveDogtagAsync(true); };
            broadcastRefresh.Click += async delegate { await LoadDogtagAsync(); };

            profilePage.Controls.Add(HeadingAt("个人名片", 22, 15, 300, 38, 24.0f, Theme.Ink));
            account.SetBounds(22, 65, 536, 126);
            account.ForeColor = Theme.Ink;
            account.Font = Theme.Font(10.0f, FontStyle.Regular);
            account.Padding = new Padding(12);
            profilePage.Controls.Add(account);
            FeatureLabel(profileState, profilePage, 22, 204, 536, 40);
            profilePage.Controls.Add(LabelAt("配色", 22, 263, 128, 25, 10.0f, Theme.Ink));
            FeatureChoice(profilePalette, profilePage, 154, 259, 404);
            profilePage.Controls.Add(LabelAt("签名", 22, 312, 128, 25, 10.0f, Theme.Ink));
            InputAt(profileSignature, 22, 343, 536);
            profileSignature.MaxLength = 40;
            profileSignature.AccessibleName = "名片签名";
            profilePage.Controls.Add(profileSignature);
            ButtonAt(profileSave, "保存名片", 22, 404, 159, 38, true);
            ButtonAt(profileRefresh, "刷新", 462, 17, 96, 31, false);
            profilePage.Controls.Add(profileSave);
            profilePage.Controls.Add(profileRefresh);
            FeatureLabel(profileResult, profilePage, 22, 455, 536, 41);
            profileSave.Click += async delegate { await SaveDogtagAsync(false); };
            profileRefresh.Click += async delegate { await LoadDogtagAsync(); };

            // A one-second tick refreshes the cooldown countdown and the enabled states. When
            // ReconcileSessionLoss returns true, the refresh is skipped.
            hornClock.Interval = 1000;
            hornClock.Tick += delegate { if (!closing && !ReconcileSessionLoss()) ApplyFeatureAccess(); };
            hornClock.Start();
            // The diagnostics and match pages are built before SelectFeature(0), so their
            // visibility is set on the first selection.
            BuildDiagnosticsPage(canvas);
            BuildMatchesPage(canvas);
            ApplyFeatureAccess();
            SelectFeature(0);
        }

        private static void FeatureLabel(Label label, Control parent, int x, int y, int width, int height) {
            label.SetBounds(x, y, width, height);
            label.Font = Theme.Font(10.0f, FontStyle.Regular);
            label.ForeColor = Theme.Muted;
            parent.Controls.Add(label);
        }

        private static void FeatureChoice(FeatureSelect choice, Control parent, int x, int y, int width) {
            ButtonAt(choice, "请选择", x, y, width, 32, false);
            choice.Font = Theme.Font(11.0f, FontStyle.Regular);
            choice.BackColor = Theme.Background;
            parent.Controls.Add(choice);
        }

        /// <summary>
        /// Out-of-range indexes are ignored. Pages 4 and 5 are null-checked so this can run before
        /// those pages exist; selecting them also refreshes their content.
        /// </summary>
        private void SelectFeature(int index) {
            if (index < 0 || index >= featureTabs.Length) return;
            selectedFeature = index;
            combatPage.Visible = index == 0;
            hornPage.Visible = index == 1;
            broadcastPage.Visible = index == 2;
            profilePage.Visible = index == 3;
            if (diagnosticsPage != null) {
                diagnosticsPage.Visible = index == 4;
                if (index == 4) RefreshDiagnosticView();
            }
            if (matchesPage != null) {
                matchesPage.Visible = index == 5;
                if (index == 5) ShowMatchesPage();
            }
            // The selected tab is marked in red and all others in ink.
            for (int i = 0; i < featureTabs.Length; i++) featureTabs[i].ForeColor = i == index ? Theme.Red : Theme.Ink;
            ApplyFeatureAccess();
        }

        /// <summary>
        /// Picks the status text for a feature. With no account it asks the user to log in. With
        /// permission it returns the given text. Otherwise it says the feature is not open yet when
        /// the user is OP or already at the required level, and otherwise names the level needed.
        /// For example, level 1 asking for a level-2 feature gets the level-2 name plus the "and
        /// above" suffix.
        /// </summary>
        private static string Availability(AssistantAccount current, bool allowed, int level, string available) {
            if (current == null) return "登录后查看狗牌功能。";
            if (allowed) return available;
            return current.OpOverride || current.EffectiveLevel >= level ? "此功能暂未开放。" : AssistantAccount.LevelName(level) + "狗牌及以上可用。";
        }

        /// <summary>
        /// Rebuilds every enabled flag and status text from current state on each call. Outside a
        /// workspace session the account is treated as null, so actions stay disabled.
        /// </summary>
        private void ApplyFeatureAccess() {
            if (hornPage == null) return;
            AssistantAccount current = WorkspaceSession ? portal.AccountInfo : null;
            bool session = current != null;
            // "ready" means a session, loaded dogtag data, and no feature call or global operation
            // in progress.
            bool ready = session && dogtag != null && !featureBusy && !busy;
            hornState.Text = Availability(current, session && current.CanHorn, 2, session && current.HornUnlimited ? "OP 免次数，限 100 字；每次间隔 5 分钟。" : "全服可见，每条消耗 1 次喇叭，限 100 字。");
            broadcastState.Text = Availability(current, session && (current.CanPresetBroadcast || current.CanCustomBroadcast), 2, "用于游戏内击杀提示；屏蔽机器人提示时不发送。");
            profileState.Text = Availability(current, session && current.CanCustomizeCard, 3, "选择自己账户名片的配色与签名。");
            // OP accounts with unlimited horns still show the stored balance, labelled as exempt
            // from the count.
            hornBalance.Text = dogtag == null ? "剩余 — 次" : current.HornUnlimited ? "OP 免次数 · 已有 " + dogtag.HornBalance.ToString(CultureInfo.InvariantCulture) + " 次" : "剩余 " + dogtag.HornBalance.ToString(CultureInfo.InvariantCulture) + " 次";
            // Seconds left until NextSendAt, clamped to zero. A missing value or a time in the
            // past both mean no wait.
            double wait = dogtag != null && dogtag.NextSendAt.HasValue ? Math.Max(0.0, (dogtag.NextSendAt.Value - DateTimeOffset.UtcNow).TotalSeconds) : 0.0;
            // The remaining wait is rounded up for display, so 12.3 seconds shows as 13 and the
            // text disappears only when no wait remains.
            hornCooldown.Text = wait <= 0.0 ? "" : "冷却 " + Math.Ceiling(wait).ToString(CultureInfo.InvariantCulture) + " 秒";
            // Sending needs horn permission, a positive balance or unlimited horns, no cooldown,
            // and no unresolved earlier request.
            hornSend.Enabled = ready && current.CanHorn && (current.HornUnlimited || dogtag.HornBalance > 0) && wait <= 0.0 && hornPendingId == null;
            hornCheck.Enabled = ready && hornPendingId != null;
            hornRefresh.Enabled = session && !featureBusy && !busy;
            hornText.Enabled = ready && current.CanHorn && hornPendingId == null;
            bool customReady = ready && current.CanCustomBroadcast;
            broadcastCustom.Enabled = customReady;
            int presetLimit = current == null ? 0 : current.PresetLimit;
            // Only the first PresetLimit pickers are enabled; with a limit of 2, pickers 0 and 1
            // are usable. A non-blank custom template disables all of them when custom broadcasts
            // are allowed.
            for (int i = 0; i < presetChoices.Length; i++) presetChoices[i].Enabled = ready && current.CanPresetBroadcast && i < presetLimit && (!customReady || string.IsNullOrWhiteSpace(broadcastCustom.Text));
            broadcastSave.Enabled = ready && (current.CanPresetBroadcast || current.CanCustomBroadcast);
            broadcastRefresh.Enabled = session && !featureBusy && !busy;
            profileSave.Enabled = profilePalette.Enabled = profileSignature.Enabled = ready && current.CanCustomizeCard;
            profileRefresh.Enabled = session && !featureBusy && !busy;
            // Tabs stay usable while a feature call runs, but not during the form's global busy
            // state.
            foreach (Button tab in featureTabs) tab.Enabled = session && !busy;
        }

        /// <summary>
        /// Says whether a finished call may still touch the UI. The form must be open and not
        /// disposed, no newer call or reset may have happened, and the same account must still be
        /// signed in.
        /// </summary>
        private bool FeatureSessionCurrent(int epoch, string steam) {
            return !closing && !IsDisposed && featureEpoch == epoch && WorkspaceSession && portal.SteamId == steam;
        }

        /// <summary>
        /// The out values are assigned before the early return, so callers always get defined
        /// values. The method returns false when a call is already running or there is no session;
        /// otherwise it takes a new epoch and token and disables the controls.
        /// </summary>
        private bool BeginFeature(out int epoch, out string steam, out CancellationToken token) {
            epoch = featureEpoch;
            steam = portal.SteamId;
            token = CancellationToken.None;
            if (featureBusy || !WorkspaceSession) return false;
            epoch = ++featureEpoch;
            featureBusy = true;
            featureCancellation = new CancellationTokenSource();
            token = featureCancellation.Token;
            ApplyFeatureAccess();
            return true;
        }

        /// <summary>
        /// Ignores stale epochs, so a call that ends after ResetFeatures or after a newer call
        /// started cannot clear the newer call's busy flag or dispose its token source.
        /// </summary>
        private void EndFeature(int epoch) {
            if (featureEpoch != epoch) return;
            featureBusy = false;
            if (featureCancellation != null) { featureCancellation.Dispose(); featureCancellation = null; }
            if (!ReconcileSessionLoss()) ApplyFeatureAccess();
        }

        /// <summary>
        /// Identity errors, and API errors that require signing in again, stop the session through
        /// StopForIdentity. Other errors are left to the caller's message.
        /// </summary>
        private bool FeatureAuthError(Exception error) {
            ApiException api = error as ApiException;
            if (error is IdentityException || (api != null && api.RequiresReauthentication)) {
                StopForIdentity(error.Message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Selects the option whose Id equals the given id. If none matches, it falls back to the
        /// first item, which for preset pickers is the empty "not used" entry, or to -1 when the
        /// list is empty.
        /// </summary>
        private static void Choose(FeatureSelect box, string id) {
            for (int i = 0; i < box.Items.Count; i++) {
                FeatureOption option = box.Items[i] as FeatureOption;
                if (option != null && option.Id == id) { box.SelectedIndex = i; return; }
            }
            box.SelectedIndex = box.Items.Count > 0 ? 0 : -1;
        }

        private static string Choice(FeatureSelect box) {
            FeatureOption option = box.SelectedItem as FeatureOption;
            return option == null ? null : option.Id;
        }

        /// <summary>
        /// Stores the payload and, when editors is true, refills the pickers and text boxes. It
        /// always reconciles the pending horn request and the account card, so a horn check can run
        /// without discarding unsaved edits.
        /// </summary>
        private void PopulateDogtag(DogtagData value, bool editors) {
            dogtag = value;
            applyingFeatures = true;
            try {
                if (editors) {
                    for (int i = 0; i < presetChoices.Length; i++) {
                        FeatureSelect box = presetChoices[i];
                        box.Items.Clear();
                        box.Items.Add(new FeatureOption { Id = "", Label = "不使用" });
                        foreach (FeatureOption option in value.Presets) box.Items.Add(option);
                        // If the server stores fewer presets than there are pickers, the extra
                        // pickers get the empty id and so select "not used".
                        Choose(box, i < value.Preferences.KillPresets.Length ? value.Preferences.KillPresets[i] : "");
                    }
                    broadcastCustom.Text = value.Preferences.CustomKillTemplate ?? "";
                    profilePalette.Items.Clear();
                    foreach (FeatureOption option in value.CardThemes) profilePalette.Items.Add(option);
                    Choose(profilePalette, value.Preferences.CardTheme);
                    profileSignature.Text = value.Preferences.CardSignature;
                }
                // With no locally tracked request, the first unresolved request from the server is
                // adopted along with its text. This blocks resending a message whose outcome is
                // unknown, even one sent earlier.
                if (hornPendingId == null) {
                    HornRequest pending = Array.Find(value.Recent, delegate(HornRequest item) { return item.Unresolved; });
                    if (pending != null) {
                        hornPendingId = pending.Id;
                        hornPendingText = pending.Text;
                        hornText.Text = pending.Text;
                    }
                }
                if (hornPendingId != null) {
                    // If the tracked id is not in the recent list, the user is told to check later
                    // and nothing is resent. Once the request resolves, tracking stops, and the
                    // text box is cleared only when the status is "sent".
                    HornRequest match = Array.Find(value.Recent, delegate(HornRequest item) { return item.Id == hornPendingId; });
                    if (match == null) hornResult.Text = "尚未查到该请求，请稍后查询。不会自动重发。";
                    else {
                        hornResult.Text = match.StatusText;
                        if (!match.Unresolved) {
                            hornPendingId = hornPendingText = null;
                            if (match.Status == "sent") hornText.Clear();
                        }
                    }
                }
                ShowAccount();
                ApplyPersonalCard();
            } finally {
                // Reset in finally so that an exception while filling the editors cannot leave
                // TextChanged handling suppressed.
                applyingFeatures = false;
                ApplyFeatureAccess();
            }
        }

        /// <summary>
        /// Runs the blocking portal read on the thread pool. The continuation returns to the UI
        /// thread, where the epoch and account check decides whether the result is still wanted.
        /// </summary>
        private async Task LoadDogtagAsync(bool editors = true) {
            int epoch; string steam; CancellationToken token;
            if (!BeginFeature(out epoch, out steam, out token)) return;
            try {
                DogtagData value = await Task.Run(delegate { return portal.Dogtag(token); });
                if (!FeatureSessionCurrent(epoch, steam)) return;
                PopulateDogtag(value, editors);
            } catch (Exception error) {
                // Errors from stale calls are dropped. Auth errors end the session; any other
                // error puts one message on all three result labels and leaves typed input in
                // place.
                if (!FeatureSessionCurrent(epoch, steam) || FeatureAuthError(error)) return;
                hornResult.Text = broadcastResult.Text = profileResult.Text = "暂时无法读取狗牌。已填写内容不会丢失。";
            } finally { EndFeature(epoch); }
        }

        /// <summary>
        /// Colours and labels the account card. Users without card permission, or with no dogtag
        /// loaded, get the "ink" theme, and any theme name not listed maps to a transparent
        /// background.
        /// </summary>
        private void ApplyPersonalCard() {
            AssistantAccount current = portal.AccountInfo;
            if (current == null || !WorkspaceSession) return;
            string theme = current.CanCustomizeCard && dogtag != null ? dogtag.Preferences.CardTheme : "ink";
            account.BackColor = theme == "silver" ? ColorTranslator.FromHtml("#e8e9e7") : theme == "gold" ? ColorTranslator.FromHtml("#f0e2ba") : theme == "diamond" ? ColorTranslator.FromHtml("#dcebf0") : theme == "legendary" ? ColorTranslator.FromHtml("#eadced") : Color.Transparent;
            // The signature is added on a new line only when card customization is allowed and the
            // signature is non-empty.
            account.Text = AccountText(current) + (current.CanCustomizeCard && dogtag != null && !String.IsNullOrEmpty(dogtag.Preferences.CardSignature) ? "\n" + dogtag.Preferences.CardSignature : "");
        }

        /// <summary>
        /// Bumps the epoch before cancelling, so an in-flight load that wakes up fails
        /// FeatureSessionCurrent and writes nothing into the cleared pages.
        /// </summary>
        private void ResetFeatures() {
            featureEpoch++;
            if (featureCancellation != null) {
                featureCancellation.Cancel();
                featureCancellation.Dispose();
                featureCancellation = null;
            }
            featureBusy = false;
            dogtag = null;
            hornPendingId = hornPendingText = null;
            hornText.Clear();
            broadcastCustom.Clear();
            profileSignature.Clear();
            // Each picker's open menu is closed before its items are removed, so no menu keeps
            // showing options that no longer exist.
            foreach (FeatureSelect choice in presetChoices) {
                choice.CloseMenu();
                choice.Items.Clear();
                choice.SelectedIndex = -1;
            }
            profilePalette.CloseMenu();
            profilePalette.Items.Clear();
            profilePalette.SelectedIndex = -1;
            hornResult.Text = broadcastResult.Text = profileResult.Text = "";
            account.BackColor = Color.Transparent;
            ApplyFeatureAccess();
            // The one-second clock is disposed only while the form is closing; an ordinary
            // sign-out keeps it running for the next session.
            if (closing) hornClock.Dispose();
        }

        /// <summary>
        /// Builds a form backed by a fake transport that answers by request path. The horn call
        /// fails with status 0 to model a send whose outcome is unknown, and the preferences call
        /// fails with 403 "feature_unavailable"; any other path throws.
        /// </summary>
        internal static MainForm FeaturePreview(int page, bool op = false) {
            PortalClient client = new PortalClient(delegate(string path, string body, CancellationToken token) {
                if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                if (path == "/api/companion/auth/login") return Json.Serializer.Serialize(SelfTests.AssistantSession("assistant", "76561198000000001"));
                if (path == "/api/companion/account") return op ? SelfTests.OpAccountJson() : SelfTests.AccountJson("assistant", "76561198000000001", 4, 4, true, true, false);
                if (path == "/api/companion/dogtag") return op ? SelfTests.OpDogtagJson() : SelfTests.DogtagJson(4);
                if (path == "/api/companion/dogtag/horn") throw new ApiException(0, "timeout");
                if (path == "/api/companion/dogtag/preferences") throw new ApiException(403, "此功能暂不可用。", "feature_unavailable");
                throw new InvalidOperationException("Offline fixture only");
            });
            // The client logs in before the form is built, so the form starts with an
            // authenticated portal.
            client.Login("offline-preview", "offline-password", CancellationToken.None);
            MainForm form = new MainForm(true, client);
            // Fills the pages synchronously with preview data instead of going through
            // LoadDogtagAsync.
            form.PopulateDogtag(client.Dogtag(CancellationToken.None), true);
            form.SelectFeature(page);
            form.State("演示数据", false);
            return form;
        }

        /// <summary>
        /// Async continuations run on the UI thread, so this pumps messages for up to four seconds
        /// rather than blocking, which would stall the task. GetResult then rethrows any failure
        /// from the task.
        /// </summary>
        private static void FinishOffline(Task pending) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(4);
            while (!pending.IsCompleted && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(5); }
            if (!pending.IsCompleted) throw new Exception("功能界面操作超时");
            pending.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Checks four scenarios against the offline fixtures: OP permissions, a paid account's
        /// send and save paths, clearing after a reset, and a load cancelled by a reset.
        /// </summary>
        internal static void VerifyFeatureUiRegression() {
            // Reading Handle forces the window handle to exist before the checks run.
            using (MainForm form = FeaturePreview(1, true)) { _ = form.Handle;
                if (!form.hornSend.Enabled || !form.hornBalance.Text.StartsWith("OP 免次数") || !form.broadcastCustom.Enabled || !form.profileSave.Enabled || Array.Exists(form.presetChoices, delegate(FeatureSelect x) { return !x.Enabled; })) throw new Exception("OP 功能权限未独立于付费等级生效");
                // OP access must come from the OP flags; the fixture's level and balance stay at
                // zero.
                if (form.portal.AccountInfo.Level != 0 || form.dogtag.HornBalance != 0) throw new Exception("OP 功能伪造了等级或余额");
            }
            using (MainForm form = FeaturePreview(1, false)) { _ = form.Handle;
                if (!form.hornSend.Enabled || !form.broadcastCustom.Enabled || !form.profileSave.Enabled) throw new Exception("已解锁功能入口不可用");
                if (Choice(form.presetChoices[0]) != "concise" || Choice(form.profilePalette) != "ink") throw new Exception("服务器选项未正确选择");
                form.presetChoices[0].VerifyMenu(); form.profilePalette.VerifyMenu();
                form.hornText.Text = "离线测试消息";
                // The fake horn call times out, so the request must stay pending, block sending,
                // enable checking, and keep the portal signed in.
                FinishOffline(form.SendHornAsync());
                string pending = form.hornPendingId;
                if (!HornRequest.ValidId(pending) || form.hornSend.Enabled || !form.hornCheck.Enabled || !form.portal.Authenticated) throw new Exception("喇叭超时后未保留待确认请求");
                // A second send and a refresh must both leave the same pending id in place, so
                // nothing is resent automatically.
                FinishOffline(form.SendHornAsync()); FinishOffline(form.LoadDogtagAsync(false));
                if (form.hornPendingId != pending || form.hornSend.Enabled) throw new Exception("未确认喇叭被自动重发或重置");
                // A 403 on save must show the server's message without signing the assistant out.
                form.SelectFeature(2); FinishOffline(form.SaveDogtagAsync(true));
                if (!form.portal.Authenticated || form.broadcastResult.Text != "此功能暂不可用。") throw new Exception("功能未解锁错误注销了助手");
                // After a reset and a cleared portal, no text, pending id or dogtag may remain,
                // and sending must be disabled.
                form.profileSignature.Text = "离线签名"; form.ResetFeatures(); form.portal.Clear(); form.ApplyFeatureAccess();
                if (form.hornPendingId != null || form.hornText.Text.Length > 0 || form.profileSignature.Text.Length > 0 || form.dogtag != null || form.hornSend.Enabled) throw new Exception("功能页未清除私有数据");
            }
            // A sign-out reset cancels a dogtag load that is still waiting; the cancelled load
            // must not write its error into the pages the reset cleared.
            PortalClient waiting = new PortalClient(delegate(string path, string body, CancellationToken token) {
                // The dogtag request blocks until its token is cancelled, or for at most four
                // seconds, and then throws if it was cancelled.
                if (path == PortalClient.DogtagPath) { token.WaitHandle.WaitOne(4000); token.ThrowIfCancellationRequested(); }
                return path == "/api/session" ? "{\"csrf_token\":\"offline\"}" : path == PortalClient.LoginPath ? Json.Serializer.Serialize(SelfTests.AssistantSession("assistant", "76561198000000001")) : SelfTests.AccountJson("assistant", "76561198000000001", 4, 4, true, true, false);
            });
            waiting.Login("offline-preview", "offline-password", CancellationToken.None);
            using (MainForm form = new MainForm(true, waiting)) { _ = form.Handle;
                // Sets the flag directly so WorkspaceSession is true without going through the
                // login view.
                form.workspaceOpened = true;
                Task load = form.LoadDogtagAsync(false);
                // The reset runs while the load is still waiting; once the load finishes, both
                // result labels must still be empty.
                form.ResetFeatures(); FinishOffline(load);
                if (form.hornResult.Text.Length > 0 || form.broadcastResult.Text.Length > 0) throw new Exception("退出后旧的狗牌读取写入了提示");
            }
        }

        /// <summary>
        /// True only after the workspace opened, while the form is neither signing out nor closing,
        /// and while the portal reports authentication.
        /// </summary>
        private bool WorkspaceSession { get { return workspaceOpened && !signingOut && !closing && portal.Authenticated; } }
    }
}
