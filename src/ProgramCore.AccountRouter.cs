/*
 * Keeps one dedicated browser profile per account, checks that the running browser is the same
 * process the account recorded, and opens work windows for it. It also opens the query page,
 * launches a chosen existing profile, and marks an account switch as verified after a successful
 * query. Three things tie a running browser to an account: its process id, its start time and its
 * executable path. A work window is opened at most once per process while the account's launcher
 * lock is held, and is then minimized only when the user has not touched input meanwhile. Launch,
 * window and identity lookups go through replaceable delegates set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
namespace PatentRuntime {
    public static partial class ProgramCore {
        public sealed partial class OfficialAccountRouter {
            private readonly OfficialQueryStateStore store;
            /// <summary>
            /// Set when the router switched this request to another account; the next response
            /// that surely reached the service confirms the switch.
            /// </summary>
            private bool switchPending;
            /// <summary>
            /// Confirms a pending account switch on the first response that surely reached the
            /// service and got status 200 at both the HTTP and service level. Anything weaker
            /// returns early and leaves the switch pending.
            /// </summary>
            public void ObserveResponse(OfficialRequestContext scope, OfficialQueryDiagnosticEvent response) {
                // A missing response, an unknown or uncertain transport, an unsent request, or any
                // non-200 code leaves switchPending untouched, so a later response can still
                // confirm the switch.
                if (!switchPending || scope.UnknownTransport ||
                    response == null || response.TransportUncertain || !response.RequestSent ||
                    response.HttpStatus != 200 || response.ServiceCode != 200) return;
                // Set inside the update delegate and read after Update returns, so the diagnostic
                // below reports only a state change that really happened.
                bool verified = false;
                store.Update(delegate(OfficialQueryState current) {
                    // The stored job must still be the same job and account this request ran under
                    // and still be in "selected"; a job replaced or switched since then is left
                    // alone.
                    if (current.Job != null && current.Job.Id == scope.JobId &&
                        current.Job.AccountId == scope.AccountId &&
                        current.Job.AccountSwitchState == "selected") {
                        // Clearing the wait time and reason together with the state change means a
                        // verified job no longer carries a pending account wait.
                        current.Job.AccountSwitchState = "verified";
                        current.Job.AccountWaitUntilUtc = null;
                        current.Job.AccountWaitReason = "";
                        verified = true;
                    }
                });
                // Cleared even when no stored job matched, so the check runs once per pending
                // switch and is not retried on later responses.
                switchPending = false;
                if (verified) {
                    scope.Diagnostic(new OfficialQueryDiagnosticEvent {
                        EventName = "account_switch", Stage = "session",
                        AccountId = scope.AccountId, DecisionCode = "account_switch_verified",
                        Outcome = "success"
                    });
                }
            }
            /// <summary>
            /// The settings and account choice of the last Bind. An explicit account (a parallel
            /// lane) never switches.
            /// </summary>
            private OfficialQuerySettings settings;
            private bool explicitAccount;
            /// <summary>
            /// Set when a switch was wanted for an account limit but no other account was free: the
            /// earliest moment one of them leaves its cooldown.
            /// </summary>
            internal DateTime? PoolLimitedUntilUtc;
            internal OfficialAccountRouter(OfficialQueryStateStore store) { this.store = store; }

            /// <summary>
            /// Binds the request to an account: its id, browser, environment and profile folder,
            /// the managed browser folder when the profile has one, and any cooldown still running.
            /// An explicit account must exist and be enabled. Otherwise a missing or disabled id
            /// falls back to the first enabled profile. No usable profile throws
            /// InvalidDataException.
            /// </summary>
            public void Bind(OfficialRequestContext scope, OfficialQuerySettings settings, string accountId, bool explicitAccount) {
                this.settings = settings; this.explicitAccount = explicitAccount;
                List<OfficialAccountProfile> profiles = OfficialAccountProfile.List(store.Load()).Where(p => p.Enabled).ToList();
                OfficialAccountProfile profile = profiles.FirstOrDefault(p => p.Id == (accountId ?? "legacy")) ?? (explicitAccount ? null : profiles.FirstOrDefault());
                if (profile == null) throw new InvalidDataException("查询账号不存在或已停用，请在官网账号设置中核对。");
                Apply(scope, profile);
                scope.AccountRouter = this;
            }

            /// <summary>
            /// Moves the request to the profile and drops everything that belonged to the previous
            /// account: its browser binding and process, and the once-per-request login guards.
            /// </summary>
            private void Apply(OfficialRequestContext scope, OfficialAccountProfile profile) {
                scope.AccountId = profile.Id;
                scope.Browser = profile.BrowserKind;
                scope.AccountEnvironment = profile.ManagedBrowser ? "" : profile.BrowserEnvironment;
                scope.ChromeProfileDirectory = profile.ProfileDirectory;
                scope.ManagedBrowserDirectory = profile.ManagedBrowser ? store.DataDirectory : "";
                scope.AccountBlockedUntilUtc = profile.CooldownUntilUtc.HasValue && profile.CooldownUntilUtc.Value > DateTime.UtcNow ? profile.CooldownUntilUtc : null;
                scope.AttemptedAccountIds.Add(profile.Id);
            }

            /// <summary>
            /// Switches a single-account queue to the next enabled account this request has not
            /// tried and that is not cooling down, when account failover is on and the failure is
            /// known to come from this account. A rate limit cools the failed account for the
            /// server's Retry-After (at least 60 seconds, 10 minutes without one); a refused
            /// permission or request cools it for the transient pause. The job records the chosen
            /// account as selected, and the request waits one request gap before using it. With no
            /// account left the job shows the pool as unavailable and false is returned.
            /// </summary>
            public async Task<bool> TrySwitchAsync(OfficialRequestContext scope, OfficialQueryDiagnosticEvent attempt, string failureCode, CancellationToken cancel) {
                if (explicitAccount || settings == null || !settings.AutoAccountFailover || settings.ParallelAccounts) return false;
                if (scope.UnknownTransport || (attempt != null && attempt.TransportUncertain) || string.IsNullOrEmpty(failureCode)) return false;
                scope.CheckControl(cancel);
                DateTime now = DateTime.UtcNow;
                DateTime? cooldown = failureCode == "rate_limited" ? now.AddSeconds(Math.Max(60, Math.Min(86400, attempt == null || attempt.RetryAfterSeconds == null ? 600 : attempt.RetryAfterSeconds.Value)))
                    : new[] { "permission_denied", "http_412", "service_412" }.Contains(failureCode) ? now.AddMinutes(Math.Max(1, settings.TransientFailurePauseMinutes)) : (DateTime?)null;
                string previous = scope.AccountId;
                OfficialAccountProfile next = null; DateTime? available = null;
                await Task.Run(() => store.Update(delegate(OfficialQueryState current) {
                    OfficialAccountProfile failed = current.Accounts.FirstOrDefault(p => p != null && p.Id == previous);
                    if (failed != null && cooldown.HasValue && (!failed.CooldownUntilUtc.HasValue || failed.CooldownUntilUtc.Value < cooldown.Value)) failed.CooldownUntilUtc = cooldown;
                    OfficialAccountProfile chosen = current.Accounts.FirstOrDefault(p => p != null && p.Enabled && !scope.AttemptedAccountIds.Contains(p.Id)
                        && !(p.CooldownUntilUtc.HasValue && p.CooldownUntilUtc.Value > now));
                    next = chosen == null ? null : chosen.Copy();
                    available = current.Accounts.Where(p => p != null && p.Enabled && p.CooldownUntilUtc.HasValue && p.CooldownUntilUtc.Value > now).Select(p => p.CooldownUntilUtc).Min();
                    if (current.Job == null || current.Job.Id != scope.JobId) return;
                    if (chosen == null) {
                        current.Job.AccountSwitchState = "unavailable";
                        current.Job.AccountWaitUntilUtc = available; current.Job.AccountWaitReason = "account_cooldown";
                    } else {
                        current.Job.AccountId = chosen.Id; current.Job.AccountSwitchState = "selected"; current.Job.BrowserSession = null;
                        current.Job.AccountWaitUntilUtc = now.AddSeconds(settings.EffectiveRequestGapSeconds); current.Job.AccountWaitReason = "switch_backoff";
                    }
                })).ConfigureAwait(false);
                if (next == null) {
                    if (cooldown.HasValue) PoolLimitedUntilUtc = available;
                    scope.Diagnostic(new OfficialQueryDiagnosticEvent { EventName = "account_switch", Stage = "session", DecisionCode = "account_pool_stopped", RawState = failureCode, FailureKind = failureCode, Outcome = "failure" });
                    return false;
                }
                scope.Diagnostic(new OfficialQueryDiagnosticEvent { EventName = "account_switch", Stage = "session", DecisionCode = "account_fallback_selected", RawState = failureCode, FailureKind = failureCode, Outcome = "info" });
                Apply(scope, next);
                scope.BrowserSession = null; scope.ManagedBrowserProcess = null;
                scope.LoginAttempted = false; scope.LoginVerified = false; scope.AuthTrigger = "";
                scope.AccountBlockedUntilUtc = now.AddSeconds(settings.EffectiveRequestGapSeconds);
                scope.ReleaseLoginTurn();
                switchPending = true;
                return true;
            }

            /// <summary>
            /// The account limit a response proves, or "" when it proves none: only a request that
            /// surely reached the service counts. 429 is rate_limited, 403 permission_denied and
            /// 412 http_412 or service_412, read from the HTTP status first and from the service
            /// code when the HTTP status is 200.
            /// </summary>
            public static string FailureCode(OfficialQueryDiagnosticEvent attempt) {
                if (attempt == null || !attempt.RequestSent || attempt.TransportUncertain) return "";
                bool http = attempt.HttpStatus != 0 && attempt.HttpStatus != 200;
                int status = http ? attempt.HttpStatus : attempt.ServiceCode ?? 0;
                return status == 429 ? "rate_limited" : status == 403 ? "permission_denied" : status == 412 ? (http ? "http_412" : "service_412") : "";
            }

            /// <summary>
            /// A login stop may be skipped to another account only when the router may switch,
            /// nothing of this request is uncertain or already submitted, and the state says only
            /// that this account's browser connection or target page is not available.
            /// </summary>
            public static bool CanSkipUnavailable(OfficialRequestContext scope, string state) {
                OfficialAccountRouter router = scope.AccountRouter;
                return router != null && !router.explicitAccount && router.settings != null && router.settings.AutoAccountFailover && !router.settings.ParallelAccounts
                    && !scope.UnknownTransport && !scope.LoginMutationDispatched
                    && (OfficialLoginStates.IsAutomaticConnectionRecoveryFailure(state) || OfficialLoginStates.IsAutomaticTargetRecoveryFailure(state)
                        || OfficialLoginStates.CanLoginAfterPrerequisiteResume(state, true));
            }
        }
        // Dedicated managed Chrome/Edge profiles. The profile is per-account setup state.
        public sealed partial class OfficialManagedBrowser {
            public const string SetupUrl = "https://getquicker.net/Download";
            /// <summary>
            /// Also used as the search text that EnsureBackgroundWindow and OpenQueryPage replace,
            /// so it must match exactly the tail that Arguments produces.
            /// </summary>
            public const string StartupArguments = "--no-first-run --no-default-browser-check --no-startup-window";
            /// <summary>
            /// Opens one minimized blank window in an existing browser instance, because the
            /// startup flags alone open no window.
            /// </summary>
            internal const string BackgroundWindowArguments = "--no-first-run --no-default-browser-check --new-window --start-minimized about:blank";
            public const string QueryUrl = "https://cpquery.cponline.cnipa.gov.cn/chinesepatent/index";
            /// <summary>
            /// Full path of the data directory; it is the root for all account browser folders and
            /// for the restore-generation file.
            /// </summary>
            private readonly string directory;
            public readonly string Browser;
            /// <summary>
            /// The constructor sets these delegates to the native implementations; being internal
            /// fields, they can be replaced, for example to run EnsureBackgroundWindow without real
            /// processes.
            /// </summary>
            internal Func<string> ResolveExecutable;
            internal Func<string, CancellationToken, ProcessCandidate[]> ProcessCandidates;
            internal Func<int, OfficialManagedBrowserProcess> ProcessIdentity;
            internal Func<string, string, bool, CancellationToken, LaunchResult> Launch;
            internal Func<int, bool> HasWindow;
            internal Action<OfficialManagedBrowserProcess, CancellationToken, uint?> FinishWindow;
            [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private static extern bool CreateProcess(
                string app, System.Text.StringBuilder command, IntPtr pa, IntPtr ta,
                bool inherit, int flags, IntPtr env, string directory,
                ref StartupInfo startup, out ProcessInfo result);
            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            private static extern bool CloseHandle(IntPtr handle);
            [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
            private static extern IntPtr OpenProcess(int access, bool inherit, int id);
            [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private static extern bool QueryFullProcessImageName(
                IntPtr process, int flags, System.Text.StringBuilder path, ref int size);
            [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetProcessTimes(IntPtr process, out long creation,
                out long exit, out long kernel, out long user);
            [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetExitCodeProcess(IntPtr process, out int code);
            [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
            private static extern IntPtr CommandLineToArgvW(string commandLine, out int count);
            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            private static extern IntPtr LocalFree(IntPtr memory);
            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            private static extern bool EnumWindows(WindowVisitor visitor, IntPtr parameter);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool IsWindowVisible(IntPtr window);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern IntPtr GetForegroundWindow();
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool ShowWindowAsync(IntPtr window, int command);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool GetLastInputInfo(ref LastInputInfo info);
            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private static extern int GetClassName(IntPtr window, System.Text.StringBuilder name, int maximum);
            /// <summary>
            /// Returns the system tick of the last user input, or null when the call fails.
            /// Comparing two readings tells whether the user typed or moved the mouse in between.
            /// </summary>
            internal static uint? LastInputTick() {
                LastInputInfo info = new LastInputInfo {
                    size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(LastInputInfo))
                };
                return GetLastInputInfo(ref info) ? info.tick : (uint?)null;
            }
            /// <summary>
            /// A window may be minimized when it is not in the foreground, or when it is but no
            /// input arrived while it opened. Example: foreground with before 1000 and after 1000
            /// gives true, after 1200 gives false, and a null tick gives false.
            /// </summary>
            internal static bool CanMinimizeNewWindow(bool foreground, uint? before, uint? after) {
                return !foreground || (before.HasValue && after.HasValue && before.Value == after.Value);
            }
            internal static bool HasBrowserWindow(int processId) {
                return BrowserWindows(processId).Length > 0;
            }
            /// <summary>
            /// Collects the visible top-level windows of one process whose class name is
            /// "Chrome_WidgetWin_1". Failing to enumerate, or to read any class name, throws
            /// instead of returning a possibly short list.
            /// </summary>
            private static IntPtr[] BrowserWindows(int processId) {
                List<IntPtr> windows = new List<IntPtr>();
                bool unreadable = false;
                // The callback always returns true, so every top-level window is visited and no
                // early stop can make EnumWindows report failure.
                if (!EnumWindows(delegate(IntPtr window, IntPtr parameter) {
                    uint value;
                    GetWindowThreadProcessId(window, out value);
                    if ((int)value == processId && IsWindowVisible(window)) {
                        StringBuilder name = new StringBuilder(256);
                        // A class name that cannot be read is only flagged here; the throw comes
                        // after enumeration ends, so the callback never throws across the native
                        // call.
                        if (GetClassName(window, name, name.Capacity) == 0) unreadable = true;
                        if (name.ToString() == "Chrome_WidgetWin_1") windows.Add(window);
                    }
                    return true;
                }, IntPtr.Zero)) throw new System.ComponentModel.Win32Exception(
                    System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                if (unreadable) throw new OfficialLoginStoppedException("managed_browser_identity_unavailable");
                return windows.ToArray();
            }
            /// <summary>
            /// Polls for up to 3 seconds for the owner's first browser window, checking on each
            /// round that the owner is still the same process. When exactly one window shows up, it
            /// is hidden with show command 7 unless the user gave input while it was in front.
            /// </summary>
            private void MinimizeNewWindow(OfficialManagedBrowserProcess owner,
                CancellationToken cancel, uint? inputBeforeLaunch) {
                Stopwatch wait = Stopwatch.StartNew();
                while (wait.ElapsedMilliseconds < 3000) {
                    cancel.ThrowIfCancellationRequested();
                    // A restarted or replaced process with the same id fails the start-time or
                    // path check, which stops the wait instead of acting on another process's
                    // windows.
                    if (!MatchesIdentity(ProcessIdentity(owner.Id), owner.Id, owner.StartedTicks,
                        owner.Executable)) {
                        throw new OfficialLoginStoppedException("managed_browser_identity_unavailable");
                    }
                    IntPtr[] windows = BrowserWindows(owner.Id);
                    if (windows.Length > 0) {
                        // With several windows there is no telling which is new, so none is
                        // touched. The loop still returns, because a window now exists.
                        if (windows.Length == 1 && CanMinimizeNewWindow(
                            GetForegroundWindow() == windows[0], inputBeforeLaunch,
                            LastInputTick())) ShowWindowAsync(windows[0], 7);
                        return;
                    }
                    // Waiting on the token's handle ends the 100 ms pause at once on cancellation,
                    // and the check at the top of the loop then throws.
                    cancel.WaitHandle.WaitOne(100);
                }
            }
            /// <summary>
            /// Starts the browser through CreateProcess so the show value 7 and the flags in
            /// StartupInfo reach the new process. The native handles are closed before returning a
            /// Process looked up by id.
            /// </summary>
            internal static Process StartBackgroundChrome(string executable, string arguments) {
                StartupInfo startup = new StartupInfo {
                    cb = System.Runtime.InteropServices.Marshal.SizeOf(typeof(StartupInfo)),
                    flags = 0x00000080 | 0x00000001, show = 7
                };
                ProcessInfo created;
                // The executable is quoted as the first token because CreateProcess takes the
                // whole command line, and a path with spaces would otherwise split.
                if (!CreateProcess(executable,
                    new StringBuilder("\"" + executable + "\" " + arguments), IntPtr.Zero,
                    IntPtr.Zero, false, 0, IntPtr.Zero, null, ref startup, out created)) {
                    throw new System.ComponentModel.Win32Exception(
                        System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                // If the process has already exited, GetProcessById throws; the finally block
                // still closes both handles, so none leak either way.
                try { return Process.GetProcessById(created.processId); }
                finally { CloseHandle(created.thread); CloseHandle(created.process); }
            }
            internal int LockTimeoutMilliseconds = 5000;
            internal int OwnerTimeoutMilliseconds = 6000;
            internal int PollMilliseconds = 150;
            internal int IdentityTimeoutMilliseconds = 2500;
            /// <summary>
            /// An unknown browser name throws at construction, so Browser is always "chrome" or
            /// "msedge" in every later path and file name.
            /// </summary>
            public OfficialManagedBrowser(string dataDirectory, string browser = "chrome") {
                directory = Path.GetFullPath(dataDirectory);
                Browser = NormalizeBrowser(browser);
                ResolveExecutable = delegate { return FindChrome(Browser); };
                ProcessCandidates = ReadCandidatesBounded;
                ProcessIdentity = ReadNativeProcessIdentity;
                Launch = LaunchNative;
                HasWindow = HasBrowserWindow;
                FinishWindow = MinimizeNewWindow;
            }
            /// <summary>
            /// Opens one work window in the account's running managed browser, under the account's
            /// launcher lock. It returns true only when a launch happened. A missing profile, an
            /// existing window or an earlier attempt on this same process instance all return
            /// false. An owner that is not the expected process throws.
            /// </summary>
            internal bool EnsureBackgroundWindow(string accountId,
                OfficialManagedBrowserProcess expected, CancellationToken cancel) {
                cancel.ThrowIfCancellationRequested();
                // With no recorded process, or no profile folder yet, there is nothing to attach a
                // window to, so it returns false without taking the lock.
                if (expected == null || !Directory.Exists(ProfileDirectory(accountId))) return false;
                string profile = ProfileDirectory(accountId);
                string executable = ResolveExecutable();
                // Chrome and Edge use separate lock files, so one account's two browsers do not
                // block each other.
                using (AcquireLauncher(Path.Combine(AccountDirectory(accountId),
                    Browser == "chrome" ? "launcher.lock" : "msedge-launcher.lock"), cancel, null)) {
                    OfficialManagedBrowserProcess owner = FindOwner(profile, executable, cancel);
                    // The owner found by profile must agree with the caller's recorded process on
                    // id, start time and the executable resolved now; otherwise the account may be
                    // bound to a different browser.
                    if (owner == null || !MatchesIdentity(owner, expected.Id,
                        expected.StartedTicks, executable)) {
                        throw new OfficialLoginStoppedException("managed_browser_identity_unavailable");
                    }
                    if (HasWindow(owner.Id)) return false;
                    // The marker holds the profile, pid and start ticks. A new browser instance,
                    // even with a reused pid, gets a fresh marker and one more attempt.
                    string marker = profile + "|" + owner.Id.ToString(CultureInfo.InvariantCulture) +
                        "|" + owner.StartedTicks.ToString(CultureInfo.InvariantCulture);
                    cancel.ThrowIfCancellationRequested();
                    // The marker is added before launching, so a launch that fails still counts
                    // and is not retried for this process instance.
                    lock (WorkWindowGate) { if (!WorkWindowAttempts.Add(marker)) return false; }
                    // Turns the managed profile's startup flags into the background-window flags
                    // while keeping the quoted --user-data-dir in front.
                    string arguments = Arguments(profile, false, false)
                        .Replace(StartupArguments, BackgroundWindowArguments);
                    // Read before launching so FinishWindow can tell whether the user gave input
                    // while the new window appeared.
                    uint? inputBeforeLaunch = LastInputTick();
                    try {
                        Launch(executable, arguments, false, cancel);
                        FinishWindow(owner, cancel, inputBeforeLaunch);
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (OfficialLoginStoppedException) {
                        throw;
                    } catch {
                        throw new OfficialLoginStoppedException("managed_browser_launch_failed");
                    }
                    return true;
                }
            }
            /// <summary>
            /// Null or empty means Chrome. Matching ignores case, so "MSEdge" gives "msedge". Any
            /// other value throws, so callers only ever see the two lowercase names.
            /// </summary>
            public static string NormalizeBrowser(string browser) {
                if (string.IsNullOrEmpty(browser) ||
                    string.Equals(browser, "chrome", StringComparison.OrdinalIgnoreCase)) return "chrome";
                if (string.Equals(browser, "msedge", StringComparison.OrdinalIgnoreCase)) return "msedge";
                throw new InvalidDataException("浏览器设置无效，请选择 Chrome 或 Edge。");
            }
            public static string DisplayName(string browser) {
                return NormalizeBrowser(browser) == "msedge" ? "Edge" : "Chrome";
            }
            /// <summary>
            /// Each browser gets its own subfolder under the account folder, so a Chrome and an
            /// Edge profile for one account never share data.
            /// </summary>
            public string ProfileDirectory(string accountId) {
                return Path.Combine(AccountDirectory(accountId), Browser);
            }
            /// <summary>
            /// The profile's browser must match this instance. Managed profiles go through Ensure.
            /// An explicit environment with no chosen profile throws, or during a login test
            /// quietly returns. Any other case starts a new window on the query page in the chosen
            /// existing profile.
            /// </summary>
            public void OpenQueryPage(OfficialAccountProfile profile, bool forLoginTest = false) {
                if (profile.BrowserKind != Browser) throw new InvalidDataException(
                    "浏览器配置不一致，请重新打开账号设置。");
                if (profile.ManagedBrowser) {
                    Ensure(profile.Id, false, true);
                    return;
                }
                // Without a stored profile name, an explicit environment gives no profile to
                // launch, so nothing is started.
                if (string.IsNullOrEmpty(profile.ProfileDirectory) &&
                    OfficialAccountProfile.ExplicitEnvironment(profile.BrowserEnvironment)) {
                    if (forLoginTest) return;
                    throw new InvalidDataException(
                        "请先为此账号选择自动启动的个人资料，或在对应浏览器环境中打开官网。");
                }
                // An empty profile name falls back to "Default". The startup flags are replaced so
                // the browser opens a new window with the query page.
                string arguments = ProfileArguments(
                    string.IsNullOrEmpty(profile.ProfileDirectory) ? "Default" : profile.ProfileDirectory,
                    Browser)
                    .Replace(StartupArguments, "--no-first-run --no-default-browser-check --new-window " + QueryUrl);
                var startup = new ProcessStartInfo(FindChrome(Browser), arguments);
                startup.UseShellExecute = false;
                using (Process.Start(startup)) { }
            }

            /// <summary>
            /// Resolves an account's browser folder. A backup binding wins. Otherwise a valid
            /// restore-generation file picks a subfolder. Example: directory C:\data, account a1
            /// and a valid generation g give C:\data\browser-profiles\restore-g\a1. The result must
            /// stay under that root.
            /// </summary>
            public string AccountDirectory(string accountId) {
                if (!OfficialAccountProfile.ValidId(accountId)) throw new InvalidDataException("无效的账号标识。");
                string baseRoot = Path.GetFullPath(Path.Combine(directory, "browser-profiles"));
                // The binding lookup and the generation file are read inside the same guard as
                // backup data, so both come from one consistent state.
                using (BackupDataGuard.Enter(directory)) {
                    string bound = PatentBackupBrowsers.FindBinding(directory, accountId);
                    if (bound != null) return bound;
                    string generationFile = Path.Combine(directory, "browser-generation.txt");
                    if (File.Exists(generationFile)) {
                        string generation = Encoding.ASCII.GetString(PatentBackup.ReadBounded(generationFile));
                        Guid value;
                        // The file must hold exactly 32 hex digits (Guid format "N"); anything
                        // else throws, so the folder name built from it never contains path
                        // characters.
                        if (!Guid.TryParseExact(generation, "N", out value)) throw new InvalidDataException("恢复后的浏览器环境标识无效。");
                        baseRoot = Path.Combine(baseRoot, "restore-" + generation);
                    }
                }
                string root = baseRoot;
                string result = Path.GetFullPath(Path.Combine(root, accountId));
                // Requiring root plus a separator as prefix rejects ids that resolve outside the
                // root or to the root itself, and also a sibling folder such as
                // "browser-profiles2".
                if (!result.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("浏览器目录无效。");
                return result;
            }
            /// <summary>
            /// Builds the command line for a user-data folder. openQuery wins over setup, and with
            /// neither the startup flags are used. Example: C:\d\p with both false gives
            /// --user-data-dir="C:\d\p" followed by the three startup flags.
            /// </summary>
            public static string Arguments(string profileDirectory, bool setup, bool openQuery = false) {
                string absolute = Path.GetFullPath(profileDirectory);
                // A quote or line break in the path would break out of the quoted argument, so
                // such paths throw instead of being escaped.
                if (absolute.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0) throw new InvalidDataException("浏览器目录无效。");
                return "--user-data-dir=\"" + absolute + "\" " + (openQuery
                    ? "--no-first-run --no-default-browser-check --new-window " + QueryUrl
                    : setup
                        ? "--no-first-run --no-default-browser-check " + SetupUrl
                        : StartupArguments);
            }
            /// <summary>
            /// Looks for the browser first under the App Paths registry key of the current user,
            /// then of the machine, and then in the usual install folders. A registry value counts
            /// only if the file exists after stripping quotes. It throws when nothing is found.
            /// </summary>
            public static string FindChrome(string browser = "chrome") {
                browser = NormalizeBrowser(browser);
                foreach (Microsoft.Win32.RegistryKey root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine }) {
                    using (Microsoft.Win32.RegistryKey key = root.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + browser + ".exe")) {
                        string value = key == null ? "" : Convert.ToString(key.GetValue(""));
                        if (!string.IsNullOrWhiteSpace(value) && File.Exists(value.Trim('"')))
                            return Path.GetFullPath(value.Trim('"'));
                    }
                }
                foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }) {
                    if (string.IsNullOrEmpty(root)) continue;
                    // Example: for msedge under Program Files this checks
                    // Microsoft\Edge\Application\msedge.exe; for chrome,
                    // Google\Chrome\Application\chrome.exe.
                    string candidate = Path.Combine(root, browser == "msedge" ? "Microsoft" : "Google",
                        browser == "msedge" ? "Edge" : "Chrome", "Application", browser + ".exe");
                    if (File.Exists(candidate)) return candidate;
                }
                throw new InvalidDataException("未找到已安装的" + DisplayName(browser) +
                    "，请安装后重试，或在账号设置中选择已安装的浏览器。");
            }
            public static string ChromeUserDataDirectory { get { return UserDataDirectory("chrome"); } }
            /// <summary>
            /// The browser's own default user-data folder under local application data; it holds
            /// the user's existing profiles, not the managed ones.
            /// </summary>
            public static string UserDataDirectory(string browser) {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    NormalizeBrowser(browser) == "msedge" ? "Microsoft" : "Google",
                    NormalizeBrowser(browser) == "msedge" ? "Edge" : "Chrome", "User Data");
            }
            /// <summary>
            /// Accepts only a plain single folder name with no padding, no "." or "..", no
            /// separators and no quotes, so it stays one folder under the user-data root and inside
            /// its quoted argument.
            /// </summary>
            public static bool ValidProfileDirectory(string value) {
                return !string.IsNullOrWhiteSpace(value) && value == value.Trim() && value != "." && value != ".." &&
                    value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                    value.IndexOfAny(new[] { '"', '\\', '/', '\r', '\n', '\0' }) < 0;
            }
            /// <summary>
            /// Points the launch at a named profile inside the browser's default user-data folder,
            /// with the startup flags.
            /// </summary>
            public static string ProfileArguments(string profile, string browser = "chrome") {
                if (!ValidProfileDirectory(profile)) throw new InvalidDataException("浏览器个人资料目录无效。");
                return "--profile-directory=\"" + profile + "\" " + Arguments(
                    UserDataDirectory(browser), false);
            }
            /// <summary>
            /// Lists existing profile folders, meaning any valid folder that holds a Preferences
            /// file. Each maps to "display name（folder）", with keys compared without case. Display
            /// names come from the info_cache in "Local State" when it can be read; otherwise the
            /// folder name is used.
            /// </summary>
            public static Dictionary<string, string> ExistingProfiles(string browser = "chrome") {
                Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string root = UserDataDirectory(browser);
                if (!Directory.Exists(root)) return result;
                CnipaClient.JsonScanner scanner = null;
                CnipaClient.JsonSpan cache = default(CnipaClient.JsonSpan);
                string local = Path.Combine(root, "Local State");
                // Files over 4 MiB are skipped, and any parse failure only drops the display
                // names, not the listing.
                if (File.Exists(local) && new FileInfo(local).Length <= 4194304)
                    try {
                        scanner = new CnipaClient.JsonScanner(File.ReadAllText(local));
                        CnipaClient.JsonSpan profileInfo;
                        if (!scanner.TryGetMember(scanner.ParseDocument(), "profile", out profileInfo) ||
                            !scanner.TryGetMember(profileInfo, "info_cache", out cache)) scanner = null;
                    } catch {
                        scanner = null;
                    }
                foreach (string path in Directory.GetDirectories(root)) {
                    string name = Path.GetFileName(path);
                    if (ValidProfileDirectory(name) && File.Exists(Path.Combine(path, "Preferences"))) {
                        string display = name;
                        CnipaClient.JsonSpan item;
                        CnipaClient.JsonSpan value;
                        // A name is used only when the cached entry has a string "name" member;
                        // any other kind keeps the folder name.
                        if (scanner != null && scanner.TryGetMember(cache, name, out item) &&
                            scanner.TryGetMember(item, "name", out value) && value.Kind == '"') {
                            display = CnipaFeeMapper.DecodeString(scanner.Slice(value));
                        }
                        result[name] = display + "（" + name + "）";
                    }
                }
                return result;
            }
            /// <summary>
            /// Starts a chosen existing profile at most once per 20 seconds per browser and
            /// profile. It returns false when a recent launch is still within that window, and
            /// throws if the profile has no Preferences file or the launch delegate reports
            /// failure.
            /// </summary>
            public static bool EnsureProfileChrome(string profile,
                Func<string, string, bool> launch, string browser = "chrome") {
                browser = NormalizeBrowser(browser);
                string arguments = ProfileArguments(profile, browser);
                string key = browser + "|" + profile;
                if (!File.Exists(Path.Combine(UserDataDirectory(browser), profile, "Preferences")))
                    throw new OfficialLoginStoppedException("browser_profile_unavailable");
                // Shares its lock with EnsureDefaultChrome, so launches of both kinds are never
                // decided at the same time.
                lock (DefaultLaunchGate) {
                    DateTime last;
                    if (profileLaunches.TryGetValue(key, out last) &&
                        DateTime.UtcNow - last < TimeSpan.FromSeconds(20)) return false;
                    string executable = FindChrome(browser);
                    // The time is stored before launching, so even a failed launch blocks retries
                    // for 20 seconds.
                    profileLaunches[key] = DateTime.UtcNow;
                    if (!launch(executable, arguments)) throw new OfficialLoginStoppedException("browser_launch_failed");
                    return true;
                }
            }
            /// <summary>
            /// Starts the browser with its startup flags only when no process of that name has a
            /// main window and no default launch happened in the last 20 seconds. It returns true
            /// only when it launched.
            /// </summary>
            public static bool EnsureDefaultChrome(Func<string, string, bool> launch, string browser = "chrome") {
                browser = NormalizeBrowser(browser);
                lock (DefaultLaunchGate) {
                    if (HasChromeWindow(browser)) return false;
                    DateTime last;
                    if (defaultLaunches.TryGetValue(browser, out last) &&
                        DateTime.UtcNow - last < TimeSpan.FromSeconds(20)) return false;
                    string executable = FindChrome(browser);
                    defaultLaunches[browser] = DateTime.UtcNow;
                    if (!launch(executable, StartupArguments)) throw new InvalidDataException(
                        DisplayName(browser) + "未能启动。");
                    return true;
                }
            }
            /// <summary>
            /// True when any running process with the browser's name has a main window. Processes
            /// that throw on the query count as windowless, and all process objects are disposed.
            /// </summary>
            internal static bool HasChromeWindow(string browser = "chrome") {
                Process[] processes = Process.GetProcessesByName(NormalizeBrowser(browser));
                try {
                    return processes.Any(delegate(Process process) {
                        try { return process.MainWindowHandle != IntPtr.Zero; }
                        catch { return false; }
                    });
                } finally {
                    foreach (Process process in processes) process.Dispose();
                }
            }

            /// <summary>
            /// Checks whether a recorded id, start time and path still describe a running process.
            /// Bad input or any failure while reading gives false.
            /// </summary>
            public static bool IsSameProcess(int id, long startedTicks, string executable) {
                if (id <= 0 || startedTicks <= 0 || string.IsNullOrEmpty(executable)) return false;
                try { return MatchesIdentity(ReadNativeProcessIdentity(id), id, startedTicks, executable); }
                catch { return false; }
            }
            internal static bool MatchesIdentity(OfficialManagedBrowserProcess process,
                int id, long ticks, string executable) {
                return process != null && process.Id == id && process.StartedTicks == ticks &&
                    SamePath(process.Executable, executable);
            }
            /// <summary>
            /// Compares full paths without case and without trailing slashes. Blank or unresolvable
            /// paths never match, not even each other.
            /// </summary>
            private static bool SamePath(string left, string right) {
                if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
                try {
                    return string.Equals(Path.GetFullPath(left).TrimEnd('\\', '/'),
                        Path.GetFullPath(right).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
                } catch { return false; }
            }
            /// <summary>
            /// Reads a process's start time and image path, or returns null when the id is not
            /// positive, the open fails with error 87, or the exit code is not 259 before or after
            /// the reads. Other failures throw.
            /// </summary>
            private static OfficialManagedBrowserProcess ReadNativeProcessIdentity(int id) {
                if (id <= 0) return null;
                IntPtr process = OpenProcess(0x1000, false, id);
                if (process == IntPtr.Zero) {
                    int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    if (error == 87) return null;
                    throw new System.ComponentModel.Win32Exception(error);
                }
                try {
                    int state;
                    if (!GetExitCodeProcess(process, out state)) throw new System.ComponentModel.Win32Exception(
                        System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    if (state != 259) return null;
                    long creation, exit, kernel, user;
                    if (!GetProcessTimes(process, out creation, out exit, out kernel, out user))
                        throw new System.ComponentModel.Win32Exception(
                            System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    StringBuilder path = new StringBuilder(32768);
                    int size = path.Capacity;
                    if (!QueryFullProcessImageName(process, 0, path, ref size))
                        throw new System.ComponentModel.Win32Exception(
                            System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    // Checked again after the reads, so a process that exits while they run gives
                    // null and not a half-valid identity.
                    if (!GetExitCodeProcess(process, out state)) throw new System.ComponentModel.Win32Exception(
                        System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    if (state != 259) return null;
                    return new OfficialManagedBrowserProcess {
                        Id = id, StartedTicks = DateTime.FromFileTimeUtc(creation).Ticks,
                        Executable = path.ToString()
                    };
                } finally { CloseHandle(process); }
            }
            /// <summary>
            /// True only for a top-level browser command line with exactly one absolute
            /// --user-data-dir that equals profile. Child processes (any --type), duplicates, a
            /// missing value and relative or drive-relative paths all give false, and so do parse
            /// errors.
            /// </summary>
            internal static bool MatchesProfileCommandLine(string commandLine, string profile) {
                if (string.IsNullOrWhiteSpace(commandLine) || string.IsNullOrWhiteSpace(profile)) return false;
                IntPtr arguments = IntPtr.Zero;
                try {
                    int count;
                    arguments = CommandLineToArgvW(commandLine, out count);
                    if (arguments == IntPtr.Zero || count < 2) return false;
                    string value = null;
                    bool found = false;
                    // Index 0 is the executable, so scanning starts at 1. Arguments after "--" are
                    // not read as switches.
                    for (int i = 1; i < count; i++) {
                        string argument = System.Runtime.InteropServices.Marshal.PtrToStringUni(
                            System.Runtime.InteropServices.Marshal.ReadIntPtr(arguments,
                                i * IntPtr.Size)) ?? "";
                        if (argument == "--") break;
                        if (string.Equals(argument, "--type", StringComparison.OrdinalIgnoreCase) ||
                            argument.StartsWith("--type=", StringComparison.OrdinalIgnoreCase)) return false;
                        if (string.Equals(argument, "--user-data-dir", StringComparison.OrdinalIgnoreCase)) {
                            // The separate-value form takes the next argument; a missing next
                            // argument or a second --user-data-dir rejects the line.
                            if (found || ++i >= count) return false;
                            value = System.Runtime.InteropServices.Marshal.PtrToStringUni(
                                System.Runtime.InteropServices.Marshal.ReadIntPtr(arguments,
                                    i * IntPtr.Size));
                            found = true;
                        } else if (argument.StartsWith("--user-data-dir=",
                            StringComparison.OrdinalIgnoreCase)) {
                            if (found) return false;
                            value = argument.Substring("--user-data-dir=".Length);
                            found = true;
                        }
                    }
                    string root = string.IsNullOrWhiteSpace(value)
                        ? "" : Path.GetPathRoot(value);
                    // Example: C:\p has root "C:\" and passes; "C:p" has root "C:" and fails;
                    // \\srv\share\p passes through the UNC branch; a relative "p" has no root and
                    // fails.
                    if (!found || string.IsNullOrEmpty(root) ||
                        (!root.EndsWith("\\", StringComparison.Ordinal) &&
                        !root.EndsWith("/", StringComparison.Ordinal) &&
                        (!value.StartsWith("\\\\", StringComparison.Ordinal) ||
                            root.Length <= 2))) return false;
                    return SamePath(value, profile);
                } catch (ArgumentException) { return false; }
                  catch (System.IO.IOException) { return false; }
                  catch (NotSupportedException) { return false; }
                finally { if (arguments != IntPtr.Zero) LocalFree(arguments); }
            }
            private static object ComCall(object target, string member,
                System.Reflection.BindingFlags flags, params object[] arguments) {
                return target.GetType().InvokeMember(member, flags |
                    System.Reflection.BindingFlags.OptionalParamBinding, null, target,
                    arguments, CultureInfo.InvariantCulture);
            }
            private static void ReleaseCom(object value) {
                if (value != null && System.Runtime.InteropServices.Marshal.IsComObject(value)) {
                    try { System.Runtime.InteropServices.Marshal.ReleaseComObject(value); }
                    catch { }
                }
            }
        }
    }
}
