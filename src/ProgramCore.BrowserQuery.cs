/*
 * Runs one official fee query through a browser bridge and, after each attempt, decides whether to
 * recover login, prepare the query page or its authorization, switch managed account, or stop.
 * QueryBrowserCoreAsync loops through these steps: resolve the target tab, optionally prepare it,
 * send the query through CallAsync, then classify the reply. Every stop is an
 * OfficialLoginStoppedException carrying a state string. The OfficialRequestContext flags
 * (LoginAttempted, UnknownTransport, RecheckAuthenticationOnly, BrowserSession) are shared by all
 * three async methods, and local guards allow each kind of recovery at most once per call.
 * TestAutomaticLoginAsync builds a fresh context, forces explicit login recovery and proves it
 * with one real query.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime {
  public static partial class ProgramCore {
    public static partial class ActionEntry
    {
      /// <summary>
      /// True when an HTTP status is present and is not 200, when the service code is 400, 401,
      /// 403, 412 or 429, or when the failure kind is missing authentication or a network error.
      /// For example, no HTTP status, service code 200 and any other failure kind gives false.
      /// </summary>
      private static bool HardFailure(CnipaFeeQueryResult result) {
      return !((!result.HttpStatusCode.HasValue ||
          result.HttpStatusCode.Value == 200) && result.ServiceCode != 400 &&
          result.ServiceCode != 401 && result.ServiceCode != 403 &&
          result.ServiceCode != 412 && result.ServiceCode != 429 &&
          result.FailureKind != CnipaQueryFailureKind.MissingAuthentication &&
          result.FailureKind != CnipaQueryFailureKind.NetworkError);
    }
      /// <summary>
      /// Requires recovery to be enabled (automatic or explicit), not recheck-only, no login
      /// attempted yet in this context, a known transport, a known environment if a session exists,
      /// and a state that OfficialLoginStates classes as recoverable. Because callers set
      /// LoginAttempted before recovering, this is true at most once until the flag is reset.
      /// </summary>
      internal static bool CanReconnectTarget(string state,OfficialRequestContext scope,OfficialQuerySettings options) {
return (options.AutoLoginRecovery||scope.ExplicitLoginRetry)&&
!scope.RecheckAuthenticationOnly&&!scope.LoginAttempted&&
!scope.UnknownTransport&&(scope.BrowserSession==null||scope.BrowserSession.EnvironmentKnown)&&
OfficialLoginStates.IsAutomaticTargetRecoveryFailure(state);
}
      /// <summary>
      /// "no_target_tab" and "target_lookup_failed" always qualify. Ambiguous target or login tabs
      /// qualify only in a managed environment, meaning an explicit account environment or a
      /// managed browser process. Unlike CanReconnectTarget, a recheck-only context may also
      /// prepare the page.
      /// </summary>
      internal static bool CanPrepareQueryPage(string state,OfficialRequestContext scope,OfficialQuerySettings options){
bool managed=OfficialAccountProfile.ExplicitEnvironment(scope.AccountEnvironment)||
scope.ManagedBrowserProcess!=null;
return (state=="no_target_tab"||state=="target_lookup_failed"||
(managed&&(state=="ambiguous_target_tabs"||state=="ambiguous_login_tabs")))&&
!scope.UnknownTransport&&
(options.AutoLoginRecovery||scope.ExplicitLoginRetry||scope.RecheckAuthenticationOnly)&&
(scope.BrowserSession==null||scope.BrowserSession.EnvironmentKnown);
}
      private static async Task<BrowserAttempt> QueryBrowserCoreAsync(IStepContext context, string normalized, string kind, int timeoutSeconds, OfficialQuerySettings options, CancellationToken cancel) {
        // Fails at once with login_not_configured when no recovery object is attached.
        OfficialRequestContext scope=options.RequestContext;
        if(scope.LoginRecovery==null)throw new OfficialLoginStoppedException("login_not_configured");
        // A login verified by an earlier call over a known transport clears the once-per-context
        // guard, so a later token expiry in this call may trigger a fresh recovery. Recheck-only
        // or unknown-transport contexts keep the guard.
        if(scope.LoginVerified&&!scope.UnknownTransport&&!scope.RecheckAuthenticationOnly){
          scope.LoginAttempted=false;
          scope.LoginVerified=false;
        }
        scope.RequestGapSeconds=options.EffectiveRequestGapSeconds;
        scope.UseInstalledLoginAction=false;
        // verifying means the query that follows comes after a successful recovery. The three
        // flags below limit page preparation, query authorization and timeout recovery to one each
        // per turn, so only a recovery or an account switch can repeat the loop.
        bool verifying=false;
        bool queryPagePrepared=false;
        bool queryAuthorizationPrepared=false;
        bool recoveryUsed=false;
        // An explicit retry runs recovery before any target lookup; any result other than
        // query_candidate_ready stops the call with that state.
        if(scope.ExplicitLoginRetry&&!scope.RecheckAuthenticationOnly&&!scope.LoginAttempted){
          scope.LoginAttempted=true;if(scope.AuthenticationAttemptStarted!=null)scope.AuthenticationAttemptStarted();
          string preflight=await scope.LoginRecovery.RecoverAsync(scope,cancel,true).ConfigureAwait(false);
          if(preflight!="query_candidate_ready")throw new OfficialLoginStoppedException(preflight);
          verifying=true;
        }
        OfficialBrowserReply reply;
        OfficialQueryDiagnosticEvent attempt;
        // Each pass connects, selects a target, may prepare it, and sends the query once; continue
        // is reached only after a recovery or an account switch.
        while(true){
          scope.CheckControl(cancel);scope.ReportStage("browser:connecting");
          await scope.PrepareBrowserAsync(cancel).ConfigureAwait(false);
          string selected;
          try{
            selected=await scope.LoginRecovery.Browser.ResolveQueryTargetAsync(scope,cancel).ConfigureAwait(false);
          }catch(OfficialLoginStoppedException ex){
            // Lookup failures that a later branch can handle become the selected state instead of
            // propagating.
            if(!CanReconnectTarget(ex.State,scope,options)&&!CanPrepareQueryPage(ex.State,scope,options))throw;
            selected=ex.State;
          }
          if(!queryPagePrepared&&CanPrepareQueryPage(selected,scope,options)){
            queryPagePrepared=true;
            // The temporary session keeps the environment and cookie store but marks the
            // environment known. The previous session is restored if preparation throws or does
            // not return target_selected, so later branches see the original session.
            OfficialBrowserSession previous=scope.BrowserSession;
            // The URL route cannot remember a managed CNIPA account. If no
            // reusable query page exists, let the verified preparation redial
            // bind the current account and open its service page once.
            if(previous!=null)scope.BrowserSession=new OfficialBrowserSession{Browser=scope.Browser,Environment=previous.Environment,EnvironmentKnown=true,CookieStoreId=previous.CookieStoreId};
            scope.LoginEvent("query_page_preparing","target_selection",null,null,"官网浏览器操作(安全)");
            try{
              selected=await scope.LoginRecovery.Browser.TargetAsync("prepare_query",scope,cancel,true).ConfigureAwait(false);
            }catch{scope.BrowserSession=previous;throw;}
            if(selected!="target_selected")scope.BrowserSession=previous;
          }
          // query_list_required leads to a page inspection first. Authorization runs only when the
          // page shows a business or query candidate or a missing token, after waiting for the
          // login turn. A recheck-only context stops with the mapped RecheckBlock state otherwise.
          if(selected=="query_list_required"&&!queryAuthorizationPrepared&&
             !scope.UnknownTransport&&scope.BrowserSession!=null){
            OfficialBrowserReply noApiPage=await scope.LoginRecovery.Browser.PageAsync("inspect",null,scope,cancel).ConfigureAwait(false);
            if(noApiPage.State=="business_candidate_ready"||noApiPage.State=="query_candidate_ready"||noApiPage.State=="token_missing"){
              queryAuthorizationPrepared=true;
              await OfficialLoginRecovery.EnsureLoginTurnAsync(scope,cancel).ConfigureAwait(false);
              scope.LoginEvent("query_session_preparing","query_authorization",null,null,"官网浏览器操作(安全)");
              selected=await scope.LoginRecovery.Browser.TargetAsync("query_authorize",scope,cancel,true).ConfigureAwait(false);
            }else if(scope.RecheckAuthenticationOnly)throw new OfficialLoginStoppedException(OfficialLoginStates.RecheckBlock(noApiPage.State));
          }
          // The reconnect branch swaps in the same kind of temporary session but never restores
          // it. Setting LoginAttempted makes CanReconnectTarget false on later passes.
          if(CanReconnectTarget(selected,scope,options)){
            scope.TargetDiagnostic(selected,"locate",null,"managed_validation");
            OfficialBrowserSession previous=scope.BrowserSession;
            if(previous!=null)scope.BrowserSession=new OfficialBrowserSession{Browser=scope.Browser,Environment=previous.Environment,EnvironmentKnown=true,CookieStoreId=previous.CookieStoreId};
            scope.LoginAttempted=true;
            if(scope.AuthenticationAttemptStarted!=null)scope.AuthenticationAttemptStarted();
            string after=await scope.LoginRecovery.RecoverAsync(scope,cancel,true).ConfigureAwait(false);
            if(after!="query_candidate_ready")throw new OfficialLoginStoppedException(after);
            verifying=true;
          }else{
            // Any other unselected state is logged and ends the call.
            if(selected!="target_selected"){scope.LoginEvent(selected,"target_selection",null,null,"官网浏览器操作(安全)");throw new OfficialLoginStoppedException(selected);}
            // The recheck-only path cannot log in. States that need a human or credentials stop at
            // once, and the slider state is reported as manual_verification.
            if(scope.RecheckAuthenticationOnly&&scope.BrowserSession!=null){
              OfficialBrowserReply page=await scope.LoginRecovery.Browser.PageAsync("inspect",null,scope,cancel).ConfigureAwait(false);
              if(new[]{"manual_verification","login_form_ready","credentials_rejected","storage_unavailable"}.Contains(page.State))throw new OfficialLoginStoppedException(OfficialLoginStates.RecheckBlock(page.State));
              if(page.State=="slider_verification")throw new OfficialLoginStoppedException("manual_verification");
              if(page.State!="query_candidate_ready"){
                // A page with business context or a missing token needs authorization. A second
                // authorization in the same call, or an unknown transport, stops instead.
                bool authorize=page.State=="business_candidate_ready"||page.State=="token_missing";
                if(authorize&&(queryAuthorizationPrepared||scope.UnknownTransport))
                  throw new OfficialLoginStoppedException(OfficialLoginStates.RecheckBlock(page.State));
                if(authorize){await OfficialLoginRecovery.EnsureLoginTurnAsync(scope,cancel).ConfigureAwait(false);
                  queryAuthorizationPrepared=true;scope.LoginEvent("query_session_preparing","query_authorization",null,null,"官网浏览器操作(安全)");}
                // Plain navigation uses "query"; authorization uses "query_authorize" and passes
                // the authorize flag.
                string entered=await scope.LoginRecovery.Browser.TargetAsync(authorize?"query_authorize":"query",scope,cancel,authorize).ConfigureAwait(false);
                if(entered!="target_selected")throw new OfficialLoginStoppedException(entered);
                // The page commits its verifier/session change after this unkeepalive
                // navigation returns.  Do not abort preparation merely because the
                // old element is gone; poll the confirmed page briefly before sending.
                for(int observe=0;observe<10;observe++){
                  await Task.Delay(500,cancel).ConfigureAwait(false);
                  scope.CheckControl(cancel);
                  page=await scope.LoginRecovery.Browser.PageAsync("inspect",null,scope,cancel).ConfigureAwait(false);
                  if(page.State=="query_candidate_ready"||page.State=="manual_verification"||
                     page.State=="login_form_ready")break;
                }
                if(page.State!="query_candidate_ready")throw new OfficialLoginStoppedException(OfficialLoginStates.RecheckBlock(page.State));
              }
            }
          // Applies the configured request spacing before the query is sent.
          await scope.BeforeAsync(kind,options.EffectiveRequestGapSeconds,cancel).ConfigureAwait(false);
          scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="request_prepared",Stage=kind,
            TransportChannel="main",Outcome="info"});
          DateTime started=DateTime.UtcNow;Stopwatch watch=Stopwatch.StartNew();
          // The bridge call is given 5000 ms more than the query's own timeout.
          int queryTimeout=OfficialBrowserTransport.QueryTimeoutMilliseconds(timeoutSeconds);
          // The delegate runs QueryScript with the normalized number, kind and query timeout inside
          // the browser call; the scope adds the applicant and page of an applicant search.
          Func<string> work=delegate{return QueryScript(normalized,kind,queryTimeout,scope);};
          reply=null;
          string bridgeFailure=null;
          try{
            reply=await scope.LoginRecovery.Browser.CallAsync(work,
              scope.BrowserSession,false,queryTimeout+5000,scope,cancel,true,false,false,true,false).ConfigureAwait(false);
          }catch(OfficialLoginStoppedException ex){
            // Only a bridge timeout or a bridge failure may be retried; every other stop state
            // propagates.
            if(ex.State!="query_bridge_timeout"&&ex.State!="bridge_failed")throw;
            bridgeFailure=ex.State;
          }
          // The first bridge failure gets one timed-out-authentication recovery. On success the
          // loop restarts, and verifying reflects whether a login took place. Otherwise the bridge
          // state is thrown.
          if(bridgeFailure!=null){
            if(!recoveryUsed){
              recoveryUsed=true;
              if(await RecoverTimedOutAuthenticationAsync(scope,options,cancel).ConfigureAwait(false)){
                verifying=scope.LoginAttempted;
                scope.ReportStage("query:retrying");
                continue;
              }
            }
            throw new OfficialLoginStoppedException(bridgeFailure);
          }
          // Every response is parsed and shown to the router before the failure code decides on a
          // switch.
          attempt=scope.ReadAttempt(reply.Raw,kind,false,started,watch.ElapsedMilliseconds);
          if(scope.AccountRouter!=null)scope.AccountRouter.ObserveResponse(scope,attempt);
          string failureCode=OfficialAccountRouter.FailureCode(attempt);
          // A switched account restarts the turn with all guards cleared together, but
          // recoveryUsed is kept.
          if(scope.AccountRouter!=null&&failureCode.Length>0&&
             await scope.AccountRouter.TrySwitchAsync(scope,attempt,failureCode,cancel).ConfigureAwait(false)){
            // A different verified managed account is current. Repeat the
            // installed unauthenticated query page and spacing contract once,
            // but preserve the already-open bridge tab and reset all per-turn
            // recovery guards together.
            verifying=false;queryPagePrepared=false;queryAuthorizationPrepared=false;continue;
          }
          if(verifying&&attempt.RequestSent)scope.LoginEvent("query_retried","retry",true,null,"查询官网费用(浏览器会话)");
          // The retry reason is login_recovered after a recovery in this call, otherwise
          // authentication_retry.
          if((verifying||scope.RecheckAuthenticationOnly||scope.ExplicitLoginRetry)||recoveryUsed){attempt.Retried=true;
            attempt.RetryReason=verifying?"login_recovered":"authentication_retry";}
          // HTTP 401, or HTTP 200 with service code 401, gives token_expired. Otherwise the reply
          // state maps to token_missing or login_page. An empty result means no authentication
          // problem.
          string authTrigger=attempt.HttpStatus==401||(attempt.HttpStatus==200&&attempt.ServiceCode==401)?"token_expired":
            reply.State=="authentication_unavailable"?"token_missing":
            reply.State=="login_page"?"login_page":"";
          if(authTrigger.Length>0){
            scope.AuthTrigger=authTrigger;
            scope.Record(attempt,"not_attempted","preserved");
            // No second login happens in one context. The code tries to rotate to another account,
            // otherwise it stops with query_authentication_rejected for an expired token (outside
            // recheck) or with the trigger itself.
            if(verifying||scope.LoginAttempted||scope.RecheckAuthenticationOnly){
              // An already-attempted formal recovery may have selected an
              // account before this context was created, and a recheck cannot
              // create/select an account. Rotate to another already proven
              // idle managed seat without repeating verification or a write;
              // a salvaged account-page token never proves that account.
              if(!scope.RecheckAuthenticationOnly&&scope.AccountRouter!=null&&
                 await scope.AccountRouter.TrySwitchAsync(scope,attempt,
                  "authentication_rejected",cancel).ConfigureAwait(false)){
                verifying=false;queryPagePrepared=false;queryAuthorizationPrepared=false;continue;
              }
              string terminal=!scope.RecheckAuthenticationOnly&&authTrigger=="token_expired"?
                "query_authentication_rejected":authTrigger;
              scope.LoginEvent(terminal,"authentication");
              throw new OfficialLoginStoppedException(terminal);
            }
            // With neither automatic nor explicit recovery enabled, an authentication failure ends
            // the call as login_disabled.
            if(!options.AutoLoginRecovery&&!scope.ExplicitLoginRetry){scope.LoginEvent("login_disabled","finish");throw new OfficialLoginStoppedException("login_disabled");}
            // First authentication failure: mark attempted, recover, and keep the result in
            // LastLoginState. On success the loop resends with verifying set.
            scope.LoginAttempted=true;
            if(scope.AuthenticationAttemptStarted!=null)scope.AuthenticationAttemptStarted();
            string recovery=await scope.LoginRecovery.RecoverAsync(scope,cancel,true).ConfigureAwait(false);
            scope.LastLoginState=recovery;
            if(recovery!="query_candidate_ready"){
              scope.LoginEvent(recovery,"finish");
              throw new OfficialLoginStoppedException(recovery);
            }
            scope.CheckControl(cancel);verifying=true;
          }
          else if(attempt.HttpStatus==200&&attempt.ServiceCode==200&&reply.State=="response_received"||
                  recoveryUsed||attempt.HttpStatus==429||
                  attempt.ServiceCode==429||!new[]{"request_timeout","request_failed","non_json_response",
                                         "http_error","response_received","bridge_failed",
                                         "page_loading","wrong_page"}.Contains(reply.State))break;
          else{
            // Transient failures get one timed-out-authentication recovery. If it is refused,
            // break returns the failed attempt unchanged.
            recoveryUsed=true;
            if(!await RecoverTimedOutAuthenticationAsync(scope,options,cancel).ConfigureAwait(false))break;
            scope.Record(attempt,"not_attempted","preserved");
            verifying=scope.LoginAttempted;scope.ReportStage("query:retrying");continue;
          }
          }
        }
        // A clean success after recovery, a recheck or an explicit retry marks the login verified
        // and fires the callback.
        if(verifying||scope.RecheckAuthenticationOnly||scope.ExplicitLoginRetry)if(attempt.HttpStatus==200&&attempt.ServiceCode==200&&reply.State=="response_received"){
          scope.LoginVerified=true;if(scope.AuthenticationVerified!=null)scope.AuthenticationVerified();scope.LoginEvent("login_verified","authentication",null,null,"查询官网费用(浏览器会话)");}
        // A login state with HTTP status 0 means no request reached the server, so it is recorded
        // as not attempted and thrown.
        if(reply.State!="response_received"&&OfficialLoginStates.Values.Contains(reply.State)&&attempt.HttpStatus==0){
          scope.Record(attempt,"not_attempted","preserved");
          throw new OfficialLoginStoppedException(reply.State);}
        return new BrowserAttempt{Raw=reply.Raw,Event=attempt};
      }
      /// <summary>
      /// Builds the page script for one basic, search or fee request to the path PathFor names.
      /// The number, the kind and, for an applicant search, the page and the applicant's name
      /// stand in the script as plain constants; anything else in them is dropped, so the text
      /// cannot leave its string. The timeout and the moment after which the script refuses to
      /// start are filled in when the bridge reads it. The script checks the page's origin, takes
      /// the token and user type from the page's storage and sends one POST under an abort timer.
      /// It returns a one-object array with state, requestSent, httpStatus, serviceCode, timings
      /// and, for a JSON reply, body; it never returns the token.
      /// </summary>
      private static string QueryScript(string normalized, string kind, int timeoutMs, OfficialRequestContext scope = null) {
        string name = scope == null ? "" : OfficialBrowserTransport.Quote(scope.ApplicantSearchName ?? "");
        return @"//.js
// Official query. Runs in the bound list page of the query site and returns one envelope.
// The token and user identity stay in the page; only status, timings and the reply body return.
(async function () {
  const applicationNumber = '__PM_APPLICATION_NUMBER__';
  const queryKind = '__PM_QUERY_KIND__';
  const searchPage = __PM_SEARCH_PAGE__;
  const applicantName = '__PM_APPLICANT_NAME__';
  const base = 'https://cpquery.cponline.cnipa.gov.cn';
  const paths = { basic: '/api/view/gn/sqxx', search: '/api/search/undomestic/publicSearch', fee: '/api/view/gn/fyxx' };
  const result = (state, extra = {}) => [{ state, requestSent: false, ...extra }];
  const official = location.protocol === 'https:' &&
    (location.hostname === 'cponline.cnipa.gov.cn' || location.hostname.endsWith('.cponline.cnipa.gov.cn'));
  if (!official) return result('wrong_page');
  if (!Object.prototype.hasOwnProperty.call(paths, queryKind)) return result('invalid_query_kind');
  const byApplicant = queryKind === 'search' && !applicationNumber;
  if (byApplicant ? !applicantName || !(searchPage >= 1) : !/^[0-9]{12}[0-9X]$/.test(applicationNumber))
    return result('invalid_application_number');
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
  if (!token || !userType || token.length > 8192 || userType.length > 64 || userId.length > 256 ||
      /[\r\n]/.test(token + userType + userId)) return result('authentication_unavailable', { authPresent: !!token });
  const timeout = Number('__PM_QUERY_TIMEOUT_MS__') || 20000;
  const expires = Number('__PM_QUERY_EXPIRES_UTC_MS__') || Date.now() + timeout;
  if (Date.now() >= expires) return result('request_timeout');
  const payload = byApplicant ? { sqr: applicantName, current: searchPage, size: 50 } :
    queryKind === 'search' ? { zhuanlisqh: applicationNumber, current: 1, size: 50 } : { zhuanlisqh: applicationNumber };
  const headers = { Authorization: 'Bearer ' + token, userType, Accept: 'application/json',
    'Content-Type': 'application/json;charset=UTF-8' };
  if (userId) headers.userId = userId;
  const controller = new AbortController();
  const timer = setTimeout(() => controller.abort(), Math.max(1, Math.min(timeout, expires - Date.now())));
  let started = 0;
  try {
    started = Date.now();
    const response = await fetch(base + paths[queryKind], { method: 'POST', headers, body: JSON.stringify(payload),
      credentials: 'include', redirect: 'error', signal: controller.signal });
    const meta = { requestSent: true, httpStatus: response.status, startedUtcMs: started, authPresent: true };
    const retryAfter = Number(response.headers.get('Retry-After'));
    if (response.headers.has('Retry-After') && Number.isSafeInteger(retryAfter) && retryAfter >= 0) meta.retryAfterSeconds = retryAfter;
    const text = await response.text();
    meta.durationMs = Date.now() - started;
    meta.responseLength = text.length;
    if (text.length > 4194304) return result('response_too_large', meta);
    let body;
    try { body = JSON.parse(text); } catch (_) {
      meta.responseBodyKind = !text.trim() ? 'empty' : /^\s*</.test(text) ? 'html' : 'text';
      meta.responseType = meta.responseBodyKind;
      return result('non_json_response', meta);
    }
    meta.responseType = 'json';
    meta.responseBodyKind = Array.isArray(body) ? 'json_array' : body && typeof body === 'object' ? 'json_object' : 'other';
    meta.responseCodePresent = meta.responseBodyKind === 'json_object' && 'code' in body;
    const code = Number(meta.responseCodePresent ? body.code : NaN);
    meta.serviceCode = Number.isSafeInteger(code) ? code : null;
    if (response.status !== 200) return result('http_error', meta);
    if (meta.responseBodyKind !== 'json_object') return result('non_json_response', meta);
    return result('response_received', { ...meta, body });
  } catch (_) {
    // A fetch that was started may have reached the service, so it counts as sent.
    return result(controller.signal.aborted ? 'request_timeout' : 'request_failed',
      started ? { requestSent: true, startedUtcMs: started, durationMs: Date.now() - started } : {});
  } finally { clearTimeout(timer); }
})();
"
          .Replace("__PM_APPLICATION_NUMBER__", System.Text.RegularExpressions.Regex.Replace(normalized ?? "", "[^0-9X]", ""))
          .Replace("__PM_QUERY_KIND__", System.Text.RegularExpressions.Regex.Replace(kind ?? "", "[^a-z]", ""))
          .Replace("__PM_SEARCH_PAGE__", Math.Max(1, scope == null ? 1 : scope.ApplicantSearchPage).ToString(System.Globalization.CultureInfo.InvariantCulture))
          .Replace("__PM_QUERY_TIMEOUT_MS__", timeoutMs.ToString(System.Globalization.CultureInfo.InvariantCulture))
          .Replace("__PM_QUERY_EXPIRES_UTC_MS__", OfficialHttpScheduler.UnixMilliseconds(DateTime.UtcNow.AddMilliseconds(timeoutMs)).ToString(System.Globalization.CultureInfo.InvariantCulture))
          .Replace("__PM_APPLICANT_NAME__", name.Substring(1, name.Length - 2).Replace("'", "\\u0027"));
      }
      internal static async Task<bool> RecoverTimedOutAuthenticationAsync(OfficialRequestContext scope,
        OfficialQuerySettings options,CancellationToken cancel){
        // Runs only when recovery is configured and automatic, no login has been attempted yet,
        // the context is not recheck-only, and the session has a positive tab id and a known
        // environment.
        if(scope.LoginRecovery==null||!options.AutoLoginRecovery||scope.LoginAttempted||
           scope.RecheckAuthenticationOnly||scope.BrowserSession==null||
           scope.BrowserSession.TabId<=0||!scope.BrowserSession.EnvironmentKnown)return false;
        // Returns false without entering the try block when the browser declines to begin timeout
        // recovery.
        if(!scope.LoginRecovery.Browser.BeginTimeoutRecovery(scope))return false;
        // The earlier UnknownTransport value is restored in finally unless a retry is ready.
        bool previousUnknown=scope.UnknownTransport;bool retryReady=false;
        try{
          // The timed-out query is a known unsafe transport, but its account and
          // procedure-token result are still independently observable.  Observe
          // first: a still-valid pair becomes a bounded current-session recheck;
          // only a proven authentication rejection may silently re-enter.
          OfficialBrowserReply check=await scope.LoginRecovery.Browser.CheckTimedOutSessionAsync(scope,cancel).ConfigureAwait(false);
          // A still-valid session only clears UnknownTransport and lets the caller resend without
          // logging in.
          if(check.State=="session_check_ready"){
            scope.CheckControl(cancel);scope.UnknownTransport=false;retryReady=true;return true;
          }
          // Only these four check states justify a login; any other state gives an empty trigger
          // and false.
          string trigger=check.State=="token_expired"?"token_expired":
            check.State=="token_missing"?"token_missing":
            check.State=="login_page"?"login_page":
            check.State=="session_user_unavailable"?"auth_required":"";
          if(trigger.Length==0||scope.LoginAttempted)return false;
          scope.AuthTrigger=trigger;
          scope.LoginEvent(check.State,"authentication",null,null,"官网浏览器操作(安全)");
          // Marks the login attempted before recovering, so neither this method nor the query loop
          // logs in twice.
          scope.UnknownTransport=false;scope.LoginAttempted=true;
          if(scope.AuthenticationAttemptStarted!=null)scope.AuthenticationAttemptStarted();
          scope.LastLoginState=await scope.LoginRecovery.RecoverAsync(scope,cancel,true).ConfigureAwait(false);
          scope.CheckControl(cancel);
          retryReady=scope.LastLoginState=="query_candidate_ready";
          if(!retryReady)scope.LoginEvent(scope.LastLoginState,"finish",null,null,"官网浏览器操作(安全)");
          return retryReady;
        }catch(OfficialPauseBeforeRequestException){throw;}catch(OperationCanceledException){throw;}catch(Exception ex){
          scope.LoginEvent("session_check_unavailable","authentication",null,ex,"官网浏览器操作(安全)");
        }finally{if(!retryReady){scope.UnknownTransport=previousUnknown;scope.ReleaseLoginTurn();}}
        return false;
      }
      internal static async Task<string> TestAutomaticLoginAsync(IStepContext context, PatentStore store, OfficialLoginRecovery recovery, OfficialQuerySettings settings, OfficialQueryJob job, Action<string> phase, CancellationToken cancel,OfficialQueryDiagnostics runDiagnostics=null) {
        OfficialQueryDiagnostics diagnostics=runDiagnostics??new OfficialQueryDiagnostics(store.DataDirectory);
        // Job items waiting on authentication come before stored patents. The sequence is lazy, so
        // the store loads only if no job number qualifies.
        IEnumerable<string> pendingAuthNumbers = job == null ? Enumerable.Empty<string>() : job.Items.Where(i => OfficialLoginStates.IsAuthentication(i.AuthenticationTrigger)).Select(i=>i.ApplicationNumber);
        // Takes the first normalized number of 12 digits followed by a digit or X, or an empty
        // string if none matches.
        string number=pendingAuthNumbers.Concat(store.Load().Patents.Select(p=>p.ApplicationNumber)).Select(CnipaClient.NormalizeApplicationNumber).FirstOrDefault(n=>Regex.IsMatch(n??"","^[0-9]{12}[0-9X]$")) ?? "";
        // The phase callback strips a "login:" prefix and reports every other stage as
        // login_verifying. Cancellation is read from the token.
        OfficialRequestContext scope=new OfficialRequestContext(Guid.NewGuid().ToString("N"),number,
          false,new OfficialHttpScheduler(store.DataDirectory),diagnostics,
          value=>{if(phase!=null)phase(value.StartsWith("login:",StringComparison.Ordinal)?value.Substring(6):"login_verifying");},
          delegate{return cancel.IsCancellationRequested;});new OfficialAccountRouter(new OfficialQueryStateStore(store.DataDirectory)).Bind(scope,settings,settings.DefaultAccountId,false);scope.LoginRecovery=recovery;scope.UseInstalledLoginAction=false;
        // Presets the context as an explicit retry with a token_missing trigger so that recovery
        // runs the full login.
        scope.AuthTrigger="token_missing";scope.LoginAttempted=false;scope.ExplicitLoginRetry=true;
        scope.RequestGapSeconds=settings.EffectiveRequestGapSeconds;
        try{
          scope.LoginEvent("login_preparing","target_selection",null,null,"官网浏览器操作(安全)");scope.LoginAttempted=true;
          string recovered = await recovery.RecoverAsync(scope,cancel,true).ConfigureAwait(false);
          if(recovered!="query_candidate_ready")return recovered;
          scope.LoginEvent("target_selected","target_selection",null,null,"官网浏览器操作(安全)");
          OfficialBrowserReply page=await recovery.Browser.PageAsync("inspect",null,scope,cancel).ConfigureAwait(false);
          // current_page and business_candidate_ready both indicate that a
          // usable standard context exists, but they do not prove the
          // procedure-token authorization required by the deep query.  The
          // formal recovery repeats that interactive authorization on the same
          // selected 九局 page before sending a verification query.
          if(page.State!="query_candidate_ready"){
            if(page.State=="storage_unavailable")return page.State;
            scope.LoginAttempted=true;
            string after=await recovery.RecoverAsync(scope,cancel,true).ConfigureAwait(false);
            if(after!="query_candidate_ready"){scope.LoginEvent(after,"finish");return after;}
          }
          // QueryBrowserCoreAsync reads its context from options.RequestContext, so the scope is
          // set on the copy that is passed down.
          settings = settings.Copy();settings.RequestContext = scope;
          // Without a valid patent number the login cannot be proven by a query.
          if(number.Length==0){scope.LoginEvent("login_unverified_no_patent","authentication");return "login_unverified_no_patent";}
	          OfficialQueryItem verificationItem=job==null?null:job.Items.FirstOrDefault(i=>i.ApplicationNumber==number&&OfficialLoginStates.IsAuthentication(i.AuthenticationTrigger));
          // Uses the stage of the matching pending job item when it is basic, search or fee;
          // otherwise basic.
          string verificationStage=verificationItem!=null&&new[]{"basic","search","fee"}.Contains(verificationItem.Stage)?verificationItem.Stage:"basic";
          BrowserAttempt attempt=await QueryBrowserAsync(context,CnipaClient.NormalizeApplicationNumber(number),verificationStage,settings.RequestTimeoutSeconds,settings,cancel).ConfigureAwait(false);
          // Counts as verified only with HTTP 200, service code 200 and a response_received reply.
          bool valid=attempt.Event!=null&&attempt.Event.HttpStatus==200&&attempt.Event.ServiceCode==200&&new OfficialBrowserReply(attempt.Raw).State=="response_received";
          scope.Record(attempt.Event, valid?"ok":"failed", "preserved");
          scope.LoginEvent(valid?"login_verified":"login_failed","authentication",null,null,"查询官网费用(浏览器会话)");
          return valid?"login_verified":"login_failed";
        }catch(OfficialLoginStoppedException e){scope.LoginEvent(e.State,"finish");return e.State;}
        catch(OperationCanceledException){scope.LoginEvent("login_cancelled","cancel");throw;}
        finally{scope.ReleaseLoginTurn();}
      }
    }
  }
}
