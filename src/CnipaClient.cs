/*
 * Turns the fee service's JSON reply into a CnipaFeeQueryResult and maps HTTP and service failures
 * onto failure kinds, using a small JSON scanner. ParseResponse validates the whole document once.
 * It then uses TryGetMember and GetArrayItems to re-scan only the members it needs, keeping each
 * list item as raw JSON text for later mapping. Structural problems surface as FormatException,
 * while a non-200 service code or HTTP status goes through Fail, which clears every section so a
 * failed result never carries partial data. ReadBounded caps the raw body at 4 MiB, and the
 * normalizers reduce application numbers and tokens to a checked form or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed partial class CnipaClient
        {
            /// <summary>
            /// Fills result in place and returns the same instance. Callers must handle
            /// FormatException, which is thrown for malformed JSON, a missing or non-numeric code,
            /// a missing data object, a malformed receipt-notice section, or a reply with none of
            /// the lists. QueryStage moves from parse to complete only on success, so a thrown
            /// exception leaves it at parse.
            /// </summary>
            private static CnipaFeeQueryResult ParseResponse(CnipaFeeQueryResult result, string json)
            {
                result.QueryStage = "parse";
                result.ResponseType = "json";
                var scanner = new JsonScanner(json);
                // ParseDocument requires nothing but whitespace after the root value, so trailing
                // text fails here before any member is read.
                var root = scanner.ParseDocument();
                JsonSpan codeValue;
                if (root.Kind != '{' || !scanner.TryGetMember(root, "code", out codeValue) || codeValue.Kind != 'n')
                    throw new FormatException();
                JsonSpan dataValue;
                int code;
                if (!TryParseInt32Value(scanner.Slice(codeValue), out code)) throw new FormatException();
                // ServiceCode is stored before the branch so a failed result still reports which
                // code the service sent.
                result.ServiceCode = code;
                // Service codes are mapped like HTTP statuses: 401 and 429 get their own kinds,
                // 400, 403 and 412 share AccessRejected, and anything else, 500 included, becomes
                // ServiceRejected, unlike FailForHttpStatus, which maps 5xx to ServerUnavailable.
                if (code != 200)
                {
                    if (code == 401) return Fail(result, CnipaQueryFailureKind.AuthenticationExpired, "查询接口未接受当前登录认证（401）");
                    if (code == 429) return Fail(result, CnipaQueryFailureKind.RateLimited, "官方查询频率受限，请稍后再试");
                    if (code == 400 || code == 403 || code == 412)
                        return Fail(result, CnipaQueryFailureKind.AccessRejected, "官方未接受本次请求；请在官网页面核对查询结果");
                    return Fail(result, CnipaQueryFailureKind.ServiceRejected, "官方查询服务未接受本次请求");
                }
                if (!scanner.TryGetMember(root, "data", out dataValue) || dataValue.Kind != '{')
                    throw new FormatException();
                JsonSpan section, items;
                IList<string> records;
                // Paid and payable lists are optional: a section that is absent or not an object,
                // or whose list is not an array, is skipped without error and its Has flag stays
                // false.
                if (ReadListSection(scanner, dataValue, "yijiaofei", "svYijfList", out section, out items, out records))
                {
                    result.HasPaidSection = true;
                    result.PaidSectionJson = scanner.Slice(section);
                    result.PaidRecordsJson = records;
                }
                if (ReadListSection(scanner, dataValue, "yingjiaofei", "svYingjfList", out section, out items, out records))
                {
                    result.HasPayableSection = true;
                    result.PayableSectionJson = scanner.Slice(section);
                    result.PayableRecordsJson = records;
                }
                if (scanner.TryGetMember(dataValue, "zhinajin", out section) && section.Kind == '{' &&
                    scanner.TryGetMember(section, "svZnjList", out items) && items.Kind == '[')
                {
                    result.HasPenaltySection = true;
                    result.PenaltySectionJson = scanner.Slice(section);
                    result.PenaltyRecordsJson = scanner.GetArrayItems(items);
                }
                // Receipt notices are stricter: once shoujufawen is present it must be an object,
                // and an svSjfwList inside it must be an array, or the whole reply is rejected.
                // The section may appear without its list, which sets HasReceiptNoticeSection
                // alone.
                if (scanner.TryGetMember(dataValue, "shoujufawen", out section))
                {
                    if (section.Kind != '{') throw new FormatException();
                    result.HasReceiptNoticeSection = true;
                    result.ReceiptNoticeSectionJson = scanner.Slice(section);
                    if (scanner.TryGetMember(section, "svSjfwList", out items))
                    {
                        if (items.Kind != '[') throw new FormatException();
                        result.HasReceiptNoticeList = true;
                        result.ReceiptNoticeRecordsJson = scanner.GetArrayItems(items);
                    }
                }
                // At least one list must have been found; a data object holding only a
                // receipt-notice section without its list counts as malformed.
                if (!result.HasPaidSection && !result.HasPayableSection && !result.HasPenaltySection && !result.HasReceiptNoticeList)
                    throw new FormatException();
                result.Success = true;
                result.QueryStage = "complete";
                // HasAllFourSections only picks the message here; a reply missing some lists still
                // counts as a success.
                result.Message = result.HasAllFourSections ? "已读取官方费用明细" : "已读取缴费明细，附加分组未完整返回";
                return result;
            }

            /// <summary>
            /// Copies optional diagnostic fields from a JSON object onto result, ignoring any
            /// member that is absent, of the wrong kind or out of range. Malformed JSON inside item
            /// can still raise FormatException from TryGetMember.
            /// </summary>
            private static void ReadSafeBrowserMetadata(JsonScanner scanner, JsonSpan item, CnipaFeeQueryResult result)
            {
                JsonSpan value;
                int number;
                // A negative retryAfterSeconds is dropped rather than stored.
                if (scanner.TryGetMember(item, "retryAfterSeconds", out value) && value.Kind == 'n' &&
                    TryParseInt32Value(scanner.Slice(value), out number) && number >= 0)
                    result.RetryAfterSeconds = number;
                if (scanner.TryGetMember(item, "serviceCode", out value) && value.Kind == 'n' &&
                    TryParseInt32Value(scanner.Slice(value), out number))
                    result.ServiceCode = number;
                if (scanner.TryGetMember(item, "phase", out value) && value.Kind == '"')
                {
                    // Slice returns the raw token including its quotes, so the comparison uses
                    // quoted literals and Substring strips the quotes; an escaped spelling of the
                    // same word does not match and is ignored.
                    var phase = scanner.Slice(value);
                    if (phase == "\"auth\"" || phase == "\"request\"" || phase == "\"http\"")
                        result.QueryStage = phase.Substring(1, phase.Length - 2);
                }
                if (scanner.TryGetMember(item, "responseType", out value) && value.Kind == '"')
                {
                    var type = scanner.Slice(value);
                    if (type == "\"json\"" || type == "\"html\"" || type == "\"text\"" || type == "\"other\"" || type == "\"unknown\"")
                        result.ResponseType = type.Substring(1, type.Length - 2);
                }
                // Only JSON true and false are accepted; null or a string leaves the flag
                // unchanged.
                if (scanner.TryGetMember(item, "authPresent", out value) && (value.Kind == 't' || value.Kind == 'f'))
                    result.AuthenticationPresent = value.Kind == 't';
                if (scanner.TryGetMember(item, "authRefreshed", out value) && (value.Kind == 't' || value.Kind == 'f'))
                    result.AuthenticationRefreshed = value.Kind == 't';
            }

            /// <summary>
            /// Reduces a Content-Type header to one of the responseType names accepted above. Order
            /// matters: text/json gives json, and text/html gives html before the text/ prefix test
            /// is reached. Null or empty gives unknown, and a type such as application/pdf gives
            /// other.
            /// </summary>
            private static string ClassifyContentType(string contentType)
            {
                var normalized = (contentType ?? "").ToLowerInvariant();
                if (normalized.IndexOf("json", StringComparison.Ordinal) >= 0) return "json";
                if (normalized.IndexOf("html", StringComparison.Ordinal) >= 0) return "html";
                if (normalized.StartsWith("text/", StringComparison.Ordinal)) return "text";
                return normalized.Length == 0 ? "unknown" : "other";
            }

            /// <summary>
            /// Accepts both Retry-After forms, delta seconds or a date, and returns the seconds to
            /// wait or null. NumberStyles.None rejects signs, so "-5" and "+5" fall through to date
            /// parsing.
            /// </summary>
            private static int? ParseRetryAfter(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return null;
                int seconds;
                if (int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out seconds) && seconds >= 0)
                    return seconds;
                DateTimeOffset retryAt;
                if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out retryAt)) return null;
                // Ceiling rounds up, so a date 2.1 seconds ahead gives 3. A date already past
                // gives a negative delay and null, and a delay beyond int.MaxValue also gives null
                // instead of overflowing the cast.
                double delay = Math.Ceiling((retryAt - DateTimeOffset.UtcNow).TotalSeconds);
                return delay >= 0d && delay <= int.MaxValue ? (int)delay : (int?)null;
            }

            /// <summary>
            /// Finds sectionName as an object in data and listName as an array inside it, then
            /// returns the items as raw JSON strings. On false, records is null and items is
            /// default, while section may still hold whatever TryGetMember found.
            /// </summary>
            private static bool ReadListSection(JsonScanner scanner, JsonSpan data, string sectionName, string listName,
                out JsonSpan section, out JsonSpan items, out IList<string> records)
            {
                records = null;
                items = default(JsonSpan);
                if (!scanner.TryGetMember(data, sectionName, out section) || section.Kind != '{' ||
                    !scanner.TryGetMember(section, listName, out items) || items.Kind != '[')
                    return false;
                records = scanner.GetArrayItems(items);
                return true;
            }

            private sealed class ResponseTooLargeException : Exception { }

            /// <summary>
            /// Reads the whole body into memory with a 4 MiB cap of 4,194,304 bytes. The
            /// ContentLength test rejects an announced oversize body early; ContentLength is -1
            /// when unknown, which passes, so the loop check is still needed for bodies that grow
            /// past the cap while streaming.
            /// </summary>
            private static byte[] ReadBounded(HttpWebResponse response)
            {
                if (response.ContentLength > MaxResponseBytes) throw new ResponseTooLargeException();
                using (var stream = response.GetResponseStream())
                using (var output = new System.IO.MemoryStream())
                {
                    // A response without a body stream is treated like malformed content.
                    if (stream == null) throw new FormatException();
                    var buffer = new byte[8192];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checking before each Write keeps output within the cap: with 4,190,000
                        // bytes buffered, a further 8,192-byte read throws.
                        if (output.Length + count > MaxResponseBytes) throw new ResponseTooLargeException();
                        output.Write(buffer, 0, count);
                    }
                    return output.ToArray();
                }
            }

            /// <summary>
            /// Maps the status of a failed HTTP request to a failure kind and message. The specific
            /// 4xx codes are tested first, any status of 500 or above is ServerUnavailable, and
            /// other codes such as 404 fall to ServiceRejected.
            /// </summary>
            private static CnipaFeeQueryResult FailForHttpStatus(CnipaFeeQueryResult result, int status)
            {
                if (status == 401) return Fail(result, CnipaQueryFailureKind.AuthenticationExpired, "查询接口未接受当前登录认证（401）");
                if (status == 429) return Fail(result, CnipaQueryFailureKind.RateLimited, "官方查询频率受限，请稍后再试");
                if (status == 412) return Fail(result, CnipaQueryFailureKind.AccessRejected, "官方未接受本次请求；原因尚未确定");
                if (status == 400) return Fail(result, CnipaQueryFailureKind.AccessRejected, "官方未接受本次请求，请在查询列表页核对；未自动重试");
                if (status == 403) return Fail(result, CnipaQueryFailureKind.AccessRejected, "官方查询拒绝请求，可能需要在官网重新登录或核对权限");
                if (status >= 500) return Fail(result, CnipaQueryFailureKind.ServerUnavailable, "官方查询服务暂不可用");
                return Fail(result, CnipaQueryFailureKind.ServiceRejected, "官方查询请求未成功");
            }

            /// <summary>
            /// Marks result failed and resets every section flag, raw section and record list.
            /// Callers that read lists after a failure get empty read-only lists rather than stale
            /// or null data. It returns the same instance so callers can return it directly.
            /// </summary>
            private static CnipaFeeQueryResult Fail(CnipaFeeQueryResult result, CnipaQueryFailureKind kind, string message)
            {
                result.Success = false;
                result.FailureKind = kind;
                result.Message = message;
                result.HasPaidSection = false;
                result.HasPayableSection = false;
                result.HasPenaltySection = false;
                result.HasReceiptNoticeSection = false;
                result.HasReceiptNoticeList = false;
                result.PaidSectionJson = null;
                result.PayableSectionJson = null;
                result.PenaltySectionJson = null;
                result.ReceiptNoticeSectionJson = null;
                result.PaidRecordsJson = new List<string>().AsReadOnly();
                result.PayableRecordsJson = new List<string>().AsReadOnly();
                result.PenaltyRecordsJson = new List<string>().AsReadOnly();
                result.ReceiptNoticeRecordsJson = new List<string>().AsReadOnly();
                return result;
            }

            /// <summary>
            /// Returns the characters of an application number, or null when the value cannot be
            /// one. A leading CN is dropped, dots and whitespace anywhere are skipped, letters are
            /// upper-cased, and only digits and X survive. The result must have 8 to 13 characters
            /// with all but the last being digits, so X can only be the final character. Example: "
            /// cn 1234 5678.9x " gives "123456789X".
            /// </summary>
            internal static string NormalizeApplicationNumber(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return null;
                var trimmed = value.Trim();
                if (trimmed.StartsWith("CN", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed.Substring(2);
                var sb = new StringBuilder(trimmed.Length);
                for (int i = 0; i < trimmed.Length; i++)
                {
                    var ch = trimmed[i];
                    if (ch == '.' || char.IsWhiteSpace(ch)) continue;
                    ch = char.ToUpperInvariant(ch);
                    if ((ch < '0' || ch > '9') && ch != 'X') return null;
                    sb.Append(ch);
                }
                var result = sb.ToString();
                if (result.Length < 8 || result.Length > 13) return null;
                for (int i = 0; i < result.Length - 1; i++)
                    if (result[i] < '0' || result[i] > '9') return null;
                return result;
            }

            /// <summary>
            /// Strips surrounding whitespace and an optional case-insensitive "Bearer " prefix. It
            /// returns the bare token only if IsSafeHeaderValue accepts it with a limit of 8192
            /// characters, otherwise null.
            /// </summary>
            private static string NormalizeToken(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return null;
                var result = value.Trim();
                if (result.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) result = result.Substring(7).Trim();
                return IsSafeHeaderValue(result, 8192) ? result : null;
            }

            /// <summary>
            /// Accepts only characters 33 to 126, which excludes spaces, control characters such as
            /// CR and LF, and all non-ASCII; null, empty or longer than maxLength also fail.
            /// </summary>
            private static bool IsSafeHeaderValue(string value, int maxLength)
            {
                if (string.IsNullOrEmpty(value) || value.Length > maxLength) return false;
                for (int i = 0; i < value.Length; i++)
                {
                    char ch = value[i];
                    if (ch <= 32 || ch >= 127) return false;
                }
                return true;
            }

            /// <summary>
            /// A located JSON value: Start is the index of its first character and End is one past
            /// its last, so Slice yields the raw text. Kind is '{', '[' or '"' for objects, arrays
            /// and strings, and 't', 'f' or 'n' for true, false and null. Numbers also use 'n', so
            /// callers that need a number must still parse the text.
            /// </summary>
            internal struct JsonSpan
            {
                public int Start;
                public int End;
                public char Kind;
                public JsonSpan(int start, int end, char kind) { Start = start; End = end; Kind = kind; }
            }

            /// <summary>
            /// Validating JSON reader over one string. position is shared mutable state that every
            /// public call moves, so one scanner must not be used from several threads at once.
            /// Spans are only meaningful for the same source. TryGetMember and GetArrayItems trust
            /// the End of the span they are given, so run ParseDocument first.
            /// </summary>
            internal sealed class JsonScanner
            {
                private readonly string source;
                private int position;
                /// <summary>
                /// Nesting limit for ParseValue; deeper input throws FormatException instead of
                /// recursing further.
                /// </summary>
                private const int MaxDepth = 96;

                public JsonScanner(string sourceText)
                {
                    source = sourceText ?? string.Empty;
                }
                public JsonSpan ParseDocument()
                {
                    SkipWhitespace();
                    var value = ParseValue(0);
                    SkipWhitespace();
                    if (position != source.Length) throw new FormatException();
                    return value;
                }
                public string Slice(JsonSpan span) { return source.Substring(span.Start, span.End - span.Start); }
                /// <summary>
                /// Unescapes the string at stringSpan with ParseString, the one string decoder that
                /// member keys and CnipaFeeMapper.DecodeString also use. A span of any other kind
                /// throws FormatException.
                /// </summary>
                public string Decode(JsonSpan stringSpan)
                {
                    if (stringSpan.Kind != '"') throw new FormatException();
                    position = stringSpan.Start;
                    return ParseString(true);
                }
                /// <summary>
                /// A value as the callers read a member: a string is decoded, and any other kind
                /// gives its raw JSON text, so 200 gives "200" and null gives "null".
                /// </summary>
                public string Text(JsonSpan value) { return value.Kind == '"' ? Decode(value) : Slice(value); }
                /// <summary>
                /// Scans the object's members in order and returns the first whose decoded key
                /// equals name ordinally, so duplicate keys resolve to the first and an escaped key
                /// still matches. A span of any other kind returns false.
                /// </summary>
                public bool TryGetMember(JsonSpan objectSpan, string name, out JsonSpan value)
                {
                    value = default(JsonSpan);
                    if (objectSpan.Kind != '{') return false;
                    position = objectSpan.Start + 1;
                    SkipWhitespace();
                    // End - 1 is the closing brace, so scanning stops there; for {} the whitespace
                    // skip lands on the brace and no member is read.
                    while (position < objectSpan.End - 1)
                    {
                        var key = ParseString(true);
                        SkipWhitespace(); Expect(':'); SkipWhitespace();
                        var item = ParseValue(0);
                        if (string.Equals(key, name, StringComparison.Ordinal)) { value = item; return true; }
                        SkipWhitespace();
                        if (position < objectSpan.End - 1)
                        {
                            Expect(',');
                            SkipWhitespace();
                        }
                    }
                    return false;
                }
                /// <summary>
                /// Returns each element as its raw JSON text, in order, as a read-only list; an
                /// empty array gives an empty list.
                /// </summary>
                public IList<string> GetArrayItems(JsonSpan arraySpan)
                {
                    if (arraySpan.Kind != '[') throw new FormatException();
                    var result = new List<string>();
                    position = arraySpan.Start + 1;
                    SkipWhitespace();
                    while (position < arraySpan.End - 1)
                    {
                        var item = ParseValue(0);
                        result.Add(Slice(item));
                        SkipWhitespace();
                        if (position < arraySpan.End - 1)
                        {
                            Expect(',');
                            SkipWhitespace();
                        }
                    }
                    return result.AsReadOnly();
                }
                /// <summary>
                /// Advances position past one value and returns its span; nested values are checked
                /// but not returned. depth rises by one per nested container, so nesting beyond
                /// MaxDepth throws.
                /// </summary>
                private JsonSpan ParseValue(int depth)
                {
                    if (depth > MaxDepth || position >= source.Length) throw new FormatException();
                    int start = position;
                    char ch = source[position];
                    if (ch == '{')
                    {
                        position++; SkipWhitespace();
                        if (!Take('}'))
                        {
                            while (true)
                            {
                                // Object keys must be strings; leading whitespace was already
                                // skipped.
                                if (position >= source.Length || source[position] != '"') throw new FormatException();
                                ParseString(false); SkipWhitespace(); Expect(':'); SkipWhitespace(); ParseValue(depth + 1); SkipWhitespace();
                                if (Take('}')) break; Expect(','); SkipWhitespace();
                            }
                        }
                        return new JsonSpan(start, position, '{');
                    }
                    if (ch == '[')
                    {
                        position++; SkipWhitespace();
                        if (!Take(']'))
                        {
                            while (true)
                            {
                                ParseValue(depth + 1); SkipWhitespace();
                                if (Take(']')) break; Expect(','); SkipWhitespace();
                            }
                        }
                        return new JsonSpan(start, position, '[');
                    }
                    if (ch == '"') { ParseString(false); return new JsonSpan(start, position, '"'); }
                    if (ch == 't' || ch == 'f' || ch == 'n')
                    {
                        // Literals are matched character by character, so a truncated word such as
                        // tru throws.
                        var word = ch == 't' ? "true" : ch == 'f' ? "false" : "null";
                        for (int i = 0; i < word.Length; i++) Expect(word[i]);
                        return new JsonSpan(start, position, ch);
                    }
                    if (ch == '-' || (ch >= '0' && ch <= '9')) { ParseNumber(); return new JsonSpan(start, position, 'n'); }
                    throw new FormatException();
                }
                /// <summary>
                /// Reads a quoted string starting at its opening quote. With decode false it only
                /// validates and returns null, skipping a value without building text; with decode
                /// true it returns the unescaped text. Raw characters below 32 are rejected, and a
                /// missing closing quote throws once the source ends.
                /// </summary>
                private string ParseString(bool decode)
                {
                    Expect('"');
                    var sb = decode ? new StringBuilder() : null;
                    while (position < source.Length)
                    {
                        char ch = source[position++];
                        if (ch == '"') return decode ? sb.ToString() : null;
                        if (ch < 32) throw new FormatException();
                        if (ch == '\\')
                        {
                            if (position >= source.Length) throw new FormatException();
                            char escaped = source[position++];
                            if (escaped == 'u')
                            {
                                int value = 0;
                                for (int i = 0; i < 4; i++)
                                {
                                    if (position >= source.Length) throw new FormatException();
                                    int h = Hex(source[position++]);
                                    if (h < 0) throw new FormatException();
                                    value = (value << 4) + h;
                                }
                                if (decode) sb.Append((char)value);
                            }
                            else
                            {
                                char mapped;
                                switch (escaped)
                                {
                                    case '"': mapped = '"'; break;
                                    case '\\': mapped = '\\'; break;
                                    case '/': mapped = '/'; break;
                                    case 'b': mapped = '\b'; break;
                                    case 'f': mapped = '\f'; break;
                                    case 'n': mapped = '\n'; break;
                                    case 'r': mapped = '\r'; break;
                                    case 't': mapped = '\t'; break;
                                    default: throw new FormatException();
                                }
                                if (decode) sb.Append(mapped);
                            }
                        }
                        else if (decode) sb.Append(ch);
                    }
                    throw new FormatException();
                }
                /// <summary>
                /// Follows the JSON number grammar: optional minus, then either a single 0 or a
                /// digit 1-9 followed by digits, then an optional fraction and exponent that each
                /// need at least one digit. 012, 1. and 1e throw; -0.5e+3 is accepted.
                /// </summary>
                private void ParseNumber()
                {
                    Take('-');
                    if (Take('0')) { if (position < source.Length && IsDigit(source[position])) throw new FormatException(); }
                    else
                    {
                        if (position >= source.Length || source[position] < '1' || source[position] > '9') throw new FormatException();
                        while (position < source.Length && IsDigit(source[position])) position++;
                    }
                    if (Take('.'))
                    {
                        if (position >= source.Length || !IsDigit(source[position])) throw new FormatException();
                        while (position < source.Length && IsDigit(source[position])) position++;
                    }
                    // Either exponent letter is accepted, followed by at most one optional sign.
                    if (Take('e') || Take('E'))
                    {
                        if (!Take('+')) Take('-');
                        if (position >= source.Length || !IsDigit(source[position])) throw new FormatException();
                        while (position < source.Length && IsDigit(source[position])) position++;
                    }
                }
                private static bool IsDigit(char ch) { return ch >= '0' && ch <= '9'; }
                private static int Hex(char ch)
                {
                    if (ch >= '0' && ch <= '9') return ch - '0';
                    if (ch >= 'a' && ch <= 'f') return ch - 'a' + 10;
                    if (ch >= 'A' && ch <= 'F') return ch - 'A' + 10;
                    return -1;
                }
                /// <summary>
                /// Only the four JSON whitespace characters are skipped; other Unicode spaces make
                /// parsing fail.
                /// </summary>
                private void SkipWhitespace()
                {
                    while (position < source.Length)
                    {
                        char ch = source[position];
                        if (ch == ' ' || ch == '\r' || ch == '\n' || ch == '\t') position++;
                        else break;
                    }
                }
                private bool Take(char ch)
                {
                    if (position < source.Length && source[position] == ch) { position++; return true; }
                    return false;
                }
                private void Expect(char ch)
                {
                    if (!Take(ch)) throw new FormatException();
                }
            }

        }
    }
}
