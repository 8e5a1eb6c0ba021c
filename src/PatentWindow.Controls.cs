/*
 * Builds the main window's control visuals in code: rounded templates for buttons and text or
 * password inputs, palette-based styling for inputs and combo boxes, and line icons drawn on a
 * 24-unit canvas with cached geometry. Colours come from the window's _colors palette or from
 * dynamic resource keys such as "Accent" and "Fg", so themed controls follow resource changes.
 * ConfigureApplicantExtraction adds the applicant search to a form dialog. It validates a page
 * range, runs ExtractApplicantAsync on a worker thread and merges each page's numbers into the
 * numbers box on the dialog's dispatcher. Closures share a busy flag, a close-pending flag and one
 * CancellationTokenSource, so a close or a second click during a fetch becomes a cancel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PatentRuntime {
    public static partial class ProgramCore {
    public sealed partial class PatentWindow : Window {
        /// <summary>
        /// Layers four elements in one Grid: the background border, a hover overlay, the content,
        /// and a focus ring on top. The overlay has no background until a trigger sets one, so it
        /// is transparent at rest. Both the overlay and the ring are excluded from hit testing. The
        /// pressed trigger is added after the hover trigger, so while the button is both hovered
        /// and pressed the press overlay wins. A disabled button is drawn at 0.45 opacity.
        /// </summary>
        private static ControlTemplate RoundedButtonTemplate() {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(border);
            // The name "hoverOverlay" is what the trigger setters below use as their TargetName;
            // renaming it here without renaming it there breaks both the hover and the press
            // effects.
            var overlay = new FrameworkElementFactory(typeof(Border), "hoverOverlay");
            overlay.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            overlay.SetValue(UIElement.IsHitTestVisibleProperty, false);
            grid.AppendChild(overlay);
            grid.AppendChild(content);
            var focusRing = new FrameworkElementFactory(typeof(Border), "focusRing");
            focusRing.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            focusRing.SetValue(UIElement.IsHitTestVisibleProperty, false);
            focusRing.SetResourceReference(Border.BorderBrushProperty, "Accent");
            grid.AppendChild(focusRing);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = grid };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverOverlay"), "hoverOverlay"));
            template.Triggers.Add(hover);
            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PressOverlay"), "hoverOverlay"));
            template.Triggers.Add(pressed);
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            template.Triggers.Add(disabled);
            return template;
        }

        /// <summary>
        /// The ScrollViewer must be named PART_ContentHost because TextBox and PasswordBox look for
        /// that part to host their editable text. When contentOwnsPadding is true, the border
        /// ignores the control's Padding and leaves spacing to the content. Keyboard focus
        /// recolours the named border with the "Accent" resource.
        /// </summary>
        private static ControlTemplate RoundedInputTemplate(Type target, Brush focusBrush, bool contentOwnsPadding = false) {
            var border = new FrameworkElementFactory(typeof(Border), "inputBorder");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            if (!contentOwnsPadding) border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            border.AppendChild(host);
            var template = new ControlTemplate(target) { VisualTree = border };
            var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
            focused.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "inputBorder"));
            template.Triggers.Add(focused);
            return template;
        }

        /// <summary>
        /// Does nothing until the palette exists. The search box alone passes true for
        /// contentOwnsPadding, so its Padding is not applied on the border.
        /// </summary>
        private void StyleInput(TextBox box) {
            if (_colors == null) return;
            box.Background = _colors.Input;
            box.Foreground = _colors.Fg;
            box.CaretBrush = _colors.Fg;
            box.BorderBrush = _colors.Line;
            box.SelectionBrush = _colors.Selected;
            box.Template = RoundedInputTemplate(typeof(TextBox), _colors.Accent, box == _search);
        }

        /// <summary>
        /// Height and padding are set even without a palette, so layout stays the same; colours and
        /// the template are applied only once _colors is set.
        /// </summary>
        private void StylePassword(PasswordBox box) {
            box.MinHeight = 34;
            box.Padding = new Thickness(10, 7, 10, 7);
            if (_colors == null) return;
            box.Background = _colors.Input;
            box.Foreground = _colors.Fg;
            box.CaretBrush = _colors.Fg;
            box.BorderBrush = _colors.Line;
            box.Template = RoundedInputTemplate(typeof(PasswordBox), _colors.Accent);
        }

        /// <summary>
        /// Sets the window's ComboBox style from Resources explicitly, then builds an item style
        /// based on the window's ComboBoxItem style. The item colours use dynamic resources, so
        /// open drop-downs follow theme changes, and a highlighted item switches to "Selected".
        /// </summary>
        private void StyleCombo(ComboBox box) {
            if (_colors == null) return;
            box.Style = Resources[typeof(ComboBox)] as Style;
            box.FocusVisualStyle = null;
            box.Background = _colors.Input;
            box.Foreground = _colors.Fg;
            box.BorderBrush = _colors.Line;
            box.MinHeight = 34;
            box.ItemContainerStyle = ThemedComboItemStyle(Resources);
        }

        /// <summary>
        /// Drop-down rows in the theme's input colours, highlighted in its selection colour; the
        /// colours follow ApplyTheme. Shared by StyleCombo and FormDialog.AddChoice.
        /// </summary>
        private static Style ThemedComboItemStyle(ResourceDictionary resources) {
            var itemStyle = new Style(typeof(ComboBoxItem), resources[typeof(ComboBoxItem)] as Style);
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Input")));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Fg")));
            var highlighted = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            highlighted.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Selected")));
            itemStyle.Triggers.Add(highlighted);
            return itemStyle;
        }

        /// <summary>
        /// Returns a delegate that reports whether a fetch is running, so the caller can check it.
        /// All state lives in locals captured by the handlers below. It is touched only on the UI
        /// thread, either directly or through Dispatcher.Invoke, so it needs no locking.
        /// </summary>
        private Func<bool> ConfigureApplicantExtraction(FormDialog dialog, StackPanel host, TextBox numbers) {
            host.Children.Add(Txt("申请人名称", 12, false, "Muted"));
            Func<string, TextBox> makeInput = value => {
                var box = new TextBox {
                    Text = value,
                    MinHeight = 34,
                    Padding = new Thickness(8, 5, 8, 5),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Template = RoundedInputTemplate(typeof(TextBox), _colors.Accent)
                };
                // Resource references rather than fixed brushes, so these inputs recolour when the
                // theme resources change.
                box.SetResourceReference(Control.BackgroundProperty, "Input");
                box.SetResourceReference(Control.ForegroundProperty, "Fg");
                box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Fg");
                box.SetResourceReference(Control.BorderBrushProperty, "Line");
                return box;
            };
            var name = makeInput("");
            name.MaxLength = 200;
            var nameRow = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            nameRow.ColumnDefinitions.Add(new ColumnDefinition());
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            nameRow.Children.Add(name);
            // Built with an empty action because the real Click handler below needs the range and
            // status controls, which are created after this button.
            var fetch = UiButton("提取申请号", () => { }, false);
            fetch.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(fetch, 1);
            nameRow.Children.Add(fetch);
            host.Children.Add(nameRow);

            var range = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var from = makeInput("1");
            var to = makeInput("10");
            from.Width = to.Width = 56;
            Action<string> addSeparator = text => {
                var separator = Txt(text, 12, false, "Muted");
                separator.Margin = new Thickness(6, 0, 6, 0);
                separator.VerticalAlignment = VerticalAlignment.Center;
                range.Children.Add(separator);
            };
            addSeparator("提取页码");
            range.Children.Add(from);
            addSeparator("—");
            range.Children.Add(to);
            addSeparator("每页50条 · 每批最多10页");
            host.Children.Add(range);

            var status = Txt("按官网检索结果追加，自动去重。", 12, false, "Muted");
            status.TextWrapping = TextWrapping.Wrap;
            status.Margin = new Thickness(0, 0, 0, 10);
            host.Children.Add(status);

            // busy marks a running fetch. closed is set once the dialog has closed, and all later
            // UI updates are skipped after that. closeAfter records a close that was asked for
            // during a fetch. cancellation exists only while busy.
            bool busy = false;
            bool closed = false;
            bool closeAfter = false;
            CancellationTokenSource cancellation = null;
            // Editing the name starts a new search from pages 1–10. This is skipped while busy so
            // an active fetch keeps its range and status text.
            name.TextChanged += (sender, argument) => { if (!busy) { from.Text = "1"; to.Text = "10"; status.Text = "按官网检索结果追加，自动去重。"; } };
            // A close during a fetch is refused and turned into a cancel. The finally block of the
            // Click handler calls Close again once the fetch has unwound.
            dialog.Closing += (sender, e) => {
                if (busy) {
                    e.Cancel = true;
                    closeAfter = true;
                    cancellation.Cancel();
                    status.Text = "正在结束提取…";
                }
            };
            dialog.Closed += (sender, argument) => closed = true;
            // Enter raises the same Click event, so the keyboard path runs exactly the validation
            // and fetch logic of the button.
            name.PreviewKeyDown += (sender, e) => { if (e.Key == Key.Return) { e.Handled = true; fetch.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); } };

            // The button works as a toggle: while busy its content reads as cancel, and a click
            // only signals the token. The running fetch then ends through the
            // OperationCanceledException branch.
            fetch.Click += async (sender, argument) => {
                if (busy) {
                    cancellation.Cancel();
                    status.Text = "正在取消提取…";
                    return;
                }
                int first, last;
                // A batch covers at most ten pages. From 1 to 10 gives last − first = 9 and
                // passes; from 1 to 11 gives 10 and is rejected. Pages must be at least 1 and in
                // ascending order, and the last page may be at most 1000000.
                if (string.IsNullOrWhiteSpace(name.Text) || !int.TryParse(from.Text, out first) || !int.TryParse(to.Text, out last) || first < 1 || last < first || last - first >= 10 || last > 1000000) {
                    status.Text = "请输入申请人名称和有效页码，每批最多10页。";
                    return;
                }
                string applicant = name.Text.Trim();
                // Counters captured by the progress callback and read afterwards for the batch
                // summary. lastPages and lastTotal keep the site's most recent page count and
                // result total.
                int added = 0, completed = 0, lastPages = 0, lastTotal = 0;
                busy = true;
                cancellation = new CancellationTokenSource();
                CancellationToken token = cancellation.Token;
                from.IsEnabled = to.IsEnabled = name.IsEnabled = false;
                dialog.SetSubmitEnabled(false);
                fetch.Content = "取消提取";
                status.Text = "正在连接官网，准备读取第 " + first + " 页…";
                try {
                    // Task.Run keeps the network work off the UI thread. Dispatcher.Invoke is
                    // synchronous, so the worker waits until each page has been merged before it
                    // goes on. After a close, a pending close or a cancel, results are dropped. A
                    // page beyond the reported page count still updates lastPages and lastTotal,
                    // so the summary can report an out-of-range start.
                    await Task.Run(async () => await ActionEntry.ExtractApplicantAsync(_context, _store, _loginRecovery, applicant, first, last, result => dialog.Dispatcher.Invoke(() => {
                        if (closed || closeAfter || token.IsCancellationRequested) return;
                        lastPages = result.Pages; lastTotal = result.Total;
                        if (result.Total == 0 || result.Page > result.Pages) return;
                        // The known set is rebuilt each page from whatever ScanPastedNumbers finds
                        // in the box, so numbers from earlier pages or typed in by the user count
                        // as present. HashSet.Add returns false for a duplicate, which also drops
                        // numbers that repeat within one page.
                        var known = new HashSet<string>(ScanPastedNumbers(numbers.Text).Numbers, StringComparer.Ordinal);
                        var fresh = result.Numbers.Where(n => known.Add(n)).ToList();
                        added += fresh.Count;
                        // A line break is added first only when the box already has text that does
                        // not end in "\n"; this keeps new numbers from running onto the last
                        // existing line.
                        if (fresh.Count > 0) numbers.AppendText((numbers.Text.Length > 0 && !numbers.Text.EndsWith("\n", StringComparison.Ordinal) ? Environment.NewLine : "") + string.Join(Environment.NewLine, fresh));
                        completed++;
                        // The start page moves forward after every page, so after a cancel or an
                        // error the range resumes at the first unread page.
                        from.Text = (result.Page + 1).ToString(CultureInfo.InvariantCulture);
                        status.Text = "官网共 " + result.Total + " 条 / " + result.Pages + " 页 · 已读取第 " + result.Page + " 页 · 新增 " + added + " 个号码";
                    }), token));
                    // For a finished batch the next range starts at first + completed and spans up
                    // to ten pages, capped at the last page. Example: first 1, ten pages done, 25
                    // pages online gives 11 and a "to" of min(25, 20) = 20. Starting at 21 with
                    // five pages done gives 26, which is past 25, so both fields are set to 25 and
                    // the status says the end has been reached.
                    if (!closed && !closeAfter) {
                        if (lastTotal == 0) status.Text = "官网未查到结果，原有申请号已保留。";
                        else if (first > lastPages) status.Text = "官网共 " + lastPages + " 页，起始页超出范围。";
                        else { int nextFirst = first + completed; to.Text = Math.Min(lastPages, nextFirst + 9).ToString(CultureInfo.InvariantCulture); if (nextFirst > lastPages) { from.Text = lastPages.ToString(CultureInfo.InvariantCulture); to.Text = from.Text; } status.Text = "本批已完成 " + completed + " 页 · 新增 " + added + " 个号码 · 官网共 " + lastTotal + " 条 / " + lastPages + " 页" + (nextFirst > lastPages ? "（已到末页）" : "，可继续提取下一批。"); }
                    }
                } catch (OperationCanceledException) {
                    // Numbers already appended stay in the box, and the start page already points
                    // at the next unread page.
                    if (!closed) status.Text = "已停止提取，已取得号码保留，可从当前起始页继续。";
                } catch (Exception ex) {
                    // GetBaseException reaches the innermost exception, so wrapped failures show
                    // their root message.
                    if (!closed) status.Text = ex.GetBaseException().Message + " 当前起始页可重试。";
                } finally {
                    // busy is cleared before the deferred Close below. Close raises Closing again,
                    // and with busy false that handler lets the close proceed and does not touch
                    // the disposed token source.
                    busy = false;
                    cancellation.Dispose();
                    cancellation = null;
                    if (!closed) {
                        from.IsEnabled = to.IsEnabled = name.IsEnabled = true;
                        dialog.SetSubmitEnabled(true);
                        fetch.Content = "提取申请号";
                        if (closeAfter) dialog.Close();
                    }
                }
            };
            return () => busy;
        }

        /// <summary>
        /// Icon geometries by key, filled by UiIcon on the first use of each key and shared by
        /// every window; UiIcon locks it while reading and adding.
        /// </summary>
        private static readonly Dictionary<string, Geometry> UiGeometries = new Dictionary<string, Geometry>(StringComparer.Ordinal);

        /// <summary>
        /// Parses each key's path data once and caches it in UiGeometries under a lock. An unknown
        /// key gets the fallback path, which is cached under that key. The path is drawn on a 24×24
        /// canvas and the Viewbox scales it uniformly to size.
        /// </summary>
        private static FrameworkElement UiIcon(string key, double size = 18, string color = null) {
            Geometry geometry;
            lock (UiGeometries) {
                if (!UiGeometries.TryGetValue(key, out geometry)) {
                    string data;
                    switch (key) {
                    case "table-filled": data = "F0 M8,4.5 L16,3 Q18.5,2.5 19,5 L21,15 Q21.5,17.5 18,18 V10 Q18,5 13,5 H8 Z M6,7 H13 Q16,7 16,10 V18 Q16,21 13,21 H6 Q3,21 3,18 V10 Q3,7 6,7 Z M11,9 V12 Q11,14 13,14 H14 V12 H13 V9 Z"; break;
                    case "table": data = "M8,4.5 L16,3 Q18.5,2.5 19,5 L21,15 Q21.5,17.5 19,18 M6,7 H13 Q16,7 16,10 V19 Q16,21 13,21 H6 Q3,21 3,18 V10 Q3,7 6,7"; break;
                    case "tasks": data = "M20.5,12 A8.5,8.5 0 1 1 3.5,12 A8.5,8.5 0 1 1 20.5,12 M12,7 V12 L9,15"; break;
                    case "chart": data = "M4,18.5 V13 Q4,12 5,12 H7 Q8,12 8,13 V18.5 Q8,20 6,20 Q4,20 4,18.5 M10,18.5 V5 Q10,4 11,4 H13 Q14,4 14,5 V18.5 Q14,20 12,20 Q10,20 10,18.5 M16,18.5 V9 Q16,8 17,8 H19 Q20,8 20,9 V18.5 Q20,20 18,20 Q16,20 16,18.5"; break;
                    case "settings": data = "M4,7 H8 M12,7 H20 M4,17 H14 M18,17 H20 M12,7 A2,2 0 1 1 8,7 A2,2 0 1 1 12,7 M18,17 A2,2 0 1 1 14,17 A2,2 0 1 1 18,17"; break;
                    case "filter": data = "M4,5 H20 M7,12 H17 M10,19 H14"; break;
                    case "import": data = "M5,14 V18 Q5,20 7,20 H17 Q19,20 19,18 V14 M12,3 V14 M8,10 L12,14 16,10"; break;
                    case "export": data = "M5,14 V18 Q5,20 7,20 H17 Q19,20 19,18 V14 M12,14 V3 M8,7 L12,3 16,7"; break;
                    case "folder": data = "M3.5,7 Q3.5,4.5 6,4.5 H9 L12,7 H18 Q20.5,7 20.5,9.5 V17 Q20.5,20 17.5,20 H6.5 Q3.5,20 3.5,17 Z"; break;
                    case "edit": data = "M4.5,15.5 L15.5,4.5 Q17,3 18.5,4.5 L19.5,5.5 Q21,7 19.5,8.5 L8.5,19.5 4,20 Z M14,6 L18,10"; break;
                    case "document": data = "M14,3.5 H7 Q4.5,3.5 4.5,6 V18 Q4.5,20.5 7,20.5 H17 Q19.5,20.5 19.5,18 V9 Z M14,3.5 V7 Q14,9 16,9 H19.5 M8.5,13 H15.5 M8.5,16.5 H13"; break;
                    case "theme": data = "M19.5,14 A8,8 0 1 1 10,4 A7,7 0 0 0 19.5,14"; break;
                    case "trash": data = "M4.5,7 H19.5 M9,4 H15 M6.5,7 L7.5,19 Q7.5,20.5 9,20.5 H15 Q16.5,20.5 16.5,19 L17.5,7 M10,11 V16 M14,11 V16"; break;
                    case "link": data = "M10,7 L12,5 Q15,2 18,5 Q21,8 18,11 L16,13 M8,11 L6,13 Q3,16 6,19 Q9,22 12,19 L14,17 M8.5,15.5 L15.5,8.5"; break;
                    case "plus": data = "M12,5 V19 M5,12 H19"; break;
                    case "search": data = "M17.5,10.5 A7,7 0 1 1 3.5,10.5 A7,7 0 1 1 17.5,10.5 M15.5,15.5 L20.5,20.5"; break;
                    case "more": data = "M6,12 A1,1 0 1 1 4,12 A1,1 0 1 1 6,12 M13,12 A1,1 0 1 1 11,12 A1,1 0 1 1 13,12 M20,12 A1,1 0 1 1 18,12 A1,1 0 1 1 20,12"; break;
                    case "down": data = "M7,10 L12,15 17,10"; break;
                    case "up": data = "M7,14 L12,9 17,14"; break;
                    case "expand": data = "M4.5,9 V4.5 H9 M15,4.5 H19.5 V9 M19.5,15 V19.5 H15 M9,19.5 H4.5 V15"; break;
                    case "pin": data = "M8,4 H16 M9,4 V9 L6.5,14 H17.5 L15,9 V4 M12,14 V20"; break;
                    case "copy": data = "M10,8 H17 Q19.5,8 19.5,10.5 V17 Q19.5,19.5 17,19.5 H10 Q7.5,19.5 7.5,17 V10.5 Q7.5,8 10,8 M4,15 V6.5 Q4,4 6.5,4 H14"; break;
                    case "check": data = "M5.5,12 L10,16.5 18.5,7.5"; break;
                    case "clock": data = "M20.5,12 A8.5,8.5 0 1 1 3.5,12 A8.5,8.5 0 1 1 20.5,12 M12,7 V12 L15.5,14"; break;
                    case "warning": data = "M10.5,4.5 Q12,2 13.5,4.5 L21,17.5 Q22.5,20 19.5,20 H4.5 Q1.5,20 3,17.5 Z M12,9 V13.5 M12,16.5 h.01"; break;
                    case "scan": data = "M8,4 H5 Q4,4 4,5 V8 M16,4 H19 Q20,4 20,5 V8 M20,16 V19 Q20,20 19,20 H16 M8,20 H5 Q4,20 4,19 V16 M8,12 L11,15 16,9"; break;
                    case "help": data = "M20.5,12 A8.5,8.5 0 1 1 3.5,12 A8.5,8.5 0 1 1 20.5,12 M9,9 A3,3 0 1 1 14,11 L12,13 M12,16.5 h.01"; break;
                    case "columns": data = "M7,4 H17 Q20,4 20,7 V17 Q20,20 17,20 H7 Q4,20 4,17 V7 Q4,4 7,4 M10,4 V20"; break;
                    default: data = "M6,6 L18,18 M18,6 L6,18"; break;
                    }
                    geometry = Geometry.Parse(data);
                    // A frozen geometry is read-only and can be shared by every icon with this
                    // key, including across threads.
                    geometry.Freeze();
                    UiGeometries[key] = geometry;
                }
            }
            var path = new Path { Data = geometry, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            // With no colour key, the stroke binds to the Foreground of the nearest ancestor
            // Control, so an icon inside a button takes the button's text colour. A colour key is
            // looked up as a resource instead.
            if (color == null) path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
            else path.SetResourceReference(Shape.StrokeProperty, color);
            // These two icons are filled with their own stroke brush. "table-filled" is then drawn
            // by fill alone, with a stroke thickness of 0.
            if (key == "table-filled" || key == "more") {
                path.SetBinding(Shape.FillProperty, new Binding("Stroke") { Source = path });
                if (key == "table-filled") path.StrokeThickness = 0;
            }
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(path);
            // Hit testing is off so clicks on the icon reach the button or menu item that hosts
            // it.
            return new Viewbox { Width = size, Height = size, Child = canvas, Stretch = Stretch.Uniform, IsHitTestVisible = false };
        }

        /// <summary>
        /// Maps a menu title to an icon key by keyword, and the first match wins. A title that
        /// contains both the import keyword and the delete keyword gets "import", so the order of
        /// the checks sets the priority. Each returned key must match a case in UiIcon, or the
        /// fallback icon is drawn; unmatched titles get "document".
        /// </summary>
        private static string MenuGlyph(string title) {
            if (title.Contains("导入")) return "import";
            if (title.Contains("导出")) return "export";
            if (title.Contains("列") || title.Contains("布局") || title.Contains("视图")) return "columns";
            if (title.Contains("主题")) return "theme";
            if (title.Contains("删除")) return "trash";
            if (title.Contains("复制")) return "copy";
            if (title.Contains("官网") && title.Contains("打开")) return "link";
            if (title.Contains("票据") || title.Contains("归档")) return "folder";
            if (title.Contains("编辑") || title.Contains("决定")) return "edit";
            if (title.Contains("添加")) return "plus";
            if (title.Contains("统计")) return "chart";
            if (title.Contains("任务")) return "tasks";
            if (title.Contains("设置")) return "settings";
            if (title.Contains("筛选")) return "filter";
            if (title.Contains("核查") || title.Contains("刷新") || title.Contains("重试")) return "scan";
            if (title.Contains("缴费")) return "check";
            return "document";
        }

        /// <summary>
        /// Returns an icon-only panel when text is null or empty, with no empty TextBlock and no
        /// gap left for it.
        /// </summary>
        private static object IconLabel(string text, string icon) {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(UiIcon(icon, 16));
            if (!string.IsNullOrEmpty(text)) panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            return panel;
        }

        /// <summary>
        /// Assigning an empty explicit Style keeps any implicit Button style from applying, so only
        /// the template and resource references set here shape the button. A primary button has no
        /// border and uses "Primary" with "AccentText". The Click handler ignores its arguments and
        /// calls the action.
        /// </summary>
        private static Button UiButton(string text, Action click, bool primary=false){
            var button=new Button{Content=text,Height=36,MinWidth=70,Padding=new Thickness(12,0,12,0),Margin=new Thickness(0,0,8,0),Template=RoundedButtonTemplate(),FocusVisualStyle=KeyboardFocusStyle(),BorderThickness=new Thickness(primary?0:1),VerticalContentAlignment=VerticalAlignment.Center,Style=new Style(typeof(Button))};
            button.SetResourceReference(Control.BackgroundProperty, primary ? "Primary" : "Card");
            button.SetResourceReference(Control.ForegroundProperty, primary ? "AccentText" : "Fg");
            button.SetResourceReference(Control.BorderBrushProperty, "Line");
            button.Click+=(sender,e)=>click();
            return button;
        }

        /// <summary>
        /// The icon replaces the text content, so the same hint text is used both as the tooltip
        /// and as the automation name. Without it, screen readers would find no label for the
        /// button.
        /// </summary>
        private Button DetailIcon(string key, string hint, RoutedEventHandler click) {
            var button = DetailButton("", click);
            MakeWorkbenchRole(button, "icon");
            button.Content = UiIcon(key);
            button.Width = 30; button.Height = 30; button.Margin = new Thickness(3, 0, 0, 0); button.Padding = new Thickness(4);
            button.ToolTip = hint;
            AutomationProperties.SetName(button, hint);
            return button;
        }
    }
    }
}
