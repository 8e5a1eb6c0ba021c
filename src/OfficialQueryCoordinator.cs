/*
 * Runs batch checks of patent fees against the official office and keeps the job's state on disk.
 * Each public run (start, resume, background resume, authentication retry) takes the worker lock
 * through BeginRun and builds or changes the persisted job on a pool thread. It then publishes
 * progress, runs RunLoopAsync for that job id and releases the lock in EndRun. Every change to the
 * state goes through UpdateState, and progress is rebuilt from a fresh load rather than cached.
 * The private constructor makes per-account lane coordinators that share the owner's diagnostics,
 * pass pause and cancel requests upward and republish the owner's state when they report progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime {
    public static partial class ProgramCore {
        /// <summary>
        /// What LoadSnapshot read: whether a queue run is active and the stored job.
        /// </summary>
        public sealed class OfficialQuerySnapshot {
            public bool Running;
            public OfficialQueryJob Job;
        }

        public sealed partial class OfficialQueryCoordinator {
            private readonly object gate = new object();
            /// <summary>
            /// Starts as an already completed task, so WaitForIdleAsync returns true at once before
            /// any run has begun; it is read under gate because it can be replaced.
            /// </summary>
            private TaskCompletionSource<bool> idle = CompletedIdle();
            private string currentStage = "";
            private string diagnosticOperation = "";
            private string diagnosticInterruptionDecision = "";
            /// <summary>
            /// Reads true if this instance or any ancestor asked for a pause. Setting true also
            /// sets it on the parent, so a pause raised in a lane reaches the owner. Setting false
            /// clears only the local flag.
            /// </summary>
            private bool pauseRequested {
                get { return localPauseRequested || (parent != null && parent.pauseRequested); }
                set { localPauseRequested = value; if (value && parent != null) parent.pauseRequested = true; }
            }
            /// <summary>
            /// Works the same way as the pause flag: a cancel in a lane is passed up to its owner,
            /// and clearing the flag never clears an ancestor's request.
            /// </summary>
            private bool cancelRequested {
                get { return localCancelRequested || (parent != null && parent.cancelRequested); }
                set { localCancelRequested = value; if (value && parent != null) parent.cancelRequested = true; }
            }

            public OfficialQueryJob LatestJob {
                get { return latestJob; }
            }
            public bool WorkerActive {
                get { return IsWorkerActive(); }
            }
            public event Action<OfficialQueryProgress> ProgressChanged;

            /// <summary>
            /// Both arguments are required. The state store, diagnostics, HTTP scheduler and worker
            /// lock file are all placed in the store's data directory. The synchronization context
            /// is whatever is current at construction, which is null when built on a pool thread.
            /// </summary>
            public OfficialQueryCoordinator(PatentStore patentStore, Func<string, OfficialQuerySettings, CancellationToken, Task<CnipaFeeQueryResult>> query) {
                if (patentStore == null) {
                    throw new ArgumentNullException("patentStore");
                }
                if (query == null) {
                    throw new ArgumentNullException("query");
                }
                store = patentStore;
                queryAsync = query;
                stateStore = new OfficialQueryStateStore(store.DataDirectory);
                diagnostics = new OfficialQueryDiagnostics(store.DataDirectory);
                httpScheduler = new OfficialHttpScheduler(store.DataDirectory, null);
                workerLockPath = Path.Combine(store.DataDirectory, "official-query-worker.lock");
                callbackContext = SynchronizationContext.Current;
            }

            /// <summary>
            /// Chains to the public constructor, then replaces diagnostics with the owner's shared
            /// instance and the scheduler with one keyed by accountId. running is true here, and
            /// UpdateState passes it to every store update.
            /// </summary>
            private OfficialQueryCoordinator(OfficialQueryCoordinator owner, string accountId) : this(owner.store, owner.queryAsync) {
                parent = owner;
                laneAccountId = accountId;
                running = true;
                diagnostics = owner.diagnostics;
                httpScheduler = new OfficialHttpScheduler(store.DataDirectory, accountId);
                diagnosticOperation = owner.diagnosticOperation;
                // Any progress raised by the lane republishes the owner's freshly loaded state, so
                // listeners on the owner see lane activity.
                ProgressChanged += delegate { owner.Publish(owner.stateStore.Load()); };
            }

            public OfficialQuerySettings LoadSettings() {
                // Returns a copy, so callers can edit it without touching the loaded state.
                return stateStore.Load().Settings.Copy();
            }

            public void SaveSettings(OfficialQuerySettings settings) {
                if (settings == null) {
                    throw new ArgumentNullException("settings");
                }
                // Persists a normalized copy: the gap becomes the effective gap, the pacing
                // version is forced to 1 and FeesOnly is always cleared. Validate runs before
                // UpdateState, so invalid settings throw before any write.
                OfficialQuerySettings copy = settings.Copy();
                copy.RequestGapSeconds = settings.EffectiveRequestGapSeconds;
                copy.RequestPacingVersion = 1; copy.FeesOnly = false; copy.Validate();
                UpdateState(delegate(OfficialQueryState state) {
                    state.Settings = copy;
                });
            }

            public OfficialQueryProgress GetProgress() {
                OfficialQueryState state = stateStore.Load();
                latestJob = state.Job;
                bool active = IsWorkerActive();
                OfficialQueryProgress progress = OfficialQueryProgress.FromState(state, active);
                // A saved active status with no live worker means the run ended without recording
                // a final status. It is shown as interrupted, but the saved state is left as it
                // is.
                if ((progress.Status == "running" || progress.Status == "pausing" || progress.Status == "cancelling") && !active) {
                    progress.Status = "interrupted";
                }
                progress.NextAllowedAtUtc = NextAllowedAtUtc(state);
                ApplyCurrentStage(progress);
                return progress;
            }

            public OfficialQueryJob ReadJob() {
                return stateStore.Load().Job;
            }

            /// <summary>
            /// Running reports this coordinator's own run, so a window can wait for its queries to
            /// end; Job is the stored job as it is now.
            /// </summary>
            public OfficialQuerySnapshot LoadSnapshot() {
                bool active; lock (gate) active = running;
                return new OfficialQuerySnapshot { Running = active, Job = stateStore.Load().Job };
            }

            internal static bool BackgroundRetryable(string code, bool loginEnabled, bool hasDeadline) {
                // A busy bridge is always retryable. Rate or account-pool limits are retryable
                // only when a deadline is known. Browser, target page and slider failures are
                // retryable only with automatic login recovery on. Every other code is not
                // retryable.
                if (code == "query_bridge_busy") {
                    return true;
                }
                if (code == "rate_limited" || code == "account_pool_limited") {
                    return hasDeadline;
                }
                return loginEnabled && new[] { "browser_disconnected", "connection_metadata_unavailable", "managed_browser_unavailable",
                    "browser_launch_failed", "no_target_tab", "query_list_required", "target_lookup_failed", "target_window_changed",
                    "target_url_unsupported", "ambiguous_target_tabs", "ambiguous_login_tabs", "target_page_load_timeout",
                    "target_page_loading", "page_loading", "slider_loading", "slider_unavailable",
                    "slider_low_confidence", "slider_retries_exhausted" }.Contains(code);
            }

            /// <summary>
            /// Backoff is counted from the later of UpdatedAtUtc and the last automatic resume. For
            /// example, 0 attempts waits 30 s, 1 attempt 60 s, and 2 or more attempts 120 s,
            /// because the shift is capped at 2. The result is then moved out to the latest block
            /// deadline, rate-limit deadline or not-before time.
            /// </summary>
            internal static DateTime BackgroundResumeAtUtc(OfficialQueryState state) {
                OfficialQueryJob job = state.Job; DateTime value = job.UpdatedAtUtc;
                if (job.LastAutomaticResumeAtUtc.HasValue && job.LastAutomaticResumeAtUtc.Value > value) value = job.LastAutomaticResumeAtUtc.Value;
                // Keeps AddSeconds below from overflowing; the most it adds is 120 s, far inside
                // the 10-minute margin.
                if (value > DateTime.MaxValue.AddMinutes(-10)) return DateTime.MaxValue;
                value = value.AddSeconds(30 * (1 << Math.Max(0, Math.Min(2, job.AutomaticResumeAttempts))));
                if (job.BlockUntilUtc.HasValue && job.BlockUntilUtc.Value > value) value = job.BlockUntilUtc.Value;
                if (state.RateLimitUntilUtc.HasValue && state.RateLimitUntilUtc.Value > value) value = state.RateLimitUntilUtc.Value;
                if (job.BackgroundResumeNotBeforeUtc.HasValue && job.BackgroundResumeNotBeforeUtc.Value > value) value = job.BackgroundResumeNotBeforeUtc.Value;
                return value;
            }

            internal static bool BackgroundResumeEligible(OfficialQueryState state, DateTime now, bool allowWaiting = false) {
                OfficialQueryJob job = state.Job;
                // Allows only attempt counts 0 to 2, so there are at most three automatic resumes,
                // and only for blocked, interrupted or running jobs.
                if (job == null || job.AutomaticResumeAttempts >= 3 || job.AutomaticResumeAttempts < 0
                        || !new[] { "blocked", "interrupted", "running" }.Contains(job.Status)) {
                    return false;
                }
                // One item with an uncertain or in-flight outcome, a pending authentication
                // recheck, or a result that needs manual or account action stops all automatic
                // resume.
                if (job.Items.Any(i => i.Status == "unknown" || i.Status == "in_flight" || i.AuthenticationRecheckRequested
                        || new[] { "manual_verification", "credentials_rejected", "login_environment_rejected",
                            "query_authentication_rejected", "login_submission_unknown", "slider_result_unknown",
                            "bridge_failed", "permission_denied", "http_412", "service_412" }.Contains(i.ResultCode))) {
                    return false;
                }
                // allowWaiting skips the backoff check, so eligibility can be reported before the
                // resume time is reached.
                if (!allowWaiting && now < BackgroundResumeAtUtc(state)) return false;
                // A blocked job needs a retryable block reason and at least one failed item with
                // that same code. Other statuses need at least one pending item.
                if (job.Status == "blocked") return BackgroundRetryable(job.BlockReason, state.Settings.AutoLoginRecovery, job.BlockUntilUtc.HasValue)
                        && job.Items.Any(i => i.Status == "failed" && i.ResultCode == job.BlockReason);
                return job.Items.Any(i => i.Status == "pending");
            }

            public bool CanResumeInBackground() {
                // Passes allowWaiting as true, so this can return true while the backoff time has
                // not yet passed.
                return !WorkerActive && BackgroundResumeEligible(stateStore.Load(), DateTime.UtcNow, true);
            }

            public async Task<OfficialQueryProgress> RunInBackgroundAsync(bool resume) {
                OfficialQueryProgress progress = resume
                    ? await ResumeInBackgroundAsync().ConfigureAwait(false)
                    : await StartAsync(OfficialQueryMode.Due, null, false).ConfigureAwait(false);
                // Each pass is a full resume run. The loop ends only when automatic mode is off in
                // the ledger settings, or when the state is no longer eligible or a worker is
                // active.
                while (store.Load().Settings.Automatic.Enabled && CanResumeInBackground()) {
                    progress = await ResumeInBackgroundAsync().ConfigureAwait(false);
                }
                return progress;
            }

            public async Task<OfficialQueryProgress> ResumeInBackgroundAsync() {
                // The worker lock is taken before any state is prepared. The finally block
                // releases it even on failure, and exceptions are recorded, then rethrown.
                FileStream workerLock = BeginRun("resume", false);
                try {
                    // Preparation runs off the caller's thread. The result is published before the
                    // loop starts, so listeners see the resumed job at once.
                    OfficialQueryState state = await Task.Run(delegate { return PrepareResumeCore(false, true); }).ConfigureAwait(false);
                    Publish(state);
                    return await RunLoopAsync(state.Job.Id).ConfigureAwait(false);
                } catch (Exception error) {
                    RecordRunException(error); throw;
                } finally { EndRun(workerLock); }
            }

            private OfficialQueryState UpdateState(Action<OfficialQueryState> mutate, bool recoverTime = false) {
                return stateStore.Update(mutate, running, recoverTime);
            }

            public async Task<OfficialQueryProgress> StartAsync(OfficialQueryMode mode, IEnumerable<string> applicationNumbers, bool force, bool retryFailures = false, bool? feesOnly = null) {
                FileStream workerLock = BeginRun("start", null, mode, force);
                try {
                    // Copies the sequence once on the caller's thread, so a lazy source is never
                    // read on the pool thread; null means no explicit selection.
                    string[] selected = applicationNumbers == null ? null : applicationNumbers.ToArray();
                    OfficialQueryState state = await Task.Run(delegate {
                        return CreateJobCore(mode, selected, force, retryFailures, feesOnly);
                    }).ConfigureAwait(false);
                    Publish(state);
                    return await RunLoopAsync(state.Job.Id).ConfigureAwait(false);
                } catch (Exception error) {
                    RecordRunException(error); throw;
                } finally { EndRun(workerLock); }
            }

            public async Task<OfficialQueryProgress> RetryAuthenticationAsync(bool submitLogin) {
                FileStream workerLock = BeginRun(submitLogin ? "retry_auth" : "verify_auth");
                try {
                    OfficialQueryState state = await Task.Run(delegate {
                        return UpdateState(delegate(OfficialQueryState current) {
                            if (current.Job == null) throw new InvalidOperationException("当前没有认证失败任务。");
                            // submitLogin false means recheck only: items verify the session
                            // without submitting a login. Every eligible failure is requeued, and
                            // if there is none this throws, which the catch below records and
                            // rethrows.
                            if (!RequeueAuthentication(current.Job, !submitLogin, true)) throw new InvalidOperationException("当前任务没有可重试的认证失败项。");
                            current.Job.Status = "running";
                            current.Job.BlockReason = "";
                            current.Job.BlockUntilUtc = null;
                            current.Job.UpdatedAtUtc = DateTime.UtcNow;
                            // Copies the current auto-login choices into the job snapshot, so the
                            // retry follows today's settings instead of those the job started
                            // with.
                            current.Job.SettingsSnapshot.AutoLoginRecovery = current.Settings.AutoLoginRecovery;
                            current.Job.SettingsSnapshot.UseInstalledLoginAction = current.Settings.UseInstalledLoginAction;
                        }, true);
                    }).ConfigureAwait(false);
                    RecordQueue(state.Job, "queue_transition", "eligible", null, null);
                    Publish(state);
                    return await RunLoopAsync(state.Job.Id).ConfigureAwait(false);
                } catch (Exception error) { RecordRunException(error); throw; } finally { EndRun(workerLock); }
            }

            private static bool RequeueAuthentication(OfficialQueryJob job, bool recheckOnly, bool all) {
                // Sorted newest failure first; with all false, only the most recent retryable
                // failure is requeued.
                List<OfficialQueryItem> failed = job.Items.Where(i => i.Status == "failed" && OfficialLoginStates.CanRetryItem(i.ResultCode, i.AuthenticationTrigger)).OrderByDescending(i => i.FinishedAtUtc).ToList();
                if (!all) failed = failed.Take(1).ToList();
                foreach (OfficialQueryItem item in failed) {
                    item.Status = "pending"; item.AuthenticationRetryOnly = recheckOnly; item.AuthenticationRecheckRequested = recheckOnly; item.ResultCode = ""; item.FinishedAtUtc = null;
                }
                if (failed.Count == 0) return false;
                // OrderBy is stable, so requeued items move to the front but keep their original
                // relative order, as do the rest. This is skipped when nothing was requeued.
                job.Items = job.Items.OrderBy(i => !failed.Contains(i) ? 1 : 0).ToList();
                return true;
            }

            private static bool RequeueTargetRecovery(OfficialQueryJob job) {
                // By default only the newest failure that matches the block reason and counts as a
                // target recovery failure is requeued.
                List<OfficialQueryItem> failed = job.Items.Where(i => i.Status == "failed" && i.ResultCode == job.BlockReason && OfficialLoginStates.IsTargetRecoveryFailure(i.ResultCode))
                    .OrderByDescending(i => i.FinishedAtUtc).Take(1).ToList();
                // In parallel-account mode, when the block is an account connection prerequisite,
                // every failure whose account session is blocked for that same code is requeued
                // instead, so each affected account retries.
                if (job.SettingsSnapshot.ParallelAccounts && job.AccountSessions != null && IsAccountConnectionPrerequisite(job.BlockReason)) {
                    List<OfficialQueryItem> accountFailures = job.Items.Where(i => i.Status == "failed" && IsAccountConnectionPrerequisite(i.ResultCode)
                        && job.AccountSessions.Any(s => s.AccountId == i.AccountId && s.QueryBlockReason == i.ResultCode)).ToList();
                    if (accountFailures.Count > 0) failed = accountFailures;
                }
                if (failed.Count == 0) return false;
                foreach (OfficialQueryItem item in failed) {
                    item.Status = "pending";
                    // An item becomes verify-only when its code can neither resume automatically
                    // nor log in after a prerequisite resume under the snapshot's auto-login
                    // setting. Otherwise its authentication trigger is cleared.
                    item.AuthenticationRetryOnly = !OfficialLoginStates.CanResumeAutomatically(item.ResultCode, job.SettingsSnapshot.AutoLoginRecovery) && !OfficialLoginStates.CanLoginAfterPrerequisiteResume(item.ResultCode, job.SettingsSnapshot.AutoLoginRecovery);
                    item.AuthenticationRecheckRequested = item.AuthenticationRetryOnly;
                    if (!item.AuthenticationRetryOnly) item.AuthenticationTrigger = "";
                    item.ResultCode = ""; item.FinishedAtUtc = null;
                }
                job.Items = job.Items.OrderBy(i => !failed.Contains(i) ? 1 : 0).ToList();
                return true;
            }

            public Task RunExclusiveLoginTestAsync(Func<Task> test) { return RunExclusiveLoginTestAsync(delegate(OfficialQueryDiagnostics logs) { return test(); }); }
            public async Task RunExclusiveLoginTestAsync(Func<OfficialQueryDiagnostics, Task> test) {
                // The login test holds the same worker lock as query runs, so the two cannot
                // overlap.
                FileStream workerLock = BeginRun("login_test");
                try { await test(diagnostics).ConfigureAwait(false); }
                catch (Exception error) { RecordRunException(error); throw; }
                finally { EndRun(workerLock); }
            }

            /// <summary>
            /// A login verified outside a run, such as the settings page's test, lifts the login or
            /// connection block of that account's lane in the stored job, so a resumed parallel job
            /// sends the lane again. Rate and other blocks stay.
            /// </summary>
            public void ReportAccountLoginSuccess(OfficialAccountProfile profile) {
                if (profile == null) throw new ArgumentNullException("profile");
                UpdateState(delegate(OfficialQueryState state) {
                    if (state.Job == null) return;
                    foreach (OfficialAccountSession lane in state.Job.AccountSessions.Where(s => s.AccountId == profile.Id && LoginBlocked(s.QueryBlockReason))) {
                        lane.QueryBlockReason = ""; lane.RecoveryAttempts = 0; lane.RecoveryNotBeforeUtc = null; lane.RecoveryItemNumber = ""; lane.ConsecutiveBridgeTimeouts = 0;
                    }
                });
            }

            /// <summary>
            /// The enabled accounts whose lanes in the stored job still wait on a login or a
            /// connection, in lane order. The account type comes from the saved login; one that
            /// cannot be read is left empty.
            /// </summary>
            public IEnumerable<OfficialAccountOptions> PendingAccountOptions {
                get {
                    OfficialQueryState state = stateStore.Load();
                    if (state.Job == null) return new List<OfficialAccountOptions>();
                    List<OfficialAccountProfile> profiles = OfficialAccountProfile.List(state);
                    return state.Job.AccountSessions.Where(s => LoginBlocked(s.QueryBlockReason))
                        .Select(s => profiles.FirstOrDefault(p => p.Id == s.AccountId && p.Enabled)).Where(p => p != null)
                        .Select(p => new OfficialAccountOptions { AccountId = p.Id, AccountName = p.Name, LoginType = SavedLoginType(p.Id) }).ToList();
                }
            }

            /// <summary>
            /// Stores the accounts chosen for new parallel jobs as an explicit selection; a running
            /// or saved job keeps its own accounts. A selection the settings rules refuse throws
            /// InvalidDataException and leaves the stored settings as they were.
            /// </summary>
            public void SaveParallelSelection(List<string> accountIds) {
                if (accountIds == null) throw new ArgumentNullException("accountIds");
                UpdateState(delegate(OfficialQueryState state) {
                    state.Settings.ParallelSelectionExplicit = true;
                    state.Settings.ParallelAccountIds = new List<string>(accountIds);
                    state.Settings.ParallelAccountCount = Math.Max(2, accountIds.Count);
                });
            }

            /// <summary>
            /// Block codes a successful login clears: authentication codes and the login and
            /// connection states of OfficialLoginStates.
            /// </summary>
            private static bool LoginBlocked(string code) {
                return !string.IsNullOrEmpty(code) && (OfficialLoginStates.IsAuthentication(code) || OfficialLoginStates.Values.Contains(code));
            }

            private string SavedLoginType(string accountId) {
                try {
                    OfficialLoginCredential credential = new OfficialLoginCredentialStore(store.DataDirectory, accountId).Read();
                    return credential == null ? "" : credential.AccountType;
                } catch (Exception) { return ""; }
            }

            public Task<OfficialQueryProgress> ResumeAsync() {
                return ResumeAsync(false);
            }

            public async Task<OfficialQueryProgress> EnqueueAsync(IEnumerable<string> numbers) {
                // Numbers are normalized and deduplicated before they are compared with queued
                // items.
                string[] added = numbers.Select(PatentStore.NormalizeApplicationNumber).Distinct().ToArray();
                bool appended = false; var decisions = new List<Tuple<OfficialQueryItem, PatentRecord>>();
                OfficialQueryState state = await Task.Run(delegate {
                    return UpdateState(delegate(OfficialQueryState current) {
                        // With no job, or a terminal one, appended stays false and the call falls
                        // through to start a new job for these numbers.
                        if (current.Job == null || IsTerminal(current.Job.Status)) return; PatentLedger ledger = store.Load();
                        foreach (string number in added) if (!current.Job.Items.Any(i => i.ApplicationNumber == number)) {
                            // Numbers not found in the ledger are skipped without notice, as are
                            // numbers already in the job.
                            PatentRecord patent = ledger.Patents.FirstOrDefault(p => PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == number);
                            if (patent != null) { OfficialQueryItem item = OfficialQueryPolicy.MakeItem(patent, DateTime.Today, ledger.Settings, current.Job.SettingsSnapshot, false, false); current.Job.Items.Add(item); decisions.Add(Tuple.Create(item, patent)); }
                        }
                        // appended becomes true even when nothing was added, so a live job always
                        // absorbs the call and no new job is started.
                        current.Job.UpdatedAtUtc = DateTime.UtcNow; appended = true;
                    }, false);
                }).ConfigureAwait(false);
                if (appended) {
                    RecordQueue(state.Job, "queue_transition", "items_appended", state.Job.Status, "enqueue");
                    foreach (Tuple<OfficialQueryItem, PatentRecord> decision in decisions) RecordItem(state.Job, decision.Item1, "policy_decision", decision.Item2, "enqueue");
                    // Reports the job as active without checking the worker, and without taking
                    // the worker lock.
                    Publish(state); return OfficialQueryProgress.FromState(state, true);
                }
                // Starts a new job in All mode limited to the given numbers, without force.
                return await StartAsync(OfficialQueryMode.All, added, false).ConfigureAwait(false);
            }

            public async Task<OfficialQueryProgress> ResumeAsync(bool acknowledgeBlock) {
                FileStream workerLock = BeginRun("resume", acknowledgeBlock);
                try {
                    OfficialQueryState state = await Task.Run(delegate { return PrepareResume(acknowledgeBlock); }).ConfigureAwait(false);
                    // The recovery intent comes from the first pending item: verify_only if it
                    // retries authentication only, otherwise automatic. It falls back to
                    // verify_only when nothing is pending.
                    diagnostics.TryRecord(new OfficialQueryDiagnosticEvent { JobId = state.Job.Id, RequestId = Guid.NewGuid().ToString("N"),
                        Stage = "session", Path = "", RawState = "queue_continued", LoginPhase = "resume",
                        RecoveryIntent = state.Job.Items.Where(i => i.Status == "pending").Select(i => i.AuthenticationRetryOnly ? "verify_only" : "automatic").FirstOrDefault() ?? "verify_only", Outcome = "info" });
                    Publish(state);
                    return await RunLoopAsync(state.Job.Id).ConfigureAwait(false);
                } catch (Exception error) {
                    RecordRunException(error); throw;
                } finally {
                    EndRun(workerLock);
                }
            }

            public void Pause() {
                PauseCore("pause");
            }
            private void PauseCore(string operation) {
                // The in-memory flag is set before the saved status changes. Only a running job
                // moves to pausing, but the request is recorded whatever the status.
                pauseRequested = true;
                string previousStatus = null;
                OfficialQueryState state = UpdateState(delegate(OfficialQueryState value) {
                    previousStatus = value.Job == null ? "" : value.Job.Status;
                    if (value.Job != null && value.Job.Status == "running") {
                        value.Job.Status = "pausing"; value.Job.UpdatedAtUtc = DateTime.UtcNow;
                    }
                });
                RecordControlRequest(state.Job, previousStatus, operation, "pause_requested");
            }
            public void PauseForClose() {
                // Marks the owner closed under gate. Only when this instance owns the worker does
                // it pause; finally aborts the active request even if pausing throws.
                lock (gate) {
                    ownerClosed = true;
                    if (!ownsWorker) return;
                    try { PauseCore("close"); } finally { CancelActiveRequest(); }
                }
            }

            public async Task<bool> WaitForIdleAsync(TimeSpan timeout) {
                if (timeout < TimeSpan.Zero) throw new ArgumentOutOfRangeException("timeout");
                Task wait; lock (gate) wait = idle.Task;
                if (wait.IsCompleted) return true;
                // Returns true if the idle task finishes first and false if the timeout wins.
                return await Task.WhenAny(wait, Task.Delay(timeout)).ConfigureAwait(false) == wait;
            }

            public void Cancel() {
                Cancel(null);
            }

            /// <summary>
            /// A non-null expectedJobId throws inside the update when the current job differs, so a
            /// different job is never cancelled by mistake.
            /// </summary>
            private void Cancel(string expectedJobId) {
                // Worker activity is sampled before the update. A live worker gets cancelling and
                // ends the job itself; with no worker, CancelPending changes the job directly.
                bool active = IsWorkerActive();
                string previousStatus = null;
                OfficialQueryState state = UpdateState(delegate(OfficialQueryState value) {
                    previousStatus = value.Job == null ? "" : value.Job.Status;
                    if (expectedJobId != null && (value.Job == null || value.Job.Id != expectedJobId)) throw new InvalidOperationException("任务已变化，请重新选择要开始的查询。");
                    if (value.Job == null || IsTerminal(value.Job.Status)) return;
                    if (active) value.Job.Status = "cancelling"; else CancelPending(value.Job);
                    value.Job.UpdatedAtUtc = DateTime.UtcNow;
                });
                // The in-memory flag is set and the active request aborted only after the status
                // is persisted.
                cancelRequested = true;
                CancelActiveRequest();
                RecordControlRequest(state.Job, previousStatus, "cancel", "cancel_requested");
                Publish(state);
            }

            public async Task CancelForReplacementAsync(string expectedJobId, TimeSpan timeout) {
                if (string.IsNullOrEmpty(expectedJobId)) throw new ArgumentException("缺少原任务身份。");
                await Task.Run(delegate { Cancel(expectedJobId); }).ConfigureAwait(false);
                var elapsed = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 200 ms until the same job is terminal and no worker is active. It
                // throws if the job was replaced or the timeout passes; a 1 s timeout allows about
                // five polls.
                while (true) {
                    OfficialQueryState state = await Task.Run(delegate { return stateStore.Load(); }).ConfigureAwait(false);
                    if (state.Job == null || state.Job.Id != expectedJobId) throw new InvalidOperationException("任务已变化，未覆盖其他查询。");
                    if (!IsWorkerActive() && IsTerminal(state.Job.Status)) return;
                    if (elapsed.Elapsed >= timeout) throw new InvalidOperationException("旧任务仍在结束当前请求，未启动新任务；请稍后重试。");
                    await Task.Delay(200).ConfigureAwait(false);
                }
            }
        }
    }
}
