/*
 * Turns one official-lookup progress snapshot into the window's compact queue display, and checks,
 * before a new lookup starts, whether an unfinished one must be replaced.
 * RenderCompactQueryProgress builds the status line, tooltip, progress bar, icon, result counts
 * and the visibility of the pause, resume, cancel and login-recovery buttons from the snapshot.
 * When the task table is shown, it also refreshes that table. CanStartNewQueryAsync reads progress
 * off the UI thread and, for an active job, asks through a modeless dialog before cancelling it.
 * It then waits for the window's _refreshing flag to clear. ShowFailureForSelection opens the task
 * view for the selected patent.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
public sealed partial class PatentWindow : Window
        {
            void RenderCompactQueryProgress(OfficialQueryProgress p)
            {
                // A null snapshot leaves every control exactly as the previous call set it.
                if (p == null) return;
                RenderAccountProgress(p);
                _progressDisplayClock.Restart();
                // The incident key is the job id plus the reason, so the setup guide opens once
                // per blocked job: later snapshots of the same block do not reopen it, but a new
                // job blocked the same way does.
                if (p.Status == "blocked" && p.BlockReason == "managed_browser_setup_required" && _extensionSetupIncident != p.JobId + ":" + p.BlockReason)
                {
                    _extensionSetupIncident = p.JobId + ":" + p.BlockReason;
                    ShowExtensionSetupGuide(this, null);
                }
                // The skipped count adds both kinds, so 3 cached plus 1 other skip shows as 跳过 4.
                string core = TaskStatus(p) + " · " + p.Completed + "/" + p.Total + " · 成功 " + p.Succeeded + " · 失败 " + p.Failed + " · 跳过 " + (p.SkippedCached + p.SkippedOther);
                if (p.Unknown > 0) core += " · 人工待核实 " + p.Unknown;
                foreach (OfficialAccountProgress a in p.Accounts) core += "\n" + a.Name + " · " + AccountPhaseLabel(a.Stage);
                if (p.ElapsedSeconds.HasValue) core += "\n" + QueryTimingText(p, 0d);
                if (!string.IsNullOrEmpty(p.CurrentApplicationNumber))
                {
                    PatentRecord r = _ledger == null ? null : Find(_ledger, p.CurrentApplicationNumber);
                    core += "\n当前：" + ((r == null || string.IsNullOrEmpty(r.Title)) ? p.CurrentApplicationNumber : r.Title) + " · " + PhaseLabel(p.CurrentStage);
                }
                else core += "\n当前：— · 阶段：" + (p.Status == "blocked" ? "已暂停，等待处理" : "等待");
                // The estimate is shown as hours, minutes and seconds, so 3725 seconds appears as
                // 01:02:05 together with the number of samples behind it.
                if (p.EstimatedRemainingSeconds.HasValue) core += " · 预计剩余 " + TimeSpan.FromSeconds(p.EstimatedRemainingSeconds.Value).ToString("hh\\:mm\\:ss") + "（" + p.DurationSampleCount + "个有效样本）";
                if (p.Status == "blocked") core += p.BlockUntilUtc.HasValue ? ("\n官网等待至：" + p.BlockUntilUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")) : "";
                // The tooltip carries the full multi-line text, and for a blocked job the readable
                // block reason is appended.
                _queueStatus.ToolTip = core + "\n" + (p.Status == "blocked" ? QueryBlockedText(p.BlockReason) : "");
                string headline = TaskStatus(p);
                // Line breaks are flattened to spaces so the blocked reason fits the single-line
                // status text.
                string reason = p.Status == "blocked" ? QueryBlockedText(p.BlockReason).Replace("\r", " ").Replace("\n", " ") : "";
                string accountText = AccountProgressText(p, DateTime.UtcNow);
                _queueStatus.Text = p.Status == "blocked"
                    ? ((p.FeesOnly ? "快速费用 · " : "") + reason + (accountText.Length > 0 ? " · " + accountText : ""))
                    : (headline + (string.IsNullOrEmpty(p.CurrentApplicationNumber) ? "" : " · " + p.CurrentApplicationNumber + " · " + PhaseLabel(p.CurrentStage)));
                // The maximum is at least 1 and the value is clamped to Total; a job with Total 0
                // gets a bar from 0 to 1 with value 0, and the bar is also collapsed below.
                _queueProgress.Maximum = Math.Max(1, p.Total);
                _queueProgress.Value = Math.Min(p.Completed, p.Total);
                RenderQueryTiming(p);
                _queueProgress.Visibility = QueryIsActive(p) && p.Total > 0 ? Visibility.Visible : Visibility.Collapsed;
                _queueIcon.Content = UiIcon(p.Status == "blocked" ? "warning" : QueryIsActive(p) ? "clock" : "check", 16d, null);
                _queueIcon.SetResourceReference(Control.ForegroundProperty, p.Status == "blocked" ? "Warning" : "Muted");
                _queueResults.Text = "成功 " + p.Succeeded + " · 失败 " + p.Failed + " · 待核实 " + p.Unknown + " · 跳过 " + (p.SkippedCached + p.SkippedOther);
                // This runs after the status text is first set, so finished or cancelled jobs
                // replace it with a short summary.
                if (p.Status == "completed" || p.Status == "cancelled") _queueStatus.Text = TaskStatus(p) + " · 共 " + p.Total + " 件";
                _pauseQueryButton.Visibility = new[] { "running", "pausing" }.Contains(p.Status) ? Visibility.Visible : Visibility.Collapsed;
                _pauseQueryButton.IsEnabled = p.Status == "running";
                _resumeQueryButton.Visibility = new[] { "paused", "blocked", "interrupted" }.Contains(p.Status) ? Visibility.Visible : Visibility.Collapsed;
                _resumeQueryButton.Content = QueryResumeLabel(p);
                _cancelQueryButton.Visibility = new[] { "running", "pausing", "paused", "blocked", "interrupted", "cancelling" }.Contains(p.Status) ? Visibility.Visible : Visibility.Collapsed;
                _cancelQueryButton.IsEnabled = p.Status != "cancelling";
                _cancelQueryButton.Content = p.Status == "cancelling" ? "正在取消…" : "取消任务";
                _configureLoginButton.Visibility = (p.BlockReason == "login_not_configured" || p.BlockReason == "credentials_unreadable" || p.BlockReason == "login_disabled") ? Visibility.Visible : Visibility.Collapsed;
                _openLoginPageButton.Visibility = (OfficialLoginStates.IsAuthentication(p.BlockReason) || p.BlockReason == "manual_verification" || p.BlockReason == "credentials_rejected" || p.BlockReason == "login_timeout" || p.BlockReason == "login_environment_rejected") ? Visibility.Visible : Visibility.Collapsed;
                OfficialQueryJob latest = _coordinator == null ? null : _coordinator.LatestJob;
                // Failed items count toward an authentication pause only when the coordinator's
                // latest job is the job in this snapshot, so items from another job cannot show
                // the retry button.
                bool itemAuthPaused = latest != null && latest.Id == p.JobId && latest.Items.Any(i => i.Status == "failed" && OfficialLoginStates.CanRetryItem(i.ResultCode, i.AuthenticationTrigger));
                _retryAuthenticationButton.Visibility = p.Status == "blocked" && (itemAuthPaused || OfficialLoginStates.IsAuthentication(p.BlockReason) || (OfficialLoginStates.Values.Contains(p.BlockReason) && new[] { "login_failed", "credentials_rejected", "manual_verification", "login_timeout", "login_not_configured", "credentials_unreadable", "login_disabled" }.Contains(p.BlockReason))) ? Visibility.Visible : Visibility.Collapsed;
                UpdateCompactTaskAction();
                UpdateTaskOverview(p, core);
                CheckDiagnosticWarning();
                _failureLogButton.Visibility = p.Failed > 0 || p.Unknown > 0 || p.Status == "blocked" ? Visibility.Visible : Visibility.Collapsed;
                // While _diagnosing is set, the session hint is left untouched so diagnostic
                // output is not overwritten.
                if (!_diagnosing) _sessionHint.Text = p.Status == "blocked" ? QueryBlockedText(p.BlockReason) : p.Status == "none" ? "未启动查询；打开窗口、筛选和查看详情不会请求官网。" : p.Status == "paused" ? "未完成队列已保留，可继续剩余任务。" : "";
                if (_showQueryTasks && _queueTable != null && _coordinator != null)
                {
                    RenderQueueSnapshot(_coordinator.LatestJob);
                    // Task details reload only when the completed count changes, not on every
                    // progress tick.
                    if (p.Completed != _lastQueueTextCompleted)
                    {
                        _lastQueueTextCompleted = p.Completed;
                        LoadQueryTaskDetailsAsync();
                    }
                }
                UpdateSmartQueryButton();
            }
            async Task<bool> CanStartNewQueryAsync()
            {
                if (_coordinator == null) return false;
                OfficialQueryProgress status;
                // Any failure while reading progress aborts the start and creates no task.
                try { status = await Task.Run(() => _coordinator.GetProgress()); }
                catch { SetStatus("查询任务读取失败，未创建任务。", true); return false; }
                // Only none, completed and cancelled jobs let a new lookup start without asking.
                if (status.Status != "none" && status.Status != "completed" && status.Status != "cancelled")
                {
                    var dialog = NewDialog("替换当前查询任务？");
                    // When the task window is open, the dialog is owned by it so it appears over
                    // that window.
                    if (_taskWindow != null && _taskWindow.IsVisible) dialog.Owner = _taskWindow;
                    dialog.SetSubmitText("取消旧任务并开始");
                    dialog.SetCancelText("保留原任务");
                    dialog.AddInfo("当前任务：" + TaskStatus(status) + "，已完成 " + status.Completed + " / " + status.Total + " 件。\n将结束旧任务并开始本次选择的查询。已保存的官网结果、缴费记录和备注会保留；结果不明的请求仍保留待核实记录。");
                    var answer = new TaskCompletionSource<bool>();
                    // The TaskCompletionSource turns the modeless dialog's callback into something
                    // awaitable; TrySetResult ignores any later callback.
                    dialog.ShowModeless(accepted => answer.TrySetResult(accepted));
                    // Declining the dialog, or the window closing while it was open, keeps the old
                    // job and refuses the start.
                    if (!await answer.Task || _closed) return false;
                    SetStatus("正在结束旧任务，完成后自动开始本次查询…", false);
                    try
                    {
                        // The old job gets up to 150 seconds to cancel. After that, the window's
                        // own refresh gets up to 30 more seconds, checked every 50 ms, before
                        // giving up.
                        await _coordinator.CancelForReplacementAsync(status.JobId, TimeSpan.FromSeconds(150));
                        var waitClock = Stopwatch.StartNew();
                        while (_refreshing && !_closed && waitClock.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(50);
                        if (_closed) return false;
                        // If the refresh is still running after the wait, no new lookup is started
                        // and the user is told to try again.
                        if (_refreshing) { SetStatus("旧任务界面仍在收尾，未启动新任务，请稍后重试。", true); return false; }
                    }
                    catch (Exception exception) { if (!_closed) SetStatus(exception.Message, true); return false; }
                }
                return true;
            }
            void ShowFailureForSelection()
            {
                PatentRecord selected = SelectedRecord();
                if (selected == null) { SetStatus("请先选择一件专利。", false); return; }
                // The selected application number is turned into the diagnostics key so the task
                // view can show that patent's failures.
                ShowQueryTasks(2, null, _diagnostics.PatentKey(selected.ApplicationNumber));
            }
        }
    }
}
