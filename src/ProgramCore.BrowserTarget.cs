/*
 * Selects, opens or recovers the single browser tab that later patent-office requests will use. It
 * does this by repeatedly running a generated Chrome extension background script and checking each
 * snapshot the script returns. TargetAsync fills the script's placeholders from the requested
 * operation and the current session (pinned tab, window and cookie store, plus login-tracking
 * opener and baseline tab IDs), runs it through CallAsync, and compares the reported tab, window
 * and store with the session. Loading, store-association and status-pending snapshots make the
 * loop sleep 250 ms and run again under a per-operation time budget, switching the script mode so
 * that creation or navigation is not repeated. A frozen or discarded list tab may be replaced once
 * per scope by a new background list, under its own 5000 ms budget. On success a rebuilt
 * OfficialBrowserSession is saved through scope.SaveSession, with login tracking set or cleared.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialBrowserTransport
        {
            /// <summary>
            /// Finds the list page a query is sent from. An explicit authentication recheck or
            /// login retry with a bound tab first rediscovers it across the verified environment;
            /// every other request reads the bound tab, or discovers one list page when nothing is
            /// bound. Either way the page must be the query list.
            /// </summary>
            public Task<string> ResolveQueryTargetAsync(OfficialRequestContext scope, CancellationToken cancel)
            {
                OfficialBrowserSession session = scope.BrowserSession;
                if ((scope.RecheckAuthenticationOnly || scope.ExplicitLoginRetry) && session != null && session.EnvironmentKnown && session.TabId > 0)
                {
                    scope.TargetDiagnostic("target_rebind_started", "rebind", null, "managed_resolution");
                    return TargetAsync("rebind", scope, cancel, true);
                }
                return TargetAsync("locate", scope, cancel, true);
            }
            /// <summary>
            /// Returns a state string: target_selected when a ready target was chosen, otherwise a
            /// failure or wait state. operation stays fixed for the guards and the final checks,
            /// while each loop pass may inject a different script mode. requireQueryList makes a
            /// final page that is not a list fail with query_list_required, and it is also a
            /// precondition for the one-time frozen-list replacement.
            /// </summary>
            public async Task<string> TargetAsync(string operation, OfficialRequestContext scope, CancellationToken cancel, bool requireQueryList = false)
            {
                // Cleared first so that only the exit paths that set it on purpose (frozen target,
                // status timeout, load timeout) report that readiness failed with nothing sent.
                scope.TargetReadinessUnsent = false;
                OfficialBrowserSession session = scope.BrowserSession;
                // prepare_query is only for a session bound to an environment alone. Any tab,
                // window or login-opener binding, or an unknown environment, ends the call here,
                // and the script repeats the same check on its pinned values.
                if (operation == "prepare_query" && session != null && (!session.EnvironmentKnown || session.TabId > 0 || session.WindowId > 0 || session.LoginOpenerTabId > 0)) return "target_session_changed";
                bool prepareLogin = operation == "prepare_login";
                bool afterLogin = operation == "after_login";
                bool rebind = operation == "rebind" || afterLogin;
                // after_login needs the installed login action to have been both used and
                // attempted in this scope. It then binds into scope.InstalledLoginEnvironment
                // instead of the session's environment.
                if (afterLogin && (!scope.UseInstalledLoginAction || !scope.LoginAttempted)) return "target_session_changed";
                // A plain rebind rediscovers tabs across the whole browser and may change the
                // bound tab. So it needs an existing session with a known environment and an
                // explicit request, either an authentication recheck or a login retry.
                if (rebind && !afterLogin && ((!scope.RecheckAuthenticationOnly && !scope.ExplicitLoginRetry) || session == null || !session.EnvironmentKnown))
                    return "target_session_changed";
                // currentOperation is the mode injected into the next script run. For example,
                // prepare_query becomes locate after the first loading snapshot, so the tab the
                // script created is only read again on later passes and never created twice.
                string currentOperation = operation;
                bool followed = false;
                // waiting allows one target_wait event per call. documentReady carries a single
                // read-only readiness result into the next script run only. replacing marks the
                // frozen-list recovery, whose readiness and page kind are tracked apart from the
                // normal path.
                bool waiting = false, documentReady = false, replacing = false, replacementDocumentReady = false;
                string replacementPageKind = "";
                // Replacement time is the sum of bridge-reported call times plus each 250 ms
                // sleep, not the stopwatch. It therefore counts only time spent after the
                // replacement began.
                long replacementWaitMilliseconds = 0;
                Stopwatch elapsed = Stopwatch.StartNew();
                // Wait budget for loading and store association: 30000 ms for query_authorize,
                // which navigates through an authorization page first; 15000 ms for prepare,
                // prepare_query and prepare_login; 5000 ms otherwise. Status-pending waits are
                // further capped at 5000 ms.
                int waitMilliseconds = operation == "query_authorize" ? 30000 : (operation == "prepare" || operation == "prepare_query" || prepareLogin) ? 15000 : 5000;
                OfficialBrowserReply result;
                int tabId;
                // Each pass runs the script once and then returns, sleeps and retries, or breaks.
                // It breaks only when result holds a target_selected snapshot whose tab and window
                // IDs passed all checks.
                while (true)
                {
                    // Checks cancellation and scope control before every script run, including the
                    // runs that follow each sleep.
                    scope.CheckControl(cancel);
                    // The replacement budget is checked here as well as in the wait branches. A
                    // replacement that keeps returning pending states therefore still ends at 5000
                    // ms.
                    if (replacing && replacementWaitMilliseconds >= 5000) return ReplacementFailed(scope);
                    // Login tracking counts only while its deadline is in the future. Otherwise
                    // the script receives 0 as the opener and an empty baseline, so it never
                    // follows tabs opened by a stale login.
                    bool tracking = session != null && session.LoginOpenerTabId > 0 && session.LoginTrackingUntilUtc > DateTime.UtcNow;
                    // The script is rebuilt every pass because its placeholders carry per-pass
                    // values, including the account-environment flag (true for an explicit
                    // environment or a managed browser process). It returns one snapshot: it
                    // checks mode preconditions, then picks a tab. The tab can be a new
                    // login-opened query tab, a unique or bound list, a unique login page, or a
                    // new background tab in a pinned, single, focused or lowest-ID ordinary
                    // window. It then rejects private or non-official tabs, requires exactly one
                    // cookie store holding the tab and matching the pinned store, and finally
                    // reports a wait state or navigates according to the mode.
                    string script =
"// Runs on the connected Chrome profile. No credential or URL query is returned.\n" +
"const mode = '__PM_TARGET_MODE__';\n" +
"const prepareQuery = mode === 'prepare_query';\n" +
"const prepareLogin = mode === 'prepare_login';\n" +
"const resumeLogin = mode === 'resume_login';\n" +
"const replaceFrozenQuery = mode === 'replace_frozen_query';\n" +
"// One-use evidence from a read-only probe of this exact bound document.\n" +
"const documentReady = '__PM_DOCUMENT_READY__' === 'true';\n" +
"// Only enabled by C# after binding an explicit account environment.\n" +
"const accountEnvironmentBound = '__PM_ACCOUNT_ENVIRONMENT_BOUND__' === 'true';\n" +
"const pinnedId = Number('__PM_TAB_ID__');\n" +
"const pinnedWindow = Number('__PM_WINDOW_ID__');\n" +
"const pinnedStore = '__PM_STORE_ID__';\n" +
"const loginOpener = Number('__PM_LOGIN_TAB_ID__');\n" +
"const beforeLogin = '__PM_BASELINE_TAB_IDS__'.split(',').filter(Boolean).map(Number);\n" +
"const queryBase = 'https://cpquery.cponline.cnipa.gov.cn/';\n" +
"// Start through the business entry used by the installed login action so the\n" +
"// website owns the SSO redirect/callback context. The bare identity URL is a destination.\n" +
"const loginEntry = 'https://interactive.cponline.cnipa.gov.cn/public-app-zlswfw/zhengmingwjhwjfb/zhengmingwjhwjfbhome';\n" +
"const referenceLoginEntry = loginEntry;\n" +
"const official = url => { try { const u = new URL(url); return u.protocol === 'https:' &&\n" +
"  (u.hostname === 'cponline.cnipa.gov.cn' || u.hostname.endsWith('.cponline.cnipa.gov.cn')); } catch (_) { return false; } };\n" +
"let failurePhase = 'target_selection';\n" +
"try {\n" +
"  let tab, pageCreated = false, freshLoginWindow = 0;\n" +
"  let queryCandidateCount = null, loginCandidateCount = null;\n" +
"  const failure = state => ({ state, requestSent: false, queryCandidateCount, loginCandidateCount,\n" +
"    decisionSource: \"background_target\", failurePhase, observedTabIdType: typeof (tab && tab.id), observedWindowIdType: typeof (tab && tab.windowId),\n" +
"    targetWindowMatches: tab && pinnedWindow > 0 ? tab.windowId === pinnedWindow : null });\n" +
"  const loginPage = url => { try { const u = new URL(url); return url.split('?')[0].split('#')[0] === referenceLoginEntry ||\n" +
"    u.origin === 'https://tysf.cponline.cnipa.gov.cn' && u.pathname === '/am/' && u.hash.split('?')[0] === '#/user/login'; } catch (_) { return false; } };\n" +
"  const queryPage = url => { try { const u = new URL(url); return u.origin === queryBase.slice(0, -1) &&\n" +
"    /^\\/(chinesepatent|detail)\\/index\\/?$/.test(u.pathname); } catch (_) { return false; } };\n" +
"  const listPage = url => { try { const u = new URL(url); return u.origin === queryBase.slice(0, -1) &&\n" +
"    /^\\/chinesepatent\\/index\\/?$/.test(u.pathname); } catch (_) { return false; } };\n" +
"  // Current open-source implementations use the list page as API context.\n" +
"  // Prefer that page without navigating or closing a user's detail tab.\n" +
"  const queryChoices = tabs => { const lists = tabs.filter(t => listPage(t.pendingUrl || t.url));\n" +
"    return lists.length ? lists : tabs.filter(t => queryPage(t.pendingUrl || t.url)); };\n" +
"  // Multiple lists in an explicitly bound account are interchangeable API\n" +
"  // contexts, not multiple identities. Keep the pinned list, otherwise bind a\n" +
"  // stable list and run the existing environment/store checks before any query.\n" +
"  const boundList = tabs => accountEnvironmentBound ? tabs.filter(t => listPage(t.pendingUrl || t.url))\n" +
"    .sort((a, b) => (a.id === pinnedId ? -1 : b.id === pinnedId ? 1 : a.id - b.id))[0] : null;\n" +
"  // Environment/cookie-store-only bindings survive a browser restart. They may\n" +
"  // create a new work tab; an existing tab/window binding must first be resolved.\n" +
"  if (prepareQuery && (pinnedId > 0 || pinnedWindow > 0 || loginOpener > 0))\n" +
"    return failure('target_session_changed');\n" +
"  if (resumeLogin && !(pinnedId > 0 && pinnedWindow > 0))\n" +
"    return failure('target_session_changed');\n" +
"  // Replacement is an explicit, one-use recovery of this exact bound list tab.\n" +
"  // It must not fall back to discovery or a login-tracking candidate.\n" +
"  if (replaceFrozenQuery && (!accountEnvironmentBound || !Number.isInteger(pinnedId) || pinnedId <= 0 ||\n" +
"      !Number.isInteger(pinnedWindow) || pinnedWindow <= 0 || !pinnedStore))\n" +
"    return failure('target_session_changed');\n" +
"  // A login may open a new query tab. Follow only a new, unique query page in\n" +
"  // the pinned ordinary window and cookie store; never replace an unrelated tab.\n" +
"  let followed = false;\n" +
"  if (mode === 'login_snapshot') return { state: 'login_snapshot_ready', requestSent: false,\n" +
"    baselineTabIds: (await chrome.tabs.query({})).filter(t => Number.isInteger(t.id)).map(t => t.id).join(',') };\n" +
"  if (loginOpener > 0 && !replaceFrozenQuery && mode !== 'rebind' && mode !== 'after_login' && mode !== 'watch_login' && mode !== 'login' && mode !== 'activate') {\n" +
"    const candidates = (await chrome.tabs.query({ windowId: pinnedWindow }))\n" +
"      .filter(t => t.windowId === pinnedWindow && t.incognito === false && Number.isInteger(t.id) &&\n" +
"        t.id !== pinnedId && !beforeLogin.includes(t.id) && queryPage(t.pendingUrl || t.url));\n" +
"    const related = candidates.filter(t => t.openerTabId === loginOpener);\n" +
"    const choices = queryChoices(related.length ? related : candidates);\n" +
"    if (choices.length > 1 && !boundList(choices)) return failure('ambiguous_login_tabs');\n" +
"    if (choices.length) { tab = choices.length === 1 ? choices[0] : boundList(choices); followed = true; }\n" +
"  }\n" +
"  if (prepareLogin) {\n" +
"    const available = (await chrome.tabs.query({})).filter(t => t.incognito === false && Number.isInteger(t.id) &&\n" +
"      (!pinnedWindow || t.windowId === pinnedWindow) && loginPage(t.pendingUrl || t.url));\n" +
"    loginCandidateCount = available.length;\n" +
"    if (available.length > 1 && !accountEnvironmentBound) return failure('ambiguous_login_tabs');\n" +
"    // In a verified account environment, create our own work tab when old\n" +
"    // login pages are ambiguous. Leave every existing page untouched.\n" +
"    tab = available.find(t => t.id === pinnedId) || (available.length === 1 ? available[0] : null);\n" +
"    // This is a new attempt, before any submission. Keep a sleeping old login\n" +
"    // document intact and prepare our own page in the same existing window.\n" +
"    // Resume/inspection paths must never replace a possibly submitted form.\n" +
"    if (tab && (tab.frozen === true || tab.discarded === true)) {\n" +
"      if (!Number.isInteger(tab.windowId) || tab.windowId <= 0) return failure('target_window_id_unreadable');\n" +
"      freshLoginWindow = tab.windowId;\n" +
"      tab = null;\n" +
"      followed = false;\n" +
"    }\n" +
"  } else if (mode === 'rebind' || mode === 'after_login') {\n" +
"    // Explicit resume: read-only discovery in the already verified browser environment.\n" +
"    const available = (await chrome.tabs.query({})).filter(t => t.incognito === false && Number.isInteger(t.id));\n" +
"    const queries = queryChoices(available);\n" +
"    const logins = available.filter(t => loginPage(t.pendingUrl || t.url));\n" +
"    queryCandidateCount = queries.length; loginCandidateCount = logins.length;\n" +
"    let choices = queries.length ? queries : logins;\n" +
"    if (mode === 'after_login') {\n" +
"      const fresh = available.filter(t => !beforeLogin.includes(t.id));\n" +
"      const freshQueries = queryChoices(fresh);\n" +
"      const freshLogins = fresh.filter(t => loginPage(t.pendingUrl || t.url));\n" +
"      const freshBusiness = fresh.filter(t => { try { return new URL(t.pendingUrl || t.url).origin === 'https://interactive.cponline.cnipa.gov.cn'; } catch (_) { return false; } });\n" +
"      if (freshQueries.length || freshLogins.length || freshBusiness.length)\n" +
"        choices = freshQueries.length ? freshQueries : freshLogins.length ? freshLogins : freshBusiness;\n" +
"    }\n" +
"    if (choices.length > 1 && !boundList(choices)) return failure('ambiguous_target_tabs');\n" +
"    if (!choices.length) return failure('no_target_tab');\n" +
"    tab = choices.length === 1 ? choices[0] : boundList(choices);\n" +
"  } else if (pinnedId > 0) {\n" +
"    failurePhase = 'target_lookup';\n" +
"    try { if (!tab) tab = await chrome.tabs.get(pinnedId); }\n" +
"    catch (_) { if (mode !== 'prepare') return failure('no_target_tab'); }\n" +
"  } else {\n" +
"    const available = (await chrome.tabs.query({})).filter(t => t.incognito === false && Number.isInteger(t.id));\n" +
"    // Initial preparation has no target to recover yet. Reuse only a list\n" +
"    // that is not explicitly asleep; missing lifecycle fields remain compatible.\n" +
"    const tabs = prepareQuery ? available.filter(t => listPage(t.pendingUrl || t.url) &&\n" +
"      t.frozen !== true && t.discarded !== true) : queryChoices(available);\n" +
"    queryCandidateCount = tabs.length; loginCandidateCount = available.filter(t => loginPage(t.pendingUrl || t.url)).length;\n" +
"    if (tabs.length > 1 && !(prepareQuery && accountEnvironmentBound) && !boundList(tabs)) return failure('ambiguous_target_tabs');\n" +
"    tab = tabs.length === 1 ? tabs[0] : (prepareQuery ? null : boundList(tabs));\n" +
"  }\n" +
"  if (!tab && (mode === 'prepare' || prepareQuery || prepareLogin)) {\n" +
"    // Login testing may reuse a unique login page. Initial query preparation\n" +
"    // creates its own list page and leaves login, business and detail tabs alone.\n" +
"    if (!prepareLogin && !prepareQuery && !(pinnedId > 0)) {\n" +
"      const loginTabs = (await chrome.tabs.query({}))\n" +
"        .filter(t => {\n" +
"          if (t.incognito !== false || !Number.isInteger(t.id) || typeof t.url !== 'string') return false;\n" +
"          try { const u = new URL(t.url); return t.url.split('?')[0].split('#')[0] === referenceLoginEntry ||\n" +
"            u.origin === 'https://tysf.cponline.cnipa.gov.cn' && u.pathname === '/am/' && u.hash.split('?')[0] === '#/user/login'; }\n" +
"          catch (_) { return false; }\n" +
"        });\n" +
"      if (loginTabs.length > 1) return failure('ambiguous_target_tabs');\n" +
"      tab = loginTabs[0];\n" +
"    }\n" +
"    if (!tab) {\n" +
"      const ordinary = (await chrome.windows.getAll({ populate: false }))\n" +
"        .filter(w => w.type === 'normal' && w.incognito === false && Number.isInteger(w.id));\n" +
"      const focused = ordinary.filter(w => w.focused === true);\n" +
"      let chosen = freshLoginWindow > 0 ? ordinary.find(w => w.id === freshLoginWindow) :\n" +
"        pinnedWindow > 0 ? ordinary.find(w => w.id === pinnedWindow) :\n" +
"        ordinary.length === 1 ? ordinary[0] : focused.length === 1 ? focused[0] :\n" +
"        accountEnvironmentBound ? ordinary.slice().sort((a, b) => a.id - b.id)[0] : null;\n" +
"      if (!chosen && ordinary.length === 0 && !(freshLoginWindow > 0) && !(pinnedWindow > 0) && !(pinnedId > 0) && !pinnedStore && !(loginOpener > 0)) {\n" +
"        // Cold start has no window. Create only our work window without desktop focus.\n" +
"        // Do not minimize an existing user window or replace an established target.\n" +
"        chosen = await chrome.windows.create({ url: 'about:blank', type: 'normal', incognito: false, focused: false, state: 'minimized' });\n" +
"        if (!chosen || !Number.isInteger(chosen.id) || chosen.incognito !== false || chosen.state !== 'minimized' || chosen.focused === true)\n" +
"          return failure('no_normal_window');\n" +
"      }\n" +
"      // All windows here belong to the selected extension profile. With no\n" +
"      // pinned target, create a new tab in a stable ordinary window; never\n" +
"      // navigate an unrelated tab or depend on Chrome owning desktop focus.\n" +
"      if (!chosen) return failure(pinnedWindow > 0 || freshLoginWindow > 0 ? 'target_window_changed' :\n" +
"        ordinary.length === 0 ? 'no_normal_window' : 'ambiguous_browser_windows');\n" +
"      tab = await chrome.tabs.create({ windowId: chosen.id, url: prepareLogin ? loginEntry : queryBase + 'chinesepatent/index', active: false });\n" +
"      if (!tab || !Number.isInteger(tab.id)) return failure('no_target_tab');\n" +
"      pageCreated = true;\n" +
"    }\n" +
"  }\n" +
"  if (!tab) return failure('no_target_tab');\n" +
"  failurePhase = 'target_lookup';\n" +
"  try { tab = await chrome.tabs.get(tab.id); } catch (_) { return failure('no_target_tab'); }\n" +
"  if (replaceFrozenQuery && tab.id !== pinnedId) return failure('target_session_changed');\n" +
"  if (tab.incognito === true) return failure('target_private_session');\n" +
"  if (tab.incognito !== false) return failure('target_privacy_unavailable');\n" +
"  if (mode !== 'rebind' && mode !== 'after_login' && pinnedWindow > 0 && tab.windowId !== pinnedWindow) return failure('target_window_changed');\n" +
"  if (!Number.isInteger(tab.windowId) || tab.windowId <= 0) return failure('target_window_id_unreadable');\n" +
"  // A fresh tab can temporarily report about:blank/complete before its first navigation.\n" +
"  const loading = tab.status === 'loading' || !!tab.pendingUrl && tab.pendingUrl !== tab.url ||\n" +
"    (tab.url === 'about:blank' || !tab.url) && (pageCreated || mode === 'bootstrap_login');\n" +
"  const statusPending = !loading && tab.status !== 'complete' &&\n" +
"    !(documentReady && tab.id === pinnedId && tab.windowId === pinnedWindow);\n" +
"  if (!loading) {\n" +
"    if (typeof tab.url !== 'string' || !tab.url) return failure('target_url_unavailable');\n" +
"    if (!official(tab.url)) return failure('target_url_unsupported');\n" +
"    if (followed && !queryPage(tab.url)) return failure('target_url_unsupported');\n" +
"  } else if (tab.pendingUrl && !official(tab.pendingUrl)) {\n" +
"    return failure('target_url_unsupported');\n" +
"  }\n" +
"  failurePhase = 'target_snapshot';\n" +
"  // Connector may return an error object instead of rejecting the promise.\n" +
"  // Only read store/tab associations; never read or log cookie values.\n" +
"  const missingCookiePermission = error => {\n" +
"    const message = typeof error === 'string' ? error : error && (error.error || error.message) || '';\n" +
"    return /(?:没有|缺少|未授予).*cookies.*权限|cookies.*permission|permission.*cookies/i.test(String(message));\n" +
"  };\n" +
"  let storeResult;\n" +
"  try { storeResult = await chrome.cookies.getAllCookieStores(); }\n" +
"  catch (error) { return failure(missingCookiePermission(error) ? 'cookies_permission_required' : 'cookie_store_unavailable'); }\n" +
"  if (!Array.isArray(storeResult))\n" +
"    return failure(missingCookiePermission(storeResult) ? 'cookies_permission_required' : 'cookie_store_unavailable');\n" +
"  const stores = storeResult.filter(s => s && Array.isArray(s.tabIds) && s.tabIds.includes(tab.id));\n" +
"  // Tab/store associations can lag behind tab creation and navigation. The host\n" +
"  // waits on this exact tab; the retained store is a constraint, never proof.\n" +
"  if (stores.length === 0)\n" +
"    return { state: 'cookie_store_pending', tabId: String(tab.id), windowId: String(tab.windowId),\n" +
"      cookieStoreId: pinnedStore, followedLoginTab: followed, requestSent: false,\n" +
"      resumeOperation: (prepareLogin && !pageCreated || resumeLogin) ? 'resume_login' : mode === 'query_authorize' ? 'query_authorize' : 'locate' };\n" +
"  if (stores.length !== 1) return failure('cookie_store_unassociated');\n" +
"  if (stores[0].id == null || String(stores[0].id).length === 0) return failure('target_store_id_unreadable');\n" +
"  const storeId = String(stores[0].id);\n" +
"  if (pinnedStore && storeId !== pinnedStore) return failure('cookie_store_changed');\n" +
"  const identity = { tabId: String(tab.id), windowId: String(tab.windowId), cookieStoreId: storeId,\n" +
"    followedLoginTab: followed, pageCreated, requestSent: false, queryCandidateCount, loginCandidateCount,\n" +
"    decisionSource: \"background_target\", observedTabIdType: typeof tab.id, observedWindowIdType: typeof tab.windowId,\n" +
"    browserTabStatus: ['complete', 'loading', 'unloaded'].includes(tab.status) ? tab.status : typeof tab.status === 'undefined' ? 'missing' : 'other',\n" +
"    browserTabFrozen: typeof tab.frozen === 'boolean' ? tab.frozen : null,\n" +
"    browserTabDiscarded: typeof tab.discarded === 'boolean' ? tab.discarded : null,\n" +
"    targetWindowMatches: pinnedWindow > 0 ? tab.windowId === pinnedWindow : null,\n" +
"    pageKind: listPage(tab.pendingUrl || tab.url) ? 'list' : queryPage(tab.pendingUrl || tab.url) ? 'detail' : loginPage(tab.pendingUrl || tab.url) ? 'login' : 'official_other' };\n" +
"  const resumeOperation = (prepareLogin && !pageCreated || resumeLogin) ? 'resume_login' :\n" +
"    prepareLogin && pageCreated ? 'bootstrap_login' :\n" +
"    ['query_authorize', 'watch_login', 'login', 'query', 'activate'].includes(mode) ? mode : 'locate';\n" +
"  if (replaceFrozenQuery) {\n" +
"    // A new background list shares only the verified profile/store. Leave the\n" +
"    // user's old document, active tab and window focus unchanged.\n" +
"    if (!listPage(tab.url) || tab.pendingUrl && tab.pendingUrl !== tab.url)\n" +
"      return { ...failure('query_list_required'), ...identity };\n" +
"    if (tab.frozen === true || tab.discarded === true) {\n" +
"      const window = await chrome.windows.get(pinnedWindow, { populate: false });\n" +
"      if (!window || window.id !== pinnedWindow) return failure('target_window_changed');\n" +
"      if (window.type !== 'normal' || window.incognito !== false) return failure('no_normal_window');\n" +
"      failurePhase = 'target_replacement';\n" +
"      const created = await chrome.tabs.create({ windowId: pinnedWindow, url: queryBase + 'chinesepatent/index', active: false });\n" +
"      if (!created || !Number.isInteger(created.id) || created.id <= 0)\n" +
"        return { ...failure('no_target_tab'), pageCreated: true, replacedTabId: String(pinnedId) };\n" +
"      if (created.id === pinnedId)\n" +
"        return { ...failure('target_session_changed'), pageCreated: true, replacedTabId: String(pinnedId) };\n" +
"      if (created.windowId !== pinnedWindow || created.incognito !== false)\n" +
"        return { ...failure(created.windowId !== pinnedWindow ? 'target_window_changed' : 'target_privacy_unavailable'),\n" +
"          pageCreated: true, replacedTabId: String(pinnedId) };\n" +
"      // The old store is a constraint, not proof of the new association. The\n" +
"      // host must poll only this returned ID through locate and verify its store.\n" +
"      return { ...identity, state: 'target_page_loading', tabId: String(created.id), windowId: String(created.windowId),\n" +
"        followedLoginTab: false, pageCreated: true, replacedTabId: String(pinnedId), resumeOperation: 'locate',\n" +
"        observedTabIdType: typeof created.id, observedWindowIdType: typeof created.windowId,\n" +
"        browserTabStatus: ['complete', 'loading', 'unloaded'].includes(created.status) ? created.status : typeof created.status === 'undefined' ? 'missing' : 'other',\n" +
"        browserTabFrozen: typeof created.frozen === 'boolean' ? created.frozen : null,\n" +
"        browserTabDiscarded: typeof created.discarded === 'boolean' ? created.discarded : null,\n" +
"        pageKind: listPage(created.pendingUrl || created.url) ? 'list' : 'official_other' };\n" +
"    }\n" +
"  }\n" +
"  // Loading completion is not execution readiness: a sleeping document can\n" +
"  // still report complete. Manual activate retains its explicit UI behavior.\n" +
"  if (mode !== 'activate' && (tab.frozen === true || tab.discarded === true))\n" +
"    return { ...identity, state: tab.discarded === true ? 'target_page_discarded' : 'target_page_frozen', resumeOperation };\n" +
"  // MV3 BackgroundScript runs in Quicker's PC parser, not a browser window.\n" +
"  // Return one snapshot; C# owns bounded waiting and cancellation, with no timers here.\n" +
"  if (loading) return { state: 'target_page_loading', ...identity };\n" +
"  // Missing/unsupported Tab.status is not proof that the document is unusable.\n" +
"  // Keep all identity/store checks and let the host read document.readyState.\n" +
"  // No navigation or submission has happened when returning this snapshot.\n" +
"  if (statusPending) return { state: 'target_status_pending', ...identity,\n" +
"    resumeOperation };\n" +
"  if ((mode === 'locate' || mode === 'rebind') && queryPage(tab.url) && !listPage(tab.url))\n" +
"    return { ...failure('query_list_required'), pageKind: 'detail' };\n" +
"  let baselineTabIds = '';\n" +
"  if (mode === 'watch_login') {\n" +
"    baselineTabIds = (await chrome.tabs.query({ windowId: tab.windowId }))\n" +
"      .filter(t => t.windowId === tab.windowId && t.incognito === false && Number.isInteger(t.id))\n" +
"      .map(t => t.id).join(',');\n" +
"  }\n" +
"  failurePhase = 'target_navigation';\n" +
"  if (prepareLogin && !pageCreated || resumeLogin) {\n" +
"    // An explicit new attempt starts a new document, clearing an old submission\n" +
"    // or gesture marker without duplicating tabs or replaying the old request.\n" +
"    await chrome.tabs.update(tab.id, { url: loginEntry, active: false });\n" +
"    return { state: 'target_page_loading', ...identity };\n" +
"  }\n" +
"  if (mode === 'query_authorize') {\n" +
"    // Verified 2026-11-06 in the site's /bridge component: obtain its own\n" +
"    // public-inquiry SSO authorization, replace ACCESS_TOKEN, then return to the list.\n" +
"    // A bare list navigation would reuse any old cpquery token after business login.\n" +
"    await chrome.tabs.update(tab.id, { url: queryBase + 'bridge', active: false });\n" +
"    return { state: 'target_page_loading', ...identity };\n" +
"  }\n" +
"  if (mode === 'login') await chrome.tabs.update(tab.id, { url: loginEntry, active: false });\n" +
"  else if (mode === 'query') await chrome.tabs.update(tab.id, { url: queryBase + 'chinesepatent/index', active: false });\n" +
"  else if (mode === 'activate') { await chrome.tabs.update(tab.id, { active: true }); await chrome.windows.update(tab.windowId, { focused: true }); }\n" +
"  // Keep bridge identifiers textual so PC-side serializers cannot add .0.\n" +
"  return { state: 'target_selected', ...identity, baselineTabIds };\n" +
"} catch (error) {\n" +
"  const errorType = ['ReferenceError', 'TypeError', 'RangeError', 'SyntaxError', 'Error'].includes(error && error.name) ? error.name : 'Error';\n" +
"  return { state: 'target_script_failed', failurePhase, errorType, requestSent: false };\n" +
"}\n"
.Replace("__PM_TARGET_MODE__", currentOperation)
.Replace("__PM_DOCUMENT_READY__", documentReady ? "true" : "false")
.Replace("__PM_ACCOUNT_ENVIRONMENT_BOUND__", OfficialAccountProfile.ExplicitEnvironment(scope.AccountEnvironment) || scope.ManagedBrowserProcess != null ? "true" : "false")
.Replace("__PM_TAB_ID__", session == null ? "0" : session.TabId.ToString(CultureInfo.InvariantCulture)).Replace("__PM_WINDOW_ID__", session == null ? "0" : session.WindowId.ToString(CultureInfo.InvariantCulture)).Replace("__PM_STORE_ID__", session == null ? "" : session.CookieStoreId).Replace("__PM_LOGIN_TAB_ID__", tracking ? session.LoginOpenerTabId.ToString(CultureInfo.InvariantCulture) : "0").Replace("__PM_BASELINE_TAB_IDS__", currentOperation == "after_login" ? scope.InstalledLoginBaselineIds : tracking ? session.LoginBaselineTabIds : "");
                    // Set only for a locate pass during live login tracking in a known
                    // environment, and passed to CallAsync as one of its flags.
                    bool useTrackedSession = currentOperation == "locate" && tracking && session.EnvironmentKnown;
                    // prepare runs without a session so the call is not tied to any earlier
                    // binding; other modes pass the current session.
                    OfficialBrowserSession targetSession = currentOperation == "prepare" ? null : session;
                    // prepare_login keeps only browser and environment and drops tab, window and
                    // store, because a new login attempt may end up in its own new work tab.
                    if (currentOperation == "prepare_login")
                        targetSession = session == null ? null : new OfficialBrowserSession { Browser = scope.Browser, Environment = session.Environment, EnvironmentKnown = session.EnvironmentKnown };
                    // rebind and after_login also drop the old tab binding, and both mark the
                    // environment known. session is non-null for rebind because of the guard
                    // above; after_login takes the installed login action's environment instead.
                    if (currentOperation == "rebind" || currentOperation == "after_login")
                        targetSession = new OfficialBrowserSession { Browser = scope.Browser, Environment = afterLogin ? scope.InstalledLoginEnvironment : session.Environment, EnvironmentKnown = true };
                    // The readiness evidence is already baked into the script built above.
                    // Clearing it means it affects only this pass unless a new readiness probe
                    // sets it again.
                    documentReady = false;
                    try
                    {
                        // Replacement passes get a 3000 ms call timeout instead of 10000 ms so
                        // that a single call fits inside the 5000 ms replacement budget.
                        result = await CallAsync(() => script, targetSession, true, replacing ? 3000 : 10000, scope, cancel, false, useTrackedSession, false, true, false).ConfigureAwait(false);
                    }
                    catch (OfficialLoginStoppedException stopped) when (replacing && stopped.State == "bridge_failed")
                    {
                        return ReplacementFailed(scope);
                    }
                    // Negative reported times are clamped to zero so they cannot reduce the
                    // accumulated replacement time.
                    if (replacing) replacementWaitMilliseconds += Math.Max(0, result.BridgeElapsedMilliseconds);
                    // Setup and rebind operations always record a diagnostic. Other operations
                    // record one only for states other than selected or loading, which keeps
                    // repeated polls of a normal load quiet.
                    if (currentOperation == "prepare_query" || currentOperation == "prepare_login" || currentOperation == "rebind" || currentOperation == "after_login" || (result.State != "target_selected" && result.State != "target_page_loading"))
                        scope.TargetDiagnostic(result.State, currentOperation, result);
                    // A script exception returns only its phase and error type, and both are
                    // logged with the event. It ends the call, or ends the replacement attempt
                    // through ReplacementFailed.
                    if (result.State == "target_script_failed")
                    {
                        scope.LoginEvent(result.State, result.Text("failurePhase"), null, null, "官网浏览器操作(安全)", result.Text("errorType"));
                        return replacing ? ReplacementFailed(scope) : result.State;
                    }
                    // Besides selected and loading, these are the only states that keep the loop
                    // going: the tab has no associated store yet, the tab status is unknown, or
                    // the selected document is sleeping.
                    bool storePending = result.State == "cookie_store_pending";
                    bool statusPending = result.State == "target_status_pending";
                    bool targetFrozen = result.State == "target_page_frozen" || result.State == "target_page_discarded";
                    // A window change during replacement clears the readiness flag, records a
                    // diagnostic and is reported as target_session_changed.
                    if (replacing && result.State == "target_window_changed") { scope.TargetReadinessUnsent = false; scope.TargetDiagnostic(result.State, currentOperation, result); return "target_session_changed"; }
                    // Any state outside the five that continue is returned as it is. During
                    // replacement, the listed lookup and page failures go through
                    // ReplacementFailed instead, while other states still return directly.
                    if (result.State != "target_selected" && result.State != "target_page_loading" && !storePending && !statusPending && !targetFrozen)
                        return replacing && new[] { "bridge_failed", "no_target_tab", "target_lookup_failed", "query_list_required", "target_url_unsupported" }.Contains(result.State) ? ReplacementFailed(scope) : result.State;
                    // Tab and window identifiers must be positive; either failing ends the call
                    // with its own unreadable code.
                    tabId = result.Integer("tabId");
                    int windowId = result.Integer("windowId");
                    string cookieStoreId = result.StringValue("cookieStoreId");
                    if (tabId <= 0) return "target_tab_id_unreadable";
                    if (windowId <= 0) return "target_window_id_unreadable";
                    // An empty store ID is tolerated only in a store-pending or loading snapshot,
                    // and only while the session has no store yet. Once a store is bound, every
                    // snapshot must repeat it. Example: a tab just created by prepare_query with
                    // no stored session can pass here with an empty store.
                    if (string.IsNullOrEmpty(cookieStoreId) && (!storePending && result.State != "target_page_loading" || session != null && !string.IsNullOrEmpty(session.CookieStoreId)))
                        return "target_store_id_unreadable";
                    // The window must stay the same for every mode except rebind and after_login,
                    // which may move the binding to a tab in another window.
                    if (session != null && session.WindowId > 0 && session.WindowId != windowId && currentOperation != "rebind" && currentOperation != "after_login")
                    {
                        if (!replacing) return "target_window_changed";
                        scope.TargetReadinessUnsent = false; scope.TargetDiagnostic("target_window_changed", currentOperation, result); return "target_session_changed";
                    }
                    // A different non-empty store is never accepted. An empty one can only reach
                    // this line when the session had no store to compare.
                    if (session != null && !string.IsNullOrEmpty(session.CookieStoreId) && session.CookieStoreId != cookieStoreId) return "cookie_store_changed";
                    bool awaitingAssociation = false;
                    // Replacement accepts exactly two shapes of snapshot. One is the same pinned
                    // tab selected with no replaced tab. The other is a loading new tab that names
                    // the pinned tab as replaced, keeps the pinned window and store, and reports
                    // no request sent.
                    if (currentOperation == "replace_frozen_query")
                    {
                        // Replacement is valid only against a fully bound session: known
                        // environment, positive tab and window, and a store ID.
                        if (session == null || !session.EnvironmentKnown || session.TabId <= 0 || session.WindowId <= 0 || string.IsNullOrEmpty(session.CookieStoreId))
                            return "target_session_changed";
                        if (!(result.State == "target_selected" && tabId == session.TabId && result.Integer("replacedTabId") == 0))
                        {
                            if (result.State != "target_page_loading" || tabId == session.TabId || result.Integer("replacedTabId") != session.TabId ||
                                windowId != session.WindowId || cookieStoreId != session.CookieStoreId || result.Boolean("requestSent") != false)
                                return "target_session_changed";
                            // The new tab is meant to differ from the session tab, so the
                            // tab-change check below is skipped and login tracking is reset in the
                            // rebuilt session.
                            awaitingAssociation = true;
                        }
                    }
                    // Outside setup and rebind modes the tab must not change, except when live
                    // tracking followed a login-opened query tab. prepare is tested on operation
                    // rather than currentOperation, so a prepare call keeps accepting its new tab
                    // after it has switched to locate.
                    if (session != null && session.TabId != tabId && !awaitingAssociation && operation != "prepare" && currentOperation != "prepare_query" && currentOperation != "prepare_login" && currentOperation != "rebind" && currentOperation != "after_login")
                    {
                        if (!tracking || !result.True("followedLoginTab")) return "target_session_changed";
                    }
                    // Rebuilt on every accepted snapshot so the next pass pins the tab, window and
                    // store just observed. The environment comes from the installed login action
                    // for after_login, from the reply when there was no session, and is otherwise
                    // kept. Login tracking survives only when not rebinding or replacing.
                    session = new OfficialBrowserSession
                    {
                        Browser = scope.Browser,
                        TabId = tabId,
                        WindowId = windowId,
                        CookieStoreId = cookieStoreId,
                        Environment = afterLogin ? scope.InstalledLoginEnvironment : session == null ? result.Environment ?? "" : session.Environment,
                        EnvironmentKnown = true,
                        LoginOpenerTabId = session == null || rebind || awaitingAssociation ? 0 : session.LoginOpenerTabId,
                        LoginBaselineTabIds = session == null || rebind || awaitingAssociation ? "" : session.LoginBaselineTabIds,
                        LoginTrackingUntilUtc = session == null || rebind || awaitingAssociation ? DateTime.MinValue : session.LoginTrackingUntilUtc
                    };
                    // Accumulated across passes, so a follow seen on an early loading snapshot
                    // still clears tracking at the end.
                    followed |= result.True("followedLoginTab");
                    // After one replacement pass, later passes only locate the pinned tab, which
                    // may now be the new one, so the script never creates a second replacement.
                    if (currentOperation == "replace_frozen_query") currentOperation = "locate";
                    if (targetFrozen)
                    {
                        // A sleeping selected page has target binding evidence but is not yet
                        // readable or mutation-eligible; a same-scope interactive lifecycle
                        // operation may replace it before any page request is dispatched.
                        bool unsent = result.Boolean("requestSent") == false && !scope.UnknownTransport && !scope.LoginMutationDispatched;
                        // Unsent requires the reply to report no request and the scope to have
                        // neither an unknown transport nor a dispatched login mutation. The flag
                        // stays set when the frozen state is returned below.
                        scope.TargetReadinessUnsent = unsent;
                        // A replacement tab that is itself frozen or discarded is not replaced
                        // again.
                        if (replacing) return ReplacementFailed(scope);
                        bool explicitAccount = scope.ManagedBrowserProcess != null || OfficialAccountProfile.ExplicitEnvironment(scope.AccountEnvironment);
                        // Replacement is allowed once per scope, and only when all of these hold:
                        // the operation is locate or rebind with requireQueryList; nothing was
                        // sent; the page is a list; the account is explicit or browser-managed;
                        // and the environment is known. Otherwise the frozen or discarded state is
                        // returned.
                        if (!unsent || !requireQueryList || (operation != "locate" && operation != "rebind") ||
                            result.Text("pageKind") != "list" || !explicitAccount || !session.EnvironmentKnown || scope.FrozenQueryReplacementAttempted)
                            return result.State;
                        // Marked before the attempt, so a failed replacement cannot be tried again
                        // in the same scope.
                        scope.FrozenQueryReplacementAttempted = true;
                        // Resets the replacement budget and readiness; the next pass runs
                        // replace_frozen_query against the pinned tab and window.
                        scope.TargetReadinessUnsent = false; replacing = true; replacementDocumentReady = false; replacementWaitMilliseconds = 0;
                        currentOperation = "replace_frozen_query"; scope.LoginEvent("target_page_replacing", "target_wait", null, null, "官网浏览器操作(安全)");
                    }
                    else if (statusPending)
                    {
                        // Target selection can know identity before this page-local field
                        // is present. document.readyState is the only read-only authority.
                        if (!waiting) { scope.LoginEvent(result.State, "target_wait", null, null, "官网浏览器操作(安全)"); waiting = true; }
                        // A status-pending wait ends at the replacement budget, or at 5000 ms of
                        // elapsed time (or the smaller operation budget). The timeout reports
                        // target_status_unavailable and marks readiness unsent when the reply
                        // reported no request.
                        if (replacing ? replacementWaitMilliseconds >= 5000 : elapsed.ElapsedMilliseconds >= Math.Min(waitMilliseconds, 5000)) { if (replacing) return ReplacementFailed(scope); scope.TargetReadinessUnsent = result.Boolean("requestSent") == false; return "target_status_unavailable"; }
                        OfficialBrowserReply readiness;
                        try
                        {
                            // A read-only probe of the bound tab's document state; its result
                            // decides whether the next script pass may accept a status that is not
                            // complete.
                            readiness = await TargetReadinessAsync(session, scope, cancel).ConfigureAwait(false);
                        }
                        catch (OfficialLoginStoppedException stopped) when (replacing && stopped.State == "bridge_failed")
                        {
                            return ReplacementFailed(scope);
                        }
                        if (replacing) replacementWaitMilliseconds += Math.Max(0, readiness.BridgeElapsedMilliseconds);
                        // wrong_page becomes target_url_unsupported, or ends the replacement.
                        if (readiness.State == "wrong_page")
                            return replacing ? ReplacementFailed(scope) : "target_url_unsupported";
                        // Any probe state other than ready or still loading is returned as it is,
                        // except that a bridge failure during replacement goes through
                        // ReplacementFailed.
                        if (readiness.State != "target_document_ready" && readiness.State != "target_page_loading")
                            return replacing && readiness.State == "bridge_failed" ? ReplacementFailed(scope) : readiness.State;
                        // A probe that does not report an unsent request stops the wait.
                        if (readiness.Boolean("requestSent") != false)
                            return "target_status_unavailable";
                        // Ready evidence counts only when the probe saw the same page kind as the
                        // snapshot. Example: snapshot list with probe login gives false, so the
                        // next pass reports status pending again.
                        documentReady = readiness.State == "target_document_ready" && readiness.Boolean("requestSent") == false && readiness.Text("pageKind") == result.Text("pageKind");
                        if (replacing)
                        {
                            replacementDocumentReady = documentReady;
                            replacementPageKind = readiness.Text("pageKind");
                        }
                        // The script names the mode that resumes the work. Only the known resuming
                        // modes are honoured, and during replacement the loop always returns to
                        // locate.
                        string resumeOperation = result.Text("resumeOperation");
                        currentOperation = !replacing && (new[] { "resume_login", "query_authorize", "watch_login", "login", "query", "activate" }.Contains(resumeOperation)) ? resumeOperation : "locate";
                        // Fixed 250 ms poll interval; cancellation during the delay surfaces from
                        // Task.Delay.
                        await Task.Delay(250, cancel).ConfigureAwait(false);
                        scope.CheckControl(cancel);
                        if (replacing) replacementWaitMilliseconds += 250;
                    }
                    else if (result.State == "target_page_loading" || storePending)
                    {
                        // A replacement tab seen loading or store-pending must be probed again
                        // after it is selected.
                        if (replacing) replacementDocumentReady = false;
                        if (!waiting) { scope.LoginEvent(result.State, "target_wait", null, null, "官网浏览器操作(安全)"); waiting = true; }
                        // The load-wait timeout returns cookie_store_unassociated for a pending
                        // store and target_page_load_timeout otherwise. Only a load timeout with a
                        // known store and no request sent marks readiness unsent.
                        if (replacing ? replacementWaitMilliseconds >= 5000 : elapsed.ElapsedMilliseconds >= waitMilliseconds) { if (replacing) return ReplacementFailed(scope); scope.TargetReadinessUnsent = !storePending && result.Boolean("requestSent") == false && !string.IsNullOrEmpty(cookieStoreId); return storePending ? "cookie_store_unassociated" : "target_page_load_timeout"; }
                        await Task.Delay(250, cancel).ConfigureAwait(false);
                        scope.CheckControl(cancel);
                        if (replacing) replacementWaitMilliseconds += 250;
                        // Modes that would create, rediscover or navigate drop to locate, so
                        // retries only read the tab chosen by the first pass. For example,
                        // query_authorize navigates to its bridge page once and locate then polls
                        // that load.
                        if (currentOperation == "prepare" || currentOperation == "prepare_query" || currentOperation == "rebind" || currentOperation == "after_login" || currentOperation == "query_authorize") currentOperation = "locate";
                        // While waiting, prepare_login runs bootstrap_login. That mode reads the
                        // pinned tab like locate, but it treats a blank or URL-less tab as still
                        // loading.
                        if (prepareLogin) currentOperation = "bootstrap_login";
                        // A store-pending snapshot normally just retries. Two cases resume their
                        // deferred navigation instead: prepare_login that reused a login page
                        // resumes with resume_login, and query_authorize resumes with
                        // query_authorize. The script skipped navigation for them until the store
                        // was associated.
                        if (storePending && !(result.Text("resumeOperation") == "resume_login" && prepareLogin) &&
                            !(result.Text("resumeOperation") == "query_authorize" && operation == "query_authorize")) continue;
                        // Overrides the bootstrap_login or locate set just above with the mode the
                        // script deferred.
                        if (storePending) currentOperation = result.Text("resumeOperation");
                    }
                    else if (replacing && (!replacementDocumentReady || replacementPageKind != result.Text("pageKind")))
                    {
                        // A selected replacement tab is accepted only after a read-only probe
                        // confirms a ready document of the same page kind. Until then the loop
                        // probes, sleeps 250 ms and locates again within the replacement budget.
                        OfficialBrowserReply readiness;
                        try
                        {
                            readiness = await TargetReadinessAsync(session, scope, cancel).ConfigureAwait(false);
                        }
                        catch (OfficialLoginStoppedException stopped) when (stopped.State == "bridge_failed")
                        {
                            return ReplacementFailed(scope);
                        }
                        replacementWaitMilliseconds += Math.Max(0, readiness.BridgeElapsedMilliseconds);
                        if (readiness.State == "wrong_page")
                            return ReplacementFailed(scope);
                        if (readiness.Boolean("requestSent") != false || (readiness.State != "target_document_ready" && readiness.State != "target_page_loading"))
                            return ReplacementFailed(scope);
                        // Both the readiness and the page kind seen are kept, so the branch
                        // condition above passes only when a later snapshot matches them.
                        replacementDocumentReady = readiness.State == "target_document_ready" && readiness.Text("pageKind") == result.Text("pageKind");
                        replacementPageKind = readiness.Text("pageKind");
                        // documentReady lets the next locate pass accept this tab even if its
                        // reported status is not complete.
                        documentReady = replacementDocumentReady; currentOperation = "locate";
                        await Task.Delay(250, cancel).ConfigureAwait(false); scope.CheckControl(cancel); replacementWaitMilliseconds += 250;
                    }
                    else break;
                }
                // A replacement must end on a list or login page; any other page kind fails it.
                if (replacing && result.Text("pageKind") != "list" && result.Text("pageKind") != "login")
                    return ReplacementFailed(scope);
                // watch_login starts 10 minutes of login tracking from the selected tab. Its ID
                // becomes the opener and the tab IDs then in its window become the baseline, so
                // later passes follow only new query tabs opened from it.
                if (operation == "watch_login")
                {
                    session.LoginOpenerTabId = tabId;
                    session.LoginBaselineTabIds = result.Text("baselineTabIds");
                    session.LoginTrackingUntilUtc = DateTime.UtcNow.AddMinutes(10);
                }
                if (followed)
                {
                    // The related list supersedes login-origin tracking; this prevents
                    // an older `login` result from selecting a home tab after later edits.
                    session.LoginOpenerTabId = 0;
                    // With the opener at 0, the tracking deadline alone no longer enables
                    // following on later calls.
                    session.LoginBaselineTabIds = "";
                    scope.LoginEvent("login_query_tab_selected", "target_selection", null, null, "官网浏览器操作(安全)");
                }
                // The only save in this method. Every earlier return leaves the stored session as
                // it was; the list check below runs after saving.
                scope.SaveSession(session);
                if (rebind) scope.TargetDiagnostic("target_rebound", operation, result);
                // The list requirement is skipped only while currentOperation is still
                // query_authorize. Otherwise a final page kind other than list returns
                // query_list_required, with the session already saved.
                if (requireQueryList && currentOperation != "query_authorize" && result.Text("pageKind") != "list")
                {
                    scope.TargetDiagnostic("query_list_required", operation, result);
                    return "query_list_required";
                }
                // Always target_selected, since the loop breaks only on that state.
                return result.State;
            }
        }
    }
}
