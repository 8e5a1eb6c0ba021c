using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static PatentRuntime.ProgramCore;

namespace PatentRuntime.Tests
{
    /// <summary>
    /// Official query engine: a coordinator over a temporary ledger, with a test bridge that answers
    /// the two browser sub-programs as a connected, logged-in tab would.
    /// </summary>
    [Collection("Official browser")]
    public sealed class EngineTests
    {
        const string Second = "0123456789abcdef0123456789abcdef";

        [Fact]
        public async Task CoordinatorRunFillsFeesAndTitlesAndCompletes()
        {
            using (var bridge = new EngineBridge("2020106543217", "2020206543211"))
            {
                OfficialQueryProgress progress = await bridge.Coordinator().StartAsync(OfficialQueryMode.All, null, false);
                Assert.Equal("completed", progress.Status);
                Assert.All(bridge.Job().Items, item => Assert.Equal("succeeded", item.Status));
                foreach (PatentRecord patent in bridge.Store.Load().Patents)
                {
                    Assert.Equal("一种年费台账的核对方法及装置", patent.Title);
                    Assert.Contains(patent.Fees, fee => fee.Source == "cnipa" && fee.Kind == "payable" && fee.YearNo == 8);
                    Assert.NotNull(patent.LastVerifiedAtUtc);
                }
                // The browser binding learned on the first item carried over to the second.
                Assert.Equal(7, bridge.Job().BrowserSession.TabId);
            }
        }

        [Fact]
        public async Task ReplyWithoutRequestSentLeavesItemUncertainAndUnsent()
        {
            using (var bridge = new EngineBridge("2020106543217") { DropRequestSent = true })
            {
                OfficialQueryCoordinator coordinator = bridge.Coordinator();
                await coordinator.StartAsync(OfficialQueryMode.All, null, false);
                OfficialQueryItem item = bridge.Job().Items.Single();
                Assert.Equal("unknown", item.Status);
                Assert.False(item.AutoRecheckEligible);
                Assert.Single(bridge.Queries);
                Assert.Equal("unknown", bridge.Store.Load().Patents.Single().LastQueryError);
                Assert.False(coordinator.CanResumeInBackground());
            }
        }

        [Fact]
        public async Task SchedulerSpacesRequestsByTheGapAndKeepsItAcrossAReload()
        {
            string directory = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
            try
            {
                var first = new OfficialHttpScheduler(directory);
                first.Commit(DateTime.UtcNow);
                var reloaded = new OfficialHttpScheduler(directory);
                Assert.Equal(OfficialHttpScheduler.UnixMilliseconds(first.LastStarted.Value), OfficialHttpScheduler.UnixMilliseconds(reloaded.LastStarted.Value));
                Stopwatch waited = Stopwatch.StartNew();
                await reloaded.WaitAsync(1, null, CancellationToken.None);
                Assert.InRange(waited.ElapsedMilliseconds, 900, 5000);
                // Another account keeps its own record, and a pause stops the wait.
                Assert.Null(new OfficialHttpScheduler(directory, Second).LastStarted);
                await Assert.ThrowsAsync<OfficialPauseBeforeRequestException>(() => first.WaitAsync(60, () => true, CancellationToken.None));
                // A record that cannot be written stops further requests.
                string blocked = Path.Combine(directory, "not-a-folder");
                File.WriteAllText(blocked, "");
                Assert.Throws<OfficialSchedulerWriteException>(() => new OfficialHttpScheduler(blocked).Commit(DateTime.UtcNow));
            }
            finally { Directory.Delete(directory, true); }
        }

        [Theory]
        [InlineData("browser_disconnected", true)]
        [InlineData("target_private_session", false)]
        public async Task LoginStopSwitchesAccountOnlyWhenTheRouterMaySkipIt(string stop, bool skippable)
        {
            using (var bridge = new EngineBridge("2020106543217"))
            {
                bridge.TwoAccounts(parallel: false);
                bridge.TargetState = environment => environment == "a" ? stop : null;
                OfficialQueryProgress progress = await bridge.Coordinator().StartAsync(OfficialQueryMode.All, null, false);
                OfficialQueryItem item = bridge.Job().Items.Single();
                if (skippable)
                {
                    Assert.Equal("completed", progress.Status);
                    Assert.Equal("succeeded", item.Status);
                    Assert.Equal(Second, item.AccountId);
                    Assert.Equal(Second, bridge.Job().AccountId);
                }
                else
                {
                    Assert.Equal("blocked", progress.Status);
                    Assert.Equal(stop, item.ResultCode);
                    Assert.Equal("legacy", bridge.Job().AccountId);
                    Assert.Empty(bridge.Queries);
                }
            }
        }

