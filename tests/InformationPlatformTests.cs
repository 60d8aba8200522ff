using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.InformationCenter;
using Kingdee.BOS.App.InformationCenter.InformationPlatform;
using Kingdee.BOS.BusinessEntity.InformationCenter;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Xunit;
using static InformationCenter.Tests.Harness;

namespace InformationCenter.Tests
{
    /// <summary>One database, synchronised once at login from the stand-in's sample content.</summary>
    public class SynchronisedDatabase
    {
        public Context Context { get; } = NewDatabase(1, "P-0001");

        public SynchronisedDatabase()
        {
            // Before the synchro: a preset (FID up to 6), an older enabled row, a demoted one the cloud reserves,
            // and recipient 3 as an older receiver list that the cloud has since made a rejecter list.
            DBUtils.Execute(Context, "insert into T_BAS_CLOUDINFORMATION(FID, FCLOUDINFORMATIONID, FSTATUS, FCATEGORY, FRECIPIENTID, FUPDATEDATE) " +
                "values(5, 100, 1, 99, 0, '2025-01-01'), (50, 300, 1, 99, 0, '2025-01-01'), (60, 400, 2, 99, 0, '2025-01-01'); " +
                "insert into T_BAS_INFORECIPIENT values(3, 'Sales', '0', '0', '2025-01-01', '2025-01-01'); insert into T_BAS_INFORECEIVER values(7, 3, 'P-1001')");
            InformationCenterService.StartSynchro(Context);
            Eventually(() => Column(Context, "select FID from T_BAS_INFORECIPIENT").Count == 3);
        }
    }

    public class InformationPlatformTests : IClassFixture<SynchronisedDatabase>
    {
        private readonly Context _ctx;

        public InformationPlatformTests(SynchronisedDatabase database)
        {
            _ctx = database.Context;
        }

        static List<string> Status(Context ctx, string cloudIds)
        {
            return Column(ctx, $"select FCLOUDINFORMATIONID || ':' || FSTATUS from T_BAS_CLOUDINFORMATION where FCLOUDINFORMATIONID in ({cloudIds}) order by FCLOUDINFORMATIONID");
        }

        /// <summary>The user's message windows, one a call until none is left, each waiting for its record as shown.</summary>
        static List<string> Windows(Context ctx, InformationCategory? category = null)
        {
            var shown = new List<string>();
            while (true)
            {
                var window = category == null
                    ? InformationCenterService.QueryMessageWindowInformation(ctx, Platform.InformationPlatform)
                    : InformationCenterService.QueryMessageWindowInformation(ctx, Platform.InformationPlatform, category.Value);
                if (window == null)
                {
                    return shown;
                }
                shown.Add($"{window.CloudInformationId}{(window.IsLast ? " last" : "")}");
                Eventually(() => Column(ctx, "select FID from T_BAS_INFORECEIVERRECORD where FUSERID = @FUSERID",
                    new SqlParam("FUSERID", KDDbType.Int32, ctx.UserId)).Count == shown.Count);
            }
        }

        static List<int> Cards(Context ctx, int number, bool onlyOnce = false, SelectedPath path = SelectedPath.None)
        {
            return InformationCenterService.QueryCardInformations(ctx, Platform.InformationPlatform, InformationCategory.HomePage, path, number, onlyOnce)
                .Select(c => c.CloudInformationId).ToList();
        }

        [Fact]
        public void SynchroStoresInfosAndRecipientsDemotesOldRowsAndPutsReservedOnesBack()
        {
            Assert.Equal(new[] { "100:1", "300:2", "400:1", "501:1", "502:1", "503:1", "504:1", "505:1", "506:1" }, Status(_ctx, "100, 300, 400, 501, 502, 503, 504, 505, 506"));
            Assert.Equal(new[] { PushPlatformTests.Placeholder }, Column(_ctx, "select distinct FIMAGE from T_BAS_CLOUDINFORMATION where FCLOUDINFORMATIONID > 500"));
            Assert.Equal(new[] { "1:All users:1:1", "2:Finance team:0:0", "3:All but sales:0:0" },
                Column(_ctx, "select FID || ':' || FNAME || ':' || FHASADMIN || ':' || FISALL from T_BAS_INFORECIPIENT order by FID"));
            Assert.Equal(new[] { "2:P-1001", "2:P-1003" }, Column(_ctx, "select FID || ':' || FKDPASSPORTID from T_BAS_INFORECEIVER order by FKDPASSPORTID"));
            Assert.Equal(new[] { "3:P-1002" }, Column(_ctx, "select FID || ':' || FKDPASSPORTID from T_BAS_INFOREJECTER"));
        }

