/*
 * Builds and refreshes the query-task view: the queue table, the list of failed patents to retry,
 * and the filtered diagnostic log with its auto-versus-manual fee comparison. ShowQueryTasks builds
 * the window with these three tabs once; later calls only switch the tab and the focus.
 * LoadQueryTaskDetailsAsync reads the job and the diagnostic events off the UI thread and stores
 * the events in _loadedRequestEvents. It then rebuilds the queue rows and failure choices and
 * calls ApplyLogFilters. Every log text box and combo box also calls ApplyLogFilters when it
 * changes. FilterLogsAsync waits briefly, drops any run that a newer filter or a view change has
 * replaced, and only then writes to the log, the scope buttons, the hint and the comparison text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.XPath;
using Microsoft.Win32;
namespace PatentRuntime {
  public static partial class ProgramCore {
    public sealed partial class PatentWindow : Window {
      /// <summary>
      /// Besides styling the button, this adds it to _taskButtons, so every task button made here
      /// is also tracked in that shared list. When an icon is given, the content becomes an
      /// IconLabel in place of the plain text set by MakeButton.
      /// </summary>
      private Button TaskButton(string text, RoutedEventHandler action, string role = "secondary", string icon = null) {
        var button = MakeButton(text, false, action);
        MakeWorkbenchRole(button, role);
        button.Height = 32;
        button.FontSize = 12;
        button.FontFamily = FontFamily;
        button.Padding = new Thickness(10, 0, 10, 0);
        if (icon != null) button.Content = IconLabel(text, icon);
        _taskButtons.Add(button);
        return button;
      }

      /// <summary>
      /// Returns a fresh style on each call, so each column that uses it gets its own instance.
      /// Long cell text is cut with an ellipsis instead of wrapping, which keeps rows a single line
      /// high.
      /// </summary>
      private Style TaskCellText() {
        return new Style(typeof(TextBlock)) { Setters = {
          new Setter(TextBlock.FontFamilyProperty, FontFamily),
          new Setter(TextBlock.FontSizeProperty, 12.0),
          new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center),
          new Setter(MarginProperty, new Thickness(8, 0, 8, 0)),
          new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
        } };
      }

      /// <summary>
      /// The button text is the dictionary key that FilterLogsAsync matches to decide whether the
      /// button is highlighted. Keys other than the three it checks are treated as the "no filter"
      /// scope. If the same text is used twice, the dictionary keeps only the second button, but
      /// both are added to the panel.
      /// </summary>
      private void AddLogScope(Panel panel, string text, RoutedEventHandler action) {
        var button = TaskButton(text, action, "ghost");
        _logScopes[text] = button;
        panel.Children.Add(button);
      }

      /// <summary>
      /// Wraps the labelled field in its own bottom-margined stack so each field sits on its own
      /// row inside the parent panel.
      /// </summary>
      private TextBox TaskLogField(Panel parent, string label, string value) {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        parent.Children.Add(stack);
        return LogField(stack, label, value);
      }

      /// <summary>
      /// Unlike TaskLogField, this adds the muted label here and leaves a right margin, so several
      /// choices can sit side by side.
      /// </summary>
      private ComboBox TaskLogChoice(Panel parent, string label, string[] values) {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
        parent.Children.Add(stack);
        stack.Children.Add(Txt(label, 12, false, "Muted"));
        return LogChoice(stack, values);
      }

      private void AddTaskTab(string title, object content) {
        var tab = new TabItem { Header = title, Content = content };
        tab.SetResourceReference(Control.ForegroundProperty, "Fg");
        tab.SetResourceReference(Control.BackgroundProperty, "Input");
        _queryTaskTabs.Items.Add(tab);
      }

      /// <summary>
      /// Opens the task window on view 0 (queue), 1 (failures) or 2 (log). The job id and patent
      /// key become the diagnostic focus; on the log view the newest matching failure is looked up
      /// once by LoadQueryTaskDetailsAsync. Only one window exists: a second call moves the open
      /// one to the requested view and focus. Opening, refocusing and closing each raise
      /// _taskViewVersion, so loads and filter runs started before are dropped; the loading flag
      /// is cleared with it, because a dropped load leaves it set.
      /// </summary>
      private void ShowQueryTasks(int view = 0, string jobId = null, string patentKey = null) {
        _diagnosticFocusJob = jobId ?? "";
        _diagnosticFocusKey = patentKey ?? "";
        _autoFocusFailureLog = view == 2;
        _taskViewVersion++;
        _loadingTaskDetails = false;
        if (_taskWindow != null) {
          if (view == 2) { _logJob.Text = _diagnosticFocusJob; _logPatent.Text = _diagnosticFocusKey; }
          _queryTaskTabs.SelectedIndex = view;
          if (_taskWindow.WindowState == WindowState.Minimized) _taskWindow.WindowState = WindowState.Normal;
          _taskWindow.Activate();
          LoadQueryTaskDetailsAsync();
          return;
        }
        var window = AuxiliaryWindow("查询任务", 980, 720);
        _taskWindow = window;
        _showQueryTasks = true;
        _queryTaskTabs = new TabControl { BorderThickness = new Thickness(0), Background = Brushes.Transparent, Margin = new Thickness(14, 10, 14, 14) };

        // 任务队列：进度概况与按钮在上，导入未识别行其次，队列表格填满其余空间。
        var queuePage = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var overview = Card(new Thickness(0, 0, 0, 10), 14);
        DockPanel.SetDock(overview, Dock.Top);
        queuePage.Children.Add(overview);
        var overviewStack = new StackPanel();
        overview.Child = overviewStack;
        _taskSummary = Txt(_coordinator == null ? "官网查询当前不可用。" : "正在读取任务…", 13, false, "Fg");
        _taskSummary.TextWrapping = TextWrapping.Wrap;
        overviewStack.Children.Add(_taskSummary);
        // Same look as the main bar: an explicit empty Style, and the value as a count against a
        // Maximum that UpdateTaskOverview sets.
        _taskProgress = new ProgressBar { Style = new Style(typeof(ProgressBar)), Height = 4, Maximum = 1, BorderThickness = new Thickness(0), Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        _taskProgress.SetResourceReference(Control.BackgroundProperty, "Input");
        _taskProgress.SetResourceReference(Control.ForegroundProperty, "Accent");
        overviewStack.Children.Add(_taskProgress);
        var taskActions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        overviewStack.Children.Add(taskActions);
        // The four buttons start collapsed; UpdateTaskOverview shows those that fit the status.
        _taskResume = TaskButton("继续任务", async (_, __) => await ResumeQueryAsync(), "primary");
        _taskPause = TaskButton("暂停", async (_, __) => await PauseQueryAsync());
        _taskLogin = TaskButton("重新登录", async (_, __) => await RetryAuthenticationFailuresAsync());
        _taskCancel = TaskButton("取消任务", async (_, __) => await CancelQueryAsync(), "ghost");
        foreach (var button in new[] { _taskResume, _taskPause, _taskLogin, _taskCancel }) { button.Visibility = Visibility.Collapsed; taskActions.Children.Add(button); }
        _unrecognizedImportBox = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 96, Margin = new Thickness(0, 0, 0, 10), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };
        StyleInput(_unrecognizedImportBox);
        DockPanel.SetDock(_unrecognizedImportBox, Dock.Top);
        queuePage.Children.Add(_unrecognizedImportBox);
        var queueHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(queueHeader, Dock.Top);
        queuePage.Children.Add(queueHeader);
        // The choices are the groups ApplyQueueFilter knows, plus exact statuses.
        _queueFilter = new ComboBox { ItemsSource = new[] { "全部状态", "等待", "查询中", "成功", "失败 / 需登录", "人工待核实", "跳过", "已取消", "待核实" }, SelectedIndex = 0, Width = 150 };
        _queueFilter.SelectionChanged += (_, __) => ApplyQueueFilter();
        DockPanel.SetDock(_queueFilter, Dock.Right);
        queueHeader.Children.Add(_queueFilter);
        var queueTitle = Txt("本次任务队列", 13, true, "Fg");
        queueTitle.VerticalAlignment = VerticalAlignment.Center;
        queueHeader.Children.Add(queueTitle);
        _queueTable = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, RowHeight = 44, BorderThickness = new Thickness(1), ItemsSource = _queueRows };
        _queueTable.Columns.Add(new DataGridTextColumn { Header = "专利", Binding = new System.Windows.Data.Binding("Label"), Width = new DataGridLength(2, DataGridLengthUnitType.Star), ElementStyle = TaskCellText() });
        _queueTable.Columns.Add(new DataGridTextColumn { Header = "阶段", Binding = new System.Windows.Data.Binding("Stage"), Width = new DataGridLength(1.4, DataGridLengthUnitType.Star), ElementStyle = TaskCellText() });
        _queueTable.Columns.Add(new DataGridTextColumn { Header = "状态", Binding = new System.Windows.Data.Binding("Status"), Width = new DataGridLength(96), ElementStyle = TaskCellText() });
        _queueTable.Columns.Add(new DataGridTextColumn { Header = "结果", Binding = new System.Windows.Data.Binding("Result"), Width = new DataGridLength(1.4, DataGridLengthUnitType.Star), ElementStyle = TaskCellText() });
        queuePage.Children.Add(_queueTable);
        AddTaskTab("任务队列", queuePage);

        // 失败记录：勾选后重试；选中一行可转到它的日志。
        var failurePage = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        _failureCount = Txt("失败记录", 13, true, "Fg");
        DockPanel.SetDock(_failureCount, Dock.Top);
        failurePage.Children.Add(_failureCount);
        _taskHint = Txt("", 12, false, "Muted");
        _taskHint.TextWrapping = TextWrapping.Wrap;
        _taskHint.Margin = new Thickness(0, 4, 0, 8);
        DockPanel.SetDock(_taskHint, Dock.Top);
        failurePage.Children.Add(_taskHint);
        var failureActions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(failureActions, Dock.Bottom);
        failurePage.Children.Add(failureActions);
        failureActions.Children.Add(TaskButton("重试勾选项", async (_, __) => await RetryChosenFailuresAsync(), "primary", "scan"));
        // A failure's JobId and Key are the filters that find its requests in the log.
        failureActions.Children.Add(TaskButton("查看所选日志", (_, __) => {
          var chosen = _failureTable.SelectedItem as FailureChoice;
          if (chosen == null) { _taskHint.Text = "请先选择一条失败记录。"; return; }
          _logJob.Text = chosen.JobId;
          _logPatent.Text = chosen.Key;
          _queryTaskTabs.SelectedIndex = 2;
        }, "ghost", "document"));
        var failureBody = new Grid();
        failurePage.Children.Add(failureBody);
        _failureTable = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, RowHeight = 44, BorderThickness = new Thickness(1), SelectionMode = DataGridSelectionMode.Single };
        // Only the check box is editable; RetryChosenFailuresAsync commits a pending edit first.
        _failureTable.Columns.Add(new DataGridCheckBoxColumn { Header = "重试", Binding = new System.Windows.Data.Binding("Selected") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(56) });
        _failureTable.Columns.Add(new DataGridTextColumn { Header = "专利", Binding = new System.Windows.Data.Binding("Label"), IsReadOnly = true, Width = new DataGridLength(2, DataGridLengthUnitType.Star), ElementStyle = TaskCellText() });
        _failureTable.Columns.Add(new DataGridTextColumn { Header = "原因", Binding = new System.Windows.Data.Binding("Reason"), IsReadOnly = true, Width = new DataGridLength(1.6, DataGridLengthUnitType.Star), ElementStyle = TaskCellText() });
        failureBody.Children.Add(_failureTable);
        var failureEmpty = Txt("暂无失败或待核实记录。", 13, false, "Muted");
        failureEmpty.HorizontalAlignment = HorizontalAlignment.Center;
        failureEmpty.VerticalAlignment = VerticalAlignment.Center;
        failureEmpty.Visibility = Visibility.Collapsed;
        _failureEmpty = failureEmpty;
        failureBody.Children.Add(failureEmpty);
        AddTaskTab("失败记录", failurePage);

        // 诊断日志：范围按钮与任务、专利筛选在上，进阶筛选折叠；提示、对照与操作在下，日志填满中间。
        var logPage = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var scopes = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(scopes, Dock.Top);
        logPage.Children.Add(scopes);
        var filters = new Grid();
        filters.ColumnDefinitions.Add(new ColumnDefinition());
        filters.ColumnDefinitions.Add(new ColumnDefinition());
        DockPanel.SetDock(filters, Dock.Top);
        logPage.Children.Add(filters);
        var jobCell = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        filters.Children.Add(jobCell);
        var patentCell = new StackPanel();
        Grid.SetColumn(patentCell, 1);
        filters.Children.Add(patentCell);
        // As on a later call, the focus fills the boxes only for the log view.
        _logJob = TaskLogField(jobCell, "任务编号", view == 2 ? _diagnosticFocusJob : "");
        _logPatent = TaskLogField(patentCell, "申请号或专利标识", view == 2 ? _diagnosticFocusKey : "");
        var advanced = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        _advancedLogFilters = new Expander { Header = "更多筛选", Content = advanced, IsExpanded = false, Margin = new Thickness(0, 0, 0, 8) };
        _advancedLogFilters.SetResourceReference(Control.ForegroundProperty, "Fg");
        DockPanel.SetDock(_advancedLogFilters, Dock.Top);
        logPage.Children.Add(_advancedLogFilters);
        _logDate = TaskLogField(advanced, "日期（yyyy-MM-dd）", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var choices = new WrapPanel();
        advanced.Children.Add(choices);
        _logHttp = TaskLogChoice(choices, "HTTP 状态", new[] { "全部HTTP", "0", "200", "400", "401", "403", "404", "408", "412", "429", "500", "502", "503" });
        _logFailure = TaskLogChoice(choices, "失败类型", new[] { "全部失败类型", "auth_expired", "auth_required", "permission_denied", "http_400", "http_412", "rate_limited", "server_error", "service_error", "timeout", "network_error", "parse_error", "content_unrecognized", "outcome_unknown" });
        _logStage = TaskLogChoice(choices, "接口", new[] { "全部接口", "basic", "search", "fee", "login", "session", "request", "queue", "manual", "sync" });
        // An empty first choice applies no raw-state filter; any choice after the two named ones
        // keeps the decision codes FilterLogsAsync lists.
        _logRawState = TaskLogChoice(choices, "原始状态与决策", new[] { "", "有原始状态", "结果不确定", "需处理的决策" });
        foreach (var choice in new[] { _logHttp, _logFailure, _logStage, _logRawState }) choice.MinWidth = 150;
        AddLogScope(scopes, "全部日志", (_, __) => {
          _onlyFailedLogs = false;
          _logJob.Text = ""; _logPatent.Text = "";
          _logHttp.SelectedIndex = 0; _logFailure.SelectedIndex = 0; _logStage.SelectedIndex = 0; _logRawState.SelectedIndex = 0;
          ApplyLogFilters();
        });
        AddLogScope(scopes, "仅失败", (_, __) => { _onlyFailedLogs = !_onlyFailedLogs; ApplyLogFilters(); });
        // Current means the job the progress bar shows and the patent selected in the ledger,
        // falling back to the focus this window was opened with.
        AddLogScope(scopes, "当前任务", (_, __) => { _logJob.Text = _latestProgress == null || string.IsNullOrEmpty(_latestProgress.JobId) ? _diagnosticFocusJob : _latestProgress.JobId; });
        AddLogScope(scopes, "当前专利", (_, __) => { var record = SelectedRecord(); _logPatent.Text = record == null ? _diagnosticFocusKey : record.ApplicationNumber; });
        var logActions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(logActions, Dock.Bottom);
        logPage.Children.Add(logActions);
        logActions.Children.Add(TaskButton("复制筛选日志", async (_, __) => await CopyFilteredLogsAsync(), "secondary", "copy"));
        logActions.Children.Add(TaskButton("导出筛选日志", (_, __) => ExportFilteredLogs(), "secondary", "export"));
        logActions.Children.Add(TaskButton("刷新", async (_, __) => await LoadQueryTaskDetailsAsync(), "ghost"));
        // The manual side of the comparison: one observed request on the site, its result shown
        // in place of the comparison text. An observation that ran and was not superseded raised
        // _diagnosticVersion by exactly one; a refused one left it, and then nothing is copied.
        logActions.Children.Add(TaskButton("观察官网手动请求", async (_, __) => { int version = _diagnosticVersion; await ObserveManualRequestAsync(); string observed = _diagnosticVersion == version + 1 ? _queryResult.Text : ""; await LoadQueryTaskDetailsAsync(); if (_pendingLogFilter != null) await _pendingLogFilter; if (_compareText != null && observed.Length > 0) _compareText.Text = observed; }, "ghost"));
        _compareText = Txt("", 12, false, "Muted");
        _compareText.TextWrapping = TextWrapping.Wrap;
        _compareText.Margin = new Thickness(0, 6, 0, 0);
        DockPanel.SetDock(_compareText, Dock.Bottom);
        logPage.Children.Add(_compareText);
        _logHint = Txt("", 12, false, "Muted");
        _logHint.TextWrapping = TextWrapping.Wrap;
        _logHint.Margin = new Thickness(0, 8, 0, 0);
        DockPanel.SetDock(_logHint, Dock.Bottom);
        logPage.Children.Add(_logHint);
        // The log keeps a fixed-width font; ApplyTaskTypography skips it.
        _logText = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"), FontSize = 12, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalContentAlignment = VerticalAlignment.Top, Text = "正在读取日志…" };
        logPage.Children.Add(_logText);
        AddTaskTab("诊断日志", logPage);

        _queryTaskTabs.SelectedIndex = view;
        window.Content = _queryTaskTabs;
        StyleQueryTaskControls();
        ApplyQueueFilter();
        // Tab content enters the visual tree only when its tab is first shown, so the font is
        // applied again after each switch. Selection changes of the combos and grids inside
        // bubble up here as well and are ignored.
        window.ContentRendered += (_, __) => ApplyTaskTypography(window);
        _queryTaskTabs.SelectionChanged += (sender, e) => {
          if (e.OriginalSource == _queryTaskTabs) Dispatcher.BeginInvoke(new Action(() => ApplyTaskTypography(window)), System.Windows.Threading.DispatcherPriority.Loaded);
        };
        // Closing drops every pending load and filter run and releases the task buttons from
        // the theme list.
        window.Closed += (_, __) => {
          _showQueryTasks = false;
          _taskViewVersion++;
          _loadingTaskDetails = false;
          _taskWindow = null;
          _queueTable = null;
          foreach (var button in _taskButtons) _buttons.Remove(button);
          _taskButtons.Clear();
          _logScopes.Clear();
        };
        window.Show();
        UpdateQueryProgress();
        LoadQueryTaskDetailsAsync();
      }

      /// <summary>
      /// Every keystroke triggers ApplyLogFilters. FilterLogsAsync absorbs rapid typing through its
      /// delay and version check.
      /// </summary>
      private TextBox LogField(Panel parent, string label, string text) {
        parent.Children.Add(Txt(label, 13, false, "Muted"));
        var box = new TextBox { Text = text, MinHeight = 30 };
        StyleInput(box);
        box.TextChanged += (_, __) => ApplyLogFilters();
        parent.Children.Add(box);
        return box;
      }

      private ComboBox LogChoice(Panel parent, string[] values) {
        // SelectedIndex is set in the initializer, before the handler is attached, so building the
        // combo does not start a filter run.
        var box = new ComboBox { ItemsSource = values, SelectedIndex = 0, MinHeight = 30, Margin = new Thickness(0, 3, 0, 3) };
        StyleCombo(box);
        box.SelectionChanged += (_, __) => ApplyLogFilters();
        parent.Children.Add(box);
        return box;
      }

      /// <summary>
      /// Only one load runs at a time, and only while the task view is shown. The captured
      /// _taskViewVersion lets a load that finishes after the view changed or closed throw its
      /// results away.
      /// </summary>
      private async Task LoadQueryTaskDetailsAsync() {
        if (!_showQueryTasks || _loadingTaskDetails) return;
        _loadingTaskDetails = true;
        int version = _taskViewVersion;
        try {
          // The job and the diagnostics are read together on a worker thread, so the UI only ever
          // sees one consistent snapshot of both.
          var snapshot = await Task.Run(() => new { Job = _coordinator == null ? null : _coordinator.ReadJob(), Events = _diagnostics.Read() });
          if (_closed || !_showQueryTasks || version != _taskViewVersion) return;
          _loadedRequestEvents = snapshot.Events;
          var job = snapshot.Job;
          RenderQueueSnapshot(job);
          if (_unrecognizedImportBox != null) {
            _unrecognizedImportBox.Text = "导入时无法识别的行（未加入台账）：\n" + _unrecognizedImportLines;
            _unrecognizedImportBox.Visibility = string.IsNullOrWhiteSpace(_unrecognizedImportLines) ? Visibility.Collapsed : Visibility.Visible;
          }
          var previouslyListed = new HashSet<string>(_failureChoices.Select(f => f.Number));
          var previouslyChecked = new HashSet<string>(_failureChoices.Where(f => f.Selected).Select(f => f.Number));

          _failureChoices = new List<FailureChoice>();
          foreach (var patent in _ledger == null ? new List<PatentRecord>() : _ledger.Patents) {
            // A ledger patent counts as failed if it has any last query error or if its basic-info
            // status is "failed".
            bool needsFailure = !string.IsNullOrWhiteSpace(patent.LastQueryError) || patent.BasicInfoStatus == "failed";
            if (!needsFailure) continue;
            var key = _diagnostics.PatentKey(patent.ApplicationNumber);
            // The latest failure event for this patent, ignoring the "sync" stage, supplies the
            // JobId when the current job has no matching item.
            var latest = snapshot.Events.LastOrDefault(v => v.PatentKey == key && v.Outcome == "failure" && v.Stage != "sync");
            var item = job == null ? null : job.Items.FirstOrDefault(i => SameNumber(i.ApplicationNumber, patent.ApplicationNumber) && (i.Status == "failed" || i.Status == "unknown"));
            // The failure code is taken from the first source that has one: the current job's item
            // result code, then the ledger's last query error, then the basic-info error.
            var code = item != null ? item.ResultCode : !string.IsNullOrWhiteSpace(patent.LastQueryError) ? patent.LastQueryError : patent.BasicInfoError;
            // Codes that the coordinator does not class as recoverable mark the choice as
            // Rejected. That makes RetryChosenFailuresAsync ask for confirmation before retrying.
            bool recoverable = OfficialQueryCoordinator.IsRecoverableFailure(code);
            _failureChoices.Add(new FailureChoice {
              Number = patent.ApplicationNumber,
              Label = (string.IsNullOrWhiteSpace(patent.Title) ? patent.ApplicationNumber : patent.Title) + "\n" + patent.ApplicationNumber,
              Reason = QueryReasonLabel(code), Key = key,
              JobId = item != null ? job.Id : latest == null ? "" : latest.JobId,
              Rejected = !recoverable, Recoverable = recoverable
            });
          }
          if (job != null) {
            // Failed or unknown job items that have no ledger failure are added as well, labelled
            // only by their number. SameNumber prevents duplicates.
            foreach (var item in job.Items.Where(i => i.Status == "unknown" || i.Status == "failed")) {
              if (_failureChoices.Any(f => SameNumber(f.Number, item.ApplicationNumber))) continue;
              var recoverable = OfficialQueryCoordinator.IsRecoverableFailure(item.ResultCode);
              _failureChoices.Add(new FailureChoice { Number = item.ApplicationNumber, Label = item.ApplicationNumber, Reason = QueryReasonLabel(item.ResultCode), Key = _diagnostics.PatentKey(item.ApplicationNumber), JobId = job.Id, Rejected = !recoverable, Recoverable = recoverable });
            }
          }
          // A row is checked if it was not listed before or if it was checked before. For example,
          // with A checked and B unchecked earlier and now A, B and C listed, A and C are checked
          // and B stays unchecked.
          foreach (var failure in _failureChoices) failure.Selected = !previouslyListed.Contains(failure.Number) || previouslyChecked.Contains(failure.Number);
          _failureTable.ItemsSource = _failureChoices;
          if (_failureEmpty != null) _failureEmpty.Visibility = _failureChoices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
          if (_failureCount != null) _failureCount.Text = _failureChoices.Count == 0 ? "失败记录" : _failureChoices.Count.ToString() + " 件 · 勾选需要重试的专利";
          // The focus runs only once per request. It finds the newest basic, search, fee or login
          // failure that matches the focus job (dashes removed) and the focus key. Filling the job
          // and patent boxes fires TextChanged, so the log filters again.
          if (_autoFocusFailureLog) {
            _autoFocusFailureLog = false;
            var failure = snapshot.Events.LastOrDefault(e => e.Outcome == "failure" && new[] { "basic", "search", "fee", "login" }.Contains(e.Stage) && (_diagnosticFocusJob.Length == 0 || e.JobId == _diagnosticFocusJob.Replace("-", "")) && (_diagnosticFocusKey.Length == 0 || e.PatentKey == _diagnosticFocusKey));
            if (failure != null) { _diagnosticFocusJob = failure.JobId; _diagnosticFocusKey = failure.PatentKey; _logJob.Text = failure.JobId; _logPatent.Text = failure.PatentKey; _logStage.SelectedItem = "全部接口"; }
          }
          // While the job is in one of these unfinished states, the hint says the existing queue
          // is kept and the remaining tasks must be continued or cancelled before failures are
          // retried.
          _taskHint.Text = job != null && new[] { "blocked", "paused", "interrupted", "running", "pausing" }.Contains(job.Status) ? "已有未完成任务，保留原队列。请先继续剩余任务或明确取消，再选择失败项重试。" : "";
          ApplyLogFilters();
        } catch {
          // On any read failure the hint says the original queue was left unchanged, but only if
          // no newer view has taken over.
          if (version == _taskViewVersion && _taskHint != null) _taskHint.Text = "任务或日志读取失败，原队列未修改。";
        } finally {
          if (version == _taskViewVersion) _loadingTaskDetails = false;
        }
      }

      /// <summary>
      /// Converts an item's status, and for some statuses its result code, into the text shown in
      /// the queue. Any status not listed falls through to "to be verified".
      /// </summary>
      private string QueueItemStatus(OfficialQueryItem item) {
        if (item.Status == "pending") return "等待";
        // An in-flight item shows "waiting to send" while the live progress stage starts with
        // "waiting:", and "querying" otherwise.
        if (item.Status == "in_flight") return _latestProgress != null && !String.IsNullOrEmpty(_latestProgress.CurrentStage) && _latestProgress.CurrentStage.StartsWith("waiting:", StringComparison.Ordinal) ? "等待发送" : "查询中";
        if (item.Status == "succeeded") return "成功";
        if (item.Status == "unknown") return item.ResultCode == "partial_information" ? "信息待补全" : "人工待核实";
        if (item.Status == "skipped_cached") return "缓存跳过";
        // Failed items are split into three groups: auth_expired and auth_required mean a login is
        // needed; permission_denied, http_412 and service_412 mean the site refused; anything else
        // is a plain failure.
        if (item.Status == "failed") return item.ResultCode == "auth_expired" || item.ResultCode == "auth_required" ? "需登录" : (item.ResultCode == "permission_denied" || item.ResultCode == "http_412" || item.ResultCode == "service_412") ? "官网拒绝" : "失败";
        if (item.Status == "skipped_policy") return "策略跳过";
        if (item.Status == "skipped_review") return "核对后再查";
        if (item.Status == "skipped_unsupported") return "格式不支持";
        if (item.Status == "cancelled") return "已取消";
        return "待核实";
      }

      /// <summary>
      /// Updates the existing QueueRow objects in place, matched by number with an ordinal
      /// comparison. New numbers get new rows, and rows no longer in the job are removed, so the
      /// bound table keeps its row objects instead of being rebuilt.
      /// </summary>
      private void RenderQueueSnapshot(OfficialQueryJob job) {
        if (_queueTable == null) return;
        var indexByNumber = _queueRows.ToDictionary(r => r.Number, StringComparer.Ordinal);
        var live = new HashSet<string>();
        foreach (var item in job == null ? new List<OfficialQueryItem>() : job.Items) {
          var number = item.ApplicationNumber;
          live.Add(number);
          QueueRow row;
          if (!indexByNumber.TryGetValue(number, out row)) { row = new QueueRow { Number = number }; _queueRows.Add(row); }
          var record = _ledger == null ? null : Find(_ledger, number);
          // If there is a job, an in-flight item without parallel accounts shows the live progress
          // stage. In every other case it shows the item's stored stage.
          row.Update(job.Id, (record == null ? "" : record.Title) + "\n" + number, PhaseLabel(item.Status == "in_flight" && _latestProgress != null && !job.SettingsSnapshot.ParallelAccounts ? _latestProgress.CurrentStage : item.Stage), QueueItemStatus(item), QueryReasonLabel(item.ResultCode));
        }
        // Walking backwards means RemoveAt does not shift rows that have not been checked yet.
        for (int i = _queueRows.Count - 1; i >= 0; i--) if (!live.Contains(_queueRows[i].Number)) _queueRows.RemoveAt(i);
        ApplyQueueFilter();
      }

      /// <summary>
      /// Walks the whole visual tree and sets the window font on every control and text block.
      /// _logText is skipped, so it keeps whatever font it already has.
      /// </summary>
      private void ApplyTaskTypography(DependencyObject root) {
        if (root is Control && root != _logText) ((Control)root).FontFamily = FontFamily;
        if (root is TextBlock) ((TextBlock)root).FontFamily = FontFamily;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++) ApplyTaskTypography(VisualTreeHelper.GetChild(root, i));
      }

      /// <summary>
      /// Each control is null-checked because this may run before the task window's controls have
      /// been built. Colours come from _colors, and row, cell and header styles come from the main
      /// _table.
      /// </summary>
      private void StyleQueryTaskControls() {
        foreach (var item in new TextBox[] { _logText, _logDate, _logJob, _logPatent }) if (item != null) StyleInput(item);
        foreach (var item in new ComboBox[] { _logHttp, _logFailure, _logStage, _logRawState }) if (item != null) StyleCombo(item);
        if (_taskWindow != null) { _taskWindow.Background = _colors.Bg; _taskWindow.Foreground = _colors.Fg; }
        if (_logText != null) _logText.SetResourceReference(Control.BackgroundProperty, "Card");
        if (_queueTable != null) {
          _queueTable.ColumnHeaderHeight = 34;
          _queueTable.FontFamily = FontFamily;
        }
        if (_queueTable != null) {
          _queueTable.Background = _colors.Card;
          _queueTable.Foreground = _colors.Fg;
          _queueTable.RowStyle = _table.RowStyle;
          _queueTable.CellStyle = _table.CellStyle;
          _queueTable.HorizontalGridLinesBrush = _colors.Line;
          _queueTable.ColumnHeaderStyle = _table.ColumnHeaderStyle;
          _queueTable.BorderBrush = _colors.Line;
        }
        if (_queueFilter != null) StyleCombo(_queueFilter);
        if (_failureTable != null) {
          _failureTable.Background = _colors.Card;
          _failureTable.Foreground = _colors.Fg;
          _failureTable.BorderBrush = _colors.Line;
          _failureTable.RowBackground = _colors.Card;
          // The alternating row background uses the same card colour, so failure rows are not
          // striped.
          _failureTable.AlternatingRowBackground = _colors.Card;
          _failureTable.CellStyle = _table.CellStyle;
          _failureTable.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
          _failureTable.HorizontalGridLinesBrush = _colors.Line;
          _failureTable.RowStyle = _table.RowStyle;
          _failureTable.ColumnHeaderStyle = _table.ColumnHeaderStyle;
        }
      }

      private async Task RetryChosenFailuresAsync() {
        // Committing the cell edit and then the row edit pushes a checkbox that is still being
        // edited into FailureChoice.Selected before the selection is read.
        _failureTable.CommitEdit(DataGridEditingUnit.Cell, true);
        _failureTable.CommitEdit(DataGridEditingUnit.Row, true);
        var chosen = _failureChoices.Where(f => f.Selected).ToArray();
        if (chosen.Length == 0) { _taskHint.Text = "请先勾选一件或多件失败专利。"; return; }
        // If any chosen item is Rejected, the user must confirm with OK that the login,
        // permissions and records have been checked on the site. Cancel stops the retry without
        // starting anything.
        if (chosen.Any(f => f.Rejected) && System.Windows.MessageBox.Show(this, "所选项目包含官网明确拒绝或结果不明的记录。请先在官网核对登录、权限和记录。本次只重试勾选的 " + chosen.Length.ToString() + " 件，遇到拒绝仍停批。是否已核对并继续？", "核对后重试", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
        await StartQueryAsync(OfficialQueryMode.All, chosen.Select(f => f.Number).ToArray(), true, true);
        // Reloading afterwards rebuilds the failure list and the logs from the state the new query
        // left behind.
        await LoadQueryTaskDetailsAsync();
      }

      private void ApplyLogFilters() {
        // The returned task is stored instead of awaited, so callers from change handlers return
        // at once. Stale runs stop themselves through the version checks.
        _pendingLogFilter = FilterLogsAsync();
      }

      private async Task FilterLogsAsync() {
        var start = new DateTime();
        string key, job, http, failure, stage, rawState;
        bool onlyFailed;
        if (_logDate == null || _logJob == null || _logPatent == null || _logHttp == null || _logFailure == null || _logStage == null || _logRawState == null || _logText == null) return;
        // The counter is raised before the date is checked, so even a run with a bad date makes
        // any earlier, still-pending filter run stale.
        int filterVersion = ++_logFilterVersion;
        int viewVersion = _taskViewVersion;
        // An unparsable date clears both the filtered events and the log text, then returns before
        // any other filter value is read.
        if (!DateTime.TryParseExact(_logDate.Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) {
          _filteredRequestEvents.Clear();
          _logText.Clear();
          if (_logHint != null) _logHint.Text = "日期请使用 yyyy-MM-dd。";
          return;
        }
        key = _logPatent.Text.Trim();
        // If the normalized input looks like a full application number (8 or 12 digits followed by
        // a digit or X), it is converted to a patent key. Any other text is looked for in
        // PatentKey as typed.
        if (Regex.IsMatch(PatentStore.NormalizeApplicationNumber(key), @"^\d{8}[\dX]$|^\d{12}[\dX]$")) key = _diagnostics.PatentKey(key);
        // Dashes are removed so that a pasted job id matches the form stored in events.
        job = _logJob.Text.Trim().Replace("-", "");
        http = _logHttp.SelectedItem as string ?? "全部HTTP";
        failure = _logFailure.SelectedItem as string ?? "全部失败类型";
        stage = _logStage.SelectedItem as string ?? "全部接口";
        // An empty rawState applies no raw-state filter. "有原始状态" requires a non-empty RawState.
        // "结果不确定" requires one of two failure kinds. Any other value matches the listed decision
        // codes.
        rawState = _logRawState.SelectedItem as string;
        onlyFailed = _onlyFailedLogs;
        var filter = new DiagnosticLogFilter { start = start, job = job, key = key, http = http, failure = failure, stage = stage, onlyFailed = onlyFailed, rawState = rawState };
        try {
          // The 120 ms delay lets a burst of edits end in a single run. Only the latest run passes
          // the version check.
          await Task.Delay(120);
          if (_closed || !_showQueryTasks || viewVersion != _taskViewVersion || filterVersion != _logFilterVersion) return;
          var source = _loadedRequestEvents;
          // Every match is kept for copy and export; the preview text holds the last 200.
          var result = await Task.Run(() => new DiagnosticLogQuery { source = source, filter = filter }.BuildPreview());
          // The checks are repeated because the view or the filter may have changed while the
          // worker ran.
          if (_closed || !_showQueryTasks || viewVersion != _taskViewVersion || filterVersion != _logFilterVersion) return;
          _filteredRequestEvents = result.Events;
          _logText.Text = result.Events.Count == 0 ? "当前筛选下暂无日志。" : result.Text;
          foreach (var pair in _logScopes) {
            // The four scope buttons light up: failures-only, current job when a job is set,
            // current patent when a key is set, and the all scope only when no filter is active.
            bool active = pair.Key == "仅失败" ? onlyFailed : pair.Key == "当前任务" ? job.Length > 0 : pair.Key == "当前专利" ? key.Length > 0 : !onlyFailed && job.Length == 0 && key.Length == 0 && http == "全部HTTP" && failure == "全部失败类型" && stage == "全部接口";
            pair.Value.SetResourceReference(Control.BackgroundProperty, active ? "Selected" : "Transparent");
          }
          _logHint.Text = "匹配 " + _filteredRequestEvents.Count.ToString() + " 条 · 显示最近 " + Math.Min(200, _filteredRequestEvents.Count).ToString() + " 条摘要，完整内容可复制或导出。" + ((job.Length > 0 || key.Length > 0 || stage != "全部接口") ? " 当前已筛选。" : "") + (_onlyFailedLogs ? " 仅失败。" : "") + (String.IsNullOrEmpty(_diagnostics.Warning) ? "" : "\n" + _diagnostics.Warning);
          // The automatic side is the newest automatic fee failure in the current job and patent
          // scope; the manual side is the newest manual observation there that got HTTP 200 and
          // service code 200.
          var latest = _loadedRequestEvents.LastOrDefault(filter.IsFeeFailure);
          var compareTarget = _loadedRequestEvents.LastOrDefault(filter.IsManualSuccess);
          // With no automatic failure it says there is nothing to compare. With no manual success
          // it suggests watching one manual fee request on the site. Otherwise it lists HTTP
          // status, service code, response type, authentication and token flags, and dynamic
          // parameter and header flags side by side, and notes that differences are only clues.
          if (_compareText != null) _compareText.Text = latest == null ? "暂无当前范围的自动费用失败记录。" : compareTarget == null ? "已定位自动失败；可观察一次官网手动成功费用请求进行脱敏对照。" : "对照：自动 HTTP " + latest.HttpStatus + " / 业务 " + latest.ServiceCode + "；手动 HTTP " + compareTarget.HttpStatus + " / 业务 " + compareTarget.ServiceCode + "\n响应类型：" + latest.ResponseType + " / " + compareTarget.ResponseType + "；认证可用：" + BoolLabel(latest.AuthenticationPresent) + " / " + BoolLabel(compareTarget.AuthenticationPresent) + "；与页面令牌一致：" + BoolLabel(latest.TokenMatchesPage) + " / " + BoolLabel(compareTarget.TokenMatchesPage) + "\n自动动态参数/头：" + BoolLabel(latest.DynamicParameterPresent) + "/" + BoolLabel(latest.DynamicHeaderPresent) + "；手动：" + BoolLabel(compareTarget.DynamicParameterPresent) + "/" + BoolLabel(compareTarget.DynamicHeaderPresent) + "。自动发送后的动态字段可能未知；差异仅作线索，不能确定412原因。手动专利身份以官网所选为准。";
        } catch {
          // The log text and events are left as they were. Only a run that is still current
          // reports the failure.
          if (!_closed && _showQueryTasks && viewVersion == _taskViewVersion && filterVersion == _logFilterVersion) _logHint.Text = "日志筛选未完成，请稍后刷新；原日志保留。";
        }
      }

      /// <summary>
      /// Writes one line per event for at most the last 200 events. Each line holds the local time
      /// to the millisecond, stage and event name, HTTP status, outcome, the decision code or else
      /// the failure kind, the duration when known, and the patent key.
      /// </summary>
      internal static string CompactLogPreview(IList<OfficialQueryDiagnosticEvent> events) {
        var text = new System.Text.StringBuilder();
        foreach (var e in events.Skip(Math.Max(0, events.Count - 200))) {
          text.Append(e.TimeUtc.ToLocalTime().ToString("HH:mm:ss.fff")).Append("  ").Append(e.Stage).Append(" / ").Append(e.EventName).Append("  HTTP ").Append(e.HttpStatus).Append("  ").Append(e.Outcome).Append("  ").Append(String.IsNullOrEmpty(e.DecisionCode) ? e.FailureKind : e.DecisionCode).Append("  ").Append(e.DurationMilliseconds.HasValue ? e.DurationMilliseconds.ToString() + " ms" : "").Append("  ").Append(e.PatentKey).AppendLine();
        }
        return text.ToString();
      }
    }
  }
}
