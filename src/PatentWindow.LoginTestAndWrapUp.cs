/*
 * Loads browser profiles into the login dialog, starts account browser preparation, runs a single
 * login test, and waits for background work before login data is cleared. Profile reading runs off
 * the UI thread, and the results are merged into profileLists only while the dialog is still
 * visible. Login and TestSelectedLogin refuse to start while the window's busy flags or the
 * coordinator's worker are active. The test holds _refreshing and _loginTestCancellation for its
 * whole run and clears both in finally. FinishBackgroundWorkAsync waits for the coordinator,
 * manual observation and the backup tasks in turn, and clears token and user type only after all
 * of them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            #region Login and profiles

            internal sealed partial class LoginDialogSession
            {
                internal async Task LoadProfilesAsync()
                {
                    // Browsers are read one after another, and a failure for one does not stop the
                    // other.
                    foreach (var browser in new[] { "chrome", "msedge" })
                    {
                        try
                        {
                            var names = await Task.Run(() => OfficialManagedBrowser.ExistingProfiles(browser));
                            // The dialog may close during the await; returning here also skips the
                            // remaining browser.
                            if (!dialog.IsVisible) return;
                            capture();
                            // Names with an existing key overwrite that entry, and entries not
                            // returned are kept.
                            foreach (var pair in names) profileLists[browser][pair.Key] = pair.Value;
                            show();
                        }
                        catch
                        {
                            // Only the hint changes on failure, so bindings already in
                            // profileLists survive.
                            if (dialog.IsVisible) hint.Text = OfficialManagedBrowser.DisplayName(browser) + "个人资料列表暂时无法读取；已有绑定保留。";
                        }
                    }
                }

                internal async void Login()
                {
                    // Blocks while a browser is being prepared, a refresh or diagnosis runs, a
                    // login test is pending, or the coordinator worker is active.
                    if (owner._preparingBrowser || owner._refreshing || owner._diagnosing || owner._loginTestCancellation != null || owner._coordinator.WorkerActive)
                    {
                        hint.Text = "请先等待当前任务结束。";
                        return;
                    }
                    capture();
                    // First throws if no draft matches LoginProfileId; in an async void method
                    // that exception is not caught here.
                    var profile = dialog.LoginDrafts.First(draft => draft.Profile.Id == dialog.LoginProfileId).Profile;
                    if (!profile.ManagedBrowser)
                    {
                        hint.Text = "此账号使用已有手动环境；需要自动创建时请勾选上方自动模式。";
                        return;
                    }
                    await owner.PrepareAccountBrowserAsync(dialog, profile, choices, hint);
                }

                internal async void TestSelectedLogin()
                {
                    // Like Login, the test is refused before anything is saved while a browser is
                    // being prepared, a refresh or diagnosis runs, a test is pending, or the
                    // coordinator worker is active.
                    if (owner._preparingBrowser || owner._refreshing || owner._diagnosing || owner._coordinator.WorkerActive) { hint.Text = "当前任务或手动观察仍在执行，请先暂停并等待结束。"; return; }
                    if (owner._loginTestCancellation != null) { hint.Text = "已有登录测试正在执行。"; return; }
                    // The dialog's edits are saved before the test so the coordinator reads the
                    // current configuration.
                    var saveError = owner.SaveLoginConfiguration(dialog, true, null, null, null, false);
                    if (saveError != null) { hint.Text = saveError; return; }
                    owner._loginTestCancellation = new CancellationTokenSource();
                    var cancellation = owner._loginTestCancellation;
                    // Closing the dialog cancels the running test through this token.
                    EventHandler closing = (sender, e) => cancellation.Cancel();
                    dialog.Closed += closing;
                    // Setting _refreshing blocks Login and further tests until the finally block
                    // clears it.
                    owner._refreshing = true;
                    try
                    {
                        var settingsNow = owner._coordinator.LoadSettings();
                        // The test is pinned to the selected account with failover off, so another
                        // account cannot stand in for a failed login.
                        settingsNow.DefaultAccountId = dialog.LoginProfileId;
                        settingsNow.AutoAccountFailover = false;
                        var testProfile = dialog.LoginDrafts.First(draft => draft.Profile.Id == dialog.LoginProfileId).Profile.Copy();
                        var job = owner._coordinator.ReadJob();
                        await owner._coordinator.RunExclusiveLoginTestAsync(async runDiagnostics =>
                        {
                            cancellation.Token.ThrowIfCancellationRequested();
                            var state = await ActionEntry.TestAutomaticLoginAsync(owner._context, owner._store, owner._loginRecovery, settingsNow, job, ReportLoginPhase, cancellation.Token, runDiagnostics).ConfigureAwait(false);
                            // ConfigureAwait(false) may leave this callback off the UI thread, so
                            // the hint update is posted to the dispatcher.
                            owner.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (!dialog.IsVisible) return;
                                hint.Text = state == "login_verified" ? "登录验证成功；原只读请求已确认认证有效。" : OfficialLoginStates.Label(state);
                                if (testProfile.ManagedBrowser && new[] { "managed_browser_setup_required", "browser_disconnected" }.Contains(state))
                                    owner.ShowExtensionSetupGuide(dialog, testProfile.BrowserKind);
                            }));
                        });
                    }
                    catch (OperationCanceledException) { hint.Text = "登录测试已取消。"; }
                    catch (InvalidDataException ex) { hint.Text = ex.Message; }
                    catch (Exception ex)
                    {
                        // Only the exception type name is shown; the message is not.
                        hint.Text = "登录测试未完成（" + ex.GetType().Name + "），请查看本次日志。";
                    }
                    finally { owner._refreshing = false; dialog.Closed -= closing; cancellation.Dispose(); owner._loginTestCancellation = null; owner.UpdateQueryProgress(); }
                }
            }

            #endregion
            #region Query, queue, parallel, backup

            internal async Task FinishBackgroundWorkAsync()
            {
                if (_coordinator != null)
                {
                    // Waits in three-minute slices and loops until the coordinator reports idle,
                    // with no overall limit.
                    while (!await _coordinator.WaitForIdleAsync(TimeSpan.FromMinutes(3)))
                    {
                    }
                }
                if (_manualObservation != null)
                {
                    try
                    {
                        // A failure of manual observation is swallowed so shutdown still reaches
                        // the backups.
                        await _manualObservation;
                    }
                    catch
                    {
                    }
                }
                await _backupWork;
                await _automaticBackupWork;
                await _finalLayoutSave;
                if (!_backupRestored) await RunAutomaticBackupAsync(true);
                // Token and user type are cleared last, after every backup task has finished.
                _token.Clear();
                _userType.Clear();
            }

            #endregion
        }
    }
}
