using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static PatentRuntime.ProgramCore;

namespace PatentRuntime.Tests
{
    /// <summary>
    /// Official replies: fee replies through OfficialFeeSync.Apply and CnipaFeeMapper.Map, basic
    /// information through CnipaBasicInfo.Parse and Apply, over a ledger in a temporary folder.
    /// The sample replies are in tests/data.
    /// </summary>
    public sealed class ParsingTests
    {
        const string Number = "2020106543217";

        [Fact]
        public void CompleteFeeReplyPutsOfficialFeesAndYearsOnTheRecordAndRiskRatesTheOfficialPayable()
        {
            using (var ledger = new Ledger(Number))
            {
                CnipaFeeQueryResult query = Query(Sample("fee-reply.json"));
                OfficialFeeSyncResult sync = OfficialFeeSync.Apply(ledger.Store, query);
                Assert.True(sync.Applied);
                Assert.True(sync.Mapping.Complete);
                PatentRecord record = ledger.Record();
                Assert.All(record.Fees, fee => Assert.Equal("cnipa", fee.Source));
                Assert.Equal(new[] { "paid:0", "paid:3", "paid:4", "paid:5", "penalty_paid:0", "paid:6", "paid:7", "payable_settled:7", "payable:8" },
                    record.Fees.Select(fee => fee.Kind + ":" + fee.YearNo));
                FeeRecord payable = record.Fees.Last();
                Assert.Equal(2000m, payable.Amount);
                Assert.Equal(new DateTime(2027, 6, 18), payable.DueDate);
                Assert.Equal("3:payment_observed 4:payment_observed 5:payment_observed 6:payment_observed 7:official_paid 8:partial_or_adjusted",
                    string.Join(" ", record.OfficialAnnualYears.Select(year => year.YearNo + ":" + year.Status)));
                Assert.Equal(2000m, record.OfficialAnnualYears.Last().PayableAmount);
                Assert.Equal(new[] { 8, 8, 8, 8, 8 }, record.OfficialPenaltyTiers.Select(tier => tier.YearNo));
                Assert.Equal(new[] { 6, 7 }, record.OfficialReceiptNotices.Select(notice => notice.YearNo));
                Assert.Equal(query.QueriedAtUtc, record.LastVerifiedAtUtc);
                Assert.Equal("", record.LastQueryError);

                RiskResult risk = PatentRiskCalculator.Evaluate(record, new DateTime(2026, 12, 15), null);
                Assert.Equal("official_payable", risk.Basis);
                Assert.Equal(8, risk.YearNo);
                Assert.Equal(new DateTime(2027, 6, 18), risk.DueDate);
                Assert.Equal(2000m, risk.Amount);
                Assert.Equal(185, risk.DaysRemaining);
            }
        }

        [Fact]
        public void FeeReplyWithABadRowKeepsTheGoodRowsAndReportsTheBadOne()
        {
            using (var ledger = new Ledger(Number))
            {
                string reply = Sample("fee-reply.json").Replace("\"yijiaofjfje\": \"1200.00\", \"yijiaofjfrq\": \"2024-07-10\"", "\"yijiaofjfje\": \"abc\", \"yijiaofjfrq\": \"2024-07-10\"");
                OfficialFeeSyncResult sync = OfficialFeeSync.Apply(ledger.Store, Query(reply));
                Assert.True(sync.Applied);
                Assert.False(sync.Mapping.Complete);
                Assert.Equal(new[] { "已缴列表第 4 项字段缺失或格式异常。" }, sync.Mapping.Issues);
                PatentRecord record = ledger.Record();
                Assert.Equal(8, record.Fees.Count);
                Assert.DoesNotContain(record.Fees, fee => fee.YearNo == 5);
                Assert.Empty(record.OfficialAnnualYears);
                Assert.Equal("partial_response", record.LastQueryError);
                Assert.Null(record.LastVerifiedAtUtc);
            }
        }

