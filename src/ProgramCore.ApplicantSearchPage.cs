/*
 * Turns one page of an applicant search reply into validated application numbers. The reply is
 * unwrapped through response, body and data. It is rejected with InvalidDataException unless the
 * status codes, the paging totals and the item count on this page all agree. A page is returned
 * only when every record holds a well-formed number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace PatentRuntime
{
    public static partial class ProgramCore
    {
        public sealed class ApplicantSearchPage
        {
            public List<string> Numbers = new List<string>();
            public int Page;
            public int Pages;
            public int Total;
            public static ApplicantSearchPage Parse(string raw, int page)
            {
                var response=new OfficialBrowserReply(raw);
                // State, HTTP status and service code must all match, or the page is refused.
                if (response.State != "response_received" || response.Integer("httpStatus") != 200 || response.Integer("serviceCode") != 200)
                    throw new InvalidDataException("官网未返回有效查询结果，请检查登录状态或稍后继续提取。");
                var body=new OfficialBrowserReply(response.Text("body"));
                var data=new OfficialBrowserReply(body.Text("data"));
                int total; int pages;
                // Pages must equal the ceiling of total over 50, computed in long: total 101 gives
                // (101+49)/50 = 3.
                if (!CnipaClient.TryParseInt32Value(data.Text("total"), out total) || total < 0 || !CnipaClient.TryParseInt32Value(data.Text("pages"), out pages) || pages < 0 || pages != (int)((total + 49L) / 50L))
                    throw new InvalidDataException("官网分页总数无法核对，未推进页码。");
                var scanner=new CnipaClient.JsonScanner(data.Text("records")); var parsed=scanner.ParseDocument();
                if(parsed.Kind!='[')throw new InvalidDataException("官网申请号列表格式异常，未推进页码。");
                var items=scanner.GetArrayItems(parsed);
                // With page counted from 1 and total 101, page 3 expects 101-100 = 1 item, and
                // page 4 clamps to 0.
                int expected=(int)Math.Max(0L,Math.Min(50L,total-(page-1L)*50L));
                if(items.Count!=expected)throw new InvalidDataException("本页条数与官网总数不符，请重试本页。");
                var result=new ApplicantSearchPage{Page=page,Pages=pages,Total=total};
                foreach(var item in items){
                    var number=PatentStore.NormalizeApplicationNumber(new OfficialBrowserReply(item).StringValue("zhuanlisqh"));
                    // A null number is treated as empty and fails; valid numbers are 8 or 12
                    // digits plus a final digit or X, and one bad record rejects the whole page.
                    if(!Regex.IsMatch(number??"","^(?:\\d{8}|\\d{12})[\\dX]$")) throw new InvalidDataException("本页包含无法识别的申请号，未推进页码。");
                    result.Numbers.Add(number);
                }
                return result;
            }
        }
    }
}
