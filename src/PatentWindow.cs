/*
 * Runs the ledger window's backup, restore-confirmation, startup, like-entry, local-load and
 * paste-to-add flows. The constructor wires the store, diagnostics, login recovery and an optional
 * query coordinator, then starts a one-second timer. The Loaded handler then runs in order: load
 * the ledger, look for a backup, guide login setup, query the like entry. Confirmation dialogs are
 * modeless; the caller disables the owner and awaits a TaskCompletionSource completed by the
 * dialog's callback. Shared flags keep async work from touching a closed window or applying stale
 * results: _closed, _requestVersion, _backupBusy and _backupRestored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace PatentRuntime {
    public static partial class ProgramCore {
        public sealed partial class PatentWindow : Window {
            /// <summary>
            /// Returns the encoded backup bytes, or null when the user declines the unencrypted
            /// warning, the owner dialog has closed, or cancellation was requested. A bad mode or
            /// per-backup password throws InvalidDataException with a user-facing message; for
            /// example, a 9-character password throws before anything is captured.
            /// </summary>
            async Task<byte[]> CreateBackupForUiAsync(FormDialog owner, string mode, string password, string repeat, bool cloud, CancellationToken cancel) {
                // Modes are matched by exact string. Anything other than the three known values
                // ends in the "choose a backup mode" exception below.
                bool plain = mode == "不加密（无密码）";
                bool fixedPassword = mode == "使用固定密码";
                if (!plain && !fixedPassword) {
                    if (mode != "本次输入密码") throw new InvalidDataException("请选择备份方式。");
                    if (password != repeat) throw new InvalidDataException("两次输入的备份密码不一致。");
                    if (password.Length < 10 || password.Length > 1024)
                        throw new InvalidDataException("本次备份密码应为 10–1024 个字符；不设密码请明确选择“不加密”。");
                }
                if (plain) {
                    // The policy is read off the UI thread. The warning is skipped only when the
                    // policy has unencrypted backup enabled and its risk already accepted;
                    // otherwise the user must confirm this export.
                    PatentAutoBackupPolicy policy = await Task.Run(() => PatentAutomaticBackup.Policy(_store.DataDirectory));
                    // Checked after the await because the owner dialog may have been closed or the
                    // operation cancelled while the policy was loading.
                    if (!owner.IsVisible || cancel.IsCancellationRequested) return null;
                    if (!policy.Unencrypted || !policy.UnencryptedRiskAccepted)
                        if (!await ConfirmPlainBackupAsync(owner, cloud ? "本次会将未加密配置备份到当前 Quicker 账户云端。" : "本次会导出未加密配置文件。")) return null;
                }
                // Checked again because the confirmation dialog may have been open for a long
                // time.
                if (!owner.IsVisible || cancel.IsCancellationRequested) return null;
                return await Task.Run(() => {
                    // Throws OperationCanceledException on the worker thread if cancellation
                    // arrived before the work started.
                    cancel.ThrowIfCancellationRequested();
                    // The guard scope covers both capturing and encoding, so the document is
                    // captured and encoded inside one scope.
                    using (BackupDataGuard.Enter(_store.DataDirectory)) {
                        PatentBackupDocument document = PatentBackup.Capture(_store.DataDirectory);
                        // ClearSecrets runs in finally, so the captured document is cleared
                        // whether encoding succeeds or throws.
                        try {
                            return plain ? PatentBackup.EncodePlaintext(document, true) :
                                fixedPassword ? PatentBackupSettings.EncodeFixed(_store.DataDirectory, document) :
                                PatentBackup.Encrypt(document, password);
                        } finally { document.ClearSecrets(); }
                    }
                });
            }

            /// <summary>
            /// Resolves true only when the user presses the submit button ("still unencrypted").
            /// The owner stays disabled until the dialog reports a result.
            /// </summary>
            async Task<bool> ConfirmPlainBackupAsync(FormDialog owner, string scope) {
                var confirm = new FormDialog(owner, "确认不加密备份", _colors);
                confirm.Width = 560;
                confirm.SetSubmitText("仍然不加密");
                confirm.SetCancelText("取消");
                confirm.AddInfo(scope);
                TextBlock warning = confirm.AddPreview();
                warning.Foreground = _colors.Danger;
                warning.Text = "不加密备份会包含可直接读取的账号、登录密码、监控申请号及台账。任何取得配置文件或云端备份内容的人都能查看这些信息，也可修改内容。请只保存在自己可信的位置。";
                confirm.AddInfo("如果希望保护这些信息，请取消并选择固定密码或本次输入密码。");
                var answer = new TaskCompletionSource<bool>();
                owner.IsEnabled = false;
                try {
                    // TrySetResult tolerates the callback running more than once; only the first
                    // answer counts.
                    confirm.ShowModeless(accepted => answer.TrySetResult(accepted));
                    return await answer.Task;
                } finally { if (owner.IsVisible) owner.IsEnabled = true; }
            }

            /// <summary>
            /// Shows what a restore would replace and resolves true only on confirmation.
            /// Ledger-only backups show a patent count, for example "旧版台账 · 12 件专利", while full
            /// backups show the document's own Summary.
            /// </summary>
            async Task<bool> ConfirmBackupRestoreAsync(FormDialog owner, PatentBackupDocument data, PatentBrowserRestorePlan plan) {
                var confirm = new FormDialog(owner, "确认恢复备份", _colors);
                confirm.Width = 560;
                confirm.SetSubmitText("确认恢复");
                confirm.SetCancelText("取消");
                confirm.AddSection("即将恢复");
                confirm.AddInfo(data.LedgerOnly ? "旧版台账 · " + data.Ledger.Patents.Count + " 件专利" : data.Summary);
                // Unencrypted files get an extra notice that the account and login password are
                // readable.
                if (data.UnencryptedFile)
                    confirm.AddInfo("这是未加密备份，文件中的账号和登录密码可直接读取，请妥善保管。");
                confirm.AddSection("浏览器环境");
                confirm.AddInfo(plan.Summary);
                confirm.AddSection("恢复范围");
                confirm.AddInfo(data.LedgerOnly ? "替换当前台账，保留现有官网账号、密码和浏览器环境。" : "替换当前台账、设置和登录配置。自动核查和自动备份恢复后暂停，可在设置中重新启用。");
                confirm.AddInfo("恢复前会自动保留当前数据的回退副本。取消不会修改任何配置。");
                var answer = new TaskCompletionSource<bool>();
                owner.IsEnabled = false;
                try {
                    confirm.ShowModeless(accepted => answer.TrySetResult(accepted));
                    return await answer.Task;
                } finally { if (owner.IsVisible) owner.IsEnabled = true; }
            }

            /// <summary>
            /// Runs one backup operation at a time and does nothing once a restore has completed.
            /// Cancellation ends silently. Any other exception is shown as "操作未完成：" plus its
            /// message, but only while the dialog is still visible.
            /// </summary>
            async Task RunBackupOperationAsync(FormDialog d, TextBlock status, Func<Task> work) {
                if (_backupBusy || _backupRestored) return;
                _backupBusy = true; d.SetContentLoading(true); d.ShowError(null);
                try { await work(); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { if (d.IsVisible) d.ShowError("操作未完成：" + ex.Message); }
                finally { _backupBusy = false; if (d.IsVisible) { d.SetContentLoading(_backupRestored); d.SetSubmitEnabled(false); } }
            }
            /// <summary>
            /// These start as already-completed tasks, so awaiting one before any work is assigned
            /// continues at once.
            /// </summary>
            Task _backupWork = Task.FromResult(true);
            Task _automaticBackupWork = Task.FromResult(true);
            Task _finalLayoutSave = Task.FromResult(true);

            readonly DataGrid _table = new DataGrid();
            readonly TextBlock _emptyHint = new TextBlock();
            readonly TextBox _search = new TextBox();
            readonly ComboBox _filter = new ComboBox();
            readonly PasswordBox _token = new PasswordBox();
            readonly PasswordBox _userType = new PasswordBox();
            readonly TextBlock _status = new TextBlock();
            readonly TextBlock _sessionHint = new TextBlock();
            readonly TextBox _queryResult = new TextBox();
            readonly DockPanel _detail = new DockPanel();
            readonly List<TextBlock> _statValues = new List<TextBlock>();
            readonly List<Button> _buttons = new List<Button>();
            readonly List<Button> _detailButtons = new List<Button>();
            readonly TextBlock _likeError = new TextBlock();
            readonly TextBlock _queueStatus = new TextBlock();
            readonly ProgressBar _queueProgress = new ProgressBar();
            /// <summary>
            /// The -1 starting values mark counts that have not been recorded yet.
            /// </summary>
            int _lastQueueCompleted = -1;
            string _lastQueueJobId = "";
            int _pendingQueryCount = -1;
            int _highRiskPendingCount = -1;
            string _sessionDiagnostic = "";
            string _themeMode = "system";
            readonly DispatcherTimer _searchDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            readonly Dictionary<string, HashSet<string>> _columnFilters = new Dictionary<string, HashSet<string>>();
            readonly StackPanel _filterTokens = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
            string _headerFilterSignature = "";
            /// <summary>
            /// The remembered size starts equal to the 1360×820 set in the constructor.
            /// </summary>
            double _rememberedWidth = 1360;
            double _rememberedHeight = 820;
            double _drawerWidth = 420;
            string _tableDensity = "standard";
            readonly TextBlock _filterSummary = new TextBlock();
            readonly TextBlock _selectionCount = new TextBlock();
            readonly List<Button> _selectionButtons = new List<Button>();
            readonly List<Button> _selectionSecondary = new List<Button>();
            int _selectionMode = -1;
            readonly TextBlock _headingCount = new TextBlock();
            readonly TextBlock _queueCount = new TextBlock();
            readonly ContentControl _queueIcon = new ContentControl();
            /// <summary>
            /// A copy of DefaultQuickFilters, so reordering it never changes the shared default
            /// list.
            /// </summary>
            readonly List<string> _quickFilterOrder = new List<string>(DefaultQuickFilters);
            readonly Dictionary<string, Button> _statFilters = new Dictionary<string, Button>();
            readonly ObservableCollection<PatentRow> _rows = new ObservableCollection<PatentRow>();
            readonly Dictionary<string, Button> _quickFilters = new Dictionary<string, Button>();
            readonly ComboBox _typeFilter = new ComboBox();
            readonly ComboBox _ownerFilter = new ComboBox();
            readonly ComboBox _paymentFilter = new ComboBox();
            readonly StackPanel _batchBar = new StackPanel();
            string _quickFilter = "全部";
            string _sortKey = "";
            string _detailSignature = "";
            readonly Dictionary<string, double> _defaultWidths = new Dictionary<string, double>();
            /// <summary>
            /// Started at construction, so elapsed time counts from window creation.
            /// </summary>
            readonly Stopwatch _progressDisplayClock = Stopwatch.StartNew();
            readonly ObservableCollection<QueueRow> _queueRows = new ObservableCollection<QueueRow>();
            readonly TextBlock _queueResults = new TextBlock();
            readonly WrapPanel _accountProgressPanel = new WrapPanel();
            readonly Dictionary<string, TextBlock> _accountProgressLabels = new Dictionary<string, TextBlock>();
            readonly Dictionary<string, Button> _logScopes = new Dictionary<string, Button>();
            string _unrecognizedImportLines = "";
            string _diagnosticFocusJob = "";
            string _diagnosticFocusKey = "";
            IList<OfficialQueryDiagnosticEvent> _loadedRequestEvents = new List<OfficialQueryDiagnosticEvent>();
            List<OfficialQueryDiagnosticEvent> _filteredRequestEvents = new List<OfficialQueryDiagnosticEvent>();
            List<FailureChoice> _failureChoices = new List<FailureChoice>();
            int _lastQueueTextCompleted = -1;
            readonly List<Button> _taskButtons = new List<Button>();
            string _extensionSetupIncident = "";

            /// <summary>
            /// Only store is required. An initial ledger or load error lets the window render at
            /// once without loading. The coordinator and its progress events exist only when
            /// coordinatorQueryAsync is supplied.
            /// </summary>
            public PatentWindow(PatentStore store, IStepContext context, Func<string, string, string, OfficialQuerySettings, CancellationToken, Task<CnipaFeeQueryResult>> queryAsync = null, Func<string, OfficialQuerySettings, CancellationToken, Task<CnipaFeeQueryResult>> coordinatorQueryAsync = null, PatentLedger initialLedger = null, string initialLoadError = null) {
                if (store == null) throw new ArgumentNullException("store");
                _store = store;
                // Treated as a first start when neither patents.xml nor official-query-state.xml
                // exists in the data directory.
                _backupFirstStart = !File.Exists(Path.Combine(store.DataDirectory, "patents.xml")) && !File.Exists(Path.Combine(store.DataDirectory, "official-query-state.xml"));
                // Closing is refused while a backup commit is running, so the window cannot
                // disappear mid-commit.
                Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args) { if (_backupCommitting) args.Cancel = true; };
                _context = context;
                _queryAsync = queryAsync;
                _diagnostics = new OfficialQueryDiagnostics(store.DataDirectory);
                _loginRecovery = new OfficialLoginRecovery(context, store.DataDirectory);
                if (coordinatorQueryAsync != null) {
                    // Every coordinator request gets the shared login recovery attached to its
                    // settings before it is sent.
                    _coordinator = new OfficialQueryCoordinator(store, async delegate(string number, OfficialQuerySettings settings, CancellationToken cancellation) {
                        settings.RequestContext.LoginRecovery = _loginRecovery;
                        string bearer = "";
                        string userType = "";
                        // The PasswordBox values belong to the UI thread, so the coordinator's
                        // worker reads them through Dispatcher.Invoke.
                        Dispatcher.Invoke(delegate {
                            bearer = _token.Password.Trim();
                            userType = _userType.Password.Trim();
                        });
                        // Manual credentials must be both filled or both empty; a token without a
                        // user type throws.
                        if ((bearer.Length == 0) != (userType.Length == 0)) throw new InvalidOperationException("手动凭据不完整。");
                        // Filled manual credentials take precedence when a manual query function
                        // exists; otherwise the coordinator's own query runs.
                        if (bearer.Length > 0 && _queryAsync != null)
                            return await _queryAsync(number, bearer, userType, settings, cancellation);
                        return await coordinatorQueryAsync(number, settings, cancellation);
                    });
                    _coordinator.ProgressChanged += OnQueryProgressChanged;
                }
                Title = "专利年费监控";
                Width = 1360;
                Height = 820;
                MinWidth = 970;
                MinHeight = 640;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
                FontSize = 13;
                UseLayoutRounding = true;
                SnapsToDevicePixels = true;
                _ledger = initialLedger;
                // A ledger without settings falls back to the "system" theme.
                if (initialLedger != null) _themeMode = initialLedger.Settings == null ? "system" : initialLedger.Settings.ThemeMode;
                BuildWindow();
                ApplyTheme();
                _queueTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                // Timing is redrawn every second. Progress and the diagnostic warning refresh on
                // every fifth tick, that is on ticks 5, 10, 15 and so on.
                _queueTimer.Tick += delegate {
                    if (!_closed) {
                        RenderQueryTiming(_latestProgress);
                        if (++_queuePollTicks % 5 == 0) { UpdateQueryProgress(); CheckDiagnosticWarning(); }
                    }
                };
                _queueTimer.Start();
                // With a preloaded ledger the rows render immediately; without one, the Loaded
                // handler loads it.
                if (initialLedger != null) { UpdatePendingQueryCounts(); RenderRows(); UpdateQueryProgress(); }
                if (initialLoadError != null) SetStatus("本地台账读取失败：" + initialLoadError, true);
                // Local loading runs only when neither a ledger nor a load error was passed in.
                // The login guide runs only when backup discovery returns false, and the like
                // query always runs last.
                Loaded += async delegate { if (initialLedger == null && initialLoadError == null) await LoadLocalAsync(); if (!await DiscoverBackupOnOpenAsync()) await GuideLoginSetupOnOpenAsync(); await QueryLikeAsync(); };
                // Marks the window closed so pending awaits skip UI work. Bumping the versions
                // makes in-flight loads discard their results. Pausing the coordinator ignores any
                // exception.
                Closed += delegate {
                    _closed = true;
                    if (_loginTestCancellation != null) _loginTestCancellation.Cancel();
                    _requestVersion++;
                    _diagnosticVersion++;
                    if (_queueTimer != null) _queueTimer.Stop();
                    if (_coordinator != null) _coordinator.ProgressChanged -= OnQueryProgressChanged;
                    if (_coordinator != null) try { _coordinator.PauseForClose(); } catch { }
                };
            }

            /// <summary>
            /// Polls the coordinator snapshot on the thread pool every 250 ms until it reports not
            /// running. Returns at once when there is no coordinator.
            /// </summary>
            public async Task WaitForQueryIdleAsync() {
                while (_coordinator != null) {
                    OfficialQuerySnapshot snapshot = await Task.Run(() => _coordinator.LoadSnapshot());
                    if (!snapshot.Running) break;
                    await Task.Delay(250);
                }
            }

            FrameworkElement BuildLikeArea() {
                // Starts collapsed; QueryLikeAsync decides whether it is shown.
                _likeArea = new Grid { Width = 94, Height = 36, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
                _likeButton = MakeButton("♡ 喜欢", false, async delegate { await LikeAsync("like"); });
                _likeButton.Width = 94;
                _likeButton.Height = 34;
                _likeButton.Margin = new Thickness(0);
                _likeButton.ToolTip = "点赞本动作";
                _likeArea.Children.Add(_likeButton);
                _likeClose = MakeButton("×", false, async delegate { await LikeAsync("hide"); });
                _likeClose.Width = 17;
                _likeClose.Height = 17;
                _likeClose.MinWidth = 0;
                _likeClose.MinHeight = 0;
                _likeClose.Padding = new Thickness(0);
                _likeClose.Margin = new Thickness(0);
                _likeClose.HorizontalAlignment = HorizontalAlignment.Right;
                _likeClose.VerticalAlignment = VerticalAlignment.Top;
                _likeClose.Visibility = Visibility.Collapsed;
                _likeClose.ToolTip = "不再显示点赞入口";
                _likeArea.Children.Add(_likeClose);
                // The close button appears on hover only while no like operation is running.
                _likeArea.MouseEnter += delegate { if (!_likeBusy) _likeClose.Visibility = Visibility.Visible; };
                _likeArea.MouseLeave += delegate { _likeClose.Visibility = Visibility.Collapsed; };
                return _likeArea;
            }

            /// <summary>
            /// Shows the like entry only when the result is not hidden, is supported and its rtn is
            /// exactly "READY". Any exception hides the entry.
            /// </summary>
            async Task QueryLikeAsync() {
                if (_context == null || _likeArea == null) return;
                try {
                    IDictionary<string, object> result = await ActionEntry.RunSpCompatAsync(_context, "点赞本动作(动作内副本)",
                        new Dictionary<string, object> { { "operation", "query" }, { "legacyHidden", false } });
                    if (_closed) return;
                    _likeArea.Visibility = !LikeBool(result, "hidden") && LikeBool(result, "supported") && LikeText(result, "rtn") == "READY"
                        ? Visibility.Visible : Visibility.Collapsed;
                } catch {
                    if (!_closed) _likeArea.Visibility = Visibility.Collapsed;
                }
            }

            async Task LikeAsync(string operation) {
                // _likeBusy keeps a second click from starting a parallel call; both buttons are
                // disabled for its duration.
                if (_context == null || _likeBusy) return;
                _likeBusy = true;
                _likeButton.IsEnabled = false;
                _likeClose.IsEnabled = false;
                _likeError.Text = "";
                _likeError.Visibility = Visibility.Collapsed;
                try {
                    IDictionary<string, object> result = await ActionEntry.RunSpCompatAsync(_context, "点赞本动作(动作内副本)",
                        new Dictionary<string, object> { { "operation", operation }, { "legacyHidden", false } });
                    if (_closed) return;
                    string rtn = LikeText(result, "rtn");
                    if (LikeBool(result, "hidden") || !LikeBool(result, "supported")) {
                        _likeArea.Visibility = Visibility.Collapsed;
                    } else {
                        _likeError.Text = "点赞入口操作未完成：" + (string.IsNullOrWhiteSpace(rtn) ? "请稍后重试。" : rtn);
                        _likeError.Visibility = Visibility.Visible;
                    }
                    // An rtn starting with FAIL or UNKNOWN, in any letter case, replaces the error
                    // text with rtn itself.
                    if (rtn.StartsWith("FAIL", StringComparison.OrdinalIgnoreCase) || rtn.StartsWith("UNKNOWN", StringComparison.OrdinalIgnoreCase)) {
                        _likeError.Text = rtn;
                        _likeError.Visibility = Visibility.Visible;
                    }
                } catch {
                    if (!_closed) {
                        _likeError.Text = "点赞入口操作失败，请稍后重试。";
                        _likeError.Visibility = Visibility.Visible;
                    }
                } finally {
                    // The busy flag always resets, but the buttons are re-enabled only while the
                    // window is open.
                    _likeBusy = false;
                    if (!_closed) {
                        _likeButton.IsEnabled = true;
                        _likeClose.IsEnabled = true;
                    }
                }
            }

            /// <summary>
            /// Finds the key by a case-insensitive linear scan, so "Hidden" and "hidden" both
            /// match. The first match wins, and a null dictionary or a missing key gives null.
            /// </summary>
            static object LikeValue(IDictionary<string, object> data, string key) {
                if (data == null) return null;
                foreach (var pair in data) if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)) return pair.Value;
                return null;
            }
            /// <summary>
            /// True only when the value's invariant text parses as true, such as a boolean true or
            /// "True"; values like "1" or "yes" give false.
            /// </summary>
            static bool LikeBool(IDictionary<string, object> data, string key) {
                var v = LikeValue(data, key);
                bool result;
                return v != null && bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out result) && result;
            }
            /// <summary>
            /// A missing key gives an empty string, so callers can call string methods on the
            /// result without a null check.
            /// </summary>
            static string LikeText(IDictionary<string, object> data, string key) {
                var v = LikeValue(data, key);
                return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Coalesces overlapping requests. While a load runs, further calls set _localLoadAgain
            /// and return the running task, so three calls during one load cause only one extra
            /// pass.
            /// </summary>
            Task LoadLocalAsync() {
                if (_localLoadTask != null && !_localLoadTask.IsCompleted) { _localLoadAgain = true; return _localLoadTask; }
                return _localLoadTask = LoadLocalCoreAsync();
            }

            async Task LoadLocalCoreAsync() {
                do {
                    _localLoadAgain = false;
                    // Any newer load or the window closing increments _requestVersion, so this
                    // pass discards its result and stops.
                    int version = ++_requestVersion;
                    try {
                        PatentLedger ledger = await Task.Run(() => _store.Load());
                        if (_closed || version != _requestVersion) break;
                        _ledger = ledger;
                        _themeMode = ledger.Settings == null ? "system" : ledger.Settings.ThemeMode;
                        UpdatePendingQueryCounts();
                        // The theme is reapplied only if colours were never built or the stored
                        // theme mode changed.
                        if (_colors == null || _appliedThemeMode != _themeMode) ApplyTheme();
                        RenderRowsCore(false);
                        UpdateQueryProgress();
                        SetStatus("", false);
                    } catch (Exception ex) {
                        // A failed pass reports the error, and the loop still repeats if another
                        // load was requested meanwhile.
                        if (!_closed) SetStatus("本地台账读取失败：" + ex.Message, true);
                    }
                } while (_localLoadAgain && !_closed);
            }

            PatentRecord SelectedRecord() {
                // Null unless exactly one row is selected, so multi-selection never yields a
                // record.
                if (_table.SelectedItems.Count != 1) return null;
                PatentRow row = _table.SelectedItems[0] as PatentRow;
                return row == null ? null : row.Record;
            }
            /// <summary>
            /// Opens the paste dialog with a live preview, adds only numbers not already in the
            /// ledger, then queues the added numbers for checking. Every failure after the dialog
            /// closes becomes a status message, since the method is async void.
            /// </summary>
            async void AddPastedNumbers() {
                if (_ledger == null) { SetStatus("台账尚未读取，请稍后再添加。", true); return; }
                FormDialog dialog = NewDialog("添加专利");
                dialog.AddAction("从 CSV 导入…", delegate { dialog.Close(); ImportCsv(); });
                dialog.SetSubmitText("添加并查询");
                StackPanel body = new StackPanel();
                dialog.AddContent(body);
                dialog.AddInfo("每行粘贴一个申请号，支持 CN / ZL 前缀、校验位前的点号、空格及短横线。旧制 9 位申请号可入台账；当前官网自动核费仅支持 13 位申请号。公开号不能直接当申请号。");
                TextBox input = dialog.AddMultiText("numbers", "申请号（单个或多行粘贴）", "");
                // The returned function reports whether applicant extraction is still running;
                // validation uses it to block submission meanwhile.
                Func<bool> extracting = ConfigureApplicantExtraction(dialog, body, input);
                TextBlock preview = dialog.AddPreview();
                BatchNumberScan accepted = null;
                Action updatePreview = delegate {
                    BatchNumberScan current = ScanPastedNumbers(input.Text);
                    int existing = CountExisting(current.Numbers, _ledger);
                    preview.Text = BatchPreview(current, existing);
                    preview.Foreground = current.InvalidLines.Count > 0 ? _colors.Danger : _colors.Muted;
                };
                input.TextChanged += delegate { updatePreview(); };
                updatePreview();
                // Validation rescans the text and keeps the scan in accepted, so the numbers added
                // are exactly the ones validated.
                dialog.Validate = delegate(FormDialog form) {
                    if (extracting()) return "正在提取申请号，请先完成或取消提取。";
                    accepted = ScanPastedNumbers(form.Value("numbers"));
                    if (accepted.Numbers.Count == 0) return "请粘贴申请号，每行一个。";
                    // Rejects input that is entirely present already. The update below checks
                    // again against the ledger as it stands when it is saved.
                    if (CountExisting(accepted.Numbers, _ledger) == accepted.Numbers.Count) return "这些申请号都已在台账中。";
                    return null;
                };
                dialog.Loaded += delegate { input.Focus(); };
                if (!dialog.ShowDialog().GetValueOrDefault() || accepted == null) return;
                try {
                    int added = 0, skipped = 0;
                    string firstAdded = null;
                    List<string> addedNumbers = new List<string>();
                    _ledger = await Task.Run(() => _store.Update(delegate(PatentLedger ledger) {
                        HashSet<string> existing = ExistingCanonicalNumbers(ledger);
                        foreach (string n in accepted.Numbers) {
                            // HashSet.Add returns false for numbers already in the ledger, and for
                            // any number added earlier in this loop; both count as skipped.
                            if (!existing.Add(n)) { skipped++; continue; }
                            ledger.Patents.Add(QuickPatent(n));
                            addedNumbers.Add(n);
                            if (firstAdded == null) firstAdded = n;
                            added++;
                        }
                        // Throwing when nothing was added sends this case to the catch block as a
                        // failure message.
                        if (added == 0) throw new InvalidOperationException("这些申请号都已在台账中。");
                    }));
                    if (_closed) return;
                    // Filters are cleared so the new rows are visible before the first added
                    // number is selected.
                    ClearLedgerFilters();
                    RenderRows();
                    SelectNumber(firstAdded);
                    await QueueAddedAsync(addedNumbers);
                    // Unrecognised lines are kept, joined by newlines, after the numbers have been
                    // queued.
                    _unrecognizedImportLines = string.Join("\n", accepted.InvalidLines);
                    // Reported duplicates combine the ledger matches skipped here with duplicates
                    // counted by the scan. For example, 2 skipped plus 1 from the scan shows "重复 3
                    // 件". The status is marked as an error whenever any line was unrecognised. It
                    // shows only when QueueAddedAsync cleared the line, so the queue's own message
                    // (unavailable, blocked, paused or failed) stays.
                    if (_status.Text.Length == 0) SetStatus("新增 " + added + " 件 · 重复 " + (skipped + accepted.Duplicates) + " 件 · 无法识别 " + accepted.InvalidLines.Count + " 行", accepted.InvalidLines.Count > 0);
                } catch (Exception ex) {
                    SetStatus("批量添加失败：" + ex.Message, true);
                }
            }
        }
    }
}