        [Fact]
        public void FailedFeeReplyCommitsNothing()
        {
            using (var ledger = new Ledger(Number))
            {
                OfficialFeeSync.Apply(ledger.Store, Query(Sample("fee-reply.json")));
                PatentRecord before = ledger.Record();
                OfficialFeeSyncResult sync = OfficialFeeSync.Apply(ledger.Store, Query("[{\"state\":\"login_page\"}]"));
                Assert.False(sync.Applied);
                Assert.Equal("官网费用数据未完整核对，台账未更新。", sync.Reason);
                PatentRecord after = ledger.Record();
                Assert.Equal(before.Fees.Select(fee => fee.Id), after.Fees.Select(fee => fee.Id));
                Assert.Equal(before.LastVerifiedAtUtc, after.LastVerifiedAtUtc);
                Assert.Equal("", after.LastQueryError);
                Assert.Equal(6, after.OfficialAnnualYears.Count);
            }
        }

        [Fact]
        public void DetailAndSearchRepliesFillTheRecord()
        {
            using (var ledger = new Ledger(Number))
            {
                CnipaBasicInfoResult detail = CnipaBasicInfo.Parse(Number, Sample("basic-detail.json"), false);
                CnipaBasicInfoResult search = CnipaBasicInfo.Parse(Number, Sample("basic-search.json"), true);
                Assert.True(detail.Success);
                Assert.True(search.Success);
                CnipaBasicInfo.Apply(ledger.Store, detail, true);
                CnipaBasicInfo.Apply(ledger.Store, search, false);
                PatentRecord record = ledger.Record();
                Assert.Equal("一种年费台账的核对方法及装置", record.Title);
                Assert.Equal("星河数据科技（杭州）有限公司；杭州临江大学", record.Owner);
                // The recorded name change leads the current owner back to the initial applicant.
                Assert.Equal("杭州星河数据有限公司；杭州临江大学", record.Applicant);
                Assert.Equal("李明；王芳", record.Inventors);
                Assert.Equal("33123", record.Agency);
                Assert.Equal("赵强", record.Agent);
                Assert.Equal(new DateTime(2022, 5, 13), record.GrantDate);
                Assert.Equal("发明", record.PatentType);
                Assert.Equal("complete", record.BasicInfoStatus);
                Assert.Equal("", record.BasicInfoError);
            }
        }

        [Theory]
        [InlineData(Number, false, true, "未公开或当前会话无权查看基本资料")]
        [InlineData("2020106543218", false, false, "官网返回申请号不匹配，资料未写入")]
        [InlineData("2021106543218", true, false, "官网搜索未唯一匹配申请号，资料待核实")]
        public void BasicReplyThatCannotBeTrustedWritesNoField(string number, bool search, bool hidden, string error)
        {
            using (var ledger = new Ledger(number))
            {
                string reply = Sample(search ? "basic-search.json" : "basic-detail.json");
                if (hidden) reply = new Regex("\"isShow\": true").Replace(reply, "\"isShow\": false", 1);
                CnipaBasicInfoResult result = CnipaBasicInfo.Parse(number, reply, search);
                Assert.False(result.Success);
                Assert.Equal(error, result.Error);
                CnipaBasicInfo.Apply(ledger.Store, result, true);
                PatentRecord record = ledger.Record();
                Assert.True(string.IsNullOrEmpty(record.Title));
                Assert.Equal("failed", record.BasicInfoStatus);
                Assert.Equal(error, record.BasicInfoError);
            }
        }

        // Payables of years 8 and 9 due 2027-06-18 and 2028-06-18: a tier takes a year only when
        // exactly one of their six-month windows fits it and its own name does not name another.
        [Theory]
        [InlineData("null", "2027-06-19", "2027-07-18", 8)]
        [InlineData("null", "2027-12-01", "2028-07-01", 0)]
        public void PenaltyTierTakesAYearOnlyOnAUniqueMatch(string name, string start, string end, int year)
        {
            CnipaFeeMapResult mapped = Map(
                payable: Payable(8, "2027-06-18", "未缴费") + "," + Payable(9, "2028-06-18", "未缴费"),
                penalty: Tier(name, start, end, "100.00"));
            Assert.Equal(year, mapped.PenaltyTiers.Single().YearNo);
        }

