/*
 * A plain stand-in for the host, not the host. The table of sub-programs the action runs by name
 * (bridge slot 5, and RunSpAsync on the native context), each answered plainly by this process:
 *   探测官网会话 / 探测官网费用会话  in browserKind; out probe = {"state":"token_cookie_present","browserKind":<browserKind>}
 *   读取年费云备份                    in cloudKey; out isSuccess, errCode ("" or NoSuchKey), cloudValue (read from a file)
 *   写入年费云备份                    in cloudKey, cloudValue; out isSuccess, errCode (the value is kept as a file)
 *   点赞本动作(动作内副本)            in operation (query/like/hide); out supported, hidden, rtn
 *   启动官网Chrome(无需扩展)          in executablePath, launchArguments; out launched = false (nothing is started)
 *   观察官网手动费用请求              in browserKind; out response = [{"state":"timeout"}] (no browser here to observe)
 * An unknown name throws InvalidOperationException naming it. The browser-bridge sub-programs
 * (官网浏览器操作(安全), 查询官网费用(浏览器会话)) go in their own file, BrowserBridge.cs, that implements AddBrowserBridge;
 * they read the script factory the action caches under the input cacheKey through Cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Quicker.Host
{
    public sealed partial class SubPrograms
    {
        readonly Dictionary<string, Func<IDictionary<string, object>, IDictionary<string, object>>> table =
            new Dictionary<string, Func<IDictionary<string, object>, IDictionary<string, object>>>(StringComparer.Ordinal);
        readonly object cloudGate = new object();
        readonly object likeGate = new object();
        bool likeHidden;

        /// <param name="cloudDirectory">Folder that keeps the cloud backup values, one file per key.</param>
        /// <param name="cache">The cache of bridge slots 6 to 8.</param>
        public SubPrograms(string cloudDirectory, ExpiringCache cache)
        {
            if (string.IsNullOrWhiteSpace(cloudDirectory)) throw new ArgumentException("A cloud folder is required.", "cloudDirectory");
            if (cache == null) throw new ArgumentNullException("cache");
            CloudDirectory = cloudDirectory;
            Cache = cache;
            table.Add("探测官网会话", ProbeSession);
            table.Add("探测官网费用会话", ProbeSession);
            table.Add("读取年费云备份", ReadCloud);
            table.Add("写入年费云备份", WriteCloud);
            table.Add("点赞本动作(动作内副本)", Like);
            table.Add("启动官网Chrome(无需扩展)", LaunchChrome);
            table.Add("观察官网手动费用请求", ObserveManualRequest);
            AddBrowserBridge(table);
        }

        public string CloudDirectory { get; private set; }
        public ExpiringCache Cache { get; private set; }

        /// <summary>Implemented by the file that adds the browser-bridge sub-programs.</summary>
        partial void AddBrowserBridge(Dictionary<string, Func<IDictionary<string, object>, IDictionary<string, object>>> programs);

        /// <summary>The delegate of bridge slot 5.</summary>
        public IDictionary<string, object> Run(string name, IDictionary<string, object> inputs)
        {
            Func<IDictionary<string, object>, IDictionary<string, object>> program;
            if (name == null || !table.TryGetValue(name, out program))
                throw new InvalidOperationException("The host stand-in has no sub-program named '" + name + "'.");
            return program(inputs ?? new Dictionary<string, object>());
        }

        static string Text(IDictionary<string, object> inputs, string key)
        {
            object value;
            return inputs.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        static IDictionary<string, object> ProbeSession(IDictionary<string, object> inputs)
        {
            string probe = "{\"state\":\"token_cookie_present\",\"browserKind\":" + Json(Text(inputs, "browserKind")) + "}";
            return new Dictionary<string, object> { { "probe", probe } };
        }

        IDictionary<string, object> ReadCloud(IDictionary<string, object> inputs)
        {
            string file = CloudFile(Text(inputs, "cloudKey"));
            if (file == null) return CloudResult(false, "InvalidKey", null);
            lock (cloudGate)
            {
                if (!File.Exists(file)) return CloudResult(false, "NoSuchKey", null);
                return CloudResult(true, "", File.ReadAllText(file, Encoding.UTF8));
            }
        }

        IDictionary<string, object> WriteCloud(IDictionary<string, object> inputs)
        {
            string file = CloudFile(Text(inputs, "cloudKey"));
            if (file == null) return CloudResult(false, "InvalidKey", null);
            lock (cloudGate)
            {
                Directory.CreateDirectory(CloudDirectory);
                File.WriteAllText(file, Text(inputs, "cloudValue"), new UTF8Encoding(false));
            }
            return CloudResult(true, "", null);
        }

        // One file per key; the key is escaped so it can only name a file inside the folder.
        string CloudFile(string key)
        {
            return key.Length == 0 ? null : Path.Combine(CloudDirectory, Uri.EscapeDataString(key) + ".value");
        }

        static IDictionary<string, object> CloudResult(bool success, string errCode, string value)
        {
            return new Dictionary<string, object> { { "isSuccess", success }, { "errCode", errCode }, { "cloudValue", value } };
        }

        // The like entry is answered from this process's own state: it is offered until liked or hidden.
        IDictionary<string, object> Like(IDictionary<string, object> inputs)
        {
            string operation = Text(inputs, "operation");
            string rtn;
            bool hidden;
            lock (likeGate)
            {
                if (operation == "query") rtn = likeHidden ? "HIDDEN" : "READY";
                else if (operation == "like") { likeHidden = true; rtn = "LIKED"; }
                else if (operation == "hide") { likeHidden = true; rtn = "HIDDEN"; }
                else rtn = "UNKNOWN_OPERATION: " + operation;
                hidden = likeHidden;
            }
            return new Dictionary<string, object> { { "supported", true }, { "hidden", hidden }, { "rtn", rtn } };
        }

        static IDictionary<string, object> LaunchChrome(IDictionary<string, object> inputs)
        {
            return new Dictionary<string, object> { { "launched", false } };
        }

        static IDictionary<string, object> ObserveManualRequest(IDictionary<string, object> inputs)
        {
            return new Dictionary<string, object> { { "response", "[{\"state\":\"timeout\"}]" } };
        }

        static string Json(string value)
        {
            StringBuilder builder = new StringBuilder("\"");
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') builder.Append('\\').Append(c);
                else if (c < 0x20) builder.Append("\\u").Append(((int)c).ToString("x4"));
                else builder.Append(c);
            }
            return builder.Append('"').ToString();
        }
    }
}
