/*
 * Turns the patent office's JSON replies into changes to the local ledger. CnipaBasicInfo.Parse
 * reads one reply into a CnipaBasicInfoResult without touching the store. CnipaBasicInfo.Apply
 * then writes that result into the matching record inside a single PatentStore.Update call.
 * OfficialFeeSync.Apply maps a fee query, keeps its raw rows as evidence, and merges fees,
 * annual-year assessments, penalty tiers and receipt notices into one record in one update. Both
 * paths compare application numbers only after PatentStore.NormalizeApplicationNumber, so they
 * touch only the record whose normalized number equals the query's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;


namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public static partial class CnipaBasicInfo
        {
            /// <summary>
            /// Handles two reply shapes. With search set, it picks the single matching row under
            /// data.records. Otherwise it reads the detail sections zhuluxmxx, shenqingren,
            /// famingren and dailijg. Every early return leaves Success false. Only the *Checked
            /// flags and Fields tell Apply what may be written, so a flag set here lets Apply stamp
            /// a check time even when that field came back empty.
            /// </summary>
            public static CnipaBasicInfoResult Parse(string number, string envelope, bool search, bool traceChanges = true)
            {
                // The number is normalized once here, and every later comparison uses the same
                // form.
                var result = new CnipaBasicInfoResult { Number = PatentStore.NormalizeApplicationNumber(number) };
                // Blank replies and replies longer than 4,194,304 characters are rejected before
                // any parsing, with the error left at its default.
                if (string.IsNullOrWhiteSpace(envelope) || envelope.Length > 4194304) return result;
                try
                {
                    var json = new CnipaClient.JsonScanner(envelope);
                    var root = json.ParseDocument();
                    // A top-level array is accepted only when it wraps exactly one reply. That
                    // item is re-scanned as the new root, and any other item count returns an
                    // empty failure.
                    if (root.Kind == '[')
                    {
                        var items = json.GetArrayItems(root);
                        if (items.Count != 1) return result;
                        json = new CnipaClient.JsonScanner(items[0]);
                        root = json.ParseDocument();
                    }
                    // Three gates must all pass before any field is read: the envelope state, an
                    // HTTP status of 200, and a body code of 200.
                    if (Text(json, root, "state") != "response_received" || !NumberEquals(json, root, "httpStatus", 200)) return result;
                    CnipaClient.JsonSpan body; if (!Member(json, root, "body", out body) || !NumberEquals(json, body, "code", 200)) return result;
                    CnipaClient.JsonSpan data; if (!Member(json, body, "data", out data)) return result;
                    if (search)
                    {
                        CnipaClient.JsonSpan records; if (!Member(json, data, "records", out records) || records.Kind != '[') return result;
                        var matches = new List<string>();
                        foreach (var record in json.GetArrayItems(records))
                        {
                            var rowScanner = new CnipaClient.JsonScanner(record);
                            if (PatentStore.NormalizeApplicationNumber(Text(rowScanner, rowScanner.ParseDocument(), "zhuanlisqh")) == result.Number) matches.Add(record);
                        }
                        // Zero matches or several rows with the same normalized number both fail,
                        // so an ambiguous search never writes fields.
                        if (matches.Count != 1) { result.Error = "官网搜索未唯一匹配申请号，资料待核实"; return result; }
                        var matchScanner = new CnipaClient.JsonScanner(matches[0]);
                        var item = matchScanner.ParseDocument();
                        Add(result, "Title", Text(matchScanner, item, "zhuanlimc"));
                        Add(result, "ApplicationDate", Text(matchScanner, item, "shenqingr"));
                        Add(result, "GrantPublicationNumber", Text(matchScanner, item, "shouquanggh"));
                        // A grant date is recorded only when the grant publication number fits the
                        // pattern (optional CN, digits, one kind letter from B, C, U, Y or S,
                        // optional digit) and the date parses as yyyy-MM-dd. For example,
                        // "CN123456B" with "2021-03-05" yields GrantDate "2021-03-05".
                        if (Regex.IsMatch(Text(matchScanner, item, "shouquanggh"), @"^(CN)?\d+[BCUYS]\d?$", RegexOptions.IgnoreCase) &&
                            DateTime.TryParseExact(Text(matchScanner, item, "gongkaiggr"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime grantDate))
                            Add(result, "GrantDate", grantDate.ToString("yyyy-MM-dd"));
                        // Set even when no grant date was found, so a search hit with no grant
                        // still counts as checked.
                        result.GrantDateChecked = true;
                        Add(result, "PublicationNumber", Text(matchScanner, item, "gongkaiggh"));
                        Add(result, "LegalStatus", Text(matchScanner, item, "falvzt"));
                        Add(result, "CaseStatus", Text(matchScanner, item, "anjianywzt"));
                        // Only a zhuanlilx value of 2 sets PatentType. Any other value leaves the
                        // type for Apply to infer from the number.
                        int type; if (CnipaClient.TryParseInt32Value(Text(matchScanner, item, "zhuanlilx"), out type) && type == 2) Add(result, "PatentType", "实用新型");
                        result.Success = true; result.Error = "";
                        return result;
                    }
                    CnipaClient.JsonSpan detail;
                    if (!Member(json, data, "zhuluxmxx", out detail)) return result;
                    // A hidden detail section stops parsing with an explanatory error instead of
                    // the generic one at the end.
                    if (!Shown(json, detail)) { result.Error = "未公开或当前会话无权查看基本资料"; return result; }
                    CnipaClient.JsonSpan overview;
                    if (!Member(json, detail, "zhuluxmxx", out overview)) return result;
                    // Guards against the site returning another application's details for this
                    // request.
                    if (PatentStore.NormalizeApplicationNumber(Text(json, overview, "zhuanlisqh")) != result.Number)
                    {
                        result.Error = "官网返回申请号不匹配，资料未写入"; return result;
                    }
                    Add(result, "Title", Text(json, overview, "zhuanlimc"));
                    Add(result, "ApplicationDate", Text(json, overview, "shenqingr"));
                    Add(result, "LegalStatus", Text(json, overview, "falvzt"));
                    Add(result, "CaseStatus", Text(json, overview, "anjianywzt"));
                    CnipaClient.JsonSpan party, rows;
                    if (Member(json, data, "shenqingren", out party) && Shown(json, party) &&
                        Member(json, party, "shenqingrenList", out rows) && rows.Kind == '[')
                    {
                        // One row with an empty name marks the whole list incomplete, and then no
                        // Owner is written at all. A partial owner list therefore never replaces a
                        // stored one.
                        bool complete = true; var names = new List<string>();
                        foreach (var row in json.GetArrayItems(rows))
                        {
                            var rowScanner = new CnipaClient.JsonScanner(row);
                            string name = Text(rowScanner, rowScanner.ParseDocument(), "shenqingrxm");
                            if (name.Length > 0) names.Add(name); else complete = false;
                        }
                        if (complete && names.Count > 0)
                        {
                            // Duplicate owner names are dropped, and the rest are joined with a
                            // full-width semicolon. ResolveInitialApplicant later splits on that
                            // same separator.
                            string current = String.Join("；", names.Distinct().ToArray());
                            Add(result, "Owner", current);
                            // With traceChanges off, the applicant is still resolved when the
                            // reply records no changes, because the initial applicant then simply
                            // equals the current owners.
                            if (traceChanges || !HasRecordedChanges(json, data))
                            {
                                bool resolved;
                                string initial = ResolveInitialApplicant(json, data, current, out resolved);
                                result.PartyInfoChecked = true;
                                result.ApplicantUnresolved = !resolved;
                                if (resolved) Add(result, "Applicant", initial);
                            }
                        }
                    }
                    // Set before the inventor section is inspected, so a missing or hidden
                    // inventor list still counts as checked.
                    result.InventorsChecked = true;
                    if (Member(json, data, "famingren", out party) && Shown(json, party) &&
                        Member(json, party, "famingrenList", out rows) && rows.Kind == '[')
                    {
                        bool complete = true; var names = new List<string>();
                        foreach (var row in json.GetArrayItems(rows))
                        {
                            var rowScanner = new CnipaClient.JsonScanner(row);
                            string name = Text(rowScanner, rowScanner.ParseDocument(), "famingrxm");
                            if (name.Length > 0) names.Add(name); else complete = false;
                        }
                        // Inventor names keep their order and duplicates, unlike owners and
                        // agencies.
                        if (complete && names.Count > 0) Add(result, "Inventors", String.Join("；", names.ToArray()));
                    }
                    if (Member(json, data, "dailijg", out party) && Shown(json, party) &&
                        Member(json, party, "dailijgList", out rows) && rows.Kind == '[')
                    {
                        var agencies = new List<string>(); var agents = new List<string>();
                        foreach (var row in json.GetArrayItems(rows))
                        {
                            var rowScanner = new CnipaClient.JsonScanner(row); var item = rowScanner.ParseDocument();
                            string code = Text(rowScanner, item, "dailijgdm"), name = Text(rowScanner, item, "diyidlrxm");
                            if (code.Length > 0) agencies.Add(code);
                            if (name.Length > 0) agents.Add(name);
                        }
                        // Agency codes and first-agent names are collected independently. A row
                        // missing one still contributes the other, and repeats are removed.
                        Add(result, "Agency", String.Join("；", agencies.Distinct().ToArray()));
                        Add(result, "Agent", String.Join("；", agents.Distinct().ToArray()));
                    }
                    // Success means at least one field was added, whichever branch ran above.
                    result.Success = result.Fields.Count > 0;
                    result.Error = result.Success ? "" : "官网未返回可识别的基本资料";
                }
                catch (FormatException)
                {
                    // Any FormatException raised while scanning ends here. Success stays false, so
                    // Apply will not write fields that were collected before the failure.
                    result.Error = "官网基本资料结构变化，已有资料保留";
                }
                return result;
            }
            /// <summary>
            /// False when objectSpan is not an object or has no member called key.
            /// </summary>
            static bool Member(CnipaClient.JsonScanner json, CnipaClient.JsonSpan objectSpan, string key, out CnipaClient.JsonSpan value)
            {
                return json.TryGetMember(objectSpan, key, out value);
            }
            /// <summary>
            /// Reads a member as OfficialRequestContext and OfficialBrowserReply do, through the
            /// scanner's Text, except that a JSON null gives "" like a missing member.
            /// </summary>
            static string Text(CnipaClient.JsonScanner json, CnipaClient.JsonSpan objectSpan, string key)
            {
                CnipaClient.JsonSpan value;
                return Member(json, objectSpan, key, out value) && json.Slice(value) != "null" ? json.Text(value) : "";
            }
            /// <summary>
            /// True only for a JSON number equal to expected; the string "200" does not count.
            /// </summary>
            static bool NumberEquals(CnipaClient.JsonScanner json, CnipaClient.JsonSpan objectSpan, string key, int expected)
            {
                CnipaClient.JsonSpan value; int number;
                return Member(json, objectSpan, key, out value) && value.Kind == 'n' &&
                    CnipaClient.TryParseInt32Value(json.Slice(value), out number) && number == expected;
            }
            /// <summary>
            /// A section is hidden only when its isShow is literally false; a missing flag shows it.
            /// </summary>
            static bool Shown(CnipaClient.JsonScanner json, CnipaClient.JsonSpan section)
            {
                CnipaClient.JsonSpan shown;
                return !Member(json, section, "isShow", out shown) || json.Slice(shown) != "false";
            }
            /// <summary>
            /// Blank values are skipped, so Fields holds only what the reply really gave and
            /// Success means at least one field.
            /// </summary>
            static void Add(CnipaBasicInfoResult result, string field, string value)
            {
                if (!String.IsNullOrWhiteSpace(value)) result.Fields[field] = value.Trim();
            }
            /// <summary>
            /// Comparison key for party names. It strips ASCII and full-width spaces and turns
            /// full-width parentheses into ASCII ones, so "甲（乙）" and "甲 (乙)" match. A null name
            /// gives an empty key.
            /// </summary>
            static string PartyKey(string name)
            {
                return (name ?? "").Replace(" ", "").Replace("　", "").Replace("（", "(").Replace("）", ")");
            }
            /// <summary>
            /// A change list that is missing or not an array still counts as having changes. It
            /// returns false only when the section is absent, isShow is exactly false, or the list
            /// is an empty array.
            /// </summary>
            static bool HasRecordedChanges(CnipaClient.JsonScanner json, CnipaClient.JsonSpan data)
            {
                CnipaClient.JsonSpan changes;
                if (!Member(json, data, "zhuluxmbg", out changes)) return false;
                CnipaClient.JsonSpan shown, rows;
                if (Member(json, changes, "isShow", out shown) && json.Slice(shown) == "false") return false;
                return !Member(json, changes, "zhuluxmbgList", out rows) || rows.Kind != '[' || json.GetArrayItems(rows).Count > 0;
            }
            /// <summary>
            /// One usable name change: the party name before it, the name after it, and the date it
            /// was recorded.
            /// </summary>
            sealed class PartyChange
            {
                public string Before;
                public string After;
                public DateTime Date;
            }
            /// <summary>
            /// Walks each current owner back through dated name changes to the earliest name. For
            /// example, with changes X→A on 2020-05-01 and Y→X on 2019-01-01, current "A；B" gives
            /// "Y；B". When resolved comes back false, the return value is empty and must not be
            /// used.
            /// </summary>
            static string ResolveInitialApplicant(CnipaClient.JsonScanner json, CnipaClient.JsonSpan data, string current, out bool resolved)
            {
                resolved = true;
                if (!HasRecordedChanges(json, data)) return current;
                CnipaClient.JsonSpan changes;
                if (!Member(json, data, "zhuluxmbg", out changes)) return current;
                CnipaClient.JsonSpan rows;
                // Changes are known to exist here, so an unreadable list makes the result unknown
                // rather than returning the current owners.
                if (!Member(json, changes, "zhuluxmbgList", out rows) || rows.Kind != '[') { resolved = false; return ""; }
                var events = new List<PartyChange>();
                foreach (var row in json.GetArrayItems(rows))
                {
                    var rowScanner = new CnipaClient.JsonScanner(row); var item = rowScanner.ParseDocument();
                    string before = Text(rowScanner, item, "zhulubgq"), after = Text(rowScanner, item, "zhulubgh"), type = Text(rowScanner, item, "zhulubgsx");
                    // Skips rows whose before and after names match under PartyKey. It also skips
                    // rows whose non-empty change type contains none of the four listed labels. An
                    // empty type is kept.
                    if (PartyKey(before) == PartyKey(after) ||
                        (type.Length > 0 && !type.Contains("申请人") && !type.Contains("专利权人") && !type.Contains("姓名") && !type.Contains("名称"))) continue;
                    if (!DateTime.TryParseExact(Text(rowScanner, item, "zhulubgsxr"), new[] { "yyyyMMdd", "yyyy-MM-dd" },
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    {
                        // An undated change that produced the whole current owner string cannot be
                        // ordered, so resolution gives up. Other undated rows are simply ignored.
                        if (PartyKey(after) == PartyKey(current)) { resolved = false; return ""; }
                        continue;
                    }
                    // Rows missing either name are dropped after the date check and never join the
                    // chain.
                    if (before.Length > 0 && after.Length > 0) events.Add(new PartyChange { Before = before, After = after, Date = date });
                }
                var origins = new List<string>();
                foreach (var singleRaw in current.Split(new[] { '；' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // until limits each step to changes strictly earlier than the one just
                    // followed. This keeps the walk moving backwards in time.
                    string value = singleRaw; DateTime until = DateTime.MaxValue; var seen = new HashSet<string>();
                    while (true)
                    {
                        // A name reached twice means the changes form a cycle, and the owner is
                        // reported unresolved.
                        if (!seen.Add(PartyKey(value))) { resolved = false; return ""; }
                        var matches = events.Where(c => c.Date < until && PartyKey(c.After) == PartyKey(value))
                            .OrderByDescending(c => c.Date).ToList();
                        if (matches.Count == 0) break;
                        var latest = matches[0];
                        // Several changes on the latest date that lead from different earlier
                        // names make the predecessor ambiguous, so resolution fails.
                        if (matches.Where(c => c.Date == latest.Date).Select(c => PartyKey(c.Before)).Distinct().ToList().Count != 1) { resolved = false; return ""; }
                        value = latest.Before; until = latest.Date;
                    }
                    origins.Add(value);
                }
                // Owners that trace back to the same origin are collapsed into one entry.
                return String.Join("；", origins.Distinct().ToArray());
            }
            /// <summary>
            /// Writes a parsed result into the ledger record with the same normalized number. If no
            /// record matches, nothing changes. When primary is false the call only fills gaps:
            /// existing LegalStatus, CaseStatus and Applicant values are kept, and a failed result
            /// leaves the record untouched.
            /// </summary>
            public static void Apply(PatentStore store, CnipaBasicInfoResult result, bool primary)
            {
                store.Update(ledger =>
                {
                    var record = ledger.Patents.FirstOrDefault(v => PatentStore.NormalizeApplicationNumber(v.ApplicationNumber) == result.Number);
                    if (record == null) return;
                    if (result.Success)
                    {
                        if (result.GrantDateChecked) record.GrantDateCheckedAtUtc = DateTime.UtcNow;
                        if (result.InventorsChecked) record.InventorsCheckedAtUtc = DateTime.UtcNow;
                        if (result.PartyInfoChecked)
                        {
                            record.PartyInfoVersion = 1;
                            // When the trace was attempted but failed, an Applicant previously
                            // written from the official source is cleared and the change is
                            // logged. A manually entered applicant is kept.
                            if (result.ApplicantUnresolved)
                            {
                                var applicantSource = (record.FieldSources ?? new List<PatentFieldSource>()).FirstOrDefault(v => v.Field == "Applicant");
                                if (applicantSource != null && applicantSource.Source == "official")
                                {
                                    if (!String.IsNullOrEmpty(record.Applicant)) record.Changes.Add(new PatentChange { AtUtc = DateTime.UtcNow, Field = "Applicant", Before = record.Applicant, After = "", Source = "official" });
                                    record.Applicant = "";
                                    applicantSource.OfficialValue = "";
                                    applicantSource.UpdatedAtUtc = DateTime.UtcNow;
                                }
                            }
                        }
                        // Primary results overwrite every field. Secondary results overwrite
                        // everything except the three status and applicant fields, which they fill
                        // only when the stored value is blank.
                        foreach (var pair in result.Fields)
                            if (primary || (pair.Key != "LegalStatus" && pair.Key != "CaseStatus" && pair.Key != "Applicant") ||
                                String.IsNullOrWhiteSpace(PatentMetadata.Read(record, pair.Key)))
                                PatentMetadata.Write(record, pair.Key, pair.Value, "official");
                        if (String.IsNullOrWhiteSpace(record.PatentType))
                        {
                            // The fallback type is inferred from the application number and tagged
                            // "inferred", so it stays distinct from official values.
                            string inferredType = PatentMetadata.TypeFromNumber(record.ApplicationNumber);
                            if (inferredType.Length > 0) PatentMetadata.Write(record, "PatentType", inferredType, "inferred");
                        }
                        // A secondary success does not hide an earlier primary failure. That
                        // failure's message is carried forward, and the status cannot become
                        // complete.
                        string priorFailure = !primary && record.BasicInfoStatus == "failed" ? record.BasicInfoError + "；" : "";
                        var missing = new List<string>();
                        if (String.IsNullOrWhiteSpace(record.Owner)) missing.Add("当前登记主体");
                        if (String.IsNullOrWhiteSpace(record.Applicant)) missing.Add("初始申请人");
                        if (record.GrantDate == null) missing.Add("授权日");
                        // The status is complete only when Completeness returns 7 and no earlier
                        // failure was carried. Otherwise it is partial, and the message lists
                        // which of owner, initial applicant and grant date are still blank.
                        record.BasicInfoStatus = PatentMetadata.Completeness(record) == 7 && priorFailure.Length == 0 ? "complete" : "partial";
                        record.BasicInfoError = priorFailure + (missing.Count == 0 ? "" : String.Join("、", missing.ToArray()) + "尚未取得，可手工补充。");
                        record.BasicInfoVerifiedAtUtc = DateTime.UtcNow;
                    }
                    else if (primary)
                    {
                        record.BasicInfoStatus = "failed"; record.BasicInfoError = result.Error;
                    }
                });
            }
        }

        /// <summary>
        /// What CnipaBasicInfo.Parse read from one reply: the fields by name and which sections
        /// were checked. Error stays empty until a reason is known.
        /// </summary>
        public sealed class CnipaBasicInfoResult
        {
            public string Number = "";
            public bool Success;
            public string Error = "";
            public Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.Ordinal);
            public bool GrantDateChecked;
            public bool InventorsChecked;
            public bool PartyInfoChecked;
            public bool ApplicantUnresolved;
        }

        /// <summary>
        /// Stores one raw official row, tagged with its section, with the first and last time it
        /// was seen and whether the latest query still returned it. The constructor leaves the
        /// string properties empty rather than null.
        /// </summary>
        [Serializable]
        public sealed class OfficialFeeEvidenceRecord
        {
            public string Key { get; set; }
            public string Section { get; set; }
            public string RawJson { get; set; }
            public DateTime FirstSeenAtUtc { get; set; }
            public DateTime LastSeenAtUtc { get; set; }
            public bool IsCurrent { get; set; }

            public OfficialFeeEvidenceRecord() { Key = ""; Section = ""; RawJson = ""; }
        }

        /// <summary>
        /// Outcome returned to the caller. Applied is true only after the ledger update ran;
        /// otherwise Reason explains why. Mapping is always filled, even when nothing was written.
        /// </summary>
        public sealed class OfficialFeeSyncResult
        {
            public bool Applied { get; internal set; }
            public string Reason { get; internal set; }
            public string ApplicationNumber { get; internal set; }
            public DateTime? VerifiedAtUtc { get; internal set; }
            public int CurrentFeeCount { get; internal set; }
            public int CurrentEvidenceCount { get; internal set; }
            public CnipaFeeMapResult Mapping { get; internal set; }

            public OfficialFeeSyncResult() { }
        }

        public static partial class OfficialFeeSync
        {
            const int MaxRawRowChars = 16384;
            /// <summary>
            /// Upper bound on raw evidence rows across all four sections of one query.
            /// </summary>
            const int MaxCurrentRows = 512;
            const int TargetHistoryRows = 512;

            public static OfficialFeeSyncResult Apply(PatentStore store, CnipaFeeQueryResult query)
            {
                return Apply(store, query, CancellationToken.None);
            }

            /// <summary>
            /// Steps run in a fixed order: map the query, refuse it if the mapper says it cannot
            /// commit, build the evidence, check the number, and only then update the store.
            /// Cancellation is checked between steps and inside the update.
            /// </summary>
            public static OfficialFeeSyncResult Apply(PatentStore store, CnipaFeeQueryResult query, CancellationToken cancellationToken)
            {
                if (store == null) throw new ArgumentNullException("store");
                cancellationToken.ThrowIfCancellationRequested();
                // The overload without a token passes CancellationToken.None, so only this
                // overload can be cancelled.
                CnipaFeeMapResult mapped = CnipaFeeMapper.Map(query);
                OfficialFeeSyncResult result = new OfficialFeeSyncResult
                {
                    ApplicationNumber = mapped.ApplicationNumber,
                    Mapping = mapped,
                    Reason = mapped.CanCommit ? "" : "官网费用数据未完整核对，台账未更新。"
                };
                if (!mapped.CanCommit) return result;

                cancellationToken.ThrowIfCancellationRequested();
                List<OfficialFeeEvidenceRecord> current;
                if (!BuildCurrentEvidence(query, out current))
                {
                    result.Reason = "官网原始记录超出本地安全限制，台账未更新。";
                    return result;
                }
                string key = PatentStore.NormalizeApplicationNumber(mapped.ApplicationNumber);
                if (key.Length == 0)
                {
                    result.Reason = "申请号无法匹配台账，未更新。";
                    return result;
                }

                cancellationToken.ThrowIfCancellationRequested();
                store.Update(delegate(PatentLedger ledger)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PatentRecord target = (ledger.Patents ?? new List<PatentRecord>())
                        .FirstOrDefault(p => p != null && PatentStore.NormalizeApplicationNumber(p.ApplicationNumber) == key);
                    // These failures throw from inside the update callback rather than returning a
                    // Reason as the earlier checks do.
                    if (target == null) throw new InvalidOperationException("台账中找不到该申请号，官网数据未写入。");
                    // A query older than the record's last full verification is rejected, so a
                    // slow, stale reply cannot overwrite newer data.
                    if (target.LastVerifiedAtUtc.HasValue && target.LastVerifiedAtUtc.Value > query.QueriedAtUtc)
                        throw new InvalidOperationException("已有更新的官网核实结果，旧查询未写入。");

                    // After a complete reply, the filter keeps non-office fees, and office "paid"
                    // or "penalty_paid" entries the reply no longer lists. Example: stored paid
                    // fees r1 and r2 with incoming r1 keep only r2, and r2 is then marked
                    // historical. All stored office payables are dropped. After a partial reply,
                    // every existing fee is kept.
                    HashSet<string> incomingKeys = new HashSet<string>(mapped.OfficialFees.Select(f => f.OfficialRecordId), StringComparer.Ordinal);
                    var fees = (target.Fees ?? new List<FeeRecord>()).Where(f =>
                        f == null || !String.Equals(f.Source, "cnipa", StringComparison.OrdinalIgnoreCase) ||
                        !mapped.Complete ||
                        ((f.Kind == "paid" || f.Kind == "penalty_paid") &&
                        !incomingKeys.Contains(f.OfficialRecordId))).ToList();
                    if (mapped.Complete)
                        foreach (FeeRecord old in fees.Where(f => f != null && f.Source == "cnipa")) old.IsHistorical = true;
                    foreach (FeeRecord fee in mapped.OfficialFees)
                    {
                        // A partial reply adds only unseen fees. A fee counts as seen when its
                        // record id matches, or when it is a payable with the same year and fee
                        // type. A duplicate that is flagged insufficient still passes that flag to
                        // the matching stored payables.
                        if (!mapped.Complete && fees.Any(f => f != null && f.Source == "cnipa" &&
                            (f.OfficialRecordId == fee.OfficialRecordId ||
                             (fee.Kind == "payable" && f.Kind == "payable" && f.YearNo == fee.YearNo && f.FeeType == fee.FeeType))))
                        {
                            if (fee.OfficialInsufficient)
                                foreach (FeeRecord old in fees.Where(f => f != null && f.Source == "cnipa" &&
                                    f.Kind == "payable" && f.YearNo == fee.YearNo && f.FeeType == fee.FeeType)) old.OfficialInsufficient = true;
                            continue;
                        }
                        fees.Add(CloneFee(fee));
                    }
                    target.Fees = fees;
                    if (mapped.Complete)
                    {
                        // Only a complete reply replaces the official year, receipt and penalty
                        // lists, using clones so the ledger shares no objects with the mapper
                        // output.
                        target.OfficialAnnualYears = mapped.AnnualYears.Select(CloneAssessment).ToList();
                        target.OfficialReceiptNotices = mapped.ReceiptNotices.Select(CloneNotice).ToList();
                        target.OfficialPenaltyTiers = mapped.PenaltyTiers.Select(ClonePenaltyTier).ToList();
                    }
                    else
                    {
                        // In a partial reply, years with incoming payables or positive penalties
                        // are marked partial_or_adjusted. A penalty with no year number marks
                        // every stored year.
                        var disputedYears = new HashSet<int>(mapped.OfficialFees.Where(f => f.Kind == "payable" && f.YearNo > 0).Select(f => f.YearNo));
                        foreach (CnipaPenaltyTier tier in mapped.PenaltyTiers.Where(t => t.PenaltyAmount > 0m))
                        {
                            if (tier.YearNo > 0) disputedYears.Add(tier.YearNo);
                            else
                                foreach (CnipaYearAssessment storedYear in target.OfficialAnnualYears.Where(y => y != null))
                                    disputedYears.Add(storedYear.YearNo);
                        }
                        foreach (CnipaYearAssessment year in target.OfficialAnnualYears.Where(y => y != null && disputedYears.Contains(y.YearNo)))
                            year.Status = "partial_or_adjusted";
                        // Receipt notices are appended only when no stored notice has the same
                        // receipt number and year, so repeated partial replies do not duplicate
                        // them.
                        foreach (CnipaReceiptNotice notice in mapped.ReceiptNotices)
                            if (!target.OfficialReceiptNotices.Any(n => n.ReceiptNumber == notice.ReceiptNumber && n.YearNo == notice.YearNo))
                                target.OfficialReceiptNotices.Add(CloneNotice(notice));
                    }
                    MergeEvidence(target, current, query.QueriedAtUtc, mapped.Complete);
                    // Only a complete reply advances the last verification time. A partial reply
                    // records partial_response with the query time instead, and a later complete
                    // reply clears it.
                    if (mapped.Complete) target.LastVerifiedAtUtc = query.QueriedAtUtc;
                    target.LastQueryError = mapped.Complete ? "" : "partial_response";
                    target.LastQueryErrorAtUtc = mapped.Complete ? (DateTime?)null : query.QueriedAtUtc;
                    // This check comes after all edits to the record, so cancellation can still
                    // throw from the callback once the changes are made.
                    cancellationToken.ThrowIfCancellationRequested();
                });

                result.Applied = true;
                result.Reason = "";
                result.VerifiedAtUtc = query.QueriedAtUtc;
                // Counts describe this query's mapped fees and evidence rows, not the merged
                // ledger totals.
                result.CurrentFeeCount = mapped.OfficialFees.Count;
                result.CurrentEvidenceCount = current.Count;
                return result;
            }

            /// <summary>
            /// Sections are added in a fixed order and share one seen set, so a key from an earlier
            /// section is not added again. The &amp;&amp; chain stops at the first section that
            /// fails and leaves evidence partly filled. It also fails when the total exceeds
            /// MaxCurrentRows, and Apply then discards the evidence.
            /// </summary>
            static bool BuildCurrentEvidence(CnipaFeeQueryResult query, out List<OfficialFeeEvidenceRecord> evidence)
            {
                evidence = new List<OfficialFeeEvidenceRecord>();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                return AddSection(evidence, seen, "yijiaofei", query.PaidRecordsJson, query.QueriedAtUtc) &&
                       AddSection(evidence, seen, "yingjiaofei", query.PayableRecordsJson, query.QueriedAtUtc) &&
                       AddSection(evidence, seen, "zhinajin", query.PenaltyRecordsJson, query.QueriedAtUtc) &&
                       AddSection(evidence, seen, "shoujufawen", query.ReceiptNoticeRecordsJson, query.QueriedAtUtc) &&
                       evidence.Count <= MaxCurrentRows;
            }
        }
    }
}
