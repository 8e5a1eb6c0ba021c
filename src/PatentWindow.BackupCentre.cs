/*
 * Opens one modeless backup-and-restore dialog over the patent window, refusing while another
 * backup operation, the settings window or any other owned editor is open. Every button gathers
 * its inputs on the UI thread and hands its asynchronous work to run, which starts at most one
 * operation at a time through RunBackupOperationAsync. Each restore source (a local or browsed
 * file, a cloud download, or an old data directory) yields a PatentBackupDocument that goes
 * through stage, which plans, asks for confirmation, waits for any automatic backup and then
 * restores. The flags _backupCommitting and _backupRestored and the shared cancel token link the
 * restore steps to the dialog's Closing and Closed handlers. After a restore or rollback, closing
 * the dialog also closes the main window.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        #region 程序核心
        public sealed partial class PatentWindow : Window
        {
            #region 备份展示
            /// <summary>
            /// The optional arguments pre-fill the old-directory list, the cloud backup list and
            /// the status text; null lists are replaced with empty ones.
            /// </summary>
            private void ShowBackupCenter(List<string> initialOld = null, PatentCloudIndex initialCloud = null, string initialMessage = "")
            {
                // Only one backup window exists at a time, so a second request just brings the
                // open one to the front.
                if (_backupWindow != null)
                {
                    _backupWindow.Activate();
                    return;
                }
                if (_backupBusy)
                {
                    SetStatus("上一项备份操作尚未结束，请稍候。", true);
                    return;
                }
                if (_settingsWindow != null)
                {
                    SetStatus("请先保存或关闭设置窗口，再打开备份与恢复。", true);
                    return;
                }
                // Any visible owned window, not just the settings window, blocks opening, so no
                // other editor can write data while a restore runs.
                if (OwnedWindows.Cast<Window>().Any(w => w.IsVisible))
                {
                    SetStatus("请先关闭本动作的其他编辑窗口，再打开备份与恢复。", true);
                    return;
                }

                var dialog = NewDialog("备份与恢复");
                _backupWindow = dialog;
                dialog.EnableCategories();
                dialog.SetActionOnly();
                dialog.SetCancelText("关闭");
                // The main window stays disabled until the dialog closes. The layout timer is
                // stopped and the view-save counter is bumped atomically, so anything compared
                // against the earlier value sees a change.
                IsEnabled = false;
                _layoutTimer.Stop();
                Interlocked.Increment(ref _viewSaveVersion);

                // Cancelled in the Closed handler; pending work checks it so it stops updating, or
                // writing for, a dialog that is gone.
                var cancel = new CancellationTokenSource();
                var old = initialOld ?? new List<string>();
                var cloud = initialCloud ?? new PatentCloudIndex();

                dialog.AddCategory("备份与恢复");
                dialog.AddInfo("包含已保存的配置、监控申请号、完整台账和登录密码。票据文件、浏览器 Cookie 和登录会话不打包。可使用固定密码、临时密码或不加密备份。");
                var mode = dialog.AddChoice("backupMode", "创建备份方式",
                    new[] { "使用固定密码", "本次输入密码", "不加密（无密码）" }, "本次输入密码");

                var protectionHint = dialog.AddPreview();
                // A plain backup turns the hint to the danger colour with a disclosure warning;
                // other modes show a muted note about the fixed password. It is called once right
                // away so the hint matches the default choice.
                Action showProtection = delegate
                {
                    bool plain = dialog.Value("backupMode") == "不加密（无密码）";
                    protectionHint.Foreground = plain ? _colors.Danger : _colors.Muted;
                    protectionHint.Text = plain
                        ? "不加密备份会包含可直接读取的账号、登录密码、监控申请号及台账。任何取得配置文件或云端备份内容的人都能查看这些信息，也可修改内容。请只保存在自己可信的位置。"
                        : "固定密码可在“备份密码”页设置。恢复旧备份时可输入其原密码，留空则尝试固定密码。";
                };
                mode.SelectionChanged += (sender, argument) => showProtection();
                showProtection();
                var password = dialog.AddPassword("backupPassword", "本次密码／解密密码（固定密码方式可留空）");
                var repeat = dialog.AddPassword("backupRepeat", "再次输入（仅本次输入密码备份时）");
                var status = dialog.AddPreview();
                status.Text = initialMessage;

                // Shared final step for every restore source. The dialog or main window can close
                // during any await, so _closed, visibility and cancellation are checked after each
                // one. Planning runs off the UI thread, and the user must accept
                // ConfirmBackupRestoreAsync before anything is written. The outer finally clears
                // the document's secrets even when the user declines or the restore throws. local
                // is true only for old-directory captures.
                Func<PatentBackupDocument, bool, Task> stage = async delegate(PatentBackupDocument data, bool local)
                {
                    try
                    {
                        if (_closed || !dialog.IsVisible) return;
                        var plan = await Task.Run(() => PatentBackupBrowsers.Plan(_store.DataDirectory, data));
                        if (_closed || !dialog.IsVisible || cancel.IsCancellationRequested) return;
                        if (!await ConfirmBackupRestoreAsync(dialog, data, plan)) return;
                        if (_closed || !dialog.IsVisible || cancel.IsCancellationRequested) return;

                        // While set, the Closing handler refuses to close the dialog, so a
                        // half-finished restore cannot be abandoned.
                        _backupCommitting = true;
                        try
                        {
                            dialog.SelectCategory("备份与恢复");
                            status.Text = "正在恢复配置…";
                            // Waits for any running automatic backup, so it cannot write into the
                            // data directory while the restore replaces it.
                            await _automaticBackupWork;
                            await Task.Run(() => PatentBackup.Restore(_store.DataDirectory, data, local, plan.Fingerprint));
                            // Marks that data was replaced; the Closed handler then closes the
                            // main window instead of re-enabling it.
                            _backupRestored = true;
                            dialog.SelectCategory("备份与恢复");
                            status.Text = "恢复完成。关闭本窗口后，请重新打开动作。\n" + plan.Summary;
                        }
                        finally { _backupCommitting = false; }
                    }
                    finally
                    {
                        data.ClearSecrets();
                    }
                };
                // Clicks made while an operation is still running are dropped silently. The
                // started task is kept in _backupWork.
                Action<Func<Task>> run = delegate(Func<Task> work)
                {
                    if (_backupBusy) return;
                    _backupWork = RunBackupOperationAsync(dialog, status, work);
                };

                var localBackupFolder = PatentAutomaticBackup.LocalBackupDirectory(_store.DataDirectory);

                // Declared first as null so the export handler can capture it; it is assigned
                // below before the dialog is shown, so no click can reach it while it is null.
                Func<string, Task> refreshLocal = null;
                var cloudWarning = dialog.AddPreview();
                cloudWarning.Foreground = _colors.Danger;
                cloudWarning.FontWeight = FontWeights.SemiBold;
                cloudWarning.Text = "Quicker 免费版的云端存储容量和每日调用额度有限，不建议手动备份到云端。建议导出配置文件。";
                // The mode and both passwords are read before the save-file picker opens. The
                // suggested name carries today's date, e.g. 专利年费配置-20240315.pfbackup.
                dialog.AddActionRow("导出配置文件…", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    var selected = dialog.Value("backupMode");
                    var secret = password.Password;
                    var again = repeat.Password;
                    var picker = new SaveFileDialog { Filter = "专利年费配置备份|*.pfbackup", FileName = "专利年费配置-" + DateTime.Now.ToString("yyyyMMdd") + ".pfbackup" };
                    if (!picker.ShowDialog(dialog).GetValueOrDefault()) return;
                    run(async delegate()
                    {
                        byte[] bytes = null;
                        try
                        {
                            // The false argument marks this as a local export. A null result ends
                            // the work with no file written.
                            bytes = await CreateBackupForUiAsync(dialog, selected, secret, again, false, cancel.Token);
                            if (bytes == null) return;
                            // Closing the dialog between building the backup and choosing to write
                            // it stops here, so nothing reaches the disk.
                            cancel.Token.ThrowIfCancellationRequested();
                            var file = picker.FileName;
                            await Task.Run(() => PatentBackup.WriteAtomic(file, bytes));
                            if (dialog.IsVisible)
                                status.Text = PatentBackup.IsPlaintext(bytes) ? "未加密配置文件已导出，请妥善保管。" : "加密配置文件已导出。";
                            // A failure to record the export only adds a note to the status; the
                            // file already written stays.
                            try
                            {
                                await Task.Run(() => PatentBackup.RememberLocalExport(_store.DataDirectory, file));
                            }
                            catch (Exception ex)
                            {
                                if (dialog.IsVisible) status.Text += " 未能加入本机备份列表：" + ex.Message;
                            }
                            // Passes the new file's path so the refreshed list selects the backup
                            // just exported.
                            if (dialog.IsVisible) await refreshLocal(file);
                        }
                        finally
                        {
                            // Runs on every path, so the backup bytes are zeroed whether the write
                            // succeeded, failed or was cancelled.
                            secret = "";
                            again = "";
                            if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
                        }
                    });
                }, "备份到 Quicker 云端", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    var selected = dialog.Value("backupMode");
                    var secret = password.Password;
                    var again = repeat.Password;
                    run(async delegate()
                    {
                        byte[] bytes = null;
                        try
                        {
                            // The true argument marks this as a cloud backup. Bytes are zeroed in
                            // the finally whether or not the upload succeeds.
                            bytes = await CreateBackupForUiAsync(dialog, selected, secret, again, true, cancel.Token);
                            if (bytes == null) return;
                            var message = await new PatentBackupCloud(_context).UploadAsync(bytes, cancel.Token);
                            if (dialog.IsVisible)
                                status.Text = message + (PatentBackup.IsPlaintext(bytes) ? " 本次未加密，请注意账号密码可被读取。" : "");
                        }
                        finally
                        {
                            secret = "";
                            again = "";
                            if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
                        }
                    });
                });
                // Items are PatentLocalBackupFile objects; the tooltip shows the full path of the
                // selected one.
                var localChoice = dialog.AddChoice("localVersion", "本机配置备份", new string[0], null);
                var localHint = dialog.AddPreview();
                localHint.Text = "正在读取本机备份…";
                localChoice.SelectionChanged += (sender, argument) =>
                {
                    var current = localChoice.SelectedItem as PatentLocalBackupFile;
                    localChoice.ToolTip = current == null ? null : current.FilePath;
                };
                // Keeps the chosen entry across refreshes: preferredPath wins, else the current
                // item's path, matched ignoring case. For example, if the list reloads and the old
                // selection C:\b\a.pfbackup is still present, it stays selected; otherwise the
                // first file is chosen.
                refreshLocal = async delegate(string preferredPath)
                {
                    var current = localChoice.SelectedItem as PatentLocalBackupFile;
                    var selectedPath = preferredPath ?? (current == null ? null : current.FilePath);
                    try
                    {
                        var files = await Task.Run(() => PatentBackup.ListLocalFiles(_store.DataDirectory));
                        // Results arriving after the dialog closed are discarded.
                        if (!dialog.IsVisible || cancel.IsCancellationRequested) return;
                        localChoice.ItemsSource = files;
                        localChoice.SelectedItem = files.FirstOrDefault(f => string.Equals(f.FilePath, selectedPath, StringComparison.OrdinalIgnoreCase)) ?? files.FirstOrDefault();
                        // The hint is only visible when there are no files or reading failed;
                        // otherwise it collapses.
                        localHint.Text = files.Count == 0 ? "暂无本机备份。也可以浏览其他位置的备份文件。" : "";
                        localHint.Foreground = _colors.Muted;
                        localHint.Visibility = files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    }
                    catch (Exception ex)
                    {
                        if (!dialog.IsVisible || cancel.IsCancellationRequested) return;
                        localHint.Text = "读取本机备份列表失败：" + ex.Message;
                        localHint.Foreground = _colors.Danger;
                        localHint.Visibility = Visibility.Visible;
                    }
                };
                // Files ending in .xml (any case) are read as a ledger-only document; every other
                // file is decoded with the typed password. The read bytes are zeroed inside the
                // background task whether decoding succeeds or throws.
                Action<string> readLocalFile = delegate(string file)
                {
                    var secret = password.Password;
                    run(async delegate()
                    {
                        PatentBackupDocument data;
                        try
                        {
                            data = await Task.Run(() =>
                            {
                                var bytes = PatentBackup.ReadBounded(file);
                                try
                                {
                                    if (!string.Equals(Path.GetExtension(file), ".xml", StringComparison.OrdinalIgnoreCase))
                                        return PatentBackupSettings.Decode(_store.DataDirectory, bytes, secret);
                                    // The legacy ledger is wrapped with its file's last-write time
                                    // and a single managed-browser account, then validated before
                                    // it reaches stage.
                                    var wrapped = new PatentBackupDocument { LedgerOnly = true, CreatedUtc = File.GetLastWriteTimeUtc(file), Ledger = PatentBackup.Deserialize<PatentLedger>(bytes) };
                                    wrapped.Query = new OfficialQueryState { Accounts = new List<OfficialAccountProfile> { new OfficialAccountProfile { ManagedBrowser = true } } };
                                    PatentBackup.Validate(wrapped);
                                    return wrapped;
                                }
                                finally { Array.Clear(bytes, 0, bytes.Length); }
                            }, cancel.Token);
                        }
                        finally { secret = ""; }
                        // Files never come from an old data directory, so local is false.
                        await stage(data, false);
                    });
                };
                dialog.AddActionRow("刷新本机备份", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    run(() => refreshLocal(null));
                }, "读取所选本机备份", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    var selected = localChoice.SelectedItem as PatentLocalBackupFile;
                    // Reports an error instead of starting work when nothing is selected.
                    if (selected == null) { dialog.ShowError("请选择本机备份，或浏览其他备份文件。"); return; }
                    readLocalFile(selected.FilePath);
                });
                dialog.AddAction("浏览其他备份文件…", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    // Opens in the local backup folder only if it exists; otherwise the picker
                    // keeps its default location.
                    var picker = new OpenFileDialog { Filter = "专利年费配置备份|*.pfbackup|旧版台账（不含账号密码）|*.xml" };
                    if (Directory.Exists(localBackupFolder)) picker.InitialDirectory = localBackupFolder;
                    if (picker.ShowDialog(dialog).GetValueOrDefault()) readLocalFile(picker.FileName);
                });

                // The list shows each entry's ToString text, and the read button maps the selected
                // index back to cloud.Backups, so both must always be replaced together.
                var cloudChoice = dialog.AddChoice("cloudVersion", CloudBackupDestination, cloud.Backups.Select(x => x.ToString()), cloud.Backups.Count > 0 ? cloud.Backups[0].ToString() : null);
                dialog.AddActionRow("刷新云端备份", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    run(async delegate()
                    {
                        // Reassigning cloud updates the variable the read handler captures,
                        // keeping indexes aligned with the new list.
                        cloud = await new PatentBackupCloud(_context).ListAsync();
                        if (dialog.IsVisible)
                        {
                            cloudChoice.ItemsSource = cloud.Backups.Select(x => x.ToString()).ToList();
                            cloudChoice.SelectedIndex = cloud.Backups.Count > 0 ? 0 : -1;
                            status.Text = cloud.Backups.Count == 0 ? "当前 Quicker 账户尚无云端备份。" : "已读取云端备份列表。";
                        }
                    });
                }, "读取所选云端备份", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    int index = cloudChoice.SelectedIndex;
                    // Guards against no selection or an index beyond the current list.
                    if (index < 0 || index >= cloud.Backups.Count) { dialog.ShowError("请先刷新并选择云端备份。"); return; }
                    var version = cloud.Backups[index];
                    var secret = password.Password;
                    run(async delegate()
                    {
                        // Cancellation is checked after the download, so a closed dialog never
                        // decodes or restores it; decoding runs off the UI thread.
                        var bytes = await new PatentBackupCloud(_context).DownloadAsync(version, cancel.Token);
                        cancel.Token.ThrowIfCancellationRequested();
                        var data = await Task.Run(() => PatentBackupSettings.Decode(_store.DataDirectory, bytes, secret));
                        secret = "";
                        await stage(data, false);
                    });
                });

                dialog.AddCategory("本机旧记录");
                dialog.AddInfo("重装后只查找本机仍保留的专利年费数据目录，不删除旧记录。删除动作时已清除的数据，需要从文件或云端备份恢复。");
                var oldChoice = dialog.AddChoice("oldDirectory", "旧配置目录", old, old.FirstOrDefault());
                dialog.AddActionRow("查找旧记录", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    run(async delegate()
                    {
                        // Searches for retained data directories relative to the current data
                        // directory; the result replaces the list the read button uses.
                        old = await Task.Run(() => PatentBackup.FindOldDirectories(_store.DataDirectory));
                        if (dialog.IsVisible)
                        {
                            oldChoice.ItemsSource = old;
                            oldChoice.SelectedIndex = old.Count > 0 ? 0 : -1;
                            status.Text = old.Count == 0 ? "未找到保留的旧配置目录。" : "找到 " + old.Count + " 份旧记录，请选择后读取摘要。";
                        }
                    });
                }, "读取所选记录", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    var source = oldChoice.SelectedItem as string;
                    if (string.IsNullOrEmpty(source)) { dialog.ShowError("请先选择旧配置目录。"); return; }
                    run(async delegate()
                    {
                        // Captures the chosen directory into a document and stages it with local
                        // set to true.
                        var data = await Task.Run(() => PatentBackup.Capture(source));
                        await stage(data, true);
                    });
                });
                dialog.AddInfo("旧台账备份 XML 可从“备份与恢复 → 浏览其他备份文件…”导入；仅含台账，不含账号配置和密码。");

                dialog.AddCheck("confirmRollback", "确认撤销上一次恢复，覆盖当前修改", false);
                dialog.AddAction("回退到上次恢复前", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    // The checkbox must be ticked first, because rollback overwrites changes made
                    // since the last restore.
                    if (!dialog.BoolValue("confirmRollback")) { dialog.ShowError("回退会覆盖恢复后的修改，请先勾选确认。"); return; }
                    run(async delegate()
                    {
                        // Uses the same commit guard and wait on automatic backup as stage, but
                        // with no plan or confirmation step.
                        _backupCommitting = true;
                        try
                        {
                            await _automaticBackupWork;
                            await Task.Run(() => PatentBackup.RestorePrevious(_store.DataDirectory));
                            _backupRestored = true;
                            dialog.SelectCategory("备份与恢复");
                            status.Text = "已回退。关闭本窗口后，请重新打开动作。";
                        }
                        finally { _backupCommitting = false; }
                    });
                });

                dialog.AddCategory("备份密码");
                var savedProtection = dialog.AddChoice("savedProtection", "默认备份保护方式", new[] { "固定密码加密", "不加密（无密码）" }, "固定密码加密");
                var fixedPassword = dialog.AddPassword("fixedBackupPassword", "固定备份密码（已设置时留空保留）");
                var fixedRepeat = dialog.AddPassword("fixedBackupRepeat", "再次输入新密码");
                var fixedStatus = dialog.AddPreview();
                var fixedWarning = dialog.AddPreview();
                fixedWarning.Foreground = _colors.Danger;
                // Choosing plain disables both fixed-password fields and shows the disclosure
                // warning; it also runs once at start-up.
                Action showSavedProtection = delegate
                {
                    bool plain = dialog.Value("savedProtection") == "不加密（无密码）";
                    fixedWarning.Text = plain
                        ? "不加密备份会包含可直接读取的账号、登录密码、监控申请号及台账。任何取得配置文件或云端备份内容的人都能查看这些信息，也可修改内容。请只保存在自己可信的位置。"
                        : "";
                    dialog.SetEnabled("fixedBackupPassword", !plain);
                    dialog.SetEnabled("fixedBackupRepeat", !plain);
                };
                savedProtection.SelectionChanged += (sender, argument) => showSavedProtection();
                showSavedProtection();
                dialog.AddInfo("固定密码仅保存在当前 Windows 用户的凭据管理器，手动和自动备份共用。关闭自动备份不会删除固定密码。更改密码只影响以后的备份，旧加密备份仍需要原密码。选择不加密也会保留已有固定密码，便于读取旧备份。");
                dialog.AddAction("保存备份密码设置", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    bool plain = dialog.Value("savedProtection") == "不加密（无密码）";
                    var secret = fixedPassword.Password;
                    // The match check is skipped for plain; two blank entries also pass.
                    if (!plain && secret != fixedRepeat.Password) { dialog.ShowError("两次输入的固定密码不一致。"); return; }
                    run(async delegate()
                    {
                        try
                        {
                            // Saving plain needs ConfirmPlainBackupAsync; declining ends the work
                            // without saving.
                            if (plain && !await ConfirmPlainBackupAsync(dialog, "保存后，手动备份默认不加密；已启用的自动备份也将按此方式执行。")) return;
                            if (!dialog.IsVisible) return;
                            await _automaticBackupWork;
                            // Waits for automatic backup first, then saves with an empty password
                            // whenever plain is chosen.
                            await Task.Run(() => PatentBackupSettings.Save(_store.DataDirectory, plain, plain ? "" : secret, plain));
                            if (!dialog.IsVisible) return;
                            fixedPassword.Clear();
                            fixedRepeat.Clear();
                            // Switches the manual backup mode to match the protection just saved.
                            dialog.SetChoice("backupMode", plain ? "不加密（无密码）" : "使用固定密码");
                            fixedStatus.Text = plain ? "已保存不加密方式；后续自动备份无需逐次确认风险。" : "固定密码已保存，可直接备份或恢复，无需反复输入。";
                        }
                        finally { secret = ""; }
                    });
                });

                dialog.AddCategory("自动备份");
                dialog.AddCheck("autoBackupEnabled", "启用自动备份", false);
                var autoDestination = dialog.AddChoice("autoBackupDestination", "备份位置", new[] { LocalBackupDestination, CloudBackupDestination }, LocalBackupDestination);
                var autoDestinationHint = dialog.AddPreview();
                // A cloud destination shows a bold danger-coloured warning; local shows the
                // retention note and the folder path.
                Action showAutoDestination = delegate
                {
                    bool cloudSelected = (string)autoDestination.SelectedItem == CloudBackupDestination;
                    autoDestinationHint.Foreground = cloudSelected ? _colors.Danger : _colors.Muted;
                    autoDestinationHint.FontWeight = cloudSelected ? FontWeights.SemiBold : FontWeights.Normal;
                    autoDestinationHint.Text = cloudSelected
                        ? "Quicker 免费版的云端存储容量和每日调用额度有限，不建议开启自动云备份。建议使用本地备份。云端保留最近两份。"
                        : "本机保留最近两份配置备份，可直接从“本机配置备份”下拉列表读取。\n" + localBackupFolder;
                };
                autoDestination.SelectionChanged += (sender, argument) => showAutoDestination();
                showAutoDestination();
                dialog.AddText("autoBackupDays", "每隔几天备份（1–365）", "7");
                var autoStatus = dialog.AddPreview();
                dialog.AddInfo("首次启用即为备份日。到期日的配置变更或新增专利会触发备份，连续修改合并。错过到期日时，下次打开会补备份。\n自动备份使用“备份密码”页保存的保护方式。关闭动作会完成已触发的备份。恢复后需重新启用，不加密方式需重新确认风险。");
                dialog.AddAction("保存自动备份设置", delegate(object sender, System.Windows.RoutedEventArgs e)
                {
                    int days;
                    // Rejects anything that is not a whole number from 1 to 365, e.g. "0", "400"
                    // or "7.5".
                    if (!int.TryParse(dialog.Value("autoBackupDays"), out days) || days < 1 || days > 365) { dialog.ShowError("间隔请输入 1–365 天。"); return; }
                    // Built on the UI thread before run starts, so later edits to the fields do
                    // not affect this save.
                    var policy = new PatentAutoBackupPolicy
                    {
                        Enabled = dialog.BoolValue("autoBackupEnabled"),
                        Days = days,
                        UseCloud = (string)autoDestination.SelectedItem == CloudBackupDestination
                    };
                    run(async delegate()
                    {
                        await _automaticBackupWork;
                        await Task.Run(() => PatentAutomaticBackup.SavePolicy(_store.DataDirectory, policy, ""));
                        if (dialog.IsVisible)
                        {
                            autoStatus.Text = policy.Enabled ? "自动备份已启用。关闭备份窗口后，到期的变更会自动备份。" : "自动备份已关闭。";
                        }
                    });
                });

                dialog.SelectCategory("备份与恢复");
                dialog.Closing += delegate(object sender, CancelEventArgs args)
                {
                    // Refuses to close while a restore or rollback is being written.
                    if (_backupCommitting) { args.Cancel = true; dialog.ShowError("正在提交恢复，请稍候。"); }
                };
                // Clears every password box and frees _backupWindow so the dialog can be reopened.
                // After a restore or rollback the main window closes; otherwise it is re-enabled
                // unless it has already closed.
                dialog.Closed += delegate
                {
                    cancel.Cancel();
                    password.Clear();
                    repeat.Clear();
                    fixedPassword.Clear();
                    fixedRepeat.Clear();
                    _backupWindow = null;
                    if (_backupRestored) { Close(); return; }
                    if (!_closed) IsEnabled = true;
                };
                dialog.ShowModeless(null);
                // Initial load: the local list first, then the saved policy, state and password
                // flag, each off the UI thread, applied only if the dialog is still open.
                run(async delegate()
                {
                    await refreshLocal(null);
                    if (!dialog.IsVisible) return;
                    var policy = await Task.Run(() => PatentAutomaticBackup.Policy(_store.DataDirectory));
                    var state = await Task.Run(() => PatentAutomaticBackup.State(_store.DataDirectory));
                    var hasPassword = await Task.Run(() => PatentBackupSettings.HasPassword(_store.DataDirectory));
                    if (!dialog.IsVisible) return;
                    // Unencrypted policy selects plain; otherwise fixed if a password is saved,
                    // else per-backup. For example, an encrypted policy with no saved password
                    // selects 本次输入密码.
                    dialog.SetChoice("backupMode", policy.Unencrypted ? "不加密（无密码）" : (hasPassword ? "使用固定密码" : "本次输入密码"));
                    dialog.SetChoice("savedProtection", policy.Unencrypted ? "不加密（无密码）" : "固定密码加密");
                    fixedStatus.Text = hasPassword ? "已保存固定密码；留空即可沿用，输入新密码可更换。" : "尚未设置固定密码。";
                    // A plain policy whose risk was not accepted gets a note to confirm and save
                    // again.
                    if (policy.Unencrypted && !policy.UnencryptedRiskAccepted)
                        fixedStatus.Text += " 不加密风险需重新确认并保存。";
                    dialog.SetCheck("autoBackupEnabled", policy.Enabled);
                    dialog.SetFieldText("autoBackupDays", policy.Days.ToString());
                    dialog.SetChoice("autoBackupDestination", policy.UseCloud ? CloudBackupDestination : LocalBackupDestination);
                    // A stored error is shown only if it came from the destination now configured;
                    // e.g. a cloud failure with a local policy shows the last backup day instead.
                    if (!string.IsNullOrEmpty(state.Error) && state.FailureToCloud == policy.UseCloud)
                        autoStatus.Text = state.Error;
                    else if (state.BackupDay.HasValue)
                        autoStatus.Text = "最近一次" + (state.LastBackupToCloud ? "云端" : "本地") + "备份：" + state.BackupDay.Value.ToString("yyyy-MM-dd");
                    else
                        autoStatus.Text = "尚未完成自动备份。";
                });
            }
            #endregion
        }
        #endregion
    }
}
