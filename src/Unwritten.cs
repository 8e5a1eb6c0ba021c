/*
 * Placeholders for the members no file of the first commit holds yet. Each throws until the issue
 * that fills it writes it for real beside its callers and removes it here.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        static Exception Unwritten(string member) { return new NotImplementedException(member + " is not written yet."); }

        // ---- Settings centre and login accounts (issues 5 and 7) ----

        public sealed partial class OfficialLoginSettings
        {
            public OfficialLoginSettings(string dataDirectory, string cachePath, OfficialAccountOptions options) { throw Unwritten("OfficialLoginSettings(string, string, OfficialAccountOptions)"); }
            public static string GenerateManagedQuickerEnvironment() { throw Unwritten("OfficialLoginSettings.GenerateManagedQuickerEnvironment"); }
            public string LoginType { get { throw Unwritten("OfficialLoginSettings.LoginType"); } }
            public string Account { get { throw Unwritten("OfficialLoginSettings.Account"); } }
            public bool ParallelLoginBootstrapRequested { get { throw Unwritten("OfficialLoginSettings.ParallelLoginBootstrapRequested"); } }
            public bool ParallelAccountSelectionPending { get { throw Unwritten("OfficialLoginSettings.ParallelAccountSelectionPending"); } }
            public bool ParallelSelectionExplicit { get { throw Unwritten("OfficialLoginSettings.ParallelSelectionExplicit"); } }
            public List<string> ParallelAccountIds { get { throw Unwritten("OfficialLoginSettings.ParallelAccountIds"); } }
            public string RecoveryPageSignature { get { throw Unwritten("OfficialLoginSettings.RecoveryPageSignature"); } }
            public string RecoveryEnvironment { get { throw Unwritten("OfficialLoginSettings.RecoveryEnvironment"); } }
        }

        public sealed partial class OfficialAccountOptions
        {
            public string AccountId { get { throw Unwritten("OfficialAccountOptions.AccountId"); } }
            public string AccountName { get { throw Unwritten("OfficialAccountOptions.AccountName"); } }
            public string LoginType { get { throw Unwritten("OfficialAccountOptions.LoginType"); } }
        }

        public enum OfficialLoginType { NaturalPerson, Corporate }

        public sealed partial class OfficialQueryDiagnostics
        {
            public static readonly Func<string, bool> AutoLoginRecoveryBlocker = state => { throw Unwritten("OfficialQueryDiagnostics.AutoLoginRecoveryBlocker"); };
            public OfficialQueryDiagnostics() { throw Unwritten("OfficialQueryDiagnostics()"); }
            public Task<string> Probe(string dataDirectory, OfficialLoginSettings settings, bool verifyLogin, bool visible, int timeoutSeconds, CancellationToken cancellation = default(CancellationToken)) { throw Unwritten("OfficialQueryDiagnostics.Probe"); }
            public List<OfficialQueryDiagnosticEvent> SnapshotSinceLastReset() { throw Unwritten("OfficialQueryDiagnostics.SnapshotSinceLastReset"); }
        }

        public sealed partial class OfficialAccountProfile
        {
            public static OfficialAccountProfile Create(string id, string name, OfficialLoginType type, string environment) { throw Unwritten("OfficialAccountProfile.Create"); }
            public static void ReplaceLoginSettings(OfficialQueryState state, OfficialAccountProfile profile, OfficialLoginSettings settings, string password, string name, string environment, bool autoRecovery, string pageSignature, string recoveryEnvironment) { throw Unwritten("OfficialAccountProfile.ReplaceLoginSettings"); }
        }

        public sealed partial class OfficialQueryCoordinator
        {
            public void ReportAccountLoginSuccess(OfficialAccountProfile profile) { throw Unwritten("OfficialQueryCoordinator.ReportAccountLoginSuccess"); }
            public IEnumerable<OfficialAccountOptions> PendingAccountOptions { get { throw Unwritten("OfficialQueryCoordinator.PendingAccountOptions"); } }
            public void SaveParallelSelection(List<string> accountIds) { throw Unwritten("OfficialQueryCoordinator.SaveParallelSelection"); }
        }

        public sealed partial class PatentWindow : Window
        {
            private readonly object _settingsLock = new object();
            private const string OfficialSettingsSectionKey = "官网账号";
            private string OpenLogLocation(bool select) { throw Unwritten("PatentWindow.OpenLogLocation"); }
            private void PostSettingsUi(FormDialog dialog, Action update) { throw Unwritten("PatentWindow.PostSettingsUi"); }
            private void QueueBackgroundTask(Action work) { throw Unwritten("PatentWindow.QueueBackgroundTask"); }
            private void QueueAccountBrowserSetup(FormDialog dialog, OfficialAccountProfile profile, ComboBox choices, TextBlock hint) { throw Unwritten("PatentWindow.QueueAccountBrowserSetup"); }
            private (bool, string, string) RunReadyProbeAsCompatibilityFailure(FormDialog dialog, OfficialLoginSettings settings, Func<CancellationToken, Task<string>> probe, Func<string, bool> blocker) { throw Unwritten("PatentWindow.RunReadyProbeAsCompatibilityFailure"); }
            private void ProcessParallelLoginBootstrap(OfficialLoginSettings settings) { throw Unwritten("PatentWindow.ProcessParallelLoginBootstrap"); }
            private void DispatchOfficialLoginForProfile(OfficialLoginSettings settings, OfficialAccountProfile profile, OfficialQueryState state) { throw Unwritten("PatentWindow.DispatchOfficialLoginForProfile"); }
            private void ShowSettingsCenter(string category, bool firstAccountSetup = false) { throw Unwritten("PatentWindow.ShowSettingsCenter"); }
            private void UpdateQueryBandLabels(FormDialog dialog, int urgentDays, int watchDays) { throw Unwritten("PatentWindow.UpdateQueryBandLabels"); }
            private string SaveLoginConfiguration(FormDialog dialog, bool saveAccounts, object a, object b, object c, bool closeOnSuccess) { throw Unwritten("PatentWindow.SaveLoginConfiguration"); }
            private static class AccountProfileEditor
            {
                internal static void CaptureProfileDraft(List<LoginProfileDraft> drafts, string profileId, string name, string environment, bool managed, bool enabled, Dictionary<string, string> chromeProfiles) { throw Unwritten("AccountProfileEditor.CaptureProfileDraft"); }
                internal static bool EnsureLegacyManagedBinding(List<LoginProfileDraft> drafts, string profileId, string name, Dictionary<string, string> chromeProfiles) { throw Unwritten("AccountProfileEditor.EnsureLegacyManagedBinding"); }
                internal static AccountSaveResult SaveProfileFromEditor(FormDialog dialog, ComboBox browserMode, Func<LoginProfileDraft, bool> selected) { throw Unwritten("AccountProfileEditor.SaveProfileFromEditor"); }
            }
        }
    }
}
