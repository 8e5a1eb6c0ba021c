/*
 * Builds the query controls of the patent window and turns query progress snapshots into the text
 * they show. The first part is a split button: its main part starts a due-only query, and its
 * dropdown menu offers other scopes, fees-only variants and the task dialogs. The second part is a
 * progress bar with status, counters, per-account lines and task actions. The static label methods
 * map stage and status codes of an OfficialQueryProgress to text: TaskStatus combines
 * TaskStateLabel and AccountProgressText, and RenderQueryTiming writes the result into the shared
 * status fields. A compact action button copies whichever task button is first visible and
 * forwards its clicks there, so UpdateCompactTaskAction has to run after those buttons change
 * visibility.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// Returns a bordered horizontal strip that acts as a split button: the main query
            /// button, a thin divider, and an arrow that opens a context menu below itself. The
            /// main button is kept in _smartQueryButton so that UpdateSmartQueryButton can later
            /// change its tooltip and enabled state.
            /// </summary>
            private FrameworkElement BuildSmartQueryButton()
            {
                var split = new StackPanel { Orientation = Orientation.Horizontal };
                var splitButton = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    BorderThickness = new Thickness(1),
                    Height = 36,
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = split,
                    VerticalAlignment = VerticalAlignment.Center
                };
                splitButton.SetResourceReference(Border.BackgroundProperty, "Card");
                splitButton.SetResourceReference(Border.BorderBrushProperty, "Line");
                // The main button and the first menu item start exactly the same query: Due mode
                // with no explicit numbers and null as the last argument, while the fast variants
                // pass true there.
                _smartQueryButton = WorkbenchButton("智能核查", "ghost", async (_, __) =>
                {
                    await StartQueryAsync(OfficialQueryMode.Due, null, false, false, null);
                });
                _smartQueryButton.Height = 34;
                _smartQueryButton.Margin = new Thickness(0);
                split.Children.Add(_smartQueryButton);
                var divider = new Border
                {
                    Width = 1,
                    Height = 16,
                    VerticalAlignment = VerticalAlignment.Center
                };
                divider.SetResourceReference(Border.BackgroundProperty, "Line");
                split.Children.Add(divider);
                // The arrow button gets an empty handler at creation, because the menu it opens
                // does not exist yet; the real click handler is attached further down.
                var drop = WorkbenchButton("", "icon", (_, __) => { });
                drop.Content = UiIcon("down", 16);
                drop.Width = 30;
                drop.Height = 34;
                drop.Margin = new Thickness(0);
                drop.Padding = new Thickness(0);
                drop.ToolTip = "选择核查范围";
                split.Children.Add(drop);
                // A context menu opens in its own popup outside the window's tree, so giving it
                // the window's Resources lets its "Input" and "Fg" resource references resolve.
                var menu = new ContextMenu { Resources = Resources };
                menu.SetResourceReference(Control.BackgroundProperty, "Input");
                menu.SetResourceReference(Control.ForegroundProperty, "Fg");
                AddMenu(menu, "智能核查", async () => await StartQueryAsync(OfficialQueryMode.Due, null, false, false, null));
                AddMenu(menu, "优先核查高风险", async () => await StartQueryAsync(OfficialQueryMode.HighRisk, null, false, false, null));
                AddMenu(menu, "核查当前筛选结果", async () =>
                {
                    // The numbers are read from _rowView when the item is clicked, not when the
                    // menu is built, so the query covers the view's rows at that moment.
                    var numbers = _rowView.Cast<PatentRow>().Select(r => r.ApplicationNumber).ToArray();
                    await StartQueryAsync(OfficialQueryMode.All, numbers, false, false, null);
                });
                AddMenu(menu, "核查选中专利", async () => await QuerySelectedAsync());
                menu.Items.Add(new Separator());
                AddMenu(menu, "快速核查费用（待更新）", async () => await StartQueryAsync(OfficialQueryMode.Due, null, false, false, true));
                AddMenu(menu, "快速核查选中费用", async () => await QuerySelectedAsync(true));
                AddMenu(menu, "快速核查筛选费用", async () =>
                {
                    var numbers = _rowView.Cast<PatentRow>().Select(r => r.ApplicationNumber).ToArray();
                    await StartQueryAsync(OfficialQueryMode.All, numbers, false, false, true);
                });
                menu.Items.Add(new Separator());
                AddMenu(menu, "查看查询任务", () => ShowQueryTasks(0));
                AddMenu(menu, "重试失败项", () => ShowQueryTasks(1));
                // Setting PlacementTarget and Bottom before IsOpen anchors the menu directly under
                // the arrow each time it opens.
                drop.Click += (_, __) =>
                {
                    menu.PlacementTarget = drop;
                    menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    menu.IsOpen = true;
                };
                return splitButton;
            }

            /// <summary>
            /// Distinct drops repeated numbers, so a selection that yields A, B, A sends [A, B].
            /// This is the only entry point here that passes true as the third argument; feesOnly
            /// is passed as a plain bool, whereas the other calls pass null or true.
            /// </summary>
            private Task QuerySelectedAsync(bool feesOnly = false)
            {
                var selected = SelectedNumbers().Distinct().ToArray();
                return StartQueryAsync(OfficialQueryMode.All, selected, true, false, feesOnly);
            }

            /// <summary>
            /// Lays out a grid with four columns: the queue icon (auto), the status text (star,
            /// taking the remaining width), the count and progress (auto) and the actions (auto,
            /// right-aligned). A second row spans all four columns for the per-account labels and
            /// starts collapsed. The _queue*, _status, _sessionHint and _accountProgressPanel
            /// fields are only configured here, not created.
            /// </summary>
            private FrameworkElement BuildQueryProgressBar()
            {
                var container = new Border { MinHeight = 46, Margin = new Thickness(0, 6, 0, 0), BorderThickness = new Thickness(0, 1, 0, 0) };
                container.SetResourceReference(Border.BorderBrushProperty, "Line");
                var bar = new Grid();
                container.Child = bar;
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = 45 });
                bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _accountProgressPanel.Margin = new Thickness(24, 0, 0, 3);
                _accountProgressPanel.Visibility = Visibility.Collapsed;
                Grid.SetRow(_accountProgressPanel, 1);
                Grid.SetColumnSpan(_accountProgressPanel, 4);
                bar.Children.Add(_accountProgressPanel);
                _queueIcon.Content = UiIcon("clock", 16);
                _queueIcon.Margin = new Thickness(2, 0, 8, 0);
                _queueIcon.VerticalAlignment = VerticalAlignment.Center;
                _queueIcon.SetResourceReference(Control.ForegroundProperty, "Muted");
                bar.Children.Add(_queueIcon);
                var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(actions, 3);
                bar.Children.Add(actions);
                // Of the task buttons, only cancel and the compact action are added to the actions
                // panel. Pause, resume, configure, login-page and retry stay out of the layout and
                // serve as sources whose visibility decides what the compact button mirrors.
                _pauseQueryButton = MakeButton("暂停", false, async (_, __) => await PauseQueryAsync());
                _resumeQueryButton = MakeButton("继续", false, async (_, __) => await ResumeQueryAsync());
                _cancelQueryButton = MakeButton("取消任务", false, async (_, __) => await CancelQueryAsync());
                // Raising Click on the source button runs that button's own handler. Nothing
                // happens when no source is visible or the source is disabled.
                _compactTaskAction = WorkbenchButton("", "ghost", (_, __) =>
                {
                    var source = CompactTaskActionSource();
                    if (source != null && source.IsEnabled)
                    {
                        source.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }
                });
                _compactTaskAction.Visibility = Visibility.Collapsed;
                _compactTaskAction.Height = 32;
                actions.Children.Add(_compactTaskAction);
                MakeWorkbenchRole(_cancelQueryButton, "ghost");
                _cancelQueryButton.Height = 32;
                _cancelQueryButton.Visibility = Visibility.Collapsed;
                _cancelQueryButton.ToolTip = "结束本次任务，保留已保存结果；在途请求结果不明时保留待核实记录。";
                actions.Children.Add(_cancelQueryButton);
                // When no progress has been received yet, _latestProgress is null and the dialog
                // gets a null job id.
                _failureLogButton = MakeButton("查看本次日志", false, (_, __) => ShowQueryTasks(2, _latestProgress?.JobId));
                _failureLogButton.Visibility = Visibility.Collapsed;
                _configureLoginButton = MakeButton("去配置", false, (_, __) => EditQuerySettings());
                _configureLoginButton.Visibility = Visibility.Collapsed;
                _openLoginPageButton = MakeButton("查看官网页面", false, async (_, __) => await OpenCurrentLoginPageAsync());
                _retryAuthenticationButton = MakeButton("重新登录", false, async (_, __) => await RetryAuthenticationFailuresAsync());
                _retryAuthenticationButton.Visibility = Visibility.Collapsed;
                _queueStatus.Text = "尚未启动官网查询";
                _queueStatus.Cursor = System.Windows.Input.Cursors.Hand;
                // Clicking the status line opens the task dialog on view 0, while the results and
                // stage texts below open view 1.
                _queueStatus.MouseLeftButtonUp += (_, __) => ShowQueryTasks(0);
                _queueStatus.TextWrapping = TextWrapping.NoWrap;
                _queueStatus.TextTrimming = TextTrimming.CharacterEllipsis;
                _queueStatus.VerticalAlignment = VerticalAlignment.Center;
                _queueStatus.FontSize = 12;
                _queueStatus.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                var queueInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(queueInfo, 1);
                bar.Children.Add(queueInfo);
                queueInfo.Children.Add(_queueStatus);
                _queueResults.FontSize = 11.5;
                _queueResults.Margin = new Thickness(0, 3, 0, 0);
                _queueResults.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                // 成功数量固定在左侧；当前官网阶段填满中间，长状态截断而不推走统计。
                var resultLine = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(_queueResults, Dock.Left);
                resultLine.Children.Add(_queueResults);
                _status.Margin = new Thickness(8, 3, 0, 0);
                _status.FontSize = 11.5;
                _status.TextWrapping = TextWrapping.NoWrap;
                _status.TextTrimming = TextTrimming.CharacterEllipsis;
                resultLine.Children.Add(_status);
                queueInfo.Children.Add(resultLine);
                _queueResults.Cursor = System.Windows.Input.Cursors.Hand;
                _queueResults.ToolTip = "查看失败与待核实记录";
                _queueResults.MouseLeftButtonUp += (_, __) => ShowQueryTasks(1);
                _status.Cursor = System.Windows.Input.Cursors.Hand;
                _status.MouseLeftButtonUp += (_, __) => ShowQueryTasks(1);
                _sessionHint.TextWrapping = TextWrapping.Wrap;
                _sessionHint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                _sessionHint.Visibility = Visibility.Collapsed;
                var queueTools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 16, 0) };
                Grid.SetColumn(queueTools, 2);
                bar.Children.Add(queueTools);
                _queueCount.FontSize = 11.5;
                _queueCount.Margin = new Thickness(0, 0, 10, 0);
                _queueCount.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                queueTools.Children.Add(_queueCount);
                // An explicit empty Style stops any implicit ProgressBar style in the resources
                // from applying. With Maximum set to 1, the value is expected as a fraction
                // between 0 and 1.
                _queueProgress.Style = new Style(typeof(ProgressBar));
                _queueProgress.Height = 3;
                _queueProgress.Width = 88;
                _queueProgress.BorderThickness = new Thickness(0);
                _queueProgress.VerticalAlignment = VerticalAlignment.Center;
                _queueProgress.Maximum = 1;
                queueTools.Children.Add(_queueProgress);
                _pauseQueryButton.Visibility = Visibility.Collapsed;
                _resumeQueryButton.Visibility = Visibility.Collapsed;
                // Editing either credential box triggers CredentialChanged.
                _token.PasswordChanged += (_, __) => CredentialChanged();
                _userType.PasswordChanged += (_, __) => CredentialChanged();
                return container;
            }

            /// <summary>
            /// Candidates are checked in a fixed priority order and the first non-null Visible one
            /// wins. For example, if both retry-login and resume are visible, the compact button
            /// acts as retry-login.
            /// </summary>
            private Button CompactTaskActionSource()
            {
                var candidates = new[]
                {
                    _configureLoginButton, _openLoginPageButton, _retryAuthenticationButton,
                    _resumeQueryButton, _pauseQueryButton
                };
                return candidates.FirstOrDefault(b => b != null && b.Visibility == Visibility.Visible);
            }

            /// <summary>
            /// Copies Content and IsEnabled from the chosen source but takes its tooltip from
            /// _queueStatus, so hovering the compact button shows the task status rather than the
            /// source's own tooltip.
            /// </summary>
            private void UpdateCompactTaskAction()
            {
                var source = CompactTaskActionSource();
                _compactTaskAction.Visibility = source == null ? Visibility.Collapsed : Visibility.Visible;
                if (source != null)
                {
                    _compactTaskAction.Content = source.Content;
                    _compactTaskAction.IsEnabled = source.IsEnabled;
                    _compactTaskAction.ToolTip = _queueStatus.ToolTip;
                }
            }

            /// <summary>
            /// Returns early when the button has not been built yet. The button is enabled only
            /// when both _coordinator and _ledger exist and neither a start nor a diagnosis is in
            /// progress.
            /// </summary>
            private void UpdateSmartQueryButton()
            {
                if (_smartQueryButton == null)
                {
                    return;
                }
                _smartQueryButton.Content = "智能核查";
                // A negative _pendingQueryCount shows a dash: -1 gives "—", while 12 gives "12".
                _smartQueryButton.ToolTip = "待更新 " + (_pendingQueryCount < 0 ? "—" : _pendingQueryCount.ToString())
                    + " 件；下拉菜单可选择范围或快速模式（仅查费用，不更新基本资料）。";
                _smartQueryButton.IsEnabled = _coordinator != null && _ledger != null && !_startingQuery && !_diagnosing;
                // True when exactly one of the two credential boxes is filled, because the
                // comparison of the two emptiness tests acts as an exclusive or.
                bool partialCredentials = (_token.Password.Length == 0) != (_userType.Password.Length == 0);
                if (partialCredentials)
                {
                    _sessionHint.Text = "手动备用凭据需同时填写令牌和userType，清空两项可使用自动会话。";
                }
            }

            /// <summary>
            /// The checks run in order. The exact "waiting:account" is matched before the general
            /// "waiting:" prefix, and "query_wait:" recurses on the rest, so "query_wait:fee"
            /// becomes the waiting-for-site text followed by the fee label.
            /// </summary>
            private static string PhaseLabel(string stage)
            {
                if (string.IsNullOrEmpty(stage)) return "等待";
                if (stage == "waiting:account") return "账号切换／限频冷却中（可暂停）";
                if (stage == "browser:connecting") return "正在连接账号浏览器";
                if (stage == "browser:queued") return "等待其他账号完成浏览器操作";
                if (stage == "query:retrying") return "会话已就绪，正在重新查询";
                if (stage.StartsWith("query_wait:", StringComparison.Ordinal)) return "等待官网返回 · " + PhaseLabel(stage.Substring("query_wait:".Length));
                // Login details that start with http_ or service_ are reason codes and go to
                // QueryReasonLabel; every other detail is treated as a login state.
                if (stage.StartsWith("login:", StringComparison.Ordinal))
                {
                    var detail = stage.Substring("login:".Length);
                    return detail.StartsWith("http_", StringComparison.Ordinal) || detail.StartsWith("service_", StringComparison.Ordinal)
                        ? QueryReasonLabel(detail)
                        : OfficialLoginStates.Label(detail);
                }
                // Whatever remains is an optional "waiting:" prefix plus a phase name. For
                // example, "waiting:search" yields the waiting-to-send text plus the search label,
                // and an unknown phase yields the generic pending label.
                bool waiting = stage.StartsWith("waiting:", StringComparison.Ordinal);
                var phase = waiting ? stage.Substring("waiting:".Length) : stage;
                return (waiting ? "等待发送 · " : "")
                    + (phase == "basic" ? "基本资料" : phase == "search" ? "名称搜索"
                        : phase == "fee" ? "费用" : phase == "login_submit" ? "提交登录" : "等待处理");
            }

            /// <summary>
            /// Handles only the task-level stages; every other code, including an unknown "task:"
            /// code, falls through to PhaseLabel.
            /// </summary>
            internal static string AccountPhaseLabel(string stage)
            {
                switch (stage)
                {
                    case "task:waiting": return "等待查询";
                    case "task:browser_suspended": return "本轮已暂挂 · 浏览器连续回传超时";
                    case "task:paused": return "已暂停";
                    case "task:pausing": return "正在暂停";
                    case "task:cancelling": return "正在取消";
                    case "task:cancelled": return "已取消";
                    case "task:completed": return "本轮已结束";
                    case "task:interrupted": return "中断待核实";
                    default: return PhaseLabel(stage);
                }
            }

            private void RenderAccountProgress(OfficialQueryProgress progress)
            {
                // The panel is shown only when there are accounts and the task is not in none,
                // completed or cancelled status.
                bool visible = progress.Accounts.Count > 0
                    && !new[] { "none", "completed", "cancelled" }.Contains(progress.Status);
                // 只有展示了官网账号才出现第二行，平时主结果行保持唯一一行。
                _accountProgressPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                var ids = new HashSet<string>(progress.Accounts.Select(a => a.AccountId));
                // Labels whose account id is no longer reported are removed. ToArray copies the
                // keys first so the dictionary is not changed while it is being enumerated.
                foreach (var id in _accountProgressLabels.Keys.Where(id => !ids.Contains(id)).ToArray())
                {
                    _accountProgressPanel.Children.Remove(_accountProgressLabels[id]);
                    _accountProgressLabels.Remove(id);
                }
                // Labels are reused by account id, so each keeps the position where it first
                // appeared instead of following the order in progress.Accounts. A repeated id
                // simply overwrites the same label.
                foreach (var account in progress.Accounts)
                {
                    TextBlock label;
                    if (!_accountProgressLabels.TryGetValue(account.AccountId, out label))
                    {
                        label = new TextBlock { FontSize = 11.5, MaxWidth = 360, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 18, 2) };
                        label.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                        _accountProgressLabels.Add(account.AccountId, label);
                        _accountProgressPanel.Children.Add(label);
                    }
                    label.Text = account.Name + " · " + AccountPhaseLabel(account.Stage);
                    // The tooltip adds the account's current application number on a second line
                    // when there is one.
                    label.ToolTip = label.Text + (string.IsNullOrEmpty(account.ApplicationNumber) ? "" : "\n" + account.ApplicationNumber);
                }
            }

            /// <summary>
            /// Returns one text chosen by precedence: a blocked account name, then a recheck
            /// countdown, then an unavailable switch, then an account wait, then a selected
            /// account, then parallel load, then a verified switch. Null input and finished
            /// statuses give an empty string.
            /// </summary>
            internal static string AccountProgressText(OfficialQueryProgress p, DateTime now)
            {
                if (p == null || p.Status == "none" || p.Status == "completed" || p.Status == "cancelled") return "";
                if (p.Status == "blocked" && !string.IsNullOrWhiteSpace(p.BlockedAccountName)) return "需处理账号：" + p.BlockedAccountName;
                if (p.Status == "running" && p.AutomaticRecheckNotBeforeUtc != null
                    && p.AutomaticRecheckNotBeforeUtc.Value > now)
                {
                    // The countdown runs to the later of the two times. With now at 10:00:00,
                    // recheck allowed from 10:00:20 and the next request allowed at 10:00:45, it
                    // shows 45 seconds; a remainder of 12.2 seconds is rounded up to 13.
                    var recheckUntil = p.NextAllowedAtUtc != null
                        && p.NextAllowedAtUtc.Value > p.AutomaticRecheckNotBeforeUtc.Value
                        ? p.NextAllowedAtUtc.Value : p.AutomaticRecheckNotBeforeUtc.Value;
                    return "临时失败项补查等待 · 剩 "
                        + Math.Ceiling((recheckUntil - now).TotalSeconds)
                            .ToString(CultureInfo.InvariantCulture) + " 秒";
                }
                string current = string.IsNullOrWhiteSpace(p.AccountName) ? "当前账号" : p.AccountName;
                if (p.AccountSwitchState == "unavailable") return current + "环境不可用 · 本轮无可继续的备用账号";
                if (p.AccountWaitUntilUtc != null && p.AccountWaitUntilUtc.Value > now)
                {
                    // Any reason code not listed here gets the generic retained-cooldown text.
                    string reason = p.AccountWaitReason == "server_retry_after" ? "官网要求等待"
                        : p.AccountWaitReason == "rate_backoff" ? "限流保护等待"
                        : p.AccountWaitReason == "switch_backoff" ? "切换间隔"
                        : p.AccountWaitReason == "account_cooldown" ? "账号冷却" : "保留的冷却";
                    return (p.AccountSwitchState == "selected" ? "已选 " : "账号 ")
                        + current + " · " + reason + "，剩 "
                        + Math.Ceiling((p.AccountWaitUntilUtc.Value - now).TotalSeconds).ToString(CultureInfo.InvariantCulture)
                        + " 秒";
                }
                if (p.AccountSwitchState == "selected")
                {
                    // A running task shows logging-in text while its stage starts with "login:"
                    // and preparing text otherwise; a task that is not running shows that the
                    // switch is not finished.
                    return "已选 " + current + " · "
                        + (p.Status == "running" ? (p.CurrentStage ?? "").StartsWith("login:", StringComparison.Ordinal)
                            ? "正在登录／核验会话" : "正在准备／核验会话" : "尚未完成切换");
                }
                if (p.ParallelAccounts)
                {
                    return current + " · " + p.ActiveRequests + " 路处理中";
                }
                // For a verified switch, a blocked or paused task shows the current-account
                // wording and any other status shows switched-to. Every other switch state gives
                // an empty string.
                return p.AccountSwitchState == "verified"
                    ? ((p.Status == "blocked" || p.Status == "paused") ? "当前账号 " : "已切换至 ") + current
                    : "";
            }

            /// <summary>
            /// Joins the mode, the fast marker, the state and the account text, adding the account
            /// part only when it is not empty. A three-way parallel fees-only run with no account
            /// text reads "3路并行 · 快速费用 · 查询中". Because the method reads DateTime.UtcNow, countdowns
            /// shrink on each call.
            /// </summary>
            private static string TaskStatus(OfficialQueryProgress p)
            {
                string suffix = AccountProgressText(p, DateTime.UtcNow);
                return (p.ParallelAccounts ? p.ParallelAccountCount + "路并行 · " : "串行 · ")
                    + (p.FeesOnly ? "快速费用 · " : "")
                    + TaskStateLabel(p) + (suffix.Length > 0 ? " · " + suffix : "");
            }

            private static string TaskStateLabel(OfficialQueryProgress p)
            {
                if (p.Status == "cancelling") return "正在取消";
                if (p.Status == "running")
                {
                    // A recheck whose start time is still in the future shows the waiting text. If
                    // the recheck flag is set but its time has passed or is missing, it counts as
                    // already rechecking.
                    bool scheduledRecheck = p.AutomaticRecheck
                        && p.AutomaticRecheckNotBeforeUtc != null
                        && p.AutomaticRecheckNotBeforeUtc.Value > DateTime.UtcNow;
                    if (scheduledRecheck) return "等待自动补查";
                    if (p.AutomaticRecheck) return "补查临时失败项";
                    return string.IsNullOrEmpty(p.CurrentStage) || !p.CurrentStage.StartsWith("login:", StringComparison.Ordinal)
                        ? (string.IsNullOrEmpty(p.CurrentStage) || !p.CurrentStage.StartsWith("waiting:", StringComparison.Ordinal) ? "查询中" : "等待发送")
                        : OfficialLoginStates.Label(p.CurrentStage.Substring("login:".Length));
                }
                if (p.Status == "pausing") return "正在暂停";
                if (p.Status == "paused") return "已暂停";
                if (p.Status == "interrupted") return "中断待核实";
                // Blocked reasons are checked in order: a known login state, then authentication,
                // 412, permission and rate limiting, with anything else needing manual checking.
                // Rate limiting reads differently depending on whether BlockUntilUtc is set.
                if (p.Status == "blocked")
                {
                    if (OfficialLoginStates.Values.Contains(p.BlockReason ?? "") && !string.IsNullOrEmpty(p.BlockReason)) return OfficialLoginStates.Label(p.BlockReason);
                    if (p.BlockReason == "auth_expired" || p.BlockReason == "auth_required") return "需登录";
                    if (p.BlockReason == "http_412" || p.BlockReason == "service_412") return "官网未接受请求（412）";
                    if (p.BlockReason == "permission_denied") return "官网拒绝";
                    if (p.BlockReason == "rate_limited") return p.BlockUntilUtc == null ? "频率受限待核对" : "等待官网指定时间";
                    return "人工待核实";
                }
                if (p.Status == "completed") return "已结束";
                if (p.Status == "cancelled") return "已取消";
                return "等待";
            }

            /// <summary>
            /// True while the job still has work underway or kept for later: running, pausing,
            /// paused, interrupted or cancelling. Blocked is left out, because its callers show a
            /// blocked job on its own terms; none, completed and cancelled are finished.
            /// </summary>
            private static bool QueryIsActive(OfficialQueryProgress progress)
            {
                return progress != null && new[] { "running", "pausing", "paused", "interrupted", "cancelling" }.Contains(progress.Status);
            }

            /// <summary>
            /// Short text for a finished job: no job yet, or the final counts of a completed or
            /// cancelled one. The skipped count adds both kinds, as the progress line does.
            /// </summary>
            private static string FinishedQuerySummary(OfficialQueryProgress progress)
            {
                if (progress.Status == "none") return "尚未启动官网查询。";
                return (progress.Status == "cancelled" ? "任务已取消" : "任务已结束") + (progress.FeesOnly ? "（快速费用）" : "")
                    + "：成功 " + progress.Succeeded + " · 失败 " + progress.Failed + " · 人工待核实 " + progress.Unknown
                    + " · 跳过 " + (progress.SkippedCached + progress.SkippedOther) + "。";
            }

            /// <summary>
            /// Turns a result or failure code into the reason shown in the queue and failure lists.
            /// An empty code gives an empty reason. Listed codes come first, then any other http_
            /// or service_ code with its number, then login states through OfficialLoginStates.
            /// Anything else, such as a basic-info message already written as text, is shown as it
            /// is.
            /// </summary>
            private static string QueryReasonLabel(string code)
            {
                if (string.IsNullOrEmpty(code)) return "";
                switch (code)
                {
                    case "network_error": return "网络错误";
                    case "timeout": return "接口超时";
                    case "auth_expired": return "认证过期，需重新登录";
                    case "auth_required": return "需要登录";
                    case "login_required": return "需要登录";
                    case "permission_denied": return "官网拒绝访问";
                    case "rate_limited": return "官网限流";
                    case "http_412": case "service_412": return "官网未接受请求（412）";
                    case "http_400": case "service_400": return "官网拒绝请求（400）";
                    case "http_error": case "server_error": return "官网服务暂不可用";
                    case "service_error": return "官网业务返回异常";
                    case "invalid_response": case "parse_error": return "官网返回无法识别";
                    case "schema_changed": return "官网费用格式变化";
                    case "challenge_required": return "需人工验证";
                    case "scheduler_write_failed": return "本地请求间隔记录无法写入";
                    case "ledger_write_unknown": return "台账写入结果不明";
                    case "partial_information": return "资料不全，待补全";
                    case "partial_response": return "官网返回不完整";
                    case "interrupted_unknown": return "中断，结果待核实";
                    case "reconciled_success": return "已核对保存";
                    case "fresh_cache": return "近期已核查";
                    case "recent_failure": return "近期失败，暂缓核查";
                    case "updated_elsewhere": return "已在其他任务更新";
                    case "removed_from_ledger": return "已从台账移除";
                    case "archived": return "已归档";
                    case "stop_renewal": return "已决定不续费";
                    case "unsupported_number": return "申请号格式不支持";
                    case "cancelled": return "已取消";
                    case "unknown": return "原因未知";
                }
                if (code.StartsWith("http_", StringComparison.Ordinal)) return "HTTP " + code.Substring("http_".Length);
                if (code.StartsWith("service_", StringComparison.Ordinal)) return "官网业务码 " + code.Substring("service_".Length);
                return OfficialLoginStates.Values.Contains(code) ? OfficialLoginStates.Label(code) : code;
            }

            /// <summary>
            /// Returns an empty string until the snapshot has ElapsedSeconds. The hours part
            /// appears only from one hour on and uses TotalHours, so 3725 seconds shows "01:02:05"
            /// and 90000 seconds shows "25:00:00".
            /// </summary>
            private static string QueryTimingText(OfficialQueryProgress p, double additionalSeconds = 0)
            {
                if (p.ElapsedSeconds == null) return "";
                var seconds = Math.Max(0, p.ElapsedSeconds.Value + additionalSeconds);
                var span = TimeSpan.FromSeconds(seconds);
                var elapsed = (span.TotalHours >= 1 ? ((long)span.TotalHours).ToString("00") + ":" : "")
                    + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
                // The speed is rescaled to the extended time so that it falls between snapshots.
                // For example, 6.0 per minute at 120 seconds, plus 30 local seconds, gives 6 × 120
                // / 150 = 4.8. When no time has passed yet, a dash is shown.
                double? rate = p.QueriesPerMinute != null && seconds > 0
                    ? p.QueriesPerMinute.Value * p.ElapsedSeconds.Value / seconds : (double?)null;
                return "耗时 " + elapsed + " · "
                    + (rate == null ? "—" : rate.Value.ToString("0.0", CultureInfo.InvariantCulture)) + " 件/分钟";
            }

            /// <summary>
            /// A null snapshot is ignored. Local clock time is added only while the status counts
            /// as timing-active, so a paused task's display does not keep counting.
            /// </summary>
            private void RenderQueryTiming(OfficialQueryProgress p)
            {
                if (p == null) return;
                var local = QueryTimingText(p, OfficialQueryJob.IsTimingActive(p.Status)
                    ? _progressDisplayClock.Elapsed.TotalSeconds : 0);
                // The "completed / total" prefix appears only for an active query with a positive
                // total; otherwise only the timing text remains.
                _queueCount.Text = (QueryIsActive(p) && p.Total > 0
                    ? p.Completed + " / " + p.Total + (local.Length > 0 ? " · " : "")
                    : "") + local;
                _queueCount.ToolTip = "本次任务累计运行时间，含请求间隔和自动重试等待；暂停、"
                    + "人工处理和离线时间不计。速度按已结束的查询计算（含失败、信息不全及"
                    + "再次查询），不含缓存、策略跳过和结果未知的中断。旧任务从升级后继续"
                    + "时开始统计。";
                // The status line is rewritten only for running, pausing, paused and cancelling;
                // in any other status, _queueStatus keeps whatever text it already has.
                if (p.Status == "running" || p.Status == "pausing" || p.Status == "paused" || p.Status == "cancelling")
                {
                    _queueStatus.Text = TaskStatus(p) + (string.IsNullOrEmpty(p.CurrentApplicationNumber) ? "" : " · " + p.CurrentApplicationNumber + " · " + PhaseLabel(p.CurrentStage));
                }
            }
        }
    }
}
