/*
 * Builds the ledger window's context menu and detail lines, and handles bulk actions on the
 * selected rows: archiving, renewal decisions, restoring official field values and CSV export. It
 * also loads, debounces and saves the remembered table layout. Row actions read the grid selection
 * through normalized application numbers. Every change goes through `_store.Update`, which returns
 * the new ledger assigned to `_ledger`, and is then followed by `RenderRows`. Layout loading runs
 * once and sets `_applyingLayout` so that its own column changes do not schedule a save. Saves are
 * version-stamped so that only the newest snapshot is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// Adds one label/value row to a detail panel: a fixed 90-pixel muted label column and
            /// a copyable value that fills the rest of the width.
            /// </summary>
            private static void AddDetailLine(Panel panel, string label, string value)
            {
                var line = new Grid { Tag = label, Margin = new Thickness(0, 2, 0, 2) };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                line.ColumnDefinitions.Add(new ColumnDefinition());
                var left = Txt(label, 12, false, "Muted");
                left.TextWrapping = TextWrapping.Wrap;
                left.Margin = new Thickness(0, 1, 8, 0);
                line.Children.Add(left);
                // A null or blank value shows the placeholder text instead of an empty cell, so
                // missing data is visible.
                var right = CopyText(string.IsNullOrWhiteSpace(value) ? "待核实" : value);
                Grid.SetColumn(right, 1);
                line.Children.Add(right);
                panel.Children.Add(line);
            }
            /// <summary>
            /// A read-only, borderless and transparent text box, so a value reads as plain text
            /// but can be selected and copied through the box's own menu. Long values wrap.
            /// DenseOverview finds these boxes in the detail lines by type.
            /// </summary>
            private static FrameworkElement CopyText(string text)
            {
                var box = new TextBox { Text = text ?? "", IsReadOnly = true, BorderThickness = new Thickness(0), Padding = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                box.SetResourceReference(Control.ForegroundProperty, "Fg");
                box.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.SelectionBrushProperty, "Accent");
                return box;
            }
            /// <summary>
            /// Selects the record in the grid before running an action, because the actions work on
            /// the current selection rather than on `p` directly.
            /// </summary>
            private void UseRecord(PatentRecord p, Action action)
            {
                SelectNumber(p.ApplicationNumber);
                // The record can be hidden by the active filters, in which case selection finds
                // nothing and the action is not run.
                if (SelectedRecord() == null) { SetStatus("该专利已不在当前筛选结果，请先切换到全部。", true); return; }
                action();
            }
            private void ShowFullDetails()
            {
                var patent = SelectedRecord();
                if (patent == null) return;
                var window = AuxiliaryWindow(Empty(patent.Title) + " · 完整详情", 960, 780);
                window.Content = FullDetailPage(patent);
                // Escape closes only this auxiliary window; the main window is not affected.
                window.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
                window.Show();
            }
            private void BuildLedgerContextMenu()
            {
                // A context menu opens in its own popup tree, so it is given the window's
                // resources; this lets the `Input`, `Fg`, `Card` and `Selected` references
                // resolve.
                var menu = new ContextMenu { Resources = Resources };
                _table.ContextMenu = menu;
                AddMenu(menu, "查看详情", () => ShowDetail(true));
                AddMenu(menu, "登记缴费", AddManualPayment);
                AddMenu(menu, "核查此专利", async () => await QuerySelectedAsync(false));
                AddMenu(menu, "查看最近查询失败原因", ShowFailureForSelection);
                AddMenu(menu, "编辑资料", EditPatent);
                AddMenu(menu, "复制申请号", () => Clipboard.SetText(string.Join(Environment.NewLine, SelectedNumbers())));
                AddMenu(menu, "打开官网查询", () => Process.Start(new ProcessStartInfo("https://cpquery.cponline.cnipa.gov.cn/chinesepatent/index") { UseShellExecute = true }));
                AddMenu(menu, "关联票据", AddReceipt);
                AddMenu(menu, "记录续费决定", AddDecision);
                AddMenu(menu, "归档 / 恢复监控", ToggleArchive);
                // With more than one row selected, the bulk delete path is used; otherwise only
                // the current record is deleted.
                AddMenu(menu, "删除", () => { if (_table.SelectedItems.Count > 1) DeleteSelectedPatents(); else DeletePatent(); });
                menu.SetResourceReference(Control.BackgroundProperty, "Input");
                menu.SetResourceReference(Control.ForegroundProperty, "Fg");
            }
            /// <summary>
            /// Replaces the default menu item look with a rounded border containing an icon slot
            /// and a header text; `action` runs on click.
            /// </summary>
            private static void AddMenu(ContextMenu menu, string title, Action action)
            {
                var item = new MenuItem { Header = title, Style = new Style(typeof(MenuItem)), Padding = new Thickness(10, 7, 12, 7), MinHeight = 34, FontSize = 13, FontWeight = FontWeights.Normal, FocusVisualStyle = null, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
                item.Icon = UiIcon(MenuGlyph(title)); item.SetResourceReference(Control.ForegroundProperty, "Fg"); item.SetResourceReference(Control.BackgroundProperty, "Card");
                // The border is named `menuSurface` so the triggers below can target its
                // background.
                var surface = new FrameworkElementFactory(typeof(Border)); surface.Name = "menuSurface"; surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(5)); surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty)); surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
                var grid = new FrameworkElementFactory(typeof(DockPanel));
                var glyph = new FrameworkElementFactory(typeof(ContentPresenter)); glyph.SetValue(FrameworkElement.WidthProperty, 24.0); glyph.SetValue(ContentPresenter.ContentSourceProperty, "Icon"); glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center); grid.AppendChild(glyph);
                var label = new FrameworkElementFactory(typeof(TextBlock)); label.SetBinding(TextBlock.TextProperty, new Binding("Header") { RelativeSource = RelativeSource.TemplatedParent }); label.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { RelativeSource = RelativeSource.TemplatedParent }); label.SetValue(TextBlock.FontSizeProperty, 13.0); label.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal); grid.AppendChild(label);
                surface.AppendChild(grid);
                var template = new ControlTemplate(typeof(MenuItem)) { VisualTree = surface };
                // Both keyboard highlight and mouse hover switch the surface to the `Selected`
                // brush, so either way of reaching an item shows it.
                var hovered = new Trigger { Property = MenuItem.IsHighlightedProperty, Value = true }; hovered.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Selected"), "menuSurface")); template.Triggers.Add(hovered);
                var mouse = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true }; mouse.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Selected"), "menuSurface")); template.Triggers.Add(mouse);
                // Disabled items stay in the menu and are only dimmed to 45% opacity.
                var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false }; disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45)); template.Triggers.Add(disabled);
                item.Template = template; item.Click += (_, __) => action(); menu.Items.Add(item);
            }
            /// <summary>
            /// Numbers are normalized so that they compare equal to the values used by the export
            /// filter and the store lookups.
            /// </summary>
            private string[] SelectedNumbers() => _table.SelectedItems.OfType<PatentRow>().Select(r => PatentStore.NormalizeApplicationNumber(r.ApplicationNumber)).ToArray();
            private void AddPatent() => AddPastedNumbers();
            private async Task QueueAddedAsync(IEnumerable<string> numbers)
            {
                // Without a coordinator, the patents already added stay local and only a status
                // message is shown.
                if (_coordinator == null) { SetStatus("已保留本地记录，官网查询当前不可用。", true); return; }
                try
                {
                    SetStatus("正在获取专利资料", false);
                    var progress = await _coordinator.EnqueueAsync(numbers);
                    // The window may have closed during the await; the reload and status update
                    // are skipped in that case.
                    if (!_closed)
                    {
                        await LoadLocalAsync();
                        // A blocked status shows the block reason as an error; paused or
                        // interrupted points the user to the task list; any other status clears
                        // the message.
                        SetStatus(progress.Status == "blocked" ? "已加入资料补全队列；" + QueryBlockedText(progress.BlockReason)
                            : progress.Status == "paused" || progress.Status == "interrupted" ? "已加入队列；请在查询任务中继续。" : "", progress.Status == "blocked");
                    }
                }
                catch { if (!_closed) SetStatus("已添加专利，资料获取尚未完成；可在查询任务中继续或稍后重试。", true); }
            }
            private static PatentRecord QuickPatent(string number)
            {
                // Only 13-character numbers are queued for automatic lookup; any other length is
                // stored as failed, with a note that the data can be filled in by hand.
                var p = new PatentRecord { ApplicationNumber = number, BasicInfoStatus = number.Length == 13 ? "queued" : "failed", BasicInfoError = number.Length == 13 ? "" : "旧制申请号已保留，当前自动查询接口仅支持13位申请号；可手工补充。" };
                // The patent type is filled in as `inferred` only when `TypeFromNumber` returns
                // something non-empty.
                var type = PatentMetadata.TypeFromNumber(number); if (type.Length > 0) PatentMetadata.Write(p, "PatentType", type, "inferred"); return p;
            }
            private Task RetryFailedAsync() { ShowQueryTasks(1); return Task.FromResult(true); }
            private void RestoreOfficialMetadata(PatentRecord p)
            {
                // A field is a candidate when it has a non-blank official value that differs from
                // the field's current value.
                var candidates = (p.FieldSources ?? new List<PatentFieldSource>()).Where(s => !string.IsNullOrWhiteSpace(s.OfficialValue) && PatentMetadata.Read(p, s.Field) != s.OfficialValue).ToList();
                if (candidates.Count == 0) { SetStatus("暂无可恢复的官网资料差异。", false); return; }
                var dialog = NewDialog("恢复官网资料");
                // Each checkbox key `field<i>` shares its index with `candidates`, and the update
                // below relies on that to match choices to fields.
                for (var i = 0; i < candidates.Count; i++) { dialog.AddInfo(candidates[i].Field + "：当前「" + PatentMetadata.Read(p, candidates[i].Field) + "」 → 官网「" + candidates[i].OfficialValue + "」"); dialog.AddCheck("field" + i, "恢复此字段"); }
                if (!dialog.ShowDialog().GetValueOrDefault()) return;
                // Inside the update the source entry is looked up again on the store's record `r`;
                // only ticked fields are reset and marked `official`.
                _ledger = _store.Update(l => { var r = Require(l, p.ApplicationNumber); for (var i = 0; i < candidates.Count; i++) if (dialog.BoolValue("field" + i)) { var s = r.FieldSources.FirstOrDefault(x => x.Field == candidates[i].Field); if (s != null) { s.Source = "official"; PatentMetadata.Write(r, s.Field, s.OfficialValue, "official"); } } });
                RenderRows();
            }
            private void ExportSelection()
            {
                var selected = new HashSet<string>(SelectedNumbers());
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = "选中专利台账.csv" };
                // Exports only the rows currently in `_rows` whose normalized number is selected,
                // in table order.
                if (dialog.ShowDialog(this).GetValueOrDefault()) ExportManagementCsv(dialog.FileName, _rows.Where(r => selected.Contains(PatentStore.NormalizeApplicationNumber(r.ApplicationNumber))));
            }
            private void ExportFilteredLedger()
            {
                if (_ledger == null || _rowView == null) return;
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = "筛选专利台账.csv" };
                // Exports the rows the current search and filters leave in the table, in the
                // table's sort order. Errors are reported by `ExportManagementCsv`.
                if (dialog.ShowDialog(this).GetValueOrDefault()) ExportManagementCsv(dialog.FileName, _rowView.Cast<PatentRow>().ToList());
            }
            private void ExportManagementCsv(string path, IEnumerable<PatentRow> rows)
            {
                try
                {
                    // The byte-order mark is written as a character at the start of the text. The
                    // encoder below is built without its own BOM, so the file gets exactly one.
                    var sb = new StringBuilder("\uFEFF专利名称,申请号,专利类型,缴费年度,缴费截止日,应缴年费,当前滞纳金,应缴合计,剩余天数,缴费状态,权利人,法律状态,资料状态,申请人,申请日,授权日,备注,下一年费年度,下次缴费截止日,应缴金额,发明人姓名\r\n");
                    foreach (var row in rows)
                    {
                        // `ManualDue` fills the last columns; when it returns null those cells are
                        // left empty, and the amount is blank unless `PatentBilling.Known` accepts
                        // the due entry.
                        var p = row.Record; var due = ManualDue(p);
                        sb.AppendLine(string.Join(",", new[] { p.Title, row.ApplicationNumber, p.PatentType, row.YearLabel, row.DueLabel, row.AnnualLabel, row.PenaltyLabel, row.TotalLabel, row.DaysLabel, row.PaymentStatus, p.Owner, p.LegalStatus, PatentMetadata.Status(p), p.Applicant, DateText(p.ApplicationDate), DateText(p.GrantDate), p.Notes, due == null ? "" : due.YearNo.ToString(CultureInfo.InvariantCulture), due == null ? "" : DateText(due.DueDate), due == null || !PatentBilling.Known(due) ? "" : due.Amount.ToString(CultureInfo.InvariantCulture), p.Inventors }.Select(CsvCell)));
                    }
                    // Overwrites any existing file. Any exception, including IO errors, is
                    // reported in the status bar and not rethrown.
                    File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                }
                catch (Exception ex) { SetStatus("导出失败：" + ex.Message, true); }
            }
            /// <summary>
            /// Every cell is quoted, with inner quotes doubled. A leading `=`, `+`, `-`, `@`, tab
            /// or carriage return gets an apostrophe prefix, so spreadsheet programs do not read
            /// the cell as a formula: for example `=SUM(A1)` becomes `"'=SUM(A1)"`.
            /// </summary>
            private static string CsvCell(string value) { value = value ?? ""; if (value.Length > 0 && "=+-@\t\r".IndexOf(value[0]) >= 0) value = "'" + value; return "\"" + value.Replace("\"", "\"\"") + "\""; }
            private void BatchArchive()
            {
                var numbers = SelectedNumbers(); if (numbers.Length == 0) return;
                // All selected records are archived in one store update; if `Require` fails for
                // any number, the message is shown in the status bar.
                try { _ledger = _store.Update(l => { foreach (var n in numbers) Require(l, n).IsArchived = true; }); RenderRows(); } catch (Exception ex) { SetStatus(ex.Message, true); }
            }
            private void BatchDecision()
            {
                var numbers = SelectedNumbers(); if (numbers.Length == 0) return;
                var dialog = NewDialog("批量记录续费决定 · " + numbers.Length + " 件");
                dialog.AddChoice("decision", "决定", new[] { "继续维持", "暂未决定", "不再续费" }, "暂未决定"); dialog.AddText("person", "决定人"); dialog.AddText("reason", "原因");
                // Recording a stop decision requires a decision maker; the other choices allow a
                // blank name.
                dialog.Validate = f => f.Value("decision") == "不再续费" && string.IsNullOrWhiteSpace(f.Value("person")) ? "请填写决定人。" : null;
                if (!dialog.ShowDialog().GetValueOrDefault()) return;
                // The choice is mapped to `stop`, `continue` or `undecided`, and the same decision
                // is appended to the history of every selected patent.
                try { _ledger = _store.Update(l => { foreach (var n in numbers) Require(l, n).Decisions.Add(new DecisionRecord { Decision = dialog.Value("decision") == "不再续费" ? "stop" : dialog.Value("decision") == "继续维持" ? "continue" : "undecided", DecidedBy = dialog.Value("person"), Reason = dialog.Value("reason") }); }); RenderRows(); } catch (Exception ex) { SetStatus(ex.Message, true); }
            }
            private void LoadViewLayout()
            {
                // Runs only once per window, and only after the ledger has loaded.
                if (_layoutLoaded || _ledger == null) return; _layoutLoaded = true;
                var view = _ledger.Settings.View ?? new LedgerViewSettings();
                RestoreQuickFilterOrder(view.QuickFilterOrder);
                // While this flag is set, `ScheduleLayoutSave` returns early, so moving and
                // resizing columns here does not trigger a save; `finally` always clears it.
                _applyingLayout = true;
                try
                {
                    RestoreWindowSize(view);
                    _sortKey = view.SortKey ?? ""; _sortDescending = view.SortDescending;
                    // Saved entries are de-duplicated by key (the first one wins) and applied in
                    // ascending order. Keys without a matching column are skipped.
                    foreach (var layout in (view.Columns ?? new List<LedgerColumnLayout>()).Where(c => c != null).GroupBy(c => c.Key).Select(g => g.First()).OrderBy(c => c.Order))
                    {
                        var column = _table.Columns.FirstOrDefault(c => c.SortMemberPath == layout.Key); if (column == null) continue;
                        column.Visibility = layout.Visible ? Visibility.Visible : Visibility.Collapsed;
                        // A width is restored only within 65–2000 and a position only within the
                        // column count; values outside these ranges keep the default.
                        if (layout.Width >= 65 && layout.Width <= 2000) column.Width = new DataGridLength(layout.Width);
                        if (layout.Order >= 0 && layout.Order < _table.Columns.Count) column.DisplayIndex = layout.Order;
                    }
                    // Layouts saved with this flag false get the application number shown right
                    // after the title. For example, title at index 0 puts the number at 1;
                    // `Math.Min` keeps the index within range. Every save writes true, so this
                    // runs only until the next save.
                    if (view.IdentityColumnsSeparated == false)
                    {
                        var appColumn = _table.Columns.First(c => c.SortMemberPath == "ApplicationNumber");
                        appColumn.Visibility = Visibility.Visible;
                        appColumn.DisplayIndex = Math.Min(_table.Columns.Count - 1, _table.Columns.First(c => c.SortMemberPath == "Title").DisplayIndex + 1);
                    }
                    // Layouts with this flag false are unfrozen and reset to title, application
                    // number and owner as the first three visible columns.
                    if (view.OwnerColumnDefaultApplied == false)
                    {
                        _table.FrozenColumnCount = 0;
                        var identity = new[] { "Title", "ApplicationNumber", "Owner" };
                        for (var i = 0; i < identity.Length; i++) { var c = _table.Columns.First(x => x.SortMemberPath == identity[i]); c.Visibility = Visibility.Visible; c.DisplayIndex = i; }
                    }
                    // If a saved column list exists but has no `Actions` entry, that column is
                    // hidden; an empty or missing list leaves it as it is.
                    if (view.Columns != null && view.Columns.Count > 0 &&
                        !view.Columns.Any(c => c != null && string.Equals(c.Key, "Actions", StringComparison.Ordinal)))
                    {
                        _table.Columns.First(c => c.SortMemberPath == "Actions").Visibility = Visibility.Collapsed;
                    }
                    // Two columns are frozen only when the first two displayed are exactly title
                    // then application number; any other order freezes none.
                    _table.FrozenColumnCount = _table.Columns.OrderBy(c => c.DisplayIndex).Take(2).Select(c => c.SortMemberPath).SequenceEqual(new[]{"Title","ApplicationNumber"}) ? 2 : 0;
                    // A drawer width outside 320–600 falls back to 420.
                    _drawerPinned = view.DetailPinned; _drawerSingleClick = view.SingleClickDetail; _drawerWidth = view.DetailWidth >= 320 && view.DetailWidth <= 600 ? view.DetailWidth : 420;
                    // Any density other than `compact` is treated as standard, which gives a row
                    // height of 42 instead of 38.
                    _tableDensity = view.Density == "compact" ? "compact" : "standard"; _table.RowHeight = _tableDensity == "compact" ? 38 : 42; UpdateInlineNumber();
                    ShowDetail(view.DetailPinned && view.DetailOpen);
                    _rowView.CustomSort = new RowComparer(_sortKey, _sortDescending);
                }
                finally { _applyingLayout = false; }
            }
            /// <summary>
            /// Replaces the day shortcuts with the saved order. Entries that are not "N天内" keys,
            /// repeats and entries past the shortcut limit are dropped. Only a list that was
            /// never saved (null) keeps the defaults; a saved empty list leaves the strip empty.
            /// </summary>
            private void RestoreQuickFilterOrder(List<string> order)
            {
                if (order == null) return;
                var restored = order.Where(k => TryDeadlineFilter(k, out _)).Distinct().Take(MaxQuickShortcuts).ToList();
                _quickFilterOrder.Clear();
                _quickFilterOrder.AddRange(restored);
                RenderQuickShortcuts();
            }
            private void ScheduleLayoutSave()
            {
                // Restarting the timer pushes its tick back, so a burst of layout changes ends in
                // a single tick.
                if (!_layoutLoaded || _applyingLayout || _closed || _layoutTimer == null) return;
                _layoutTimer.Stop(); _layoutTimer.Start();
            }
            private async Task SaveLayoutAsync()
            {
                // No save happens while a backup window is open or after a backup has been
                // restored.
                if (!_layoutLoaded || _ledger == null || _backupWindow != null || _backupRestored) return;
                // Each call takes a new version number; the store writes the snapshot only if no
                // newer call has started, so an older save that finishes late cannot overwrite a
                // newer one.
                var saveVersion = Interlocked.Increment(ref _viewSaveVersion);
                // Both migration flags are always saved as true. A column's width is its rendered
                // width when that is at least 65, otherwise its declared width.
                var snapshot = new LedgerViewSettings {
                    IdentityColumnsSeparated = true, OwnerColumnDefaultApplied = true,
                    WindowWidth = _rememberedWidth, WindowHeight = _rememberedHeight, WindowMaximized = _rememberedMaximized,
                    SortKey = _sortKey, SortDescending = _sortDescending, DetailPinned = _drawerPinned, DetailWidth = _drawerWidth,
                    SingleClickDetail = _drawerSingleClick, Density = _tableDensity,
                    DetailOpen = _detailHost.Visibility == Visibility.Visible,
                    Columns = _table.Columns.Select(c => new LedgerColumnLayout { Key = c.SortMemberPath, Visible = c.Visibility == Visibility.Visible, Width = c.ActualWidth >= 65 ? c.ActualWidth : c.Width.Value, Order = c.DisplayIndex }).ToList() };
                snapshot.QuickFilterOrder = _quickFilterOrder.ToList();
                // A failed save keeps the ledger records and shows a warning, unless the window
                // has already closed.
                try { await Task.Run(() => _store.Update(l => { if (saveVersion == Interlocked.Read(ref _viewSaveVersion)) l.Settings.View = snapshot; })); }
                catch { if (!_closed) SetStatus("筛选按钮与列布局未能保存，台账记录保留。", true); }
            }
            /// <summary>
            /// Saved views that are null or have no name are dropped.
            /// </summary>
            private List<LedgerSavedView> SavedViews() => _ledger == null ? new List<LedgerSavedView>() : (_ledger.Settings.SavedViews ?? new List<LedgerSavedView>()).Where(v => v != null && !string.IsNullOrWhiteSpace(v.Name)).ToList();
            private LedgerSavedView CaptureSavedView(string name)
            {
                // Records the search text, all filters, sort, density, frozen column count and
                // column layout under `name`. `FiltersCaptured` marks that the filter fields were
                // included.
                return new LedgerSavedView { FiltersCaptured = true, SearchText = _search.Text, QuickFilter = _quickFilter,
                    TypeFilter = Convert.ToString(_typeFilter.SelectedItem), OwnerFilter = Convert.ToString(_ownerFilter.SelectedItem), PaymentFilter = Convert.ToString(_paymentFilter.SelectedItem),
                    Filters = _columnFilters.Select(f => new LedgerSavedFilter { Key = f.Key, Values = f.Value.ToList() }).ToList(),
                    Name = name, SortKey = _sortKey, SortDescending = _sortDescending, Density = _tableDensity, FrozenColumnCount = _table.FrozenColumnCount,
                    Columns = _table.Columns.Select(c => new LedgerColumnLayout { Key = c.SortMemberPath, Visible = c.Visibility == Visibility.Visible, Width = c.ActualWidth >= 65 ? c.ActualWidth : c.Width.Value, Order = c.DisplayIndex }).ToList() };
            }
        }
    }
}
