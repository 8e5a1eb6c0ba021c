/*
 * Works out the earliest time the next official query may be sent, and pushes progress snapshots
 * to subscribers. NextAllowedAtUtc starts from when the last request finished and moves that time
 * later for the first pending item's retry, the job's recheck and resume times, any rate limit,
 * and the pause after a completed batch. WaitWithControlAsync sleeps toward such a time and
 * reloads the stored job on every step. Publish stores the job, builds progress with the stage and
 * next allowed time, and delivers it through the captured context when one exists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PatentRuntime
{
     public static partial class ProgramCore
     {
        public sealed partial class OfficialQueryCoordinator
        {
            private static DateTime? NextAllowedAtUtc(OfficialQueryState state)
            {
                // When a job exists, its settings snapshot is used instead of the live settings.
                var settings = state.Job == null ? state.Settings : state.Job.SettingsSnapshot;
                var lastFinished = state.LastRequestFinishedAtUtc ?? DateTime.MinValue;
                // A stored finish time more than a day ahead is treated as now, so it cannot hold
                // queries back for that long.
                if (lastFinished > DateTime.UtcNow.AddDays(1))
                {
                    lastFinished = DateTime.UtcNow;
                }
                var next = lastFinished;
                // Only the first pending item's retry time counts; lifted comparison makes a null
                // retry time lose.
                var pending = state.Job == null ? null : state.Job.Items.FirstOrDefault(i => i.Status == "pending");
                if (pending != null && pending.RetryNotBeforeUtc > next)
                {
                    next = pending.RetryNotBeforeUtc.Value;
                }
                if (state.Job != null && state.Job.AutomaticRecheckNotBeforeUtc.HasValue && state.Job.AutomaticRecheckNotBeforeUtc.Value > next)
                {
                    next = state.Job.AutomaticRecheckNotBeforeUtc.Value;
                }
                if (state.Job != null && state.Job.BackgroundResumeNotBeforeUtc.HasValue && state.Job.BackgroundResumeNotBeforeUtc.Value > next)
                {
                    next = state.Job.BackgroundResumeNotBeforeUtc.Value;
                }
                if (state.RateLimitUntilUtc.HasValue && state.RateLimitUntilUtc.Value > next)
                {
                    next = state.RateLimitUntilUtc.Value;
                }
                // In sequential mode with BatchSize 10, a pause follows when 20 items are done but
                // not 21. In parallel mode it follows once BatchSize items are claimed and none is
                // in flight.
                if (state.Job != null && settings.BatchPauseSeconds > 0)
                {
                    var completed = state.Job.Items.Count(item => item.Status == "succeeded" || item.Status == "failed" || item.Status == "unknown");
                    var batchComplete = settings.ParallelAccounts
                        ? state.Job.ParallelBatchClaimed >= settings.BatchSize
                            && !state.Job.Items.Any(i => i.Status == "in_flight")
                        : completed > 0 && completed % settings.BatchSize == 0;
                    if (batchComplete)
                    {
                        // The pause is counted from the last finish, not from now.
                        var pauseEnd = lastFinished.AddSeconds(settings.BatchPauseSeconds);
                        if (pauseEnd > next)
                        {
                            next = pauseEnd;
                        }
                    }
                }
                return next;
            }

            private async Task WaitWithControlAsync(DateTime untilUtc)
            {
                // Pause or cancel flags, a missing job or one no longer running all end the wait
                // early.
                while (!pauseRequested && !cancelRequested)
                {
                    var current = stateStore.Load().Job;
                    if (current == null || current.Status != "running")
                    {
                        return;
                    }
                    var remaining = untilUtc - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                    {
                        return;
                    }
                    // Sleeps at most one second so control changes are seen quickly. For example,
                    // 2.5 s remaining waits 1000 ms and 300 ms remaining waits 300 ms.
                    await Task.Delay((int)Math.Min(1000, Math.Max(1, remaining.TotalMilliseconds))).ConfigureAwait(false);
                }
            }

            private void ApplyCurrentStage(OfficialQueryProgress progress)
            {
                // Stage is only filled in for a running single-account job.
                if (!running || progress.ParallelAccounts || progress.Status != "running")
                {
                    return;
                }
                progress.CurrentStage = currentStage;
                if (progress.ActiveRequests > 0 && progress.Accounts.Count == 1)
                {
                    progress.Accounts[0].Stage = currentStage;
                }
            }

            private void Publish(OfficialQueryState state)
            {
                latestJob = state.Job;
                // Reads the handler once so a subscriber leaving between the check and the call
                // cannot cause a null call.
                var handler = ProgressChanged;
                if (handler == null)
                {
                    return;
                }
                var progress = OfficialQueryProgress.FromState(state, true);
                ApplyCurrentStage(progress);
                progress.NextAllowedAtUtc = NextAllowedAtUtc(state);
                if (callbackContext != null)
                {
                    // Post queues delivery on the context and re-reads the event there. Exceptions
                    // from subscribers are caught so they never reach the coordinator.
                    callbackContext.Post(value =>
                    {
                        var callback = ProgressChanged;
                        if (callback != null)
                        {
                            try { callback((OfficialQueryProgress)value); } catch {}
                        }
                    }, progress);
                    return;
                }
                try { handler(progress); } catch {}
            }
        }
    }
}
