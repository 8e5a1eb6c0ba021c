/*
 * Records a diagnostic event for each official query and reads the events back. TryRecord stamps
 * each event with the version, run id and a sequence number, passes it through Sanitize and adds
 * it to an in-memory list of the latest 300. It then appends the event as one line of XML to a
 * dated segment file, holding a lock file so other processes wait, and prunes old or excess
 * segments. Read merges the segment files, an older single-file XML log and the in-memory list,
 * then drops duplicates and events outside the fourteen-day window. PatentKey turns an application
 * number into a short keyed hash whose key is kept in a salt file beside the segments. Failures
 * are not thrown to callers; only the first one is kept as a message readable through Warning.
 * Probe runs the settings page's login test of one account under a fresh run id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace PatentRuntime {
    public static partial class ProgramCore {
        public sealed partial class OfficialQueryDiagnosticEvent {
            /// <summary>
            /// XmlSerializer calls a public ShouldSerializeX method to decide whether to write X,
            /// so the account id is left out of the line when it is null or empty.
            /// </summary>
            public bool ShouldSerializeAccountId() {
                return !string.IsNullOrEmpty(AccountId);
            }
            public string Operation { get; set; }
            public string JobStatus { get; set; }
            public string PreviousJobStatus { get; set; }
            public string QueryMode { get; set; }
            public bool? Force { get; set; }
            public bool? AcknowledgeBlock { get; set; }
            public int? TotalCount { get; set; }
            public int? PendingCount { get; set; }
            public int? SkippedCount { get; set; }
            public int? FailedCount { get; set; }
            public int? SucceededCount { get; set; }
            public int? UnknownCount { get; set; }
            public int? AttemptedCount { get; set; }
            public string WorkflowPhase { get; set; }
            public string ItemStatus { get; set; }
            public string DecisionCode { get; set; }
            public string LastFailureCode { get; set; }
            public DateTime? PolicyUntilUtc { get; set; }
            public DateTime? LastVerifiedAtUtc { get; set; }
            public DateTime? LastFailureAtUtc { get; set; }
            public DateTime? BasicVerifiedAtUtc { get; set; }
            public string BridgeCallId { get; set; }
            public string TransportChannel { get; set; }
            public long? BridgeDurationMs { get; set; }
            public bool? ConnectionOk { get; set; }
            public bool? TargetLookupOk { get; set; }
            public bool? TargetIdMatches { get; set; }
            public bool? EnvironmentMatches { get; set; }
            public bool? ExecutionSucceeded { get; set; }
            public bool? ResultPresent { get; set; }
            public string EnvelopeShape { get; set; }
            public int? EnvelopeLength { get; set; }
            public string HttpStatusValueKind { get; set; }
            public string ServiceCodeValueKind { get; set; }
            public int? ResponseLength { get; set; }
            public string ResponseBodyKind { get; set; }
            public bool? ResponseCodePresent { get; set; }
            /// <summary>
            /// Each nullable value is written only when it has a value. An unset field takes no
            /// space in the line and reads back as null.
            /// </summary>
            public bool ShouldSerializeSequence() { return Sequence.HasValue; }
            public bool ShouldSerializeForce() { return Force.HasValue; }
            public bool ShouldSerializeAcknowledgeBlock() { return AcknowledgeBlock.HasValue; }
            public bool ShouldSerializeTotalCount() { return TotalCount.HasValue; }
            public bool ShouldSerializePendingCount() { return PendingCount.HasValue; }
            public bool ShouldSerializeSkippedCount() { return SkippedCount.HasValue; }
            public bool ShouldSerializeFailedCount() { return FailedCount.HasValue; }
            public bool ShouldSerializeSucceededCount() { return SucceededCount.HasValue; }
            public bool ShouldSerializeUnknownCount() { return UnknownCount.HasValue; }
            public bool ShouldSerializeAttemptedCount() { return AttemptedCount.HasValue; }
            public bool ShouldSerializePolicyUntilUtc() { return PolicyUntilUtc.HasValue; }
            public bool ShouldSerializeLastVerifiedAtUtc() { return LastVerifiedAtUtc.HasValue; }
            public bool ShouldSerializeLastFailureAtUtc() { return LastFailureAtUtc.HasValue; }
            public bool ShouldSerializeBasicVerifiedAtUtc() { return BasicVerifiedAtUtc.HasValue; }
            public bool ShouldSerializeBridgeDurationMs() { return BridgeDurationMs.HasValue; }
            public bool ShouldSerializeConnectionOk() { return ConnectionOk.HasValue; }
            public bool ShouldSerializeTargetLookupOk() { return TargetLookupOk.HasValue; }
            public bool ShouldSerializeTargetIdMatches() { return TargetIdMatches.HasValue; }
            public bool ShouldSerializeEnvironmentMatches() { return EnvironmentMatches.HasValue; }
            public bool ShouldSerializeExecutionSucceeded() { return ExecutionSucceeded.HasValue; }
            public bool ShouldSerializeResultPresent() { return ResultPresent.HasValue; }
            public bool ShouldSerializeEnvelopeLength() { return EnvelopeLength.HasValue; }
            public bool ShouldSerializeResponseLength() { return ResponseLength.HasValue; }
            public bool ShouldSerializeResponseCodePresent() { return ResponseCodePresent.HasValue; }
            /// <summary>
            /// String fields are written only when non-empty. An empty value is therefore left out
            /// and reads back as null, unless the property has an initializer.
            /// </summary>
            public bool ShouldSerializeRunId() { return !string.IsNullOrEmpty(RunId); }
            public bool ShouldSerializeEventName() { return !string.IsNullOrEmpty(EventName); }
            public bool ShouldSerializeOperation() { return !string.IsNullOrEmpty(Operation); }
            public bool ShouldSerializeJobStatus() { return !string.IsNullOrEmpty(JobStatus); }
            public bool ShouldSerializePreviousJobStatus() { return !string.IsNullOrEmpty(PreviousJobStatus); }
            public bool ShouldSerializeQueryMode() { return !string.IsNullOrEmpty(QueryMode); }
            public bool ShouldSerializeItemStatus() { return !string.IsNullOrEmpty(ItemStatus); }
            public bool ShouldSerializeDecisionCode() { return !string.IsNullOrEmpty(DecisionCode); }
            public bool ShouldSerializeLastFailureCode() { return !string.IsNullOrEmpty(LastFailureCode); }
            public bool ShouldSerializeWorkflowPhase() { return !string.IsNullOrEmpty(WorkflowPhase); }
            public bool ShouldSerializeBridgeCallId() { return !string.IsNullOrEmpty(BridgeCallId); }
            public bool ShouldSerializeTransportChannel() { return !string.IsNullOrEmpty(TransportChannel); }
            public bool ShouldSerializeEnvelopeShape() { return !string.IsNullOrEmpty(EnvelopeShape); }
            public bool ShouldSerializeHttpStatusValueKind() { return !string.IsNullOrEmpty(HttpStatusValueKind); }
            public bool ShouldSerializeServiceCodeValueKind() { return !string.IsNullOrEmpty(ServiceCodeValueKind); }
            public bool ShouldSerializeResponseBodyKind() { return !string.IsNullOrEmpty(ResponseBodyKind); }
            /// <summary>
            /// Stage has a default and no ShouldSerialize method, so it is always written, as
            /// "unknown" when the caller never sets it.
            /// </summary>
            public string Stage { get; set; } = "unknown";
            /// <summary>
            /// How the request was started (for example retry or manual); empty for queue runs.
            /// </summary>
            public string Mode { get; set; }
            public string Path { get; set; } = "/api/view/gn/fyxx";
            /// <summary>
            /// HttpStatus is not nullable and has no ShouldSerialize method, so it is always
            /// written, as 0 when no status was recorded.
            /// </summary>
            public int HttpStatus { get; set; }
            public int? ServiceCode { get; set; }
            public long? DurationMilliseconds { get; set; }
            public long? IntervalMilliseconds { get; set; }
            public bool Retried { get; set; }
            public string RetryReason { get; set; } = "";
            public bool CacheUsed { get; set; }
            public bool RequestSent { get; set; }
            public string RawState { get; set; }
            public string LoginPhase { get; set; }
            public string DiagnosticVersion { get; set; }
            public string DecisionSource { get; set; }
            public string ObservedTabIdType { get; set; }
            public string ObservedWindowIdType { get; set; }
            public string BrowserTabStatus { get; set; }
            public bool? BrowserTabFrozen { get; set; }
            public bool? BrowserTabDiscarded { get; set; }
            public bool ShouldSerializeBrowserTabFrozen() { return BrowserTabFrozen.HasValue; }
            public bool ShouldSerializeBrowserTabDiscarded() { return BrowserTabDiscarded.HasValue; }
            public bool? TargetWindowMatches { get; set; }
            public bool? DocumentComplete { get; set; }
            public bool? PageVisible { get; set; }
            public bool? PageFocused { get; set; }
            public int? PasswordFieldCount { get; set; }
            public int? SubmitButtonCount { get; set; }
            public string TargetOperation { get; set; }
            public string RecoveryIntent { get; set; }
            public string TargetPageKind { get; set; }
            public bool? BoundTargetPresent { get; set; }
            public bool? EnvironmentBound { get; set; }
            public bool? LoginTrackingActive { get; set; }
            public int? QueryCandidateCount { get; set; }
            public int? LoginCandidateCount { get; set; }
            public string TriggerReason { get; set; }
            public bool? DefaultAccountConfigured { get; set; }
            public bool? AuthenticationVerified { get; set; }
            public string ExceptionType { get; set; }
            public string SubprogramName { get; set; }
            public bool TransportUncertain { get; set; }
            public int? RetryAfterSeconds { get; set; }
            /// <summary>
            /// These three default to the empty string and are always written, even when empty.
            /// </summary>
            public string ParseResult { get; set; } = "";
            public string WriteResult { get; set; } = "";
            public string FailureKind { get; set; } = "";
            public int? MappingIssueCount { get; set; }
            public int? MissingSectionCount { get; set; }
            public bool ShouldSerializeMappingIssueCount() { return MappingIssueCount.HasValue; }
            public bool ShouldSerializeMissingSectionCount() { return MissingSectionCount.HasValue; }
            public string ResponseType { get; set; } = "unknown";
            public bool? AuthenticationPresent { get; set; }
            public bool? AuthenticationRefreshed { get; set; }
            public bool? TokenMatchesPage { get; set; }
            public bool? UserTypeMatchesPage { get; set; }
            public bool? DynamicParameterPresent { get; set; }
            public bool? DynamicHeaderPresent { get; set; }
            public int? IntervalSeconds { get; set; }
            public int ConsecutiveSuccesses { get; set; }
            public int ConsecutiveFailures { get; set; }
            public string Outcome { get; set; } = "info";
            public string Action { get; set; } = "none";
            /// <summary>
            /// RequestId, JobId and PatentKey start out empty rather than null. TryRecord replaces
            /// an empty RequestId with a new GUID. Read's duplicate check uses JobId in its
            /// fallback key.
            /// </summary>
            public OfficialQueryDiagnosticEvent() {
                RequestId = "";
                JobId = PatentKey = "";
            }
        }

        /// <summary>
        /// Root object of the older single-file log, which Read still loads through
        /// LegacySerializer. Events starts as an empty list so a new instance never holds null.
        /// </summary>
        [Serializable]
        public sealed class OfficialQueryDiagnosticLog {
            public List<OfficialQueryDiagnosticEvent> Events { get; set; }
            public OfficialQueryDiagnosticLog() { Events = new List<OfficialQueryDiagnosticEvent>(); }
        }

        public sealed partial class OfficialQueryDiagnostics {
            public const string CurrentVersion = "20261116-http-account-isolation-1";
            /// <summary>
            /// Cap on the combined size of all segments plus the legacy file and its backup. Rotate
            /// enforces it after each write.
            /// </summary>
            const long MaxTotalBytes = 67104768L;
            /// <summary>
            /// 512,000 bytes per segment. TryRecord opens the next numbered segment rather than let
            /// a write pass this size.
            /// </summary>
            const long MaxSegmentBytes = 500L * 1024;
            readonly string directory;
            readonly string legacy;
            readonly string lockPath;
            /// <summary>
            /// 32-byte HMAC key for PatentKey. It is loaded or created once under saltGate and then
            /// reused for every call.
            /// </summary>
            byte[] identitySalt;
            string currentRunId;
            /// <summary>
            /// Incremented atomically for each recorded event, so sequence numbers are unique and
            /// rising within one instance and restart at 1 for a new instance.
            /// </summary>
            long sequence;
            /// <summary>
            /// Looks up the recent-event state by the log directory in Recent under RecentGate,
            /// creating it on first use. The in-memory list, the warning and the fallback salt all
            /// live in it.
            /// </summary>
            RecentLog Memory {
                get { lock (RecentGate) { RecentLog log; if (!Recent.TryGetValue(directory, out log)) Recent[directory] = log = new RecentLog(); return log; } }
            }
            public string Warning { get { lock (RecentGate) return Memory.Warning; } }
            /// <summary>
            /// Keeps only the first failure message. Later failures leave the stored warning
            /// unchanged until something clears it.
            /// </summary>
            void Warn(string operation, Exception error) {
                lock (RecentGate) if (Memory.Warning.Length == 0)
                        Memory.Warning = "诊断日志" + operation + "失败（" + error.GetType().Name + "）；近期诊断保留在内存，可复制；台账保存不受影响。";
            }
            readonly object saltGate = new object();
            readonly object runGate = new object();
            /// <summary>
            /// Only builds paths. Nothing touches the disk until the first record, key or read.
            /// </summary>
            public OfficialQueryDiagnostics(string dataDirectory) {
                directory = Path.Combine(dataDirectory, "official-query-logs");
                legacy = Path.Combine(dataDirectory, "official-query-diagnostics.xml");
                lockPath = Path.Combine(directory, "writer.lock");
            }
            public string LogDirectory { get { return directory; } }
            /// <summary>
            /// Creates a run id lazily on first use. Events recorded with no RunId of their own get
            /// this value.
            /// </summary>
            public string CurrentRunId { get { lock (runGate) { if (string.IsNullOrEmpty(currentRunId)) currentRunId = Guid.NewGuid().ToString("N"); return currentRunId; } } }
            /// <summary>
            /// Starts a new run by replacing the id. Events recorded after this call are grouped
            /// under the new value.
            /// </summary>
            public string BeginRun() { lock (runGate) { currentRunId = Guid.NewGuid().ToString("N"); return currentRunId; } }
            /// <summary>
            /// Loads the HMAC key on the first call: it reads identity.salt, or creates it with 32
            /// random bytes when it is missing. The normalized application number is then hashed
            /// with that key.
            /// </summary>
            public string PatentKey(string number) {
                lock (saltGate) {
                    if (identitySalt == null) {
                        try {
                            Directory.CreateDirectory(directory);
                            string saltPath = Path.Combine(directory, "identity.salt");
                            // The salt file is read or created while holding the writer lock, so
                            // two processes cannot each write a different salt.
                            using (AcquireLock()) {
                                if (File.Exists(saltPath)) identitySalt = File.ReadAllBytes(saltPath);
                                else { identitySalt = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(identitySalt); File.WriteAllBytes(saltPath, identitySalt); }
                            }
                            // A salt file of any other length is treated as damaged, which sends
                            // the call to the in-memory fallback below.
                            if (identitySalt.Length != 32) throw new InvalidDataException("日志匿名标识配置损坏。");
                        } catch (Exception error) {
                            Warn("匿名标识配置", error);
                            // The fallback key is kept in Memory so every later call in this
                            // process hashes the same way. Keys made with it do not match keys
                            // made with the file salt.
                            lock (RecentGate) { if (Memory.Salt == null) { Memory.Salt = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(Memory.Salt); } identitySalt = Memory.Salt; }
                        }
                    }
                }
                // The 32-byte HMAC becomes 64 lowercase hex characters, of which the first 24 are
                // kept. The same number therefore always maps to the same 24-character key while
                // the salt stays the same.
                using (HMACSHA256 hmac = new HMACSHA256(identitySalt))
                    return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(PatentStore.NormalizeApplicationNumber(number)))).Replace("-", "").ToLowerInvariant().Substring(0, 24);
            }
            /// <summary>
            /// Returns false for a null event, an oversized line or a failed write. In the last two
            /// cases the event is still kept in memory, and Read and export can show it.
            /// </summary>
            public bool TryRecord(OfficialQueryDiagnosticEvent candidate) {
                if (candidate == null) return false;
                candidate.DiagnosticVersion = CurrentVersion;
                if (string.IsNullOrEmpty(candidate.RunId)) candidate.RunId = CurrentRunId;
                // The sequence is taken before Sanitize runs, so events that fail to reach disk
                // still use up a number.
                candidate.Sequence = Interlocked.Increment(ref sequence);
                OfficialQueryDiagnosticEvent sanitized = Sanitize(candidate); if (string.IsNullOrEmpty(sanitized.RequestId)) sanitized.RequestId = Guid.NewGuid().ToString("N");
                // Trims from the front so the newest 300 stay. For example, a 301st event removes
                // exactly one, the oldest.
                lock (RecentGate) { Memory.Items.Add(sanitized); if (Memory.Items.Count > 300) Memory.Items.RemoveRange(0, Memory.Items.Count - 300); }
                try {
                    Directory.CreateDirectory(directory);
                    using (AcquireLock()) {
                        string text; StringBuilder builder = new StringBuilder();
                        // The XML is written with no declaration, indentation or newline handling,
                        // so each event fits on one line. Read depends on this because it parses
                        // the segments line by line.
                        using (XmlWriter xml = XmlWriter.Create(builder, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false, NewLineHandling = NewLineHandling.None })) EventSerializer.Serialize(xml, sanitized);
                        text = builder.ToString();
                        // Lines over 8 KiB are rejected here. Read also skips any line of 8,192
                        // characters or more, so such lines never reach the disk.
                        if (Encoding.UTF8.GetByteCount(text) > 8 * 1024) { Warn("写入", new InvalidDataException()); return false; }
                        // Segment names take the form requests-yyyyMMdd-NNNNNN.log, dated by UTC
                        // day. The writer continues the highest-numbered segment for today, or
                        // starts at 000000.
                        string prefix = "requests-" + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-";
                        FileInfo current = Segments().Where(f => f.Name.StartsWith(prefix, StringComparison.Ordinal)).OrderByDescending(SegmentNumber).FirstOrDefault();
                        long number = current == null ? 0 : SegmentNumber(current);
                        string path = current == null ? Path.Combine(directory, prefix + number.ToString("D6") + ".log") : current.FullName;
                        // The 2 extra bytes cover the line break that WriteLine appends. For
                        // example, a segment at 510,000 bytes with a 2,000-byte line gives
                        // 512,002, which is over 512,000, so the line goes to the next number.
                        if (File.Exists(path) && new FileInfo(path).Length + Encoding.UTF8.GetByteCount(text) + 2 > MaxSegmentBytes) path = Path.Combine(directory, prefix + (number + 1).ToString("D6") + ".log");
                        // FileShare.Read lets readers open the segment while it is being appended.
                        // The UTF-8 encoding is created without a byte-order mark, so no marker is
                        // put in front of the first line.
                        using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.WriteLine(text);
                        // Pruning runs inside the lock, after the write, with the segment just
                        // written passed in so it is never deleted.
                        Rotate(path);
                    }
                    return true;
                } catch (Exception error) { Warn("写入", error); return false; }
            }
            IEnumerable<FileInfo> Segments() {
                if (!Directory.Exists(directory)) return new FileInfo[0];
                // Only names matching the segment pattern are kept. They are ordered oldest first
                // by last write time, then by the date characters that follow the 9-character
                // prefix, then by segment number. Rotate deletes in this order.
                return new DirectoryInfo(directory).GetFiles("requests-*.log").Where(f => System.Text.RegularExpressions.Regex.IsMatch(f.Name, @"^requests-\d{8}-\d{2,}\.log$")).OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name.Substring(9, 8), StringComparer.Ordinal).ThenBy(SegmentNumber);
            }
            /// <summary>
            /// Index 18 skips the prefix, the 8-digit date and the dash. A number that does not
            /// parse counts as 0.
            /// </summary>
            static long SegmentNumber(FileInfo file) { long number; return long.TryParse(Path.GetFileNameWithoutExtension(file.Name).Substring(18), out number) ? number : 0; }
            void Rotate(string active) {
                // The cutoff is midnight UTC thirteen days back, so today and the thirteen days
                // before it are kept. Read filters by the same window.
                List<FileInfo> segments = Segments().ToList(); DateTime oldest = DateTime.UtcNow.Date.AddDays(-13);
                foreach (FileInfo file in segments.ToList()) { DateTime day; if (DateTime.TryParseExact(file.Name.Substring(9, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) && day < oldest && file.FullName != active) { file.Delete(); segments.Remove(file); } }
                // The legacy file and its backup count toward the total but are never deleted
                // here.
                long legacyBytes = new[] { legacy, legacy + ".bak" }.Where(File.Exists).Sum(f => new FileInfo(f).Length);
                long total = segments.Sum(f => f.Length) + legacyBytes;
                // Deletes the oldest segments until the total fits, skipping the active one. If
                // the active segment and the legacy files alone exceed the cap, the loop ends with
                // the total still over it.
                foreach (FileInfo file in segments) { if (total <= MaxTotalBytes) return; if (file.FullName == active) continue; long length = file.Length; file.Delete(); total -= length; }
            }
            /// <summary>
            /// Opens writer.lock with no sharing, which excludes other processes. It tries 8 times
            /// with 25 ms between tries, and the last failure is rethrown. Callers release the lock
            /// by disposing the stream.
            /// </summary>
            FileStream AcquireLock() {
                for (int attempt = 0; attempt < 8; attempt++)
                    try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                    catch (IOException) { if (attempt == 7) throw; System.Threading.Thread.Sleep(25); }
                throw new IOException("日志正被其他进程写入。");
            }
            /// <summary>
            /// Reads without the writer lock. A bad line or file adds a warning and is skipped, so
            /// one corrupt entry does not hide the others.
            /// </summary>
            public IList<OfficialQueryDiagnosticEvent> Read() {
                List<OfficialQueryDiagnosticEvent> result = new List<OfficialQueryDiagnosticEvent>();
                try {
                    foreach (FileInfo file in Segments()) {
                        // A segment larger than the size cap plus one line is skipped whole.
                        if (file.Length > MaxSegmentBytes + (8L * 1024)) continue;
                        foreach (string line in File.ReadLines(file.FullName)) if (line.Length <= 8 * 1024) try { using (StringReader source = new StringReader(line)) using (XmlReader xml = XmlReader.Create(source, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                                        result.Add(Sanitize((OfficialQueryDiagnosticEvent)EventSerializer.Deserialize(xml))); } catch (Exception error) { Warn("读取", error); }
                    }
                    // The backup is read only when the main legacy file is missing. A file over 2
                    // MiB is ignored.
                    string old = File.Exists(legacy) ? legacy : legacy + ".bak";
                    if (File.Exists(old) && new FileInfo(old).Length <= 2 * 1024 * 1024) try { using (FileStream stream = File.OpenRead(old)) { OfficialQueryDiagnosticLog log = (OfficialQueryDiagnosticLog)LegacySerializer.Deserialize(stream); if (log.Events != null) result.AddRange(log.Events.Select(Sanitize)); } } catch (Exception error) { Warn("读取旧日志", error); }
                } catch (Exception error) { Warn("读取", error); }
                // Memory items are added last, so when an event is both on disk and in memory,
                // grouping keeps the disk copy.
                lock (RecentGate) result.AddRange(Memory.Items);
                // Duplicates are matched by RequestId, or by time, job, stage and outcome when it
                // is empty, and the first of each group is kept. The same thirteen-day cutoff then
                // applies, and the result is sorted by time and returned read-only.
                return result.GroupBy(e => string.IsNullOrEmpty(e.RequestId) ? e.TimeUtc.Ticks + ":" + e.JobId + ":" + e.Stage + ":" + e.Outcome : e.RequestId).Select(g => g.First()).Where(e => e.TimeUtc >= DateTime.UtcNow.Date.AddDays(-13)).OrderBy(e => e.TimeUtc).ToList().AsReadOnly();
            }
            /// <summary>
            /// Exports whatever Read returns, so the export shows the same merged, deduplicated and
            /// windowed events.
            /// </summary>
            public string ExportText() { return ExportText(Read()); }
            /// <summary>
            /// The events this process recorded for the directory since the current run began,
            /// newest first. BeginRun is the reset, and Probe begins a run, so after a probe this
            /// holds just the probe's events.
            /// </summary>
            public List<OfficialQueryDiagnosticEvent> SnapshotSinceLastReset() {
                string run = CurrentRunId;
                lock (RecentGate) return Memory.Items.Where(e => e.RunId == run).OrderByDescending(e => e.Sequence).ToList();
            }
            /// <summary>
            /// True for the states a login can end in that still need the user even with automatic
            /// login recovery on: the recovery failures that neither resume automatically nor allow
            /// the login once their prerequisite is met, such as manual verification, rejected
            /// credentials and slider failures.
            /// </summary>
            public static readonly Func<string, bool> AutoLoginRecoveryBlocker = state =>
                OfficialLoginStates.IsTargetRecoveryFailure(state) && !OfficialLoginStates.CanResumeAutomatically(state, true) &&
                !OfficialLoginStates.CanLoginAfterPrerequisiteResume(state, true);
            /// <summary>
            /// The settings page's login test of one account. It begins a new run, then runs the
            /// action's automatic login test pinned to the account, with account failover off and
            /// these diagnostics recording; its one caller passes verifyLogin true and visible false,
            /// so the test always runs and no page is opened first. The final state is returned
            /// and kept as the settings' RecoveryPageSignature; a test still running after
            /// timeoutSeconds ends as login_timeout, while cancellation throws. An account no longer
            /// stored throws InvalidDataException.
            /// </summary>
            public async Task<string> Probe(IStepContext context, string dataDirectory, OfficialLoginSettings settings, bool verifyLogin, bool visible,
                int timeoutSeconds, CancellationToken cancellation = default(CancellationToken)) {
                BeginRun();
                OfficialQueryState state = new OfficialQueryStateStore(dataDirectory).Load();
                OfficialAccountProfile profile = OfficialAccountProfile.List(state).FirstOrDefault(p => p.Id == settings.AccountId);
                if (profile == null) throw new InvalidDataException("该账号已不在账号列表中，请重新打开账号设置。");
                OfficialQuerySettings login = state.Settings.Copy();
                login.DefaultAccountId = profile.Id;
                login.AutoAccountFailover = false;
                using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                    limit.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                    try {
                        settings.RecoveryPageSignature = await ActionEntry.TestAutomaticLoginAsync(context, new PatentStore(dataDirectory),
                            new OfficialLoginRecovery(context, dataDirectory), login, state.Job, null, limit.Token, this).ConfigureAwait(false);
                    } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { settings.RecoveryPageSignature = "login_timeout"; }
                    return settings.RecoveryPageSignature;
                }
            }
        }
    }
}
