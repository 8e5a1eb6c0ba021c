using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quicker.Host;
using Xunit;
using static PatentRuntime.ProgramCore;

namespace PatentRuntime.Tests
{
    /// <summary>
    /// Runs that send queries share the process-wide pending-query map, keyed by browser, account and
    /// environment, so classes whose runs use the same account must not run side by side.
    /// </summary>
    [CollectionDefinition("Official browser")]
    public sealed class OfficialBrowserCollection { }

    /// <summary>
    /// The README's example: the ledger of stubs/example and the register stubs/sample-register.json,
    /// run headless through the host stand-in's bridge.
    /// </summary>
    [Collection("Official browser")]
    public sealed class StandInTests
    {
        static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs");

        [Fact]
        public async Task ExampleRunFillsFeesAndTitlesAndCompletesTheJob()
        {
            using (var example = new Example())
            {
                // One number is held as typed with a dot, as CSV import keeps it.
                example.Store.Update(ledger => ledger.Patents.Single(p => p.ApplicationNumber == "2020206543211").ApplicationNumber = "202020654321.1");
                Assert.Equal("", await example.RunAsync());
                Assert.Equal("completed", example.Job().Status);
                Assert.All(example.Job().Items, item => Assert.Equal("succeeded", item.Status));
                var titles = new Dictionary<string, string> { { "2020106543217", "一种年费台账的核对方法及装置" }, { "202020654321.1", "一种台账核对装置" } };
                List<PatentRecord> patents = example.Store.Load().Patents;
                Assert.Equal(titles.Keys.OrderBy(n => n), patents.Select(p => p.ApplicationNumber).OrderBy(n => n));
                PatentRecord typed = patents.Single(p => p.ApplicationNumber == "202020654321.1");
                Assert.Equal("李明", typed.Inventors);
                Assert.Equal("星河数据科技（杭州）有限公司", typed.Applicant);
                foreach (PatentRecord patent in patents)
                {
                    Assert.Equal(titles[patent.ApplicationNumber], patent.Title);
                    Assert.Contains(patent.Fees, fee => fee.Source == "cnipa" && fee.Kind == "paid" && fee.YearNo == 7);
                    Assert.Contains(patent.Fees, fee => fee.Source == "cnipa" && fee.Kind == "payable" && fee.YearNo == 8);
                }
            }
        }

        [Fact]
        public async Task UnknownNumberGetsTheNotFoundReplyAndFailsWithoutStoppingTheJob()
        {
            using (var example = new Example())
            {
                example.Store.Update(ledger => ledger.Patents.Add(new PatentRecord { ApplicationNumber = "2021106543218" }));
                new OfficialQueryStateStore(example.Directory).Update(state => state.Settings.RequestGapSeconds = 0);
                await example.RunAsync();
                OfficialQueryJob job = example.Job();
                Assert.Equal("completed", job.Status);
                OfficialQueryItem unknown = job.Items.Single(item => item.ApplicationNumber == "2021106543218");
                Assert.Equal("failed", unknown.Status);
                Assert.Equal("invalid_response", unknown.ResultCode);
                Assert.Equal(2, job.Items.Count(item => item.Status == "succeeded"));
                PatentRecord record = example.Store.Load().Patents.Single(p => p.ApplicationNumber == "2021106543218");
                Assert.Equal("invalid_response", record.LastQueryError);
                Assert.True(string.IsNullOrEmpty(record.Title));
                Assert.Empty(record.Fees);
            }
        }

        /// <summary>The example folder copied to a temporary folder, and a stand-in over it.</summary>
        sealed class Example : IDisposable
        {
            public readonly string Directory = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            public readonly PatentStore Store;
            readonly StandIn standIn;

            public Example()
            {
                System.IO.Directory.CreateDirectory(Directory);
                foreach (string file in System.IO.Directory.GetFiles(Path.Combine(Stubs, "example")))
                    File.Copy(file, Path.Combine(Directory, Path.GetFileName(file)));
                Store = new PatentStore(Directory);
                standIn = new StandIn(Directory, Path.Combine(Directory, "stand-in-cloud"), StandIn.DefaultActionId, "manual", "--smart-auto");
                standIn.SubPrograms.Register = OfficialRegister.Load(Path.Combine(Stubs, "sample-register.json"));
            }

            // With the notice off, the headless run never needs the dispatcher, so no loop is pumped.
            public Task<string> RunAsync() { return PackageApi.Execute(standIn.CreateBridge()); }

            public OfficialQueryJob Job() { return new OfficialQueryStateStore(Directory).Load().Job; }

            public void Dispose() { try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { } }
        }
    }
}
