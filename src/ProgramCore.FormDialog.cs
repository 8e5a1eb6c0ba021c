/*
 * Holds the window's two building blocks. FormDialog is the form window every editor opens over
 * the panel or over another form: labelled fields added in call order and kept by key, info and
 * section lines, inline action buttons, an optional category list beside the fields, folded
 * advanced sections, and a footer with an error line and the cancel and submit buttons. It runs
 * modal through ShowDialog or modeless through ShowModeless, and also carries the login editor's
 * draft state for the settings centre. ThemeColors is the light or dark palette, chosen by the
 * stored theme mode, with "system" following the Windows app theme. The dialog shares its owner's
 * resource dictionary, so controls bound with SetResourceReference follow ApplyTheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// Fields are kept by key in _fields and read back through Value and its typed
            /// variants, also after the dialog has closed. Add calls go to _target: the body, the
            /// page of the last AddCategory, or the panel of an open BeginAdvanced. Submit runs
            /// Validate first; a message keeps the form open and is shown above the buttons.
            /// </summary>
            public sealed class FormDialog : Window
            {
                readonly PatentWindow _panel;
                readonly Dictionary<string, Control> _fields = new Dictionary<string, Control>(StringComparer.Ordinal);
                readonly Dictionary<string, StackPanel> _categoryPages = new Dictionary<string, StackPanel>(StringComparer.Ordinal);
                readonly List<Func<Task>> _afterShown = new List<Func<Task>>();
                readonly StackPanel _body = new StackPanel { Margin = new Thickness(22, 18, 22, 8) };
                readonly ScrollViewer _scroll;
                readonly Border _categoryCard;
                readonly ListBox _categoryList;
                readonly TextBlock _error;
                readonly Button _submit;
                readonly Button _cancel;
                ThemeColors _colors;
                Panel _target;
                Panel _outsideAdvanced;
                bool _categoriesEnabled, _modeless, _submitted, _shown, _closed;
                Action<bool> _done;
                Task<IList<OfficialQueryDiagnosticEvent>> _diagnosticEvents;

                /// <summary>
                /// The owner is the panel or another dialog; the panel is remembered either way,
                /// since a caller may later move Owner to another window. The owner's resource
                /// dictionary is shared, not copied, so theme changes reach this dialog too.
                /// </summary>
                public FormDialog(Window owner, string title, ThemeColors colors)
                {
                    _panel = owner as PatentWindow ?? (owner is FormDialog ? ((FormDialog)owner)._panel : null);
                    _colors = colors;
                    Owner = owner;
                    Title = title;
                    if (_panel != null) _panel.UpdateNativeFrame(this);
                    Width = 520;
                    MinWidth = 420;
                    MaxHeight = SystemParameters.WorkArea.Height - 40;
                    SizeToContent = SizeToContent.Height;
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    ShowInTaskbar = false;
                    FontFamily = owner.FontFamily;
                    FontSize = 14;
                    Icon = owner.Icon;
                    Resources = owner.Resources;
                    Background = colors.Bg;
                    Foreground = colors.Fg;
                    Values = new FormValues(this);
                    _target = _body;

                    _error = Txt("", 12.5, false, "Danger");
                    _error.TextWrapping = TextWrapping.Wrap;
                    _error.Margin = new Thickness(0, 0, 8, 8);
                    _error.Visibility = Visibility.Collapsed;
                    _cancel = UiButton("取消", Close, false);
                    _submit = UiButton("确定", Submit, true);
                    var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                    buttons.Children.Add(_cancel);
                    buttons.Children.Add(_submit);
                    var footer = new StackPanel { Margin = new Thickness(22, 8, 14, 18) };
                    footer.Children.Add(_error);
                    footer.Children.Add(buttons);
                    DockPanel.SetDock(footer, Dock.Bottom);

                    // The category list stays collapsed until EnableCategories.
                    _categoryList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
                    _categoryList.SetResourceReference(Control.ForegroundProperty, "Fg");
                    var itemStyle = new Style(typeof(ListBoxItem), Resources[typeof(ListBoxItem)] as Style);
                    itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 8, 10, 8)));
                    itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Fg")));
                    _categoryList.ItemContainerStyle = itemStyle;
                    _categoryList.SelectionChanged += (sender, e) => { var name = _categoryList.SelectedItem as string; if (name != null) ShowCategory(name); };
                    _categoryCard = Card(new Thickness(14, 18, 0, 18), 6);
                    _categoryCard.Width = 176;
                    _categoryCard.Child = _categoryList;
                    _categoryCard.Visibility = Visibility.Collapsed;
                    DockPanel.SetDock(_categoryCard, Dock.Left);

                    _scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
                    var root = new DockPanel();
                    root.Children.Add(footer);
                    root.Children.Add(_categoryCard);
                    root.Children.Add(_scroll);
                    Content = root;

                    ContentRendered += (sender, e) =>
                    {
                        _shown = true;
                        foreach (var work in _afterShown) RunAfterShown(work);
                        _afterShown.Clear();
                    };
                    // The modeless callback is taken out before it runs, so it runs exactly once:
                    // true after a successful submit, false after cancel or any other close.
                    Closed += (sender, e) =>
                    {
                        _closed = true;
                        var done = _done;
                        _done = null;
                        if (done != null) done(_submitted);
                    };
                }

                /// <summary>
                /// Read and write by key: reads go through Value, writes through SetFieldText.
                /// </summary>
                public FormValues Values { get; private set; }

                /// <summary>
                /// Returns null to accept the form, or the message to show while it stays open.
                /// </summary>
                public Func<FormDialog, string> Validate { get; set; }

                /// <summary>
                /// True until the dialog has closed.
                /// </summary>
                public bool IsOpen { get { return !_closed; } }

                // The login editor's state, shared by the settings centre's account fields and
                // TryReadQuerySettings.
                internal List<LoginProfileDraft> LoginDrafts { get; set; } = new List<LoginProfileDraft>();
                public string LoginProfileId { get; set; }
                public string DefaultLoginProfileId { get; set; }
                /// <summary>
                /// The accounts ticked in the AddCheckList list.
                /// </summary>
                public HashSet<string> ParallelLoginAccountIds { get; } = new HashSet<string>(StringComparer.Ordinal);
                public Action CaptureLoginDraft { get; set; }

                /// <summary>
                /// Read once per dialog: unless a caller set a task, the first await starts reading
                /// the panel's diagnostic log on a pool thread, and every later await shares that
                /// read.
                /// </summary>
                public Task<IList<OfficialQueryDiagnosticEvent>> DiagnosticEvents
                {
                    get { return _diagnosticEvents ?? (_diagnosticEvents = Task.Run(() => _panel._diagnostics.Read())); }
                    set { _diagnosticEvents = value; }
                }

                /// <summary>
                /// Turns on the category list beside the fields and gives the window a fixed size
                /// for the longer pages. Without it, AddCategory only adds a section heading.
                /// </summary>
                public void EnableCategories()
                {
                    _categoriesEnabled = true;
                    _categoryCard.Visibility = Visibility.Visible;
                    SizeToContent = SizeToContent.Manual;
                    Width = 860;
                    Height = 680;
                }

                /// <summary>
                /// Starts a page: everything added after it, up to the next AddCategory, belongs
                /// to this category. The first page is shown; later ones wait for selection.
                /// </summary>
                public void AddCategory(string name)
                {
                    if (!_categoriesEnabled) { AddSection(name); return; }
                    var page = new StackPanel { Visibility = _categoryPages.Count == 0 ? Visibility.Visible : Visibility.Collapsed };
                    _categoryPages[name] = page;
                    _body.Children.Add(page);
                    _categoryList.Items.Add(name);
                    if (_categoryList.SelectedItem == null) _categoryList.SelectedItem = name;
                    _target = page;
                    _outsideAdvanced = null;
                }

                /// <summary>
                /// A name that is no page leaves the shown page as it is.
                /// </summary>
                public void SelectCategory(string name)
                {
                    if (!_categoryPages.ContainsKey(name)) return;
                    _categoryList.SelectedItem = name;
                    ShowCategory(name);
                }

                void ShowCategory(string name)
                {
                    foreach (var page in _categoryPages) page.Value.Visibility = page.Key == name ? Visibility.Visible : Visibility.Collapsed;
                    _scroll.ScrollToTop();
                }

                /// <summary>
                /// Fields added until EndAdvanced go into a folded panel under a toggle button.
                /// </summary>
                public void BeginAdvanced(string title)
                {
                    var panel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
                    Button toggle = null;
                    toggle = UiButton("", () =>
                    {
                        bool open = panel.Visibility != Visibility.Visible;
                        panel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                        toggle.Content = IconLabel(title, open ? "up" : "down");
                    }, false);
                    toggle.Content = IconLabel(title, "down");
                    toggle.HorizontalAlignment = HorizontalAlignment.Left;
                    toggle.Margin = new Thickness(0, 6, 0, 8);
                    _target.Children.Add(toggle);
                    _target.Children.Add(panel);
                    _outsideAdvanced = _target;
                    _target = panel;
                }

                public void EndAdvanced()
                {
                    if (_outsideAdvanced != null) _target = _outsideAdvanced;
                    _outsideAdvanced = null;
                }

                public void AddSection(string title)
                {
                    var text = Txt(title, 14.5, true);
                    text.Margin = new Thickness(0, 12, 0, 8);
                    _target.Children.Add(text);
                }

                public void AddInfo(string text)
                {
                    var info = Txt(text, 12.5, false, "Muted");
                    info.TextWrapping = TextWrapping.Wrap;
                    info.Margin = new Thickness(0, 0, 0, 10);
                    _target.Children.Add(info);
                }

                /// <summary>
                /// An empty muted line the caller fills and recolours.
                /// </summary>
                public TextBlock AddPreview()
                {
                    var preview = Txt("", 12.5, false, "Muted");
                    preview.TextWrapping = TextWrapping.Wrap;
                    preview.Margin = new Thickness(0, 0, 0, 10);
                    _target.Children.Add(preview);
                    return preview;
                }

                public void AddContent(UIElement content)
                {
                    _target.Children.Add(content);
                }

                public TextBox AddText(string key, string label, string value = "")
                {
                    var box = NewInput(value);
                    AddField(key, label, box);
                    return box;
                }

                public TextBox AddMultiText(string key, string label, string value = "")
                {
                    var box = NewInput(value);
                    box.AcceptsReturn = true;
                    box.MinHeight = 140;
                    box.MaxHeight = 260;
                    box.VerticalContentAlignment = VerticalAlignment.Top;
                    box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    AddField(key, label, box);
                    return box;
                }

                public PasswordBox AddPassword(string key, string label)
                {
                    var box = new PasswordBox { MinHeight = 34, Padding = new Thickness(10, 7, 10, 7), VerticalContentAlignment = VerticalAlignment.Center, Template = RoundedInputTemplate(typeof(PasswordBox), _colors.Accent) };
                    box.SetResourceReference(Control.BackgroundProperty, "Input");
                    box.SetResourceReference(Control.ForegroundProperty, "Fg");
                    box.SetResourceReference(PasswordBox.CaretBrushProperty, "Fg");
                    box.SetResourceReference(Control.BorderBrushProperty, "Line");
                    AddField(key, label, box);
                    return box;
                }

                /// <summary>
                /// Items are copied into a list; a selected value not among them leaves the box
                /// without a selection.
                /// </summary>
                public ComboBox AddChoice(string key, string label, IEnumerable<string> items, string selected)
                {
                    var box = new ComboBox { MinHeight = 34, FocusVisualStyle = null, ItemsSource = items.ToList() };
                    box.SelectedItem = selected;
                    box.SetResourceReference(Control.BackgroundProperty, "Input");
                    box.SetResourceReference(Control.ForegroundProperty, "Fg");
                    box.SetResourceReference(Control.BorderBrushProperty, "Line");
                    box.ItemContainerStyle = ThemedComboItemStyle(Resources);
                    AddField(key, label, box);
                    return box;
                }

                public CheckBox AddCheck(string key, string label, bool initial = false)
                {
                    var box = new CheckBox { Content = label, IsChecked = initial, Margin = new Thickness(0, 2, 0, 10), FocusVisualStyle = KeyboardFocusStyle() };
                    box.SetResourceReference(Control.ForegroundProperty, "Fg");
                    _fields[key] = box;
                    _target.Children.Add(box);
                    return box;
                }

                /// <summary>
                /// A caption over an empty panel that the caller fills with its check boxes.
                /// </summary>
                public StackPanel AddCheckList(string label)
                {
                    var list = new StackPanel();
                    var caption = Txt(label, 12, false, "Muted");
                    caption.Margin = new Thickness(0, 0, 0, 6);
                    _target.Children.Add(caption);
                    _target.Children.Add(list);
                    return list;
                }

                public void AddAction(string label, RoutedEventHandler click)
                {
                    var button = UiButton(label, () => { }, false);
                    button.Click += click;
                    button.HorizontalAlignment = HorizontalAlignment.Left;
                    button.Margin = new Thickness(0, 2, 0, 10);
                    _target.Children.Add(button);
                }

                public void AddActionRow(string first, RoutedEventHandler firstClick, string second, RoutedEventHandler secondClick)
                {
                    var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 10) };
                    var left = UiButton(first, () => { }, false);
                    left.Click += firstClick;
                    var right = UiButton(second, () => { }, false);
                    right.Click += secondClick;
                    row.Children.Add(left);
                    row.Children.Add(right);
                    _target.Children.Add(row);
                }

                /// <summary>
                /// Text boxes give their text, password boxes their password, combo boxes the
                /// selected item's text or null, and check boxes "True" or "False". An unknown key
                /// gives "".
                /// </summary>
                public string Value(string key)
                {
                    Control field;
                    if (!_fields.TryGetValue(key, out field)) return "";
                    if (field is TextBox) return ((TextBox)field).Text;
                    if (field is PasswordBox) return ((PasswordBox)field).Password;
                    if (field is ComboBox) { object item = ((ComboBox)field).SelectedItem; return item == null ? null : Convert.ToString(item); }
                    if (field is CheckBox) return Convert.ToString(((CheckBox)field).IsChecked == true);
                    return "";
                }

                public bool BoolValue(string key)
                {
                    Control field;
                    return _fields.TryGetValue(key, out field) && field is CheckBox && ((CheckBox)field).IsChecked == true;
                }

                public bool IsChecked(string key) { return BoolValue(key); }

                public string PasswordValue(string key) { return ((PasswordBox)_fields[key]).Password; }

                public void SetFieldText(string key, string text) { ((TextBox)_fields[key]).Text = text ?? ""; }

                /// <summary>
                /// Rewrites the caption above a labelled field.
                /// </summary>
                public void SetLabel(string key, string label) { ((TextBlock)((Panel)_fields[key].Parent).Children[0]).Text = label; }

                public void SetChoice(string key, string item) { ((ComboBox)_fields[key]).SelectedItem = item; }

                public void SetCheck(string key, bool value) { ((CheckBox)_fields[key]).IsChecked = value; }

                public void SetPassword(string key, string password) { ((PasswordBox)_fields[key]).Password = password ?? ""; }

                public void ClearPassword(string key) { ((PasswordBox)_fields[key]).Clear(); }

                public void SetEnabled(string key, bool enabled) { _fields[key].IsEnabled = enabled; }

                public void SetFieldEnabled(string key, bool enabled) { SetEnabled(key, enabled); }

                public void SetSubmitText(string text) { _submit.Content = text; }

                public void SetCancelText(string text) { _cancel.Content = text; }

                public void SetSubmitEnabled(bool enabled) { _submit.IsEnabled = enabled; }

                /// <summary>
                /// Leaves only the cancel button in the footer; the form works through its own
                /// action buttons.
                /// </summary>
                public void SetActionOnly() { _submit.Visibility = Visibility.Collapsed; }

                /// <summary>
                /// While loading, the fields and action buttons are disabled; the category list
                /// and the footer stay usable, so the dialog can still be closed.
                /// </summary>
                public void SetContentLoading(bool loading) { _body.IsEnabled = !loading; }

                /// <summary>
                /// Null or empty hides the error line.
                /// </summary>
                public void ShowError(string message)
                {
                    _error.Text = message ?? "";
                    _error.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
                }

                /// <summary>
                /// The callback may be null; see the Closed handler in the constructor.
                /// </summary>
                public void ShowModeless(Action<bool> done)
                {
                    _modeless = true;
                    _done = done;
                    Show();
                }

                /// <summary>
                /// Work registered before the first render starts once the dialog is drawn; later
                /// registrations start at once. Each runs on the UI thread and is not awaited by
                /// the others.
                /// </summary>
                public void AfterShown(Func<Task> work)
                {
                    if (_shown) RunAfterShown(work);
                    else _afterShown.Add(work);
                }

                async void RunAfterShown(Func<Task> work) { await work(); }

                /// <summary>
                /// Controls follow the shared resources on their own; the window brushes are set
                /// directly, here and for the dialogs this one owns.
                /// </summary>
                public void RefreshTheme(ThemeColors colors)
                {
                    _colors = colors;
                    Background = colors.Bg;
                    Foreground = colors.Fg;
                    if (_panel != null) _panel.UpdateNativeFrame(this);
                    foreach (Window owned in OwnedWindows)
                        if (owned is FormDialog) ((FormDialog)owned).RefreshTheme(colors);
                }

                /// <summary>
                /// A modal dialog closes through DialogResult, so ShowDialog returns true; a
                /// modeless one closes and reports true to its callback.
                /// </summary>
                void Submit()
                {
                    ShowError(null);
                    string problem = Validate == null ? null : Validate(this);
                    if (problem != null) { ShowError(problem); return; }
                    _submitted = true;
                    if (_modeless) Close();
                    else DialogResult = true;
                }

                void AddField(string key, string label, Control field)
                {
                    var caption = Txt(label, 12, false, "Muted");
                    caption.Margin = new Thickness(0, 0, 0, 4);
                    var wrapper = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
                    wrapper.Children.Add(caption);
                    wrapper.Children.Add(field);
                    _fields[key] = field;
                    _target.Children.Add(wrapper);
                }

                TextBox NewInput(string value)
                {
                    var box = new TextBox { Text = value ?? "", MinHeight = 34, Padding = new Thickness(8, 5, 8, 5), VerticalContentAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, Template = RoundedInputTemplate(typeof(TextBox), _colors.Accent) };
                    box.SetResourceReference(Control.BackgroundProperty, "Input");
                    box.SetResourceReference(Control.ForegroundProperty, "Fg");
                    box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Fg");
                    box.SetResourceReference(Control.BorderBrushProperty, "Line");
                    box.SetResourceReference(TextBoxBase.SelectionBrushProperty, "Selected");
                    return box;
                }

                /// <summary>
                /// The indexer behind dialog.Values[key].
                /// </summary>
                public sealed class FormValues
                {
                    readonly FormDialog _dialog;
                    internal FormValues(FormDialog dialog) { _dialog = dialog; }
                    public string this[string key]
                    {
                        get { return _dialog.Value(key); }
                        set { _dialog.SetFieldText(key, value); }
                    }
                }
            }

            /// <summary>
            /// One palette per theme. "light" and "dark" are fixed; any other mode, "system"
            /// included, follows the Windows app theme (AppsUseLightTheme = 0 means dark) and is
            /// light when the value is missing. The brushes are frozen, so they can be shared.
            /// </summary>
            public sealed class ThemeColors
            {
                public SolidColorBrush Bg { get; private set; }
                public SolidColorBrush Fg { get; private set; }
                public SolidColorBrush Muted { get; private set; }
                public SolidColorBrush Card { get; private set; }
                public SolidColorBrush Input { get; private set; }
                public SolidColorBrush Line { get; private set; }
                public SolidColorBrush Accent { get; private set; }
                public SolidColorBrush Primary { get; private set; }
                public SolidColorBrush AccentText { get; private set; }
                public SolidColorBrush Selected { get; private set; }
                public SolidColorBrush Danger { get; private set; }
                public SolidColorBrush DangerBg { get; private set; }
                public SolidColorBrush Success { get; private set; }
                public SolidColorBrush SuccessBg { get; private set; }
                public SolidColorBrush Warning { get; private set; }
                public SolidColorBrush WarningBg { get; private set; }

                public static ThemeColors For(string mode)
                {
                    bool dark = mode == "dark" || (mode != "light" && Equals(Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 1), 0));
                    if (dark)
                        return new ThemeColors
                        {
                            Bg = Brush("#1E1E1E"), Fg = Brush("#E6E6E6"), Muted = Brush("#9AA0A6"), Card = Brush("#262626"),
                            Input = Brush("#2D2D2D"), Line = Brush("#3A3A3A"), Accent = Brush("#8AA8F8"), Primary = Brush("#4A6FDC"),
                            AccentText = Brush("#FFFFFF"), Selected = Brush("#2F3B57"), Danger = Brush("#FF7B72"), DangerBg = Brush("#3D2423"),
                            Success = Brush("#5CC98A"), SuccessBg = Brush("#1F3529"), Warning = Brush("#E8B04B"), WarningBg = Brush("#3A2F1A")
                        };
                    return new ThemeColors
                    {
                        Bg = Brush("#F4F5F7"), Fg = Brush("#1F2329"), Muted = Brush("#6B7280"), Card = Brush("#FFFFFF"),
                        Input = Brush("#F7F8FA"), Line = Brush("#E1E4EA"), Accent = Brush("#2B50C8"), Primary = Brush("#2B50C8"),
                        AccentText = Brush("#FFFFFF"), Selected = Brush("#E8EEFC"), Danger = Brush("#C9372C"), DangerBg = Brush("#FDECEA"),
                        Success = Brush("#1E7F4F"), SuccessBg = Brush("#E7F5EE"), Warning = Brush("#B76E00"), WarningBg = Brush("#FFF4E0")
                    };
                }

                /// <summary>
                /// Accepts "#RRGGBB" and "#AARRGGBB".
                /// </summary>
                public static SolidColorBrush Brush(string hex)
                {
                    var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                    brush.Freeze();
                    return brush;
                }
            }
        }
    }
}
