using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quicker.Public;
using Xunit;
using static PatentRuntime.ProgramCore;

namespace PatentRuntime.Tests
{
    /// <summary>
    /// The entry paths that run here, through PackageApi.Execute with a nine-slot bridge whose
    /// native context is the host stand-in's, over a temporary data folder.
    /// </summary>
    public sealed class EntryTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "entry-" + Guid.NewGuid().ToString("N"));
        readonly List<KeyValuePair<string, IDictionary<string, object>>> calls = new List<KeyValuePair<string, IDictionary<string, object>>>();

        string Data { get { return Path.Combine(root, "data"); } }

        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        string Run(string mode, string actionId = "6f1d0c7e-93a4-4c55-9f3e-2f4a7d1b5c10")
        {
            Func<string, IDictionary<string, object>, IDictionary<string, object>> runSp = (name, inputs) => {
                calls.Add(new KeyValuePair<string, IDictionary<string, object>>(name, inputs));
                return new Dictionary<string, object> { { "probe", name + ":" + inputs["browserKind"] } };
            };
            var bridge = new object[] {
                new StandInContext(Data, runSp), actionId, "manual",
                (Func<string, object>)(name => name == "quicker_in_param" ? mode : null),
                (Action<string, object>)((name, value) => { }), runSp,
                (Action<string, object, int>)((key, value, seconds) => { }),
                (Func<string, object>)(key => null),
                (Func<string, object, object>)((key, fallback) => fallback) };
            return PackageApi.Execute(bridge).Result;
        }

        [Fact]
        public void SelfCheckAnswersBeforeAnyStorage()
        {
            Assert.Equal("已完成脚本入口检查", Run("--selfcheck"));
            Assert.False(Directory.Exists(Data));
        }

        [Theory]
        [InlineData("--authcheck", "探测官网会话")]
        [InlineData(" --FEECHECK ", "探测官网费用会话")]
        public void SessionProbesRunWithTheDefaultAccountsBrowser(string mode, string subprogram)
        {
            new OfficialQueryStateStore(Data).Update(state => {
                state.Accounts = new List<OfficialAccountProfile> {
                    new OfficialAccountProfile { Name = "甲", Browser = "chrome" },
                    new OfficialAccountProfile { Id = "0123456789abcdef0123456789abcdef", Name = "乙", Browser = "msedge" } };
                state.Settings.DefaultAccountId = "0123456789abcdef0123456789abcdef";
            });
            Assert.Equal(subprogram + ":msedge", Run(mode));
            Assert.Equal(subprogram, calls.Single().Key);
        }

        [Fact]
        public void MissingDefaultAccountStopsTheProbe()
        {
            new OfficialQueryStateStore(Data).Update(state => state.Settings.DefaultAccountId = "0123456789abcdef0123456789abcdef");
            var error = Record.Exception(() => Run("--authcheck"));
            Assert.IsType<InvalidDataException>(error.GetBaseException());
            Assert.Empty(calls);
        }

        [Fact]
        public void InvalidActionIdIsRefusedBeforeAnyFileIsTouched()
        {
            var error = Record.Exception(() => Run("--authcheck", "00000000-0000-0000-0000-000000000000"));
            Assert.IsType<InvalidOperationException>(error.GetBaseException());
            Assert.False(Directory.Exists(Data));
            Assert.Empty(calls);
        }

        [Fact]
        public void LegacyLedgerIsCopiedOnceIntoThePlatformFolder()
        {
            string actionId = Guid.NewGuid().ToString("B");
            string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
            try
            {
                string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Quicker", "专利年费监控", Guid.Parse(actionId).ToString("D"));
                Assert.StartsWith(root, legacy);
                var old = new PatentStore(legacy);
                old.Update(ledger => ledger.Patents.Add(new PatentRecord { ApplicationNumber = "2020106543217" }));
                Run("--authcheck", actionId);
                Assert.Equal(new[] { "2020106543217" }, new PatentStore(Data).Load().Patents.Select(p => p.ApplicationNumber));
                // A later change to the legacy ledger is not copied over the migrated one.
                old.Update(ledger => ledger.Patents.Add(new PatentRecord { ApplicationNumber = "2020206543211" }));
                Run("--authcheck", actionId);
                Assert.Single(new PatentStore(Data).Load().Patents);
                Assert.Equal(2, old.Load().Patents.Count);
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
        }
    }
}
