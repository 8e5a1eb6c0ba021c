/*
 * Builds the window's analytics page and the filter controls in the table's column headers.
 * BuildAnalyticsPage takes _rows and works out the payable subset once. That subset feeds a
 * summary and a twelve-month deadline grid. AnalyticsBars draws grouped counts as bars, and a
 * payments tab totals official receipts per fee year with duplicates removed. InstallColumnFilters
 * gives each column header a title and a filter button. The button's click finds the header's
 * column and calls ShowColumnFilter. MatchesColumnFilters then tests rows against _columnFilters,
 * with ColumnValue producing the same string form for each property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PatentRuntime;

public static partial class ProgramCore
{
    public sealed partial class PatentWindow : Window
    {
        private FrameworkElement BuildAnalyticsPage()
        {
            var root = new DockPanel { Margin = new Thickness(18, 16, 18, 18) };
            var summary = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            DockPanel.SetDock(summary, Dock.Top);
            root.Children.Add(summary);
            // Only rows whose Billing.ActivePayable is true count as pending, and both the summary
            // amounts and the monthly grid use this one list.
            var pending = _rows.Where(r => r.Billing.ActivePayable).ToList();
            summary.Children.Add(Txt("专利 " + _rows.Count + " 件 · 已过截止日 " + _rows.Count(r => MatchesQuick(r, "已逾期")) + " 件 · 有已知滞纳金 " + _rows.Count(r => MatchesQuick(r, "滞纳金")) + " 件", 13, false, "Fg"));
            // Enumerable.Sum over nullable totals skips nulls, so rows with an unknown amount add
            // nothing to the sum and are counted separately in the same line.
            summary.Children.Add(Txt("已知待缴 " + Money(pending.Sum(r => r.Billing.Total)) + " · 另有 " + pending.Count(r => !r.Billing.Total.HasValue) + " 件金额待核实", 15, true, "Fg"));
            var scope = Txt("人工已付、已归档及不续费不计入当前待缴；预测期限与官网确认分别列示。", 12, false, "Muted");
            scope.TextWrapping = TextWrapping.Wrap;
            summary.Children.Add(scope);
            var tabs = new TabControl { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
            root.Children.Add(tabs);
            // Each tab's content is wrapped in its own ScrollViewer, so long bar lists or many
            // payment years scroll inside the tab.
            Action<string, FrameworkElement> addTab = (label, content) => tabs.Items.Add(new TabItem { Header = label, Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 12, 12, 0) } });

            var months = new Grid();
            // Five star-sized columns match the five values passed to every addMonthRow call; a
            // row with more values would use columns that don't exist.
            foreach (var width in new[] { 1.2, .8, 1.6, 1, 1 })
                months.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            Action<int, string[], bool> addMonthRow = (row, values, header) =>
            {
                // The header row is 30 units high and data rows are 36; row indexes are passed in
                // by the caller, so rows must be added in order starting from 0.
                months.RowDefinitions.Add(new RowDefinition { Height = new GridLength(header ? 30 : 36) });
                for (int i = 0; i < values.Length; i++)
                {
                    // Only the first cell of a data row is bold, and header cells use the muted
                    // brush.
                    var cell = Txt(values[i], header ? 11.5 : 12.5, !header && i == 0, header ? "Muted" : "Fg");
                    cell.VerticalAlignment = VerticalAlignment.Center;
                    cell.HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                    cell.Margin = new Thickness(0, 0, 12, 0);
                    Grid.SetRow(cell, row); Grid.SetColumn(cell, i); months.Children.Add(cell);
                }
                if (!header)
                {
                    // Each data row gets a one-unit line at its bottom spanning all five columns;
                    // the header row gets none.
                    var rule = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
                    rule.SetResourceReference(Border.BackgroundProperty, "RowLine");
                    Grid.SetRow(rule, row); Grid.SetColumnSpan(rule, 5); months.Children.Add(rule);
                }
            };
            addMonthRow(0, new[] { "到期月份", "件数", "已知年费", "金额待核实", "预计期限" }, true);
            // Months start on the first day of the current month, so a deadline earlier this month
            // still counts, while deadlines in past months appear in no row.
            var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            for (int m = 0; m < 12; m++)
            {
                var month = first.AddMonths(m);
                // Each month is the half-open range from its first day up to the next month's
                // first day, so a deadline on the 1st belongs only to that month.
                var items = pending.Where(r => r.Risk.DueDate >= month && r.Risk.DueDate < month.AddMonths(1)).ToList();
                // The amount column sums Billing.Annual, not Billing.Total as the summary does,
                // and the unverified count uses Annual as well. Rows whose Risk.Basis is
                // "predicted" are counted as estimated deadlines.
                addMonthRow(m + 1, new[] { month.ToString("yyyy-MM"), items.Count.ToString(), Money(items.Sum(r => r.Billing.Annual)), items.Count(r => !r.Billing.Annual.HasValue).ToString(), items.Count(r => r.Risk.Basis == "predicted").ToString() }, false);
            }
            addTab("按月到期", months);
            addTab("专利类型", AnalyticsBars(_rows.GroupBy(r => Empty(r.Record.PatentType)).Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))));
            addTab("权利人", AnalyticsBars(_rows.GroupBy(r => Empty(r.Record.Owner)).Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))));

            var completeness = new StackPanel();
            // Completeness is called up to three times per row, and 7 is treated as a full record;
            // rows scoring 1 to 6 count as partial.
            completeness.Children.Add(Txt("资料完整 7/7：" + _rows.Count(r => ProgramCore.PatentMetadata.Completeness(r.Record) == 7) + " 件；部分资料：" + _rows.Count(r => ProgramCore.PatentMetadata.Completeness(r.Record) > 0 && ProgramCore.PatentMetadata.Completeness(r.Record) < 7) + " 件；无资料：" + _rows.Count(r => ProgramCore.PatentMetadata.Completeness(r.Record) == 0) + " 件", 13, false, "Fg"));
            // Null fees, historical fees and fees that aren't both paid and from the cnipa source
            // are dropped. The rest are tagged with their patent's application number and grouped
            // by fee year, in ascending order.
            var receipts = _rows.SelectMany(r => (r.Record.Fees ?? new List<FeeRecord>()).Where(f => f != null && !f.IsHistorical && f.Kind == "paid" && f.Source == "cnipa").Select(f => new { Patent = r.ApplicationNumber, Fee = f })).GroupBy(v => v.Fee.YearNo).OrderBy(g => g.Key);
            foreach (var year in receipts)
            {
                // Receipts are keyed by patent plus OfficialRecordId, or plus Id when that is
                // empty. For example, two imports of receipt X for the same patent count once,
                // while receipt X on two patents counts twice.
                var distinct = year.GroupBy(v => v.Patent + ":" + (string.IsNullOrEmpty(v.Fee.OfficialRecordId) ? v.Fee.Id : v.Fee.OfficialRecordId)).Select(g => g.First()).ToList();
                AddDetailLine(completeness, "第 " + year.Key + " 年", "官网付款记录 " + Money(distinct.Sum(v => v.Fee.Amount)) + "（不等于全部缴清）");
            }
            addTab("核实与付款", completeness);
            return root;
        }

        private static FrameworkElement AnalyticsBars(IEnumerable<KeyValuePair<string, int>> source)
        {
            var items = source.OrderByDescending(p => p.Value).ToList();
            var panel = new StackPanel();
            // The maximum is at least 1, and DefaultIfEmpty keeps Max from throwing on an empty
            // source. Example: counts 5 and 3 give max 5, so the bar for 3 gets star widths 3 and
            // 2 and is 60% filled.
            int max = Math.Max(1, items.Select(p => p.Value).DefaultIfEmpty(0).Max());
            foreach (var item in items)
            {
                var label = Txt(item.Key + " · " + item.Value + " 件", 13, false, "Fg");
                label.TextWrapping = TextWrapping.Wrap;
                label.Margin = new Thickness(0, 10, 0, 6);
                panel.Children.Add(label);
                var bar = new Grid { Height = 6, Margin = new Thickness(0, 0, 0, 8) };
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(item.Value, GridUnitType.Star) });
                // For the largest item this second column gets zero star width, so its bar fills
                // the whole row.
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(max - item.Value, GridUnitType.Star) });
                // The filled border has no column set and so sits in column 0, the part sized by
                // the item's count.
                var first = new Border { CornerRadius = new CornerRadius(3) };
                first.SetResourceReference(Border.BackgroundProperty, "Accent");
                bar.Children.Add(first);
                panel.Children.Add(bar);
            }
            return panel;
        }

        private static Style KeyboardFocusStyle()
        {
            // The style is cached in a static field, so every caller and every window shares one
            // instance after the first call.
            if (_keyboardFocusStyle != null) return _keyboardFocusStyle;
            var visual = new FrameworkElementFactory(typeof(Border));
            visual.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            visual.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            visual.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
            visual.SetResourceReference(Border.BorderBrushProperty, "Muted");
            var style = new Style(typeof(Control));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = visual }));
            return _keyboardFocusStyle = style;
        }

        private static string ColumnValue(PatentRow row, string key)
        {
            // The key is treated as a PatentRow property name through reflection; an unknown key
            // or a null value becomes the blank label.
            var property = typeof(PatentRow).GetProperty(key);
            var raw = property == null ? null : property.GetValue(row, null);
            // Null and whitespace-only values both map to the same placeholder, so blank cells
            // appear as one filter choice and match it.
            return raw == null || string.IsNullOrWhiteSpace(Convert.ToString(raw)) ? "（空白）" : Convert.ToString(raw);
        }

        private bool MatchesColumnFilters(PatentRow row)
        {
            // Every active filter must contain the row's value, so filters on different columns
            // combine as AND; with no filters, All returns true and every row matches.
            return _columnFilters.All(p => p.Value.Contains(ColumnValue(row, p.Key)));
        }

        private string ColumnLabel(string key)
        {
            // If no column has this SortMemberPath, the key itself is returned as the label.
            var column = _table.Columns.FirstOrDefault(c => c.SortMemberPath == key);
            return column == null ? key : Convert.ToString(column.Header);
        }

        private void InstallColumnFilters()
        {
            // The Actions column gets no filter button and keeps its header.
            foreach (var column in _table.Columns.Where(c => c.SortMemberPath != "Actions"))
            {
                var root = new FrameworkElementFactory(typeof(DockPanel));
                root.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                var button = new FrameworkElementFactory(typeof(Button));
                button.SetValue(DockPanel.DockProperty, Dock.Right);
                button.SetValue(FrameworkElement.WidthProperty, 18d);
                button.SetValue(FrameworkElement.HeightProperty, 26d);
                button.SetValue(Control.PaddingProperty, new Thickness(3));
                button.SetValue(Control.BorderThicknessProperty, new Thickness(0));
                button.SetValue(Control.BackgroundProperty, Brushes.Transparent);
                button.SetResourceReference(Control.ForegroundProperty, "Muted");
                button.SetValue(Control.TemplateProperty, RoundedButtonTemplate());
                // Setting an empty explicit Style stops any implicit Button style from replacing
                // these settings.
                button.SetValue(FrameworkElement.StyleProperty, new Style(typeof(Button)));
                button.SetValue(FrameworkElement.FocusVisualStyleProperty, KeyboardFocusStyle());
                button.SetValue(FrameworkElement.ToolTipProperty, "筛选此列");
                // The filtered state is read once while the template is built, so the glyph and
                // accent stroke change only when this method runs again.
                var filtered = _columnFilters.ContainsKey(column.SortMemberPath);
                var glyph = new FrameworkElementFactory(typeof(Path));
                glyph.SetValue(Path.DataProperty, Geometry.Parse(filtered ? "M1,1 H9 L6,5 V8 L4,9 V5 Z" : "M1,2 L5,6 9,2"));
                glyph.SetValue(Shape.StrokeThicknessProperty, 1.4);
                glyph.SetResourceReference(Shape.StrokeProperty, filtered ? "Accent" : "Muted");
                glyph.SetValue(FrameworkElement.WidthProperty, 10d);
                glyph.SetValue(FrameworkElement.HeightProperty, 10d);
                button.AppendChild(glyph);
                // Ancestor finds the header that contains the clicked button, and its column is
                // passed on. Marking the event handled stops the click from reaching the header
                // itself.
                button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
                {
                    var clicked = (Button)sender;
                    var header = Ancestor<DataGridColumnHeader>(clicked);
                    if (header != null) { ShowColumnFilter(header.Column, clicked); e.Handled = true; }
                }));
                root.AppendChild(button);
                // The accessible name joins the column's header text with the filter label, so
                // screen readers can tell the buttons apart.
                button.SetValue(AutomationProperties.NameProperty, ColumnLabel(column.SortMemberPath) + "筛选");
                var title = new FrameworkElementFactory(typeof(TextBlock));
                // A binding with no path shows the DataContext, which in a header template is the
                // column's Header content.
                title.SetBinding(TextBlock.TextProperty, new Binding());
                title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                title.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                // Only the Title column's header text is left-aligned; all others are centred.
                title.SetValue(FrameworkElement.HorizontalAlignmentProperty, column.SortMemberPath == "Title" ? HorizontalAlignment.Left : HorizontalAlignment.Center);
                root.AppendChild(title);
                column.HeaderTemplate = new DataTemplate { VisualTree = root };
            }
        }

        private static HashSet<string> SelectedFilterValues(IEnumerable<string> selected, string search)
        {
            // A null search becomes empty, and since IndexOf with an empty term returns 0, an
            // empty search keeps every selected value.
            var term = (search ?? "").Trim();
            // Matching is a case-insensitive substring test under the current culture, and the
            // result is a new set that doesn't change the input.
            return new HashSet<string>(selected.Where(v => v.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0));
        }
    }
}
