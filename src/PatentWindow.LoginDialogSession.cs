/*
 * Edits a set of login-account drafts in a dialog, picks accounts for parallel queries, filters
 * the query diagnostic log into a preview, and replaces or appends saved ledger views. In
 * LoginDialogSession,
 * ShowDraft loads the current draft into the form and CaptureDraft writes the form back into it.
 * Most handlers capture first, then change LoginProfileId or the drafts, then re-show. The loading
 * flag stops those handlers from capturing while fields are being set in code. Delegates such as
 * capture, show, refresh and refreshParallel are stored in fields and called in place of the
 * methods. Filter predicates are built once, cached on their owning object, and read that object's
 * fields on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace PatentRuntime {
public static partial class ProgramCore {
  public sealed partial class PatentWindow : Window {

/// <summary>
/// Pairs the filtered events with their compact text. Both are built from the same list, so the
/// count and the text always describe the same events.
/// </summary>
internal sealed class DiagnosticLogPreview
{
	public DiagnosticLogPreview(System.Collections.Generic.List<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent> events, string text)
	{
		this.Events = events;
		this.Text = text;
	}

	public System.Collections.Generic.List<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent> Events { get; }

	public string Text { get; }
}

internal sealed class SavedViewReplacement
{
	public System.Func<PatentRuntime.ProgramCore.LedgerSavedView, bool> matchesReplaced;

	public string replacedId;

	public PatentRuntime.ProgramCore.LedgerSavedView snapshot;
}

internal sealed partial class SavedViewUpdate
{
	public PatentRuntime.ProgramCore.PatentWindow.SavedViewReplacement replacement;

	public System.Collections.Generic.List<PatentRuntime.ProgramCore.LedgerSavedView> saved;

	/// <summary>
	/// If the ledger has no saved views, an empty list is created first, so the lookup below never
	/// runs on null. A view whose Id equals replacedId is replaced in place, keeping its position.
	/// Otherwise the snapshot is appended at the end.
	/// </summary>
	internal void ReplaceSavedView(PatentRuntime.ProgramCore.PatentLedger l)
	{
		if (l.Settings.SavedViews == null)
		{
			l.Settings.SavedViews = new System.Collections.Generic.List<PatentRuntime.ProgramCore.LedgerSavedView>();
		}
		System.Collections.Generic.List<PatentRuntime.ProgramCore.LedgerSavedView> views = l.Settings.SavedViews;
		System.Func<PatentRuntime.ProgramCore.LedgerSavedView, bool> matchesReplaced;
		// The predicate is cached in replacement.matchesReplaced and reused on later calls. It
		// reads replacedId when it runs, so a changed replacedId still takes effect.
		if ((matchesReplaced = this.replacement.matchesReplaced) == null)
		{
			matchesReplaced = (this.replacement.matchesReplaced = ((PatentRuntime.ProgramCore.LedgerSavedView v) => v.Id == this.replacement.replacedId));
		}
		PatentRuntime.ProgramCore.LedgerSavedView replacedView = System.Linq.Enumerable.FirstOrDefault<PatentRuntime.ProgramCore.LedgerSavedView>(views, matchesReplaced);
		if (replacedView != null)
		{
			// The snapshot takes over the old Id, so a later lookup by that Id finds the new view
			// in the same slot.
			this.replacement.snapshot.Id = replacedView.Id;
			l.Settings.SavedViews[l.Settings.SavedViews.IndexOf(replacedView)] = this.replacement.snapshot;
		}
		else
		{
			l.Settings.SavedViews.Add(this.replacement.snapshot);
		}
		// ToList makes a separate copy, so later changes to the settings list do not show up in
		// saved.
		this.saved = System.Linq.Enumerable.ToList<PatentRuntime.ProgramCore.LedgerSavedView>(l.Settings.SavedViews);
	}
}

/// <summary>
/// Empty job or key strings mean no restriction. They must not be null, because their Length is
/// read.
/// </summary>
internal sealed class DiagnosticLogFilter
{
	public System.DateTime start;

	public string job;

	public string key;

	public string http;

	public string failure;

	public string stage;

	public bool onlyFailed;

	public string rawState;

	/// <summary>
	/// The cached predicate is filled in by DiagnosticLogQuery.BuildPreview. It reads this object's
	/// fields on each call, so changing a field changes later matches.
	/// </summary>
	public System.Func<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent, bool> eventFilter;

	/// <summary>
	/// The patent key must match exactly here, while BuildPreview matches it as a substring. Empty
	/// key and job still act as wildcards.
	/// </summary>
	internal bool IsFeeFailure(PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent e)
	{
		return e.Stage == "fee" && e.Outcome == "failure" && (this.key.Length == 0 || e.PatentKey == this.key) && (this.job.Length == 0 || e.JobId == this.job);
	}

	internal bool IsManualSuccess(PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent e)
	{
		// A null ServiceCode becomes 0 and so never counts as a manual success. Both the HTTP
		// status and the service code must be 200.
		return e.Stage == "manual" && e.HttpStatus == 200 && e.ServiceCode.GetValueOrDefault() == 200 && (this.key.Length == 0 || e.PatentKey == this.key) && (this.job.Length == 0 || e.JobId == this.job);
	}
}

internal sealed class DiagnosticLogQuery
{
	public System.Collections.Generic.IList<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent> source;

	public PatentRuntime.ProgramCore.PatentWindow.DiagnosticLogFilter filter;

	/// <summary>
	/// The predicate is built on first use and stored on the filter, then applied to source.
	/// </summary>
	internal PatentRuntime.ProgramCore.PatentWindow.DiagnosticLogPreview BuildPreview()
	{
		System.Func<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent, bool> matches;
		if ((matches = this.filter.eventFilter) == null)
		{
			// The date test compares the event's local date with start's date, so start's time of
			// day is ignored. The HTTP choice works like this: the "5xx" label matches 500 to 599,
			// the no-HTTP label matches status 0, and any other value is compared as text. For
			// example, "404" matches an event whose status is 404. The key is matched as a
			// substring, so "123" matches "ZL2023123". Each catch-all label turns its own test
			// off, and so does an empty raw-state choice; the other raw-state choices work as
			// their labels in the task centre say.
			matches = (this.filter.eventFilter = ((PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent e) => e.TimeUtc.ToLocalTime().Date >= this.filter.start.Date && (this.filter.job.Length == 0 || e.JobId == this.filter.job) && (this.filter.key.Length == 0 || e.PatentKey.Contains(this.filter.key)) && (this.filter.http == "全部HTTP" || (this.filter.http == "5xx" && e.HttpStatus >= 500 && e.HttpStatus <= 599) || (this.filter.http == "无HTTP" && e.HttpStatus == 0) || e.HttpStatus.ToString() == this.filter.http) && (this.filter.failure == "全部失败类型" || e.FailureKind == this.filter.failure) && (this.filter.stage == "全部接口" || e.Stage == this.filter.stage) && (!this.filter.onlyFailed || e.Outcome == "failure") && (string.IsNullOrEmpty(this.filter.rawState) || (this.filter.rawState == "有原始状态" ? !string.IsNullOrEmpty(e.RawState) : this.filter.rawState == "结果不确定" ? e.FailureKind == "content_unrecognized" || e.FailureKind == "outcome_unknown" : e.DecisionCode == "submit_failed" || e.DecisionCode == "replan_required" || e.DecisionCode == "login_required" || e.DecisionCode == "permission_denied" || e.DecisionCode == "block_detected"))));
		}
		// The matches are put into a list once, so the preview text and the Events list come from
		// the same pass.
		System.Collections.Generic.List<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent> matched = System.Linq.Enumerable.ToList<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent>(System.Linq.Enumerable.Where<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent>(this.source, matches));
		return new PatentRuntime.ProgramCore.PatentWindow.DiagnosticLogPreview(matched, PatentRuntime.ProgramCore.PatentWindow.CompactLogPreview(matched));
	}
}

/// <summary>
/// Holds the two projections RefreshParallelChoices lists: a draft's profile, and a stand-in
/// profile for a selected id that no draft has, shown as not enabled.
/// </summary>
private sealed class ParallelChoiceProfiles
{
	public static readonly PatentRuntime.ProgramCore.PatentWindow.ParallelChoiceProfiles Instance = new PatentRuntime.ProgramCore.PatentWindow.ParallelChoiceProfiles();

	internal PatentRuntime.ProgramCore.OfficialAccountProfile DraftProfile(PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft draft)
	{
		return draft.Profile;
	}

	internal PatentRuntime.ProgramCore.OfficialAccountProfile MissingProfile(string id)
	{
		return new PatentRuntime.ProgramCore.OfficialAccountProfile { Id = id, Name = id, Enabled = false };
	}
}

/// <summary>
/// One parallel-account check box: checking adds its id to the dialog's selection and unchecking
/// removes it, then the count text is refreshed.
/// </summary>
internal sealed class ParallelAccountChoice
{
	public PatentRuntime.ProgramCore.PatentWindow.LoginDialogSession session;

	public PatentRuntime.ProgramCore.OfficialAccountProfile profile;

	public string id;

	public System.Windows.Controls.CheckBox box;

	internal void AccountChecked(object sender, System.Windows.RoutedEventArgs e)
	{
		this.session.dialog.ParallelLoginAccountIds.Add(this.id);
		this.session.updateParallelHint();
	}

	internal void AccountUnchecked(object sender, System.Windows.RoutedEventArgs e)
	{
		this.session.dialog.ParallelLoginAccountIds.Remove(this.id);
		this.session.updateParallelHint();
	}
}

internal sealed partial class LoginDialogSession
{
	public PatentRuntime.ProgramCore.PatentWindow.FormDialog dialog;

	public System.Windows.Controls.TextBlock parallelHint;

	public System.Windows.Controls.StackPanel parallelChoices;

	public PatentRuntime.ProgramCore.OfficialQuerySettings settings;

	public PatentRuntime.ProgramCore.PatentWindow owner;

	public bool loading;

	public System.Collections.Generic.Dictionary<string, string> chromeProfiles;

	public System.Action capture;

	public System.Action updateParallelHint;

	public System.Action updateParallelControls;

	public System.Action refreshParallel;

	public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> profileLists;

	public System.Windows.Controls.ComboBox chromeChoice;

	public System.Collections.Generic.List<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent> recentLogin;

	public System.Windows.Controls.TextBlock accountSummary;

	public System.Action show;

	public System.Windows.Controls.TextBlock hint;

	public System.Windows.Controls.ComboBox choices;

	public System.Action refresh;

	public System.Func<string, bool> unavailableFilter;

	public System.Func<string, bool> missingFilter;

	private bool IsActiveParallelAccount(PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft draft)
	{
		return draft.Profile.Enabled && (draft.Profile.Id == this.settings.DefaultAccountId || draft.Profile.Id == this.settings.ParallelSecondAccountId);
	}

	/// <summary>
	/// Shows the selected count. A count from 2 to 5 reads as that many parallel lanes, and any
	/// other count asks for 2 to 5. For example, 3 ids give "已选 3 个账号 · 3 路并行", while 1 id gives
	/// the request text. A warning is added when any selected id is disabled or has no draft.
	/// </summary>
	internal void UpdateParallelHint()
	{
		int count = this.dialog.ParallelLoginAccountIds.Count;
		this.parallelHint.Text = string.Concat(new string[]
		{
			"已选 ",
			count.ToString(),
			" 个账号",
			(count >= 2 && count <= 5) ? (" · " + count.ToString() + " 路并行") : " · 请勾选2至5个账号"
		});
		// The method-group delegate is created once and kept in unavailableFilter.
		if (System.Linq.Enumerable.Any<string>(this.dialog.ParallelLoginAccountIds, this.unavailableFilter ?? (this.unavailableFilter = new System.Func<string, bool>(this.IsUnavailableAccount))))
		{
			this.parallelHint.Text += " · 已选账号中有停用或缺失项，请重新选择";
		}
	}

	/// <summary>
	/// True when no draft has this id while also being enabled. This covers both an unknown id and
	/// a disabled account.
	/// </summary>
	internal bool IsUnavailableAccount(string id)
	{
		return !System.Linq.Enumerable.Any<PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft>(this.dialog.LoginDrafts, (PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft d) => d.Profile.Id == id && d.Profile.Enabled);
	}

	/// <summary>
	/// Rebuilds every checkbox from scratch. It lists all drafts in order, then any selected ids
	/// that no draft has, so a stale selection still appears in the list.
	/// </summary>
	internal void RefreshParallelChoices()
	{
		this.parallelChoices.Children.Clear();
		foreach (PatentRuntime.ProgramCore.OfficialAccountProfile profile in System.Linq.Enumerable.Concat<PatentRuntime.ProgramCore.OfficialAccountProfile>(System.Linq.Enumerable.Select<PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft, PatentRuntime.ProgramCore.OfficialAccountProfile>(this.dialog.LoginDrafts, new System.Func<PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft, PatentRuntime.ProgramCore.OfficialAccountProfile>(PatentRuntime.ProgramCore.PatentWindow.ParallelChoiceProfiles.Instance.DraftProfile)), System.Linq.Enumerable.Select<string, PatentRuntime.ProgramCore.OfficialAccountProfile>(System.Linq.Enumerable.Where<string>(this.dialog.ParallelLoginAccountIds, this.missingFilter ?? (this.missingFilter = new System.Func<string, bool>(this.IsMissingAccount))), new System.Func<string, PatentRuntime.ProgramCore.OfficialAccountProfile>(PatentRuntime.ProgramCore.PatentWindow.ParallelChoiceProfiles.Instance.MissingProfile))))
		{
			// Each checkbox gets its own ParallelAccountChoice holding the profile and id, so its
			// Checked and Unchecked handlers know which account they belong to.
			PatentRuntime.ProgramCore.PatentWindow.ParallelAccountChoice choice = new PatentRuntime.ProgramCore.PatentWindow.ParallelAccountChoice();
			choice.session = this;
			choice.profile = profile;
			choice.id = choice.profile.Id;
			choice.box = new System.Windows.Controls.CheckBox
			{
				Content = PatentRuntime.ProgramCore.PatentWindow.ParallelAccountLabel(choice.profile) + (choice.profile.Enabled ? "" : " · 已停用"),
				IsChecked = this.dialog.ParallelLoginAccountIds.Contains(choice.id),
				Foreground = this.owner._colors.Fg,
				Margin = new System.Windows.Thickness(0.0, 2.0, 0.0, 8.0)
			};
			choice.box.Checked += new System.Windows.RoutedEventHandler(choice.AccountChecked);
			choice.box.Unchecked += new System.Windows.RoutedEventHandler(choice.AccountUnchecked);
			this.parallelChoices.Children.Add(choice.box);
		}
		// Refreshes the count text after the rebuild, because the set of choices may have changed.
		this.updateParallelHint();
	}

	/// <summary>
	/// Unlike IsUnavailableAccount, this ignores Enabled. A disabled draft still counts as present.
	/// </summary>
	internal bool IsMissingAccount(string id)
	{
		return !System.Linq.Enumerable.Any<PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft>(this.dialog.LoginDrafts, (PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft d) => d.Profile.Id == id);
	}

	internal void UpdateParallelControls()
	{
		// The parallel checkboxes can be used only when the query mode is the multi-account
		// parallel option.
		this.parallelChoices.IsEnabled = (this.dialog.Value("accountQueryMode") == "多账号并行");
	}

	internal void AccountQueryModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		this.updateParallelControls();
	}

	private bool IsDefaultDraft(PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft draft)
	{
		return draft.Profile.Id == this.dialog.DefaultLoginProfileId;
	}

	/// <summary>
	/// Writes the form back into the draft whose Id equals LoginProfileId. First throws if no draft
	/// has that id. The early return while loading stops a half-filled form from overwriting the
	/// draft.
	/// </summary>
	internal void CaptureDraft()
	{
		if (this.loading)
		{
			return;
		}
		PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft draft = this.dialog.LoginDrafts.First((PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft d) => d.Profile.Id == this.dialog.LoginProfileId);
		draft.Profile.Name = this.dialog.Value("profileName").Trim();
		draft.Profile.BrowserEnvironment = this.dialog.Value("profileEnvironment").Trim();
		draft.Profile.ManagedBrowser = this.dialog.BoolValue("profileManaged");
		string chromeValue = this.dialog.Value("profileChrome");
		// The unbound label clears the directory. Any other label is looked up in reverse, from
		// display text back to directory key.
		if (chromeValue == "未绑定（环境已连接时仍可使用）")
		{
			draft.Profile.ProfileDirectory = "";
		}
		else
		{
			System.Collections.Generic.KeyValuePair<string, string> binding = System.Linq.Enumerable.FirstOrDefault<System.Collections.Generic.KeyValuePair<string, string>>(this.chromeProfiles, (System.Collections.Generic.KeyValuePair<string, string> p) => p.Value == chromeValue);
			// When no label matches, the default pair has a null Key, and the stored directory is
			// left as it was.
			if (binding.Key != null)
			{
				draft.Profile.ProfileDirectory = binding.Key;
			}
		}
		draft.Profile.Enabled = this.dialog.BoolValue("profileEnabled");
		draft.Type = this.dialog.Value("loginType");
		draft.Account = this.dialog.Value("loginAccount").Trim();
		draft.Password = this.dialog.PasswordValue("loginPassword");
		// The default is only ever set here, never cleared. Unticking the box on the current
		// default leaves DefaultLoginProfileId unchanged.
		if (this.dialog.BoolValue("profileDefault"))
		{
			this.dialog.DefaultLoginProfileId = draft.Profile.Id;
		}
	}

	internal void ProfileOptionChecked(object sender, System.Windows.RoutedEventArgs e)
	{
		if (this.loading)
		{
			return;
		}
		// Captures before refreshing, so changes such as the enabled flag are shown in the
		// parallel list.
		this.capture();
		this.refreshParallel();
	}

	internal void ProfileOptionUnchecked(object sender, System.Windows.RoutedEventArgs e)
	{
		if (this.loading)
		{
			return;
		}
		this.capture();
		this.refreshParallel();
	}

	/// <summary>
	/// Sets loading for the whole load, so the field-change handlers do not capture values mid-way.
	/// </summary>
	internal void ShowDraft()
	{
		this.loading = true;
		PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft draft = this.dialog.LoginDrafts.First((PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft d) => d.Profile.Id == this.dialog.LoginProfileId);
		this.dialog.SetFieldText("profileName", draft.Profile.Name);
		this.dialog.SetFieldText("profileEnvironment", draft.Profile.BrowserEnvironment);
		// Picks the profile map by BrowserKind, and the indexer throws if that kind has no entry.
		// chromeProfiles refers to the same dictionary, so entries added below stay in
		// profileLists.
		this.chromeProfiles = this.profileLists[draft.Profile.BrowserKind];
		this.dialog.SetCheck("profileManaged", draft.Profile.ManagedBrowser);
		this.dialog.SetEnabled("profileEnvironment", !draft.Profile.ManagedBrowser);
		string directory = draft.Profile.ProfileDirectory;
		// A saved directory that is not in the map is added under a "saved" label. The stored
		// binding can still be selected and shown.
		if (directory.Length > 0 && !this.chromeProfiles.ContainsKey(directory))
		{
			this.chromeProfiles[directory] = directory + "（已保存）";
		}
		this.chromeChoice.ItemsSource = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Concat<string>(new string[]
		{
			"未绑定（环境已连接时仍可使用）"
		}, this.chromeProfiles.Values));
		this.dialog.SetChoice("profileChrome", (directory.Length == 0) ? "未绑定（环境已连接时仍可使用）" : this.chromeProfiles[directory]);
		this.dialog.SetEnabled("profileChrome", !draft.Profile.ManagedBrowser);
		this.dialog.SetCheck("profileEnabled", draft.Profile.Enabled);
		this.dialog.SetCheck("profileDefault", draft.Profile.Id == this.dialog.DefaultLoginProfileId);
		this.dialog.SetChoice("loginType", draft.Type);
		this.dialog.SetFieldText("loginAccount", draft.Account);
		this.dialog.SetPassword("loginPassword", draft.Password);
		// recentLogin is sorted newest first, so the first match is the latest verification. It
		// must already be set, because FirstOrDefault rejects a null source.
		PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent lastVerified = System.Linq.Enumerable.FirstOrDefault<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent>(this.recentLogin, (PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent e) => e.AccountId == draft.Profile.Id);
		this.accountSummary.Text = string.Concat(new string[]
		{
			"当前编辑：",
			draft.Profile.Name,
			(draft.Profile.Id == this.dialog.DefaultLoginProfileId) ? " · 新任务默认账号" : "",
			"\n",
			(lastVerified != null) ? ("最近验证：" + lastVerified.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "（历史结果，当前在线状态尚未检查）") : "暂无该账号的成功验证记录。"
		});
		// loading is cleared before refreshParallel, so the rebuild and the handlers after it run
		// as normal.
		this.loading = false;
		this.refreshParallel();
	}

	internal async System.Threading.Tasks.Task LoadRecentLoginsAsync()
	{
		try
		{
			// After the await, the dialog may have closed. Nothing is updated unless it is still
			// visible.
			System.Collections.Generic.IList<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent> source = await this.dialog.DiagnosticEvents;
			if (this.dialog.IsVisible)
			{
				// Captures before show reloads the fields, so edits typed during the wait are
				// kept.
				this.capture();
				this.recentLogin = System.Linq.Enumerable.ToList<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent>(System.Linq.Enumerable.OrderByDescending<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent, System.DateTime>(System.Linq.Enumerable.Where<PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent>(source, (PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent e) => e.RawState == "login_verified"), (PatentRuntime.ProgramCore.OfficialQueryDiagnosticEvent e) => e.TimeUtc));
				this.show();
			}
		}
		catch
		{
			if (this.dialog.IsVisible)
			{
				this.accountSummary.Text = "历史验证记录暂时无法读取；账号草稿保留。";
			}
		}
	}

	internal void BrowserModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		if (this.loading)
		{
			return;
		}
		// Captures first, then gives every draft the same browser: "msedge" for the Edge choice
		// and "chrome" for all others.
		this.capture();
		string browser = (this.dialog.Value("browserMode") == "Edge") ? "msedge" : "chrome";
		foreach (PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft d in this.dialog.LoginDrafts)
		{
			d.Profile.Browser = browser;
		}
		this.show();
		this.hint.Text = "保存后所有账号统一使用" + PatentRuntime.ProgramCore.OfficialManagedBrowser.DisplayName(browser) + "。测试登录会打开对应官网页面；原浏览器资料保留。";
	}

	internal void RefreshChoices()
	{
		this.loading = true;
		// Labels are numbered from 1, for example "2 · name" for the second draft, so list index i
		// matches LoginDrafts[i].
		this.choices.ItemsSource = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Select<PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft, string>(this.dialog.LoginDrafts, (PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft d, int i) => i + 1 + " · " + d.Profile.Name));
		// FindIndex gives -1 when no draft has the id, and -1 leaves the box with no selection.
		// loading keeps AccountChoiceChanged from firing while the list is swapped.
		this.choices.SelectedIndex = this.dialog.LoginDrafts.FindIndex((PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft d) => d.Profile.Id == this.dialog.LoginProfileId);
		this.loading = false;
		this.show();
	}

	internal void AccountChoiceChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		// A negative index happens while the list is being replaced. It is ignored so that no
		// draft is looked up at -1.
		if (this.loading || this.choices.SelectedIndex < 0)
		{
			return;
		}
		// Captures before switching, so edits are saved to the draft being left, not to the next
		// one.
		this.capture();
		this.dialog.LoginProfileId = this.dialog.LoginDrafts[this.choices.SelectedIndex].Profile.Id;
		this.show();
	}

	internal void ManagedBrowserChecked(object sender, System.Windows.RoutedEventArgs e)
	{
		// A managed browser turns off manual entry of both the environment and the profile
		// binding.
		this.dialog.SetEnabled("profileEnvironment", false);
		this.dialog.SetEnabled("profileChrome", false);
	}

	internal void ManagedBrowserUnchecked(object sender, System.Windows.RoutedEventArgs e)
	{
		this.dialog.SetEnabled("profileEnvironment", true);
		this.dialog.SetEnabled("profileChrome", true);
	}

	/// <summary>
	/// Blanks every draft's account and password in memory when the dialog closes, and detaches
	/// CaptureLoginDraft.
	/// </summary>
	internal void DialogClosed(object sender, System.EventArgs e)
	{
		foreach (PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft d in this.dialog.LoginDrafts)
		{
			d.Password = "";
			d.Account = "";
		}
		this.dialog.CaptureLoginDraft = null;
	}

	internal void AddAccount(object sender, System.Windows.RoutedEventArgs e)
	{
		// Adding an account is refused while preparation, refresh, diagnosis, a login test or the
		// worker is active.
		if (this.owner._preparingBrowser || this.owner._refreshing || this.owner._diagnosing || this.owner._loginTestCancellation != null || this.owner._coordinator.WorkerActive)
		{
			this.hint.Text = "请先暂停并等待当前任务结束。";
			return;
		}
		this.capture();
		// The limit is checked after capture, so the current edits are kept even when the add is
		// refused.
		if (this.dialog.LoginDrafts.Count >= 20)
		{
			this.hint.Text = "最多配置20个账号。";
			return;
		}
		// The Id is a new GUID in "N" form, which is 32 hex digits with no dashes. The name counts
		// from the current total, so with 3 drafts the new one is "账号4".
		PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft draft = new PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft
		{
			Profile = new PatentRuntime.ProgramCore.OfficialAccountProfile
			{
				Id = System.Guid.NewGuid().ToString("N"),
				Name = "账号" + (this.dialog.LoginDrafts.Count + 1).ToString(),
				ManagedBrowser = true,
				Browser = ((this.dialog.Value("browserMode") == "Edge") ? "msedge" : "chrome")
			}
		};
		this.dialog.LoginDrafts.Add(draft);
		// The new draft becomes the current one, so refresh selects and shows it.
		this.dialog.LoginProfileId = draft.Profile.Id;
		this.refresh();
		this.hint.Text = "新增账号沿用上方统一浏览器模式。填写账号后保存，或点击“打开专用浏览器／安装扩展”。";
	}

	internal void SaveAccounts(object sender, System.Windows.RoutedEventArgs e)
	{
		// A null result means the save succeeded. Any other result is shown as the message, and
		// then the list is not refreshed.
		string problem = this.owner.SaveLoginConfiguration(this.dialog, true, null, null, null, true);
		this.hint.Text = (problem ?? "账号配置已保存，密码保存在Windows凭据管理器。");
		if (problem == null)
		{
			this.refresh();
		}
	}

	internal void ReportLoginPhase(string phase)
	{
		// BeginInvoke queues the label update on the window's dispatcher, so this can be called
		// from a thread other than the UI thread without blocking it.
		this.owner.Dispatcher.BeginInvoke(new System.Action(() =>
		{
			this.hint.Text = PatentRuntime.ProgramCore.OfficialLoginStates.Label(phase);
		}));
	}

	internal void ClearCredentials(object sender, System.Windows.RoutedEventArgs e)
	{
		// Uses the same busy check as AddAccount.
		if (this.owner._preparingBrowser || this.owner._refreshing || this.owner._diagnosing || this.owner._loginTestCancellation != null || this.owner._coordinator.WorkerActive)
		{
			this.hint.Text = "请先暂停并等待当前任务结束。";
			return;
		}
		try
		{
			// Clears the stored credential first. Because of that, a failure there leaves the
			// draft and form as they were, and the catch shows only the exception type name.
			new PatentRuntime.ProgramCore.OfficialLoginCredentialStore(this.owner._store.DataDirectory, this.dialog.LoginProfileId, false).Clear();
			PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft draft = this.dialog.LoginDrafts.First((PatentRuntime.ProgramCore.PatentWindow.LoginProfileDraft d) => d.Profile.Id == this.dialog.LoginProfileId);
			draft.Account = "";
			draft.Password = "";
			this.dialog.SetFieldText("loginAccount", "");
			this.dialog.ClearPassword("loginPassword");
			this.hint.Text = "当前账号凭据已清除；官网已有登录态仍由对应Profile管理。";
		}
		catch (Exception ex)
		{
			this.hint.Text = "清除失败（" + ex.GetType().Name + "），请核对后重试。";
		}
	}
}
  }

}
}
