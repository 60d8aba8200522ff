/*
 * Serves push-platform content (message windows, cards, and ad shielding) to the current user from
 * rows cached in local tables, and refreshes that cache from the remote service in the background.
 * Each query maps the context's client type to a Source and finds the user's newest cached request
 * row for the category and source. It then loads that request's response rows that the user has no
 * receiver record for on Platform.Financials and converts them to DTOs. After reading, it queues a
 * worker task through InformationSynchro to fetch fresh data, so a call returns what an earlier
 * refresh stored, not what the current one fetches. CloseAD deletes the cached response locally
 * and then posts a shield event to the cloud host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Dto;
using Kingdee.BOS;
using Kingdee.BOS.BusinessEntity.InformationCenter;
using Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Repository;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Log;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.App.InformationCenter.Utils;

namespace Kingdee.BOS.App.InformationCenter.PushPlatform
{
    /// <summary>
    /// Mixed Proxy.
    /// 1、Support the local protocol. 
    /// 2、Support the server platform's. 
    /// </summary>
    internal class InformationProxy : AbstractInformationProxy
    {
        /// <summary>
        /// Supplies the user id, passport id and client type used by every query, the local delete
        /// and the remote calls; it is fixed at construction.
        /// </summary>
        private readonly Context _ctx;

        public InformationProxy(Context ctx)
        {
            _ctx = ctx;
        }

        public override MessageWindowInformation QueryMessageWindowInformation()
        {
            // The parameterless overload defaults to the login message window category.
            return QueryMessageWindowInformation(InformationCategory.MessageWin);
        }

        public override MessageWindowInformation QueryMessageWindowInformation(InformationCategory category)
        {
            // Stays null when there is no usable cached request, which makes the method return
            // null.
            IEnumerable<MessageWindowInformation> informations = null;
            var source = this.GetSource();
            // Unrecognized client types return here, before any database read or background
            // refresh is queued.
            if (source == Source.None)
            {
                return null;
            }
            var request = this.QueryInfoRequest(category, source);
            // A request row whose FID is zero or less is treated the same as no cached request.
            if (request != null && request.FID > 0)
            {
                informations = this.QueryMessageWindowInformationsByInfoRequest(request);
            }
            MessageWindowInformation result = null;
            if (informations != null && informations.Count() > 0)
            {
                // Only the first item is returned to the caller, so only its id is passed to the
                // asynchronous first-push record.
                CommonService.AsynRecordFirstPush(this._ctx, ServiceHelper.GetService<IDBService>(),
                    informations.FirstOrDefault().Id, Platform.Financials);
                result = informations.FirstOrDefault();
                // IsLast tells the caller whether more unseen items remain: exactly one item
                // leaves it true, two or more set it back to false at the next check.
                result.IsLast = true;
            }
            if(informations != null && informations.Count() > 1)
            {
                result.IsLast = false;
            }
            #region Asyn Seek And Save Informations.
            // The refresh is queued after the cached read, so anything it stores becomes visible
            // only on a later call; its outcome never changes the value returned here.
            MainWorker.QuequeTask(this._ctx, () =>
            {
                // Only MessageWin and MessageBulletinsWin map to a location code; any other
                // category throws inside the queued task, not in the caller.
                switch (category)
                {
                    case InformationCategory.MessageWin:
                        InformationSynchro.Instance.RequestInfoBase(this._ctx, LocationCode.LoginMsg, "230*141");
                        break;
                    case InformationCategory.MessageBulletinsWin:
                        InformationSynchro.Instance.RequestInfoBase(this._ctx, LocationCode.PopRemind, "230*141");
                        break;
                    default:
                        throw new NotImplementedException("Involid InformationCategory.");
                }
            }, (AsynResult res) =>
            {
                // Failures reported by the background refresh are logged here and not rethrown, so
                // the caller does not see them.
                if (!res.Success)
                {
                    Logger.Error("BAS - InformationProxy", "QueryMessageWindowInformation failed. " + res.Message, res.Exception);
                }
            });
            #endregion
            return result;
        }


        public override List<CardInformation> QueryCardInformations(InformationCategory category,
            SelectedPath selectedPath, int number, bool onlyOnce = false)
        {
            List<CardInformation> informations = null;
            var source = this.GetSource();
            if (source == Source.None)
            {
                // Returns null rather than an empty list for unknown clients, so callers must
                // handle both null and empty results.
                return informations;
            }
            // The mobile app asks for larger 670*388 images; every other source uses 230*141.
            var image_size = Source.APP == source ? "670*388" : "230*141";
            var isPublicCloud = CommonService.IsPublicCloud();
            // Public cloud deployments use the Sustain series and others use Activity; CloseAD
            // makes the same choice for its shield request.
            var series_code = isPublicCloud ? SeriesCode.Sustain : SeriesCode.Activity;
            var request = this.QueryInfoRequest(category, source);
            // informations stays null when no cache exists yet, so a first call for a category
            // returns null while the queued refresh fills the tables.
            if (request != null && request.FID > 0)
            {
                informations = this.QueryCardInformationsByInfoRequest(request);
            }
            #region Asyn Seek And Save Informations.
            // number and image_size reach only the refresh; the cached read returns every unseen
            // response of the request regardless of number.
            MainWorker.QuequeTask(this._ctx, () =>
            {
                switch (category)
                {
                    case InformationCategory.HomePage:
                        InformationSynchro.Instance.RequestActivityCards(this._ctx, series_code, source, number, image_size);
                        break;
                    case InformationCategory.Course:
                        InformationSynchro.Instance.RequestCourses(this._ctx, series_code, source, number, image_size);
                        break;
                    case InformationCategory.Knowledge:
                        // Knowledge requests are sent without an image size.
                        InformationSynchro.Instance.RequestKnowledges(this._ctx, series_code, source, number);
                        break;
                    default:
                        throw new NotImplementedException("Involid InformationCategory.");
                }
            }, (AsynResult res) =>
            {
                if (!res.Success)
                {
                    Logger.Error("BAS - InformationProxy", "QueryCardInformations failed. " + res.Message, res.Exception);
                }
            });
            #endregion
            return informations;
        }

        /// <summary>
        /// Returns true only when the remote reply has errcode 200 and success set; the local
        /// delete runs first and is not undone if the remote call fails.
        /// </summary>
        public override bool CloseAD(string info_id, ShieldType shield_type, int shield_duration,
            ShieldUnit unit, string shield_reason)
        {
            // 1、Update the shield status.
            CleanShieldInformation(info_id);
            // 2、Update the shield status on server platform.
            var param1 = new JSONObject();
            // param1 identifies the category, series and passport user; users without a passport
            // id are sent with uid "0".
            param1["category_code"] = CategoryCode.IOpen.ToString();
            param1["series_code"] = CommonService.IsPublicCloud() ? SeriesCode.Sustain : SeriesCode.Activity;
            param1["uid"] = string.IsNullOrWhiteSpace(this._ctx.KDPassportId) ?
                "0" : this._ctx.KDPassportId;
            var param2 = new JSONObject();
            // param2 carries the shield settings, with the source and enums sent as their integer
            // values.
            param2["visit_source"] = this.GetSource();
            param2["shield_type"] = (int)shield_type;
            param2["shield_duration"] = shield_duration;
            param2["unit"] = (int)unit;
            param2["shield_reason"] = shield_reason;
            // info_id is placed into the URL path of the shield endpoint on the configured cloud
            // host.
            var server = new InformationAgent().CloseInformationFromCloudPlatform(
                KDConfiguration.Current.CloudPlatformHostname,
                string.Format("/pushplatform/push_event/{0}/shield", info_id),
                param1, param2);
            return server.errcode == 200 && server.success;
        }

        #region Private methods.

        /// <summary>
        /// 清理缓存中已屏蔽信息表的数据
        /// Remark : 
        /// 使用动态SQL，不使用原生态的数据库访问接口，优化代码效率（减少表的查询次数）
        /// </summary>
        private void CleanShieldInformation(string info_id)
        {
            // User id only one. 
            var sql = string.Format(@" delete {0} 
                where fid = @FID and FREQUESTID in (select fid from {1} where FUSERID = {2}) ",
                CommonService.INFO_RESPONSE_TABLE,
                CommonService.INFO_REQUESTS_TABLE, this._ctx.UserId);
            // info_id is bound as a string parameter while the user id is formatted into the text;
            // the subquery limits the delete to responses of this user's requests, so other users'
            // cached copies of the same id remain.
            var paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@FID", KDDbType.String, info_id));
            DBUtils.Execute(this._ctx, sql, paramList);
        }

        /// <summary>
        /// Anything other than Web, ThinClient, Mobile and MobileApp yields Source.None, which
        /// makes both query methods return null.
        /// </summary>
        private Source GetSource()
        {
            if (ClientType.Web == _ctx.ClientType)
            {
                return Source.PCWeb;
            }
            else if (ClientType.ThinClient == _ctx.ClientType)
            {
                return Source.Desktop;
            }
            else if (ClientType.Mobile == _ctx.ClientType)
            {
                return Source.MobileWeb;
            }
            else if (ClientType.MobileApp == _ctx.ClientType)
            {
                return Source.APP;
            }
            else
            {
                return Source.None;
            }
        }

        private InfoRequest QueryInfoRequest(InformationCategory category, Source source)
        {
            InfoRequest request = null;
            // Takes only the newest request row for this user, category and source by
            // FRequestTime; older requests for the same pair are ignored.
            var sql = string.Format(@"select top 1 FID, FCategroy, FSource, FUID, FUserID, FRequestTime from {0} where FCategroy={1} and FSource={2} and FUserID={3} order by FRequestTime desc",
                CommonService.INFO_REQUESTS_TABLE, (int)category, (int)source, this._ctx.UserId);
            using (var reader = DBUtils.ExecuteReader(_ctx, sql))
            {
                // With no matching row, request stays null and callers skip reading responses.
                if (reader.Read())
                {
                    request = new InfoRequest();
                    request.FID = Convert.ToInt32(reader["FID"].ToString());
                    request.FCategroy = Convert.ToInt32(reader["FCategroy"].ToString());
                    request.FSource = Convert.ToInt32(reader["FSource"].ToString());
                    request.FUID = reader["FUID"].ToString();
                    request.FUserID = Convert.ToInt64(reader["FUserID"].ToString());
                    request.FRequestTime = Convert.ToDateTime(reader["FRequestTime"].ToString());
                }
            }
            return request;
        }

        private IEnumerable<MessageWindowInformation> QueryMessageWindowInformationsByInfoRequest(InfoRequest request)
        {
            // Responses arrive ordered by FSeq, so the list order, and thus which item
            // QueryMessageWindowInformation returns first, follows FSeq.
            var responses = this.QueryInfoResponsesByInfoRequest(request);
            var informations = new List<MessageWindowInformation>();
            MessageWindowInformation information;
            // Convert the responses to informations.
            foreach (var response in responses)
            {
                information = new MessageWindowInformation();
                information.Id = response.FID;
                information.Category = request.FCategroy;
                information.Title = response.FTitle;
                information.Content = response.FDesc;
                // App requests fill only the mobile image URL; every other source fills the
                // desktop image URL and the Base64 image.
                if ((int)Source.APP == request.FSource)
                {
                    information.ImageMobileUrl = response.FImage;
                }
                else
                {
                    information.ImageUrl = response.FImage;
                    // Only support the web flash. 8-30-2016. 
                    information.Base64Image = response.FImageBase64;
                }
                information.Closable = response.FClosable;
                information.LinkUrl = response.FUrlValue;
                // Product versions are read from the context once per response, not once per call.
                information.ProductVersions = CommonService.GetProductVersion(this._ctx);
                information.Platform = Platform.Financials;
                informations.Add(information);
            }
            return informations;
        }

        /// <summary>
        /// Follows the same mapping as the message window conversion, adding MoreLinkUrl and, for
        /// app requests, the mobile Base64 image.
        /// </summary>
        private List<CardInformation> QueryCardInformationsByInfoRequest(InfoRequest request)
        {
            var informations = new List<CardInformation>();
            CardInformation information;
            var responses = this.QueryInfoResponsesByInfoRequest(request);
            // Convert the responses to informations.
            foreach (var response in responses)
            {
                information = new CardInformation();
                information.Id = response.FID;
                information.Category = request.FCategroy;
                information.Title = response.FTitle;
                information.Content = response.FDesc;
                if ((int)Source.APP == request.FSource)
                {
                    information.ImageMobileUrl = response.FImage;
                    // Only support the APP base64.
                    information.Base64ImageMobile = response.FImageBase64;
                }
                else
                {
                    information.ImageUrl = response.FImage;
                    // Only support the web flash. 8-30-2016.
                    information.Base64Image = response.FImageBase64;
                }
                information.Closable = response.FClosable;
                information.LinkUrl = response.FUrlValue;
                information.ProductVersions = CommonService.GetProductVersion(this._ctx);
                information.Platform = Platform.Financials;
                information.MoreLinkUrl = response.FMoreUrlValue;
                informations.Add(information);
            }
            return informations;
        }

        private IList<InfoResponse> QueryInfoResponsesByInfoRequest(InfoRequest request)
        {
            // The left join supplies FImageBase64 when an image resource row has a matching
            // FImageUrl; the not exists clause drops responses this user already has a receiver
            // record for on Platform.Financials.
            string sql = string.Format(@" select res.FID
                    , FRequestId
                    , FSeq
                    , FImage
                    , FCourseId
                    , FBroadCount
                    , FTitle
                    , FClosable
                    , FUrlCodeParam
                    , FUrlValue
                    , FUrlClientId
                    , FDesc
                    , FMoreUrlCodeParam
                    , FMoreUrlValue
                    , FMoreUrlClientId 
                    , FImageBase64
                    from {0} res
                    left join {1} img on res.FImage = img.FImageUrl
                    where FRequestId={2} 
                        and not exists ( select 1 from {3} record where record.FINFORMATIONID = res.FID and record.FPLATFORM = {4} and record.fuserid = {5}) 
                    order by FSeq",
                CommonService.INFO_RESPONSE_TABLE, CommonService.INFO_IMAGERESOURCE_TABLE, request.FID,
                CommonService.INFO_RECEIVERRECORD_TABLE, (int)Platform.Financials,
                request.FUserID);
            var responses = new List<InfoResponse>();
            using (var reader = DBUtils.ExecuteReader(_ctx, sql))
            {
                while (reader.Read())
                {
                    InfoResponse response = new InfoResponse();
                    // FID stays a string, matching the string info_id that CloseAD and the local
                    // delete bind.
                    response.FID = reader["FID"].ToString();
                    response.FRequestId = Convert.ToInt32(reader["FRequestId"]);
                    response.FSeq = Convert.ToInt32(reader["FSeq"]);
                    response.FImage = reader["FImage"].ToString();
                    response.FCourseId = Convert.ToInt32(reader["FCourseId"]);
                    response.FBroadCount = Convert.ToInt32(reader["FBroadCount"]);
                    response.FTitle = reader["FTitle"].ToString();
                    // Any FClosable value other than "0", including an empty one, counts as
                    // closable.
                    response.FClosable = !reader["FClosable"].ToString().Equals("0");
                    response.FUrlCodeParam = reader["FUrlCodeParam"].ToString();
                    response.FUrlValue = reader["FUrlValue"].ToString();
                    response.FUrlClientId = reader["FUrlClientId"].ToString();
                    response.FDesc = reader["FDesc"].ToString();
                    response.FMoreUrlCodeParam = reader["FMoreUrlCodeParam"].ToString();
                    response.FMoreUrlValue = reader["FMoreUrlValue"].ToString();
                    response.FMoreUrlClientId = reader["FMoreUrlClientId"].ToString();
                    response.FImageBase64 = reader["FImageBase64"].ToString();
                    responses.Add(response);
                }
            }
            return responses;
        }

        #endregion
    }
}
