/*
 * Builds and maintains the ledger window's interactive parts: a selection bar whose buttons depend
 * on how many rows are selected, a detail drawer that either floats over the table or docks as a
 * resizable column, templated table columns with theme-aware badges and per-row action buttons,
 * and view presets that reset column widths, order and visibility. The column-building methods
 * record each column's default width in _defaultWidths, with a sign that marks default visibility,
 * and ApplyViewPreset reads those values back. Width changes, splitter drags, pinning and presets
 * all end in ScheduleLayoutSave. ReadSettingsSnapshot separately loads the stored login profiles
 * and fills each draft with its saved account name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Linq;

namespace PatentRuntime
{
  public static partial class ProgramCore
  {
    public sealed partial class PatentWindow : Window {
      /// <summary>
      /// Rebuilds the selection bar from the current selection count. The count text and bar
      /// visibility refresh on every call, but buttons are rebuilt only when the mode changes (0
      /// none, 1 single, 2 multiple), so going from 3 selected rows to 5 keeps the existing
      /// buttons. The bar is hidden when nothing is selected, and also when exactly one row is
      /// selected while the detail drawer is visible.
      /// </summary>
      void RenderSelectionBar() {
        var count = _table.SelectedItems.Count;
        _batchBar.Visibility = count == 0 || (count == 1 && _detailHost != null && _detailHost.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
        _selectionCount.Text = "已选择 " + count + " 件";
        var newMode = count == 0 ? 0 : (count == 1 ? 1 : 2);
        // Same mode means the existing buttons already fit; only the count text needed updating.
        if (_selectionMode == newMode) return;
        _selectionMode = newMode;
        // Buttons from the previous mode are dropped from _buttons, _selectionButtons, the
        // secondary list and the bar before the new set is built.
        foreach (var button in _selectionButtons) _buttons.Remove(button);
        _selectionButtons.Clear();
        _selectionSecondary.Clear();
        _batchBar.Children.Clear();
        // With nothing selected the bar stays empty. _selectionMode is now 0, so the next
        // selection rebuilds it.
        if (count == 0) return;
        _selectionCount.Margin = new Thickness(0, 0, 12, 6);
        _selectionCount.VerticalAlignment = VerticalAlignment.Center;
        // 跟随浅/深色主题（DynamicResource 主题切换时自动更新）。
        _selectionCount.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        _batchBar.Children.Add(_selectionCount);
        AddSelectionButton(count == 1 ? "核查官网" : "批量核查", async (s, e) => await QuerySelectedAsync(false), false);
        if (count == 1) {
          AddSelectionButton("登记缴费", (s, e) => AddManualPayment(), false);
          AddSelectionButton("关联票据", (s, e) => AddReceipt(), false);
        } else {
          AddSelectionButton("批量续费决定", (s, e) => BatchDecision(), false);
          // Archive and export are secondary. UpdateSelectionOverflow hides them on narrow
          // windows, and the 更多 menu repeats both so they stay reachable.
          AddSelectionButton("批量归档", (s, e) => BatchArchive(), true);
          AddSelectionButton("导出选中", (s, e) => ExportSelection(), true);
        }
        // The menu builder reads _table.SelectedItems.Count itself instead of the captured count,
        // so its items follow the selection as it is when the builder runs.
        var more = MenuButton("更多", menu => {
          if (_table.SelectedItems.Count == 1) {
            AddMenu(menu, "续费决定", () => AddDecision());
            AddMenu(menu, "查看详情", () => ShowDetail(true));
            AddMenu(menu, "编辑资料", () => EditPatent());
            AddMenu(menu, "归档 / 恢复监控", () => ToggleArchive());
          } else {
            AddMenu(menu, "批量归档", () => BatchArchive());
            AddMenu(menu, "批量续费决定", () => BatchDecision());
          }
          AddMenu(menu, "导出选中", () => ExportSelection());
          AddMenu(menu, "复制申请号", () => Clipboard.SetText(string.Join(Environment.NewLine, SelectedNumbers())));
          AddMenu(menu, "打开官网", () => Process.Start(new ProcessStartInfo("https://cpquery.cponline.cnipa.gov.cn/chinesepatent/index") { UseShellExecute = true }));
          menu.Items.Add(new Separator());
          AddMenu(menu, "核查选中", async () => await QuerySelectedAsync(false));
          // With more than one selected row this deletes all of them; otherwise it falls through
          // to DeletePatent.
          AddMenu(menu, "删除选中", () => { if (_table.SelectedItems.Count > 1) DeleteSelectedPatents(); else DeletePatent(); });
        });
        // The 更多 button is tracked in _selectionButtons so the next mode change removes it with
        // the others. It is never secondary, so it stays visible at any width.
        _selectionButtons.Add(more);
        _batchBar.Children.Add(more);
        AddSelectionButton("清除选择", (s, e) => ClearLedgerSelection(), false);
        // Applies the current window width to the secondary buttons just added, which start out
        // visible.
        UpdateSelectionOverflow();
      }

      /// <summary>
      /// Clears every form of table selection and the current row position while _updatingRows is
      /// set. The previous flag value is restored afterwards, so a call made during an outer update
      /// leaves that update's flag intact.
      /// </summary>
      void ClearLedgerSelection() {
        // 焦点先移到搜索框；隐藏按钮即使保留原焦点，也会让空格继续切换当前详情行。
        _search.Focus();
        var wasUpdating = _updatingRows;
        _updatingRows = true;
        // Rows, cells, SelectedItem, CurrentCell and the view's current position are all cleared;
        // position -1 places the collection view before its first item.
        try { _table.UnselectAll(); _table.UnselectAllCells(); _table.SelectedItem = null; _table.CurrentCell = new DataGridCellInfo(); _rowView.MoveCurrentToPosition(-1); }
        finally { _updatingRows = wasUpdating; }
        _detailSignature = "";
        // 固定抽屉始终渲染空态；临时抽屉则随选择一起退场。
        if (!_drawerPinned) ShowDetail(false);
        RenderDetail();
      }
      /// <summary>
      /// Creates a bar button and registers it in _selectionButtons, and also in
      /// _selectionSecondary when secondary, so both the next mode change and the width rule can
      /// find it. Buttons are appended in call order, which is the order shown on screen.
      /// </summary>
      void AddSelectionButton(string title, RoutedEventHandler click, bool secondary) {
        var button = MakeButton(title, false, click);
        // 选择栏按钮保留足够左右缓冲。
        button.Padding = new Thickness(10, 6, 10, 6);
        _selectionButtons.Add(button);
        if (secondary) _selectionSecondary.Add(button);
        _batchBar.Children.Add(button);
      }
      /// <summary>
      /// Only buttons in _selectionSecondary are affected, and visibility is set once per call, so
      /// this must run again whenever the window width changes.
      /// </summary>
      void UpdateSelectionOverflow() {
        // 窗口窄于 1130 时隐藏次要动作，由「更多」承接，避免横向裁切。
        foreach (var button in _selectionSecondary) button.Visibility = ActualWidth < 1130 ? Visibility.Collapsed : Visibility.Visible;
      }
      /// <summary>
      /// Appends two zero-width columns to the ledger grid: column 1 for a 5-pixel splitter and
      /// column 2 for the docked drawer, with the table in column 0. Both stay collapsed until
      /// ResizeDrawer gives them width. The drawer card is added last with Z-index 10, so when it
      /// floats across all three columns it draws above the table.
      /// </summary>
      void ConfigureDrawer(Grid body) {
        _ledgerBody = body;
        _splitterColumn = new ColumnDefinition { Width = new GridLength(0) };
        body.ColumnDefinitions.Add(_splitterColumn);
        _detailColumn = new ColumnDefinition { Width = new GridLength(0) };
        body.ColumnDefinitions.Add(_detailColumn);
        // PreviousAndNext makes a drag trade width between the table column and the drawer column,
        // leaving the splitter column fixed.
        _drawerSplitter = new GridSplitter {
          Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
          ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Visibility = Visibility.Collapsed
        };
        _drawerSplitter.SetResourceReference(Control.BackgroundProperty, "Line");
        Grid.SetColumn(_drawerSplitter, 1);
        body.Children.Add(_drawerSplitter);
        // After a drag, the drawer's actual width becomes the remembered _drawerWidth, which
        // ResizeDrawer clamps again on the next layout.
        _drawerSplitter.DragCompleted += (s, e) => { _drawerWidth = _detailColumn.ActualWidth; ScheduleLayoutSave(); };

        _detailHost = Card(new Thickness(0), 14);
        _detailHost.Child = _detail;
        _detailHost.Visibility = Visibility.Collapsed;
        Panel.SetZIndex(_detailHost, 10);
        body.Children.Add(_detailHost);
      }
      /// <summary>
      /// Lays the drawer out in one of two modes. Docked mode needs the drawer pinned and at least
      /// 1100 pixels available; it gives column 2 the drawer width, shows the splitter and
      /// stretches the card in that column. Otherwise the card floats across all columns,
      /// right-aligned at a fixed width, and the extra columns collapse to 0. Width is _drawerWidth
      /// clamped to between 360 and min(560, 55% of available): with 900 available and 600 stored,
      /// min(600, min(560, 495)) gives 495; with 600 available, 330 is raised to 360.
      /// </summary>
      void ResizeDrawer() {
        if (_detailHost == null) return;
        var open = _detailHost.Visibility == Visibility.Visible;
        // Before the body has been measured, the window width minus 85 is used instead, never less
        // than 720.
        var available = _ledgerBody == null || _ledgerBody.ActualWidth < 1 ? Math.Max(720, Width - 85) : _ledgerBody.ActualWidth;
        var pinned = _drawerPinned && available >= 1100;
        var width = Math.Max(360, Math.Min(_drawerWidth, Math.Min(560, available * 0.55)));
        // Column limits and widths apply only while the drawer is docked and open, so a closed
        // pinned drawer takes no space.
        _detailColumn.MinWidth = open && pinned ? 360 : 0;
        _detailColumn.MaxWidth = open && pinned ? 560 : double.PositiveInfinity;
        _detailColumn.Width = new GridLength(open && pinned ? width : 0);
        _splitterColumn.Width = new GridLength(open && pinned ? 5 : 0);
        _drawerSplitter.Visibility = open && pinned ? Visibility.Visible : Visibility.Collapsed;
        // Placement depends only on pinned, not on open, so a closed docked card already sits in
        // column 2 when it opens.
        Grid.SetColumn(_detailHost, pinned ? 2 : 0);
        Grid.SetColumnSpan(_detailHost, pinned ? 1 : 3);
        _detailHost.HorizontalAlignment = pinned ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
        // NaN means auto width, which lets the docked card fill its column; the floating card
        // needs an explicit width.
        _detailHost.Width = pinned ? double.NaN : width;
        _detailHost.Margin = new Thickness(pinned ? 5 : 0, 0, 0, 0);
      }
      /// <summary>
      /// ResizeDrawer runs before RenderDetail, so the detail is drawn in the new mode.
      /// </summary>
      void ToggleDrawerPin() { _drawerPinned = !_drawerPinned; ResizeDrawer(); _detailSignature = ""; RenderDetail(); ScheduleLayoutSave(); }
      /// <summary>
      /// Slides the floating drawer in from 24 pixels to the right over 180 ms. It is skipped when
      /// docked or when the system turns off client-area animations. FillBehavior.Stop releases the
      /// animated value at the end, leaving the offset at its base value of 0.
      /// </summary>
      void AnimateDrawer() {
        if (!SystemParameters.ClientAreaAnimation || _drawerPinned) return;
        var offset = new TranslateTransform(); _detailHost.RenderTransform = offset;
        offset.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop });
      }
      /// <summary>
      /// Redraws the drawer for the selection: the compact record header over the record's tabs,
      /// or an empty state when no single row is selected. _detailSignature holds what was drawn
      /// last (record, ledger write time, day and pin state), so the many calls after renders and
      /// selection changes rebuild the drawer only when one of those changed; callers clear it to
      /// force a redraw. A hidden drawer is not drawn, and showing it draws it afresh.
      /// </summary>
      void RenderDetail() {
        if (_detailHost == null) return;
        if (_detailHost.Visibility != Visibility.Visible) { _detailSignature = ""; return; }
        var record = _ledger == null ? null : SelectedRecord();
        var signature = record == null
          ? "empty|" + _table.SelectedItems.Count + "|" + _drawerPinned
          : PatentStore.NormalizeApplicationNumber(record.ApplicationNumber) + "|" + _ledger.LastUpdatedAtUtc.Ticks + "|" + DateTime.Today.Ticks + "|" + _drawerPinned;
        if (signature == _detailSignature) return;
        _detailSignature = signature;
        // The previous drawer's buttons leave _buttons with it, so theme changes skip them.
        foreach (var button in _detailButtons) if (button != _addShortcut) _buttons.Remove(button);
        _detailButtons.RemoveAll(button => button != _addShortcut);
        _detail.Children.Clear();
        if (record != null) {
          var header = RecordHeader(record, false);
          DockPanel.SetDock(header, Dock.Top);
          _detail.Children.Add(header);
          _detail.Children.Add(BuildDetailTabs(record, false));
          return;
        }
        // The empty state keeps the pin and close icons, so a pinned drawer can still be released.
        var icons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(icons, Dock.Top);
        icons.Children.Add(DetailIcon("pin", _drawerPinned ? "取消固定" : "固定详情", (s, e) => ToggleDrawerPin()));
        icons.Children.Add(DetailIcon("close", "收起详情", (s, e) => ShowDetail(false)));
        _detail.Children.Add(icons);
        var many = _table.SelectedItems.Count > 1;
        var empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 280 };
        var title = Txt(many ? "已选择 " + _table.SelectedItems.Count + " 件专利" : "未选择专利", 14, true, "Fg");
        title.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(title);
        var tip = Txt(many ? "批量操作在底部选择栏；选择单件专利可查看详情。" : "在台账中选择一件专利，这里显示费用、票据与续费决定。", 12, false, "Muted");
        tip.TextWrapping = TextWrapping.Wrap;
        tip.TextAlignment = TextAlignment.Center;
        tip.Margin = new Thickness(0, 6, 0, 0);
        empty.Children.Add(tip);
        _detail.Children.Add(empty);
      }
      /// <summary>
      /// Builds a badge template that shows ApplicationNumber with NumberBadgeTip as its tooltip;
      /// inline gives the smaller, left-aligned variant used under titles. By default the colors
      /// are the neutral Input and Muted, and DataTriggers on NumberBadgeType switch both
      /// background and text to a resource pair for that type, e.g. 实用新型 selects PatentUtilityBg
      /// and PatentUtilityFg.
      /// </summary>
      FrameworkElementFactory ApplicationNumberBadge(bool inline) {
        var badge = new FrameworkElementFactory(typeof(Border));
        badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        badge.SetValue(Border.PaddingProperty, new Thickness(6, inline ? 1 : 3, 6, inline ? 1 : 3));
        badge.SetValue(FrameworkElement.HorizontalAlignmentProperty, inline ? HorizontalAlignment.Left : HorizontalAlignment.Center);
        badge.SetBinding(FrameworkElement.ToolTipProperty, new Binding("NumberBadgeTip"));
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("ApplicationNumber"));
        text.SetValue(TextBlock.FontSizeProperty, inline ? 11.0 : 12.0);
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal);
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var borderStyle = new Style(typeof(Border));
        // Colors are set through style setters with DynamicResource rather than local values,
        // because local values would override the triggers and would not follow theme changes.
        borderStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Input")));
        var textStyle = new Style(typeof(TextBlock));
        textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Muted")));
        // types and keys are parallel arrays: index i pairs a type value with its resource prefix,
        // so both must keep the same length and order.
        var types = new[] { "发明", "实用新型", "外观设计" };
        var keys = new[] { "PatentInvention", "PatentUtility", "PatentDesign" };
        for (var i = 0; i < types.Length; i++) {
          var trigger = new DataTrigger { Binding = new Binding("NumberBadgeType"), Value = types[i] };
          trigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension(keys[i] + "Bg")));
          borderStyle.Triggers.Add(trigger);
          var textTrigger = new DataTrigger { Binding = new Binding("NumberBadgeType"), Value = types[i] };
          textTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(keys[i] + "Fg")));
          textStyle.Triggers.Add(textTrigger);
        }
        badge.SetValue(FrameworkElement.StyleProperty, borderStyle);
        text.SetValue(FrameworkElement.StyleProperty, textStyle);
        badge.AppendChild(text);
        return badge;
      }
      /// <summary>
      /// Only Title, PaymentStatus and ApplicationNumber get custom templates; any other key is
      /// passed to AddLedgerColumn. Each template is wrapped in a Border whose brush turns Accent
      /// when the containing row is selected, but only Title shows it, since it alone has a 3-pixel
      /// left border.
      /// </summary>
      void AddRichLedgerColumn(string title, string key, double width, bool visible) {
        if (key != "Title" && key != "PaymentStatus" && key != "ApplicationNumber") { AddLedgerColumn(title, key, width, visible); return; }
        var content = new FrameworkElementFactory(typeof(StackPanel));
        content.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 10, 0));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        if (key == "Title") {
          var label = new FrameworkElementFactory(typeof(TextBlock));
          label.SetBinding(TextBlock.TextProperty, new Binding("Title"));
          label.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Title"));
          label.SetValue(TextBlock.FontSizeProperty, 13.0);
          label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
          label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
          content.AppendChild(label);
          var badge = ApplicationNumberBadge(true);
          // The inline badge binds to ShowInlineNumber on the window itself rather than on the
          // row, so one window property shows or hides it in every row.
          badge.SetBinding(FrameworkElement.VisibilityProperty, new Binding("ShowInlineNumber") { Source = this, Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
          content.AppendChild(badge);
        } else if (key == "ApplicationNumber") {
          // 独立列已足够宽，直接使用完整尺寸的申请号徽章。
          content.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
          content.AppendChild(ApplicationNumberBadge(false));
        } else {
          // Payment badge: Billing.Severity picks the colors, e.g. urgent gives WarningBg behind
          // Warning text and upcoming gives Selected behind Muted text; any other severity keeps
          // Input and Muted. The text is the key's value passed through PaymentLabelConverter,
          // while the tooltip shows the raw value.
          var badge = new FrameworkElementFactory(typeof(Border));
          badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
          badge.SetValue(Border.PaddingProperty, new Thickness(7, 3, 7, 3));
          badge.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
          var badgeStyle = new Style(typeof(Border));
          badgeStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Input")));
          foreach (var severity in new[] { "paid", "upcoming", "urgent", "danger" }) {
            var trigger = new DataTrigger { Binding = new Binding("Billing.Severity"), Value = severity };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty,
              new DynamicResourceExtension(severity == "upcoming" ? "Selected" : severity == "paid" ? "SuccessBg" : severity == "urgent" ? "WarningBg" : "DangerBg")));
            badgeStyle.Triggers.Add(trigger);
          }
          badge.SetValue(FrameworkElement.StyleProperty, badgeStyle);
          var label = new FrameworkElementFactory(typeof(TextBlock));
          label.SetBinding(TextBlock.TextProperty, new Binding(key) { Converter = new PaymentLabelConverter() });
          label.SetValue(TextBlock.FontSizeProperty, 12.0);
          label.SetValue(TextBlock.FontWeightProperty, FontWeights.Normal);
          label.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
          label.SetValue(TextBlock.LineHeightProperty, 14.0);
          label.SetBinding(FrameworkElement.ToolTipProperty, new Binding(key));
          var labelStyle = new Style(typeof(TextBlock));
          labelStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Muted")));
          foreach (var severity in new[] { "paid", "upcoming", "urgent", "danger" }) {
            var trigger = new DataTrigger { Binding = new Binding("Billing.Severity"), Value = severity };
            trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty,
              new DynamicResourceExtension(severity == "upcoming" ? "Muted" : severity == "paid" ? "Success" : severity == "urgent" ? "Warning" : "Danger")));
            labelStyle.Triggers.Add(trigger);
          }
          label.SetValue(FrameworkElement.StyleProperty, labelStyle);
          badge.AppendChild(label);
          content.AppendChild(badge);
        }
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(key == "Title" ? 3 : 0, 0, 0, 0));
        var selectedStyle = new Style(typeof(Border));
        selectedStyle.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Transparent));
        var selectedTrigger = new DataTrigger {
          Binding = new Binding("IsSelected") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) },
          Value = true
        };
        selectedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent")));
        selectedStyle.Triggers.Add(selectedTrigger);
        border.SetValue(FrameworkElement.StyleProperty, selectedStyle);
        border.AppendChild(content);
        // The key doubles as SortMemberPath, which also serves as the column's identity in
        // _defaultWidths and ApplyViewPreset. PaymentStatus gets a wider minimum of 160 because
        // its label wraps.
        _table.Columns.Add(new DataGridTemplateColumn { Header = title, SortMemberPath = key, Width = width, MinWidth = key == "PaymentStatus" ? 160 : 65,
          Visibility = visible ? Visibility.Visible : Visibility.Collapsed, CellTemplate = new DataTemplate { VisualTree = border } });
        // The default width is stored with a sign: positive if visible by default, negative if
        // hidden, e.g. a hidden 120 column is stored as -120. ApplyViewPreset uses the magnitude
        // as the width and the sign for the 标准 preset.
        _defaultWidths[key] = visible ? width : -width;
        // Every later width change of this column, whether by the user or by a preset, schedules a
        // layout save.
        DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn)).AddValueChanged(_table.Columns[_table.Columns.Count - 1], (s, e) => ScheduleLayoutSave());
      }
      /// <summary>
      /// Resets every column to its default width and its creation order, then sets visibility: 完整
      /// shows all, 精简 shows the essential keys, 标准 shows the columns that are visible by default,
      /// and any other name hides all. It also clears the sort and freezes the first column.
      /// _applyingLayout is raised for the loop and lowered in finally even if the loop throws.
      /// </summary>
      void ApplyViewPreset(string preset) {
        _applyingLayout = true;
        try {
          // Freezing is lifted before DisplayIndex is rewritten and set back to one column
          // afterwards.
          _table.FrozenColumnCount = 0;
          var order = 0;
          var essential = new[] { "Title", "ApplicationNumber", "DueLabel", "DaysLabel", "TotalLabel", "PaymentStatus" };
          foreach (DataGridColumn column in _table.Columns) {
            // Requires an entry in _defaultWidths for every column's SortMemberPath, so columns
            // must be added through methods that record one.
            var width = _defaultWidths[column.SortMemberPath]; column.Width = new DataGridLength(Math.Abs(width));
            column.DisplayIndex = order++;
            column.Visibility = preset == "完整" || (preset == "精简" && essential.Contains(column.SortMemberPath))
              || (preset == "标准" && width > 0) ? Visibility.Visible : Visibility.Collapsed;
          }
          _sortKey = ""; _sortDescending = false; _table.FrozenColumnCount = 1;
        }
        finally { _applyingLayout = false; }
        // These refreshes run after _applyingLayout is lowered again.
        UpdateInlineNumber();
        RenderRows();
        ScheduleLayoutSave();
      }
      /// <summary>
      /// Adds an actions column, hidden by default, with 核查 and ··· buttons on each row. The button
      /// panel is transparent until its row is hovered, selected or holds keyboard focus; it still
      /// takes clicks while transparent, because opacity does not affect hit testing.
      /// </summary>
      void AddRowActionsColumn() {
        var actions = new FrameworkElementFactory(typeof(StackPanel));
        actions.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        actions.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var hover = new Style(typeof(StackPanel)); hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.0));
        foreach (var property in new[] { "IsMouseOver", "IsSelected", "IsKeyboardFocusWithin" }) {
          var trigger = new DataTrigger { Binding = new Binding(property) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) }, Value = true };
          trigger.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0)); hover.Triggers.Add(trigger);
        }
        actions.SetValue(FrameworkElement.StyleProperty, hover);

        foreach (var label in new[] { "核查", "···" }) {
          var command = label;
          var button = new FrameworkElementFactory(typeof(Button));
          button.SetValue(ContentControl.ContentProperty, command);
          button.SetValue(Control.FontSizeProperty, 12.0);
          button.SetValue(Control.PaddingProperty, new Thickness(5, 5, 5, 5));
          button.SetValue(Control.TemplateProperty, RoundedButtonTemplate());
          button.SetResourceReference(Control.BackgroundProperty, "Input");
          button.SetResourceReference(Control.ForegroundProperty, "Fg");
          button.SetResourceReference(Control.BorderBrushProperty, "Line");
          button.SetValue(FrameworkElement.ToolTipProperty, command == "核查" ? "核查此专利" : "更多操作");
          button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(async (sender, e) => {
            // Marking the click handled keeps it from bubbling further up to the row.
            e.Handled = true;
            var source = (Button)sender; var row = source.DataContext as PatentRow;
            if (row == null) return;
            // The clicked row first becomes the only selection, so the query and the shared table
            // context menu act on that row; ··· opens that context menu below the button.
            _table.SelectedItems.Clear(); _table.SelectedItem = row;
            if (command == "核查") await StartQueryAsync(OfficialQueryMode.All, new[] { row.ApplicationNumber }, true, false);
            else { _table.ContextMenu.PlacementTarget = source; _table.ContextMenu.Placement = PlacementMode.Bottom; _table.ContextMenu.IsOpen = true; }
          }));
          actions.AppendChild(button);
        }
        _table.Columns.Add(new DataGridTemplateColumn { Header = "操作", SortMemberPath = "Actions", CanUserSort=false,
          Width = 80, MinWidth = 75, CellTemplate = new DataTemplate { VisualTree = actions }, Visibility = Visibility.Collapsed });
        // Stored as -80, meaning hidden by default: 标准 and 精简 hide it and 完整 shows it.
        _defaultWidths["Actions"] = -80;
        DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn)).AddValueChanged(_table.Columns[_table.Columns.Count - 1], (s, e) => ScheduleLayoutSave());
      }

      /// <summary>
      /// The badge text of a payment status: the part before the first full-width comma, so
      /// "本期人工已付，待官网核实" shows "本期人工已付"; the tooltip keeps the whole status.
      /// </summary>
      sealed class PaymentLabelConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
          string text = Convert(value);
          int cut = text.IndexOf('，');
          return cut > 0 ? text.Substring(0, cut) : text;
        }
        static string Convert(object value) { return value == null ? "" : value.ToString(); }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { return Binding.DoNothing; }
      }

      sealed class SettingsLoadSnapshot {
        public OfficialQueryState State;
        public List<LoginProfileDraft> Accounts;
        public string CredentialProblem;
        public OfficialAccountProfile DefaultAccount;
      }

      /// <summary>
      /// Loads the query state and one LoginProfileDraft per stored profile, then fills each
      /// draft's type and account from its saved credential. A failed credential read does not stop
      /// the loop; it sets CredentialProblem, which keeps only the exception type of the last
      /// failure. The credential's password and account are blanked in finally after copying, so no
      /// password reaches the snapshot. The method is static and touches no window state.
      /// </summary>
      static SettingsLoadSnapshot ReadSettingsSnapshot(string directory)
      {
        var snapshot = new SettingsLoadSnapshot { State = new OfficialQueryStateStore(directory).Load() };
        snapshot.Accounts = OfficialAccountProfile.List(snapshot.State).Select(p => new LoginProfileDraft { Profile = p }).ToList();
        snapshot.DefaultAccount = snapshot.Accounts.Select(d => d.Profile).FirstOrDefault(p => p.Id == snapshot.State.Settings.DefaultAccountId)
          ?? snapshot.Accounts.Select(d => d.Profile).FirstOrDefault(p => p.Id == "legacy");
        foreach (var draft in snapshot.Accounts) {
          OfficialLoginCredential credential = null;
          try {
            credential = new OfficialLoginCredentialStore(directory, draft.Profile.Id, false).Read();
            // A null credential leaves the draft's type and account at their defaults.
            if (credential != null) { draft.Type = credential.AccountType; draft.Account = credential.Account; }
          }
          catch (Exception ex) { snapshot.CredentialProblem = "部分凭据读取失败（" + ex.GetType().Name + "），请核对后重新保存。"; }
          finally { if (credential != null) { credential.Password = ""; credential.Account = ""; } }
        }
        return snapshot;
      }
    }
  }
}
