/*
 * Converts a successful fee query into fee records, receipt notices, penalty tiers and per-year
 * annual-fee status. Map sends each list's raw JSON rows through ParseRows, which turns bad rows
 * into issue messages instead of exceptions. It then links penalty tiers to years and assesses
 * annual years only when every expected list was present and no row failed. A partial result can
 * still be committed whenever at least one record was read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        [Serializable]
        public sealed class CnipaReceiptNotice
        {
            public string ReceiptNumber { get; set; }
            public string FeeType { get; set; }
            public int YearNo { get; set; }
            public decimal Amount { get; set; }
            public DateTime PaymentDate { get; set; }
            public DateTime? IssuedAt { get; set; }
        }

        [Serializable]
        public sealed class CnipaPenaltyTier
        {
            public DateTime PeriodStart { get; set; }
            public DateTime PeriodEnd { get; set; }
            public decimal AnnualBaseAmount { get; set; }
            public decimal PenaltyAmount { get; set; }
            public decimal TotalAmount { get; set; }
            public int YearNo { get; set; }
        }

        [Serializable]
        public sealed class CnipaYearAssessment
        {
            public int YearNo { get; set; }
            public string Status { get; set; }
            public decimal PaidAmount { get; set; }
            public decimal? PayableAmount { get; set; }
        }

        /// <summary>
        /// Output of Map. Complete means all expected lists were read without issues; CanCommit is
        /// also true for a result with issues as long as any record was read.
        /// </summary>
        public sealed class CnipaFeeMapResult
        {
            public bool CanCommit { get; internal set; }
            public bool Complete { get; internal set; }
            public string ApplicationNumber { get; internal set; }
            public DateTime QueriedAtUtc { get; internal set; }
            public IList<FeeRecord> OfficialFees { get; internal set; }
            public IList<CnipaReceiptNotice> ReceiptNotices { get; internal set; }
            public IList<CnipaPenaltyTier> PenaltyTiers { get; internal set; }
            public IList<CnipaYearAssessment> AnnualYears { get; internal set; }
            public IList<string> Issues { get; internal set; }
        }

        public static partial class CnipaFeeMapper
        {
            /// <summary>
            /// Does not throw for a failed query: it returns an empty result with one issue and an
            /// empty AnnualYears. The collections on the result are read-only views over the local
            /// lists, so rows added later in the method appear in them.
            /// </summary>
            public static CnipaFeeMapResult Map(CnipaFeeQueryResult query)
            {
                if (query == null) throw new ArgumentNullException("query");
                var fees = new List<FeeRecord>();
                var notices = new List<CnipaReceiptNotice>();
                var penaltyTiers = new List<CnipaPenaltyTier>();
                var issues = new List<string>();
                var result = new CnipaFeeMapResult
                {
                    ApplicationNumber = query.ApplicationNumber,
                    QueriedAtUtc = query.QueriedAtUtc,
                    OfficialFees = fees.AsReadOnly(),
                    ReceiptNotices = notices.AsReadOnly(),
                    PenaltyTiers = penaltyTiers.AsReadOnly(),
                    Issues = issues.AsReadOnly()
                };
                if (!query.Success || string.IsNullOrWhiteSpace(query.ApplicationNumber))
                {
                    issues.Add("官网费用响应不完整，未生成可入库记录。");
                    result.AnnualYears = new List<CnipaYearAssessment>().AsReadOnly();
                    return result;
                }
                ParseRows(query.PaidRecordsJson, "已缴", issues, (row, index) =>
                {
                    FeeRecord fee;
                    if (!TryPaid(row, query.ApplicationNumber, query.QueriedAtUtc, out fee)) return false;
                    fees.Add(fee);
                    return true;
                });
                // Paid rows are parsed first because this test inspects them: a confirmed
                // pre-grant case counts as having no fee invoice only if no paid fee has a year
                // number or a type name containing 年费.
                var confirmedNoFeeInvoice = query.ConfirmedTerminated ||
                    (query.ConfirmedPreGrant && !fees.Any(f => f.YearNo > 0 || (f.FeeType ?? "").Contains("年费")));
                // When no fee invoice is expected and the reply has paid and receipt-notice data
                // but omits the payable and penalty sections, those absences are read as empty
                // lists. ParseRows then adds no missing-list issues, and the result can still be
                // Complete.
                bool missingDatasetIsStructuralEmpty = confirmedNoFeeInvoice && !query.HasPayableSection &&
                    !query.HasPenaltySection && query.HasPaidSection && query.HasReceiptNoticeSection &&
                    query.HasReceiptNoticeList;
                ParseRows(missingDatasetIsStructuralEmpty ? new List<string>() : query.PayableRecordsJson, "应缴", issues, (row, index) =>
                {
                    FeeRecord fee;
                    if (!TryPayable(row, query.ApplicationNumber, query.QueriedAtUtc, out fee)) return false;
                    fees.Add(fee);
                    return true;
                });
                ParseRows(query.ReceiptNoticeRecordsJson, "收据发文", issues, (row, index) =>
                {
                    CnipaReceiptNotice notice;
                    if (!TryNotice(row, out notice)) return false;
                    notices.Add(notice);
                    return true;
                });
                ParseRows(missingDatasetIsStructuralEmpty ? new List<string>() : query.PenaltyRecordsJson, "滞纳金", issues, (row, index) =>
                {
                    CnipaPenaltyTier tier;
                    if (!TryPenaltyTier(row, out tier)) return false;
                    penaltyTiers.Add(tier);
                    return true;
                });
                MatchPenaltyYear(penaltyTiers, fees);
                // Annual years are assessed only for complete data; otherwise AnnualYears is empty
                // even when some fees were read.
                bool complete = (query.HasAllFourSections || missingDatasetIsStructuralEmpty) && issues.Count == 0;
                var years = complete ? AssessAnnualYears(fees) : new List<CnipaYearAssessment>();
                // A year marked official_paid is downgraded to partial_or_adjusted when a penalty
                // tier for that year has a positive penalty amount.
                foreach (var year in years)
                    if (year.Status == "official_paid" && penaltyTiers.Any(t => t.YearNo == year.YearNo && t.PenaltyAmount > decimal.Zero))
                        year.Status = "partial_or_adjusted";
                result.AnnualYears = years.AsReadOnly();
                result.Complete = complete;
                result.CanCommit = complete || fees.Count > 0 || notices.Count > 0 || penaltyTiers.Count > 0;
                return result;
            }

            /// <summary>
            /// The row callback: false when the row is not an object or lacks or misreads a field.
            /// </summary>
            private delegate bool ParseRow(string row, int index);

            /// <summary>
            /// A null list adds one missing-list issue. Each row that the callback rejects, or that
            /// throws FormatException, adds an issue naming its 1-based position, and the remaining
            /// rows are still processed. Other exception types propagate.
            /// </summary>
            private static void ParseRows(IList<string> rows, string section, IList<string> issues, ParseRow parse)
            {
                if (rows == null) { issues.Add(section + "列表缺失。"); return; }
                for (int i = 0; i < rows.Count; i++)
                {
                    try { if (!parse(rows[i], i)) issues.Add(section + "列表第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 项字段缺失或格式异常。"); }
                    catch (FormatException) { issues.Add(section + "列表第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 项 JSON 格式异常。"); }
                }
            }

            /// <summary>
            /// Builds a paid FeeRecord from one raw row, returning false when the row is not an
            /// object or a required field is missing or unparseable; only the receipt field may be
            /// absent. The same StableKey value over application number, receipt, name, date text
            /// and invariant-formatted amount serves as both Id and OfficialRecordId.
            /// </summary>
            private static bool TryPaid(string raw, string appNo, DateTime observed, out FeeRecord fee)
            {
                fee = null;
                CnipaClient.JsonScanner scanner; CnipaClient.JsonSpan item; string name, amountText, dateText, receipt;
                if (!TryObject(raw, out scanner, out item) || !GetText(scanner, item, "yijiaofjfzlmc", false, out name) ||
                    !GetText(scanner, item, "yijiaofjfje", true, out amountText) || !GetText(scanner, item, "yijiaofjfrq", false, out dateText) ||
                    !GetOptionalText(scanner, item, "yijiaofpjhm", out receipt)) return false;
                decimal amount; DateTime paid;
                if (!TryAmount(amountText, out amount) || !TryDate(dateText, out paid)) return false;
                // A name containing 滞纳金 makes a penalty_paid record with year 0; any other name
                // must yield a year or count as an unnumbered annual fee, or the row is rejected.
                bool penalty = name.IndexOf("滞纳金", StringComparison.Ordinal) >= 0;
                int year = 0;
                if (!penalty && !TryFeeYear(name, out year) && !IsUnnumberedAnnual(name)) return false;
                string id = StableKey("paid", appNo, receipt, name, dateText, amount.ToString(CultureInfo.InvariantCulture));
                fee = new FeeRecord
                {
                    Id = id, OfficialRecordId = id, Kind = penalty ? "penalty_paid" : "paid", Source = "cnipa",
                    FeeType = name, YearNo = year, Amount = amount, AmountKnown = true, PaymentDate = paid, ObservedAtUtc = observed
                };
                return true;
            }

            /// <summary>
            /// Builds a payable FeeRecord from one yingjiaofei row. The name (yingjiaofjfzlmc) and
            /// the amount (yingjiaofjfje) are required; the due date (yingjiaofjfjzr) and the status
            /// (yingjiaofjfzt) may be absent or null, and a payable without a due date keeps a null
            /// DueDate. A status containing 不足 sets OfficialInsufficient, and one containing 费足
            /// gives the kind payable_settled, a payable the office reports as met. Year and penalty
            /// rules are those of TryPaid, a penalty payable taking the kind penalty. The status is
            /// left out of the key, so a payable whose status changes stays the same record.
            /// </summary>
            private static bool TryPayable(string raw, string appNo, DateTime observed, out FeeRecord fee)
            {
                fee = null;
                CnipaClient.JsonScanner scanner; CnipaClient.JsonSpan item; string name, amountText, dueText, status;
                if (!TryObject(raw, out scanner, out item) || !GetText(scanner, item, "yingjiaofjfzlmc", false, out name) ||
                    !GetText(scanner, item, "yingjiaofjfje", true, out amountText) || !GetOptionalText(scanner, item, "yingjiaofjfjzr", out dueText) ||
                    !GetOptionalText(scanner, item, "yingjiaofjfzt", out status)) return false;
                decimal amount; DateTime due = default(DateTime);
                if (!TryAmount(amountText, out amount) || (dueText.Length > 0 && !TryDate(dueText, out due))) return false;
                bool penalty = name.IndexOf("滞纳金", StringComparison.Ordinal) >= 0;
                int year = 0;
                if (!penalty && !TryFeeYear(name, out year) && !IsUnnumberedAnnual(name)) return false;
                string id = StableKey("payable", appNo, name, dueText, amount.ToString(CultureInfo.InvariantCulture));
                fee = new FeeRecord
                {
                    Id = id, OfficialRecordId = id, Source = "cnipa",
                    Kind = penalty ? "penalty" : status.IndexOf("费足", StringComparison.Ordinal) >= 0 ? "payable_settled" : "payable",
                    FeeType = name, YearNo = year, Amount = amount, AmountKnown = true, DueDate = dueText.Length > 0 ? due : (DateTime?)null,
                    OfficialInsufficient = status.IndexOf("不足", StringComparison.Ordinal) >= 0, ObservedAtUtc = observed
                };
                return true;
            }

            /// <summary>
            /// Builds a receipt notice from one shoujufawen row. Receipt number (shoujufwpjhm), fee
            /// name (shoujufwjfzlmc), amount (shoujufwjfje) and payment date (shoujufwjfrq) are
            /// required; the issue date (shoujufwfwrq) may be absent or null. The year comes from
            /// the fee name and is 0 when the name holds none.
            /// </summary>
            private static bool TryNotice(string raw, out CnipaReceiptNotice notice)
            {
                notice = null;
                CnipaClient.JsonScanner scanner; CnipaClient.JsonSpan item; string receipt, name, amountText, paidText, issuedText;
                if (!TryObject(raw, out scanner, out item) || !GetText(scanner, item, "shoujufwpjhm", false, out receipt) ||
                    !GetText(scanner, item, "shoujufwjfzlmc", false, out name) || !GetText(scanner, item, "shoujufwjfje", true, out amountText) ||
                    !GetText(scanner, item, "shoujufwjfrq", false, out paidText) || !GetOptionalText(scanner, item, "shoujufwfwrq", out issuedText)) return false;
                decimal amount; DateTime paid, issued = default(DateTime);
                if (!TryAmount(amountText, out amount) || !TryDate(paidText, out paid) ||
                    (issuedText.Length > 0 && !TryDate(issuedText, out issued))) return false;
                int year;
                TryFeeYear(name, out year);
                notice = new CnipaReceiptNotice
                {
                    ReceiptNumber = receipt, FeeType = name, YearNo = year, Amount = amount, PaymentDate = paid,
                    IssuedAt = issuedText.Length > 0 ? issued : (DateTime?)null
                };
                return true;
            }

            /// <summary>
            /// Builds a penalty tier from one zhinajin row. Period start (zhinajqsrq) and end
            /// (zhinajjzrq), annual base (zhinajnfje), penalty (zhinajznjje) and total (zhinajhjje)
            /// are required. The fee name (zhinajjfzlmc) may be absent or null; a year read from it
            /// is only a hint that MatchPenaltyYear checks against the payables.
            /// </summary>
            private static bool TryPenaltyTier(string raw, out CnipaPenaltyTier tier)
            {
                tier = null;
                CnipaClient.JsonScanner scanner; CnipaClient.JsonSpan item; string startText, endText, baseText, penaltyText, totalText, name;
                if (!TryObject(raw, out scanner, out item) || !GetText(scanner, item, "zhinajqsrq", false, out startText) ||
                    !GetText(scanner, item, "zhinajjzrq", false, out endText) || !GetText(scanner, item, "zhinajnfje", true, out baseText) ||
                    !GetText(scanner, item, "zhinajznjje", true, out penaltyText) || !GetText(scanner, item, "zhinajhjje", true, out totalText) ||
                    !GetOptionalText(scanner, item, "zhinajjfzlmc", out name)) return false;
                DateTime start, end; decimal annual, penalty, total;
                if (!TryDate(startText, out start) || !TryDate(endText, out end) || !TryAmount(baseText, out annual) ||
                    !TryAmount(penaltyText, out penalty) || !TryAmount(totalText, out total)) return false;
                int year;
                TryFeeYear(name, out year);
                tier = new CnipaPenaltyTier { PeriodStart = start, PeriodEnd = end, AnnualBaseAmount = annual, PenaltyAmount = penalty, TotalAmount = total, YearNo = year };
                return true;
            }

            /// <summary>
            /// Gives each tier the year of the one annual payable, open or settled, whose six-month
            /// late-payment window after its due date the tier's period overlaps; a year hinted by
            /// the tier's own row must also agree. No candidate, or several years, leave YearNo 0,
            /// which the readers take as a tier applying to every year.
            /// </summary>
            private static void MatchPenaltyYear(List<CnipaPenaltyTier> tiers, List<FeeRecord> fees)
            {
                foreach (var tier in tiers)
                {
                    var years = fees.Where(f => (f.Kind == "payable" || f.Kind == "payable_settled") && f.YearNo > 0 && f.DueDate.HasValue &&
                            (tier.YearNo == 0 || f.YearNo == tier.YearNo) &&
                            tier.PeriodEnd.Date >= f.DueDate.Value.Date && tier.PeriodStart.Date <= f.DueDate.Value.Date.AddMonths(6))
                        .Select(f => f.YearNo).Distinct().ToList();
                    tier.YearNo = years.Count == 1 ? years[0] : 0;
                }
            }

            /// <summary>
            /// One assessment per year that a paid or payable annual fee names, in year order.
            /// PaidAmount sums the year's paid fees; PayableAmount sums its open payables and is
            /// null when none is open. With nothing open and no fee flagged insufficient, a year
            /// the office reports settled (payable_settled) is official_paid, and a year with a
            /// positive paid amount is payment_observed, which readers confirm only after a clean
            /// verification. Every other year, part paid or still payable, is partial_or_adjusted.
            /// </summary>
            private static List<CnipaYearAssessment> AssessAnnualYears(List<FeeRecord> fees)
            {
                var years = new List<CnipaYearAssessment>();
                foreach (var group in fees.Where(f => f.YearNo > 0 && (f.Kind == "paid" || f.Kind == "payable" || f.Kind == "payable_settled"))
                    .GroupBy(f => f.YearNo).OrderBy(g => g.Key))
                {
                    var open = group.Where(f => f.Kind == "payable").ToList();
                    var year = new CnipaYearAssessment
                    {
                        YearNo = group.Key,
                        PaidAmount = group.Where(f => f.Kind == "paid").Sum(f => f.Amount),
                        PayableAmount = open.Count > 0 ? open.Sum(f => f.Amount) : (decimal?)null
                    };
                    bool clear = open.Count == 0 && !group.Any(f => f.OfficialInsufficient);
                    year.Status = clear && group.Any(f => f.Kind == "payable_settled") ? "official_paid"
                        : clear && year.PaidAmount > decimal.Zero ? "payment_observed" : "partial_or_adjusted";
                    years.Add(year);
                }
                return years;
            }

            /// <summary>
            /// Decodes one quoted JSON string token, quotes included, with the scanner's own string
            /// reader, so both share one decoder. A malformed token, text after it or a token of
            /// another kind throws FormatException.
            /// </summary>
            public static string DecodeString(string token)
            {
                var scanner = new CnipaClient.JsonScanner(token);
                return scanner.Decode(scanner.ParseDocument());
            }

            /// <summary>
            /// Malformed JSON throws FormatException, which ParseRows reports; a row that is not an
            /// object gives false.
            /// </summary>
            private static bool TryObject(string raw, out CnipaClient.JsonScanner scanner, out CnipaClient.JsonSpan item)
            {
                scanner = new CnipaClient.JsonScanner(raw);
                item = scanner.ParseDocument();
                return item.Kind == '{';
            }

            /// <summary>
            /// Reads a required field as trimmed text: a string that is not blank, or, when number
            /// is set (amount fields only), also a JSON number as written. Absent, null or any
            /// other kind gives false.
            /// </summary>
            private static bool GetText(CnipaClient.JsonScanner scanner, CnipaClient.JsonSpan item, string name, bool number, out string text)
            {
                text = null;
                CnipaClient.JsonSpan value;
                if (!scanner.TryGetMember(item, name, out value)) return false;
                if (value.Kind == '"') text = scanner.Decode(value).Trim();
                else if (number && value.Kind == 'n' && scanner.Slice(value) != "null") text = scanner.Slice(value);
                return !string.IsNullOrEmpty(text);
            }

            /// <summary>
            /// Reads an optional string field as trimmed text; absent or null gives "", and any
            /// other kind gives false.
            /// </summary>
            private static bool GetOptionalText(CnipaClient.JsonScanner scanner, CnipaClient.JsonSpan item, string name, out string text)
            {
                text = "";
                CnipaClient.JsonSpan value;
                if (!scanner.TryGetMember(item, name, out value) || scanner.Slice(value) == "null") return true;
                if (value.Kind != '"') return false;
                text = scanner.Decode(value).Trim();
                return true;
            }

            /// <summary>
            /// Invariant culture, no sign, so a negative amount is refused; thousands separators
            /// and an exponent are accepted: "1,200.00" and 1.2e3 both give 1200.
            /// </summary>
            private static bool TryAmount(string text, out decimal amount)
            {
                return decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowThousands |
                    NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out amount);
            }

            /// <summary>
            /// The office's dates, read in the invariant culture as yyyy-MM-dd or yyyyMMdd, the two
            /// forms its replies carry elsewhere too.
            /// </summary>
            private static bool TryDate(string text, out DateTime date)
            {
                return DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
            }

            /// <summary>
            /// The year ordinal of a fee name, read with the pattern the window uses for receipt
            /// files: 第5年年费 and 第 12 年年费 give 5 and 12.
            /// </summary>
            private static bool TryFeeYear(string name, out int year)
            {
                year = 0;
                Match m = Regex.Match(name ?? "", "第\\s*([1-9][0-9]?)\\s*年");
                if (!m.Success) return false;
                year = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                return true;
            }

            /// <summary>
            /// True for a name with no year ordinal at all, such as 年费 or 申请费, which is kept
            /// with year 0 (the pre-grant test in Map then tells annual from other fees by 年费).
            /// A name with an ordinal TryFeeYear cannot read, such as 第三年年费 or 第0年年费, gives
            /// false, so its row is rejected.
            /// </summary>
            private static bool IsUnnumberedAnnual(string name)
            {
                return !Regex.IsMatch(name ?? "", "第[^年]{0,6}年");
            }

            /// <summary>
            /// The key OfficialFeeSync.StableKey builds, over a fee's fields.
            /// </summary>
            private static string StableKey(params string[] parts) { return OfficialFeeSync.StableKey(parts); }
        }
    }
}
