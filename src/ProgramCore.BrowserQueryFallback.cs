/*
 * Runs the patent office browser query with account fallback, spaces fee requests, and marks
 * failed basic-info lookups on the ledger. When a login stops on an account state the router may
 * skip, the query logs an account switch, asks the router to switch, and retries. If no switch is
 * possible, it rethrows the stop. The gap helper waits for the scope's request gap, then records
 * the time since the previous request. The failure helper marks the first matching untitled
 * patent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class ActionEntry
        {
            private static async Task<BrowserAttempt> QueryBrowserAsync(
                IStepContext context,
                string normalized,
                string kind,
                int timeoutSeconds,
                OfficialQuerySettings options,
                CancellationToken cancel)
            {
                var requestContext = options.RequestContext;
                // The loop ends only by returning a result or by throwing: a non-skippable login
                // stop, any other exception, or a failed switch.
                while (true)
                {
                    string skippedState = null;
                    try
                    {
                        return await QueryBrowserCoreAsync(context, normalized, kind, timeoutSeconds, options, cancel).ConfigureAwait(false);
                    }
                    catch (OfficialLoginStoppedException ex)
                    {
                        // The stop is rethrown unchanged when no router is set or the router
                        // refuses to skip that state.
                        if (requestContext.AccountRouter == null || !OfficialAccountRouter.CanSkipUnavailable(requestContext, ex.State))
                        {
                            throw;
                        }

                        skippedState = ex.State;
                    }
                    finally
                    {
                        // This runs on every attempt (success, rethrow or skip), so the login turn
                        // is released before the diagnostic and the switch request.
                        requestContext.ReleaseLoginTurn();
                    }

                    requestContext.Diagnostic(new OfficialQueryDiagnosticEvent
                    {
                        EventName = "account_switch",
                        Stage = "session",
                        AccountId = requestContext.AccountId,
                        DecisionCode = "account_connection_unavailable",
                        RawState = skippedState,
                        FailureKind = skippedState,
                        Outcome = "failure"
                    });
                    // If the switch fails, a new stop carrying the same state is thrown. If it
                    // succeeds, the loop queries again with the same request context.
                    if (!await requestContext.AccountRouter.TrySwitchAsync(requestContext, null, skippedState, cancel).ConfigureAwait(false))
                    {
                        throw new OfficialLoginStoppedException(skippedState);
                    }
                }
            }

            internal sealed class RequestGapSettings
            {
                public OfficialRequestContext scope;
                public OfficialQuerySettings options;
                public CancellationToken cancellationToken;
            }

            internal sealed partial class RequestGap
            {
                public RequestGapSettings settings;
                public DateTime started;
                public long? interval;
                public System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();

                internal void ApplyRequestGap()
                {
                    // This blocks synchronously on the scope's gap wait for fee requests, so
                    // timing starts only after the wait.
                    settings.scope.BeforeAsync("fee", settings.options.EffectiveRequestGapSeconds, settings.cancellationToken).GetAwaiter().GetResult();
                    started = DateTime.UtcNow;
                    long previousMilliseconds;
                    // The interval is set only when the previous value parses as a positive
                    // number. For example, a previous value of 1000 and a start of 1600 ms gives
                    // 600. Otherwise the interval keeps its prior value.
                    if (long.TryParse(settings.scope.PreviousMilliseconds, out previousMilliseconds) && previousMilliseconds > 0L)
                    {
                        interval = OfficialHttpScheduler.UnixMilliseconds(started) - previousMilliseconds;
                    }

                    // The start time is committed after the interval has been computed from the
                    // previous value.
                    settings.scope.CommitManual(started);
                    watch.Start();
                }
            }

            internal sealed class BasicInfoFailureTarget
            {
                public string normalized;
                public Func<PatentRecord, bool> matchesNumber;
            }

            internal sealed class BasicInfoFailureScope
            {
                public CnipaBasicInfoResult search;
                public BasicInfoFailureTarget target;

                public BasicInfoFailureScope()
                {
                }

                internal void MarkBasicInfoFailed(PatentLedger ledger)
                {
                    List<PatentRecord> patents = ledger.Patents;
                    // The predicate is cached on target.matchesNumber, so later calls reuse it. It
                    // matches records whose normalized application number equals target.normalized.
                    Func<PatentRecord, bool> matches = target.matchesNumber;
                    if (matches == null)
                    {
                        matches = target.matchesNumber = new Func<PatentRecord, bool>((PatentRecord record) =>
                        {
                            return PatentStore.NormalizeApplicationNumber(record.ApplicationNumber) == target.normalized;
                        });
                    }

                    PatentRecord patent = Enumerable.FirstOrDefault<PatentRecord>(patents, matches);
                    // Only the first match changes, and only while it has no title. If there is no
                    // match, or the patent already has a title, nothing is changed.
                    if (patent != null && string.IsNullOrWhiteSpace(patent.Title))
                    {
                        patent.BasicInfoStatus = "failed";
                        patent.BasicInfoError = search.Error;
                    }
                }
            }
        }

        public enum CnipaQueryFailureKind
        {
            /// <summary>
            /// None means the query did not fail.
            /// </summary>
            None,
            InvalidApplicationNumber,
            MissingAuthentication,
            Cancelled,
            AuthenticationExpired,
            RateLimited,
            AccessRejected,
            ServerUnavailable,
            NetworkError,
            ResponseTooLarge,
            InvalidResponse,
            ServiceRejected,
            LocalStateError,
            LoginRecoveryRequired,
            AuthorizationRejected
        }
    }
}
