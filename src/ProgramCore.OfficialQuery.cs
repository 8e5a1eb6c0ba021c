/*
 * Carries the per-request state for one official-site patent query and turns browser bridge
 * replies into diagnostic events. The request context is built with a job, a number, a pacing
 * scheduler and a diagnostics sink. Each request first passes BeforeAsync, which waits for the
 * account and the scheduler's gap. ReadAttempt then parses the reply envelope, commits the start
 * time to the scheduler and classifies any failure, and Record stamps the parse and write results
 * before logging. Login, target and page events are mapped to outcome categories and all go
 * through Diagnostic. The coordinator holds the store, scheduler, cancellation and lane state for
 * a queue run.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Xml.Serialization;

using System.Security.Cryptography;

namespace PatentRuntime {
public static partial class ProgramCore {
  public sealed partial class OfficialRequestContext {
    /// <summary>
    /// Diagnostic stamps AccountId onto any event whose own account is empty, so events read
    /// "legacy" until another account is assigned here.
    /// </summary>
    public string ApplicantSearchName = "", AccountId = "legacy";
    public string AccountEnvironment = "";
    public string Browser = "chrome";
    /// <summary>
    /// Ordinal comparison, so ids that differ only in case are kept as separate entries.
    /// </summary>
    public readonly HashSet<string> AttemptedAccountIds = new HashSet<string>(StringComparer.Ordinal);
    public string ChromeProfileDirectory = "";
    private readonly HashSet<string> connectionBootstraps = new HashSet<string>(StringComparer.Ordinal);
    public string LastBridgeCallId = "", QueryStage = "";
    public string AuthTrigger = "";
    public string LastLoginState = "", LastInspectedPageState = "";
    public string InstalledLoginBaselineIds = "", InstalledLoginEnvironment = "";
    /// <summary>
    /// SavedStage appends here only once per stage, so the list keeps the order in which each stage
    /// first completed.
    /// </summary>
    public List<string> CompletedStages = new List<string>();
    /// <summary>
    /// ReadAttempt copies this into RetryReason when a server retry count is set and the attempt's
    /// stage equals the retry stage.
    /// </summary>
    public string TransientRetryReason = "server_5xx";
    public int RequestGapSeconds = 2;
    /// <summary>
    /// ReportStage keeps a null stage here as an empty string, although the stage callback still
    /// receives the original value.
    /// </summary>
    internal string CurrentReportedStage = "";
    public readonly string JobId, Number, Key, RunId;
    public bool Force, ForceMetadata;
    private readonly OfficialHttpScheduler scheduler;
    private readonly OfficialQueryDiagnostics logs;
    private readonly Action<string> stageChanged;
    private readonly Func<bool> stop;
    private bool _sessionPersisted;
    private OfficialBrowserSession _persistedSession;
    /// <summary>
    /// Raised when a changed browser binding or a completed stage should be persisted with the job
    /// item.
    /// </summary>
    public Action<OfficialBrowserSession> SessionSaved;
    public Action<string> StageSaved;
    /// <summary>
    /// How many server-error retries the current attempt of ServerRetryStage has used.
    /// </summary>
    public int ServerRetry;
    public string ServerRetryStage = "";
    public OfficialLoginRecovery LoginRecovery;
    public OfficialBrowserSession BrowserSession;
    public OfficialManagedBrowserProcess ManagedBrowserProcess;
    public OfficialAccountRouter AccountRouter;
    public bool UnknownTransport, LoginAttempted, LoginVerified, RecheckAuthenticationOnly, ExplicitLoginRetry;
    public bool UseInstalledLoginAction, TargetReadinessUnsent, LoginMutationDispatched, FrozenQueryReplacementAttempted;
    public bool AnyBasicFailure;
    public Action AuthenticationAttemptStarted, AuthenticationVerified;
    public DateTime? AccountBlockedUntilUtc;
    public int ApplicantSearchPage;
    /// <summary>
    /// Set by the account router for a profile with a managed browser: the data folder under
    /// which PrepareBrowserAsync starts or reuses that account's browser. Empty otherwise.
    /// </summary>
    internal string ManagedBrowserDirectory = "";
    /// <summary>
    /// The login gate while this request holds the login turn; EnsureLoginTurnAsync sets it and
    /// ReleaseLoginTurn gives it back once.
    /// </summary>
    internal SemaphoreSlim LoginTurn;
    public OfficialRequestContext(string jobId, string number, bool force, OfficialHttpScheduler scheduler,
      OfficialQueryDiagnostics logs, Action<string> stageChanged, Func<bool> stop) {
      // Key comes from logs.PatentKey on the number, and RunId is read once here, so every event
      // from this context carries the run that was current when it was built.
      JobId = jobId; Number = number; Force = force; this.scheduler = scheduler; this.logs = logs; this.stageChanged = stageChanged; this.stop = stop;
      Key = logs.PatentKey(number);
      RunId = logs.CurrentRunId;
    }
    /// <summary>
    /// Fills only fields the caller left empty, so explicit values win; the RecoveryIntent default
    /// prefers verify_only over login_retry. The try/catch keeps a logging failure from breaking
    /// the query, and a null event is ignored.
    /// </summary>
    public void Diagnostic(OfficialQueryDiagnosticEvent e) {
      if (e == null) return;
      try {
        if (String.IsNullOrEmpty(e.AccountId)) e.AccountId = AccountId;
        if (String.IsNullOrEmpty(e.RunId)) e.RunId = RunId;
        if (String.IsNullOrEmpty(e.JobId)) e.JobId = JobId;
        if (String.IsNullOrEmpty(e.PatentKey)) e.PatentKey = Key;
        if (String.IsNullOrEmpty(e.EventName)) e.EventName = "checkpoint";
        if (String.IsNullOrEmpty(e.RecoveryIntent)) e.RecoveryIntent = RecheckAuthenticationOnly ? "verify_only" : ExplicitLoginRetry ? "login_retry" : "automatic";
        if (!e.Force.HasValue) e.Force = Force;
        logs.TryRecord(e);
      } catch { }
    }
    /// <summary>
    /// Stop is checked before the token, so when both a pause and a cancellation are pending the
    /// caller sees OfficialPauseBeforeRequestException rather than OperationCanceledException.
    /// </summary>
    public void CheckControl(CancellationToken cancel) {
      if (stop != null && stop()) throw new OfficialPauseBeforeRequestException();
      cancel.ThrowIfCancellationRequested();
    }
    public void ReportStage(string stage) { CurrentReportedStage = stage ?? ""; if (stageChanged != null) stageChanged(stage); }
    /// <summary>
    /// Waits out the account's cooldown or switch backoff in slices of at most one second, so a
    /// pause or cancellation still ends the wait; the block is cleared once it has passed.
    /// </summary>
    public async Task WaitForAccountAsync(CancellationToken cancel) {
      if (AccountBlockedUntilUtc.HasValue && AccountBlockedUntilUtc.Value > DateTime.UtcNow && stageChanged != null) stageChanged("waiting:account");
      while (AccountBlockedUntilUtc.HasValue && AccountBlockedUntilUtc.Value > DateTime.UtcNow) {
        CheckControl(cancel);
        await Task.Delay((int)Math.Max(1, Math.Min(1000, (AccountBlockedUntilUtc.Value - DateTime.UtcNow).TotalMilliseconds)), cancel).ConfigureAwait(false);
      }
      CheckControl(cancel);
      AccountBlockedUntilUtc = null;
    }
    /// <summary>
    /// Only a managed profile owns a browser process. Its process is started or reused once per
    /// request, and a binding from an earlier browser run keeps only its environment, because the
    /// tabs it names belong to a process that is gone. Other profiles use whatever browser the
    /// extension connects to; one with a chosen personal profile gets that profile started
    /// through the host's launch sub-program (at most once per 20 seconds), and without one
    /// nothing is started.
    /// </summary>
    public async Task PrepareBrowserAsync(CancellationToken cancel) {
      CheckControl(cancel);
      if (ManagedBrowserDirectory.Length == 0 && ChromeProfileDirectory.Length > 0) {
        OfficialBrowserTransport transport = LoginRecovery.Browser;
        string profile = ChromeProfileDirectory, kind = Browser;
        await Task.Run(() => OfficialManagedBrowser.EnsureProfileChrome(profile, (executable, arguments) =>
          transport.LaunchChromeAsync(executable, arguments, this, cancel).GetAwaiter().GetResult(), kind), cancel).ConfigureAwait(false);
        CheckControl(cancel);
      }
      if (ManagedBrowserDirectory.Length == 0 || (ManagedBrowserProcess != null && ManagedBrowserProcess.IsAlive)) return;
      OfficialManagedBrowser browser = new OfficialManagedBrowser(ManagedBrowserDirectory, Browser);
      string account = AccountId;
      OfficialManagedBrowserProcess process = await Task.Run(() => browser.Ensure(account, false, false, cancel,
        (state, error) => LoginEvent(state, "browser_call", null, error, "")), cancel).ConfigureAwait(false);
      CheckControl(cancel);
      ManagedBrowserProcess = process;
      if (BrowserSession != null && !process.OwnsSession(BrowserSession))
        SaveSession(new OfficialBrowserSession { Browser = Browser, Environment = BrowserSession.Environment, EnvironmentKnown = BrowserSession.EnvironmentKnown });
    }
    /// <summary>
    /// Gives the login turn back if this request holds it; a second call does nothing.
    /// </summary>
    public void ReleaseLoginTurn() {
      SemaphoreSlim held = Interlocked.Exchange(ref LoginTurn, null);
      if (held != null) held.Release();
    }
    /// <summary>
    /// Read once, just before a manual request goes out. Reading it runs
    /// RequestGap.ApplyRequestGap with this request's RequestGapSeconds, which waits for the
    /// account and the gap and commits this start to the scheduler, then notes the interval since
    /// the previous start for LimitedSchedulingDuration. It is true when a previous start existed to measure from.
    /// </summary>
    public bool AfterHardFailureDelayAndBeforeRequest {
      get {
        ActionEntry.RequestGap gap = new ActionEntry.RequestGap { settings = new ActionEntry.RequestGapSettings { scope = this,
          options = new OfficialQuerySettings { RequestGapSeconds = RequestGapSeconds } } };
        gap.ApplyRequestGap();
        OfficialHttpScheduler.NoteInterval(AccountId, gap.interval);
        return gap.interval.HasValue;
      }
    }
    public void SaveSession(OfficialBrowserSession session) {
      // The browser name is normalized on every save, and the managed process id and start ticks
      // overwrite the session's own values whenever a managed process exists.
      if (session != null) session.Browser = OfficialManagedBrowser.NormalizeBrowser(Browser);
      if (session != null && ManagedBrowserProcess != null) { session.BrowserProcessId = ManagedBrowserProcess.Id; session.BrowserStartedTicks = ManagedBrowserProcess.StartedTicks; }
      // The in-memory binding is always replaced, even when the persistence step below is skipped.
      BrowserSession = session;
      // Only a changed binding or the first save is persisted; the active browser binding remains in memory for the request.
      if (_sessionPersisted && SameSession(_persistedSession, session)) return;
      if (SessionSaved != null) SessionSaved(session);
      // A field-by-field snapshot is kept rather than the live object. If the same instance is
      // changed and saved again, SameSession then compares it against the old values instead of
      // against itself.
      _persistedSession = session == null ? null : new OfficialBrowserSession {
        Browser = session.Browser, TabId = session.TabId, WindowId = session.WindowId, BrowserProcessId = session.BrowserProcessId, BrowserStartedTicks = session.BrowserStartedTicks,
        CookieStoreId = session.CookieStoreId, Environment = session.Environment, EnvironmentKnown = session.EnvironmentKnown,
        LoginOpenerTabId = session.LoginOpenerTabId, LoginBaselineTabIds = session.LoginBaselineTabIds, LoginTrackingUntilUtc = session.LoginTrackingUntilUtc
      };
      // Persistence counts as done only if a SessionSaved handler existed. Without a subscriber,
      // every later save takes the full path again and refreshes the snapshot.
      _sessionPersisted = SessionSaved != null;
    }
    /// <summary>
    /// Two nulls are equal and a single null is unequal; otherwise every persisted field must
    /// match, so a changed tab id alone (for example 12 to 15) counts as a new binding.
    /// </summary>
    private static bool SameSession(OfficialBrowserSession a, OfficialBrowserSession b) {
      if (a == null || b == null) return ReferenceEquals(a, b);
      return a.Browser == b.Browser && a.TabId == b.TabId && a.WindowId == b.WindowId && a.BrowserProcessId == b.BrowserProcessId && a.BrowserStartedTicks == b.BrowserStartedTicks && a.CookieStoreId == b.CookieStoreId && a.Environment == b.Environment && a.EnvironmentKnown == b.EnvironmentKnown && a.LoginOpenerTabId == b.LoginOpenerTabId && a.LoginBaselineTabIds == b.LoginBaselineTabIds && a.LoginTrackingUntilUtc == b.LoginTrackingUntilUtc;
    }
    /// <summary>
    /// StageSaved fires on every call, including duplicates that are not added to the list again.
    /// </summary>
    public void SavedStage(string stage) { if (!CompletedStages.Contains(stage)) CompletedStages.Add(stage); if (StageSaved != null) StageSaved(stage); }
    public void LoginEvent(string state, string phase) { LoginEvent(state, phase, null, null, ""); }
    public void LoginEvent(string state, string phase, bool? configured, Exception error, string subprogram,
      string browserErrorType = "", string eventName = "", long? bridgeDurationMs = null, bool? executionSucceeded = null,
      bool? resultPresent = null, string decisionCode = "") {
      // Updates the last login state and notifies the stage callback as "login:" plus the state
      // before the event is built.
      LastLoginState = state; if (stageChanged != null) stageChanged("login:" + state);
      // Progress states get an empty FailureKind, and any other state is used as its own
      // FailureKind. Outcome is chosen in order: login_cancelled is skipped even though it also
      // appears in the progress list, the three completion states are success, progress states are
      // info, and the rest are failure. For example, "login_submitted" gives info with no failure
      // kind, while "token_missing" gives failure with kind "token_missing". ExceptionType falls
      // back to browserErrorType when no exception is passed.
      var diagnostic = new OfficialQueryDiagnosticEvent {
        JobId = JobId, PatentKey = Key, RequestId = Guid.NewGuid().ToString("N"), Stage = "login",
        Path = "", RawState = state, LoginPhase = phase, EventName = eventName, BridgeDurationMs = bridgeDurationMs,
        ExecutionSucceeded = executionSucceeded, ResultPresent = resultPresent,
        DecisionCode = decisionCode, TriggerReason = AuthTrigger, DefaultAccountConfigured = configured,
        ExceptionType = error == null ? browserErrorType : error.GetBaseException().GetType().Name, SubprogramName = subprogram,
        FailureKind = new[] { "managed_browser_rebinding", "managed_browser_reused", "managed_browser_record_stale", "managed_browser_launch_handoff",
          "browser_starting", "browser_launch_sent", "browser_connection_ready", "managed_browser_connected", "slider_waiting", "slider_loading",
          "slider_retrying", "slider_retry_ready", "login_queued", "query_session_preparing", "slider_verification", "slider_attempted",
          "business_candidate_ready", "installed_login_started", "installed_login_finished", "installed_login_returned", "login_snapshot_ready",
          "query_page_preparing", "target_page_replacing", "login_cancelled", "login_preparing", "target_selected", "account_type_selected",
          "form_filled", "login_submitted", "waiting_verification", "login_verifying", "query_candidate_ready", "login_query_tab_selected",
          "login_unverified_no_patent", "login_form_ready", "login_page_preparing", "page_loading", "target_page_loading",
          "login_verified", "query_retried", "queue_continued" }.Contains(state) ? "" : state,
        Action = state == "login_cancelled" ? "cancelled" : "none",
        Outcome = state == "login_cancelled" ? "skipped" :
          new[] { "login_verified", "query_retried", "queue_continued" }.Contains(state) ? "success" :
          new[] { "managed_browser_rebinding", "managed_browser_reused", "managed_browser_record_stale", "managed_browser_launch_handoff",
          "browser_starting", "browser_launch_sent", "browser_connection_ready", "managed_browser_connected", "slider_waiting", "slider_loading",
          "slider_retrying", "slider_retry_ready", "login_queued", "query_session_preparing", "slider_verification", "slider_attempted",
          "business_candidate_ready", "installed_login_started", "installed_login_finished", "installed_login_returned", "login_snapshot_ready",
          "query_page_preparing", "target_page_replacing", "login_cancelled", "login_preparing", "target_selected", "account_type_selected",
          "form_filled", "login_submitted", "waiting_verification", "login_verifying", "query_candidate_ready", "login_query_tab_selected",
          "login_unverified_no_patent", "login_form_ready", "login_page_preparing", "page_loading", "target_page_loading" }.Contains(state) ? "info" : "failure",
        AuthenticationVerified = state == "login_verified" ? true : (bool?)null
      };
      Diagnostic(diagnostic);
    }
    /// <summary>
    /// DecisionSource is picked in order: an explicit source, then "managed_resolution" when there
    /// is no reply, then the reply's own decisionSource or "background_target" if that is empty.
    /// Window match and the candidate counts stay null unless the reply holds a literal true/false
    /// or a non-null number. Five target states are info and all others become failures named after
    /// the state. EnvironmentBound is true if the session knows its environment, the account names
    /// one explicitly, or a managed browser process exists.
    /// </summary>
    public void TargetDiagnostic(string state, string operation, OfficialBrowserReply reply, string source = "") {
      var session = BrowserSession;
      var diagnostic = new OfficialQueryDiagnosticEvent {
        JobId = JobId, PatentKey = Key, RequestId = Guid.NewGuid().ToString("N"), BridgeCallId = LastBridgeCallId,
        Stage = "login", Path = "", RawState = state, LoginPhase = "target_resolution",
        TriggerReason = AuthTrigger, TargetOperation = operation,
        DecisionSource = source.Length > 0 ? source : (reply == null ? "managed_resolution" : String.IsNullOrEmpty(reply.Text("decisionSource")) ? "background_target" : reply.Text("decisionSource")),
        ObservedTabIdType = reply == null ? "" : reply.Text("observedTabIdType"),
        ObservedWindowIdType = reply == null ? "" : reply.Text("observedWindowIdType"),
        TargetWindowMatches = reply != null && new[] { "true", "false" }.Contains(reply.Text("targetWindowMatches")) ? reply.True("targetWindowMatches") : (bool?)null,
        ConnectionOk = ReplyBool(reply, "connectionOk"), TargetLookupOk = ReplyBool(reply, "targetLookupOk"),
        TargetIdMatches = ReplyBool(reply, "targetIdMatches"), EnvironmentMatches = ReplyBool(reply, "environmentMatches"),
        ExecutionSucceeded = ReplyBool(reply, "executionSucceeded"), ResultPresent = ReplyBool(reply, "resultPresent"),
        RecoveryIntent = RecheckAuthenticationOnly ? "verify_only" : ExplicitLoginRetry ? "login_retry" : "automatic",
        BoundTargetPresent = session != null && session.TabId > 0,
        EnvironmentBound = (session != null && session.EnvironmentKnown) || OfficialAccountProfile.ExplicitEnvironment(AccountEnvironment) || ManagedBrowserProcess != null,
        LoginTrackingActive = session != null && session.LoginOpenerTabId > 0 && session.LoginTrackingUntilUtc > DateTime.UtcNow,
        QueryCandidateCount = reply == null || String.IsNullOrEmpty(reply.Text("queryCandidateCount")) || reply.Text("queryCandidateCount") == "null" ? (int?)null : reply.Integer("queryCandidateCount"),
        LoginCandidateCount = reply == null || String.IsNullOrEmpty(reply.Text("loginCandidateCount")) || reply.Text("loginCandidateCount") == "null" ? (int?)null : reply.Integer("loginCandidateCount"),
        TargetPageKind = reply == null ? "" : reply.Text("pageKind"),
        BrowserTabStatus = reply == null ? "" : reply.Text("browserTabStatus"),
        BrowserTabFrozen = ReplyBool(reply, "browserTabFrozen"),
        BrowserTabDiscarded = ReplyBool(reply, "browserTabDiscarded"),
        Outcome = state == "target_selected" || state == "target_page_loading" || state == "target_status_pending" || state == "target_rebound" || state == "target_rebind_started" ? "info" : "failure",
        FailureKind = state == "target_selected" || state == "target_page_loading" || state == "target_status_pending" || state == "target_rebound" || state == "target_rebind_started" ? "" : state,
        WriteResult = "preserved"
      };
      Diagnostic(diagnostic);
    }
    /// <summary>
    /// Emits two events for one inspection: a login event that also updates LastLoginState and the
    /// stage callback, then a page observation event. The reply must not be null here, because
    /// reply.State is read directly.
    /// </summary>
    public void PageDiagnostic(OfficialBrowserReply reply) {
      LoginEvent(reply.State, "page_inspection", null, null, "官网浏览器操作(安全)");
      var diagnostic = new OfficialQueryDiagnosticEvent {
        JobId = JobId, PatentKey = Key, BridgeCallId = LastBridgeCallId, Stage = "login", Path = "",
        RawState = reply.State, LoginPhase = "page_observation", DecisionSource = "page_inspection",
        RecoveryIntent = RecheckAuthenticationOnly ? "verify_only" : ExplicitLoginRetry ? "login_retry" : "automatic",
        PageVisible = ReplyBool(reply, "pageVisible"), PageFocused = ReplyBool(reply, "pageFocused"),
        DocumentComplete = new[] { "true", "false" }.Contains(reply.Text("documentComplete")) ? reply.True("documentComplete") : (bool?)null,
        TargetPageKind = reply.Text("pageKind"),
        PasswordFieldCount = String.IsNullOrEmpty(reply.Text("passwordFieldCount")) ? (int?)null : reply.Integer("passwordFieldCount"),
        SubmitButtonCount = String.IsNullOrEmpty(reply.Text("submitButtonCount")) ? (int?)null : reply.Integer("submitButtonCount"),
        Outcome = "info"
      };
      Diagnostic(diagnostic);
    }
    /// <summary>
    /// The order matters. The account wait comes first, then QueryStage is set only for basic,
    /// search or fee, then "waiting:" is reported, then the scheduler gap is awaited with the stop
    /// callback so a pause can interrupt it, and only then is the bare stage reported.
    /// </summary>
    public async Task BeforeAsync(string stage, int gap, CancellationToken cancel) {
      await WaitForAccountAsync(cancel).ConfigureAwait(false);
      if (new[] { "basic", "search", "fee" }.Contains(stage)) QueryStage = stage;
      if (stageChanged != null) stageChanged("waiting:" + stage);
      await scheduler.WaitAsync(gap, stop, cancel).ConfigureAwait(false);
      if (stageChanged != null) stageChanged(stage);
    }
    /// <summary>
    /// "0" when the scheduler has never started a request; otherwise the Unix milliseconds of the
    /// last start, formatted with the invariant culture.
    /// </summary>
    public string PreviousMilliseconds { get { return scheduler.LastStarted == null ? "0" : OfficialHttpScheduler.UnixMilliseconds(scheduler.LastStarted.Value).ToString(CultureInfo.InvariantCulture); } }
    /// <summary>
    /// Adds the gap to the last start, so a last start of 1000000 ms and a gap of 2 gives
    /// "1002000"; "0" if nothing has started yet.
    /// </summary>
    public string NotBeforeMilliseconds(int gap) {
      return scheduler.LastStarted == null ? "0" :
        OfficialHttpScheduler.UnixMilliseconds(scheduler.LastStarted.Value.AddSeconds(gap)).ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// String members are decoded, while any other kind is returned as its raw JSON text (200
    /// becomes "200", a JSON null becomes "null"). A missing member gives an empty string.
    /// </summary>
    private static string Text(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key) {
      CnipaClient.JsonSpan value;
      return json.TryGetMember(obj, key, out value) ? (value.Kind == '"' ? CnipaFeeMapper.DecodeString(json.Slice(value)) : json.Slice(value)) : "";
    }
    /// <summary>
    /// A missing member, a JSON null or unparsable text all give null rather than zero.
    /// </summary>
    private static long? NumberValue(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key) {
      long parsed;
      return CnipaClient.TryParseInt64Value(Text(json, obj, key), out parsed) ? (long?)parsed : null;
    }
    private static int? IntValue(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key) {
      int parsed;
      return CnipaClient.TryParseInt32Value(Text(json, obj, key), out parsed) ? (int?)parsed : null;
    }
    /// <summary>
    /// Only the literal tokens true and false count; a string "true" is decoded to the same text
    /// and also counts as true.
    /// </summary>
    private static bool? BoolValue(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key) {
      var text = Text(json, obj, key);
      return text == "true" ? true : text == "false" ? false : (bool?)null;
    }
    private static bool? ReplyBool(OfficialBrowserReply reply, string key) {
      if (reply == null) return null;
      var text = reply.Text(key);
      return text == "true" ? true : text == "false" ? false : (bool?)null;
    }
    /// <summary>
    /// Classifies the raw token rather than its value. For example, 404 is number_integer, 1.5 is
    /// number_decimal, 4e2 is number_exponent, "404" is string, null is null, and an absent key is
    /// missing.
    /// </summary>
    private static string NumberKind(CnipaClient.JsonScanner json, CnipaClient.JsonSpan obj, string key) {
      CnipaClient.JsonSpan value;
      if (!json.TryGetMember(obj, key, out value)) return "missing";
      if (value.Kind == '"') return "string";
      if (value.Kind != 'n') return "invalid";
      var text = json.Slice(value);
      if (text == "null") return "null";
      return text.IndexOf('e') < 0 && text.IndexOf('E') < 0 ? (text.IndexOf('.') < 0 ? "number_integer" : "number_decimal") : "number_exponent";
    }

    /// <summary>Reads whether the official reply allows a retry with a new token.</summary>
    public static bool CanRetryToken(string raw) {
      try {
        var scanner = new CnipaClient.JsonScanner(raw); var value = scanner.ParseDocument();
        // A top-level array must hold exactly one item, which is re-scanned as its own document;
        // any other count means no retry.
        if (value.Kind == '[') { var items = scanner.GetArrayItems(value); if (items.Count != 1) return false; scanner = new CnipaClient.JsonScanner(items[0]); value = scanner.ParseDocument(); }
        // Only a literal true allows a retry, and any parse exception also gives false.
        return Text(scanner, value, "canRetryWithNewToken") == "true";
      } catch { return false; }
    }
    public OfficialQueryDiagnosticEvent ReadAttempt(string raw, string stage, bool tokenRetry, DateTime fallbackStart, long fallbackDuration) {
      // Starts from a failure with network_error, the fallback start time and the fallback
      // duration, so if parsing throws part-way the event still describes a failed attempt.
      var diagnostic = new OfficialQueryDiagnosticEvent {
        TimeUtc = fallbackStart, AccountId = AccountId, RunId = RunId, JobId = JobId, PatentKey = Key,
        RequestId = Guid.NewGuid().ToString("N"), BridgeCallId=LastBridgeCallId, EventName = "response_received", Stage = stage,
        Path = PathFor(stage), EnvelopeLength = raw == null ? 0 : raw.Length,
        EnvelopeShape = String.IsNullOrWhiteSpace(raw) ? "empty" : "invalid",
        Retried = tokenRetry || (ServerRetry > 0 && stage == ServerRetryStage),
        RetryReason = tokenRetry ? "token_changed" : (ServerRetry > 0 && stage == ServerRetryStage ? TransientRetryReason : ""),
        DurationMilliseconds = fallbackDuration, ParseResult = "not_attempted",
        WriteResult = "not_attempted",
        Outcome = "failure", FailureKind = "network_error"
      };
      // requestSent means the reply says the request went out. transportLabel means the reply says
      // either way, or reports a state where nothing was sent.
      bool requestSent = false, transportLabel = false;
      try {
        CnipaClient.JsonScanner json = new CnipaClient.JsonScanner(raw ?? ""); CnipaClient.JsonSpan root = json.ParseDocument();
        diagnostic.EnvelopeShape = root.Kind == '[' ? "array" : root.Kind == '{' ? "object" : root.Kind == '"' ? "string" : "invalid";
        // The shape is set to "array" before unwrapping, so an array with more or fewer than one
        // item is logged as "array", and the FormatException skips the rest of the parsing.
        if (root.Kind == '[') { System.Collections.Generic.IList<string> outer = json.GetArrayItems(root); if (outer.Count != 1) throw new FormatException(); json = new CnipaClient.JsonScanner(outer[0]); root = json.ParseDocument(); }
        var requestSentText = Text(json, root, "requestSent"); var state = Text(json, root, "state");
        transportLabel = requestSentText == "true" || requestSentText == "false" || new[] { "authentication_unavailable", "storage_unavailable", "wrong_page", "invalid_query_kind", "invalid_application_number" }.Contains(state);
        requestSent = requestSentText == "true"; diagnostic.RequestSent = requestSent;
        diagnostic.HttpStatus = IntValue(json, root, "httpStatus") ?? 0;
        diagnostic.ServiceCode = IntValue(json, root, "serviceCode");
        diagnostic.HttpStatusValueKind = NumberKind(json, root, "httpStatus");
        diagnostic.ServiceCodeValueKind = NumberKind(json, root, "serviceCode");
        var retryAfter = NumberValue(json, root, "retryAfterSeconds");
        // Negative values and values beyond int range are dropped to null instead of being
        // truncated.
        diagnostic.RetryAfterSeconds = retryAfter == null || retryAfter < 0 || retryAfter > int.MaxValue ? (int?)null : (int)retryAfter;
        // When the top level has no serviceCode, the code and its value kind are taken from an
        // object-valued body member instead.
        if (diagnostic.ServiceCode == null) { CnipaClient.JsonSpan body; if (json.TryGetMember(root, "body", out body) && body.Kind == '{') { diagnostic.ServiceCode = IntValue(json, body, "code"); diagnostic.ServiceCodeValueKind = NumberKind(json, body, "code"); } }
        diagnostic.ResponseLength = IntValue(json, root, "responseLength");
        diagnostic.ResponseBodyKind = Text(json, root, "responseBodyKind");
        diagnostic.ResponseCodePresent = BoolValue(json, root, "responseCodePresent");
        diagnostic.ResponseType = Text(json, root, "responseType");
        diagnostic.AuthenticationPresent = Text(json, root, "authPresent") == "true" ? true : Text(json, root, "authPresent") == "false" ? false : (bool?)null;
        diagnostic.AuthenticationRefreshed = tokenRetry;
        diagnostic.TokenMatchesPage = null;
        diagnostic.RawState = Text(json, root, "state");
        // Official execution time is authoritative.
        var started = NumberValue(json, root, "startedUtcMs");
        // Converts Unix milliseconds to a UTC DateTime; zero or missing keeps the fallback start.
        if (started.HasValue && started.Value > 0) diagnostic.TimeUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(started.Value);
        diagnostic.DurationMilliseconds = NumberValue(json, root, "durationMs");
        diagnostic.IntervalMilliseconds = NumberValue(json, root, "intervalMs");
        diagnostic.FailureKind = Failure(diagnostic.HttpStatus, diagnostic.ServiceCode, Text(json, root, "state"));
      } catch {}
      // A sent request commits its official start to the scheduler. An unlabeled reply is marked
      // uncertain for manual review and commits the current time, so the pacing gap still applies.
      // A labeled but unsent reply commits nothing, clears its timings and is reclassified, with
      // an empty result turned into network_error so an unsent request never counts as success.
      if (requestSent) scheduler.Commit(diagnostic.TimeUtc);
      else if (!transportLabel) { UnknownTransport = true; diagnostic.TransportUncertain = true; diagnostic.FailureKind = "unknown"; diagnostic.Action = "manual_review"; scheduler.Commit(DateTime.UtcNow); }
      else { diagnostic.DurationMilliseconds = null; diagnostic.IntervalMilliseconds = null; diagnostic.FailureKind = Failure(diagnostic.HttpStatus, diagnostic.ServiceCode, diagnostic.RawState); if (diagnostic.FailureKind == "") diagnostic.FailureKind = "network_error"; }
      // Outcome is derived only from FailureKind, so any path that leaves it empty reports
      // success.
      diagnostic.Outcome = diagnostic.FailureKind == "" ? "success" : "failure";
      return diagnostic;
    }
    /// <summary>
    /// Lets a caller record a request start that did not pass through ReadAttempt, so the next gap
    /// is measured from it.
    /// </summary>
    public void CommitManual(DateTime start) { scheduler.Commit(start); }
    public void Record(OfficialQueryDiagnosticEvent e, string parse, string write) {
      if (e == null) return;
      e.ParseResult = parse; e.WriteResult = write;
      // Failed results take priority over partial ones. On failure an existing FailureKind is
      // kept, and only an empty one becomes write_error, preferred when both failed, or
      // parse_error. A partial result always overrides the kind with missing_information.
      // Otherwise the event's outcome is left as it was.
      if (parse == "failed" || write == "failed") { e.Outcome = "failure"; if (e.FailureKind == "") e.FailureKind = write == "failed" ? "write_error" : "parse_error"; }
      else if (parse == "partial" || write == "partial") { e.Outcome = "failure"; e.FailureKind = "missing_information"; }
      Diagnostic(e);
    }
    /// <summary>
    /// A cache hit is logged as skipped with action cached, and stored data is reported as
    /// preserved.
    /// </summary>
    public void Cache(string stage) { Diagnostic(new OfficialQueryDiagnosticEvent { JobId = JobId, PatentKey = Key, RequestId = Guid.NewGuid().ToString("N"), Stage = stage, Path = PathFor(stage), RawState = "cache_hit", CacheUsed = true, ParseResult = "not_applicable", WriteResult = "preserved", Outcome = "skipped", Action = "cached" }); }
    /// <summary>
    /// Any stage other than basic or search, including unknown names, maps to the fee path.
    /// </summary>
    public static string PathFor(string stage) { return stage == "basic" ? "/api/view/gn/sqxx" : stage == "search" ? "/api/search/undomestic/publicSearch" : "/api/view/gn/fyxx"; }
    public static string Failure(int http, int? service, string state) {
      // The HTTP status is used unless it is 0 or 200, in which case the service code decides. For
      // example, HTTP 200 with service 401 gives 401 and then auth_expired.
      int status = http != 0 && http != 200 ? http : (service ?? 0);
      if (status == 400) return "http_400"; if (status == 401) return "auth_expired"; if (status == 403) return "permission_denied"; if (status == 412) return "http_412"; if (status == 429) return "rate_limited";
      // Status rules run before state rules, so a 5xx status reports server_error even when the
      // state names a login problem.
      if (status >= 500 && status <= 599) return "server_error"; if (http >= 400 && http <= 599) return "http_" + http.ToString(CultureInfo.InvariantCulture); if (service != null && service != 200) return "service_error";
      if (state == "authentication_unavailable" || state == "login_page" || state == "token_missing") return "auth_required";
      if (state == "storage_unavailable") return "storage_unavailable";
      // Known login states are passed through unchanged as the failure kind.
      if (OfficialLoginStates.Values.Contains(state) && state != "") return state;
      if (state == "request_timeout") return "timeout";
      if (state == "non_json_response" || state == "response_too_large") return "parse_error";
      // Only HTTP 200 with service 200 and no matching state is success. HTTP 0 with no service
      // code and an unknown state falls through to network_error.
      return http == 200 && service.GetValueOrDefault() == 200 ? "" : "network_error";
    }
  }
  public sealed partial class OfficialQueryCoordinator {
    private readonly PatentStore store; private readonly OfficialQueryStateStore stateStore; private readonly OfficialQueryDiagnostics diagnostics;
    private readonly Func<string, OfficialQuerySettings, CancellationToken, Task<CnipaFeeQueryResult>> queryAsync;
    private readonly SynchronizationContext callbackContext;
    private readonly string workerLockPath;
    private bool running, ownsWorker, ownerClosed;
    private CancellationTokenSource activeRequest;
    /// <summary>
    /// Volatile, so a flag written on one thread is seen by reads on another without a lock.
    /// </summary>
    private volatile bool localPauseRequested, localCancelRequested;
    private OfficialQueryCoordinator parent; private string laneAccountId; private OfficialQueryCoordinator[] lanes;
    /// <summary>
    /// Each coordinator creates its own scheduler, so request pacing is tracked per coordinator
    /// instance.
    /// </summary>
    private readonly OfficialHttpScheduler httpScheduler = new OfficialHttpScheduler();
    private OfficialRequestContext requestScope;
    private OfficialQueryJob latestJob;
    private bool? diagnosticAcknowledgeBlock;
    private int diagnosticAttemptedCount;
    private bool diagnosticRunFailed;
  }
  /// <summary>
  /// Paces official requests: it keeps the start of the last request and makes the next one wait
  /// for the configured gap after it. Built with a data folder, it keeps that start per account
  /// in a small file there, so the gap also holds across runs; built without one, it keeps it in
  /// memory only.
  /// </summary>
  public sealed partial class OfficialHttpScheduler {
    static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The interval between the last two manual request starts of each account, for
    /// LimitedSchedulingDuration.
    /// </summary>
    static readonly Dictionary<string, long> Intervals = new Dictionary<string, long>(StringComparer.Ordinal);
    readonly object gate = new object();
    /// <summary>
    /// Null for the in-memory scheduler.
    /// </summary>
    readonly string path;
    DateTime? lastStarted;
    public OfficialHttpScheduler() { }
    public OfficialHttpScheduler(string dataDirectory) : this(dataDirectory, null) { }
    /// <summary>
    /// A null or empty account shares one record, the one the single-account queue and the
    /// applicant search use; every other account has its own.
    /// </summary>
    public OfficialHttpScheduler(string dataDirectory, string accountId) {
      path = System.IO.Path.Combine(System.IO.Path.GetFullPath(dataDirectory), string.IsNullOrEmpty(accountId) ? "official-request-pacing.txt" : "official-request-pacing." + accountId + ".txt");
      Reload();
    }
    public DateTime? LastStarted { get { lock (gate) return lastStarted; } }
    /// <summary>
    /// Keeps the later of the stored start and this one, so a late or repeated commit never moves
    /// the record back. The record is written through a temporary file; a failed write throws
    /// OfficialSchedulerWriteException, while the start still counts in memory.
    /// </summary>
    public void Commit(DateTime started) {
      DateTime value = started.Kind == DateTimeKind.Local ? started.ToUniversalTime() : DateTime.SpecifyKind(started, DateTimeKind.Utc);
      lock (gate) {
        if (lastStarted.HasValue && lastStarted.Value >= value) return;
        lastStarted = value;
        if (path == null) return;
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
          Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
          File.WriteAllText(temporary, UnixMilliseconds(value).ToString(CultureInfo.InvariantCulture));
          if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        } catch (Exception error) {
          throw new OfficialSchedulerWriteException("官网请求间隔记录无法写入，已停止继续请求。", error);
        } finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
      }
    }
    /// <summary>
    /// Waits until the gap after the last start has passed, checking stop and cancellation every
    /// 250 ms at most. A start recorded in the future, as after the clock was set back, waits no
    /// longer than one gap from now.
    /// </summary>
    public async Task WaitAsync(int gapSeconds, Func<bool> stop, CancellationToken cancel) {
      DateTime now = DateTime.UtcNow;
      DateTime? last = LastStarted;
      DateTime due = last.HasValue ? (last.Value > now ? now : last.Value).AddSeconds(Math.Max(0, gapSeconds)) : now;
      while (true) {
        if (stop != null && stop()) throw new OfficialPauseBeforeRequestException();
        cancel.ThrowIfCancellationRequested();
        TimeSpan remaining = due - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero) return;
        await Task.Delay((int)Math.Max(1, Math.Min(250, Math.Ceiling(remaining.TotalMilliseconds))), cancel).ConfigureAwait(false);
      }
    }
    /// <summary>
    /// Reads the stored start again. No record means no earlier request; a record that cannot be
    /// read or parsed counts as a request started now, so the gap still holds.
    /// </summary>
    public void Reload() {
      if (path == null) return;
      lock (gate) {
        string text;
        try { text = File.Exists(path) ? File.ReadAllText(path).Trim() : null; } catch (IOException) { text = ""; } catch (UnauthorizedAccessException) { text = ""; }
        long value;
        lastStarted = text == null ? (DateTime?)null :
          long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0 && value < 253402300800000L ? Epoch.AddMilliseconds(value) : DateTime.UtcNow;
      }
    }
    /// <summary>
    /// Milliseconds since 1970-01-01 UTC; a local time is converted first.
    /// </summary>
    public static long UnixMilliseconds(DateTime value) {
      return (long)Math.Floor(((value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value) - Epoch).TotalMilliseconds);
    }
    internal static void NoteInterval(string accountId, long? interval) {
      lock (Intervals) {
        if (interval.HasValue) Intervals[accountId ?? ""] = interval.Value;
        else Intervals.Remove(accountId ?? "");
      }
    }
    internal static long? Interval(string accountId) {
      lock (Intervals) { long value; return Intervals.TryGetValue(accountId ?? "", out value) ? value : (long?)null; }
    }
  }
}
}
