using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static PatentRuntime.ProgramCore;

namespace PatentRuntime.Tests
{
    /// <summary>
    /// The window's ledger jobs below the window, each through the members its handler calls in the
    /// same order: CSV import, the edit, payment, decision and archive handlers, the one-off
    /// password backup, the automatic backup's due rule and the automatic run's notice.
    /// </summary>
    public sealed class LedgerJobsTests : IDisposable
    {
        const string Number = "2020106543217";
        readonly string directory = Path.Combine(Path.GetTempPath(), "ledger-" + Guid.NewGuid().ToString("N"));
        readonly PatentStore store;

        public LedgerJobsTests() { store = new PatentStore(directory); }

        public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

        [Fact]
        public void CsvImportAddsNewRowsFillsOnlyBlankFieldsAndRefusesAFileWithABadRow()
        {
            store.Update(l => l.Patents.Add(new PatentRecord { ApplicationNumber = Number, Title = "原名称" }));
            string csv = Path.Combine(directory, "import.csv");
            string header = "申请号,专利名称,申请人,申请日,下一年费年度,下次缴费截止日,应缴金额\n";
            File.WriteAllText(csv, header + "202010654321.7,新名称,星河,2020-06-18,,,\n2021106543218,新专利,临江,2021-03-01,5,2026-03-01,900\n", Encoding.UTF8);
            // ImportCsv: the whole file is read first, then merged record by record in one update.
            List<PatentRecord> imported = PatentCsv.Import(csv);
            store.Update(l => { foreach (PatentRecord p in imported) PatentStore.MergeImported(l, p); });
            List<PatentRecord> patents = store.Load().Patents;
            Assert.Equal(2, patents.Count);
            Assert.Equal("原名称", patents[0].Title);
            Assert.Equal("星河", patents[0].Applicant);
            Assert.Equal(new DateTime(2020, 6, 18), patents[0].ApplicationDate);
            FeeRecord due = patents[1].Fees.Single();
            Assert.Equal("新专利|payable|manual|5|2026-03-01|900", string.Join("|", patents[1].Title, due.Kind, due.Source, due.YearNo, due.DueDate.Value.ToString("yyyy-MM-dd"), due.Amount));

            File.WriteAllText(csv, header + "2022106543219,好行,,,,,\n2022206543213,坏行,,,3,,\n", Encoding.UTF8);
            Assert.Throws<InvalidDataException>(() => PatentCsv.Import(csv));
        }

        [Fact]
        public void LedgerEditsReadBackThroughBilling()
        {
            DateTime due = DateTime.Today.AddDays(20);
            store.Update(l => l.Patents.Add(new PatentRecord { ApplicationNumber = Number, PatentType = "发明", ApplicationDate = new DateTime(2020, 6, 18) }));
            // EditPatent: the metadata against the form's baseline, then UpdateManualDue's new fee.
            Edit(p => {
                Dictionary<string, string> baseline = PatentMetadata.Fields.ToDictionary(k => k, k => PatentMetadata.Read(p, k));
                var edits = new[] { "Title", "PatentType", "Applicant", "Inventors", "Owner", "ApplicationDate", "GrantDate", "LegalStatus", "Notes" }.ToDictionary(k => k, k => baseline[k]);
                edits["Title"] = "新名称";
                PatentMetadata.ApplyManualEdits(p, Number, Number, baseline, edits);
                p.Fees.Add(new FeeRecord { Kind = "payable", Source = "manual", FeeType = "年费", YearNo = 7, DueDate = due, Amount = 2000, AmountKnown = true, ObservedAtUtc = DateTime.UtcNow });
            });
            PatentBilling billing = Billing();
            Assert.Equal("新名称", store.Load().Patents.Single().Title);
            Assert.Equal("manual_payable", billing.Risk.Basis);
            Assert.Equal(due, billing.Risk.DueDate);
            Assert.Equal(2000m, billing.Annual);
            Assert.True(billing.ActivePayable);
            Assert.Equal("临近截止日", billing.Status);
            // AddManualPayment.
            Edit(p => p.Fees.Add(new FeeRecord { Id = Guid.NewGuid().ToString("N"), Kind = "manual_paid", Source = "manual", FeeType = "年费", YearNo = 7,
                Amount = 2000, AmountKnown = true, PaymentDate = DateTime.Today, ObservedAtUtc = DateTime.UtcNow }));
            billing = Billing();
            Assert.Equal("manual_paid", billing.Risk.PaymentStatus);
            Assert.False(billing.ActivePayable);
            Assert.Equal("本期人工已付，待官网核实", billing.Status);
            // AddDecision: 决定不再续费.
            Edit(p => p.Decisions.Add(new DecisionRecord { Id = Guid.NewGuid().ToString("N"), Decision = "stop", DecidedBy = "张三", Reason = "", ApprovalFilePath = "", DecidedAtUtc = DateTime.UtcNow }));
            billing = Billing();
            Assert.Equal("stopped", billing.Risk.Level);
            Assert.Equal("用户决定不续费", billing.Status);
            // ToggleArchive.
            Edit(p => p.IsArchived = !p.IsArchived);
            billing = Billing();
            Assert.False(billing.ActivePayable);
            Assert.Equal("已归档", billing.Status);
        }

