/*
 * Validates the patent ledger and writes it to disk, moves patents in and out of CSV, and decides
 * whose value wins for each patent field. PatentStore checks a whole ledger: the schema version,
 * the ordering of the risk thresholds, unique application numbers and at most one manual payable
 * fee per patent. It then serializes the ledger to a fresh temporary file and swaps that file into
 * place, all under a named mutex. PatentCsv parses CSV text with its own quote-aware reader, finds
 * each column by any of several header aliases, and builds records that carry at most one manual
 * annual-fee row, which Export writes back out. PatentMetadata reads and writes fields by key and
 * records where each value came from and every change. An official value never replaces a manual
 * one, and PreGrantStatus gives a fee message only for an officially confirmed, ungranted
 * invention application.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentStore
        {
            /// <summary>
            /// One serializer instance is shared by every write, so the XmlSerializer for the
            /// ledger type is built once rather than on each save.
            /// </summary>
            private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PatentLedger));
            /// <summary>
            /// Takes no lock of its own, so the caller must already hold the ledger mutex, as
            /// ReplaceBackup does; otherwise two writers could interleave the temporary-file swap.
            /// </summary>
            private void WriteUnlocked(PatentLedger ledger)
            {
                Directory.CreateDirectory(dataDirectory);
                // The one-time copy is made only while that backup name does not exist yet, so
                // later saves never overwrite it; the false flag makes a concurrent copy throw
                // instead of replacing it.
                var upgradeBackup = dataPath + ".before-management-upgrade.bak";
                if (File.Exists(dataPath) && !File.Exists(upgradeBackup)) File.Copy(dataPath, upgradeBackup, false);
                // A GUID in the name keeps temporary files from colliding, and CreateNew below
                // throws rather than reusing a file that somehow already exists.
                var temporary = Path.Combine(dataDirectory, "patents." + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        Serializer.Serialize(stream, ledger);
                        // Flush(true) pushes the bytes through the operating system buffers to
                        // disk before the swap, so the file moved into place is already complete.
                        stream.Flush(true);
                    }
                    // File.Replace installs the new content and moves the previous ledger to
                    // backupPath in one call; on the first save there is nothing to keep, so a
                    // plain move is used instead.
                    if (File.Exists(dataPath)) File.Replace(temporary, dataPath, backupPath);
                    else File.Move(temporary, dataPath);
                }
                finally
                {
                    // After a successful save the temporary file has already been renamed away, so
                    // this only removes the leftover of a failed serialize, replace or move.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
            /// <summary>
            /// Replaces every null list on a record with an empty one, so validation and the fee
            /// queries can enumerate each collection without null checks.
            /// </summary>
            private static void EnsureCollections(PatentRecord record)
            {
                if (record.FieldSources == null) record.FieldSources = new List<PatentFieldSource>();
                if (record.Changes == null) record.Changes = new List<PatentChange>();
                if (record.Fees == null) record.Fees = new List<FeeRecord>();
                if (record.OfficialFeeEvidence == null) record.OfficialFeeEvidence = new List<OfficialFeeEvidenceRecord>();
                if (record.OfficialAnnualYears == null) record.OfficialAnnualYears = new List<CnipaYearAssessment>();
                if (record.OfficialReceiptNotices == null) record.OfficialReceiptNotices = new List<CnipaReceiptNotice>();
                if (record.OfficialPenaltyTiers == null) record.OfficialPenaltyTiers = new List<CnipaPenaltyTier>();
                if (record.Receipts == null) record.Receipts = new List<ReceiptRecord>();
                if (record.Decisions == null) record.Decisions = new List<DecisionRecord>();
                if (record.AlertHistory == null) record.AlertHistory = new List<AlertStamp>();
            }

            /// <summary>
            /// Applies the same rules a write would, without writing; note that Validate also fills
            /// in missing Patents, Settings and record lists on the object passed in.
            /// </summary>
            internal static void ValidateBackup(PatentLedger value)
            {
                Validate(value);
            }

            /// <summary>
            /// Validation runs inside both the BackupDataGuard scope and the mutex, so the checked
            /// ledger is exactly the one written, and a rejected ledger throws before anything on
            /// disk changes.
            /// </summary>
            internal void ReplaceBackup(PatentLedger value)
            {
                using (BackupDataGuard.Enter(dataDirectory))
                using (var mutex = new Mutex(false, mutexName))
                {
                    // Lock is called before the try block, so if acquiring the mutex fails,
                    // ReleaseMutex is never called on a mutex this thread does not own, which
                    // would throw.
                    Lock(mutex);
                    try
                    {
                        Validate(value);
                        WriteUnlocked(value);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }

            private static void Validate(PatentLedger ledger)
            {
                if (ledger == null) throw new InvalidDataException("台账内容为空。");
                // The null and version checks come before any normalizing, so a ledger with an
                // unknown format is refused as it stands and never reaches WriteUnlocked.
                if (ledger.SchemaVersion != CurrentSchemaVersion) throw new InvalidDataException("台账格式版本不受当前动作支持，原文件未改写。");
                if (ledger.Patents == null) ledger.Patents = new List<PatentRecord>();
                if (ledger.Settings == null) ledger.Settings = new RiskSettings();
                // Thresholds must satisfy 0 <= CriticalDays <= UrgentDays <= WatchDays, and equal
                // values are allowed; for example 7, 30, 60 passes, but 7, 5, 60 fails because
                // UrgentDays is below CriticalDays.
                if (ledger.Settings.CriticalDays < 0 || ledger.Settings.UrgentDays < ledger.Settings.CriticalDays ||
                    ledger.Settings.WatchDays < ledger.Settings.UrgentDays)
                    throw new InvalidDataException("台账中的风险阈值无效。");
                // Two numbers count as duplicates when their normalized forms are equal under
                // ordinal comparison, even if they were typed differently; an empty normalized
                // number is rejected the same way.
                var numbers = new HashSet<string>(StringComparer.Ordinal);
                foreach (var patent in ledger.Patents)
                {
                    if (patent == null) throw new InvalidDataException("台账包含空的专利记录。");
                    var normalized = NormalizeApplicationNumber(patent.ApplicationNumber);
                    if (normalized.Length == 0 || !numbers.Add(normalized))
                        throw new InvalidDataException("台账包含空申请号或重复申请号。");
                    // The record's lists must be filled in before the Fees query below, which
                    // would otherwise throw on a null list.
                    EnsureCollections(patent);
                    // Which fees count as the current manual deadline is decided by
                    // IsManualPayable; a second such fee rejects the whole ledger, and a single
                    // one is checked against its patent.
                    var manualDues = patent.Fees.Where(IsManualPayable).ToList();
                    if (manualDues.Count > 1) throw new InvalidDataException("同一专利存在多条当前人工年费期限。");
                    if (manualDues.Count == 1) ValidateManualPayable(manualDues[0], patent);
                }
            }
        }
        /// <summary>
        /// Exchanges patents with spreadsheets as a header row plus one row per patent, where each
        /// row can hold at most one manual annual-fee deadline.
        /// </summary>
        public static class PatentCsv
        {
            /// <summary>
            /// Export writes the columns in this order; Import locates columns by header name
            /// rather than position, so reordered files and English headers are accepted as well.
            /// </summary>
            private static readonly string[] Header = {
                "申请号","专利名称","专利类型","申请人","权利人","法律状态","申请日","授权日","备注","下一年费年度","下次缴费截止日",
                "应缴金额","发明人姓名"
            };
            /// <summary>
            /// The first bad row fails the whole import, so a caller gets either every row or an
            /// exception, never a partial list.
            /// </summary>
            public static List<PatentRecord> Import(string path)
            {
                if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("请选择 CSV 文件。", "path");
                string text;
                // The detect flag lets a byte-order mark override UTF-8, so files with a BOM in
                // another Unicode encoding also read correctly; files without a BOM are read as
                // UTF-8.
                using (var reader = new StreamReader(path, Encoding.UTF8, true)) text = reader.ReadToEnd();
                var rows = Parse(text);
                // An empty file gives an empty list rather than an error, and so does a file that
                // holds only a header row.
                if (rows.Count == 0) return new List<PatentRecord>();
                var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Header cells are trimmed and matched case-insensitively; if two header cells
                // carry the same name, the later column wins.
                for (int i = 0; i < rows[0].Count; i++) columns[rows[0][i].Trim()] = i;
                int numberColumn = FindColumn(columns, "申请号", "申请编号", "ApplicationNumber");
                if (numberColumn < 0) throw new InvalidDataException("CSV 缺少申请号列。");
                var result = new List<PatentRecord>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // Row 0 is the header, so messages report line + 1, which matches spreadsheet row
                // numbers: the first data row is reported as row 2.
                for (int line = 1; line < rows.Count; line++)
                {
                    var row = rows[line];
                    // Rows whose cells are all blank, such as a trailing ",,," or an empty line,
                    // are skipped without error.
                    if (row.All(value => string.IsNullOrWhiteSpace(value))) continue;
                    var appNumber = Cell(row, numberColumn).Trim();
                    // Duplicates are judged on the normalized number, but the record keeps the
                    // trimmed number as it was typed.
                    var normalized = PatentStore.NormalizeApplicationNumber(appNumber);
                    if (normalized.Length == 0) throw new InvalidDataException("CSV 第 " + (line + 1) + " 行缺少申请号。");
                    if (!seen.Add(normalized)) throw new InvalidDataException("CSV 含重复申请号：" + appNumber);
                    // Only the number and the three fee cells are trimmed; the other text fields
                    // are stored exactly as the cell holds them, and absent columns give empty
                    // strings.
                    var patent = new PatentRecord {
                        ApplicationNumber = appNumber,
                        Title = Cell(row, FindColumn(columns, "专利名称", "名称", "Title")),
                        PatentType = Cell(row, FindColumn(columns, "专利类型", "类型", "PatentType")),
                        Applicant = Cell(row, FindColumn(columns, "申请人", "Applicant")),
                        Inventors = Cell(row, FindColumn(columns, "发明人姓名", "发明人", "Inventors")),
                        Owner = Cell(row, FindColumn(columns, "权利人", "专利权人", "Owner")),
                        LegalStatus = Cell(row, FindColumn(columns, "法律状态", "LegalStatus")),
                        Notes = Cell(row, FindColumn(columns, "备注", "Notes")),
                        ApplicationDate = ParseDate(Cell(row, FindColumn(columns, "申请日", "申请日期", "ApplicationDate")), line + 1),
                        GrantDate = ParseDate(Cell(row, FindColumn(columns, "授权日", "授权日期", "GrantDate")), line + 1)
                    };
                    var yearText = Cell(row, FindColumn(columns, "下一年费年度", "YearNo")).Trim();
                    var dueText = Cell(row, FindColumn(columns, "下次缴费截止日", "DueDate")).Trim();
                    var amountText = Cell(row, FindColumn(columns, "应缴金额", "AmountDue")).Trim();
                    // Filling any one of the three fee cells turns the row into a fee row; from
                    // then on the year and the due date are required, and the amount stays
                    // optional.
                    if (yearText.Length > 0 || dueText.Length > 0 || amountText.Length > 0)
                    {
                        int yearNo;
                        // The year must be an integer from 1 to 99 together with a non-empty due
                        // date; for example year "0", year "100", or year "3" with a blank due
                        // date all throw.
                        if (!int.TryParse(yearText, NumberStyles.Integer, CultureInfo.InvariantCulture, out yearNo) ||
                            yearNo < 1 || yearNo > 99 || dueText.Length == 0)
                            throw new InvalidDataException("CSV 第 " + (line + 1) + " 行下一年费年度与截止日须同时有效填写。");
                        // The due text is non-empty here and ParseDate throws on unreadable input,
                        // so due always has a value in the checks below.
                        DateTime? due = ParseDate(dueText, line + 1);
                        // A blank amount is stored as 0 with AmountKnown false, which keeps
                        // "unknown" apart from a real zero; Export prints an amount only when
                        // PatentBilling.Known accepts the fee.
                        decimal amount = 0;
                        if (amountText.Length > 0 && !decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
                            throw new InvalidDataException("CSV 第 " + (line + 1) + " 行应缴金额无效。");
                        // The due date must fall strictly after both the application date and the
                        // grant date; a due date on the grant day itself is rejected, as is a
                        // negative amount.
                        if (amount < 0 || (patent.ApplicationDate.HasValue && due.Value <= patent.ApplicationDate.Value.Date) ||
                            (patent.GrantDate.HasValue && due.Value <= patent.GrantDate.Value.Date))
                            throw new InvalidDataException("CSV 第 " + (line + 1) + " 行年费截止日或金额与专利日期冲突。");
                        // These Kind and Source values are exactly what Export's filter selects,
                        // so an imported fee row comes back out in the same columns.
                        patent.Fees.Add(new FeeRecord { Kind = "payable", Source = "manual", FeeType = "年费",
                            YearNo = yearNo, DueDate = due, Amount = amount, AmountKnown = amountText.Length > 0 });
                    }
                    result.Add(patent);
                }
                return result;
            }
            /// <summary>
            /// Overwrites any existing file; the BOM written by UTF8Encoding(true) lets readers
            /// that check for it, Import included, detect UTF-8.
            /// </summary>
            public static void Export(string path, IEnumerable<PatentRecord> patents)
            {
                if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("导出路径不能为空。", "path");
                if (patents == null) throw new ArgumentNullException("patents");
                using (var writer = new StreamWriter(path, false, new UTF8Encoding(true)))
                {
                    WriteRow(writer, Header);
                    foreach (var patent in patents)
                    {
                        if (patent == null) continue;
                        // Only the manual payable fee with the earliest due date is exported,
                        // which matches Import's limit of one fee per row; Kind and Source are
                        // compared case-insensitively here.
                        var due = (patent.Fees ?? new List<FeeRecord>()).Where(f => f != null &&
                            string.Equals(f.Kind, "payable", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(f.Source, "manual", StringComparison.OrdinalIgnoreCase))
                            .OrderBy(f => f.DueDate).FirstOrDefault();
                        WriteRow(writer, new[] {
                            patent.ApplicationNumber, patent.Title, patent.PatentType, patent.Applicant, patent.Owner,
                            patent.LegalStatus, DateText(patent.ApplicationDate), DateText(patent.GrantDate), patent.Notes,
                            due == null ? "" : due.YearNo.ToString(CultureInfo.InvariantCulture),
                            due == null ? "" : DateText(due.DueDate),
                            due == null || !PatentBilling.Known(due) ? "" :
                                due.Amount.ToString(CultureInfo.InvariantCulture),
                            patent.Inventors
                        });
                    }
                }
            }
            private static string DateText(DateTime? value)
            {
                return value.HasValue ? value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
            }
            /// <summary>
            /// A blank cell gives null rather than an error; the text is tried as a zh-CN date
            /// first and then as an invariant-culture date, and any time of day is dropped.
            /// </summary>
            private static DateTime? ParseDate(string value, int rowNumber)
            {
                if (string.IsNullOrWhiteSpace(value)) return null;
                DateTime date;
                if (!DateTime.TryParse(value, CultureInfo.GetCultureInfo("zh-CN"), DateTimeStyles.None, out date) &&
                    !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    throw new InvalidDataException("CSV 第 " + rowNumber + " 行日期无效：" + value);
                return date.Date;
            }
            /// <summary>
            /// An index of -1 (column not found) or a row shorter than the header both give "", so
            /// optional columns can be missing.
            /// </summary>
            private static string Cell(IList<string> row, int index)
            {
                return index >= 0 && index < row.Count ? row[index] : "";
            }
            /// <summary>
            /// Aliases are tried in the order given, so when a file has both the Chinese and the
            /// English header for a field, the first alias listed wins.
            /// </summary>
            private static int FindColumn(IDictionary<string, int> columns, params string[] names)
            {
                foreach (string name in names)
                {
                    int index;
                    if (columns.TryGetValue(name, out index)) return index;
                }
                return -1;
            }
            private static void WriteRow(TextWriter writer, IEnumerable<string> values)
            {
                // Every value is quoted and inner quotes are doubled, so commas, quotes and line
                // breaks inside a value survive Parse: He said "hi" is written as "He said
                // ""hi""".
                writer.WriteLine(string.Join(",", values.Select(value => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"")));
            }
            /// <summary>
            /// Works as a small state machine: quoted means the reader is inside a quoted cell, and
            /// quoteClosed means a quoted cell has just closed, after which only whitespace may
            /// come before the next delimiter.
            /// </summary>
            private static List<List<string>> Parse(string text)
            {
                var rows = new List<List<string>>();
                var row = new List<string>();
                var cell = new StringBuilder();
                bool quoted = false;
                bool quoteClosed = false;
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    if (quoted)
                    {
                        if (ch == '"')
                        {
                            // A doubled quote inside a quoted cell becomes one literal quote, so
                            // "a""b" reads as a"b; a single quote ends the quoted part.
                            if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                            else { quoted = false; quoteClosed = true; }
                        }
                        else cell.Append(ch);
                    }
                    else if (ch == '"' && cell.Length == 0 && !quoteClosed) quoted = true;
                    else if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); quoteClosed = false; }
                    else if (ch == '\r' || ch == '\n')
                    {
                        // Every CR or LF outside quotes ends a row, and a CRLF pair is consumed as
                        // one break; a blank line therefore yields a row with one empty cell,
                        // which Import skips.
                        row.Add(cell.ToString()); cell.Clear(); quoteClosed = false; rows.Add(row); row = new List<string>();
                        if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    }
                    else
                    {
                        // After a closing quote, whitespace is dropped and anything else throws:
                        // "ab"  , gives ab, while "ab"x is rejected.
                        if (quoteClosed && !char.IsWhiteSpace(ch)) throw new InvalidDataException("CSV 引号后存在无效字符。");
                        if (!quoteClosed) cell.Append(ch);
                    }
                }
                // A quote still open at the end of the text throws, and a last row with no
                // trailing newline is flushed so it is not lost.
                if (quoted) throw new InvalidDataException("CSV 存在未闭合的引号。");
                if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
                return rows;
            }
        }

        /// <summary>
        /// Holds the provenance of one field: Source is set by Write to "manual", "official" or
        /// "unverified", and OfficialValue keeps the latest official value even when Write did not
        /// apply it.
        /// </summary>
        [Serializable]
        public sealed class PatentFieldSource
        {
            public string Field { get; set; }
            public string Source { get; set; }
            public string OfficialValue { get; set; }
            public DateTime UpdatedAtUtc { get; set; }
            public PatentFieldSource() { Field = Source = OfficialValue = ""; }
        }
        /// <summary>
        /// One audit entry, which Write adds only when the stored value actually changes; Before
        /// and After hold the text form returned by Read.
        /// </summary>
        [Serializable]
        public sealed class PatentChange
        {
            public DateTime AtUtc { get; set; }
            public string Field { get; set; }
            public string Before { get; set; }
            public string After { get; set; }
            public string Source { get; set; }
            public PatentChange() { Field = Before = After = Source = ""; }
        }
        [Serializable]
        public sealed class LedgerColumnLayout
        {
            public string Key { get; set; }
            public bool Visible { get; set; }
            public double Width { get; set; }
            public int Order { get; set; }
            /// <summary>
            /// Because XmlSerializer runs this constructor before reading, entries that omit
            /// Visible or Width come back visible and 120 wide.
            /// </summary>
            public LedgerColumnLayout() { Key = ""; Visible = true; Width = 120; }
        }
        [Serializable]
        public sealed class LedgerViewSettings
        {
            public List<string> QuickFilterOrder { get; set; }
            public List<LedgerColumnLayout> Columns { get; set; }
            public string SortKey { get; set; }
            public bool SortDescending { get; set; }
            public bool DetailOpen { get; set; }
            public bool DetailPinned { get; set; }
            public bool SingleClickDetail { get; set; }
            public double DetailWidth { get; set; }
            public string Density { get; set; }
            public double WindowWidth { get; set; }
            public double WindowHeight { get; set; }
            public bool WindowMaximized { get; set; }
            public bool IdentityColumnsSeparated { get; set; }
            public bool OwnerColumnDefaultApplied { get; set; }
            /// <summary>
            /// Columns and SortKey start filled, but QuickFilterOrder and Density stay null until
            /// set, so code that reads them must handle null.
            /// </summary>
            public LedgerViewSettings() { Columns = new List<LedgerColumnLayout>(); SortKey = ""; }
        }
        [Serializable]
        public sealed class LedgerSavedFilter
        {
            public string Key { get; set; }
            public List<string> Values { get; set; }
        }
        [Serializable]
        public sealed class LedgerSavedView
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public List<LedgerColumnLayout> Columns { get; set; }
            public string SortKey { get; set; }
            public bool SortDescending { get; set; }
            public string Density { get; set; }
            public bool FiltersCaptured { get; set; }
            public string SearchText { get; set; }
            public string QuickFilter { get; set; }
            public string TypeFilter { get; set; }
            public string OwnerFilter { get; set; }
            public string PaymentFilter { get; set; }
            public List<LedgerSavedFilter> Filters { get; set; }
            public int FrozenColumnCount { get; set; }
            /// <summary>
            /// Each new view gets a fresh Id; for views read from XML, a stored Id replaces it.
            /// </summary>
            public LedgerSavedView() { Id = Guid.NewGuid().ToString("N"); Name = ""; Columns = new List<LedgerColumnLayout>(); SortKey = ""; Density = "standard"; }
            /// <summary>
            /// Returning Name lets lists that show saved views display their names, since WPF item
            /// controls fall back to ToString.
            /// </summary>
            public override string ToString() { return Name; }
        }

        public static class PatentMetadata
        {
            /// <summary>
            /// The keys that Read and Write accept; any other key makes either of them throw or do
            /// nothing.
            /// </summary>
            public static readonly string[] Fields = { "Title", "PatentType", "Applicant", "Inventors", "Owner", "LegalStatus",
                "ApplicationDate", "GrantDate", "PublicationNumber", "GrantPublicationNumber", "Agency", "Agent", "CaseStatus", "Notes" };
            /// <summary>
            /// Gives "" for null text and for missing dates, and formats dates as yyyy-MM-dd, so
            /// its output can be compared directly with edited text and with Write's input.
            /// </summary>
            public static string Read(PatentRecord p, string key)
            {
                switch (key)
                {
                    case "Title": return p.Title ?? "";
                    case "PatentType": return p.PatentType ?? "";
                    case "Applicant": return p.Applicant ?? "";
                    case "Inventors": return p.Inventors ?? "";
                    case "Owner": return p.Owner ?? "";
                    case "LegalStatus": return p.LegalStatus ?? "";
                    case "ApplicationDate": return p.ApplicationDate.HasValue ? p.ApplicationDate.Value.ToString("yyyy-MM-dd") : "";
                    case "GrantDate": return p.GrantDate.HasValue ? p.GrantDate.Value.ToString("yyyy-MM-dd") : "";
                    case "PublicationNumber": return p.PublicationNumber ?? "";
                    case "GrantPublicationNumber": return p.GrantPublicationNumber ?? "";
                    case "Agency": return p.Agency ?? "";
                    case "Agent": return p.Agent ?? "";
                    case "CaseStatus": return p.CaseStatus ?? "";
                    case "Notes": return p.Notes ?? "";
                    default: throw new ArgumentException("未知资料字段。", "key");
                }
            }
            /// <summary>
            /// Applies an edit window's changes with an optimistic check: baseline is what the
            /// window showed and requested is what the user typed, so every requested key must also
            /// exist in baseline.
            /// </summary>
            public static void ApplyManualEdits(PatentRecord target, string originalNumber, string requestedNumber,
                IDictionary<string, string> baseline, IDictionary<string, string> requested)
            {
                // The application number is the record's identity, so both the requested number
                // and the target's current number must normalize to the original one.
                if (PatentStore.NormalizeApplicationNumber(requestedNumber) !=
                    PatentStore.NormalizeApplicationNumber(originalNumber) ||
                    PatentStore.NormalizeApplicationNumber(target.ApplicationNumber) !=
                    PatentStore.NormalizeApplicationNumber(originalNumber))
                    throw new InvalidOperationException("已有专利的申请号不能直接更换；请添加正确号码，核实后再处理原记录。");
                // Example: baseline Title "A", request "B". If the record now holds "C", another
                // writer changed it and the call throws before any field is written; if it already
                // holds "B", nothing is written.
                var edits = requested.Where(pair => baseline[pair.Key] != pair.Value).ToList();
                foreach (var edit in edits)
                    if (Read(target, edit.Key) != baseline[edit.Key] && Read(target, edit.Key) != edit.Value)
                        throw new InvalidOperationException("资料已被其他窗口或后台更新，请重新打开编辑窗口后修改；本次未覆盖新资料。");
                foreach (var edit in edits)
                    if (Read(target, edit.Key) != edit.Value) Write(target, edit.Key, edit.Value, "manual");
            }
            /// <summary>
            /// Official values have the lowest priority: a manual value is never replaced, a
            /// differing existing value of unknown origin is marked "unverified" and kept, and an
            /// empty official value never clears a field.
            /// </summary>
            public static void Write(PatentRecord p, string key, string value, string source)
            {
                value = (value ?? "").Trim();
                string before = Read(p, key);
                if (p.FieldSources == null) p.FieldSources = new List<PatentFieldSource>();
                if (p.Changes == null) p.Changes = new List<PatentChange>();
                var fieldSource = p.FieldSources.FirstOrDefault(s => s.Field == key);
                if (fieldSource == null) { fieldSource = new PatentFieldSource { Field = key }; p.FieldSources.Add(fieldSource); }
                if (source == "official")
                {
                    fieldSource.OfficialValue = value;
                    if (fieldSource.Source == "manual") return;
                    // Example: Owner is "X" with no recorded source and the official value is "Y";
                    // the source becomes "unverified" and Owner stays "X". A later official "X"
                    // then passes, marks the field official and logs no change.
                    if ((fieldSource.Source == "manual" || (fieldSource.Source == "" && before.Length > 0)) && before != value)
                    {
                        if (fieldSource.Source == "") fieldSource.Source = "unverified";
                        return;
                    }
                    if (fieldSource.Source == "unverified" && before.Length > 0 && before != value) return;
                    if (value.Length == 0) return;
                }
                DateTime parsedDate;
                // A date that is not exactly yyyy-MM-dd is ignored silently: nothing is stored, no
                // source is updated and no exception is thrown.
                if ((key == "ApplicationDate" || key == "GrantDate") && value.Length > 0 &&
                    !DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate)) return;
                switch (key)
                {
                    case "Title": p.Title = value; break;
                    case "PatentType": p.PatentType = value; break;
                    case "Applicant": p.Applicant = value; break;
                    case "Inventors": p.Inventors = value; break;
                    case "Owner": p.Owner = value; break;
                    case "LegalStatus": p.LegalStatus = value; break;
                    case "ApplicationDate": p.ApplicationDate = value.Length == 0 ? (DateTime?)null : DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture); break;
                    case "GrantDate": p.GrantDate = value.Length == 0 ? (DateTime?)null : DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture); break;
                    case "PublicationNumber": p.PublicationNumber = value; break;
                    case "GrantPublicationNumber": p.GrantPublicationNumber = value; break;
                    case "Agency": p.Agency = value; break;
                    case "Agent": p.Agent = value; break;
                    case "CaseStatus": p.CaseStatus = value; break;
                    case "Notes": p.Notes = value; break;
                }
                // The source and time are updated even when the value is unchanged, so an official
                // confirmation of an equal value promotes the field; a change entry is logged only
                // when the text differs.
                fieldSource.Source = source;
                fieldSource.UpdatedAtUtc = DateTime.UtcNow;
                if (before != value)
                    p.Changes.Add(new PatentChange { AtUtc = DateTime.UtcNow, Field = key, Before = before, After = value, Source = source });
            }
            /// <summary>
            /// Counts how many of the seven core fields are non-empty, giving 0 to 7; Status treats
            /// 7 as complete.
            /// </summary>
            public static int Completeness(PatentRecord p)
            {
                return new[] { "Title", "PatentType", "Applicant", "Owner", "LegalStatus", "ApplicationDate", "GrantDate" }.Count(k => Read(p, k).Length > 0);
            }
            /// <summary>
            /// Requires a normalized number of 13 characters whose first 12 are digits, then takes
            /// the type from the fifth character; any other character, or any other shape, gives
            /// "".
            /// </summary>
            public static string TypeFromNumber(string number)
            {
                string normalized = PatentStore.NormalizeApplicationNumber(number);
                if (normalized.Length != 13 || !normalized.Take(12).All(char.IsDigit)) return "";
                switch (normalized[4])
                {
                    case '1': case '8': return "发明";
                    case '2': case '9': return "实用新型";
                    case '3': return "外观设计";
                    default: return "";
                }
            }
            /// <summary>
            /// The fetch state takes priority over completeness, and BasicInfoError is shown only
            /// when none of the seven core fields is filled.
            /// </summary>
            public static string Status(PatentRecord p)
            {
                if (p.BasicInfoStatus == "queued" || p.BasicInfoStatus == "loading") return "正在获取专利资料";
                if (p.BasicInfoStatus == "failed") return "已添加专利，资料获取失败，可稍后重试";
                if (Completeness(p) == 7) return "资料已补齐";
                if (Completeness(p) > 0) return "已获取部分资料，剩余信息待补充";
                return string.IsNullOrWhiteSpace(p.BasicInfoError) ? "资料待补充" : p.BasicInfoError;
            }
        }

        public sealed partial class PatentBilling
        {
            /// <summary>
            /// Returns "" unless the basic info has been verified and nothing shows a grant or
            /// annual-fee data: no grant date, no grant publication number, no fee with a year or
            /// the annual-fee type, and no official annual-year entry.
            /// </summary>
            public static string PreGrantStatus(PatentRecord p)
            {
                if (p == null || !p.BasicInfoVerifiedAtUtc.HasValue || p.GrantDate.HasValue ||
                    !string.IsNullOrWhiteSpace(p.GrantPublicationNumber) ||
                    (p.Fees ?? new List<FeeRecord>()).Any(f => f != null && (f.YearNo > 0 || (f.FeeType ?? "").Contains("年费"))) ||
                    (p.OfficialAnnualYears ?? new List<CnipaYearAssessment>()).Any(y => y != null)) return "";
                // The case status is trusted only for inventions whose CaseStatus field was set
                // from an official source and still equals the official value, so a manually
                // edited status gives "".
                if (p.PatentType != "发明" || !(p.FieldSources ?? new List<PatentFieldSource>()).Any(s =>
                    s != null && s.Field == "CaseStatus" && s.Source == "official" && s.OfficialValue == p.CaseStatus)) return "";
                // Only four official case statuses produce a message saying no annual fee is due
                // yet or at all; any other status gives "".
                switch (p.CaseStatus)
                {
                    case "驳回失效": return "申请已驳回，无需缴年费";
                    case "驳回等复审请求": return "驳回待复审，尚无年费";
                    case "等待实审提案": return "尚未授权，暂无需缴年费";
                    case "撤回专利申请": return "申请已撤回，无需缴年费";
                    default: return "";
                }
            }
        }
    }
}
