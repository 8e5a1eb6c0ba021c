/*
 * A plain stand-in for the official service's records, not the service. The register file that the
 * stand-in's browser bridge answers query scripts from (stubs/BrowserBridge.cs). It is one JSON
 * object: each member is an application number (dots and spaces are ignored, so "202010654321.7"
 * and "2020106543217" are the same) whose value holds up to three reply bodies, exactly as the
 * service's JSON reply would be:
 *   { "2020106543217": { "basic": { "code": 200, ... }, "search": { ... }, "fee": { ... } }, ... }
 * A number that is not in the register, or a kind its entry lacks, gets NotFound: HTTP 200 with a
 * body of code 200 and no data. An applicant search (no number) lists, 50 to a page, the entries
 * whose basic body names the applicant in data.shenqingren.shenqingrenList[].shenqingrxm, each as
 * the matching row of its search body (or just its number when that body has none). The JSON is
 * read through Newtonsoft.Json, with dates kept as text and decimals as written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quicker.Host
{
    public sealed class OfficialRegister
    {
        /// <summary>The reply body for a number the service does not know.</summary>
        public const string NotFound = "{\"code\":200,\"message\":\"success\",\"data\":null}";

        // number -> kind -> body, in file order.
        readonly List<KeyValuePair<string, Dictionary<string, JObject>>> entries = new List<KeyValuePair<string, Dictionary<string, JObject>>>();

        /// <summary>An empty register: every number is not found.</summary>
        public OfficialRegister() { }

        /// <summary>Reads a register file; a malformed file throws FormatException naming it.</summary>
        public static OfficialRegister Load(string path)
        {
            var register = new OfficialRegister();
            try
            {
                var file = Read(File.ReadAllText(path, Encoding.UTF8)) as JObject;
                if (file == null) throw new FormatException("the register is not an object");
                foreach (JProperty patent in file.Properties())
                {
                    var replies = patent.Value as JObject;
                    if (replies == null) throw new FormatException("the entry of " + patent.Name + " is not an object");
                    var bodies = new Dictionary<string, JObject>(StringComparer.Ordinal);
                    foreach (JProperty reply in replies.Properties())
                    {
                        if (reply.Name != "basic" && reply.Name != "search" && reply.Name != "fee")
                            throw new FormatException("unknown reply kind '" + reply.Name + "' under " + patent.Name);
                        if (reply.Value.Type != JTokenType.Object) throw new FormatException("the " + reply.Name + " body of " + patent.Name + " is not an object");
                        bodies[reply.Name] = (JObject)reply.Value;
                    }
                    register.entries.Add(new KeyValuePair<string, Dictionary<string, JObject>>(Normalize(patent.Name), bodies));
                }
            }
            catch (Exception error) when (error is FormatException || error is JsonException)
            {
                throw new FormatException("Register " + path + ": " + error.Message, error);
            }
            return register;
        }

        /// <summary>Reads JSON text, keeping date-like strings as text and numbers as written.</summary>
        public static JToken Read(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
            {
                JToken token = JToken.ReadFrom(reader);
                if (reader.Read()) throw new FormatException("text after the JSON value at line " + reader.LineNumber);
                return token;
            }
        }

        /// <summary>The reply body for one number and kind (basic, search or fee).</summary>
        public JObject Body(string number, string kind)
        {
            string key = Normalize(number);
            JObject body;
            foreach (var entry in entries)
                if (entry.Key == key && entry.Value.TryGetValue(kind, out body)) return body;
            return (JObject)Read(NotFound);
        }

        /// <summary>One page (from 1) of an applicant search over the register.</summary>
        public JObject ApplicantSearch(string applicant, int page)
        {
            var rows = new List<JToken>();
            foreach (var entry in entries)
            {
                JObject basic, search;
                if (!entry.Value.TryGetValue("basic", out basic) || !basic.SelectTokens("data.shenqingren.shenqingrenList[*].shenqingrxm")
                    .Any(name => name.ToString() == applicant)) continue;
                JToken row = entry.Value.TryGetValue("search", out search) ? search.SelectTokens("data.records[*]")
                    .FirstOrDefault(r => r is JObject && Normalize(Convert.ToString(r["zhuanlisqh"])) == entry.Key) : null;
                rows.Add(row ?? new JObject { { "zhuanlisqh", entry.Key } });
            }
            return new JObject { { "code", 200 }, { "message", "success" }, { "data", new JObject { { "total", rows.Count },
                { "pages", (rows.Count + 49) / 50 }, { "current", page }, { "size", 50 }, { "records", new JArray(rows.Skip((Math.Max(1, page) - 1) * 50).Take(50)) } } } };
        }

        static string Normalize(string number)
        {
            var builder = new StringBuilder();
            foreach (char c in (number ?? "").ToUpperInvariant()) if (c != '.' && !char.IsWhiteSpace(c)) builder.Append(c);
            return builder.ToString();
        }
    }
}
