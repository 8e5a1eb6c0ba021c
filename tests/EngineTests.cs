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
using Newtonsoft.Json.Linq;
using Quicker.Host;
using Quicker.Public;
using Xunit;
using static PatentRuntime.ProgramCore;

namespace PatentRuntime.Tests
{
    /// <summary>
    /// Official query engine: a coordinator over a temporary ledger, with the host stand-in's
    /// browser bridge answering from a register of the sample replies.
    /// </summary>
    [Collection("Official browser")]
    public sealed class EngineTests
    {
        const string Second = "0123456789abcdef0123456789abcdef";
        const string First = "2020106543217", Utility = "2020206543211", Unregistered = "2021106543218";

        [Fact]
        public async Task ApplicantSearchGivesEveryNumberPageByPageAndRefusesMoreThanTenPages()
        {
            string[] copies = Enumerable.Range(0, 58).Select(i => "20221" + i.ToString("D7") + "5").ToArray();
            using (var bridge = new StandInBridge(copies))
            {
                var pages = new List<ApplicantSearchPage>();
                var recovery = new OfficialLoginRecovery(bridge.Context, bridge.Directory);
                await ActionEntry.ExtractApplicantAsync(bridge.Context, bridge.Store, recovery, "星河数据科技（杭州）有限公司", 1, 5, pages.Add, CancellationToken.None);
                Assert.Equal(new[] { "1:50", "2:10" }, pages.Select(page => page.Page + ":" + page.Numbers.Count));
                Assert.All(pages, page => Assert.Equal(60, page.Total));
                Assert.Equal(copies.Concat(new[] { First, Utility }).OrderBy(n => n), pages.SelectMany(page => page.Numbers).OrderBy(n => n));
                Assert.Equal(new[] { "|search", "|search" }, bridge.Queries);
                await Assert.ThrowsAsync<ArgumentException>(() => ActionEntry.ExtractApplicantAsync(bridge.Context, bridge.Store, recovery, "星河数据科技（杭州）有限公司", 1, 11, pages.Add, CancellationToken.None));
                Assert.Equal(2, bridge.Queries.Count);
            }
        }

        /// <summary>
        /// The window's query actions, in one sequential job history: a row check and a fees-only
        /// check, a retry of the failure, pause and resume, cancel, and a login retry refused.
        /// </summary>
        [Fact]
        public async Task WindowQueryActionsRunTheirItemsOnly()
        {
            using (var bridge = new StandInBridge(new string[0], First, Utility, Unregistered))
            {
                OfficialQueryCoordinator coordinator = bridge.Coordinator();
                // 核查 on one row.
                OfficialQueryProgress progress = await coordinator.StartAsync(OfficialQueryMode.All, new[] { First }, true, false);
                Assert.Equal("completed", progress.Status);
                Assert.Equal(new[] { First }, bridge.Job().Items.Select(i => i.ApplicationNumber));
                List<string> queries = bridge.TakeQueries();
                Assert.Contains(First + "|fee", queries);
                Assert.All(queries, query => Assert.StartsWith(First, query));
                // 快速核查费用: fees only; the number the register lacks fails.
                progress = await coordinator.StartAsync(OfficialQueryMode.Due, null, false, false, true);
                Assert.True(progress.FeesOnly);
                Assert.Equal("completed", progress.Status);
                Assert.Equal(new[] { Utility + "|fee", Unregistered + "|fee" }, bridge.TakeQueries().OrderBy(q => q));
                Assert.Equal("failed", bridge.Job().Items.Single(i => i.ApplicationNumber == Unregistered).Status);
                Assert.True(string.IsNullOrEmpty(bridge.Record(Utility).Title));
                // 重试勾选项: only the failure runs again, still fees only.
                bridge.Register(Unregistered);
                progress = await coordinator.StartAsync(OfficialQueryMode.All, new[] { Utility, Unregistered }, true, true);
                Assert.True(progress.FeesOnly);
                Assert.Equal(new[] { Unregistered + "|fee" }, bridge.TakeQueries());
                Assert.Equal(new[] { "succeeded" }, bridge.Job().Items.Select(i => i.Status));
                // 暂停 once the first item has finished, at the next item's target selection where no
                // query is pending, then 继续.
                string lastQuery = null;
                bridge.Querying = query => lastQuery = query;
                bridge.TargetState = environment => { if (lastQuery == First + "|fee") coordinator.Pause(); return null; };
                Assert.Equal("paused", (await coordinator.StartAsync(OfficialQueryMode.All, null, true)).Status);
                bridge.TargetState = environment => null;
                bridge.Querying = query => { };
                Assert.Contains(bridge.Job().Items, i => i.Status == "pending");
                Assert.Equal("completed", (await coordinator.ResumeAsync(false)).Status);
                Assert.All(bridge.Job().Items, i => Assert.Equal("succeeded", i.Status));
                // 取消 a paused job.
                bridge.Querying = query => coordinator.Pause();
                await coordinator.StartAsync(OfficialQueryMode.All, null, true);
                coordinator.Cancel();
                Assert.Equal("cancelled", bridge.Job().Status);
                Assert.Contains(bridge.Job().Items, i => i.Status == "cancelled");
                Assert.DoesNotContain(bridge.Job().Items, i => i.Status == "pending");
                // 重新登录 with no authentication failure.
                await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.RetryAuthenticationAsync(true));
                Assert.Equal("cancelled", bridge.Job().Status);
            }
        }