        [Fact]
        public async Task TwoLanesTakeDifferentItems()
        {
            string[] numbers = { "2020106543217", "2020206543211", "2021106543218", "2021206543212" };
            using (var bridge = new EngineBridge(numbers) { QueryDelayMilliseconds = 150 })
            {
                bridge.TwoAccounts(parallel: true);
                new OfficialQueryStateStore(bridge.Directory).Update(state => { state.Settings.BatchSize = 3; state.Settings.BatchPauseSeconds = 1; });
                OfficialQueryProgress progress = await bridge.Coordinator().StartAsync(OfficialQueryMode.All, null, false);
                Assert.Equal("completed", progress.Status);
                // A full batch took nothing more while part of it was in flight: the fourth item
                // started only after the first three had finished and the batch pause had passed.
                Assert.InRange(bridge.Job().ParallelBatchClaimed, 1, 3);
                List<OfficialQueryItem> items = bridge.Job().Items;
                List<OfficialQueryItem> byStart = items.OrderBy(item => item.AttemptStartedAtUtc).ToList();
                Assert.True(byStart[3].AttemptStartedAtUtc >= byStart.Take(3).Max(item => item.FinishedAtUtc).Value.AddSeconds(1));
                Assert.All(items, item => Assert.Equal("succeeded", item.Status));
                Assert.Equal(new[] { "legacy", Second }, items.Select(item => item.AccountId).Distinct().OrderBy(id => id.Length));
                // Each number was asked once per stage, by the lane that claimed it.
                Assert.Equal(numbers.Length * 2, bridge.Queries.Count);
                Assert.Equal(bridge.Queries.Count, bridge.Queries.Distinct().Count());
                Assert.All(items, item => Assert.Equal(item.AccountId == "legacy" ? "a" : "b",
                    bridge.QueryEnvironments[item.ApplicationNumber + "|fee"]));
            }
        }
    }

    /// <summary>
    /// A temporary data folder with a ledger and query state, and a host bridge whose browser
    /// sub-programs read the script from the cache the way the host does. Target scripts select
    /// list tab 7 (or the pinned tab), page scripts report a ready, logged-in query page, and query
    /// scripts get the sample reply for their number and kind.
    /// </summary>
    sealed class EngineBridge : IDisposable
    {
        static readonly MethodInfo QueryOfficial = typeof(ActionEntry).GetMethod("QueryOfficialAsync", BindingFlags.NonPublic | BindingFlags.Static);
        const string Detail = "{\"code\":200,\"message\":\"success\",\"data\":{\"zhuluxmxx\":{\"isShow\":true,\"zhuluxmxx\":{\"zhuanlisqh\":\"NUMBER\",\"zhuanlimc\":\"一种年费台账的核对方法及装置\",\"shenqingr\":\"2020-06-18\",\"falvzt\":\"专利权维持\",\"anjianywzt\":\"专利权维持\"}},\"shenqingren\":{\"isShow\":true,\"shenqingrenList\":[{\"shenqingrxm\":\"星河数据科技（杭州）有限公司\"}]},\"famingren\":{\"isShow\":true,\"famingrenList\":[{\"famingrxm\":\"李明\"}]},\"dailijg\":{\"isShow\":true,\"dailijgList\":[]}}}";
        const string Fee = "{\"code\":200,\"message\":\"success\",\"data\":{\"yijiaofei\":{\"svYijfList\":[{\"yijiaofjfzlmc\":\"发明专利第6年年费\",\"yijiaofjfje\":\"1200.00\",\"yijiaofjfrq\":\"2025-06-05\",\"yijiaofpjhm\":\"44010025060500012\"}]},\"yingjiaofei\":{\"svYingjfList\":[{\"yingjiaofjfzlmc\":\"发明专利第8年年费\",\"yingjiaofjfje\":\"2000.00\",\"yingjiaofjfjzr\":\"2027-06-18\",\"yingjiaofjfzt\":\"未缴费\"}]},\"zhinajin\":{\"svZnjList\":[]},\"shoujufawen\":{\"svSjfwList\":[{\"shoujufwpjhm\":\"44010025060500012\",\"shoujufwjfzlmc\":\"发明专利第6年年费\",\"shoujufwjfje\":\"1200.00\",\"shoujufwjfrq\":\"2025-06-05\",\"shoujufwfwrq\":\"2025-06-20\"}]}}}";
        readonly ConcurrentDictionary<string, object> cache = new ConcurrentDictionary<string, object>();
        readonly IStepContext context;
        public readonly string Directory = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
        public readonly PatentStore Store;
        public readonly ConcurrentQueue<string> Queries = new ConcurrentQueue<string>();
        public readonly ConcurrentDictionary<string, string> QueryEnvironments = new ConcurrentDictionary<string, string>();
        public bool DropRequestSent;
        public int QueryDelayMilliseconds;
        /// <summary>
        /// A target state to answer instead of a selected tab, by the environment asked for.
        /// </summary>
        public Func<string, string> TargetState = environment => null;

