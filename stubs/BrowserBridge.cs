/*
 * A plain stand-in for the host's browser bridge, not a browser. No page is opened and no script is
 * run: the two bridge sub-programs read the script the action cached under the input cacheKey (a
 * Func<string> they invoke, as the host does), look at the constants the script starts with, and
 * answer as one connected, logged-in list tab of the query site would:
 *   官网浏览器操作(安全)      in cacheKey, browserKind, mainProcessId, targetTabId, expectedEnvironment,
 *                             background, timeoutMs, verifyEnvironment, expectedWindowId,
 *                             allowTargetRecovery, allowConnectionBootstrap, [isolatedScript]
 *     target script (const mode = '…')      → target_selected: the pinned tab (targetTabId, else 7)
 *                                              in the pinned window (expectedWindowId, else 1),
 *                                              cookie store "0", a list page, nothing sent
 *     page script (const operation = '…')   → target_readiness: target_document_ready (list page);
 *                                              session_check: session_check_ready (HTTP 200, code 200);
 *                                              select_type / submit: wrong_page (no login form here);
 *                                              any other (inspect): query_candidate_ready
 *   查询官网费用(浏览器会话)  the same inputs but allowConnectionBootstrap
 *     query script (const applicationNumber / queryKind, and for an applicant search searchPage / applicantName)
 *       → [{"state":"response_received","requestSent":true,"httpStatus":200,"serviceCode":<body.code>,
 *           "responseType":"json","body":<body>}], the body taken from the register (OfficialRegister)
 * Outputs: bridgeOk = true, response (the reply above as JSON text), environment = expectedEnvironment,
 * or "stand-in" when that is empty. A cacheKey with no script behind it throws, as a failed bridge.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quicker.Host
{
    public sealed partial class SubPrograms
    {
        OfficialRegister register = new OfficialRegister();

        /// <summary>The register query scripts are answered from; empty (all not found) until set.</summary>
        public OfficialRegister Register
        {
            get { return register; }
            set { register = value ?? new OfficialRegister(); }
        }

        partial void AddBrowserBridge(Dictionary<string, Func<IDictionary<string, object>, IDictionary<string, object>>> programs)
        {
            programs.Add("官网浏览器操作(安全)", BrowserOperation);
            programs.Add("查询官网费用(浏览器会话)", BrowserQuery);
        }

        IDictionary<string, object> BrowserOperation(IDictionary<string, object> inputs)
        {
            string script = Script(inputs), response;
            if (Constant(script, "mode") != null)
            {
                string tab = Text(inputs, "targetTabId"), window = Text(inputs, "expectedWindowId");
                int windowId;
                if (!int.TryParse(window, out windowId) || windowId <= 0) window = "1";
                response = "{\"state\":\"target_selected\",\"tabId\":" + Json(tab.Length > 0 ? tab : "7") + ",\"windowId\":" + Json(window)
                    + ",\"cookieStoreId\":\"0\",\"pageKind\":\"list\",\"browserTabStatus\":\"complete\",\"requestSent\":false}";
            }
            else
            {
                string operation = Constant(script, "operation");
                if (operation == null) throw new InvalidOperationException("The host stand-in's browser does not know this script (no mode or operation constant).");
                if (operation == "target_readiness") response = "{\"state\":\"target_document_ready\",\"pageKind\":\"list\",\"documentComplete\":true,\"requestSent\":false}";
                else if (operation == "session_check") response = "{\"state\":\"session_check_ready\",\"requestSent\":true,\"httpStatus\":200,\"serviceCode\":200}";
                else if (operation == "select_type" || operation == "submit") response = "{\"state\":\"wrong_page\",\"requestSent\":false}";
                else response = "{\"state\":\"query_candidate_ready\",\"pageKind\":\"query\",\"documentComplete\":true,\"requestSent\":false}";
            }
            return BridgeResult(inputs, response);
        }

        IDictionary<string, object> BrowserQuery(IDictionary<string, object> inputs)
        {
            string script = Script(inputs);
            string number = Constant(script, "applicationNumber"), kind = Constant(script, "queryKind");
            if (number == null || kind == null) throw new InvalidOperationException("The host stand-in's browser does not know this script (no applicationNumber or queryKind constant).");
            JObject body;
            if (kind == "search" && number.Length == 0)
            {
                Match page = Regex.Match(script, @"const searchPage = (\d+);");
                body = Register.ApplicantSearch((string)OfficialRegister.Read("\"" + (Constant(script, "applicantName") ?? "") + "\""), page.Success ? int.Parse(page.Groups[1].Value) : 1);
            }
            else body = Register.Body(number, kind);
            string code = body["code"] == null ? "null" : body["code"].ToString(Formatting.None);
            return BridgeResult(inputs, "[{\"state\":\"response_received\",\"requestSent\":true,\"httpStatus\":200,\"serviceCode\":" + code
                + ",\"responseType\":\"json\",\"body\":" + body.ToString(Formatting.None) + "}]");
        }

        // The action caches a script factory under cacheKey; the host invokes it to get the script.
        string Script(IDictionary<string, object> inputs)
        {
            string key = Text(inputs, "cacheKey");
            var factory = Cache.Read(key, null) as Func<string>;
            if (factory == null) throw new InvalidOperationException("The host stand-in found no script under cacheKey '" + key + "'.");
            return factory() ?? "";
        }

        static string Constant(string script, string name)
        {
            Match match = Regex.Match(script, "const " + name + " = '([^']*)';");
            return match.Success ? match.Groups[1].Value : null;
        }

        static IDictionary<string, object> BridgeResult(IDictionary<string, object> inputs, string response)
        {
            string environment = Text(inputs, "expectedEnvironment");
            return new Dictionary<string, object> { { "bridgeOk", true }, { "response", response }, { "environment", environment.Length > 0 ? environment : "stand-in" } };
        }
    }
}
