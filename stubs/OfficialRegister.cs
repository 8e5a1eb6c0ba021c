/*
 * A plain stand-in for the official service's records, not the service. The register file that the
 * stand-in's browser bridge answers query scripts from (stubs/BrowserBridge.cs). It is one JSON
 * object: each member is an application number (dots and spaces are ignored, so "202010654321.7"
 * and "2020106543217" are the same) whose value holds up to three reply bodies, exactly as the
 * service's JSON reply would be:
 *   { "2020106543217": { "basic": { "code": 200, ... }, "search": { ... }, "fee": { ... } }, ... }
 * A number that is not in the register, or a kind its entry lacks, gets NotFound: HTTP 200 with a
 * body of code 200 and no data; so does an applicant search, which names no number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Quicker.Host
{
    public sealed class OfficialRegister
    {
        /// <summary>The reply body for a number the service does not know.</summary>
        public const string NotFound = "{\"code\":200,\"message\":\"success\",\"data\":null}";

        // number -> kind -> raw body text, in file order.
        readonly List<KeyValuePair<string, Dictionary<string, string>>> entries = new List<KeyValuePair<string, Dictionary<string, string>>>();

        /// <summary>An empty register: every number is not found.</summary>
        public OfficialRegister() { }

        /// <summary>Reads a register file; a malformed file throws FormatException naming it.</summary>
        public static OfficialRegister Load(string path)
        {
            var register = new OfficialRegister();
            try
            {
                foreach (var patent in RawJson.Members(File.ReadAllText(path, Encoding.UTF8)))
                {
                    var bodies = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var reply in RawJson.Members(patent.Value))
                    {
                        if (reply.Key != "basic" && reply.Key != "search" && reply.Key != "fee")
                            throw new FormatException("unknown reply kind '" + reply.Key + "' under " + patent.Key);
                        if (!reply.Value.StartsWith("{", StringComparison.Ordinal)) throw new FormatException("the " + reply.Key + " body of " + patent.Key + " is not an object");
                        bodies[reply.Key] = reply.Value;
                    }
                    register.entries.Add(new KeyValuePair<string, Dictionary<string, string>>(Normalize(patent.Key), bodies));
                }
            }
            catch (FormatException error) { throw new FormatException("Register " + path + ": " + error.Message, error); }
            return register;
        }

        /// <summary>The reply body for one number and kind (basic, search or fee).</summary>
        public string Body(string number, string kind)
        {
            string key = Normalize(number), body;
            foreach (var entry in entries)
                if (entry.Key == key && entry.Value.TryGetValue(kind, out body)) return body;
            return NotFound;
        }

        static string Normalize(string number)
        {
            var builder = new StringBuilder();
            foreach (char c in (number ?? "").ToUpperInvariant()) if (c != '.' && !char.IsWhiteSpace(c)) builder.Append(c);
            return builder.ToString();
        }
    }

    /// <summary>
    /// Reads JSON text without building objects: members and items come back as their raw text, so a
    /// body from the register reaches the action exactly as written.
    /// </summary>
    public static class RawJson
    {
        /// <summary>The members of an object, in order: name (decoded) and raw value.</summary>
        public static List<KeyValuePair<string, string>> Members(string json)
        {
            var members = new List<KeyValuePair<string, string>>();
            int i = Start(json, '{');
            if (Peek(json, ref i) == '}') return End(json, i + 1, members);
            while (true)
            {
                if (Peek(json, ref i) != '"') throw Error(json, i, "a member name");
                int nameEnd = Skip(json, i);
                string name = String(json.Substring(i, nameEnd - i));
                i = nameEnd;
                if (Peek(json, ref i) != ':') throw Error(json, i, "':'");
                i++; Peek(json, ref i);
                int valueEnd = Skip(json, i);
                members.Add(new KeyValuePair<string, string>(name, json.Substring(i, valueEnd - i)));
                i = valueEnd;
                char next = Peek(json, ref i);
                if (next == '}') return End(json, i + 1, members);
                if (next != ',') throw Error(json, i, "',' or '}'");
                i++;
            }
        }

        /// <summary>The raw value of an object's member, or null when it has none.</summary>
        public static string Member(string json, string name)
        {
            foreach (var member in Members(json)) if (member.Key == name) return member.Value;
            return null;
        }

        /// <summary>Decodes one quoted JSON string token.</summary>
        public static string String(string token)
        {
            if (token.Length < 2 || token[0] != '"' || token[token.Length - 1] != '"') throw new FormatException("not a JSON string: " + token);
            var builder = new StringBuilder();
            for (int i = 1; i < token.Length - 1; i++)
            {
                char c = token[i];
                if (c != '\\') { builder.Append(c); continue; }
                char e = token[++i];
                if (e == 'u') { builder.Append((char)int.Parse(token.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; }
                else builder.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == 'b' ? '\b' : e == 'f' ? '\f' : e);
            }
            return builder.ToString();
        }

        static int Start(string json, char open)
        {
            int i = 0;
            if (Peek(json, ref i) != open) throw Error(json, i, "'" + open + "'");
            return i + 1;
        }

        static T End<T>(string json, int i, T result)
        {
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i != json.Length) throw Error(json, i, "the end");
            return result;
        }

        // Moves past whitespace and returns the next character, or '\0' at the end.
        static char Peek(string json, ref int i)
        {
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            return i < json.Length ? json[i] : '\0';
        }

        // Returns the index just past the value that starts at i.
        static int Skip(string json, int i)
        {
            if (i >= json.Length) throw Error(json, i, "a value");
            char c = json[i];
            if (c == '"')
            {
                for (i++; i < json.Length; i++)
                {
                    if (json[i] == '\\') i++;
                    else if (json[i] == '"') return i + 1;
                    else if (json[i] < ' ') break;
                }
                throw Error(json, i, "the end of a string");
            }
            if (c == '{' || c == '[')
            {
                char close = c == '{' ? '}' : ']';
                i++;
                if (Peek(json, ref i) == close) return i + 1;
                while (true)
                {
                    if (c == '{')
                    {
                        if (Peek(json, ref i) != '"') throw Error(json, i, "a member name");
                        i = Skip(json, i);
                        if (Peek(json, ref i) != ':') throw Error(json, i, "':'");
                        i++;
                    }
                    Peek(json, ref i);
                    i = Skip(json, i);
                    char next = Peek(json, ref i);
                    if (next == close) return i + 1;
                    if (next != ',') throw Error(json, i, "',' or '" + close + "'");
                    i++;
                }
            }
            foreach (string literal in new[] { "true", "false", "null" })
                if (string.CompareOrdinal(json, i, literal, 0, literal.Length) == 0) return i + literal.Length;
            int start = i;
            while (i < json.Length && "+-0123456789.eE".IndexOf(json[i]) >= 0) i++;
            double number;
            if (i == start || !double.TryParse(json.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw Error(json, start, "a value");
            return i;
        }

        static FormatException Error(string json, int i, string expected)
        {
            int line = 1;
            for (int k = 0; k < i && k < json.Length; k++) if (json[k] == '\n') line++;
            return new FormatException("expected " + expected + " at line " + line.ToString(CultureInfo.InvariantCulture));
        }
    }
}
