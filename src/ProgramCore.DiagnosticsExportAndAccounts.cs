/*
 * Turns raw diagnostic events about automated official-site queries into reduced copies, renders
 * them as text, and defines the saved account profile that ties a login to a browser kind, profile
 * directory and environment. Sanitize builds a fresh event field by field. Identifiers are
 * normalized or blanked, counts and durations outside fixed ranges become null, and every
 * categorical string is checked against a fixed allow-list, falling back to that list's last
 * entry. ExportText prints one pipe-separated line per event and runs no checks of its own, so
 * only events the caller has already passed through Sanitize are reduced.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryDiagnostics
        {
            /// <summary>
            /// Writes two fixed header lines, then one line per event, in the order the sequence
            /// yields them. The sequence is enumerated once. Values are copied as they are, without
            /// validation.
            /// </summary>
            public string ExportText(IEnumerable<OfficialQueryDiagnosticEvent> events)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("官网查询诊断（脱敏）");
                sb.AppendLine("仅匿名标识与白名单元数据；不含完整号码、认证值、正文。自动请求的动态校验字段未知时不能据此认定未发送。");
                // Null nullable numbers append nothing, because Append(object) ignores a null box,
                // so a missing count shows as an empty slot such as "5//0". TimeUtc is shown in
                // local time, while the policy, verification and failure times are ISO "o" text in
                // UTC. TokenMatchesPage uses its own not-checked label instead of BoolText's
                // unknown label. RequestSent prints as bool.ToString ("True"/"False") unless
                // TransportUncertain is set, in which case the unknown label replaces it. An empty
                // DiagnosticVersion prints as a legacy-record label.
                foreach (OfficialQueryDiagnosticEvent e in events) sb.Append(e.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" | 运行 ").Append(e.RunId).Append(" #").Append(e.Sequence).Append(" | 操作 ").Append(e.Operation).Append(" | 事件 ").Append(e.EventName).Append(" | 账号标识 ").Append(e.AccountId).Append(" | 任务 ").Append(e.JobId).Append(" | 专利 ").Append(e.PatentKey).Append(" | 队列 ").Append(e.PreviousJobStatus).Append("→").Append(e.JobStatus).Append(" | 模式 ").Append(e.QueryMode).Append(" | 强制 ").Append(BoolText(e.Force)).Append(" | 已确认阻断 ").Append(BoolText(e.AcknowledgeBlock)).Append(" | 总/待查/跳过/失败/成功/未知/已尝试 ").Append(e.TotalCount).Append("/").Append(e.PendingCount).Append("/").Append(e.SkippedCount).Append("/").Append(e.FailedCount).Append("/").Append(e.SucceededCount).Append("/").Append(e.UnknownCount).Append("/").Append(e.AttemptedCount).Append(" | 项目状态 ").Append(e.ItemStatus).Append(" | 判定 ").Append(e.DecisionCode).Append(" | 上次失败 ").Append(e.LastFailureCode).Append(" | 策略截止UTC ").Append(TimeText(e.PolicyUntilUtc)).Append(" | 核实UTC ").Append(TimeText(e.LastVerifiedAtUtc)).Append(" | 失败UTC ").Append(TimeText(e.LastFailureAtUtc)).Append(" | 基本资料核实UTC ").Append(TimeText(e.BasicVerifiedAtUtc)).Append(" | 请求 ").Append(e.RequestId).Append(" | ").Append(e.Stage).Append(" ").Append(e.Path).Append(" | 工作阶段 ").Append(e.WorkflowPhase).Append(" | 桥接 ").Append(e.BridgeCallId).Append(" | 通道 ").Append(e.TransportChannel).Append(" | 桥接耗时ms ").Append(e.BridgeDurationMs).Append(" | 连接 ").Append(BoolText(e.ConnectionOk)).Append(" | 找到目标 ").Append(BoolText(e.TargetLookupOk)).Append(" | 标签一致 ").Append(BoolText(e.TargetIdMatches)).Append(" | 环境一致 ").Append(BoolText(e.EnvironmentMatches)).Append(" | 执行成功 ").Append(BoolText(e.ExecutionSucceeded)).Append(" | 返回存在 ").Append(BoolText(e.ResultPresent)).Append(" | 包装形态/字符数 ").Append(e.EnvelopeShape).Append("/").Append(e.EnvelopeLength).Append(" | HTTP值类型 ").Append(e.HttpStatusValueKind).Append(" | 业务值类型 ").Append(e.ServiceCodeValueKind).Append(" | 正文类型/字符数 ").Append(e.ResponseBodyKind).Append("/").Append(e.ResponseLength).Append(" | 业务码存在 ").Append(BoolText(e.ResponseCodePresent)).Append(" | HTTP ").Append(e.HttpStatus).Append(" | 业务 ").Append(e.ServiceCode).Append(" | 耗时ms ").Append(e.DurationMilliseconds).Append(" | 间隔ms ").Append(e.IntervalMilliseconds).Append(" | 认证 ").Append(BoolText(e.AuthenticationPresent)).Append(" | 页面令牌一致 ").Append(e.TokenMatchesPage.HasValue ? BoolText(e.TokenMatchesPage) : "未检查").Append(" | userType一致 ").Append(BoolText(e.UserTypeMatchesPage)).Append(" | 动态参数 ").Append(BoolText(e.DynamicParameterPresent)).Append(" | 动态头 ").Append(BoolText(e.DynamicHeaderPresent)).Append(" | 发送状态不明 ").Append(e.TransportUncertain).Append(" | Retry-After秒 ").Append(e.RetryAfterSeconds).Append(" | 已发送 ").Append(e.TransportUncertain ? "未知" : e.RequestSent.ToString()).Append(" | 重试 ").Append(e.Retried).Append(" ").Append(e.RetryReason).Append(" | 缓存 ").Append(e.CacheUsed).Append(" | 诊断版本 ").Append(string.IsNullOrEmpty(e.DiagnosticVersion) ? "旧记录" : e.DiagnosticVersion).Append(" | 原始状态 ").Append(e.RawState).Append(" | 登录阶段 ").Append(e.LoginPhase).Append(" | 触发 ").Append(e.TriggerReason).Append(" | 默认账号已配置 ").Append(BoolText(e.DefaultAccountConfigured)).Append(" | 认证已验证 ").Append(BoolText(e.AuthenticationVerified)).Append(" | 恢复意图 ").Append(e.RecoveryIntent).Append(" | 定位操作 ").Append(e.TargetOperation).Append(" | 已绑定目标 ").Append(BoolText(e.BoundTargetPresent)).Append(" | 环境已绑定 ").Append(BoolText(e.EnvironmentBound)).Append(" | 登录跟踪有效 ").Append(BoolText(e.LoginTrackingActive)).Append(" | 查询候选数 ").Append(e.QueryCandidateCount).Append(" | 登录候选数 ").Append(e.LoginCandidateCount).Append(" | 页面类别 ").Append(e.TargetPageKind).Append(" | 判定来源 ").Append(e.DecisionSource).Append(" | 标签编号类型 ").Append(e.ObservedTabIdType).Append(" | 窗口编号类型 ").Append(e.ObservedWindowIdType).Append(" | 浏览器标签状态 ").Append(e.BrowserTabStatus).Append(" | 标签冻结 ").Append(BoolText(e.BrowserTabFrozen)).Append(" | 标签已丢弃 ").Append(BoolText(e.BrowserTabDiscarded)).Append(" | 窗口一致 ").Append(BoolText(e.TargetWindowMatches)).Append(" | 文档就绪 ").Append(BoolText(e.DocumentComplete)).Append(" | 页面可见 ").Append(BoolText(e.PageVisible)).Append(" | 页面焦点 ").Append(BoolText(e.PageFocused)).Append(" | 密码框数 ").Append(e.PasswordFieldCount).Append(" | 登录按钮数 ").Append(e.SubmitButtonCount).Append(" | 异常类型 ").Append(e.ExceptionType).Append(" | 子程序 ").Append(e.SubprogramName).Append(" | 解析 ").Append(e.ParseResult).Append(" | 写入 ").Append(e.WriteResult).Append(" | 缺分组数/异常行数 ").Append(e.MissingSectionCount).Append("/").Append(e.MappingIssueCount).Append(" | 结果 ").Append(e.Outcome).Append(" ").Append(e.FailureKind).Append(" | 处理 ").Append(e.Action).AppendLine();
                return sb.ToString();
            }
            /// <summary>
            /// Both serializers are built once and cached in static fields, because constructing an
            /// XmlSerializer generates a serialization assembly and is costly.
            /// </summary>
            private static readonly XmlSerializer EventSerializer = new XmlSerializer(typeof(OfficialQueryDiagnosticEvent));
            private static readonly XmlSerializer LegacySerializer = new XmlSerializer(typeof(OfficialQueryDiagnosticLog));
            /// <summary>
            /// Recent is a plain Dictionary, which does not support concurrent writers. RecentGate
            /// exists only to be locked on, so code reaching Recent from several threads has to
            /// hold it.
            /// </summary>
            private static readonly object RecentGate = new object();
            private static readonly Dictionary<string, RecentLog> Recent = new Dictionary<string, RecentLog>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// One entry per key of Recent. Keys compare case-insensitively, so "A" and "a" share
            /// an entry. The Items reference is readonly, but the list itself can still be changed.
            /// </summary>
            private sealed class RecentLog { public byte[] Salt; public readonly List<OfficialQueryDiagnosticEvent> Items = new List<OfficialQueryDiagnosticEvent>(); public string Warning = ""; }

            /// <summary>
            /// Any Guid text form that Guid.TryParse accepts is rewritten as 32 bare hex digits, so
            /// "{0f8f…-…}" and the hyphenated form both yield the same value. Anything unparseable,
            /// including null, becomes "".
            /// </summary>
            private static string Id(string value) { Guid g; return Guid.TryParse(value, out g) ? g.ToString("N") : ""; }
            /// <summary>
            /// Accepts exactly 24 lowercase hex characters. Uppercase, shorter or longer values and
            /// null all become "".
            /// </summary>
            private static string Key(string value) { return value != null && Regex.IsMatch(value, "^[0-9a-f]{24}$") ? value : ""; }
            /// <summary>
            /// Null, negative or above-max values all become null, and zero is kept. For example,
            /// Range(600001, 600000) gives null.
            /// </summary>
            private static long? Range(long? value, long max) { return value.HasValue && value.Value >= 0 && value.Value <= max ? value : (long?)null; }
            /// <summary>
            /// Same rule as Range for ints. The default ceiling is 1,000,000 when the caller passes
            /// none.
            /// </summary>
            private static int? Count(int? value, int max = 1000000) { return value.HasValue && value.Value >= 0 && value.Value <= max ? value : (int?)null; }
            /// <summary>
            /// Rejects null and any year outside 1900–2200. An Unspecified kind is relabelled as
            /// UTC without shifting the clock value, while Local values are converted. For example,
            /// 08:00 Unspecified stays 08:00 UTC.
            /// </summary>
            private static DateTime? Utc(DateTime? value)
            {
                return value.HasValue && value.Value.Year >= 1900 && value.Value.Year <= 2200
                    ? (DateTime?)(value.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value.Value.ToUniversalTime())
                    : null;
            }
            /// <summary>
            /// Empty text for null, otherwise round-trip "o" format in UTC with invariant culture.
            /// </summary>
            private static string TimeText(DateTime? value) { return value.HasValue ? value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : ""; }
            /// <summary>
            /// Shared by JobStatus and PreviousJobStatus so that both sides of a queue transition
            /// accept the same states. An unlisted state becomes "".
            /// </summary>
            private static string JobState(string value) { return Pick(value, "running", "pausing", "paused", "blocked", "interrupted", "cancelling", "cancelled", "completed", ""); }
            /// <summary>
            /// Describes only the JSON kind of a value, never the value itself. Unlisted kinds
            /// become "".
            /// </summary>
            private static string NumericKind(string value) { return Pick(value, "number_integer", "number_decimal", "number_exponent", "string", "null", "missing", "invalid", ""); }

            /// <summary>
            /// s must not be null, because its members are read without a null check. The result is
            /// a new object, so the input is never modified. Only members assigned here carry over,
            /// and anything else keeps its default.
            /// </summary>
            public static OfficialQueryDiagnosticEvent Sanitize(OfficialQueryDiagnosticEvent s)
            {
                OfficialQueryDiagnosticEvent e = new OfficialQueryDiagnosticEvent();
                // DateTime.MinValue marks an unset timestamp and is replaced by the time of
                // sanitizing.
                e.TimeUtc = s.TimeUtc == DateTime.MinValue ? DateTime.UtcNow : s.TimeUtc;
                e.JobId = Id(s.JobId); e.RequestId = Id(s.RequestId);
                e.PatentKey = Key(s.PatentKey);
                e.RunId = Id(s.RunId);
                // Only negatives are dropped here, since every non-negative long is below
                // long.MaxValue.
                e.Sequence = Range(s.Sequence, long.MaxValue);
                e.BridgeCallId = Id(s.BridgeCallId);
                // Unlike Id(), no normalization happens here. A hyphenated Guid fails ValidId,
                // which needs the 32-digit "N" form or "legacy", and so becomes "".
                e.AccountId = OfficialAccountProfile.ValidId(s.AccountId) ? s.AccountId : "";
                e.EventName = Pick(s.EventName, "account_switch", "run_started", "run_finished", "run_rejected", "policy_decision", "item_started", "item_finished", "queue_blocked", "queue_transition", "bridge_started", "bridge_prepared", "bridge_finished", "login_started", "login_returned", "request_prepared", "response_received", "parse_result", "exception", "checkpoint", "");
                e.Operation = Pick(s.Operation, "start", "resume", "retry_auth", "verify_auth", "login_test", "enqueue", "pause", "cancel", "close", "start_failed", "");
                e.JobStatus = JobState(s.JobStatus); e.PreviousJobStatus = JobState(s.PreviousJobStatus);
                // Both the capitalized and the snake_case spellings are listed because Pick
                // compares case-sensitively, so either spelling survives.
                e.QueryMode = Pick(s.QueryMode, "Due", "HighRisk", "All", "due", "high_risk", "all", "");
                e.Force = s.Force; e.AcknowledgeBlock = s.AcknowledgeBlock;
                // Each counter is range-checked independently. The totals are not checked against
                // one another, so for example pending plus skipped may exceed total.
                e.TotalCount = Count(s.TotalCount); e.PendingCount = Count(s.PendingCount); e.SkippedCount = Count(s.SkippedCount); e.FailedCount = Count(s.FailedCount);
                e.SucceededCount = Count(s.SucceededCount); e.UnknownCount = Count(s.UnknownCount); e.AttemptedCount = Count(s.AttemptedCount);
                e.WorkflowPhase = Pick(s.WorkflowPhase, "normalize", "manual_request", "ledger_read", "basic", "search", "fee", "basic_request", "basic_parse", "basic_write", "search_request", "search_parse", "search_write", "fee_request", "fee_parse", "");
                e.ItemStatus = Pick(s.ItemStatus, "pending", "in_flight", "succeeded", "failed", "skipped_cached", "skipped_policy", "skipped_review", "skipped_unsupported", "unknown", "cancelled", "");
                // DecisionCode falls back to the failure vocabulary via SafeDecision, so a failure
                // code recorded as a decision survives.
                e.DecisionCode = SafeDecision(s.DecisionCode);
                e.LastFailureCode = SafeFailure(s.LastFailureCode);
                e.PolicyUntilUtc = Utc(s.PolicyUntilUtc); e.LastVerifiedAtUtc = Utc(s.LastVerifiedAtUtc); e.LastFailureAtUtc = Utc(s.LastFailureAtUtc); e.BasicVerifiedAtUtc = Utc(s.BasicVerifiedAtUtc);
                e.TransportChannel = Pick(s.TransportChannel, "background", "main", "user_script", "manual", "");
                // Ceiling is 600000 ms, the same ten minutes as DurationMilliseconds below.
                e.BridgeDurationMs = Range(s.BridgeDurationMs, 600000);
                e.ConnectionOk = s.ConnectionOk; e.TargetLookupOk = s.TargetLookupOk; e.TargetIdMatches = s.TargetIdMatches; e.EnvironmentMatches = s.EnvironmentMatches;
                e.ExecutionSucceeded = s.ExecutionSucceeded; e.ResultPresent = s.ResultPresent;
                // EnvelopeLength and ResponseLength allow up to 8388608 characters. A larger or
                // negative length becomes null instead of being capped.
                e.EnvelopeShape = Pick(s.EnvelopeShape, "array", "object", "string", "empty", "invalid", ""); e.EnvelopeLength = Count(s.EnvelopeLength, 8388608);
                e.HttpStatusValueKind = NumericKind(s.HttpStatusValueKind);
                e.ServiceCodeValueKind = NumericKind(s.ServiceCodeValueKind);
                e.ResponseLength = Count(s.ResponseLength, 8388608);
                e.ResponseBodyKind = Pick(s.ResponseBodyKind, "json_object", "json_array", "html", "empty", "text", "other", "");
                e.ResponseCodePresent = s.ResponseCodePresent;
                // This list ends in "unknown" rather than "", so an unlisted stage is shown as
                // "unknown" instead of blank.
                e.Stage = Pick(s.Stage, "basic", "search", "fee", "cache", "session", "auth", "request", "http", "parse", "complete", "sync", "manual", "login", "queue", "unknown");
                e.RawState = SafeState(s.RawState);
                e.TriggerReason = Pick(s.TriggerReason, "token_missing", "token_expired", "login_page", "auth_required", "auth_expired", "");
                e.LoginPhase = Pick(s.LoginPhase, "query_authorization", "integrated_login", "graphic_verification", "installed_action", "page_observation", "target_resolution", "trigger", "configuration", "target_selection", "login_page", "page_inspection", "account_type", "form_fill", "submit", "wait", "authentication", "finish", "cancel", "browser_call", "connection_metadata", "target_lookup", "target_validation", "target_snapshot", "target_navigation", "target_replacement", "target_wait", "cache_cleanup", "resume", "retry", "continue", "");
                // CurrentVersion is accepted first, and a fixed set of older labels follows.
                // Anything else becomes "", which ExportText prints as the legacy-record label.
                e.DiagnosticVersion = Pick(s.DiagnosticVersion, CurrentVersion, "20261116-account-local-recovery-1", "20261116-connection-window-recovery-1", "20261111-frozen-query-recovery-1", "20261111-background-readiness-1", "20261111-managed-browser-rebind-1", "20261110-auto-query-recovery-1", "20261110-v1-browser-serial-1", "20261110-timeout-session-recovery-1", "20261110-query-timeout-progress-1", "20261110-login-handoff-2", "20261110-login-observation-1", "20261109-login-serial-retry-1", "20261108-background-audit-1", "20261106-failure-retry-1", "20261106-managed-profile-1", "20261106-profile-window-1", "20261106-account-failover-1", "20261106-query-sso-1", "20261106-integrated-login-1", "20261105-background-login-1", "20261105-query-prepare-1", "20261105-diagnostics-2", "20261105-monitor-recovery-1", "20261105-installed-login-2", "20261105-target-rebind-1", "");
                e.DecisionSource = Pick(s.DecisionSource, "native_preflight", "background_target", "managed_resolution", "managed_validation", "page_inspection", "");
                e.ObservedTabIdType = Pick(s.ObservedTabIdType, "number", "string", "object", "undefined", "boolean", "");
                e.ObservedWindowIdType = Pick(s.ObservedWindowIdType, "number", "string", "object", "undefined", "boolean", "");
                e.BrowserTabStatus = Pick(s.BrowserTabStatus, "complete", "loading", "unloaded", "missing", "other", "");
                e.BrowserTabFrozen = s.BrowserTabFrozen;
                e.BrowserTabDiscarded = s.BrowserTabDiscarded;
                e.TargetWindowMatches = s.TargetWindowMatches;
                e.DocumentComplete = s.DocumentComplete;
                e.PageVisible = s.PageVisible;
                e.PageFocused = s.PageFocused;
                // Comparing a null int? with >= yields false, so null stays null. Values outside
                // 0–100 are dropped the same way.
                e.PasswordFieldCount = s.PasswordFieldCount >= 0 && s.PasswordFieldCount <= 100 ? s.PasswordFieldCount : (int?)null;
                e.SubmitButtonCount = s.SubmitButtonCount >= 0 && s.SubmitButtonCount <= 100 ? s.SubmitButtonCount : (int?)null;
                e.TargetOperation = Pick(s.TargetOperation, "replace_frozen_query", "query_authorize", "prepare_login", "bootstrap_login", "login_snapshot", "after_login", "locate", "rebind", "prepare", "prepare_query", "watch_login", "login", "query", "activate", "");
                e.RecoveryIntent = Pick(s.RecoveryIntent, "verify_only", "login_retry", "automatic", "");
                e.TargetPageKind = Pick(s.TargetPageKind, "list", "detail", "query", "login", "identity", "business", "official_other", "");
                e.BoundTargetPresent = s.BoundTargetPresent;
                e.EnvironmentBound = s.EnvironmentBound;
                e.LoginTrackingActive = s.LoginTrackingActive;
                // Candidate counts allow up to 10000, a tighter limit than the default in Count.
                e.QueryCandidateCount = s.QueryCandidateCount >= 0 && s.QueryCandidateCount <= 10000 ? s.QueryCandidateCount : (int?)null;
                e.LoginCandidateCount = s.LoginCandidateCount >= 0 && s.LoginCandidateCount <= 10000 ? s.LoginCandidateCount : (int?)null;
                e.DefaultAccountConfigured = s.DefaultAccountConfigured;
                e.AuthenticationVerified = s.AuthenticationVerified;
                // Only a bare type name survives: a letter followed by up to 80 letters, digits or
                // underscores. For example, "IOException" is kept, while "System.IO.IOException"
                // becomes "" because of the dots.
                e.ExceptionType = Regex.IsMatch(s.ExceptionType ?? "", "^[A-Za-z][A-Za-z0-9_]{0,80}$") ? s.ExceptionType : "";
                e.SubprogramName = Pick(s.SubprogramName, "调用本机专利登录", "官网浏览器操作(安全)", "官网浏览器操作(内部)", "查询官网费用(浏览器会话)", "");
                e.Path = Pick(s.Path, "/connect/user", "/api/view/gn/sqxx", "/api/search/undomestic/publicSearch", "/api/view/gn/fyxx", "");
                // Out-of-range status codes become 0, not null, so 0 in the export means absent or
                // invalid.
                e.HttpStatus = s.HttpStatus >= 100 && s.HttpStatus <= 599 ? s.HttpStatus : 0;
                e.ServiceCode = s.ServiceCode >= 0 && s.ServiceCode <= 999999 ? s.ServiceCode : (int?)null;
                e.DurationMilliseconds = Range(s.DurationMilliseconds, 10 * 60 * 1000);
                e.IntervalMilliseconds = Range(s.IntervalMilliseconds, 24 * 60 * 60 * 1000);
                e.Retried = s.Retried;
                e.Mode = Pick(s.Mode, "retry", "manual", "");
                e.RetryReason = Pick(s.RetryReason, "token_changed", "login_recovered", "authentication_retry", "server_5xx", "network_error", "timeout", "http_404", "missing_information", "none", "");
                // RetryAfterSeconds drops only negatives.
                e.CacheUsed = s.CacheUsed; e.RequestSent = s.RequestSent; e.TransportUncertain = s.TransportUncertain; e.RetryAfterSeconds = s.RetryAfterSeconds >= 0 ? s.RetryAfterSeconds : (int?)null;
                e.ParseResult = Pick(s.ParseResult, "ok", "partial", "failed", "not_attempted", "not_applicable", "");
                e.WriteResult = Pick(s.WriteResult, "saved", "partial", "failed", "preserved", "not_attempted", "not_applicable", "");
                e.FailureKind = SafeFailure(s.FailureKind);
                e.MappingIssueCount = Count(s.MappingIssueCount);
                e.MissingSectionCount = Count(s.MissingSectionCount, 4);
                e.ResponseType = Pick(s.ResponseType, "json", "html", "text", "empty", "other", "unknown");
                e.AuthenticationPresent = s.AuthenticationPresent;
                e.AuthenticationRefreshed = s.AuthenticationRefreshed;
                e.TokenMatchesPage = s.TokenMatchesPage; e.UserTypeMatchesPage = s.UserTypeMatchesPage; e.DynamicParameterPresent = s.DynamicParameterPresent; e.DynamicHeaderPresent = s.DynamicHeaderPresent;
                e.IntervalSeconds = s.IntervalSeconds;
                // Outcome falls back to "info" and Action to "none" when their values are
                // unlisted, so these two fields are never blank after sanitizing.
                e.Outcome = Pick(s.Outcome, "success", "failure", "skipped", "info");
                e.Action = Pick(s.Action, "saved", "cached", "stopped", "manual_review", "retry_once", "reauth_required", "retry_after", "cancelled", "failed_to_save", "none");
                return e;
            }
            /// <summary>
            /// Accepts any member of OfficialLoginStates.Values plus the request and cache states
            /// listed here. Everything else, null included, maps to "unknown".
            /// </summary>
            private static string SafeState(string value)
            {
                if (!OfficialLoginStates.Values.Concat(new[] {"response_received","authentication_unavailable","authentication_expired","request_failed","request_timeout","non_json_response","response_too_large","http_error","invalid_application_number","invalid_query_kind","cache_hit","cache_skipped","query_complete","query_failed","unknown"}).Contains(value)) return "unknown";
                return value;
            }
            /// <summary>
            /// The first seven codes are accepted directly. The rest go through Pick, whose
            /// fallback is "". An empty result is then retried as a failure code, so "timeout" is
            /// kept through SafeFailure while an entirely unknown code ends as "".
            /// </summary>
            private static string SafeDecision(string value)
            {
                if (value == "submitted" || value == "already_ready" || value == "fee_rows_invalid" || value == "fee_sections_missing" || value == "fee_sections_complete" || value == "automatic_recheck" || value == "account_recovery_retry") return value;
                string ordinary = Pick(value, "account_connection_unavailable", "account_switch_verified", "server_retry_after", "rate_backoff", "switch_backoff", "account_cooldown", "retained_cooldown", "account_pool_stopped", "account_fallback_selected", "eligible", "no_items_attempted", "run_completed", "run_blocked", "run_paused", "run_cancelled", "pause_requested", "cancel_requested", "run_failed", "local_worker_busy", "worker_busy", "worker_start_failed", "operation_rejected", "state_unavailable", "no_pending_items", "queue_created", "items_appended", "resume_acknowledged", "resume_unacknowledged", "recent_failure", "fresh_cache", "archived", "stop_renewal", "unsupported_number", "removed_from_ledger", "updated_elsewhere", "ok", "reconciled_success", "query_required", "completed_stage", "record_missing", "fresh_basic", "title_present", "fresh_fee", "fee_only_mode", "");
                return ordinary.Length > 0 ? ordinary : SafeFailure(value);
            }
            /// <summary>
            /// Order matters. The single scheduler code is checked first, then login states and any
            /// http_4xx/http_5xx code. For example, "http_503" is kept and "http_600" falls through
            /// to the list, where it becomes "". Null and "" skip the middle test and end as "".
            /// </summary>
            private static string SafeFailure(string value)
            {
                if (value == "scheduler_write_failed") return value;
                if (!string.IsNullOrEmpty(value) && (OfficialLoginStates.Values.Contains(value) || Regex.IsMatch(value, "^http_[45][0-9]{2}$"))) return value;
                return Pick(value, "auth_required", "auth_expired", "permission_denied", "http_error", "service_error", "service_400", "service_412", "rate_limited", "server_error", "network_error", "timeout", "parse_error", "schema_changed", "invalid_response", "missing_information", "partial_information", "write_error", "ledger_write_unknown", "interrupted_unknown", "cancelled", "unknown", "");
            }
            /// <summary>
            /// Ordinal, case-sensitive membership. When the value is unlisted or null, the last
            /// allowed entry is returned, so each call's final argument is its fallback value.
            /// </summary>
            private static string Pick(string value, params string[] allowed) { return allowed.Contains(value) ? value : allowed.Last(); }
            /// <summary>
            /// Three-way text: a separate label for null, so unknown is never shown as false.
            /// </summary>
            private static string BoolText(bool? value) { return !value.HasValue ? "未知" : value.Value ? "是" : "否"; }
        }

        /// <summary>
        /// The two kinds of official-site user a login can be; the agency login counts as a natural
        /// person here.
        /// </summary>
        public enum OfficialLoginType { NaturalPerson, Corporate }

        /// <summary>
        /// One account the coordinator still waits to see logged in: its id and name, and the
        /// account type of its saved login, empty when none can be read.
        /// </summary>
        public sealed class OfficialAccountOptions
        {
            public string AccountId { get; internal set; }
            public string AccountName { get; internal set; }
            public string LoginType { get; internal set; }
        }

        public sealed partial class OfficialAccountProfile
        {
            /// <summary>
            /// A new enabled profile for a valid id; an invalid id throws, as the credential store
            /// does. The login type belongs to the saved credential, not the profile, so it only
            /// names an account given no name.
            /// </summary>
            public static OfficialAccountProfile Create(string id, string name, OfficialLoginType type, string environment)
            {
                if (!ValidId(id)) throw new InvalidDataException("无效的账号标识。");
                return new OfficialAccountProfile
                {
                    Id = id,
                    Name = string.IsNullOrWhiteSpace(name) ? (type == OfficialLoginType.Corporate ? "法人账号" : "自然人账号") : name.Trim(),
                    Environment = environment ?? "",
                    Enabled = true
                };
            }
            /// <summary>
            /// Saves a login the settings page has just tested. The test counts only when it ended
            /// verified (pageSignature) in the browser binding the stored profile still has
            /// (recoveryEnvironment, empty for no check): then the profile replaces the stored one,
            /// or is added, and automatic login recovery takes the tested choice. A profile whose
            /// binding changed during the test keeps the stored profile and recovery setting. Either
            /// way a name given here is written, an environment only with the profile, and a typed
            /// password goes to Windows Credential Manager with the settings' type and account.
            /// </summary>
            public static void ReplaceLoginSettings(OfficialQueryState state, OfficialAccountProfile profile, OfficialLoginSettings settings, string password, string name, string environment, bool autoRecovery, string pageSignature, string recoveryEnvironment)
            {
                int index = state.Accounts.FindIndex(p => p.Id == profile.Id);
                bool verified = pageSignature == "login_verified" &&
                    (index < 0 || string.IsNullOrEmpty(recoveryEnvironment) || state.Accounts[index].BindingKey == recoveryEnvironment);
                OfficialAccountProfile saved = verified || index < 0 ? profile.Copy() : state.Accounts[index];
                if (!string.IsNullOrWhiteSpace(name)) saved.Name = name.Trim();
                if (verified && environment != null) saved.BrowserEnvironment = environment.Trim();
                if (index < 0) state.Accounts.Add(saved); else state.Accounts[index] = saved;
                if (verified) state.Settings.AutoLoginRecovery = autoRecovery;
                if (!string.IsNullOrEmpty(password))
                    new OfficialLoginCredentialStore(settings.DataDirectory, profile.Id).Save(new OfficialLoginCredential { AccountType = settings.LoginType, Account = settings.Account, Password = password });
            }
            /// <summary>
            /// Writes the account editor's profiles into the state: each replaces the stored profile
            /// with its id in place, or is added at the end. Every stored account then uses the
            /// browser the editor chose, which also becomes the stored browser mode.
            /// </summary>
            public static void SaveEditorProfiles(OfficialQueryState state, List<OfficialAccountProfile> profiles, string browser)
            {
                foreach (OfficialAccountProfile profile in profiles)
                {
                    int index = state.Accounts.FindIndex(p => p.Id == profile.Id);
                    if (index < 0) state.Accounts.Add(profile); else state.Accounts[index] = profile;
                }
                state.Settings.BrowserMode = OfficialManagedBrowser.NormalizeBrowser(browser);
                foreach (OfficialAccountProfile profile in state.Accounts) profile.Browser = state.Settings.BrowserMode;
            }
            /// <summary>
            /// Writes the account editor's fields into this profile, trimmed. A manual profile
            /// binding that ReleaseLegacyBinding set aside while editing comes back when the managed
            /// browser is turned off again and no other binding was chosen.
            /// </summary>
            internal void CaptureEditorFields(string name, string environment, bool managed, bool enabled, Dictionary<string, string> setAside)
            {
                Name = (name ?? "").Trim();
                BrowserEnvironment = (environment ?? "").Trim();
                ManagedBrowser = managed;
                Enabled = enabled;
                string directory;
                if (!managed && ProfileDirectory.Length == 0 && setAside.TryGetValue(Id, out directory))
                {
                    ProfileDirectory = directory;
                    setAside.Remove(Id);
                }
            }
            /// <summary>
            /// The default account cannot take a dedicated browser while it stays bound to a
            /// personal profile of the old shared environment: that binding is set aside under the
            /// account's id and cleared, with the name given, and true is returned. Other accounts,
            /// and a default account without a profile binding, are left alone.
            /// </summary>
            internal bool ReleaseLegacyBinding(string name, Dictionary<string, string> setAside)
            {
                if (Id != "legacy" || ProfileDirectory.Length == 0) return false;
                setAside[Id] = ProfileDirectory;
                ProfileDirectory = "";
                Name = (name ?? "").Trim();
                return true;
            }
        }

        [Serializable]
        public sealed partial class OfficialAccountProfile
        {
            /// <summary>
            /// Id must satisfy ValidId. Environment is the binding value for the non-msedge browser
            /// kind, and Enabled controls whether NeedsLoginSetup counts this profile.
            /// </summary>
            public string Id { get; set; } public string Name { get; set; } public string Environment { get; set; } public bool Enabled { get; set; }
            public bool ManagedBrowser { get; set; }
            /// <summary>
            /// Each browser kind keeps its own profile directory and environment, so switching
            /// Browser does not lose the other kind's settings.
            /// </summary>
            public string ChromeProfileDirectory { get; set; } public string Browser { get; set; } public string EdgeProfileDirectory { get; set; } public string EdgeEnvironment { get; set; }
            /// <summary>
            /// Derived from Browser on every read and marked XmlIgnore, so only Browser itself is
            /// stored.
            /// </summary>
            [XmlIgnore] public string BrowserKind { get { return OfficialManagedBrowser.NormalizeBrowser(Browser); } }
            /// <summary>
            /// Reads and writes whichever directory matches BrowserKind. A null stored value reads
            /// as "". Setting it after changing Browser writes to the newly selected field.
            /// </summary>
            [XmlIgnore] public string ProfileDirectory { get { string value = BrowserKind == "msedge" ? EdgeProfileDirectory : ChromeProfileDirectory; return value ?? ""; } set { if (BrowserKind == "msedge") EdgeProfileDirectory = value; else ChromeProfileDirectory = value; } }
            /// <summary>
            /// Same routing as ProfileDirectory: the msedge kind uses EdgeEnvironment, and every
            /// other kind uses Environment.
            /// </summary>
            [XmlIgnore] public string BrowserEnvironment { get { string value = BrowserKind == "msedge" ? EdgeEnvironment : Environment; return value ?? ""; } set { if (BrowserKind == "msedge") EdgeEnvironment = value; else Environment = value; } }
            /// <summary>
            /// Managed profiles are keyed by their Id, while others are keyed by their environment.
            /// For example, an msedge profile that is managed with Id "legacy" gives
            /// "msedge|managed:legacy", and an unmanaged one with environment "work" gives
            /// "msedge|environment:work".
            /// </summary>
            [XmlIgnore] public string BindingKey { get { return BrowserKind + "|" + (ManagedBrowser ? "managed:" + Id : "environment:" + BrowserEnvironment); } }
            public DateTime? CooldownUntilUtc { get; set; }
            /// <summary>
            /// XmlSerializer runs this constructor before filling elements, so a stored profile
            /// without an Id element loads as "legacy" and is enabled by default.
            /// </summary>
            public OfficialAccountProfile() { Id = "legacy"; Name = "原默认账号"; Environment = ""; Enabled = true; }
            /// <summary>
            /// Shallow copy via MemberwiseClone. The members declared here are strings, bools and a
            /// nullable DateTime.
            /// </summary>
            public OfficialAccountProfile Copy() { return (OfficialAccountProfile)MemberwiseClone(); }

            /// <summary>
            /// Returns true when none of List(state)'s enabled profiles passes the configured
            /// check, and also when that list is empty.
            /// </summary>
            public static bool NeedsLoginSetup(OfficialQueryState state, Func<string, bool> configured) { return !List(state).Any(p => p.Enabled && configured(p.Id)); }
            /// <summary>
            /// Accepts "legacy" or exactly 32 hex digits, the "N" Guid form. The hyphenated and
            /// braced forms, and null, are rejected.
            /// </summary>
            public static bool ValidId(string id) { return id == "legacy" || Guid.TryParseExact(id, "N", out Guid unique); }
            /// <summary>
            /// Requires non-blank text with no leading or trailing whitespace and none of '*', '?',
            /// CR, LF or NUL. For example, "work" passes, while " work" and "w*" fail.
            /// </summary>
            public static bool ExplicitEnvironment(string env) { return !string.IsNullOrWhiteSpace(env) && string.Equals(env, env.Trim(), StringComparison.Ordinal) && env.IndexOfAny(new[] {'*','?','\r','\n','\0'}) < 0; }
            /// <summary>
            /// Copies of the stored profiles in stored order, skipping null entries, so a caller
            /// can change what it gets without touching the state. A state without accounts gives
            /// an empty list.
            /// </summary>
            public static List<OfficialAccountProfile> List(OfficialQueryState state) { return (state.Accounts ?? new List<OfficialAccountProfile>()).Where(p => p != null).Select(p => p.Copy()).ToList(); }
            /// <summary>
            /// Every id must be valid and used once. With failover on, the enabled profiles must
            /// also each have a browser of their own: distinct binding keys, and an explicit
            /// environment for any profile without a managed browser, because switching to an
            /// account in the same browser would reuse the first account's session.
            /// </summary>
            public static void ValidatePool(List<OfficialAccountProfile> profiles, bool failover)
            {
                if (profiles.Any(p => p == null || !ValidId(p.Id)) || profiles.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != profiles.Count)
                    throw new InvalidDataException("账号标识无效或重复，原设置未改写。");
                List<OfficialAccountProfile> enabled = profiles.Where(p => p.Enabled).ToList();
                if (failover && enabled.Count > 1 && !OwnBrowsers(enabled))
                    throw new InvalidDataException("自动切换账号需要每个启用账号使用各自的专用浏览器或扩展环境名，请在官网账号设置中核对。");
            }
            /// <summary>
            /// The accounts a new parallel job runs with. An explicit selection takes the listed
            /// ids in order; otherwise the default account comes first, then the second account of
            /// the older two-lane setting, then the other enabled profiles in stored order. Exactly
            /// ParallelAccountCount enabled profiles must result, and the group must pass
            /// ValidateParallelGroup; anything else throws InvalidDataException.
            /// </summary>
            public static List<OfficialAccountProfile> SelectedParallelAccounts(OfficialQueryState state, OfficialQuerySettings settings)
            {
                List<OfficialAccountProfile> enabled = List(state).Where(p => p.Enabled).ToList();
                List<OfficialAccountProfile> selected;
                if (settings.ParallelSelectionExplicit)
                    selected = (settings.ParallelAccountIds ?? new List<string>()).Select(id => enabled.FirstOrDefault(p => p.Id == id)).ToList();
                else
                    selected = enabled.OrderBy(p => p.Id == settings.DefaultAccountId ? 0 : p.Id == settings.ParallelSecondAccountId ? 1 : 2).Take(settings.ParallelAccountCount).ToList();
                if (selected.Any(p => p == null) || selected.Count != settings.ParallelAccountCount)
                    throw new InvalidDataException("参与并行的账号不足或已停用，请在官网账号设置中勾选2至5个启用账号。");
                ValidateParallelGroup(selected);
                return selected;
            }
            /// <summary>
            /// Two to five distinct enabled accounts, each with a browser of its own: a managed
            /// browser or an explicit environment, and no binding key shared with another lane.
            /// </summary>
            public static void ValidateParallelGroup(List<OfficialAccountProfile> profiles)
            {
                if (profiles.Count < 2 || profiles.Count > 5 || profiles.Any(p => p == null || !p.Enabled || !ValidId(p.Id))
                    || profiles.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != profiles.Count)
                    throw new InvalidDataException("并行需要2至5个不同的启用账号。");
                if (!OwnBrowsers(profiles))
                    throw new InvalidDataException("多账号并行需要各账号自己的浏览器会话，请为每个账号使用专用浏览器或不同的扩展环境名。");
            }
            /// <summary>
            /// Each profile has a browser of its own: a managed browser or an explicit environment,
            /// and no binding key shared with another.
            /// </summary>
            static bool OwnBrowsers(List<OfficialAccountProfile> profiles)
            {
                return profiles.All(p => p.ManagedBrowser || ExplicitEnvironment(p.BrowserEnvironment))
                    && profiles.Select(p => p.BindingKey).Distinct(StringComparer.Ordinal).Count() == profiles.Count;
            }
            /// <summary>
            /// The browser all accounts use: the stored setting when one is chosen, otherwise the
            /// browser the enabled profiles share, and Chrome when they differ or there are none.
            /// </summary>
            public static string ResolveBrowserMode(OfficialQueryState state)
            {
                if (state.Settings != null && !string.IsNullOrEmpty(state.Settings.BrowserMode)) return OfficialManagedBrowser.NormalizeBrowser(state.Settings.BrowserMode);
                List<string> kinds = List(state).Where(p => p.Enabled).Select(p => p.BrowserKind).Distinct().ToList();
                return kinds.Count == 1 ? kinds[0] : "chrome";
            }
        }
    }
}
