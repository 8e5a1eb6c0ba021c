/*
 * Finds, reuses or starts one dedicated Chrome or Edge process per account profile, and keeps the
 * account's site login in Windows Credential Manager. Ensure is the entry point and holds an
 * exclusive lock file while it works. It first tries the process named in the account's record
 * file, then searches WMI command lines for a process running the profile, and only then launches
 * a browser and polls that search until an owner appears. A process counts as the same one only
 * when its id, start time and executable path all agree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;

namespace PatentRuntime;

public static partial class ProgramCore
{
    public sealed partial class OfficialManagedBrowser
    {
        private static readonly object WorkWindowGate = new object();
        /// <summary>
        /// Compares entries without regard to letter case; being static, the set is shared by every
        /// instance in the process.
        /// </summary>
        private static readonly HashSet<string> WorkWindowAttempts =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object DefaultLaunchGate = new object();
        /// <summary>
        /// Keys that differ only in letter case share one entry here, unlike defaultLaunches below,
        /// which uses the default case-sensitive string comparer.
        /// </summary>
        private static readonly Dictionary<string, DateTime> profileLaunches =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, DateTime> defaultLaunches =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Holds one WMI row for a browser-named process. StartedTicks holds UTC ticks from the
        /// creation date, or 0 when that date could not be parsed. Executable or CommandLine
        /// becomes empty when WMI returns no value.
        /// </summary>
        internal sealed class ProcessCandidate
        {
            public int Id;
            public long StartedTicks;
            public string Executable;
            public string CommandLine;
        }
        /// <summary>
        /// Reports what LaunchNative saw. Handoff is set whenever the started process could not be
        /// tied to a live identity (no process, an early exit, or an unreadable identity), and then
        /// Id and StartedTicks are not a usable owner.
        /// </summary>
        internal sealed class LaunchResult
        {
            public int Id;
            public long StartedTicks;
            public bool Handoff;
        }
        /// <summary>
        /// Reads one property of a late-bound WMI row through Properties_.Item(name).Value, and
        /// releases the intermediate COM objects even when a call throws.
        /// </summary>
        private static object WmiProperty(object row, string name)
        {
            object properties = null;
            object item = null;
            try
            {
                properties = ComCall(row, "Properties_", System.Reflection.BindingFlags.GetProperty);
                item = ComCall(properties, "Item", System.Reflection.BindingFlags.InvokeMethod, name, 0);
                return ComCall(item, "Value", System.Reflection.BindingFlags.GetProperty);
            }
            finally
            {
                ReleaseCom(item);
                ReleaseCom(properties);
            }
        }

        /// <summary>
        /// Converts a CIM datetime (21 characters of local time, a sign, then three digits of UTC
        /// offset in minutes) into UTC ticks. Any other length, bad digits or a missing sign yields
        /// 0, which FindOwner treats as unknown. For a suffix of +480 the local time is 480 minutes
        /// ahead of UTC, so eight hours are subtracted; -300 adds five.
        /// </summary>
        private static long WmiCreationTicks(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 25) return 0;
            DateTime instant;
            int minutes;
            if (!DateTime.TryParseExact(value.Substring(0, 21), "yyyyMMddHHmmss.ffffff",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out instant) ||
                !int.TryParse(value.Substring(22, 3), NumberStyles.None, CultureInfo.InvariantCulture,
                    out minutes) || (value[21] != '+' && value[21] != '-'))
            {
                return 0;
            }
            try
            {
                // Three offset digits can reach 999 minutes, beyond the ±14 hours DateTimeOffset
                // allows. The ArgumentException that results, or one from an out-of-range UTC
                // result, maps to 0.
                DateTimeOffset local = new DateTimeOffset(DateTime.SpecifyKind(instant,
                        DateTimeKind.Unspecified), TimeSpan.FromMinutes(value[21] == '-' ? -minutes : minutes));
                return local.UtcDateTime.Ticks;
            }
            catch (ArgumentException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Queries Win32_Process on the local machine for processes whose image name is the
        /// normalized browser name plus ".exe". It copies each row's id, path, command line and
        /// creation time into a candidate. The token is checked before each row so a long
        /// enumeration stops promptly. Rows are released one by one, and the collection, services
        /// and locator are released in reverse order of creation.
        /// </summary>
        private static ProcessCandidate[] ReadWmiCandidates(string browser, CancellationToken cancel)
        {
            object locator = null;
            object services = null;
            object collection = null;
            List<ProcessCandidate> result = new List<ProcessCandidate>();
            try
            {
                cancel.ThrowIfCancellationRequested();
                locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator", true));
                services = ComCall(locator, "ConnectServer", System.Reflection.BindingFlags.InvokeMethod,
                    ".", @"root\cimv2");
                collection = ComCall(services, "ExecQuery", System.Reflection.BindingFlags.InvokeMethod,
                    "SELECT ProcessId,ExecutablePath,CommandLine,CreationDate FROM Win32_Process WHERE Name='" +
                    NormalizeBrowser(browser) + ".exe'", "WQL", 0x10);
                int count = Convert.ToInt32(ComCall(collection, "Count",
                    System.Reflection.BindingFlags.GetProperty), CultureInfo.InvariantCulture);
                for (int index = 0; index < count; index++)
                {
                    cancel.ThrowIfCancellationRequested();
                    object row = ComCall(collection, "ItemIndex",
                        System.Reflection.BindingFlags.InvokeMethod, index);
                    try
                    {
                        cancel.ThrowIfCancellationRequested();
                        result.Add(new ProcessCandidate
                        {
                            Id = Convert.ToInt32(WmiProperty(row, "ProcessId"), CultureInfo.InvariantCulture),
                            Executable = Convert.ToString(WmiProperty(row, "ExecutablePath"), CultureInfo.InvariantCulture),
                            CommandLine = Convert.ToString(WmiProperty(row, "CommandLine"), CultureInfo.InvariantCulture),
                            StartedTicks = WmiCreationTicks(Convert.ToString(
                                WmiProperty(row, "CreationDate"), CultureInfo.InvariantCulture))
                        });
                    }
                    finally
                    {
                        ReleaseCom(row);
                    }
                }
                return result.ToArray();
            }
            finally
            {
                ReleaseCom(collection);
                ReleaseCom(services);
                ReleaseCom(locator);
            }
        }
        /// <summary>
        /// Runs the WMI query on a pool thread and polls every 50 ms until it finishes, the token
        /// is cancelled, or IdentityTimeoutMilliseconds passes, so a stalled query cannot hold the
        /// caller past that limit. The task is started with CancellationToken.None, so it always
        /// runs; the caller's token reaches it only inside ReadWmiCandidates. On timeout the query
        /// is left running and its result is discarded.
        /// </summary>
        private ProcessCandidate[] ReadCandidatesBounded(string browser, CancellationToken cancel)
        {
            Task<ProcessCandidate[]> query = Task.Factory.StartNew(
                () => ReadWmiCandidates(browser, cancel), CancellationToken.None,
                TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
            // Reading the exception marks a fault as observed, so a query abandoned after a
            // timeout or cancellation does not surface later as an unobserved task exception.
            query.ContinueWith(t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
            Stopwatch waited = Stopwatch.StartNew();
            while (!query.IsCompleted)
            {
                cancel.ThrowIfCancellationRequested();
                // Math.Max turns a zero or negative timeout into 1 ms instead of failing before
                // any wait.
                if (waited.ElapsedMilliseconds >= Math.Max(1, IdentityTimeoutMilliseconds))
                    throw new TimeoutException("managed_browser_identity_unavailable");
                cancel.WaitHandle.WaitOne(50);
            }
            cancel.ThrowIfCancellationRequested();
            // GetResult rethrows the query's own exception directly rather than wrapped in an
            // AggregateException.
            return query.GetAwaiter().GetResult();
        }
        /// <summary>
        /// Looks for the single live process that runs the given profile with the given executable.
        /// A candidate counts only when its command line matches the profile, its WMI start time
        /// agrees with a fresh identity read, and its path matches. Two distinct such processes
        /// throw identity_ambiguous. Candidates that cannot be checked set the ambiguous flag, and
        /// with no owner found that flag turns a null result into identity_unavailable. Callers
        /// therefore get null only from a conclusive search.
        /// </summary>
        internal OfficialManagedBrowserProcess FindOwner(string profile, string executable, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            ProcessCandidate[] candidates;
            // Any failure other than cancellation, and a null candidate array, becomes
            // identity_unavailable.
            try { candidates = ProcessCandidates(Browser, cancel); }
            catch (OperationCanceledException) { throw; }
            catch { throw new OfficialLoginStoppedException("managed_browser_identity_unavailable"); }
            if (candidates == null)
                throw new OfficialLoginStoppedException("managed_browser_identity_unavailable");
            OfficialManagedBrowserProcess owner = null;
            bool ambiguous = false;
            foreach (ProcessCandidate candidate in candidates)
            {
                cancel.ThrowIfCancellationRequested();
                if (candidate == null || candidate.Id <= 0) continue;
                // An empty WMI path does not exclude a candidate here; such a candidate is settled
                // after the command line check.
                if (!string.IsNullOrWhiteSpace(candidate.Executable) &&
                    !SamePath(candidate.Executable, executable)) continue;
                if (string.IsNullOrWhiteSpace(candidate.CommandLine))
                {
                    ambiguous = true;
                    continue;
                }
                if (!MatchesProfileCommandLine(candidate.CommandLine, profile)) continue;
                if (string.IsNullOrWhiteSpace(candidate.Executable) || candidate.StartedTicks <= 0)
                {
                    ambiguous = true;
                    continue;
                }
                OfficialManagedBrowserProcess current;
                try { current = ProcessIdentity(candidate.Id); }
                catch (OperationCanceledException) { throw; }
                catch { ambiguous = true; continue; }
                // Start times are compared in units of ten ticks (one microsecond) because the WMI
                // creation date carries six fractional digits. For example 1234567 and 1234560
                // both reduce to 123456 and match.
                if (current == null || current.Id != candidate.Id ||
                    current.StartedTicks <= 0 || current.StartedTicks / 10 != candidate.StartedTicks / 10 ||
                    !SamePath(current.Executable, executable)) continue;
                // Seeing the same process twice (equal id and start ticks) is not ambiguous; only
                // a second, distinct process is.
                if (owner != null && (owner.Id != current.Id || owner.StartedTicks != current.StartedTicks))
                    throw new OfficialLoginStoppedException("managed_browser_identity_ambiguous");
                owner = current;
            }
            if (owner == null && ambiguous)
                throw new OfficialLoginStoppedException("managed_browser_identity_unavailable");
            return owner;
        }

        /// <summary>
        /// Starts the browser, visibly through Process.Start or hidden through
        /// StartBackgroundChrome, then watches the new process for up to 700 ms. A process that is
        /// null, exits within that window, or whose native identity cannot be read comes back as a
        /// handoff. A handoff tells the caller not to trust this id and to find the owner by
        /// profile instead.
        /// </summary>
        private LaunchResult LaunchNative(string executable, string arguments, bool visible,
            CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            Process started;
            try
            {
                started = visible
                    ? Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false })
                    : StartBackgroundChrome(executable, arguments);
            }
            catch (ArgumentException)
            {
                return new LaunchResult { Handoff = true };
            }
            using (started)
            {
                if (started == null)
                    return new LaunchResult { Handoff = true };
                int id = started.Id;
                Stopwatch settled = Stopwatch.StartNew();
                // Waiting in 50 ms steps lets cancellation be seen within about 50 ms during the
                // settle period.
                while (settled.ElapsedMilliseconds < 700 && !started.HasExited)
                {
                    cancel.ThrowIfCancellationRequested();
                    cancel.WaitHandle.WaitOne(50);
                }
                cancel.ThrowIfCancellationRequested();
                if (started.HasExited)
                    return new LaunchResult { Id = id, Handoff = true };
                OfficialManagedBrowserProcess identity = ReadNativeProcessIdentity(id);
                return new LaunchResult { Id = id,
                    StartedTicks = identity == null ? 0 : identity.StartedTicks,
                    Handoff = identity == null };
            }
        }

        /// <summary>
        /// Sends a state code to the optional diagnostic callback; with a null callback, reporting
        /// does nothing.
        /// </summary>
        private static void Report(Action<string, Exception> diagnostic, string state, Exception error = null)
        {
            if (diagnostic != null) diagnostic(state, error);
        }

        /// <summary>
        /// Reports the state and returns, rather than throws, the matching stop exception. Call
        /// sites write throw Stopped(...), so each stop is reported once together with its cause.
        /// </summary>
        private static OfficialLoginStoppedException Stopped(Action<string, Exception> diagnostic,
            string state, Exception error = null)
        {
            Report(diagnostic, state, error);
            return new OfficialLoginStoppedException(state);
        }

        /// <summary>
        /// Opens the lock file with FileShare.None and leaves it open for the caller's using block,
        /// which serializes Ensure for one account and browser across threads and processes. Only
        /// IO errors whose HResult low word is 32 or 33 are retried, every min(PollMilliseconds,
        /// 100) ms but at least 1 ms, until LockTimeoutMilliseconds. Other IO errors and access
        /// denial stop at once as record_write_failed.
        /// </summary>
        private FileStream AcquireLauncher(string path, CancellationToken cancel,
            Action<string, Exception> diagnostic)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException error)
                {
                    int code = error.HResult & 0xFFFF;
                    if (code != 32 && code != 33)
                        throw Stopped(diagnostic, "managed_browser_record_write_failed", error);
                    if (waited.ElapsedMilliseconds >= Math.Max(1, LockTimeoutMilliseconds))
                        throw Stopped(diagnostic, "managed_browser_lock_timeout", error);
                }
                catch (UnauthorizedAccessException error)
                {
                    throw Stopped(diagnostic, "managed_browser_record_write_failed", error);
                }
                cancel.WaitHandle.WaitOne(Math.Max(1, Math.Min(PollMilliseconds, 100)));
            }
        }

        /// <summary>
        /// Re-checks that the owner is still the same live process, then writes its id and start
        /// ticks as two invariant-culture lines to a uniquely named temporary file. That file is
        /// then swapped into place, so the record is only ever replaced by a completely written
        /// file. File.Replace keeps the previous record as .bak; a first write uses File.Move.
        /// </summary>
        private void SaveRecord(string record, OfficialManagedBrowserProcess owner,
            CancellationToken cancel, Action<string, Exception> diagnostic)
        {
            cancel.ThrowIfCancellationRequested();
            try
            {
                // A stop raised here passes through the OfficialLoginStoppedException filter below
                // unchanged, so it is not wrapped or reported a second time.
                if (!MatchesIdentity(ProcessIdentity(owner.Id), owner.Id,
                        owner.StartedTicks, owner.Executable))
                    throw Stopped(diagnostic, "managed_browser_identity_unavailable");
            }
            catch (OperationCanceledException) { throw; }
            catch (OfficialLoginStoppedException) { throw; }
            catch (Exception error)
            {
                throw Stopped(diagnostic, "managed_browser_identity_unavailable", error);
            }
            string temporary = record + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                cancel.ThrowIfCancellationRequested();
                File.WriteAllLines(temporary, new[] { owner.Id.ToString(CultureInfo.InvariantCulture),
                    owner.StartedTicks.ToString(CultureInfo.InvariantCulture) });
                cancel.ThrowIfCancellationRequested();
                if (File.Exists(record)) File.Replace(temporary, record, record + ".bak", true);
                else File.Move(temporary, record);
            }
            catch (OperationCanceledException) { throw; }
            catch (OfficialLoginStoppedException) { throw; }
            catch (Exception error)
            {
                throw Stopped(diagnostic, "managed_browser_record_write_failed", error);
            }
            finally
            {
                // Deletion errors are swallowed so cleanup never masks the outcome of the write;
                // after a successful Replace or Move the temporary path no longer exists.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }

        /// <summary>
        /// Asks the already-known owner to open the setup and/or query pages by launching again
        /// with the profile's arguments. It does nothing when neither page is wanted, ignores the
        /// LaunchResult, and turns any launch failure into launch_failed.
        /// </summary>
        private void OpenExisting(string executable, string profile, bool openSetup,
            bool openQuery, CancellationToken cancel, Action<string, Exception> diagnostic)
        {
            if (!openSetup && !openQuery) return;
            cancel.ThrowIfCancellationRequested();
            try { Launch(executable, Arguments(profile, openSetup, openQuery), true, cancel); }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                throw Stopped(diagnostic, "managed_browser_launch_failed", error);
            }
        }
        /// <summary>
        /// Returns the verified browser process owning the account's profile, starting one if
        /// needed. The steps run in a fixed order under the launcher lock. First it reuses the
        /// recorded process. Otherwise it rebinds to a process found by profile. Otherwise it
        /// creates the profile, launches, and polls for the owner until OwnerTimeoutMilliseconds.
        /// Every exit either returns an owner whose identity was checked or throws an
        /// OfficialLoginStoppedException whose State names the reason.
        /// </summary>
        public OfficialManagedBrowserProcess Ensure(string accountId, bool openSetup, bool openQuery = false,
            CancellationToken cancel = default(CancellationToken), Action<string, Exception> diagnostic = null)
        {
            cancel.ThrowIfCancellationRequested();
            // A background check (no page requested) never creates a profile; without one it stops
            // with setup_required before anything is reported, locked or launched.
            if (!openSetup && !openQuery && !Directory.Exists(ProfileDirectory(accountId)))
                throw new OfficialLoginStoppedException("managed_browser_setup_required");
            string executable;
            try { executable = ResolveExecutable(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                throw Stopped(diagnostic, "managed_browser_launch_failed", error);
            }
            string account = AccountDirectory(accountId);
            try { Directory.CreateDirectory(account); }
            catch (Exception error)
            {
                throw Stopped(diagnostic, "managed_browser_record_write_failed", error);
            }
            string profile = ProfileDirectory(accountId);
            // Chrome and Edge use different record and lock file names, so both browsers can keep
            // state in the same account directory without contending.
            string record = Path.Combine(account, Browser == "chrome" ? "process.txt" : "msedge-process.txt");
            // All record reads, writes and launches below happen while this exclusive lock is
            // held; it is released when the using block ends, whether by return or by throw.
            using (FileStream launcher = AcquireLauncher(Path.Combine(account,
                Browser == "chrome" ? "launcher.lock" : "msedge-launcher.lock"), cancel, diagnostic))
            {
                // A read error is remembered rather than thrown, so a process already running the
                // profile can still be found; only when none is found does the error stop the
                // call.
                Exception staleReadError = null;
                if (File.Exists(record))
                {
                    string[] lines = null;
                    try { lines = File.ReadAllLines(record); }
                    catch (Exception error)
                    {
                        staleReadError = error;
                        Report(diagnostic, "managed_browser_record_read_failed", error);
                    }
                    // The record must be exactly two lines, a positive id then positive start
                    // ticks, as SaveRecord writes them. Anything else is reported as invalid and
                    // then treated as stale.
                    if (lines != null && lines.Length == 2
                        && int.TryParse(lines[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)
                        && long.TryParse(lines[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long started)
                        && id > 0 && started > 0)
                    {
                        // An identity read failure is only reported; the recorded process is then
                        // treated as gone and the profile search below decides.
                        OfficialManagedBrowserProcess current = null;
                        try { current = ProcessIdentity(id); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception error) { Report(diagnostic, "managed_browser_identity_unavailable", error); }
                        if (MatchesIdentity(current, id, started, executable))
                        {
                            OpenExisting(executable, profile, openSetup, openQuery, cancel, diagnostic);
                            Report(diagnostic, "managed_browser_reused");
                            return current;
                        }
                    }
                    else if (lines != null)
                        Report(diagnostic, "managed_browser_record_read_failed",
                            new System.IO.InvalidDataException("managed_browser_record_invalid"));
                    // Every path that falls out of the record check, including a readable record
                    // whose process no longer matches, is reported as stale before rebinding.
                    Report(diagnostic, "managed_browser_record_stale");
                }
                Report(diagnostic, "managed_browser_rebinding");
                OfficialManagedBrowserProcess recovered = null;
                // Unlike the polling loop below, a stop from this first search ends the call, so
                // an ambiguous or inconclusive search never leads to a launch on the same profile.
                try { recovered = FindOwner(profile, executable, cancel); }
                catch (OfficialLoginStoppedException stopped)
                {
                    Report(diagnostic, stopped.State, stopped);
                    throw;
                }
                if (recovered != null)
                {
                    SaveRecord(record, recovered, cancel, diagnostic);
                    OpenExisting(executable, profile, openSetup, openQuery, cancel, diagnostic);
                    Report(diagnostic, "managed_browser_reused");
                    return recovered;
                }
                // With no owner found and the record unreadable, the call stops rather than
                // launching and overwriting a record it could not read.
                if (staleReadError != null)
                    throw Stopped(diagnostic, "managed_browser_record_read_failed", staleReadError);
                try { Directory.CreateDirectory(profile); }
                catch (Exception error)
                {
                    throw Stopped(diagnostic, "managed_browser_record_write_failed", error);
                }
                // No requested page means a background start: the startup arguments are swapped
                // for the background window arguments, and Launch is asked for a non-visible
                // start.
                bool background = !openSetup && !openQuery;
                string arguments = Arguments(profile, openSetup, openQuery);
                if (background)
                    arguments = arguments.Replace(StartupArguments, BackgroundWindowArguments);
                Report(diagnostic, "browser_starting");
                // The last input tick is captured before launching and handed to FinishWindow once
                // a background owner is found.
                uint? lastInput = LastInputTick();
                LaunchResult launched;
                try { launched = Launch(executable, arguments, openSetup || openQuery, cancel); }
                catch (OperationCanceledException) { throw; }
                catch (Exception error)
                {
                    throw Stopped(diagnostic, "managed_browser_launch_failed", error);
                }
                // A handoff or null result is only reported; either way the owner is located by
                // the polling search below, not taken from the launch result.
                if (launched == null || launched.Handoff)
                    Report(diagnostic, "managed_browser_launch_handoff");
                else
                    Report(diagnostic, "browser_launch_sent");
                Stopwatch waited = Stopwatch.StartNew();
                // Holds the reason from the most recent search. A search that completes without an
                // owner resets it to launch_failed, so a timeout reports the state of the final
                // attempt. For example, an ambiguous search followed by a clean empty one times
                // out as launch_failed.
                string last = "managed_browser_launch_failed";
                while (true)
                {
                    cancel.ThrowIfCancellationRequested();
                    OfficialManagedBrowserProcess created = null;
                    try { created = FindOwner(profile, executable, cancel); last = "managed_browser_launch_failed"; }
                    catch (OfficialLoginStoppedException stopped) { last = stopped.State; }
                    if (created != null)
                    {
                        if (background)
                        {
                            FinishWindow(created, cancel, lastInput);
                        }
                        // NewlyStarted is set only on this path, which tells a launch apart from
                        // reuse; the record is saved last, after FinishWindow.
                        created.NewlyStarted = true;
                        SaveRecord(record, created, cancel, diagnostic);
                        return created;
                    }
                    if (waited.ElapsedMilliseconds >= Math.Max(1, OwnerTimeoutMilliseconds))
                        throw Stopped(diagnostic, last);
                    // Polls every min(PollMilliseconds, 250) ms, at least 1 ms, and wakes early on
                    // cancellation.
                    cancel.WaitHandle.WaitOne(Math.Max(1, Math.Min(PollMilliseconds, 250)));
                }
            }
        }
    }

    /// <summary>
    /// Identifies one browser run by id, start ticks and executable path, because a process id
    /// alone can later belong to another process.
    /// </summary>
    public sealed class OfficialManagedBrowserProcess
    {
        public int Id;
        public long StartedTicks;
        public string Executable;
        public bool NewlyStarted;
        /// <summary>
        /// A session belongs to this process only when both its process id and its start ticks
        /// equal this one's; a null session never matches.
        /// </summary>
        public bool OwnsSession(OfficialBrowserSession session)
        {
            return session != null && session.BrowserProcessId == Id &&
                session.BrowserStartedTicks == StartedTicks;
        }
        /// <summary>
        /// Re-evaluated through IsSameProcess on every read rather than cached.
        /// </summary>
        public bool IsAlive
        {
            get { return OfficialManagedBrowser.IsSameProcess(Id, StartedTicks, Executable); }
        }
    }
    /// <summary>
    /// Defaults to one of the three account types that ValidType accepts, with an empty account and
    /// password that SaveUnlocked rejects until they are filled.
    /// </summary>
    public sealed class OfficialLoginCredential
    {
        public string AccountType = "自然人登录";
        public string Account = "";
        public string Password = "";
    }

    /// <summary>
    /// Stores one login in Windows Credential Manager under a target name derived from the data
    /// directory and account id. Each public method enters BackupDataGuard on the data directory
    /// and then calls its Unlocked counterpart.
    /// </summary>
    public sealed class OfficialLoginCredentialStore
    {
        private readonly string target;
        private readonly string dataDirectory;
        private readonly bool isBackupPassword;

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref NativeCredential credential, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, uint type, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredFree")]
        private static extern void CredFree(IntPtr credential);

        /// <summary>
        /// The target name is a fixed prefix plus the uppercase hex SHA-256 of the upper-cased full
        /// directory path, so spellings of the same path that differ in case or in relative form
        /// share one entry. The "legacy" id, also used for null or empty, adds no suffix. Other ids
        /// append "." and the id, and a backup store appends ".BackupPassword" to keep its entry
        /// apart.
        /// </summary>
        public OfficialLoginCredentialStore(string directory, string accountId = "legacy",
            bool backupPassword = false)
        {
            dataDirectory = Path.GetFullPath(directory);
            isBackupPassword = backupPassword;
            if (string.IsNullOrEmpty(accountId)) accountId = "legacy";
            if (!OfficialAccountProfile.ValidId(accountId))
                throw new InvalidDataException("无效的账号标识。");
            using (SHA256 digest = SHA256.Create())
            {
                target = "Quicker.PatentFeeMonitor.Login." + BitConverter.ToString(digest.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(directory).ToUpperInvariant())))
                    .Replace("-", "");
            }
            if (accountId != "legacy") target += "." + accountId;
            if (backupPassword) target += ".BackupPassword";
        }
        public bool HasSavedConfiguration()
        {
            using (BackupDataGuard.Enter(dataDirectory))
                return HasSavedConfigurationUnlocked();
        }
        /// <summary>
        /// Validates the stored entry exactly as ReadUnlocked does. It returns true only for a
        /// non-blank account with a non-empty password blob. Error 1168 gives false, and any other
        /// read error throws Win32Exception.
        /// </summary>
        private bool HasSavedConfigurationUnlocked()
        {
            IntPtr credential;
            if (!CredRead(target, 1, 0, out credential))
            {
                int error = Marshal.GetLastWin32Error();
                if (error == 1168) return false;
                throw new Win32Exception(error);
            }
            try
            {
                var native = (NativeCredential)Marshal.PtrToStructure(credential, typeof(NativeCredential));
                // The user name holds the account type and the account, separated by the first
                // newline; splitting into at most two parts keeps any later text in the account.
                string[] fields = (native.UserName ?? "").Split(new[] { '\n' }, 2);
                // A blob over 2560 bytes or of odd length cannot be a password SaveUnlocked wrote,
                // since that method stores at most 1280 UTF-16 characters at two bytes each. Such
                // an entry is reported as unreadable.
                if (fields.Length != 2 || !ValidType(fields[0]) ||
                    native.CredentialBlobSize > 2560 || native.CredentialBlobSize % 2 != 0)
                {
                    throw new InvalidDataException("保存的登录配置无法读取，请重新配置。");
                }
                return !string.IsNullOrWhiteSpace(fields[1]) && native.CredentialBlobSize > 0 &&
                    native.CredentialBlob != IntPtr.Zero;
            }
            finally
            {
                // Releases the buffer CredRead allocated, on every path after a successful read.
                CredFree(credential);
            }
        }

        public OfficialLoginCredential Read()
        {
            using (BackupDataGuard.Enter(dataDirectory))
                return ReadUnlocked();
        }
        /// <summary>
        /// Returns null for the same 1168 case that HasSavedConfiguration reports as false.
        /// </summary>
        private OfficialLoginCredential ReadUnlocked()
        {
            IntPtr credential;
            if (!CredRead(target, 1, 0, out credential))
            {
                int error = Marshal.GetLastWin32Error();
                if (error == 1168) return null;
                throw new Win32Exception(error);
            }
            try
            {
                var native = (NativeCredential)Marshal.PtrToStructure(credential, typeof(NativeCredential));
                string[] fields = (native.UserName ?? "").Split(new[] { '\n' }, 2);
                if (fields.Length != 2 || !ValidType(fields[0]) ||
                    native.CredentialBlobSize > 2560 || native.CredentialBlobSize % 2 != 0)
                {
                    throw new InvalidDataException("保存的登录配置无法读取，请重新配置。");
                }
                return new OfficialLoginCredential
                {
                    AccountType = fields[0],
                    Account = fields[1],
                    Password = Marshal.PtrToStringUni(native.CredentialBlob,
                        (int)(native.CredentialBlobSize / 2)) ?? ""
                };
            }
            finally
            {
                CredFree(credential);
            }
        }

        /// <summary>
        /// Requires an exact, case-sensitive match against the three account types; any other text,
        /// including null, is rejected.
        /// </summary>
        public static bool ValidType(string value)
        {
            return value == "自然人登录" || value == "法人登录" || value == "代理机构登录";
        }

        /// <summary>
        /// Saves to the main store also mark the data directory changed for PatentAutomaticBackup,
        /// still inside the guard; saves to the backup-password store do not.
        /// </summary>
        public void Save(OfficialLoginCredential credential)
        {
            using (BackupDataGuard.Enter(dataDirectory))
            {
                SaveUnlocked(credential);
                if (!isBackupPassword) PatentAutomaticBackup.MarkChanged(dataDirectory);
            }
        }
        private void SaveUnlocked(OfficialLoginCredential credential)
        {
            // The account may not contain CR, LF or NUL because a newline separates type from
            // account in the stored user name. The 1280-character password cap keeps the blob
            // within the 2560 bytes the readers accept.
            if (credential == null || !ValidType(credential.AccountType) ||
                string.IsNullOrWhiteSpace(credential.Account) || credential.Account.Length > 450 ||
                credential.Account.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 ||
                string.IsNullOrEmpty(credential.Password) || credential.Password.Length > 1280 ||
                credential.Password.Contains("\0"))
            {
                throw new InvalidDataException("请填写有效的账户类型、默认账号和密码。");
            }
            byte[] password = System.Text.Encoding.Unicode.GetBytes(credential.Password);
            IntPtr unmanaged = Marshal.AllocHGlobal(password.Length);
            try
            {
                Marshal.Copy(password, 0, unmanaged, password.Length);
                // Type 1 matches the type that CredRead and CredDelete use, so this store can find
                // the entry again. The account is trimmed when stored, so Read returns it without
                // surrounding spaces.
                var native = new NativeCredential
                {
                    Type = 1,
                    TargetName = target,
                    UserName = credential.AccountType + "\n" + credential.Account.Trim(),
                    CredentialBlobSize = (uint)password.Length,
                    CredentialBlob = unmanaged,
                    Persist = 2,
                    Comment = "Quicker 专利年费监控默认登录账号"
                };
                if (!CredWrite(ref native, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                // The unmanaged copy and the managed byte array are both zeroed before release, on
                // success and failure alike.
                for (int index = 0; index < password.Length; index++)
                    Marshal.WriteByte(unmanaged, index, 0);
                Marshal.FreeHGlobal(unmanaged);
                Array.Clear(password, 0, password.Length);
            }
        }

        public void Clear()
        {
            using (BackupDataGuard.Enter(dataDirectory))
            {
                ClearUnlocked();
                if (!isBackupPassword) PatentAutomaticBackup.MarkChanged(dataDirectory);
            }
        }
        /// <summary>
        /// Deleting an entry that does not exist (error 1168) is not an error, so Clear can run
        /// repeatedly.
        /// </summary>
        private void ClearUnlocked()
        {
            if (!CredDelete(target, 1, 0))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != 1168)
                    throw new Win32Exception(error);
            }
        }

        /// <summary>
        /// Field order and types mirror the native credential structure that CredRead returns and
        /// CredWrite takes; reordering or resizing a field breaks marshaling in both directions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public uint Flags;
            public uint Type;
            [MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
            [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            [MarshalAs(UnmanagedType.LPWStr)] public string TargetAlias;
            [MarshalAs(UnmanagedType.LPWStr)] public string UserName;
        }
    }

    /// <summary>
    /// The login one account is tested or started with: its saved account type and account (the
    /// password stays in Credential Manager), and the parallel selection it belongs to. Built from
    /// options, it reads the selection from the stored settings of the data directory; the account
    /// editor builds it from the form instead.
    /// </summary>
    public sealed class OfficialLoginSettings
    {
        public OfficialLoginSettings(string dataDirectory, string cachePath, OfficialAccountOptions options)
            : this(dataDirectory, options, new OfficialQueryStateStore(dataDirectory).Load()) { }

        private OfficialLoginSettings(string dataDirectory, OfficialAccountOptions options, OfficialQueryState state)
            : this(dataDirectory, options, "", state.Settings.ParallelAccounts,
                state.Settings.ParallelSelectionExplicit ? state.Settings.ParallelAccountIds : null,
                OfficialAccountProfile.List(state).FirstOrDefault(p => p.Id == options.AccountId)) { }

        /// <summary>
        /// A selection of two to five accounts in parallel mode is explicit, and asks that this
        /// account's login be bootstrapped with the group when it is one of them; parallel mode
        /// with any other count leaves the selection pending. RecoveryEnvironment is the browser
        /// binding of the profile the settings were built for.
        /// </summary>
        internal OfficialLoginSettings(string dataDirectory, OfficialAccountOptions options, string account, bool parallel,
            IEnumerable<string> selection, OfficialAccountProfile profile)
        {
            DataDirectory = dataDirectory;
            AccountId = options.AccountId;
            AccountName = options.AccountName ?? "";
            LoginType = options.LoginType ?? "";
            Account = account ?? "";
            ParallelAccountIds = selection == null ? new List<string>() : selection.ToList();
            bool complete = ParallelAccountIds.Count >= 2 && ParallelAccountIds.Count <= 5;
            ParallelSelectionExplicit = parallel && complete;
            ParallelAccountSelectionPending = parallel && !complete;
            ParallelLoginBootstrapRequested = ParallelSelectionExplicit && ParallelAccountIds.Contains(AccountId);
            RecoveryPageSignature = "";
            RecoveryEnvironment = profile == null ? "" : profile.BindingKey;
        }

        public string DataDirectory { get; private set; }
        public string AccountId { get; private set; }
        public string AccountName { get; private set; }
        public string LoginType { get; private set; }
        public string Account { get; private set; }
        /// <summary>
        /// Withdrawn by the window when the account's browser cannot be started for the group.
        /// </summary>
        public bool ParallelLoginBootstrapRequested { get; internal set; }
        public bool ParallelAccountSelectionPending { get; private set; }
        public bool ParallelSelectionExplicit { get; private set; }
        public List<string> ParallelAccountIds { get; private set; }
        /// <summary>
        /// The state the last login test of these settings ended in.
        /// </summary>
        public string RecoveryPageSignature { get; internal set; }
        public string RecoveryEnvironment { get; private set; }

        /// <summary>
        /// A fresh extension environment name for a new dedicated browser: the old shared name's
        /// stem and eight hex digits, which ExplicitEnvironment accepts.
        /// </summary>
        public static string GenerateManagedQuickerEnvironment()
        {
            return "QUICKER环境" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }

    public sealed partial class OfficialManagedBrowser
    {
        /// <summary>
        /// These structures are marshaled by position, so their field order and widths must stay
        /// exactly as the native calls expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LastInputInfo { public uint size; public uint tick; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string reserved, desktop, title;
            public int x, y, xSize, ySize, xCount, yCount, fill, flags;
            public short show, reservedSize;
            public IntPtr reservedPtr, input, output, error;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInfo
        {
            public IntPtr process, thread;
            public int processId, threadId;
        }

        private delegate bool WindowVisitor(IntPtr window, IntPtr parameter);
    }

    /// <summary>
    /// BrowserProcessId and BrowserStartedTicks are the pair
    /// OfficialManagedBrowserProcess.OwnsSession compares to tie a session to one browser run.
    /// </summary>
    [Serializable]
    public sealed class OfficialBrowserSession
    {
        public string Browser = "chrome";
        public int TabId;
        public int WindowId;
        public string CookieStoreId = "";
        public int BrowserProcessId;
        public long BrowserStartedTicks;
        public bool EnvironmentKnown;
        public string Environment = "";
        public int LoginOpenerTabId;
        public string LoginBaselineTabIds = "";
        public DateTime LoginTrackingUntilUtc;
    }
    /// <summary>
    /// Carries a machine-readable state code instead of a message; Ensure and its helpers use these
    /// same codes with the diagnostic callback.
    /// </summary>
    public sealed class OfficialLoginStoppedException : Exception
    {
        public readonly string State;
        public OfficialLoginStoppedException(string state) { State = state; }
    }
    /// <summary>
    /// A pause that stopped the run before the next request went out; it travels the cancellation
    /// path, so callers that catch OperationCanceledException also stop on it.
    /// </summary>
    public sealed class OfficialPauseBeforeRequestException : OperationCanceledException
    {
        public OfficialPauseBeforeRequestException() : base("已在下一次官网请求前暂停。") { }
    }
    /// <summary>
    /// The request pacing record could not be written, so no further request may be sent.
    /// </summary>
    public sealed class OfficialSchedulerWriteException : IOException
    {
        public OfficialSchedulerWriteException(string message, Exception inner) : base(message, inner) { }
    }
    public static partial class OfficialLoginStates
    {
        /// <summary>
        /// Returns true only for the five codes that call for a fresh login.
        /// </summary>
        public static bool IsAuthentication(string code)
        {
            return code == "auth_required" || code == "auth_expired" || code == "token_missing" ||
                code == "token_expired" || code == "login_page";
        }

        /// <summary>
        /// Maps a rechecked page state to a block reason. login_form_ready becomes login_page, an
        /// empty or unlisted state becomes login_failed, and a state listed in Values passes
        /// through unchanged; for example "" gives login_failed.
        /// </summary>
        public static string RecheckBlock(string pageState)
        {
            if (pageState == "login_form_ready") return "login_page";
            return string.IsNullOrEmpty(pageState) || !Values.Contains(pageState) ? "login_failed" : pageState;
        }

        /// <summary>
        /// An item may be retried when its own code is an authentication code, or when the trigger
        /// was one and the item's code is a non-empty value listed in Values.
        /// </summary>
        public static bool CanRetryItem(string code, string trigger)
        {
            return IsAuthentication(code) || (IsAuthentication(trigger) &&
                Values.Contains(code) && !string.IsNullOrEmpty(code));
        }
    }
}
