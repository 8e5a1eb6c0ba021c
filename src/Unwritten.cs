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

        // ---- Official query engine (issue 4) ----

        public sealed partial class OfficialRequestContext
        {
            public bool AfterHardFailureDelayAndBeforeRequest { get { throw Unwritten("OfficialRequestContext.AfterHardFailureDelayAndBeforeRequest"); } }
            public Task WaitForAccountAsync(CancellationToken cancel) { throw Unwritten("OfficialRequestContext.WaitForAccountAsync"); }
            public Task PrepareBrowserAsync(CancellationToken cancel) { throw Unwritten("OfficialRequestContext.PrepareBrowserAsync"); }
            public void ReleaseLoginTurn() { throw Unwritten("OfficialRequestContext.ReleaseLoginTurn"); }
        }

        public sealed partial class OfficialHttpScheduler
        {
            public OfficialHttpScheduler() { throw Unwritten("OfficialHttpScheduler()"); }
            public OfficialHttpScheduler(string dataDirectory) { throw Unwritten("OfficialHttpScheduler(string)"); }
            public OfficialHttpScheduler(string dataDirectory, string accountId) { throw Unwritten("OfficialHttpScheduler(string, string)"); }
            public DateTime? LastStarted { get { throw Unwritten("OfficialHttpScheduler.LastStarted"); } }
            public void Commit(DateTime started) { throw Unwritten("OfficialHttpScheduler.Commit"); }
            public Task WaitAsync(int gapSeconds, Func<bool> stop, CancellationToken cancel) { throw Unwritten("OfficialHttpScheduler.WaitAsync"); }
            public void Reload() { throw Unwritten("OfficialHttpScheduler.Reload"); }
            public static long UnixMilliseconds(DateTime value) { throw Unwritten("OfficialHttpScheduler.UnixMilliseconds"); }
        }

        public sealed partial class OfficialLoginRecovery
        {
            public OfficialLoginRecovery(IStepContext context, string dataDirectory) { throw Unwritten("OfficialLoginRecovery(IStepContext, string)"); }
            public OfficialBrowserTransport Browser { get { throw Unwritten("OfficialLoginRecovery.Browser"); } }
            public Task<string> RecoverAsync(OfficialRequestContext scope, CancellationToken cancel, bool query) { throw Unwritten("OfficialLoginRecovery.RecoverAsync"); }
            public static Task EnsureLoginTurnAsync(OfficialRequestContext scope, CancellationToken cancel) { throw Unwritten("OfficialLoginRecovery.EnsureLoginTurnAsync"); }
        }

        public sealed partial class OfficialAccountRouter
        {
            internal OfficialAccountRouter(OfficialQueryStateStore store) { throw Unwritten("OfficialAccountRouter(OfficialQueryStateStore)"); }
            public void Bind(OfficialRequestContext scope, OfficialQuerySettings settings, string accountId, bool explicitAccount) { throw Unwritten("OfficialAccountRouter.Bind"); }
            public Task<bool> TrySwitchAsync(OfficialRequestContext scope, OfficialQueryDiagnosticEvent attempt, string failureCode, CancellationToken cancel) { throw Unwritten("OfficialAccountRouter.TrySwitchAsync"); }
            public static string FailureCode(OfficialQueryDiagnosticEvent attempt) { throw Unwritten("OfficialAccountRouter.FailureCode"); }
            public static bool CanSkipUnavailable(OfficialRequestContext scope, string state) { throw Unwritten("OfficialAccountRouter.CanSkipUnavailable"); }
        }

        public sealed partial class OfficialAccountProfile
        {
            public static List<OfficialAccountProfile> List(OfficialQueryState state) { throw Unwritten("OfficialAccountProfile.List"); }
            public static void ValidatePool(List<OfficialAccountProfile> profiles, bool failover) { throw Unwritten("OfficialAccountProfile.ValidatePool"); }
            public static List<OfficialAccountProfile> SelectedParallelAccounts(OfficialQueryState state, OfficialQuerySettings settings) { throw Unwritten("OfficialAccountProfile.SelectedParallelAccounts"); }
            public static void ValidateParallelGroup(List<OfficialAccountProfile> profiles) { throw Unwritten("OfficialAccountProfile.ValidateParallelGroup"); }
            public static string ResolveBrowserMode(OfficialQueryState state) { throw Unwritten("OfficialAccountProfile.ResolveBrowserMode"); }
        }

        internal sealed partial class OfficialQueryStateStore
        {
            public string CredentialAccountId() { throw Unwritten("OfficialQueryStateStore.CredentialAccountId"); }
        }

        public sealed partial class OfficialQueryCoordinator
        {
            public OfficialQuerySnapshot LoadSnapshot() { throw Unwritten("OfficialQueryCoordinator.LoadSnapshot"); }
            private Task QueryOneAsync(string jobId, string number, OfficialQuerySettings settings) { throw Unwritten("OfficialQueryCoordinator.QueryOneAsync"); }
            private static double SafeDouble(Func<double> read, double fallback) { throw Unwritten("OfficialQueryCoordinator.SafeDouble"); }
        }

        public static partial class ActionEntry
        {
            private static long? LimitedSchedulingDuration(string accountId) { throw Unwritten("ActionEntry.LimitedSchedulingDuration"); }
            internal static bool IsTransientBasicInfoFailure(string error) { throw Unwritten("ActionEntry.IsTransientBasicInfoFailure"); }
            private static string Execute(string normalized, string kind, int timeoutMs) { throw Unwritten("ActionEntry.Execute"); }
        }

        public sealed partial class OfficialBrowserTransport
        {
            public Task<string> ResolveQueryTargetAsync(OfficialRequestContext scope, CancellationToken cancel) { throw Unwritten("OfficialBrowserTransport.ResolveQueryTargetAsync"); }
            public Task<OfficialBrowserReply> PageAsync(string operation, OfficialLoginCredential credential, OfficialRequestContext scope, CancellationToken cancel) { throw Unwritten("OfficialBrowserTransport.PageAsync"); }
            public Task<OfficialBrowserReply> CallAsync(Func<string> factory, OfficialBrowserSession session, bool background, int timeout, OfficialRequestContext scope, CancellationToken cancel) { throw Unwritten("OfficialBrowserTransport.CallAsync"); }
        }

        public sealed partial class OfficialQueryItem
        {
            [System.Xml.Serialization.XmlIgnore]
            public object ListItem { get { throw Unwritten("OfficialQueryItem.ListItem"); } set { throw Unwritten("OfficialQueryItem.ListItem"); } }
        }

        public sealed partial class OfficialQuerySettings
        {
            public double LoginWaitMinutes { get { throw Unwritten("OfficialQuerySettings.LoginWaitMinutes"); } set { throw Unwritten("OfficialQuerySettings.LoginWaitMinutes"); } }
        }




        // ---- Main window (issue 6) ----

        public sealed partial class PatentWindow : Window
        {
            private static IEnumerable<Geometry> BrandGeometry { get { throw Unwritten("PatentWindow.BrandGeometry"); } }
            private static ImageSource BrandDarkIcon { get { throw Unwritten("PatentWindow.BrandDarkIcon"); } }
            private static ImageSource BrandLightIcon { get { throw Unwritten("PatentWindow.BrandLightIcon"); } }
            private static Dictionary<string, Geometry> UiGeometries { get { throw Unwritten("PatentWindow.UiGeometries"); } }
            private static IEnumerable<string> DefaultQuickFilters { get { throw Unwritten("PatentWindow.DefaultQuickFilters"); } }
            public static readonly DependencyProperty ShowInlineNumberProperty = DependencyProperty.Register("ShowInlineNumber", typeof(bool), typeof(PatentWindow), new PropertyMetadata(false));
            private FrameworkElement BuildWorkbenchCaption() { throw Unwritten("PatentWindow.BuildWorkbenchCaption"); }
            private void InstallSharedUi() { throw Unwritten("PatentWindow.InstallSharedUi"); }
            private static void InstallNativeFrame(Window window) { throw Unwritten("PatentWindow.InstallNativeFrame"); }
            private void UpdateNativeFrame(Window window) { throw Unwritten("PatentWindow.UpdateNativeFrame"); }
            private Button WorkbenchButton(string text, string role, RoutedEventHandler click) { throw Unwritten("PatentWindow.WorkbenchButton"); }
            private void MakeWorkbenchRole(Button button, string role) { throw Unwritten("PatentWindow.MakeWorkbenchRole"); }
            private Button MenuButton(string text, Action<ContextMenu> build) { throw Unwritten("PatentWindow.MenuButton"); }
            private Button NavButton(string label, string pathData, Action action) { throw Unwritten("PatentWindow.NavButton"); }
            private Window AuxiliaryWindow(string title, double width, double height) { throw Unwritten("PatentWindow.AuxiliaryWindow"); }
            private static FrameworkElement CopyText(string text) { throw Unwritten("PatentWindow.CopyText"); }
            private void ShowHelp() { throw Unwritten("PatentWindow.ShowHelp"); }
            private void ConfigureSearchDelay() { throw Unwritten("PatentWindow.ConfigureSearchDelay"); }
            private void QueueSearchRefresh() { throw Unwritten("PatentWindow.QueueSearchRefresh"); }
            private void RefreshFilteredRows() { throw Unwritten("PatentWindow.RefreshFilteredRows"); }
            private void RenderStats() { throw Unwritten("PatentWindow.RenderStats"); }
            private void UpdateFilterSummary() { throw Unwritten("PatentWindow.UpdateFilterSummary"); }
            private void UpdateFilterOverflow() { throw Unwritten("PatentWindow.UpdateFilterOverflow"); }
            private void RenderQuickShortcuts() { throw Unwritten("PatentWindow.RenderQuickShortcuts"); }
            private void ShowDeadlineEditor() { throw Unwritten("PatentWindow.ShowDeadlineEditor"); }
            private void RestoreQuickFilterOrder(List<string> order) { throw Unwritten("PatentWindow.RestoreQuickFilterOrder"); }
            private void ClearLedgerFilters() { throw Unwritten("PatentWindow.ClearLedgerFilters"); }
            private void ShowAdvancedFilters(Button anchor) { throw Unwritten("PatentWindow.ShowAdvancedFilters"); }
            private void ExportFilteredLedger() { throw Unwritten("PatentWindow.ExportFilteredLedger"); }
            private void UpdateInlineNumber() { throw Unwritten("PatentWindow.UpdateInlineNumber"); }
            private void CheckDiagnosticWarning() { throw Unwritten("PatentWindow.CheckDiagnosticWarning"); }
            private void RenderDetail() { throw Unwritten("PatentWindow.RenderDetail"); }
            private FrameworkElement BuildDetailTabs(PatentRecord record, bool full) { throw Unwritten("PatentWindow.BuildDetailTabs"); }
            private static string DaysDescription(int? days) { throw Unwritten("PatentWindow.DaysDescription"); }
        }
    }
}
