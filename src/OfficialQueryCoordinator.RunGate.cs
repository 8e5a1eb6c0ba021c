/*
 * Admits one query run at a time and records diagnostics around it. BeginRun sets an in-memory
 * running flag under gate, then opens an exclusive file lock so another process is refused too,
 * and hands that stream to EndRun to release. The diagnostic fields reset at start (operation,
 * attempted count, failure flag, interruption decision) feed every queue, item and exception
 * event, and EndRun combines them with the stored job status into a final decision. CreateJobCore
 * builds a job from the ledger inside UpdateState, freezing a settings snapshot, before queue and
 * per-item policy events are recorded. Every recording path swallows its own errors, so logging
 * never changes a run's outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class OfficialQueryCoordinator
        {
            private System.IO.FileStream BeginRun(string operation, bool? acknowledgeBlock = null, ProgramCore.OfficialQueryMode? mode = null, bool? force = null)
            {
                // The in-memory check comes before any file access, so a second call in this
                // process is rejected as local_worker_busy without touching the lock. A fresh idle
                // source is created here, and every exit path below completes it.
                lock (gate) { if (ownerClosed) { throw new InvalidOperationException("面板已关闭，未启动新的查询。"); } if (running) { RecordRejectedRun(operation, "local_worker_busy", null, acknowledgeBlock, mode, force); throw new InvalidOperationException("官网查询任务已在运行。"); } running = true; idle = new TaskCompletionSource<bool>(); pauseRequested = false; cancelRequested = false; }
                try
                {
                    Directory.CreateDirectory(store.DataDirectory);
                    // FileShare.None makes this open fail with IOException while another process
                    // holds the stream. That IOException, or one from creating the directory, is
                    // reported as worker_busy.
                    FileStream workerLock = new FileStream(workerLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    try
                    {
                        lock (gate)
                        {
                            // ownerClosed is checked again because it can be set between the first
                            // check and acquiring the file.
                            if (ownerClosed) { throw new InvalidOperationException("面板已关闭，未启动新的查询。"); }
                            ownsWorker = true;
                        }
                        httpScheduler.Reload();
                        // These fields are reset on every start so EndRun's decision chain never
                        // sees a failure or interruption left over from the previous run.
                        diagnosticOperation = operation;
                        diagnosticAcknowledgeBlock = acknowledgeBlock;
                        diagnosticAttemptedCount = 0;
                        diagnosticRunFailed = false;
                        diagnosticInterruptionDecision = "";
                        // Diagnostic failures are ignored so that logging cannot stop a run that
                        // already holds the lock.
                        try
                        {
                            diagnostics.BeginRun();
                            OfficialQueryJob safeJob = SafeReadDiagnosticJob();
                            // Start and login_test events carry no job counts. Other operations
                            // attach the stored job as it was before this run.
                            var eventData = QueueEvent(operation == "start" || operation == "login_test" ? null : safeJob, "run_started", "eligible");
                            eventData.PreviousJobStatus = safeJob == null || operation == "login_test" ? "" : safeJob.Status;
                            if (mode != null) { eventData.QueryMode = mode.Value.ToString(); }
                            if (force != null) { eventData.Force = force; }
                            diagnostics.TryRecord(eventData);
                        }
                        catch { }
                        // Any exception after the file is opened disposes it and clears
                        // ownsWorker, then rethrows to the outer handlers, which also reset
                        // running.
                        return workerLock;
                    }
                    catch { lock (gate) { ownsWorker = false; workerLock.Dispose(); } throw; }
                }
                catch (IOException ex)
                {
                    RecordRejectedRun(operation, "worker_busy", ex, acknowledgeBlock, mode, force);
                    // Completing idle lets anything waiting on the run continue even though it
                    // never started.
                    lock (gate) { ownsWorker = false; running = false; idle.TrySetResult(true); }
                    throw new InvalidOperationException("另一窗口正在执行官网查询任务，请在该窗口查看进度。");
                }
                catch (Exception ex)
                {
                    // Failures other than IOException are recorded as worker_start_failed and
                    // rethrown unchanged.
                    RecordRejectedRun(operation, "worker_start_failed", ex, acknowledgeBlock, mode, force);
                    lock (gate) { ownsWorker = false; running = false; idle.TrySetResult(true); }
                    throw;
                }
            }
            private void EndRun(FileStream workerLock)
            {
                try
                {
                    OfficialQueryJob safeJob = diagnosticOperation == "login_test" ? null : SafeReadDiagnosticJob();
                    // Precedence runs as follows: an interruption decision from
                    // RecordRunException, then run_failed, then login_test as completed, then the
                    // stored job status. For example, a job whose status is completed but with
                    // diagnosticAttemptedCount 0 yields no_items_attempted.
                    string decision = !string.IsNullOrEmpty(diagnosticInterruptionDecision) ? diagnosticInterruptionDecision : diagnosticRunFailed ? "run_failed" : diagnosticOperation == "login_test" ? "run_completed" : safeJob == null ? "state_unavailable" : safeJob.Status == "blocked" ? "run_blocked" : safeJob.Status == "paused" || safeJob.Status == "pausing" ? "run_paused" : safeJob.Status == "cancelled" || safeJob.Status == "cancelling" ? "run_cancelled" : diagnosticAttemptedCount == 0 ? "no_items_attempted" : "run_completed";
                    RecordQueue(safeJob, "run_finished", decision);
                }
                catch { }
                // All release steps happen in one gate section, so observers never see running
                // false while ownsWorker is still true. A null lock is tolerated.
                lock (gate) { ownsWorker = false; if (workerLock != null) { workerLock.Dispose(); } running = false; idle.TrySetResult(true); pauseRequested = false; cancelRequested = false; }
            }
            private OfficialQueryDiagnosticEvent QueueEvent(OfficialQueryJob job, string eventName, string decision)
            {
                // Outcome is failure only for run_failed; every other queue decision is info.
                OfficialQueryDiagnosticEvent e = new OfficialQueryDiagnosticEvent { EventName = eventName, Operation = diagnosticOperation, AcknowledgeBlock = diagnosticAcknowledgeBlock, AttemptedCount = diagnosticAttemptedCount, DecisionCode = decision, Stage = "queue", Path = "", Outcome = decision == "run_failed" ? "failure" : "info" };
                // With no job, the event keeps only run-level fields and leaves all counts unset.
                if (job == null) { return e; }
                e.JobId = job.Id;
                e.JobStatus = job.Status;
                e.QueryMode = job.Mode.ToString();
                e.Force = job.Force;
                e.TotalCount = job.Items.Count;
                e.PendingCount = job.Items.Count(i => i.Status == "pending");
                // Four distinct skip statuses count together as skipped.
                e.SkippedCount = job.Items.Count(i => i.Status == "skipped_cached" || i.Status == "skipped_policy" || i.Status == "skipped_review" || i.Status == "skipped_unsupported");
                e.FailedCount = job.Items.Count(i => i.Status == "failed");
                e.SucceededCount = job.Items.Count(i => i.Status == "succeeded");
                e.UnknownCount = job.Items.Count(i => i.Status == "unknown");
                return e;
            }
            /// <summary>
            /// Any load failure gives null, which EndRun maps to state_unavailable and QueueEvent
            /// treats as no job.
            /// </summary>
            private OfficialQueryJob SafeReadDiagnosticJob() { try { return stateStore.Load().Job; } catch { return null; } }
            private void RecordQueue(OfficialQueryJob job, string eventName, string decision, string previousStatus = null, string operation = null)
            {
                // The optional operation overrides the run's own operation, for example for
                // control requests that arrive during a run.
                try { var e = QueueEvent(job, eventName, decision); e.PreviousJobStatus = previousStatus; if (operation != null) { e.Operation = operation; } diagnostics.TryRecord(e); }
                catch { }
            }
            private void RecordRejectedRun(string operation, string decision, Exception error, bool? acknowledgeBlock, ProgramCore.OfficialQueryMode? mode, bool? force)
            {
                // A rejected run never reaches diagnostics.BeginRun, so the event gets its own
                // random RunId and a zero attempted count.
                try { diagnostics.TryRecord(new OfficialQueryDiagnosticEvent { RunId = Guid.NewGuid().ToString("N"), EventName = "run_rejected", Operation = operation, DecisionCode = decision, Stage = "queue", Path = "", AcknowledgeBlock = acknowledgeBlock, QueryMode = mode == null ? "" : mode.Value.ToString(), Force = force, AttemptedCount = 0, Outcome = "failure", ExceptionType = error == null ? "" : error.GetType().Name }); }
                catch { }
            }
            private void RecordControlRequest(OfficialQueryJob job, string previousStatus, string operation, string decision)
            {
                // During a login_test run, control requests are logged without job data or
                // previous status.
                bool unavailable = diagnosticOperation == "login_test";
                RecordQueue(unavailable ? null : job, "checkpoint", decision, unavailable ? null : previousStatus, operation);
            }
            private void RecordRunException(Exception error)
            {
                bool interrupted = error is System.OperationCanceledException;
                diagnosticRunFailed = !interrupted;
                // Cancellation counts as run_cancelled when cancel was requested. Otherwise it
                // counts as run_paused if a pause was requested or the error is
                // OfficialPauseBeforeRequestException, and as run_cancelled if neither applies.
                // That type test is reached only for OperationCanceledException. Any other error
                // sets diagnosticRunFailed and leaves the interruption decision empty.
                diagnosticInterruptionDecision = interrupted ? cancelRequested ? "run_cancelled" : pauseRequested || error is OfficialPauseBeforeRequestException ? "run_paused" : "run_cancelled" : "";
                try { var e = QueueEvent(diagnosticOperation == "login_test" ? null : SafeReadDiagnosticJob(), "exception", interrupted ? diagnosticInterruptionDecision : "operation_rejected"); e.ExceptionType = error.GetType().Name; e.Outcome = interrupted ? "info" : "failure"; diagnostics.TryRecord(e); }
                catch { }
            }
            private void RecordItem(OfficialQueryJob job, OfficialQueryItem item, string eventName, PatentRecord patent = null, string operation = null)
            {
                try
                {
                    // An item without a result code is logged as eligible.
                    var e = QueueEvent(job, eventName, string.IsNullOrEmpty(item.ResultCode) ? "eligible" : item.ResultCode);
                    if (operation != null) { e.Operation = operation; }
                    e.PatentKey = diagnostics.PatentKey(item.ApplicationNumber);
                    // The item's own account wins; otherwise the job default is used.
                    e.AccountId = string.IsNullOrEmpty(item.AccountId) ? job.AccountId : item.AccountId;
                    e.ItemStatus = item.Status;
                    e.CacheUsed = item.Status == "skipped_cached";
                    e.WorkflowPhase = item.Stage;
                    // Any skipped_ status is skipped, failed and unknown are failures, and the
                    // rest are info.
                    e.Outcome = item.Status.StartsWith("skipped_", StringComparison.Ordinal) ? "skipped" : item.Status == "failed" || item.Status == "unknown" ? "failure" : "info";
                    if (patent != null)
                    {
                        e.LastFailureCode = patent.LastQueryError;
                        e.LastFailureAtUtc = patent.LastQueryErrorAtUtc;
                        e.LastVerifiedAtUtc = patent.LastVerifiedAtUtc;
                        e.BasicVerifiedAtUtc = patent.BasicInfoVerifiedAtUtc;
                        // For recent_failure, the policy end is the last error time plus the
                        // snapshot pause. For example, an error at 10:00 with 30 minutes gives
                        // 10:30.
                        if (item.ResultCode == "recent_failure") e.PolicyUntilUtc = patent.LastQueryErrorAtUtc.HasValue ? (DateTime?)patent.LastQueryErrorAtUtc.Value.AddMinutes(job.SettingsSnapshot.TransientFailurePauseMinutes) : null;
                    }
                    diagnostics.TryRecord(e);
                }
                catch { }
            }
            /// <summary>
            /// Returns an already completed source, so awaiting idle finishes at once.
            /// </summary>
            private static TaskCompletionSource<bool> CompletedIdle() { TaskCompletionSource<bool> value = new TaskCompletionSource<bool>(); value.SetResult(true); return value; }
            private void CancelActiveRequest()
            {
                // lanes is read once into a local, and each child cancels its own request before
                // this coordinator cancels its own.
                OfficialQueryCoordinator[] children = lanes;
                if (children != null) foreach (OfficialQueryCoordinator child in children) child.CancelActiveRequest();
                // activeRequest is read under gate but cancelled outside it. A source disposed in
                // between is ignored.
                CancellationTokenSource request; lock (gate) request = activeRequest; if (request != null) { try { request.Cancel(); } catch (ObjectDisposedException) { } }
            }
            private bool IsWorkerActive()
            {
                // Probes the lock by trying an exclusive open. Success means no holder.
                // IOException or UnauthorizedAccessException means another stream holds it.
                if (!File.Exists(workerLockPath)) { return false; }
                try { using (new FileStream(workerLockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { return false; } }
                catch (IOException) { return true; }
                catch (UnauthorizedAccessException) { return true; }
            }
            private OfficialQueryState CreateJob(OfficialQueryMode mode, string[] applicationNumbers, bool force) { return CreateJobCore(mode, applicationNumbers, force, false); }
            private OfficialQueryState CreateJobCore(OfficialQueryMode mode, string[] applicationNumbers, bool force, bool retryFailures, bool? feesOnly = null)
            {
                // Enum.IsDefined rejects numeric values cast into OfficialQueryMode that match no
                // named member.
                if (!Enum.IsDefined(typeof(OfficialQueryMode), mode)) { throw new ArgumentOutOfRangeException("mode"); }
                // A null list means the whole ledger. A non-null list is normalized, any key that
                // normalizes to empty rejects it, duplicates collapse, and an empty array throws.
                HashSet<string> selected = null; if (applicationNumbers != null) { selected = new HashSet<string>(StringComparer.Ordinal); foreach (string value in applicationNumbers) { string key = ProgramCore.PatentStore.NormalizeApplicationNumber(value); if (key.Length == 0) { throw new ArgumentException("查询列表含无效申请号。", "applicationNumbers"); } selected.Add(key); } if (selected.Count == 0) { throw new ArgumentException("查询列表为空。", "applicationNumbers"); } }
                // Retrying failures needs both an explicit selection and force.
                if (retryFailures && (selected == null || !force)) { throw new ArgumentException("失败重查必须明确选中范围。"); }
                ProgramCore.PatentLedger ledger = store.Load(); HashSet<string> known = new HashSet<string>(StringComparer.Ordinal); foreach (ProgramCore.PatentRecord patent in ledger.Patents) { known.Add(ProgramCore.PatentStore.NormalizeApplicationNumber(patent.ApplicationNumber)); }
                // One unknown application number aborts the whole request before any state is
                // written.
                if (selected != null && selected.Any(key => !known.Contains(key))) { throw new InvalidOperationException("部分申请号已不在台账，未建立查询任务。"); }
                string previousStatusBeforeCreate = null;
                OfficialQueryState result = UpdateState(state =>
                {
                    // A job that is not terminal blocks creation, so an unfinished job must be
                    // resumed or cancelled first.
                    if (state.Job != null && !IsTerminal(state.Job.Status)) { throw new InvalidOperationException("已有未完成的官网查询任务，请先继续或取消。"); }
                    previousStatusBeforeCreate = state.Job == null ? "" : state.Job.Status;
                    // Freeze every decision-affecting setting before any case can be read.
                    ProgramCore.OfficialQuerySettings snapshot = state.Settings.Copy();
                    // When feesOnly is not given, a retry inherits the previous job's FeesOnly. A
                    // fresh job gets false.
                    snapshot.FeesOnly = feesOnly ?? (retryFailures && state.Job != null && state.Job.SettingsSnapshot.FeesOnly);
                    snapshot.RequestGapSeconds = state.Settings.EffectiveRequestGapSeconds; snapshot.RequestPacingVersion = 1; snapshot.Validate(); ProgramCore.OfficialAccountProfile.ValidatePool(ProgramCore.OfficialAccountProfile.List(state), snapshot.AutoAccountFailover);
                    List<ProgramCore.OfficialQueryItem> items = new List<ProgramCore.OfficialQueryItem>();
                    foreach (ProgramCore.PatentRecord patent in ledger.Patents)
                    {
                        string key = ProgramCore.PatentStore.NormalizeApplicationNumber(patent.ApplicationNumber);
                        if (selected == null || selected.Contains(key))
                        {
                            // The last argument tells MakeItem whether this patent was picked
                            // explicitly rather than taken from the whole ledger.
                            ProgramCore.OfficialQueryItem item = ProgramCore.OfficialQueryPolicy.MakeItem(patent, DateTime.Today, ledger.Settings, snapshot, force, selected != null);
                            if (retryFailures)
                            {
                                ProgramCore.OfficialQueryItem previous = state.Job == null ? null : state.Job.Items.FirstOrDefault(i => i.ApplicationNumber == key);
                                bool failed = previous != null && (previous.Status == "failed" || previous.Status == "unknown");
                                // During a retry, a patent is kept only if its previous item
                                // failed or is unknown, or the ledger shows a query error or a
                                // failed basic-info status.
                                if (!failed && string.IsNullOrEmpty(patent.LastQueryError) && patent.BasicInfoStatus != "failed") { continue; }
                                if (failed)
                                {
                                    // Only the basic, search and fee stages carry over. Fee is
                                    // dropped unless verification happened at or after the
                                    // previous attempt started and the error is not
                                    // partial_response. For example, verified at 09:00 for an
                                    // attempt started at 10:00 means fee is queried again.
                                    item.CompletedStages = new List<string>((previous.CompletedStages ?? new List<string>()).Where(s => s == "basic" || s == "search" || s == "fee"));
                                    if (!patent.LastVerifiedAtUtc.HasValue || !previous.AttemptStartedAtUtc.HasValue || patent.LastVerifiedAtUtc.Value < previous.AttemptStartedAtUtc.Value || patent.LastQueryError == "partial_response") item.CompletedStages.Remove("fee");
                                    if (patent.BasicInfoStatus == "failed") item.CompletedStages.Remove("basic");
                                    item.AccountSwitchUsed = previous.AccountSwitchUsed;
                                    item.AttemptedAccountIds = new List<string>(previous.AttemptedAccountIds ?? new List<string>());
                                }
                            }
                            // HighRisk mode keeps only items the policy marks as high risk. Other
                            // modes keep every item.
                            if (mode != ProgramCore.OfficialQueryMode.HighRisk || ProgramCore.OfficialQueryPolicy.IsHighRisk(item, snapshot)) { items.Add(item); }
                        }
                    }
                    // Items are ordered by priority, then earliest due date with undated items
                    // last, then application number in ordinal order for a stable tie-break.
                    items = items.OrderBy(item => item.Priority).ThenBy(item => item.DueDate ?? DateTime.MaxValue).ThenBy(item => item.ApplicationNumber, StringComparer.Ordinal).ToList();
                    if (items.Count == 0) { throw new InvalidOperationException("当前没有符合条件的专利。"); }
                    // A job with no pending items (all skipped, for example) is created already
                    // completed.
                    ProgramCore.OfficialQueryJob job = new ProgramCore.OfficialQueryJob { Mode = mode, Force = force, Status = items.Any(item => item.Status == "pending") ? "running" : "completed", CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow, SettingsSnapshot = snapshot, AccountId = snapshot.DefaultAccountId, Items = items };
                    state.Job = job;
                    if (snapshot.ParallelAccounts) { job.AccountSessions = ProgramCore.OfficialAccountProfile.SelectedParallelAccounts(state, snapshot).Select(p => new ProgramCore.OfficialAccountSession { AccountId = p.Id }).ToList(); }
                }, false);
                // Events are recorded only after UpdateState returns, so a thrown validation error
                // leaves no queue_created event.
                RecordQueue(result.Job, "queue_transition", "queue_created", previousStatusBeforeCreate);
                foreach (OfficialQueryItem item in result.Job.Items) RecordItem(result.Job, item, "policy_decision", ledger.Patents.FirstOrDefault(p => PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == item.ApplicationNumber));
                return result;
            }
            private ProgramCore.OfficialQueryState PrepareResume(bool acknowledgeBlock) { return PrepareResumeCore(acknowledgeBlock, false); }
        }
    }
}
