/*
 * Runs the background annual-fee check and turns the local ledger's reminders into grouped
 * notices. RunAutomaticAsync passes RunAutomaticCoreAsync four callbacks: one that builds the
 * official-query coordinator, one that runs the query, one that shows the notice on the UI thread,
 * and one that reports whether a job is waiting to resume. RunAutomaticCoreAsync holds an
 * exclusive lock file, decides from the input flag and the last check time whether to query, then
 * passes any problem text to NotifyLocalRisksAsync. Reminders taken from the store are claimed,
 * confirmed only after the notice reports it was shown, and released otherwise; Scan follows the
 * same rule through a host procedure. ResolveDataDirectory picks the ledger folder and copies a
 * legacy ledger into the platform folder when the new one is absent. PatentWindow.ShowAutomaticNotice
 * at the end builds that notice window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PatentRuntime {
    public static partial class ProgramCore {
        public static partial class ActionEntry {
            /// <summary>
            /// Looks for RunSpAsync(string, IDictionary) on each interface the native context
            /// implements and, when it is declared to return a Task&lt;IDictionary&lt;string,
            /// object&gt;&gt;, calls it and returns its task; otherwise it tries the next interface
            /// without calling it, and if none fits, the synchronous RunSp runs on the thread pool.
            /// </summary>
            internal static Task<IDictionary<string, object>> RunSpCompatAsync(IStepContext context,
                string name, IDictionary<string, object> args) {
                foreach (var contract in context.NativeContext.GetType().GetInterfaces()) {
                    var method = contract.GetMethod("RunSpAsync", new[] { typeof(string),
                        typeof(IDictionary<string, object>) });
                    if (method == null) continue;
                    if (!typeof(Task<IDictionary<string, object>>).IsAssignableFrom(method.ReturnType)) continue;
                    var awaitable = method.Invoke(context.NativeContext, new object[] { name, args });
                    var task = awaitable as Task<IDictionary<string, object>>;
                    if (task != null) return task;
                }
                return Task.Run(() => context.RunSp(name, args));
            }
            /// <summary>
            /// The queryHold callback must run before the query callback, because it creates the
            /// coordinator and sets resumePending, which the later callbacks read;
            /// RunAutomaticCoreAsync calls them in that order.
            /// </summary>
            private static Task<string> RunAutomaticAsync(PatentStore store, IStepContext context,
                string input, Dispatcher dispatcher) {
                return Task.Run(async () => {
                    OfficialQueryCoordinator coordinator = null;
                    bool resumePending = false;
                    var panelTasks = new List<Task<string>>();
                    string result = null;
                    Exception failure = null;
                    try {
                        result = await RunAutomaticCoreAsync(store, input,
                            () => {
                                // Built on each hold check, so the coordinator and the login
                                // recovery share the store's data folder; every query the
                                // coordinator issues gets this recovery object on its request
                                // context.
                                var recovery = new OfficialLoginRecovery(context, store.DataDirectory);
                                coordinator = new OfficialQueryCoordinator(store,
                                    async (number, options, cancellation) => {
                                        options.RequestContext.LoginRecovery = recovery;
                                        return await QueryOfficialAsync(context, number, "", "", cancellation,
                                            options, store, null).ConfigureAwait(false);
                                    });
                                // A running worker blocks a new query. A resumable job returns an
                                // empty hold so the core resumes it, and an unfinished job that
                                // cannot resume returns a message sending the user to the task
                                // center.
                                if (coordinator.WorkerActive) return "官网查询正在进行";
                                resumePending = coordinator.CanResumeInBackground();
                                if (resumePending) return "";
                                var job = coordinator.ReadJob();
                                return job != null && new[] { "running", "paused", "pausing", "blocked",
                                    "interrupted", "cancelling" }.Contains(job.Status)
                                    ? "官网查询尚未完成，请到任务中心处理" : "";
                            },
                            () => coordinator.RunInBackgroundAsync(resumePending),
                            (summary, settings, theme) => {
                                Task<bool> showing = null;
                                // The notice is created on the UI thread; its open-panel callback
                                // records each opened window's task so the run can wait for those
                                // windows before it finishes.
                                dispatcher.Invoke(new Action(() => showing = PatentWindow.ShowAutomaticNotice(
                                    summary, settings, theme, () => panelTasks.Add(OpenWindowAsync(store,
                                    context, dispatcher)), false)));
                                return showing;
                            },
                            () => resumePending).ConfigureAwait(false);
                    } catch (Exception exception) {
                        failure = exception;
                    }
                    // Opened windows are awaited even when the core failed, and only then is the
                    // failure rethrown with its original stack trace.
                    if (panelTasks.Count > 0) await Task.WhenAll(panelTasks).ConfigureAwait(false);
                    if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
                    return result;
                });
            }
            internal static async Task<string> RunAutomaticCoreAsync(PatentStore store, string input,
                Func<string> queryHold, Func<Task<OfficialQueryProgress>> query,
                Func<string, PatentAutomaticSettings, string, Task<bool>> notify,
                Func<bool> resumePending = null) {
                // The lock file is opened with FileShare.None and stays open for the whole run,
                // including the notice, so a second scan over the same folder cannot open it and
                // returns the busy message instead of querying or claiming reminders twice.
                Directory.CreateDirectory(store.DataDirectory);
                FileStream gate;
                try {
                    gate = new FileStream(Path.Combine(store.DataDirectory, "automatic-scan.lock"),
                        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                } catch (IOException) {
                    return "已有后台检测正在运行";
                }
                using (gate) {
                    var ledger = store.Load();
                    var settings = ledger.Settings.Automatic ?? new PatentAutomaticSettings();
                    if (!settings.Enabled || ledger.Patents.Count == 0) return "";
                    var now = DateTime.UtcNow;
                    // Only the two smart flags can skip the query. --smart-interval skips while
                    // the last check plus at least one hour is still ahead: with Hours 0 and a
                    // last check at 10:00 UTC, a run at 10:30 skips. --smart-startup skips if a
                    // check already ran on today's local date, and any other input always queries.
                    bool shouldQuery = !(input == "--smart-interval" && ledger.LastAutoCheckAtUtc.HasValue
                            && ledger.LastAutoCheckAtUtc.Value.AddHours(
                                    Math.Max(1, settings.Hours)) > now)
                        && !(input == "--smart-startup" && ledger.LastAutoCheckAtUtc.HasValue
                            && ledger.LastAutoCheckAtUtc.Value.ToLocalTime().Date == DateTime.Today);
                    string problem = "";
                    bool attempted = false;
                    try {
                        // queryHold runs even when no query is due, because a non-empty hold
                        // message becomes the problem text. A pending resume forces a query even
                        // when the flags would skip it.
                        var busy = queryHold();
                        if ((shouldQuery || (resumePending != null && resumePending())) &&
                            string.IsNullOrEmpty(busy)) {
                            attempted = true;
                            var queryResult = await query().ConfigureAwait(false);
                            // Only a completed query records the check time, so a blocked run
                            // leaves the interval open and the next smart run tries again.
                            if (queryResult.Status == "completed")
                                store.Update(l => l.LastAutoCheckAtUtc = DateTime.UtcNow);
                            else problem = "后台核查未完成：" + AutomaticBlockText(
                                queryResult.BlockReason) + "。请到任务中心处理。";
                        } else problem = busy;
                    } catch {
                        // Any exception from the hold check or the query is turned into a fixed
                        // message, so the local reminders are still shown.
                        problem = "后台核查失败，本地台账已保留。请到任务中心查看原因。";
                    }
                    // Once a query was attempted, the notice lists the current status of every
                    // patent instead of newly due reminders, and a non-empty problem is forced to
                    // show. A notice failure is wrapped so the caller learns that reminders stay
                    // pending.
                    try { await NotifyLocalRisksAsync(store, problem, attempted && problem.Length > 0, notify, attempted).ConfigureAwait(false); }
                    catch (Exception exception) { throw new InvalidOperationException("本地风险提醒未能显示，已保留待提醒状态，请打开台账查看。", exception); }
                    return problem;
                }
            }

            /// <summary>
            /// Kept out of RunAutomaticCoreAsync so that compiling the headless run never loads
            /// the window type: a host without WPF (the Mono stand-in) can then run --smart-auto.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private static string AutomaticBlockText(string code) { return PatentWindow.AutomaticBlockReason(code); }

            private static async Task NotifyLocalRisksAsync(PatentStore store, string problem, bool showProblem,
                Func<string, PatentAutomaticSettings, string, Task<bool>> notify, bool currentStatus = false) {
                // Reloaded so that anything the query just wrote, such as the check time, is
                // reflected.
                var ledger = store.Load();
                var settings = ledger.Settings.Automatic ?? new PatentAutomaticSettings();
                if (!settings.Enabled || !settings.Notify) return;
                // In current-status mode, reminders are built from every patent without being
                // claimed, so nothing is confirmed or released. Otherwise TakeDueAlerts claims the
                // due reminders, and this method must then confirm or release them.
                var alerts = currentStatus
                    ? ledger.Patents.Select(p => PatentStore.CreateReminder(p, DateTime.Today,
                        ledger.Settings)).Where(a => a != null).ToList()
                    : store.TakeDueAlerts(DateTime.Today);
                // In current-status mode a notice is always shown, and it falls back to a line
                // saying no record is urgent.
                if (alerts.Count == 0 && !showProblem && !currentStatus) return;
                var summary = BuildAlertSummary(alerts);
                if (currentStatus && summary.Length == 0)
                    summary = "当前台账暂无达到紧急或最高提醒条件的记录。";
                // The ledger may lag the official portal, so the notification must
                // not assert a payment status directly.
                if (summary.Length > 0) summary += "\n依据本地台账提醒，当前官网缴费状态仍需核实。";
                // The problem is appended even when showProblem is false, so a busy message still
                // appears alongside any reminders.
                if (!string.IsNullOrEmpty(problem)) summary += (summary.Length > 0 ? "\n" : "") + problem;
                bool delivered = false;
                try {
                    delivered = await notify(summary, settings, ledger.Settings.ThemeMode).ConfigureAwait(false);
                    // A notice that reports it was not shown counts as a failure: the exception
                    // skips confirmation, and the finally block returns the claims so a later run
                    // can show them.
                    if (!delivered) throw new InvalidOperationException("提醒窗口未显示。");
                    if (!currentStatus) store.ConfirmAlertClaims(alerts);
                } finally {
                    // Claims are released only when delivery never succeeded, whether notify
                    // returned false or threw.
                    if (!currentStatus && !delivered && alerts.Count > 0) store.ReleaseAlertClaims(alerts);
                }
            }

            /// <summary>
            /// Produces one line per group; reminders that are not critical, urgent or overdue are
            /// dropped, and an empty list yields an empty string.
            /// </summary>
            internal static string BuildAlertSummary(IList<PatentAlert> alerts) {
                var lines = new List<string>();
                // Reminders are ranked penalty-started, then overdue, critical and urgent, then by
                // days remaining. GroupBy keeps the order in which each group first appears, so
                // the lines follow that ranking. Reminders share a line only when every keyed
                // field matches, so reminders due in 5 and 6 days get separate lines.
                foreach (var group in alerts.Where(a => a.Level == "critical" || a.Level == "urgent" || a.Level == "overdue")
                    .OrderBy(a => a.ReminderKind == "penalty_started" ? 0
                        : a.Level == "overdue" ? 1 : a.Level == "critical" ? 2 : 3)
                    .ThenBy(a => a.DaysRemaining)
                    .GroupBy(a => new { a.Level, a.ReminderKind, a.DaysRemaining, a.ThresholdDays,
                        a.Basis, a.ManualPaymentPending, a.NeedsVerification,
                        a.PenaltyDaysRemaining })) {
                    var sample = group.First();
                    // A critical reminder with ThresholdDays 7 gets the ≤7-day top prefix;
                    // penalty-started and overdue reminders share the top prefix without a
                    // threshold.
                    string prefix = sample.ReminderKind == "penalty_started" || sample.Level == "overdue"
                        ? "【最高·重点】" : sample.Level == "critical"
                        ? "【最高·≤" + sample.ThresholdDays + "天】"
                        : "【紧急·≤" + sample.ThresholdDays + "天】";
                    // DaysRemaining is negative once the date has passed and is negated for
                    // display: -3 reads as a tier that started 3 days ago, and 0 reads as starting
                    // today.
                    string status = sample.ReminderKind == "penalty_started"
                        ? "已进入滞纳金档位" + (sample.DaysRemaining == 0 ? "（今天开始）"
                            : "（本档已开始 " + (-sample.DaysRemaining) + " 天）")
                        : sample.ReminderKind == "penalty_upcoming"
                        ? "距触发滞纳金剩余 " + sample.DaysRemaining + " 天"
                        : sample.DaysRemaining < 0 ? "截止日已过 " + (-sample.DaysRemaining) + " 天"
                            + (sample.PenaltyDaysRemaining.HasValue ? "" : "（滞纳金待核实）")
                        : sample.DaysRemaining == 0 ? "今天截止" : "距缴费截止剩余 " + sample.DaysRemaining + " 天";
                    string basis = sample.ManualPaymentPending ? "人工已付，待官网核实"
                        : sample.Basis == "official_payable" ? "本地官网待缴记录"
                        : sample.Basis == "predicted" ? "预计期限，缴费待核实"
                        : "手工期限，缴费待核实";
                    if (sample.ReminderKind == "due" && sample.PenaltyDaysRemaining.HasValue) {
                        status += "；距触发滞纳金 " + sample.PenaltyDaysRemaining.Value + " 天";
                    }
                    // Names at most four members and collapses runs of whitespace in titles. Six
                    // patents show four names followed by a total of 6; three patents show all
                    // three names and then the total.
                    var examples = string.Join("、", group.Take(4).Select(item => string.IsNullOrWhiteSpace(item.Title)
                        ? (string.IsNullOrWhiteSpace(item.ApplicationNumber) ? "未命名专利"
                            : "专利 " + item.ApplicationNumber)
                        : string.Join(" ", item.Title.Split(
                            (char[])null, StringSplitOptions.RemoveEmptyEntries))))
                        + (group.Count() > 4 ? "等 " : "，共 ") + group.Count() + " 件";
                    // The first matching case wins, so a manual payment that still awaits portal
                    // confirmation overrides any penalty or overdue wording.
                    string action = sample.ManualPaymentPending ? "需核实官网入账"
                        : sample.ReminderKind == "penalty_started" ? "需核实并补缴年费及滞纳金"
                        : sample.ReminderKind == "penalty_upcoming" ? "需在滞纳金触发前核实并缴费"
                        : sample.PenaltyDaysRemaining.HasValue ? "需在滞纳金触发前核实并缴费"
                        : sample.Level == "overdue" ? "需核实补缴金额并尽快处理"
                        : sample.NeedsVerification || sample.Basis != "official_payable"
                        ? "需核实缴费状态及应缴金额" : "需核实并缴纳年费";
                    lines.Add(prefix + examples + "，" + status + "，" + action + " · " + basis
                        + (sample.NeedsVerification && !sample.ManualPaymentPending ? "（缴费或历史尚未核实）" : ""));
                }
                return string.Join("\n", lines);
            }

            /// <summary>
            /// Same claim rule as the automatic notice, but delivery goes through a host procedure
            /// that must return a non-null delivered value.
            /// </summary>
            private static string Scan(PatentStore store, IStepContext context) {
                var alerts = store.TakeDueAlerts(DateTime.Today);
                if (alerts.Count == 0) return string.Empty;
                var summary = new System.Text.StringBuilder(BuildAlertSummary(alerts));
                var result = context.RunSp("年费风险通知", new Dictionary<string, object> { { "message", summary.ToString() } });
                object delivered;
                // A missing or null result throws without confirming or releasing, so the claims
                // stay held and the same reminders are not sent twice.
                if (result == null || !result.TryGetValue("delivered", out delivered) || delivered == null)
                    throw new InvalidOperationException("年费风险通知的结果不明，已保留本次提醒认领以避免重复。");
                // Convert.ToBoolean accepts a bool or a true/false string; a value it cannot
                // convert throws and, like a missing result, leaves the claims held.
                var isDelivered = Convert.ToBoolean(delivered);
                if (isDelivered) store.ConfirmAlertClaims(alerts);
                if (!isDelivered) store.ReleaseAlertClaims(alerts);
                if (!isDelivered) throw new InvalidOperationException("年费风险通知未能发送，提醒认领已释放。");
                return string.Empty;
            }
            private sealed class BrowserAttempt {
                public string Raw;
                public OfficialQueryDiagnosticEvent Event;
            }
            private static string ResolveDataDirectory(IStepContext context) {
                // Prefer the platform's action data directory and fall back to the
                // legacy per-action folder; an existing legacy ledger is migrated once.
                Guid actionGuid;
                // An id that does not parse, or the empty Guid, stops the run before any file is
                // touched. A valid id is normalized to the hyphenated form, so the legacy folder
                // name is the same whatever format the host passes.
                if (!Guid.TryParse(context.ActionId, out actionGuid) || actionGuid == Guid.Empty)
                    throw new InvalidOperationException("无法确认当前动作身份，未读取或写入专利台账。");
                string actionId = actionGuid.ToString("D");
                string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Quicker", "专利年费监控", actionId);
                string data = TryGetPlatformDataDirectory(context);
                // Without a platform folder, the legacy folder is used as it is and nothing is
                // migrated.
                if (string.IsNullOrWhiteSpace(data)) return legacy;
                string newLedger = Path.Combine(data, "patents.xml");
                string newBackup = newLedger + ".bak";
                string legacyLedger = Path.Combine(legacy, "patents.xml");
                string legacyBackup = legacyLedger + ".bak";
                // Migration runs only when the new folder has neither a ledger nor a backup, so an
                // existing ledger is never overwritten. The legacy files are copied, not moved,
                // and stay where they are.
                if (!File.Exists(newLedger) && !File.Exists(newBackup) && File.Exists(legacyLedger)) {
                    string stage = null;
                    bool stagedPublished = false;
                    try {
                        Directory.CreateDirectory(data);
                        // The copy goes to a uniquely named stage file and is validated before
                        // File.Move publishes it. File.Move fails if the target exists, so a
                        // concurrent migration cannot replace a ledger published in the meantime.
                        stage = Path.Combine(data, "patents.xml.migrate-" + Guid.NewGuid().ToString("N"));
                        File.Copy(legacyLedger, stage);
                        PatentStore.ValidateLedgerFile(stage);
                        File.Move(stage, newLedger);
                        stagedPublished = true;
                        if (File.Exists(legacyBackup) && !File.Exists(newBackup)) File.Copy(legacyBackup, newBackup);
                        // If the backup copy or this load throws, the catch still returns the new
                        // folder, because the ledger has already been published there.
                        new PatentStore(data).Load();
                    } catch {
                        // Keep the new root only once the ledger has been published there.
                        if (stage != null && File.Exists(stage)) { try { File.Delete(stage); } catch { } }
                        return stagedPublished ? data : legacy;
                    }
                }
                return data;
            }
            private static string TryGetPlatformDataDirectory(IStepContext context) {
                // Searches loaded assemblies for a public static class (abstract and sealed in
                // metadata) in the host's public namespace that has a string-returning
                // GetActionDataDirectory taking the native context. The first non-blank result
                // wins, and null means none was found.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                    Type[] types;
                    try { types = assembly.GetExportedTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                    catch { continue; }
                    foreach (var type in types) {
                        if (type == null || type.Namespace == null
                            || !type.Namespace.StartsWith("Quicker.Public", StringComparison.Ordinal)
                            || !type.IsAbstract || !type.IsSealed) continue;
                        foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public)) {
                            if (method.Name != "GetActionDataDirectory" || method.ReturnType != typeof(string)) continue;
                            var parameters = method.GetParameters();
                            if (parameters.Length != 1 || !parameters[0].ParameterType.IsInstanceOfType(context.NativeContext))
                                continue;
                            try {
                                // A candidate that throws is ignored, and the search moves on to
                                // the next method.
                                var value = method.Invoke(null, new object[] { context.NativeContext }) as string;
                                if (!string.IsNullOrWhiteSpace(value)) return value;
                            } catch { }
                        }
                    }
                }
                return null;
            }
        }

        public sealed partial class PatentWindow : Window {
            /// <summary>
            /// Shows the headless run's notice: a small topmost window in the ledger's theme at the
            /// lower right of the work area, opened without taking focus. The task ends when the
            /// notice closes, through its buttons or after a minute without the pointer over it, so
            /// the run cannot finish while 打开台账 may still add a panel task; its result is true
            /// once the notice was rendered. Continuations run asynchronously, so the run never
            /// resumes on this UI thread. The sound plays when enabled, except from 22:00 to 7:00
            /// with night mute on; a preview ignores night mute.
            /// </summary>
            internal static Task<bool> ShowAutomaticNotice(string summary, PatentAutomaticSettings settings, string theme,
                Action openPanel, bool preview) {
                var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                bool shown = false;
                var colors = ThemeColors.For(theme);
                var notice = new Window {
                    Title = "专利年费提醒", Width = 420, SizeToContent = SizeToContent.Height,
                    MaxHeight = SystemParameters.WorkArea.Height - 40, ResizeMode = ResizeMode.NoResize,
                    WindowStyle = WindowStyle.ToolWindow, Topmost = true, ShowActivated = false,
                    WindowStartupLocation = WindowStartupLocation.Manual, Background = colors.Bg, Foreground = colors.Fg,
                    FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI"), FontSize = 13
                };
                // Txt and UiButton bind their colours by resource key, and there is no panel whose
                // resources the notice could share, so the palette goes into its own.
                notice.Resources["Fg"] = colors.Fg;
                notice.Resources["Muted"] = colors.Muted;
                notice.Resources["Card"] = colors.Card;
                notice.Resources["Line"] = colors.Line;
                notice.Resources["Accent"] = colors.Accent;
                notice.Resources["Primary"] = colors.Primary;
                notice.Resources["AccentText"] = colors.AccentText;
                bool darkTheme = colors.Bg.Color.R < 100;
                notice.Resources["HoverOverlay"] = ThemeColors.Brush(darkTheme ? "#12FFFFFF" : "#0C2038B1");
                notice.Resources["PressOverlay"] = ThemeColors.Brush(darkTheme ? "#20FFFFFF" : "#182038B1");
                var root = new DockPanel { Margin = new Thickness(18, 14, 18, 16) };
                notice.Content = root;
                var title = Txt("年费提醒", 15, true);
                DockPanel.SetDock(title, Dock.Top);
                root.Children.Add(title);
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
                DockPanel.SetDock(buttons, Dock.Bottom);
                root.Children.Add(buttons);
                buttons.Children.Add(UiButton("关闭", notice.Close));
                // The panel is opened before the notice closes, so its task is recorded before the
                // run goes on to wait for the panels.
                buttons.Children.Add(UiButton("打开台账", () => { openPanel(); notice.Close(); }, true));
                var text = Txt(summary, 13, false);
                text.TextWrapping = TextWrapping.Wrap;
                text.Margin = new Thickness(0, 8, 0, 0);
                root.Children.Add(new ScrollViewer { Content = text, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                // By Loaded, SizeToContent has measured the height, so the corner position is known.
                notice.Loaded += delegate {
                    Rect work = SystemParameters.WorkArea;
                    notice.Left = work.Right - notice.ActualWidth - 16;
                    notice.Top = work.Bottom - notice.ActualHeight - 16;
                };
                notice.ContentRendered += delegate { shown = true; };
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                timer.Tick += delegate { if (!notice.IsMouseOver) notice.Close(); };
                notice.Closed += delegate { timer.Stop(); result.TrySetResult(shown); };
                notice.Show();
                timer.Start();
                int hour = DateTime.Now.Hour;
                if (settings.Sound && (preview || !settings.NightMute || (hour >= 7 && hour < 22))) {
                    // A sound that cannot play must not turn a shown notice into a failed one.
                    try {
                        if (string.IsNullOrEmpty(settings.SoundPath)) System.Media.SystemSounds.Asterisk.Play();
                        else new System.Media.SoundPlayer(settings.SoundPath).Play();
                    } catch { }
                }
                return result.Task;
            }
        }
    }
}
