/*
 * Builds progress snapshots from the persisted look-up job, decides whether each patent gets a
 * queued or a skipped look-up item, and keeps the whole query state in one XML file.
 * OfficialQueryPolicy.MakeItem sets each item's Status and Priority, and
 * OfficialQueryProgress.FromState later turns those statuses into counters and a remaining-time
 * estimate. OfficialQueryStateStore runs every Load, Update and ReplaceBackup under
 * BackupDataGuard and a named mutex tied to the file path. It always reads and validates the file
 * before applying a change, and writes through a temporary file that replaces the main file while
 * the old content moves to the .bak copy. Validate fills in missing sub-objects, so a state with a
 * job always has non-null Settings, SettingsSnapshot, AccountSessions and Items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryProgress
        {
            readonly List<OfficialAccountProgress> accounts = new List<OfficialAccountProgress>();
            /// <summary>
            /// Builds a snapshot without modifying the state. workerActive is passed to ElapsedAt,
            /// and when it is false each account's stage reads "task:" plus the job status instead
            /// of its live stage.
            /// </summary>
            internal static OfficialQueryProgress FromState(OfficialQueryState state, bool workerActive = true)
            {
                // With no job, Status is "none" and the ids are empty, and the method returns
                // before any counting.
                OfficialQueryProgress result = new OfficialQueryProgress { JobId = state.Job == null ? "" : state.Job.Id, Status = state.Job == null ? "none" : state.Job.Status, BlockReason = state.Job == null ? "" : state.Job.BlockReason, BlockUntilUtc = state.Job == null ? default(DateTime?) : state.Job.BlockUntilUtc, CurrentApplicationNumber = "" };
                // A job without Items returns only the identity and block fields; every counter
                // stays zero.
                if (state.Job == null || state.Job.Items == null) return result;
                result.FeesOnly = state.Job.SettingsSnapshot != null && state.Job.SettingsSnapshot.FeesOnly;
                result.AutomaticRecheck = state.Job.AutomaticRecheckStarted;
                result.AutomaticRecheckNotBeforeUtc = state.Job.AutomaticRecheckNotBeforeUtc;
                result.ParallelAccounts = state.Job.SettingsSnapshot != null && state.Job.SettingsSnapshot.ParallelAccounts;
                // In parallel mode the count is the number of sessions and may be 0, which the
                // estimate below guards with Math.Max; otherwise it is 1.
                result.ParallelAccountCount = result.ParallelAccounts
                    ? (state.Job.AccountSessions ?? new List<OfficialAccountSession>()).Count
                    : 1;
                // A job with no AccountId is matched as "legacy", the same fallback used for items
                // and account ids below.
                OfficialAccountProfile account = OfficialAccountProfile.List(state)
                    .FirstOrDefault(p => p.Id == (state.Job.AccountId ?? "legacy"));
                result.AccountName = account == null ? "当前账号" : account.Name;
                if (result.ParallelAccounts)
                {
                    // Sessions whose account is missing from the pool are dropped from the joined
                    // name rather than shown as the fallback label.
                    result.AccountName = string.Join(" / ", (state.Job.AccountSessions ?? new List<OfficialAccountSession>()).Select(s =>
                        OfficialAccountProfile.List(state).FirstOrDefault(p => p.Id == s.AccountId)).Where(p => p != null).Select(p => p.Name));
                }
                if (state.Job.Status == "blocked")
                {
                    // Blocked accounts are those owning failed items whose ResultCode equals the
                    // job's BlockReason; items without an AccountId count toward the job's own
                    // account.
                    List<string> blockedAccounts = state.Job.Items
                        .Where(i => i.Status == "failed" && i.ResultCode == state.Job.BlockReason)
                        .Select(i => string.IsNullOrEmpty(i.AccountId) ? (state.Job.AccountId ?? "legacy") : i.AccountId)
                        .Distinct()
                        .ToList();
                    // Names come out in pool order, and ids not found in the pool are dropped.
                    result.BlockedAccountName = string.Join(" / ", OfficialAccountProfile.List(state)
                        .Where(p => blockedAccounts.Contains(p.Id))
                        .Select(p => p.Name));
                }
                result.AccountSwitchState = state.Job.AccountSwitchState ?? "";
                // The single-account switch state has no meaning across parallel sessions, so it
                // is cleared.
                if (result.ParallelAccounts)
                    result.AccountSwitchState = "";
                result.AccountWaitUntilUtc = state.Job.AccountWaitUntilUtc;
                result.AccountWaitReason = state.Job.AccountWaitReason ?? "";
                // The later of the job wait and the state-wide rate limit wins. For example, a job
                // wait until 10:00 and a rate limit until 10:05 shows 10:05 with the rate-limit
                // reason, or "retained_cooldown" when that reason is null.
                if (state.RateLimitUntilUtc.HasValue && (!result.AccountWaitUntilUtc.HasValue
                    || state.RateLimitUntilUtc.Value > result.AccountWaitUntilUtc.Value))
                {
                    result.AccountWaitUntilUtc = state.RateLimitUntilUtc;
                    result.AccountWaitReason = state.RateLimitReason ?? "retained_cooldown";
                }
                if (state.Job.TimingStarted)
                {
                    result.ElapsedSeconds = state.Job.ElapsedAt(DateTime.UtcNow, workerActive);
                    // A rate needs at least one measured query and one second of elapsed time; 30
                    // queries in 600 seconds gives 3 per minute.
                    if (state.Job.MeasuredQueries > 0 && result.ElapsedSeconds >= 1.0)
                        result.QueriesPerMinute = state.Job.MeasuredQueries * 60.0
                            / result.ElapsedSeconds.Value;
                }
                // Each item counts once in Total. Unrecognised statuses count as Pending and
                // in_flight counts only as active, so Total = Completed + Pending +
                // ActiveRequests.
                foreach (OfficialQueryItem item in state.Job.Items)
                {
                    result.Total++;
                    switch (item.Status)
                    {
                        case "succeeded": result.Succeeded++; result.Completed++; break;
                        case "failed": result.Failed++; result.Completed++; break;
                        case "skipped_cached": result.SkippedCached++; result.Completed++; break;
                        case "unknown": result.Unknown++; result.Completed++; break;
                        case "cancelled":
                        case "skipped_policy":
                        case "skipped_review":
                        case "skipped_unsupported": result.SkippedOther++; result.Completed++; break;
                        case "in_flight":
                            result.ActiveRequests++;
                            // With several in-flight items the last one in list order wins; the
                            // parallel case is cleared further down.
                            result.CurrentApplicationNumber = item.ApplicationNumber;
                            result.CurrentStage = item.Stage;
                            break;
                        default: result.Pending++; break;
                    }
                }
                // Only succeeded or failed items with both timestamps give samples, and durations
                // outside 0.1 to 600 seconds are dropped.
                List<double> durations = state.Job.Items
                    .Where(i => (i.Status == "succeeded" || i.Status == "failed")
                        && i.AttemptStartedAtUtc.HasValue && i.FinishedAtUtc.HasValue)
                    .Select(i => (i.FinishedAtUtc.Value - i.AttemptStartedAtUtc.Value).TotalSeconds)
                    .Where(s => s >= 0.1 && s <= 600).ToList();
                List<OfficialAccountProfile> poolForLabels = OfficialAccountProfile.List(state);
                // Parallel jobs get one row per session; otherwise a single row for the job's
                // account.
                IEnumerable<string> accountIds = result.ParallelAccounts
                    ? (state.Job.AccountSessions ?? new List<OfficialAccountSession>()).Select(s => s.AccountId)
                    : new[] { state.Job.AccountId ?? "legacy" };
                foreach (string accountId in accountIds.Distinct())
                {
                    OfficialAccountProfile profile = poolForLabels.FirstOrDefault(p => p.Id == accountId);
                    // Items are assigned to accounts with the same empty-AccountId fallback used
                    // for the blocked list.
                    List<OfficialQueryItem> accountItems = state.Job.Items.Where(i =>
                        (string.IsNullOrEmpty(i.AccountId) ? (state.Job.AccountId ?? "legacy") : i.AccountId) == accountId).ToList();
                    OfficialQueryItem current = accountItems.FirstOrDefault(i => i.Status == "in_flight");
                    string stage = current == null ? "task:waiting" : (current.Stage ?? "");
                    // Order of precedence: a blocked job shows the login reason only for accounts
                    // holding a matching failure and "paused" for the rest. An inactive worker or
                    // a non-running status shows the job status, and a running job with nothing in
                    // flight or pending shows completed.
                    if (result.Status == "blocked")
                        stage = accountItems.Any(i => i.Status == "failed"
                            && i.ResultCode == result.BlockReason) ? ("login:" + result.BlockReason) : "task:paused";
                    else if (!workerActive || !new[] { "running", "pausing", "cancelling" }.Contains(result.Status))
                        stage = "task:" + result.Status;
                    else if (result.Status == "pausing" || result.Status == "cancelling")
                        stage = "task:" + result.Status;
                    else if (current == null && result.Pending == 0)
                        stage = "task:completed";
                    OfficialAccountSession session = (state.Job.AccountSessions ?? new List<OfficialAccountSession>())
                        .FirstOrDefault(s => s.AccountId == accountId);
                    // Session conditions override the job-level stage. A recovery wait shows only
                    // while running, a missing browser bridge shows as suspended, and any other
                    // session block reason shows as a login stage.
                    if (result.ParallelAccounts && session != null
                        && session.RecoveryNotBeforeUtc.HasValue && result.Status == "running")
                        stage = "waiting:account";
                    else if (result.ParallelAccounts && session != null
                        && session.QueryBlockReason == "browser_bridge_unavailable")
                        stage = "task:browser_suspended";
                    else if (result.ParallelAccounts && session != null
                        && !string.IsNullOrEmpty(session.QueryBlockReason))
                        stage = "login:" + session.QueryBlockReason;
                    result.Accounts.Add(new OfficialAccountProgress
                    {
                        AccountId = accountId,
                        Name = profile == null ? "当前账号" : profile.Name,
                        Stage = stage,
                        ApplicationNumber = current == null ? "" : current.ApplicationNumber
                    });
                }
                // With more than one parallel request in flight there is no single current item,
                // so the top-level fields are blanked and the per-account rows carry the detail.
                if (result.ParallelAccounts && result.ActiveRequests > 1)
                {
                    result.CurrentApplicationNumber = "";
                    result.CurrentStage = "";
                }
                result.DurationSampleCount = durations.Count;
                // The estimate needs at least three samples and a running job. Average 12 s with 8
                // pending plus 2 active across 2 accounts gives 12 × 10 / 2 = 60 s, capped at
                // int.MaxValue before the cast.
                if (durations.Count >= 3 && result.Status == "running")
                    result.EstimatedRemainingSeconds = (int)Math.Min(int.MaxValue, Math.Ceiling(
                        durations.Average() * (result.Pending + result.ActiveRequests)
                        / Math.Max(1, result.ParallelAccountCount)));
                return result;
            }
        }
        /// <summary>
        /// Stateless rules that turn a patent's due date and look-up history into refresh
        /// intervals, item priority and queue status.
        /// </summary>
        public static class OfficialQueryPolicy
        {
            /// <summary>
            /// When reminder settings are given, their thresholds replace the query settings' own.
            /// With urgent 30 and watch 90, 10 days left or an overdue fee gives NearRefreshDays,
            /// 60 gives MediumRefreshDays, 200 gives FarRefreshDays, and no due date gives
            /// UnknownRefreshDays.
            /// </summary>
            public static int RefreshDays(RiskResult risk, RiskSettings reminders,
                OfficialQuerySettings settings)
            {
                if (!risk.DaysRemaining.HasValue) return settings.UnknownRefreshDays;
                int urgent = reminders == null ? settings.NearDueDays : reminders.UrgentDays;
                int watch = reminders == null ? settings.MediumDueDays : reminders.WatchDays;
                if (risk.DaysRemaining.Value > urgent)
                    return risk.DaysRemaining.Value <= watch
                        ? settings.MediumRefreshDays : settings.FarRefreshDays;
                return settings.NearRefreshDays;
            }
            /// <summary>
            /// Any one condition is enough: applicant tracing is on and party info version is below
            /// 1, inventors were never checked and are blank, or basic info was never verified or
            /// is BasicInfoRefreshDays old or more.
            /// </summary>
            public static bool NeedsBasic(PatentRecord patent, OfficialQuerySettings settings)
            {
                return (settings.TraceApplicantChanges && patent.PartyInfoVersion < 1)
                    || (!patent.InventorsCheckedAtUtc.HasValue
                        && string.IsNullOrWhiteSpace(patent.Inventors))
                    || !patent.BasicInfoVerifiedAtUtc.HasValue
                    || patent.BasicInfoVerifiedAtUtc.Value.AddDays(
                        settings.BasicInfoRefreshDays) <= DateTime.UtcNow;
            }
            /// <summary>
            /// Returns false for a null patent, when fetching is off, or when a grant date is
            /// already known. Otherwise a missing or stale last check (by BasicInfoRefreshDays)
            /// requests it.
            /// </summary>
            public static bool NeedsGrantDate(PatentRecord patent, OfficialQuerySettings settings)
            {
                return settings.FetchGrantDate && patent != null
                    && !patent.GrantDate.HasValue
                    && (!patent.GrantDateCheckedAtUtc.HasValue
                        || patent.GrantDateCheckedAtUtc.Value.AddDays(
                            settings.BasicInfoRefreshDays) <= DateTime.UtcNow);
            }
            /// <summary>
            /// Without smart refresh, or for a patent never verified, a fee look-up is always
            /// needed.
            /// </summary>
            public static bool NeedsFee(PatentRecord patent, DateTime today,
                RiskSettings riskSettings, OfficialQuerySettings settings)
            {
                if (!settings.SmartRefreshEnabled || !patent.LastVerifiedAtUtc.HasValue) return true;
                int days = RefreshDays(PatentRiskCalculator.Evaluate(
                    patent, today, riskSettings), riskSettings, settings);
                // Compares local calendar dates: verified on local day D with a 7-day interval, a
                // look-up is needed from D+7 onward.
                return patent.LastVerifiedAtUtc.Value.ToLocalTime().Date.AddDays(days)
                    <= today.Date;
            }
            /// <summary>
            /// The first matching rule sets a skip status; an item that matches none keeps its
            /// initial status. force bypasses every rule except the unsupported-number check.
            /// </summary>
            public static OfficialQueryItem MakeItem(PatentRecord patent, DateTime today,
                RiskSettings riskSettings, OfficialQuerySettings settings, bool force,
                bool explicitlySelected = false)
            {
                if (patent == null) throw new ArgumentNullException("patent");
                if (settings == null) throw new ArgumentNullException("settings");
                OfficialQueryItem item = new OfficialQueryItem
                    { ApplicationNumber = PatentStore.NormalizeApplicationNumber(patent.ApplicationNumber) };
                // A retry counts as explicit only when the patent was picked directly, its last
                // error is recoverable, and that error is newer than the last successful
                // verification.
                bool explicitTransientRetry = explicitlySelected
                    && OfficialQueryCoordinator.IsRecoverableFailure(patent.LastQueryError)
                    && patent.LastQueryErrorAtUtc.HasValue
                    && (!patent.LastVerifiedAtUtc.HasValue
                        || patent.LastQueryErrorAtUtc.Value > patent.LastVerifiedAtUtc.Value);
                RiskResult risk;
                // A failed risk evaluation still yields an item, with no due date and a remaining
                // value of int.MaxValue.
                try { risk = PatentRiskCalculator.Evaluate(patent, today, riskSettings); }
                catch { risk = new RiskResult(); }
                item.DueDate = risk.DueDate;
                int remaining = risk.DaysRemaining.HasValue ? risk.DaysRemaining.Value : int.MaxValue;
                int urgent = riskSettings == null ? settings.NearDueDays : riskSettings.UrgentDays;
                int watch = riskSettings == null ? settings.MediumDueDays : riskSettings.WatchDays;
                // Priority bands with urgent 30 and watch 90: −5 days gives 0, 20 gives 1, 60
                // gives 2, no due date gives 3, 200 gives 4.
                item.Priority = remaining < 0 ? 0
                    : remaining <= urgent ? 1
                    : remaining <= watch ? 2
                    : remaining == int.MaxValue ? 3 : 4;
                // Checked before force, so a malformed number is never queued.
                if (!IsSupportedApplicationNumber(item.ApplicationNumber))
                {
                    item.Status = "skipped_unsupported";
                    item.ResultCode = "unsupported_number";
                }
                else if (!force && (patent.IsArchived || risk.Level == "stopped"))
                {
                    // Archived patents and those whose risk level is "stopped" are skipped unless
                    // forced.
                    item.Status = "skipped_policy";
                    item.ResultCode = patent.IsArchived ? "archived" : "stop_renewal";
                }
                else if (!force && IsNewerBlockingFailure(patent))
                {
                    // A newer blocking failure keeps its own error code as the result, so it shows
                    // up for review.
                    item.Status = "skipped_review";
                    item.ResultCode = patent.LastQueryError;
                }
                else if (!force && !explicitTransientRetry
                    && !OfficialLoginStates.IsTargetRecoveryFailure(patent.LastQueryError)
                    && patent.LastQueryErrorAtUtc.HasValue
                    && (!patent.LastVerifiedAtUtc.HasValue
                        || patent.LastQueryErrorAtUtc.Value > patent.LastVerifiedAtUtc.Value)
                    && patent.LastQueryErrorAtUtc.Value.AddMinutes(
                        settings.TransientFailurePauseMinutes) > DateTime.UtcNow)
                {
                    // Pauses retries of a newer non-recovery failure. With a 30-minute pause, an
                    // error from 10 minutes ago is skipped and one from 40 minutes ago is queued.
                    item.Status = "skipped_policy";
                    item.ResultCode = "recent_failure";
                }
                else if (!force && !explicitTransientRetry && settings.SmartRefreshEnabled
                    && patent.LastVerifiedAtUtc.HasValue)
                {
                    int ageLimit = RefreshDays(risk, riskSettings, settings);
                    // The cache counts as fresh while verification date plus the age limit is
                    // still after today, and only if the job is fees-only or nothing else is
                    // missing: grant date, basic info and title.
                    if (patent.LastVerifiedAtUtc.Value.ToLocalTime().Date.AddDays(ageLimit) > today.Date
                        && (settings.FeesOnly || (!NeedsGrantDate(patent, settings)
                            && !NeedsBasic(patent, settings)
                            && !string.IsNullOrWhiteSpace(patent.Title))))
                    {
                        item.Status = "skipped_cached";
                        item.ResultCode = "fresh_cache";
                    }
                }
                // The explicit-retry flag is kept only on items that stayed queued.
                item.ExplicitTransientRetry = explicitTransientRetry && item.Status == "pending";
                return item;
            }
            public static bool IsHighRisk(OfficialQueryItem item, OfficialQuerySettings settings)
            {
                if (item == null) return false;
                // Priority 0 or 1 means overdue or inside the urgent window.
                return item.Priority <= 1;
            }
            static bool IsNewerBlockingFailure(PatentRecord patent)
            {
                if (!patent.LastQueryErrorAtUtc.HasValue) return false;
                // An error at or before the last verification counts as resolved.
                if (patent.LastVerifiedAtUtc.HasValue && patent.LastQueryErrorAtUtc.Value <= patent.LastVerifiedAtUtc.Value) return false;
                string e = patent.LastQueryError ?? "";
                return e == "http_400" || e == "service_400" || e == "http_412" || e == "service_412"
                    || e == "auth_expired" || e == "auth_required" || e == "permission_denied" || e == "schema_changed";
            }
            static bool IsSupportedApplicationNumber(string value)
            {
                // Accepts exactly 13 characters: 12 ASCII digits, then a digit or an uppercase X;
                // a lowercase x fails.
                if (string.IsNullOrEmpty(value) || value.Length != 13) return false;
                for (int i = 0; i < 12; i++)
                    if (value[i] < '0' || value[i] > '9') return false;
                char last = value[12];
                return (last >= '0' && last <= '9') || last == 'X';
            }
        }
        /// <summary>
        /// Owns one state file and its .bak copy in a data directory; every public read and write
        /// goes through the directory guard and the path mutex.
        /// </summary>
        internal sealed class OfficialQueryStateStore
        {
            /// <summary>
            /// One 16 MiB limit applies both to reading an existing file and to a newly serialized
            /// state.
            /// </summary>
            const int MaxStateBytes = 16 * 1024 * 1024;
            /// <summary>
            /// One serializer is shared by all instances, because building an XmlSerializer for a
            /// type is costly.
            /// </summary>
            static readonly XmlSerializer Serializer = new XmlSerializer(typeof(OfficialQueryState));
            readonly string directory;
            readonly string path;
            readonly string backup;
            readonly string mutexName;
            internal string DataDirectory { get { return directory; } }
            public OfficialQueryStateStore(string dataDirectory)
            {
                // A full path makes relative spellings of the same folder produce the same file
                // path and mutex name.
                directory = Path.GetFullPath(dataDirectory);
                path = Path.Combine(directory, "official-query-state.xml");
                backup = path + ".bak";
                using (SHA256 sha = SHA256.Create())
                {
                    // Hashing the uppercased path gives case variants of one Windows path a shared
                    // lock. The first 16 bytes become 32 hex characters, and "Local\" scopes the
                    // mutex to the session.
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant()));
                    mutexName = @"Local\PatentFeeMonitor.QueryState." + BitConverter.ToString(hash, 0, 16).Replace("-", "");
                }
            }
            /// <summary>
            /// Read-only: Validate may fill defaults on the returned object, but nothing is
            /// written.
            /// </summary>
            public OfficialQueryState Load()
            {
                using (BackupDataGuard.Enter(directory))
                using (Mutex mutex = new Mutex(false, mutexName))
                {
                    Acquire(mutex);
                    try { return LoadUnlocked(); }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            /// <summary>
            /// The account whose saved login a single-account queue uses: the stored default
            /// account when it names an enabled profile, otherwise the first enabled profile, and
            /// "legacy" when none is enabled.
            /// </summary>
            public string CredentialAccountId()
            {
                OfficialQueryState state = Load();
                List<OfficialAccountProfile> enabled = OfficialAccountProfile.List(state).Where(p => p.Enabled).ToList();
                OfficialAccountProfile chosen = enabled.FirstOrDefault(p => p.Id == state.Settings.DefaultAccountId) ?? enabled.FirstOrDefault();
                return chosen == null ? "legacy" : chosen.Id;
            }
            /// <summary>
            /// Read-modify-write under the lock. If mutate or Validate throws, the file stays as it
            /// was. SettleTiming and ContinueTiming use the same timestamp, and the backup mark is
            /// set only when the query signature actually changed.
            /// </summary>
            public OfficialQueryState Update(Action<OfficialQueryState> mutate,
                bool measureTime = false, bool recoverTime = false)
            {
                if (mutate == null) throw new ArgumentNullException("mutate");
                using (BackupDataGuard.Enter(directory))
                using (Mutex mutex = new Mutex(false, mutexName))
                {
                    Acquire(mutex);
                    try
                    {
                        OfficialQueryState state = LoadUnlocked();
                        DateTime now = DateTime.UtcNow;
                        if (measureTime && state.Job != null)
                            state.Job.SettleTiming(now, recoverTime);
                        bool autoBackup = PatentAutomaticBackup.Enabled(directory);
                        string before = autoBackup
                            ? PatentAutomaticBackup.QuerySignature(state) : "";
                        mutate(state);
                        if (measureTime && state.Job != null)
                            state.Job.ContinueTiming(now);
                        Validate(state);
                        WriteUnlocked(state);
                        if (autoBackup && before != PatentAutomaticBackup.QuerySignature(state))
                            PatentAutomaticBackup.MarkChanged(directory);
                        return state;
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            /// <summary>
            /// Callers must hold the mutex. A missing main file with a surviving backup is an
            /// error, so a fresh state is never built in place of recoverable data.
            /// </summary>
            OfficialQueryState LoadUnlocked()
            {
                if (!File.Exists(path))
                {
                    if (File.Exists(backup))
                        throw new IOException("查询状态主文件缺失，备份仍在；请先恢复备份。");
                    // A new state starts with one default account on a managed browser; it is
                    // returned, not saved.
                    OfficialQueryState created = new OfficialQueryState();
                    created.Accounts = new List<OfficialAccountProfile> {
                        new OfficialAccountProfile { Name = "主账号", ManagedBrowser = true }
                    };
                    return created;
                }
                // Size is checked before parsing, so an oversized file is never deserialized.
                if (new FileInfo(path).Length > MaxStateBytes)
                    throw new InvalidDataException("查询状态文件超过安全大小限制。");
                try
                {
                    using (FileStream stream = new FileStream(path, FileMode.Open,
                        FileAccess.Read, FileShare.Read))
                    {
                        OfficialQueryState value = (OfficialQueryState)Serializer.Deserialize(stream);
                        Validate(value);
                        return value;
                    }
                }
                catch (InvalidDataException) { throw; }
                catch (Exception ex)
                {
                    // Parse and validation failures become InvalidDataException; those thrown by
                    // Validate pass through unchanged.
                    throw new InvalidDataException("查询状态无法读取；原文件和备份均未修改。", ex);
                }
            }
            /// <summary>
            /// Callers must hold the mutex. The state is written to a uniquely named temporary file
            /// first, so a failure during serialization leaves the main file untouched.
            /// </summary>
            void WriteUnlocked(OfficialQueryState state)
            {
                Directory.CreateDirectory(directory);
                string temp = Path.Combine(directory,
                    "official-query-state." + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (FileStream stream = new FileStream(temp, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        Serializer.Serialize(stream, state);
                        // Flushing to disk before the swap keeps a crash from leaving a
                        // half-written file as the main copy.
                        stream.Flush(true);
                        // The size limit is checked after serializing but before the swap, so an
                        // oversized state never replaces the main file.
                        if (stream.Length > MaxStateBytes)
                            throw new InvalidDataException("查询状态超过安全大小限制，未写入。");
                    }
                    // File.Replace moves the current main file to .bak in the same step; the
                    // first-ever write has nothing to back up and simply moves the file.
                    if (File.Exists(path))
                        File.Replace(temp, path, backup);
                    else
                        File.Move(temp, path);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            /// <summary>
            /// Checks a backup state without taking the lock; like Validate, it may fill missing
            /// defaults on the object.
            /// </summary>
            internal static void ValidateBackup(OfficialQueryState value) { Validate(value); }
            /// <summary>
            /// Writes a supplied state as the main file under the same locks, and the replaced main
            /// file becomes the new .bak.
            /// </summary>
            internal void ReplaceBackup(OfficialQueryState value)
            {
                using (BackupDataGuard.Enter(directory))
                using (Mutex mutex = new Mutex(false, mutexName))
                {
                    Acquire(mutex);
                    try
                    {
                        Validate(value);
                        WriteUnlocked(value);
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            /// <summary>
            /// Accepts only schema version 1. Repairs missing Settings, SettingsSnapshot,
            /// AccountSessions and Items. Rejects more than 5 sessions, invalid or duplicate
            /// session ids, recovery attempts outside 0–2, resume attempts outside 0–3, more than
            /// 10,000 items, and blank or repeated application numbers.
            /// </summary>
            static void Validate(OfficialQueryState state)
            {
                if (state == null || state.SchemaVersion != 1)
                    throw new InvalidDataException("查询状态格式版本不受支持。");
                if (state.Settings == null) state.Settings = new OfficialQuerySettings();
                state.Settings.Validate();
                OfficialAccountProfile.ValidatePool(
                    OfficialAccountProfile.List(state), false);
                if (state.Job == null) return;
                if (state.Job.SettingsSnapshot == null)
                    state.Job.SettingsSnapshot = state.Settings.Copy();
                state.Job.SettingsSnapshot.Validate();
                if (state.Job.AccountSessions == null) state.Job.AccountSessions = new List<OfficialAccountSession>();
                if (state.Job.AccountSessions.Count > 5
                    || state.Job.AccountSessions.Any(s => s == null || !OfficialAccountProfile.ValidId(s.AccountId))
                    || state.Job.AccountSessions.Select(s => s.AccountId).Distinct().Count() != state.Job.AccountSessions.Count)
                    throw new InvalidDataException("并行账号会话记录无效，原文件未修改。");
                if (state.Job.Items == null) state.Job.Items = new List<OfficialQueryItem>();
                if (state.Job.AccountSessions.Any(s => s.RecoveryAttempts < 0 || s.RecoveryAttempts > 2))
                    throw new InvalidDataException("账号自动恢复次数记录无效，原文件未修改。");
                if (state.Job.AutomaticResumeAttempts < 0 || state.Job.AutomaticResumeAttempts > 3)
                    throw new InvalidDataException("后台恢复次数记录无效，原文件未修改。");
                if (state.Job.Items.Count > 10000)
                    throw new InvalidDataException("查询任务项目超过安全限制。");
                // Ordinal comparison is case-sensitive, so two numbers differing only in letter
                // case are not counted as duplicates.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (OfficialQueryItem item in state.Job.Items)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.ApplicationNumber)
                        || !seen.Add(item.ApplicationNumber))
                        throw new InvalidDataException("查询任务包含无效或重复申请号。");
                }
            }
            static void Acquire(Mutex mutex)
            {
                try
                {
                    // Waits up to 15 seconds for another holder, possibly in another process,
                    // before giving up with a timeout.
                    if (!mutex.WaitOne(TimeSpan.FromSeconds(15)))
                        throw new TimeoutException("查询状态正在由另一实例写入，请稍后重试。");
                }
                catch (AbandonedMutexException) { }
            }
        }
        [Serializable]
        public sealed partial class OfficialQueryDiagnosticEvent
        {
            /// <summary>
            /// Plain serializable record of one diagnostic event; the properties do no checking,
            /// and Sequence may be null.
            /// </summary>
            public DateTime TimeUtc { get; set; }
            public string JobId { get; set; }
            public string PatentKey { get; set; }
            public string RequestId { get; set; }
            public string RunId { get; set; }
            public long? Sequence { get; set; }
            public string EventName { get; set; }
            public string AccountId { get; set; }
        }
    }
}