        [Fact]
        public void MessageWindowsComeOldestFirstOneACall()
        {
            Assert.Equal(new[] { "501", "502", "503 last" }, Windows(_ctx.As(111, "P-1001")));
            Assert.Equal(new[] { "503 last" }, Windows(_ctx.As(112, "P-1001"), InformationCategory.InformationCategory_BizPromotion));
        }

        [Fact]
        public void MessageWindowsFollowTheRecipientRules()
        {
            Assert.Equal(new[] { "501", "502", "503 last" }, Windows(_ctx.As(121, "P-1003")));
            Assert.Equal(new[] { "501 last" }, Windows(_ctx.As(122, "P-1002")));
            Assert.Equal(new[] { "501", "503 last" }, Windows(_ctx.As(123, "")));
            Assert.Equal(new[] { "501 last" }, Windows(_ctx.As(16394, "P-1001")));
        }

        [Fact]
        public void CardsComeTopFirstThenNewestCutToNumber()
        {
            Assert.Equal(new[] { 504, 506, 505 }, Cards(_ctx.As(131, "P-1001"), 5));
            Assert.Equal(new[] { 504, 506 }, Cards(_ctx.As(131, "P-1001"), 2));
            Assert.Equal(new[] { 504, 505 }, Cards(_ctx.As(132, "P-1002"), 5));
            Assert.Equal(new[] { 504, 506 }, Cards(_ctx.As(131, "P-1001"), 5, false, (SelectedPath)2));
        }

        [Fact]
        public void OnlyOnceLeavesOutTheCardsAlreadyShown()
        {
            var ctx = _ctx.As(141, "P-1001");
            Assert.Equal(new[] { 504 }, Cards(ctx, 1, true));
            Eventually(() => Column(ctx, "select FID from T_BAS_INFORECEIVERRECORD where FUSERID = 141").Count == 1);

            Assert.Equal(new[] { 506, 505 }, Cards(ctx, 5, true));
            Assert.Equal(new[] { 504, 506, 505 }, Cards(ctx, 5));
        }

        [Fact]
        public void CardsWithoutAStoredImageAreFixedInTheBackgroundAtMostFiveTimes()
        {
            DBUtils.Execute(_ctx, "insert into T_BAS_CLOUDINFORMATION(FID, FCLOUDINFORMATIONID, FSTATUS, FISTOP, FCATEGORY, FRECIPIENTID, FPRODUCTVERSIONS, " +
                "FSTARTDATE, FENDDATE, FUPDATEDATE, FSYCHRODATE, FIMAGEURL, FIMAGE) values" +
                "(90, 900, 3, '0', 5, 1, 'all', '2020-01-01', '2020-01-01', '2026-01-01', '2026-01-01', @FOUND, '')," +
                "(91, 910, 3, '0', 5, 1, 'all', '2020-01-01', '2020-01-01', '2026-01-01', '2026-01-01', @MISSING, '')",
                new List<SqlParam> { new SqlParam("FOUND", KDDbType.String, $"http://{CloudHost}/images/90.png"), new SqlParam("MISSING", KDDbType.String, $"http://{CloudHost}/missing/91.png") });
            Func<JSONObject> tries = () => JSONObject.Parse(ServiceHelper.GetService<IUserParameterService>().Load(_ctx, "info_image_fix_times", -1, ""));

            for (var i = 1; i <= 6; i++)
            {
                InformationCenterService.QueryCardInformations(_ctx.As(151, "P-1001"), Platform.InformationPlatform, InformationCategory.Knowledge, SelectedPath.None, 5);
                Eventually(() => tries().ContainsKey("image_91") && Convert.ToInt32(tries()["image_91"]) == Math.Min(i, 5));
            }
            Thread.Sleep(300);
            Assert.Equal(5, Convert.ToInt32(tries()["image_91"]));
            Assert.Equal(1, Convert.ToInt32(tries()["image_90"]));
            Assert.Equal(new[] { PushPlatformTests.Placeholder, "" }, Column(_ctx, "select FIMAGE from T_BAS_CLOUDINFORMATION where FID in (90, 91) order by FID"));
        }

        [Fact]
        public void InformationAgentGivesTheCodeAndDataOrACodeOtherThan200()
        {
            var verify = new InformationAgent().GetInformations($"http://{CloudHost}/infos/verify/modification", new JSONObject());
            Assert.Equal((200, "true"), (verify.Code, verify.Data));
            Assert.NotEqual(200, new InformationAgent().GetInformations($"http://{CloudHost}/infos/none", new JSONObject()).Code);
            Assert.NotEqual(200, new InformationAgent().GetInformations("http://127.0.0.1:1/infos/v2", new JSONObject()).Code);
        }
    }
}