        [Theory]
        [InlineData("2000.00", "", "official_paid")]
        [InlineData("2000.00", "100.00", "partial_or_adjusted")]
        [InlineData("0.00", "", "partial_or_adjusted")]
        public void AnnualYearStatusFollowsSettlementPenaltyAndPaidAmount(string paid, string penalty, string status)
        {
            bool settled = paid != "0.00";
            CnipaFeeMapResult mapped = Map(
                paid: "{'yijiaofjfzlmc':'发明专利第8年年费','yijiaofjfje':'" + paid + "','yijiaofjfrq':'2027-06-01'}",
                payable: settled ? Payable(8, "2027-06-18", "已缴费（费足）") : "",
                penalty: penalty.Length > 0 ? Tier("null", "2027-06-19", "2027-07-18", penalty) : "");
            Assert.True(mapped.Complete);
            Assert.Equal(status, mapped.AnnualYears.Single().Status);
        }

        // The amount alone may be a JSON number; the other fields must be strings, and the name
        // must carry a readable year ordinal or none at all.
        [Theory]
        [InlineData("'发明专利第5年年费'", "1200", "'2024-07-10'", true)]
        [InlineData("'发明专利第5年年费'", "'1200.00'", "'20240710'", true)]
        [InlineData("'发明专利第5年年费'", "'1200.00'", "20240710", false)]
        [InlineData("'发明专利第5年年费'", "'-5'", "'2024-07-10'", false)]
        [InlineData("'发明专利第五年年费'", "'1200.00'", "'2024-07-10'", false)]
        [InlineData("'发明专利第5年年费'", "null", "'2024-07-10'", false)]
        public void PaidRowFieldsFollowTheirKinds(string name, string amount, string date, bool accepted)
        {
            CnipaFeeMapResult mapped = Map(paid: "{'yijiaofjfzlmc':" + name + ",'yijiaofjfje':" + amount + ",'yijiaofjfrq':" + date + "}");
            Assert.Equal(accepted ? 1 : 0, mapped.OfficialFees.Count);
            Assert.Equal(accepted, mapped.Issues.Count == 0);
        }

        static string Payable(int year, string due, string status)
        {
            return "{'yingjiaofjfzlmc':'发明专利第" + year + "年年费','yingjiaofjfje':'2000.00','yingjiaofjfjzr':'" + due + "','yingjiaofjfzt':'" + status + "'}";
        }

        static string Tier(string name, string start, string end, string penalty)
        {
            return "{'zhinajjfzlmc':" + name + ",'zhinajqsrq':'" + start + "','zhinajjzrq':'" + end + "','zhinajnfje':'2000.00','zhinajznjje':'" + penalty + "','zhinajhjje':'2100.00'}";
        }

        /// <summary>
        /// Maps a four-section reply built from the given rows, written with single quotes.
        /// </summary>
        static CnipaFeeMapResult Map(string paid = "", string payable = "", string penalty = "", string notices = "")
        {
            string reply = ("[{'state':'response_received','httpStatus':200,'body':{'code':200,'data':{'yijiaofei':{'svYijfList':[" + paid +
                "]},'yingjiaofei':{'svYingjfList':[" + payable + "]},'zhinajin':{'svZnjList':[" + penalty +
                "]},'shoujufawen':{'svSjfwList':[" + notices + "]}}}}]").Replace('\'', '"');
            return CnipaFeeMapper.Map(Query(reply));
        }

        static CnipaFeeQueryResult Query(string reply)
        {
            return new CnipaClient().ParseBrowserEnvelope(Number, reply, CancellationToken.None);
        }

        static string Sample(string name)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));
        }

        /// <summary>
        /// A ledger holding one record in a temporary folder, deleted on dispose.
        /// </summary>
        sealed class Ledger : IDisposable
        {
            readonly string directory = Path.Combine(Path.GetTempPath(), "parsing-" + Guid.NewGuid().ToString("N"));
            public readonly PatentStore Store;

            public Ledger(string number)
            {
                Store = new PatentStore(directory);
                Store.Update(ledger => ledger.Patents.Add(new PatentRecord { ApplicationNumber = number, ApplicationDate = new DateTime(2020, 6, 18) }));
            }

            public PatentRecord Record() { return Store.Load().Patents.Single(); }

            public void Dispose() { Directory.Delete(directory, true); }
        }
    }
}
