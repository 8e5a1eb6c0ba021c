/*
 * Builds the query-settings form and reads it back into a validated settings copy, then drives
 * official-site queries from the patent window. AddQuerySettingsFields and TryReadQuerySettings
 * share a set of string field keys. StartQueryAsync guards against overlapping work with the
 * _startingQuery, _diagnosing and _refreshing flags, runs the job through _coordinator, reloads
 * the ledger and picks a result message. Progress events are moved onto the UI thread and applied,
 * and the ledger is reloaded each time the completed count grows. Diagnostic and backup exports
 * write to a temporary sibling file first, then replace or move it into place. ShowSettingsCenter
 * opens the one settings window that holds the form, with the ledger's 常规 page first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;

#pragma warning disable 1998
#pragma warning disable 219   // variable assigned but never used
#pragma warning disable 612   // type or member obsolete

namespace PatentRuntime {
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : Window
        {
            /// <summary>
            /// The 常规 page: the ledger's reminder rules and the automatic check with its notice.
            /// Each key passed to AddCheck or AddText here must match the key
            /// TryReadGeneralSettings reads back. Editing the urgent or watch days renames the
            /// query page's check bands as soon as both read as whole numbers.
            /// </summary>
            void AddGeneralSettingsFields(FormDialog d, RiskSettings risk)
            {
                PatentAutomaticSettings automatic = risk.Automatic ?? new PatentAutomaticSettings();
                d.AddCategory("常规");
                d.AddSection("提醒规则");
                d.AddText("criticalDays", "最高提醒：截止前几天内", risk.CriticalDays.ToString(CultureInfo.InvariantCulture));
                TextBox urgent = d.AddText("urgentDays", "紧急提醒：截止前几天内", risk.UrgentDays.ToString(CultureInfo.InvariantCulture));
                TextBox watch = d.AddText("watchDays", "关注提醒：截止前几天内", risk.WatchDays.ToString(CultureInfo.InvariantCulture));
                d.AddInfo("天数须满足 0 ≤ 最高 ≤ 紧急 ≤ 关注。“智能核查”页的核查分段跟随紧急、关注天数。");
                TextChangedEventHandler bands = (sender, e) =>
                {
                    int urgentDays, watchDays;
                    if (int.TryParse(urgent.Text.Trim(), out urgentDays) && int.TryParse(watch.Text.Trim(), out watchDays))
                        UpdateQueryBandLabels(d, urgentDays, watchDays);
                };
                urgent.TextChanged += bands;
                watch.TextChanged += bands;
                d.AddSection("自动核查");
                d.AddCheck("autoEnabled", "启用自动核查", automatic.Enabled);
                d.AddText("autoHours", "定时核查间隔（小时）", automatic.Hours.ToString(CultureInfo.InvariantCulture));
                d.AddCheck("autoNotify", "核查后显示提醒通知", automatic.Notify);
                d.AddCheck("autoSound", "通知时播放提示音", automatic.Sound);
                d.AddCheck("autoNightMute", "夜间（22:00–7:00）不播放提示音", automatic.NightMute);
                d.AddText("autoSoundPath", "提示音文件（留空使用系统提示音）", automatic.SoundPath ?? "");
                d.AddInfo("自动核查在 Quicker 启动或定时触发时核查台账，并按提醒规则通知；定时触发距上次核查不足间隔时跳过。恢复备份后自动核查暂停，可在此重新启用。");
                d.AddAction("预览提醒通知", delegate {
                    // The preview takes the page's sound choices, which TryReadGeneralSettings
                    // applies before it reads any number, and the reminders of the loaded ledger;
                    // it plays its sound during night mute too.
                    RiskSettings shown;
                    TryReadGeneralSettings(d, automatic, out shown);
                    string summary = ActionEntry.BuildAlertSummary(_ledger.Patents.Select(p => PatentStore.CreateReminder(p, DateTime.Today, _ledger.Settings)).Where(a => a != null).ToList());
                    ShowAutomaticNotice(summary.Length > 0 ? summary : "当前台账暂无达到紧急或最高提醒条件的记录。", shown.Automatic, _ledger.Settings.ThemeMode, () => Activate(), preview: true);
                });
            }

            /// <summary>
            /// Returns null when every number of the 常规 page parses, otherwise a user message.
            /// The candidate carries the page's members only: the three reminder day counts and a
            /// copy of original with the form's automatic-check values, the switches and sound file
            /// applied first. The ledger's own rule checks the day counts when they are saved.
            /// </summary>
            static string TryReadGeneralSettings(FormDialog form, PatentAutomaticSettings original, out RiskSettings candidate)
            {
                candidate = new RiskSettings { Automatic = original.Copy() };
                candidate.Automatic.Enabled = form.BoolValue("autoEnabled");
                candidate.Automatic.Notify = form.BoolValue("autoNotify");
                candidate.Automatic.Sound = form.BoolValue("autoSound");
                candidate.Automatic.NightMute = form.BoolValue("autoNightMute");
                candidate.Automatic.SoundPath = form.Value("autoSoundPath").Trim();
                string[] names = { "criticalDays", "urgentDays", "watchDays", "autoHours" };
                int[] values = new int[names.Length];
                for (int i = 0; i < names.Length; i++)
                    if (!int.TryParse(form.Value(names[i]).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i]))
                        return "请将提醒天数和核查间隔填写为整数。";
                candidate.CriticalDays = values[0]; candidate.UrgentDays = values[1]; candidate.WatchDays = values[2]; candidate.Automatic.Hours = values[3];
                return null;
            }

            /// <summary>
            /// Writes the 常规 page's members into the ledger's settings through PatentStore.Update,
            /// whose rule 0 ≤ 最高 ≤ 紧急 ≤ 关注 refuses a bad set before anything is written, and
            /// shows the rows under the new rules. Returns null once saved, otherwise the message to
            /// show.
            /// </summary>
            string SaveGeneralSettings(RiskSettings candidate)
            {
                try
                {
                    _ledger = _store.Update(l =>
                    {
                        l.Settings.CriticalDays = candidate.CriticalDays; l.Settings.UrgentDays = candidate.UrgentDays; l.Settings.WatchDays = candidate.WatchDays;
                        l.Settings.Automatic = candidate.Automatic;
                    });
                }
                catch (InvalidDataException error) { return error.Message; }
                catch (Exception error) { return "常规设置保存失败（" + error.GetType().Name + "），请核对后重试。"; }
                RenderRows();
                return null;
            }

            /// <summary>
            /// Each key passed to AddCheck or AddText here ("smart", "gap", "timeout" and so on)
            /// must match the key TryReadQuerySettings reads back, or saving will read an empty or
            /// wrong value.
            /// </summary>
            void AddQuerySettingsFields(FormDialog d, OfficialQuerySettings settings, SettingsLoadSnapshot loaded,
                                         bool firstAccountSetup = false)
            {
                d.AddCategory("官网账号");
                AddAutomaticLoginSettings(d, settings, loaded, firstAccountSetup);
                d.BeginAdvanced("连接诊断与手动备用");
                d.AddInfo("每次查询都会从账号所选浏览器的已登录官网页面读取当前认证信息。Token与Cookie只在页面会话中使用；配置的默认登录凭据仅保存在当前Windows用户的凭据管理器。");
                TextBlock sessionState = d.AddPreview();
                sessionState.Text = "官网连接尚未检查。";
                // The preview TextBlock is captured by the closure, so CheckOfficialSessionAsync
                // writes its result straight into this dialog.
                d.AddAction("检查默认账号官网连接", async (sender, e) => { await CheckOfficialSessionAsync(sessionState); });
                d.AddAction("打开国知局官网", async delegate {
                    try {
                        // Pending login edits are pushed into LoginDrafts before the lookup. First
                        // throws if no draft has LoginProfileId, and that exception falls into the
                        // generic catch below.
                        if (d.CaptureLoginDraft != null) d.CaptureLoginDraft();
                        OfficialAccountProfile profile = d.LoginDrafts.First(p => p.Profile.Id == d.LoginProfileId).Profile.Copy();
                        // The browser is opened on a thread-pool thread so the dialog stays
                        // responsive. Exceptions still surface through the await to the catch
                        // clauses.
                        await Task.Run(() => { new OfficialManagedBrowser(_store.DataDirectory, profile.BrowserKind).OpenQueryPage(profile, false); });
                    } catch (OfficialLoginStoppedException error) { d.ShowError(OfficialLoginStates.Label(error.State)); }
                    catch (InvalidDataException error) { d.ShowError(error.Message); }
                    catch { d.ShowError("无法打开官网，请在账号所选浏览器中手动打开国知局查询页。"); }
                });
                // Empties both manual credential boxes together, which StartQueryAsync accepts
                // because it rejects only the case where exactly one of them is filled.
                d.AddAction("清除本次手动备用凭据", delegate { _token.Clear(); _userType.Clear(); });
                d.EndAdvanced();
                d.AddCategory("智能核查");
                d.AddCheck("smart", "智能使用近期核查结果", settings.SmartRefreshEnabled);
                d.AddCheck("traceApplicant", "追溯著录变更，核对初始申请人", settings.TraceApplicantChanges);
                d.AddCheck("fetchGrant", "补查缺失的授权日", settings.FetchGrantDate);
                d.AddInfo("授权日补查默认关闭：不为缺失授权日额外搜索，已有日期保留。开启后会对缺失日期增加一次官网搜索，并按资料周期复核；不影响年费查询。首次缺少专利名称时仍需搜索补齐名称。");
                d.AddInfo("默认只更新当前权利人；无著录变更时申请人等于当前权利人，有变更时保留已有初始申请人。开启后按变更链追溯初始申请人；首次可能补查资料，解析本身不额外请求官网。两种模式都核查年费与当前权利人，不影响费用规则。");
                d.AddText("nearRefresh", "紧急范围内：隔几天核查", settings.NearRefreshDays.ToString(CultureInfo.InvariantCulture));
                d.AddText("mediumRefresh", "关注范围内：隔几天核查", settings.MediumRefreshDays.ToString(CultureInfo.InvariantCulture));
                d.AddText("basicRefresh", "基本资料复核周期（天）", settings.BasicInfoRefreshDays.ToString(CultureInfo.InvariantCulture));
                d.AddText("farRefresh", "关注范围外：隔几天核查", settings.FarRefreshDays.ToString(CultureInfo.InvariantCulture));
                // With no ledger loaded, a default RiskSettings supplies the urgent and watch day
                // counts used for the band labels.
                RiskSettings risk = _ledger == null ? new RiskSettings() : _ledger.Settings;
                UpdateQueryBandLabels(d, risk.UrgentDays, risk.WatchDays);
                d.AddInfo("核查分段跟随“提醒规则”的紧急、关注天数；最高提醒包含在紧急范围内。各分段的核查间隔独立设置。");
                d.AddInfo("普通查看不会自动批量请求官网。单件强制核查会跳过智能缓存；任务仍按顺序执行。");
                d.AddInfo("智能核查下拉菜单提供“快速核查费用”：只更新费用，不补查名称、权利人、授权日或法律状态；只作用本次任务，暂停继续保留选择。资料不全时仍显示待核实，建议定期运行普通核查补齐资料。");
                d.AddCategory("高级设置");
                d.BeginAdvanced("请求间隔、超时与失败处理");
                d.AddText("unknownRefresh", "期限未知：隔几天核查", settings.UnknownRefreshDays.ToString(CultureInfo.InvariantCulture));
                d.AddText("gap", "每次HTTP请求最小间隔（秒，推荐2）", settings.EffectiveRequestGapSeconds.ToString(CultureInfo.InvariantCulture));
                d.AddInfo("间隔与自动切换账号独立，按此处数值执行；0 为不主动等待。旧版低间隔且开启账号切换的设置改按 2 秒起步。异常重试和官网要求的冷却另行保留。");
                d.AddText("batchSize", "每批件数", settings.BatchSize.ToString(CultureInfo.InvariantCulture));
                d.AddText("batchPause", "批次间额外等待（秒，0 为不额外等待）", settings.BatchPauseSeconds.ToString(CultureInfo.InvariantCulture));
                // The shown timeout is capped at 20 even if a larger value is stored, so saving
                // the form unchanged writes 20 back.
                d.AddText("timeout", "单次接口超时（秒）", Math.Min(20, settings.RequestTimeoutSeconds).ToString(CultureInfo.InvariantCulture));
                d.AddCheck("continueTransient", "网络及临时故障后继续下一件", settings.ContinueOnTransientFailure);
                d.AddText("serverRetry", "每个接口的临时错误补试次数（0 或 1）", settings.MaxServerRetries.ToString(CultureInfo.InvariantCulture));
                d.AddInfo("开启补试时，基本资料、搜索、费用各有一次补试机会；整轮结束后，临时失败项距上次失败至少30秒再自动补查一轮，只补未完成阶段。更长的官网等待照常保留；设为0时关闭这两类自动补试。");
                d.AddText("failurePause", "临时失败后多久再纳入智能核查（分钟）", settings.TransientFailurePauseMinutes.ToString(CultureInfo.InvariantCulture));
                d.AddInfo("自动查询单次接口最多等待20秒，浏览器回传最多30秒。明确超时后先查下一条，开启自动补查时在本轮末尾再查一次；回传结果不明的条目保留待核实。各账号查询可并行，登录轮流进行。官网要求等待时遵守 Retry-After；HTTP 412 停批待核对。");
                d.EndAdvanced();
                d.AddSection("诊断");
                TextBlock diagnosticSummary = d.AddPreview();
                diagnosticSummary.Text = "正在读取最近诊断…";
                // Diagnostic events are read only after the dialog is shown. The IsVisible checks
                // stop a slow read from writing into a dialog that has already closed.
                d.AfterShown(async () => {
                    try {
                        IList<OfficialQueryDiagnosticEvent> events = await d.DiagnosticEvents;
                        if (!d.IsVisible) return;
                        diagnosticSummary.Text = RecentDiagnosticSummary(events);
                    } catch {
                        if (d.IsVisible) diagnosticSummary.Text = "最近诊断暂时无法读取，其他设置可正常使用。";
                    }
                });
                d.AddInfo("诊断日志、失败记录与手动请求对照均可在独立查询任务中心中查看。");
                d.AddAction("打开日志目录", delegate { d.ShowError(OpenLogLocation(false)); });
                // ExportQueryDiagnostics returns null on success or cancellation and a message on
                // failure, and that value is handed to ShowError.
                d.AddAction("导出脱敏日志", delegate { d.ShowError(ExportQueryDiagnostics(d)); });
            }

            /// <summary>
            /// Returns null when every field parses and validates, otherwise a user message. The
            /// candidate is always a fresh copy of original with form values applied, even on the
            /// error paths, so callers must check the return before using it.
            /// </summary>
            static string TryReadQuerySettings(FormDialog form, OfficialQuerySettings original, out OfficialQuerySettings candidate)
            {
                candidate = original.Copy();
                candidate.AutoLoginRecovery = form.BoolValue("autoRecovery");
                candidate.AutoAccountFailover = form.BoolValue("accountFailover");
                candidate.ParallelAccounts = form.Value("accountQueryMode") == "多账号并行";
                candidate.ParallelSelectionExplicit = true;
                candidate.ParallelAccountIds = (form.ParallelLoginAccountIds).ToList();
                // The stored count is never below 2. For example, one selected account gives 2 and
                // three selected give 3.
                candidate.ParallelAccountCount = Math.Max(2, candidate.ParallelAccountIds.Count);
                // The 2 to 5 selection rule applies only when parallel mode is chosen, and it is
                // checked before login drafts are captured.
                if (candidate.ParallelAccounts && (candidate.ParallelAccountIds.Count < 2 || candidate.ParallelAccountIds.Count > 5))
                    return "请勾选2至5个账号参与并行。";
                if (form.CaptureLoginDraft != null) form.CaptureLoginDraft();
                // Falls back to the fixed id "legacy" when the form has no default login profile.
                candidate.DefaultAccountId = form.DefaultLoginProfileId ?? "legacy";
                candidate.UseInstalledLoginAction = false;
                candidate.SmartRefreshEnabled = form.BoolValue("smart");
                candidate.TraceApplicantChanges = form.BoolValue("traceApplicant");
                candidate.FetchGrantDate = form.BoolValue("fetchGrant");
                candidate.ContinueOnTransientFailure = form.BoolValue("continueTransient");
                int basicRefresh;
                if (!int.TryParse(form.Value("basicRefresh"), out basicRefresh)) return "基本资料周期须为整数。";
                candidate.BasicInfoRefreshDays = basicRefresh;
                // Positions in this array fix the indices into values used below, so adding or
                // reordering a key means updating every values[i] assignment. Inputs are trimmed
                // and parsed with the invariant culture: " 5 " is accepted, "2.5" is rejected.
                string[] names = { "nearRefresh", "mediumRefresh", "farRefresh", "unknownRefresh", "gap", "batchSize", "batchPause", "timeout", "serverRetry", "failurePause" };
                int[] values = new int[names.Length];
                for (int i = 0; i < names.Length; i++)
                    if (!int.TryParse(form.Value(names[i]).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i]))
                        return "请将查询频率、等待及批次填写为整数。";
                candidate.NearRefreshDays = values[0]; candidate.MediumRefreshDays = values[1]; candidate.FarRefreshDays = values[2];
                int urgent, watch;
                // The urgent and watch keys are optional: if they are missing or not integers, the
                // due-day values copied from original stay unchanged.
                if (int.TryParse(form.Value("urgent"), out urgent)) candidate.NearDueDays = urgent;
                if (int.TryParse(form.Value("watch"), out watch)) candidate.MediumDueDays = watch;
                // Every save from this form stamps RequestPacingVersion as 1 along with the gap
                // entered.
                candidate.UnknownRefreshDays = values[3]; candidate.RequestGapSeconds = values[4]; candidate.RequestPacingVersion = 1;
                candidate.BatchSize = values[5]; candidate.BatchPauseSeconds = values[6]; candidate.RequestTimeoutSeconds = values[7]; candidate.MaxServerRetries = values[8]; candidate.TransientFailurePauseMinutes = values[9];
                // Validate signals out-of-range values by throwing. Any exception becomes one
                // generic message, so the offending field is not named.
                try { candidate.Validate(); return null; } catch { return "查询设置超出允许范围，请核对进阶参数。"; }
            }
            /// <summary>
            /// The 设置 rail button, 去配置 and the first-start account guide all open this one
            /// settings window. A request while it is open or still loading shows the named page
            /// there instead. The stored settings and accounts are read on a pool thread, then the
            /// 常规 page and the pages of AddQuerySettingsFields are built and the named one shown;
            /// a name that is no page leaves the first. 保存 reads the form through
            /// TryReadGeneralSettings and TryReadQuerySettings, saves the 常规 page into the ledger
            /// through SaveGeneralSettings and the accounts and settings through
            /// SaveLoginConfiguration, and a message keeps the window open. _settingsWindow holds
            /// the window until it closes.
            /// </summary>
            private async void ShowSettingsCenter(string category, bool firstAccountSetup = false)
            {
                _requestedSettingsCategory = category;
                if (_settingsWindow != null)
                {
                    if (_settingsWindow.IsVisible) { _settingsWindow.SelectCategory(category); _settingsWindow.Activate(); }
                    return;
                }
                if (_ledger == null || _coordinator == null) { SetStatus("台账尚未加载完成，请稍后再打开设置。", true); return; }
                FormDialog d = NewDialog("设置");
                _settingsWindow = d;
                // A new session makes the first-start guide drop a check begun before it.
                _settingsSessionVersion++;
                SettingsLoadSnapshot loaded;
                try { loaded = await Task.Run(() => ReadSettingsSnapshot(_store.DataDirectory)); }
                catch (Exception error)
                {
                    // The window was never shown, so its Closed handler cannot free the field.
                    _settingsWindow = null;
                    if (!_closed) SetStatus(error is InvalidDataException ? error.Message : "设置暂时无法读取（" + error.GetType().Name + "），已有配置保留。", true);
                    return;
                }
                if (_closed) { _settingsWindow = null; return; }
                OfficialQuerySettings settings = loaded.State.Settings.Copy();
                d.EnableCategories();
                d.SetSubmitText("保存");
                AddGeneralSettingsFields(d, _ledger.Settings);
                AddQuerySettingsFields(d, settings, loaded, firstAccountSetup);
                d.SelectCategory(_requestedSettingsCategory);
                d.Validate = form =>
                {
                    RiskSettings general;
                    OfficialQuerySettings candidate;
                    return TryReadGeneralSettings(form, _ledger.Settings.Automatic ?? new PatentAutomaticSettings(), out general) ?? TryReadQuerySettings(form, settings, out candidate)
                        ?? SaveGeneralSettings(general) ?? SaveLoginConfiguration(form, true, candidate, null, null, false);
                };
                d.ShowModeless(saved => { if (saved && !_closed) { SetStatus("设置已保存。", false); UpdateQueryProgress(); } });
            }
            /// <summary>
            /// Names the day range of each check band in its field's label, from the reminder
            /// rules' urgent and watch days: for example 30 and 90 give within 30 days, 31–90 days
            /// and beyond 90 days.
            /// </summary>
            private void UpdateQueryBandLabels(FormDialog dialog, int urgentDays, int watchDays)
            {
                dialog.SetLabel("nearRefresh", "紧急范围内（" + urgentDays + "天内）：隔几天核查");
                dialog.SetLabel("mediumRefresh", "关注范围内（" + (urgentDays + 1) + "–" + watchDays + "天）：隔几天核查");
                dialog.SetLabel("farRefresh", "关注范围外（超过" + watchDays + "天）：隔几天核查");
            }
            /// <summary>
            /// Opens the diagnostic log folder in Explorer; its one caller passes select false, so no
            /// log segment is marked. Returns null once opened, and otherwise the message to show.
            /// </summary>
            private string OpenLogLocation(bool select)
            {
                string folder = _diagnostics.LogDirectory;
                try
                {
                    if (!Directory.Exists(folder)) return "日志目录尚未创建；完成一次官网查询后再打开。";
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
                    return null;
                }
                catch (Exception error) { return "日志目录无法打开：" + error.Message; }
            }
            /// <summary>
            /// Runs the session-probe action and reads its "probe" output. The regex pulls the
            /// "state" value out of the JSON-like text; if it doesn't match, the whole response is
            /// compared instead. For example {"state":"no_cpquery_tab"} asks the user to open the
            /// site, and any unrecognised state gives the generic extension-and-login hint.
            /// </summary>
            async Task CheckOfficialSessionAsync(TextBlock status)
            {
                // Without an action context there is nothing to probe, so the method reports
                // failure immediately.
                if (_context == null) { status.Text = "无法读取浏览器会话。"; return; }
                status.Text = "正在检查默认账号所选浏览器的官网会话…";
                try
                {
                    IDictionary<string, object> outputs = await ActionEntry.RunSpCompatAsync(_context, "探测官网会话", ActionEntry.DiagnosticBrowserInputs(_store.DataDirectory));
                    object raw; string response = outputs != null && outputs.TryGetValue("probe", out raw) && raw != null ? Convert.ToString(raw, CultureInfo.InvariantCulture) : "";
                    // Only lowercase letters and underscores are captured, so a state with other
                    // characters fails to match and falls back to the raw response.
                    Match state = Regex.Match(response, "\\\"state\\\"\\s*:\\s*\\\"([a-z_]+)\\\"");
                    string trustedState = state.Success ? state.Groups[1].Value : response;
                    status.Text = trustedState == "token_cookie_present" ? "已找到官网标签与认证 Cookie；正式查询会重新读取页面认证。" : trustedState == "token_cookie_missing" ? "已找到官网标签，但未见认证 Cookie；可在所选浏览器官网确认登录。" : trustedState == "no_cpquery_tab" ? "未找到国知局标签页，请先在默认账号所选浏览器中打开官网。" : trustedState == "ambiguous_cpquery_tabs" ? "发现多个官网标签页，请保留当前要查询的详情页后重试。" : "无法确认会话，请检查 浏览器扩展与官网登录状态。";
                }
                catch { status.Text = "会话检查未完成；请在所选浏览器官网确认登录状态。"; }
            }
            /// <summary>
            /// Picks the last success and last failure by list position, not by comparing
            /// timestamps. A failure with HttpStatus 412 renders as "… · HTTP 412", and a status of
            /// 0 adds nothing.
            /// </summary>
            static string RecentDiagnosticSummary(IList<OfficialQueryDiagnosticEvent> events)
            {
                OfficialQueryDiagnosticEvent ok = events.LastOrDefault(e => e.Outcome == "success");
                OfficialQueryDiagnosticEvent bad = events.LastOrDefault(e => e.Outcome == "failure");
                return "最近成功：" + (ok == null ? "暂无" : ok.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")) + "；最近失败：" + (bad == null ? "暂无" : bad.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + (bad.HttpStatus > 0 ? " · HTTP " + bad.HttpStatus : "")) + "。";
            }
            /// <summary>
            /// Opens the query task view at index 2, focused on the latest job when one is known.
            /// </summary>
            void ShowQueryDiagnostics(Window owner = null)
            {
                ShowQueryTasks(2, _latestProgress == null ? null : _latestProgress.JobId, null);
            }
            /// <summary>
            /// Returns null on success or cancellation. Text is written as UTF-8 without a BOM into
            /// a GUID-named temporary file beside the target, then swapped in with File.Replace or
            /// File.Move, so the chosen file is never left half-written. The finally removes the
            /// temporary file if a step failed.
            /// </summary>
            string ExportQueryDiagnostics(Window owner)
            {
                SaveFileDialog dialog = new SaveFileDialog { Filter = "脱敏文本 (*.txt)|*.txt", FileName = "官网查询诊断_" + DateTime.Today.ToString("yyyyMMdd") + ".txt", OverwritePrompt = true };
                if (!dialog.ShowDialog(owner).GetValueOrDefault()) return null;
                string path = dialog.FileName, partial = path + ".tmp-" + Guid.NewGuid().ToString("N");
                try { File.WriteAllText(partial, _diagnostics.ExportText(), new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(partial, path, null); else File.Move(partial, path); return null; }
                catch { return "脱敏日志导出失败，请选择可写入的位置。"; } finally { if (File.Exists(partial)) try { File.Delete(partial); } catch { } }
            }
            /// <summary>
            /// Copies the live patents.xml to a user-chosen path with the same
            /// temporary-file-then-replace steps as the diagnostic export. Returns null on success
            /// or cancellation, otherwise a message.
            /// </summary>
            string ExportBackup(Window owner)
            {
                string fileName = Path.Combine(_store.DataDirectory, "patents.xml");
                if (!File.Exists(fileName)) return "当前还没有可导出的台账文件。";
                SaveFileDialog dialog = new SaveFileDialog { Filter = "台账备份 (*.xml)|*.xml", FileName = "专利台账备份_" + DateTime.Today.ToString("yyyyMMdd") + ".xml", OverwritePrompt = true };
                if (!dialog.ShowDialog(owner).GetValueOrDefault()) return null;
                string target = dialog.FileName;
                // Full paths are compared case-insensitively so the backup can't replace the live
                // ledger it is copied from.
                if (string.Equals(Path.GetFullPath(fileName), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) return "请选择不同于当前台账的位置保存备份。";
                string partial = target + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    // Overwrite is false, but the GUID suffix makes the temporary name unique, so
                    // an existing target is handled by the Replace branch instead.
                    File.Copy(fileName, partial, false);
                    if (File.Exists(target)) File.Replace(partial, target, null); else File.Move(partial, target);
                    return null;
                }
                catch (Exception error) { return "备份导出失败：" + error.Message; }
                finally { if (File.Exists(partial)) try { File.Delete(partial); } catch { } }
            }
            async Task ObserveManualRequestAsync()
            {
                // A running, pausing or cancelling job is sending its own requests, so observation
                // is refused until it stops.
                if (_latestProgress != null && new[] { "running", "pausing", "cancelling" }.Contains(_latestProgress.Status))
                { SetStatus("请先暂停自动核查，待当前请求结束后再观察官网手动请求。", true); return; }
                if (_closed || _diagnosing || _refreshing) return;
                // While _diagnosing is set, StartQueryAsync refuses to start, and repeated calls
                // here return early. The version number lets a late result be dropped if
                // _diagnosticVersion has changed meanwhile.
                _diagnosing = true;
                int version = ++_diagnosticVersion; UpdateRefreshState();
                _sessionHint.Text = "请在 90 秒内切到默认账号所选浏览器中已登录的官网详情页，手动重新查询一次费用。动作只记录脱敏请求形状。";
                _queryResult.Text = "正在等待官网手动费用请求…";
                _queryResult.Visibility = Visibility.Visible;
                try
                {
                    // The pending task is kept in _manualObservation until the finally clears it.
                    _manualObservation = ActionEntry.RunSpCompatAsync(_context, "观察官网手动费用请求", ActionEntry.DiagnosticBrowserInputs(_store.DataDirectory));
                    IDictionary<string, object> observed = await _manualObservation;
                    if (_closed || version != _diagnosticVersion) return;
                    object raw;
                    // Parse receives null when the action returned no "response" output.
                    CnipaManualTrace trace = CnipaManualTrace.Parse(observed != null && observed.TryGetValue("response", out raw) && raw != null ? Convert.ToString(raw, CultureInfo.InvariantCulture) : null);
                    _sessionDiagnostic = trace.StatusText; _queryResult.Text = trace.ToDisplayText();
                    // A diagnostic event is recorded only when a request was actually captured. It
                    // is tagged with the current focus job and patent key and gets a new random
                    // request id.
                    if (trace.Captured)
                        _diagnostics.TryRecord(new OfficialQueryDiagnosticEvent { Stage = "manual", JobId = _diagnosticFocusJob, PatentKey = _diagnosticFocusKey, RequestId = Guid.NewGuid().ToString("N"), HttpStatus = trace.HttpStatus, ServiceCode = trace.ServiceCode, ResponseType = trace.ResponseType, AuthenticationPresent = trace.AuthorizationPresent, TokenMatchesPage = trace.TokenMatchesStorage, UserTypeMatchesPage = trace.UserTypeMatchesStorage, DynamicParameterPresent = trace.DynamicParameterPresent, DynamicHeaderPresent = trace.DynamicHeaderPresent, Outcome = "info", Action = "manual_review" });
                }
                catch { if (!_closed && version == _diagnosticVersion) { _sessionDiagnostic = "官网请求观察未完成；请确认已打开详情页且 Quicker 浏览器扩展可用。"; _queryResult.Text = _sessionDiagnostic; } }
                finally { _manualObservation = null; _diagnosing = false; if (!_closed) UpdateRefreshState(); }
            }
            /// <summary>
            /// A non-forced check shows the result already saved today without contacting the site.
            /// Otherwise it starts an All-mode query for just the selected application number.
            /// </summary>
            async Task RefreshOfficialAsync(bool forceRefresh)
            {
                if (_coordinator == null) return;
                PatentRecord record = SelectedRecord();
                if (record == null) { _sessionHint.Text = "请先选择一件专利。"; return; }
                if (!forceRefresh && HasTodayOfficialResult(record))
                {
                    _sessionDiagnostic = "显示今天保存的官网核实结果。";
                    _queryResult.Text = FormatSavedOfficialSummary(record); _queryResult.Visibility = Visibility.Visible;
                    UpdateRefreshState(); return;
                }
                await StartQueryAsync(OfficialQueryMode.All, new[] { record.ApplicationNumber }, forceRefresh);
            }

            /// <summary>
            /// Guards run in order: no coordinator, a start already in progress, manual observation
            /// running, mismatched manual credentials, then an empty scope. Only after all of these
            /// does the awaited start check run.
            /// </summary>
            async Task StartQueryAsync(OfficialQueryMode mode, IEnumerable<string> numbers, bool force, bool retryFailures = false, bool? feesOnly = null)
            {
                if (_coordinator == null) return;
                if (_startingQuery) return;
                if (_diagnosing) { ShowQueryTasks(0, _latestProgress == null ? null : _latestProgress.JobId, null); SetStatus("正在观察官网手动请求，请先完成观察。", false); return; }
                // Exactly one filled credential is rejected. For example, token "abc" with an
                // empty userType gives false != true, which is true, so the hint is shown.
                if (_token.Password.Trim().Length == 0 != (_userType.Password.Trim().Length == 0))
                {
                    _sessionHint.Text = "手动凭据需同时填写令牌和 userType；清空两项可使用自动会话。";
                    return;
                }
                // Duplicates are removed. A null scope is passed to StartAsync unchanged, while a
                // list that ends up empty stops the start here.
                String[] snapshot = numbers == null ? null : numbers.Distinct().ToArray();
                if (snapshot != null && snapshot.Length == 0) { SetStatus("请先选中要核查的专利；当前范围为空，未启动查询。", false); return; }
                // _startingQuery stays set across the awaited check so a second click returns at
                // the early guard. The finally clears it even when the check returns false.
                _startingQuery = true; UpdateRefreshState();
                try { if (!await CanStartNewQueryAsync()) return; }
                finally { _startingQuery = false; if (!_closed) UpdateRefreshState(); }
                // The window may have closed during the await, so nothing more is done on its
                // controls.
                if (_closed) return;
                // Only a single-patent query gets its saved summary shown afterwards.
                string singleNumber = snapshot != null && snapshot.Length == 1 ? snapshot[0] : null;
                _refreshing = true; _sessionDiagnostic = ""; _queryResult.Clear(); _queryResult.Visibility = Visibility.Collapsed;
                UpdateRefreshState();
                try
                {
                    OfficialQueryProgress progress = await _coordinator.StartAsync(mode, snapshot, force, retryFailures, feesOnly);
                    if (_closed) return;
                    await LoadLocalAsync();
                    if (_closed) return;
                    UpdateQueryProgress();
                    // Message priority is blocked, then paused, then cancelled, then any failed or
                    // unknown items, then successes. If none apply, nothing needed a request.
                    if (progress.Status == "blocked")
                        _sessionDiagnostic = QueryBlockedText(progress.BlockReason);
                    else if (progress.Status == "paused")
                        _sessionDiagnostic = "查询任务已暂停；已完成的记录已保存，可继续剩余项目。";
                    else if (progress.Status == "cancelled")
                        _sessionDiagnostic = "查询任务已取消；已完成的记录已保存。";
                    else if (progress.Failed > 0 || progress.Unknown > 0)
                        _sessionDiagnostic = "部分官网核验未完成；已有缴费记录保留。请到任务详情 → 失败记录，重查可恢复项或勾选重查。";
                    else if (progress.Succeeded > 0)
                        _sessionDiagnostic = progress.FeesOnly ? "官网费用已核对并保存；本次快速核查未更新基本资料及法律状态。" : "官网费用记录已核对并逐件保存。";
                    else _sessionDiagnostic = "没有需要重新请求官网的专利；已使用本地记录。";
                    // The summary is shown only if the record still exists and now has a
                    // verification time.
                    if (singleNumber != null)
                    {
                        PatentRecord updated = Find(_ledger, singleNumber);
                        if (updated != null && updated.LastVerifiedAtUtc.HasValue)
                        {
                            _queryResult.Text = FormatSavedOfficialSummary(updated); _queryResult.Visibility = Visibility.Visible;
                        }
                    }
                    SetStatus("", false);
                }
                catch (Exception error)
                {
                    // The catch also covers LoadLocalAsync, so a ledger-reload failure after a
                    // started job reports through the same message.
                    if (_closed) return;
                    _sessionDiagnostic = "查询任务未能启动或继续；本地台账未被清除。";
                    SetStatus(KnownQueryError(error), true);
                }
                finally { _refreshing = false; if (!_closed) { UpdateQueryProgress(); UpdateRefreshState(); } }
            }
            /// <summary>
            /// Messages containing one of four known phrases are shown as they are. Any other
            /// error, or a null one, becomes generic text so internal details aren't shown.
            /// </summary>
            static string KnownQueryError(Exception error)
            {
                string message = (error?.Message) ?? string.Empty;
                return message.Contains("已有未完成的官网查询任务") ||
                    message.Contains("另一窗口正在执行官网查询任务") ||
                    message.Contains("当前没有符合条件的专利") ||
                    message.Contains("官网要求的等待时间尚未结束")
                    ? message : "查询任务状态或本地文件读取失败，请刷新台账后重试。";
            }
            /// <summary>
            /// Maps a job's block reason to user text. Scheduler write failure is checked first,
            /// then login states, then HTTP and service reasons. Null, empty or unknown reasons get
            /// the generic stop message.
            /// </summary>
            static string QueryBlockedText(string reason)
            {
                if (reason == "scheduler_write_failed") return "本地请求间隔记录暂时无法写入，已暂停查询。请稍后重试；这不是官网登录过期或网络错误。";
                if (OfficialLoginStates.Values.Contains(reason) && !String.IsNullOrEmpty(reason)) return OfficialLoginStates.Label(reason);
                if (reason == "http_412" || reason == "service_412") return "官网未接受本次自动查询，已停止连续请求。已有数据保留；请对照官网手动查询并查看脱敏诊断。";
                if (reason == "auth_expired" || reason == "auth_required") return "查询接口未接受当前认证，请重新完成查询系统授权后继续任务。";
                if (reason == "rate_limited") return "官网要求降低请求频率；任务已暂停，请按页面提示等待后继续。";
                if (reason == "permission_denied") return "官网拒绝本次查询；请在官网确认访问权限后继续。";
                if (reason == "schema_changed") return "官网费用数据格式未能完整核对，已停止批量请求；原记录保留。";
                return "官网查询已停止；原记录保留，请查看脱敏诊断。";
            }
            /// <summary>
            /// The headless run's wording of a block reason is QueryBlockedText's, without its
            /// closing full stop, because the caller ends the sentence itself.
            /// </summary>
            internal static string AutomaticBlockReason(string code)
            {
                return QueryBlockedText(code).TrimEnd('。');
            }
            /// <summary>
            /// May be raised on any thread. Off the UI thread it re-posts itself through
            /// BeginInvoke, and on arrival it checks _closed again before applying the progress.
            /// </summary>
            void OnQueryProgressChanged(OfficialQueryProgress progress)
            {
                if (_closed)
                {
                    return;
                }
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action<OfficialQueryProgress>(this.OnQueryProgressChanged), new object[] { progress });
                    return;
                }
                this.ApplyQueryProgress(progress);
            }
            /// <summary>
            /// Exceptions are caught inside because nothing awaits this method. A call made while a
            /// read is in progress is dropped, not queued.
            /// </summary>
            async void UpdateQueryProgress()
            {
                if (_coordinator == null || _closed || _readingProgress) return;
                _readingProgress = true;
                try
                {
                    // Progress is read on a thread-pool thread and applied only after returning to
                    // the UI context.
                    OfficialQueryProgress progress = await Task.Run(() => _coordinator.GetProgress());
                    if (_closed) return;
                    ApplyQueryProgress(progress);
                }
                catch
                {
                    if (!_closed)
                    {
                        _queueStatus.Text = "查询任务状态暂时无法读取；台账仍可使用。";
                    }
                }
                finally { _readingProgress = false; }
            }
            /// <summary>
            /// The completed-count watermark resets to -1 whenever the job id changes, so the first
            /// update of a new job is always treated as new. For example, Completed 0 sets the mark
            /// without a reload, and a later Completed 3 triggers LoadLocalAsync, which runs
            /// without being awaited.
            /// </summary>
            void ApplyQueryProgress(OfficialQueryProgress progress)
            {
                _latestProgress = progress;
                if (_lastQueueJobId != progress.JobId) { _lastQueueJobId = progress.JobId; _lastQueueCompleted = -1; }
                RenderQueryProgress(progress);
                if (_ledger != null && progress.Completed > _lastQueueCompleted)
                {
                    _lastQueueCompleted = progress.Completed;
                    if (progress.Completed > 0) LoadLocalAsync();
                }
                UpdateRefreshState();
            }
            void RenderQueryProgress(OfficialQueryProgress progress)
            {
                RenderCompactQueryProgress(progress);
            }
            /// <summary>
            /// Counts ledger items whose policy status as of today is "pending", and how many of
            /// them are high risk. Both counts are set to -1 when settings or policy evaluation
            /// throws, and UpdateSmartQueryButton receives whichever values result.
            /// </summary>
            void UpdatePendingQueryCounts()
            {
                _pendingQueryCount = 0; _highRiskPendingCount = 0;
                if (_coordinator == null || _ledger == null) return;
                try
                {
                    OfficialQuerySettings settings = _coordinator.LoadSettings();
                    foreach (PatentRecord record in _ledger.Patents)
                    {
                        if (record == null) continue;
                        OfficialQueryItem item = OfficialQueryPolicy.MakeItem(record, DateTime.Today, _ledger.Settings, settings, false, false);
                        if (item.Status != "pending") continue;
                        _pendingQueryCount++;
                        if (OfficialQueryPolicy.IsHighRisk(item, settings)) _highRiskPendingCount++;
                    }
                }
                catch { _pendingQueryCount = -1; _highRiskPendingCount = -1; }
                UpdateSmartQueryButton();
            }
            /// <summary>
            /// Pause runs off the UI thread. Progress is re-read afterwards even if pausing failed,
            /// so the display reflects the coordinator's actual state.
            /// </summary>
            async Task PauseQueryAsync()
            {
                if (_coordinator == null) return;
                try { await Task.Run(() => _coordinator.Pause()); }
                catch { SetStatus("暂停任务失败，请刷新台账后重试。", true); }
                if (!_closed) UpdateQueryProgress();
            }
            /// <summary>
            /// The auto-recovery flag comes from the settings snapshot stored with the latest job,
            /// not from the current settings, and it is false when there is no job.
            /// </summary>
            string QueryResumeLabel(OfficialQueryProgress progress)
            {
                OfficialQueryJob job = _coordinator == null ? null : _coordinator.LatestJob;
                return OfficialLoginStates.ResumeLabel(progress.Status, progress.BlockReason,
                    job != null && job.SettingsSnapshot.AutoLoginRecovery);
            }
        }
    }
}
