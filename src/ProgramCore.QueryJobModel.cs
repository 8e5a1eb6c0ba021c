/*
 * Records fee evidence rows, parses a redacted trace of a manual fee query, and defines the
 * settings, items, job, state and progress types for batch fee queries across accounts. AddSection
 * hashes each raw row with StableKey and collects new rows, dropping duplicates. MergeEvidence
 * then folds that batch into a patent's stored evidence, marking rows current or stale and
 * trimming stale rows past 512. CnipaManualTrace.Parse accepts only a narrow JSON shape and a
 * whitelist of values, and anything else yields a default, uncaptured trace. OfficialQueryJob
 * tracks elapsed run time across restarts with the fields that SettleTiming and ContinueTiming
 * keep in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Xml.Serialization;
using MessageBox = System.Windows.MessageBox;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class OfficialFeeSync
        {
            /// <summary>
            /// Appends one OfficialFeeEvidenceRecord per new row of a section, skipping rows whose
            /// key is already in seen, so a row repeated within or across sections is recorded
            /// once. It returns false on null rows, a blank row, a row longer than MaxRawRowChars,
            /// or once evidence grows past 512 entries. Rows added before that point stay in
            /// evidence, and because the count is checked after adding, the list can hold 513
            /// entries when false comes back.
            /// </summary>
            static bool AddSection(List<OfficialFeeEvidenceRecord> evidence, HashSet<string> seen, string section, IList<string> rows, DateTime observed)
            {
                if (rows == null) return false;
                foreach (var row in rows)
                {
                    if (string.IsNullOrWhiteSpace(row) || row.Length > MaxRawRowChars) return false;
                    // The key depends on both section and row, so identical text under two
                    // sections gives two distinct keys.
                    var key = StableKey(section, row);
                    if (!seen.Add(key)) continue;
                    evidence.Add(new OfficialFeeEvidenceRecord { Key = key, Section = section, RawJson = row, FirstSeenAtUtc = observed, LastSeenAtUtc = observed, IsCurrent = true });
                    if (evidence.Count > 512) return false;
                }
                return true;
            }
            /// <summary>
            /// Folds a freshly read batch into the patent's stored evidence, keyed by Key. With
            /// complete set, every stored row is first marked stale and only rows seen again become
            /// current. Otherwise stored rows keep their flags, and matched rows just refresh
            /// LastSeenAtUtc. New keys are appended. When the stored list is non-null it is changed
            /// in place.
            /// </summary>
            static void MergeEvidence(PatentRecord patent, IList<OfficialFeeEvidenceRecord> current, DateTime observed, bool complete)
            {
                var existing = patent.OfficialFeeEvidence ?? new List<OfficialFeeEvidenceRecord>();
                var byKey = new Dictionary<string, OfficialFeeEvidenceRecord>(StringComparer.Ordinal);
                foreach (var row in existing)
                {
                    // Null or keyless stored rows are left in the list but are never matched. For
                    // a repeated stored key, only the first row is indexed and updated.
                    if (row == null || string.IsNullOrWhiteSpace(row.Key)) continue;
                    if (complete) row.IsCurrent = false;
                    if (!byKey.ContainsKey(row.Key)) byKey.Add(row.Key, row);
                }
                foreach (var fresh in current)
                {
                    OfficialFeeEvidenceRecord old;
                    if (byKey.TryGetValue(fresh.Key, out old))
                    {
                        old.IsCurrent = true;
                        old.LastSeenAtUtc = observed;
                    }
                    else
                    {
                        existing.Add(fresh);
                        byKey.Add(fresh.Key, fresh);
                    }
                }
                // Example: 520 rows gives an overflow of 8, so the 8 stale rows with the oldest
                // LastSeenAtUtc in sections "yingjiaofei" or "zhinajin" are removed. Current rows
                // and other sections are never trimmed, so the list can stay above 512 when too
                // few such rows exist.
                var overflow = existing.Count - 512;
                if (overflow > 0)
                {
                    // ToList materialises the selection before any Remove call, so the list is not
                    // changed while it is being enumerated.
                    foreach (var old in existing.Where(e => e != null && !e.IsCurrent && (e.Section == "yingjiaofei" || e.Section == "zhinajin")).OrderBy(e => e.LastSeenAtUtc).Take(overflow).ToList()) existing.Remove(old);
                }
                patent.OfficialFeeEvidence = existing;
            }
            /// <summary>
            /// A field-by-field copy, so a property added to FeeRecord is not copied until it is
            /// listed here. The same holds for the three clone methods below.
            /// </summary>
            static FeeRecord CloneFee(FeeRecord source) { return new FeeRecord { Id = source.Id, Kind = source.Kind, FeeType = source.FeeType, Source = source.Source, OfficialRecordId = source.OfficialRecordId, YearNo = source.YearNo, Amount = source.Amount, AmountKnown = source.AmountKnown, IsHistorical = source.IsHistorical, OfficialInsufficient = source.OfficialInsufficient, DueDate = source.DueDate, PaymentDate = source.PaymentDate, ObservedAtUtc = source.ObservedAtUtc }; }
            static CnipaYearAssessment CloneAssessment(CnipaYearAssessment source) { return new CnipaYearAssessment { YearNo = source.YearNo, Status = source.Status, PaidAmount = source.PaidAmount, PayableAmount = source.PayableAmount }; }
            static CnipaReceiptNotice CloneNotice(CnipaReceiptNotice source) { return new CnipaReceiptNotice { ReceiptNumber = source.ReceiptNumber, FeeType = source.FeeType, YearNo = source.YearNo, Amount = source.Amount, PaymentDate = source.PaymentDate, IssuedAt = source.IssuedAt }; }
            static CnipaPenaltyTier ClonePenaltyTier(CnipaPenaltyTier source) { return new CnipaPenaltyTier { PeriodStart = source.PeriodStart, PeriodEnd = source.PeriodEnd, AnnualBaseAmount = source.AnnualBaseAmount, PenaltyAmount = source.PenaltyAmount, TotalAmount = source.TotalAmount, YearNo = source.YearNo }; }
            /// <summary>
            /// Builds a deterministic dedup key as the lowercase hex SHA-256 of the parts joined by
            /// U+001F separators: section and row here, a fee's fields for CnipaFeeMapper.StableKey.
            /// The result is 64 characters and stays the same across runs.
            /// </summary>
            internal static string StableKey(params string[] parts)
            {
                // The separator keeps the pair ("ab", "c") from hashing the same as ("a", "bc").
                var bytes = Encoding.UTF8.GetBytes(string.Join("\u001F", parts));
                // BitConverter.ToString gives dash-separated uppercase pairs such as "AB-CD", so
                // the dashes are stripped and the text lowercased.
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// A read-only view of one manual fee request seen in the page. The private constructor
        /// means instances come only from Parse, and any property can only be set there.
        /// </summary>
        public sealed class CnipaManualTrace
        {
            public bool Captured { get; private set; }
            public string StatusText { get; private set; }
            public int HttpStatus { get; private set; }
            public string ResponseType { get; private set; }
            public bool? AuthorizationPresent { get; private set; }
            public bool? TokenMatchesStorage { get; private set; }
            public bool? UserTypeMatchesStorage { get; private set; }
            public bool? UserIdPresent { get; private set; }
            public bool? DynamicParameterPresent { get; private set; }
            public bool? DynamicHeaderPresent { get; private set; }
            public int? ServiceCode { get; private set; }
            public string MessageClass { get; private set; }
            CnipaManualTrace() { }
            /// <summary>
            /// Never throws for malformed input. It starts from a default, uncaptured trace and
            /// returns it at the first check that fails. The input must be at most 16 KB of JSON:
            /// an array of exactly one object whose state is "captured", whose path is
            /// "/api/view/gn/fyxx" and whose method is "POST". A "timeout" or "already_observing"
            /// state only changes StatusText.
            /// </summary>
            public static CnipaManualTrace Parse(string raw)
            {
                var t = new CnipaManualTrace { StatusText = "未取得官网手动请求对照。", ResponseType = "unknown", MessageClass = "unknown" };
                if (string.IsNullOrWhiteSpace(raw) || raw.Length > 16 * 1024) return t;
                try
                {
                    var outer = new CnipaClient.JsonScanner(raw);
                    var value = outer.ParseDocument();
                    if (value.Kind != '[') return t;
                    var rows = outer.GetArrayItems(value);
                    if (rows.Count != 1) return t;
                    var item = new CnipaClient.JsonScanner(rows[0]);
                    var root = item.ParseDocument();
                    if (root.Kind != '{') return t;
                    var state = SafeString(item, root, "state");
                    if (state == "timeout") { t.StatusText = "90 秒内没有观察到新的官网费用请求；本次未得到对照。"; return t; }
                    if (state == "already_observing") { t.StatusText = "官网请求观察已在进行，请完成当前一次查询。"; return t; }
                    if (state != "captured") return t;
                    if (SafeString(item, root, "path") != "/api/view/gn/fyxx" || SafeString(item, root, "method") != "POST") return t;
                    t.Captured = true;
                    // A status outside 100–599 or a missing status is stored as 0, which
                    // ToDisplayText shows as unknown.
                    t.HttpStatus = SafeInteger(item, root, "httpStatus", 100, 599) ?? 0;
                    var response = SafeString(item, root, "responseType");
                    // Only listed values are copied. Any other responseType, like any other
                    // messageClass below, keeps the default "unknown".
                    if (response == "json" || response == "html" || response == "text" || response == "other" || response == "missing") t.ResponseType = response;
                    t.AuthorizationPresent = SafeBool(item, root, "authorizationPresent");
                    t.TokenMatchesStorage = SafeBool(item, root, "authorizationMatchesStorage");
                    t.UserTypeMatchesStorage = SafeBool(item, root, "userTypeMatchesStorage");
                    t.UserIdPresent = SafeBool(item, root, "userIdPresent");
                    t.DynamicParameterPresent = SafeBool(item, root, "dynamicParameterPresent");
                    t.DynamicHeaderPresent = SafeBool(item, root, "dynamicHeaderPresent");
                    // A missing or out-of-range service code stays null, so the display omits the
                    // business-code part entirely.
                    t.ServiceCode = SafeInteger(item, root, "serviceCode", 0, 999999);
                    var cls = SafeString(item, root, "messageClass");
                    if (cls == "success" || cls == "authentication" || cls == "challenge" || cls == "rate_limit" || cls == "access_denied" || cls == "service_error" || cls == "missing" || cls == "other") t.MessageClass = cls;
                    t.StatusText = "已取得官网手动请求的脱敏对照。";
                    return t;
                }
                catch (FormatException) { return t; }
            }
            /// <summary>
            /// For an uncaptured trace this returns the status text alone. For a captured one it
            /// builds a single line with the HTTP status, response type, optional service code and
            /// each presence flag rendered through BoolText.
            /// </summary>
            public string ToDisplayText()
            {
                if (!Captured) return StatusText;
                var code = ServiceCode.HasValue ? " · 业务码 " + ServiceCode.Value.ToString(CultureInfo.InvariantCulture) : "";
                return "官网手动查询：POST /api/view/gn/fyxx · HTTP " +
                    (HttpStatus == 0 ? "未知" : HttpStatus.ToString(CultureInfo.InvariantCulture)) + " · 响应 " + ResponseType + code +
                    "。动态查询参数：" + BoolText(DynamicParameterPresent) +
                    "；同名请求头：" + BoolText(DynamicHeaderPresent) +
                    "；Authorization：" + BoolText(AuthorizationPresent) +
                    "；与页面存储的令牌一致：" + BoolText(TokenMatchesStorage) +
                    "；userType 一致：" + BoolText(UserTypeMatchesStorage) +
                    "；userId 请求头：" + BoolText(UserIdPresent) + "。这些是页面脚本可观察到的字段；浏览器后加的 Cookie 或请求头仍需以 Network 为准。";
            }
            /// <summary>
            /// Returns the member's string contents without quotes, or null. Slice includes the
            /// quotes, so "\"json\"" (6 characters) becomes "json". The 100-character cap counts
            /// the quotes, which leaves at most 98 content characters.
            /// </summary>
            static string SafeString(CnipaClient.JsonScanner scanner, CnipaClient.JsonSpan item, string key)
            {
                CnipaClient.JsonSpan value;
                if (!scanner.TryGetMember(item, key, out value) || value.Kind != '"') return null;
                var raw = scanner.Slice(value);
                if (raw.Length < 2 || raw.Length > 100) return null;
                // Any backslash, control character or non-ASCII character rejects the whole value,
                // so escape sequences never need decoding and only plain printable ASCII gets
                // through.
                for (int i = 1; i < raw.Length - 1; i++) if (raw[i] == '\\' || raw[i] < 32 || raw[i] > 126) return null;
                return raw.Substring(1, raw.Length - 2);
            }
            /// <summary>
            /// Returns null unless the member is a JSON number that parses as an Int32 within
            /// [minimum, maximum]. NumberStyles.Integer rejects forms such as 1.0 or 2e3.
            /// </summary>
            static int? SafeInteger(CnipaClient.JsonScanner scanner, CnipaClient.JsonSpan item, string key, int minimum, int maximum)
            {
                CnipaClient.JsonSpan value;
                int n;
                if (!scanner.TryGetMember(item, key, out value) || value.Kind != 'n' ||
                    !int.TryParse(scanner.Slice(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ||
                    n < minimum || n > maximum) return null;
                return n;
            }
            /// <summary>
            /// Three-state result: true or false only for a JSON literal, null when the member is
            /// missing or holds any other kind.
            /// </summary>
            static bool? SafeBool(CnipaClient.JsonScanner scanner, CnipaClient.JsonSpan item, string key)
            {
                CnipaClient.JsonSpan value;
                return scanner.TryGetMember(item, key, out value) && (value.Kind == 't' || value.Kind == 'f') ? value.Kind == 't' : (bool?)null;
            }
            /// <summary>
            /// Null shows as unknown, which keeps "field absent" distinct from "false" in the
            /// display.
            /// </summary>
            static string BoolText(bool? value) { return value.HasValue ? (value.Value ? "有 / 是" : "无 / 否") : "未知"; }
        }

        /// <summary>
        /// Persisted with XmlSerializer. Members marked XmlIgnore are neither saved nor restored.
        /// </summary>
        [Serializable]
        public sealed class OfficialQuerySettings
        {
            public bool SmartRefreshEnabled { get; set; }
            public bool TraceApplicantChanges { get; set; }
            public bool FetchGrantDate { get; set; }
            public bool FeesOnly { get; set; }
            public bool AutoLoginRecovery { get; set; }
            public bool AutoAccountFailover { get; set; }
            public bool ParallelAccounts { get; set; }
            public int ParallelAccountCount { get; set; }
            public string ParallelSecondAccountId { get; set; }
            public bool ParallelSelectionExplicit { get; set; }
            public List<string> ParallelAccountIds { get; set; }
            public string DefaultAccountId { get; set; }
            public string BrowserMode { get; set; }
            public int RequestPacingVersion { get; set; }
            [XmlIgnore]
            public int EffectiveRequestGapSeconds
            {
                // With pacing version 0 and account failover on, the gap is at least 2 seconds.
                // Example: RequestGapSeconds 0 gives 2 under version 0 with failover, but 0 under
                // version 1.
                get { return RequestPacingVersion == 0 && AutoAccountFailover ? Math.Max(2, RequestGapSeconds) : RequestGapSeconds; }
            }
            public bool UseInstalledLoginAction { get; set; }
            public bool AutoStartOnOpen { get; set; }
            public bool KeepRunningAfterClose { get; set; }
            public int NearDueDays { get; set; }
            public int MediumDueDays { get; set; }
            public int NearRefreshDays { get; set; }
            public int MediumRefreshDays { get; set; }
            public int FarRefreshDays { get; set; }
            public int UnknownRefreshDays { get; set; }
            public int BasicInfoRefreshDays { get; set; }
            public int RequestGapSeconds { get; set; }
            public int BatchSize { get; set; }
            public int BatchPauseSeconds { get; set; }
            public int RequestTimeoutSeconds { get; set; }
            public int MaxServerRetries { get; set; }
            public int TransientFailurePauseMinutes { get; set; }
            public bool ContinueOnTransientFailure { get; set; }
            /// <summary>
            /// How long a parallel lane whose browser connection failed waits before it retries its
            /// item, and the wait between such retries.
            /// </summary>
            public double LoginWaitMinutes { get; set; }
            [XmlIgnore]
            public OfficialRequestContext RequestContext { get; set; }
            public OfficialQuerySettings()
            {
                SmartRefreshEnabled = true;
                AutoLoginRecovery = true;
                ParallelAccountCount = 2;
                DefaultAccountId = "legacy";
                UseInstalledLoginAction = false;
                AutoStartOnOpen = false;
                KeepRunningAfterClose = false;
                NearDueDays = 30;
                MediumDueDays = 90;
                NearRefreshDays = 1;
                MediumRefreshDays = 3;
                FarRefreshDays = 30;
                UnknownRefreshDays = 3;
                BasicInfoRefreshDays = 30;
                RequestGapSeconds = 2;
                BatchSize = 20;
                BatchPauseSeconds = 0;
                RequestTimeoutSeconds = 20;
                MaxServerRetries = 1;
                TransientFailurePauseMinutes = 60;
                ContinueOnTransientFailure = true;
                LoginWaitMinutes = 30;
            }
            /// <summary>
            /// MemberwiseClone is shallow. ParallelAccountIds is copied into a new list so that
            /// editing the copy's list leaves the original alone, while RequestContext is still
            /// shared by reference.
            /// </summary>
            public OfficialQuerySettings Copy()
            {
                var c = (OfficialQuerySettings)MemberwiseClone();
                c.ParallelAccountIds = ParallelAccountIds == null ? null : new List<string>(ParallelAccountIds);
                return c;
            }
            /// <summary>
            /// Only checks the settings and never changes them. It throws InvalidDataException on
            /// the first rule broken, and BrowserMode is passed to NormalizeBrowser first.
            /// </summary>
            public void Validate()
            {
                OfficialManagedBrowser.NormalizeBrowser(BrowserMode);
                if (ParallelAccountCount < 2 || ParallelAccountCount > 5) throw new InvalidDataException("并行路数须为2至5路，原设置未改写。");
                // The id list is checked only when the selection is explicit. The list must be
                // non-null, hold at most 5 ids, and those ids must be valid and distinct. With
                // parallel mode on, the count must also be at least 2 and equal
                // ParallelAccountCount. With parallel mode off, an explicit list may be empty.
                if (ParallelSelectionExplicit &&
                    (ParallelAccountIds == null || ParallelAccountIds.Count > 5 ||
                     ParallelAccountIds.Any(id => !OfficialAccountProfile.ValidId(id)) ||
                     ParallelAccountIds.Distinct().Count() != ParallelAccountIds.Count ||
                     (ParallelAccounts && (ParallelAccountIds.Count < 2 || ParallelAccountIds.Count != ParallelAccountCount)))) throw new InvalidDataException("请勾选2至5个不同账号参与并行，原设置未改写。");
                // Also enforces MediumDueDays >= NearDueDays, which caps NearDueDays at 365 as
                // well. Pacing version and MaxServerRetries may each only be 0 or 1, and the
                // timeout must be 5–120 seconds.
                if (BasicInfoRefreshDays < 1 || BasicInfoRefreshDays > 365 || NearDueDays < 1 || MediumDueDays < NearDueDays || MediumDueDays > 365 ||
                    NearRefreshDays < 1 || NearRefreshDays > 365 || MediumRefreshDays < 1 || MediumRefreshDays > 365 ||
                    FarRefreshDays < 1 || FarRefreshDays > 365 || UnknownRefreshDays < 1 || UnknownRefreshDays > 365 ||
                    RequestGapSeconds < 0 || RequestGapSeconds > 3600 || RequestPacingVersion < 0 || RequestPacingVersion > 1 ||
                    BatchSize < 1 || BatchSize > 1000 || BatchPauseSeconds < 0 || BatchPauseSeconds > 3600 ||
                    RequestTimeoutSeconds < 5 || RequestTimeoutSeconds > 120 || MaxServerRetries < 0 || MaxServerRetries > 1 ||
                    TransientFailurePauseMinutes < 0 || TransientFailurePauseMinutes > 1440) throw new InvalidDataException("官网查询设置超出允许范围，原设置未改写。");
            }
        }

        /// <summary>
        /// One application number's place in a batch. A new item starts as "pending" with an empty
        /// result code and empty stage and account lists, so they can be appended to straight away.
        /// </summary>
        [Serializable]
        public sealed class OfficialQueryItem
        {
            public string ApplicationNumber { get; set; }
            public string Status { get; set; }
            public string ResultCode { get; set; }
            public int Priority { get; set; }
            public DateTime? DueDate { get; set; }
            public DateTime? AttemptStartedAtUtc { get; set; }
            public DateTime? FinishedAtUtc { get; set; }
            public string Stage { get; set; }
            public List<string> CompletedStages { get; set; }
            public bool AuthenticationRetryOnly { get; set; }
            public bool AuthenticationRecheckRequested { get; set; }
            public bool ExplicitTransientRetry { get; set; }
            public List<string> TransientRetriedStages { get; set; }
            public bool AutoRecheckEligible { get; set; }
            public bool AutoRecheckUsed { get; set; }
            public DateTime? RetryNotBeforeUtc { get; set; }
            public bool AccountSwitchUsed { get; set; }
            public List<string> AttemptedAccountIds { get; set; }
            public string AuthenticationTrigger { get; set; }
            public string AccountId { get; set; }
            /// <summary>
            /// Cleared when a lane requeues the item after its account recovered; not saved with
            /// the job.
            /// </summary>
            [XmlIgnore]
            public object ListItem { get; set; }
            public OfficialQueryItem()
            {
                ApplicationNumber = "";
                Status = "pending";
                CompletedStages = new List<string>();
                TransientRetriedStages = new List<string>();
                AttemptedAccountIds = new List<string>();
                ResultCode = "";
            }
        }

        /// <summary>
        /// Per-account session and recovery bookkeeping used when a job queries through several
        /// accounts.
        /// </summary>
        [Serializable]
        public sealed class OfficialAccountSession
        {
            public string AccountId { get; set; }
            public OfficialBrowserSession Session { get; set; }
            public int ConsecutiveBridgeTimeouts { get; set; }
            public string QueryBlockReason { get; set; }
            public int RecoveryAttempts { get; set; }
            public DateTime? RecoveryNotBeforeUtc { get; set; }
            public string RecoveryItemNumber { get; set; }
        }

        /// <summary>
        /// A persisted batch query. A new job gets a 32-character hex Id from Guid format "N",
        /// starts "paused", and carries its own settings snapshot. ElapsedSeconds holds time
        /// already settled, ActiveSinceUtc marks the start of the span not yet settled, and
        /// TimingObservedAtUtc marks when timing was last continued.
        /// </summary>
        [Serializable]
        public sealed class OfficialQueryJob
        {
            public string Id { get; set; }
            public OfficialQueryMode Mode { get; set; }
            public bool Force { get; set; }
            public string Status { get; set; }
            public string BlockReason { get; set; }
            public OfficialBrowserSession BrowserSession { get; set; }
            public string AccountId { get; set; }
            public List<OfficialAccountSession> AccountSessions { get; set; }
            public int ParallelBatchClaimed { get; set; }
            public bool AutomaticRecheckStarted { get; set; }
            public DateTime? AutomaticRecheckNotBeforeUtc { get; set; }
            public int AutomaticResumeAttempts { get; set; }
            public DateTime? LastAutomaticResumeAtUtc { get; set; }
            public DateTime? BackgroundResumeNotBeforeUtc { get; set; }
            public string AccountSwitchState { get; set; }
            public DateTime? AccountWaitUntilUtc { get; set; }
            public string AccountWaitReason { get; set; }
            public DateTime? BlockUntilUtc { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            public DateTime UpdatedAtUtc { get; set; }
            public bool TimingStarted { get; set; }
            public double ElapsedSeconds { get; set; }
            public DateTime? ActiveSinceUtc { get; set; }
            public DateTime? TimingObservedAtUtc { get; set; }
            public int MeasuredQueries { get; set; }
            public OfficialQuerySettings SettingsSnapshot { get; set; }
            public List<OfficialQueryItem> Items { get; set; }
            public OfficialQueryJob()
            {
                Id = Guid.NewGuid().ToString("N");
                Status = "paused";
                BlockReason = "";
                SettingsSnapshot = new OfficialQuerySettings();
                Items = new List<OfficialQueryItem>();
                AccountSessions = new List<OfficialAccountSession>();
            }
            /// <summary>
            /// Only these three statuses count toward run time, so a paused or finished job adds no
            /// time.
            /// </summary>
            internal static bool IsTimingActive(string status)
            {
                return status == "running" || status == "pausing" || status == "cancelling";
            }
            /// <summary>
            /// Returns settled time plus the unsettled span. When the worker is not active, the
            /// span ends at TimingObservedAtUtc instead of now, so time while nothing ran is not
            /// counted. Example: ElapsedSeconds 100, ActiveSinceUtc 10:00:00, observed 10:00:30.
            /// Inactive at 11:00 this gives 130, and active at 10:01:00 it gives 160. Negative
            /// spans, for example from a clock moving back, count as 0.
            /// </summary>
            internal double ElapsedAt(DateTime now, bool workerActive)
            {
                DateTime at = workerActive ? now : (TimingObservedAtUtc ?? ActiveSinceUtc ?? now);
                double storedElapsed = Math.Max(0d, ElapsedSeconds);
                double unsavedElapsed = ActiveSinceUtc == null
                    ? 0d
                    : Math.Max(0d, (at - ActiveSinceUtc.Value).TotalSeconds);
                return storedElapsed + unsavedElapsed;
            }
            /// <summary>
            /// Moves the unsettled span into ElapsedSeconds and clears ActiveSinceUtc, so a second
            /// call adds nothing. When recovering, the span ends at the last observed time rather
            /// than now.
            /// </summary>
            internal void SettleTiming(DateTime now, bool recovering)
            {
                ElapsedSeconds = ElapsedAt(now, !recovering);
                ActiveSinceUtc = null;
            }
            /// <summary>
            /// Overwrites ActiveSinceUtc, so any unsettled span is lost unless SettleTiming ran
            /// first. A new span opens only when Status is a timing-active status.
            /// </summary>
            internal void ContinueTiming(DateTime now)
            {
                TimingStarted = true;
                TimingObservedAtUtc = now;
                ActiveSinceUtc = IsTimingActive(Status) ? now : (DateTime?)null;
            }
        }

        /// <summary>
        /// Root of the persisted query data. It starts at schema version 1 with no accounts,
        /// default settings and no job.
        /// </summary>
        [Serializable]
        public sealed class OfficialQueryState
        {
            public int SchemaVersion { get; set; }
            public List<OfficialAccountProfile> Accounts { get; set; }
            public OfficialQuerySettings Settings { get; set; }
            public OfficialQueryJob Job { get; set; }
            public DateTime? LastRequestFinishedAtUtc { get; set; }
            public DateTime? RateLimitUntilUtc { get; set; }
            public string RateLimitReason { get; set; }
            public OfficialQueryState()
            {
                SchemaVersion = 1;
                Accounts = new List<OfficialAccountProfile>();
                Settings = new OfficialQuerySettings();
            }
        }

        /// <summary>
        /// A snapshot row for one account's current stage. The internal setters make it read-only
        /// outside this assembly.
        /// </summary>
        public sealed class OfficialAccountProgress
        {
            public string AccountId { get; internal set; }
            public string Name { get; internal set; }
            public string Stage { get; internal set; }
            public string ApplicationNumber { get; internal set; }
            public OfficialAccountProgress() { }
        }

        public sealed partial class OfficialQueryProgress
        {
            public string JobId { get; internal set; }
            public string Status { get; internal set; }
            public string BlockReason { get; internal set; }
            public DateTime? BlockUntilUtc { get; internal set; }
            /// <summary>
            /// Counters describing the job at the moment the snapshot was taken.
            /// </summary>
            public int Total { get; internal set; }
            public int Completed { get; internal set; }
            public int Succeeded { get; internal set; }
            public int Failed { get; internal set; }
            public int SkippedCached { get; internal set; }
            public int SkippedOther { get; internal set; }
            public int Unknown { get; internal set; }
            public int Pending { get; internal set; }
            public bool FeesOnly { get; internal set; }
            public bool ParallelAccounts { get; internal set; }
            public int ParallelAccountCount { get; internal set; }
            public bool AutomaticRecheck { get; internal set; }
            public DateTime? AutomaticRecheckNotBeforeUtc { get; internal set; }
            public int ActiveRequests { get; internal set; }
            public string AccountName { get; internal set; }
            public string BlockedAccountName { get; internal set; }
            public string AccountSwitchState { get; internal set; }
            public DateTime? AccountWaitUntilUtc { get; internal set; }
            public string AccountWaitReason { get; internal set; }
            public string CurrentApplicationNumber { get; internal set; }
            public DateTime? NextAllowedAtUtc { get; internal set; }
            public string CurrentStage { get; internal set; }
            /// <summary>
            /// Returns the accounts field itself rather than a copy, so per-account rows are added
            /// to this list in place and there is no setter.
            /// </summary>
            public List<OfficialAccountProgress> Accounts { get { return accounts; } }
            /// <summary>
            /// Null when no estimate is available. DurationSampleCount gives the number of samples
            /// the estimate rests on.
            /// </summary>
            public int? EstimatedRemainingSeconds { get; internal set; }
            public int DurationSampleCount { get; internal set; }
            public double? ElapsedSeconds { get; internal set; }
            public double? QueriesPerMinute { get; internal set; }
        }
    }
}
