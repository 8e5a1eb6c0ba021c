/*
 * Persists the patent ledger as one XML file and serializes every read and write through a named
 * mutex derived from the file path, so separate processes sharing a data directory take turns.
 * Load, Update and TakeDueAlerts all follow the same order: enter BackupDataGuard, acquire the
 * mutex, read and validate the file, and for writers validate again before writing. Imports pass
 * through MergeImported, which matches patents by normalized application number and fills only
 * blank fields. Reminders are claimed in TakeDueAlerts and then either confirmed as delivered or
 * released so they can be issued again, with stamps in each patent's AlertHistory deciding which
 * keys are still blocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class PatentRiskCalculator
        {
            /// <summary>
            /// Picks the decision with the latest DecidedAtUtc, skipping null entries and treating
            /// a null list as empty. It returns "undecided" when there is none or its Decision is
            /// null, otherwise the trimmed lower-case text. Ties keep list order, since
            /// OrderByDescending is stable.
            /// </summary>
            static string LatestDecision(PatentRecord patent)
            {
                var latest = (patent.Decisions ?? new List<DecisionRecord>())
                    .Where(d => d != null)
                    .OrderByDescending(d => d.DecidedAtUtc)
                    .FirstOrDefault();
                return latest == null ? "undecided" : (latest.Decision ?? "undecided").Trim().ToLowerInvariant();
            }
        }
        public sealed partial class PatentStore
        {
            private const int CurrentSchemaVersion = 1;
            private readonly string dataDirectory;
            private readonly string dataPath;
            private readonly string backupPath;
            private readonly string mutexName;

            /// <summary>
            /// Both paths are fixed from the full directory path. The mutex name hashes the
            /// upper-cased data path with SHA-256 and keeps the first 16 bytes as 32 hex digits.
            /// Stores opened on the same directory through different letter casing or relative
            /// spellings therefore share one mutex, and the Local\ prefix limits it to the current
            /// Windows session.
            /// </summary>
            public PatentStore(string dataDirectory)
            {
                if (string.IsNullOrWhiteSpace(dataDirectory))
                {
                    throw new ArgumentException("动作数据目录不能为空。", "dataDirectory");
                }

                this.dataDirectory = Path.GetFullPath(dataDirectory);
                dataPath = Path.Combine(this.dataDirectory, "patents.xml");
                // The backup path is only checked in LoadUnlocked, to refuse loading when the main
                // file is gone but a backup remains.
                backupPath = dataPath + ".bak";
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(dataPath.ToUpperInvariant()));
                    mutexName = @"Local\PatentFeeMonitor." + BitConverter.ToString(hash, 0, 16).Replace("-", "");
                }
            }

            public string DataDirectory
            {
                get { return dataDirectory; }
            }

            /// <summary>
            /// Checks any ledger file without taking the store's mutex or guard: it deserializes
            /// and runs Validate, throwing on failure, and discards the result.
            /// </summary>
            public static void ValidateLedgerFile(string path)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new ArgumentException("台账文件路径不能为空。", "path");
                }

                ReadValidatedFile(path);
            }

            /// <summary>
            /// Returns a freshly read copy; changes to it are not saved unless they go through
            /// Update.
            /// </summary>
            public PatentLedger Load()
            {
                // The guard is entered before the mutex and left after it, and ReleaseMutex runs
                // in finally so a failed read still frees the lock for other instances.
                using (BackupDataGuard.Enter(dataDirectory))
                using (var mutex = new Mutex(false, mutexName))
                {
                    // Lock runs before the try, so a timeout never calls ReleaseMutex on a mutex
                    // this thread does not hold.
                    Lock(mutex);
                    try
                    {
                        return LoadUnlocked();
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }

            /// <summary>
            /// The callback edits a freshly loaded ledger under the mutex, the timestamp is set,
            /// and Validate runs before WriteUnlocked. An exception from the callback or from
            /// validation therefore leaves the file untouched. Returns the ledger that was written.
            /// </summary>
            public PatentLedger Update(Action<PatentLedger> mutate)
            {
                if (mutate == null)
                {
                    throw new ArgumentNullException("mutate");
                }

                using (BackupDataGuard.Enter(dataDirectory))
                using (var mutex = new Mutex(false, mutexName))
                {
                    Lock(mutex);
                    try
                    {
                        var ledger = LoadUnlocked();
                        bool automatic = PatentAutomaticBackup.Enabled(dataDirectory);
                        int oldPatentCount = ledger.Patents.Count;
                        // When automatic backup is on, a fingerprint is taken before the change:
                        // the hash of the serialized Settings with the receipt archive directory
                        // appended, so a change to either alters the string.
                        string oldSettings = automatic ? (PatentBackup.Hash(PatentBackup.Serialize(ledger.Settings)) + ledger.ReceiptArchiveDirectory) : "";
                        mutate(ledger);
                        ledger.LastUpdatedAtUtc = DateTime.UtcNow;
                        Validate(ledger);
                        WriteUnlocked(ledger);
                        // Only growth in patent count or a changed fingerprint marks the backup as
                        // needed; edits to existing patents, removals and alert stamps do not.
                        if (automatic && (ledger.Patents.Count > oldPatentCount || oldSettings != PatentBackup.Hash(PatentBackup.Serialize(ledger.Settings)) + ledger.ReceiptArchiveDirectory))
                        {
                            PatentAutomaticBackup.MarkChanged(dataDirectory);
                        }
                        return ledger;
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }

            /// <summary>
            /// Imports one record under the mutex; conflicts thrown by MergeImported abort the
            /// update before anything is written.
            /// </summary>
            public void UpsertPatent(PatentRecord record)
            {
                Update(ledger => MergeImported(ledger, record));
            }

            /// <summary>
            /// The incoming record may carry at most one manual payable fee, checked against its
            /// own dates. A new application number adds the whole record. An existing patent only
            /// gets blank text fields and missing dates filled, and its archived flag can be set
            /// but never cleared. The incoming manual fee is the only fee that may be copied over.
            /// </summary>
            public static void MergeImported(PatentLedger ledger, PatentRecord record)
            {
                if (ledger == null)
                {
                    throw new ArgumentNullException("ledger");
                }
                if (record == null)
                {
                    throw new ArgumentNullException("record");
                }
                if (ledger.Patents == null)
                {
                    ledger.Patents = new List<PatentRecord>();
                }

                string key = NormalizeApplicationNumber(record.ApplicationNumber);
                if (key.Length == 0)
                {
                    throw new ArgumentException("申请号不能为空。", "record");
                }

                EnsureCollections(record);
                List<FeeRecord> incomingFees = record.Fees.Where(IsManualPayable).ToList();
                if (incomingFees.Count > 1)
                {
                    throw new InvalidDataException("同一专利只能导入一条当前人工年费期限。");
                }
                if (incomingFees.Count == 1)
                {
                    ValidateManualPayable(incomingFees[0], record);
                }

                PatentRecord existing = ledger.Patents.FirstOrDefault(p => NormalizeApplicationNumber(p.ApplicationNumber) == key);
                if (existing == null)
                {
                    ledger.Patents.Add(record);
                    return;
                }

                EnsureCollections(existing);
                // Update writes only after this method returns, so a throw further down discards
                // these field fills along with everything else.
                if (string.IsNullOrWhiteSpace(existing.Title)) { existing.Title = record.Title ?? ""; }
                if (string.IsNullOrWhiteSpace(existing.PatentType)) { existing.PatentType = record.PatentType ?? ""; }
                if (string.IsNullOrWhiteSpace(existing.Applicant)) { existing.Applicant = record.Applicant ?? ""; }
                if (string.IsNullOrWhiteSpace(existing.Inventors)) { existing.Inventors = record.Inventors ?? ""; }
                if (string.IsNullOrWhiteSpace(existing.Owner)) { existing.Owner = record.Owner ?? ""; }
                if (string.IsNullOrWhiteSpace(existing.LegalStatus)) { existing.LegalStatus = record.LegalStatus ?? ""; }
                if (!existing.ApplicationDate.HasValue) { existing.ApplicationDate = record.ApplicationDate; }
                if (!existing.GrantDate.HasValue) { existing.GrantDate = record.GrantDate; }
                if (string.IsNullOrWhiteSpace(existing.Notes)) { existing.Notes = record.Notes ?? ""; }
                if (record.IsArchived) { existing.IsArchived = true; }

                if (incomingFees.Count == 0)
                {
                    return;
                }

                FeeRecord incoming = incomingFees[0];
                // Rechecked against the existing patent, whose application and grant dates may
                // differ from the incoming record's.
                ValidateManualPayable(incoming, existing);
                // Collects payable annual fees for the same year whose source is cnipa or
                // official.
                var officialForYear = existing.Fees
                    .Where(f => f != null && string.Equals(f.Kind, "payable", StringComparison.OrdinalIgnoreCase) &&
                        IsOfficialFeeSource(f.Source) && IsAnnualFee(f) && f.YearNo == incoming.YearNo)
                    .ToList();
                // Any official entry that disagrees with the manual deadline is a conflict; an
                // agreeing official entry makes the manual one redundant, so it is dropped.
                if (officialForYear.Any(f => !SameOfficialPayable(f, incoming)))
                {
                    throw new InvalidDataException("申请号 " + record.ApplicationNumber + " 的人工期限与同年度官方应缴记录冲突，请在台账中核对。");
                }
                if (officialForYear.Count > 0)
                {
                    return;
                }
                var existingManual = existing.Fees.Where(IsManualPayable).ToList();
                // A single identical manual entry is a no-op, so re-importing the same data
                // changes nothing. Two or more existing manual entries, or one with a different
                // year, due day or amount, throw.
                if (existingManual.Count > 1 || (existingManual.Count == 1 && !SamePayable(existingManual[0], incoming)))
                {
                    throw new InvalidDataException("申请号 " + record.ApplicationNumber + " 已有不同的人工年费期限，请在台账中确认后修改。");
                }
                if (existingManual.Count == 0)
                {
                    existing.Fees.Add(incoming);
                }
            }

            /// <summary>
            /// Kind must be payable and Source manual, both compared case-insensitively.
            /// </summary>
            static bool IsManualPayable(FeeRecord fee)
            {
                return fee != null && string.Equals(fee.Kind, "payable", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(fee.Source, "manual", StringComparison.OrdinalIgnoreCase);
            }
            static bool IsOfficialFeeSource(string source)
            {
                return string.Equals(source, "cnipa", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(source, "official", StringComparison.OrdinalIgnoreCase);
            }
            /// <summary>
            /// Requires an exact match on year, calendar day of the due date and amount; a missing
            /// due date on either side never matches.
            /// </summary>
            static bool SamePayable(FeeRecord left, FeeRecord right)
            {
                return left.YearNo == right.YearNo && left.DueDate.HasValue && right.DueDate.HasValue &&
                    left.DueDate.Value.Date == right.DueDate.Value.Date && left.Amount == right.Amount;
            }
            /// <summary>
            /// Like SamePayable, but an amount of zero or less on either side counts as unknown:
            /// official 900 with manual 0 matches, while official 900 with manual 1200 does not.
            /// </summary>
            static bool SameOfficialPayable(FeeRecord official, FeeRecord manual)
            {
                return official.YearNo == manual.YearNo && official.DueDate.HasValue && manual.DueDate.HasValue &&
                    official.DueDate.Value.Date == manual.DueDate.Value.Date &&
                    (manual.Amount <= 0 || official.Amount <= 0 || official.Amount == manual.Amount);
            }
            /// <summary>
            /// A blank fee type counts as an annual fee. Otherwise the type must not contain 滞纳
            /// (late payment) and must contain 年费 or "annual", so a late annual fee is excluded.
            /// </summary>
            static bool IsAnnualFee(FeeRecord fee)
            {
                return string.IsNullOrWhiteSpace(fee.FeeType) ||
                    (fee.FeeType.IndexOf("滞纳", StringComparison.OrdinalIgnoreCase) < 0 &&
                    (fee.FeeType.IndexOf("年费", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    fee.FeeType.IndexOf("annual", StringComparison.OrdinalIgnoreCase) >= 0));
            }
            /// <summary>
            /// Rejects years outside 1 to 99, a missing due date, negative amounts, and a due day
            /// on or before the application or grant date when those are known. A due date on the
            /// grant date itself therefore fails.
            /// </summary>
            static void ValidateManualPayable(FeeRecord fee, PatentRecord patent)
            {
                if (fee.YearNo < 1 || fee.YearNo > 99 || !fee.DueDate.HasValue || fee.Amount < 0 ||
                    (patent.ApplicationDate.HasValue && fee.DueDate.Value.Date <= patent.ApplicationDate.Value.Date) ||
                    (patent.GrantDate.HasValue && fee.DueDate.Value.Date <= patent.GrantDate.Value.Date))
                {
                    throw new InvalidDataException("人工年费期限的年度、截止日或金额无效。");
                }
            }

            /// <summary>
            /// Builds at most one reminder per patent. A key is skipped if a stamp for it exists
            /// that is untracked, delivered, or claimed within the last 15 minutes. Otherwise any
            /// old stamp is replaced by a fresh undelivered claim, so a claim never confirmed or
            /// released becomes available again after 15 minutes.
            /// </summary>
            public List<PatentAlert> TakeDueAlerts(DateTime localToday)
            {
                using (BackupDataGuard.Enter(dataDirectory))
                using (var mutex = new Mutex(false, mutexName))
                {
                    Lock(mutex);
                    try
                    {
                        var ledger = LoadUnlocked();
                        var result = new List<PatentAlert>();
                        foreach (var patent in ledger.Patents)
                        {
                            var alert = CreateReminder(patent, localToday, ledger.Settings);
                            if (alert == null)
                            {
                                continue;
                            }
                            string key = alert.Key;
                            if (patent.AlertHistory.Any(a => a != null && a.Key == key &&
                                (!a.DeliveryTracked || a.DeliveredAtUtc.HasValue || a.ClaimedAtUtc > DateTime.UtcNow.AddMinutes(-15))))
                            {
                                continue;
                            }
                            // Removing the stale stamp first keeps a single stamp per key.
                            patent.AlertHistory.RemoveAll(a => a != null && a.Key == key);
                            patent.AlertHistory.Add(new AlertStamp { Key = key, LocalDate = localToday.Date, ClaimedAtUtc = DateTime.UtcNow, DeliveryTracked = true });
                            // Stamps dated more than 60 days before today are pruned along with
                            // null entries; keys include the day, so old ones can no longer match.
                            patent.AlertHistory.RemoveAll(a => a == null || a.LocalDate.Date < localToday.Date.AddDays(-60));
                            result.Add(alert);
                        }
                        // The file is written only when something was claimed, so a call that
                        // returns an empty list changes nothing on disk.
                        if (result.Count > 0)
                        {
                            ledger.LastUpdatedAtUtc = DateTime.UtcNow;
                            Validate(ledger);
                            WriteUnlocked(ledger);
                        }
                        return result;
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }

            /// <summary>
            /// Returns null for archived, stopped, terminated or officially paid patents and for
            /// those without a due date. The reminder starts as a due-date reminder from the risk
            /// result and may switch to a late-fee kind. It is kept only at urgent, critical or
            /// overdue level.
            /// </summary>
            internal static PatentAlert CreateReminder(PatentRecord patent, DateTime today, RiskSettings settings)
            {
                PatentBilling billing = PatentBilling.Evaluate(patent, today, settings);
                RiskResult risk = billing.Risk;
                if (patent.IsArchived || risk.Level == "stopped" || risk.Level == "terminated" || billing.OfficialPaid || !risk.DueDate.HasValue)
                {
                    return null;
                }
                // PatentBilling.Evaluate receives the settings as passed; the default instance
                // only supplies the thresholds read below.
                settings = settings ?? new RiskSettings();
                var reminder = new PatentAlert
                {
                    ApplicationNumber = patent.ApplicationNumber,
                    Title = patent.Title,
                    YearNo = risk.YearNo,
                    Basis = risk.Basis,
                    DueDate = risk.DueDate.Value,
                    DaysRemaining = risk.DaysRemaining.Value,
                    Level = risk.Level,
                    ReminderKind = "due",
                    ManualPaymentPending = risk.PaymentStatus == "manual_paid",
                    NeedsVerification = risk.HasUnverifiedHistory || risk.PaymentStatus == "manual_paid"
                };
                string penaltyKey = "";
                // Late-fee handling applies only when the deadline comes from an official payable
                // record with a known annual amount.
                if (risk.Basis == "official_payable" && risk.YearNo > 0 && billing.Annual.HasValue && !billing.OfficialPaid)
                {
                    var tiers = (patent.OfficialPenaltyTiers ?? new List<CnipaPenaltyTier>()).Where(t => t != null).ToList();
                    var current = tiers.Where(t => t.YearNo == risk.YearNo && t.PeriodStart.Date <= today.Date && t.PeriodEnd.Date >= today.Date).ToList();
                    // If today already falls inside exactly one late-fee tier of this year and the
                    // penalty is positive, the reminder becomes critical and points at the tier
                    // start, so DaysRemaining is zero or negative. The penalty amount goes into
                    // the key, so a new tier amount yields a new reminder.
                    if (billing.Penalty > 0 && current.Count == 1)
                    {
                        reminder.ReminderKind = "penalty_started";
                        reminder.Level = "critical";
                        reminder.DueDate = current[0].PeriodStart.Date;
                        reminder.DaysRemaining = (reminder.DueDate - today.Date).Days;
                        penaltyKey = "|penalty_started|" + current[0].PenaltyAmount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Otherwise the earliest positive-penalty tier of this year is considered.
                        // It counts only if it starts after today, has a valid period, was
                        // computed on the same annual base, and no other tier of this year or of
                        // year 0 covers its start day.
                        var upcoming = tiers.Where(t => t.YearNo == risk.YearNo && t.PenaltyAmount > 0)
                            .OrderBy(t => t.PeriodStart).ToList();
                        var next = upcoming.FirstOrDefault();
                        if (next != null && next.PeriodStart.Date > today.Date && next.PeriodEnd.Date >= next.PeriodStart.Date &&
                            next.AnnualBaseAmount == billing.Annual.Value &&
                            !tiers.Any(t => t != next && (t.YearNo == risk.YearNo || t.YearNo == 0) &&
                                t.PeriodStart.Date <= next.PeriodStart.Date && t.PeriodEnd.Date >= next.PeriodStart.Date))
                        {
                            int upcomingDays = (next.PeriodStart.Date - today.Date).Days;
                            // Within UrgentDays the reminder carries the days until the late fee
                            // starts and its start day in the key. With UrgentDays 30 and
                            // CriticalDays 7, a fee due in 20 days and a tier starting in 5 meet
                            // both conditions, giving a critical penalty_upcoming reminder with 5
                            // days remaining.
                            if (upcomingDays <= settings.UrgentDays)
                            {
                                reminder.PenaltyDaysRemaining = upcomingDays;
                                penaltyKey = "|penalty_upcoming|" + next.PeriodStart.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                            }
                            if (upcomingDays <= settings.UrgentDays && upcomingDays < reminder.DaysRemaining)
                            {
                                reminder.ReminderKind = "penalty_upcoming";
                                reminder.DueDate = next.PeriodStart.Date;
                                reminder.DaysRemaining = upcomingDays;
                                reminder.Level = upcomingDays <= settings.CriticalDays ? "critical" : "urgent";
                                // Once the reminder switches kind, the key suffix uses the penalty
                                // amount instead of the start day.
                                penaltyKey = "|penalty_upcoming|" + next.PenaltyAmount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
                if (reminder.Level != "urgent" && reminder.Level != "critical" && reminder.Level != "overdue")
                {
                    return null;
                }
                // Overdue reminders also report CriticalDays as their threshold.
                reminder.ThresholdDays = reminder.Level == "urgent" ? settings.UrgentDays : settings.CriticalDays;
                // The key joins the year, the due day, the level (with _review when verification
                // is needed) plus any late-fee suffix, and today's date. Because today is part of
                // it, the same deadline can be issued again each day.
                reminder.Key = string.Join("|", reminder.YearNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    reminder.DueDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
                    reminder.Level + (reminder.NeedsVerification ? "_review" : "") + penaltyKey, today.Date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
                return reminder;
            }

            /// <summary>
            /// Releases one claim through the batch path below.
            /// </summary>
            public void ReleaseAlertClaim(string applicationNumber, string alertKey)
            {
                ReleaseAlertClaims(new[] { new PatentAlert { ApplicationNumber = applicationNumber, Key = alertKey } });
            }
            /// <summary>
            /// Marks tracked stamps matching each alert's application number and key as delivered,
            /// after which TakeDueAlerts skips that key until the stamp is pruned. Alerts with no
            /// matching patent or stamp are ignored.
            /// </summary>
            public void ConfirmAlertClaims(IEnumerable<PatentAlert> alerts)
            {
                var pending = alerts.ToList();
                if (pending.Count == 0) return;
                Update(ledger =>
                {
                    foreach (var alert in pending)
                    {
                        var patent = ledger.Patents.FirstOrDefault(p => NormalizeApplicationNumber(p.ApplicationNumber) == NormalizeApplicationNumber(alert.ApplicationNumber));
                        if (patent != null)
                        {
                            foreach (var stamp in patent.AlertHistory.Where(a => a != null && a.Key == alert.Key && a.DeliveryTracked))
                            {
                                stamp.DeliveredAtUtc = DateTime.UtcNow;
                            }
                        }
                    }
                });
            }
            /// <summary>
            /// Groups keys by normalized application number and rejects any alert with an empty
            /// number or key before the ledger is opened. It then removes the matching stamps so
            /// TakeDueAlerts can issue those keys again at once instead of waiting out the
            /// 15-minute claim. Null alerts are skipped, and an all-null list writes nothing.
            /// </summary>
            public void ReleaseAlertClaims(IEnumerable<PatentAlert> alerts)
            {
                if (alerts == null)
                {
                    throw new ArgumentNullException("alerts");
                }
                var claims = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                foreach (var alert in alerts)
                {
                    if (alert == null)
                    {
                        continue;
                    }
                    string applicationNumber = NormalizeApplicationNumber(alert.ApplicationNumber);
                    if (applicationNumber.Length == 0 || string.IsNullOrWhiteSpace(alert.Key))
                    {
                        throw new ArgumentException("提醒标记或申请号为空。", "alerts");
                    }
                    HashSet<string> keys;
                    if (!claims.TryGetValue(applicationNumber, out keys))
                    {
                        keys = new HashSet<string>(StringComparer.Ordinal);
                        claims.Add(applicationNumber, keys);
                    }
                    keys.Add(alert.Key);
                }
                if (claims.Count == 0)
                {
                    return;
                }

                Update(ledger =>
                {
                    foreach (var patent in ledger.Patents)
                    {
                        HashSet<string> keys;
                        if (claims.TryGetValue(NormalizeApplicationNumber(patent.ApplicationNumber), out keys))
                        {
                            patent.AlertHistory.RemoveAll(a => a != null && keys.Contains(a.Key));
                        }
                    }
                });
            }

            /// <summary>
            /// The failure kind is reduced to a fixed vocabulary before locking. An unknown
            /// application number throws inside the callback, so Update writes nothing.
            /// </summary>
            public void RecordQueryFailure(string applicationNumber, string failureKind)
            {
                string key = NormalizeApplicationNumber(applicationNumber);
                if (key.Length == 0)
                {
                    throw new ArgumentException("申请号不能为空。", "applicationNumber");
                }
                string safeKind = SafeFailureKind(failureKind);
                Update(ledger =>
                {
                    var target = ledger.Patents.FirstOrDefault(p => NormalizeApplicationNumber(p.ApplicationNumber) == key);
                    if (target == null)
                    {
                        throw new InvalidOperationException("台账中找不到该申请号。");
                    }
                    target.LastQueryError = safeKind;
                    target.LastQueryErrorAtUtc = DateTime.UtcNow;
                });
            }

            /// <summary>
            /// Trims and lower-cases the value, then keeps only listed kinds, http_ followed by
            /// exactly three digits, or a non-empty value found in OfficialLoginStates.Values;
            /// everything else becomes unknown. " HTTP_503 " gives http_503, while http_5030 has
            /// length 9 and becomes unknown unless listed there.
            /// </summary>
            static string SafeFailureKind(string value)
            {
                string normalized = (value ?? "").Trim().ToLowerInvariant();
                switch (normalized)
                {
                    case "auth_expired": case "rate_limited": case "auth_required":
                    case "network_error": case "service_error": case "login_required": case "schema_changed":
                    case "timeout": case "http_error": case "service_400": case "service_412":
                    case "scheduler_write_failed":
                    case "invalid_response": case "challenge_required": case "permission_denied":
                        return normalized;
                    default:
                        if (normalized.Length == 8 && normalized.StartsWith("http_", StringComparison.Ordinal) &&
                            normalized.Substring(5).All(c => c >= '0' && c <= '9'))
                        {
                            return normalized;
                        }
                        return OfficialLoginStates.Values.Contains(normalized) && normalized.Length > 0
                            ? normalized
                            : "unknown";
                }
            }

            /// <summary>
            /// Produces the matching key used throughout this store. FormKC folds full-width
            /// letters, digits and punctuation to their plain forms before anything is compared.
            /// For example, "专利号：ZL 1234 5678.9" loses its label, then spaces and dots, then ZL,
            /// leaving "123456789".
            /// </summary>
            public static string NormalizeApplicationNumber(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return "";
                }
                string text = value.Normalize(System.Text.NormalizationForm.FormKC).Trim().ToUpperInvariant();
                // A single leading apostrophe is removed along with the spaces after it.
                if (text.StartsWith("'", StringComparison.Ordinal))
                {
                    text = text.Substring(1).TrimStart();
                }
                // Only the first matching label is removed, together with any spaces or colons
                // after it.
                foreach (var label in new[] { "专利申请号", "申请编号", "申请号", "专利号" })
                {
                    if (text.StartsWith(label, StringComparison.Ordinal))
                    {
                        text = text.Substring(label.Length).TrimStart(' ', ':', '：');
                        break;
                    }
                }
                var builder = new System.Text.StringBuilder();
                foreach (char ch in text)
                {
                    if (!char.IsWhiteSpace(ch) && ch != '.' && ch != '-')
                    {
                        builder.Append(ch);
                    }
                }
                string n = builder.ToString();
                // CN or ZL is stripped only once, after labels, spaces, dots and hyphens are gone,
                // so "CN 123" and "123" share a key.
                if (n.StartsWith("CN", StringComparison.Ordinal) || n.StartsWith("ZL", StringComparison.Ordinal))
                {
                    n = n.Substring(2);
                }
                return n;
            }

            /// <summary>
            /// Waits up to 15 seconds, then throws TimeoutException. If a previous owner exited
            /// without releasing, WaitOne throws AbandonedMutexException but this thread still
            /// becomes the owner, so the caller proceeds and releases normally.
            /// </summary>
            static void Lock(Mutex mutex)
            {
                try
                {
                    if (!mutex.WaitOne(TimeSpan.FromSeconds(15)))
                    {
                        throw new TimeoutException("台账正在由另一实例写入，请稍后重试。");
                    }
                }
                catch (AbandonedMutexException)
                {
                    // 互斥对象已被正常接管，后续完整读取会验证文档本身。
                }
            }

            /// <summary>
            /// No main file and no backup means a new empty ledger. A missing main file with the
            /// backup still present throws, so Update cannot write an empty ledger in its place.
            /// </summary>
            private PatentLedger LoadUnlocked()
            {
                if (!File.Exists(dataPath))
                {
                    if (File.Exists(backupPath))
                    {
                        throw new IOException("台账主文件缺失，备份仍在；请先检查或恢复备份。");
                    }
                    return new PatentLedger();
                }
                try
                {
                    return ReadValidatedFile(dataPath);
                }
                catch (Exception ex) when (!(ex is IOException))
                {
                    throw new InvalidDataException("台账无法读取；原文件和备份均未修改。", ex);
                }
            }

            /// <summary>
            /// Opens the file read-only while allowing other readers. DTDs are prohibited and no
            /// resolver is set, so the document cannot load external entities. The result must pass
            /// Validate before it is returned.
            /// </summary>
            private static PatentLedger ReadValidatedFile(string path)
            {
                PatentLedger result;
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    result = (PatentLedger)Serializer.Deserialize(reader);
                }
                Validate(result);
                return result;
            }

        }
    }
}
