/*
 * Holds the serializable patent ledger model and the pure functions that rate each patent's
 * annual-fee risk. Evaluate works in a fixed order. Termination and pre-grant status return at
 * once. Otherwise it takes the earliest usable "payable" annual fee, or predicts one from the
 * application and grant dates, then grades the days remaining against the RiskSettings thresholds.
 * A stop decision and then archiving override that grade. IsOfficiallyConfirmedYear is the shared
 * test for whether a fee year counts as officially settled. Summarize runs Evaluate over every
 * patent to fill PatentStats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        /// <summary>程序：专利统管（由宿主 Runner 调用的唯一入口）。</summary>
        public static System.Threading.Tasks.Task<string> Exec(IStepContext context)
        {
            // Hands the context straight to ActionEntry.Exec and returns its task unchanged;
            // nothing else happens here.
            return ActionEntry.Exec(context);
        }

        // ══════════════════════════════════════════════════════════════════════
        //  根账本
        // ══════════════════════════════════════════════════════════════════════

        [Serializable]
        public sealed class PatentLedger
        {
            /// <summary>
            /// The constructor sets this to 1, so a newly created ledger always starts at version
            /// 1.
            /// </summary>
            public int SchemaVersion { get; set; }
            public List<PatentRecord> Patents { get; set; }
            public RiskSettings Settings { get; set; }
            public string ReceiptArchiveDirectory { get; set; }
            public DateTime LastUpdatedAtUtc { get; set; }
            public DateTime? LastAutoCheckAtUtc { get; set; }

            /// <summary>
            /// Every list and Settings is filled here. Summarize still guards against a null
            /// Patents list, because the public setters can replace these values.
            /// </summary>
            public PatentLedger()
            {
                SchemaVersion = 1;
                Patents = new List<PatentRecord>();
                Settings = new RiskSettings();
                ReceiptArchiveDirectory = string.Empty;
            }
        }

        // ══════════════════════════════════════════════════════════════════
        //  专利记录
        // ══════════════════════════════════════════════════════════════════

        [Serializable]
        public sealed class PatentRecord
        {
            public string ApplicationNumber { get; set; }
            public string Title { get; set; }
            public string PatentType { get; set; }
            public string Applicant { get; set; }
            public string Inventors { get; set; }
            public DateTime? InventorsCheckedAtUtc { get; set; }
            public string Owner { get; set; }
            public DateTime? ApplicationDate { get; set; }
            public DateTime? GrantDate { get; set; }
            public DateTime? GrantDateCheckedAtUtc { get; set; }
            public string LegalStatus { get; set; }
            public string Notes { get; set; }

            public string PublicationNumber { get; set; }
            public string GrantPublicationNumber { get; set; }
            public string Agency { get; set; }
            public string Agent { get; set; }
            public string CaseStatus { get; set; }
            public string BasicInfoStatus { get; set; }
            public string BasicInfoError { get; set; }
            public DateTime? BasicInfoVerifiedAtUtc { get; set; }
            public List<PatentFieldSource> FieldSources { get; set; }
            public List<PatentChange> Changes { get; set; }

            public int PartyInfoVersion { get; set; }
            /// <summary>
            /// IsOfficiallyConfirmedYear compares fee ObservedAtUtc with this value. When it is
            /// null, a year can only be confirmed by an explicit "official_paid" status.
            /// </summary>
            public DateTime? LastVerifiedAtUtc { get; set; }
            /// <summary>
            /// Any non-blank value stops a year from being confirmed through observed payments, and
            /// Summarize counts the patent as Unknown. The exact value "partial_response" also
            /// makes every open official annual payable block confirmation of its year.
            /// </summary>
            public string LastQueryError { get; set; }
            public DateTime? LastQueryErrorAtUtc { get; set; }
            /// <summary>
            /// Evaluate applies this last, so an archived patent reports "archived" unless it was
            /// terminated. A pre-grant patent also reports "archived" when this is set, and
            /// "not_applicable" when it is not.
            /// </summary>
            public bool IsArchived { get; set; }
            /// <summary>
            /// Evaluate reads records of kind "payable" and "manual_paid" here. Sources "cnipa" or
            /// "official", in any case, count as official; any other source counts as manual.
            /// </summary>
            public List<FeeRecord> Fees { get; set; }
            /// <summary>
            /// IsOfficiallyConfirmedYear reads the statuses "official_paid" and "payment_observed"
            /// from these entries, matched by YearNo.
            /// </summary>
            public List<CnipaYearAssessment> OfficialAnnualYears { get; set; }
            public List<CnipaReceiptNotice> OfficialReceiptNotices { get; set; }
            /// <summary>
            /// A tier with a positive PenaltyAmount blocks confirmation of its own YearNo. A tier
            /// with YearNo 0 blocks confirmation of every year.
            /// </summary>
            public List<CnipaPenaltyTier> OfficialPenaltyTiers { get; set; }
            public List<OfficialFeeEvidenceRecord> OfficialFeeEvidence { get; set; }
            public List<ReceiptRecord> Receipts { get; set; }
            public List<DecisionRecord> Decisions { get; set; }
            public List<AlertStamp> AlertHistory { get; set; }

            public PatentRecord()
            {
                ApplicationNumber = string.Empty;
                Title = string.Empty;
                PatentType = string.Empty;
                Applicant = string.Empty;
                Inventors = string.Empty;
                Owner = string.Empty;
                LegalStatus = string.Empty;
                Notes = string.Empty;
                PublicationNumber = GrantPublicationNumber = Agency = Agent = CaseStatus = string.Empty;
                BasicInfoStatus = BasicInfoError = string.Empty;
                FieldSources = new List<PatentFieldSource>();
                Changes = new List<PatentChange>();
                LastQueryError = string.Empty;
                Fees = new List<FeeRecord>();
                OfficialAnnualYears = new List<CnipaYearAssessment>();
                OfficialReceiptNotices = new List<CnipaReceiptNotice>();
                OfficialPenaltyTiers = new List<CnipaPenaltyTier>();
                OfficialFeeEvidence = new List<OfficialFeeEvidenceRecord>();
                Receipts = new List<ReceiptRecord>();
                Decisions = new List<DecisionRecord>();
                AlertHistory = new List<AlertStamp>();
            }
        }

        [Serializable]
        public sealed class AlertStamp
        {
            public string Key { get; set; }
            public DateTime LocalDate { get; set; }
            public DateTime ClaimedAtUtc { get; set; }
            public bool DeliveryTracked { get; set; }
            public DateTime? DeliveredAtUtc { get; set; }
            public AlertStamp() { Key = string.Empty; }
        }

        [Serializable]
        public sealed class FeeRecord
        {
            /// <summary>
            /// The GUID "N" format gives 32 hex digits with no hyphens. AnnualPayable uses this Id
            /// as the merge key when OfficialRecordId is blank.
            /// </summary>
            public string Id { get; set; }
            public string Kind { get; set; }
            public string FeeType { get; set; }
            public DateTime? DueDate { get; set; }
            public DateTime? PaymentDate { get; set; }
            public decimal Amount { get; set; }
            /// <summary>
            /// This stays null unless something sets it. The code reads amount knowledge only
            /// through PatentBilling.Known.
            /// </summary>
            public bool? AmountKnown { get; set; }
            public string Source { get; set; }
            public string OfficialRecordId { get; set; }
            /// <summary>
            /// IsAnnual rejects any fee whose YearNo is zero or negative, so such fees never take
            /// part in the risk calculation.
            /// </summary>
            public int YearNo { get; set; }
            /// <summary>
            /// Only IsOfficiallyConfirmedYear skips historical records. Evaluate's payable
            /// selection ignores this flag.
            /// </summary>
            public bool IsHistorical { get; set; }
            /// <summary>
            /// On an official record this blocks confirmation of its year. On the chosen payable it
            /// also hides the Amount and sets HasUnverifiedHistory.
            /// </summary>
            public bool OfficialInsufficient { get; set; }
            /// <summary>
            /// An official annual payable observed after the patent's LastVerifiedAtUtc keeps its
            /// year unconfirmed.
            /// </summary>
            public DateTime? ObservedAtUtc { get; set; }

            public FeeRecord()
            {
                Id = Guid.NewGuid().ToString("N");
                Kind = string.Empty;
                FeeType = string.Empty;
                Source = string.Empty;
                OfficialRecordId = string.Empty;
            }
        }

        [Serializable]
        public sealed class ReceiptRecord
        {
            public string Id { get; set; }
            public int YearNo { get; set; }
            public string ReceiptNumber { get; set; }
            public DateTime? IssuedAt { get; set; }
            public string LocalPath { get; set; }
            public string Notes { get; set; }
            public string ContentHash { get; set; }

            public ReceiptRecord()
            {
                Id = Guid.NewGuid().ToString("N");
                ReceiptNumber = string.Empty;
                LocalPath = string.Empty;
                Notes = string.Empty;
            }
        }

        [Serializable]
        public sealed class DecisionRecord
        {
            public string Id { get; set; }
            public string Decision { get; set; }       // pay | stop | undecided
            public DateTime DecidedAtUtc { get; set; }
            public string DecidedBy { get; set; }
            public string Reason { get; set; }
            public string ApprovalFilePath { get; set; }

            public DecisionRecord()
            {
                Id = Guid.NewGuid().ToString("N");
                // A new decision starts as "undecided" and DecidedAtUtc is taken from the clock at
                // construction, so the caller must overwrite these to record a real choice.
                Decision = "undecided";
                DecidedAtUtc = DateTime.UtcNow;
                DecidedBy = string.Empty;
                Reason = string.Empty;
                ApprovalFilePath = string.Empty;
            }
        }

        // ══════════════════════════════════════════════════════════════════
        //  设置 + 纯函数风险计算
        // ══════════════════════════════════════════════════════════════════

        [Serializable]
        public sealed class RiskSettings
        {
            /// <summary>
            /// Evaluate requires 0 ≤ CriticalDays ≤ UrgentDays ≤ WatchDays and throws
            /// ArgumentException otherwise. The defaults 7 ≤ 30 ≤ 90 meet this rule.
            /// </summary>
            public int WatchDays { get; set; }
            public int UrgentDays { get; set; }
            public int CriticalDays { get; set; }
            public string ThemeMode { get; set; }
            public LedgerViewSettings View { get; set; }
            public List<LedgerSavedView> SavedViews { get; set; }
            public PatentAutomaticSettings Automatic { get; set; }

            public RiskSettings()
            {
                WatchDays = 90; UrgentDays = 30; CriticalDays = 7;
                ThemeMode = "system";
                View = new LedgerViewSettings();
                SavedViews = new List<LedgerSavedView>();
                Automatic = new PatentAutomaticSettings();
            }
        }

        [Serializable]
        public sealed class PatentAutomaticSettings
        {
            public bool Enabled { get; set; }
            public string Mode { get; set; }
            public int Hours { get; set; }
            public bool Notify { get; set; }
            public bool Sound { get; set; }
            public bool NightMute { get; set; }
            public string SoundPath { get; set; }

            public PatentAutomaticSettings()
            {
                Enabled = true;
                Mode = "startup";
                Hours = 6;
                Notify = true;
                NightMute = true;
                SoundPath = string.Empty;
            }

            /// <summary>
            /// MemberwiseClone makes a shallow copy, but every field is a bool, an int or an
            /// immutable string, so the copy can be changed without touching the original.
            /// </summary>
            public PatentAutomaticSettings Copy()
            {
                return (PatentAutomaticSettings)MemberwiseClone();
            }
        }

        /// <summary>风险计算结果。DueDate/YearNo 仅表示最近的应缴年费（已排除完成流程的专利）。</summary>
        public sealed class RiskResult
        {
            /// <summary>
            /// Evaluate sets one of these values: unknown, none, watch, urgent, critical, overdue,
            /// terminated, not_applicable, stopped or archived.
            /// </summary>
            public string Level { get; set; }
            /// <summary>
            /// Evaluate sets one of these values: unverified, manual_paid, official_paid,
            /// terminated or not_applicable.
            /// </summary>
            public string PaymentStatus { get; set; }
            /// <summary>
            /// Evaluate sets one of these values: no_due_date, no_next_due, predicted,
            /// official_payable, manual_payable, official_terminated or official_pregrant.
            /// </summary>
            public string Basis { get; set; }
            public DateTime? DueDate { get; set; }
            public int YearNo { get; set; }
            /// <summary>
            /// The count is in whole days from today to DueDate. It is negative once the due date
            /// has passed, and null when no due date was chosen.
            /// </summary>
            public int? DaysRemaining { get; set; }
            /// <summary>
            /// The amount is null for predicted fees, for fees flagged OfficialInsufficient, and
            /// for fees whose amount PatentBilling.Known does not report as known.
            /// </summary>
            public decimal? Amount { get; set; }
            public bool HasUnverifiedHistory { get; set; }

            public RiskResult()
            {
                Level = "unknown";
                PaymentStatus = "unverified";
                Basis = "no_due_date";
            }
        }

        public sealed class PatentStats
        {
            public int Total { get; set; }
            /// <summary>
            /// Summarize fills this with a fixed window of 0 to 30 days, whatever UrgentDays is set
            /// to.
            /// </summary>
            public int DueWithin30Days { get; set; }
            public int Overdue { get; set; }
            public int Unknown { get; set; }
            public int OfficialPaid { get; set; }
            public int StopRenewal { get; set; }
        }

        // ══════════════════════════════════════════════════════════════════
        //  提醒
        // ══════════════════════════════════════════════════════════════════

        public sealed class PatentAlert
        {
            public string Key { get; set; }
            public string ApplicationNumber { get; set; }
            public string Title { get; set; }
            public string Level { get; set; }
            public string Basis { get; set; }
            public DateTime DueDate { get; set; }
            public int YearNo { get; set; }
            public int DaysRemaining { get; set; }
            public string ReminderKind { get; set; }
            public int ThresholdDays { get; set; }
            public bool ManualPaymentPending { get; set; }
            public int? PenaltyDaysRemaining { get; set; }
            public bool NeedsVerification { get; set; }
            public PatentAlert() { }
        }

        public static partial class PatentRiskCalculator
        {
            /// <summary>纯函数风险计算。状态信息不足如实返回 unknown/unverified。</summary>
            public static RiskResult Evaluate(
                PatentRecord patent,
                DateTime today,
                RiskSettings settings)
            {
                if (patent == null) throw new ArgumentNullException("patent");
                // A null settings object falls back to the defaults. Any other settings must pass
                // the threshold order check below.
                if (settings == null) settings = new RiskSettings();
                if (settings.CriticalDays < 0 ||
                    settings.UrgentDays < settings.CriticalDays ||
                    settings.WatchDays < settings.UrgentDays)
                    throw new ArgumentException("风险阈值须满足 0 ≤ 紧急 ≤ 催办 ≤ 关注。", "settings");
                var r = new RiskResult();
                // Termination is checked first and returns early, so it outranks pre-grant status,
                // a stop decision and archiving.
                if (PatentBilling.IsTerminated(patent))
                { r.Level = "terminated"; r.PaymentStatus = "terminated"; r.Basis = "official_terminated"; return r; }
                // A non-empty pre-grant status means no annual fee applies yet. Only the archive
                // flag changes the Level in this case.
                if (PatentBilling.PreGrantStatus(patent).Length > 0)
                { r.Level = patent.IsArchived ? "archived" : "not_applicable"; r.PaymentStatus = "not_applicable"; r.Basis = "official_pregrant"; return r; }
                List<FeeRecord> fees = patent.Fees ?? new List<FeeRecord>();

                // 层 1：缴费通知中的最近应缴年费（最早 DueDate）。
                var payables = fees.Where(f => f != null && IsKind(f, "payable")
                                               && IsAnnual(f) && f.DueDate.HasValue)
                                   .GroupBy(f => f.YearNo)
                                   .Select(group => AnnualPayable(group))
                                   .OrderBy(f => IsOfficialSource(f.Source) ? 0 : 1)
                                   .ThenBy(f => f.DueDate.Value)
                                   .ThenBy(f => f.YearNo)
                                   .ToList();
                // At this point payables holds one merged record per year. Official records come
                // first, then earlier due dates, then lower years.
                FeeRecord nextPayable = null;
                foreach (FeeRecord candidate in payables)
                {
                    // A manual payable is always accepted. An official payable is skipped when its
                    // year is already confirmed. For example, with official years 3 and 4 where
                    // year 3 is confirmed, the loop picks year 4.
                    if (!IsOfficialSource(candidate.Source) ||
                        !IsOfficiallyConfirmedYear(patent, candidate.YearNo))
                    { nextPayable = candidate; break; }
                }
                bool predicted = false;
                if (nextPayable == null)
                {
                    // Prediction runs only when no notice qualifies, so HasUnverifiedHistory comes
                    // from PredictDue only on this path.
                    bool older; nextPayable = PredictDue(patent, today, out older); predicted = nextPayable != null; r.HasUnverifiedHistory = older;
                }

                if (nextPayable == null)
                {
                    // "no_due_date" means there were no annual payable notices at all.
                    // "no_next_due" means notices existed but none qualified and prediction also
                    // gave nothing.
                    r.Basis = payables.Count == 0 ? "no_due_date" : "no_next_due";
                    r.Level = payables.Count == 0 ? "unknown" : "none";
                    r.PaymentStatus = "unverified";
                    if (patent.ApplicationDate.HasValue &&
                        patent.ApplicationDate.Value.Date <= today.Date)
                    {
                        // This is the same year count as CurrentAnnualYear. For example, filed in
                        // month 9 of year Y, with today in month 3 of Y+4: 4 + 1 = 5, but the Y+4
                        // anniversary is still ahead, so the year is 4.
                        int officialYear = today.Year - patent.ApplicationDate.Value.Year + 1;
                        if (patent.ApplicationDate.Value.AddYears(officialYear - 1) > today.Date)
                            officialYear--;
                        // Only the current year is checked. If it is confirmed, the patent reports
                        // official_paid with a YearNo but still no DueDate.
                        if (officialYear > 0 && IsOfficiallyConfirmedYear(patent, officialYear))
                        { r.YearNo = officialYear; r.PaymentStatus = "official_paid"; }
                    }
                }
                else
                {
                    r.Basis = predicted ? "predicted" : IsOfficialSource(nextPayable.Source) ? "official_payable" : "manual_payable";
                    r.DueDate = nextPayable.DueDate.Value.Date;
                    r.YearNo = nextPayable.YearNo;
                    r.DaysRemaining = (nextPayable.DueDate.Value.Date - today.Date).Days;
                    // A predicted fee always has Amount 0, so its amount is withheld rather than
                    // shown as zero.
                    r.Amount = predicted || nextPayable.OfficialInsufficient
                        || !PatentBilling.Known(nextPayable) ? (decimal?)null : nextPayable.Amount;
                    r.HasUnverifiedHistory |= nextPayable.OfficialInsufficient;
                    // A "manual_paid" record for the same fee year marks the payment as
                    // manual_paid, but the Level below still grades the due date.
                    r.PaymentStatus = HasManualPayment(fees, nextPayable) ? "manual_paid" : "unverified";
                    int days = r.DaysRemaining.Value;
                    // With the defaults, -1 day gives overdue, 5 gives critical, 30 gives urgent,
                    // 31 gives watch and 91 gives none.
                    r.Level = days < 0 ? "overdue"
                           : days <= settings.CriticalDays ? "critical"
                           : days <= settings.UrgentDays ? "urgent"
                           : days <= settings.WatchDays ? "watch" : "none";
                }

                // A stop decision overrides the urgency grade, and archiving, applied after it,
                // overrides the stop decision.
                if (LatestDecision(patent) == "stop")
                    r.Level = "stopped";
                if (patent.IsArchived)
                    r.Level = "archived";
                return r;
            }

            public static PatentStats Summarize(PatentLedger ledger, DateTime today)
            {
                if (ledger == null) throw new ArgumentNullException("ledger");
                var s = new PatentStats();
                foreach (PatentRecord p in ledger.Patents ?? new List<PatentRecord>())
                {
                    if (p == null) continue;
                    s.Total += 1;
                    // Each patent uses the ledger's settings. Invalid thresholds throw here and
                    // abort the whole summary.
                    var result = Evaluate(p, today, ledger.Settings);
                    if (result.Level == "stopped") s.StopRenewal += 1;
                    if (result.PaymentStatus == "official_paid") s.OfficialPaid += 1;
                    // This counts active, fee-bearing patents whose state cannot be trusted: an
                    // unknown level, unverified older years, or a failed last query.
                    if (!p.IsArchived && result.PaymentStatus != "not_applicable" &&
                        (result.Level == "unknown" || result.HasUnverifiedHistory ||
                         !string.IsNullOrWhiteSpace(p.LastQueryError)))
                    {
                        s.Unknown += 1;
                    }
                    if (result.Level == "overdue") s.Overdue += 1;
                    // Days 0 to 30 inclusive are counted even when the fee was paid manually.
                    // Stopped and archived patents are left out.
                    if (result.DaysRemaining.HasValue &&
                        result.DaysRemaining.Value >= 0 &&
                        result.DaysRemaining.Value <= 30 &&
                        result.Level != "stopped" && result.Level != "archived")
                    { s.DueWithin30Days += 1; }
                }
                return s;
            }

            /// <summary>
            /// The match is ordinal and ignores case. A null Kind never matches.
            /// </summary>
            private static bool IsKind(FeeRecord fee, string kind)
            {
                return string.Equals(fee.Kind, kind, StringComparison.OrdinalIgnoreCase);
            }

            private static bool IsOfficialSource(string source)
            {
                return string.Equals(source, "cnipa", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(source, "official", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Official records for one year are first reduced to one per OfficialRecordId, or per
            /// Id when that is blank, so the same notice stored twice is counted once. For example,
            /// two copies of a 900 notice give 900, while notices of 900 and 300 with different ids
            /// give 1200 due at the earlier date.
            /// </summary>
            private static FeeRecord AnnualPayable(IGrouping<int, FeeRecord> group)
            {
                var official = group.Where(f => IsOfficialSource(f.Source))
                    .GroupBy(f => string.IsNullOrWhiteSpace(f.OfficialRecordId) ? f.Id : f.OfficialRecordId,
                             StringComparer.Ordinal)
                    .Select(g => g.First()).ToList();
                // Without official records, the earliest-due record of the group is returned as is
                // rather than merged.
                if (official.Count == 0)
                    return group.OrderBy(f => f.DueDate.Value).First();
                return new FeeRecord
                {
                    Kind = "payable", Source = "cnipa", FeeType = "年费", YearNo = group.Key,
                    DueDate = official.Min(f => f.DueDate.Value),
                    Amount = official.Sum(f => f.Amount),
                    OfficialInsufficient = official.Any(f => f.OfficialInsufficient),
                    AmountKnown = official.All(PatentBilling.Known)
                };
            }

            /// <summary>
            /// Returns null when either date is missing, when the grant falls before filing or
            /// after today, or when the patent type has no known term.
            /// </summary>
            private static FeeRecord PredictDue(
                PatentRecord patent, DateTime today, out bool olderUnverified)
            {
                olderUnverified = false;
                if (!patent.ApplicationDate.HasValue || !patent.GrantDate.HasValue) return null;
                DateTime appDate = patent.ApplicationDate.Value.Date;
                DateTime grantDate = patent.GrantDate.Value.Date;
                if (grantDate < appDate || grantDate > today.Date) return null;
                int max = MaxOrdinaryYear(patent);
                if (max == 0) return null;
                int firstPaid = 2;
                // This finds the first fee year whose start, at filing plus year−1 years, falls
                // after the grant. For example, with a grant 3.5 years after filing, years 2 to 4
                // start on or before the grant, so firstPaid is 5.
                for (; firstPaid <= max && appDate.AddYears(firstPaid - 1) <= grantDate; firstPaid++) { }
                if (firstPaid > max) return null;
                int current = firstPaid;
                // This finds the first year whose start is still after today, which is the next
                // anniversary to pay for.
                for (; current <= max && appDate.AddYears(current - 1) <= today.Date; current++) { }
                int graceYear = current - 1;
                // While today is within six months after the start of the year in progress, and
                // that year is unconfirmed, the prediction stays on that year. Its DueDate is then
                // in the past, so it is graded as overdue.
                int dueYear = graceYear >= firstPaid &&
                              today.Date <= appDate.AddYears(graceYear - 1).AddMonths(6) &&
                              !IsOfficiallyConfirmedYear(patent, graceYear) ? graceYear : current;
                // Any unconfirmed year from firstPaid up to the due year marks older history as
                // unverified.
                for (int y = firstPaid; y < dueYear; y++)
                {
                    if (!IsOfficiallyConfirmedYear(patent, y)) { olderUnverified = true; break; }
                }
                if (dueYear > max) return null;
                return new FeeRecord
                {
                    Kind = "payable", Source = "predicted", FeeType = "年费",
                    YearNo = dueYear, Amount = 0m,
                    DueDate = appDate.AddYears(dueYear - 1)
                };
            }

            /// <summary>
            /// The term comes from matching Chinese or English type text: utility model gives 10,
            /// design gives 15 or 10 depending on the filing-date cutoff below, invention gives 20,
            /// and anything else gives 0. Utility model is tested before design.
            /// </summary>
            private static int MaxOrdinaryYear(PatentRecord patent)
            {
                string type = (patent.PatentType ?? "").Trim();
                if (type.IndexOf("实用新型", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("utility model", StringComparison.OrdinalIgnoreCase) >= 0)
                    return 10;
                if (type.IndexOf("外观设计", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    type.IndexOf("design", StringComparison.OrdinalIgnoreCase) >= 0)
                    return patent.ApplicationDate.Value.Date >= new DateTime(2021, 6, 1) ? 15 : 10;
                return (type.IndexOf("发明", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        type.IndexOf("invention", StringComparison.OrdinalIgnoreCase) >= 0) ? 20 : 0;
            }

            /// <summary>
            /// The rules apply in order. An insufficient official fee, or a still-open official
            /// annual payable that is newer than the last check or seen during a partial response,
            /// means unconfirmed. An explicit official_paid status means confirmed. Otherwise the
            /// year needs a clean verification, an observed payment with nothing payable, no
            /// penalty tier, and no remaining payable annual fee.
            /// </summary>
            public static bool IsOfficiallyConfirmedYear(PatentRecord patent, int yearNo)
            {
                var statuses = patent.OfficialAnnualYears ?? new List<CnipaYearAssessment>();
                // 官方打印明确“不足”表示该费用项目没有被缴足；即便
                // 无截止日/无法判断其属于哪一部分应缴，也不能把整个年度
                // 标为已完成（例如仅要求补缴减缓部分）。
                if ((patent.Fees ?? new List<FeeRecord>()).Any(f =>
                        f != null && !f.IsHistorical && f.YearNo == yearNo &&
                        f.OfficialInsufficient && IsOfficialSource(f.Source)))
                    return false;
                if ((patent.Fees ?? new List<FeeRecord>()).Any(f =>
                        f != null && !f.IsHistorical && f.YearNo == yearNo &&
                        IsKind(f, "payable") && IsOfficialSource(f.Source) &&
                        IsAnnual(f) &&
                        (patent.LastQueryError == "partial_response" || (f.ObservedAtUtc.HasValue &&
                         (!patent.LastVerifiedAtUtc.HasValue ||
                          f.ObservedAtUtc.Value > patent.LastVerifiedAtUtc.Value)))))
                    return false;
                if (statuses.Any(y => y != null && y.YearNo == yearNo &&
                                      y.Status == "official_paid"))
                    return true;
                // 缺年费记录 != 已缴；需最近一次完整且无错误的官方详情。
                if (!patent.LastVerifiedAtUtc.HasValue ||
                    !string.IsNullOrWhiteSpace(patent.LastQueryError)) return false;
                if (!statuses.Any(y => y != null && y.YearNo == yearNo &&
                    y.Status == "payment_observed" && y.PaidAmount > 0m &&
                    (!y.PayableAmount.HasValue || y.PayableAmount.Value == 0m)))
                    return false;
                // A penalty tier with YearNo 0 applies to every year. The payable check here
                // matches Kind exactly and accepts any source.
                return (patent.OfficialPenaltyTiers ?? new List<CnipaPenaltyTier>())
                    .Any(t => t != null && t.PenaltyAmount > 0m &&
                              (t.YearNo == yearNo || t.YearNo == 0)) == false &&
                    !(patent.Fees ?? new List<FeeRecord>())
                        .Any(f => f != null && !f.IsHistorical && f.YearNo == yearNo && f.Kind == "payable" && IsAnnual(f));
            }

            /// <summary>
            /// Returns 0 for a missing or future filing date, and 1 from the filing day until the
            /// first anniversary. For example, on the day of the second anniversary the result is
            /// 3.
            /// </summary>
            public static int CurrentAnnualYear(PatentRecord patent, DateTime today)
            {
                if (!patent.ApplicationDate.HasValue ||
                    patent.ApplicationDate.Value.Date > today.Date) return 0;
                int year = today.Year - patent.ApplicationDate.Value.Year + 1;
                if (patent.ApplicationDate.Value.AddYears(year - 1) > today.Date) year--;
                return year;
            }

            /// <summary>
            /// A fee counts as annual when its YearNo is positive, it is not a late fee, and its
            /// type is blank or mentions annual fees in Chinese or English.
            /// </summary>
            private static bool IsAnnual(FeeRecord fee)
            {
                if (fee.YearNo <= 0 ||
                    (!string.IsNullOrWhiteSpace(fee.FeeType) &&
                     (fee.FeeType.IndexOf("滞纳", StringComparison.OrdinalIgnoreCase) >= 0 ||
                      fee.FeeType.IndexOf("late fee", StringComparison.OrdinalIgnoreCase) >= 0)))
                    return false;
                return string.IsNullOrWhiteSpace(fee.FeeType) ||
                       fee.FeeType.IndexOf("年费", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       fee.FeeType.IndexOf("annual", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Two fees match only when both have a positive year, the years are equal, and the
            /// paid record itself is an annual fee.
            /// </summary>
            private static bool SamePeriod(FeeRecord paid, FeeRecord payable)
            {
                return paid.YearNo > 0 && payable.YearNo > 0 &&
                       paid.YearNo == payable.YearNo && IsAnnual(paid);
            }

            /// <summary>
            /// This pairs a manual payment with a payable by fee year alone; the payment date and
            /// amount are not compared.
            /// </summary>
            private static bool HasManualPayment(IEnumerable<FeeRecord> fees, FeeRecord payable)
            {
                return fees.Any(f => f != null && IsKind(f, "manual_paid") && SamePeriod(f, payable));
            }
        }
    }
}
