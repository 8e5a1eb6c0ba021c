/*
 * Builds the patent-fee workbench window in code and supplies its brand icon. LoadBrandGeometry
 * parses and transforms two vector shapes. CreateBrandIcon paints them with one brush into a
 * frozen image on a fixed 1254×1254 canvas, and LoadWorkbenchIcon picks the dark or light variant
 * from the background color. BuildWorkbenchShell sets up shared UI and the native frame, then
 * assembles the caption bar, the navigation rail and a rounded content page holding header, filter
 * rows, extra filters and bottom bands. It keeps the key controls in fields and wires their events
 * to handlers elsewhere in the partial class. TryDeadlineFilter parses quick-filter keys of the
 * form "N天内".
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Style = System.Windows.Style;
using TextBox = System.Windows.Controls.TextBox;
using TextWrapping = System.Windows.TextWrapping;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// Returns the two brand shapes, already transformed and frozen, ready to be shared by
            /// every icon built from them.
            /// </summary>
            private static Geometry[] LoadBrandGeometry()
            {
                // The "F1" prefix selects nonzero fill, so overlapping parts of this outline stay
                // filled. Clone gives a modifiable copy so the Transform can be assigned
                // afterwards.
                var left = Geometry.Parse("F1 M 134.34,241.14 C 110.77,243.25 101.21,255.04 106.53,275.46 C 110.34,290.09 120.41,301.68 137.71,311.35 C 152.55,319.66 162.93,327.68 176.56,341.38 C 193.89,358.79 204.81,373.30 220.96,400.35 C 236.07,425.65 245.37,447.72 248.51,465.72 C 250.25,475.72 250.43,492.09 248.95,505.79 C 247.60,519.80 244.40,539.00 238.95,544.60 C 236.80,547.10 233.90,549.40 230.50,550.50 C 225.80,552.00 217.00,552.55 180.05,553.07 C 128.57,553.61 125.07,553.76 117.83,555.76 C 106.93,558.77 102.28,561.38 95.92,568.08 C 89.27,575.09 85.60,581.51 83.44,589.91 C 82.16,594.91 82.07,597.10 82.96,601.23 C 84.41,608.03 86.77,611.62 94.52,618.87 C 101.54,625.44 111.22,630.65 122.00,633.68 C 127.75,635.29 132.73,635.50 165.04,635.50 C 206.45,635.50 205.96,635.41 208.02,643.06 C 209.03,646.83 208.70,648.34 203.58,663.21 C 200.54,672.06 197.29,680.12 196.37,681.14 C 195.10,683.30 192.60,684.20 188.60,684.50 C 182.00,685.00 166.00,684.99 150.34,684.99 C 122.49,685.00 111.34,685.35 105.84,686.41 C 89.26,689.60 80.80,695.05 75.18,706.17 C 71.14,714.15 68.65,725.74 69.53,732.48 C 71.14,744.92 80.12,755.90 94.39,762.91 C 106.08,768.64 114.76,770.12 135.66,769.93 C 150.08,769.80 153.41,770.04 155.45,771.37 C 158.37,773.29 160.16,778.96 159.06,782.77 C 156.17,792.78 127.37,853.23 113.46,878.50 C 97.38,907.69 85.78,926.14 55.13,971.26 C 46.48,984.00 44.11,990.44 45.46,997.62 C 46.42,1002.77 52.19,1008.23 58.62,1010.06 C 65.91,1012.15 78.27,1011.64 91.70,1008.70 C 98.19,1007.28 108.45,1005.16 114.50,1003.99 C 143.74,998.34 171.94,984.07 196.00,962.75 C 223.82,938.09 247.64,901.76 264.35,858.50 C 266.90,851.90 274.20,830.30 280.58,810.50 C 286.95,790.70 292.80,773.51 293.58,772.30 C 295.16,769.82 300.55,768.02 306.50,767.99 C 316.80,767.95 328.80,762.39 337.54,753.62 C 350.55,740.57 354.39,722.53 347.45,707.07 C 344.31,700.07 339.04,694.69 331.27,690.56 C 323.50,686.00 321.50,683.80 321.60,679.00 C 322.00,674.00 324.70,668.00 329.47,660.15 C 333.04,649.34 336.66,639.50 337.51,638.29 C 339.49,635.46 344.77,634.01 353.14,634.01 C 372.31,633.99 388.43,621.81 395.15,602.27 C 398.42,592.77 398.40,580.59 395.09,573.22 C 392.14,566.63 384.63,559.70 378.09,557.53 C 370.60,554.60 367.20,552.10 366.50,546.50 C 366.10,542.00 369.80,540.30 371.61,535.05 C 377.55,517.59 397.96,461.17 402.01,451.00 C 420.81,403.89 442.38,361.77 468.14,321.87 C 472.98,314.37 478.48,305.15 480.37,301.37 C 490.90,280.32 491.60,262.21 482.29,251.89 C 477.97,247.12 474.86,245.38 468.03,243.91 C 460.55,242.31 450.96,244.22 440.71,249.37 C 429.06,255.21 404.25,274.77 387.91,291.00 C 367.26,311.50 353.97,329.00 333.92,362.09 C 320.29,384.58 316.00,392.00 311.00,394.00 C 306.00,396.00 300.00,391.00 296.60,386.20 C 293.20,381.40 289.22,374.95 278.03,356.69 C 261.68,330.01 242.44,305.53 219.17,281.82 C 197.66,259.90 181.93,248.77 164.99,243.52 C 158.18,241.40 143.83,240.29 134.34,241.14 Z").Clone();
                // This affine matrix scales and also shears x by y. For example, the start point
                // (134.34, 241.14) maps to x = 1.135·134.34 + 0.2951·241.14 − 66.824 ≈ 156.81 and
                // y = 1.18·241.14 − 113 ≈ 171.55.
                left.Transform = new MatrixTransform(1.135, 0, 0.2951, 1.1800, -66.824, -113.0000);
                // Freezing makes the geometry immutable, so it can be reused across drawings and
                // threads without being copied.
                left.Freeze();
                // The "F0" prefix selects even-odd fill, so where the second figure overlaps the
                // first that area is left unfilled.
                var right = Geometry.Parse("F0 M 466.00,463.02 C 425.86,464.95 390.07,473.41 361.54,487.70 C 324.70,506.16 293.00,537.25 275.57,572.00 C 265.17,592.73 265.19,592.69 234.56,711.50 C 218.79,772.67 218.30,774.56 211.56,801.00 C 204.51,828.69 180.37,922.63 176.35,938.00 C 174.99,943.23 172.15,954.25 170.04,962.50 C 166.36,976.94 158.64,1006.37 151.95,1031.50 C 149.04,1042.43 146.88,1050.60 135.63,1093.30 C 130.34,1113.40 130.76,1124.74 137.24,1137.51 C 140.88,1144.66 149.00,1152.47 156.98,1156.49 L 163.80,1159.92 176.65,1156.41 C 207.16,1148.07 225.81,1141.19 249.50,1129.54 C 281.25,1113.93 304.68,1095.85 321.53,1073.96 C 324.12,1070.60 329.14,1062.82 332.69,1056.67 C 337.38,1048.57 339.98,1042.62 342.16,1035.00 C 351.56,1002.23 355.48,991.00 362.21,977.49 C 379.92,941.93 405.62,918.76 443.33,904.38 C 454.18,900.23 471.98,895.69 485.50,893.62 C 491.00,892.77 497.07,891.81 499.00,891.49 C 500.93,891.16 538.73,890.51 583.00,890.04 C 670.63,889.10 678.76,888.62 711.50,882.35 C 737.74,877.33 772.37,863.83 797.03,849.02 C 809.98,841.24 814.81,837.81 827.50,827.39 C 854.43,805.28 875.08,778.89 890.38,747.00 C 903.04,720.61 910.79,692.15 913.17,663.27 C 915.32,637.15 911.47,608.02 902.39,581.88 C 889.47,544.67 867.93,515.62 838.64,495.90 C 814.22,479.46 791.61,470.65 760.00,465.25 L 744.50,462.60 613.00,462.44 C 540.67,462.34 474.52,462.61 466.00,463.02 Z M 713.20,588.10 C 727.50,590.32 742.08,597.28 751.96,606.60 C 768.40,622.11 774.92,640.43 773.61,667.50 C 772.89,682.54 771.23,691.80 766.97,704.60 C 760.64,723.59 749.82,741.13 735.50,755.59 C 722.22,769.01 712.20,775.80 693.97,783.76 C 683.89,788.16 664.83,793.28 651.50,795.16 C 646.04,795.93 603.85,796.42 518.75,796.71 L 394.00,797.13 394.00,795.00 C 394.00,793.83 395.99,784.01 398.42,773.18 C 400.85,762.36 404.70,744.95 406.98,734.50 C 419.04,679.25 421.26,669.76 424.08,661.50 C 431.32,640.33 445.30,620.72 461.50,609.03 C 480.78,595.12 499.30,589.27 528.00,588.01 C 555.32,586.81 705.38,586.89 713.20,588.10 Z").Clone();
                // This matrix has no shear: x' = 0.795x + 478 and y' = 1.31y − 437. For example,
                // the start point (466, 463.02) lands at about (848.47, 169.56).
                right.Transform = new MatrixTransform(0.7950, 0, 0, 1.3100, 478.0, -437);
                right.Freeze();
                return new Geometry[] { left, right };
            }

            /// <summary>
            /// Every shape in BrandGeometry is filled with the given brush and no outline, so one
            /// call per color yields a complete icon.
            /// </summary>
            private static ImageSource CreateBrandIcon(Brush color)
            {
                // Stretches the artwork vertically by 1.11 and lifts it by 43.97 units before it
                // is placed on the square canvas.
                var artwork = new DrawingGroup { Transform = new MatrixTransform(1, 0, 0, 1.11, 0, -43.97) };
                foreach (var geometry in BrandGeometry)
                    artwork.Children.Add(new GeometryDrawing(color, null, geometry));
                // The transparent full-size rectangle forces the drawing's bounds to the whole
                // 1254 square, so the icon keeps that size and aspect whatever the artwork extents
                // are. The clip trims anything the transforms push outside it.
                var group = new DrawingGroup
                {
                    ClipGeometry = new RectangleGeometry(new Rect(0, 0, 1254, 1254)),
                    Children = {
                        new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 1254, 1254))),
                        artwork
                    }
                };
                // The group and the image are both frozen, so the returned ImageSource is
                // immutable and can be cached and shared.
                group.Freeze();
                var image = new DrawingImage(group);
                image.Freeze();
                return image;
            }

            private ImageSource LoadWorkbenchIcon()
            {
                // The red channel of the Bg brush decides the icon. A red value of 30 picks
                // BrandDarkIcon, while 245 or a null _colors picks BrandLightIcon. Bg must be a
                // SolidColorBrush for the cast to work.
                return _colors != null && ((SolidColorBrush)_colors.Bg).Color.R < 100 ? BrandDarkIcon : BrandLightIcon;
            }

            /// <summary>
            /// This is a plain CLR wrapper over a dependency property. WPF bindings call GetValue
            /// and SetValue directly, so any logic added here would be skipped by them.
            /// </summary>
            public bool ShowInlineNumber
            {
                get => (bool)GetValue(ShowInlineNumberProperty);
                set => SetValue(ShowInlineNumberProperty, value);
            }

            // 工作台壳：顶部标题栏 + 左侧导航 + 右侧圆角正文区(台账)。
            private DockPanel BuildWorkbenchShell()
            {
                // Shared UI, the search delay and the native frame are set up before any control
                // is created, because the controls below rely on them.
                InstallSharedUi();
                ConfigureSearchDelay();
                InstallNativeFrame(this);
                var root = new DockPanel();
                // SetResourceReference binds to the resource by key, so switching themes recolors
                // the surface without rebuilding the tree.
                root.SetResourceReference(Panel.BackgroundProperty, "Input");
                Content = root;
                var topBar = BuildWorkbenchCaption();
                DockPanel.SetDock(topBar, Dock.Top);
                root.Children.Add(topBar);

                // LastChildFill is off so the help and settings buttons docked at the bottom stay
                // at the bottom. Without it, the last added child would stretch over the rail.
                var rail = new DockPanel { LastChildFill = false, Width = 56 };
                rail.SetResourceReference(Panel.BackgroundProperty, "Input");
                DockPanel.SetDock(rail, Dock.Left);
                root.Children.Add(rail);
                var nav = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
                DockPanel.SetDock(nav, Dock.Top);
                rail.Children.Add(nav);
                // The ledger entry is the current page, so clicking it only moves focus to the
                // table.
                var activeLedger = NavButton("专利台账", "M3,3 L21,3 21,21 3,21 Z M3,9 L21,9 M9,9 L9,21", () => _table.Focus());
                activeLedger.Tag = "nav-selected";
                var ledgerRow = new Grid();
                ledgerRow.Children.Add(activeLedger);
                // The 3-pixel accent bar overlays the left edge of the selected button in the same
                // Grid cell. Its bottom margin of 8 raises it 4 units above the cell's centre.
                var activeIndicator = new Border { Width = 3, Height = 18, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(1.5) };
                activeIndicator.SetResourceReference(Border.BackgroundProperty, "Accent");
                ledgerRow.Children.Add(activeIndicator);
                nav.Children.Add(ledgerRow);
                nav.Children.Add(NavButton("查询任务", "M4,4 L20,4 20,20 4,20 Z M8,9 L17,9 M8,14 L17,14", () => ShowQueryTasks()));
                nav.Children.Add(NavButton("统计分析", "M4,3 L4,21 22,21 M9,17 L9,12 M14,17 L14,7 M19,17 L19,3", () => ShowAnalytics()));
                var settings = NavButton("设置", "M4,6 L20,6 M4,12 L20,12 M4,18 L20,18 M9,3 L9,9 M16,9 L16,15 M8,15 L8,21", () => EditSettings());
                DockPanel.SetDock(settings, Dock.Bottom);
                rail.Children.Add(settings);
                // This button is created with an empty path, and its content is then replaced by
                // the shared help icon.
                var help = NavButton("帮助", "", ShowHelp);
                help.Content = UiIcon("help", 20);
                // Help is docked at the bottom after settings, so DockPanel stacks it directly
                // above the settings button.
                DockPanel.SetDock(help, Dock.Bottom);
                rail.Children.Add(help);

                var content = new DockPanel { Margin = new Thickness(10, 10, 14, 10) };
                // Only the top-left corner is rounded. As the last child of root, the page fills
                // whatever the top bar and the rail leave.
                var page = new Border
                {
                    CornerRadius = new CornerRadius(14, 0, 0, 0),
                    Child = content
                };
                page.SetResourceReference(Border.BackgroundProperty, "Bg");
                root.Children.Add(page);

                // 头部工具带: 左搜索框 + 右 添加/核查/更多
                var header = new Grid { Height = 36, Margin = new Thickness(0, 0, 0, 8) };
                _ledgerHeader = header;
                DockPanel.SetDock(header, Dock.Top);
                content.Children.Add(header);
                // Three columns: the search box at 300 (clamped to 180–340), an empty star column
                // as spacer, and an auto-sized tool column.
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300), MinWidth = 180, MaxWidth = 340 });
                header.ColumnDefinitions.Add(new ColumnDefinition());
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var tools = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0)
                };
                _headerTools = tools;
                Grid.SetColumn(tools, 2);
                header.Children.Add(tools);
                var add = WorkbenchButton("添加专利", "primary", (_, _) => AddPatent());
                add.Height = 34;
                add.Content = IconLabel("添加专利", "plus");
                tools.Children.Add(add);
                tools.Children.Add(BuildSmartQueryButton());
                var query = WorkbenchButton("核查选中", "ghost", async (_, _) => await QuerySelectedAsync(false));
                query.Content = IconLabel("核查选中", "scan");
                query.ToolTip = "立即核查选中专利，忽略缓存、刷新周期及本地筛选规则";
                tools.Children.Add(query);
                // Checks exactly the rows currently in _rowView, so the current search and filters
                // decide which application numbers are queried.
                var checkFiltered = WorkbenchButton("核查筛选", "ghost", async (_, _) => await StartQueryAsync(OfficialQueryMode.All, _rowView.Cast<PatentRow>().Select(r => r.ApplicationNumber).ToArray(), false, false));
                checkFiltered.Content = IconLabel("核查筛选", "filter");
                tools.Children.Add(checkFiltered);
                var more = MenuButton("更多", m =>
                {
                    AddMenu(m, "导入 CSV", ImportCsv);
                    AddMenu(m, "导出全部", ExportCsv);
                    AddMenu(m, "导出当前筛选", ExportFilteredLedger);
                    AddMenu(m, "备份与恢复", () => ShowBackupCenter());
                    m.Items.Add(new Separator());
                    AddMenu(m, "统计分析", ShowAnalytics);
                    AddMenu(m, "管理列与视图", ManageColumns);
                    AddMenu(m, "恢复推荐布局", () => ApplyViewPreset("标准"));
                    AddMenu(m, "切换主题", CycleTheme);
                    AddMenu(m, "刷新本地台账 · F5", async () => await LoadLocalAsync());
                });
                MakeWorkbenchRole(more, "icon");
                more.Content = UiIcon("more", 18);
                more.Width = 36;
                more.ToolTip = "更多操作";
                tools.Children.Add(more);
                _themeButton = MakeButton("主题", false, (_, _) => CycleTheme());
                tools.Children.Add(BuildLikeArea());

                // 红色错误行，折叠时不占高度。
                _likeError.Visibility = Visibility.Collapsed;
                _likeError.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
                DockPanel.SetDock(_likeError, Dock.Top);
                content.Children.Add(_likeError);

                // 筛选行: 左 * 快捷按钮条与 token 胶囊 + 右 Auto 视图菜单 + 更多筛选 + 清除
                _filterRow = new Grid { Height = 36, Margin = new Thickness(0, 0, 0, 8) };
                DockPanel.SetDock(_filterRow, Dock.Top);
                content.Children.Add(_filterRow);
                _filterRow.ColumnDefinitions.Add(new ColumnDefinition());
                _filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var actionStack = new StackPanel { Orientation = Orientation.Horizontal };
                Grid.SetColumn(actionStack, 1);
                _filterRow.Children.Add(actionStack);
                var columns = MenuButton("视图", m =>
                {
                    AddMenu(m, "推荐费用视图", () => ApplyViewPreset("标准"));
                    AddMenu(m, "权利人和申请人", ApplyPartyView);
                    AddMenu(m, "管理列与顺序", ManageColumns);
                    AddSavedViewsToMenu(m);
                    m.Items.Add(new Separator());
                    // Each density sets its own row height (42 or 38) and schedules a layout save,
                    // so the choice persists with the layout.
                    AddMenu(m, "标准行距", () => { _tableDensity = "standard"; _table.RowHeight = 42; ScheduleLayoutSave(); });
                    AddMenu(m, "紧凑行距", () => { _tableDensity = "compact"; _table.RowHeight = 38; ScheduleLayoutSave(); });
                });
                MakeWorkbenchRole(columns, "icon");
                columns.Width = 32;
                columns.Content = UiIcon("columns", 18);
                columns.ToolTip = "视图与列 · 权利人 / 申请人";
                actionStack.Children.Add(columns);
                // The real handler is added on the next lines, because a lambda in the variable's
                // own initializer cannot capture moreFilters before it is assigned.
                var moreFilters = WorkbenchButton("更多筛选", "ghost", (_, _) => { });
                moreFilters.Content = IconLabel("更多筛选", "down");
                moreFilters.Click += (_, _) => ShowAdvancedFilters(moreFilters);
                actionStack.Children.Add(moreFilters);
                _clearFilters = WorkbenchButton("", "icon", (_, _) => ClearLedgerFilters());
                _clearFilters.Content = UiIcon("close", 18);
                _clearFilters.ToolTip = "清除筛选";
                _clearFilters.Width = 32;
                actionStack.Children.Add(_clearFilters);

                // 搜索框: 左图标 + 右清除按钮
                var searchWrap = new Grid { Height = 36, Margin = new Thickness(0, 0, 12, 0) };
                header.Children.Add(searchWrap);
                // An empty style replaces any implicit TextBox style, so the padding, height and
                // font set here take full effect.
                _search.Style = new Style(typeof(TextBox));
                _search.Height = 36;
                _search.MinHeight = 36;
                // The left padding of 32 leaves room for the search icon, which has an 11 margin
                // and a width of 16. The placeholder margin of 33 lines up with where typed text
                // begins.
                _search.Padding = new Thickness(32, 0, 10, 0);
                _search.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                _search.FontSize = 13;
                _search.Margin = new Thickness(0, 0, 0, 0);
                searchWrap.Children.Add(_search);
                var icon = UiIcon("search", 16, "Muted");
                icon.Margin = new Thickness(11, 0, 0, 0);
                icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                searchWrap.Children.Add(icon);
                var placeholder = Txt("搜索专利名称、申请号…", 12.5, false, "Muted");
                placeholder.Margin = new Thickness(33, 0, 8, 0); // 与文字内容区对齐
                placeholder.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                placeholder.IsHitTestVisible = false;
                searchWrap.Children.Add(placeholder);
                // Clearing the text fires TextChanged, which hides this button and queues a
                // refresh. Focus returns to the box so typing can continue.
                var clearSearch = WorkbenchButton("", "icon", (_, _) => { _search.Clear(); _search.Focus(); });
                clearSearch.Content = UiIcon("close", 14, "Muted");
                clearSearch.Width = 28;
                clearSearch.Height = 28;
                clearSearch.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                clearSearch.Margin = new Thickness(0, 0, 4, 0);
                clearSearch.ToolTip = "清除搜索";
                System.Windows.Automation.AutomationProperties.SetName(clearSearch, "清除搜索");
                searchWrap.Children.Add(clearSearch);
                // This replaces the earlier padding. The right padding of 34 keeps text clear of
                // the 28-wide button and its 4 margin.
                _search.Padding = new Thickness(32, 0, 34, 0);
                // The placeholder shows only while the box is empty and unfocused. The clear
                // button shows whenever there is text, focused or not.
                Action updatePlaceholder = () =>
                {
                    placeholder.Visibility = string.IsNullOrEmpty(_search.Text) && !_search.IsKeyboardFocusWithin
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    clearSearch.Visibility = string.IsNullOrEmpty(_search.Text)
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                };
                // Called once so the initial state is right before any event fires.
                updatePlaceholder();
                _search.GotKeyboardFocus += (_, _) => updatePlaceholder();
                _search.LostKeyboardFocus += (_, _) => updatePlaceholder();
                // 详细条件收进“更多筛选”菜单：快捷天数、token 和清除按钮足够在折叠列宽内显示，
                // 不再为隐藏的下拉框保留一整列空白。
                _search.ToolTip = "名称、申请号、权利人、申请人、发明人、备注 · Ctrl+F";
                _search.TextChanged += (_, _) =>
                {
                    updatePlaceholder();
                    // While _loadingFilters is set, text changes made in code update the visuals
                    // but do not queue a search refresh.
                    if (!_loadingFilters) QueueSearchRefresh();
                };

                // 快捷筛选: 天数按钮条 + 添加按钮 + token 胶囊，可横向滚动
                var quickStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                // Hidden, unlike Disabled, still lets content scroll horizontally without a
                // visible bar. Disabling vertical scrolling keeps the strip at the row's height.
                var stripScroll = new ScrollViewer
                {
                    Content = quickStack,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
                // Turns the vertical wheel into horizontal scrolling: a wheel-up delta of 120
                // moves the strip 120 units left. Marking the event handled keeps outer scroll
                // viewers from also scrolling.
                stripScroll.PreviewMouseWheel += (_, e) => { stripScroll.ScrollToHorizontalOffset(stripScroll.HorizontalOffset - e.Delta); e.Handled = true; };
                _filterRow.Children.Add(stripScroll);
                var strip = new StackPanel { Orientation = Orientation.Horizontal };
                quickStack.Children.Add(strip);
                _shortcutStrip = strip;
                _shortcutScroll = stripScroll;
                _addShortcut = DetailIcon("plus", "添加天数按钮", (_, _) => ShowDeadlineEditor());
                // The add button starts disabled, and RenderQuickShortcuts then fills the strip
                // with the shortcut buttons.
                _addShortcut.IsEnabled = false;
                quickStack.Children.Add(_addShortcut);
                RenderQuickShortcuts();
                _filterSummary.Margin = new Thickness(8, 0, 8, 0);
                // Capped at 120 with ellipsis trimming, so a long summary cannot push the view and
                // clear buttons out of the auto column.
                _filterSummary.MaxWidth = 120;
                _filterSummary.FontSize = 11.5;
                _filterSummary.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                _filterSummary.TextTrimming = TextTrimming.CharacterEllipsis;
                _filterSummary.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                actionStack.Children.Add(_filterSummary);
                quickStack.Children.Add(_filterTokens);

                // 扩展筛选行（类型/归属/缴费节点），默认折叠。
                _extraFilters = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
                DockPanel.SetDock(_extraFilters, Dock.Top);
                content.Children.Add(_extraFilters);
                // These combos re-render rows on selection change unless filters are being loaded.
                // The handlers are added on every call, so building the shell twice would render
                // twice per change.
                foreach (var combo in new[] { _typeFilter, _ownerFilter, _paymentFilter })
                {
                    combo.MinWidth = 140;
                    combo.MaxWidth = 260;
                    combo.Margin = new Thickness(0, 0, 8, 8);
                    combo.SelectionChanged += (_, _) => { if (!_loadingFilters) RenderRows(); };
                    _extraFilters.Children.Add(combo);
                }

                // The progress panel docks at the bottom before the batch bar, so the batch bar
                // sits above it.
                var bottom = new StackPanel();
                DockPanel.SetDock(bottom, Dock.Bottom);
                content.Children.Add(bottom);
                bottom.Children.Add(BuildQueryProgressBar());
                _status.TextWrapping = TextWrapping.NoWrap;
                _status.Visibility = Visibility.Collapsed;
                _status.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                _batchBar.Visibility = Visibility.Collapsed;
                _batchBar.Orientation = Orientation.Horizontal;
                _batchBar.Margin = new Thickness(0, 8, 0, 0);
                DockPanel.SetDock(_batchBar, Dock.Bottom);
                content.Children.Add(_batchBar);
                // These handlers are added on every call as well. Each resize refits the drawer,
                // the selection and filter overflow, and the stored window size.
                SizeChanged += (_, _) => { ResizeDrawer(); UpdateSelectionOverflow(); UpdateFilterOverflow(); RememberWindowSize(); };
                StateChanged += (_, _) => RememberWindowSize();
                // content is returned with the top and bottom bands in place. With LastChildFill
                // on by default, the next child added to it fills the space between them.
                return content;
            }

            /// <summary>
            /// The header needs no layout work of its own beyond recomputing the filter overflow.
            /// </summary>
            private void UpdateHeaderLayout()
            {
                UpdateFilterOverflow();
            }

            /// <summary>
            /// A valid key is a positive unsigned integer followed by "天内". For example, "30天内"
            /// gives the substring "30", so days is 30 and the result is true. "0天内" parses but
            /// fails days &gt; 0, "天内" leaves an empty substring, and "-5天内" or " 7天内" fail because
            /// NumberStyles.None allows no sign or whitespace. An overflowing number fails to parse
            /// as well.
            /// </summary>
            private static bool TryDeadlineFilter(string key, out int days)
            {
                // days is set before the short-circuit, so it is 0 whenever the key is null or has
                // the wrong suffix.
                days = 0;
                return key != null && key.EndsWith("天内", StringComparison.Ordinal) &&
                    int.TryParse(key.Substring(0, key.Length - 2), NumberStyles.None,
                        CultureInfo.InvariantCulture, out days) && days > 0;
            }
        }
    }
}
