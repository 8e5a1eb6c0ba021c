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
    /// Official-site accounts below the settings window: the account editor's capture and save
    /// rules, the login settings a test runs with, saving a tested login, the coordinator's account
    /// members and the login test's diagnostics. Passwords are never typed here, so nothing reaches
    /// Windows Credential Manager except the coordinator's read of a saved account type.
    /// </summary>
    public sealed class AccountsTests
    {
        const string Second = "0123456789abcdef0123456789abcdef";
        const string Third = "fedcba9876543210fedcba9876543210";

        [Fact]
        public void EditorSaveReplacesInPlaceAddsNewAndSetsOneBrowser()
        {
            var state = new OfficialQueryState();
            state.Accounts.Add(new OfficialAccountProfile { Name = "主账号", ManagedBrowser = true });
            state.Accounts.Add(new OfficialAccountProfile { Id = Second, Name = "二号", Environment = "work" });
            var edited = new OfficialAccountProfile { Name = "改名", ManagedBrowser = true };
            var added = new OfficialAccountProfile { Id = Third, Name = "三号", ManagedBrowser = true };

            OfficialAccountProfile.SaveEditorProfiles(state, new List<OfficialAccountProfile> { added, edited }, "MSEdge");

            Assert.Equal(new[] { "legacy", Second, Third }, state.Accounts.Select(p => p.Id));
            Assert.Same(edited, state.Accounts[0]);
            Assert.Equal("msedge", state.Settings.BrowserMode);
            Assert.All(state.Accounts, p => Assert.Equal("msedge", p.BrowserKind));
            // The Edge side of a profile starts empty; the Chrome environment is kept.
            Assert.Equal("", state.Accounts[1].BrowserEnvironment);
            Assert.Equal("work", state.Accounts[1].Environment);
            Assert.Throws<InvalidDataException>(() => OfficialAccountProfile.SaveEditorProfiles(state, new List<OfficialAccountProfile>(), "firefox"));
        }

        [Fact]
        public void CaptureTrimsFieldsAndBringsBackTheDefaultAccountsSetAsideBinding()
        {
            var setAside = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var legacy = new OfficialAccountProfile { ChromeProfileDirectory = "Profile 1" };

            Assert.True(legacy.ReleaseLegacyBinding(" 主账号 ", setAside));
            Assert.Equal("", legacy.ProfileDirectory);
            Assert.Equal("主账号", legacy.Name);
            Assert.Equal("Profile 1", setAside["legacy"]);
            // Nothing more to release, and other accounts are never released.
            Assert.False(legacy.ReleaseLegacyBinding("主账号", setAside));
            Assert.False(new OfficialAccountProfile { Id = Second, ChromeProfileDirectory = "Profile 2" }.ReleaseLegacyBinding("二号", setAside));

            legacy.CaptureEditorFields(" 主账号 ", " env ", true, false, setAside);
            Assert.Equal("主账号", legacy.Name);
            Assert.Equal("env", legacy.Environment);
            Assert.True(legacy.ManagedBrowser);
            Assert.False(legacy.Enabled);
            Assert.Equal("", legacy.ProfileDirectory);

            legacy.CaptureEditorFields("主账号", "env", false, true, setAside);
            Assert.Equal("Profile 1", legacy.ProfileDirectory);
            Assert.Empty(setAside);
            // A binding chosen meanwhile wins over the one set aside.
            setAside["legacy"] = "Profile 9";
            legacy.CaptureEditorFields("主账号", "env", false, true, setAside);
            Assert.Equal("Profile 1", legacy.ProfileDirectory);
        }

        [Fact]
        public void LoginSettingsAskForBootstrapOnlyInsideACompleteParallelSelection()
        {
            var profile = new OfficialAccountProfile { Id = Second, ManagedBrowser = true };
            var options = new OfficialAccountOptions { AccountId = Second, AccountName = "二号", LoginType = "法人登录" };

            var member = new OfficialLoginSettings("dir", options, "acc", true, new[] { "legacy", Second, Third }, profile);
            Assert.True(member.ParallelSelectionExplicit);
            Assert.True(member.ParallelLoginBootstrapRequested);
            Assert.False(member.ParallelAccountSelectionPending);
            Assert.Equal("chrome|managed:" + Second, member.RecoveryEnvironment);
            Assert.Equal("法人登录", member.LoginType);
            Assert.Equal("acc", member.Account);

            var outsider = new OfficialLoginSettings("dir", options, "acc", true, new[] { "legacy", Third }, profile);
            Assert.True(outsider.ParallelSelectionExplicit);
            Assert.False(outsider.ParallelLoginBootstrapRequested);

            foreach (string[] incomplete in new[] { new[] { Second }, new[] { "legacy", Second, Third, "a", "b", "c" } })
            {
                var pending = new OfficialLoginSettings("dir", options, "acc", true, incomplete, null);
                Assert.True(pending.ParallelAccountSelectionPending);
                Assert.False(pending.ParallelSelectionExplicit || pending.ParallelLoginBootstrapRequested);
                Assert.Equal("", pending.RecoveryEnvironment);
            }
            var serial = new OfficialLoginSettings("dir", options, null, false, new[] { "legacy", Second }, profile);
            Assert.False(serial.ParallelSelectionExplicit || serial.ParallelAccountSelectionPending || serial.ParallelLoginBootstrapRequested);
            Assert.Equal("", serial.Account);

            string generated = OfficialLoginSettings.GenerateManagedQuickerEnvironment();
            Assert.True(OfficialAccountProfile.ExplicitEnvironment(generated));
            Assert.NotEqual(generated, OfficialLoginSettings.GenerateManagedQuickerEnvironment());
        }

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
        public void CreateNamesAnUnnamedAccountByTypeAndRefusesABadId()
        {
            OfficialAccountProfile created = OfficialAccountProfile.Create(Second, " ", OfficialLoginType.Corporate, "legacy");
            Assert.Equal(Second, created.Id);
            Assert.Equal("法人账号", created.Name);
            Assert.Equal("legacy", created.Environment);
            Assert.True(created.Enabled);
            Assert.Equal("二号", OfficialAccountProfile.Create(Second, " 二号 ", OfficialLoginType.NaturalPerson, "").Name);
            Assert.Throws<InvalidDataException>(() => OfficialAccountProfile.Create("0123-4567", "x", OfficialLoginType.NaturalPerson, ""));
        }

        [Fact]
        public void LoginSettingsFromOptionsReadTheSavedSelection()
        {
            using (var data = new AccountData())
            {
                data.Save(state =>
                {
                    state.Settings.ParallelAccounts = true;
                    state.Settings.ParallelSelectionExplicit = true;
                    state.Settings.ParallelAccountIds = new List<string> { "legacy", Second };
                });
                var settings = new OfficialLoginSettings(data.Directory, Path.Combine(data.Directory, "official-query-cache.json"),
                    new OfficialAccountOptions { AccountId = Second, AccountName = "二号", LoginType = "自然人登录" });
                Assert.True(settings.ParallelLoginBootstrapRequested);
                Assert.Equal(new[] { "legacy", Second }, settings.ParallelAccountIds);
                Assert.Equal("chrome|managed:" + Second, settings.RecoveryEnvironment);
                Assert.Equal(data.Directory, settings.DataDirectory);
            }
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

        [Fact]
        public void RecoveryBlockerMarksTheStatesThatStillNeedTheUser()
        {
            foreach (string state in new[] { "manual_verification", "credentials_rejected", "login_environment_rejected", "slider_retries_exhausted" })
                Assert.True(OfficialQueryDiagnostics.AutoLoginRecoveryBlocker(state), state);
            foreach (string state in new[] { "login_verified", "login_unverified_no_patent", "no_target_tab", "managed_browser_setup_required", "cookies_permission_required", "", null })
                Assert.False(OfficialQueryDiagnostics.AutoLoginRecoveryBlocker(state), state ?? "null");
        }

        [Fact]
        public void SnapshotHoldsTheEventsOfTheCurrentRunNewestFirst()
        {
            using (var data = new AccountData())
            {
                var diagnostics = new OfficialQueryDiagnostics(data.Directory);
                diagnostics.TryRecord(new OfficialQueryDiagnosticEvent { RawState = "login_failed", AccountId = Second });
                diagnostics.BeginRun();
                Assert.Empty(diagnostics.SnapshotSinceLastReset());
                diagnostics.TryRecord(new OfficialQueryDiagnosticEvent { RawState = "login_preparing", AccountId = Second });
                diagnostics.TryRecord(new OfficialQueryDiagnosticEvent { RawState = "login_verified", AccountId = Second });
                // Another instance on the same folder shares the recent events but not the run.
                new OfficialQueryDiagnostics(data.Directory).TryRecord(new OfficialQueryDiagnosticEvent { RawState = "login_failed" });
                Assert.Equal(new[] { "login_verified", "login_preparing" }, diagnostics.SnapshotSinceLastReset().Select(e => e.RawState));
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
