/*
 * Row models and a sort comparer for the patent window. PatentRow wraps one PatentRecord,
 * evaluates its billing for today through PatentBilling, and exposes the display strings the
 * ledger binds to. RowComparer orders those rows by a column key, with fixed tie-breakers.
 * QueueRow, FailureChoice and LoginProfileDraft hold the state for query jobs, failed-item choices
 * and login edits. Update must run before any display getter is read, because those getters depend
 * on Record, Billing and the cached last payment that it sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace PatentRuntime {
    public static partial class ProgramCore {
        public sealed partial class PatentWindow : Window {
            private sealed partial class RowComparer : IComparer {
                // fields
                private readonly string key;
                private readonly bool descending;
                public RowComparer(string key, bool descending) { this.key = key; this.descending = descending; }
                /// <summary>
                /// Ranks a row by its billing severity, most pressing first: danger, urgent, an
                /// unpaid or unverified period, the next period, paid, then rows that need no
                /// payment.
                /// </summary>
                private static int PaymentPriority(PatentWindow.PatentRow row) {
                    switch (row.Billing.Severity) {
                        case "danger": return 0;
                        case "urgent": return 1;
                        case "neutral": return 2;
                        case "upcoming": return 3;
                        case "paid": return 4;
                        default: return 5;
                    }
                }
                // methods
                public int Compare(object left, object right) { PatentWindow.PatentRow a = ((PatentWindow.PatentRow)left); PatentWindow.PatentRow b = ((PatentWindow.PatentRow)right); int result; PropertyInfo property;switch (key) {
                    // Nullable.Compare puts a null before any value, so rows with no amount, date
                    // or days come first in ascending order.
                    case "PenaltyLabel": result = Nullable.Compare<decimal>(a.Billing.Penalty, b.Billing.Penalty); break;
                    case "ReceiptCount": result = a.ReceiptCount.CompareTo(b.ReceiptCount); break;
                    case "DaysLabel": result = Nullable.Compare<int>(a.Risk.DaysRemaining, b.Risk.DaysRemaining); break;
                    case "YearLabel": result = a.Risk.YearNo.CompareTo(b.Risk.YearNo); break;
                    case "VerifiedLabel": result = Nullable.Compare<DateTime>(a.Record.LastVerifiedAtUtc, b.Record.LastVerifiedAtUtc); break;
                    case "Title": result = string.Compare(a.Title, b.Title, StringComparison.CurrentCulture); break;
                    case "AnnualLabel": result = Nullable.Compare<decimal>(a.Billing.Annual, b.Billing.Annual); break;
                    case "TotalLabel": result = Nullable.Compare<decimal>(a.Billing.Total, b.Billing.Total); break;
                    case "DueLabel": result = Nullable.Compare<DateTime>(a.Risk.DueDate, b.Risk.DueDate); break;
                    case "PaymentStatus":
// The payment-status column and the blank key share one ordering. Rows are sorted by
// PaymentPriority first, then by days remaining, with a missing value read as Int32.MaxValue so it
// sorts last. Example: equal priorities with 5 days versus no days gives the 5-day row first.
case "": result = PaymentPriority(a).CompareTo(PaymentPriority(b)); if (result != 0) break; result = a.Risk.DaysRemaining.GetValueOrDefault(Int32.MaxValue).CompareTo(b.Risk.DaysRemaining.GetValueOrDefault(Int32.MaxValue)); break;
                    // Any other key is looked up as a PatentRow property by name and compared by
                    // its string form; an unknown name gives 0. Equal results then fall back to an
                    // ordinal application-number compare, so the order is total. The descending
                    // flag negates the whole result, tie-breaker included.
                    default: property = typeof(PatentWindow.PatentRow).GetProperty(key); result = property == null ? 0 : string.Compare(Convert.ToString(property.GetValue(a, null)), Convert.ToString(property.GetValue(b, null)), StringComparison.CurrentCulture); break; } if (result == 0) result = string.Compare(a.ApplicationNumber, b.ApplicationNumber, StringComparison.Ordinal); return descending ? -result : result; }
            }

            /// <summary>
            /// Binds one patent to a ledger row and raises a single whole-row change notification
            /// only when some displayed value actually differs.
            /// </summary>
            private sealed class PatentRow : INotifyPropertyChanged {
                // fields
                private object[] _displaySnapshot;
                /// <summary>
                /// Holds the latest dated paid fee, recomputed on each Update so the payment
                /// getters do not rescan Fees.
                /// </summary>
                private FeeRecord _lastPayment;

                // constructors
                public PatentRow(PatentRecord record, RiskSettings settings) {
                    // No handler can be attached yet, so this first Update only builds the initial
                    // snapshot and raises no event.
                    Update(record, settings);
                }

                // properties
                public PatentRecord Record { get; private set; }
                public PatentBilling Billing { get; private set; }
                public RiskResult Risk { get { return Billing.Risk; } }
                /// <summary>
                /// A blank or whitespace title shows a placeholder text instead.
                /// </summary>
                public string Title { get { return string.IsNullOrWhiteSpace(Record.Title) ? "资料待补充" : Record.Title; } }
                public string ApplicationNumber { get { return Record.ApplicationNumber; } }
                public string PatentType { get { return Empty(Record.PatentType); } }
                /// <summary>
                /// A blank stored type is derived from the application number. The first of the
                /// three type names found, in this order, becomes the badge; otherwise the badge is
                /// empty.
                /// </summary>
                public string NumberBadgeType { get { string t = (Record.PatentType ?? "").Trim(); if (t.Length == 0) t = PatentMetadata.TypeFromNumber(ApplicationNumber); if (t.Contains("实用新型")) return "实用新型"; if (t.Contains("外观设计")) return "外观设计"; if (t.Contains("发明")) return "发明"; return ""; } }
                public string NumberBadgeTip { get { return ApplicationNumber + " · " + (NumberBadgeType.Length > 0 ? NumberBadgeType : PatentType); } }
                public string PaymentStatus { get { return Billing.Status; } }
                public string RiskLevel { get { return Billing.Status; } }
                /// <summary>
                /// A not-applicable status shows a dash and a missing due date shows a pending
                /// text. A predicted basis appends a suffix to the date.
                /// </summary>
                public string DueLabel { get { return Risk.PaymentStatus == "not_applicable" ? "—" : !Risk.DueDate.HasValue ? "待核实" : Risk.DueDate.Value.ToString("yyyy-MM-dd") + (Risk.Basis == "predicted" ? " 预计" : ""); } }
                public string YearLabel { get { return Risk.PaymentStatus == "not_applicable" ? "—" : Risk.YearNo <= 0 ? "待核实" : "第" + Risk.YearNo + "年"; } }
                /// <summary>
                /// A known amount is always formatted. A missing amount shows a dash when fees do
                /// not apply, the due date has passed, or the patent is terminated; otherwise it
                /// goes through Money as null. A null DaysRemaining makes the "&lt; 0" test false.
                /// </summary>
                private string LedgerAmount(decimal? amount) { return amount.HasValue ? Money(amount) : Risk.PaymentStatus == "not_applicable" || Risk.DaysRemaining < 0 || PatentBilling.IsTerminated(Record) ? "—" : Money(amount); }
                public string AnnualLabel { get { return LedgerAmount(Billing.Annual); } }
                public string PenaltyLabel { get { return LedgerAmount(Billing.Penalty); } }
                public string TotalLabel { get { return LedgerAmount(Billing.Total); } }
                public string DaysLabel { get { return !Risk.DaysRemaining.HasValue ? "—" : Risk.DaysRemaining.Value.ToString(); } }
                public string Owner { get { return Empty(Record.Owner); } }
                public string Applicant { get { return Empty(Record.Applicant); } }
                public string Inventors { get { return Empty(Record.Inventors); } }
                public string LegalStatus { get { return Empty(Record.LegalStatus); } }
                public string ApplicationDateLabel { get { return DateText(Record.ApplicationDate); } }
                public string GrantDateLabel { get { return DateText(Record.GrantDate); } }
                public string VerifiedLabel { get { return Record.LastVerifiedAtUtc.HasValue ? Record.LastVerifiedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—"; } }
                private FeeRecord LastPayment { get { return _lastPayment; } }
                public string LastPaymentLabel { get { FeeRecord p = LastPayment; return p != null ? DateText(p.PaymentDate) : "—"; } }
                /// <summary>
                /// The amount is shown only when PatentBilling.Known accepts the fee; a null Amount
                /// is passed to Money otherwise.
                /// </summary>
                public string LastPaidLabel { get { FeeRecord p = LastPayment; return p != null ? Money(PatentBilling.Known(p) ? (decimal?)p.Amount : null) : "待核实"; } }
                /// <summary>
                /// A null Receipts list counts as zero.
                /// </summary>
                public int ReceiptCount { get { return (Record.Receipts ?? new List<ReceiptRecord>()).Count; } }
                public string Completeness { get { return PatentMetadata.Completeness(Record) + "/7"; } }
                /// <summary>
                /// Only the latest decision's values "continue" and "stop" map to specific texts;
                /// any other value, or no decision, gives the undecided text.
                /// </summary>
                public string Decision { get { DecisionRecord d = PatentWindow.LatestDecision(Record); return d == null ? "暂未决定" : d.Decision == "continue" ? "继续维持" : d.Decision == "stop" ? "不再续费" : "暂未决定"; } }
                public event PropertyChangedEventHandler PropertyChanged;

                // methods
                public bool Update(PatentRecord record, RiskSettings settings) {
                    Record = record;
                    // Billing is evaluated against today's date. Calling Update on a later day
                    // with the same record can therefore change due days and penalties.
                    Billing = PatentBilling.Evaluate(record, System.DateTime.Today, settings);
                    // Only non-null fees of kind "paid" that have a payment date qualify, and the
                    // latest date wins.
                    _lastPayment = (record.Fees ?? new List<FeeRecord>()).Where(delegate(FeeRecord f) { return f != null && f.Kind == "paid" && f.PaymentDate.HasValue; }).OrderByDescending(delegate(FeeRecord f) { return f.PaymentDate; }).FirstOrDefault();
                    // Every bound display value plus the raw billing and risk fields it derives
                    // from. It must be built after Record, Billing and _lastPayment are set. A new
                    // bound property that is left out here will not refresh when it alone changes.
                    object[] displaySnapshot = new object[] { Title, ApplicationNumber, PatentType, Owner, Applicant, Inventors, LegalStatus, Record.Notes, Record.IsArchived, Record.LastQueryError, DueLabel, YearLabel, AnnualLabel, PenaltyLabel, TotalLabel, DaysLabel, PaymentStatus, ApplicationDateLabel, GrantDateLabel, VerifiedLabel, LastPaymentLabel, LastPaidLabel, ReceiptCount, Completeness, Decision, Record.LastVerifiedAtUtc, Billing.Annual, Billing.Penalty, Billing.Total, Billing.Severity, Billing.ActivePayable, Billing.NeedsReview, Billing.OfficialPaid, Billing.CurrentPeriodPaid, Risk.DueDate, Risk.YearNo, Risk.DaysRemaining, Risk.Level, PatentBilling.IsTerminated(Record) };
                    // SequenceEqual compares element by element with Equals, so boxed numbers and
                    // dates compare by value.
                    bool changed = _displaySnapshot == null || !_displaySnapshot.SequenceEqual(displaySnapshot);
                    _displaySnapshot = displaySnapshot;
                    PropertyChangedEventHandler handler = PropertyChanged;
                    // An empty property name tells bindings that every property of the row may
                    // have changed.
                    if (changed && handler != null) handler(this, new PropertyChangedEventArgs(""));
                    return changed;
                }
            }

            /// <summary>
            /// One query-job line. Number has a public setter and raises no notification when it
            /// changes.
            /// </summary>
            private sealed class QueueRow : INotifyPropertyChanged {
                // properties
                public string Number { get; set; }
                public string JobId { get; private set; }
                public string Label { get; private set; }
                public string Stage { get; private set; }
                public string Status { get; private set; }
                public string Result { get; private set; }
                public event PropertyChangedEventHandler PropertyChanged;

                // methods
                public void Update(string jobId, string label, string stage, string status, string result) {
                    // An identical update returns early, so unchanged rows raise no notification.
                    if (JobId == jobId && Label == label && Stage == stage && Status == status && Result == result) return;
                    JobId = jobId; Label = label; Stage = stage; Status = status; Result = result;
                    PropertyChangedEventHandler handler = PropertyChanged; if (handler != null) handler(this, new PropertyChangedEventArgs(""));
                }
            }

            /// <summary>
            /// Plain data with no change notification. Values set in code, such as Selected, do not
            /// refresh existing bindings on their own.
            /// </summary>
            private sealed class FailureChoice {
                // properties
                public bool Selected { get; set; }
                public string Number { get; set; }
                public string Label { get; set; }
                public string Reason { get; set; }
                public string Key { get; set; }
                public string JobId { get; set; }
                public bool Rejected { get; set; }
                public bool Recoverable { get; set; }
            }

            /// <summary>
            /// Editable copy of an official account login, starting with a default login type and
            /// empty credentials.
            /// </summary>
            internal sealed class LoginProfileDraft {
                // fields
                public OfficialAccountProfile Profile;
                public string Type = "自然人登录";
                public string Account = "";
                public string Password = "";
            }
        }
    }
}
