/*
 * Handlers for the patent ledger window: turning pasted text into normalized application numbers
 * and a preview, editing a patent and its manual due date, single and bulk deletion, archiving,
 * CSV import and export, logging payments and renewal decisions, and opening receipt files. Every
 * change goes through _store.Update with a delegate that edits the ledger passed to it, and the
 * returned ledger replaces _ledger. Inside that delegate, records are looked up again by
 * application number rather than by the object selected in the grid. After a successful update the
 * handlers redraw rows, reselect where useful and clear the status bar, while any exception thrown
 * during the update is shown as a status error.
 */
using System;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class PatentWindow : System.Windows.Window
            {
                internal sealed class BatchNumberScan
                {
                    public System.Collections.Generic.List<string> Numbers = new System.Collections.Generic.List<string>();
                    public System.Collections.Generic.List<string> InvalidLines = new System.Collections.Generic.List<string>();
                    public int Duplicates;
                }

                /// <summary>
                /// Splits pasted text into lines and sorts each non-blank line into one of three
                /// buckets: accepted canonical numbers (in first-seen order), invalid lines, or a
                /// count of repeats. Repeats are detected after normalization, so
                /// "ZL202110123456.7" and "2021 1012 3456 7" count as one number.
                /// </summary>
                private static ProgramCore.PatentWindow.BatchNumberScan ScanPastedNumbers(string value)
                {
                    ProgramCore.PatentWindow.BatchNumberScan scan =
                        new ProgramCore.PatentWindow.BatchNumberScan();
                    System.Collections.Generic.HashSet<string> seen =
                        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                    // CRLF is replaced before lone CR so that a Windows line break does not become
                    // two breaks, which would add empty entries and shift the reported line
                    // numbers; null input yields one empty line and therefore an empty scan.
                    string[] lines = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string raw = lines[i].Trim();
                        if (raw.Length == 0)
                        {
                            continue;
                        }
                        string number;
                        if (!TryNormalizePastedNumber(raw, out number))
                        {
                            // The reported number is i + 1, so it matches the user's own line even
                            // when blank lines were skipped; raw text longer than 44 characters is
                            // cut to 44 plus an ellipsis.
                            scan.InvalidLines.Add("第 " + (i + 1) + " 行：" + (raw.Length > 44 ? raw.Substring(0, 44) + "…" : raw));
                            continue;
                        }
                        // The set compares canonical strings ordinally, so the first occurrence is
                        // kept and every later equal number only increments Duplicates.
                        if (!seen.Add(number))
                        {
                            scan.Duplicates++;
                            continue;
                        }
                        scan.Numbers.Add(number);
                    }
                    return scan;
                }

                /// <summary>
                /// Returns true with the bare digits-plus-check-character core, or false with
                /// number set to empty. Steps: NFKC folds full-width digits, letters and
                /// punctuation to ASCII; the text is uppercased; one leading apostrophe and at most
                /// one leading label are removed; separators are dropped; CN and then ZL prefixes
                /// are stripped; finally the length and character rules are checked.
                /// </summary>
                private static bool TryNormalizePastedNumber(string value, out string number)
                {
                    number = "";
                    if (string.IsNullOrWhiteSpace(value)) return false;
                    string text = value.Normalize(System.Text.NormalizationForm.FormKC).Trim().ToUpperInvariant();
                    if (text.StartsWith("'", System.StringComparison.Ordinal)) text = text.Substring(1);
                    text = text.TrimStart();
                    // Only the first label that matches is removed, together with any spaces and
                    // half- or full-width colons that follow it.
                    string[] prefixes = new string[] { "专利申请号", "申请编号", "申请号", "专利号" };
                    for (int i = 0; i < prefixes.Length; i++)
                    {
                        if (text.StartsWith(prefixes[i], System.StringComparison.Ordinal))
                        {
                            text = text.Substring(prefixes[i].Length).TrimStart(' ', ':', '：');
                            break;
                        }
                    }
                    System.Text.StringBuilder body = new System.Text.StringBuilder(text.Length);
                    string source = text;
                    // Whitespace, dots and hyphens are treated as separators and dropped; any
                    // other character outside 0-9 and A-Z, such as a slash or a non-Latin letter,
                    // rejects the whole value rather than being skipped.
                    for (int p = 0; p < source.Length; p++)
                    {
                        char c = source[p];
                        if (char.IsWhiteSpace(c) || c == '.' || c == '-') continue;
                        if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')) body.Append(c);
                        else return false;
                    }
                    string core = body.ToString();
                    // CN is checked before ZL, so "CNZL…" loses both prefixes, but "ZLCN…" keeps
                    // CN and then fails the digit check.
                    if (core.StartsWith("CN", System.StringComparison.Ordinal))
                    {
                        core = core.Substring(2);
                    }
                    if (core.StartsWith("ZL", System.StringComparison.Ordinal))
                    {
                        core = core.Substring(2);
                    }
                    // Only a 13- or 9-character core is accepted: for example "2021101234567"
                    // passes, while an 11-character core is rejected before any character checks
                    // run.
                    if (core.Length != 13 && core.Length != 9)
                    {
                        return false;
                    }
                    // Every character except the last must be a digit; the last may be a digit or
                    // X, so "202110123456X" passes and "20211012345X7" fails.
                    for (int i = 0; i < core.Length - 1; i++)
                        if (core[i] < '0' || core[i] > '9') return false;
                    char check = core[core.Length - 1];
                    if ((check < '0' || check > '9') && check != 'X')
                        return false;
                    number = core;
                    return true;
                }

                /// <summary>
                /// Builds the set of ledger numbers in the same canonical form that
                /// ScanPastedNumbers produces, so ordinal lookups line up. Null records and stored
                /// numbers that fail normalization are left out, so they never count as already
                /// present.
                /// </summary>
                private static System.Collections.Generic.HashSet<string> ExistingCanonicalNumbers(ProgramCore.PatentLedger ledger)
                {
                    System.Collections.Generic.HashSet<string> known =
                        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                    if (ledger == null || ledger.Patents == null) return known;
                    foreach (ProgramCore.PatentRecord p in ledger.Patents)
                    {
                        string canonical;
                        if (p != null && TryNormalizePastedNumber(p.ApplicationNumber, out canonical))
                            known.Add(canonical);
                    }
                    return known;
                }

                /// <summary>
                /// Counts the scanned numbers that are already in the ledger. The input is expected
                /// to be already deduplicated, as ScanPastedNumbers output is, so each ledger match
                /// is counted once.
                /// </summary>
                private static int CountExisting(System.Collections.Generic.IEnumerable<string> numbers, ProgramCore.PatentLedger ledger)
                {
                    System.Collections.Generic.HashSet<string> known = ExistingCanonicalNumbers(ledger);
                    return System.Linq.Enumerable.Count(numbers, delegate(string number) { return known.Contains(number); });
                }

                /// <summary>
                /// toAdd is scanned minus existing, e.g. 12 accepted and 3 already in the ledger
                /// gives 9. When any line is invalid, the preview lists up to five bad lines
                /// instead of the numbers to add. Otherwise it names up to five new numbers, which
                /// are recomputed against _ledger, so existing should come from
                /// CountExisting(scan.Numbers, _ledger) for the count and the list to agree.
                /// </summary>
                private string BatchPreview(ProgramCore.PatentWindow.BatchNumberScan scan, int existing)
                {
                    int toAdd = scan.Numbers.Count - existing;
                    System.Text.StringBuilder text = new System.Text.StringBuilder();
                    text.Append(scan.InvalidLines.Count > 0 ? "可识别待添加 " : "待添加 ")
                        .Append(toAdd).Append(" 件");
                    if (scan.Duplicates > 0) text.Append(" · 粘贴内容重复 ").Append(scan.Duplicates).Append(" 件");
                    if (existing > 0) text.Append(" · 台账已有 ").Append(existing).Append(" 件");
                    if (scan.InvalidLines.Count > 0)
                    {
                        text.AppendLine().Append("无法识别 ").Append(scan.InvalidLines.Count).Append(" 行：");
                        foreach (string bad in System.Linq.Enumerable.Take(scan.InvalidLines, 5)) text.AppendLine().Append(bad);
                        // With 8 invalid lines, five are shown and the tail reports the remaining
                        // 3.
                        if (scan.InvalidLines.Count > 5)
                            text.Append("其余 ").Append(scan.InvalidLines.Count - 5).Append(" 行请检查输入。");
                    }
                    else if (toAdd > 0)
                    {
                        text.AppendLine().Append("将添加：");
                        System.Collections.Generic.HashSet<string> known = ExistingCanonicalNumbers(_ledger);
                        text.Append(string.Join("、", System.Linq.Enumerable.Take(
                            System.Linq.Enumerable.Where(scan.Numbers, delegate(string number) { return !known.Contains(number); }), 5)));
                        if (toAdd > 5) text.Append(" 等 ").Append(toAdd).Append(" 件");
                    }
                    return text.ToString();
                }

                /// <summary>
                /// Snapshots three things before the dialog opens: the metadata field values, the
                /// three manual-due field texts exactly as the form shows them, and a signature of
                /// the newest manual payable fee. Inside the store update it rejects a number
                /// clash, re-finds the record by its old number, and applies the metadata edits
                /// against that baseline. The manual due date is touched only when one of its
                /// fields was edited, and only if the stored manual fee still matches the signature
                /// taken before editing.
                /// </summary>
                private void EditPatent()
                {
                    ProgramCore.PatentRecord patent = SelectedRecord();
                    if (patent == null)
                    {
                        return;
                    }
                    string oldNumber = patent.ApplicationNumber;
                    ProgramCore.FeeRecord originalManual = ManualDue(patent);
                    string originalManualId = originalManual == null ? null : originalManual.Id;
                    ProgramCore.PatentWindow.FormDialog dialog = PatentForm(patent);
                    // The form also contains manual-due fields. Capture its initial
                    // snapshot so only changed fields participate in synchronization.
                    System.Collections.Generic.Dictionary<string, string> originalFields =
                        System.Linq.Enumerable.ToDictionary(
                            ProgramCore.PatentMetadata.Fields,
                            delegate(string key) { return key; },
                            delegate(string key) { return ProgramCore.PatentMetadata.Read(patent, key); });
                    // These values are read back from the dialog rather than from the fee record,
                    // so the later comparison uses the same formatting the form displayed, for
                    // example the amount rendered in the current culture; a field counts as edited
                    // only when its trimmed text differs.
                    System.Collections.Generic.Dictionary<string, string> originalDue =
                        System.Linq.Enumerable.ToDictionary(new string[] { "nextYear", "nextDue", "nextAmount" },
                            delegate(string key) { return key; },
                            delegate(string key) { return dialog.Value(key).Trim(); });
                    // The signature is captured from the record as it was when the dialog opened,
                    // so a manual fee changed in the store while the dialog was open can be
                    // detected.
                    string originalDueSignature = ManualDueSignature(originalManual);
                    if (!(dialog.ShowDialog() ?? false))
                    {
                        return;
                    }
                    string number = NormalizeNumber(dialog.Value("number"));
                    try
                    {
                        _ledger = _store.Update(delegate(ProgramCore.PatentLedger l)
                        {
                            // Records that still carry the old number are excluded, so keeping the
                            // same number is not treated as a clash with the record itself.
                            if (System.Linq.Enumerable.Any(l.Patents, delegate(ProgramCore.PatentRecord p)
                            {
                                return !SameNumber(p.ApplicationNumber, oldNumber) && SameNumber(p.ApplicationNumber, number);
                            }))
                            {
                                throw new System.InvalidOperationException("申请号已在台账中。");
                            }
                            ProgramCore.PatentRecord record = Find(l, oldNumber);
                            if (record == null)
                            {
                                throw new System.InvalidOperationException("专利已被其他窗口移除，请刷新台账。");
                            }
                            ReadPatentForm(dialog, record, oldNumber, number, originalFields);
                            if (System.Linq.Enumerable.Any(originalDue, delegate(System.Collections.Generic.KeyValuePair<string, string> pair)
                            {
                                return pair.Value != dialog.Value(pair.Key).Trim();
                            }))
                            {
                                // A mismatch means the manual fee now in the store differs from
                                // the one the dialog was loaded from; throwing here stops before
                                // UpdateManualDue can overwrite it, and the message reaches the
                                // status bar through the catch below.
                                if (ManualDueSignature(ManualDue(record)) != originalDueSignature)
                                {
                                    throw new System.InvalidOperationException("手工缴费期限已被其他窗口更新，请重新打开编辑窗口；本次未覆盖。");
                                }
                                // originalManualId is passed so the update targets the exact fee
                                // that was shown; when the dialog opened with no manual fee this
                                // id is null.
                                UpdateManualDue(dialog, record, originalManualId);
                            }
                        });
                        RenderRows();
                        // The row is reselected by the number entered in the form, and the empty
                        // status call clears any earlier error.
                        SelectNumber(number);
                        SetStatus("", false);
                    }
                    catch (System.Exception ex)
                    {
                        SetStatus("编辑失败：" + ex.Message, true);
                    }
                }

                /// <summary>
                /// Builds one form for both adding (patent is null, blank fields, editable number)
                /// and editing (prefilled fields, number field disabled). The three manual-due
                /// fields are prefilled from the newest manual payable fee; the amount stays blank
                /// when PatentBilling.Known reports it unknown. The validator returns an error
                /// message or null.
                /// </summary>
                private ProgramCore.PatentWindow.FormDialog PatentForm(ProgramCore.PatentRecord patent)
                {
                    ProgramCore.PatentWindow.FormDialog dialog = NewDialog(patent == null ? "添加专利" : "编辑专利");
                    dialog.AddText("number", "申请号 / 专利号", patent == null ? "" : patent.ApplicationNumber);
                    if (patent != null)
                    {
                        dialog.SetFieldEnabled("number", false);
                    }
                    dialog.AddText("title", "专利名称", patent == null ? "" : patent.Title);
                    dialog.AddText("type", "专利类型", patent == null ? "" : patent.PatentType);
                    dialog.AddText("applicant", "申请人", patent == null ? "" : patent.Applicant);
                    dialog.AddText("inventors", "发明人姓名", patent == null ? "" : patent.Inventors);
                    dialog.AddText("owner", "当前权利人", patent == null ? "" : patent.Owner);
                    dialog.AddText("applicationDate", "申请日（yyyy-MM-dd）", patent == null ? "" : DateText(patent.ApplicationDate));
                    dialog.AddText("grantDate", "授权日（yyyy-MM-dd）", patent == null ? "" : DateText(patent.GrantDate));
                    ProgramCore.FeeRecord manual = ManualDue(patent);
                    dialog.AddInfo("下一期年费可留空，由申请日和授权日预测期限；手工期限仅用于提醒。编辑时清空以下三项只删除当前手工期限，不动官网缴费记录。");
                    dialog.AddText("nextYear", "下一年费年度（可选）",
                        manual == null ? "" : manual.YearNo.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    dialog.AddText("nextDue", "下一截止日（yyyy-MM-dd，可选）",
                        manual == null ? "" : DateText(manual.DueDate));
                    dialog.AddText("nextAmount", "应缴金额（元，可选）",
                        manual == null || !ProgramCore.PatentBilling.Known(manual) ? "" :
                        manual.Amount.ToString(System.Globalization.CultureInfo.CurrentCulture));
                    dialog.AddText("legal", "官方法律状态（未知可留空）", patent == null ? "" : patent.LegalStatus);
                    dialog.AddText("notes", "备注", patent == null ? "" : patent.Notes);
                    dialog.Validate = delegate(ProgramCore.PatentWindow.FormDialog f)
                    {
                        // This check uses PatentStore.NormalizeApplicationNumber, not the stricter
                        // paste normalizer, and only requires at least five characters after
                        // normalization.
                        if (ProgramCore.PatentStore.NormalizeApplicationNumber(f.Value("number")).Length < 5)
                        {
                            return "请填写有效的申请号。";
                        }
                        System.DateTime value;
                        if (!ValidDate(f.Value("applicationDate"), out value)) return "申请日请用 yyyy-MM-dd 格式。";
                        if (!ValidDate(f.Value("grantDate"), out value)) return "授权日请用 yyyy-MM-dd 格式。";
                        string year = f.Value("nextYear").Trim(), date = f.Value("nextDue").Trim(),
                            amount = f.Value("nextAmount").Trim();
                        // The manual-due fields are all-or-nothing: if any of them is filled, a
                        // year from 1 to 30 and a non-empty due date are required, and an amount
                        // is optional but must parse and be non-negative. If all three are left
                        // empty, the value means "no manual due date", which UpdateManualDue
                        // treats as removal.
                        if (year.Length > 0 || date.Length > 0 || amount.Length > 0)
                        {
                            int parsedYear;
                            if (!int.TryParse(year, out parsedYear) || parsedYear < 1 || parsedYear > 30)
                                return "手工期限请填写正确的年费年度。";
                            if (date.Length == 0 || !ValidDate(date, out value)) return "手工期限请填写 yyyy-MM-dd 格式的截止日。";
                            if (amount.Length > 0)
                            {
                                decimal parsedAmount;
                                if (!TryAmount(amount, out parsedAmount) || parsedAmount < 0)
                                    return "手工期限的应缴金额无效。";
                            }
                        }
                        return null;
                    };
                    return dialog;
                }

                /// <summary>
                /// Pairs form keys with metadata field names by index, so the two arrays must keep
                /// the same length and order. It collects trimmed values and hands them with the
                /// baseline to PatentMetadata.ApplyManualEdits. The target is also returned, though
                /// EditPatent ignores the return value.
                /// </summary>
                private static ProgramCore.PatentRecord ReadPatentForm(ProgramCore.PatentWindow.FormDialog form, ProgramCore.PatentRecord target, string originalNumber, string number, System.Collections.Generic.IDictionary<string, string> baseline)
                {
                    string[] fieldKeys = { "Title", "PatentType", "Applicant",
                        "Inventors", "Owner", "ApplicationDate", "GrantDate", "LegalStatus", "Notes" };
                    string[] formKeys = { "title", "type", "applicant",
                        "inventors", "owner", "applicationDate", "grantDate", "legal", "notes" };
                    System.Collections.Generic.Dictionary<string, string> edits =
                        new System.Collections.Generic.Dictionary<string, string>();
                    for (int i = 0; i < fieldKeys.Length; i++)
                    {
                        edits[fieldKeys[i]] = form.Value(formKeys[i]).Trim();
                    }
                    ProgramCore.PatentMetadata.ApplyManualEdits(target, originalNumber, number, baseline, edits);
                    return target;
                }

                /// <summary>
                /// Joins the fee's id, year, due date, invariant-culture amount and AmountKnown
                /// flag with "|", or gives "" when there is no fee; a change to any of these parts,
                /// or a different newest fee, yields a different string.
                /// </summary>
                private static string ManualDueSignature(ProgramCore.FeeRecord fee)
                {
                    if (fee == null) return "";
                    return string.Join("|", new string[] { fee.Id,
                        fee.YearNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        DateText(fee.DueDate), fee.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        System.Convert.ToString(fee.AmountKnown) });
                }

                /// <summary>
                /// Returns the manual payable fee with the latest ObservedAtUtc, or null when the
                /// patent, its fee list or any matching fee is missing; null entries are skipped,
                /// and ties keep list order because OrderByDescending is stable.
                /// </summary>
                private static ProgramCore.FeeRecord ManualDue(ProgramCore.PatentRecord patent)
                {
                    if (patent == null || patent.Fees == null) return null;
                    return System.Linq.Enumerable.FirstOrDefault(
                        System.Linq.Enumerable.OrderByDescending(
                            System.Linq.Enumerable.Where(patent.Fees, delegate(ProgramCore.FeeRecord f)
                            { return f != null && f.Kind == "payable" && f.Source == "manual"; }),
                            delegate(ProgramCore.FeeRecord f) { return f.ObservedAtUtc; }));
                }

                /// <summary>
                /// Applies the form's manual-due fields to the fee whose Id equals previousId and
                /// which is still manual and payable. When previousId is null or not found, a
                /// filled form adds a new fee. All fields empty removes only that one fee. It
                /// relies on the form validator for a parseable year and a non-empty due date.
                /// </summary>
                private static void UpdateManualDue(ProgramCore.PatentWindow.FormDialog form, ProgramCore.PatentRecord patent, string previousId)
                {
                    if (patent.Fees == null) patent.Fees = new System.Collections.Generic.List<ProgramCore.FeeRecord>();
                    ProgramCore.FeeRecord manual = previousId == null ? null : System.Linq.Enumerable.FirstOrDefault(
                        patent.Fees, delegate(ProgramCore.FeeRecord f) { return f != null && f.Id == previousId && f.Kind == "payable" && f.Source == "manual"; });
                    string yearText = form.Value("nextYear").Trim(), dueText = form.Value("nextDue").Trim(),
                        amountText = form.Value("nextAmount").Trim();
                    if (yearText.Length == 0 && dueText.Length == 0 && amountText.Length == 0)
                    {
                        if (manual != null) patent.Fees.Remove(manual);
                        return;
                    }
                    int year = int.Parse(yearText, System.Globalization.CultureInfo.InvariantCulture);
                    System.DateTime due = ParseOptionalDate(dueText).Value;
                    decimal amount = 0;
                    // A blank amount is stored as 0 with AmountKnown false, so the form shows it
                    // blank again rather than showing zero.
                    if (amountText.Length > 0) TryAmount(amountText, out amount);
                    // When nothing differs, the method returns without touching ObservedAtUtc, so
                    // an unchanged fee keeps its place in ManualDue's newest-first order.
                    if (manual != null && manual.YearNo == year && manual.DueDate == due && manual.Amount == amount
                        && manual.AmountKnown == (amountText.Length > 0))
                    {
                        return;
                    }
                    if (manual == null)
                    {
                        manual = new ProgramCore.FeeRecord();
                        patent.Fees.Add(manual);
                    }
                    manual.Kind = "payable";
                    manual.Source = "manual";
                    manual.FeeType = "年费";
                    manual.YearNo = year;
                    manual.DueDate = due;
                    manual.Amount = amount;
                    manual.AmountKnown = amountText.Length > 0;
                    // Refreshing ObservedAtUtc makes this fee the newest manual payable fee, so
                    // ManualDue and PatentForm pick it next time.
                    manual.ObservedAtUtc = System.DateTime.UtcNow;
                }

                /// <summary>
                /// Maps a risk basis code to a status label; "manual" and "manual_payable" share
                /// one label, and a null risk or any unrecognized basis falls back to the same "no
                /// reliable due date" text.
                /// </summary>
                private static string DueSource(ProgramCore.RiskResult risk)
                {
                    if (risk == null) return "尚无可靠期限";
                    if (risk.Basis == "predicted") return "按申请日预测，缴费未核实";
                    if (risk.Basis == "manual_payable" || risk.Basis == "manual") return "手工录入期限，缴费未核实";
                    if (risk.Basis == "official_payable") return "官网应缴记录；缴费需另行核实";
                    if (risk.Basis == "no_next_due") return "暂无下一期应缴记录";
                    return "尚无可靠期限";
                }

                /// <summary>
                /// After confirmation, removes every ledger record whose number SameNumber matches
                /// to the selected one. The record's fees, receipt links and decisions go with it,
                /// while receipt files on disk are not touched by this code.
                /// </summary>
                private void DeletePatent()
                {
                    ProgramCore.PatentRecord patent = SelectedRecord();
                    if (patent == null)
                    {
                        return;
                    }
                    if (System.Windows.MessageBox.Show(this, "从本地台账删除“" + Empty(patent.Title) + "”？该专利的缴费和票据关联记录也会从台账移除，原始票据文件不会删除。", "确认删除", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK)
                    {
                        return;
                    }
                    try
                    {
                        _ledger = _store.Update(delegate(ProgramCore.PatentLedger l)
                        {
                            l.Patents.RemoveAll(delegate(ProgramCore.PatentRecord p)
                            {
                                return SameNumber(p.ApplicationNumber, patent.ApplicationNumber);
                            });
                        });
                        RenderRows();
                        SetStatus("", false);
                    }
                    catch (System.Exception ex)
                    {
                        SetStatus("删除失败：" + ex.Message, true);
                    }
                }

                /// <summary>
                /// Runs only when at least two rows are selected. It normalizes their numbers and
                /// aborts before confirmation when two rows normalize to the same key or any key is
                /// blank, because either would make the count check below unreliable.
                /// </summary>
                private void DeleteSelectedPatents()
                {
                    System.Collections.Generic.List<string> numbers = System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Select(System.Linq.Enumerable.OfType<ProgramCore.PatentWindow.PatentRow>(_table.SelectedItems),
                            delegate(ProgramCore.PatentWindow.PatentRow r) { return r.ApplicationNumber; }));
                    if (numbers.Count < 2)
                    {
                        return;
                    }
                    System.Collections.Generic.HashSet<string> keys = new System.Collections.Generic.HashSet<string>(
                        System.Linq.Enumerable.Select(numbers, delegate(string number)
                        {
                            return ProgramCore.PatentStore.NormalizeApplicationNumber(number);
                        }), System.StringComparer.Ordinal);
                    // For example, three selected rows that collapse to two keys fail the
                    // keys.Count != numbers.Count test, and nothing is deleted.
                    if (keys.Count != numbers.Count || System.Linq.Enumerable.Any(keys,
                        delegate(string key) { return string.IsNullOrWhiteSpace(key); }))
                    {
                        SetStatus("所选申请号存在重复或无效值，未删除台账。", true);
                        return;
                    }
                    // The confirmation shows at most five numbers and appends a trailing marker
                    // when more are selected.
                    string preview = string.Join("、", System.Linq.Enumerable.Take(numbers, 5));
                    string message = "确定从本地台账删除所选 " + numbers.Count + " 件专利？\n\n"
                        + preview + (numbers.Count > 5 ? " 等" : "")
                        + "\n\n其缴费、票据关联和续费决定记录会一并从台账移除；原始票据文件不会删除。";
                    if (System.Windows.MessageBox.Show(this, message, "确认批量删除", System.Windows.MessageBoxButton.OKCancel,
                        System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK)
                    {
                        return;
                    }
                    try
                    {
                        _ledger = _store.Update(delegate(ProgramCore.PatentLedger l)
                        {
                            // Inside the update, the number of matching ledger records must equal
                            // the number of keys. If one was removed elsewhere (3 keys, 2 matches)
                            // or the ledger holds two records with the same key (3 keys, 4
                            // matches), the throw aborts before RemoveAll runs.
                            if (System.Linq.Enumerable.Count(l.Patents, delegate(ProgramCore.PatentRecord p)
                            {
                                return keys.Contains(ProgramCore.PatentStore.NormalizeApplicationNumber(p.ApplicationNumber));
                            }) != keys.Count)
                            {
                                throw new System.InvalidOperationException("台账已变化，请刷新后重新选择；本次未删除。");
                            }
                            l.Patents.RemoveAll(delegate(ProgramCore.PatentRecord p)
                            {
                                return keys.Contains(ProgramCore.PatentStore.NormalizeApplicationNumber(p.ApplicationNumber));
                            });
                        });
                        RenderRows();
                        SetStatus("", false);
                    }
                    catch (System.Exception ex)
                    {
                        SetStatus("批量删除失败：" + ex.Message, true);
                    }
                }

                /// <summary>
                /// Flips IsArchived on the store's copy of the selected record; if that record has
                /// disappeared, the delegate does nothing. On success the status bar is left
                /// unchanged rather than cleared.
                /// </summary>
                private void ToggleArchive()
                {
                    ProgramCore.PatentRecord patent = SelectedRecord();
                    if (patent == null)
                    {
                        return;
                    }
                    try
                    {
                        _ledger = _store.Update(delegate(ProgramCore.PatentLedger l)
                        {
                            ProgramCore.PatentRecord p = Find(l, patent.ApplicationNumber);
                            if (p != null)
                            {
                                p.IsArchived = !p.IsArchived;
                            }
                        });
                        RenderRows();
                        SelectNumber(patent.ApplicationNumber);
                    }
                    catch (System.Exception ex)
                    {
                        SetStatus("更新监控状态失败：" + ex.Message, true);
                    }
                }

                /// <summary>
                /// Parses the whole file first, outside the store update, so a read error stops
                /// before any confirmation or write. Rows are then classed as new or existing by
                /// normalized number against the current _ledger, and the confirmed list is merged
                /// record by record through PatentStore.MergeImported.
                /// </summary>
                private void ImportCsv()
                {
                    Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
                    dialog.Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*";
                    dialog.Multiselect = false;
                    if (!(dialog.ShowDialog(this) ?? false))
                    {
                        return;
                    }
                    System.Collections.Generic.List<ProgramCore.PatentRecord> imported;
                    try
                    {
                        imported = ProgramCore.PatentCsv.Import(dialog.FileName);
                    }
                    catch (System.Exception ex)
                    {
                        SetStatus("CSV 读取失败：" + ex.Message, true);
                        return;
                    }
                    System.Collections.Generic.HashSet<string> existing = new System.Collections.Generic.HashSet<string>(
                        System.Linq.Enumerable.Select(_ledger == null ? new System.Collections.Generic.List<ProgramCore.PatentRecord>() : _ledger.Patents,
                            delegate(ProgramCore.PatentRecord p) { return ProgramCore.PatentStore.NormalizeApplicationNumber(p.ApplicationNumber); }), System.StringComparer.Ordinal);
                    // Each imported record is counted separately, so a number repeated within the
                    // file is counted once per occurrence; these counts only feed the confirmation
                    // text.
                    int added = System.Linq.Enumerable.Count(imported, delegate(ProgramCore.PatentRecord p)
                    {
                        return !existing.Contains(ProgramCore.PatentStore.NormalizeApplicationNumber(p.ApplicationNumber));
                    });
                    int updated = imported.Count - added;
                    // The empty-file check comes after counting but before the prompt, so an empty
                    // import never asks for confirmation.
                    if (imported.Count == 0)
                    {
                        SetStatus("CSV 中没有可导入的专利。", true);
                        return;
                    }
                    if (System.Windows.MessageBox.Show(this, string.Format("准备新增 {0} 件，已有 {1} 件只补齐空白资料或导入无冲突的手工期限。若发现期限冲突，整批不会写入。现有人工备注、缴费、票据和续费决定不会被覆盖。", added, updated), "确认导入", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK)
                    {
                        return;
                    }
                    try
                    {
                        _ledger = _store.Update(delegate(ProgramCore.PatentLedger l)
                        {
                            foreach (ProgramCore.PatentRecord p in imported)
                            {
                                ProgramCore.PatentStore.MergeImported(l, p);
                            }
                        });
                        RenderRows();
                        SetStatus("", false);
                    }
                    catch (System.Exception ex)
                    {
                        SetStatus("CSV 导入失败：" + ex.Message, true);
                    }
                }

                /// <summary>
                /// Writes the window's rendered row collection, _rows, rather than raw ledger
                /// records, and does nothing while no ledger is loaded.
                /// </summary>
                private void ExportCsv()
                {
                    if (_ledger == null)
                    {
                        return;
                    }
                    Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
                    dialog.Filter = "CSV 文件 (*.csv)|*.csv";
                    dialog.FileName = "专利台账.csv";
                    if (!(dialog.ShowDialog(this) ?? false))
                    {
                        return;
                    }
                    try
                    {
                        SetStatus("", false);
                        ExportManagementCsv(dialog.FileName, _rows);
                    }
                    catch (System.Exception ex)
                    {
                        SetStatus("CSV 导出失败：" + ex.Message, true);
                    }
                }

                /// <summary>
                /// Records a payment entered by hand as a new fee with Kind "manual_paid". Because
                /// ManualDue selects only "payable" fees, this entry never replaces or affects the
                /// manual due date. The year must be 1 to 30, the amount non-negative, and the date
                /// present and well-formed.
                /// </summary>
                private void AddManualPayment()
                {
                    ProgramCore.PatentRecord patent = SelectedRecord();
                    if (patent == null)
                    {
                        return;
                    }
                    ProgramCore.PatentWindow.FormDialog dialog = NewDialog("登记已付款 · 待官方核实");
                    dialog.AddText("year", "年费年度", "");
                    dialog.AddText("amount", "付款金额（元）", "");
                    dialog.AddText("date", "付款日期（yyyy-MM-dd）", System.DateTime.Today.ToString("yyyy-MM-dd"));
                    dialog.AddText("type", "费用名称", "年费");
                    dialog.Validate = delegate(ProgramCore.PatentWindow.FormDialog f)
                    {
                        int year;
                        if (!int.TryParse(f.Value("year"), out year) || year < 1 || year > 30)
                        {
                            return "请填写正确的年费年度。";
                        }
                        decimal amountValue;
                        if (!TryAmount(f.Value("amount"), out amountValue) || amountValue < 0)
                        {
                            return "请填写正确的付款金额。";
                        }
                        System.DateTime dateValue;
                        // The blank check is separate from ValidDate, so an empty payment date is
                        // rejected here.
                        if (!ValidDate(f.Value("date"), out dateValue) || string.IsNullOrWhiteSpace(f.Value("date")))
                        {
                            return "付款日期请用 yyyy-MM-dd 格式。";
                        }
                        return null;
                    };
                    if (!(dialog.ShowDialog() ?? false))
                    {
                        return;
                    }
                    decimal amount;
                    // The amount is parsed again after the dialog closes; validation has already
                    // confirmed it parses, so the result is ignored.
                    TryAmount(dialog.Value("amount"), out amount);
                    try
                    {
                        _ledger = _store.Update(delegate(ProgramCore.PatentLedger l)
                        {
                            // The record is re-fetched through Require inside the update, so the
                            // fee is added to the store's copy rather than to the object selected
                            // in the grid.
                            ProgramCore.PatentRecord p = Require(l, patent.ApplicationNumber);
                            if (p.Fees == null)
                            {
                                p.Fees = new System.Collections.Generic.List<ProgramCore.FeeRecord>();
                            }
                            // A fresh 32-character GUID without hyphens identifies the fee, and
                            // AmountKnown is always true for these entries.
                            p.Fees.Add(new ProgramCore.FeeRecord
                            {
                                Id = System.Guid.NewGuid().ToString("N"),
                                Kind = "manual_paid",
                                Source = "manual",
                                FeeType = dialog.Value("type").Trim(),
                                YearNo = int.Parse(dialog.Value("year"), System.Globalization.CultureInfo.InvariantCulture),
                                Amount = amount,
                                AmountKnown = true,
                                PaymentDate = ParseOptionalDate(dialog.Value("date")),
                                ObservedAtUtc = System.DateTime.UtcNow
                            });
                        });
                        RenderRows();
                        SelectNumber(patent.ApplicationNumber);
                        SetStatus("", false);
                    }
                    catch (System.Exception ex)
                    {
                        SetStatus("付款登记失败：" + ex.Message, true);
                    }
                }

                /// <summary>
                /// Appends a renewal decision; earlier decisions are kept. The person who decided
                /// is required only for a stop decision.
                /// </summary>
                private void AddDecision()
                {
                    ProgramCore.PatentRecord patent = SelectedRecord();
                    if (patent == null)
                    {
                        return;
                    }
                    ProgramCore.PatentWindow.FormDialog dialog = NewDialog("记录续费决定");
                    dialog.AddChoice("decision", "续费决定", new string[] { "继续维持", "暂未决定", "决定不再续费" }, "暂未决定");
                    dialog.AddText("person", "决定人", "");
                    dialog.AddText("reason", "原因 / 备注", "");
                    dialog.AddText("approval", "审批文件路径（可留空）", "");
                    dialog.Validate = delegate(ProgramCore.PatentWindow.FormDialog f)
                    {
                        return f.Value("decision") == "决定不再续费" && string.IsNullOrWhiteSpace(f.Value("person"))
                            ? "请填写决定人，便于日后追溯。"
                            : null;
                    };
                    if (!(dialog.ShowDialog() ?? false))
                    {
                        return;
                    }
                    // Maps the three choice labels to the codes continue, stop and undecided, with
                    // any other value falling back to undecided.
                    string decision = dialog.Value("decision") == "继续维持" ? "continue" :
                        dialog.Value("decision") == "决定不再续费" ? "stop" : "undecided";
                    try
                    {
                        _ledger = _store.Update(delegate(ProgramCore.PatentLedger l)
                        {
                            ProgramCore.PatentRecord p = Require(l, patent.ApplicationNumber);
                            if (p.Decisions == null)
                            {
                                p.Decisions = new System.Collections.Generic.List<ProgramCore.DecisionRecord>();
                            }
                            // The approval file path is stored as trimmed text and is not checked
                            // for existence.
                            p.Decisions.Add(new ProgramCore.DecisionRecord
                            {
                                Id = System.Guid.NewGuid().ToString("N"),
                                Decision = decision,
                                DecidedBy = dialog.Value("person").Trim(),
                                Reason = dialog.Value("reason").Trim(),
                                ApprovalFilePath = dialog.Value("approval").Trim(),
                                DecidedAtUtc = System.DateTime.UtcNow
                            });
                        });
                        RenderRows();
                        SelectNumber(patent.ApplicationNumber);
                        SetStatus("", false);
                    }
                    catch (System.Exception ex)
                    {
                        SetStatus("续费决定保存失败：" + ex.Message, true);
                    }
                }

                /// <summary>
                /// Checks that the stored path exists before handing it to the shell, which opens
                /// it with the associated application. A file that disappears between the check and
                /// the launch, or that has no associated handler, is still caught and reported.
                /// </summary>
                private void OpenReceipt(ProgramCore.ReceiptRecord receipt)
                {
                    if (receipt == null || !System.IO.File.Exists(receipt.LocalPath))
                    {
                        SetStatus("票据文件已移动或不存在，请核对原始路径。", true);
                        return;
                    }
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(receipt.LocalPath) { UseShellExecute = true });
                    }
                    catch (System.Exception ex)
                    {
                        SetStatus("打开票据失败：" + ex.Message, true);
                    }
                }

                /// <summary>
                /// Both settings entry points open the same settings center and differ only in the
                /// page label passed to it.
                /// </summary>
                private void EditSettings()
                {
                    ShowSettingsCenter("常规", false);
                }

                private void EditQuerySettings()
                {
                    ShowSettingsCenter("官网账号", false);
                }
        }
    }
}
