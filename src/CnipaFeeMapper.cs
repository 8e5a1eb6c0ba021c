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
            /// A null list adds one missing-list issue. Each row that the callback rejects, or that
            /// throws FormatException, adds an issue naming its 1-based position, and the remaining
            /// rows are still processed. Other exception types propagate.
            /// </summary>
            private delegate bool ParseRow(string row, int index);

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
        }
    }
}
