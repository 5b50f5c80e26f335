/*
 * Logs in, runs a diagnostic connection probe every 30 seconds at most, wires form events, and
 * runs the background loop that receives event packets and hands them to the UI thread. A shared
 * generation counter ties each login and poll run to an epoch, so work that finishes after a
 * logout, a newer login or form closing is dropped instead of touching the views. Login verifies
 * the installation, signs in, loads preferences, then loads the dogtag, re-checking the epoch
 * after each await. The poll loop prefers a stream, falls back to plain polling for 30 seconds
 * after a stream failure, and backs off between failed attempts.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarnoRa
{
    internal sealed partial class MainForm : Form
    {
        private async Task RunDiagnosticTransportAsync()
        {
            if (closing || !WorkspaceSession || diagnosticBusy ||
                DateTime.UtcNow < nextDiagnosticProbeUtc) return;
            // Snapshot of the diagnostics revision; a failure is reported only if no other
            // diagnostics change has happened since.
            int probeRevision = diagnostics.Revision;
            diagnosticBusy = true;
            // The next-probe time is set before the await, so a failed or cancelled probe also
            // waits 30 seconds before another can start.
            nextDiagnosticProbeUtc = DateTime.UtcNow.AddSeconds(30);
            CancellationTokenSource cancellation = new CancellationTokenSource();
            // Published so other code can cancel the probe; the finally block only clears it if it
            // still refers to this run's source.
            diagnosticCancellation = cancellation;
            RefreshDiagnosticView();
            double connectionLatency;
            try
            {
                connectionLatency = await Task.Run(
                    () => portal.MeasureConnection(cancellation.Token));
                // A latency that arrives after closing, cancellation or session loss is discarded.
                if (!closing && !cancellation.IsCancellationRequested && WorkspaceSession)
                    diagnostics.Probe(probeRevision, connectionLatency);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                if (!closing && !cancellation.IsCancellationRequested &&
                    diagnostics.Revision == probeRevision)
                {
                    diagnostics.ProbeFailed(probeRevision, error);
                    ApiException api = error as ApiException;
                    // An identity error, or an API error that needs a new login, ends the session
                    // rather than only marking the probe failed.
                    if (error is IdentityException || (api != null &&
                        api.RequiresReauthentication))
                        StopForIdentity("登录或权限已失效，请重新登录。");
                }
            }
            finally
            {
                // If other code has already replaced or cleared the field, the busy flag is left
                // alone so its state is not overwritten.
                if (ReferenceEquals(diagnosticCancellation, cancellation))
                {
                    diagnosticCancellation = null;
                    diagnosticBusy = false;
                }
                cancellation.Dispose();
                if (!closing)
                {
                    // Runs after every probe outcome, including cancellation, so a session lost
                    // during the probe is handled.
                    ReconcileSessionLoss();
                    RefreshDiagnosticView();
                }
            }
        }

        private async void OnPreferenceChanged(object sender, EventArgs e)
        {
            // Changes made while preferences are applied in code are not saved back.
            if (applyingPreferences) return;
            await SavePreferenceAsync();
        }

        private async void OnPreferencesRequested(object sender, EventArgs e)
        {
            await LoadPreferencesAsync();
        }

        private async void OnLoginClick(object sender, EventArgs e)
        {
            await LoginAsync();
        }

        private async void OnLogoutClick(object sender, EventArgs e)
        {
            await LogoutAsync();
        }

        private async void OnToggleClick(object sender, EventArgs e)
        {
            // A running poll task means the button pauses listening; otherwise it starts
            // listening.
            if (pollTask != null) await PollSafeAsync("已暂停监听");
            else Start();
        }

        private async void OnLoginKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return || !login.Enabled) return;
            // Stops the Enter key from also reaching the focused control.
            e.SuppressKeyPress = true;
            await LoginAsync();
        }

        private async Task LoginAsync()
        {
            if (busy || signingOut || closing || portal.Authenticated) return;
            string user=username.Text.Trim();
            // The password box is cleared as soon as it is read, whether or not login succeeds.
            string secret=password.Text; password.Clear();
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(secret)) { State("请输入账号与密码。", true); return; }
            // Each attempt takes a new epoch; unchecked lets the counter wrap instead of throwing,
            // and any later increment marks this attempt stale.
            workspaceOpened = false; ClearPrivateViews(); busy = true; int epoch=unchecked(++generation);
            sessionCancellation=new CancellationTokenSource(); UpdateControls(); State("校验版本并登录…", false);
            try
            {
                var token = sessionCancellation.Token;
                // Verification is skipped when offline tests are on; both calls run off the UI
                // thread and share the session token.
                await Task.Run(() => { if (!offlineTests) ReleaseVerifier.VerifyCurrentInstallation(token); portal.Login(user, secret, token); });
                if (closing || epoch != generation || !portal.Authenticated) return;
                workspaceOpened = true; ShowAccount(); UpdateControls(); State("已登录", false); lastEvent.Text = "";
                // The session is re-checked between the two loads because the preference await can
                // end it.
                await LoadPreferencesAsync(); if (closing || epoch != generation || !WorkspaceSession) return; await LoadDogtagAsync(true);
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                // A failure from a superseded attempt is ignored so it cannot clear a newer
                // session.
                if (closing || epoch != generation) return;
                portal.Clear(); workspaceOpened = false; ClearPrivateViews();
                State(error.Message, true);
            }
            finally
            {
                secret = null;
                // Only the current attempt clears busy and disposes the source, leaving a newer
                // attempt's state intact.
                if (!closing && epoch == generation) { busy = false;
                if (sessionCancellation != null) sessionCancellation.Dispose(); sessionCancellation = null; UpdateControls(); }
            }
        }

        // PollLoop 作为无界面线程运行；任何 UI 改写统一交回主线程。
        private async Task PollLoopAsync(int epoch, EventGate gate, CancellationToken token)
        {
            int failures = 0;
            // Bumped on every reset or disconnect; UI callbacks queued earlier compare against it
            // and are dropped once stale.
            int streamRevision = 0;
            int diagnosticEpoch = diagnostics.Revision;
            // Null means the stream may be used; it starts timing after a stream failure, and
            // polling is used until 30 seconds pass.
            Stopwatch streamRotation = null;
            Stopwatch identitySync = Stopwatch.StartNew();
            Action<EventPacket, double, bool> accept = delegate (
                EventPacket packet, double transit, bool streaming)
            {
                // The first packet before the gate has a baseline is treated as a reset.
                bool firstProjection = !gate.HasBaseline;
                FeedbackBatch batch=gate.Accept(packet);
                if (batch!=null)
                {
                    // Expiry times move earlier by the transit time, capped at 60000 ms: a 250 ms
                    // transit expires 250 ms sooner, and a 90 s transit only 60 s sooner.
                    batch.ExpiresUtc=batch.ExpiresUtc.AddMilliseconds(-Math.Min(60000,transit));
                    foreach(var opponent in batch.Opponents)
                        opponent.ExpiresUtc=opponent.ExpiresUtc.AddMilliseconds(-Math.Min(60000,transit));
                }
                // Any accepted packet clears the failure count, so the next error backs off from 1
                // second again.
                bool reset = firstProjection || packet.Reset; failures = 0;
                token.ThrowIfCancellationRequested();
                diagnostics.ObservePacket(diagnosticEpoch, streaming, reset, gate.NewEventCount, gate.ExpiredEventCount, gate.LastEventWaitMilliseconds);
                if (reset) Interlocked.Increment(ref streamRevision);
                int packetRevision = streamRevision;
                OnUi(epoch, delegate {
                    // CompareExchange with 0 and 0 is an atomic read; a reset or disconnect queued
                    // after this packet discards it.
                    if (packetRevision != Interlocked.CompareExchange(ref streamRevision, 0, 0)) return;
                    if (reset) { ClearFeedback(); lastEvent.Text = ""; }
                    State(streaming ? "监听中 · 实时推送" : "监听中 · 备用连接", false);
                    if (batch != null) Present(batch);
                });
            };
            while (!token.IsCancellationRequested)
            {
                // Pause between successful polls; a finished stream replaces it with its own
                // delay.
                int delay = 250;
                bool useStream = streamRotation == null ||
                    streamRotation.Elapsed.TotalSeconds >= 30;
                try
                {
                    // The account is refreshed at most once a minute, then redrawn on the UI
                    // thread.
                    if (identitySync.Elapsed.TotalSeconds >= 60)
                    {
                        portal.RefreshAccount(token);
                        identitySync.Restart();
                        OnUi(epoch,ShowAccount);
                    }
                    if (useStream)
                    {
                        // Counts packets seen on this stream; its delay is used after the stream
                        // ends normally.
                        StreamReconnectTiming rotation = new StreamReconnectTiming(null);
                        portal.StreamEvents(gate.Cursor, token,
                            delegate (EventPacket packet, double transit)
                            {
                                rotation.ObservePacket();
                                accept(packet, transit, true);
                            });
                        token.ThrowIfCancellationRequested();
                        // A stream that ended without error is rotated and opened again on the
                        // next pass.
                        diagnostics.Rotate(diagnosticEpoch);
                        streamRotation = null;
                        delay = rotation.DelayMilliseconds;
                    }
                    else
                    {
                        // For polling, transit is the whole request round trip.
                        Stopwatch transport=Stopwatch.StartNew();
                        EventPacket packet = portal.Events(gate.Cursor, token);
                        transport.Stop();
                        accept(packet,transport.Elapsed.TotalMilliseconds,false);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (IdentityException error)
                {
                    // An identity error stops the loop for good and hands the stop to the UI
                    // thread.
                    diagnostics.Disconnect(diagnosticEpoch, error);
                    Interlocked.Increment(ref streamRevision);
                    OnUi(epoch,delegate { StopForIdentity(error.Message); });
                    break;
                }
                catch (ApiException error)
                {
                    // Errors raised by cancellation end the loop quietly.
                    if (token.IsCancellationRequested) break;
                    diagnostics.Disconnect(diagnosticEpoch, error);
                    if (error.RequiresReauthentication)
                    {
                        Interlocked.Increment(ref streamRevision);
                        OnUi(epoch,delegate { StopForIdentity(error.Message); }); break;
                    }
                    // A stream failure switches to polling for the next 30 seconds.
                    if (useStream) streamRotation = Stopwatch.StartNew();
                    // The gate is disconnected and the revision bumped so packets already queued
                    // for the UI are discarded.
                    gate.Disconnect(); Interlocked.Increment(ref streamRevision);
                    failures = Math.Min(5, failures + 1);
                    // Backoff doubles per failure and is capped: 1, 2, 4, 8, then 15 seconds,
                    // since failures stop at 5 and 16 is cut to 15.
                    int seconds = Math.Min(15, 1 << (failures - 1));
                    OnUi(epoch,delegate {
                        ClearFeedback();
                        State("连接中断 · " + seconds + " 秒后重试", true);
                        lastEvent.Text = Theme.Clip(error.Message, 90);
                    });
                    delay = seconds * 1000;
                }
                catch (Exception error)
                {
                    // Same backoff as API errors, but with no re-authentication check and no raw
                    // error text shown.
                    if (token.IsCancellationRequested) break;
                    diagnostics.Disconnect(diagnosticEpoch, error);
                    if (useStream) streamRotation = Stopwatch.StartNew();
                    gate.Disconnect(); Interlocked.Increment(ref streamRevision);
                    failures = Math.Min(5, failures + 1); int seconds = Math.Min(15, 1 << (failures - 1));
                    OnUi(epoch,delegate { ClearFeedback(); State("数据异常 · " + seconds + " 秒后重试", true); });
                    delay = seconds * 1000;
                }
                // The wait is cancellable, so stopping does not have to wait out a 15 second
                // backoff.
                try { await Task.Delay(delay, token); } catch (OperationCanceledException) { break; }
            }
        }
    }
}
