/*
 * Holds constants only: lowercase string codes for a query item's status and a three-value query
 * mode enum, with no logic tying them together.
 */
namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        /// <summary>
        /// These are plain strings rather than an enum, so matches are ordinal string comparisons
        /// and an unlisted value is not rejected here.
        /// </summary>
        public static class OfficialQueryItemStatus
        {
            public const string Pending = "pending";
            public const string InFlight = "in_flight";
            public const string Succeeded = "succeeded";
            public const string Failed = "failed";
            public const string SkippedCached = "skipped_cached";
            public const string SkippedPolicy = "skipped_policy";
            public const string SkippedReview = "skipped_review";
            public const string SkippedUnsupported = "skipped_unsupported";
            public const string Unknown = "unknown";
            public const string Cancelled = "cancelled";
        }

        /// <summary>
        /// Values are fixed explicitly, so a stored or passed integer keeps its meaning even if
        /// members are reordered.
        /// </summary>
        public enum OfficialQueryMode
        {
            Due = 0,
            HighRisk = 1,
            All = 2
        }
    }
}