        [Fact]
        public async Task ReplyWithoutRequestSentLeavesItemUncertainAndUnsent()
        {
            using (var bridge = new StandInBridge(new string[0], First) { DropRequestSent = true })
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
            using (var bridge = new StandInBridge(new string[0], First))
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
            string[] numbers = { First, Utility, Unregistered, "2021206543212" };
            using (var bridge = new StandInBridge(numbers.Skip(2).ToArray(), numbers) { QueryDelayMilliseconds = 150 })
            {
                bridge.TwoAccounts(parallel: true);
                new OfficialQueryStateStore(bridge.Directory).Update(state => { state.Settings.BatchSize = 3; state.Settings.BatchPauseSeconds = 1; });
                OfficialQueryCoordinator coordinator = bridge.Coordinator();
                // A lane's first query is answered only once the other lane has asked for an item
                // too (two in flight), or after 10 s, however the lanes' threads start.
                var bothAsked = new ManualResetEventSlim();
                coordinator.ProgressChanged += update => { if (update.ActiveRequests == 2) bothAsked.Set(); };
                bridge.Querying = query => bothAsked.Wait(TimeSpan.FromSeconds(10));
                OfficialQueryProgress progress = await coordinator.StartAsync(OfficialQueryMode.All, null, false);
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
    /// A temporary data folder with a ledger and query state, and the host stand-in's bridge over a
    /// register of stubs/sample-register.json in which each further number answers as a copy of the
    /// first entry. The test may drop requestSent from query replies, answer target scripts with a
    /// stop state by environment, delay queries, or act on each query as it is answered.
    /// </summary>
    sealed class StandInBridge : IDisposable
    {
        static readonly MethodInfo QueryOfficial = typeof(ActionEntry).GetMethod("QueryOfficialAsync", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs");
        readonly StandIn standIn;
        readonly JObject register = JObject.Parse(File.ReadAllText(Path.Combine(Stubs, "sample-register.json")));
        readonly ConcurrentDictionary<string, string> scripts = new ConcurrentDictionary<string, string>();
        public readonly IStepContext Context;
        public readonly string Directory = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
        public readonly PatentStore Store;
        public readonly ConcurrentQueue<string> Queries = new ConcurrentQueue<string>();
        public readonly ConcurrentDictionary<string, string> QueryEnvironments = new ConcurrentDictionary<string, string>();
        public bool DropRequestSent;
        public int QueryDelayMilliseconds;
        public Func<string, string> TargetState = environment => null;
        public Action<string> Querying = query => { };

        public StandInBridge(string[] copies, params string[] ledger)
        {
            Store = new PatentStore(Directory);
            Store.Update(l => { foreach (string number in ledger) l.Patents.Add(new PatentRecord { ApplicationNumber = number }); });
            new OfficialQueryStateStore(Directory).Update(state => {
                state.Accounts = new List<OfficialAccountProfile> { new OfficialAccountProfile { Name = "主账号", ManagedBrowser = false } };
                state.Settings.RequestGapSeconds = 0;
            });
            standIn = new StandIn(Directory, Path.Combine(Directory, "stand-in-cloud"), StandIn.DefaultActionId, "manual", "");
            Register(copies);
            object[] bridge = standIn.CreateBridge();
            bridge[0] = new StandInContext(Directory, RunSp);
            bridge[5] = new Func<string, IDictionary<string, object>, IDictionary<string, object>>(RunSp);
            // The script each factory gives the stand-in is kept, so the answer can be told apart.
            bridge[6] = new Action<string, object, int>((key, value, seconds) => {
                var factory = value as Func<string>;
                standIn.Cache.Write(key, factory == null ? value : (Func<string>)(() => scripts[key] = factory()), seconds);
            });
            Context = new IStepContext(bridge);
        }

        /// <summary>Adds copies of the first sample entry under these numbers and reloads the register.</summary>
        public void Register(params string[] numbers)
        {
            string template = register["2020106543217"].ToString();
            foreach (string number in numbers)
                register[number] = JToken.Parse(template.Replace("2020106543217", number).Replace("202010654321.7", number.Insert(12, ".")));
            string file = Path.Combine(Directory, "register.json");
            File.WriteAllText(file, register.ToString());
            standIn.SubPrograms.Register = OfficialRegister.Load(file);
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
            var recovery = new OfficialLoginRecovery(Context, Directory);
            return new OfficialQueryCoordinator(Store, (number, options, cancel) => {
                options.RequestContext.LoginRecovery = recovery;
                return (Task<CnipaFeeQueryResult>)QueryOfficial.Invoke(null, new object[] { Context, number, "", "", cancel, options, Store, null });
            });
        }

        public OfficialQueryJob Job() { return new OfficialQueryStateStore(Directory).Load().Job; }

        public PatentRecord Record(string number) { return Store.Load().Patents.Single(p => p.ApplicationNumber == number); }

        /// <summary>The queries answered since the last call, as number|kind.</summary>
        public List<string> TakeQueries()
        {
            var taken = new List<string>();
            string query;
            while (Queries.TryDequeue(out query)) taken.Add(query);
            return taken;
        }

        static string Constant(string script, string name)
        {
            Match match = Regex.Match(script, "const " + name + " = '([^']*)';");
            return match.Success ? match.Groups[1].Value : null;
        }

        IDictionary<string, object> RunSp(string name, IDictionary<string, object> inputs)
        {
            IDictionary<string, object> outputs = standIn.SubPrograms.Run(name, inputs);
            object key;
            string script;
            if (!inputs.TryGetValue("cacheKey", out key) || !scripts.TryGetValue(Convert.ToString(key), out script)) return outputs;
            string environment = Convert.ToString(inputs["expectedEnvironment"]);
            if (name == "查询官网费用(浏览器会话)")
            {
                string query = Constant(script, "applicationNumber") + "|" + Constant(script, "queryKind");
                Queries.Enqueue(query);
                QueryEnvironments[query] = environment;
                Querying(query);
                Thread.Sleep(QueryDelayMilliseconds);
                if (DropRequestSent) outputs["response"] = Convert.ToString(outputs["response"]).Replace("\"requestSent\":true,", "");
            }
            else if (Constant(script, "mode") != null && TargetState(environment) != null)
                outputs["response"] = "{\"state\":\"" + TargetState(environment) + "\",\"requestSent\":false}";
            return outputs;
        }

        public void Dispose() { try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { } }
    }
}
