/*
 * Recovers the official-site login of one account through its connected browser tab. Recovery
 * holds the process-wide login turn, so only one account logs in at a time, and then drives the
 * login page script: it inspects the page, picks the account type and submits the saved
 * credential from Windows Credential Manager, and finally asks the query site for its own
 * authorization so the list page carries a fresh token. Every step is one bounded browser call;
 * the waiting between them happens here, under a two-minute budget, and any state that needs a
 * person (verification, rejected credentials, an unknown submission) ends the recovery at once.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialLoginRecovery
        {
            /// <summary>
            /// One login at a time in this process, whichever account or lane asks.
            /// </summary>
            static readonly SemaphoreSlim LoginGate = new SemaphoreSlim(1, 1);
            readonly string dataDirectory;
            readonly OfficialBrowserTransport browser;
            public OfficialLoginRecovery(IStepContext context, string dataDirectory)
            {
                this.dataDirectory = dataDirectory;
                browser = new OfficialBrowserTransport(context);
            }
            public OfficialBrowserTransport Browser { get { return browser; } }

            /// <summary>
            /// Takes the login turn for this request unless it already holds it. A busy turn is
            /// reported once as login_queued and then awaited in 100 ms slices, so a pause or
            /// cancellation still stops the wait.
            /// </summary>
            public static async Task EnsureLoginTurnAsync(OfficialRequestContext scope, CancellationToken cancel)
            {
                if (scope.LoginTurn != null) return;
                scope.CheckControl(cancel);
                if (!LoginGate.Wait(0))
                {
                    scope.LoginEvent("login_queued", "wait");
                    while (true)
                    {
                        scope.CheckControl(cancel);
                        if (await LoginGate.WaitAsync(100, cancel).ConfigureAwait(false)) break;
                    }
                }
                scope.LoginTurn = LoginGate;
            }

            /// <summary>
            /// Returns query_candidate_ready once the tab is a query page with a usable token, or
            /// the state that stopped the recovery. With query false, a logged-in business page is
            /// enough and business_candidate_ready is returned. The bound tab is used when it still
            /// exists; otherwise the login page is prepared in a tab of its own. A query page whose
            /// token was rejected (the request's trigger says so) is authorized again once before
            /// it counts as ready. The credential is read only when a login form is shown.
            /// </summary>
            public async Task<string> RecoverAsync(OfficialRequestContext scope, CancellationToken cancel, bool query)
            {
                await EnsureLoginTurnAsync(scope, cancel).ConfigureAwait(false);
                scope.LoginEvent("login_preparing", "trigger", null, null, "官网浏览器操作(安全)");
                string target = scope.BrowserSession != null && scope.BrowserSession.TabId > 0
                    ? await browser.TargetAsync("locate", scope, cancel).ConfigureAwait(false) : "";
                if (target != "target_selected")
                {
                    scope.LoginEvent("login_page_preparing", "login_page", null, null, "官网浏览器操作(安全)");
                    target = await browser.TargetAsync("prepare_login", scope, cancel).ConfigureAwait(false);
                    if (target != "target_selected") return target;
                }
                OfficialLoginCredential credential = null;
                bool rejectedToken = new[] { "token_expired", "auth_expired", "auth_required" }.Contains(scope.AuthTrigger);
                bool authorized = false, watched = false, typeSelected = false, submitted = false;
                Stopwatch elapsed = Stopwatch.StartNew();
                while (true)
                {
                    scope.CheckControl(cancel);
                    OfficialBrowserReply page = null;
                    // A document that is navigating after the submission cannot run the script;
                    // that counts as still loading.
                    try { page = await browser.PageAsync("inspect", null, scope, cancel).ConfigureAwait(false); }
                    catch (OfficialLoginStoppedException stopped) when (submitted && stopped.State == "bridge_failed") { }
                    string state = page == null ? "page_loading" : page.State;
                    scope.LastInspectedPageState = state;
                    if (state == "query_candidate_ready" && (!query || authorized || !rejectedToken)) return state;
                    if (state == "business_candidate_ready" && !query) return state;
                    if (state == "query_candidate_ready" || state == "business_candidate_ready" || state == "token_missing")
                    {
                        // The query site issues its own token through its authorization page; a
                        // second round that still shows no usable token ends the recovery.
                        if (authorized) return state == "query_candidate_ready" ? "query_authentication_rejected" : state;
                        authorized = true;
                        scope.LoginEvent("query_session_preparing", "query_authorization", null, null, "官网浏览器操作(安全)");
                        string entered = await browser.TargetAsync("query_authorize", scope, cancel, true).ConfigureAwait(false);
                        // An expired identity session ends on the login page instead of the list,
                        // which the next inspection shows.
                        if (entered != "target_selected" && entered != "query_list_required") return entered;
                        continue;
                    }
                    if (state == "manual_verification" || state == "slider_verification") return "manual_verification";
                    if (state == "credentials_rejected" || state == "login_environment_rejected" || state == "storage_unavailable") return state;
                    if (state == "login_form_ready" && !submitted)
                    {
                        if (credential == null)
                        {
                            try { credential = new OfficialLoginCredentialStore(dataDirectory, scope.AccountId).Read(); }
                            catch (Exception error) { scope.LoginEvent("credentials_unreadable", "configuration", true, error, ""); return "credentials_unreadable"; }
                            if (credential == null) { scope.LoginEvent("login_not_configured", "configuration", false, null, ""); return "login_not_configured"; }
                            scope.LoginEvent("login_form_ready", "login_page", true, null, "官网浏览器操作(安全)");
                        }
                        // The tabs open before the submission become the baseline, so a query tab
                        // the site opens afterwards is followed and no other tab is.
                        if (!watched)
                        {
                            watched = true;
                            string watching = await browser.TargetAsync("watch_login", scope, cancel).ConfigureAwait(false);
                            if (watching != "target_selected") return watching;
                        }
                        if (!typeSelected)
                        {
                            OfficialBrowserReply selected = await browser.PageAsync("select_type", credential, scope, cancel).ConfigureAwait(false);
                            if (selected.State != "account_type_selected") return selected.State;
                            scope.LoginEvent("account_type_selected", "account_type", true, null, "官网浏览器操作(安全)");
                            typeSelected = true;
                            await Task.Delay(300, cancel).ConfigureAwait(false);
                            continue;
                        }
                        // Marked before the side effect: a lost reply may have submitted the form.
                        scope.LoginMutationDispatched = true;
                        OfficialBrowserReply sent = await browser.PageAsync("submit", credential, scope, cancel).ConfigureAwait(false);
                        if (sent.State != "login_submitted")
                        {
                            if (sent.Boolean("requestSent") == false) scope.LoginMutationDispatched = false;
                            return sent.State;
                        }
                        submitted = true;
                        scope.LoginEvent("login_submitted", "submit", true, null, "官网浏览器操作(安全)");
                        scope.LoginEvent("waiting_verification", "wait", true, null, "官网浏览器操作(安全)");
                    }
                    // Loading pages, redirects and a form still shown after the submission are
                    // waited on until the budget ends.
                    if (elapsed.ElapsedMilliseconds >= 120000) return submitted && state == "login_form_ready" ? "login_failed" : "login_timeout";
                    await Task.Delay(500, cancel).ConfigureAwait(false);
                }
            }
        }
    }
}
