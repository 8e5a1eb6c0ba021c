/*
 * Classifies login and browser failure codes into the ones that may resume automatically, the ones
 * that may log in once a prerequisite is met, and a wider recoverable set, and maps every code to
 * a Chinese user message. OfficialBrowserReply unwraps a browser reply envelope and exposes typed
 * field readers. Its State is the code the classifiers and Label consume. OfficialV1BrowserTurn
 * lets only one browser operation run per action across the AppDomain, and can keep that turn held
 * until a native task ends. BeginTimeoutRecovery lets timeout recovery start only once per job,
 * key and stage for each browser, account and environment.
 */
using System;
using System.Linq;
using System.Drawing;
using Quicker.Public;
using Quicker.Domain;
using Quicker.View.Controls;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace PatentRuntime {
    public static partial class ProgramCore {
        /// <summary>
        /// Pure classification for resumable browser-login failures.
        /// </summary>
        public static partial class OfficialLoginStates {
            /// <summary>
            /// Catalogue of the state codes used in this class, including an empty entry. Matching
            /// is exact and case-sensitive wherever these strings are compared with == or Contains.
            /// </summary>
            public static readonly string[] Values = new[] {
                "browser_profile_not_configured", "browser_profile_unavailable",
                "browser_starting", "browser_launch_sent", "browser_launch_failed",
                "browser_disconnected", "browser_connection_ready", "no_target_tab",
                "query_list_required", "ambiguous_target_tabs", "target_session_changed",
                "cookie_store_unavailable", "cookies_permission_required", "no_normal_window",
                "ambiguous_browser_windows", "target_page_load_timeout", "target_page_loading",
                "target_status_pending", "target_document_ready", "target_page_frozen",
                "target_page_discarded", "target_page_replacing",
                "target_page_replacement_failed", "query_page_preparing",
                "target_script_failed", "target_rebind_started", "target_rebound",
                "installed_login_started", "installed_login_finished",
                "installed_login_returned", "installed_login_failed",
                "installed_login_protocol_mismatch",
                "login_snapshot_ready", "target_metadata_unavailable",
                "target_window_changed", "target_private_session",
                "target_url_unsupported", "connection_metadata_unavailable",
                "target_lookup_failed", "target_identity_mismatch",
                "target_tab_id_unreadable", "target_window_id_unreadable",
                "target_store_id_unreadable", "target_url_unavailable",
                "target_privacy_unavailable", "target_status_unavailable",
                "target_environment_changed", "target_browser_changed",
                "cookie_store_unassociated", "cookie_store_pending", "cookie_store_changed",
                "ambiguous_login_tabs", "login_query_tab_selected",
                "login_unverified_no_patent", "storage_unavailable",
                "token_missing", "token_expired", "login_page", "login_not_configured",
                "credentials_unreadable", "login_disabled", "login_failed",
                "credentials_rejected", "login_environment_rejected",
                "manual_verification", "login_timeout", "login_cancelled",
                "login_submission_unknown", "login_queued",
                "slider_retrying", "slider_retry_ready", "slider_retries_exhausted",
                "slider_verification", "slider_waiting", "slider_loading",
                "slider_dragging", "slider_attempted", "slider_unavailable",
                "slider_low_confidence", "slider_result_unknown",
                "login_foreground_required", "business_candidate_ready",
                "query_session_preparing", "query_authentication_rejected",
                "account_configuration_invalid",
                "account_pool_limited",
                "managed_browser_unavailable", "managed_browser_setup_required",
                "managed_browser_connected", "managed_browser_rebinding",
                "managed_browser_reused", "managed_browser_record_stale",
                "managed_browser_launch_handoff",
                "managed_browser_identity_unavailable",
                "managed_browser_identity_ambiguous",
                "managed_browser_record_read_failed",
                "managed_browser_record_write_failed",
                "managed_browser_lock_timeout", "managed_browser_launch_failed",
                "login_preparing", "account_type_selected",
                "form_filled", "login_submitted", "waiting_verification", "query_candidate_ready",
                "login_verifying", "login_verified", "query_retried", "queue_continued",
                "target_selected",
                "login_elements_missing", "form_fill_failed", "submit_unavailable",
                "account_type_invalid", "login_form_ready",
                "login_page_preparing", "page_loading", "wrong_page",
                "query_bridge_timeout", "query_bridge_busy",
                "browser_bridge_busy", "browser_bridge_unavailable",
                "session_checking", "session_check_ready",
                "session_check_unavailable", "session_user_unavailable", "bridge_failed",
                "bridge_factory_missing", "not_checked", ""
            };

            /// <summary>
            /// A fresh array is built on every call and tested with Enumerable.Contains, so the
            /// match is exact and ordinal. A null or unknown code simply yields false.
            /// </summary>
            public static bool IsAutomaticTargetRecoveryFailure(string code) {
                return new[] {
                    "no_target_tab", "target_lookup_failed", "target_window_changed",
                    "target_url_unsupported", "query_list_required"
                }.Contains(code);
            }

            /// <summary>
            /// Connection-level failures: the browser, its profile, its process identity or its
            /// launch lock could not be established. Reconnecting or relaunching may clear these
            /// without user action.
            /// </summary>
            public static bool IsAutomaticConnectionRecoveryFailure(string code) {
                return new[] {
                    "browser_disconnected", "connection_metadata_unavailable",
                    "managed_browser_unavailable", "managed_browser_setup_required",
                    "browser_profile_not_configured", "browser_profile_unavailable",
                    "browser_launch_failed", "managed_browser_identity_unavailable",
                    "managed_browser_lock_timeout", "managed_browser_launch_failed"
                }.Contains(code);
            }

            /// <summary>
            /// "query_bridge_busy" resumes even when automatic recovery is disabled. Every other
            /// code needs enabled to be true. For example, ("query_bridge_busy", false) gives true,
            /// ("no_target_tab", false) gives false and ("no_target_tab", true) gives true. The two
            /// ambiguous-tab codes count as resumable only when enabled.
            /// </summary>
            public static bool CanResumeAutomatically(string code, bool enabled) {
                return code == "query_bridge_busy" ||
                       (enabled && (
                           IsAutomaticTargetRecoveryFailure(code) ||
                           IsAutomaticConnectionRecoveryFailure(code) ||
                           code == "ambiguous_target_tabs" ||
                           code == "ambiguous_login_tabs"));
            }

            /// <summary>
            /// Cookie permission, cookie store and page-readiness codes. After the prerequisite is
            /// satisfied, these allow the login to go ahead. None of these codes is accepted by
            /// CanResumeAutomatically, so the two tests pick separate cases. With enabled false
            /// this always returns false.
            /// </summary>
            public static bool CanLoginAfterPrerequisiteResume(string code, bool enabled) {
                return enabled && new[] {
                    "cookies_permission_required", "cookie_store_unavailable",
                    "cookie_store_unassociated", "target_status_unavailable",
                    "target_page_load_timeout", "target_page_loading", "target_page_frozen",
                    "target_page_discarded", "target_page_replacement_failed", "page_loading"
                }.Contains(code);
            }

            /// <summary>
            /// Chooses the Chinese button text for continuing a task. Only a "blocked" status whose
            /// code cannot resume automatically gets a specific prompt. For example, ("blocked",
            /// "manual_verification", true) gives the verify-then-continue text, and ("blocked",
            /// "cookies_permission_required", true) gives the authorise-then-continue text.
            /// ("blocked", "no_target_tab", true) gives the plain continue text because that code
            /// resumes automatically. Any status other than "blocked" also gives the plain continue
            /// text.
            /// </summary>
            public static string ResumeLabel(string status, string code, bool enabled) {
                if (status == "blocked" && !CanResumeAutomatically(code, enabled)) {
                    if (code == "cookies_permission_required") return "授权后继续";
                    return code == "manual_verification" ? "验证后继续" : "核对后继续";
                }
                return "继续任务";
            }


            // A broad set covering recoverable login/target faults.
            public static bool IsTargetRecoveryFailure(string code) {
                // Every code accepted by CanResumeAutomatically or CanLoginAfterPrerequisiteResume
                // is also in this set, either through the connection call or the list below. The
                // set adds codes that still need the user, such as manual verification, rejected
                // credentials and slider failures. So a true result alone does not mean the task
                // can resume without help.
                return IsAutomaticConnectionRecoveryFailure(code) || new[] {
                    "browser_disconnected", "no_target_tab", "query_list_required",
                    "ambiguous_target_tabs", "ambiguous_login_tabs", "ambiguous_browser_windows",
                    "no_normal_window", "managed_browser_unavailable",
                    "managed_browser_setup_required", "target_lookup_failed",
                    "target_window_changed", "connection_metadata_unavailable",
                    "target_metadata_unavailable", "target_page_load_timeout", "target_page_loading",
                    "target_page_frozen", "target_page_discarded",
                    "target_page_replacement_failed", "page_loading", "wrong_page",
                    "target_url_unavailable", "target_url_unsupported", "target_status_unavailable",
                    "target_script_failed", "cookie_store_unavailable", "cookies_permission_required",
                    "cookie_store_unassociated", "storage_unavailable",
                    "query_bridge_busy", "manual_verification", "credentials_rejected",
                    "login_environment_rejected",
                    "slider_loading", "slider_unavailable", "slider_low_confidence",
                    "slider_result_unknown", "slider_retries_exhausted"
                }.Contains(code);
            }

            /// <summary>
            /// Maps a state code to the Chinese message shown to the user. Several codes share one
            /// text, for example the three query-verification codes below. A null, empty or
            /// unlisted code falls through to the default message that points to the log.
            /// </summary>
            public static string Label(string state) {
                switch (state) {
                    case "login_preparing": return "正在准备登录";
                    case "login_page_preparing": return "正在打开登录页面";
                    case "login_form_ready": return "登录表单已就绪";
                    case "account_type_selected": return "已选择账号类型";
                    case "form_filled": return "已填写登录表单";
                    case "login_submitted": return "已提交登录，等待官网响应";
                    case "waiting_verification": return "正在等待官网验证";
                    case "target_selected": return "已定位官网页面";
                    case "target_status_pending": return "正在核对官网页面就绪状态";
                    case "target_document_ready": return "官网页面已就绪";
                    case "target_page_frozen": return "官网页面已被浏览器冻结，本账号暂挂";
                    case "target_page_discarded": return "官网页面已被浏览器释放，本账号暂挂";
                    case "target_page_replacing": return "官网旧页面已休眠，正在准备新的后台查询页";
                    case "target_page_replacement_failed": return "新的后台查询页未能就绪，本账号暂挂，可稍后继续";
                    case "query_bridge_timeout": return "浏览器查询回传超时，本条待核实";
                    case "browser_bridge_busy": return "前一浏览器操作仍未结束，请稍后继续";
                    case "browser_bridge_unavailable": return "账号浏览器连续回传超时，请单独测试登录后继续";
                    case "query_bridge_busy": return "上一条浏览器调用尚未结束，稍后继续";
                    case "session_checking": return "查询未成功，正在核验登录状态";
                    case "session_check_ready": return "官网会话可用，准备重新查询";
                    case "session_check_unavailable": return "暂时无法核验登录状态，查询结果待核实";
                    case "session_user_unavailable": return "官网会话未识别到有效用户，需要重新登录";
                    case "login_query_tab_selected": return "已关联登录后打开的查询页，正在验证认证";
                    case "login_unverified_no_patent": return "登录页面已就绪，尚未验证检索；请先在台账添加至少一个有效申请号，再点“保存账号并测试登录”。";
                    // login_verifying, query_candidate_ready and query_retried fall through to one
                    // shared message.
                    case "login_verifying":
                    case "query_candidate_ready":
                    case "query_retried": return "登录页面已就绪，正在验证原查询";
                    case "queue_continued":
                    case "login_verified": return "登录成功，正在恢复查询";
                    case "managed_browser_connected": return "专用浏览器扩展已连接";
                    case "managed_browser_setup_required": return "请到账号设置点击“打开专用浏览器／安装扩展”，在该窗口安装并连接Quicker扩展、开启用户脚本和 cookies 权限，然后测试登录；无需填写环境名";
                    case "managed_browser_unavailable": return "暂时无法确认此账号的专用浏览器，进度已保留；可继续任务重新连接";
                    case "managed_browser_rebinding": return "正在重新识别此账号的专用浏览器";
                    case "managed_browser_reused": return "已找到此账号的浏览器，正在连接扩展";
                    case "managed_browser_record_stale": return "旧浏览器进程已变更，正在重新连接";
                    case "managed_browser_launch_handoff": return "启动请求已转交，正在识别实际浏览器进程";
                    case "managed_browser_identity_unavailable": return "此账号的浏览器进程信息暂时无法读取，进度已保留；可稍后继续，反复失败时再检查浏览器与 Quicker 的权限";
                    case "managed_browser_identity_ambiguous": return "发现多个匹配此账号的浏览器进程，暂未绑定；请核对该账号专用窗口后继续";
                    case "managed_browser_record_read_failed": return "此账号浏览器记录暂时无法读取，进度已保留；请检查动作数据目录访问权限";
                    case "managed_browser_record_write_failed": return "无法保存此账号的新浏览器记录，进度已保留；请检查动作数据目录访问权限";
                    case "managed_browser_lock_timeout": return "此账号的浏览器仍在准备中，本轮暂挂；可稍后继续任务";
                    case "managed_browser_launch_failed": return "此账号的浏览器启动后未能就绪，本轮暂挂；可继续任务重试，或在账号设置中打开专用浏览器检查";
                    case "account_pool_limited": return "备用账号也受阻或暂无可用账号，已保存进度；冷却结束后可继续当前项";
                    case "account_configuration_invalid": return "账号或浏览器环境配置无效，请在查询设置中核对启用账号与环境名";
                    case "login_not_configured": return "尚未配置自动登录";
                    case "credentials_rejected": return "账号或密码被官网拒绝";
                    case "login_environment_rejected": return "官网拒绝当前登录环境，自动登录已停止。请按官网要求在方便时退出并重新打开该账号的浏览器，再继续任务；已有查询结果已保留";
                    case "manual_verification": return "需完成官网验证";
                    case "login_queued": return "正在等待前一个账号完成后台登录";
                    case "slider_retrying": return "正在后台重新准备拼图验证";
                    case "slider_retry_ready": return "官网已更换拼图，正在自动重试";
                    case "slider_retries_exhausted": return "已自动尝试4轮拼图仍未通过，进度已保留；可稍后继续或在官网完成验证";
                    case "slider_waiting": return "拼图页面正在更新，正在等待官网确认";
                    case "slider_verification": return "正在处理官网拼图验证";
                    case "slider_dragging": return "正在完成拼图拖动";
                    case "slider_attempted": return "拼图操作已完成，正在核对官网结果";
                    case "slider_loading": return "验证图片尚未加载完成，可继续任务重新检查";
                    case "slider_unavailable": return "验证图片暂时无法读取，可在官网刷新验证图片后继续";
                    case "slider_low_confidence": return "无法可靠确定拼图缺口，尚未拖动；可刷新验证图片后继续，或手动完成验证";
                    case "slider_result_unknown": return "上次拼图操作结果未确认，请先查看官网状态后继续，避免重复提交";
                    case "login_foreground_required": return "请将官网登录标签保持可见，再核对继续";
                    case "business_candidate_ready": return "业务页已就绪，正在验证查询认证";
                    case "query_session_preparing": return "网页登录已完成，正在衔接查询系统授权";
                    case "query_authentication_rejected": return "网页登录已完成，但查询接口未接受当前认证（401）；请在查询官网核对后继续";
                    case "login_timeout": return "登录超时";
                    case "installed_login_started": return "正在运行本机“登录专利系统”动作";
                    case "installed_login_finished": return "登录动作已结束，正在验证官网查询";
                    case "installed_login_returned": return "后台登录步骤已结束，正在核对官网状态";
                    case "installed_login_failed": return "本机“登录专利系统”动作未正常结束，请查看该动作提示";
                    case "installed_login_protocol_mismatch": return "本机登录动作未返回约定的后台结果，请更新登录动作后重试";
                    case "browser_disconnected": return "浏览器未连接";
                    case "browser_profile_not_configured": return "此账号的扩展环境未连接，且尚未绑定可自动启动的浏览器个人资料；请在账号设置中选择一次";
                    case "browser_profile_unavailable": return "此账号绑定的浏览器个人资料不存在，请在账号设置中重新选择";
                    case "browser_starting": return "正在后台启动此账号的浏览器";
                    case "browser_launch_sent": return "已请求启动此账号的浏览器，正在等待扩展连接";
                    case "browser_launch_failed": return "此账号的浏览器启动失败，请查看日志中的启动结果";
                    case "no_normal_window": return "已连接的浏览器没有普通窗口，请打开一个普通窗口后测试登录";
                    case "ambiguous_browser_windows": return "多个浏览器窗口无法确定所属账号，请在查询设置中绑定该账号的扩展环境名，或先在目标窗口打开官网查询页";
                    case "target_page_load_timeout": return "官网页面打开超时，请查看已打开的官网标签页后重试";
                    case "target_page_loading": return "官网页面正在加载";
                    case "query_page_preparing": return "正在准备官网查询页";
                    case "target_rebind_started": return "正在重新核对官网标签页";
                    case "target_rebound": return "已重新关联官网标签页，正在核对登录";
                    case "target_script_failed": return "官网标签定位脚本执行失败，请查看本次日志";
                    case "no_target_tab": return "未找到官网查询标签页，请在已连接的浏览器普通窗口打开查询页";
                    case "ambiguous_target_tabs": return "多个官网标签页无法确定，请保留目标查询页后重试";
                    case "target_session_changed": return "目标会话未通过安全核对，已停止本次操作；请查看本次日志";
                    case "target_metadata_unavailable": return "官网标签缺少必要页面信息，已停止本次操作；请查看本次日志";
                    case "connection_metadata_unavailable": return "无法读取浏览器扩展环境信息，请确认Quicker浏览器扩展已连接";
                    case "target_lookup_failed": return "原官网标签已不可用，请打开查询列表页后在原任务中核对继续";
                    case "query_list_required": return "自动查询需要官网查询列表页，请打开中国及多国专利审查信息查询首页后核对继续";
                    case "target_identity_mismatch": return "浏览器返回的标签与指定目标不同，已停止本次操作";
                    case "target_tab_id_unreadable": return "浏览器返回的官网标签编号无法识别，已停止本次操作";
                    case "target_window_id_unreadable": return "浏览器返回的官网窗口编号无法识别，已停止本次操作";
                    case "target_store_id_unreadable": return "浏览器未返回官网标签的Cookie会话标识，已停止本次操作";
                    case "target_url_unavailable": return "无法读取官网标签的页面地址，已停止本次操作";
                    case "target_privacy_unavailable": return "无法确认官网标签是否为普通会话，已停止本次操作";
                    case "target_status_unavailable": return "无法读取官网标签的加载状态，已停止本次操作";
                    case "target_window_changed": return "原目标窗口已关闭或标签已移到其他窗口，已停止本次操作";
                    case "target_private_session": return "目标属于无痕会话，已停止本次操作";
                    case "target_url_unsupported": return "目标标签已离开核对过的官网地址，已停止本次操作";
                    case "target_environment_changed": return "目标浏览器环境与原会话不一致，已停止本次操作";
                    case "target_browser_changed": return "目标浏览器不是原浏览器会话，已停止本次操作";
                    case "cookie_store_pending": return "正在等待官网标签的会话关联";
                    case "cookie_store_unassociated": return "暂时无法确认目标标签的Cookie会话，请等待页面加载完成后重试";
                    case "cookie_store_changed": return "目标Cookie会话与原会话不同，已停止本次操作";
                    case "ambiguous_login_tabs": return "登录后出现多个可能的查询页，无法安全确定目标，请保留要使用的查询页后重试测试登录";
                    case "cookies_permission_required": return "此账号的Quicker扩展未授权 cookies；请在对应独立浏览器窗口点击扩展图标，在可选权限中允许 cookies，然后继续任务";
                    case "cookie_store_unavailable": return "无法核对浏览器登录会话，请检查此账号扩展的 cookies 权限与连接状态后继续";
                    case "storage_unavailable": return "官网页面存储不可读，未发起自动登录";
                    case "credentials_unreadable": return "Windows安全存储中的登录配置读取失败，请重新配置";
                    case "login_disabled": return "自动登录已关闭";
                    case "login_elements_missing": return "官网登录元素未匹配，未提交登录";
                    case "form_fill_failed": return "官网登录表单填写失败，未提交登录";
                    case "submit_unavailable": return "官网登录按钮不可用";
                    case "login_cancelled": return "登录恢复已取消，原任务已保留";
                    case "login_submission_unknown": return "登录提交结果不明确，请核对官网页面后继续";
                    case "token_missing": return "官网页面缺少认证信息";
                    case "token_expired": return "查询接口未接受当前认证（401），需要重新完成查询系统授权";
                    case "login_page": return "官网仍需登录，请点击“重新登录并重试认证失败项”或在官网完成登录后再核对继续";
                    case "page_loading": return "官网页面尚未就绪，尚未验证登录";
                    case "wrong_page": return "目标标签未处于已核对的官网页面";
                    case "bridge_failed": return "浏览器子程序执行失败，请查看本次日志";
                    // Also covers codes in Values that have no case of their own, such as
                    // "not_checked" and "bridge_factory_missing".
                    default: return "登录恢复未完成，请查看本次日志";
                }
            }

        }

        /// <summary>
        /// Parsed view of one browser reply string. It unwraps the envelope once in the
        /// constructor. Its readers then look up members of the resulting object and return empty,
        /// zero or null defaults instead of throwing.
        /// </summary>
        public sealed class OfficialBrowserReply {
            /// <summary>
            /// Never null; a null reply is stored as an empty string.
            /// </summary>
            public string Raw;
            /// <summary>
            /// Stays "bridge_failed" when the envelope has an unexpected shape or fails to parse.
            /// Otherwise it holds the object's "state" member, which is an empty string when that
            /// member is absent.
            /// </summary>
            public string State;
            /// <summary>
            /// The constructor leaves this and BridgeCallId null.
            /// </summary>
            public string Environment;
            public string BridgeCallId;
            internal long BridgeElapsedMilliseconds;
            /// <summary>
            /// json and root are replaced together at each unwrap step, because a span is only
            /// meaningful against the scanner that produced it.
            /// </summary>
            CnipaClient.JsonScanner json;
            CnipaClient.JsonSpan root;
            /// <summary>
            /// Unwrapping order: first a one-element array is replaced by its element, then a JSON
            /// string is decoded and parsed again. Example: ["{\"state\":\"login_page\"}"] is an
            /// array with one item, which is a string, which decodes to an object, so State becomes
            /// "login_page". An array with zero or two items returns early with State
            /// "bridge_failed". A string that decodes to an array leaves root as '[', so State
            /// becomes an empty string.
            /// </summary>
            public OfficialBrowserReply(string raw) {
                Raw = raw ?? "";
                State = "bridge_failed";
                try {
                    json = new CnipaClient.JsonScanner(Raw);
                    root = json.ParseDocument();
                    if (root.Kind == '[') {
                        var items = json.GetArrayItems(root);
                        if (items.Count != 1) return;
                        json = new CnipaClient.JsonScanner(items[0]);
                        root = json.ParseDocument();
                    }
                    if (root.Kind == '"') {
                        json = new CnipaClient.JsonScanner(
                            CnipaFeeMapper.DecodeString(json.Slice(root)));
                        root = json.ParseDocument();
                    }
                    State = Text("state");
                } catch (FormatException) { State = "bridge_failed"; }
            }
            /// <summary>
            /// String members are decoded. Any other kind is returned as its raw JSON text:
            /// numbers, true, false, null, or a nested object or array verbatim. A missing key or a
            /// non-object root gives an empty string.
            /// </summary>
            public string Text(string key) {
                CnipaClient.JsonSpan value;
                if (json == null || root.Kind != '{' ||
                    !json.TryGetMember(root, key, out value)) return "";
                return value.Kind == '"'
                    ? CnipaFeeMapper.DecodeString(json.Slice(value))
                    : json.Slice(value);
            }
            /// <summary>
            /// Unlike Text, returns an empty string for non-string members. A numeric 5 therefore
            /// yields an empty string here but "5" from Text.
            /// </summary>
            public string StringValue(string key) {
                CnipaClient.JsonSpan value;
                if (json == null || root.Kind != '{' ||
                    !json.TryGetMember(root, key, out value) ||
                    value.Kind != '"') return "";
                return CnipaFeeMapper.DecodeString(json.Slice(value));
            }
            /// <summary>
            /// Reads through Text, so both 5 and "5" reach the parser as the same text. A missing
            /// or unparsable member returns 0, which cannot be told apart from a real zero.
            /// </summary>
            public int Integer(string key) {
                int value;
                return CnipaClient.TryParseInt32Value(Text(key), out value) ? value : 0;
            }
            /// <summary>
            /// Because Text decodes strings, both the literal true and the string "true" count as
            /// true.
            /// </summary>
            public bool True(string key) { return Text(key) == "true"; }
            /// <summary>
            /// Tri-state reading: null means the member is missing or holds something other than
            /// "true" or "false". Callers can therefore tell an absent flag from an explicit false.
            /// </summary>
            public bool? Boolean(string key) {
                string value = Text(key);
                return value == "true" ? true :value == "false" ? false : (bool?)null;
            }
            /// <summary>
            /// Reports only the outermost JSON kind, without unwrapping, which is useful for
            /// logging a reply's shape. Null or whitespace gives "empty". Numbers, literals and any
            /// parse exception give "invalid".
            /// </summary>
            public static string EnvelopeShape(string value) {
                if (string.IsNullOrWhiteSpace(value)) return "empty";
                try {
                    var scanner = new CnipaClient.JsonScanner(value);
                    var parsed = scanner.ParseDocument();
                    return parsed.Kind == '[' ? "array" : parsed.Kind == '{' ? "object" :
                        parsed.Kind == '"' ? "string" : "invalid";
                } catch { return "invalid"; }
            }
        }

        /// <summary>
        /// Per-action turn holding a binary semaphore. Dispose releases the turn, either
        /// immediately or once the operation passed to HoldUntil completes.
        /// </summary>
        internal sealed class OfficialV1BrowserTurn : IDisposable {
            readonly SemaphoreSlim gate;
            Task native;
            /// <summary>
            /// 0 until the first Dispose; Interlocked.Exchange on it makes release happen at most
            /// once.
            /// </summary>
            int disposed;
            OfficialV1BrowserTurn(SemaphoreSlim gate) { this.gate = gate; }
            /// <summary>
            /// The gate is kept in AppDomain data under a name that includes actionId. Every caller
            /// in the AppDomain with the same actionId therefore shares one gate, while different
            /// actions do not block each other. The lock on an interned string makes get-or-create
            /// atomic, so two first callers cannot install separate semaphores.
            /// </summary>
            internal static async Task<OfficialV1BrowserTurn> AcquireAsync(
                string actionId, OfficialRequestContext scope, CancellationToken cancel) {
                string name = "PatentFeeMonitor.V1BrowserTurn.v1|" + actionId;
                SemaphoreSlim gate;
                lock (string.Intern("PatentFeeMonitor.V1BrowserTurn.Registry")) {
                    var value = AppDomain.CurrentDomain.GetData(name) as SemaphoreSlim;
                    if (value == null) {
                        value = new SemaphoreSlim(1, 1);
                        AppDomain.CurrentDomain.SetData(name, value);
                    }
                    gate = value;
                }
                scope.CheckControl(cancel);
                // Fast path: an uncontended gate is taken without reporting a queued stage.
                if (gate.Wait(0)) return new OfficialV1BrowserTurn(gate);
                string previous = scope.CurrentReportedStage;
                scope.ReportStage("browser:queued");
                // Slow path: waits in 100 ms slices so CheckControl runs between slices and can
                // stop the wait. After 150000 ms (150 s) it gives up with "browser_bridge_busy",
                // which Label shows as the previous browser operation still running.
                var clock = Stopwatch.StartNew();
                bool acquired = false;
                try {
                    while (true) {
                        scope.CheckControl(cancel);
                        if (clock.ElapsedMilliseconds >= 150000L)
                            throw new OfficialLoginStoppedException("browser_bridge_busy");
                        if (await gate.WaitAsync(100, cancel).ConfigureAwait(false)) break;
                    }
                    // A stop request that arrives just after acquisition must not leak the gate,
                    // so the gate is released before rethrowing. acquired is set only after this
                    // check passes, so the finally block below never releases a second time.
                    try {
                        scope.CheckControl(cancel);
                        acquired = true;
                        return new OfficialV1BrowserTurn(gate);
                    } catch {
                        gate.Release();
                        throw;
                    }
                } finally {
                    try { scope.ReportStage(previous); }
                    catch {
                        if (acquired) gate.Release();
                        throw;
                    }
                }
            }
            /// <summary>
            /// Ties the turn's release to a native operation, so a Dispose that runs before the
            /// operation completes does not free the gate too early.
            /// </summary>
            internal void HoldUntil(Task operation) { native = operation; }
            public void Dispose() {
                if (Interlocked.Exchange(ref disposed, 1) != 0) return;
                // The continuation runs whatever the task's outcome. Reading Exception observes a
                // fault, so it is not left unobserved.
                if (native != null && !native.IsCompleted)
                    native.ContinueWith(done => { _= done.Exception; gate.Release(); },
                        TaskScheduler.Default);
                else gate.Release();
            }
        }

        public sealed partial class OfficialBrowserTransport {
            readonly IStepContext context;
            /// <summary>
            /// Returns true only for the first caller that may start timeout recovery. Two things
            /// make it return false: a pending query for this scope that has not completed, or a
            /// recovery already recorded for the same job, key and stage. Example: job J, key K,
            /// stage S gives true; a repeat with J, K, S gives false; J, K, S2 gives true and
            /// replaces the entry.
            /// </summary>
            internal bool BeginTimeoutRecovery(OfficialRequestContext scope) {
                lock (pendingGate) {
                    // Recovery entries are keyed by browser, account and environment, not by
                    // PendingKey. So one entry per triple is kept, and each new job string
                    // overwrites the previous one.
                    string id = scope.Browser + "|" + scope.AccountId + "|" +
                        scope.AccountEnvironment;
                    var pending = default(Task);
                    if (pendingQueries.TryGetValue(PendingKey(scope), out pending) &&
                        !pending.IsCompleted) return false;
                    // timeoutRecoveryJobs is locked only while pendingGate is already held here.
                    // Code that takes the two locks in the opposite order could deadlock with this
                    // method.
                    lock (timeoutRecoveryJobs) {
                        string job = scope.JobId + "|" + scope.Key + "|" + scope.QueryStage;
                        string current;
                        if (timeoutRecoveryJobs.TryGetValue(id, out current) &&
                            current == job) return false;
                        timeoutRecoveryJobs[id] = job;
                    }
                    return true;
                }
            }
        }
    }
}
