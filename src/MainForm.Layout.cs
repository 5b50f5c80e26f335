/*
 * Builds the combat page of the main window and holds the session and notification-preference
 * logic behind it. The constructor creates the layout with the static helpers `LabelAt`,
 * `HeadingAt`, `CardAt`, `InputAt` and `ButtonAt`, then wires the handlers. `UpdateControls`
 * recomputes which controls are enabled from the `busy`, signed-in, closing and preference flags.
 * Background polling is tied to a `generation` counter: `Start` captures an epoch, `OnUi` runs a
 * callback only if that epoch is still current, and the stop methods increment it. Preference
 * loads and saves do the same with `preferenceEpoch`, a cancellation source and the
 * `applyingPreferences` flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace GarnoRa {
  internal sealed partial class MainForm : Form {
    /// <summary>
    /// Every control is created once as a readonly field, and the constructor and layout methods
    /// only position and style it, so handlers attached in the constructor stay bound to the same
    /// instances.
    /// </summary>
    readonly Button[] featureTabs = { new(), new(), new(), new(), new(), new() };
    readonly Label hornState = new(), hornBalance = new(), hornCooldown = new(), hornResult = new();
    readonly TextBox hornText = new(); readonly Button hornSend = new(), hornRefresh = new(), hornCheck = new();
    readonly Label broadcastState = new(), broadcastResult = new();
    readonly FeatureSelect[] presetChoices = { new(), new(), new() };
    readonly TextBox broadcastCustom = new();
    readonly Button broadcastSave = new(), broadcastRefresh = new();
    readonly Label profileState = new(), profileResult = new(); readonly FeatureSelect profilePalette = new(); readonly TextBox profileSignature = new();
    readonly Button profileSave = new(), profileRefresh = new();
    readonly Timer hornClock = new();
    readonly Label loginStatus = new(), accountSummary = new();
    readonly Button matchesRefresh = new(); readonly ListBox matchList = new();
    readonly Label matchesState = new(), matchTitle = new(), matchTime = new(), matchOutcome = new(), matchMetrics = new(), matchPoints = new(), matchWeapons = new(), matchCoverage = new();
    readonly Label[] matchScores = { new(), new(), new() };
    readonly Timer matchClock = new(); DateTime nextMatchRefreshUtc = DateTime.MinValue;
    readonly ConnectionDiagnostics diagnostics = new(null);
    readonly Label diagnosticState = new(), diagnosticFrame = new(), diagnosticCombat = new(), diagnosticRequest = new(), diagnosticWait = new(), diagnosticReason = new(), diagnosticResult = new();
    readonly ListBox diagnosticHistory = new();
    readonly Button diagnosticMeasure = new(), diagnosticExport = new();
    readonly Timer diagnosticClock = new(); DateTime nextDiagnosticProbeUtc = DateTime.MinValue;
    readonly OpponentOverlay overlay = new();
    readonly ScreenEffects effects = new(); readonly SoundFeedback sound = new(); readonly PaperSlider volume = new();
    readonly TextBox username = new(), password = new();
    readonly Button login = new(), logout = new(), listen = new();
    readonly CheckBox overlayEnabled = new(); readonly Button displayChoice = new(); readonly ContextMenuStrip displayMenu = new();
    readonly CheckBox mutePersonal = new();
    readonly Label preferenceStatus = new();
    readonly Button retryPreferences = new();
    readonly Label hotkeyHint = new();
    readonly RadioButton positionCenter = new(), positionRight = new();
    readonly Label status = new(), account = new(), lastEvent = new();
    readonly OpponentCard preview = new(); readonly OpponentProfiles profiles = new();
    /// <summary>
    /// Ordinal comparison makes the keys case-sensitive and culture-independent; `ResetRecords`
    /// empties this cache together with `profiles`.
    /// </summary>
    readonly Dictionary<string, OpponentStats> knownProfiles = new(StringComparer.Ordinal);
    readonly ListBox history = new();
    readonly ListBox deathHistory = new();
    readonly Button killTab = new();
    readonly Button deathTab = new();
    readonly Button copyId = new();

    /// <summary>
    /// A `testPortal` is accepted only in offline test mode. In any other mode, passing one throws
    /// before anything is built, so a real run always constructs its own `PortalClient`.
    /// </summary>
    public MainForm(bool offlineTests = false, PortalClient testPortal = null) {
      if (testPortal != null && !offlineTests) throw new InvalidOperationException();
      portal = testPortal ?? new PortalClient();
      this.offlineTests = offlineTests;
      overlay.ProfileLookup = ProfileFor;
      Text = "田园助手"; Icon = Theme.WindowIcon; BackColor = Theme.Background; ForeColor = Theme.Ink;
      // The coordinates passed to `SetBounds` and the layout helpers below are in 96-DPI units,
      // and DPI autoscaling enlarges them on higher-DPI displays.
      Font = Theme.Font(9f); AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterScreen;

      BuildSessionViews();
      mutePersonal.CheckedChanged += OnPreferenceChanged;
      retryPreferences.Click += async (sender, e) => await LoadPreferencesAsync();
      BuildFeaturePages(workspaceView);
      var combat = CardAt(0, 0, 582, 176); combatPage.Controls.Add(combat);
      combat.Controls.Add(HeadingAt("战斗信息", 20, 12, 210, 34, 23, Theme.Ink));
      overlayEnabled.Text = "显示信息卡"; overlayEnabled.Checked = true; overlayEnabled.SetBounds(23, 70, 130, 27);
      overlayEnabled.FlatStyle = FlatStyle.Flat; overlayEnabled.ForeColor = Theme.Ink; combat.Controls.Add(overlayEnabled);
      positionCenter.Text = "上中"; positionCenter.SetBounds(165, 70, 75, 27); positionCenter.FlatStyle = FlatStyle.Flat;
      positionRight.Text = "右上"; positionRight.SetBounds(249, 70, 75, 27); positionRight.Checked = true; positionRight.FlatStyle = FlatStyle.Flat;
      combat.Controls.Add(positionCenter); combat.Controls.Add(positionRight);
      overlayEnabled.TabIndex = 0; positionCenter.TabIndex = 1; positionRight.TabIndex = 2;
      ButtonAt(displayChoice, "", 345, 67, 214, 31, false); displayChoice.Font = Theme.Font(9f); displayChoice.AccessibleName = "信息卡显示器"; displayChoice.TabIndex = 3; combat.Controls.Add(displayChoice);
      SelectedScreen(); displayChoice.Click += (sender, e) => ChooseDisplay();
      var killPreview = new Button(); ButtonAt(killPreview, "击杀预览", 346, 15, 103, 31, false); killPreview.Font = Theme.Font(9f); killPreview.Click += (sender, e) => Demo(1); combat.Controls.Add(killPreview);
      var deathPreview = new Button(); ButtonAt(deathPreview, "死亡预览", 457, 15, 103, 31, false); deathPreview.Font = Theme.Font(9f); deathPreview.Click += (sender, e) => Demo(3); combat.Controls.Add(deathPreview);
      mutePersonal.Text = "屏蔽机器人个人提示"; mutePersonal.SetBounds(23, 110, 284, 26); mutePersonal.FlatStyle = FlatStyle.Flat;
      mutePersonal.AccessibleName = "屏蔽机器人个人提示，验证码保留"; combat.Controls.Add(mutePersonal);
      combat.Controls.Add(LabelAt("音量", 312, 110, 33, 22, 9f, Theme.Muted)); volume.SetBounds(345, 106, 214, 24); combat.Controls.Add(volume);
      preferenceStatus.SetBounds(23, 140, 445, 25); preferenceStatus.Font = Theme.Font(8.5f); preferenceStatus.ForeColor = Theme.Muted;
      preferenceStatus.Text = "验证码保留，设置随账号保存。"; combat.Controls.Add(preferenceStatus);
      // The retry button starts hidden; `LoadPreferencesAsync` shows it when the first load fails
      // or ends without a result.
      ButtonAt(retryPreferences, "重试", 489, 130, 70, 29, false); retryPreferences.Font = Theme.Font(9f); retryPreferences.Visible = false; combat.Controls.Add(retryPreferences);
      // `ResetRecords` runs once the preview card exists, so the preview starts blank and `copyId`
      // starts disabled.
      preview.SetBounds(0, 188, 582, 160); combatPage.Controls.Add(preview); ResetRecords();
      var records = CardAt(0, 360, 582, 150); combatPage.Controls.Add(records);
      ButtonAt(killTab, "击杀", 19, 8, 97, 29, false);
      ButtonAt(deathTab, "被击杀", 124, 8, 107, 29, false);
      records.Controls.Add(killTab); records.Controls.Add(deathTab);
      killTab.Click += (sender, e) => ShowHistory(false); deathTab.Click += (sender, e) => ShowHistory(true);
      ButtonAt(copyId, "复制 ID", 454, 8, 107, 29, false); copyId.Font = Theme.Font(9f); copyId.Enabled = false; records.Controls.Add(copyId);
      // The kill list and the death list have the same bounds inside the records card, and
      // `ShowHistory` makes only one of them visible at a time.
      history.SetBounds(19, 44, 542, 96); history.Font = Theme.Font(10f); history.BackColor = Theme.Card; history.ForeColor = Theme.Ink;
      history.BorderStyle = BorderStyle.None; history.IntegralHeight = false; history.AccessibleName = "最近击杀玩家"; records.Controls.Add(history);
      deathHistory.SetBounds(19, 44, 542, 96); deathHistory.Font = Theme.Font(10f); deathHistory.BackColor = Theme.Card; deathHistory.ForeColor = Theme.Ink;
      deathHistory.BorderStyle = BorderStyle.None; deathHistory.IntegralHeight = false; deathHistory.AccessibleName = "最近被击杀，击杀者与武器"; records.Controls.Add(deathHistory);
      // Each selection handler checks `showingDeaths`, so a selection change in the hidden list
      // cannot overwrite the record chosen in the visible list.
      history.SelectedIndexChanged += (sender, e) => { if (!showingDeaths) SelectRecord(history); };
      deathHistory.SelectedIndexChanged += (sender, e) => { if (showingDeaths) SelectRecord(deathHistory); };
      ShowHistory(false);
      // `Clipboard.SetText` throws `ExternalException` when the clipboard cannot be opened, for
      // example while another process holds it, so that case becomes an error status instead of an
      // unhandled exception.
      copyId.Click += (sender, e) => { var id = SelectedRecordId(); if (id == null) return; try { Clipboard.SetText(id); State("已复制玩家 ID"); } catch (ExternalException) { State("暂时无法访问剪贴板，请重试。", true); } };

      BuildWorkspaceFooter();
      login.Click += async (sender, e) => await LoginAsync(); logout.Click += async (sender, e) => await LogoutAsync(); listen.Click += OnToggleClick;
      // Only a plain Enter submits the login; `SuppressKeyPress` stops the key from reaching the
      // text box. Enter with Ctrl, Alt or Shift is left alone.
      password.KeyDown += async (sender, e) => { if (e.KeyCode != Keys.Enter || e.Control || e.Alt || e.Shift) return; e.SuppressKeyPress = true; await LoginAsync(); };
      // Unchecking the option clears any card on screen; checking it again does not bring back a
      // card that was cleared.
      overlayEnabled.CheckedChanged += (sender, e) => { if (!overlayEnabled.Checked) overlay.Clear(); };
      // This runs last so the initial enabled states reflect the fully built and wired controls.
      UpdateControls();
    }

    static Label LabelAt(string text, int x, int y, int width, int height, float size, Color color, bool bold = false) {
      return new Label { Text = text, Left = x, Top = y, Width = width, Height = height, Font = Theme.Font(size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color };
    }

    static BrushLabel HeadingAt(string text, int x, int y, int width, int height, float size, Color color) {
      return new BrushLabel { Text = text, Left = x, Top = y, Width = width, Height = height, BrushSize = size, ForeColor = color };
    }

    /// <summary>
    /// A `PaperCard` is returned as a plain `Panel`, so callers only use the panel API.
    /// </summary>
    static Panel CardAt(int x, int y, int width, int height) {
      return new PaperCard { Left = x, Top = y, Width = width, Height = height };
    }

    /// <summary>
    /// The height is fixed at 32 so every input shares the same row height whatever width the
    /// caller passes.
    /// </summary>
    static void InputAt(TextBox input, int x, int y, int width) {
      input.SetBounds(x, y, width, 32); input.Font = Theme.Font(12f); input.BackColor = Theme.Background; input.ForeColor = Theme.Ink; input.BorderStyle = BorderStyle.FixedSingle;
    }

    /// <summary>
    /// A primary button gets the red fill and light text, and any other button gets the card
    /// colour. The `EnabledChanged` handler repaints both kinds with the hover background and muted
    /// text while disabled, and restores their own colours when re-enabled. Each call attaches one
    /// more such handler to the button.
    /// </summary>
    static void ButtonAt(Button button, string text, int x, int y, int width, int height, bool primary) {
      button.SetBounds(x, y, width, height); button.Text = text; button.Font = Theme.Font(10f); button.FlatStyle = FlatStyle.Flat;
      button.FlatAppearance.BorderColor = primary ? Theme.Red : Theme.Line;
      button.FlatAppearance.MouseOverBackColor = primary ? ColorTranslator.FromHtml("#8d131b") : Theme.Hover;
      button.FlatAppearance.MouseDownBackColor = primary ? ColorTranslator.FromHtml("#711019") : ColorTranslator.FromHtml("#e3dacb");
      button.BackColor = primary ? Theme.Red : Theme.Card; button.ForeColor = primary ? Theme.Background : Theme.Ink; button.UseVisualStyleBackColor = false; button.Cursor = Cursors.Hand;
      button.EnabledChanged += (sender, e) => { button.BackColor = button.Enabled ? (primary ? Theme.Red : Theme.Card) : Theme.Hover; button.ForeColor = button.Enabled ? (primary ? Theme.Background : Theme.Ink) : Theme.Muted; button.FlatAppearance.BorderColor = button.Enabled && primary ? Theme.Red : Theme.Line; };
    }

    /// <summary>
    /// Called after almost every state change. Login and its two text boxes are enabled only when
    /// not busy, not signing out, not signed in and not closing. Logout and listen need a signed-in
    /// session that is not busy. The listen text depends only on whether `pollTask` exists. The
    /// mute box also needs preferences loaded and no preference request running, while retry does
    /// not need loaded preferences.
    /// </summary>
    void UpdateControls() {
      UpdateSessionView(false);
      var signedIn = WorkspaceSession;
      login.Enabled = !busy && !signingOut && !signedIn && !closing; username.Enabled = login.Enabled; password.Enabled = login.Enabled;
      logout.Enabled = !busy && signedIn;
      listen.Enabled = !busy && signedIn;
      listen.Text = pollTask == null ? "开始监听" : "暂停监听";
      mutePersonal.Enabled = !busy && signedIn && !preferenceBusy && preferences != null;
      retryPreferences.Enabled = !busy && signedIn && !preferenceBusy;
      ApplyFeatureAccess();
    }

    /// <summary>
    /// The same message goes to the workspace status label and the login status label, so it is
    /// visible whichever view is showing; `error` picks red over ink for both.
    /// </summary>
    void State(string text, bool error = false) {
      status.Text = loginStatus.Text = Theme.Clip(text, 90);
      status.ForeColor = loginStatus.ForeColor = error ? Theme.Red : Theme.Ink;
    }
    /// <summary>
    /// Produces three lines: the display name passed through `Theme.Clip` with 20, the account id,
    /// and the membership text.
    /// </summary>
    static string AccountText(AssistantAccount current) {
      return "已绑定：" + Theme.Clip(current.DisplayName, 20) + "\nSteamID：" + current.SteamId + "\n" + current.MembershipText;
    }

    /// <summary>
    /// The account labels are filled only when account info exists and the workspace session is
    /// active; otherwise they keep their previous text. `ApplyFeatureAccess` runs in both cases. An
    /// `EffectiveLevel` of 0 or less selects the no-tag text; a positive level uses `LevelName` for
    /// that level.
    /// </summary>
    void ShowAccount() {
      var current = portal.AccountInfo;
      if (current != null && WorkspaceSession) {
        account.Text = AccountText(current);
        accountSummary.Text = Theme.Clip(current.DisplayName, 20) + "  ·  " + (current.EffectiveLevel > 0 ? AssistantAccount.LevelName(current.EffectiveLevel) + "狗牌" : "无狗牌");
        if (dogtag != null) ApplyPersonalCard();
      }
      ApplyFeatureAccess();
    }

    /// <summary>Offline screenshot only: render a plausible signed-in state.</summary>
    internal void PrepareMembershipRender() {
      // Only allowed in offline test mode, and it writes the sample account into the label without
      // touching `portal`.
      if (!offlineTests) throw new InvalidOperationException();
      account.Text = AccountText(new AssistantAccount {
        SteamId = "00000000000000001", DisplayName = "演示账户", Level = 3, EffectiveLevel = 3,
        ExpiresAt = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero)
      });
    }

    /// <summary>
    /// Marshals background results onto the UI thread. Nothing is queued while closing, after
    /// disposal or before the handle exists, because `BeginInvoke` needs a live handle. The queued
    /// delegate checks again because state can change before it runs, and the epoch comparison
    /// drops work from an earlier run. For example, `Start` captures epoch 5, a stop raises
    /// `generation` to 6, and a callback queued with 5 is then skipped. `InvalidOperationException`
    /// covers a handle destroyed between the check and the `BeginInvoke` call.
    /// </summary>
    void OnUi(int epoch, Action action) {
      if (closing || IsDisposed || !IsHandleCreated) return;
      try { BeginInvoke(new MethodInvoker(() => { if (!closing && !IsDisposed && generation == epoch) action(); })); }
      catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The guard keeps a second loop from starting. The new epoch lets `OnUi` reject callbacks from
    /// any earlier loop. The old cancellation source, already cancelled by a stop, is disposed only
    /// here when it is replaced. `pollTask` is assigned before `UpdateControls`, so the listen
    /// button switches to its pause text.
    /// </summary>
    void Start() {
      if (busy || !WorkspaceSession || pollTask != null) return;
      var epoch = ++generation; var gate = new EventGate(portal.SteamId);
      if (pollCancellation != null) pollCancellation.Dispose();
      var token = (pollCancellation = new CancellationTokenSource()).Token;
      ClearFeedback();
      diagnostics.Start();
      State("连接中…");
      lastEvent.Text = "";
      pollTask = Task.Run(() => PollLoopAsync(epoch, gate, token));
      UpdateControls();
    }

    /// <summary>
    /// `generation` is raised first so pending UI callbacks from the poll loop are dropped. The
    /// poll token is cancelled but not disposed, because `Start` disposes it later. The session
    /// source is cancelled, disposed and cleared, and `pollTask` is set to null without waiting for
    /// the task.
    /// </summary>
    void StopForIdentity(string message) {
      generation++; workspaceOpened = false; if (pollCancellation != null) pollCancellation.Cancel();
      if (sessionCancellation != null) { sessionCancellation.Cancel(); sessionCancellation.Dispose(); sessionCancellation = null; }
      busy = false; pollTask = null;
      portal.Clear(); ClearPrivateViews(); State(message, true); UpdateControls();
    }

    /// <summary>
    /// Performs the same sequence as `StopForIdentity`: new generation, cancellation, cleared
    /// portal and private views, and an error-coloured message.
    /// </summary>
    async Task StopAsync(string message) {
      generation++; workspaceOpened = false; if (pollCancellation != null) pollCancellation.Cancel();
      if (sessionCancellation != null) { sessionCancellation.Cancel(); sessionCancellation.Dispose(); sessionCancellation = null; }
      busy = false; pollTask = null;
      portal.Clear(); ClearPrivateViews(); State(message, true); UpdateControls();
    }

    // SignOutAsync detaches the session before its first await, revokes it on the server with a
    // bounded wait and clears the private views.
    Task LogoutAsync() => SignOutAsync();

    void ClearFeedback() {
      overlay.Clear(); effects.Clear(); sound.Clear();
    }

    /// <summary>
    /// Results from an awaited preference call are shown only while this holds. A reset in between,
    /// a sign-out, or a different account id all make the result stale.
    /// </summary>
    bool PreferenceSessionCurrent(int epoch, string steam) {
      return !closing && !IsDisposed && preferenceEpoch == epoch && WorkspaceSession && portal.SteamId == steam;
    }

    /// <summary>
    /// The checkbox is set under `applyingPreferences`, so `ChangePreferencesAsync` returns early
    /// instead of treating the change as a user edit. The `finally` clears the flag even if a
    /// handler throws.
    /// </summary>
    void ApplyPreferences(NotificationPreferences value) {
      preferences = value;
      applyingPreferences = true;
      try { mutePersonal.Checked = value.Muted; }
      finally { applyingPreferences = false; }
      preferenceStatus.Text = value.Muted ? "已屏蔽，验证码仍保留。" : "未屏蔽，设置随账号保存。";
      retryPreferences.Visible = false;
    }

    /// <summary>
    /// Raising `preferenceEpoch` makes any in-flight load or save skip its cleanup and control
    /// updates in `finally`, because this reset has already put the controls back to their unloaded
    /// state.
    /// </summary>
    void ResetPreferences() {
      preferenceEpoch++;
      if (preferenceCancellation != null) { preferenceCancellation.Cancel(); preferenceCancellation.Dispose(); preferenceCancellation = null; }
      preferences = null; preferenceBusy = false;
      applyingPreferences = true;
      try { mutePersonal.Checked = false; } finally { applyingPreferences = false; }
      mutePersonal.Enabled = false; retryPreferences.Visible = false;
      preferenceStatus.Text = "验证码保留，设置随账号保存。";
    }

    /// <summary>
    /// Returns true after stopping the session when the failure needs a new login, either an
    /// `IdentityException` or an `ApiException` that requires reauthentication. Callers then return
    /// without showing a preference error.
    /// </summary>
    bool PreferenceIdentityError(Exception error) {
      var api = error as ApiException;
      if (error is IdentityException || (api != null && api.RequiresReauthentication)) {
        StopForIdentity(error.Message);
        return true;
      }
      return false;
    }

    /// <summary>
    /// The epoch and account id are captured before the await so the result can be checked against
    /// the session afterwards. The linked token cancels the request when either this preference
    /// source or the session source is cancelled. The portal call runs on the thread pool, and the
    /// code after the await resumes on the UI thread.
    /// </summary>
    async Task LoadPreferencesAsync() {
      if (!WorkspaceSession || preferenceBusy) return;
      var epoch = preferenceEpoch;
      var steam = portal.SteamId;
      var previous = preferenceCancellation;
      if (previous != null) previous.Cancel();
      var token = (preferenceCancellation = new CancellationTokenSource()).Token;
      preferenceBusy = true;
      if (preferences == null) {
        preferenceStatus.Text = "正在读取提示偏好。";
        retryPreferences.Visible = false;
      } else retryPreferences.Enabled = false;
      UpdateControls();
      try {
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, sessionCancellation == null ? CancellationToken.None : sessionCancellation.Token))
          ApplyPreferences(await Task.Run(() => portal.Preferences(linked.Token)));
      } catch (ApiException error) {
        if (PreferenceIdentityError(error)) return;
        // A cancelled or stale request returns silently; the `finally` block still runs.
        if (token.IsCancellationRequested || !PreferenceSessionCurrent(epoch, steam)) return;
        // With nothing loaded yet, the error text and retry button are shown. With a value already
        // loaded, the checkbox keeps that value and retry stays hidden.
        if (preferences == null) { preferenceStatus.Text = Theme.Clip(error.Message, 90); retryPreferences.Visible = true; }
        else { preferenceStatus.Text = "保存失败，请稍后重试。"; retryPreferences.Visible = false; }
        State(error.Message, true);
      } finally {
        preferenceBusy = false;
        if (epoch == preferenceEpoch) {
          // The loading text is still present only if neither success nor a handled error replaced
          // it, for example after a cancelled or stale request, so it is turned into a retry
          // prompt.
          if (!closing && preferenceStatus.Text == "正在读取提示偏好。") { preferenceStatus.Text = "无法读取，请重试。"; retryPreferences.Visible = true; }
          try { if (preferenceCancellation != null) { preferenceCancellation.Dispose(); preferenceCancellation = null; } }
          finally { if (!closing) UpdateControls(); }
        }
      }
    }

    /// <summary>
    /// Acts only on a user edit: the checkbox must have focus and must not be being set by code,
    /// preferences must be loaded, no request may be running and the session must be active. The
    /// save sends the version from the last loaded or saved preferences. For example, if a load
    /// gave `Muted` false and the user checks the box, `desired` is true; if the save throws an
    /// `ApiException`, the box goes back to false.
    /// </summary>
    async Task ChangePreferencesAsync() {
      if (!mutePersonal.Focused || applyingPreferences || preferences == null || preferenceBusy || !WorkspaceSession) return;
      var epoch = preferenceEpoch;
      var steam = portal.SteamId;
      var desired = mutePersonal.Checked;
      var previous = preferenceCancellation;
      if (previous != null) previous.Cancel();
      var token = (preferenceCancellation = new CancellationTokenSource()).Token;
      preferenceBusy = true;
      preferenceStatus.Text = "正在保存。";
      mutePersonal.Enabled = false; retryPreferences.Visible = false;
      UpdateControls();
      try {
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, sessionCancellation == null ? CancellationToken.None : sessionCancellation.Token))
          ApplyPreferences(await Task.Run(() => portal.SavePreferences(desired, preferences.Version, linked.Token)));
      } catch (ApiException error) {
        if (PreferenceIdentityError(error)) return;
        if (!token.IsCancellationRequested && PreferenceSessionCurrent(epoch, steam)) {
          applyingPreferences = true;
          try { mutePersonal.Checked = preferences.Muted; } finally { applyingPreferences = false; }
          preferenceStatus.Text = "保存失败，请稍后重试。";
        }
        State(error.Message, true);
      } finally {
        preferenceBusy = false;
        if (epoch == preferenceEpoch) {
          try { if (preferenceCancellation != null) { preferenceCancellation.Dispose(); preferenceCancellation = null; } }
          finally { if (!closing) UpdateControls(); }
        }
      }
    }

    /// <summary>
    /// Clears both profile caches and both record lists, then blanks the preview; `copyId` is
    /// disabled because no record is selected afterwards.
    /// </summary>
    void ResetRecords() {
      profileRevision++; profiles.Reset(); knownProfiles.Clear();
      history.Items.Clear(); deathHistory.Items.Clear();
      preview.Opponent = null; preview.Stats = null; preview.Demo = false; preview.Invalidate(); copyId.Enabled = false;
    }

    /// <summary>
    /// The selected tab's text turns red and the other turns muted. `SelectRecord` then runs on the
    /// now-visible list, so the preview and copy button follow that list's selection.
    /// </summary>
    void ShowHistory(bool deaths) {
      showingDeaths = deaths;
      history.Visible = !deaths; deathHistory.Visible = deaths;
      killTab.ForeColor = deaths ? Theme.Muted : Theme.Red;
      deathTab.ForeColor = deaths ? Theme.Red : Theme.Muted;
      SelectRecord(deaths ? deathHistory : history);
    }
  }
}
