/*
 * Copies or exports the diagnostic log rows that pass the current filter, filters the queue grid
 * by status groups, and keeps the task panel's summary, progress bar and pause, resume and cancel
 * buttons in step with query progress. Most of the code builds the official-account section of the
 * settings form: browser mode, serial or parallel querying with a two-to-five account choice, and
 * per-account draft editing in which every control change first writes the shown fields into the
 * draft being edited. Save and test actions read the form on the UI thread, probe and persist on a
 * pool thread, and post results back through PostSettingsUi. Preparing a dedicated browser sets
 * the shared _preparingBrowser flag to refuse reentry and ends by showing one reusable extension
 * guide window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// Takes the filtered snapshot, builds the export text on a pool thread, then copies
            /// it; any exception only sets a retry hint in the log hint block.
            /// </summary>
            private async Task CopyFilteredLogsAsync()
            {
                try
                {
                    OfficialQueryDiagnosticEvent[] rows = await FilteredLogSnapshotAsync().ConfigureAwait(true);
                    // ConfigureAwait(true) resumes on the UI thread, which CopyDiagnosticText and
                    // the hint text need.
                    string text = await Task.Run(() => _diagnostics.ExportText(rows)).ConfigureAwait(true);
                    // The window may have closed, or the task view been hidden, during the awaits,
                    // so the copy is skipped then.
                    if (!_closed && _showQueryTasks) CopyDiagnosticText(text);
                }
                catch { if (_logHint != null) _logHint.Text = "日志复制未完成，请稍后重试。"; }
            }
            /// <summary>
            /// Puts the text on the clipboard and says so in the log hint. A busy clipboard throws
            /// to the caller, whose catch reports it.
            /// </summary>
            private void CopyDiagnosticText(string text)
            {
                Clipboard.SetText(text);
                if (_logHint != null) _logHint.Text = "已复制当前筛选的脱敏日志，可粘贴给维护人员。";
            }
            /// <summary>
            /// Waits for the filter task in _pendingLogFilter and loops if a newer one replaced it
            /// during the await; it exits only once the field is unchanged across a wait, and at
            /// once if the field is null. The result is a copied array, so later filtering cannot
            /// change an export in progress.
            /// </summary>
            private async Task<OfficialQueryDiagnosticEvent[]> FilteredLogSnapshotAsync()
            {
                Task pending;
                do { pending = _pendingLogFilter; if (pending != null) await pending.ConfigureAwait(true); }
                while (!ReferenceEquals(pending, _pendingLogFilter));
                return _filteredRequestEvents.ToArray();
            }
            /// <summary>
            /// Maps null to unknown, false to not seen and true to present.
            /// </summary>
            private static string BoolLabel(bool? value) { return value == null ? "未知" : (value == false ? "未见" : "存在"); }
            /// <summary>
            /// async void, so the try block is the only place its failures are handled; the save
            /// dialog is owned by the task window when one is open.
            /// </summary>
            private async void ExportFilteredLogs()
            {
                var picker = new Microsoft.Win32.SaveFileDialog { Filter = "脱敏日志|*.txt", FileName = "官网请求诊断.txt" };
                // Cancelling the save dialog returns before any snapshot or file work starts.
                if (picker.ShowDialog(_taskWindow ?? this) != true) return;
                try
                {
                    OfficialQueryDiagnosticEvent[] rows = await FilteredLogSnapshotAsync().ConfigureAwait(true);
                    // Both the export text and the write run on a pool thread; UTF8Encoding(true)
                    // makes the file start with a byte order mark.
                    await Task.Run(() => System.IO.File.WriteAllText(picker.FileName, _diagnostics.ExportText(rows), new System.Text.UTF8Encoding(true)));
                }
                catch { SetStatus("日志导出失败，原日志保留。", true); }
            }
            /// <summary>
            /// Does nothing until both the queue table and the filter box exist. It replaces the
            /// predicate on the default view of _queueRows, so it must be called again whenever the
            /// filter selection changes.
            /// </summary>
            private void ApplyQueueFilter()
            {
                if (_queueTable == null || _queueFilter == null) return;
                // A null selection counts as the all-statuses choice; the chosen string is
                // captured here, not read on each row.
                string filter = _queueFilter.SelectedItem as string ?? "全部状态";
                CollectionViewSource.GetDefaultView(_queueRows).Filter = value =>
                {
                    QueueRow row = (QueueRow)value;
                    // A row is hidden only when no clause matches. Group filters widen the match:
                    // the failed / needs-login choice also takes the refused status; the skip
                    // choice takes any status containing the skip word plus two related statuses;
                    // the manual-review choice takes the info-incomplete status; the querying
                    // choice also takes waiting-to-send. Any other choice is an exact match.
                    if (filter != "全部状态" && !(filter == "失败 / 需登录" && (row.Status == "失败" || row.Status == "需登录" || row.Status == "官网拒绝")) &&
                        !(filter == "跳过" && (row.Status.Contains("跳过") || row.Status == "核对后再查" || row.Status == "格式不支持")) &&
                        !(filter == "人工待核实" && (row.Status == "人工待核实" || row.Status == "信息待补全")) && row.Status != filter && !(filter == "查询中" && row.Status == "等待发送")) return false;
                    return true;
                };
            }
            private void UpdateTaskOverview(OfficialQueryProgress p, string label)
            {
                if (!_showQueryTasks || _taskSummary == null) return;
                // While a query is active or blocked the caller's label is shown. Otherwise the
                // finished summary and planned count are shown, with the all-skipped note only
                // when nothing succeeded, failed or is unknown and the two skip counts sum to a
                // nonzero Total. Example: Total 3, SkippedCached 2, SkippedOther 1 gives the note;
                // Total 0 never does.
                _taskSummary.Text = QueryIsActive(p) || p.Status == "blocked" ? label : FinishedQuerySummary(p) + "\n计划核查 " + p.Total + " 件。" + (p.Succeeded == 0 && p.Failed == 0 && p.Unknown == 0 && p.SkippedCached + p.SkippedOther == p.Total && p.Total > 0 ? "本次全部跳过，未再次向官网发起请求。" : "可在下方查看逐项结果。");
                _taskProgress.Visibility = QueryIsActive(p) ? Visibility.Visible : Visibility.Collapsed;
                // Maximum is at least 1 so a zero-total run still has a valid range, and Value is
                // clamped so Completed above Total cannot overflow the bar.
                _taskProgress.Maximum = Math.Max(1, p.Total); _taskProgress.Value = Math.Min(p.Completed, p.Total);
                // Timing is appended only when the text does not already contain the elapsed-time
                // marker, so repeated updates do not add it twice.
                if (p.ElapsedSeconds.HasValue && !_taskSummary.Text.Contains("耗时 ")) _taskSummary.Text += "\n" + QueryTimingText(p, 0);
                // Pause stays visible while pausing but is enabled only while running, so a pause
                // in progress cannot be requested again.
                _taskPause.Visibility = p.Status == "running" || p.Status == "pausing" ? Visibility.Visible : Visibility.Collapsed;
                _taskPause.IsEnabled = p.Status == "running";
                // Resume appears for paused, blocked or interrupted runs; cancel appears for those
                // and also while running or pausing.
                _taskResume.Visibility = new[] { "paused", "blocked", "interrupted" }.Contains(p.Status) ? Visibility.Visible : Visibility.Collapsed;
                _taskCancel.Visibility = new[] { "running", "pausing", "paused", "blocked", "interrupted" }.Contains(p.Status) ? Visibility.Visible : Visibility.Collapsed;
                // The task panel's login button mirrors the retry-authentication button's
                // visibility, and stays collapsed when that button does not exist.
                _taskLogin.Visibility = _retryAuthenticationButton == null ? Visibility.Collapsed : _retryAuthenticationButton.Visibility;
                _taskResume.Content = QueryResumeLabel(p);
            }
            /// <summary>首轮设置只引导一次。</summary>
            private async Task GuideLoginSetupOnOpenAsync()
            {
                // The flag is set before the first await, so only the first call per window
                // lifetime reads the files, even though every settings dialog calls this after it
                // is shown.
                if (_loginSetupChecked || _closed || _ledger == null || _coordinator == null) return;
                _loginSetupChecked = true;
                // Captured so the result can be dropped if another settings session started during
                // the background read.
                int settingsVersion = _settingsSessionVersion;
                try
                {
                    // The state load and per-account credential checks read files, so they run on
                    // a pool thread.
                    bool needsSetup = await Task.Run(() => OfficialAccountProfile.NeedsLoginSetup(
                        new OfficialQueryStateStore(_store.DataDirectory).Load(),
                        id => new OfficialLoginCredentialStore(_store.DataDirectory, id).HasSavedConfiguration()));
                    // Setup is not forced on the user when the window is hidden, another settings
                    // window is open, or a refresh, diagnosis or worker is already running.
                    if (_closed || !IsVisible || _settingsSessionVersion != settingsVersion ||
                        _settingsWindow != null || _refreshing || _diagnosing || _coordinator.WorkerActive) return;
                    if (needsSetup) ShowSettingsCenter("官网账号", true);
                }
                catch (Exception)
                {
                    // Errors are reported only if the same settings session is still current;
                    // existing configuration is left untouched.
                    if (!_closed && _settingsSessionVersion == settingsVersion)
                        SetStatus("账号配置暂时无法读取，已有配置保留；请到“设置 → 官网账号”检查。", true);
                }
            }
            private static string ParallelAccountLabel(OfficialAccountProfile profile)
            {
                // The legacy account is labelled as the default; other ids show their first eight
                // characters.
                return profile.Name + " · " + (profile.Id == "legacy" ? "默认" : profile.Id.Substring(0, 8)) +
                    (profile.ManagedBrowser ? " · 独立环境" : "");
            }
            private void AddAutomaticLoginSettings(FormDialog dialog, OfficialQuerySettings settings, SettingsLoadSnapshot loaded, bool firstAccountSetup = false)
            {
                // On first setup the steps are shown openly; otherwise they sit folded inside an
                // advanced section.
                if (firstAccountSetup)
                {
                    dialog.AddSection("首次账号配置");
                    dialog.AddInfo("尚未配置可用于自动登录的账号，请按下面顺序完成一次设置。");
                    dialog.AddInfo(LoginSetupSteps);
                }
                else
                {
                    dialog.BeginAdvanced("账号配置步骤与扩展权限");
                    dialog.AddInfo(LoginSetupSteps);
                    dialog.EndAdvanced();
                }
                dialog.AddSection("浏览器模式");
                ComboBox browserMode = dialog.AddChoice("browserMode", "所有账号统一使用",
                    new string[] { "Chrome", "Edge" }, OfficialManagedBrowser.DisplayName(OfficialAccountProfile.ResolveBrowserMode(loaded.State)));
                dialog.AddInfo("统一选择 Chrome 或 Edge，所有账号的登录、查询与连接诊断都使用此模式。两种浏览器的资料分别保留，账号和已保存密码共用；首次切换需在对应专用窗口配置扩展。");
                dialog.AddSection("自动登录与多账号");
                dialog.AddCheck("autoRecovery", "登录失效后自动恢复", settings.AutoLoginRecovery);
                ComboBox queryMode = dialog.AddChoice("accountQueryMode", "多账号查询模式",
                    new[] { "串行切换", "多账号并行" }, settings.ParallelAccounts ? "多账号并行" : "串行切换");
                dialog.AddCheck("accountFailover", "账号受限后按顺序尝试其他可用账号", settings.AutoAccountFailover);
                dialog.AddInfo("勾选2至5个已配置账号参与并行，勾选几个就运行几路。仅使用勾选的账号，不自动加入默认账号或其他账号。各路分别遵守请求间隔；暂停、取消与官网限流同时作用于所有路。更改选择仅用于新任务，继续旧任务保持原账号与路数。");

                OfficialQueryState profileState = loaded.State;
                dialog.LoginDrafts = loaded.Accounts;
                // An explicit selection is used as is, with null treated as empty. Otherwise it is
                // derived from SelectedParallelAccounts, and if that throws InvalidDataException
                // every enabled draft is selected instead.
                if (settings.ParallelSelectionExplicit)
                    dialog.ParallelLoginAccountIds.UnionWith(settings.ParallelAccountIds ?? new List<string>());
                else
                {
                    try {
                        dialog.ParallelLoginAccountIds.UnionWith(OfficialAccountProfile.SelectedParallelAccounts(profileState, settings).Select(profile => profile.Id));
                    } catch (InvalidDataException) {
                        foreach (LoginProfileDraft draft in dialog.LoginDrafts.Where(draft => draft.Profile.Enabled))
                            dialog.ParallelLoginAccountIds.Add(draft.Profile.Id);
                    }
                }
                StackPanel parallelChoices = dialog.AddCheckList("参与并行的账号（勾选2至5个）");
                TextBlock parallelHint = dialog.AddPreview();
                Action updateParallelControls = () =>
                {
                    // The check list is disabled, not cleared, in serial mode, so the selection
                    // survives switching back.
                    bool parallel = queryMode.SelectedItem as string == "多账号并行";
                    parallelChoices.IsEnabled = parallel;
                };

                string editorProblem = loaded.CredentialProblem;
                var recentLogin = new List<OfficialQueryDiagnosticEvent>();
                TextBlock accountSummary = dialog.AddPreview();
                dialog.DefaultLoginProfileId = settings.DefaultAccountId ?? "legacy";
                // The editor opens on the default account if a draft exists for it; otherwise it
                // opens on legacy.
                dialog.LoginProfileId = dialog.LoginDrafts.Any(draft => draft.Profile.Id == dialog.DefaultLoginProfileId) ? dialog.DefaultLoginProfileId : "legacy";
                ComboBox choices = dialog.AddChoice("loginProfile", "编辑账号", new string[0], "");
                dialog.AddText("profileName", "账号备注", "");
                CheckBox managed = dialog.AddCheck("profileManaged", "使用独立浏览器环境（后台自动启动，推荐）", false);
                dialog.AddInfo("各账号统一使用上方的浏览器模式，独立环境分别保留各自登录状态。共享日常浏览器的手动环境重新打开时仍可能弹到前台。官网要求人工验证时，仍需手动处理。");
                dialog.AddText("profileEnvironment", "手动模式：扩展环境名", "");
                var profileLists = new Dictionary<string, Dictionary<string, string>> {
                    { "chrome", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) },
                    { "msedge", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) }
                };
                // Shared by every capture and binding call below, so profile choices made while
                // editing one account persist across switches.
                var chromeProfiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                ComboBox chromeChoice = dialog.AddChoice("profileChrome", "手动模式：自动启动的个人资料", new[] { "未绑定（环境已连接时仍可使用）" }, "未绑定（环境已连接时仍可使用）");
                CheckBox enabled = dialog.AddCheck("profileEnabled", "启用此账号", true);
                dialog.AddCheck("profileDefault", "设为新任务默认账号（勾选生效）", true);
                dialog.AddChoice("loginType", "账户类型", new[] { "自然人登录", "法人登录", "代理机构登录" }, "自然人登录");
                dialog.AddText("loginAccount", "登录账号", "");
                dialog.AddPassword("loginPassword", "密码（留空保留此账号已保存密码）");
                dialog.AddInfo("首次配置独立环境会显示浏览器窗口：安装Quicker扩展，开启“允许运行用户脚本”，并在扩展图标的可选权限中允许 cookies（用于核对登录会话，不读取Cookie值）。配置完成后日常任务后台启动，无需填写环境名。切换为独立环境可沿用本动作保存的账号密码，但不会搬迁日常浏览器的登录态，也不会修改原环境。\n下方保存账号或测试登录会同时保存全局浏览器模式，立即生效；清除凭据也是独立操作。关闭设置不撤销已执行的操作；其他设置仅在右下角保存时提交。已创建的浏览器数据不会因取消设置而删除。");
                TextBlock hint = dialog.AddPreview();
                hint.Text = editorProblem;
                // The editor's session shows the current draft in the fields and captures them
                // back, loads the browsers' profile lists and the recent verifications after the
                // dialog is shown, adds drafts, applies the browser mode to every draft, refreshes
                // the parallel list when an account is switched on or off, and blanks the drafts'
                // logins when the dialog closes.
                var session = new LoginDialogSession { dialog = dialog, owner = this, settings = settings, hint = hint, choices = choices,
                    accountSummary = accountSummary, chromeChoice = chromeChoice, profileLists = profileLists, chromeProfiles = chromeProfiles,
                    recentLogin = recentLogin, parallelChoices = parallelChoices, parallelHint = parallelHint, updateParallelControls = updateParallelControls };
                // The session lists every draft in the parallel choices, a selected disabled or
                // missing account marked so it can be unticked, and counts the ticks in the hint
                // with a warning while such an account is selected.
                Action refreshParallel = session.refreshParallel = session.RefreshParallelChoices;
                session.updateParallelHint = session.UpdateParallelHint;
                queryMode.SelectionChanged += (sender, argument) => { updateParallelControls(); refreshParallel(); };
                // Runs once so the controls match the initial mode before any change event.
                updateParallelControls(); refreshParallel();
                // Set while refresh repopulates the account list. Setting ItemsSource and
                // SelectedItem raises SelectionChanged, and without this guard the form would be
                // captured into the wrong draft.
                bool loading = false;
                Action capture = session.CaptureDraft;
                dialog.CaptureLoginDraft = () => { if (!loading) capture(); };
                enabled.Checked += (sender, argument) => { if (!loading) capture(); };
                enabled.Unchecked += (sender, argument) => { if (!loading) capture(); };
                enabled.Checked += session.ProfileOptionChecked;
                enabled.Unchecked += session.ProfileOptionUnchecked;
                // Showing a draft sets the fields, so loading keeps the handlers below from
                // capturing them half set.
                Action show = () => { loading = true; session.ShowDraft(); loading = false; };
                session.capture = capture;
                session.show = show;
                dialog.AfterShown(session.LoadProfilesAsync);
                dialog.AfterShown(session.LoadRecentLoginsAsync);
                dialog.Closed += session.DialogClosed;
                // GuideLoginSetupOnOpenAsync acts only on its first call, so later dialogs do not
                // repeat the guided setup.
                dialog.AfterShown(() => GuideLoginSetupOnOpenAsync());
                if (firstAccountSetup)
                    dialog.AfterShown(() => { QueueFirstAccountBrowserSetup(dialog, loaded.DefaultAccount); return Task.CompletedTask; });
                browserMode.SelectionChanged += session.BrowserModeChanged;
                browserMode.SelectionChanged += (sender, argument) =>
                {
                    // The edited fields are written into the draft named by the current list
                    // selection before the mode change is applied.
                    if (!loading)
                        AccountProfileEditor.CaptureProfileDraft(dialog.LoginDrafts, choices.SelectedItem as string,
                            dialog.Values["profileName"], dialog.Values["profileEnvironment"], managed.IsChecked == true, enabled.IsChecked == true, chromeProfiles);
                    show();
                };
                Action refresh = () =>
                {
                    loading = true;
                    choices.ItemsSource = dialog.LoginDrafts.Select(item => item.Profile.Id).ToList();
                    choices.SelectedItem = dialog.LoginProfileId;
                    loading = false;
                    show();
                };
                session.refresh = refresh;
                // Capturing uses LoginProfileId before it is updated, so unsaved edits go to the
                // account being left, not the newly selected one. A null selection falls back to
                // legacy.
                choices.SelectionChanged += (sender, argument) =>
                {
                    if (loading) return;
                    // capture() writes the login type, account and password, which
                    // CaptureProfileDraft does not and show() overwrites; the managed handlers
                    // below call it for the same reason.
                    capture();
                    AccountProfileEditor.CaptureProfileDraft(dialog.LoginDrafts, dialog.LoginProfileId,
                        dialog.Values["profileName"], dialog.Values["profileEnvironment"], managed.IsChecked == true, enabled.IsChecked == true, chromeProfiles);
                    dialog.LoginProfileId = choices.SelectedItem as string ?? "legacy";
                    show();
                };
                managed.Checked += (sender, argument) =>
                {
                    if (loading) return;
                    capture();
                    // EnsureLegacyManagedBinding can move the legacy account to an
                    // account-specific environment; the hint then tells the user to choose or
                    // create a profile. The draft is captured with managed forced on.
                    if (AccountProfileEditor.EnsureLegacyManagedBinding(dialog.LoginDrafts, dialog.LoginProfileId, dialog.Values["profileName"], chromeProfiles))
                        hint.Text = "默认账号不能独立于旧QUICKER环境a；已改用账号专属环境，请重新指定或创建专用个人资料。";
                    AccountProfileEditor.CaptureProfileDraft(dialog.LoginDrafts, dialog.LoginProfileId,
                        dialog.Values["profileName"], dialog.Values["profileEnvironment"], true, enabled.IsChecked == true, chromeProfiles);
                    show();
                };
                managed.Unchecked += (sender, argument) =>
                {
                    if (loading) return;
                    capture();
                    AccountProfileEditor.CaptureProfileDraft(dialog.LoginDrafts, dialog.LoginProfileId,
                        dialog.Values["profileName"], dialog.Values["profileEnvironment"], false, enabled.IsChecked == true, chromeProfiles);
                    show();
                };
                refresh();
                // Closing the settings dialog clears the _settingsWindow reference.
                dialog.Closed += (sender, argument) => { _settingsWindow = null; };
                dialog.AddAction("新增账号", (sender, argument) =>
                {
                    // The session adds the draft and selects it, unless it refuses; the form fields
                    // are then reset and a fresh environment name generated.
                    int count = dialog.LoginDrafts.Count;
                    session.AddAccount(sender, argument);
                    if (dialog.LoginDrafts.Count == count) return;
                    dialog.Values["profileName"] = dialog.LoginDrafts.Last().Profile.Name;
                    dialog.Values["profileEnvironment"] = OfficialLoginSettings.GenerateManagedQuickerEnvironment();
                    managed.IsChecked = true;
                    enabled.IsChecked = true;
                    hint.Text = "已生成新的独立环境名；选择检测到的个人资料后保存，下次自动登录会使用这组扩展数据。";
                });
                dialog.AddAction("打开专用浏览器／安装扩展", (sender, argument) =>
                {
                    // Refused while any browser preparation is running, because _preparingBrowser
                    // is shared with the first-setup path.
                    if (_preparingBrowser)
                    {
                        hint.Text = "正在准备专用浏览器，请等待当前操作完成。";
                        return;
                    }
                    managed.IsChecked = true;
                    AccountProfileEditor.CaptureProfileDraft(dialog.LoginDrafts, dialog.LoginProfileId,
                        dialog.Values["profileName"], dialog.Values["profileEnvironment"], true, enabled.IsChecked == true, chromeProfiles);
                    // Saves the current account first, then prepares the browser for the saved
                    // profile; the returned task is not awaited. A refused save has no profile.
                    AccountSaveResult saved = AccountProfileEditor.SaveProfileFromEditor(dialog, browserMode,
                        draft => draft.Profile.Id == dialog.LoginProfileId);
                    if (!saved.Success) { hint.Text = saved.Message; return; }
                    PrepareAccountBrowserAsync(dialog, saved.Profile, choices, hint);
                });
                dialog.AddAction("保存账号与登录配置", (sender, argument) =>
                {
                    AccountSaveResult result = AccountProfileEditor.SaveProfileFromEditor(dialog, browserMode,
                        draft => draft.Profile.Id == dialog.LoginProfileId);
                    // On failure the dialog stays open and shows the reason. On success it either
                    // queues browser setup, keeping the dialog open, or closes it.
                    if (!result.Success) { hint.Text = result.Message; return; }
                    // With the password left empty a changed login type or account is not saved,
                    // so the dialog stays open with the warning the login test gives.
                    if (result.CredentialChanged) { hint.Text = "账号已保存；但账户类型或账号已改变，必须重新输入密码后才会保存这些变更。"; return; }
                    // The default-account tick is saved with the account when it names a stored
                    // account; the other settings wait for 保存.
                    OfficialQueryState stored = new OfficialQueryStateStore(_store.DataDirectory).Load();
                    OfficialQuerySettings kept = stored.Settings.Copy();
                    if (OfficialAccountProfile.List(stored).Any(profile => profile.Id == dialog.DefaultLoginProfileId)) kept.DefaultAccountId = dialog.DefaultLoginProfileId;
                    string problem = SaveLoginConfiguration(dialog, false, kept, browserMode, null, false);
                    if (problem != null) { hint.Text = problem; return; }
                    hint.Text = result.Message;
                    if (result.KeepConfigurationDialog)
                        QueueAccountBrowserSetup(dialog, result.Profile, choices, hint);
                    else
                        dialog.Close();
                });
                dialog.AddAction("保存账号并测试登录", (sender, argument) =>
                {
                    AccountSaveResult result = AccountProfileEditor.SaveProfileFromEditor(dialog, browserMode,
                        draft => draft.Profile.Id == dialog.LoginProfileId);
                    if (!result.Success) { hint.Text = result.Message; return; }
                    hint.Text = result.Message + " 后台测试中…";

                    OfficialLoginSettings testSettings = result.LoginSettings;
                    OfficialAccountProfile testProfile = result.Profile;
                    // Form values are copied into locals here, on the UI thread, because the probe
                    // below runs on a pool thread.
                    string testName = dialog.Values["profileName"];
                    string testType = dialog.Values["loginType"] ?? "自然人登录";
                    string testAccount = (dialog.Values["loginAccount"] as string ?? "").Trim();
                    string testPassword = dialog.Values["loginPassword"] as string;
                    bool testAutoRecovery = dialog.IsChecked("autoRecovery");
                    bool testExistingPassword = result.ReusingSavedPassword;
                    Task.Run(() =>
                    {
                        (bool readySucceeded, string message, string detail) = RunReadyProbeAsCompatibilityFailure(dialog, testSettings, token => _diagnostics.Probe(
                            _context, _store.DataDirectory, testSettings, true, false, 600, cancellation: token), testAutoRecovery ? OfficialQueryDiagnostics.AutoLoginRecoveryBlocker : null);
                        session.recentLogin = _diagnostics.SnapshotSinceLastReset().Where(e => e.RawState == "login_verified").Concat(session.recentLogin).ToList();
                        if (readySucceeded)
                        {
                            OfficialLoginSettings verifiedSettings = testSettings;
                            string credentialWarning = null;
                            // When the saved password is reused, nothing is persisted if the login
                            // type or account differs from the saved settings or the stored
                            // credentials cannot be read. testSettings becomes null and the
                            // message becomes the warning, while verifiedSettings keeps the
                            // original reference.
                            if (testExistingPassword)
                            {
                                if (testType != verifiedSettings.LoginType || testAccount != verifiedSettings.Account)
                                {
                                    credentialWarning = "登录页已就绪；但账户类型或账号已改变，必须重新输入密码后才会保存这些变更。";
                                    testSettings = null;
                                    message = credentialWarning;
                                }
                                else if (!new OfficialLoginCredentialStore(_store.DataDirectory, testProfile.Id).HasSavedConfiguration())
                                {
                                    credentialWarning = "登录页已就绪；但已保存凭据不可读取或已被停用，请重新输入密码保存。";
                                    testSettings = null;
                                    message = credentialWarning;
                                }
                            }
                            if (testSettings != null)
                            {
                                OfficialQueryState savedState;
                                // The state store write is serialized under _settingsLock; Save
                                // applies the transform, and the profile is then re-read from the
                                // saved state.
                                lock (_settingsLock)
                                savedState = new OfficialQueryStateStore(_store.DataDirectory).Update(state =>
                                    OfficialAccountProfile.ReplaceLoginSettings(state, testProfile, verifiedSettings,
                                        testPassword, testName, null, testAutoRecovery,
                                        testSettings.RecoveryPageSignature, testSettings.RecoveryEnvironment));
                                testProfile = savedState.Accounts.First(candidate => candidate.Id == testProfile.Id);
                                if (testSettings.ParallelLoginBootstrapRequested)
                                    ProcessParallelLoginBootstrap(testSettings);
                                _coordinator?.ReportAccountLoginSuccess(testProfile);
                                // Each pending account of the coordinator gets login settings
                                // built from its options. When bootstrap was requested, success is
                                // reported with a created profile, where only the legal-person
                                // type maps to Corporate. Otherwise its saved profile, if found,
                                // is dispatched for login. Exceptions for one pending account are
                                // swallowed so the rest still run.
                                foreach (OfficialAccountOptions pendingOptions in _coordinator?.PendingAccountOptions ?? Array.Empty<OfficialAccountOptions>())
                                {
                                    OfficialLoginSettings pendingLogin = new OfficialLoginSettings(_store.DataDirectory,
                                        Path.Combine(_store.DataDirectory, "official-query-cache.json"), pendingOptions);
                                    try
                                    {
                                        ProcessParallelLoginBootstrap(pendingLogin);
                                        if (pendingLogin.ParallelLoginBootstrapRequested)
                                            _coordinator.ReportAccountLoginSuccess(OfficialAccountProfile.Create(pendingOptions.AccountId,
                                                pendingOptions.AccountName, string.Equals(pendingOptions.LoginType, "法人登录", StringComparison.Ordinal)
                                                    ? OfficialLoginType.Corporate : OfficialLoginType.NaturalPerson, "legacy"));
                                        else
                                        {
                                            OfficialQueryState pendingState = new OfficialQueryStateStore(_store.DataDirectory).Load();
                                            OfficialAccountProfile pendingProfile = pendingState.Accounts.FirstOrDefault(p => p.Id == pendingOptions.AccountId);
                                            if (pendingProfile != null) DispatchOfficialLoginForProfile(pendingLogin, pendingProfile, pendingState);
                                        }
                                    } catch { }
                                }
                                message = testSettings.ParallelAccountSelectionPending
                                    ? "测试成功，账号已保存；请在登录检测中选择需要初始化的账号。"
                                    : "已通过连接验证并保存。行状态变化后发起自动登录，随后继续检索。";
                                if (testSettings.ParallelSelectionExplicit)
                                    _coordinator.SaveParallelSelection(testSettings.ParallelAccountIds);
                            }
                        }
                        // Failure messages starting with the no-permission, refused or
                        // channel-limit prefix followed by a colon lose their leading exclamation
                        // marks.
                        if (!readySucceeded && new System.Text.RegularExpressions.Regex(@"^(无权限|官网拒绝|\S*通道请求疑似[^：]*限制)：.+").IsMatch(message ?? ""))
                            message = message.TrimStart('！', '!');
                        // If the dialog still has content, the message and any detail are shown in
                        // the hint; otherwise the settings center is reopened at the
                        // official-account section.
                        PostSettingsUi(dialog, () =>
                        {
                            if (dialog.IsOpen) hint.Text = message + (detail.Length == 0 ? "" : Environment.NewLine + Environment.NewLine + detail);
                            if (!dialog.IsOpen) ShowSettingsCenter(OfficialSettingsSectionKey);
                        });
                    }).ContinueWith(failed =>
                    {
                        string failure = "后台测试登录未完成（" + failed.Exception.GetBaseException().GetType().Name + "），请稍后重试。";
                        PostSettingsUi(dialog, () =>
                        {
                            if (dialog.IsOpen) hint.Text = failure; else SetStatus(failure, true);
                        });
                    }, TaskContinuationOptions.OnlyOnFaulted);
                });
                dialog.AddAction("清除当前账号凭据", (sender, argument) =>
                {
                    var result = MessageBox.Show("将清除当前账号已保存的账户类型、登录账号和密码；保留账号列表与扩展环境名。确定继续？",
                        "清除账号凭据", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    if (result != MessageBoxResult.OK) return;
                    // The target id is captured now, so a later change of selection does not
                    // change which account is cleared.
                    string targetId = dialog.LoginProfileId;
                    // Clearing runs as a queued background task, so the status text only reports
                    // that it started.
                    QueueBackgroundTask(() => new OfficialLoginCredentialStore(_store.DataDirectory, targetId).Clear());
                    SetStatus("已开始后台清除当前账号凭据。", false);
                    if (!dialog.IsOpen) ShowSettingsCenter(OfficialSettingsSectionKey);
                });
            }
            private void QueueFirstAccountBrowserSetup(FormDialog dialog, OfficialAccountProfile profile)
            {
                // Set before dispatching, so clicks that arrive before the queued work runs are
                // refused as busy.
                _preparingBrowser = true;
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // If the window closed first, the flag is released here, because
                    // PrepareAccountBrowserAsync will not run.
                    if (_closed) { _preparingBrowser = false; return; }
                    // Owned by the dialog while it is visible, otherwise by the main window; with
                    // no list or hint, progress goes through the fallback reporting.
                    await PrepareAccountBrowserAsync(dialog.IsVisible ? dialog : (Window)this, profile, null, null);
                }));
            }
            private async Task PrepareAccountBrowserAsync(Window dialog, OfficialAccountProfile profile,
                ComboBox choices, TextBlock hint)
            {
                _preparingBrowser = true;
                if (choices != null) choices.IsEnabled = false;
                bool closed = false;
                // Tracks whether the owner dialog closes during the await; the handler is removed
                // in the finally block.
                EventHandler onClosed = (sender, argument) => closed = true;
                dialog.Closed += onClosed;
                // Messages go to the hint while the dialog is open and a hint exists. Otherwise,
                // while the main window is open, they go to ShowError on a still-open FormDialog,
                // or to the status bar.
                Action<string, bool> report = (text, failed) =>
                {
                    if (!closed && hint != null) hint.Text = text;
                    else if (!_closed)
                    {
                        FormDialog open = dialog as FormDialog;
                        if (!closed && open != null) open.ShowError(text); else SetStatus(text, failed);
                    }
                };
                string browser = profile.BrowserKind;
                if (hint != null) hint.Text = "正在创建并打开此账号专用" + OfficialManagedBrowser.DisplayName(browser) + "…";
                string id = profile.Id;
                try
                {
                    // Creating or opening the browser may block, so it runs on a pool thread.
                    await Task.Run(() => new OfficialManagedBrowser(_store.DataDirectory, browser).Ensure(id, true, false));
                    // The finally block still releases the busy flag and list on this early
                    // return.
                    if (_closed)
                        return;
                    if (!closed && hint != null) hint.Text = "专用" + OfficialManagedBrowser.DisplayName(browser) + "已打开，请完成扩展连接后再测试登录。";
                    // If the dialog closed meanwhile, the guide is owned by the main window
                    // instead.
                    ShowExtensionSetupGuide(closed ? this : dialog, browser);
                }
                catch (Exception failure)
                {
                    // An InvalidDataException message is shown as is; other failures give a
                    // generic retry message naming the exception type.
                    report(failure is InvalidDataException ? failure.Message :
                        "专用浏览器准备失败（" + failure.GetType().Name + "），已保存的账号保留，可点击“打开专用浏览器／安装扩展”重试。", true);
                }
                finally
                {
                    // Always releases the busy flag, and re-enables the account list only if its
                    // dialog is still open.
                    _preparingBrowser = false;
                    dialog.Closed -= onClosed;
                    if (!closed && choices != null) choices.IsEnabled = true;
                }
            }
            /// <summary>
            /// Keeps a single guide: a visible guide for the same browser is brought forward, one
            /// for another browser is closed and rebuilt. A null browser gives text covering both
            /// browsers.
            /// </summary>
            private void ShowExtensionSetupGuide(Window owner, string browser = null)
            {
                if (_extensionSetupGuide != null && _extensionSetupGuide.IsVisible)
                {
                    if (_extensionSetupBrowser == browser) { _extensionSetupGuide.Activate(); return; }
                    else _extensionSetupGuide.Close();
                }
                _extensionSetupBrowser = browser;
                // Shares the owner's resources and colors; height follows content up to 740.
                var guide = new Window
                {
                    Owner = owner,
                    Title = "专用浏览器：安装 Quicker 扩展",
                    Width = 550,
                    MinWidth = 440,
                    MaxHeight = 740,
                    SizeToContent = SizeToContent.Height,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = _colors.Bg,
                    Foreground = _colors.Fg,
                    FontFamily = FontFamily,
                    FontSize = 14,
                    Resources = Resources
                };
                var root = new DockPanel { Margin = new Thickness(20) };
                guide.Content = root;
                Button close = MakeButton("知道了，按步骤安装", true, (sender, argument) => guide.Close());
                close.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                close.Margin = new Thickness(0, 16, 0, 0);
                DockPanel.SetDock(close, System.Windows.Controls.Dock.Bottom);
                // The button is docked and added first, so the scroll viewer, added last, fills
                // the remaining space.
                root.Children.Add(close);
                var body = new StackPanel();
                root.Children.Add(new System.Windows.Controls.ScrollViewer
                {
                    Content = body,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
                });
                string label = browser == null ? "Chrome / Edge" : OfficialManagedBrowser.DisplayName(browser);
                string extensionPage = browser == null ? "Chrome 使用 chrome://extensions；Edge 使用 edge://extensions" :
                    browser == "msedge" ? "edge://extensions" : "chrome://extensions";
                string[] steps = new[]
                {
                    "独立环境用于后台自动启动，避免与日常浏览器共用窗口而抢前台。每个账号在所选浏览器中单独配置一次；请在本动作打开的专用窗口操作。",
                    "1  打开安装入口\n在专用 " + label + " 中打开 https://getquicker.net/Download，找到浏览器扩展，选择对应浏览器的安装入口。",
                    "2  添加扩展\n在对应扩展商店添加 Quicker Connector，并确认“添加扩展”。",
                    "3  允许运行用户脚本\n打开 " + extensionPage + "，找到 Quicker Connector，点“详情”，开启“允许运行用户脚本”。没有此开关时，按 Quicker 安装说明开启扩展页“开发者模式”。",
                    "4  连接并授予必要权限\n保持 Quicker 正在运行。点击浏览器工具栏的 Quicker 扩展，按提示连接本机，并在“可选权限”中允许 cookies。不必允许全部权限。cookies 权限用于核对标签页所属的登录会话，动作不读取Cookie值。自动模式无需填写环境名。",
                    "5  保存账号并验证\n回到账号设置，填写账户类型、账号和密码，点击“保存账号并测试登录”。已保存的密码留空即可保留。完整检索验证需要台账中至少有一个有效申请号；空台账只能检查登录页是否就绪，先添加专利后再测试。验证成功后即可启动后台查询。",
                    "如果仍提示未连接：检查扩展装在当前账号的专用窗口、扩展已启用且用户脚本权限已开启。可从“打开专用浏览器／安装扩展”再次打开本说明。"
                };
                // The first and last entries are notes and use the muted color; the numbered steps
                // use the normal color.
                for (int index = 0; index < steps.Length; index++)
                {
                    body.Children.Add(new TextBlock
                    {
                        Text = steps[index],
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = index == 0 || index == steps.Length - 1 ? _colors.Muted : _colors.Fg,
                        Margin = new Thickness(0, 0, 0, 14)
                    });
                }
                _extensionSetupGuide = guide;
                // Clears the field only if it still refers to this guide, so closing a replaced
                // guide cannot drop the current one.
                guide.Closed += (sender, argument) => { if (ReferenceEquals(_extensionSetupGuide, guide)) _extensionSetupGuide = null; };
                // Shown modelessly, so the user can follow the steps in the browser while it stays
                // open.
                guide.Show();
            }

            /// <summary>
            /// Runs a settings update on the UI thread once the pool work that produced it is done;
            /// nothing runs after the main window has closed. The update itself checks whether the
            /// dialog is still open.
            /// </summary>
            private void PostSettingsUi(FormDialog dialog, Action update)
            {
                dialog.Dispatcher.BeginInvoke(new Action(() => { if (!_closed) update(); }));
            }
            /// <summary>
            /// Chains settings work, such as clearing a credential or a dispatched login, onto
            /// _settingsTasks, so it runs on the pool one task at a time. A failure is reported on
            /// the status line.
            /// </summary>
            private void QueueBackgroundTask(Action work)
            {
                lock (_settingsLock)
                    _settingsTasks = _settingsTasks.ContinueWith(previous =>
                    {
                        try { work(); }
                        catch (Exception error)
                        {
                            Dispatcher.BeginInvoke(new Action(() => { if (!_closed) SetStatus("后台设置任务未完成（" + error.GetType().Name + "），已保存的配置保留。", true); }));
                        }
                    }, TaskScheduler.Default);
            }
            /// <summary>
            /// The account editor's twin of QueueFirstAccountBrowserSetup: the busy flag is set at
            /// once, and the browser is prepared after the save's handler has returned, reporting
            /// to the dialog's list and hint while the dialog is open and to the main window after.
            /// </summary>
            private void QueueAccountBrowserSetup(FormDialog dialog, OfficialAccountProfile profile, ComboBox choices, TextBlock hint)
            {
                _preparingBrowser = true;
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (_closed) { _preparingBrowser = false; return; }
                    bool open = dialog.IsVisible;
                    await PrepareAccountBrowserAsync(open ? dialog : (Window)this, profile, open ? choices : null, open ? hint : null);
                }));
            }
            /// <summary>
            /// Runs the login test probe on the calling pool thread under the coordinator's worker
            /// lock, so it cannot overlap a query run, and cancels it when the dialog closes. Only
            /// login_verified succeeds; any other state fails with its label, and with blocker set a
            /// state that still needs the user fails as one automatic recovery cannot handle.
            /// Refusals and errors fail with their message.
            /// </summary>
            private (bool, string, string) RunReadyProbeAsCompatibilityFailure(FormDialog dialog, OfficialLoginSettings settings,
                Func<CancellationToken, Task<string>> probe, Func<string, bool> blocker)
            {
                using (var cancellation = new CancellationTokenSource())
                {
                    EventHandler closed = (sender, argument) => cancellation.Cancel();
                    dialog.Dispatcher.Invoke(() => { if (dialog.IsOpen) dialog.Closed += closed; else cancellation.Cancel(); });
                    string state = "";
                    try
                    {
                        _coordinator.RunExclusiveLoginTestAsync(async () => { state = await probe(cancellation.Token).ConfigureAwait(false); }).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) { return (false, "登录测试已取消。", ""); }
                    catch (InvalidDataException error) { return (false, error.Message, ""); }
                    catch (InvalidOperationException error) { return (false, error.Message, ""); }
                    catch (Exception error) { return (false, "登录测试未完成（" + error.GetType().Name + "），请查看本次日志。", ""); }
                    finally { dialog.Dispatcher.Invoke(() => dialog.Closed -= closed); }
                    if (state == "login_verified") return (true, "", "");
                    return (false, OfficialLoginStates.Label(state), blocker != null && blocker(state)
                        ? "“登录失效后自动恢复”无法自行处理此情况；请按提示在" + settings.AccountName + "的浏览器中完成后重新测试。" : "");
                }
            }
            /// <summary>
            /// An account of the parallel group has its dedicated browser started in the
            /// background, so its lane can log in when the group runs. When that cannot be done, or
            /// the account is gone, the request is withdrawn and the caller logs the account in
            /// another way. Settings without the request are left alone.
            /// </summary>
            private void ProcessParallelLoginBootstrap(OfficialLoginSettings settings)
            {
                if (!settings.ParallelLoginBootstrapRequested) return;
                try
                {
                    OfficialAccountProfile profile = OfficialAccountProfile.List(new OfficialQueryStateStore(_store.DataDirectory).Load()).FirstOrDefault(p => p.Id == settings.AccountId);
                    if (profile == null) settings.ParallelLoginBootstrapRequested = false;
                    else if (profile.ManagedBrowser) new OfficialManagedBrowser(_store.DataDirectory, profile.BrowserKind).Ensure(profile.Id, false, false);
                }
                catch (Exception) { settings.ParallelLoginBootstrapRequested = false; }
            }
            /// <summary>
            /// Queues the action's automatic login test for the account, pinned to it with account
            /// failover off, as the settings page's test runs it. A verified login is reported to
            /// the coordinator; the outcome goes to the status line under the settings' account name.
            /// </summary>
            private void DispatchOfficialLoginForProfile(OfficialLoginSettings settings, OfficialAccountProfile profile, OfficialQueryState state)
            {
                OfficialQuerySettings login = state.Settings.Copy();
                login.DefaultAccountId = profile.Id;
                login.AutoAccountFailover = false;
                QueueBackgroundTask(() =>
                {
                    string result = "";
                    _coordinator.RunExclusiveLoginTestAsync(async diagnostics => { result = await ActionEntry.TestAutomaticLoginAsync(_context, _store, _loginRecovery, login, state.Job, null, CancellationToken.None, diagnostics).ConfigureAwait(false); }).GetAwaiter().GetResult();
                    if (result == "login_verified") _coordinator.ReportAccountLoginSuccess(profile);
                    Dispatcher.BeginInvoke(new Action(() => { if (!_closed) SetStatus(settings.AccountName + "：" + OfficialLoginStates.Label(result), result != "login_verified"); }));
                });
            }
            /// <summary>
            /// Saves the login configuration the dialog holds, the one body behind the settings
            /// window's 保存, the account editor's saves and the login test. With saveAccounts the
            /// chosen drafts (every draft when selected is null) go into the stored accounts, all
            /// under the browser mode of browserMode or, when null, of the form; a typed password
            /// goes to Windows Credential Manager. With settings the query settings are saved too.
            /// Returns null once saved, closing the dialog if asked, and otherwise the message to
            /// show.
            /// </summary>
            private string SaveLoginConfiguration(FormDialog dialog, bool saveAccounts, OfficialQuerySettings settings, ComboBox browserMode,
                Func<LoginProfileDraft, bool> selected, bool closeOnSuccess)
            {
                if (dialog.CaptureLoginDraft != null) dialog.CaptureLoginDraft();
                string browser = (browserMode == null ? dialog.Value("browserMode") : browserMode.SelectedItem as string) == "Edge" ? "msedge" : "chrome";
                List<LoginProfileDraft> drafts = saveAccounts ? dialog.LoginDrafts.Where(selected ?? (draft => true)).ToList() : new List<LoginProfileDraft>();
                try
                {
                    lock (_settingsLock)
                    {
                        if (drafts.Count > 0)
                            new OfficialQueryStateStore(_store.DataDirectory).Update(state =>
                                OfficialAccountProfile.SaveEditorProfiles(state, drafts.Select(draft => draft.Profile.Copy()).ToList(), browser));
                        foreach (LoginProfileDraft draft in drafts.Where(draft => !string.IsNullOrEmpty(draft.Password)))
                            new OfficialLoginCredentialStore(_store.DataDirectory, draft.Profile.Id).Save(
                                new OfficialLoginCredential { AccountType = draft.Type, Account = draft.Account, Password = draft.Password });
                        if (settings != null)
                        {
                            settings.BrowserMode = browser;
                            _coordinator.SaveSettings(settings);
                        }
                    }
                }
                catch (InvalidDataException error) { return error.Message; }
                catch (Exception error) { return "登录配置保存失败（" + error.GetType().Name + "），请核对后重试。"; }
                if (closeOnSuccess) dialog.Close();
                return null;
            }

            /// <summary>
            /// The settings page's account editor: writing the shown fields into a draft, freeing
            /// the default account's old binding, and saving one draft. The rules themselves are
            /// OfficialAccountProfile's.
            /// </summary>
            private static class AccountProfileEditor
            {
                /// <summary>
                /// chromeProfiles keeps, by account id, the manual bindings set aside while
                /// editing; a draft that is not there is skipped.
                /// </summary>
                internal static void CaptureProfileDraft(List<LoginProfileDraft> drafts, string profileId, string name, string environment, bool managed, bool enabled, Dictionary<string, string> chromeProfiles)
                {
                    LoginProfileDraft draft = drafts.FirstOrDefault(item => item.Profile.Id == profileId);
                    if (draft != null) draft.Profile.CaptureEditorFields(name, environment, managed, enabled, chromeProfiles);
                }
                internal static bool EnsureLegacyManagedBinding(List<LoginProfileDraft> drafts, string profileId, string name, Dictionary<string, string> chromeProfiles)
                {
                    LoginProfileDraft draft = drafts.FirstOrDefault(item => item.Profile.Id == profileId);
                    return draft != null && draft.Profile.ReleaseLegacyBinding(name, chromeProfiles);
                }
                /// <summary>
                /// Saves the first selected draft through SaveLoginConfiguration and describes the
                /// result: the saved profile; the login settings a test runs with, carrying the
                /// typed account or, with no password typed, the saved one (the draft's own when
                /// none can be read); and whether the dialog stays open because the account's dedicated browser
                /// is still to be set up.
                /// </summary>
                internal static AccountSaveResult SaveProfileFromEditor(FormDialog dialog, ComboBox browserMode, Func<LoginProfileDraft, bool> selected)
                {
                    PatentWindow owner = (PatentWindow)dialog.Owner;
                    if (dialog.CaptureLoginDraft != null) dialog.CaptureLoginDraft();
                    LoginProfileDraft draft = dialog.LoginDrafts.FirstOrDefault(selected);
                    if (draft == null) return new AccountSaveResult { Message = "请先选择要保存的账号。" };
                    string problem = owner.SaveLoginConfiguration(dialog, true, null, browserMode, item => ReferenceEquals(item, draft), false);
                    if (problem != null) return new AccountSaveResult { Message = problem };
                    string directory = owner._store.DataDirectory;
                    bool typed = !string.IsNullOrEmpty(draft.Password);
                    string type = draft.Type, account = draft.Account;
                    if (!typed)
                    {
                        OfficialLoginCredential saved = null;
                        try { saved = new OfficialLoginCredentialStore(directory, draft.Profile.Id).Read(); }
                        catch (Exception) { }
                        if (saved != null) { type = saved.AccountType; account = saved.Account; saved.Password = ""; }
                    }
                    OfficialAccountProfile profile = draft.Profile.Copy();
                    bool setup = profile.ManagedBrowser && !Directory.Exists(new OfficialManagedBrowser(directory, profile.BrowserKind).ProfileDirectory(profile.Id));
                    return new AccountSaveResult
                    {
                        Success = true,
                        CredentialChanged = type != draft.Type || account != draft.Account,
                        Message = setup ? "账号已保存；请在即将打开的专用浏览器中安装并连接扩展。" : typed ? "账号已保存，密码保存在Windows凭据管理器。" : "账号已保存，沿用已保存的密码。",
                        Profile = profile,
                        LoginSettings = new OfficialLoginSettings(directory, new OfficialAccountOptions { AccountId = profile.Id, AccountName = profile.Name, LoginType = type },
                            account, dialog.Value("accountQueryMode") == "多账号并行", dialog.ParallelLoginAccountIds, profile),
                        KeepConfigurationDialog = setup,
                        ReusingSavedPassword = !typed
                    };
                }
            }

            /// <summary>
            /// What saving the account editor did: on failure only Message is set; on success the
            /// saved profile and login settings, and whether the dialog stays open for browser setup.
            /// CredentialChanged is set when, with no password typed, the login type or account
            /// differs from the saved credential's, which stays as it was.
            /// </summary>
            private sealed class AccountSaveResult
            {
                public bool Success;
                public bool CredentialChanged;
                public string Message = "";
                public OfficialAccountProfile Profile;
                public OfficialLoginSettings LoginSettings;
                public bool KeepConfigurationDialog;
                public bool ReusingSavedPassword;
            }
        }
    }
}
