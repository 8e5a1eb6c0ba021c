using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using static PatentRuntime.ProgramCore;

namespace PatentRuntime.Tests
{
    /// <summary>
    /// Parts below the ledger window that its jobs rest on, over a temporary data folder.
    /// </summary>
    public sealed class WindowJobsTests : IDisposable
    {
        readonly string directory = Path.Combine(Path.GetTempPath(), "window-jobs-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

        [Fact]
        public void AutomaticBackupThatSucceedsClearsTheStandingProblem()
        {
            new PatentStore(directory).Update(ledger => ledger.Patents.Add(new PatentRecord { ApplicationNumber = "2020106543217" }));
            // No account, so the capture reads no saved login (the credential store is Windows-only).
            new OfficialQueryStateStore(directory).Update(state => state.Accounts = new List<OfficialAccountProfile>());
            PatentBackupSettings.Save(directory, true, "", true);
            PatentAutomaticBackup.SavePolicy(directory, new PatentAutoBackupPolicy { Enabled = true, Days = 7 }, "");
            PatentAutomaticBackup.LastProblem = "自动备份待办记录未保存，请检查数据目录权限并手动备份。";
            Assert.Null(PatentAutomaticBackup.TryRunAsync(directory, null, true).Result);
            Assert.True(File.Exists(Path.Combine(PatentAutomaticBackup.LocalBackupDirectory(directory), "专利年费-最近一次.pfbackup")));
            Assert.Equal("", PatentAutomaticBackup.LastProblem);
        }
    }
}
