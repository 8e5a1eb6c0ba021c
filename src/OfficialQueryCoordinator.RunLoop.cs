/*
 * Resumes and runs an official query job whose progress is persisted through the state store.
 * PrepareResumeCore checks that a stored job may continue and settles items left in flight against
 * the patent ledger. It then requeues failed items according to the block reason and refreshes the
 * settings snapshot. RunLoopAsync then claims pending items one at a time, or hands off to
 * RunParallelAsync. RunParallelAsync starts one child coordinator per account and runs their
 * RunLaneAsync loops together, then decides the job's final status from what the lanes left in the
 * stored state. Each step re-reads stored state and honours the shared pause and cancel flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PatentRuntime {
    public static partial class ProgramCore {
#region OfficialQuery
        public sealed partial class OfficialQueryCoordinator {
            /// <summary>
            /// acknowledgeBlock means the user explicitly confirmed the official site's state, and
            /// background marks an automatic resume. The ledger is loaded once, before the state
            /// update, so that interrupted items can be settled against saved patent records. Every
            /// check throws before anything in the job is changed.
            /// </summary>
            private OfficialQueryState PrepareResumeCore(bool acknowledgeBlock, bool background) {
                var ledger = store.Load();
                // Captured inside the update delegate so the queue record written afterwards can
                // show the status the job left.
                string previousStatus = null;
                var state = UpdateState(current => {
                    var job = current.Job;
                    if (job == null || IsTerminal(job.Status)) throw new InvalidOperationException("当前没有可继续的查询任务。");
                    // Background resumes need BackgroundResumeEligible to pass, but they skip the
                    // manual wait and acknowledgement checks below.
                    if (background && !BackgroundResumeEligible(current, DateTime.UtcNow, true))
                        throw new InvalidOperationException("任务尚未满足后台恢复条件，已保留原进度。");
                    // Computed from the state before any mutation, and stored on the job only when
                    // this is a background resume.
                    var nextBackgroundResume = background ? (DateTime?)BackgroundResumeAtUtc(current) : null;
                    previousStatus = job.Status;
                    if (job.Status == "blocked") {
                        // A manual resume cannot start before BlockUntilUtc passes, even if
                        // acknowledged.
                        if (!background && job.BlockUntilUtc.HasValue && DateTime.UtcNow < job.BlockUntilUtc.Value)
                            throw new InvalidOperationException("官网要求的等待时间尚未结束。");
                        // Without acknowledgement, a manual resume passes only if the login state
                        // allows automatic resumption or the block is a rate limit with a known
                        // end. For example, "rate_limited" with BlockUntilUtc set passes, while an
                        // unacknowledged "permission_denied" throws.
                        if (!background && !acknowledgeBlock && !OfficialLoginStates.CanResumeAutomatically(
                            job.BlockReason, current.Settings.AutoLoginRecovery)
                            && !(job.BlockReason == "rate_limited" && job.BlockUntilUtc.HasValue))
                            throw new InvalidOperationException("请先核对官网状态，再明确继续此任务。");
                    }
                    // Must run while job.Status is still "blocked", because
                    // RenewLoginTargetTracking acts only on blocked, acknowledged jobs and the
                    // status is rewritten further down.
                    RenewLoginTargetTracking(job, acknowledgeBlock);
                    // Every in-flight item becomes succeeded, failed or unknown here, so none
                    // stays claimed and none counts as pending in the status decision below.
                    ReconcileInFlight(job, ledger);
                    // The snapshot takes the current auto-login setting before the requeue
                    // branches run; it is assigned again with the other settings below.
                    job.SettingsSnapshot.AutoLoginRecovery = current.Settings.AutoLoginRecovery;
                    // With automatic login recovery on, pending items not awaiting an
                    // authentication recheck lose their retry-only marking and trigger.
                    if (current.Settings.AutoLoginRecovery)
                        foreach (var item in job.Items.Where(i => i.Status == "pending"
                            && !i.AuthenticationRecheckRequested)) {
                            item.AuthenticationRetryOnly = false;
                            item.AuthenticationTrigger = "";
                        }
                    if (job.Status == "blocked") {
                        if (background) {
                            // A background resume requeues every failed item that
                            // BackgroundRetryable accepts. It also clears the attempted-account
                            // list and the switch flag so failover can try every account again.
                            foreach (var item in job.Items.Where(i => i.Status == "failed"
                                && BackgroundRetryable(i.ResultCode, current.Settings.AutoLoginRecovery,
                                    job.BlockUntilUtc.HasValue))) {
                                item.Status = "pending"; item.AuthenticationRetryOnly = false;
                                item.AuthenticationRecheckRequested = false; item.AuthenticationTrigger = "";
                                item.ResultCode = ""; item.FinishedAtUtc = null;
                                item.AccountSwitchUsed = false; item.AttemptedAccountIds = new List<string>();
                            }
                        } else if ((acknowledgeBlock || OfficialLoginStates.CanResumeAutomatically(
                            job.BlockReason, current.Settings.AutoLoginRecovery))
                            && OfficialLoginStates.IsTargetRecoveryFailure(job.BlockReason)) {
                            if (!RequeueTargetRecovery(job))
                                throw new InvalidOperationException("未找到原浏览器阻断项，任务已保留，请查看失败记录。");
                        } else if (acknowledgeBlock && job.SettingsSnapshot.ParallelAccounts &&
                            new[] { "http_400", "service_400", "http_412", "service_412",
                                "permission_denied" }.Contains(job.BlockReason)) {
                            foreach (var item in job.Items.Where(i => i.Status == "failed"
                                && i.ResultCode == job.BlockReason)) {
                                item.Status = "pending"; item.ResultCode = ""; item.FinishedAtUtc = null;
                                item.AuthenticationRetryOnly = false;
                                item.AuthenticationRecheckRequested = false; item.AuthenticationTrigger = "";
                            }
                        } else if (job.BlockReason == "account_pool_limited") {
                            // Only the most recently listed failed item is requeued. Its account
                            // history is reset so the pool is tried afresh, but FinishedAtUtc is
                            // left as it was.
                            var item = job.Items.LastOrDefault(i => i.Status == "failed"
                                && i.ResultCode == "account_pool_limited");
                            if (item != null) {
                                item.Status = "pending"; item.ResultCode = ""; item.AccountSwitchUsed = false;
                                item.AttemptedAccountIds = new List<string>();
                            }
                        } else if (job.BlockReason == "scheduler_write_failed") {
                            // As with the pool limit, only the last item that failed on the
                            // scheduler write goes back to pending.
                            var item = job.Items.LastOrDefault(i => i.Status == "failed"
                                && i.ResultCode == "scheduler_write_failed");
                            if (item != null) { item.Status = "pending"; item.ResultCode = ""; item.FinishedAtUtc = null; }
                        } else RequeueAuthentication(job, true, false);
                    }
                    // The current pacing, batch and login settings overwrite those saved when the
                    // job was created, so the resumed run follows them.
                    job.SettingsSnapshot.AutoLoginRecovery = current.Settings.AutoLoginRecovery;
                    job.SettingsSnapshot.UseInstalledLoginAction = current.Settings.UseInstalledLoginAction;
                    job.SettingsSnapshot.AutoAccountFailover = current.Settings.AutoAccountFailover;
                    job.SettingsSnapshot.RequestGapSeconds = current.Settings.RequestGapSeconds;
                    job.SettingsSnapshot.RequestPacingVersion = current.Settings.RequestPacingVersion;
                    job.SettingsSnapshot.BatchSize = current.Settings.BatchSize;
                    job.SettingsSnapshot.BatchPauseSeconds = current.Settings.BatchPauseSeconds;
                    // The job runs again if an item is pending, if a lane awaits recovery of its
                    // own failed item, or if an unused automatic recheck is still possible for an
                    // eligible failed item. Otherwise it completes. For example, if every item
                    // finished, MaxServerRetries is 0 and no lane is recovering, the result is
                    // "completed".
                    job.Status = job.Items.Any(item => item.Status == "pending")
                        || (job.AccountSessions.Any(lane =>
                            lane.RecoveryNotBeforeUtc.HasValue
                            && job.Items.Any(item => item.ApplicationNumber == lane.RecoveryItemNumber
                                && item.AccountId == lane.AccountId && item.Status == "failed")))
                        || (!job.AutomaticRecheckStarted && job.SettingsSnapshot.MaxServerRetries > 0
                        && job.Items.Any(i => i.Status == "failed" && i.AutoRecheckEligible
                            && !i.AutoRecheckUsed)) ? "running" : "completed";
                    // The block is cleared whichever status was chosen.
                    job.BlockReason = ""; job.BlockUntilUtc = null;
                    job.UpdatedAtUtc = DateTime.UtcNow;
                    if (background) {
                        // The attempt count and the not-before time precomputed above let
                        // background eligibility space out later automatic resumes.
                        job.AutomaticResumeAttempts++;
                        job.LastAutomaticResumeAtUtc = job.UpdatedAtUtc;
                        job.BackgroundResumeNotBeforeUtc = nextBackgroundResume;
                    }
                }, true);
                // Written after UpdateState returns, so it is recorded only if the delegate did
                // not throw.
                RecordQueue(state.Job, "queue_transition",
                    acknowledgeBlock ? "resume_acknowledged" : "resume_unacknowledged",
                    previousStatus, null);
                return state;
            }

            /// <summary>
            /// Acts only when a blocked job was acknowledged. Each parallel lane with a known
            /// browser environment, an opener tab and at least one authentication-triggered item of
            /// its own account gets ten more minutes of login tracking.
            /// </summary>
            private static void RenewLoginTargetTracking(OfficialQueryJob job, bool acknowledged) {
                if (acknowledged && job.Status == "blocked" && job.SettingsSnapshot.ParallelAccounts) {
                    foreach (var lane in job.AccountSessions ?? new List<OfficialAccountSession>())
                        if (lane.Session != null && lane.Session.EnvironmentKnown
                            && lane.Session.LoginOpenerTabId > 0
                            && job.Items.Any(i => i.AccountId == lane.AccountId
                                && OfficialLoginStates.IsAuthentication(i.AuthenticationTrigger)))
                            lane.Session.LoginTrackingUntilUtc = DateTime.UtcNow.AddMinutes(10);
                }
                // The job-level browser session is checked separately against all items, so a
                // parallel job can renew both.
                if (acknowledged && job.Status == "blocked" && job.BrowserSession != null
                    && job.BrowserSession.EnvironmentKnown && job.BrowserSession.LoginOpenerTabId > 0
                    && job.Items.Any(i => OfficialLoginStates.IsAuthentication(
                        i.AuthenticationTrigger)))
                    job.BrowserSession.LoginTrackingUntilUtc = DateTime.UtcNow.AddMinutes(10);
            }

            /// <summary>
            /// Only errors or verifications stamped at or after the attempt start count, with the
            /// job's creation time used when no start was saved. A verification wins ties. For
            /// example, a start at 10:00 with verified 10:05 and error 10:03 gives succeeded.
            /// Verified 09:59 with error 10:05 gives failed with LastQueryError, or "unknown" when
            /// that is null.
            /// </summary>
            private static void ReconcileInFlight(OfficialQueryJob job, PatentLedger ledger) {
                foreach (var item in job.Items.Where(value => value.Status == "in_flight")) {
                    // The ledger number is normalized but the item's is compared as stored, so
                    // item numbers are expected to be normalized already.
                    var record = ledger.Patents.FirstOrDefault(p => PatentStore.NormalizeApplicationNumber(
                        p.ApplicationNumber) == item.ApplicationNumber);
                    var started = item.AttemptStartedAtUtc ?? job.CreatedAtUtc;
                    var verified = record != null && record.LastVerifiedAtUtc.HasValue
                        && record.LastVerifiedAtUtc.Value >= started ? record.LastVerifiedAtUtc.Value : DateTime.MinValue;
                    var errored = record != null && record.LastQueryErrorAtUtc.HasValue
                        && record.LastQueryErrorAtUtc.Value >= started ? record.LastQueryErrorAtUtc.Value : DateTime.MinValue;
                    if (verified > DateTime.MinValue && verified >= errored) {
                        item.Status = "succeeded"; item.ResultCode = "reconciled_success";
                    } else if (errored > DateTime.MinValue) {
                        item.Status = "failed"; item.ResultCode = record.LastQueryError ?? "unknown";
                    } else {
                        // No usable record means the outcome cannot be told, so the item is marked
                        // unknown rather than pending.
                        item.Status = "unknown"; item.ResultCode = "interrupted_unknown";
                    }
                    item.FinishedAtUtc = DateTime.UtcNow;
                }
            }

            /// <summary>
            /// The parallel choice is read from the stored settings snapshot. The serial loop
            /// re-reads state every pass: cancellation, a job swap, "cancelling", a finished or
            /// blocked job and a pause are each checked before any work is claimed.
            /// </summary>
            private async Task<OfficialQueryProgress> RunLoopAsync(string jobId) {
                if (stateStore.Load().Job.SettingsSnapshot.ParallelAccounts)
                    return await RunParallelAsync(jobId).ConfigureAwait(false);
                while (true) {
                    if (cancelRequested) return FinishJob(jobId, "cancelled", true);
                    var current = stateStore.Load();
                    if (current.Job == null || current.Job.Id != jobId)
                        throw new InvalidOperationException("查询任务状态已变化，已停止继续请求。");
                    if (current.Job.Status == "cancelling") return FinishJob(jobId, "cancelled", true);
                    // A completed or blocked job returns its progress without calling FinishJob.
                    if (current.Job.Status == "completed" || current.Job.Status == "blocked")
                        return OfficialQueryProgress.FromState(current, true);
                    if (current.Job.Status == "pausing") return FinishJob(jobId, "paused", false);
                    if (pauseRequested) return FinishJob(jobId, "paused", false);

                    // Items are worked in list order.
                    var next = current.Job.Items.FirstOrDefault(item => item.Status == "pending");
                    if (next == null) {
                        // When nothing is pending, a scheduled automatic recheck may requeue
                        // failed items, which the next pass picks up.
                        if (TryScheduleAutomaticRecheck(jobId)) continue;
                        return FinishJob(jobId, "completed", false);
                    }
                    if (ShouldSkipChangedItem(current.Job, next)) continue;
                    // A null NextAllowedAtUtc means no pacing wait; otherwise the loop sleeps and
                    // re-reads state before trying to claim.
                    var allowedAt = NextAllowedAtUtc(current) ?? DateTime.MinValue;
                    if (DateTime.UtcNow < allowedAt) { await WaitWithControlAsync(allowedAt).ConfigureAwait(false); continue; }

                    // The claim repeats the pause, cancel and job checks inside the update, so a
                    // pause arriving after the read above is not overridden. In that case nothing
                    // changes and the claimed-item check below loops back.
                    var claimed = UpdateState(state => {
                        if (pauseRequested || cancelRequested || state.Job == null || state.Job.Id != jobId || state.Job.Status != "running") return;
                        var item = FindPending(state, jobId, next.ApplicationNumber);
                        item.Status = "in_flight";
                        item.AttemptStartedAtUtc = DateTime.UtcNow;
                        state.Job.UpdatedAtUtc = DateTime.UtcNow;
                    }, false);
                    var claimedItem = claimed.Job == null ? null : claimed.Job.Items.FirstOrDefault(item => item.ApplicationNumber == next.ApplicationNumber);
                    // If the item was not moved to in_flight, the loop re-reads state, where the
                    // pause or cancel branch ends it.
                    if (claimedItem == null || claimedItem.Status != "in_flight") continue;
                    diagnosticAttemptedCount++; RecordItem(claimed.Job, claimedItem, "item_started");
                    Publish(claimed);
                    // The query gets a copy of the settings snapshot.
                    await QueryOneAsync(jobId, next.ApplicationNumber, claimed.Job.SettingsSnapshot.Copy()).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// A resume keeps the exact account group it started with: two to five sessions,
            /// matching ParallelAccountCount, with no repeated account. For example, three sessions
            /// sharing one id give a distinct count of 2, which differs from 3, so it throws.
            /// </summary>
            private async Task<OfficialQueryProgress> RunParallelAsync(string jobId) {
                var startState = stateStore.Load();
                var startSessions = startState.Job.AccountSessions ?? new List<OfficialAccountSession>();
                if (startSessions.Count < 2 || startSessions.Count > 5
                    || startSessions.Count != startState.Job.SettingsSnapshot.ParallelAccountCount
                    || startSessions.Select(s => s.AccountId).Distinct().Count() != startSessions.Count)
                    throw new InvalidDataException("并行任务账号与原路数不一致，原任务已保留。");
                // Every session's account must still exist and be enabled; a disabled or removed
                // one makes the counts differ.
                var resumeProfiles = OfficialAccountProfile.List(startState)
                    .Where(p => startSessions.Any(s => s.AccountId == p.Id) && p.Enabled)
                    .ToList();
                if (resumeProfiles.Count != startSessions.Count)
                    throw new InvalidDataException("原并行账号已停用或移除，请恢复原账号后继续；原任务已保留。");
                OfficialAccountProfile.ValidateParallelGroup(resumeProfiles);
                // Bridge-timeout counters reset on every start. Lanes without a scheduled recovery
                // lose their block reason and recovery state, while lanes with one keep it so
                // RunLaneAsync can wait and retry.
                UpdateState(current => {
                    if (current.Job == null || current.Job.Id != jobId) throw new InvalidOperationException("并行任务已变化。");
                    foreach (var lane in current.Job.AccountSessions) {
                        lane.ConsecutiveBridgeTimeouts = 0;
                        if (!lane.RecoveryNotBeforeUtc.HasValue) {
                            lane.QueryBlockReason = ""; lane.RecoveryAttempts = 0; lane.RecoveryItemNumber = "";
                        }
                    }
                }, false);
                // Each child coordinator is built with this coordinator as parent and one account
                // id; the lanes field holds them while they run.
                lanes = startSessions.Select(s => new OfficialQueryCoordinator(this, s.AccountId)).ToArray();
                try {
                    while (true) {
                        // Every lane runs on the thread pool, and this waits until all of them
                        // have returned.
                        await Task.WhenAll(lanes.Select(lane => Task.Run(() => lane.RunLaneAsync(jobId))))
                            .ConfigureAwait(false);
                        // Once all lanes stop, the outcome comes from stored state and flags, in
                        // order: cancelled, blocked, then paused.
                        var final = stateStore.Load();
                        if (cancelRequested || final.Job.Status == "cancelling") return FinishJob(jobId, "cancelled", true);
                        if (final.Job.Status == "blocked") return OfficialQueryProgress.FromState(final, true);
                        if (pauseRequested || final.Job.Status == "pausing" || final.Job.Status == "paused")
                            return FinishJob(jobId, "paused", false);
                        // Pending work with every lane stopped means some lane was suspended. The
                        // first reason other than the bridge code is preferred, so lane reasons
                        // "", "browser_bridge_unavailable" and "http_412" block the job as
                        // "http_412".
                        if (final.Job.Items.Any(i => i.Status == "pending")) {
                            var reason = final.Job.AccountSessions.Select(s => s.QueryBlockReason)
                                .FirstOrDefault(code => !string.IsNullOrEmpty(code) && code != "browser_bridge_unavailable")
                                ?? "browser_bridge_unavailable";
                            var next = UpdateState(current => {
                                current.Job.Status = "blocked";
                                current.Job.BlockReason = reason;
                                current.Job.UpdatedAtUtc = DateTime.UtcNow;
                            }, false);
                            RecordQueue(next.Job, "queue_blocked", reason, "running");
                            Publish(next);
                            return OfficialQueryProgress.FromState(next, true);
                        }
                        // With no pending items, a scheduled recheck sends the lanes round again;
                        // otherwise the job completes.
                        if (!TryScheduleAutomaticRecheck(jobId))
                            return FinishJob(jobId, "completed", false);
                    }
                } finally {
                    // Runs on every exit, including exceptions, so no child keeps its running flag
                    // and lanes is cleared.
                    foreach (var lane in lanes) lane.running = false;
                    lanes = null;
                }
            }

            /// <summary>
            /// Runs on a child coordinator, and its account is the lane's own laneAccountId,
            /// compared without regard to case. Sessions and items are matched on that id; a lane
            /// takes pending items that no account has claimed yet or that it claimed itself.
            /// </summary>
            private async Task RunLaneAsync(string jobId) {
                try {
                while (!pauseRequested && !cancelRequested) {
                    var current = stateStore.Load();
                    if (current.Job == null || current.Job.Id != jobId)
                        throw new InvalidOperationException("并行任务已变化。");
                    if (current.Job.Status != "running") return;
                    var mine = current.Job.AccountSessions.First(s => s.AccountId.Equals(
                        laneAccountId, StringComparison.OrdinalIgnoreCase));
                    // A blocked lane exits unless a recovery time is set and fewer than two
                    // attempts were used; otherwise it waits, then retries its recovery item.
                    if (!string.IsNullOrEmpty(mine.QueryBlockReason)) {
                        if (!mine.RecoveryNotBeforeUtc.HasValue || mine.RecoveryAttempts >= 2) return;
                        await WaitWithControlAsync(mine.RecoveryNotBeforeUtc.Value).ConfigureAwait(false);
                        bool recovered = false;
                        // The retry counts the attempt, pushes the next recovery time out by
                        // LoginWaitMinutes (SafeDouble is passed 30 with it), drops the session,
                        // requeues the item and clears the lane's reason. After the second retry
                        // RecoveryAttempts is 2, so a further block ends the lane.
                        var recoveredState = UpdateState(state => {
                            var session = state.Job.AccountSessions.First(s => s.AccountId
                                .Equals(laneAccountId, StringComparison.OrdinalIgnoreCase));
                            var item = state.Job.Items.FirstOrDefault(i => i.ApplicationNumber
                                == session.RecoveryItemNumber && string.Equals(i.AccountId,
                                    laneAccountId, StringComparison.OrdinalIgnoreCase));
                            if (item == null || session.RecoveryNotBeforeUtc == null) return;
                            session.RecoveryAttempts++;
                            session.RecoveryNotBeforeUtc = DateTime.UtcNow.AddMinutes(
                                SafeDouble(() => state.Settings.LoginWaitMinutes, 30));
                            session.Session = null; item.Status = "pending"; item.ResultCode = "";
                            item.ListItem = null; item.FinishedAtUtc = null; session.QueryBlockReason = "";
                            recovered = true;
                        }, false);
                        if (recovered) {
                            RecordQueue(recoveredState.Job, "queue_transition", "account_recovery_retry",
                                "running");
                            Publish(recoveredState);
                        }
                        // Loops back to re-read state whether or not the recovery applied.
                        continue;
                    }
                    // Only pending items unclaimed or assigned to this lane's account are taken.
                    var next = current.Job.Items.FirstOrDefault(item => item.Status == "pending"
                        && (string.IsNullOrEmpty(item.AccountId) || string.Equals(item.AccountId, laneAccountId,
                            StringComparison.OrdinalIgnoreCase)));
                    if (next == null) return;
                    if (ShouldSkipChangedItem(current.Job, next)) continue;
                    // The item retry time, recheck time, background resume time and global rate
                    // limit are each waited out, and each wait re-reads state before continuing.
                    if (next.RetryNotBeforeUtc.HasValue && next.RetryNotBeforeUtc.Value > DateTime.UtcNow) {
                        await WaitWithControlAsync(next.RetryNotBeforeUtc.Value).ConfigureAwait(false); continue;
                    }
                    if (current.Job.AutomaticRecheckNotBeforeUtc.HasValue &&
                        current.Job.AutomaticRecheckNotBeforeUtc.Value > DateTime.UtcNow) {
                        await WaitWithControlAsync(current.Job.AutomaticRecheckNotBeforeUtc.Value)
                            .ConfigureAwait(false); continue;
                    }
                    if (current.Job.BackgroundResumeNotBeforeUtc.HasValue &&
                        current.Job.BackgroundResumeNotBeforeUtc.Value > DateTime.UtcNow) {
                        await WaitWithControlAsync(current.Job.BackgroundResumeNotBeforeUtc.Value)
                            .ConfigureAwait(false); continue;
                    }
                    if (current.RateLimitUntilUtc.HasValue &&
                        current.RateLimitUntilUtc.Value > DateTime.UtcNow) {
                        await WaitWithControlAsync(current.RateLimitUntilUtc.Value).ConfigureAwait(false);
                        continue;
                    }
                    // A completed batch pauses every lane for the batch pause.
                    var allowedAt = NextAllowedAtUtc(current) ?? DateTime.MinValue;
                    if (DateTime.UtcNow < allowedAt) { await WaitWithControlAsync(allowedAt).ConfigureAwait(false); continue; }
                    string claimedNumber = null;
                    // The claim repeats the checks and picks the target again inside the update,
                    // so the claimed item can differ from the one read above.
                    var claimed = UpdateState(state => {
                        if (pauseRequested || cancelRequested || state.Job == null || state.Job.Id != jobId
                            || state.Job.Status != "running") return;
                        var session = state.Job.AccountSessions.First(s => s.AccountId.Equals(
                            laneAccountId, StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrEmpty(session.QueryBlockReason)) return;
                        var target = state.Job.Items.FirstOrDefault(item => item.Status == "pending"
                            && (string.IsNullOrEmpty(item.AccountId) || string.Equals(item.AccountId, laneAccountId,
                                StringComparison.OrdinalIgnoreCase)));
                        if (target == null) return;
                        // With a batch pause, a full batch claims nothing more until none of it is
                        // in flight and the pause after its last finish has passed; then a new
                        // batch starts. The item belongs to the claiming lane from now on.
                        if (state.Job.ParallelBatchClaimed >= state.Job.SettingsSnapshot.BatchSize) {
                            if (state.Job.SettingsSnapshot.BatchPauseSeconds > 0) {
                                if (state.Job.Items.Any(item => item.Status == "in_flight")) return;
                                if (DateTime.UtcNow < (NextAllowedAtUtc(state) ?? DateTime.MinValue)) return;
                            }
                            state.Job.ParallelBatchClaimed = 0;
                        }
                        target.AccountId = laneAccountId;
                        state.Job.ParallelBatchClaimed++;
                        target.Status = "in_flight";
                        target.AttemptStartedAtUtc = DateTime.UtcNow;
                        state.Job.UpdatedAtUtc = DateTime.UtcNow;
                        claimedNumber = target.ApplicationNumber;
                    }, false);
                    // When nothing was claimed, a 100 ms pause keeps the lane from spinning before
                    // it re-reads state, where a batch pause is waited out with the other waits.
                    if (claimedNumber == null) { await Task.Delay(100).ConfigureAwait(false); continue; }
                    // Lanes run concurrently and share the parent's counter, so the increment is
                    // atomic.
                    Interlocked.Increment(ref parent.diagnosticAttemptedCount);
                    RecordItem(claimed.Job, claimed.Job.Items.First(item =>
                        item.ApplicationNumber == claimedNumber), "item_started");
                    Publish(claimed);
                    await QueryOneAsync(jobId, claimedNumber,
                        claimed.Job.SettingsSnapshot.Copy()).ConfigureAwait(false);
                    bool suspended = false;
                    // A block reason with no recovery time suspends the lane; a block with a
                    // recovery time is handled at the top of the next pass.
                    var afterAttempt = UpdateState(state => {
                        var session = state.Job.AccountSessions.First(s => s.AccountId.Equals(
                            laneAccountId, StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrEmpty(session.QueryBlockReason)
                            && !session.RecoveryNotBeforeUtc.HasValue) suspended = true;
                    }, false);
                    // The checkpoint event records the bridge as unavailable and the write as
                    // preserved before the lane exits.
                    if (suspended) {
                        requestScope.Diagnostic(new OfficialQueryDiagnosticEvent { EventName = "checkpoint",
                            Stage = "session", RawState = "browser_bridge_unavailable",
                            DecisionCode = "browser_bridge_unavailable", Outcome = "failure",
                            WriteResult = "preserved" });
                        Publish(afterAttempt); return;
                    }
                }
                } catch {
                    // Any exception sets pauseRequested and is rethrown, so it surfaces through
                    // the Task.WhenAll in RunParallelAsync.
                    pauseRequested = true;
                    throw;
                }
            }
        }
#endregion
    }
}