        [Fact]
        public void PasswordBackupDecodesIntoTheSameLedgerAndAWrongPasswordIsRefused()
        {
            store.Update(l => l.Patents.Add(new PatentRecord { ApplicationNumber = Number, Title = "备份的专利", Notes = "备注" }));
            // Capture's document, without the credential store it reads (Windows only): no login saved.
            var document = new PatentBackupDocument { CreatedUtc = DateTime.UtcNow, Ledger = store.Load(), Query = new OfficialQueryStateStore(directory).Load(), AutomaticBackup = PatentAutomaticBackup.Policy(directory) };
            document.Query.Accounts = OfficialAccountProfile.List(document.Query);
            foreach (OfficialAccountProfile profile in document.Query.Accounts) document.Credentials.Add(new PatentBackupCredential { Id = profile.Id });

            byte[] file = PatentBackup.Encrypt(document, "本次输入的备份密码0123");
            PatentBackupDocument decoded = PatentBackupSettings.Decode(directory, file, "本次输入的备份密码0123");
            Assert.Equal(PatentBackup.Hash(PatentBackup.Serialize(document.Ledger)), PatentBackup.Hash(PatentBackup.Serialize(decoded.Ledger)));
            Assert.Equal("备份的专利", decoded.Ledger.Patents.Single().Title);
            Assert.Throws<InvalidDataException>(() => PatentBackupSettings.Decode(directory, file, "另一个备份密码0123"));
        }

        [Fact]
        public void AutomaticBackupOfAChangeIsDueOnTheBackupDayOrOnceTheIntervalHasPassed()
        {
            var policy = new PatentAutoBackupPolicy { Enabled = true, Days = 7 };
            var day = new DateTime(2026, 3, 10);
            var state = new PatentAutoBackupState { Dirty = "changed", Completed = "backed-up", BackupDay = day, LastBackupToCloud = false };
            Assert.True(PatentAutomaticBackup.Due(policy, state, day));
            Assert.False(PatentAutomaticBackup.Due(policy, state, day.AddDays(6)));
            Assert.True(PatentAutomaticBackup.Due(policy, state, day.AddDays(7)));
            state.Completed = state.Dirty;
            Assert.False(PatentAutomaticBackup.Due(policy, state, day.AddDays(7)));
        }

        [Fact]
        public async Task AutomaticNoticeConfirmsTheRemindersItShowedAndReleasesThemWhenItFails()
        {
            store.Update(l => {
                l.LastAutoCheckAtUtc = DateTime.UtcNow;
                l.Patents.Add(Due("2020106543217", "逾期专利", -5));
                l.Patents.Add(Due("2020206543211", "临近专利", 3));
            });
            var notices = new List<string>();
            bool shown = false;
            // A smart interval run inside its interval sends no query and claims the due reminders.
            Func<Task<string>> run = () => ActionEntry.RunAutomaticCoreAsync(store, "--smart-interval", () => "",
                () => { throw new InvalidOperationException("no query is due"); },
                (summary, settings, theme) => { notices.Add(summary); return Task.FromResult(shown); });

            await Assert.ThrowsAsync<InvalidOperationException>(run);
            shown = true;
            Assert.Equal("", await run());
            Assert.Equal(2, notices.Count);
            Assert.Contains("逾期专利", notices[1]);
            Assert.Contains("临近专利", notices[1]);
            Assert.All(store.Load().Patents, p => Assert.NotNull(p.AlertHistory.Single().DeliveredAtUtc));
            Assert.Equal("", await run());
            Assert.Equal(2, notices.Count);
        }

        static PatentRecord Due(string number, string title, int days)
        {
            var patent = new PatentRecord { ApplicationNumber = number, Title = title, ApplicationDate = new DateTime(2020, 6, 18) };
            patent.Fees.Add(new FeeRecord { Kind = "payable", Source = "manual", FeeType = "年费", YearNo = 7, DueDate = DateTime.Today.AddDays(days), Amount = 2000, AmountKnown = true });
            return patent;
        }

        void Edit(Action<PatentRecord> change) { store.Update(l => change(l.Patents.Single())); }

        PatentBilling Billing()
        {
            PatentLedger ledger = store.Load();
            return PatentBilling.Evaluate(ledger.Patents.Single(), DateTime.Today, ledger.Settings);
        }
    }
}
