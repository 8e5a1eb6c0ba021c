/*
 * Backs up the ledger to a key-value cloud store and runs the window's backup discovery and timed
 * automatic backup. A backup's bytes are Base64-encoded and split into numbered chunk entries. A
 * single index entry lists at most two versions, newest first. UploadAsync takes a snapshot of the
 * index, then writes the chunks and downloads them again to verify. Only if no other writer
 * changed the index does it publish a new index and blank the chunks of the version it dropped. On
 * open, the window starts a 15-second timer that never lets two automatic backups overlap. On
 * first start it also searches local directories and the cloud index for earlier configurations.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;

using System.Threading;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;


namespace PatentRuntime
{
public static partial class ProgramCore
{

    public static partial class PatentBackup
    {
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("SPFB0001");
        static readonly string[] DataFiles =
        {
            "patents.xml", "patents.xml.bak", "official-query-state.xml", "official-query-state.xml.bak",
            "auto-backup.xml", "auto-backup-state.xml", "browser-generation.txt", "browser-bindings.xml"
        };
    }
    /// <summary>
    /// One cloud backup version. ValidateVersion checks that Chunks, Bytes and Sha256 agree before
    /// any of its chunks are read or overwritten.
    /// </summary>
    public sealed class PatentCloudVersion
    {
        public string Id;
        public int Chunks;
        public int Bytes;
        public string Sha256;
        public DateTime CreatedUtc;
        /// <summary>
        /// CreatedUtc is stored in UTC and converted to local time only for display.
        /// </summary>
        public override string ToString() { return CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"); }
    }
    /// <summary>
    /// The index stored under the prefix plus "index". ListAsync accepts only Version 1 with at
    /// most two entries; UploadAsync writes the newest entry first.
    /// </summary>
    public sealed class PatentCloudIndex
    {
        public int Version = 1;
        public List<PatentCloudVersion> Backups = new List<PatentCloudVersion>();
    }
    public sealed class PatentBackupCloud
    {
        /// <summary>
        /// Every key starts with this prefix: chunk keys are prefix, Id, ".", chunk number, and the
        /// index key is prefix plus "index".
        /// </summary>
        const string Prefix = "stan.patentfee.backup.v1.";
        /// <summary>
        /// Maximum Base64 characters per chunk; DownloadAsync requires every chunk except the last
        /// to have exactly this length.
        /// </summary>
        const int ChunkChars = 60000;
        /// <summary>
        /// Limit on raw bytes. 2097152 bytes become 4 * 699051 = 2796204 Base64 characters, which
        /// need 47 chunks of 60000; that is why ValidateVersion caps Chunks at 47.
        /// </summary>
        const int MaxCloudBytes = 2097152;
        /// <summary>
        /// Returns null when the key does not exist; ListAsync relies on this to treat a missing
        /// index as empty.
        /// </summary>
        readonly Func<string, Task<string>> read;
        readonly Func<string, string, Task> write;
        public PatentBackupCloud(Func<string, Task<string>> read, Func<string, string, Task> write)
        {
            this.read = read;
            this.write = write;
        }
        public PatentBackupCloud(IStepContext context)
        {
            read = async key =>
            {
                // An errCode of NoSuchKey is mapped to null so that a missing entry is not an
                // error. Any other unsuccessful result throws IOException, with the errCode
                // appended when there is one.
                IDictionary<string, object> output = await ActionEntry.RunSpCompatAsync(context, "读取年费云备份",
                    new Dictionary<string, object> { { "cloudKey", key } }).ConfigureAwait(false);
                if (Value(output, "errCode") == "NoSuchKey") return null;
                if (!Success(output)) throw new IOException("Quicker 云端读取失败，请检查登录、网络和云状态额度。" +
                    (Value(output, "errCode").Length > 0 ? "（" + Value(output, "errCode") + "）" : ""));
                return Value(output, "cloudValue");
            };
            write = async (key, value) =>
            {
                // A write counts as done only when isSuccess parses as true; any other result
                // throws, which the upload rollback depends on.
                if (!Success(await ActionEntry.RunSpCompatAsync(context, "写入年费云备份",
                    new Dictionary<string, object> { { "cloudKey", key }, { "cloudValue", value } }).ConfigureAwait(false)))
                    throw new IOException("Quicker 云端写入未确认，请检查登录、网络和云状态额度。");
            };
        }
        /// <summary>
        /// Returns an empty string, never null, for a null output, a missing key or a null value,
        /// so callers can test Length directly.
        /// </summary>
        static string Value(IDictionary<string, object> output, string key)
        {
            object value;
            return output != null && output.TryGetValue(key, out value) ? Convert.ToString(value) ?? "" : "";
        }
        /// <summary>
        /// A missing or unparsable isSuccess counts as failure. bool.TryParse accepts "true" in any
        /// letter case.
        /// </summary>
        static bool Success(IDictionary<string, object> output)
        {
            bool ok;
            return bool.TryParse(Value(output, "isSuccess"), out ok) && ok;
        }
        /// <summary>
        /// The index text is checked for length before it is deserialized, and every entry is
        /// validated. Callers can then trust each Chunks count when they download or delete.
        /// </summary>
        public async Task<PatentCloudIndex> ListAsync()
        {
            string text = await read(Prefix + "index").ConfigureAwait(false);
            if (text == null) return new PatentCloudIndex();
            if (text.Length > 16000) throw new InvalidDataException("云端备份索引无效。");
            PatentCloudIndex index = PatentBackup.Deserialize<PatentCloudIndex>(Encoding.UTF8.GetBytes(text));
            if (index == null || index.Version != 1 || index.Backups == null || index.Backups.Count > 2)
                throw new InvalidDataException("云端备份索引版本不受支持。");
            foreach (PatentCloudVersion item in index.Backups) ValidateVersion(item);
            return index;
        }
        /// <summary>
        /// Id must be 32 hex digits (Guid format "N"), and Sha256 must be 64 hex digits. Chunks
        /// must equal the ceiling of the Base64 length divided by ChunkChars. Example: Bytes 50000
        /// gives 4 * ((50002) / 3) = 66668 characters, so 2 chunks; Bytes 104 gives 140 characters,
        /// so 1 chunk.
        /// </summary>
        static void ValidateVersion(PatentCloudVersion item)
        {
            Guid id;
            if (item == null || !Guid.TryParseExact(item.Id, "N", out id) || item.Chunks < 1 || item.Chunks > 47 ||
                item.Bytes < 104 || item.Bytes > MaxCloudBytes || item.Sha256 == null || item.Sha256.Length != 64 ||
                item.Sha256.Any(c => !Uri.IsHexDigit(c)) ||
                item.Chunks != (4 * ((item.Bytes + 2) / 3) + ChunkChars - 1) / ChunkChars)
                throw new InvalidDataException("云端备份分块信息无效。");
        }
        static string Key(PatentCloudVersion item, int i) { return Prefix + item.Id + "." + i; }
        /// <summary>
        /// Chunks are read in order and joined. An empty chunk, an overlong chunk or a short
        /// non-final chunk means the set is incomplete.
        /// </summary>
        public async Task<byte[]> DownloadAsync(PatentCloudVersion item, CancellationToken cancel)
        {
            ValidateVersion(item);
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < item.Chunks; i++)
            {
                cancel.ThrowIfCancellationRequested();
                string part = await read(Key(item, i)).ConfigureAwait(false);
                if (string.IsNullOrEmpty(part) || part.Length > ChunkChars ||
                    (i < item.Chunks - 1 && part.Length != ChunkChars)) throw new InvalidDataException("云端备份缺少分块，请选择另一份备份。");
                text.Append(part);
            }
            // Malformed Base64 throws FormatException here, not InvalidDataException. The decoded
            // length and SHA-256 must both match the index entry.
            byte[] bytes = Convert.FromBase64String(text.ToString());
            if (bytes.Length != item.Bytes || PatentBackup.Hash(bytes) != item.Sha256)
                throw new InvalidDataException("云端备份校验未通过，未恢复任何数据。");
            return bytes;
        }
        /// <summary>
        /// The order matters: snapshot the index, write the chunks, verify by reading them back,
        /// recheck the index, publish, confirm, then clean up.
        /// </summary>
        public async Task<string> UploadAsync(byte[] bytes, CancellationToken cancel)
        {
            if (bytes.Length > MaxCloudBytes)
                throw new InvalidDataException("备份文件超过 2 MB，请使用文件备份。云端分块兼容免费账户的单条限制。");
            // This snapshot serves two purposes. It detects a concurrent change before publishing,
            // and it decides which old version gets dropped.
            PatentCloudIndex previous = await ListAsync().ConfigureAwait(false);
            string content = Convert.ToBase64String(bytes);
            PatentCloudVersion item = new PatentCloudVersion
            {
                Id = Guid.NewGuid().ToString("N"),
                Chunks = (content.Length + ChunkChars - 1) / ChunkChars,
                Bytes = bytes.Length,
                Sha256 = PatentBackup.Hash(bytes),
                CreatedUtc = DateTime.UtcNow
            };
            // Counts the chunks whose write has started, so a rollback overwrites only keys this
            // call may have created.
            int attempted = 0;
            bool publishing = false;
            try
            {
                for (int i = 0; i < item.Chunks; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    attempted = i + 1;
                    await write(Key(item, i), content.Substring(i * ChunkChars, Math.Min(ChunkChars, content.Length - i * ChunkChars))).ConfigureAwait(false);
                }
                // The new chunks are downloaded and hash-checked before the index points at them.
                // A failure here throws, and the catch removes the chunks.
                await DownloadAsync(item, cancel).ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();
                PatentCloudIndex current = await ListAsync().ConfigureAwait(false);
                // The ordered Id lists are compared. Any change since the snapshot aborts before
                // the index is overwritten.
                if (string.Join(",", current.Backups.Select(x => x.Id)) != string.Join(",", previous.Backups.Select(x => x.Id)))
                    throw new IOException("另一设备更新了云备份，请刷新后重新备份。");
                // Keeps the new version plus the newest previous one. Example: previous [B, A]
                // becomes [new, B], and A's chunks are blanked below.
                PatentCloudIndex index = new PatentCloudIndex();
                index.Backups.Add(item);
                index.Backups.AddRange(previous.Backups.Take(1));
                // Set just before the index write, because from this point the index may refer to
                // the new chunks and the catch must not delete them.
                publishing = true;
                await write(Prefix + "index", Encoding.UTF8.GetString(PatentBackup.Serialize(index))).ConfigureAwait(false);
                // Reading back catches a write that was not stored, or a newer index written by
                // another device in the meantime.
                PatentCloudIndex confirmed = await ListAsync().ConfigureAwait(false);
                if (confirmed.Backups.Count == 0 || confirmed.Backups[0].Id != item.Id)
                    throw new IOException("云端索引未确认或已被其他设备更新；请刷新云备份列表核对。");
                // Each dropped chunk is overwritten with a marker. Failures here only change the
                // returned message; the verified backup still stands.
                bool cleaned = true;
                foreach (PatentCloudVersion old in previous.Backups.Skip(1))
                    for (int i = 0; i < old.Chunks; i++) try { await write(Key(old, i), "*NULL*").ConfigureAwait(false); } catch { cleaned = false; }
                return cleaned ? "已备份到 Quicker 云端，保留最近两份。" : "新备份已验证；旧版本分块清理未完成，可能占用额外云额度。";
            }
            catch (Exception ex)
            {
                // Errors during the rollback are swallowed so that the original exception is the
                // one the caller sees.
                if (!publishing) for (int i = 0; i < attempted; i++) try { await write(Key(item, i), "*NULL*").ConfigureAwait(false); } catch { }
                // Throw always throws and keeps the original stack trace, so the following line is
                // not reached.
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw new InvalidOperationException("云端备份未完成。");
            }
        }
    }
    public sealed partial class PatentWindow : Window
    {
        const string BackupQuotaNotice = "Quicker 免费版的云端存储容量和每日调用额度有限，";
        const string LocalBackupDestination = "本地备份", CloudBackupDestination = "Quicker 云端备份";
        FormDialog _backupWindow;
        /// <summary>
        /// _backupFirstStart gates the discovery of earlier configurations in
        /// DiscoverBackupOnOpenAsync.
        /// </summary>
        bool _backupBusy, _backupCommitting, _backupRestored, _backupFirstStart;
        /// <summary>
        /// Created once by StartBackupTimer and stopped when the window closes.
        /// </summary>
        DispatcherTimer _backupTimer;
        readonly PatentStore _store;
        readonly IStepContext _context;
        readonly Func<string, string, string, OfficialQuerySettings, CancellationToken, Task<CnipaFeeQueryResult>> _queryAsync;
        readonly OfficialQueryCoordinator _coordinator;
        readonly OfficialQueryDiagnostics _diagnostics;
        readonly OfficialLoginRecovery _loginRecovery;
        PatentLedger _ledger;
        Grid _likeArea;
        Button _likeButton;
        Button _likeClose;
        bool _likeBusy;
        Button _pauseQueryButton;
        Button _resumeQueryButton;
        Button _cancelQueryButton;
        DispatcherTimer _queueTimer;
        Task<IDictionary<string, object>> _manualObservation;
        Button _themeButton;
        int _requestVersion;
        bool _closed;
        bool _refreshing;
        bool _diagnosing;
        int _diagnosticVersion;
        bool _updatingRows;
        ThemeColors _colors;
        string _appliedThemeMode;
        Task _localLoadTask;
        bool _localLoadAgain;
        bool _readingProgress;
        OfficialQueryProgress _latestProgress;
        Window _columnManager;
        static Style _keyboardFocusStyle;
        bool _rememberedMaximized;
        Grid _ledgerBody;
        GridSplitter _drawerSplitter;
        ColumnDefinition _splitterColumn;
        bool _drawerPinned;
        bool _drawerSingleClick;
        StackPanel _extraFilters;
        Button _compactTaskAction;
        Button _clearFilters;
        Grid _filterRow;
        StackPanel _shortcutStrip;
        ScrollViewer _shortcutScroll;
        Border _insertionMark;
        Button _addShortcut;
        Grid _ledgerHeader;
        Grid _headerStats;
        StackPanel _headerTools;
        FormDialog _settingsWindow;
        int _settingsSessionVersion;
        string _requestedSettingsCategory;
        /// <summary>
        /// Serializes the settings page's writes of the query state; _settingsTasks chains the
        /// page's background work, such as clearing a credential, so it runs one task at a time.
        /// </summary>
        readonly object _settingsLock = new object();
        Task _settingsTasks = Task.CompletedTask;
        const string OfficialSettingsSectionKey = "官网账号";
        ListCollectionView _rowView;
        Border _detailHost;
        ColumnDefinition _detailColumn;
        bool _sortDescending;
        long _viewSaveVersion;
        bool _layoutLoaded;
        bool _applyingLayout;
        bool _loadingFilters;
        int _detailTab;
        int _ledgerNotificationQueued;
        bool _ledgerScrollDragging;
        bool _renderRowsAfterScroll;
        bool _refreshViewAfterScroll;
        DispatcherTimer _layoutTimer;
        Button _smartQueryButton;
        Button _failureLogButton;
        int _queuePollTicks;
        bool _showQueryTasks;
        Window _taskWindow;
        int _taskViewVersion;
        int _logFilterVersion;
        Task _pendingLogFilter;
        DataGrid _queueTable;
        ComboBox _queueFilter;
        TextBlock _taskSummary;
        ProgressBar _taskProgress;
        Button _taskPause;
        Button _taskResume;
        Button _taskCancel;
        Button _taskLogin;
        TabControl _queryTaskTabs;
        TextBox _logText;
        FrameworkElement _failureEmpty;
        TextBlock _failureCount;
        DataGrid _failureTable;
        TextBlock _taskHint;
        TextBlock _logHint;
        TextBlock _compareText;
        TextBox _unrecognizedImportBox;
        ComboBox _logHttp;
        ComboBox _logFailure;
        ComboBox _logStage;
        ComboBox _logRawState;
        TextBox _logDate;
        TextBox _logPatent;
        TextBox _logJob;
        bool _loadingTaskDetails;
        bool _autoFocusFailureLog;
        bool _startingQuery;
        Button _configureLoginButton;
        Button _openLoginPageButton;
        Button _retryAuthenticationButton;
        CancellationTokenSource _loginTestCancellation;
        bool _diagnosticWarningShown;
        string _backupProblemShown = "";
        bool _onlyFailedLogs;
        bool _preparingBrowser;
        Expander _advancedLogFilters;
        bool _loginSetupChecked;
        const string LoginSetupSteps = "1  选择浏览器模式：Chrome 或 Edge 对所有账号统一生效。填写账户类型、国知局账号和密码；保留“登录失效后自动恢复”和“使用独立浏览器环境”。密码仅保存在当前Windows用户的凭据管理器。\n2  保存并配置浏览器：首次保存账号后会自动打开所选浏览器；也可点击“打开专用浏览器／安装扩展”。电脑需先安装所选浏览器；每个账号都在自己的专用窗口配置一次。切换浏览器后需重新配置扩展和登录，原环境保留。\n3  安装并连接扩展：在该窗口的 getquicker.net/Download 安装入口添加 Quicker Connector，保持 Quicker 运行，点击扩展图标按提示连接本机。\n4  开启用户脚本：Chrome 打开 chrome://extensions，Edge 打开 edge://extensions → Quicker Connector → 详情，开启“允许运行用户脚本”。没有此开关时，按Quicker说明开启扩展页“开发者模式”。\n5  允许 cookies：点击同一窗口的 Quicker 扩展图标，在“可选权限”中允许 cookies，用于核对登录会话；无需允许全部权限，也无需填写环境名。\n6  保存并验证：点击“保存账号并测试登录”。完整验证需先在台账添加至少一个有效申请号；空台账会提示尚未验证检索。配置完成后，日常启动、登录和检索在后台进行，官网要求人工验证时再处理。";
        Window _extensionSetupGuide;
        string _extensionSetupBrowser;
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        /// <summary>
        /// Always starts the backup timer first. It returns true when the window closed during the
        /// lookup or the backup center was shown, and false otherwise.
        /// </summary>
        async Task<bool> DiscoverBackupOnOpenAsync()
        {
            StartBackupTimer();
            if (!_backupFirstStart) return false;
            List<string> old = null;
            PatentCloudIndex cloud = null;
            string problem = "";
            // The directory search runs on the thread pool. A failure only records a message, so
            // the cloud lookup still runs.
            try { old = await Task.Run(() => PatentBackup.FindOldDirectories(_store.DataDirectory)); }
            catch { problem = "本机旧配置查找未完成，可在备份与恢复中重试。"; }
            // _closed is checked after each await, because the window can close while a lookup is
            // in progress.
            if (_closed) return true;
            // If both lookups fail, problem holds the cloud message, since it was assigned last.
            try { cloud = await new PatentBackupCloud(_context).ListAsync(); }
            catch { problem = "云端备份暂时无法读取，可在备份与恢复中重试。"; }
            if (_closed) return true;
            // Either source with at least one entry opens the backup center. The problem message
            // is shown only when nothing was found.
            if ((old != null && old.Count > 0) || (cloud != null && cloud.Backups.Count > 0))
            {
                ShowBackupCenter(old, cloud, "发现以往配置。选择来源并核对摘要后恢复；也可以关闭此窗口继续使用当前台账。");
                return true;
            }
            if (problem.Length > 0) SetStatus(problem, true);
            return false;
        }
        void StartBackupTimer()
        {
            // Returns early so that repeated calls never add a second timer or a second Tick
            // handler.
            if (_backupTimer != null) return;
            _backupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _backupTimer.Tick += async delegate
            {
                // A tick is skipped while the window is closed, while the backup window is open,
                // or while the previous run is unfinished, so automatic backups never overlap.
                if (_closed || _backupWindow != null || !_automaticBackupWork.IsCompleted) return;
                // The task is stored before it is awaited, so the next tick sees it as incomplete.
                _automaticBackupWork = RunAutomaticBackupAsync(false);
                await _automaticBackupWork;
            };
            Closed += delegate { _backupTimer.Stop(); };
            _backupTimer.Start();
        }
        async Task RunAutomaticBackupAsync(bool flush)
        {
            // The flush flag is passed through unchanged. Both the returned problem and
            // LastProblem are reported, and only while the window is still open. Like the
            // diagnostic warning, LastProblem is shown once: again only after it changed, or after
            // a successful backup cleared it and it came back.
            string problem = await PatentAutomaticBackup.TryRunAsync(_store.DataDirectory, _context, flush);
            if (!_closed && !string.IsNullOrEmpty(problem)) SetStatus(problem, true);
            string lastProblem = PatentAutomaticBackup.LastProblem;
            if (_closed || lastProblem == _backupProblemShown) return;
            _backupProblemShown = lastProblem;
            if (lastProblem.Length > 0) SetStatus(lastProblem, true);
        }
    }
}
}
