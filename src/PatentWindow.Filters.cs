/*
 * Builds and drives the filtering and layout side of the patent ledger window. A column header
 * button opens ShowColumnFilter's popup, which writes a value set into _columnFilters, and the
 * stat buttons from BuildCaptionMetrics call SetQuickFilter; both paths end in
 * RefreshFilteredRows. RenderFilterTokens then turns the quick filter, search text, combo
 * selections and column filters back into removable chips. ApplyPartyView, RestoreWindowSize and
 * RememberWindowSize share the _applyingLayout flag and the remembered-size fields, and hand off
 * to ScheduleLayoutSave. DenseOverview, RoundSurface and InstallCompactChildChrome are static
 * helpers that rearrange or frame other windows' content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
                /// <summary>
                /// Opens a popup under the header button that lists every distinct value of the
                /// column across all rows, with sort buttons, a search box and bulk tick buttons.
                /// Apply stores the ticked set in _columnFilters under the column's SortMemberPath.
                /// Clicking a value's name filters to that single value at once.
                /// </summary>
                private void ShowColumnFilter(DataGridColumn column, Button anchor) {
                    string key = column.SortMemberPath;
                    HashSet<string> selected;
                    _columnFilters.TryGetValue(key, out selected);
                    // Distinct values are sorted case-insensitively in the current culture, and
                    // a choice starts ticked only when the column's stored filter holds its value.
                    var choices = _rows.Select(r => ColumnValue(r, key)).Distinct().OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase)
                        .Select(v => new FilterChoice { Value = v, Selected = selected != null && selected.Contains(v) }).ToList();
                    var popup = new Popup {
                        PlacementTarget = anchor,
                        Placement = PlacementMode.Bottom,
                        StaysOpen = false,
                        AllowsTransparency = true
                    };
                    var shell = new DockPanel();
                    var surface = new Border {
                        Width = 330,
                        Padding = new Thickness(14),
                        CornerRadius = new CornerRadius(10),
                        BorderThickness = new Thickness(1),
                        Child = shell,
                        Resources = Resources
                    };
                    surface.SetResourceReference(Border.BackgroundProperty, "Card");
                    surface.SetResourceReference(Border.BorderBrushProperty, "Line");
                    popup.Child = surface;

                    var header = new StackPanel();
                    DockPanel.SetDock(header, Dock.Top);
                    shell.Children.Add(header);
                    header.Children.Add(Txt(ColumnLabel(key), 14, true, "Fg"));
                    var directions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 8) };
                    header.Children.Add(directions);
                    // The loop variable is copied to direction so each button's lambda keeps its
                    // own value. A sort choice sets the shared sort fields, re-renders and is
                    // followed by ScheduleLayoutSave.
                    foreach (bool descending in new[] { false, true }) {
                        bool direction = descending;
                        directions.Children.Add(UiButton(descending ? "降序排列" : "升序排列", () => {
                            _sortKey = key;
                            _sortDescending = direction;
                            RenderRows();
                            ScheduleLayoutSave();
                            popup.IsOpen = false;
                        }));
                    }
                    var search = new TextBox {
                        Height = 34,
                        Padding = new Thickness(10, 0, 10, 0),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        ToolTip = "搜索筛选值"
                    };
                    StyleInput(search);
                    header.Children.Add(search);
                    var view = new ListCollectionView(choices);
                    // The view shows only choices that contain the trimmed search text. An empty
                    // query matches every value, because IndexOf with an empty string returns 0.
                    view.Filter = o => ((FilterChoice)o).Value.IndexOf(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
                    var bulk = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
                    header.Children.Add(bulk);
                    // The bulk buttons iterate the filtered view, so they tick or untick only the
                    // choices the search currently shows.
                    bulk.Children.Add(UiButton("全选结果", () => { foreach (FilterChoice c in view) c.Selected = true; }));
                    bulk.Children.Add(UiButton("清空结果", () => { foreach (FilterChoice c in view) c.Selected = false; }));

                    var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
                    DockPanel.SetDock(footer, Dock.Bottom);
                    shell.Children.Add(footer);
                    var count = Txt("", 12, false, "Muted");
                    footer.Children.Add(count);
                    // Recounts all choices, not just the visible ones, whenever any choice's
                    // Selected changes. For example, 3 ticked out of 12 gives 已选 3 / 12 项.
                    Action update = () => {
                        count.Text = "已选 " + choices.Count(c => c.Selected) + " / " + choices.Count + " 项";
                    };
                    foreach (FilterChoice c in choices) c.PropertyChanged += (_, __) => update();
                    update();
                    var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                    footer.Children.Add(actions);
                    actions.Children.Add(UiButton("清除此列", () => { _columnFilters.Remove(key); RefreshFilteredRows(); popup.IsOpen = false; }));
                    actions.Children.Add(UiButton("取消", () => { popup.IsOpen = false; }));
                    actions.Children.Add(UiButton("应用", () => {
                        // The ticked values and the search text go through SelectedFilterValues.
                        // When the result holds as many values as there are choices, the column is
                        // left unfiltered instead of storing a set that matches everything.
                        var chosen = SelectedFilterValues(choices.Where(c => c.Selected).Select(c => c.Value), search.Text);
                        if (chosen.Count == choices.Count) _columnFilters.Remove(key); else _columnFilters[key] = chosen;
                        RefreshFilteredRows();
                        popup.IsOpen = false;
                    }, true));

                    // The list grows by 42 per choice plus 8, bounded to 54..230. No choices gives
                    // 54, 3 choices give 134, and 6 or more are capped at 230 and scroll.
                    var list = new ListBox {
                        ItemsSource = view,
                        Height = Math.Min(230, Math.Max(54, choices.Count * 42 + 8)),
                        BorderThickness = new Thickness(0),
                        Background = System.Windows.Media.Brushes.Transparent
                    };
                    list.SetResourceReference(Control.ForegroundProperty, "Fg");
                    VirtualizingPanel.SetIsVirtualizing(list, true);
                    ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
                    var itemTemplate = new FrameworkElementFactory(typeof(DockPanel));
                    var check = new FrameworkElementFactory(typeof(CheckBox));
                    // The template's check box takes the window's implicit CheckBox style
                    // explicitly from Resources.
                    check.SetValue(FrameworkElement.StyleProperty, Resources[typeof(CheckBox)]);
                    check.SetValue(DockPanel.DockProperty, Dock.Left);
                    check.SetValue(FrameworkElement.WidthProperty, 26d);
                    check.SetBinding(CheckBox.IsCheckedProperty, new Binding("Selected") {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                    itemTemplate.AppendChild(check);
                    var choiceButton = new FrameworkElementFactory(typeof(Button));
                    // An empty Style stops any implicit Button style from applying. The value row
                    // then looks only as RoundedButtonTemplate and the transparent, borderless
                    // settings below make it.
                    choiceButton.SetValue(FrameworkElement.StyleProperty, new Style(typeof(Button)));
                    choiceButton.SetValue(Control.TemplateProperty, RoundedButtonTemplate());
                    choiceButton.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                    choiceButton.SetValue(Control.BorderThicknessProperty, new Thickness(0));
                    choiceButton.SetResourceReference(Control.ForegroundProperty, "Fg");
                    choiceButton.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
                    choiceButton.SetBinding(ContentControl.ContentProperty, new Binding("Value"));
                    // Clicking a value's label replaces the column's filter with that one value,
                    // bypassing the ticks and the Apply step. Handled stops the click from routing
                    // any further.
                    choiceButton.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, e) => {
                        var choice = ((Button)sender).DataContext as FilterChoice;
                        if (choice == null) return;
                        _columnFilters[key] = new HashSet<string> { choice.Value };
                        RefreshFilteredRows();
                        popup.IsOpen = false;
                        e.Handled = true;
                    }));
                    itemTemplate.AppendChild(choiceButton);
                    list.ItemTemplate = new DataTemplate { VisualTree = itemTemplate };
                    shell.Children.Add(list);
                    // Typing ticks exactly the choices that contain the query and unticks the
                    // rest, and clearing the box unticks everything. Refresh then reapplies the
                    // view filter to the new text.
                    search.TextChanged += (_, __) => {
                        string query = search.Text.Trim();
                        foreach (FilterChoice c in choices) c.Selected = query.Length > 0 && c.Value.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
                        view.Refresh();
                    };
                    // Escape closes the popup without applying anything.
                    surface.PreviewKeyDown += (sender, e) => { if (e.Key == Key.Escape) { popup.IsOpen = false; e.Handled = true; } };
                    popup.IsOpen = true;
                    // Focus moves to the search box after the popup opens, so typing filters
                    // immediately.
                    search.Focus();
                }
                /// <summary>
                /// Rebuilds the chip bar in a fixed order: quick filter, search, the three combo
                /// boxes, then one chip per column filter. Each chip's click clears only its own
                /// condition and then calls RefreshFilteredRows.
                /// </summary>
                private void RenderFilterTokens() {
                    // The signature is the sorted column-filter keys joined by |; for example,
                    // Owner and Title give Owner|Title. The header filter controls are reinstalled
                    // only when the set of filtered columns changes, not on every refresh.
                    string signature = string.Join("|", _columnFilters.Keys.OrderBy(k => k));
                    if (signature != _headerFilterSignature) {
                        _headerFilterSignature = signature;
                        InstallColumnFilters();
                    }
                    _filterTokens.Children.Clear();
                    Action<string, Action> addToken = (label, clear) => {
                        Button token = UiButton(label, clear);
                        token.Height = 26;
                        token.MinWidth = 0;
                        token.MaxWidth = 220;
                        token.Content = new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis };
                        token.Padding = new Thickness(8, 0, 8, 0);
                        token.Margin = new Thickness(0, 0, 5, 0);
                        token.BorderThickness = new Thickness(0);
                        token.SetResourceReference(Control.BackgroundProperty, "Selected");
                        token.ToolTip = label + " · 点击移除这个条件";
                        _filterTokens.Children.Add(token);
                    };
                    // 全部 is the value that means no quick filter, so any other value gets a chip
                    // that resets it to 全部.
                    if (_quickFilter != "全部") {
                        addToken(_quickFilter, () => { _quickFilter = "全部"; RefreshFilteredRows(); });
                    }
                    if (!string.IsNullOrWhiteSpace(_search.Text)) {
                        addToken("搜索：" + _search.Text.Trim(), () => { _search.Clear(); RefreshFilteredRows(); });
                    }
                    foreach (ComboBox box in new[] { _typeFilter, _ownerFilter, _paymentFilter }) {
                        // Index 0 of each combo box is treated as its unfiltered entry and gets no
                        // chip.
                        if (box.SelectedIndex <= 0) continue;
                        ComboBox target = box;
                        addToken(Convert.ToString(box.SelectedItem), () => {
                            // _loadingFilters is raised around the programmatic reset so that code
                            // checking it can tell this change from a user pick.
                            // RefreshFilteredRows then runs once, explicitly.
                            _loadingFilters = true;
                            target.SelectedIndex = 0;
                            _loadingFilters = false;
                            RefreshFilteredRows();
                        });
                    }
                    foreach (var selected in _columnFilters) {
                        string key = selected.Key;
                        // Column chips show the column label and how many values are kept, not the
                        // values themselves. The key is copied so each lambda removes its own
                        // column.
                        addToken(ColumnLabel(key) + "：" + selected.Value.Count + " 项", () => {
                            _columnFilters.Remove(key);
                            RefreshFilteredRows();
                        });
                    }
                    // The chip bar collapses entirely when no condition is active.
                    _filterTokens.Visibility = _filterTokens.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }

                /// <summary>
                /// Reapplies every filter: RenderRows refreshes the view, then the stats, the
                /// filter summary and the drawer. A pending search refresh is dropped, since this
                /// pass already covers it.
                /// </summary>
                private void RefreshFilteredRows() {
                    _searchDelay.Stop();
                    RenderRows();
                }

                /// <summary>
                /// Refreshes everything that shows the current filters: the chip bar, the
                /// highlighted day shortcut and caption stat, the shown-of-total count beside the
                /// view menu, and the clear button, which is enabled only while some condition is
                /// active.
                /// </summary>
                private void UpdateFilterSummary() {
                    RenderFilterTokens();
                    bool filtered = _quickFilter != "全部" || !string.IsNullOrWhiteSpace(_search.Text) || _columnFilters.Count > 0
                        || new[] { _typeFilter, _ownerFilter, _paymentFilter }.Any(box => box.SelectedIndex > 0);
                    foreach (KeyValuePair<string, Button> pair in _quickFilters) MakeWorkbenchRole(pair.Value, pair.Key == _quickFilter ? "nav-selected" : "ghost");
                    // 全部 is the unfiltered state, so the 总数 stat is never drawn as selected.
                    foreach (KeyValuePair<string, Button> pair in _statFilters) MakeWorkbenchRole(pair.Value, pair.Key == _quickFilter && _quickFilter != "全部" ? "nav-selected" : "ghost");
                    // The view's Count is the number of rows left after filtering.
                    int shown = _rowView == null ? 0 : _rowView.Count;
                    _filterSummary.Text = filtered ? "显示 " + shown + " / " + _rows.Count + " 件" : "共 " + _rows.Count + " 件";
                    _filterSummary.ToolTip = _filterSummary.Text;
                    if (_clearFilters != null) _clearFilters.IsEnabled = filtered;
                    UpdateFilterOverflow();
                }

                /// <summary>
                /// On a narrow window the shown-of-total count beside the view menu goes first and
                /// the caption stats next, so the shortcut strip, the view and clear buttons and
                /// the window buttons keep their room. Before the first layout the requested Width
                /// stands in for ActualWidth.
                /// </summary>
                private void UpdateFilterOverflow() {
                    double width = ActualWidth > 0 ? ActualWidth : Width;
                    _filterSummary.Visibility = width < 1180 || _filterSummary.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                    if (_headerStats != null) _headerStats.Visibility = width < 1000 ? Visibility.Collapsed : Visibility.Visible;
                }

                /// <summary>
                /// Resets the search, the quick filter, every column filter and the three combos in
                /// one pass. _loadingFilters keeps the search box and the combos from starting
                /// their own refresh, so RefreshFilteredRows runs once at the end.
                /// </summary>
                private void ClearLedgerFilters() {
                    _loadingFilters = true;
                    try {
                        _search.Clear();
                        _quickFilter = "全部";
                        _columnFilters.Clear();
                        foreach (ComboBox box in new[] { _typeFilter, _ownerFilter, _paymentFilter })
                            if (box.Items.Count > 0) box.SelectedIndex = 0;
                    } finally {
                        _loadingFilters = false;
                    }
                    RefreshFilteredRows();
                }

                /// <summary>
                /// Opens the 更多筛选 menu under its button: every status quick filter, with the
                /// current one marked, then the switch for the type, owner and payment combo row
                /// and the day shortcut editor.
                /// </summary>
                private void ShowAdvancedFilters(Button anchor) {
                    var menu = new ContextMenu { Resources = Resources, PlacementTarget = anchor, Placement = PlacementMode.Bottom };
                    menu.SetResourceReference(Control.BackgroundProperty, "Input");
                    menu.SetResourceReference(Control.ForegroundProperty, "Fg");
                    foreach (string item in new[] { "全部", "待缴", "已逾期", "滞纳金", "待核实", "本期已缴", "不再续费", "已归档" }) {
                        string key = item;
                        AddMenu(menu, "筛选：" + key + (key == _quickFilter ? "（当前）" : ""), () => SetQuickFilter(key));
                    }
                    menu.Items.Add(new Separator());
                    bool extraShown = _extraFilters.Visibility == Visibility.Visible;
                    AddMenu(menu, extraShown ? "隐藏类型 / 权利人 / 缴费状态筛选" : "按类型 / 权利人 / 缴费状态筛选", () => {
                        _extraFilters.Visibility = extraShown ? Visibility.Collapsed : Visibility.Visible;
                    });
                    AddMenu(menu, "添加天数按钮…", ShowDeadlineEditor);
                    menu.IsOpen = true;
                }

                /// <summary>
                /// Switches to a party-focused layout with no frozen columns. Only the eight listed
                /// columns stay visible, placed in this order with the widths at the same index in
                /// the widths array.
                /// </summary>
                private void ApplyPartyView() {
                    string[] keys = { "Title", "ApplicationNumber", "Owner", "Applicant", "PatentType", "LegalStatus", "DueLabel", "PaymentStatus" };
                    double[] widths = { 230, 145, 150, 180, 85, 110, 110, 160 };
                    // _applyingLayout is set while columns change, so RememberWindowSize, which
                    // checks it, records nothing mid-change. The finally block clears it even if a
                    // step throws.
                    _applyingLayout = true;
                    try {
                        _table.FrozenColumnCount = 0;
                        foreach (DataGridColumn c in _table.Columns) c.Visibility = keys.Contains(c.SortMemberPath) ? Visibility.Visible : Visibility.Collapsed;
                        for (int i = 0; i < keys.Length; i++) {
                            // First throws if no column has the key, so the table must contain a
                            // column for each of the eight keys.
                            DataGridColumn c = _table.Columns.First(col => col.SortMemberPath == keys[i]);
                            c.DisplayIndex = i;
                            c.Width = new DataGridLength(widths[i]);
                        }
                    } finally {
                        _applyingLayout = false;
                    }
                    // The inline number is updated and a save is scheduled only after the flag is
                    // cleared.
                    UpdateInlineNumber();
                    ScheduleLayoutSave();
                }

                /// <summary>
                /// Moves the children of a StackPanel into a three-column grid. Short label/field
                /// rows pair up left and right around a 14-pixel gutter, and other children take a
                /// whole row. The original panel is emptied first because an element can have only
                /// one parent. In full mode each label sits beside its box; otherwise it sits above
                /// it.
                /// </summary>
                private static FrameworkElement DenseOverview(StackPanel original, bool full) {
                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                    int rowIndex = 0, column = 0;
                    UIElement[] children = original.Children.Cast<UIElement>().ToArray();
                    original.Children.Clear();
                    foreach (UIElement child in children) {
                        Grid row = child as Grid;
                        TextBox box = row == null ? null : row.Children.OfType<TextBox>().FirstOrDefault();
                        string key = row == null ? null : row.Tag as string;
                        // A child takes the full width when it is not a Grid, has no TextBox, its
                        // text is longer than 45 characters (full) or 24 (compact), or its Tag is
                        // one of the two listed keys.
                        bool wide = row == null || box == null || box.Text.Length > (full ? 45 : 24) || new[] { "费用依据", "资料状态" }.Contains(key);
                        // A wide child that follows a left-column child starts a new row, which
                        // leaves the right half of that row empty. Trace: short A goes to row 0
                        // left; long B moves to row 1 and spans all columns; short C and D share
                        // row 2, left and right.
                        if (wide && column != 0) { rowIndex++; column = 0; }
                        while (grid.RowDefinitions.Count <= rowIndex) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        if (row != null) {
                            row.ColumnDefinitions.Clear();
                            row.RowDefinitions.Clear();
                            row.Margin = new Thickness(0, 3, 0, full ? 3 : 5);
                            // In full mode the label sits in an 84-pixel column with the TextBox
                            // beside it. In compact mode the label is stacked above the box in two
                            // auto-height rows.
                            if (full) {
                                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
                                row.ColumnDefinitions.Add(new ColumnDefinition());
                                foreach (UIElement e in row.Children) {
                                    Grid.SetRow(e, 0);
                                    Grid.SetColumn(e, e is TextBox ? 1 : 0);
                                }
                            } else {
                                row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                                row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                                foreach (UIElement e in row.Children) {
                                    Grid.SetColumn(e, 0);
                                    Grid.SetRow(e, e is TextBox ? 1 : 0);
                                }
                            }
                            var label = row.Children.OfType<TextBlock>().FirstOrDefault();
                            if (label != null) {
                                label.FontSize = full ? 12 : 11.5;
                                label.Margin = full ? new Thickness(0, 0, 8, 0) : new Thickness(0, 0, 0, 1);
                            }
                            if (box != null) box.Margin = new Thickness(0);
                        }
                        Grid.SetRow(child, rowIndex);
                        // Column 1 of the outer grid is the gutter, so the right-hand position is
                        // column 2.
                        Grid.SetColumn(child, column == 0 ? 0 : 2);
                        if (wide) Grid.SetColumnSpan(child, 3);
                        grid.Children.Add(child);
                        // After a wide child or a right-hand child, the next child starts a fresh
                        // row on the left.
                        if (wide || column == 1) { rowIndex++; column = 0; } else column = 1;
                    }
                    return grid;
                }

                /// <summary>
                /// Wraps child in a Card-coloured border with rounded corners. CornerRadius rounds
                /// only the border's own drawing, so the clip is rebuilt on every size change to
                /// cut the child's corners to the same radius.
                /// </summary>
                private static Border RoundSurface(UIElement child, double radius) {
                    var surface = new Border { CornerRadius = new CornerRadius(radius), Child = child };
                    surface.SetResourceReference(Border.BackgroundProperty, "Card");
                    surface.SizeChanged += (_, __) =>
                        surface.Clip = new RectangleGeometry(new Rect(0, 0, surface.ActualWidth, surface.ActualHeight), radius, radius);
                    return surface;
                }

                /// <summary>
                /// Applies the saved window size, replacing an unusable value with 1360 by 820 and
                /// keeping each extent between the minimum and the work area. The remembered fields
                /// are set before maximizing, so the normal-state size is kept.
                /// </summary>
                private void RestoreWindowSize(LedgerViewSettings view) {
                    Rect area = SystemParameters.WorkArea;
                    Width = ValidWindowExtent(view.WindowWidth, 1360, MinWidth, area.Width);
                    Height = ValidWindowExtent(view.WindowHeight, 820, MinHeight, area.Height);
                    _rememberedWidth = Width;
                    _rememberedHeight = Height;
                    _rememberedMaximized = view.WindowMaximized;
                    if (view.WindowMaximized) WindowState = WindowState.Maximized;
                }

                private static double ValidWindowExtent(double value, double fallback, double min, double max) {
                    // Example with MinWidth 900 and a work area 1280 wide: NaN or 500 falls back
                    // to 1360 and is cut to 1280, while 1100 stays 1100. Max is applied last, so a
                    // work area smaller than min still yields min.
                    return Math.Max(min, Math.Min(max, double.IsNaN(value) || double.IsInfinity(value) || value < min ? fallback : value));
                }

                private void RememberWindowSize() {
                    // Nothing is recorded before the layout has loaded, while a layout is being
                    // applied, or while the window is minimized.
                    if (!_layoutLoaded || _applyingLayout || WindowState == WindowState.Minimized) return;
                    // Only a normal-state window records its size. Maximizing therefore keeps the
                    // last restorable size, and only the maximized flag changes.
                    if (WindowState == WindowState.Normal) {
                        _rememberedWidth = ActualWidth;
                        _rememberedHeight = ActualHeight;
                    }
                    _rememberedMaximized = WindowState == WindowState.Maximized;
                    ScheduleLayoutSave();
                }

                /// <summary>
                /// Builds the row of six stat buttons in the caption. labels and keys are parallel
                /// arrays, so the label 年费 filters by the key 待缴. Each value TextBlock starts as —
                /// and is added to _statValues in label order. Both collections are cleared first
                /// so a rebuild leaves no stale entries.
                /// </summary>
                private FrameworkElement BuildCaptionMetrics() {
                    var grid = new Grid {
                        Margin = new Thickness(8, 0, 12, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    _headerStats = grid;
                    string[] labels = { "总数", "30天内", "已逾期", "待核实", "年费", "滞纳金" };
                    string[] keys = { "全部", "30天内", "已逾期", "待核实", "待缴", "滞纳金" };
                    _statValues.Clear();
                    _statFilters.Clear();
                    for (int i = 0; i < labels.Length; i++) {
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        var item = new Grid();
                        item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        var label = Txt(labels[i], 11.5, false, "Muted");
                        label.Margin = new Thickness(0, 0, 5, 0);
                        label.VerticalAlignment = VerticalAlignment.Center;
                        item.Children.Add(label);
                        var value = Txt("—", 12.5, true, "Fg");
                        // The last two values get a wider limit (138 instead of 68) before
                        // ellipsis trimming.
                        value.MaxWidth = i >= 4 ? 138 : 68;
                        value.TextTrimming = TextTrimming.CharacterEllipsis;
                        value.VerticalAlignment = VerticalAlignment.Center;
                        Grid.SetColumn(value, 1);
                        item.Children.Add(value);
                        _statValues.Add(value);
                        string key = keys[i];
                        Button stat = WorkbenchButton("", "ghost", (_, __) => SetQuickFilter(key));
                        stat.Content = item;
                        stat.Height = 28;
                        stat.MinWidth = 0;
                        stat.Padding = new Thickness(4, 0, 4, 0);
                        stat.Margin = new Thickness(1, 0, 1, 0);
                        stat.HorizontalAlignment = HorizontalAlignment.Left;
                        stat.HorizontalContentAlignment = HorizontalAlignment.Left;
                        stat.FocusVisualStyle = null;
                        stat.Margin = new Thickness(0, 0, 10, 0);
                        stat.ToolTip = labels[i] + " · 全台账口径，点击筛选";
                        // Without this, clicks on a stat button in the caption area would be taken
                        // by the window chrome instead of reaching the button.
                        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(stat, true);
                        _statFilters[key] = stat;
                        Grid.SetColumn(stat, i);
                        grid.Children.Add(stat);
                    }
                    return grid;
                }

                /// <summary>
                /// Fills the caption stats, in BuildCaptionMetrics order, from every row whatever
                /// the current filters. The counts use the MatchesQuick rule of the filter each
                /// stat opens; 年费 sums the known annual fees of the payable rows and 滞纳金 the known
                /// penalties, and the 年费 tooltip counts the payable rows whose fee is unknown.
                /// </summary>
                private void RenderStats() {
                    if (_statValues.Count < 6) return;
                    var payable = _rows.Where(r => MatchesQuick(r, "待缴")).ToList();
                    _statValues[0].Text = _rows.Count.ToString();
                    _statValues[1].Text = _rows.Count(r => MatchesQuick(r, "30天内")).ToString();
                    _statValues[2].Text = _rows.Count(r => MatchesQuick(r, "已逾期")).ToString();
                    _statValues[3].Text = _rows.Count(r => MatchesQuick(r, "待核实")).ToString();
                    _statValues[4].Text = Money(payable.Sum(r => r.Billing.Annual));
                    _statValues[5].Text = Money(_rows.Where(r => MatchesQuick(r, "滞纳金")).Sum(r => r.Billing.Penalty));
                    Button annual;
                    if (_statFilters.TryGetValue("待缴", out annual))
                        annual.ToolTip = "年费 · 待缴 " + payable.Count + " 件，其中 " + payable.Count(r => !r.Billing.Annual.HasValue) + " 件金额待核实 · 全台账口径，点击筛选";
                }

                /// <summary>
                /// A modeless window owned by the panel. It shares the panel's resource
                /// dictionary, so resource references and the implicit styles follow ApplyTheme;
                /// it takes the current colours, font and icon, the compact child chrome and the
                /// native frame colours. Its height is capped to the work area. Callers set
                /// Content and call Show.
                /// </summary>
                private Window AuxiliaryWindow(string title, double width, double height) {
                    var window = new Window {
                        Title = title,
                        Width = width,
                        Height = Math.Min(height, SystemParameters.WorkArea.Height - 40),
                        MinWidth = Math.Min(width, 420),
                        MinHeight = Math.Min(height, 320),
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ShowInTaskbar = false,
                        FontFamily = FontFamily,
                        FontSize = FontSize,
                        Icon = Icon,
                        UseLayoutRounding = true,
                        Resources = Resources
                    };
                    if (_colors != null) {
                        window.Background = _colors.Bg;
                        window.Foreground = _colors.Fg;
                    }
                    InstallCompactChildChrome(window);
                    UpdateNativeFrame(window);
                    return window;
                }

                /// <summary>
                /// Gives a child dialog a borderless chrome with a 40-pixel caption, 12-pixel
                /// rounded corners, and its own title bar with a close button. The main
                /// PatentWindow is left alone.
                /// </summary>
                private static void InstallCompactChildChrome(Window window) {
                    if (window is PatentWindow) return;
                    window.WindowStyle = WindowStyle.None;
                    var chrome = new System.Windows.Shell.WindowChrome {
                        CaptionHeight = 40,
                        ResizeBorderThickness = new Thickness(6),
                        CornerRadius = new CornerRadius(12),
                        GlassFrameThickness = new Thickness(0),
                        UseAeroCaptionButtons = false
                    };
                    System.Windows.Shell.WindowChrome.SetWindowChrome(window, chrome);
                    // The content is wrapped on Loaded, when Content has been set. The Tag marker
                    // keeps a second Loaded from wrapping it again.
                    window.Loaded += (_, __) => {
                        var child = window.Content as UIElement;
                        if (child == null || window.Tag as string == "compact-framed") return;
                        window.Tag = "compact-framed";
                        // Content is cleared before the child is placed in the new border, because
                        // an element cannot have two parents.
                        window.Content = null;
                        var shell = new DockPanel();
                        shell.SetResourceReference(Panel.BackgroundProperty, "Input");
                        // The bar is 40 high to match CaptionHeight, so dragging anywhere on it
                        // moves the window.
                        var bar = new DockPanel { Height = 40 };
                        bar.SetResourceReference(Panel.BackgroundProperty, "Input");
                        DockPanel.SetDock(bar, Dock.Top);
                        shell.Children.Add(bar);
                        var close = UiButton("", () => window.Close());
                        close.Content = UiIcon("close", 16);
                        close.Width = 40;
                        close.MinWidth = 0;
                        close.Height = 32;
                        close.Margin = new Thickness(0, 4, 6, 4);
                        close.Padding = new Thickness(6);
                        close.BorderThickness = new Thickness(0);
                        close.Background = System.Windows.Media.Brushes.Transparent;
                        close.ToolTip = "关闭";
                        // The close button must be hit-test visible in the chrome, or the caption
                        // would swallow its clicks.
                        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(close, true);
                        DockPanel.SetDock(close, Dock.Right);
                        bar.Children.Add(close);
                        var title = Txt(window.Title, 13, true, "Fg");
                        title.Margin = new Thickness(16, 0, 8, 0);
                        title.VerticalAlignment = VerticalAlignment.Center;
                        title.TextTrimming = TextTrimming.CharacterEllipsis;
                        bar.Children.Add(title);
                        var content = new Border { CornerRadius = new CornerRadius(12, 12, 0, 0), Child = child };
                        content.SetResourceReference(Border.BackgroundProperty, "Bg");
                        shell.Children.Add(content);
                        window.Content = RoundSurface(shell, 12);
                        // Corners are squared while maximized and rounded again on restore.
                        window.StateChanged += (__, ___) => chrome.CornerRadius = new CornerRadius(window.WindowState == WindowState.Maximized ? 0 : 12);
                    };
                }

                /// <summary>
                /// One value of a column filter list; Selected raises PropertyChanged so the list
                /// and the summary follow a click or a bulk change.
                /// </summary>
                private sealed class FilterChoice : System.ComponentModel.INotifyPropertyChanged {
                    private bool _selected;
                    public string Value { get; set; }
                    public bool Selected {
                        get { return _selected; }
                        set {
                            if (_selected == value) return;
                            _selected = value;
                            if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Selected"));
                        }
                    }
                    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
                }
        }
    }
}
