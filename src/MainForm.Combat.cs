/*
 * Drives the main window's event feed, display picker, pause hotkey and teardown. Present filters
 * a batch to unexpired events, sends it to the overlay, effects and sound, and then either shows a
 * demo preview or files each event into the kill or death list. Selecting a row fills the preview
 * and asks for the opponent's profile. The reply lands in a bounded cache, and generation and
 * profileRevision are captured so that stale replies can be told apart. Shutdown cancels sessions,
 * clears private views and disposes the helpers; closing makes any repeated call do nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GarnoRa
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// A list entry that wraps one event. The ListBox shows it through ToString as opponent
        /// name, weapon, distance and an optional headshot marker.
        /// </summary>
        private sealed class RecordRow
        {
            public KillEvent Item;
            public override string ToString()
            {
                return Item.OpponentName + "  ·  " + Item.Weapon + "  ·  " + OpponentCard.Distance(Item) +
                    (Item.Headshot ? "  ·  爆头" : "");
            }
        }
        /// <summary>
        /// Returns an id only if the selected row is the very object the preview shows, the preview
        /// is not a demo, and the id is a valid Steam id. Otherwise it returns null. For a death
        /// row, the self-test expects this to equal the killer's id.
        /// </summary>
        private string SelectedRecordId()
        {
            RecordRow row = (showingDeaths ? deathHistory : history).SelectedItem as RecordRow;
            if (row == null || preview.Demo || !object.ReferenceEquals(preview.Opponent, row.Item) ||
                !Json.IsSteamId(row.Item.OpponentSteamId)) { return null; }
            return row.Item.OpponentSteamId;
        }
        private void SelectRecord(ListBox list)
        {
            RecordRow row = list.SelectedItem as RecordRow;
            // If nothing is selected, the preview and the copy button are reset so that no stale
            // opponent can be copied.
            if (row == null)
            {
                preview.Opponent = null;
                preview.Stats = null;
                preview.Demo = false;
                preview.Invalidate();
                copyId.Enabled = false;
                return;
            }
            preview.Opponent = row.Item;
            // Shows any cached stats at once. The fetch below may replace them later.
            preview.Stats = ProfileFor(row.Item.OpponentSteamId);
            preview.Demo = false;
            preview.Invalidate();
            copyId.Enabled = Json.IsSteamId(row.Item.OpponentSteamId);
            RequestProfile(row.Item);
        }
        private OpponentStats ProfileFor(string id)
        {
            OpponentStats value;
            // Checking for a null id first keeps the dictionary lookup from throwing.
            return id != null && knownProfiles.TryGetValue(id, out value) ? value : null;
        }
        private void RequestProfile(KillEvent item)
        {
            // Nothing is fetched in offline tests or for ids that fail the Steam id check.
            if (offlineTests || !Json.IsSteamId(item.OpponentSteamId)) { return; }
            // Both counters are captured now. A reply that arrives after a reset carries old
            // values and can be recognised.
            int epoch = generation;
            int revision = profileRevision;
            profiles.Request(item.OpponentSteamId, value => OnUi(epoch, delegate
            {
                // The reply is dropped if profileRevision changed while the request was in flight.
                if (revision != profileRevision) { return; }
                // The cache is held at 128 entries. A new id at 128 evicts one enumerated key
                // first, so the count stays 128. Updating an id already present evicts nothing.
                if (knownProfiles.Count >= 128 && !knownProfiles.ContainsKey(value.SteamId))
                {
                    knownProfiles.Remove(knownProfiles.Keys.First());
                }
                knownProfiles[value.SteamId] = value;
                if (preview.Opponent != null && preview.Opponent.OpponentSteamId == value.SteamId)
                {
                    preview.Stats = value;
                    preview.Invalidate();
                }
                // The overlay is redrawn even when the preview shows someone else, because open
                // cards may show this profile.
                overlay.Invalidate();
            }));
        }
        /// <summary>
        /// Finds the saved display by device name. If it is gone, it falls back to the primary
        /// screen and saves that choice, then relabels the picker with a 1-based index.
        /// </summary>
        private Screen SelectedScreen()
        {
            Screen[] screens = Screen.AllScreens;
            Screen selected = null;
            int selectedIndex = 0;
            for (int index = 0; index < screens.Length; index += 1)
            {
                if (screens[index].DeviceName == selectedDisplay)
                {
                    selected = screens[index]; selectedIndex = index; break;
                }
            }
            if (selected == null)
            {
                selected = Screen.PrimaryScreen;
                for (int index = 0; index < screens.Length; index += 1)
                {
                    if (screens[index].Primary) { selectedIndex = index; }
                }
            }
            // PrimaryScreen can be null, and then the label and saved name stay unchanged.
            if (selected != null)
            {
                selectedDisplay = selected.DeviceName;
                displayChoice.Text = "显示器 " + (selectedIndex + 1) + (selected.Primary ? " · 主屏" : "") + "  ▾";
            }
            return selected;
        }
        private void ChooseDisplay()
        {
            // Opening is ignored during shutdown, after the menu is disposed, or outside a
            // workspace session.
            if (closing || displayMenu.IsDisposed || !WorkspaceSession) { return; }
            // The menu is rebuilt on every open, so monitors added or removed since the last open
            // are listed.
            RebuildDisplayMenu();
            displayMenu.Show(displayChoice, new Point(0, displayChoice.Height));
        }
        private void RebuildDisplayMenu()
        {
            displayMenu.Close();
            // Items are removed and disposed one at a time. The menu itself is kept alive, and the
            // self-test checks that it was not disposed.
            while (displayMenu.Items.Count > 0) { ToolStripItem item = displayMenu.Items[0]; displayMenu.Items.RemoveAt(0); item.Dispose(); }
            if (!ReferenceEquals(displayMenu.Font, displayChoice.Font)) { displayMenu.Font = displayChoice.Font; }
            displayMenu.BackColor = Theme.Card;
            displayMenu.ForeColor = Theme.Ink;
            Screen[] screens = Screen.AllScreens;
            for (int index = 0; index < screens.Length; index += 1)
            {
                string device = screens[index].DeviceName;
                ToolStripMenuItem menu = new ToolStripMenuItem("显示器 " + (index + 1) + (screens[index].Primary ? " · 主屏" : ""));
                menu.Checked = device == selectedDisplay;
                // device is a per-iteration local, so each item keeps its own screen. The overlay
                // is cleared first so cards do not stay on the old display.
                menu.Click += delegate { overlay.Clear(); selectedDisplay = device; SelectedScreen(); };
                displayMenu.Items.Add(menu);
            }
        }
        private void Present(FeedbackBatch batch)
        {
            if (!WorkspaceSession) { return; }
            // Demo events skip the expiry check. Real events past ExpiresUtc are dropped, and if
            // none remain nothing happens.
            List<KillEvent> fresh = batch.Opponents.Where(item => batch.Demo || DateTime.UtcNow < item.ExpiresUtc).ToList();
            if (fresh.Count == 0) { return; }
            if (overlayEnabled.Checked)
            {
                // Overlay cards depend on the checkbox. Effects and sound play in every case.
                overlay.Present(fresh, batch.Demo, positionRight.Checked, SelectedScreen());
            }
            effects.Present(batch, SelectedScreen());
            sound.Play(batch, volume.Value);
            // A demo only fills the preview, with copy disabled. It never touches either history
            // list.
            if (batch.Demo)
            {
                preview.Opponent = fresh.Last();
                preview.Stats = null;
                preview.Demo = true;
                preview.Invalidate();
                copyId.Enabled = false;
                return;
            }
            foreach (KillEvent item in fresh) { RequestProfile(item); }
            history.BeginUpdate();
            deathHistory.BeginUpdate();
            // Newest rows go on top, and each list is trimmed from the bottom to 20 rows. A batch
            // of a kill then a death puts one row in each list and then shows the death list.
            foreach (KillEvent item in fresh)
            {
                ListBox list = item.IsDeath ? deathHistory : history;
                list.Items.Insert(0, new RecordRow { Item = item });
                while (list.Items.Count > 20) { list.Items.RemoveAt(list.Items.Count - 1); }
            }
            history.EndUpdate();
            deathHistory.EndUpdate();
            KillEvent last = fresh.Last();
            ShowHistory(last.IsDeath);
            (last.IsDeath ? deathHistory : history).SelectedIndex = 0;
            SelectRecord(last.IsDeath ? deathHistory : history);
            lastEvent.Text = (last.IsDeath ? "被击杀 · 击杀者：" : "最近击杀：") + Theme.Clip(last.OpponentName, 25);
        }
        private void Demo(int kind) { Present(FeedbackBatch.Sample(kind)); }
        /// <summary>
        /// Sample kind 3 is a death event, according to the self-test. The overlay is switched off
        /// first so that only the preview shows it.
        /// </summary>
        internal void PrepareDeathRender() { overlayEnabled.Checked = false; Demo(3); }
        /// <summary>
        /// A self-test that throws on the first mismatch. It covers the display menu, list routing
        /// and copy targets, demo isolation, the 20-row cap, preference restore and reset, and text
        /// fitting in the membership card.
        /// </summary>
        internal static void VerifyUiRegression()
        {
            using (MainForm form = FeaturePreview(0, false))
            {
                IntPtr formHandle = form.Handle;
                IntPtr buttonHandle = form.displayChoice.Handle;
                form.overlayEnabled.Checked = false;
                // Opacity 0 keeps the menu invisible during the 30 open, click and close cycles.
                form.displayMenu.Opacity = 0;
                for (int index = 0; index < 30; index += 1)
                {
                    form.ChooseDisplay();
                    Application.DoEvents();
                    if (form.displayMenu.Items.Count != Screen.AllScreens.Length) { throw new Exception("显示器菜单项目不匹配"); }
                    form.displayMenu.Items[index % form.displayMenu.Items.Count].PerformClick();
                    form.displayMenu.Close(ToolStripDropDownCloseReason.ItemClicked);
                    Application.DoEvents();
                    if (form.displayMenu.IsDisposed) { throw new Exception("显示器菜单被提前释放"); }
                }
                form.displayMenu.Opacity = 1;
                KillEvent kill = FeedbackBatch.Sample(0).Opponents[0];
                KillEvent death = FeedbackBatch.Sample(3).Opponents[0];
                // Expiry is set a minute ahead so that both events pass the freshness filter in
                // Present.
                kill.ExpiresUtc = death.ExpiresUtc = DateTime.UtcNow.AddMinutes(1);
                FeedbackBatch batch = new FeedbackBatch(); batch.Opponents.Add(kill); batch.Opponents.Add(death);
                form.Present(batch);
                if (form.history.Items.Count != 1 || form.deathHistory.Items.Count != 1 ||
                    form.SelectedRecordId() != death.KillerSteamId || !form.preview.Opponent.IsDeath) { throw new Exception("死亡列表或复制目标错误"); }
                form.ShowHistory(false);
                form.history.SelectedIndex = 0;
                if (form.SelectedRecordId() != kill.VictimSteamId || form.preview.Opponent.IsDeath) { throw new Exception("击杀列表或复制目标错误"); }
                form.Demo(3);
                if (!form.preview.Demo || !form.preview.Opponent.IsDeath || form.copyId.Enabled || form.SelectedRecordId() != null ||
                    form.history.Items.Count != 1 || form.deathHistory.Items.Count != 1) { throw new Exception("死亡预览混入记录"); }
                // Even indexes add deaths and odd indexes add kills, so 13 deaths and 12 kills.
                // The next loop adds 25 more deaths, giving 1+13+25=39 deaths capped to exactly
                // 20, and 13 kills.
                for (int index = 0; index < 25; index += 1)
                {
                    FeedbackBatch many = FeedbackBatch.Sample(index % 2 == 0 ? 3 : 0);
                    many.Demo = false; many.Opponents[0].Id = "bounded-" + index; form.Present(many);
                }
                for (int index = 0; index < 25; index += 1)
                {
                    FeedbackBatch many = FeedbackBatch.Sample(3); many.Demo = false; form.Present(many);
                }
                if (form.deathHistory.Items.Count != 20 || form.history.Items.Count > 20) { throw new Exception("记录数量未限制"); }
                form.ApplyPreferences(new NotificationPreferences
                {
                    SteamId = "76561198000000001", Muted = true, Version = 4
                });
                if (!form.mutePersonal.Checked) { throw new Exception("屏蔽状态未恢复"); }
                form.ResetPreferences(); form.ResetRecords(); form.ShowHistory(true);
                if (form.history.Items.Count != 0 || form.deathHistory.Items.Count != 0 || form.SelectedRecordId() != null ||
                    form.preferences != null || form.mutePersonal.Checked || form.mutePersonal.Enabled) { throw new Exception("退出后私有状态未清理"); }
                form.PrepareMembershipRender();
                Size measured = TextRenderer.MeasureText(form.account.Text, form.account.Font, new Size(form.account.Width, 0),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                if (measured.Height > form.account.Height || !ReferenceEquals(form.account.Parent, form.profilePage))
                { throw new Exception("权限等级文字超出名片区域"); }
            }
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            wasShown = true;
            // Registration is deferred until the form is first shown.
            UpdateSessionView(true);
            if (!offlineTests) { TryRegisterHotkey(); }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // If the handle is recreated after the first show, the hotkey is registered again,
            // because OnHandleDestroyed released it with the old handle.
            if (wasShown && !closing && !offlineTests) { TryRegisterHotkey(); }
        }
        private void TryRegisterHotkey()
        {
            // The flag prevents a double registration. If registration fails, the flag stays false
            // and the hint points the user to the pause button.
            if (hotkeyRegistered || closing) { return; }
            const uint modifiers = 0x0002 + 0x0004 + 0x4000;
            hotkeyRegistered = RegisterHotKey(Handle, PauseHotkey, modifiers, (uint)Keys.F8);
            hotkeyHint.Text = hotkeyRegistered ? "Ctrl + Shift + F8  暂停信息卡" : "快捷键不可用，请使用暂停按钮。";
        }
        protected override void WndProc(ref Message message)
        {
            // This is the message Windows posts for a registered hotkey. It is handled here only
            // for this form's hotkey id and is not passed to the base.
            if (message.Msg == 0x0312 && message.WParam.ToInt32() == PauseHotkey)
            {
                EmergencyPause();
                return;
            }
            base.WndProc(ref message);
        }
        /// <summary>
        /// Cards are hidden before any session check, so the pause always clears the screen. The
        /// notification is sent only inside a session, and a failed send is reported as an error
        /// state.
        /// </summary>
        private async void EmergencyPause()
        {
            overlayEnabled.Checked = false;
            foreach (Form card in overlay.OpenForms) { card.Close(); }
            overlay.Clear();
            if (!WorkspaceSession) { return; }
            try
            {
                await SendHornAsync();
                State("暂停信息卡已发送给管理员。", false);
            }
            catch (Exception) { State("暂停信息卡已关闭，请到“联系管理”确认是否已通知管理。", true); }
        }
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The hotkey is released while the handle is still valid, before base destroys it.
            if (hotkeyRegistered)
            {
                UnregisterHotKey(Handle, PauseHotkey);
                hotkeyRegistered = false;
            }
            base.OnHandleDestroyed(e);
        }
        private void Shutdown()
        {
            if (closing) { return; }
            closing = true;
            workspaceOpened = false;
            // Bumping generation marks work captured under the old value as stale.
            generation += 1;
            // Sources are copied to locals before they are cancelled.
            CancellationTokenSource oldSession = sessionCancellation;
            CancellationTokenSource oldPoll = pollCancellation;
            if (oldSession != null) { oldSession.Cancel(); }
            if (oldPoll != null) { oldPoll.Cancel(); }
            ClearPrivateViews();
            if (!shutdownLogoutStarted)
            {
                // The portal is cleared here only when no shutdown logout has already started.
                portal.Clear();
            }
            UpdateSessionView(false);
            profiles.Dispose();
            overlay.Dispose();
            effects.Dispose();
            sound.Dispose();
            displayMenu.Dispose();
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While a workspace is open, closing is delegated to OnShutdownClosing, and both
            // Shutdown and base are skipped here.
            if (workspaceOpened)
            {
                OnShutdownClosing(this, e);
                return;
            }
            Shutdown();
            base.OnFormClosing(e);
        }
        protected override void Dispose(bool disposing)
        {
            // Shutdown also runs on dispose. The closing flag makes it a no-op if it already ran
            // while the form was closing.
            if (disposing) { Shutdown(); }
            base.Dispose(disposing);
        }
    }
}
