/*
 * Resumes, cancels and pauses official-site query jobs through `_coordinator`, retries their
 * logins and opens the blocked account's official page, and turns saved
 * official results and penalty tiers into summary text. It also holds the small parsing, matching
 * and formatting helpers the window uses, and switches themes. `_refreshing` and `_diagnosing`
 * gate the query actions, and `_closed` is checked after every await before the UI is touched. The
 * theme path runs `CycleTheme`, then `ApplyTheme`. `ApplyTheme` writes brushes into the window
 * resources and rebuilds the grid, row, cell and header styles. Controls made by `Card`, `Txt` and
 * `MakeButton` pick up those colours through resource references or the `_buttons` list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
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
            /// Resumes the current query job and reports how it ended. `_refreshing` stays set from
            /// the guard until the finally block, so the progress display is refreshed on success,
            /// failure or close alike.
            /// </summary>
            async Task ResumeQueryAsync()
            {
                // A second call while a resume is already running returns at once, so only one
                // `ResumeAsync` is ever in flight from this window.
                if (_coordinator == null || _refreshing) return;
                if (_diagnosing) { SetStatus("正在观察官网手动请求，请先完成观察再继续任务。", false); return; }
                _refreshing = true;
                try
                {
                    var progress = _coordinator.GetProgress();
                    // Settings are read fresh on each resume, so a change to `AutoLoginRecovery`
                    // takes effect on the next click without reopening the window.
                    bool recoverableBlock = OfficialLoginStates.CanResumeAutomatically(
                        progress.BlockReason,
                        _coordinator.LoadSettings().AutoLoginRecovery);
                    // The argument is true only for a blocked job whose reason cannot be cleared
                    // automatically. A paused job passes false, and so does a blocked job whose
                    // reason is recoverable.
                    var result = await _coordinator.ResumeAsync(progress.Status == "blocked" && !recoverableBlock);
                    // The window may have been closed during the await, so nothing is reloaded or
                    // shown after that.
                    if (!_closed)
                    {
                        // Records saved by the resumed run are reloaded before the session
                        // diagnostic is set from the final status. Any status other than blocked,
                        // paused or cancelled clears the diagnostic to empty.
                        await LoadLocalAsync();
                        _sessionDiagnostic = QuerySessionText(result);
                    }
                }
                catch (Exception exception) { if (!_closed) SetStatus(KnownQueryError(exception), true); }
                finally { _refreshing = false; if (!_closed) UpdateQueryProgress(); }
            }

            /// <summary>
            /// The session diagnostic for a run's final status, shared by resume and re-login.
            /// </summary>
            static string QuerySessionText(OfficialQueryProgress result)
            {
                return result.Status == "blocked"
                    ? QueryBlockedText(result.BlockReason)
                    : result.Status == "paused"
                        ? "查询任务已暂停；已完成的记录已保存。"
                        : result.Status == "cancelled"
                            ? "查询任务已取消；已完成的记录已保存。"
                            : "";
            }

            /// <summary>
            /// `Cancel` runs on a pool thread so the UI thread stays responsive while the
            /// coordinator stops. It does not check `_refreshing`, so it can be used while a resume
            /// is still in flight.
            /// </summary>
            async Task CancelQueryAsync()
            {
                if (_coordinator == null) return;
                try { await Task.Run(() => _coordinator.Cancel()); }
                catch { SetStatus("取消任务失败，请刷新台账后重试。", true); }
                if (!_closed) UpdateQueryProgress();
            }

            /// <summary>
            /// Requeues the job's authentication failures with a fresh login through
            /// `RetryAuthenticationAsync`, under the same `_refreshing` guard and reporting as
            /// `ResumeQueryAsync`. The coordinator's own refusals, such as no retryable item, are
            /// shown as they are.
            /// </summary>
            async Task RetryAuthenticationFailuresAsync()
            {
                if (_coordinator == null || _refreshing) return;
                if (_diagnosing) { SetStatus("正在观察官网手动请求，请先完成观察再重新登录。", false); return; }
                _refreshing = true;
                try
                {
                    var result = await _coordinator.RetryAuthenticationAsync(true);
                    if (!_closed)
                    {
                        await LoadLocalAsync();
                        _sessionDiagnostic = QuerySessionText(result);
                    }
                }
                catch (InvalidOperationException exception) { if (!_closed) SetStatus(exception.Message, true); }
                catch (Exception exception) { if (!_closed) SetStatus(KnownQueryError(exception), true); }
                finally { _refreshing = false; if (!_closed) UpdateQueryProgress(); }
            }

            /// <summary>
            /// Opens the official page in the browser of the account the block concerns: the
            /// account of a failed item carrying the job's block reason, else the job's account,
            /// with "legacy" standing in for a missing id as in the progress snapshot. The job,
            /// state and browser work run on a pool thread; failures go to the status line.
            /// </summary>
            async Task OpenCurrentLoginPageAsync()
            {
                if (_coordinator == null) return;
                try
                {
                    await Task.Run(() =>
                    {
                        var job = _coordinator.ReadJob();
                        var item = job == null ? null : job.Items.FirstOrDefault(i => i.Status == "failed" && i.ResultCode == job.BlockReason && !string.IsNullOrEmpty(i.AccountId));
                        string accountId = item != null ? item.AccountId : (job == null ? null : job.AccountId) ?? "legacy";
                        var profile = OfficialAccountProfile.List(new OfficialQueryStateStore(_store.DataDirectory).Load()).FirstOrDefault(p => p.Id == accountId);
                        if (profile == null) throw new System.IO.InvalidDataException("该账号已不在账号列表中，请在官网账号设置中检查。");
                        new OfficialManagedBrowser(_store.DataDirectory, profile.BrowserKind).OpenQueryPage(profile, false);
                    });
                }
                catch (OfficialLoginStoppedException error) { if (!_closed) SetStatus(OfficialLoginStates.Label(error.State), true); }
                catch (System.IO.InvalidDataException error) { if (!_closed) SetStatus(error.Message, true); }
                catch { if (!_closed) SetStatus("无法打开官网，请在账号所选浏览器中手动打开国知局查询页。", true); }
            }

            /// <summary>
            /// True only when a verification time exists and its local calendar date is today. For
            /// example, 17:00 UTC on the previous day becomes 01:00 local time in UTC+8, so it
            /// counts as today.
            /// </summary>
            static bool HasTodayOfficialResult(PatentRecord patent)
            {
                return patent != null && patent.LastVerifiedAtUtc.HasValue && patent.LastVerifiedAtUtc.Value.ToLocalTime().Date == DateTime.Today;
            }

            /// <summary>
            /// Precondition: `LastVerifiedAtUtc` must have a value, because `.Value` is read
            /// directly and throws otherwise. A null `Fees` list counts as empty, null entries are
            /// skipped, and only cnipa-sourced fees are counted, by kind.
            /// </summary>
            static string FormatSavedOfficialSummary(PatentRecord patent)
            {
                List<FeeRecord> fees = patent.Fees ?? new List<FeeRecord>();
                var text = new StringBuilder();
                text.Append("本地保存的官网核实时间：")
                    .Append(patent.LastVerifiedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
                    .AppendLine()
                    .Append("官网已缴记录 ")
                    .Append(fees.Count(f => f != null && f.Source == "cnipa" && f.Kind == "paid"))
                    .Append(" 条；应缴记录 ")
                    .Append(fees.Count(f => f != null && f.Source == "cnipa" && f.Kind == "payable"))
                    .Append(" 条。");
                // Official penalty payments get their own line, and only when at least one exists.
                // The text states they are not counted in the annual-fee paid amount.
                int officialPenaltyPaid = fees.Count(f => f != null && f.Source == "cnipa" && f.Kind == "penalty_paid");
                if (officialPenaltyPaid > 0)
                {
                    text.AppendLine()
                        .Append("官网已缴滞纳金记录 ")
                        .Append(officialPenaltyPaid)
                        .Append(" 条（不计入年费已缴金额）。");
                }
                // Today's date is passed in so the tier covering today can be picked out.
                AppendPenaltySummary(text, patent.OfficialPenaltyTiers, DateTime.Today);
                return text.ToString();
            }

            /// <summary>
            /// Appends nothing for a null tier list, an empty one or one holding only nulls.
            /// Otherwise it writes the tier count, then today's tier if exactly one tier covers
            /// today, then a warning if any tier has `YearNo` 0. For example, three tiers with
            /// today inside the second give "3 档" plus a line for that second tier.
            /// </summary>
            static void AppendPenaltySummary(StringBuilder text, IList<CnipaPenaltyTier> tiers, DateTime today)
            {
                if (tiers == null || tiers.Count == 0)
                {
                    return;
                }
                var safe = tiers.Where(t => t != null).ToList();
                if (safe.Count == 0)
                {
                    return;
                }
                text.AppendLine()
                    .Append("官网滞纳金缴费区间 ")
                    .Append(safe.Count)
                    .Append(" 档；按缴费日期选用一档，不相加。完整区间见右侧详情。");
                // Both ends are inclusive and only the date part is compared, so a tier ending
                // today still counts as active.
                var active = safe.Where(t => t.PeriodStart.Date <= today.Date && t.PeriodEnd.Date >= today.Date).ToList();
                // If no tier covers today, or overlapping tiers make more than one match, the
                // today line is left out rather than picking one.
                if (active.Count == 1)
                {
                    text.AppendLine()
                        .Append("今日对应档：")
                        .Append(FormatPenaltyTier(active[0], today))
                        .Append("。实际应缴请以官网为准。");
                }
                // A tier with `YearNo` 0 could not be tied to a single patent year, so a reminder
                // to check on the official site is appended.
                if (safe.Any(t => t.YearNo == 0))
                {
                    text.AppendLine().Append("部分档位无法唯一对应专利年度，需在官网核对。");
                }
            }

            /// <summary>
            /// Builds one line for a tier: the year label, or the pending-check label when `YearNo`
            /// is 0 or less, then the dates, an active marker using the same inclusive test, then
            /// the amounts. `TotalAmount` is shown as stored and not recomputed. Base 900, penalty
            /// 45 and total 945 render as "¥900.00 + ¥45.00 = ¥945.00" with N2 in the current
            /// culture.
            /// </summary>
            static string FormatPenaltyTier(CnipaPenaltyTier tier, DateTime today)
            {
                string year = tier.YearNo > 0 ? "第 " + tier.YearNo + " 年 · " : "年度待核对 · ";
                string active = tier.PeriodStart.Date <= today.Date && tier.PeriodEnd.Date >= today.Date
                    ? " · 今日所在区间"
                    : "";
                return year
                    + tier.PeriodStart.ToString("yyyy-MM-dd")
                    + " 至 "
                    + tier.PeriodEnd.ToString("yyyy-MM-dd")
                    + active
                    + string.Format(
                        CultureInfo.CurrentCulture,
                        " · 年费 ¥{0:N2} + 滞纳金 ¥{1:N2} = 合计 ¥{2:N2}",
                        tier.AnnualBaseAmount,
                        tier.PenaltyAmount,
                        tier.TotalAmount);
            }

            void UpdateRefreshState()
            {
                UpdateSmartQueryButton();
            }

            /// <summary>
            /// Clears the session diagnostic and the result box and hides it, so stale results from
            /// an earlier query or credential are not shown.
            /// </summary>
            void ClearQueryResult()
            {
                _sessionDiagnostic = "";
                _queryResult.Clear();
                _queryResult.Visibility = Visibility.Collapsed;
            }

            /// <summary>
            /// Pauses a running job before the result is cleared. A failed pause is swallowed so
            /// that the clearing and the button-state update still happen.
            /// </summary>
            void CredentialChanged()
            {
                if (_refreshing && _coordinator != null)
                {
                    try { _coordinator.Pause(); } catch { }
                }
                ClearQueryResult();
                UpdateRefreshState();
            }

            /// <summary>
            /// Assumes `ItemsSource` holds only `PatentRow` items. The multi-selection is cleared
            /// first; if no row matches, `SelectedItem` becomes null and nothing stays selected.
            /// </summary>
            void SelectNumber(string number)
            {
                var rows = _table.ItemsSource == null ? null : _table.ItemsSource.Cast<PatentRow>();
                if (rows == null) return;
                _table.SelectedItems.Clear();
                _table.SelectedItem = rows.FirstOrDefault(r => SameNumber(r.ApplicationNumber, number));
            }

            /// <summary>
            /// Null text becomes empty and the tooltip mirrors the full message. Whitespace-only
            /// text hides the status line. The colour is a resource reference to "Danger" or
            /// "Muted", so a later theme change recolours it without another call.
            /// </summary>
            void SetStatus(string text, bool error) { _status.Text = text ?? ""; _status.ToolTip = _status.Text; _status.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible; _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Danger" : "Muted"); }
            /// <summary>
            /// Shows the diagnostic log's write warning in the status line once per window. The
            /// log keeps only its first failure message, so later checks would only repeat it.
            /// </summary>
            void CheckDiagnosticWarning()
            {
                if (_diagnosticWarningShown || _closed) return;
                string warning = _diagnostics.Warning;
                if (string.IsNullOrEmpty(warning)) return;
                _diagnosticWarningShown = true;
                SetStatus(warning, true);
            }
            /// <summary>
            /// `Find` returns the first patent whose number matches after normalisation, or null.
            /// `Require` turns a miss into an exception whose message says another window removed
            /// the patent.
            /// </summary>
            static PatentRecord Find(PatentLedger ledger, string number) { return ledger.Patents.FirstOrDefault(p => SameNumber(p.ApplicationNumber, number)); }
            static PatentRecord Require(PatentLedger ledger, string number) { var p = Find(ledger, number); if (p == null) throw new InvalidOperationException("专利已被其他窗口移除，请刷新台账。"); return p; }
            /// <summary>
            /// Picks the decision with the newest `DecidedAtUtc`, treating a null list as empty,
            /// and returns null when there are none.
            /// </summary>
            static DecisionRecord LatestDecision(PatentRecord patent) { return (patent.Decisions ?? new List<DecisionRecord>()).OrderByDescending(d => d.DecidedAtUtc).FirstOrDefault(); }
            static string NormalizeNumber(string raw) { return (raw ?? "").Trim(); }
            /// <summary>
            /// Both sides go through `PatentStore.NormalizeApplicationNumber`. An empty normalised
            /// left side never matches, so two blank numbers are not treated as the same patent.
            /// </summary>
            static bool SameNumber(string left, string right) { string normalizedLeft = PatentStore.NormalizeApplicationNumber(left); return normalizedLeft.Length > 0 && normalizedLeft == PatentStore.NormalizeApplicationNumber(right); }
            static string Empty(string value) { return string.IsNullOrWhiteSpace(value) ? "未录入" : value; }
            /// <summary>
            /// Culture-aware and case-insensitive. A null value counts as empty, but `query` must
            /// not be null, because `IndexOf` throws on a null argument.
            /// </summary>
            static bool Contains(string value, string query) { return (value ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0; }
            static string DateText(DateTime? date) { return date.HasValue ? date.Value.ToString("yyyy-MM-dd") : ""; }
            /// <summary>
            /// Blank input counts as valid and leaves `date` at `MinValue`, which callers must read
            /// as "no date". Otherwise the text must match yyyy-MM-dd exactly, so a month written
            /// without its leading zero fails.
            /// </summary>
            static bool ValidDate(string value, out DateTime date) { date = DateTime.MinValue; return string.IsNullOrWhiteSpace(value) || DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date); }
            /// <summary>
            /// Returns null both for blank input and for text that is not exact yyyy-MM-dd, so
            /// unlike `ValidDate` a bad entry cannot be told apart from an empty one.
            /// </summary>
            static DateTime? ParseOptionalDate(string value) { DateTime date; return string.IsNullOrWhiteSpace(value) ? (DateTime?)null : DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : (DateTime?)null; }
            /// <summary>
            /// The current culture is tried first, so its reading wins whenever it accepts the
            /// text. The invariant culture is only a fallback for text the current culture rejects.
            /// </summary>
            static bool TryAmount(string value, out decimal amount) { return decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out amount) || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount); }
            /// <summary>
            /// Maps known fee kind codes to display labels. An unknown code is shown as it stands,
            /// and a blank one gets the "not entered" label through `Empty`.
            /// </summary>
            static string FeeKind(string kind) { return kind == "paid" ? "官方已缴" : kind == "penalty_paid" ? "官方已缴滞纳金" : kind == "manual_paid" ? "人工登记待核实" : kind == "payable" ? "官方应缴" : kind == "payable_settled" ? "官方应缴（费足）" : kind == "penalty" ? "滞纳金" : Empty(kind); }

            /// <summary>
            /// The dialog receives the colours current when it is created.
            /// </summary>
            FormDialog NewDialog(string title) { return new FormDialog(this, title, _colors); }

            /// <summary>
            /// Cycles system → light → dark → system. With no ledger loaded, the mode only changes
            /// in memory. Otherwise it is saved first, and the in-memory mode and the theme change
            /// only after `_store.Update` succeeds; a failure leaves the theme as it was and shows
            /// the error.
            /// </summary>
            void CycleTheme()
            {
                string next = _themeMode == "system" ? "light" : _themeMode == "light" ? "dark" : "system";
                if (_ledger == null) { _themeMode = next; ApplyTheme(); return; }
                try
                {
                    _ledger = _store.Update(l => l.Settings.ThemeMode = next);
                    _themeMode = next; ApplyTheme();
                }
                catch (Exception exception) { SetStatus("主题设置失败：" + exception.Message, true); }
            }
            /// <summary>
            /// `ThemeName` and `ThemeKey` map between stored keys and display names in both
            /// directions. Any unknown value falls back to "system".
            /// </summary>
            static string ThemeName(string key) { return key == "light" ? "浅色" : key == "dark" ? "深色" : "跟随系统"; }
            static string ThemeKey(string name) { return name == "浅色" ? "light" : name == "深色" ? "dark" : "system"; }
            /// <summary>
            /// Recomputes `_colors` and pushes them two ways. Resource keys update every element
            /// bound with `SetResourceReference`. Brushes assigned directly, on buttons, inputs and
            /// the grid, have to be reassigned here, and the grid styles are rebuilt around the new
            /// brush objects.
            /// </summary>
            void ApplyTheme()
            {
                _colors = ThemeColors.For(_themeMode);
                _appliedThemeMode = _themeMode;
                Resources["Bg"] = _colors.Bg;
                Resources["Fg"] = _colors.Fg;
                Resources["Muted"] = _colors.Muted;
                Resources["Card"] = _colors.Card;
                Resources["Input"] = _colors.Input;
                Resources["Line"] = _colors.Line;
                Resources["Accent"] = _colors.Accent;
                Resources["Primary"] = _colors.Primary;
                Resources["AccentText"] = _colors.AccentText;
                Resources["Transparent"] = Brushes.Transparent;
                Resources["Selected"] = _colors.Selected;
                // The theme counts as dark when the background's red channel is below 100.
                bool darkTheme = _colors.Bg.Color.R < 100;
                Resources["HoverOverlay"] = ThemeColors.Brush(darkTheme ? "#12FFFFFF" : "#0C2038B1");
                Resources["PressOverlay"] = ThemeColors.Brush(darkTheme ? "#20FFFFFF" : "#182038B1");
                Resources["RowLine"] = ThemeColors.Brush(darkTheme ? "#2B2B2B" : "#F0F2F6");
                Resources["Danger"] = _colors.Danger;
                Resources["PatentInventionFg"] = ThemeColors.Brush(darkTheme ? "#B9C9F4" : "#45649B");
                Resources["PatentInventionBg"] = ThemeColors.Brush(darkTheme ? "#2D374B" : "#EDF2FC");
                Resources["PatentUtilityFg"] = ThemeColors.Brush(darkTheme ? "#AAD7CC" : "#34786B");
                Resources["PatentUtilityBg"] = ThemeColors.Brush(darkTheme ? "#283F3A" : "#EAF5F1");
                Resources["PatentDesignFg"] = ThemeColors.Brush(darkTheme ? "#D0BFE8" : "#7B629D");
                Resources["PatentDesignBg"] = ThemeColors.Brush(darkTheme ? "#3B3248" : "#F3EEF8");
                Resources["Success"] = _colors.Success;
                Resources["SuccessBg"] = _colors.SuccessBg;
                Resources["Warning"] = _colors.Warning;
                Resources["WarningBg"] = _colors.WarningBg;
                Resources["DangerBg"] = _colors.DangerBg;
                Background = _colors.Bg;
                Foreground = _colors.Fg;
                _themeButton.Content = "主题：" + ThemeName(_themeMode);
                // Button colours follow the `Tag` kind. Tags not listed here, including
                // "secondary", get the `Card` background, so a button's colours can change from
                // what `MakeButton` first set once a theme is applied.
                foreach (var button in _buttons) { string kind = Convert.ToString(button.Tag); var primary = kind=="primary"; button.Background = primary ? _colors.Primary : kind=="nav-selected" ? _colors.Selected : kind=="ghost" || kind=="icon" || kind=="chip" ? Brushes.Transparent : _colors.Card; button.Foreground = primary ? _colors.AccentText : kind == "nav-selected" ? _colors.Accent : _colors.Fg; button.BorderBrush = _colors.Line; }
                StyleInput(_search); _search.Background = _colors.Card;
                StyleInput(_queryResult);
                _queueProgress.Background = _colors.Input; _queueProgress.Foreground = _colors.Accent; _queueProgress.BorderBrush = _colors.Line;
                StyleCombo(_filter); StyleCombo(_typeFilter); StyleCombo(_ownerFilter); StyleCombo(_paymentFilter); StylePassword(_token); StylePassword(_userType);
                _table.Background = _colors.Card; _table.Foreground = _colors.Fg; _table.BorderBrush = _colors.Line; _table.HorizontalGridLinesBrush = (Brush)Resources["RowLine"]; _table.VerticalGridLinesBrush = _colors.Line; _table.RowBackground = _colors.Card;
                _table.AlternatingRowBackground = _colors.Card;
                // The hover trigger is added before the selected trigger. WPF gives later triggers
                // precedence, so a selected row keeps its selected background while hovered.
                var rowStyle = new Style(typeof(DataGridRow)); rowStyle.Setters.Add(new Setter(DataGridRow.ForegroundProperty, _colors.Fg)); rowStyle.Setters.Add(new Setter(DataGridRow.BackgroundProperty, _colors.Card));
                var selected = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
                selected.Setters.Add(new Setter(DataGridRow.BackgroundProperty, _colors.Selected));
                selected.Setters.Add(new Setter(DataGridRow.ForegroundProperty, _colors.Fg));
                var hover = new Trigger { Property = DataGridRow.IsMouseOverProperty, Value = true };
                hover.Setters.Add(new Setter(DataGridRow.BackgroundProperty, _colors.Input));
                rowStyle.Triggers.Add(hover); rowStyle.Triggers.Add(selected); _table.RowStyle = rowStyle;
                // The payment column is found by `SortMemberPath` and skipped if absent. Its text
                // colour follows `Billing.Severity`, and values outside the four listed keep the
                // default foreground.
                var paymentColumn = _table.Columns.FirstOrDefault(c => c.SortMemberPath == "PaymentStatus") as DataGridTextColumn;
                if (paymentColumn != null)
                {
                    var style = new Style(typeof(TextBlock));
                    style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(8, 0, 8, 0)));
                    style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
                    foreach (var severity in new[] { "paid", "urgent", "danger", "muted" })
                    {
                        var trigger = new DataTrigger { Binding = new System.Windows.Data.Binding("Billing.Severity"), Value = severity };
                        trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, severity == "danger" ? _colors.Danger : severity == "paid" ? _colors.Accent : severity == "urgent" ? ThemeColors.Brush("#C87915") : _colors.Muted));
                        style.Triggers.Add(trigger);
                    }
                    paymentColumn.ElementStyle = style;
                }
                // The header style is built fresh so headers take the new `Card`, `Muted` and
                // `Line` brushes, with only a bottom border.
                var headerStyle = new Style(typeof(DataGridColumnHeader));
                headerStyle.Setters.Add(new Setter(DataGridColumnHeader.BackgroundProperty, _colors.Card));
                headerStyle.Setters.Add(new Setter(DataGridColumnHeader.ForegroundProperty, _colors.Muted));
                headerStyle.Setters.Add(new Setter(DataGridColumnHeader.FontWeightProperty, FontWeights.Normal));
                headerStyle.Setters.Add(new Setter(DataGridColumnHeader.FontSizeProperty, 12.0));
                headerStyle.Setters.Add(new Setter(DataGridColumnHeader.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
                headerStyle.Setters.Add(new Setter(DataGridColumnHeader.BorderThicknessProperty, new Thickness(0,0,0,1)));
                headerStyle.Setters.Add(new Setter(DataGridColumnHeader.BorderBrushProperty, _colors.Line));
                headerStyle.Setters.Add(new Setter(DataGridColumnHeader.PaddingProperty, new Thickness(6,0,6,0)));
                _table.ColumnHeaderStyle = headerStyle;
                // The cell template is replaced by a `Border` that template-binds `Background`
                // around a `ContentPresenter`. The focus visual is a rounded outline drawn with
                // the "Muted" resource.
                var cellStyle = new Style(typeof(DataGridCell));
                cellStyle.Setters.Add(new Setter(DataGridCell.BorderThicknessProperty, new Thickness(0)));
                cellStyle.Setters.Add(new Setter(DataGridCell.BackgroundProperty, Brushes.Transparent));
                cellStyle.Setters.Add(new Setter(DataGridCell.ForegroundProperty, _colors.Fg));
                cellStyle.Setters.Add(new Setter(DataGridCell.FontWeightProperty, FontWeights.Normal));
                cellStyle.Setters.Add(new Setter(DataGridCell.PaddingProperty, new Thickness(0)));
                var cellTemplate = new FrameworkElementFactory(typeof(Border));
                cellTemplate.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                cellTemplate.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
                cellTemplate.SetResourceReference(Border.BorderBrushProperty, "Muted");
                cellTemplate.SetValue(Border.MarginProperty, new Thickness(1));
                var noFocusStyle = new Style(typeof(Control));
                noFocusStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Control)) { VisualTree = cellTemplate }));
                cellStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, noFocusStyle));
                var cellVisual = new FrameworkElementFactory(typeof(Border));
                cellVisual.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
                cellVisual.AppendChild(contentPresenter);
                cellStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(DataGridCell)) { VisualTree = cellVisual }));
                // Cell hover binds to the parent row's `IsMouseOver`, so every cell in a hovered
                // row is highlighted. The selected trigger comes later and wins when both apply.
                var cellHover = new DataTrigger { Binding = new System.Windows.Data.Binding("IsMouseOver") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) }, Value = true };
                cellHover.Setters.Add(new Setter(DataGridCell.BackgroundProperty, _colors.Input));
                cellStyle.Triggers.Add(cellHover);
                var cellSelected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
                cellSelected.Setters.Add(new Setter(DataGridCell.BackgroundProperty, _colors.Selected));
                cellSelected.Setters.Add(new Setter(DataGridCell.ForegroundProperty, _colors.Fg));
                cellStyle.Triggers.Add(cellSelected);
                _table.CellStyle = cellStyle;
                StyleQueryTaskControls();
                RefreshChildThemes();
                // The detail signature is reset before `RenderDetail` so the detail pane is
                // redrawn under the new theme.
                _detailSignature = "";
                RenderDetail();
                // The filter summary depends on ledger data, so it is only refreshed once a ledger
                // is loaded.
                if (_ledger != null) UpdateFilterSummary();
            }

            /// <summary>
            /// Each column gets its own `TextBlock` style that centres the text vertically with
            /// 8-pixel side margins.
            /// </summary>
            void AddColumn(string header, string property, DataGridLength width) { _table.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(property), Width = width, ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center), new Setter(TextBlock.MarginProperty, new Thickness(8, 0, 8, 0)) } } }); }
            /// <summary>
            /// Background and border are resource references, so cards recolour on theme change
            /// without being rebuilt.
            /// </summary>
            static Border Card(Thickness margin, double padding) { var border = new Border { Margin = margin, Padding = new Thickness(padding), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) }; border.SetResourceReference(Border.BackgroundProperty, "Card"); border.SetResourceReference(Border.BorderBrushProperty, "Line"); return border; }
            /// <summary>
            /// `brush` names a resource key, "Fg" by default, so the text follows theme changes.
            /// </summary>
            static TextBlock Txt(string value, double size, bool bold, string brush = "Fg") { var text = new TextBlock { Text = value ?? "", FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal }; text.SetResourceReference(TextBlock.ForegroundProperty, brush); return text; }
            /// <summary>
            /// Each button is added to `_buttons` so `ApplyTheme` can restyle it later. Colours are
            /// set here only when a theme has already been applied; otherwise the first
            /// `ApplyTheme` sets them.
            /// </summary>
            Button MakeButton(string title, bool primary, RoutedEventHandler action) { var button = new Button { Content = title, Tag = primary ? "primary" : "secondary", MinHeight = 34, MinWidth = 72, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 6, 6), BorderThickness = new Thickness(1), HorizontalContentAlignment = HorizontalAlignment.Center }; button.Template = RoundedButtonTemplate(); button.FocusVisualStyle = KeyboardFocusStyle(); button.Click += action; _buttons.Add(button); if (_colors != null) { button.Background = primary ? _colors.Primary : _colors.Input; button.Foreground = primary ? _colors.AccentText : _colors.Fg; button.BorderBrush = _colors.Line; } return button; }
            /// <summary>
            /// Detail buttons are also tracked in `_detailButtons` in addition to the shared
            /// `_buttons` list.
            /// </summary>
            Button DetailButton(string title, RoutedEventHandler action) { var button = MakeButton(title, false, action); _detailButtons.Add(button); return button; }
        }
    }
}
