using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static PatentRuntime.ProgramCore;

namespace PatentRuntime.Tests
{
    /// <summary>
    /// Official-site accounts below the settings window: saving a tested login and the
    /// coordinator's account members. Passwords are never typed here, so nothing reaches Windows
    /// Credential Manager except the coordinator's read of a saved account type.
    /// </summary>
    public sealed class AccountsTests
    {
        const string Second = "0123456789abcdef0123456789abcdef";
        const string Third = "fedcba9876543210fedcba9876543210";

        [Fact]
        public void TestedLoginReplacesTheProfileOnlyWhenVerifiedInTheSameBinding()
        {
            Func<OfficialQueryState> stored = () =>
            {
                var state = new OfficialQueryState();
                state.Accounts.Add(new OfficialAccountProfile { Name = "主账号", ManagedBrowser = true });
                return state;
            };
            var tested = new OfficialAccountProfile { Name = "旧名", ManagedBrowser = false, Environment = "x" };
            var settings = new OfficialLoginSettings("dir", new OfficialAccountOptions { AccountId = "legacy" }, "", false, null, stored().Accounts[0]);

            OfficialQueryState verified = stored();
            OfficialAccountProfile.ReplaceLoginSettings(verified, tested, settings, "", " 新名 ", " work ", false, "login_verified", settings.RecoveryEnvironment);
            Assert.NotSame(tested, verified.Accounts[0]);
            Assert.Equal("新名", verified.Accounts[0].Name);
            Assert.Equal("work", verified.Accounts[0].Environment);
            Assert.False(verified.Accounts[0].ManagedBrowser);
            Assert.False(verified.Settings.AutoLoginRecovery);

            // The binding changed during the test, or the test did not verify: the stored profile
            // and the recovery choice stay, only the name is written.
            foreach (string[] outcome in new[] { new[] { "login_verified", "chrome|environment:other" }, new[] { "login_unverified_no_patent", settings.RecoveryEnvironment } })
            {
                OfficialQueryState kept = stored();
                OfficialAccountProfile.ReplaceLoginSettings(kept, tested, settings, null, "新名", "work", false, outcome[0], outcome[1]);
                Assert.True(kept.Accounts[0].ManagedBrowser);
                Assert.Equal("", kept.Accounts[0].Environment);
                Assert.Equal("新名", kept.Accounts[0].Name);
                Assert.True(kept.Settings.AutoLoginRecovery);
            }

            OfficialQueryState added = stored();
            OfficialAccountProfile.ReplaceLoginSettings(added, new OfficialAccountProfile { Id = Second, Name = "二号" }, settings, "", null, null, true, "login_verified", "");
            Assert.Equal(new[] { "legacy", Second }, added.Accounts.Select(p => p.Id));
            Assert.Equal("二号", added.Accounts[1].Name);
        }

        [Fact]
        public void LoginSuccessLiftsItsLaneAndPendingListsTheLanesStillWaiting()
        {
            using (var data = new AccountData())
            {
                data.Save(state =>
                {
                    state.Accounts.Add(new OfficialAccountProfile { Id = Third, Name = "三号", ManagedBrowser = true, Enabled = false });
                    state.Job = new OfficialQueryJob { Status = "blocked" };
                    state.Job.AccountSessions.Add(new OfficialAccountSession { AccountId = Second, QueryBlockReason = "token_missing", RecoveryAttempts = 2, RecoveryNotBeforeUtc = DateTime.UtcNow });
                    state.Job.AccountSessions.Add(new OfficialAccountSession { AccountId = "legacy", QueryBlockReason = "browser_bridge_unavailable", ConsecutiveBridgeTimeouts = 3 });
                    state.Job.AccountSessions.Add(new OfficialAccountSession { AccountId = Third, QueryBlockReason = "manual_verification" });
                });
                OfficialQueryCoordinator coordinator = data.Coordinator();
                Assert.Equal(new[] { Second, "legacy" }, coordinator.PendingAccountOptions.Select(o => o.AccountId));
                Assert.Equal("二号", coordinator.PendingAccountOptions.First().AccountName);

                coordinator.ReportAccountLoginSuccess(OfficialAccountProfile.Create(Second, "二号", OfficialLoginType.NaturalPerson, "legacy"));
                OfficialAccountSession lifted = data.Load().Job.AccountSessions[0];
                Assert.Equal("", lifted.QueryBlockReason);
                Assert.Equal(0, lifted.RecoveryAttempts);
                Assert.Null(lifted.RecoveryNotBeforeUtc);
                Assert.Equal(new[] { "legacy" }, coordinator.PendingAccountOptions.Select(o => o.AccountId));
            }
        }

        [Fact]
        public void RateBlocksStayAndAJoblessStateHasNothingPending()
        {
            using (var data = new AccountData())
            {
                OfficialQueryCoordinator coordinator = data.Coordinator();
                Assert.Empty(coordinator.PendingAccountOptions);
                data.Save(state =>
                {
                    state.Job = new OfficialQueryJob { Status = "blocked" };
                    state.Job.AccountSessions.Add(new OfficialAccountSession { AccountId = Second, QueryBlockReason = "http_412" });
                });
                Assert.Empty(coordinator.PendingAccountOptions);
                coordinator.ReportAccountLoginSuccess(new OfficialAccountProfile { Id = Second });
                Assert.Equal("http_412", data.Load().Job.AccountSessions[0].QueryBlockReason);
            }
        }

        [Fact]
        public void ParallelSelectionIsSavedExplicitlyAndARefusedOneChangesNothing()
        {
            using (var data = new AccountData())
            {
                OfficialQueryCoordinator coordinator = data.Coordinator();
                coordinator.SaveParallelSelection(new List<string> { Second, "legacy", Third });
                OfficialQuerySettings saved = data.Load().Settings;
                Assert.True(saved.ParallelSelectionExplicit);
                Assert.Equal(new[] { Second, "legacy", Third }, saved.ParallelAccountIds);
                Assert.Equal(3, saved.ParallelAccountCount);

                Assert.Throws<InvalidDataException>(() => coordinator.SaveParallelSelection(new List<string> { Second, Second }));
                Assert.Equal(3, data.Load().Settings.ParallelAccountIds.Count);
                data.Save(state => state.Settings.ParallelAccounts = true);
                Assert.Throws<InvalidDataException>(() => coordinator.SaveParallelSelection(new List<string> { Second }));
                Assert.Throws<ArgumentNullException>(() => coordinator.SaveParallelSelection(null));
            }
        }

        /// <summary>
        /// A temporary data folder with two enabled accounts on dedicated browsers.
        /// </summary>
        sealed class AccountData : IDisposable
        {
            public readonly string Directory = Path.Combine(Path.GetTempPath(), "accounts-" + Guid.NewGuid().ToString("N"));

            public AccountData()
            {
                System.IO.Directory.CreateDirectory(Directory);
                Save(state => state.Accounts.Add(new OfficialAccountProfile { Id = Second, Name = "二号", ManagedBrowser = true }));
            }

            public void Save(Action<OfficialQueryState> change) { new OfficialQueryStateStore(Directory).Update(change); }

            public OfficialQueryState Load() { return new OfficialQueryStateStore(Directory).Load(); }

            public OfficialQueryCoordinator Coordinator()
            {
                return new OfficialQueryCoordinator(new PatentStore(Directory), (number, settings, cancel) => Task.FromResult<CnipaFeeQueryResult>(null));
            }

            public void Dispose() { System.IO.Directory.Delete(Directory, true); }
        }
    }
}
