/*
 * Asks the connected browser tab, through an injected script, whether the portal page it is
 * driving has finished loading and which kind of page it is. TargetReadinessAsync takes the shared
 * login script text, switches it to its readiness operation by token replacement, and sends it
 * through CallAsync together with the session, the request context and the cancellation token. In
 * that branch the script reads only location and document.readyState. It returns a fixed page
 * category rather than the URL or page content, and always reports requestSent false. The reply is
 * passed to the request context's PageDiagnostic and then returned unchanged.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
            public sealed partial class OfficialBrowserTransport
            {
                /// <summary>
                /// Makes exactly one script call and contains no loop or delay, so any polling
                /// until the state becomes target_document_ready has to happen in the code that
                /// calls this method. Cancellation is only forwarded to CallAsync.
                /// ConfigureAwait(false) lets the rest of the method run without returning to the
                /// WPF UI context.
                /// </summary>
                private async System.Threading.Tasks.Task<OfficialBrowserReply> TargetReadinessAsync(OfficialBrowserSession session, OfficialRequestContext scope, System.Threading.CancellationToken cancel, string operation = "target_readiness", OfficialLoginCredential credential = null)
                {
                    // Every token is replaced before sending, so the text reaches the tab as valid
                    // JavaScript. The operation token becomes 'target_readiness' unless PageAsync
                    // names another operation. The account-type, account and password tokens
                    // become JSON string literals, empty without a credential; the readiness
                    // branch never reads them, because it returns before they are declared. The
                    // protocol and host check runs first, so a plain-http page or one outside the
                    // portal's domain returns wrong_page with no pageKind or documentComplete. For
                    // example, a tab on the query host at /detail/index while readyState is
                    // 'interactive' yields target_page_loading, pageKind 'detail' and
                    // documentComplete false. The same tab after loading yields
                    // target_document_ready. The login kind needs an exact path and a hash match,
                    // ignoring anything after '?' in the hash.
                    OfficialBrowserReply reply = await CallAsync(() => @"// Each call performs one bounded phase; C# owns waiting, cancellation and verification.
(function () {
  const operation = '__PM_LOGIN_OPERATION__';
  const allowed = location.protocol === 'https:' &&
    (location.hostname === 'cponline.cnipa.gov.cn' || location.hostname.endsWith('.cponline.cnipa.gov.cn'));
  if (!allowed) return { state: 'wrong_page', requestSent: false };
  if (operation === 'target_readiness') {
    // Read-only fallback for browsers/Connector versions omitting Tab.status.
    // Return only readiness and a fixed page category, never URL/query or content.
    const queryHost = location.hostname === 'cpquery.cponline.cnipa.gov.cn';
    const pageKind = queryHost && /^\/chinesepatent\/index\/?$/.test(location.pathname) ? 'list' :
      queryHost && /^\/detail\/index\/?$/.test(location.pathname) ? 'detail' :
      location.hostname === 'tysf.cponline.cnipa.gov.cn' && location.pathname === '/am/' && location.hash.split('?')[0] === '#/user/login' ||
      location.hostname === 'interactive.cponline.cnipa.gov.cn' && location.pathname === '/public-app-zlswfw/zhengmingwjhwjfb/zhengmingwjhwjfbhome' ? 'login' : 'official_other';
    return { state: document.readyState === 'complete' ? 'target_document_ready' : 'target_page_loading',
      requestSent: false, pageKind, documentComplete: document.readyState === 'complete' };
  }
  const visible = e => !!e && e.getClientRects().length > 0 && getComputedStyle(e).visibility !== 'hidden';
  const one = selector => { const all = [...document.querySelectorAll(selector)].filter(visible); return all.length === 1 ? all[0] : null; };
  function pageState() {
    // The SSO denial page is terminal, even when it has no login form.
    // Do not poll it as loading or resubmit credentials/verification gestures.
    if (location.hostname === 'sso.cponline.cnipa.gov.cn' && /^\/unsafe\/?$/.test(location.pathname))
      return 'login_environment_rejected';
    const content = one('.login-content') || one('.loginBg');
    const text = (content ? content.innerText : '').slice(0, 12000);
    const notices = [...document.querySelectorAll('[role=""alert""],.el-message,.el-form-item__error,.ant-message-notice')]
      .filter(visible).map(e => e.innerText || '').join(' ').slice(0, 6000);
    // Only known error classes are returned, never the site's message or user values.
    if (/账号或密码错误|用户名或密码错误|密码错误|账户不存在|账号不存在|账号已锁定|账户已锁定/.test(text + notices)) return 'credentials_rejected';
    if (one('.verify-img-panel img') && one('.verify-sub-block img') && one('.verify-move-block')) return 'slider_verification';
    // An alternative ""短信验证码登录"" tab is not an active challenge.
    // Require a visible verification input or an explicit verification prompt.
    if (/向右滑动完成验证|请完成验证|请扫码完成|请使用手机扫码|请完成安全验证|请先完成验证/.test(text + notices) ||
        /短信验证码|手机验证码/.test(notices) ||
        [...document.querySelectorAll('input[placeholder*=""验证码""]')].some(visible)) return 'manual_verification';
    if (one('input[placeholder=""请输入密码""]')) return 'login_form_ready';
    if (location.hostname === 'interactive.cponline.cnipa.gov.cn' && document.readyState === 'complete') return 'business_candidate_ready';
    if (location.origin === 'https://cpquery.cponline.cnipa.gov.cn' &&
        /^\/(chinesepatent|detail)\/index/.test(location.pathname)) {
      try {
        const hasAuthentication = !!(localStorage.getItem('ACCESS_TOKEN') || '').replace(/^Bearer\s+/i, '').trim() &&
          !!(localStorage.getItem('USER_TYPE') || '').trim();
        return hasAuthentication ? 'query_candidate_ready' : 'token_missing';
      } catch (_) { return 'storage_unavailable'; }
    }
    return content ? 'login_page_preparing' : 'page_loading';
  }
  function observation() {
    const state = pageState();
    const count = selector => [...document.querySelectorAll(selector)].filter(visible).length;
    const passwordFieldCount = count('input[placeholder=""请输入密码""]');
    const pageKind = state === 'login_environment_rejected' ? 'identity' : passwordFieldCount > 0 ? 'login' : location.origin === 'https://cpquery.cponline.cnipa.gov.cn' ? 'query' :
      location.hostname === 'tysf.cponline.cnipa.gov.cn' ? 'identity' : location.hostname === 'interactive.cponline.cnipa.gov.cn' ? 'business' : 'official_other';
    return { state, pageKind, documentComplete: document.readyState === 'complete', passwordFieldCount,
      submitButtonCount: count('.login-btn > span'), pageVisible: document.visibilityState === 'visible',
      pageFocused: document.hasFocus(), decisionSource: 'page_inspection', requestSent: false };
  }
  if (operation !== 'select_type' && operation !== 'submit') return observation();
  if (location.hostname !== 'tysf.cponline.cnipa.gov.cn' || location.pathname !== '/am/' ||
      location.hash.split('?')[0] !== '#/user/login') return { state: 'wrong_page', requestSent: false };
  const accountType = __PM_ACCOUNT_TYPE_JSON__;
  const account = __PM_ACCOUNT_JSON__;
  const password = __PM_PASSWORD_JSON__;
  let state = pageState();
  if (state === 'manual_verification' || state === 'slider_verification' || state === 'credentials_rejected' || state === 'login_environment_rejected') return { state, requestSent: false };
  const types = { '自然人登录': '手机号/证件号码', '法人登录': '统一社会信用代码', '代理机构登录': '代理机构代码' };
  if (!types[accountType]) return { state: 'account_type_invalid', requestSent: false };
  const labels = [...document.querySelectorAll('.loginBg *, .login-content *')]
    .filter(e => visible(e) && e.textContent.trim() === accountType && e.children.length === 0);
  if (operation === 'select_type') {
    if (labels.length !== 1) return { state: 'login_elements_missing', requestSent: false };
    labels[0].click();
    return { state: 'account_type_selected', accountTypeSelected: true, requestSent: false };
  }
  const user = one('input[placeholder=""' + types[accountType] + '""]');
  const secret = one('input[placeholder=""请输入密码""]');
  if (!user || !secret) return { state: 'login_elements_missing', accountTypeSelected: false, requestSent: false };
  const set = (element, value) => {
    const setter = Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set;
    setter.call(element, value);
    element.dispatchEvent(new Event('input', { bubbles: true }));
    element.dispatchEvent(new Event('change', { bubbles: true }));
    element.dispatchEvent(new Event('blur', { bubbles: true }));
  };
  set(user, account); set(secret, password);
  const filled = user.value === account && secret.value === password;
  if (!filled) return { state: 'form_fill_failed', accountTypeSelected: true, formFilled: false, requestSent: false };
  const submit = one('.login-btn > span');
  if (!submit || submit.closest('button[disabled],.is-disabled,[aria-disabled=""true""]'))
    return { state: 'submit_unavailable', accountTypeSelected: true, formFilled: true, requestSent: false };
  // Mark this exact document before the side effect; a lost reply cannot submit it twice.
  if (window.__patentMonitorLoginSubmitted) return { state: 'login_submission_unknown', requestSent: false };
  window.__patentMonitorLoginSubmitted = true;
  try { submit.click(); } catch (_) { return { state: 'login_submission_unknown', requestSent: true }; }
  return { state: 'login_submitted', accountTypeSelected: true, formFilled: true, submitted: true, requestSent: true };
})();
".Replace("__PM_LOGIN_OPERATION__", operation).Replace("__PM_ACCOUNT_TYPE_JSON__", Quote(credential == null ? "" : credential.AccountType)).Replace("__PM_ACCOUNT_JSON__", Quote(credential == null ? "" : credential.Account)).Replace("__PM_PASSWORD_JSON__", Quote(credential == null ? "" : credential.Password)), session, false, 2000, scope, cancel).ConfigureAwait(false);
                    // Runs for every reply CallAsync returns, whatever its state, including
                    // wrong_page and still-loading pages. If CallAsync throws or is cancelled,
                    // this line and the return are skipped, so no diagnostic is recorded for that
                    // attempt.
                    scope.PageDiagnostic(reply);
                    // The reply is returned exactly as received, with no check of its state here.
                    // Deciding between waiting, proceeding and treating the tab as the wrong page
                    // is left to the caller, which should read state, pageKind and
                    // documentComplete together.
                    return reply;
                }
                /// <summary>
                /// Runs the login page script on the bound tab with one of its operations:
                /// "inspect" (any name other than the ones below) observes the page, "select_type"
                /// picks the credential's account type and "submit" fills and submits the form.
                /// </summary>
                public System.Threading.Tasks.Task<OfficialBrowserReply> PageAsync(string operation, OfficialLoginCredential credential, OfficialRequestContext scope, System.Threading.CancellationToken cancel)
                {
                    return TargetReadinessAsync(scope.BrowserSession, scope, cancel, operation, credential);
                }
            }
    }
}
