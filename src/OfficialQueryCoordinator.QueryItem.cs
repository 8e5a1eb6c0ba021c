/*
 * Runs a single claimed fee-query item and settles the job's state afterward. QueryOneAsync binds
 * a request context to an account through OfficialAccountRouter and calls queryAsync, asking again
 * at most once per stage after a transient failure. It then sends the item one of three ways: back
 * to pending when nothing reached the service, through OfficialFeeSync.Apply on success, or
 * through failure classification (QueryFailureCode, IsBlockingFailure and the lane checks). Every
 * change to the persisted job goes through UpdateState, and CompleteItem and FinishJob record and
 * publish the result. TryScheduleAutomaticRecheck requeues eligible failed items once the queue
 * has drained, and ShouldSkipChangedItem retires pending items whose ledger record was removed or
 * verified after the job was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Diagnostics.Eventing;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        #region Official fee query

        public sealed partial class OfficialQueryCoordinator
        {
            /// <summary>
            /// Requeues, at most once per job, every failed item marked eligible and not yet
            /// rechecked. It acts only for the running job with this id, with no pause or cancel
            /// requested, when MaxServerRetries is above zero and no item is pending or in flight.
            /// Returns true only when at least one item was requeued.
            /// </summary>
            private bool TryScheduleAutomaticRecheck(string jobId)
            {
                // UpdateState returns the resulting state and not whether the delegate changed it,
                // so the delegate reports that through this flag.
                bool scheduled = false;
                OfficialQueryState current = UpdateState(delegate (OfficialQueryState state)
                {
                    var job = state.Job;
                    // AutomaticRecheckStarted is set below once the recheck has been scheduled, so
                    // a job passes this guard at most one time.
                    if (pauseRequested || cancelRequested || job == null || job.Id != jobId
                        || job.Status != "running" || job.AutomaticRecheckStarted
                        || job.SettingsSnapshot.MaxServerRetries <= 0)
                    {
                        return;
                    }
                    // The recheck waits until the first pass is over, so a requeued item never
                    // competes with items that have not run yet.
                    if (job.Items.Any(delegate (OfficialQueryItem value)
                    {
                        return value.Status == "pending" || value.Status == "in_flight";
                    }))
                    {
                        return;
                    }
                    var candidates = job.Items.Where(delegate (OfficialQueryItem value)
                    {
                        return value.Status == "failed"
                            && value.AutoRecheckEligible
                            && !value.AutoRecheckUsed;
                    }).ToList();
                    if (candidates.Count == 0)
                    {
                        return;
                    }
                    job.AutomaticRecheckStarted = true;
                    // The job's recheck time is the latest of each candidate's own time: its
                    // RetryNotBeforeUtc, or else 30 seconds after it finished (or after now).
                    // Example: one item finished at 10:00:00 with no retry time gives 10:00:30,
                    // and another with RetryNotBeforeUtc 10:02:00 gives 10:02:00, so the job waits
                    // until 10:02:00.
                    job.AutomaticRecheckNotBeforeUtc = candidates.Max(delegate (OfficialQueryItem value)
                    {
                        return value.RetryNotBeforeUtc ?? (value.FinishedAtUtc ?? DateTime.UtcNow).AddSeconds(30);
                    });
                    // AutoRecheckUsed keeps each item out of a second recheck, because the filter
                    // above and the eligibility rules in QueryOneAsync both exclude used items.
                    foreach (var candidate in candidates)
                    {
                        candidate.Status = "pending";
                        candidate.ResultCode = string.Empty;
                        candidate.AutoRecheckUsed = true;
                        candidate.AutoRecheckEligible = false;
                        candidate.ExplicitTransientRetry = true;
                        candidate.FinishedAtUtc = null;
                    }
                    job.ParallelBatchClaimed = 0;
                    job.UpdatedAtUtc = DateTime.UtcNow;
                    scheduled = true;
                }, false);
                // The queue transition is recorded and published only when the job actually
                // changed.
                if (scheduled)
                {
                    RecordQueue(current.Job, "queue_transition", "automatic_recheck", "running", null);
                    Publish(current);
                }
                return scheduled;
            }

            /// <summary>
            /// Runs one claimed item from start to end, and is the one place queryAsync is called.
            /// The request context is bound to the item's account (the lane's own account, or the
            /// job's account in a single queue) and gets the item's completed stages and browser
            /// binding; both stay saved with the job while the query runs. A transient failure is
            /// asked again once per stage when MaxServerRetries allows. A success reaches the
            /// ledger through OfficialFeeSync.Apply and a failure is recorded on the patent. A
            /// request whose fate is unknown leaves the item unknown, never retried on its own, and
            /// a pause or cancellation before anything was sent puts the item back to pending. In
            /// a parallel lane, a failure of the account's own connection or login suspends the
            /// lane instead of blocking the job.
            /// </summary>
            private async Task QueryOneAsync(string jobId, string number, OfficialQuerySettings settings)
            {
                // The item must still be in flight under this job, or FindInFlight throws before
                // any request is built.
                OfficialQueryState start = stateStore.Load();
                OfficialQueryJob job = start.Job;
                OfficialQueryItem item = FindInFlight(start, jobId, number);
                // The gap since the previous request finished is captured now and is only reported
                // in diagnostics.
                int? intervalSeconds = SecondsSince(start.LastRequestFinishedAtUtc);
                // The context reports each stage it enters into currentStage, and it reads the
                // pause and cancel flags through the stop callback each time it asks.
                OfficialRequestContext scope = new OfficialRequestContext(jobId, number, job.Force, httpScheduler, diagnostics,
                    stage => currentStage = stage ?? "", () => pauseRequested || cancelRequested);
                // A forced check asks the basic view again too.
                scope.ForceMetadata = job.Force;
                // A requeued authentication failure either only rechecks the session or, when the
                // user asked for a new login, logs in before its first request.
                scope.RecheckAuthenticationOnly = item.AuthenticationRetryOnly;
                // A new login is requested only when the item is not a session-only recheck and
                // its saved trigger is an authentication state.
                scope.ExplicitLoginRetry = !item.AuthenticationRetryOnly && OfficialLoginStates.IsAuthentication(item.AuthenticationTrigger);
                if (scope.RecheckAuthenticationOnly || scope.ExplicitLoginRetry) scope.AuthTrigger = item.AuthenticationTrigger ?? "";
                // The context gets a copy of the saved stages. New stages reach the persisted item
                // through StageSaved, so a later run starts from what has been saved.
                scope.CompletedStages = new List<string>(item.CompletedStages ?? new List<string>());
                foreach (string id in item.AttemptedAccountIds ?? new List<string>()) scope.AttemptedAccountIds.Add(id);
                // Publishing the scope under gate lets RecordItemException, RecordDiagnostic and
                // CompleteItem read this item's context.
                lock (gate) { requestScope = scope; currentStage = ""; }
                OfficialAccountRouter router = new OfficialAccountRouter(stateStore);
                // A lane uses its own account. A single queue uses the job's account, or the
                // store's credential account when the job names none. An account configuration the
                // router rejects fails the item as blocking before any request.
                try { router.Bind(scope, settings, laneAccountId ?? (string.IsNullOrEmpty(job.AccountId) ? stateStore.CredentialAccountId() : job.AccountId), laneAccountId != null); }
                catch (InvalidDataException error)
                {
                    RecordItemException(error);
                    // Writing the failure to the patent is best effort; an exception here is only
                    // logged, so the item is still completed.
                    try { store.RecordQueryFailure(number, "account_configuration_invalid"); } catch (Exception failed) { RecordItemException(failed); }
                    CompleteItem(jobId, number, "failed", "account_configuration_invalid", true, null);
                    return;
                }
                // A lane keeps its binding on its own session, a single queue on the job as long as
                // the job's account is the bound one. A binding for another browser or environment
                // than the account's current one is dropped, so the target is found again.
                OfficialAccountSession laneSession = laneAccountId == null ? null : job.AccountSessions.FirstOrDefault(s => s.AccountId == laneAccountId);
                OfficialBrowserSession binding = laneAccountId != null ? (laneSession == null ? null : laneSession.Session)
                    : string.IsNullOrEmpty(job.AccountId) || job.AccountId == scope.AccountId ? job.BrowserSession : null;
                // Example: a binding saved for one browser while the account now uses another is
                // dropped. The environment is compared only when both the account's environment
                // and the binding's environment are known.
                if (binding != null && (OfficialManagedBrowser.NormalizeBrowser(binding.Browser) != scope.Browser
                    || scope.AccountEnvironment.Length > 0 && binding.EnvironmentKnown && binding.Environment != scope.AccountEnvironment)) binding = null;
                scope.BrowserSession = binding;
                // A saved browser session goes back to where the binding came from: the job's
                // session for a single queue, or the lane's own account session. It is ignored
                // once the job has been replaced.
                scope.SessionSaved = session => UpdateState(state => {
                    if (state.Job == null || state.Job.Id != jobId) return;
                    if (laneAccountId == null) { state.Job.BrowserSession = session; return; }
                    OfficialAccountSession own = state.Job.AccountSessions.FirstOrDefault(s => s.AccountId == laneAccountId);
                    if (own != null) own.Session = session;
                }, false);
                // Applies a change to the persisted copy of this item by application number. If
                // the job was replaced or the item is gone, it does nothing. It does not require
                // the item to be in flight.
                Action<Action<OfficialQueryItem>> saveItem = change => UpdateState(state => {
                    OfficialQueryItem own = state.Job == null || state.Job.Id != jobId ? null : state.Job.Items.FirstOrDefault(i => i.ApplicationNumber == number);
                    if (own != null) change(own);
                }, false);
                // A stage is added only once, so repeated saves of the same stage leave a single
                // entry.
                scope.StageSaved = stage => saveItem(own => { if (!own.CompletedStages.Contains(stage)) own.CompletedStages.Add(stage); });
                // A login started for an authentication failure is kept on the item, and a
                // verified login settles the recheck the item was waiting for.
                scope.AuthenticationAttemptStarted = () => saveItem(own => { if (OfficialLoginStates.IsAuthentication(scope.AuthTrigger)) own.AuthenticationTrigger = scope.AuthTrigger; });
                scope.AuthenticationVerified = () => saveItem(own => { own.AuthenticationRecheckRequested = false; own.AuthenticationRetryOnly = false; });
                // The context reaches queryAsync through the settings object, not as its own
                // argument.
                settings.RequestContext = scope;
                // The token source is registered under gate so another thread can cancel this
                // request. The check below covers a cancel that arrived before the registration.
                CancellationTokenSource request = new CancellationTokenSource();
                lock (gate) activeRequest = request;
                if (cancelRequested) request.Cancel();
                CnipaFeeQueryResult result = null; Exception failure = null;
                try
                {
                    while (true)
                    {
                        result = await queryAsync(number, settings, request.Token).ConfigureAwait(false);
                        // A result with no stage counts as the fee stage for retry purposes.
                        string retryStage = string.IsNullOrEmpty(scope.QueryStage) ? "fee" : scope.QueryStage;
                        // The retry counter restarts whenever the stage changes, so each stage has
                        // its own count.
                        if (scope.ServerRetryStage != retryStage) scope.ServerRetry = 0;
                        // The persisted TransientRetriedStages set caps each stage at one retry,
                        // even across runs. Example: with MaxServerRetries 2 and the fee stage
                        // answering 503 twice, the first pass adds "fee" and asks again, and the
                        // second pass stops because "fee" is already in the set.
                        if (!CanRetryTransient(result) || scope.ServerRetry >= settings.MaxServerRetries || item.TransientRetriedStages.Contains(retryStage)) break;
                        // The stage is marked before the second request, so a crash or pause in
                        // between cannot earn it a third one.
                        item.TransientRetriedStages.Add(retryStage);
                        scope.ServerRetry++; scope.ServerRetryStage = retryStage;
                        // The reason is picked in this order: a successful but incomplete reply, a
                        // timeout, HTTP 404, any 5xx status, and otherwise a network error.
                        scope.TransientRetryReason = result.Success ? "missing_information" : IsRequestTimeout(result) ? "timeout"
                            : result.HttpStatusCode == 404 ? "http_404" : result.HttpStatusCode >= 500 ? "server_5xx" : "network_error";
                        // The stage is written to both the local item and the persisted item, so
                        // the limit above holds in this loop and in later runs.
                        saveItem(own => { if (!own.TransientRetriedStages.Contains(retryStage)) own.TransientRetriedStages.Add(retryStage); });
                        RecordDiagnostic(result, intervalSeconds, "failure", "retry_once", retryStage);
                    }
                }
                catch (Exception error) { failure = error; result = null; RecordItemException(error); }
                finally { lock (gate) { if (activeRequest == request) activeRequest = null; } request.Dispose(); }
                // When no stage was reached, diagnostics name the session stage.
                string stageName = string.IsNullOrEmpty(scope.QueryStage) ? "session" : scope.QueryStage;
                // Nothing reached the service: the item waits for the next run, unclaimed.
                if (!scope.UnknownTransport && (failure is OperationCanceledException || result != null && !result.AmbiguousRequest
                    && (result.DeferredForPause || result.FailureKind == CnipaQueryFailureKind.Cancelled)))
                {
                    // The item returns to pending with its account cleared so any lane may claim
                    // it. It bypasses CompleteItem, so it sets no finish time, no measured count
                    // and no block.
                    OfficialQueryState back = UpdateState(state => {
                        OfficialQueryItem own = FindInFlight(state, jobId, number);
                        own.Status = "pending"; own.AccountId = ""; state.Job.UpdatedAtUtc = DateTime.UtcNow;
                    }, false);
                    RecordItem(back.Job, back.Job.Items.First(i => i.ApplicationNumber == number), "item_finished");
                    Publish(back);
                    return;
                }
                // Every outcome below records the account that answered and the accounts tried.
                Func<Action<OfficialQueryState, OfficialQueryItem>, OfficialQueryState> settle = change => UpdateState(state => {
                    // The account switch flag is never cleared once set. Example: two accounts
                    // attempted in any run leave it true.
                    OfficialQueryItem own = FindInFlight(state, jobId, number);
                    own.AccountId = scope.AccountId;
                    own.AttemptedAccountIds = scope.AttemptedAccountIds.ToList();
                    own.AccountSwitchUsed |= own.AttemptedAccountIds.Count > 1;
                    change(state, own);
                }, false);
                // A null result means queryAsync threw. The item is blocking either way, and it is
                // unknown only when the transport state is uncertain.
                if (result == null)
                {
                    settle((state, own) => { });
                    try { store.RecordQueryFailure(number, "unknown"); } catch (Exception error) { RecordItemException(error); }
                    CompleteItem(jobId, number, scope.UnknownTransport ? "unknown" : "failed", "unknown", true, null);
                    return;
                }
                // A reply that may not match what the service did is never treated as a success.
                bool uncertain = result.AmbiguousRequest || scope.UnknownTransport;
                if (result.Success && !uncertain)
                {
                    // A cache-only result skips the ledger and is reported as cached.
                    string status = "succeeded", code = "ok", action = result.CacheOnly ? "cached" : "saved"; bool blocked = false;
                    if (!result.CacheOnly)
                    {
                        try
                        {
                            // When the ledger refuses the result, the code is schema_changed and
                            // the job blocks. An incomplete fee mapping gives partial_response,
                            // which does not block. A write that throws leaves the ledger state
                            // unknown and blocks.
                            OfficialFeeSyncResult sync = OfficialFeeSync.Apply(store, result);
                            if (!sync.Applied) { status = "failed"; code = "schema_changed"; action = "failed_to_save"; blocked = true; store.RecordQueryFailure(number, code); }
                            else if (!sync.Mapping.Complete) { status = "failed"; code = "partial_response"; }
                        }
                        catch (Exception error) { RecordItemException(error); status = "unknown"; code = "ledger_write_unknown"; action = "failed_to_save"; blocked = true; }
                    }
                    // Fees were saved, but the basic or search view failed.
                    if (status == "succeeded" && result.PartialInformation) { status = "unknown"; code = "partial_information"; }
                    // Only a partial_response becomes eligible for the automatic recheck, and only
                    // if the item has not used it yet.
                    settle((state, own) => own.AutoRecheckEligible = code == "partial_response" && !own.AutoRecheckUsed);
                    RecordDiagnostic(result, intervalSeconds, status == "succeeded" ? "success" : "failure", action, stageName);
                    CompleteItem(jobId, number, status, code, blocked, null);
                    return;
                }
                // An uncertain transport proves nothing about the reply it carried, so only a
                // login or bridge stop keeps its own code.
                string failureCode = uncertain && string.IsNullOrEmpty(result.LoginRecoveryState) || result.Success ? "unknown" : QueryFailureCode(result);
                bool blocking = IsBlockingFailure(result, failureCode, settings);
                DateTime now = DateTime.UtcNow;
                // A rate-limit block lasts RetryAfterSeconds clamped to between 60 and 86400
                // seconds, or 60 when none was given. Example: 10 becomes 60, and 172800 becomes
                // 86400.
                DateTime? until = failureCode == "rate_limited" ? now.AddSeconds(Math.Max(60, Math.Min(86400, result.RetryAfterSeconds ?? 60))) : (DateTime?)null;
                // Failover wanted another account for this limit but none was free.
                if (router.PoolLimitedUntilUtc.HasValue && new[] { "rate_limited", "permission_denied", "http_412", "service_412" }.Contains(failureCode))
                { failureCode = "account_pool_limited"; until = router.PoolLimitedUntilUtc; blocking = true; }
                // Only a parallel lane can turn a failure into a lane-local one. A single queue
                // keeps the blocking decision made above.
                string laneReason = null; bool suspend = false, requeue = false;
                if (laneAccountId != null)
                {
                    // A connection or login failure suspends the lane. Other account-local
                    // failures isolate it, and the item is requeued only when nothing could have
                    // changed at the service.
                    if (CanSuspendAccountConnection(result, scope)) { laneReason = failureCode; suspend = true; }
                    else if (ShouldIsolateAccountFailure(failureCode, blocking)) { laneReason = failureCode; requeue = CanRetryAccountFailure(result, scope); }
                    // A lane-local failure stops its lane but not the whole job.
                    if (laneReason != null) blocking = false;
                }
                try { store.RecordQueryFailure(number, failureCode); } catch (Exception error) { RecordItemException(error); }
                // The lane's recovery wait is LoginWaitMinutes, or 30 when that value cannot be
                // read or is negative or not finite.
                double recoveryMinutes = SafeDouble(() => settings.LoginWaitMinutes, 30);
                OfficialQueryState settled = settle((state, own) => {
                    // Uncertain and requeued items never qualify for the automatic recheck. Other
                    // failures qualify only when their code is recoverable.
                    own.AutoRecheckEligible = !uncertain && !requeue && IsRecoverableFailure(failureCode) && !own.AutoRecheckUsed;
                    // The server's retry delay is clamped to between 0 and 86400 seconds.
                    // TryScheduleAutomaticRecheck reads it as this item's earliest recheck time.
                    own.RetryNotBeforeUtc = result.RetryAfterSeconds.HasValue ? now.AddSeconds(Math.Max(0, Math.Min(86400, result.RetryAfterSeconds.Value))) : (DateTime?)null;
                    // An account-local failure before anything was sent goes back to the queue for
                    // another lane.
                    if (requeue) { own.Status = "pending"; own.ResultCode = failureCode; own.AccountId = ""; }
                    // A lane's account session is touched only when this run produced a lane
                    // reason.
                    OfficialAccountSession lane = laneReason == null ? null : state.Job.AccountSessions.FirstOrDefault(s => s.AccountId == laneAccountId);
                    if (lane == null) return;
                    lane.QueryBlockReason = laneReason;
                    // The lane records when it may recover and which item suspended it.
                    if (suspend) { lane.RecoveryNotBeforeUtc = now.AddMinutes(recoveryMinutes); lane.RecoveryItemNumber = number; }
                });
                // The action label is picked in this order: manual review for uncertain results,
                // retry for requeues, retry_after for rate limits, stopped for blocking failures,
                // and preserved otherwise.
                RecordDiagnostic(result, intervalSeconds, "failure", uncertain ? "manual_review" : requeue ? "retry_once" : failureCode == "rate_limited" ? "retry_after" : blocking ? "stopped" : "preserved", stageName);
                // A requeued item bypasses CompleteItem, so it is not measured, not finished and
                // does not block the job.
                if (requeue)
                {
                    RecordItem(settled.Job, settled.Job.Items.First(i => i.ApplicationNumber == number), "item_finished");
                    Publish(settled);
                    return;
                }
                CompleteItem(jobId, number, uncertain ? "unknown" : "failed", failureCode, blocking, until);
            }

            /// <summary>
            /// The value read, or the fallback when reading throws or gives a value that is not a
            /// finite, non-negative number.
            /// </summary>
            private static double SafeDouble(Func<double> read, double fallback)
            {
                // Example: a value of -1, NaN or infinity, or a read that throws, all give the
                // fallback.
                try { double value = read(); return double.IsNaN(value) || double.IsInfinity(value) || value < 0 ? fallback : value; }
                catch { return fallback; }
            }

            /// <summary>
            /// Gives whole seconds since the given time, rounded with Math.Round's default to-even
            /// rule, so 2.5 gives 2 and 2.6 gives 3. Returns null when no time is given, when the
            /// time lies in the future or when the span exceeds int range.
            /// </summary>
            private static int? SecondsSince(DateTime? prior)
            {
                if (!prior.HasValue)
                {
                    return null;
                }
                var elapsed = DateTime.UtcNow - prior.Value;
                if (elapsed.TotalSeconds < 0 || elapsed.TotalSeconds > int.MaxValue)
                {
                    return null;
                }
                return (int)Math.Round(elapsed.TotalSeconds);
            }

            /// <summary>
            /// Logs only the exception's type name, and only when a request scope is set. Any
            /// failure while logging is swallowed, so this can be called from catch blocks without
            /// raising a new exception.
            /// </summary>
            private void RecordItemException(Exception error)
            {
                try
                {
                    if (requestScope != null)
                    {
                        requestScope.Diagnostic(new OfficialQueryDiagnosticEvent
                        {
                            EventName = "exception",
                            Operation = diagnosticOperation,
                            Stage = "request",
                            Path = string.Empty,
                            WorkflowPhase = currentStage,
                            ExceptionType = error.GetType().Name,
                            Outcome = "failure"
                        });
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Forwards the result's per-request events through the current scope with derived
            /// outcome and action labels, then writes one parse_result summary event to
            /// diagnostics.
            /// </summary>
            private void RecordDiagnostic(CnipaFeeQueryResult query, int? intervalSeconds, string outcome, string action, string stage)
            {
                // A request counts as sent when the result carries an HTTP status or when any of
                // its events says it was sent.
                var requestSent = query != null
                    && (query.HttpStatusCode.HasValue
                        || query.RequestEvents != null
                            && query.RequestEvents.Any(delegate (OfficialQueryDiagnosticEvent value)
                            {
                                return value.RequestSent;
                            }));
                if (query != null && query.RequestEvents != null)
                {
                    foreach (var current in query.RequestEvents)
                    {
                        // Every event gets the same outcome label. It is partial or ok for a
                        // success whose fees mapped, and failed otherwise.
                        var currentOutcome = query.Success && !query.FeeMappingFailed
                            ? query.FeeDataPartial ? "partial" : "ok"
                            : "failed";
                        // Example: saved becomes partial or saved, failed_to_save becomes failed,
                        // and any other action, such as cached or retry_once, becomes preserved.
                        var currentAction = action == "saved"
                            ? query.FeeDataPartial ? "partial" : "saved"
                            : action == "failed_to_save" ? "failed" : "preserved";
                        requestScope.Record(current, currentOutcome, currentAction);
                    }
                    // Clearing the events keeps a later call for the same result, such as after a
                    // retry, from recording them twice.
                    query.RequestEvents.Clear();
                }
                // RawState is picked in this order: the login recovery state, the browser state, a
                // cache hit, and then query_complete or query_failed by outcome. FailureKind is
                // filled only for failures.
                diagnostics.TryRecord(new OfficialQueryDiagnosticEvent
                {
                    EventName = "parse_result",
                    AccountId = requestScope == null ? string.Empty : requestScope.AccountId,
                    Operation = diagnosticOperation,
                    JobId = requestScope == null ? string.Empty : requestScope.JobId,
                    PatentKey = requestScope == null ? string.Empty : requestScope.Key,
                    Path = string.Empty,
                    Stage = stage,
                    RawState = query != null && !string.IsNullOrEmpty(query.LoginRecoveryState)
                        ? query.LoginRecoveryState
                        : query != null && !string.IsNullOrEmpty(query.BrowserState)
                            ? query.BrowserState
                            : query != null && query.CacheOnly ? "cache_hit" : outcome == "success" ? "query_complete" : "query_failed",
                    FailureKind = outcome == "failure" ? query != null && query.Success && query.PartialInformation ? "partial_information" : QueryFailureCode(query) : string.Empty,
                    HttpStatus = query == null || query.HttpStatusCode == null ? 0 : query.HttpStatusCode.Value,
                    ServiceCode = query == null ? null : query.ServiceCode,
                    RetryAfterSeconds = query == null ? null : query.RetryAfterSeconds,
                    ResponseType = query == null ? "unknown" : query.ResponseType,
                    AuthenticationPresent = query == null ? null : query.AuthenticationPresent,
                    AuthenticationRefreshed = query == null ? null : query.AuthenticationRefreshed,
                    TokenMatchesPage = query == null ? null : query.TokenMatchesPage,
                    DynamicParameterPresent = query == null ? null : query.DynamicParameterPresent,
                    DynamicHeaderPresent = query == null ? null : query.DynamicHeaderPresent,
                    RequestSent = requestSent,
                    TransportUncertain = query != null && query.AmbiguousRequest || requestScope != null && requestScope.UnknownTransport,
                    CacheUsed = query != null && query.CacheOnly,
                    IntervalSeconds = intervalSeconds,
                    Outcome = outcome,
                    Action = action
                });
            }

            /// <summary>
            /// Finalizes an in-flight item and, when blocked, the job. Success, failure and unknown
            /// with partial_information count toward MeasuredQueries; any other unknown does not.
            /// </summary>
            private OfficialQueryProgress CompleteItem(string jobId, string applicationNumber, string itemStatus, string resultCode, bool blocked, DateTime? blockUntil)
            {
                var current = UpdateState(delegate (OfficialQueryState state)
                {
                    var target = FindInFlight(state, jobId, applicationNumber);
                    if (itemStatus == "succeeded" || itemStatus == "failed"
                        || itemStatus == "unknown" && resultCode == "partial_information")
                    {
                        state.Job.MeasuredQueries++;
                    }
                    target.Status = itemStatus;
                    target.ResultCode = resultCode;
                    // The stage the query last reported wins over the last stage the context
                    // announced.
                    target.Stage = requestScope != null && !string.IsNullOrEmpty(requestScope.QueryStage) ? requestScope.QueryStage : currentStage;
                    if (requestScope != null && OfficialLoginStates.IsAuthentication(requestScope.AuthTrigger))
                    {
                        target.AuthenticationTrigger = requestScope.AuthTrigger;
                    }
                    target.FinishedAtUtc = DateTime.UtcNow;
                    state.LastRequestFinishedAtUtc = target.FinishedAtUtc;
                    state.Job.UpdatedAtUtc = DateTime.UtcNow;
                    if (blocked)
                    {
                        // The first block sets the reason and end time. A later block does not
                        // overwrite them unless it is a rate limit.
                        if (state.Job.Status != "blocked" || resultCode == "rate_limited")
                        {
                            state.Job.Status = "blocked";
                            state.Job.BlockReason = resultCode;
                            state.Job.BlockUntilUtc = blockUntil;
                        }
                        // The shared rate-limit end time only moves later. Example: an existing
                        // 10:05 stays when a new block ends at 10:03.
                        if (resultCode == "rate_limited" && blockUntil.HasValue
                            && (!state.RateLimitUntilUtc.HasValue || blockUntil.Value > state.RateLimitUntilUtc.Value))
                        {
                            state.RateLimitUntilUtc = blockUntil;
                            state.RateLimitReason = "server_retry_after";
                        }
                    }
                }, false);
                // When parent is set, a block also raises pauseRequested, so checks of that flag,
                // such as TryScheduleAutomaticRecheck's guard and each context's stop callback,
                // see a pause.
                if (blocked && parent != null)
                {
                    pauseRequested = true;
                }
                var item = current.Job.Items.FirstOrDefault(value => value.ApplicationNumber == applicationNumber);
                if (item != null)
                {
                    RecordItem(current.Job, item, "item_finished", null, null);
                }
                if (blocked)
                {
                    RecordQueue(current.Job, "queue_blocked", resultCode, "running", null);
                }
                Publish(current);
                return OfficialQueryProgress.FromState(current, true);
            }

            /// <summary>
            /// Ends the current run of the job and throws when the job was replaced. With
            /// cancelPending the job becomes cancelled whatever status was given, and the status
            /// still chooses the log reason: completed gives no_pending_items, paused gives
            /// run_paused, and anything else gives run_cancelled.
            /// </summary>
            private OfficialQueryProgress FinishJob(string jobId, string status, bool cancelPending)
            {
                string previousStatus = null;
                var current = UpdateState(delegate (OfficialQueryState state)
                {
                    if (state.Job == null || state.Job.Id != jobId)
                    {
                        throw new InvalidOperationException("查询任务状态已变化。");
                    }
                    previousStatus = state.Job.Status;
                    if (cancelPending)
                    {
                        CancelPending(state.Job);
                    }
                    else
                    {
                        state.Job.Status = status;
                    }
                    state.Job.UpdatedAtUtc = DateTime.UtcNow;
                }, false);
                RecordQueue(current.Job, "queue_transition", status == "completed"
                    ? "no_pending_items"
                    : status == "paused" ? "run_paused" : "run_cancelled", previousStatus, null);
                Publish(current);
                return OfficialQueryProgress.FromState(current, true);
            }

            /// <summary>
            /// Only pending items are cancelled. Items in flight or already finished keep their
            /// status.
            /// </summary>
            private static void CancelPending(OfficialQueryJob job)
            {
                foreach (var item in job.Items.Where(value => value.Status == "pending"))
                {
                    item.Status = "cancelled";
                    item.ResultCode = "cancelled";
                    item.FinishedAtUtc = DateTime.UtcNow;
                }
                job.Status = "cancelled";
            }

            /// <summary>
            /// Returns the pending item with this number, or throws when the job was replaced,
            /// blocked or cancelled, or when the item is missing or not pending.
            /// </summary>
            private static OfficialQueryItem FindPending(OfficialQueryState state, string jobId, string applicationNumber)
            {
                if (state.Job == null || state.Job.Id != jobId || state.Job.Status == "blocked" || state.Job.Status == "cancelled")
                {
                    throw new InvalidOperationException("查询任务已变化。");
                }
                var item = state.Job.Items.FirstOrDefault(value => value.ApplicationNumber == applicationNumber);
                if (item == null || item.Status != "pending")
                {
                    throw new InvalidOperationException("查询项目已变化。");
                }
                return item;
            }

            /// <summary>
            /// Unlike FindPending, this ignores the job's status, so an in-flight item can still be
            /// completed after the job has blocked.
            /// </summary>
            private static OfficialQueryItem FindInFlight(OfficialQueryState state, string jobId, string applicationNumber)
            {
                if (state.Job == null || state.Job.Id != jobId)
                {
                    throw new InvalidOperationException("查询任务已变化。");
                }
                var item = state.Job.Items.FirstOrDefault(value => value.ApplicationNumber == applicationNumber);
                if (item == null || item.Status != "in_flight")
                {
                    throw new InvalidOperationException("查询项目已变化。");
                }
                return item;
            }

            /// <summary>
            /// Paused, blocked and running jobs are not terminal.
            /// </summary>
            private static bool IsTerminal(string status)
            {
                return status == "completed" || status == "cancelled";
            }

            /// <summary>
            /// Maps a result to a failure code in this order: login recovery state, timeout, HTTP
            /// status, service code, then failure kind. Example: 401 gives auth_expired, 404 gives
            /// http_404 and 503 gives http_503. A 408 that is neither a success nor ambiguous gives
            /// timeout, and a null result gives network_error.
            /// </summary>
            private static string QueryFailureCode(CnipaFeeQueryResult query)
            {
                if (query == null)
                {
                    return "network_error";
                }
                if (!string.IsNullOrEmpty(query.LoginRecoveryState))
                {
                    return query.LoginRecoveryState;
                }
                if (IsRequestTimeout(query))
                {
                    return "timeout";
                }
                if (query.HttpStatusCode.HasValue)
                {
                    var status = query.HttpStatusCode.Value;
                    if (status == 400)
                    {
                        return "http_400";
                    }
                    if (status == 401)
                    {
                        return "auth_expired";
                    }
                    if (status == 403)
                    {
                        return "permission_denied";
                    }
                    if (status == 412)
                    {
                        return "http_412";
                    }
                    if (status == 429)
                    {
                        return "rate_limited";
                    }
                    if (status >= 400 && status <= 599)
                    {
                        return "http_" + status;
                    }
                }
                // Service codes are consulted only when no HTTP status between 400 and 599
                // produced a code.
                if (query.ServiceCode != null && query.ServiceCode.Value == 400)
                {
                    return "service_400";
                }
                if (query.ServiceCode != null && query.ServiceCode.Value == 412)
                {
                    return "service_412";
                }
                switch (query.FailureKind)
                {
                    case CnipaQueryFailureKind.AuthenticationExpired:
                        return "auth_expired";
                    case CnipaQueryFailureKind.MissingAuthentication:
                        return "auth_required";
                    case CnipaQueryFailureKind.RateLimited:
                        return "rate_limited";
                    case CnipaQueryFailureKind.AccessRejected:
                        return "permission_denied";
                    case CnipaQueryFailureKind.ResponseTooLarge:
                    case CnipaQueryFailureKind.InvalidResponse:
                        return "invalid_response";
                    case CnipaQueryFailureKind.ServerUnavailable:
                        return "http_error";
                    case CnipaQueryFailureKind.NetworkError:
                        return "network_error";
                    case CnipaQueryFailureKind.LocalStateError:
                        return "scheduler_write_failed";
                    case CnipaQueryFailureKind.ServiceRejected:
                        return "service_error";
                    case CnipaQueryFailureKind.InvalidApplicationNumber:
                        return "invalid_response";
                    default:
                        return "unknown";
                }
            }

            /// <summary>
            /// A login recovery state always blocks and a timeout never does. The listed codes
            /// always block, and any other code blocks unless ContinueOnTransientFailure is set.
            /// </summary>
            private static bool IsBlockingFailure(CnipaFeeQueryResult query, string code, OfficialQuerySettings settings)
            {
                if (query != null && !string.IsNullOrEmpty(query.LoginRecoveryState))
                {
                    return true;
                }
                if (IsRequestTimeout(query))
                {
                    return false;
                }
                if (code == "scheduler_write_failed"
                    || code == "http_400"
                    || code == "service_400"
                    || code == "http_412"
                    || code == "service_412"
                    || code == "auth_expired"
                    || code == "auth_required"
                    || code == "permission_denied"
                    || code == "rate_limited"
                    || code == "schema_changed")
                {
                    return true;
                }
                return !settings.ContinueOnTransientFailure;
            }

            /// <summary>
            /// Failures that concern the whole job, such as ledger, scheduler, schema or rate
            /// limits, are never isolated to a lane, even when they block.
            /// </summary>
            internal static bool ShouldIsolateAccountFailure(string code, bool blockingFailure)
            {
                if (new[]
                {
                    "scheduler_write_failed",
                    "ledger_write_unknown",
                    "schema_changed",
                    "rate_limited",
                    "account_pool_limited"
                }.Contains(code))
                {
                    return false;
                }
                return blockingFailure || IsAccountLocalFailure(code);
            }

            /// <summary>
            /// Suspends a lane only for a connection prerequisite failure after a request known not
            /// to have changed anything, with no account block. A login must not have been
            /// attempted, unless the target page can resume and no login step was dispatched.
            /// </summary>
            internal static bool CanSuspendAccountConnection(CnipaFeeQueryResult query, OfficialRequestContext scope)
            {
                var loginCanResume = query != null && new[]
                {
                    "target_page_frozen",
                    "target_page_discarded",
                    "target_page_replacement_failed"
                }.Contains(query.LoginRecoveryState);
                if (query != null && scope != null && !query.Success
                    && !query.AmbiguousRequest && !scope.UnknownTransport
                    && (!scope.LoginAttempted || loginCanResume && !scope.LoginMutationDispatched && scope.TargetReadinessUnsent)
                    && !scope.AccountBlockedUntilUtc.HasValue && IsAccountConnectionPrerequisite(query.LoginRecoveryState))
                {
                    // Precedence makes this (not a status or load-timeout state and not a
                    // resumable page) or TargetReadinessUnsent. Example: browser_disconnected with
                    // no login attempted gives true, and target_page_load_timeout gives true only
                    // when readiness was never sent.
                    return query.LoginRecoveryState != "target_status_unavailable"
                        && query.LoginRecoveryState != "target_page_load_timeout"
                        && !loginCanResume
                        || scope.TargetReadinessUnsent;
                }
                return false;
            }

            /// <summary>
            /// Account-local codes are every connection prerequisite plus the login, browser,
            /// target-tab, bridge and authentication codes listed here.
            /// </summary>
            internal static bool IsAccountLocalFailure(string code)
            {
                return IsAccountConnectionPrerequisite(code) || new[]
                {
                    "login_failed", "login_timeout", "login_not_configured", "login_disabled",
                    "credentials_unreadable", "credentials_rejected", "manual_verification",
                    "login_foreground_required", "login_submission_unknown", "login_environment_rejected",
                    "slider_unavailable", "slider_low_confidence", "slider_result_unknown",
                    "slider_retries_exhausted", "login_elements_missing", "form_fill_failed", "submit_unavailable",
                    "account_type_invalid", "cookies_permission_required", "cookie_store_unavailable",
                    "cookie_store_unassociated", "cookie_store_changed", "target_environment_changed",
                    "target_browser_changed", "target_identity_mismatch", "target_session_changed", "target_window_changed",
                    "target_lookup_failed", "target_url_unsupported", "target_private_session",
                    "no_target_tab", "query_list_required", "no_normal_window", "ambiguous_target_tabs",
                    "ambiguous_login_tabs", "ambiguous_browser_windows",
                    "managed_browser_identity_ambiguous", "managed_browser_record_read_failed", "managed_browser_record_write_failed",
                    "account_configuration_invalid", "bridge_failed", "browser_bridge_unavailable", "query_bridge_timeout",
                    "token_missing", "token_expired", "auth_required", "auth_expired", "login_page"
                }.Contains(code);
            }

            /// <summary>
            /// Requeues for another lane only when nothing may have changed at the service. That
            /// excludes ambiguous transports, dispatched login steps, session-only rechecks and
            /// account blocks.
            /// </summary>
            internal static bool CanRetryAccountFailure(CnipaFeeQueryResult query, OfficialRequestContext scope)
            {
                if (query == null || scope == null || query.Success || query.AmbiguousRequest
                    || scope.UnknownTransport || scope.LoginMutationDispatched
                    || scope.RecheckAuthenticationOnly || scope.AccountBlockedUntilUtc.HasValue)
                {
                    return false;
                }
                var code = QueryFailureCode(query);
                // An HTTP 400 is retried only when an event shows an empty non-JSON 400 reply that
                // was surely sent, on the basic, search or fee stage.
                if (code == "http_400")
                {
                    return query.BrowserState == "non_json_response"
                        && query.RequestEvents != null
                        && query.RequestEvents.Any(e => e != null && e.HttpStatus == 400
                            && e.RawState == "non_json_response" && e.ResponseBodyKind == "empty"
                            && e.RequestSent && !e.TransportUncertain
                            && new[] { "basic", "search", "fee" }.Contains(e.Stage));
                }
                return new[]
                {
                    "browser_disconnected", "connection_metadata_unavailable", "managed_browser_unavailable",
                    "browser_launch_failed", "managed_browser_lock_timeout", "managed_browser_launch_failed",
                    "target_status_unavailable", "target_page_load_timeout", "target_page_frozen", "target_page_discarded",
                    "target_page_replacement_failed", "target_lookup_failed", "no_target_tab",
                    "no_normal_window", "login_failed", "login_timeout", "login_elements_missing", "submit_unavailable",
                    "auth_required",
                    "auth_expired"
                }.Contains(code);
            }

            /// <summary>
            /// Codes for a missing or broken browser or target page, which must be working before
            /// the account can send queries.
            /// </summary>
            private static bool IsAccountConnectionPrerequisite(string code)
            {
                return new[]
                {
                    "browser_disconnected", "connection_metadata_unavailable", "managed_browser_unavailable",
                    "managed_browser_setup_required", "browser_profile_not_configured",
                    "browser_profile_unavailable", "browser_launch_failed",
                    "managed_browser_identity_unavailable", "managed_browser_lock_timeout",
                    "managed_browser_launch_failed",
                    "target_status_unavailable", "target_page_load_timeout", "target_page_frozen", "target_page_discarded",
                    "target_page_replacement_failed"
                }.Contains(code);
            }

            /// <summary>
            /// A timeout is a failed, unambiguous result with a 408 status or a browser
            /// request_timeout state.
            /// </summary>
            internal static bool IsRequestTimeout(CnipaFeeQueryResult query)
            {
                return query != null && !query.Success && !query.AmbiguousRequest
                    && (query.BrowserState == "request_timeout" || query.HttpStatusCode == 408);
            }

            /// <summary>
            /// Only fresh, unambiguous results that were not deferred for a pause and carry no
            /// login state can be retried.
            /// </summary>
            internal static bool CanRetryTransient(CnipaFeeQueryResult query)
            {
                if (query == null || query.AmbiguousRequest || query.DeferredForPause || !string.IsNullOrEmpty(query.LoginRecoveryState))
                {
                    return false;
                }
                // A 200/200 success is retried when it lacks any of the four sections. The
                // exception is a confirmed terminated or pre-grant patent with paid and
                // receipt-notice sections but no payable or penalty section.
                if (query.Success)
                {
                    return !query.CacheOnly && query.HttpStatusCode == 200 && query.ServiceCode == 200
                        && !query.HasAllFourSections
                        && !((query.ConfirmedTerminated || query.ConfirmedPreGrant)
                            && !query.HasPayableSection && !query.HasPenaltySection
                            && query.HasPaidSection && query.HasReceiptNoticeSection && query.HasReceiptNoticeList);
                }
                // A non-200 status is retried for 408, for a 404 HTML page that is not JSON, and
                // for any 5xx. A 200 status on a failure falls through to the failure kind.
                if (query.HttpStatusCode.HasValue && query.HttpStatusCode.Value != 200)
                {
                    if (query.HttpStatusCode.Value == 408
                        || query.HttpStatusCode.Value == 404 && query.BrowserState == "non_json_response" && query.ResponseType == "html")
                    {
                        return true;
                    }
                    return query.HttpStatusCode.Value >= 500 && query.HttpStatusCode.Value <= 599;
                }
                return query.FailureKind == CnipaQueryFailureKind.NetworkError
                    || query.FailureKind == CnipaQueryFailureKind.ServerUnavailable;
            }

            /// <summary>
            /// The regex is anchored and allows exactly three digits. Example: http_503 matches,
            /// while http_5000 and http_50 do not.
            /// </summary>
            internal static bool IsRecoverableFailure(string code)
            {
                return code == "network_error"
                    || code == "timeout"
                    || code == "http_408"
                    || code == "http_404"
                    || code == "partial_information"
                    || code == "partial_response"
                    || Regex.IsMatch(code ?? string.Empty, "^http_5[0-9]{2}$");
            }

            /// <summary>
            /// Returns true when the item should not be queried. The patent may have been removed
            /// from the ledger, or it may have been verified after the job was created, unless the
            /// job is forced or the item carries an authentication trigger.
            /// </summary>
            private bool ShouldSkipChangedItem(OfficialQueryJob job, OfficialQueryItem next)
            {
                var current = store.Load().Patents.FirstOrDefault(delegate (PatentRecord value)
                {
                    return PatentStore.NormalizeApplicationNumber(value.ApplicationNumber) == next.ApplicationNumber;
                });
                var code = current == null
                    ? "removed_from_ledger"
                    : !job.Force && string.IsNullOrEmpty(next.AuthenticationTrigger) && current.LastVerifiedAtUtc.HasValue && current.LastVerifiedAtUtc.Value > job.CreatedAtUtc
                        ? "updated_elsewhere"
                        : string.Empty;
                if (code.Length == 0)
                {
                    return false;
                }
                // The job and item are checked again inside the update because they may have
                // changed since the caller picked the item. A removed patent becomes
                // skipped_policy and a newer verification becomes skipped_cached.
                var state = UpdateState(delegate (OfficialQueryState value)
                {
                    if (value.Job == null || value.Job.Id != job.Id || value.Job.Status != "running")
                    {
                        return;
                    }
                    var item = value.Job.Items.FirstOrDefault(delegate (OfficialQueryItem entry)
                    {
                        return entry.ApplicationNumber == next.ApplicationNumber;
                    });
                    if (item == null || item.Status != "pending")
                    {
                        return;
                    }
                    var pending = FindPending(value, job.Id, next.ApplicationNumber);
                    pending.Status = code == "updated_elsewhere"
                        ? "skipped_cached"
                        : "skipped_policy";
                    pending.ResultCode = code;
                    pending.FinishedAtUtc = DateTime.UtcNow;
                    value.Job.UpdatedAtUtc = DateTime.UtcNow;
                }, false);
                // The decision is logged only when the item now carries this skip code. The method
                // still returns true when the update found the job or item changed.
                var skipped = state.Job == null ? null : state.Job.Items.FirstOrDefault(delegate (OfficialQueryItem item)
                {
                    return item.ApplicationNumber == next.ApplicationNumber && item.ResultCode == code;
                });
                if (skipped != null)
                {
                    RecordItem(state.Job, skipped, "policy_decision", current, null);
                }
                Publish(state);
                return true;
            }
        }

        #endregion
    }
}
