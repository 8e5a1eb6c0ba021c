/*
 * Builds the patent ledger grid and keeps it in step with the loaded ledger, its filters and its
 * sort. BuildWindow creates the grid, its columns and its event handlers. It also creates
 * _rowView, so it must run before any rendering. RenderRowsCore updates the shared _rows list in
 * place from _ledger, then reapplies MatchesRow and RowComparer through _rowView and restores the
 * selection and scroll position. Flags shared between handlers keep them from disturbing each
 * other: _updatingRows stops selection handling, _ledgerScrollDragging defers rendering and
 * _loadingFilters marks combo rebinding. Layout changes are not written at once but debounced
 * through _layoutTimer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// Reports a blank or missing path through the dialog instead of starting a process.
            /// Any exception from the shell launch is also shown in the dialog, with its message.
            /// </summary>
            private void OpenSettingsDirectory(ProgramCore.PatentWindow.FormDialog dialog, string path)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                    {
                        dialog.ShowError("目录尚不存在，请选择已有目录或在首次归档后打开。");
                        return;
                    }
                    // The directory path is handed to the shell, which opens it with its
                    // associated viewer.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    dialog.ShowError("目录无法打开：" + ex.Message);
                }
            }

            /// <summary>
            /// Reloads the window icon and pushes the current colours, icon and resources to every
            /// owned window. The native frame is refreshed for each owned window and then for this
            /// one.
            /// </summary>
            private void RefreshChildThemes()
            {
                Icon = LoadWorkbenchIcon();
                foreach (Window owned in OwnedWindows)
                {
                    // Form dialogs get their own theme refresh before the shared background and
                    // foreground are set.
                    if (owned is ProgramCore.PatentWindow.FormDialog) ((ProgramCore.PatentWindow.FormDialog)owned).RefreshTheme(_colors);
                    owned.Background = _colors.Bg;
                    owned.Foreground = _colors.Fg;
                    owned.Icon = Icon;
                    // Entries from this window's Resources overwrite keys of the same name in the
                    // owned window's resources. The reference check skips copying a dictionary
                    // onto itself.
                    if (!ReferenceEquals(owned.Resources, Resources))
                        foreach (DictionaryEntry entry in Resources) owned.Resources[entry.Key] = entry.Value;
                    UpdateNativeFrame(owned);
                }
                UpdateNativeFrame(this);
            }

            /// <summary>
            /// Passes the palette to the window's native frame through DWM: dark mode (attribute
            /// 20) for a dark background, and the caption (35), caption text (36) and border (34)
            /// colours from the Input, Fg and Line brushes as 0x00BBGGRR values. Windows versions
            /// without an attribute reject it and keep their default frame, so the results are not
            /// checked. A window without a handle yet gets the call again once the handle exists.
            /// </summary>
            private void UpdateNativeFrame(Window window)
            {
                if (_colors == null) return;
                IntPtr handle = new WindowInteropHelper(window).Handle;
                if (handle == IntPtr.Zero)
                {
                    EventHandler later = null;
                    later = delegate { window.SourceInitialized -= later; UpdateNativeFrame(window); };
                    window.SourceInitialized += later;
                    return;
                }
                int dark = _colors.Bg.Color.R < 100 ? 1 : 0;
                int caption = ColorRef(_colors.Input.Color), text = ColorRef(_colors.Fg.Color), border = ColorRef(_colors.Line.Color);
                DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
                DwmSetWindowAttribute(handle, 35, ref caption, sizeof(int));
                DwmSetWindowAttribute(handle, 36, ref text, sizeof(int));
                DwmSetWindowAttribute(handle, 34, ref border, sizeof(int));
            }

            private static int ColorRef(Color color) { return color.R | (color.G << 8) | (color.B << 16); }

            /// <summary>
            /// Coalesces reload requests. The first call sets the flag and queues one background
            /// reload, and later calls return until that queued action runs.
            /// </summary>
            public void NotifyLedgerChanged()
            {
                if (_closed || Interlocked.Exchange(ref _ledgerNotificationQueued, 1) != 0) return;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async delegate
                {
                    // The flag is cleared before the reload is awaited, so a notification that
                    // arrives during the load queues one more reload.
                    Interlocked.Exchange(ref _ledgerNotificationQueued, 0);
                    if (!_closed) await LoadLocalAsync();
                }));
            }

            /// <summary>
            /// Assembles the workbench: a read-only grid with multi-row selection, virtualisation
            /// and manual sorting. It then adds the columns, the empty hint, the detail drawer, the
            /// keyboard shortcuts and the debounced layout saving.
            /// </summary>
            private void BuildWindow()
            {
                Width = 1360; Height = 820; MinWidth = 920; MinHeight = 640;
                DockPanel workbench = BuildWorkbenchShell();
                Grid center = new Grid();
                center.ColumnDefinitions.Add(new ColumnDefinition());
                workbench.Children.Add(center);
                _table.AutoGenerateColumns = false;
                _table.IsReadOnly = true; _table.CanUserAddRows = false; _table.CanUserDeleteRows = false;
                _table.CanUserReorderColumns = true; _table.CanUserResizeColumns = true;
                _table.SelectionMode = DataGridSelectionMode.Extended; _table.SelectionUnit = DataGridSelectionUnit.FullRow;
                _table.IsSynchronizedWithCurrentItem = false; _table.HeadersVisibility = DataGridHeadersVisibility.Column;
                _table.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal; _table.RowHeight = 42; _table.ColumnHeaderHeight = 36;
                _table.FontSize = 12.5; _table.FontWeight = FontWeights.Normal;
                _table.BorderThickness = new Thickness(0);
                _table.EnableRowVirtualization = true;
                _table.EnableColumnVirtualization = true;
                VirtualizingPanel.SetIsVirtualizing(_table, true);
                VirtualizingPanel.SetVirtualizationMode(_table, VirtualizationMode.Recycling);
                ScrollViewer.SetCanContentScroll(_table, true);
                ScrollViewer.SetHorizontalScrollBarVisibility(_table, ScrollBarVisibility.Auto);
                // Deferred scrolling moves the content only when the thumb is released, which
                // matches the render deferral below.
                ScrollViewer.SetIsDeferredScrollingEnabled(_table, true);
                // While a scroll bar thumb is dragged, row rendering is deferred and run once on release.
                _table.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new System.Windows.Controls.Primitives.DragStartedEventHandler(delegate(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
                {
                    // The handler also receives handled events, so it sees every thumb drag. Only
                    // thumbs inside a ScrollBar count, which leaves other drags inside the grid,
                    // such as column resizing, rendering normally.
                    if (Ancestor<System.Windows.Controls.Primitives.ScrollBar>(e.OriginalSource as DependencyObject) != null) _ledgerScrollDragging = true;
                }), true);
                _table.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(delegate(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
                {
                    if (!_ledgerScrollDragging) return;
                    _ledgerScrollDragging = false;
                    // Renders requested during the drag collapse into one render. It refreshes the
                    // view if any of those requests asked for a refresh.
                    if (_renderRowsAfterScroll)
                    {
                        bool refresh = _refreshViewAfterScroll;
                        _renderRowsAfterScroll = _refreshViewAfterScroll = false;
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { if (!_closed) RenderRowsCore(refresh); }));
                    }
                }), true);
                // Filtering and sorting live on the view, so _rows itself stays unsorted and holds
                // every ledger entry.
                _rowView = new ListCollectionView(_rows);
                _table.ItemsSource = _rowView;
                // _updatingRows is set while RenderRowsCore restores the selection, so those
                // changes neither open the drawer nor re-render it. When the single-click option
                // is on, selecting exactly one row opens the drawer. The selection bar follows
                // every change, those included.
                _table.SelectionChanged += delegate { if (!_updatingRows) { if (_drawerSingleClick && _table.SelectedItems.Count == 1) ShowDetail(true); RenderDetail(); } RenderSelectionBar(); };
                _table.MouseDoubleClick += delegate(object sender, MouseButtonEventArgs e)
                {
                    // A double-click opens the drawer only when it lands on a row, a record is
                    // selected and the click did not hit a button inside the row.
                    if (Ancestor<DataGridRow>(e.OriginalSource as DependencyObject) != null && SelectedRecord() != null && Ancestor<Button>(e.OriginalSource as DependencyObject) == null) { ShowDetail(true); e.Handled = true; }
                };
                _table.PreviewMouseRightButtonDown += delegate(object sender, MouseButtonEventArgs e)
                {
                    DataGridRow right = Ancestor<DataGridRow>(e.OriginalSource as DependencyObject);
                    // Right-clicking an unselected row makes it the only selection, so the context
                    // menu acts on that row. Right-clicking inside an existing multi-selection
                    // keeps it.
                    if (right != null && !right.IsSelected) { _table.SelectedItems.Clear(); right.IsSelected = true; }
                };
                _table.Sorting += delegate(object sender, DataGridSortingEventArgs e)
                {
                    // The grid's own sort is cancelled and RowComparer applies the sort during
                    // rendering. Example: an unsorted or descending column becomes ascending
                    // (false), and an ascending column becomes descending (true).
                    e.Handled = true; _sortKey = e.Column.SortMemberPath;
                    _sortDescending = e.Column.SortDirection != ListSortDirection.Descending && e.Column.SortDirection.HasValue;
                    RenderRows();
                    ScheduleLayoutSave();
                };
                AddRichLedgerColumn("专利名称", "Title", 210, true);
                AddRichLedgerColumn("申请号", "ApplicationNumber", 140, true);
                AddRichLedgerColumn("当前权利人", "Owner", 160, true);
                AddRichLedgerColumn("缴费年度", "YearLabel", 78, true);
                AddRichLedgerColumn("截止日期", "DueLabel", 106, true);
                AddRichLedgerColumn("剩余天数", "DaysLabel", 86, true);
                AddRichLedgerColumn("应缴年费", "AnnualLabel", 94, true);
                AddRichLedgerColumn("滞纳金", "PenaltyLabel", 84, true);
                AddRichLedgerColumn("应缴合计", "TotalLabel", 102, true);
                AddRichLedgerColumn("缴费状态", "PaymentStatus", 160, true);
                AddRichLedgerColumn("最近核查时间", "VerifiedLabel", 145, false);
                AddRichLedgerColumn("类型", "PatentType", 105, false);
                AddRichLedgerColumn("申请人", "Applicant", 180, false);
                AddRichLedgerColumn("法律状态", "LegalStatus", 110, false);
                AddRichLedgerColumn("发明人姓名", "Inventors", 220, false);
                AddRichLedgerColumn("申请日", "ApplicationDateLabel", 115, false);
                AddRichLedgerColumn("授权日", "GrantDateLabel", 115, false);
                AddRichLedgerColumn("最近缴费日期", "LastPaymentLabel", 120, false);
                AddRichLedgerColumn("最近已缴金额", "LastPaidLabel", 115, false);
                AddRichLedgerColumn("续费决定", "Decision", 120, false);
                AddRichLedgerColumn("票据数量", "ReceiptCount", 90, false);
                AddRichLedgerColumn("资料完整度", "Completeness", 100, false);
                AddRowActionsColumn();
                InstallColumnFilters();
                // Watches the application number column's visibility, so the inline number is
                // updated whenever that column is shown or hidden.
                DataGridColumn applicationNumber = _table.Columns.First(delegate(DataGridColumn c) { return c.SortMemberPath == "ApplicationNumber"; });
                DependencyPropertyDescriptor.FromProperty(DataGridColumn.VisibilityProperty, typeof(DataGridColumn)).AddValueChanged(applicationNumber, delegate { UpdateInlineNumber(); });
                // The first column stays frozen only until the user reorders columns by hand.
                // Reorders made while a saved layout is being applied keep the freeze and do not
                // trigger a save.
                _table.FrozenColumnCount = 1;
                _table.ColumnReordered += delegate { if (!_applyingLayout) { _table.FrozenColumnCount = 0; ScheduleLayoutSave(); } };
                BuildLedgerContextMenu();
                Grid left = new Grid { Children = { _table } };
                // Placeholder shown until the first render sets the real empty or filtered-out
                // text.
                _emptyHint.Text = "正在读取台账…";
                _emptyHint.HorizontalAlignment = HorizontalAlignment.Center; _emptyHint.VerticalAlignment = VerticalAlignment.Center;
                _emptyHint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                left.Children.Add(_emptyHint);
                center.Children.Add(RoundSurface(left, 9));
                ConfigureDrawer(center);
                PreviewKeyDown += delegate(object sender, KeyEventArgs e)
                {
                    // Ctrl+F focuses and selects the search box, and Ctrl+N starts adding a
                    // patent.
                    if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F) { _search.Focus(); _search.SelectAll(); e.Handled = true; return; }
                    if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.N) { AddPatent(); e.Handled = true; return; }
                    // Delete acts only when the grid has focus and no text, password or combo
                    // editor holds it. Key repeats are swallowed, so holding the key never deletes
                    // more than once. Several selected rows use the bulk delete.
                    if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && _table.IsKeyboardFocusWithin && !(Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) && !(Keyboard.FocusedElement is PasswordBox) && !(Keyboard.FocusedElement is ComboBox) && _table.SelectedItems.Count > 0)
                    {
                        e.Handled = true;
                        if (!e.IsRepeat && _table.SelectedItems.Count > 1) DeleteSelectedPatents();
                        else if (!e.IsRepeat) DeletePatent();
                        return;
                    }
                    // F5 starts a reload without awaiting it.
                    if (e.Key == Key.F5) { LoadLocalAsync(); e.Handled = true; return; }
                    // Enter opens the drawer for the selected record unless a text box or button
                    // has focus. Escape closes the drawer only while it is visible.
                    if (e.Key == Key.Return && _table.IsKeyboardFocusWithin && !(Keyboard.FocusedElement is TextBox) && !(Keyboard.FocusedElement is Button) && SelectedRecord() != null) { ShowDetail(true); e.Handled = true; return; }
                    if (e.Key == Key.Escape && _detailHost.Visibility == Visibility.Visible) { ShowDetail(false); e.Handled = true; }
                };
                // Layout saves are debounced. Each tick stops the timer before saving, so one
                // burst of changes gives one save.
                _layoutTimer = new DispatcherTimer();
                _layoutTimer.Interval = TimeSpan.FromMilliseconds(650);
                _layoutTimer.Tick += async delegate(object sender, EventArgs e) { _layoutTimer.Stop(); await SaveLayoutAsync(); };
                // On close, a pending debounced save is dropped and a final save is started. Its
                // task is kept in _finalLayoutSave.
                Closed += async delegate(object sender, EventArgs e) { _layoutTimer.Stop(); _finalLayoutSave = SaveLayoutAsync(); await _finalLayoutSave; };
            }

            /// <summary>
            /// Walks up the visual tree, starting from the node itself, and returns the first node
            /// of type T. It returns null when none is found or the node is null.
            /// </summary>
            private static T Ancestor<T>(DependencyObject node) where T : DependencyObject
            {
                while (node != null)
                {
                    T match = node as T;
                    if (match != null) return match;
                    node = VisualTreeHelper.GetParent(node);
                }
                return null;
            }
            /// <summary>
            /// Adds a text column and configures the last column in the grid, the one AddColumn has
            /// just appended. The default width is stored with a sign for visibility. Example: a
            /// hidden column 115 wide is recorded as -115, and a visible one as 115.
            /// </summary>
            private void AddLedgerColumn(string title, string key, double width, bool visible)
            {
                AddColumn(title, key, new DataGridLength(width));
                DataGridColumn column = _table.Columns.Last();
                column.SortMemberPath = key; column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; column.MinWidth = 65; _defaultWidths[key] = visible ? width : -width;
                ((DataGridTextColumn)column).ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                // Inventor names are left-aligned and trimmed with an ellipsis, with the full text
                // in a tooltip. The centring setter added above stays, and this later setter
                // overrides it.
                if (key == "Inventors")
                {
                    Style style = ((DataGridTextColumn)column).ElementStyle;
                    style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left));
                    style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                    style.Setters.Add(new Setter(ToolTipProperty, new Binding(key)));
                }
                // Every width change, including a user drag, schedules a debounced layout save.
                DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn)).AddValueChanged(column, delegate { ScheduleLayoutSave(); });
            }

            private void ShowDetail(bool show)
            {
                if (_detailHost == null) return;
                // The opening animation runs only when the drawer goes from hidden to shown.
                // Showing an already open drawer just re-renders its content.
                bool animate = show && _detailHost.Visibility != Visibility.Visible;
                _detailHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed; _detailHost.IsHitTestVisible = show;
                ResizeDrawer();
                if (show) { RenderDetail(); if (animate) AnimateDrawer(); }
                // Drawer visibility is part of the saved layout, so every call schedules a save.
                RenderSelectionBar(); ScheduleLayoutSave();
            }
            private void SetQuickFilter(string key) { _quickFilter = key; RefreshFilteredRows(); }

            private void RenderRows()
            {
                RenderRowsCore(true);
            }
            /// <summary>
            /// refreshView forces the filter and sort to be reapplied even when no row changed, for
            /// example after the search text changes. A row addition, update or removal also
            /// triggers the reapply.
            /// </summary>
            private void RenderRowsCore(bool refreshView)
            {
                if (_ledger == null || _rowView == null) return;
                if (_ledgerScrollDragging)
                {
                    // During a scrollbar drag only the request is recorded. refreshView is ORed in
                    // so that no refresh request is lost.
                    _renderRowsAfterScroll = true;
                    _refreshViewAfterScroll |= refreshView;
                    return;
                }
                bool changed = false;
                // Selected rows are remembered by normalised application number because reapplying
                // the view can drop the grid's selection.
                HashSet<string> preservedSelection = new HashSet<string>(SelectedNumbers(), StringComparer.Ordinal);
                ScrollViewer viewer = FindVisualChild<ScrollViewer>(_table);
                double savedVerticalOffset = viewer == null ? 0 : viewer.VerticalOffset;
                double savedHorizontalOffset = viewer == null ? 0 : viewer.HorizontalOffset;
                _updatingRows = true;
                try
                {
                    // Upsert by application number so existing rows are reused.
                    Dictionary<string, ProgramCore.PatentWindow.PatentRow> existingRows = _rows.ToDictionary(r => ProgramCore.PatentStore.NormalizeApplicationNumber(r.ApplicationNumber), StringComparer.Ordinal);
                    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                    // Existing rows are updated in place and only unknown numbers create new rows.
                    // This keeps row objects, and so the grid's containers, stable across reloads.
                    foreach (ProgramCore.PatentRecord record in _ledger.Patents)
                    {
                        string key = ProgramCore.PatentStore.NormalizeApplicationNumber(record.ApplicationNumber);
                        seen.Add(key);
                        ProgramCore.PatentWindow.PatentRow existing;
                        if (existingRows.TryGetValue(key, out existing)) changed |= existing.Update(record, _ledger.Settings);
                        else { _rows.Add(new ProgramCore.PatentWindow.PatentRow(record, _ledger.Settings)); changed = true; }
                    }
                    // Rows whose numbers no longer appear in the ledger are removed. The loop runs
                    // backwards so earlier indices stay valid.
                    for (int index = _rows.Count - 1; index >= 0; index--)
                        if (!seen.Contains(ProgramCore.PatentStore.NormalizeApplicationNumber(_rows[index].ApplicationNumber))) { _rows.RemoveAt(index); changed = true; }
                    if (refreshView || changed)
                    {
                        // DeferRefresh turns setting both the filter and the sort into one view
                        // refresh instead of two.
                        using (_rowView.DeferRefresh())
                        {
                            _rowView.Filter = item => MatchesRow((ProgramCore.PatentWindow.PatentRow)item);
                            _rowView.CustomSort = new ProgramCore.PatentWindow.RowComparer(_sortKey, _sortDescending);
                        }
                    }
                    // Only rows still visible after filtering are reselected. Rows that are
                    // filtered out lose their selection.
                    foreach (ProgramCore.PatentWindow.PatentRow item in _rowView)
                        if (preservedSelection.Contains(ProgramCore.PatentStore.NormalizeApplicationNumber(item.ApplicationNumber)) && !_table.SelectedItems.Contains(item)) _table.SelectedItems.Add(item);
                }
                finally { _updatingRows = false; }
                // Refreshing the view can reset scrolling, so the saved offsets are restored, but
                // only when the view was actually reapplied.
                if (viewer != null && (refreshView || changed)) { viewer.ScrollToVerticalOffset(savedVerticalOffset); viewer.ScrollToHorizontalOffset(savedHorizontalOffset); }
                _emptyHint.Visibility = _rowView.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
                // The hint tells an empty ledger apart from a ledger whose rows are all filtered
                // out.
                _emptyHint.Text = _rows.Count == 0 ? "还没有专利，点击右上角“添加专利”或导入 CSV。" : "没有符合当前筛选的专利，可点击“清除筛选”。";
                LoadViewLayout();
                UpdateFilterChoices(); RenderStats(); UpdateFilterSummary(); RenderDetail();
                // Header sort arrows are set by hand because the grid's own sorting is cancelled.
                // Only the column matching _sortKey shows a direction.
                foreach (DataGridColumn column in _table.Columns) column.SortDirection = column.SortMemberPath == _sortKey ? (ListSortDirection?)(_sortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending) : null;
            }

            /// <summary>
            /// Depth-first search in pre-order that returns the first descendant of type T. It
            /// returns null when the parent is null or has no visual children yet, for example
            /// before the grid's template is applied.
            /// </summary>
            private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
            {
                if (parent == null) return null;
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                    T found = child as T ?? FindVisualChild<T>(child);
                    if (found != null) return found;
                }
                return null;
            }

            private bool MatchesRow(ProgramCore.PatentWindow.PatentRow row)
            {
                string search = (_search.Text ?? "").Trim();
                ProgramCore.PatentRecord r = row.Record;
                // The trimmed search text must occur in at least one of six record fields. Blank
                // search text skips this check.
                if (search.Length > 0 && !new[] { r.Title, r.ApplicationNumber, r.Owner, r.Applicant, r.Inventors, r.Notes }.Any(v => Contains(v, search))) return false;
                string type = _typeFilter.SelectedItem as string, owner = _ownerFilter.SelectedItem as string, pay = _paymentFilter.SelectedItem as string;
                // All filters must pass. Each combo passes when nothing is selected or its first
                // "all" choice is selected. Owner is compared through Empty, the same mapping used
                // to build the owner choices, so blank owners match their choice entry.
                return MatchesColumnFilters(row) && MatchesQuick(row, _quickFilter) && (String.IsNullOrEmpty(type) || type == "全部类型" || type == r.PatentType) && (String.IsNullOrEmpty(owner) || owner == "全部权利人" || owner == Empty(r.Owner)) && (String.IsNullOrEmpty(pay) || pay == "全部缴费状态" || pay == row.PaymentStatus);
            }

            private static bool MatchesQuick(ProgramCore.PatentWindow.PatentRow row, string filter)
            {
                ProgramCore.PatentBilling bill = row.Billing; ProgramCore.RiskResult risk = bill.Risk;
                // Checks run in order. The all and archived filters are decided before archived
                // rows are excluded from every other filter.
                if (filter == "全部") return true;
                if (filter == "已归档") return row.Record.IsArchived;
                if (row.Record.IsArchived) return false; // Archived rows show only under the archive and "all" filters.
                if (filter == "不再续费") return risk.Level == "stopped";
                if (filter == "本期已缴") return bill.OfficialPaid || bill.CurrentPeriodPaid;
                if (filter == "待核实") return bill.NeedsReview;
                if (filter == "滞纳金") return bill.ActivePayable && bill.Penalty > 0;
                if (filter == "待缴") return bill.ActivePayable;
                // A row with no day count never counts as overdue, because the lifted comparison
                // with null is false.
                if (filter == "已逾期") return bill.ActivePayable && risk.DaysRemaining < 0;
                int days;
                // Any other label is treated as a deadline window. Example: if TryDeadlineFilter
                // yields 30 days, a payable row with 12 days left matches, while a row with -3
                // days (overdue) or 45 days does not.
                return bill.ActivePayable && risk.DaysRemaining.HasValue && risk.DaysRemaining >= 0 && TryDeadlineFilter(filter, out days) && risk.DaysRemaining <= days;
            }

            private void UpdateFilterChoices()
            {
                // The flag is held while the combos are rebound and is cleared in the finally
                // block even if building a choice list throws.
                _loadingFilters = true;
                try
                {
                    // Each combo starts with its "all" choice, followed by the distinct values in
                    // ordinal-independent default order. Blank types are dropped, and blank owners
                    // fold into one entry through Empty.
                    SetChoices(_typeFilter, new[] { "全部类型" }.Concat(_rows.Select(r => r.Record.PatentType).Where(v => !String.IsNullOrWhiteSpace(v)).Distinct().OrderBy(v => v)));
                    SetChoices(_ownerFilter, new[] { "全部权利人" }.Concat(_rows.Select(r => Empty(r.Record.Owner)).Distinct().OrderBy(v => v)));
                    SetChoices(_paymentFilter, new[] { "全部缴费状态" }.Concat(_rows.Select(r => r.PaymentStatus).Distinct().OrderBy(v => v)));
                }
                finally { _loadingFilters = false; }
            }

            /// <summary>
            /// Rebinds a combo only when its choices change and keeps the current selection.
            /// Example: choices ["all", "A", "B"] with "C" selected become ["all", "A", "B", "C"]
            /// with "C" still selected. With nothing selected, the first choice is picked.
            /// </summary>
            private static void SetChoices(ComboBox combo, IEnumerable<string> source)
            {
                string selected = combo.SelectedItem as string;
                string[] values = source.ToArray(); string[] existing = combo.ItemsSource as string[];
                if (existing != null && existing.SequenceEqual(values)) return; // Skip rebinding when the choices are unchanged.
                if (!String.IsNullOrEmpty(selected) && !values.Contains(selected)) values = values.Concat(new[] { selected }).ToArray();
                combo.ItemsSource = values; combo.SelectedItem = selected ?? values.FirstOrDefault();
            }
        }
    }
}
