/*
 * Runs scripted calls against the official site through a browser bridge, one browser turn at a
 * time. Each script is built lazily and read by the bridge from a per-call cache entry that
 * expires when the call ends. Fee queries go through a pending-task map keyed by browser, account
 * and environment, so a second query for the same key is refused while the first runs, even after
 * the caller has timed out. Replies are checked for a changed browser or environment, normalised
 * to a state envelope, and logged with start, prepared and finished diagnostics. The session probe
 * reuses this path as a non-query user-script call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialBrowserTransport
        {
            /// <summary>
            /// Probes whether the current login is still valid after a timeout by issuing one
            /// read-only GET from the page. It first asks TargetAsync to locate the tab. Only the
            /// answer target_selected continues; any other answer becomes the reply state with
            /// requestSent false, so nothing is fetched.
            /// </summary>
            internal async Task<OfficialBrowserReply> CheckTimedOutSessionAsync(OfficialRequestContext scope, CancellationToken cancel)
            {
                scope.ReportStage("login:session_checking");
                string located = await TargetAsync("locate", scope, cancel, false).ConfigureAwait(false);
                if (located != "target_selected") return new OfficialBrowserReply("{\"state\":" + Quote(located) + ",\"requestSent\":false}");
                // Runs as a main-channel, isolated user-script call with a 5000 ms bridge timeout.
                // It is not a query, so it bypasses the pending-query map. persistSession is
                // false, so an environment learned here is not saved.
                var reply = await CallAsync(delegate
                {
                    // The expiry placeholder is replaced when the bridge reads the script, with
                    // now plus 5 seconds in Unix milliseconds. The script refuses to start after
                    // that moment and aborts its fetch at min(3500, remaining). Started 2 s after
                    // being built, it gets a 3000 ms abort timer.
                    return @"//.js
// Read-only timeout recovery probe. Runs in USER_SCRIPT; never returns identity data.
// /connect/user is the website's own GET session endpoint (chunk-common.fba77062.js).
(async function () {
  const operation = 'session_check';
  const base = 'https://cpquery.cponline.cnipa.gov.cn';
  const official = location.protocol === 'https:' &&
    (location.hostname === 'cponline.cnipa.gov.cn' || location.hostname.endsWith('.cponline.cnipa.gov.cn'));
  const result = (state, extra = {}) => ({ state, requestSent: false, ...extra });
  if (!official) return result('wrong_page');
  if (location.origin === base && location.pathname === '/user/login' ||
      document.querySelector('.loginBg input[placeholder=""请输入密码""],.login-content input[placeholder=""请输入密码""]'))
    return result('login_page');
  if (location.origin !== base) return result('page_loading');
  let token, userType, userId;
  try {
    token = (localStorage.getItem('ACCESS_TOKEN') || '').replace(/^Bearer\s+/i, '').trim();
    userType = (localStorage.getItem('USER_TYPE') || '').trim();
    userId = (localStorage.getItem('USER_ID') || '').trim();
  } catch (_) { return result('storage_unavailable'); }
  if (!token || !userType) return result('token_missing');
  if (token.length > 8192 || userType.length > 64 || userId.length > 256 || /[\r\n]/.test(token + userType + userId))
    return result('session_check_unavailable');
  const expires = Number('__PM_SESSION_EXPIRES_UTC_MS__') || Date.now() + 5000;
  if (Date.now() >= expires) return result('session_check_unavailable');
  const controller = new AbortController();
  const timer = setTimeout(() => controller.abort(), Math.min(3500, expires - Date.now()));
  let started = false;
  try {
    const headers = { Authorization: 'Bearer ' + token, userType, Accept: 'application/json' };
    if (userId) headers.userId = userId;
    started = true;
    const response = await fetch(base + '/connect/user', { method: 'GET', headers,
      credentials: 'include', redirect: 'error', signal: controller.signal });
    const meta = { requestSent: true, httpStatus: response.status };
    if (response.status === 401) return result('token_expired', meta);
    if (response.status !== 200) return result('session_check_unavailable', meta);
    const body = await response.json();
    const code = Number(body && body.code);
    meta.serviceCode = Number.isSafeInteger(code) ? code : null;
    if (code === 401) return result('token_expired', meta);
    // Observed endpoint rejection. Do not treat arbitrary 5xx/business errors as login expiry.
    if (code === 50004 && body.msg === '用户不存在') return result('session_user_unavailable', meta);
    return result(code === 200 ? 'session_check_ready' : 'session_check_unavailable', meta);
  } catch (_) { return result('session_check_unavailable', { requestSent: started }); }
  finally { clearTimeout(timer); }
})();
"
                        .Replace("__PM_SESSION_EXPIRES_UTC_MS__", OfficialHttpScheduler.UnixMilliseconds(DateTime.UtcNow.AddSeconds(5)).ToString(CultureInfo.InvariantCulture));
                }, scope.BrowserSession, false, 5000, scope, cancel, false, false, false, false, true).ConfigureAwait(false);
                // serviceCode is left null when absent or when the script sent null for a
                // non-integer code. The transport counts as uncertain when the bridge failed or
                // requestSent is missing. Only session_check_ready counts as success.
                scope.Diagnostic(new OfficialQueryDiagnosticEvent{ EventName = "response_received", Stage = "session", Path = "/connect/user", BridgeCallId = reply.BridgeCallId, TransportChannel = "user_script", RawState = reply.State, HttpStatus = reply.Integer("httpStatus"), ServiceCode = string.IsNullOrEmpty(reply.Text("serviceCode")) || reply.Text("serviceCode") == "null" ? (int?)null : reply.Integer("serviceCode"), RequestSent = reply.True("requestSent"), TransportUncertain = reply.State == "bridge_failed" || !reply.Boolean("requestSent").HasValue, Outcome = reply.State == "session_check_ready" ? "success" : "failure", WriteResult = "preserved" });
                return reply;
            }
            internal static int QueryTimeoutMilliseconds(int seconds)
            {
                // Clamps the timeout to 5–20 seconds. For example, 3 gives 5000 ms, 30 gives 20000
                // ms and 12 gives 12000 ms.
                return Math.Max(5, Math.Min(20, seconds)) * 1000;
            }
            /// <summary>
            /// One unfinished query task per browser, account and environment, shared by every
            /// transport of this process; pendingGate guards the map.
            /// </summary>
            static readonly object pendingGate = new object();
            static readonly Dictionary<string, Task> pendingQueries = new Dictionary<string, Task>(StringComparer.Ordinal);
            /// <summary>
            /// At most one query may be in flight for each combination of browser, account and
            /// environment.
            /// </summary>
            static string PendingKey(OfficialRequestContext scope)
            { return scope.Browser + "|" + scope.AccountId + "|" + scope.AccountEnvironment; }
            /// <summary>
            /// Throws query_bridge_busy only while an earlier task for the key is unfinished; a
            /// completed entry still in the map does not block. The lock is reentrant, so
            /// StartQuery can call this while already holding it.
            /// </summary>
            internal static void CheckPending(OfficialRequestContext scope)
            { lock (pendingGate) { Task old; if (pendingQueries.TryGetValue(PendingKey(scope), out old) && !old.IsCompleted) throw new OfficialLoginStoppedException("query_bridge_busy"); } }
            static Task<IDictionary<string, object>> StartQuery(OfficialRequestContext scope, Func<Task<IDictionary<string, object>>> start)
            {
                // The busy check and the insert share one lock, so two callers cannot both pass
                // the check and start parallel queries for the same key.
                lock (pendingGate) {
                    CheckPending(scope); string identity = PendingKey(scope);
                    var task = Task.Run(start); pendingQueries[identity] = task;
                    // Reading the Exception marks a faulted task as observed. The entry is removed
                    // only if it is still this task, so a stale continuation never drops a newer
                    // query's entry.
                    task.ContinueWith(delegate(Task<IDictionary<string, object>> done)
                    { GC.KeepAlive(done.Exception); lock (pendingGate) { Task current; if (pendingQueries.TryGetValue(identity, out current) && ReferenceEquals(current, done)) pendingQueries.Remove(identity); } }, TaskScheduler.Default);
                    return task;
                }
            }
            /// <summary>
            /// Polls rather than awaiting directly so control checks run at least every 100 ms. On
            /// timeout the underlying task keeps running and stays registered, so later queries for
            /// the same key get query_bridge_busy until it finishes.
            /// </summary>
            internal static async Task<IDictionary<string, object>> AwaitQueryAsync(Task<IDictionary<string, object>> pending, int milliseconds, OfficialRequestContext scope, CancellationToken cancel)
            {
                Stopwatch clock = Stopwatch.StartNew();
                while (!pending.IsCompleted) {
                    scope.CheckControl(cancel);
                    if (clock.ElapsedMilliseconds >= milliseconds) throw new TimeoutException("query_bridge_timeout");
                    // Waits at most 100 ms, or less near the deadline: with 10000 ms allowed and
                    // 9950 elapsed, it waits 50 ms. A cancelled delay only ends WhenAny; it does
                    // not throw here, so the loop returns to the control check.
                    await Task.WhenAny(pending, Task.Delay((int)Math.Min(100, Math.Max(1, milliseconds - clock.ElapsedMilliseconds)), cancel)).ConfigureAwait(false);
                }
                return await pending.ConfigureAwait(false);
            }
            readonly Dictionary<string, string> timeoutRecoveryJobs = new Dictionary<string, string>();
            public OfficialBrowserTransport(IStepContext context) { this.context = context; }
            /// <summary>
            /// Control is checked before and after the launch. The result is true only when the
            /// bridge returns a launched value that converts to true; a null result gives false.
            /// </summary>
            public async Task<bool> LaunchChromeAsync(string executable, string arguments, OfficialRequestContext scope, CancellationToken cancel)
            {
                scope.CheckControl(cancel);
                var result = await ActionEntry.RunSpCompatAsync(context, "启动官网Chrome(无需扩展)",
                    new Dictionary<string, object> { { "executablePath", executable }, { "launchArguments", arguments } }).ConfigureAwait(false);
                scope.CheckControl(cancel);
                object launched; return result != null && result.TryGetValue("launched", out launched) && Convert.ToBoolean(launched);
            }
            public static string Quote(string value)
            {
                // RFC 8259 strings must not contain raw control characters, and escaping
                // only a few of them still emits broken JSON for the rest.  Escape every
                // code point outside printable ASCII so the envelope always parses.
                StringBuilder builder = new StringBuilder("\"");
                string text = value ?? "";
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '"' || c == '\\') builder.Append('\\').Append(c);
                    else if (c < 0x20 || c > 0x7e) builder.Append("\\u").Append(((int)c).ToString("x4"));
                    else builder.Append(c);
                }
                return builder.Append('"').ToString();
            }
            public async Task<OfficialBrowserReply> CallAsync(Func<string> factory, OfficialBrowserSession session, bool background, int timeout,
                OfficialRequestContext scope, CancellationToken cancel, bool query, bool allowTargetRecovery = false, bool allowConnectionBootstrap = false, bool persistSession = true, bool isolatedScript = false)
            {
                // The turn serialises browser calls for this action and is always disposed once
                // the inner call ends or throws. A null turn is allowed.
                OfficialV1BrowserTurn turn = await OfficialV1BrowserTurn.AcquireAsync(context.ActionId, scope, cancel).ConfigureAwait(false);
                try { return await CallCoreAsync(factory, session, background, timeout, scope, cancel, query, allowTargetRecovery, allowConnectionBootstrap, persistSession, isolatedScript, turn).ConfigureAwait(false); }
                finally { if (turn != null) turn.Dispose(); }
            }
            /// <summary>
            /// A page call on the main channel: not a query, no target recovery or connection
            /// bootstrap, and an environment learned from the reply is saved with the session.
            /// </summary>
            public Task<OfficialBrowserReply> CallAsync(Func<string> factory, OfficialBrowserSession session, bool background, int timeout,
                OfficialRequestContext scope, CancellationToken cancel)
            {
                return CallAsync(factory, session, background, timeout, scope, cancel, false);
            }
            async Task<OfficialBrowserReply> CallCoreAsync(Func<string> factory, OfficialBrowserSession session, bool background, int timeout,
                OfficialRequestContext scope, CancellationToken cancel, bool query, bool allowTargetRecovery, bool allowConnectionBootstrap, bool persistSession, bool isolatedScript, OfficialV1BrowserTurn turn)
            {
                // Every guard runs before anything is sent: control state, a busy query for the
                // same key, a dead managed browser, or a session bound to a different browser.
                scope.CheckControl(cancel);
                CheckPending(scope);
                if (scope.ManagedBrowserProcess != null && !scope.ManagedBrowserProcess.IsAlive)
                    throw new OfficialLoginStoppedException("managed_browser_unavailable");
                if (session != null && OfficialManagedBrowser.NormalizeBrowser(session.Browser) != scope.Browser)
                    throw new OfficialLoginStoppedException("target_browser_changed");
                // When the account has an environment, a known but different session environment
                // stops the call. With no session at all, a session is created bound to the
                // account environment, so the bridge verifies it.
                if (!string.IsNullOrEmpty(scope.AccountEnvironment))
                {
                    if (session != null && session.EnvironmentKnown && session.Environment != scope.AccountEnvironment) throw new OfficialLoginStoppedException("target_environment_changed");
                    if (session == null) session = new OfficialBrowserSession { Browser = scope.Browser, Environment = scope.AccountEnvironment, EnvironmentKnown = true };
                }
                // The script is not passed to the bridge directly. It is cached under a fresh key
                // that the bridge reads through cacheKey, and the key is removed in the finally
                // block.
                string key = "patent.login.bridge." + Guid.NewGuid().ToString("N");
                string name = query ? "查询官网费用(浏览器会话)" : "官网浏览器操作(安全)";
                string callId = Guid.NewGuid().ToString("N"); scope.LastBridgeCallId = callId; Stopwatch elapsed = Stopwatch.StartNew();
                OfficialBrowserReply observedReply = null; string observedEnvelope = ""; string exceptionType = ""; bool? executed = null; bool resultPresent = false; int factoryActive = 1;
                scope.Diagnostic(new OfficialQueryDiagnosticEvent{ EventName = "bridge_started", BridgeCallId = callId, Stage = query ? scope.QueryStage : "session", TransportChannel = background ? "background" : (isolatedScript ? "user_script" : "main"), SubprogramName = name, BoundTargetPresent = session != null && session.TabId > 0, EnvironmentBound = (session != null && session.EnvironmentKnown) || scope.ManagedBrowserProcess != null, Outcome = "info" });
                // CompareExchange with 1, 1 only reads factoryActive. Once the finally block sets
                // it to 0, any late read of the cache entry throws bridge_factory_expired instead
                // of producing a script.
                try { context.WriteCache(key, (Func<string>)delegate { if (Interlocked.CompareExchange(ref factoryActive, 1, 1) == 0) throw new InvalidOperationException("bridge_factory_expired"); scope.CheckControl(cancel); string script = factory(); scope.Diagnostic(new OfficialQueryDiagnosticEvent{ EventName = "bridge_prepared", BridgeCallId = callId, Stage = query ? scope.QueryStage : "session", SubprogramName = name, TransportChannel = background ? "background" : (isolatedScript ? "user_script" : "main"), BridgeDurationMs = elapsed.ElapsedMilliseconds, Outcome = "info" }); return script; }, 300);
                    IDictionary<string, object> result = null;
                    try
                    {
                        // The tab id is empty when none is bound. Environment verification is
                        // requested when the session's environment is known or non-empty. Target
                        // recovery is allowed only for background non-query calls.
                        var bridgeInputs = new Dictionary<string, object>
                        {
                            { "browserKind", OfficialManagedBrowser.NormalizeBrowser(scope.Browser) },
                            { "mainProcessId", scope.ManagedBrowserProcess == null ? 0 : scope.ManagedBrowserProcess.Id },
                            { "cacheKey", key },
                            { "targetTabId", session == null || session.TabId <= 0 ? "" : session.TabId.ToString(CultureInfo.InvariantCulture) },
                            { "expectedEnvironment", session == null ? "" : session.Environment },
                            { "background", background },
                            { "timeoutMs", timeout },
                            { "verifyEnvironment", session != null && (session.EnvironmentKnown || !string.IsNullOrEmpty(session.Environment)) },
                            { "expectedWindowId", session == null ? 0 : session.WindowId },
                            { "allowTargetRecovery", background && !query && allowTargetRecovery }
                        };
                        // Connection bootstrap is sent only for non-query calls, and is true only
                        // for background ones.
                        if (!query) bridgeInputs.Add("allowConnectionBootstrap", background && allowConnectionBootstrap);
                        if (isolatedScript) bridgeInputs.Add("isolatedScript", true);
                        if (query)
                        {
                            scope.ReportStage("query_wait:" + scope.QueryStage);
                            // Query calls are registered in the pending map and given an extra
                            // 5000 ms over the bridge timeout. A 5000 ms timeout, for example,
                            // waits up to 10000 ms.
                            Task<IDictionary<string, object>> pending = StartQuery(scope, delegate { return ActionEntry.RunSpCompatAsync(context, name, bridgeInputs); });
                            if (turn != null) turn.HoldUntil(pending);
                            result = await AwaitQueryAsync(pending, timeout + 5000, scope, cancel).ConfigureAwait(false);
                        }
                        else
                        {
                            Task<IDictionary<string, object>> pending = ActionEntry.RunSpCompatAsync(context, name, bridgeInputs);
                            if (turn != null) turn.HoldUntil(pending); result = await pending.ConfigureAwait(false);
                        }
                    }
                    catch (Exception bridgeError)
                    {
                        // A failed query leaves its outcome unknown, so it is marked as uncertain
                        // transport and recorded as not attempted before stopping.
                        if (query)
                        {
                            scope.UnknownTransport = true; scope.CommitManual(DateTime.UtcNow);
                            scope.Record(new OfficialQueryDiagnosticEvent{ TimeUtc = DateTime.UtcNow, JobId = scope.JobId, PatentKey = scope.Key, RequestId = Guid.NewGuid().ToString("N"), Stage = scope.QueryStage, Path = OfficialRequestContext.PathFor(scope.QueryStage), TransportUncertain = true, RawState = "bridge_failed", ExceptionType = bridgeError.GetBaseException().GetType().Name, SubprogramName = name, Outcome = "failure", FailureKind = "unknown" }, "not_attempted", "preserved");
                        }
                        if (!query) scope.LoginEvent("bridge_failed", "browser_call", null, bridgeError, name, "", "", null, null, null, "");
                        // Pause and cancellation pass through unchanged. A query timeout becomes
                        // query_bridge_timeout, and every other error becomes bridge_failed.
                        if (bridgeError is OfficialPauseBeforeRequestException || bridgeError is OperationCanceledException) throw;
                        throw new OfficialLoginStoppedException(bridgeError is TimeoutException && query ? "query_bridge_timeout" : "bridge_failed");
                    }
                    // Queries skip this second control check, so a reply that has already arrived
                    // is still processed.
                    if (!query) scope.CheckControl(cancel);
                    { bool value; if (result != null && result.TryGetValue("bridgeOk", out object bridgeOk) && bool.TryParse(Convert.ToString(bridgeOk), out value)) executed = value; }
                    // A result without a response key is a bridge failure; for queries it also
                    // marks the transport uncertain.
                    object response; if (result == null || !result.TryGetValue("response", out response))
                    {
                        if (query) { scope.UnknownTransport = true; scope.CommitManual(DateTime.UtcNow); }
                        throw new OfficialLoginStoppedException("bridge_failed");
                    }
                    // A null response gives an empty envelope and leaves resultPresent false for
                    // the finish diagnostic.
                    resultPresent = response != null; string envelope = Convert.ToString(response) ?? ""; observedEnvelope = envelope; OfficialBrowserReply reply = new OfficialBrowserReply(envelope);
                    observedReply = reply;
                    if (result.TryGetValue("environment", out object environment))
                    {
                        string observed = Convert.ToString(environment) ?? "";
                        reply.Environment = observed;
                        // The reported environment is compared only when the bridge succeeded. A
                        // mismatch with a known or non-empty expectation stops the call. An
                        // unknown environment is adopted and saved unless persistSession is false.
                        if (session != null && result.TryGetValue("bridgeOk", out object ok) && Convert.ToBoolean(ok))
                        {
                            if ((session.EnvironmentKnown || !string.IsNullOrEmpty(session.Environment)) && observed != session.Environment)
                                throw new OfficialLoginStoppedException("target_environment_changed");
                            if (!session.EnvironmentKnown)
                            {
                                session.Environment = observed; session.EnvironmentKnown = true;
                                if (persistSession) scope.SaveSession(session);
                            }
                        }
                    }
                    if (result.TryGetValue("bridgeOk", out object bridgeSucceeded) && !Convert.ToBoolean(bridgeSucceeded))
                    {
                        if (query)
                        {
                            if (reply.State == "bridge_failed" || string.IsNullOrEmpty(reply.Text("state")))
                            {
                                // A stateless or bridge_failed query reply within 500 ms of the
                                // timeout is treated as a timeout. For example, with a 5000 ms
                                // timeout, 4600 ms elapsed meets the 4500 threshold.
                                if (elapsed.ElapsedMilliseconds >= timeout - 500)
                                {
                                    scope.UnknownTransport = true;
                                    scope.CommitManual(DateTime.UtcNow); throw new OfficialLoginStoppedException("query_bridge_timeout");
                                }
                            }
                        }
                        // Missing/invalid response is bridge failure, not proof that the queried service returned
                        // an unproven business state. Normal bridge errors keep the browser caller's envelope.
                        if (string.IsNullOrEmpty(reply.Text("state")) || (query && reply.State == "bridge_failed"))
                        {
                            // The reply is replaced by a bare bridge_failed envelope. Non-query
                            // calls also state requestSent false, since no query reached the
                            // service.
                            if (query) { scope.UnknownTransport = true; scope.CommitManual(DateTime.UtcNow); }
                            reply = new OfficialBrowserReply(query ? "[{\"state\":\"bridge_failed\"}]" : "[{\"state\":\"bridge_failed\",\"requestSent\":false}]");
                        }
                    }
                    // Failed non-query calls are logged under a category chosen from the reply
                    // state; any unlisted state falls back to browser_call.
                    if (result.TryGetValue("bridgeOk", out bridgeSucceeded) && !Convert.ToBoolean(bridgeSucceeded) && !query)
                        scope.LoginEvent(reply.State, reply.State == "connection_metadata_unavailable" ? "connection_metadata" : (reply.State == "target_lookup_failed" ? "target_lookup" : (reply.State == "target_identity_mismatch" ? "target_validation" : "browser_call")), null, null, name, "", "", null, null, null, "");
                    // The call id and elapsed time are stamped on every reply that returns
                    // normally.
                    reply.BridgeCallId = callId; reply.BridgeElapsedMilliseconds = elapsed.ElapsedMilliseconds;
                    return reply;
                }
                catch (Exception firstError) { exceptionType = firstError.GetBaseException().GetType().Name; throw; }
                finally { Interlocked.Exchange(ref factoryActive, 0); scope.Diagnostic(new OfficialQueryDiagnosticEvent{ EventName = "bridge_finished", BridgeCallId = callId, Stage = query ? scope.QueryStage : "session", TransportChannel = background ? "background" : (isolatedScript ? "user_script" : "main"), SubprogramName = name, BridgeDurationMs = elapsed.ElapsedMilliseconds, ExecutionSucceeded = executed, ResultPresent = resultPresent, EnvelopeShape = OfficialBrowserReply.EnvelopeShape(observedEnvelope), EnvelopeLength = observedEnvelope.Length, RawState = observedReply == null ? "bridge_failed" : observedReply.State, ExceptionType = exceptionType, ConnectionOk = observedReply == null ? (bool?)null : observedReply.Boolean("connectionOk"), TargetLookupOk = observedReply == null ? (bool?)null : observedReply.Boolean("targetLookupOk"), TargetIdMatches = observedReply == null ? (bool?)null : observedReply.Boolean("targetIdMatches"), TargetWindowMatches = observedReply == null ? (bool?)null : observedReply.Boolean("targetWindowMatches"), EnvironmentMatches = observedReply == null ? (bool?)null : observedReply.Boolean("environmentMatches"), RequestSent = observedReply != null && observedReply.True("requestSent"), TransportUncertain = query && (scope.UnknownTransport || observedReply == null || observedReply.Boolean("requestSent") == null), Outcome = exceptionType.Length == 0 && executed != false && resultPresent ? "info" : "failure" }); try { context.RemoveCache(key); } catch (Exception error) { scope.LoginEvent("bridge_failed", "cache_cleanup", null, error, name, "", "", null, null, null, ""); } }
            }
            static string ReplacementFailed(OfficialRequestContext scope)
            {
                // Target readiness is marked unsent only when the transport outcome is known and
                // no login mutation was dispatched.
                scope.TargetReadinessUnsent = !scope.UnknownTransport && !scope.LoginMutationDispatched;
                return "target_page_replacement_failed";
            }
        }
    }
}
