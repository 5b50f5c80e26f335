/*
 * Handles preference loading and saving, poll shutdown, sign-out and form closing for the main
 * window, with blocking portal calls moved off the UI thread through Task.Run. Preference
 * operations share preferenceBusy, preferenceCancellation and preferenceEpoch. Each one bumps the
 * epoch and records the current Steam ID, and its results are applied only while
 * PreferenceSessionCurrent still accepts both. Sign-out and closing start the remote sign-out but
 * wait at most 1.5 seconds for it. VerifyPreferenceRegression runs the save path against an
 * in-memory server to check recovery from a version conflict.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

namespace GarnoRa {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Cancels the running poll and waits for it to finish, ignoring its exceptions. It then
        /// clears poll state and shows the message, but if the form began closing in the meantime
        /// it returns before touching any state.
        /// </summary>
        async Task PollSafeAsync(string message) {
            generation++;
            var cancellation = pollCancellation;
            if (cancellation != null) cancellation.Cancel();
            var task = pollTask;
            ClearFeedback(); busy = true; UpdateControls();
            if (task != null) {
                try { await task.ConfigureAwait(true); } catch { }
            }
            if (closing) return;
            pollTask = null;
            if (pollCancellation != null) pollCancellation.Dispose();
            pollCancellation = null;
            busy = false;
            diagnostics.Stop();
            State(message, false); UpdateControls();
        }
        async Task RefreshPreferencesAsync() {
            if (!WorkspaceSession || preferenceBusy) return;
            var epoch = ++preferenceEpoch;
            var expected = portal.SteamId;
            preferenceBusy = true;
            preferenceCancellation = new CancellationTokenSource();
            var token = preferenceCancellation.Token;
            UpdateControls();
            preferenceStatus.Text = "读取提示设置…";
            try {
                var loaded = await Task.Run(() => portal.Preferences(token)).ConfigureAwait(true);
                // A result from a superseded request or from a different account is discarded
                // silently.
                if (PreferenceSessionCurrent(epoch, expected)) ApplyPreferences(loaded);
            } catch (OperationCanceledException) {
            } catch (Exception error) {
                if (PreferenceSessionCurrent(epoch, expected) && !PreferenceIdentityError(error)) {
                    preferences = null;
                    preferenceStatus.Text = "读取失败，请重试。";
                    retryPreferences.Visible = true;
                }
            } finally {
                // Busy state is cleared only when the session survived and this call is still the
                // latest. Otherwise the flag and the token source are left as they are.
                if (!ReconcileSessionLoss() && PreferenceSessionCurrent(epoch, expected)) {
                    preferenceBusy = false;
                    preferenceCancellation.Dispose();
                    preferenceCancellation = null;
                    UpdateControls();
                }
            }
        }
        async Task SavePreferenceAsync() {
            if (busy || !WorkspaceSession || preferenceBusy || preferences == null) return;
            var desired = mutePersonal.Checked;
            var previous = preferences;
            // Reapplies the last confirmed preferences before saving; the desired value was
            // already read from the checkbox above.
            ApplyPreferences(previous);
            var epoch = ++preferenceEpoch;
            var expected = portal.SteamId;
            preferenceBusy = true;
            preferenceCancellation = new CancellationTokenSource();
            var token = preferenceCancellation.Token;
            UpdateControls();
            preferenceStatus.Text = "保存提示设置…";
            try {
                Exception saveError = null;
                NotificationPreferences echoed = null;
                try {
                    // Sends the version the client last saw, so the server can reject the write
                    // with 409 if the value changed since then.
                    echoed = await Task.Run(() => portal.SavePreferences(desired, previous.Version, token)).ConfigureAwait(true);
                } catch (OperationCanceledException) {
                    return;
                } catch (Exception error) { saveError = error; }
                if (!PreferenceSessionCurrent(epoch, expected)) return;
                if (saveError == null) {
                    ApplyPreferences(echoed);
                    return;
                }
                // Identity errors are left to session handling. Other failures restore the old
                // state and re-read the server to learn what is actually stored.
                if (PreferenceIdentityError(saveError)) return;
                ApplyPreferences(previous);
                preferenceStatus.Text = "确认服务器设置…";
                try {
                    var current = await Task.Run(() => portal.Preferences(token)).ConfigureAwait(true);
                    if (!PreferenceSessionCurrent(epoch, expected)) return;
                    ApplyPreferences(current);
                    var api = saveError as ApiException;
                    // A 409 means the write lost a version race. Any other failure is reported
                    // only when the stored value differs from the one requested.
                    if (api != null && api.Status == 409) preferenceStatus.Text = "设置已被修改，已读取最新状态。";
                    else if (current.Muted != desired) preferenceStatus.Text = "未保存，当前设置保持不变。";
                } catch (OperationCanceledException) {
                } catch (Exception confirmError) {
                    if (PreferenceSessionCurrent(epoch, expected) && !PreferenceIdentityError(confirmError)) {
                        preferences = null;
                        preferenceStatus.Text = "状态未确认，请重试读取。";
                        retryPreferences.Visible = true;
                    }
                }
            } finally {
                if (!ReconcileSessionLoss() && PreferenceSessionCurrent(epoch, expected)) {
                    preferenceBusy = false;
                    preferenceCancellation.Dispose();
                    preferenceCancellation = null;
                    UpdateControls();
                }
            }
        }
        /// <summary>
        /// A click on the mute checkbox saves with the last known version. A 409 re-reads the
        /// server's value and version, so the next click saves.
        /// </summary>
        internal static void VerifyPreferenceRegression() {
            // The fake server starts at version 3 while the form believes version 1. Click one
            // posts expected_version 1 and gets a 409, and the re-read leaves Version 3 with the
            // box unchecked. Click two posts 3, which matches, so the server stores muted and
            // moves to version 4.
            bool serverMuted = false; int serverVersion = 3, posts = 0;
            var client = new PortalClient((path, body, token) => {
                if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                if (path == PortalClient.LoginPath) return Json.Serializer.Serialize(SelfTests.AssistantSession());
                if (path == PortalClient.AccountPath) return SelfTests.AccountJson();
                if (path != "/api/account/notification-preferences") throw new OperationCanceledException();
                if (body != null) {
                    posts++;
                    var sent = Json.Serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(body);
                    if ((int)sent["expected_version"] != serverVersion) throw new ApiException(409, "设置已被修改。", "version_conflict");
                    serverMuted = (bool)sent["muted"]; serverVersion++;
                }
                return Json.Serializer.Serialize(new { steam_id = MatchReportsTests.Steam, muted = serverMuted, version = serverVersion, verification_messages_exempt = true });
            });
            client.Login("fixture", "offline", CancellationToken.None);
            using (var form = new MainForm(true, client)) {
                // Reading Handle creates the window handle, so the form can process the messages
                // that DoEvents pumps.
                IntPtr force = form.Handle;
                form.workspaceOpened = true;
                form.ApplyPreferences(new NotificationPreferences { SteamId = MatchReportsTests.Steam, Muted = false, Version = 1 });
                for (int click = 0; click < 2; click++) {
                    form.mutePersonal.Checked = true;
                    var deadline = DateTime.UtcNow.AddSeconds(4);
                    // Pumps the message loop so the async save can resume on this thread, giving
                    // up after four seconds.
                    while (form.preferenceBusy && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(5); }
                    if (click == 0 && (posts != 1 || form.mutePersonal.Checked || form.preferences.Version != 3 || form.preferenceStatus.Text != "设置已被修改，已读取最新状态。")) throw new Exception("提示设置冲突未读取最新状态");
                }
                if (posts != 2 || !serverMuted || !form.mutePersonal.Checked || form.preferenceStatus.Text != "已屏蔽，验证码仍保留。") throw new Exception("冲突后提示设置未能保存");
            }
        }
        async Task SignOutAsync() {
            if (busy || signingOut || closing) return;
            // These flags are set before any await, so repeat calls stop at the guard above.
            signingOut = true; workspaceOpened = false; busy = true;
            generation++;
            if (pollCancellation != null) pollCancellation.Cancel();
            if (sessionCancellation != null) { sessionCancellation.Cancel(); sessionCancellation.Dispose(); sessionCancellation = null; }
            pollTask = null;
            var remote = portal.SignOutOnCloseAsync();
            ClearPrivateViews(); State("退出中…", false); UpdateControls();
            // Waits for the remote sign-out or 1.5 seconds, whichever comes first. Local views are
            // already cleared, so a slow server only delays resetting the busy state.
            try { await Task.WhenAny(remote, Task.Delay(1500)).ConfigureAwait(true); }
            finally {
                if (!closing) {
                    signingOut = false; busy = false; State("", false); UpdateControls();
                }
            }
        }
        async void StopOverlayAsync() {
            if (!WorkspaceSession) return;
            overlayEnabled.Checked = false; ClearFeedback();
            // Calls StopAsync only when a poll is running and nothing else is busy; otherwise it
            // just updates the status text.
            if (!busy && pollTask != null) await StopAsync("提示已关闭").ConfigureAwait(true);
            else State("提示已关闭", false);
        }
        async void OnShutdownClosing(object sender, FormClosingEventArgs e) {
            if (e.Cancel || closing) return;
            // The first close is cancelled so the remote sign-out can be attempted. After at most
            // 1.5 seconds, Close is called again if the form still exists.
            e.Cancel = true;
            shutdownLogoutStarted = true;
            var remote = portal.SignOutOnCloseAsync(); Shutdown();
            await Task.WhenAny(remote, Task.Delay(1500)).ConfigureAwait(true);
            if (!IsDisposed) Close();
        }
    }
}
