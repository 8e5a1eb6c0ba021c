/*
 * Manages the ledger window's named table layouts and the payment receipts attached to a patent.
 * Saved views are captured from the grid, stored through the store's Update callback (newest
 * first, at most twelve) and mirrored into the in-memory ledger, then replayed onto the grid's
 * columns, sort, density and filters. Receipt attachment hashes each chosen file to reject
 * duplicates, copies it into an archive folder per application number and fee year, and reads
 * year, receipt number and issue date from the file name. Store writes re-find the patent by
 * application number before changing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Interop;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            private void AddSavedViewsToMenu(ContextMenu menu)
            {
                // The saved views follow a separator; the manage entry is offered only when at
                // least one view exists.
                menu.Items.Add(new Separator());
                foreach (LedgerSavedView item in SavedViews())
                {
                    LedgerSavedView saved = item;
                    AddMenu(menu, saved.Name, delegate { ApplySavedView(saved); });
                }
                AddMenu(menu, "保存当前布局…", delegate { SaveNamedView(null); });
                if (SavedViews().Count > 0) AddMenu(menu, "管理我的布局…", ManageSavedViews);
            }

            private void ApplySavedView(LedgerSavedView view)
            {
                // Views are normalised before use: null entries are dropped, only the first entry
                // per column key is kept, and the rest are sorted by Order.
                var layouts = (view.Columns ?? new List<LedgerColumnLayout>()).Where(c => c != null).GroupBy(c => c.Key).Select(g => g.First()).OrderBy(c => c.Order).ToList();
                // If no visible entry matches a real column, the view is rejected before anything
                // on the grid has changed, so the grid is never left blank.
                if (!layouts.Any(l => l.Visible && _table.Columns.Any(c => c.SortMemberPath == l.Key)))
                {
                    SetStatus("布局没有可显示的字段，请重新保存布局。", true);
                    return;
                }
                // The flag is raised only around the column changes and cleared in finally, so it
                // cannot stay set after an exception.
                _applyingLayout = true;
                try
                {
                    // Freezing is cleared before display indexes are reassigned and restored only
                    // after every column is in place.
                    _table.FrozenColumnCount = 0;
                    int order = 0;
                    foreach (LedgerColumnLayout layout in layouts)
                    {
                        // Matching is by SortMemberPath; keys with no matching column are skipped
                        // and do not use up a display position, so gaps in Order collapse (orders
                        // 2, 7, 9 become 0, 1, 2).
                        DataGridColumn column = _table.Columns.FirstOrDefault(c => c.SortMemberPath == layout.Key);
                        if (column == null) continue;
                        column.Visibility = layout.Visible ? Visibility.Visible : Visibility.Collapsed;
                        // Widths outside 65–2000 are ignored and the column keeps its current
                        // width, e.g. a stored 40 or 0 changes nothing.
                        if (layout.Width >= 65 && layout.Width <= 2000) column.Width = new DataGridLength(layout.Width);
                        column.DisplayIndex = order++;
                    }
                    // Columns the view does not mention are hidden, so columns added later stay
                    // out of older views.
                    foreach (DataGridColumn column in _table.Columns.Where(c => !layouts.Any(l => l.Key == c.SortMemberPath))) column.Visibility = Visibility.Collapsed;
                    // Clamped to the range 0 to column count: a stored 5 with three columns gives
                    // 3, and a negative value gives 0.
                    _table.FrozenColumnCount = Math.Max(0, Math.Min(view.FrozenColumnCount, _table.Columns.Count));
                    _sortKey = view.SortKey ?? "";
                    _sortDescending = view.SortDescending;
                    // Any density other than "compact", including null, falls back to standard,
                    // which means 42-pixel rows versus 38 for compact.
                    _tableDensity = view.Density == "compact" ? "compact" : "standard";
                    _table.RowHeight = _tableDensity == "compact" ? 38 : 42;
                }
                finally { _applyingLayout = false; }
                // Filters are restored only when the view recorded them; otherwise the current
                // search and filters are left as they are.
                if (view.FiltersCaptured)
                {
                    _loadingFilters = true;
                    try
                    {
                        _search.Text = view.SearchText ?? "";
                        _quickFilter = view.QuickFilter ?? "全部";
                        _columnFilters.Clear();
                        // Null keys are skipped, a null value list becomes an empty set, and if a
                        // key repeats, the later entry wins.
                        foreach (LedgerSavedFilter filter in view.Filters ?? new List<LedgerSavedFilter>()) if (filter != null && filter.Key != null) _columnFilters[filter.Key] = new HashSet<string>(filter.Values ?? new List<string>());
                        foreach (KeyValuePair<ComboBox, string> combo in new[] { new KeyValuePair<ComboBox, string>(_typeFilter, view.TypeFilter), new KeyValuePair<ComboBox, string>(_ownerFilter, view.OwnerFilter), new KeyValuePair<ComboBox, string>(_paymentFilter, view.PaymentFilter) })
                        {
                            // A stored value missing from the combo's items is added first, so
                            // selecting it succeeds.
                            if (combo.Value != null && !combo.Key.Items.Contains(combo.Value)) combo.Key.ItemsSource = combo.Key.Items.Cast<string>().Concat(new[] { combo.Value }).ToArray();
                            combo.Key.SelectedItem = combo.Value;
                            // A null stored value leaves nothing selected, so the first item is
                            // selected instead.
                            if (combo.Key.SelectedIndex < 0) combo.Key.SelectedIndex = 0;
                        }
                    }
                    finally { _loadingFilters = false; }
                }
                UpdateInlineNumber();
                RenderRows();
                // Rendering and the layout save run whether or not filters were restored.
                ScheduleLayoutSave();
            }

            /// <summary>
            /// Returns null on success and a message on failure; callers hand this straight back as
            /// the dialog's validation result, so a failed save keeps the dialog open.
            /// </summary>
            private string PersistSavedView(LedgerSavedView snapshot, string replacedId)
            {
                // A failed save gives the snapshot back its own Id, so the dialog's next try under
                // another name does not reuse the Id of the layout it meant to replace.
                string ownId = snapshot.Id;
                try
                {
                    List<LedgerSavedView> saved = null;
                    _store.Update(l =>
                    {
                        var current = l.Settings.SavedViews ?? new List<LedgerSavedView>();
                        // When replacing, the old entry with that Id is removed first and the
                        // snapshot takes over its Id, so the updated view takes the top slot
                        // instead of appearing twice, and a lookup by that Id finds it.
                        if (replacedId != null && current.RemoveAll(v => v.Id == replacedId) > 0) snapshot.Id = replacedId;
                        current.Insert(0, snapshot);
                        while (current.Count > 12) current.RemoveAt(current.Count - 1);
                        l.Settings.SavedViews = current;
                        saved = current.ToList();
                    });
                    // The copy taken inside the update is assigned only after Update returns
                    // without throwing, so the in-memory list never shows a write that failed.
                    _ledger.Settings.SavedViews = saved;
                    return null;
                }
                catch { snapshot.Id = ownId; return "布局保存失败，原布局保留。"; }
            }

            private void SaveNamedView(Action changed)
            {
                if (_ledger == null) return;
                // The snapshot is taken before the dialog opens; grid changes made while it is
                // open are not included.
                LedgerSavedView snapshot = CaptureSavedView("");
                FormDialog dialog = NewDialog("保存当前布局");
                dialog.AddText("name", "布局名称", "");
                dialog.AddInfo("保存列显示、顺序、宽度、排序、行距、冻结列，以及当前搜索、快捷筛选和表头筛选。切换时一起恢复。");
                dialog.Validate = form =>
                {
                    string name = form.Value("name").Trim();
                    if (name.Length == 0 || name.Length > 30) return "请输入 1–30 字的布局名称。";
                    // Names are compared case-insensitively, so "Summary" and "summary" count as
                    // the same layout.
                    var existing = SavedViews().FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                    // Declining the overwrite returns a message, which keeps the dialog open so
                    // another name can be entered.
                    if (existing != null && MessageBox.Show(form, "已存在同名布局，是否更新为当前布局？", "更新布局", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return "已保留原布局，可更换名称。";
                    snapshot.Name = name;
                    // Overwriting passes the existing Id, so the old entry is removed and the new
                    // snapshot takes its place at the top of the list.
                    return PersistSavedView(snapshot, existing == null ? null : existing.Id);
                };
                // The changed callback runs only when the dialog reports a successful save.
                dialog.ShowModeless(saved => { if (saved && changed != null) changed(); });
            }

            private void ManageSavedViews()
            {
                Window window = AuxiliaryWindow("我的布局", 560, 460);
                DockPanel layout = new DockPanel { Margin = new Thickness(18) }; window.Content = layout;
                TextBlock hint = Txt("选择布局后可应用、更新或重命名。", 12, false, "Muted"); DockPanel.SetDock(hint, Dock.Top); layout.Children.Add(hint);
                WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) }; DockPanel.SetDock(actions, Dock.Bottom); layout.Children.Add(actions);
                ListBox list = new ListBox { Margin = new Thickness(0, 12, 0, 0), BorderThickness = new Thickness(0) }; list.SetResourceReference(Control.BackgroundProperty, "Card");
                layout.Children.Add(RoundSurface(list, 8));
                // SavedViews is read again after each write, so the selection is found again by Id
                // and not by object reference.
                Action reload = () => { LedgerSavedView chosen = list.SelectedItem as LedgerSavedView; list.ItemsSource = SavedViews(); if (chosen != null) list.SelectedItem = SavedViews().FirstOrDefault(v => v.Id == chosen.Id); };
                actions.Children.Add(UiButton("应用", () =>
                {
                    LedgerSavedView view = list.SelectedItem as LedgerSavedView;
                    if (view == null) return;
                    ApplySavedView(view);
                    window.Close();
                }, false));
                actions.Children.Add(UiButton("更新为当前布局", () =>
                {
                    LedgerSavedView view = list.SelectedItem as LedgerSavedView;
                    if (view == null) return;
                    if (MessageBox.Show(window, "将用主表当前布局更新“" + view.Name + "”。是否继续？", "更新布局", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                    // The current name is kept; the hint shows the failure message, or the default
                    // hint on success.
                    hint.Text = PersistSavedView(CaptureSavedView(view.Name), view.Id) ?? "选择布局后可应用、更新或重命名。";
                    reload();
                }, false));
                actions.Children.Add(UiButton("重命名", () =>
                {
                    LedgerSavedView selected = list.SelectedItem as LedgerSavedView;
                    if (selected == null) return;
                    FormDialog dialog = NewDialog("重命名布局"); dialog.AddText("name", "布局名称", selected.Name);
                    dialog.Validate = form =>
                    {
                        string name = form.Value("name").Trim();
                        if (name.Length == 0 || name.Length > 30) return "请输入 1–30 字的布局名称。";
                        if (SavedViews().Any(v => v.Id != selected.Id && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))) return "已存在同名布局。";
                        // Every field except Id is copied to a new object, and that object
                        // replaces the selected entry by Id and takes over that Id, which also
                        // moves it to the top of the list.
                        LedgerSavedView renamed = new LedgerSavedView { FiltersCaptured = selected.FiltersCaptured, SearchText = selected.SearchText, QuickFilter = selected.QuickFilter, TypeFilter = selected.TypeFilter, OwnerFilter = selected.OwnerFilter, PaymentFilter = selected.PaymentFilter, Filters = selected.Filters, Name = name, Columns = selected.Columns, SortKey = selected.SortKey, SortDescending = selected.SortDescending, Density = selected.Density, FrozenColumnCount = selected.FrozenColumnCount };
                        return PersistSavedView(renamed, selected.Id);
                    };
                    dialog.ShowModeless(saved => { if (saved) reload(); });
                }, false));
                actions.Children.Add(UiButton("删除", () =>
                {
                    LedgerSavedView selected = list.SelectedItem as LedgerSavedView;
                    if (selected == null) return;
                    if (MessageBox.Show(window, "删除保存的布局“" + selected.Name + "”？当前表格和专利数据不会被删除。", "删除布局", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                    // The in-memory list is filtered only after the store update succeeds; a
                    // failure leaves both lists as they were and shows a message in the hint.
                    try { _store.Update(l => { if (l.Settings.SavedViews != null) l.Settings.SavedViews.RemoveAll(v => v.Id == selected.Id); }); _ledger.Settings.SavedViews = SavedViews().Where(v => v.Id != selected.Id).ToList(); reload(); }
                    catch { hint.Text = "删除失败，原布局保留。"; }
                }, false));
                // The list is filled before the window is shown, so it never opens empty.
                reload(); window.Show();
            }

            private void ManageColumns()
            {
                ShowColumnManager();
            }
            private void ShowAnalytics()
            {
                Window window = AuxiliaryWindow("统计分析", 820, 700);
                window.Content = BuildAnalyticsPage(); window.Show();
            }
            private async void AddReceipt()
            {
                // Nothing happens unless a patent is selected; several files can be chosen at
                // once.
                PatentRecord p = SelectedRecord(); if (p == null) return;
                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog { Filter = "票据文件|*.pdf;*.png;*.jpg;*.jpeg", Multiselect = true };
                if (dialog.ShowDialog(this) == true) await AttachReceiptsAsync(p, dialog.FileNames);
            }
            private async Task AttachReceiptsAsync(PatentRecord patent, string[] paths)
            {
                // The archive folder is asked for only once: the answer is saved in the ledger and
                // used on later calls.
                string selectedArchive = _ledger.ReceiptArchiveDirectory;
                if (string.IsNullOrWhiteSpace(selectedArchive))
                {
                    FormDialog ask = NewDialog("选择票据归档目录");
                    ask.AddInfo("票据将复制归档，保留原文件；目录记住后无需重复填写。");
                    ask.AddText("archive", "归档目录", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "专利票据归档"));
                    // Only rooted paths are accepted, so a relative path that would resolve
                    // against the working directory is refused.
                    ask.Validate = f => string.IsNullOrWhiteSpace(f.Value("archive")) || !System.IO.Path.IsPathRooted(f.Value("archive")) ? "请输入完整目录路径。" : null;
                    if (ask.ShowDialog() != true) return;
                    selectedArchive = ask.Value("archive").Trim();
                    string archiveToSave = selectedArchive;
                    try
                    {
                        // The folder is saved before any file is processed; if that save fails,
                        // the method stops and copies nothing.
                        _ledger = await Task.Run(() => _store.Update(l => l.ReceiptArchiveDirectory = archiveToSave));
                    }
                    catch (Exception ex)
                    {
                        SetStatus("归档目录未能保存：" + ex.Message, true);
                        return;
                    }
                }
                // Hashes of receipts already attached form the duplicate set; receipts with a
                // blank hash are handled next.
                HashSet<string> existing = new HashSet<string>((patent.Receipts ?? new List<ReceiptRecord>()).Select(r => r.ContentHash).Where(s => !string.IsNullOrWhiteSpace(s)));
                Dictionary<string, string> legacyHashes = new Dictionary<string, string>();
                foreach (ReceiptRecord old in (patent.Receipts ?? new List<ReceiptRecord>()).Where(r => string.IsNullOrWhiteSpace(r.ContentHash)))
                {
                    // Older receipts without a hash are hashed from their stored path so they
                    // still count as duplicates; unreadable or missing files are skipped silently.
                    // The new hashes are kept in legacyHashes and written back in the same store
                    // update that adds the new receipts.
                    try { string hash = await Task.Run(() => { using (var sha = System.Security.Cryptography.SHA256.Create())using (var stream = File.OpenRead(old.LocalPath)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }); existing.Add(hash); legacyHashes[old.Id] = hash; } catch { }
                }
                List<ReceiptRecord> prepared = new List<ReceiptRecord>(); List<string> errors = new List<string>();
                foreach (string file in paths ?? new string[0])
                {
                    try
                    {
                        string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                        // The extension is checked without regard to case, so ".PDF" passes; other
                        // types are reported and skipped.
                        if (!new[] { ".pdf", ".png", ".jpg", ".jpeg" }.Contains(ext)) { errors.Add(System.IO.Path.GetFileName(file) + "：仅支持PDF或图片"); continue; }
                        // The SHA-256 digest is turned into a 64-character uppercase hex string
                        // with the dashes removed.
                        string hash = await Task.Run(() => { using (var sha = System.Security.Cryptography.SHA256.Create())using (var stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); });
                        // Add returns false for a hash already seen, including one added earlier
                        // in this batch, so picking the same file twice attaches it once. A file
                        // whose path is already attached is also rejected.
                        if (!existing.Add(hash) || (patent.Receipts ?? new List<ReceiptRecord>()).Any(r => string.Equals(r.LocalPath, file, StringComparison.OrdinalIgnoreCase))) { errors.Add(System.IO.Path.GetFileName(file) + "：已关联"); continue; }
                        string name = System.IO.Path.GetFileNameWithoutExtension(file);
                        // Fee year is 1–99 with optional spaces, e.g. "第 3 年" gives 3; "第0年" does
                        // not match.
                        Match year = Regex.Match(name, "第\\s*([1-9][0-9]?)\\s*年");
                        // The receipt number follows one of three labels and must be 6–30 letters,
                        // digits or hyphens long.
                        Match number = Regex.Match(name, "(?:票据号|发票号|收据号)[_\\s：:]*([A-Za-z0-9-]{6,30})");
                        // Accepts a year starting with 20 and two-digit month and day, separated
                        // by "-", "_", "." or the CJK date characters, and not joined to other
                        // digits; "2023_05_10" matches, while "12023-05-10" does not.
                        Match date = Regex.Match(name, "(?<!\\d)(20\\d{2})[-_.年](\\d{2})[-_.月](\\d{2})(?!\\d)");
                        DateTime issued;
                        // TryParseExact rejects dates that cannot exist, so "2023-02-30" matches
                        // the pattern but gives no issue date.
                        DateTime? issuedAt = date.Success && DateTime.TryParseExact(date.Groups[1].Value + "-" + date.Groups[2].Value + "-" + date.Groups[3].Value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out issued) ? issued : (DateTime?)null;
                        string destination = file;
                        string archive = selectedArchive;
                        if (!string.IsNullOrWhiteSpace(archive)) destination = await Task.Run(() => {
                            // The folder is archive\normalised application number\year folder, or
                            // a pending-year folder when no year was found.
                            string folder = System.IO.Path.Combine(archive, PatentStore.NormalizeApplicationNumber(patent.ApplicationNumber), year.Success ? "第" + year.Groups[1].Value + "年" : "年度待核实");
                            // Eight hex characters from a new GUID are added to the name, and
                            // copying never overwrites, so the same name can be archived again
                            // without clashing; the original file stays where it is.
                            Directory.CreateDirectory(folder); string target = System.IO.Path.Combine(folder, name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext); File.Copy(file, target, false); return target; });
                        // Fields that were not found become 0, an empty string or null, and the
                        // note records the original file name for later checking.
                        prepared.Add(new ReceiptRecord { LocalPath = destination, YearNo = year.Success ? int.Parse(year.Groups[1].Value) : 0, ReceiptNumber = number.Success ? number.Groups[1].Value : "", IssuedAt = issuedAt, ContentHash = hash, Notes = "文件名识别结果待核实；原文件：" + System.IO.Path.GetFileName(file) });
                    }
                    catch (Exception ex) { errors.Add(System.IO.Path.GetFileName(file) + "：" + ex.Message); }
                }
                if (prepared.Count > 0)
                {
                    try
                    {
                        // The patent is found again inside the update. Legacy hashes are written
                        // only where the stored hash is still blank, and a receipt is skipped if
                        // its hash is already stored, which covers receipts attached since the
                        // check above.
                        _ledger = await Task.Run(() => _store.Update(l => { PatentRecord target = Require(l, patent.ApplicationNumber); foreach (ReceiptRecord old in target.Receipts) if (string.IsNullOrWhiteSpace(old.ContentHash) && legacyHashes.ContainsKey(old.Id)) old.ContentHash = legacyHashes[old.Id]; foreach (ReceiptRecord receipt in prepared) if (!target.Receipts.Any(r => r.ContentHash == receipt.ContentHash)) target.Receipts.Add(receipt); }));
                        // The window may have closed during the awaits, so rendering and status
                        // updates are skipped when it has.
                        if (!_closed) RenderRows();
                    }
                    catch (Exception ex) { errors.Add("关联保存失败，已复制文件保留供恢复：" + ex.Message); }
                }
                if (!_closed && errors.Count > 0) SetStatus(string.Join("；", errors), true);
            }
            private void LocateReceipt(ReceiptRecord receipt)
            {
                try
                {
                    // For an existing file, Explorer opens with the file selected; the path is
                    // quoted so spaces work.
                    if (File.Exists(receipt.LocalPath)) Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + receipt.LocalPath + "\"") { UseShellExecute = true });
                    else
                    {
                        // For a missing file, its folder is opened if it still exists, and the
                        // status reports the missing file while the record is kept.
                        string directory = System.IO.Path.GetDirectoryName(receipt.LocalPath);
                        if (Directory.Exists(directory)) Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
                        SetStatus("票据文件缺失，记录已保留。", true);
                    }
                }
                catch (Exception ex) { SetStatus(ex.Message, true); }
            }
            private void EditReceipt(PatentRecord patent, ReceiptRecord receipt)
            {
                FormDialog dialog = NewDialog("票据关联信息");
                dialog.AddText("year", "缴费年度（不明确可留空）", receipt.YearNo > 0 ? receipt.YearNo.ToString() : "");
                dialog.AddText("number", "票据号", receipt.ReceiptNumber);
                dialog.AddText("date", "开票日期 yyyy-MM-dd", DateText(receipt.IssuedAt));
                dialog.AddText("notes", "备注", receipt.Notes);
                dialog.Validate = f =>
                {
                    int y;
                    // The year may be blank, which is stored as 0, or a whole number from 1 to 99;
                    // the date must then pass ValidDate.
                    if (string.IsNullOrWhiteSpace(f.Value("year")) || (int.TryParse(f.Value("year"), out y) && y >= 1 && y <= 99))
                    {
                        DateTime d;
                        if (ValidDate(f.Value("date"), out d)) return null;
                    }
                    return "请核对年度和日期格式。";
                };
                if (dialog.ShowDialog() != true) return;
                try
                {
                    _ledger = _store.Update(l =>
                    {
                        // The receipt is looked up by Id in freshly loaded data; if it was removed
                        // meanwhile, the exception cancels the edit and its message appears in the
                        // status bar.
                        ReceiptRecord r = Require(l, patent.ApplicationNumber).Receipts.FirstOrDefault(x => x.Id == receipt.Id);
                        if (r == null) throw new InvalidOperationException("票据关联已变化。");
                        r.YearNo = string.IsNullOrWhiteSpace(dialog.Value("year")) ? 0 : int.Parse(dialog.Value("year")); r.ReceiptNumber = dialog.Value("number"); r.IssuedAt = ParseOptionalDate(dialog.Value("date")); r.Notes = dialog.Value("notes");
                    });
                    _detailSignature = "";
                    RenderRows();
                }
                catch (Exception ex) { SetStatus(ex.Message, true); }
            }
            /// <summary>
            /// A missing amount shows as a pending marker. Values use the current culture with two
            /// decimals, so 1234.5 shows as ¥1,234.50 where the culture groups digits with commas.
            /// </summary>
            private static string Money(decimal? amount)
            {
                return amount.HasValue ? string.Format(CultureInfo.CurrentCulture, "¥{0:N2}", amount.Value) : "待核实";
            }
        }
    }
}