        public EngineBridge(params string[] numbers)
        {
            Store = new PatentStore(Directory);
            Store.Update(ledger => { foreach (string number in numbers) ledger.Patents.Add(new PatentRecord { ApplicationNumber = number }); });
            new OfficialQueryStateStore(Directory).Update(state => {
                state.Accounts = new List<OfficialAccountProfile> { new OfficialAccountProfile { Name = "主账号", ManagedBrowser = false } };
                state.Settings.RequestGapSeconds = 0;
            });
            context = new IStepContext(new object[] {
                new object(), Guid.NewGuid().ToString(), "", (Func<string, object>)(key => null), (Action<string, object>)((key, value) => { }),
                (Func<string, IDictionary<string, object>, IDictionary<string, object>>)RunSp,
                (Action<string, object, int>)((key, value, seconds) => cache[key] = value),
                (Func<string, object>)(key => { object value; cache.TryRemove(key, out value); return value; }),
                (Func<string, object, object>)((key, fallback) => { object value; return cache.TryGetValue(key, out value) ? value : fallback; }) });
        }

        public void TwoAccounts(bool parallel)
        {
            new OfficialQueryStateStore(Directory).Update(state => {
                state.Accounts = new List<OfficialAccountProfile> {
                    new OfficialAccountProfile { Name = "A", ManagedBrowser = false, Environment = "a" },
                    new OfficialAccountProfile { Id = "0123456789abcdef0123456789abcdef", Name = "B", ManagedBrowser = false, Environment = "b" } };
                state.Settings.AutoAccountFailover = !parallel;
                state.Settings.ParallelAccounts = parallel;
            });
        }

        /// <summary>
        /// Built as the headless run builds it: every request gets the login recovery before
        /// QueryOfficialAsync runs.
        /// </summary>
        public OfficialQueryCoordinator Coordinator()
        {
            var recovery = new OfficialLoginRecovery(context, Directory);
            return new OfficialQueryCoordinator(Store, (number, options, cancel) => {
                options.RequestContext.LoginRecovery = recovery;
                return (Task<CnipaFeeQueryResult>)QueryOfficial.Invoke(null, new object[] { context, number, "", "", cancel, options, Store, null });
            });
        }

        public OfficialQueryJob Job() { return new OfficialQueryStateStore(Directory).Load().Job; }

        static string Constant(string script, string name)
        {
            Match match = Regex.Match(script, "const " + name + " = '([^']*)';");
            return match.Success ? match.Groups[1].Value : null;
        }

        IDictionary<string, object> RunSp(string name, IDictionary<string, object> args)
        {
            string script = ((Func<string>)cache[(string)args["cacheKey"]])();
            string environment = Convert.ToString(args["expectedEnvironment"]);
            string response;
            if (name == "查询官网费用(浏览器会话)")
            {
                string number = Constant(script, "applicationNumber"), kind = Constant(script, "queryKind");
                Queries.Enqueue(number + "|" + kind);
                QueryEnvironments[number + "|" + kind] = environment;
                Thread.Sleep(QueryDelayMilliseconds);
                response = "[{\"state\":\"response_received\"," + (DropRequestSent ? "" : "\"requestSent\":true,") + "\"httpStatus\":200,\"serviceCode\":200,\"responseType\":\"json\",\"body\":"
                    + (kind == "fee" ? Fee : Detail.Replace("NUMBER", number)) + "}]";
            }
            else if (Constant(script, "mode") != null)
            {
                string tab = Convert.ToString(args["targetTabId"]), window = Convert.ToString(args["expectedWindowId"]);
                string stop = TargetState(environment);
                response = stop != null ? "{\"state\":\"" + stop + "\",\"requestSent\":false}"
                    : "{\"state\":\"target_selected\",\"tabId\":\"" + (tab.Length > 0 ? tab : "7") + "\",\"windowId\":\"" + (window != "0" ? window : "1")
                        + "\",\"cookieStoreId\":\"0\",\"pageKind\":\"list\",\"browserTabStatus\":\"complete\",\"requestSent\":false}";
            }
            else response = Constant(script, "operation") == "target_readiness"
                ? "{\"state\":\"target_document_ready\",\"pageKind\":\"list\",\"documentComplete\":true,\"requestSent\":false}"
                : "{\"state\":\"query_candidate_ready\",\"pageKind\":\"query\",\"documentComplete\":true,\"requestSent\":false}";
            return new Dictionary<string, object> { { "bridgeOk", true }, { "response", response }, { "environment", environment.Length > 0 ? environment : "test" } };
        }

        public void Dispose() { try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { } }
    }
}
