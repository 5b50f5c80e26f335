using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarnoRa {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Sends the horn text under a fresh request id. While the outcome is unknown, that id
        /// stays in hornPendingId, and the guard above refuses any further send until a definite
        /// answer clears it.
        /// </summary>
        private async Task SendHornAsync() {
            if (!hornSend.Enabled || dogtag == null || hornPendingId != null) return;
            string text = hornText.Text.Trim();
            // The check runs on the trimmed text, so whitespace-only input counts as length 0.
            // Valid input is 1 to HornMaxChars characters and must also pass SafeText.
            if (text.Length == 0 || text.Length > dogtag.HornMaxChars || !Json.SafeText(text)) {
                hornResult.Text = "请输入 1 至 " + dogtag.HornMaxChars + " 字，不含换行或控制字符。";
                return;
            }
            int epoch; string steamId; CancellationToken token;
            if (!BeginFeature(out epoch, out steamId, out token)) return;
            // The "N" format gives 32 hex digits with no hyphens. The id and text are recorded
            // before the call, so the pending state exists even if the call never returns.
            string requestId = Guid.NewGuid().ToString("N");
            hornPendingId = requestId;
            hornPendingText = text;
            hornResult.Text = "正在提交…";
            // This runs after the pending fields are set, so access is recomputed with the send
            // now in flight.
            ApplyFeatureAccess();
            try {
                var result = await Task.Run(() => portal.SendHorn(requestId, text, token));
                // A response that arrives after the session epoch or Steam id has changed is
                // dropped. The finally block still runs EndFeature.
                if (!FeatureSessionCurrent(epoch, steamId)) return;
                dogtag.HornBalance = result.Balance;
                hornResult.Text = result.Request.StatusText;
                // Unresolved results keep the pending id and text. Of the resolved results, only
                // status "sent" clears the input box, so other final statuses leave the user's
                // text in place.
                if (!result.Request.Unresolved) {
                    hornPendingId = hornPendingText = null;
                    if (result.Request.Status == "sent") hornText.Clear();
                }
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                if (FeatureSessionCurrent(epoch, steamId) && !FeatureAuthError(ex)) {
                    var error = ex as ApiException;
                    // A 4xx other than 408 counts as a definite rejection, so the pending state is
                    // cleared and the server message is shown. A 408, a 5xx or a non-API exception
                    // leaves the send pending, because it may have gone through, and it is not
                    // resent automatically.
                    if (error != null && error.Status >= 400 && error.Status < 500 && error.Status != 408) {
                        hornPendingId = hornPendingText = null;
                        hornResult.Text = error.Message;
                    } else {
                        hornResult.Text = "发送结果待确认，请查询结果。不会自动重发。";
                    }
                }
            } finally {
                EndFeature(epoch);
            }
        }

        private async Task SaveDogtagAsync(bool broadcast) {
            // Returns early when no dogtag is loaded or the save button for the chosen section is
            // disabled.
            if (dogtag == null || (broadcast ? !broadcastSave.Enabled : !profileSave.Enabled)) return;
            var start = dogtag.Preferences;
            // The draft copies every current preference, then overwrites only the broadcast fields
            // or only the card fields. The section not being edited is saved back unchanged.
            var draft = new DogtagPreferences {
                Version = start.Version,
                KillPresets = start.KillPresets,
                CustomKillTemplate = start.CustomKillTemplate,
                CardTheme = start.CardTheme,
                CardSignature = start.CardSignature
            };
            var result = broadcast ? broadcastResult : profileResult;
            if (broadcast) {
                // Without custom-broadcast permission the template is forced empty, which sends
                // the save down the preset path.
                string template = portal.AccountInfo.CanCustomBroadcast ? broadcastCustom.Text.Trim() : "";
                if (!DogtagData.ValidTemplate(template)) {
                    result.Text = "最多 100 字，可用 {victim} {weapon} {distance} {headshot} {count} {points}。";
                    return;
                }
                int limit = portal.AccountInfo.PresetLimit;
                // The custom template and the presets exclude each other. A non-empty template
                // saves an empty preset list. An empty template saves a null template plus the
                // first PresetLimit choices with empty ids removed: with limit 3 and choices A,
                // "", B, the result is [A, B].
                draft.CustomKillTemplate = template.Length == 0 ? null : template;
                draft.KillPresets = template.Length > 0 ? new string[0]
                    : presetChoices.Take(limit).Select(Choice).Where(id => !string.IsNullOrEmpty(id)).ToArray();
                // Duplicates are found by comparing the distinct count with the total: [A, A]
                // gives 1 against 2 and is rejected.
                if (draft.KillPresets.Distinct().Count() != draft.KillPresets.Length) {
                    result.Text = "请勿重复选择同一预设。"; return;
                }
            } else {
                draft.CardTheme = Choice(profilePalette);
                draft.CardSignature = profileSignature.Text.Trim();
                // A null theme from Choice, a signature over 40 characters, or a signature failing
                // SafeText stops the save before any request is made.
                if (draft.CardTheme == null || draft.CardSignature.Length > 40 || !Json.SafeText(draft.CardSignature)) {
                    result.Text = "签名最多 40 字，不能含换行或控制字符。";
                    return;
                }
            }
            int epoch; string steamId; CancellationToken token;
            if (!BeginFeature(out epoch, out steamId, out token)) return;
            result.Text = "正在保存…";
            try {
                var saved = await Task.Run(() => portal.SaveDogtag(draft, token));
                if (!FeatureSessionCurrent(epoch, steamId)) return;
                // The form is refilled from the preferences the server returned, not from the
                // local draft.
                PopulateDogtag(saved, true);
                result.Text = "已保存。";
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                if (FeatureSessionCurrent(epoch, steamId) && !FeatureAuthError(ex)) {
                    var error = ex as ApiException;
                    // Unlike the horn path, every 4xx, 408 included, shows the server message. All
                    // other failures leave the outcome unconfirmed and are not retried.
                    result.Text = error != null && error.Status >= 400 && error.Status < 500 ? error.Message
                        : "保存结果待确认，请刷新读取。不会自动重试。";
                }
            } finally {
                EndFeature(epoch);
            }
        }

        private async void MatchesRefresh_Click(object sender, EventArgs e) {
            await RefreshMatchesAsync(true);
        }

        private async void AutoRefreshDetailAsync() {
            if (applyingMatchList) return;
            await LoadMatchDetailAsync();
        }

        private async void AutoRefreshMatchesAsync() {
            // Automatic refreshes are skipped in offline tests, while closing, without a workspace
            // session, or before the throttle time.
            if (offlineTests || closing || !WorkspaceSession || DateTime.UtcNow < nextMatchRefreshUtc) return;
            await RefreshMatchesAsync(false);
        }

        private async void ShowMatchesPage() {
            matchUnseen = false;
            featureTabs[5].Text = "赛后战报";
            // Opening the page refetches only when there is no baseline yet or the 60-second
            // window has passed.
            if (offlineTests || (matchHasBaseline && DateTime.UtcNow < nextMatchRefreshUtc)) return;
            await RefreshMatchesAsync(true);
        }

        private async Task RefreshMatchesAsync(bool explicitRefresh) {
            // matchListBusy stops overlapping loads. An explicit refresh bypasses only the time
            // throttle on the next line, not the busy flag.
            if (closing || !WorkspaceSession || matchListBusy) return;
            if (!explicitRefresh && DateTime.UtcNow < nextMatchRefreshUtc) return;
            var cancellation = new CancellationTokenSource();
            matchListCancellation = cancellation;
            matchListBusy = true;
            // The next automatic refresh is due 60 seconds after this request starts, whether or
            // not this one was explicit.
            nextMatchRefreshUtc = DateTime.UtcNow.AddSeconds(60);
            // Explicit refresh is unthrottled, so every response has a request
            // epoch rather than a timer as its only current-generation proof.
            int epoch = matchEpoch;
            string steamId = portal.SteamId;
            matchesRefresh.Enabled = false; matchesRefresh.Text = "读取中…";
            if (!matchHasBaseline) matchesState.Text = "正在读取战报…";
            try {
                var report = await Task.Run(() => portal.Matches(cancellation.Token));
                if (MatchSessionCurrent(epoch, steamId) && !cancellation.IsCancellationRequested) ApplyMatchList(report);
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                if (MatchSessionCurrent(epoch, steamId) && !cancellation.IsCancellationRequested && !FeatureAuthError(ex)) {
                    var error = ex as ApiException;
                    matchesState.Text = error != null && error.Status == 429 ? "请求较多，请稍后刷新。"
                        : error != null && error.Status == 404 ? "战报功能正在接入，请稍后刷新。"
                        : "战报读取失败，请刷新重试。";
                }
            } finally {
                // Only the request that still owns matchListCancellation clears the busy state. If
                // another source has replaced it, that owner's flags are left alone.
                if (ReferenceEquals(matchListCancellation, cancellation)) { matchListCancellation = null; matchListBusy = false; }
                cancellation.Dispose();
                if (!closing) {
                    ReconcileSessionLoss();
                    // The button comes back only if the session survived and no other list load is
                    // marked busy.
                    matchesRefresh.Enabled = WorkspaceSession && !matchListBusy;
                    matchesRefresh.Text = matchListBusy ? "读取中…" : "刷新";
                }
            }
        }

        /// <summary>
        /// Shows the selected entry at once from list data, then fetches the full detail.
        /// Cancellation of the previous request plus the matchDetailEpoch counter mean only the
        /// newest request can apply its result.
        /// </summary>
        private async Task LoadMatchDetailAsync() {
            if (closing || !WorkspaceSession) return;
            var selected = matchList.SelectedItem as PersonalMatch;
            if (selected == null) { ClearMatchDetail(); return; }
            if (!WorkspaceSession) return;
            ShowMatchDetail(selected, true);
            if (matchDetailCancellation != null) matchDetailCancellation.Cancel();
            var cancellation = new CancellationTokenSource();
            matchDetailCancellation = cancellation;
            int epoch = matchEpoch;
            int request = ++matchDetailEpoch;
            string steamId = portal.SteamId;
            try {
                var detail = await Task.Run(() => portal.Match(selected.Id, cancellation.Token));
                // The detail is applied only if the session, the request generation and the
                // cancellation state are all current, and the selected item is still the match
                // with the returned id.
                if (MatchSessionCurrent(epoch, steamId) && request == matchDetailEpoch && !cancellation.IsCancellationRequested
                    && matchList.SelectedItem is PersonalMatch && ((PersonalMatch)matchList.SelectedItem).Id == detail.Id) {
                    ShowMatchDetail(detail, false);
                }
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                if (MatchSessionCurrent(epoch, steamId) && request == matchDetailEpoch && !cancellation.IsCancellationRequested && !FeatureAuthError(ex)) {
                    var error = ex as ApiException;
                    // A 404 clears the pane and shows the unavailable title. Other errors keep the
                    // preview drawn earlier and add a note under it.
                    if (error != null && error.Status == 404) { ClearMatchDetail(); matchTitle.Text = "本局记录暂不可用"; }
                    else matchCoverage.Text = "详情刷新失败，正在显示最近已读取的记录。";
                }
            } finally {
                // Only the request that still owns matchDetailCancellation clears it, so a newer
                // request's source survives.
                if (ReferenceEquals(matchDetailCancellation, cancellation)) matchDetailCancellation = null;
                cancellation.Dispose();
                if (!closing) ReconcileSessionLoss();
            }
        }

        private async void MeasureDiagnosticNow() {
            await MeasureDiagnosticAsync();
        }

        private async void DiagnosticsTimer_Tick(object sender, EventArgs e) {
            // While the page is visible the view refreshes on every tick. A probe runs only when
            // none is in progress and the next probe time has been reached.
            if (closing || !diagnosticsPage.Visible || !WorkspaceSession) return;
            RefreshDiagnosticView();
            if (!offlineTests && !diagnosticBusy && DateTime.UtcNow >= nextDiagnosticProbeUtc)
                await MeasureDiagnosticAsync();
        }

    }
}
