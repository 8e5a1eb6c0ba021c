/*
 * Decides a patent's annual-fee state and asks the official fee service what has been paid.
 * PatentBilling.Evaluate takes a PatentRiskCalculator result and the official year, tier and
 * status data stored on a PatentRecord, and turns them into an amount, a surcharge, a status text
 * and flags. CnipaClient brings in fee data by one of two routes. Query posts the application
 * number with a bearer token and user type. ParseBrowserEnvelope unwraps a result that a browser
 * session has already fetched. Both routes fill a CnipaFeeQueryResult and hand the response body
 * to the same ParseResponse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentBilling
        {
            /// <summary>
            /// True only when basic info has a verification time and an "official" field source
            /// backs either a terminated legal status or the case status for termination through
            /// unpaid annual fees; matching values from any other source do not count.
            /// </summary>
            public static bool IsTerminated(PatentRecord p) { return p.BasicInfoVerifiedAtUtc.HasValue && (p.FieldSources ?? new List<PatentFieldSource>()).Any(s => s.Source == "official" && ((s.Field == "LegalStatus" && p.LegalStatus == "专利权终止") || (s.Field == "CaseStatus" && p.CaseStatus == "未缴年费终止失效"))); }
            public RiskResult Risk { get; private set; }
            public decimal? Annual { get; private set; }
            public decimal? Penalty { get; private set; }
            public decimal? Total { get; private set; }
            public string PenaltyBasis { get; private set; }
            public string Status { get; private set; }
            public bool OfficialPaid { get; private set; }
            public bool CurrentPeriodPaid { get; private set; }
            public bool NeedsReview { get; private set; }
            public bool ActivePayable { get; private set; }
            public string Severity { get; private set; }
            /// <summary>
            /// A null fee is never known; otherwise an explicit AmountKnown wins, and when it is
            /// null only a positive Amount counts, so a zero amount with no flag is treated as
            /// unknown.
            /// </summary>
            public static bool Known(FeeRecord fee) { return fee != null && (fee.AmountKnown ?? fee.Amount > 0M); }
            /// <summary>
            /// Checks run in a fixed order, and each earlier exit leaves later fields at their
            /// defaults. A terminated patent and a pre-grant case both return early with Annual,
            /// Penalty, Total and the flags unset. For a granted case, a Penalty that stays null is
            /// what drives NeedsReview.
            /// </summary>
            public static PatentBilling Evaluate(PatentRecord p, DateTime today, RiskSettings settings)
            {
                // The risk result is computed from the settings as passed, before the null
                // substitution further down, and PenaltyBasis starts as the "to be verified" text
                // until a branch below confirms a basis.
                var billing = new PatentBilling { Risk = PatentRiskCalculator.Evaluate(p, today, settings), PenaltyBasis = "待核实" };
                if (IsTerminated(p)) { billing.Status = "专利权失效"; billing.Severity = "muted"; billing.PenaltyBasis = "官网法律状态已终止"; return billing; }
                var preGrant = PreGrantStatus(p);
                // A non-empty pre-grant text means no annual-fee stage has started yet; archived
                // records show the archived text in its place.
                if (preGrant.Length > 0) { billing.Status = p.IsArchived ? "已归档" : preGrant; billing.Severity = "muted"; billing.PenaltyBasis = "官网案件状态尚未进入授权年费阶段"; return billing; }
                var risk = billing.Risk; settings = settings ?? new RiskSettings();
                int current = PatentRiskCalculator.CurrentAnnualYear(p, today);
                // CurrentPeriodPaid is about the year that today falls in, while OfficialPaid is
                // about the year the risk calculator picked, which can be a later year once the
                // current one is paid.
                billing.CurrentPeriodPaid = current > 0 && PatentRiskCalculator.IsOfficiallyConfirmedYear(p, current);
                billing.Annual = risk.Amount;
                billing.OfficialPaid = risk.YearNo > 0 && PatentRiskCalculator.IsOfficiallyConfirmedYear(p, risk.YearNo);
                // A recorded paid amount for the risk year that is not officially confirmed counts
                // as partial payment. Annual is then cleared to null, which blocks Total and sends
                // the record to review.
                bool partial = !billing.OfficialPaid && (p.OfficialAnnualYears ?? new List<CnipaYearAssessment>()).Any(y => y.YearNo == risk.YearNo && y.PaidAmount > 0M);
                if (partial) billing.Annual = null;
                if (billing.OfficialPaid) { billing.Penalty = 0M; billing.PenaltyBasis = "本期官网确认已缴"; }
                else if (risk.YearNo > 0 && risk.DueDate.HasValue)
                {
                    List<CnipaPenaltyTier> tiers = (p.OfficialPenaltyTiers ?? new List<CnipaPenaltyTier>()).Where(t => t != null).ToList();
                    List<CnipaPenaltyTier> currentTiers = tiers.Where(t => t.YearNo == risk.YearNo && t.PeriodStart.Date <= today.Date && t.PeriodEnd.Date >= today.Date).ToList();
                    // The official surcharge is used only when exactly one tier for this year
                    // covers today, its base equals the computed annual amount, and no year-0 tier
                    // covers today. Two overlapping tiers or a base mismatch leave Penalty null.
                    if (currentTiers.Count == 1 && billing.Annual.HasValue && currentTiers[0].AnnualBaseAmount == billing.Annual.Value && !tiers.Any(t => t.YearNo == 0 && t.PeriodStart.Date <= today.Date && t.PeriodEnd.Date >= today.Date)) { billing.Penalty = currentTiers[0].PenaltyAmount; billing.PenaltyBasis = "官网当前档位"; }
                    else if (risk.Basis == "official_payable" && p.LastVerifiedAtUtc.HasValue && string.IsNullOrWhiteSpace(p.LastQueryError) && today.Date <= risk.DueDate.Value.Date && !tiers.Any(t => t.YearNo == 0 || t.YearNo == risk.YearNo)) { billing.Penalty = 0M; billing.PenaltyBasis = "官网期限内，未见补缴档位"; }
                }
                // The guard keeps the decimal sum from overflowing; when either part is null or
                // the sum would overflow, Total stays null.
                if (billing.Annual.HasValue && billing.Penalty.HasValue && billing.Annual.Value <= decimal.MaxValue - billing.Penalty.Value) billing.Total = billing.Annual.Value + billing.Penalty.Value;
                // "Future" means this year is paid and the next due year is still outside the
                // watch window. Example: WatchDays 60 and DaysRemaining 200 counts as future,
                // while DaysRemaining 45 does not, provided there is no partial payment and no
                // positive penalty.
                bool future = billing.CurrentPeriodPaid && risk.YearNo > current && risk.DaysRemaining > settings.WatchDays && !partial && billing.Penalty.GetValueOrDefault() <= 0M;
                billing.ActivePayable = !p.IsArchived && risk.Level != "stopped" && !billing.OfficialPaid && !future && risk.PaymentStatus != "manual_paid";
                // A query error alone forces review even for a paid record. Otherwise review is
                // needed only for an unpaid, non-future period missing an amount, due date or
                // penalty, or having unverified history.
                billing.NeedsReview = !p.IsArchived && (!string.IsNullOrWhiteSpace(p.LastQueryError) || (!billing.OfficialPaid && !future && (!billing.Annual.HasValue || !risk.DueDate.HasValue || !billing.Penalty.HasValue || risk.HasUnverifiedHistory || !string.IsNullOrWhiteSpace(p.LastQueryError))));
                billing.Severity = "neutral";
                // The first matching branch sets the status, so archived, stopped and query-error
                // states hide every payment detail. Severity stays "neutral" unless a later branch
                // changes it.
                if (p.IsArchived) billing.Status = "已归档"; else if (risk.Level == "stopped") billing.Status = "用户决定不续费"; else if (!string.IsNullOrWhiteSpace(p.LastQueryError)) { billing.Status = "官网数据异常"; billing.Severity = "muted"; }
                else if (future) { billing.Status = "下期待缴"; billing.Severity = "upcoming"; } else if (billing.OfficialPaid) { billing.Status = "本期官网确认已缴"; billing.Severity = "paid"; }
                else if (risk.PaymentStatus == "manual_paid") billing.Status = "本期人工已付，待官网核实";
                else if (partial) billing.Status = "部分缴纳或补缴金额待核实";
                else if (!risk.DueDate.HasValue) billing.Status = "本期待核实";
                else if (risk.DaysRemaining < 0) { billing.Severity = "danger"; billing.Status = today.Date > risk.DueDate.Value.Date.AddMonths(6) ? "严重逾期，需核实法律状态" : (billing.Penalty.GetValueOrDefault() > 0M ? "补缴及滞纳金风险" : "已过正常缴费截止日"); }
                else if (billing.Penalty.GetValueOrDefault() > 0M) { billing.Status = "补缴及滞纳金风险"; billing.Severity = "danger"; }
                else if (risk.DaysRemaining <= 30) { billing.Status = "临近截止日"; billing.Severity = "urgent"; }
                else billing.Status = billing.CurrentPeriodPaid && risk.YearNo > current ? "下期待缴" : "本期待缴";
                // Predicted amounts get a "(predicted)" suffix appended to whatever status was
                // chosen, except for future or officially paid periods.
                if (risk.Basis == "predicted" && !future && !billing.OfficialPaid) billing.Status += "（预计）";
                return billing;
            }
        }
        /// <summary>
        /// Carries one query's outcome, whether it failed or succeeded. Setters are internal, so
        /// only this assembly fills it; FailureKind and Message describe failures, and the section
        /// fields hold the parsed body.
        /// </summary>
        public sealed class CnipaFeeQueryResult
        {
            /// <summary>
            /// The four record lists start as empty read-only lists, so a failed query still
            /// exposes empty lists instead of null; RequestEvents is not initialised here.
            /// </summary>
            internal CnipaFeeQueryResult() { PaidRecordsJson = new List<string>().AsReadOnly(); PayableRecordsJson = new List<string>().AsReadOnly(); PenaltyRecordsJson = new List<string>().AsReadOnly(); ReceiptNoticeRecordsJson = new List<string>().AsReadOnly(); }
            public bool Success { get; internal set; }
            public CnipaQueryFailureKind FailureKind { get; internal set; }
            public string Message { get; internal set; }
            public string ApplicationNumber { get; internal set; }
            public bool CacheOnly { get; internal set; }
            public bool DataApplied { get; internal set; }
            public bool PartialInformation { get; internal set; }
            public bool ConfirmedTerminated { get; internal set; }
            public bool ConfirmedPreGrant { get; internal set; }
            public bool DeferredForPause { get; internal set; }
            public bool AmbiguousRequest { get; internal set; }
            public bool FeeDataPartial { get; internal set; }
            public bool FeeMappingFailed { get; internal set; }
            public List<OfficialQueryDiagnosticEvent> RequestEvents { get; internal set; }
            public DateTime QueriedAtUtc { get; internal set; }
            public int? HttpStatusCode { get; internal set; }
            public int? ServiceCode { get; internal set; }
            public int? RetryAfterSeconds { get; internal set; }
            public string BrowserState { get; internal set; }
            public string LoginRecoveryState { get; internal set; }
            public string QueryStage { get; internal set; }
            public string ResponseType { get; internal set; }
            public bool? AuthenticationPresent { get; internal set; }
            public bool? AuthenticationRefreshed { get; internal set; }
            public bool? TokenMatchesPage { get; internal set; }
            public bool? DynamicParameterPresent { get; internal set; }
            public bool? DynamicHeaderPresent { get; internal set; }
            public bool HasPaidSection { get; internal set; }
            public bool HasPayableSection { get; internal set; }
            public bool HasPenaltySection { get; internal set; }
            public bool HasReceiptNoticeSection { get; internal set; }
            public bool HasReceiptNoticeList { get; internal set; }
            /// <summary>
            /// Requires the receipt-notice list as well as the four section flags, so a response
            /// whose receipt section lacks its list does not count as complete.
            /// </summary>
            public bool HasAllFourSections { get { return HasPaidSection && HasPayableSection && HasPenaltySection && HasReceiptNoticeSection && HasReceiptNoticeList; } }
            public string PaidSectionJson { get; internal set; }
            public string PayableSectionJson { get; internal set; }
            public string PenaltySectionJson { get; internal set; }
            public string ReceiptNoticeSectionJson { get; internal set; }
            public IList<string> PaidRecordsJson { get; internal set; }
            public IList<string> PayableRecordsJson { get; internal set; }
            public IList<string> PenaltyRecordsJson { get; internal set; }
            public IList<string> ReceiptNoticeRecordsJson { get; internal set; }
        }

        public sealed partial class CnipaClient
        {
            private const string FeeUrl = "https://cpquery.cponline.cnipa.gov.cn/api/view/gn/fyxx";
            /// <summary>
            /// 4 MiB is the cap for a response body; ParseBrowserEnvelope also derives its outer
            /// envelope cap from it.
            /// </summary>
            private const int MaxResponseBytes = 4 * 1024 * 1024;
            private const int TimeoutMilliseconds = 20000;
            /// <summary>
            /// Accepts a JSON-style number only when its value is a whole number that fits in a
            /// long. Fraction and exponent are folded into a digit string. Examples: "12.00"
            /// becomes 12, "1.5e3" becomes 1500, "12.50" and "0.5" are rejected, and "0.0" or "-0"
            /// give 0.
            /// </summary>
            internal static bool TryParseInt64Value(string text, out long value)
            {
                value = 0L;
                Match m = Regex.Match(text ?? "", @"^([+-]?)([0-9]+)(?:\.([0-9]+))?(?:[eE]([+-]?[0-9]+))?$");
                if (!m.Success) return false;
                // Leading zeros are trimmed so the 19-digit limit counts only significant digits;
                // an all-zero value exits early with value 0.
                string digits = (m.Groups[2].Value + m.Groups[3].Value).TrimStart('0');
                if (digits.Length == 0) return true;
                int exponent = 0;
                if (m.Groups[4].Success && !int.TryParse(m.Groups[4].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent)) return false;
                // shift is how many digits still lie after the decimal point once the exponent is
                // applied. A positive shift needs those trailing digits to be zeros; a negative
                // shift pads zeros on the right.
                long shift = (long)m.Groups[3].Value.Length - exponent;
                if (shift > 0L)
                {
                    // Since digits has no leading zero, shifting away all of them would leave a
                    // value below one, so the text is not an integer.
                    if (shift >= digits.Length) return false;
                    int cut = digits.Length - (int)shift;
                    for (int i = cut; i < digits.Length; i++) if (digits[i] != '0') return false;
                    digits = digits.Substring(0, cut);
                }
                else if (shift < 0L)
                {
                    if (digits.Length - shift > 19L) return false;
                    digits += new string('0', (int)-shift);
                }
                if (digits.Length > 19) return false;
                // Nineteen digits can still exceed the long range; long.TryParse then returns
                // false instead of throwing.
                return long.TryParse(m.Groups[1].Value + digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
            }
            internal static bool TryParseInt32Value(string text, out int value)
            {
                value = 0;
                long wide;
                // Reuses the long parser, so the same integer-only rules apply, then rejects
                // values outside the int range.
                if (!TryParseInt64Value(text, out wide) || wide < int.MinValue || wide > int.MaxValue) return false;
                value = (int)wide;
                return true;
            }
            /// <summary>
            /// These overloads default the timeout to 20 seconds.
            /// </summary>
            public Task<CnipaFeeQueryResult> QueryAsync(string applicationNumber, string bearerToken, string userType, CookieContainer cookies, CancellationToken cancellationToken) { return QueryAsync(applicationNumber, bearerToken, userType, cookies, cancellationToken, 20); }
            public Task<CnipaFeeQueryResult> QueryAsync(string applicationNumber, string bearerToken, string userType, CookieContainer cookies, CancellationToken cancellationToken, int timeoutSeconds, Action beforeHttpSend = null)
            {
                // Runs the blocking HttpWebRequest call on the thread pool; cancellation reaches
                // it through the token, which aborts the request.
                return Task.Run(() => Query(applicationNumber, bearerToken, userType, cookies, cancellationToken, timeoutSeconds, beforeHttpSend));
            }
            public CnipaFeeQueryResult Query(string applicationNumber, string bearerToken, string userType, CookieContainer cookies, CancellationToken cancellationToken) { return Query(applicationNumber, bearerToken, userType, cookies, cancellationToken, 20); }
            /// <summary>
            /// Never throws for the failures it catches: validation, HTTP, size, encoding, format
            /// and IO errors all become a failed result. QueryStage moves from "auth" to "request"
            /// to "http", so a failure shows how far the query got.
            /// </summary>
            public CnipaFeeQueryResult Query(string applicationNumber, string bearerToken, string userType, CookieContainer cookies, CancellationToken cancellationToken, int timeoutSeconds, Action beforeHttpSend = null)
            {
                var result = new CnipaFeeQueryResult { QueriedAtUtc = DateTime.UtcNow, FailureKind = CnipaQueryFailureKind.None, QueryStage = "auth", ResponseType = "unknown" };
                var number = NormalizeApplicationNumber(applicationNumber);
                result.ApplicationNumber = number;
                if (number == null) return Fail(result, CnipaQueryFailureKind.InvalidApplicationNumber, "申请号格式无法识别");
                string token = NormalizeToken(bearerToken);
                // The user type is sent as a raw header, so it must be non-blank and pass the
                // header check with a 64-character limit before any request is made.
                if (token == null || string.IsNullOrWhiteSpace(userType) || !IsSafeHeaderValue(userType, 64)) return Fail(result, CnipaQueryFailureKind.MissingAuthentication, "本次会话缺少有效登录信息");
                result.AuthenticationPresent = true;
                result.AuthenticationRefreshed = false;
                if (cancellationToken.IsCancellationRequested) return Fail(result, CnipaQueryFailureKind.Cancelled, "查询已取消");
                try
                {
                    result.QueryStage = "request";
                    var request = WebRequest.Create(FeeUrl) as HttpWebRequest;
                    request.Method = "POST";
                    request.ContentType = "application/json;charset=utf-8";
                    request.Accept = "application/json, text/plain, */*";
                    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                    request.Headers["userType"] = userType ?? string.Empty;
                    request.CookieContainer = cookies ?? new CookieContainer();
                    // Redirects are not followed, so a redirect comes back as a non-200 status and
                    // is classified as a failure rather than parsed.
                    request.AllowAutoRedirect = false;
                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    // The timeout is clamped to 5–120 seconds: 20 gives 20000 ms, 1 gives 5000 ms
                    // and 300 gives 120000 ms. The same value bounds both connecting and stream
                    // reads.
                    int requestTimeout = Math.Max(5, Math.Min(120, timeoutSeconds)) * 1000;
                    request.Timeout = requestTimeout;
                    request.ReadWriteTimeout = requestTimeout;
                    byte[] bytes = Encoding.UTF8.GetBytes("{\"zhuanlisqh\":\"" + number + "\"}");
                    request.ContentLength = bytes.Length;
                    // The registration aborts the request on cancellation. The WebException that
                    // follows is reported as Cancelled because the catch checks the token first.
                    using (cancellationToken.Register(() => request.Abort()))
                    {
                        // The callback runs just before the request stream is opened, after all
                        // headers and the timeout are set.
                        if (beforeHttpSend != null) beforeHttpSend();
                        using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                        using (var resp = (HttpWebResponse)request.GetResponse())
                        {
                            result.HttpStatusCode = (int)resp.StatusCode;
                            result.RetryAfterSeconds = ParseRetryAfter(resp.Headers["Retry-After"]);
                            result.ResponseType = ClassifyContentType(resp.ContentType);
                            result.QueryStage = "http";
                            if (resp.StatusCode != HttpStatusCode.OK) return FailForHttpStatus(result, (int)resp.StatusCode);
                            byte[] rawBytes = ReadBounded(resp);
                            // A strict UTF-8 decoder throws on invalid bytes instead of
                            // substituting, and the DecoderFallbackException catch reports that as
                            // an invalid response.
                            string raw = new UTF8Encoding(false, true).GetString(rawBytes);
                            return ParseResponse(result, raw);
                        }
                    }
                }
                catch (WebException ex)
                {
                    // Error statuses raised as WebException carry their response here, so the same
                    // status classification applies as in the non-200 branch; only failures
                    // without a response count as network errors.
                    if (cancellationToken.IsCancellationRequested) return Fail(result, CnipaQueryFailureKind.Cancelled, "查询已取消");
                    using (var resp = ex.Response as HttpWebResponse)
                    {
                        if (resp != null)
                        {
                            result.HttpStatusCode = (int)resp.StatusCode;
                            result.RetryAfterSeconds = ParseRetryAfter(resp.Headers["Retry-After"]);
                            result.ResponseType = ClassifyContentType(resp.ContentType);
                            result.QueryStage = "http";
                            return FailForHttpStatus(result, (int)resp.StatusCode);
                        }
                    }
                    return Fail(result, CnipaQueryFailureKind.NetworkError, "连接官方查询服务失败");
                }
                catch (ResponseTooLargeException) { return Fail(result, CnipaQueryFailureKind.ResponseTooLarge, "官方响应超过安全大小限制"); }
                catch (DecoderFallbackException) { return Fail(result, CnipaQueryFailureKind.InvalidResponse, "官方响应编码异常"); }
                catch (FormatException) { return Fail(result, CnipaQueryFailureKind.InvalidResponse, "官方响应结构已变化，未更新缴费核实状态"); }
                catch (IOException) { return Fail(result, CnipaQueryFailureKind.NetworkError, "读取官方查询结果失败"); }
            }
            /// <summary>
            /// Expects a JSON array holding exactly one object with a string "state", an optional
            /// numeric "httpStatus" and, on success, an object "body". Any other shape throws
            /// FormatException and becomes InvalidResponse.
            /// </summary>
            public CnipaFeeQueryResult ParseBrowserEnvelope(string applicationNumber, string rawResponse, CancellationToken cancellationToken)
            {
                var result = new CnipaFeeQueryResult { QueriedAtUtc = DateTime.UtcNow, FailureKind = CnipaQueryFailureKind.None, QueryStage = "session", ResponseType = "unknown" };
                result.ApplicationNumber = NormalizeApplicationNumber(applicationNumber);
                if (result.ApplicationNumber == null) return Fail(result, CnipaQueryFailureKind.InvalidApplicationNumber, "申请号格式无法识别");
                if (cancellationToken.IsCancellationRequested) return Fail(result, CnipaQueryFailureKind.Cancelled, "查询已取消");
                if (string.IsNullOrWhiteSpace(rawResponse)) return Fail(result, CnipaQueryFailureKind.NetworkError, "未收到官网浏览器查询结果");
                // The envelope may be twice the body limit plus 8192, checked as characters and as
                // UTF-8 bytes; the body inside is held to the normal limit further down.
                if (rawResponse.Length > MaxResponseBytes * 2 + 8192 || Encoding.UTF8.GetByteCount(rawResponse) > MaxResponseBytes * 2 + 8192) return Fail(result, CnipaQueryFailureKind.ResponseTooLarge, "官方响应超过安全大小限制");
                try
                {
                    var envelopeScanner = new JsonScanner(rawResponse);
                    var envelopeRoot = envelopeScanner.ParseDocument();
                    if (envelopeRoot.Kind != '[') throw new FormatException();
                    var envelopes = envelopeScanner.GetArrayItems(envelopeRoot);
                    if (envelopes.Count != 1) throw new FormatException();
                    var envelopeParser = new JsonScanner(envelopes[0]);
                    var envelope = envelopeParser.ParseDocument();
                    JsonSpan stateSpan;
                    if (envelope.Kind != '{' || !envelopeParser.TryGetMember(envelope, "state", out stateSpan) || stateSpan.Kind != '"') throw new FormatException();
                    // state is the raw slice, quotes included, which is why the comparisons below
                    // use quoted literals; the decoded form is kept only for diagnostics.
                    string state = envelopeParser.Slice(stateSpan);
                    result.BrowserState = CnipaFeeMapper.DecodeString(state);
                    ReadSafeBrowserMetadata(envelopeParser, envelope, result);
                    JsonSpan statusSpan;
                    if (envelopeParser.TryGetMember(envelope, "httpStatus", out statusSpan))
                    {
                        int envelopeStatus;
                        // A present httpStatus must be a JSON number that parses as an integer
                        // from 100 to 599; anything else is a format failure.
                        if (statusSpan.Kind != 'n' || !TryParseInt32Value(envelopeParser.Slice(statusSpan), out envelopeStatus) || envelopeStatus < 100 || envelopeStatus > 599) throw new FormatException();
                        result.HttpStatusCode = envelopeStatus;
                    }
                    // A non-200 status wins over whatever the state says, so it is classified by
                    // the same rules as a direct request.
                    if (result.HttpStatusCode.HasValue && result.HttpStatusCode.Value != 200) return FailForHttpStatus(result, result.HttpStatusCode.Value);
                    if (state == "\"authentication_unavailable\"" || state == "\"login_page\"") return Fail(result, CnipaQueryFailureKind.MissingAuthentication, "官网浏览器尚无有效登录信息");
                    if (state == "\"invalid_application_number\"") return Fail(result, CnipaQueryFailureKind.InvalidApplicationNumber, "申请号格式无法识别");
                    if (state == "\"response_too_large\"") return Fail(result, CnipaQueryFailureKind.ResponseTooLarge, "官方响应超过安全大小限制");
                    if (state == "\"non_json_response\"") return Fail(result, CnipaQueryFailureKind.InvalidResponse, "官方响应格式异常，未更新缴费核实状态");
                    if (state == "\"request_timeout\"") return Fail(result, CnipaQueryFailureKind.NetworkError, "官网浏览器查询超时");
                    if (state == "\"network_error\"" || state == "\"request_failed\"" || state == "\"wrong_page\"" || state == "\"browser_unavailable\"") return Fail(result, CnipaQueryFailureKind.NetworkError, "官网浏览器查询不可用");
                    // Unknown states fall through to a format failure. "response_received" also
                    // needs an explicit httpStatus of 200, because a missing status compares as
                    // not equal to 200.
                    if (state != "\"response_received\"" || result.HttpStatusCode != 200) throw new FormatException();
                    JsonSpan body;
                    if (!envelopeParser.TryGetMember(envelope, "body", out body) || body.Kind != '{') throw new FormatException();
                    string raw = envelopeParser.Slice(body);
                    if (raw.Length > MaxResponseBytes || Encoding.UTF8.GetByteCount(raw) > MaxResponseBytes) return Fail(result, CnipaQueryFailureKind.ResponseTooLarge, "官方响应超过安全大小限制");
                    // Cancellation is checked again after the size checks so that a cancelled
                    // query is not parsed.
                    if (cancellationToken.IsCancellationRequested) return Fail(result, CnipaQueryFailureKind.Cancelled, "查询已取消");
                    return ParseResponse(result, raw);
                }
                catch (FormatException) { return Fail(result, CnipaQueryFailureKind.InvalidResponse, "官方响应结构已变化，未更新缴费核实状态"); }
            }
        }
    }
}
