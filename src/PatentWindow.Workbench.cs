/*
 * Builds the patent-fee workbench window in code and supplies its brand icon. LoadBrandGeometry
 * parses and transforms two vector shapes. CreateBrandIcon paints them with one brush into a
 * frozen image on a fixed 1254×1254 canvas, and LoadWorkbenchIcon picks the dark or light variant
 * from the background color. BuildWorkbenchShell sets up shared UI and the native frame, then
 * assembles the caption bar, the navigation rail and a rounded content page holding header, filter
 * rows, extra filters and bottom bands. It keeps the key controls in fields and wires their events
 * to handlers elsewhere in the partial class. TryDeadlineFilter parses quick-filter keys of the
 * form "N天内". The caption bar, the shared implicit styles, the WindowChrome frame, the workbench
 * button roles, the day shortcut strip and the help page are built here as well.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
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
                // BrandDarkIcon, while 245 or a null _colors picks BrandLightIcon.
                return _colors != null && _colors.Bg.Color.R < 100 ? BrandDarkIcon : BrandLightIcon;
            }

            private static Geometry[] _brandGeometry;
            private static ImageSource _brandDarkIcon;
            private static ImageSource _brandLightIcon;

            /// <summary>
            /// The two brand shapes of LoadBrandGeometry, loaded on first use and then shared by
            /// both icons.
            /// </summary>
            private static IEnumerable<Geometry> BrandGeometry
            {
                get { return _brandGeometry ?? (_brandGeometry = LoadBrandGeometry()); }
            }

            /// <summary>
            /// The icon for a dark background is painted in the dark palette's accent and the one
            /// for a light background in the light palette's accent. Each is built once and shared
            /// by every window.
            /// </summary>
            private static ImageSource BrandDarkIcon
            {
                get { return _brandDarkIcon ?? (_brandDarkIcon = CreateBrandIcon(ThemeColors.Brush("#8AA8F8"))); }
            }

            private static ImageSource BrandLightIcon
            {
                get { return _brandLightIcon ?? (_brandLightIcon = CreateBrandIcon(ThemeColors.Brush("#2B50C8"))); }
            }

            public static readonly DependencyProperty ShowInlineNumberProperty = DependencyProperty.Register("ShowInlineNumber", typeof(bool), typeof(PatentWindow), new PropertyMetadata(false));

            /// <summary>
            /// This is a plain CLR wrapper over a dependency property. WPF bindings call GetValue
            /// and SetValue directly, so any logic added here would be skipped by them.
            /// </summary>
            public bool ShowInlineNumber
            {
                get => (bool)GetValue(ShowInlineNumberProperty);
                set => SetValue(ShowInlineNumberProperty, value);
            }

            /// <summary>
            /// The title column shows the application number as an inline badge only while the
            /// separate application number column is hidden, so the number is always on screen
            /// once.
            /// </summary>
            private void UpdateInlineNumber()
            {
                DataGridColumn column = _table.Columns.FirstOrDefault(c => c.SortMemberPath == "ApplicationNumber");
                ShowInlineNumber = column == null || column.Visibility != Visibility.Visible;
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
            /// The caption bar that fills the WindowChrome caption strip: the brand icon and the
            /// title on the left, the six ledger stats of BuildCaptionMetrics beside them, and the
            /// minimize, maximize/restore and close buttons on the right. Free parts of the bar
            /// drag the window and maximize it on double-click through the chrome; only the
            /// buttons, marked hit-test visible in the chrome, take their own clicks.
            /// </summary>
            private FrameworkElement BuildWorkbenchCaption()
            {
                var bar = new DockPanel { Height = 44 };
                bar.SetResourceReference(Panel.BackgroundProperty, "Input");
                var controls = new StackPanel { Orientation = Orientation.Horizontal };
                DockPanel.SetDock(controls, Dock.Right);
                bar.Children.Add(controls);
                Func<string, Action, Button> captionButton = (hint, action) =>
                {
                    var button = WorkbenchButton("", "icon", (_, _) => action());
                    button.Width = 46;
                    button.Height = 44;
                    button.Margin = new Thickness(0);
                    button.ToolTip = hint;
                    System.Windows.Automation.AutomationProperties.SetName(button, hint);
                    WindowChrome.SetIsHitTestVisibleInChrome(button, true);
                    controls.Children.Add(button);
                    return button;
                };
                captionButton("最小化", () => SystemCommands.MinimizeWindow(this)).Content = PathIcon("M6,12 H18", 14);
                var maximize = captionButton("最大化", () =>
                {
                    if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
                    else SystemCommands.MaximizeWindow(this);
                });
                // The glyph and hint follow the window state: a square to maximize, two stacked
                // squares to restore.
                Action showState = () =>
                {
                    bool maximized = WindowState == WindowState.Maximized;
                    maximize.Content = PathIcon(maximized ? "M6,9 H15 V18 H6 Z M9,9 V6 H18 V15 H15" : "M6,6 H18 V18 H6 Z", 14);
                    maximize.ToolTip = maximized ? "还原" : "最大化";
                };
                showState();
                StateChanged += (_, _) => showState();
                captionButton("关闭", Close).Content = UiIcon("close", 16);

                // The icon follows Window.Icon, which RefreshChildThemes swaps with the theme.
                var brand = new Image { Width = 20, Height = 20, Margin = new Thickness(18, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                brand.SetBinding(Image.SourceProperty, new Binding("Icon") { Source = this });
                DockPanel.SetDock(brand, Dock.Left);
                bar.Children.Add(brand);
                var title = Txt(Title, 13, true, "Fg");
                title.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(title, Dock.Left);
                bar.Children.Add(title);
                // The stats are the last child, so they take the room between title and buttons.
                bar.Children.Add(BuildCaptionMetrics());
                return bar;
            }

            /// <summary>
            /// Stores the implicit ListBoxItem, CheckBox, ComboBox and ComboBoxItem styles in the
            /// window resources. Later code reads them back by type (StyleCombo, the column
            /// manager, the column filter popup, FormDialog), and windows and popups that share
            /// these resources get them as well. Every colour is a dynamic resource, so the styles
            /// follow ApplyTheme without being rebuilt.
            /// </summary>
            private void InstallSharedUi()
            {
                // List items: a rounded surface that shows the hover overlay and the selected
                // brush; the selected trigger comes last, so it wins while hovered.
                var itemSurface = new FrameworkElementFactory(typeof(Border), "itemSurface");
                itemSurface.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
                itemSurface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                itemSurface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
                var itemContent = new FrameworkElementFactory(typeof(ContentPresenter));
                itemContent.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
                itemContent.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
                itemSurface.AppendChild(itemContent);
                var itemTemplate = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = itemSurface };
                var itemHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                itemHover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverOverlay"), "itemSurface"));
                itemTemplate.Triggers.Add(itemHover);
                var itemSelected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
                itemSelected.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Selected"), "itemSurface"));
                itemTemplate.Triggers.Add(itemSelected);
                var listItem = new Style(typeof(ListBoxItem));
                listItem.Setters.Add(new Setter(Control.TemplateProperty, itemTemplate));
                listItem.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
                listItem.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Fg")));
                listItem.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
                listItem.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
                listItem.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
                listItem.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, KeyboardFocusStyle()));
                Resources[typeof(ListBoxItem)] = listItem;

                // Check boxes: a 16-unit rounded box that fills with Primary and shows a tick when
                // checked, followed by the content.
                var checkRoot = new FrameworkElementFactory(typeof(StackPanel));
                checkRoot.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
                // A transparent background lets a click on the gap beside the box count too.
                checkRoot.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
                var checkBox = new FrameworkElementFactory(typeof(Border), "checkBox");
                checkBox.SetValue(FrameworkElement.WidthProperty, 16.0);
                checkBox.SetValue(FrameworkElement.HeightProperty, 16.0);
                checkBox.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                checkBox.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
                checkBox.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                checkBox.SetResourceReference(Border.BackgroundProperty, "Input");
                checkBox.SetResourceReference(Border.BorderBrushProperty, "Muted");
                var tick = new FrameworkElementFactory(typeof(Path), "checkMark");
                tick.SetValue(Path.DataProperty, Geometry.Parse("M3,7.5 L6,10.5 11,4.5"));
                tick.SetValue(Shape.StrokeThicknessProperty, 1.8);
                tick.SetResourceReference(Shape.StrokeProperty, "AccentText");
                tick.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
                checkBox.AppendChild(tick);
                checkRoot.AppendChild(checkBox);
                var checkContent = new FrameworkElementFactory(typeof(ContentPresenter));
                checkContent.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
                checkContent.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                checkRoot.AppendChild(checkContent);
                var checkTemplate = new ControlTemplate(typeof(CheckBox)) { VisualTree = checkRoot };
                var checkHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                checkHover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "checkBox"));
                checkTemplate.Triggers.Add(checkHover);
                var checkedState = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
                checkedState.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Primary"), "checkBox"));
                checkedState.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Primary"), "checkBox"));
                checkedState.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "checkMark"));
                checkTemplate.Triggers.Add(checkedState);
                var checkDisabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
                checkDisabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
                checkTemplate.Triggers.Add(checkDisabled);
                var check = new Style(typeof(CheckBox));
                check.Setters.Add(new Setter(Control.TemplateProperty, checkTemplate));
                check.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Fg")));
                check.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
                check.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, KeyboardFocusStyle()));
                Resources[typeof(CheckBox)] = check;

                // Combo boxes: a rounded toggle surface with an arrow, the selected item over it
                // and the drop-down in a popup. The toggle and the popup both follow
                // IsDropDownOpen; Padding leaves room for the arrow on the right.
                var toggleSurface = new FrameworkElementFactory(typeof(Border), "toggleSurface");
                toggleSurface.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                toggleSurface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                toggleSurface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
                toggleSurface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
                var arrow = new FrameworkElementFactory(typeof(Path));
                arrow.SetValue(Path.DataProperty, Geometry.Parse("M0,0 L4,4 8,0"));
                arrow.SetValue(Shape.StrokeThicknessProperty, 1.4);
                arrow.SetResourceReference(Shape.StrokeProperty, "Muted");
                arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
                arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
                toggleSurface.AppendChild(arrow);
                var toggleTemplate = new ControlTemplate(typeof(ToggleButton)) { VisualTree = toggleSurface };
                var toggleHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                toggleHover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "toggleSurface"));
                toggleTemplate.Triggers.Add(toggleHover);
                var toggle = new FrameworkElementFactory(typeof(ToggleButton));
                toggle.SetValue(Control.TemplateProperty, toggleTemplate);
                toggle.SetValue(UIElement.FocusableProperty, false);
                toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
                toggle.SetValue(Control.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                toggle.SetValue(Control.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
                toggle.SetValue(Control.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
                toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
                var site = new FrameworkElementFactory(typeof(ContentPresenter));
                site.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
                site.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemTemplateProperty));
                site.SetValue(ContentPresenter.ContentStringFormatProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemStringFormatProperty));
                site.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
                site.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
                // Clicks pass through the selected item to the toggle underneath.
                site.SetValue(UIElement.IsHitTestVisibleProperty, false);
                var drop = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
                drop.SetValue(Popup.AllowsTransparencyProperty, true);
                drop.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
                drop.SetValue(UIElement.FocusableProperty, false);
                drop.SetBinding(Popup.IsOpenProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent });
                var dropSurface = new FrameworkElementFactory(typeof(Border));
                dropSurface.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                dropSurface.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                dropSurface.SetValue(Border.PaddingProperty, new Thickness(4));
                dropSurface.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
                dropSurface.SetResourceReference(Border.BackgroundProperty, "Input");
                dropSurface.SetResourceReference(Border.BorderBrushProperty, "Line");
                dropSurface.SetBinding(FrameworkElement.MinWidthProperty, new Binding("ActualWidth") { RelativeSource = RelativeSource.TemplatedParent });
                dropSurface.SetBinding(FrameworkElement.MaxHeightProperty, new Binding("MaxDropDownHeight") { RelativeSource = RelativeSource.TemplatedParent });
                var dropScroll = new FrameworkElementFactory(typeof(ScrollViewer));
                dropScroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
                var dropItems = new FrameworkElementFactory(typeof(ItemsPresenter));
                dropItems.SetValue(KeyboardNavigation.DirectionalNavigationProperty, KeyboardNavigationMode.Contained);
                dropScroll.AppendChild(dropItems);
                dropSurface.AppendChild(dropScroll);
                drop.AppendChild(dropSurface);
                var comboRoot = new FrameworkElementFactory(typeof(Grid));
                comboRoot.AppendChild(toggle);
                comboRoot.AppendChild(site);
                comboRoot.AppendChild(drop);
                var comboTemplate = new ControlTemplate(typeof(ComboBox)) { VisualTree = comboRoot };
                var comboDisabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
                comboDisabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
                comboTemplate.Triggers.Add(comboDisabled);
                var combo = new Style(typeof(ComboBox));
                combo.Setters.Add(new Setter(Control.TemplateProperty, comboTemplate));
                combo.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Input")));
                combo.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Fg")));
                combo.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("Line")));
                combo.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
                combo.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 0, 30, 0)));
                combo.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
                combo.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
                Resources[typeof(ComboBox)] = combo;

                // Combo items: a rounded surface bound to Background, which the highlighted
                // trigger (here and in StyleCombo's derived style) switches to Selected.
                var comboItemSurface = new FrameworkElementFactory(typeof(Border));
                comboItemSurface.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
                comboItemSurface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                comboItemSurface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
                var comboItemContent = new FrameworkElementFactory(typeof(ContentPresenter));
                comboItemContent.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
                comboItemSurface.AppendChild(comboItemContent);
                var comboItem = new Style(typeof(ComboBoxItem));
                comboItem.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ComboBoxItem)) { VisualTree = comboItemSurface }));
                comboItem.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
                comboItem.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Fg")));
                comboItem.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 6, 10, 6)));
                comboItem.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
                var comboItemHighlighted = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
                comboItemHighlighted.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Selected")));
                comboItem.Triggers.Add(comboItemHighlighted);
                Resources[typeof(ComboBoxItem)] = comboItem;
            }

            /// <summary>
            /// Replaces the system caption with the window's own caption bar. WindowChrome keeps
            /// the native resize border, snapping and caption dragging, while the client area
            /// covers the 44-unit caption strip that BuildWorkbenchCaption fills. A maximized
            /// window hangs its frame past the screen edges, so while maximized the content gets a
            /// margin of that frame: the resize border plus the 4-unit padded border.
            /// </summary>
            private static void InstallNativeFrame(Window window)
            {
                WindowChrome.SetWindowChrome(window, new WindowChrome
                {
                    CaptionHeight = 44,
                    ResizeBorderThickness = new Thickness(6),
                    GlassFrameThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(0),
                    UseAeroCaptionButtons = false
                });
                // Content is read when the event fires, since the caller assigns it afterwards.
                EventHandler fitFrame = (_, _) =>
                {
                    var root = window.Content as FrameworkElement;
                    if (root == null) return;
                    Thickness frame = SystemParameters.WindowResizeBorderThickness;
                    root.Margin = window.WindowState == WindowState.Maximized
                        ? new Thickness(frame.Left + 4, frame.Top + 4, frame.Right + 4, frame.Bottom + 4)
                        : new Thickness(0);
                };
                window.StateChanged += fitFrame;
                // A window restored as maximized before it is shown gets its margin on first
                // display.
                window.SourceInitialized += fitFrame;
            }

            /// <summary>
            /// A MakeButton button in a workbench role ("primary", "ghost" or "icon"). It is 34
            /// units high with no bottom margin, so it sits centred in the 36-unit header and
            /// filter rows; an icon button is square. Callers adjust the size afterwards.
            /// </summary>
            private Button WorkbenchButton(string text, string role, RoutedEventHandler click)
            {
                var button = MakeButton(text, role == "primary", click);
                MakeWorkbenchRole(button, role);
                button.Height = 34;
                button.Margin = new Thickness(0, 0, 6, 0);
                if (role == "icon")
                {
                    button.Width = 34;
                    button.Padding = new Thickness(6);
                }
                else if (role == "ghost") button.Padding = new Thickness(10, 0, 10, 0);
                return button;
            }

            /// <summary>
            /// Sets the role in Tag, where ApplyTheme reads it on every theme change, and applies
            /// the same colours at once when a palette exists. "ghost", "icon" and "chip" buttons
            /// are transparent, "nav-selected" uses the Selected background and Accent text,
            /// "primary" the Primary colours, and any other role the Card background. Only
            /// "secondary" keeps a border. Calling it again switches the role, which is how the
            /// quick filters and stats show the active filter.
            /// </summary>
            private void MakeWorkbenchRole(Button button, string role)
            {
                button.Tag = role;
                button.MinHeight = 0;
                button.BorderThickness = new Thickness(role == "secondary" ? 1 : 0);
                if (role == "ghost" || role == "icon" || role == "chip") button.MinWidth = 0;
                if (_colors == null) return;
                button.Background = role == "primary" ? _colors.Primary : role == "nav-selected" ? _colors.Selected : role == "ghost" || role == "icon" || role == "chip" ? Brushes.Transparent : _colors.Card;
                button.Foreground = role == "primary" ? _colors.AccentText : role == "nav-selected" ? _colors.Accent : _colors.Fg;
                button.BorderBrush = _colors.Line;
            }

            /// <summary>
            /// A button that builds a fresh context menu on every click and opens it below itself,
            /// so the items reflect the state at the moment of the click. The menu shares the
            /// window resources, so the AddMenu items and the theme references resolve in its
            /// popup.
            /// </summary>
            private Button MenuButton(string text, Action<ContextMenu> build)
            {
                Button button = null;
                button = MakeButton(text, false, (_, _) =>
                {
                    var menu = new ContextMenu { Resources = Resources, PlacementTarget = button, Placement = PlacementMode.Bottom };
                    menu.SetResourceReference(Control.BackgroundProperty, "Input");
                    menu.SetResourceReference(Control.ForegroundProperty, "Fg");
                    build(menu);
                    menu.IsOpen = true;
                });
                button.Content = IconLabel(text, "down");
                return button;
            }

            /// <summary>
            /// An icon-only button for the 56-unit rail; the label is its tooltip and automation
            /// name. The path data is drawn like UiIcon's glyphs and stroked in the button's
            /// foreground, so the "nav-selected" role recolours it.
            /// </summary>
            private Button NavButton(string label, string pathData, Action action)
            {
                var button = WorkbenchButton("", "ghost", (_, _) => action());
                button.Content = PathIcon(pathData, 20);
                button.Width = 40;
                button.Height = 40;
                button.Padding = new Thickness(0);
                button.Margin = new Thickness(8, 2, 8, 2);
                button.ToolTip = label;
                System.Windows.Automation.AutomationProperties.SetName(button, label);
                return button;
            }

            /// <summary>
            /// Draws path data on the same 24-unit canvas and with the same round stroke as UiIcon,
            /// for glyphs that are not among UiIcon's keys. The stroke follows the Foreground of
            /// the nearest Control. Empty data gives an empty icon.
            /// </summary>
            private static FrameworkElement PathIcon(string data, double size)
            {
                var path = new Path { Data = string.IsNullOrEmpty(data) ? Geometry.Empty : Geometry.Parse(data), StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
                path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
                var canvas = new Canvas { Width = 24, Height = 24 };
                canvas.Children.Add(path);
                return new Viewbox { Width = size, Height = size, Child = canvas, Stretch = Stretch.Uniform, IsHitTestVisible = false };
            }

            /// <summary>
            /// Each tick of the search delay stops the timer and refreshes the rows once, so a
            /// burst of keystrokes ends in a single refresh 150 ms after the last one. Closing the
            /// window drops a pending tick.
            /// </summary>
            private void ConfigureSearchDelay()
            {
                _searchDelay.Tick += (_, _) =>
                {
                    _searchDelay.Stop();
                    if (!_closed) RefreshFilteredRows();
                };
                Closed += (_, _) => _searchDelay.Stop();
            }

            /// <summary>
            /// Restarting the timer moves the pending refresh to 150 ms after this keystroke.
            /// </summary>
            private void QueueSearchRefresh()
            {
                _searchDelay.Stop();
                _searchDelay.Start();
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

            /// <summary>
            /// The strip holds at most this many day shortcuts; the add button is disabled at the
            /// limit.
            /// </summary>
            private const int MaxQuickShortcuts = 8;

            /// <summary>
            /// The day shortcuts a new ledger starts with, one per default risk band (7, 30 and 90
            /// days). A fresh array on every read, so the copy in _quickFilterOrder is the only
            /// one that changes.
            /// </summary>
            private static IEnumerable<string> DefaultQuickFilters
            {
                get { return new[] { "7天内", "30天内", "90天内" }; }
            }

            /// <summary>
            /// Rebuilds the day shortcut strip from _quickFilterOrder and keeps each button in
            /// _quickFilters under its key. The active quick filter is drawn selected, and clicking
            /// it again returns to 全部. A shortcut's context menu moves it left or right or deletes
            /// it; each change is saved with the layout. The add button stays enabled below
            /// MaxQuickShortcuts.
            /// </summary>
            private void RenderQuickShortcuts()
            {
                if (_shortcutStrip == null) return;
                foreach (Button old in _quickFilters.Values) _buttons.Remove(old);
                _quickFilters.Clear();
                _shortcutStrip.Children.Clear();
                foreach (string item in _quickFilterOrder)
                {
                    string key = item;
                    var button = WorkbenchButton(key, key == _quickFilter ? "nav-selected" : "ghost", (_, _) => SetQuickFilter(_quickFilter == key ? "全部" : key));
                    button.Height = 28;
                    button.Margin = new Thickness(0, 0, 4, 0);
                    button.ToolTip = "截止日在" + key + "的待缴专利 · 再次点击取消 · 右键调整";
                    // Moving past either end does nothing.
                    Action<int> move = offset =>
                    {
                        int from = _quickFilterOrder.IndexOf(key), to = from + offset;
                        if (from < 0 || to < 0 || to >= _quickFilterOrder.Count) return;
                        _quickFilterOrder.RemoveAt(from);
                        _quickFilterOrder.Insert(to, key);
                        RenderQuickShortcuts();
                        ScheduleLayoutSave();
                    };
                    var menu = new ContextMenu { Resources = Resources };
                    menu.SetResourceReference(Control.BackgroundProperty, "Input");
                    menu.SetResourceReference(Control.ForegroundProperty, "Fg");
                    AddMenu(menu, "左移", () => move(-1));
                    AddMenu(menu, "右移", () => move(1));
                    AddMenu(menu, "删除此按钮", () =>
                    {
                        _quickFilterOrder.Remove(key);
                        RenderQuickShortcuts();
                        ScheduleLayoutSave();
                    });
                    button.ContextMenu = menu;
                    _quickFilters[key] = button;
                    _shortcutStrip.Children.Add(button);
                }
                if (_addShortcut != null) _addShortcut.IsEnabled = _quickFilterOrder.Count < MaxQuickShortcuts;
            }

            /// <summary>
            /// Asks for a day count and appends its "N天内" shortcut to the strip; the new order is
            /// saved with the layout. A count outside 1–3650 or one the strip already has keeps
            /// the dialog open with a message.
            /// </summary>
            private void ShowDeadlineEditor()
            {
                if (_quickFilterOrder.Count >= MaxQuickShortcuts) return;
                FormDialog dialog = NewDialog("添加天数按钮");
                dialog.AddText("days", "截止日在多少天内（1–3650）", "");
                dialog.AddInfo("当前按钮：" + (_quickFilterOrder.Count == 0 ? "无" : string.Join("、", _quickFilterOrder)) + "。右键天数按钮可左移、右移或删除。");
                string key = null;
                dialog.Validate = form =>
                {
                    int days;
                    if (!int.TryParse(form.Value("days").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out days) || days < 1 || days > 3650) return "请输入 1–3650 之间的整数天数。";
                    key = days.ToString(CultureInfo.InvariantCulture) + "天内";
                    return _quickFilterOrder.Contains(key) ? "已有“" + key + "”按钮。" : null;
                };
                if (dialog.ShowDialog() != true) return;
                _quickFilterOrder.Add(key);
                RenderQuickShortcuts();
                ScheduleLayoutSave();
            }

            /// <summary>
            /// A plain help page in an auxiliary window: what the rail, the caption stats, the
            /// tools and menus, the filter row, the table and the drawer do. Escape closes it.
            /// </summary>
            private void ShowHelp()
            {
                Window window = AuxiliaryWindow("帮助", 680, 720);
                var page = new StackPanel { Margin = new Thickness(24, 18, 24, 24) };
                window.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
                Action<string> section = text =>
                {
                    var heading = Txt(text, 14, true, "Fg");
                    heading.Margin = new Thickness(0, page.Children.Count == 0 ? 0 : 16, 0, 6);
                    page.Children.Add(heading);
                };
                section("左侧导航");
                AddDetailLine(page, "专利台账", "当前页面，点击回到台账表格。");
                AddDetailLine(page, "查询任务", "官网核查的任务队列、失败记录与请求日志；可继续、暂停、取消或重试失败项。");
                AddDetailLine(page, "统计分析", "按月到期、专利类型、权利人，以及资料完整度与官网付款记录。");
                AddDetailLine(page, "帮助", "本页。");
                AddDetailLine(page, "设置", "官网账号、智能核查与高级设置（请求间隔、超时、诊断）。备份在“更多 → 备份与恢复”。");
                section("标题栏统计");
                AddDetailLine(page, "统计", "总数、30天内、已逾期、待核实、年费与滞纳金均按全部台账计算，点击即按该条件筛选。");
                section("工具栏");
                AddDetailLine(page, "搜索", "按专利名称、申请号、权利人、申请人、发明人和备注搜索（Ctrl+F）。");
                AddDetailLine(page, "添加专利", "粘贴一个或多行申请号添加并查询，也可从申请人提取或从 CSV 导入（Ctrl+N）。");
                AddDetailLine(page, "智能核查", "核查需要更新的专利；右侧箭头可选择优先高风险、当前筛选、选中专利、快速核查费用，或查看查询任务、重试失败项。");
                AddDetailLine(page, "核查选中", "立即核查选中专利，忽略缓存、刷新周期及本地筛选规则。");
                AddDetailLine(page, "核查筛选", "核查当前搜索与筛选结果中的全部专利。");
                AddDetailLine(page, "更多", "导入 CSV、导出全部、导出当前筛选、备份与恢复、统计分析、管理列与视图、恢复推荐布局、切换主题、刷新本地台账（F5）。");
                section("筛选行");
                AddDetailLine(page, "天数按钮", "只看截止日在 N 天内的待缴专利，再次点击取消。＋ 添加天数按钮；右键按钮可左移、右移或删除。");
                AddDetailLine(page, "条件胶囊", "每个生效的条件显示为一个胶囊，点击即移除该条件。");
                AddDetailLine(page, "视图", "推荐费用视图、权利人和申请人、管理列与顺序、保存与切换我的布局、标准或紧凑行距。");
                AddDetailLine(page, "更多筛选", "按状态筛选（待缴、滞纳金、已逾期、待核实、本期已缴、不再续费、已归档），显示类型、权利人与缴费状态下拉筛选，添加天数按钮。");
                AddDetailLine(page, "清除", "右侧 × 一次清除搜索和全部筛选。");
                AddDetailLine(page, "表头", "点击列标题排序；列标题旁的按钮按值筛选该列。");
                section("台账与详情");
                AddDetailLine(page, "详情", "双击或回车打开右侧详情，Esc 收起。详情可固定在右侧并拖动宽度，展开按钮打开完整详情。");
                AddDetailLine(page, "右键菜单", "查看详情、登记缴费、核查、查看最近失败原因、编辑资料、复制申请号、打开官网、关联票据、续费决定、归档、删除（Delete）。");
                AddDetailLine(page, "选择栏", "选中多件时底部出现选择栏：批量核查、批量续费决定、批量归档、导出选中。");
                AddDetailLine(page, "查询进度", "底部显示当前官网核查进度，点击状态查看任务详情与失败记录。");
                section("说明");
                AddDetailLine(page, "期限", "标“预计”的截止日按申请日推算；金额与缴费情况以官网为准。");
                window.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) window.Close(); };
                window.Show();
            }
        }
    }
}
