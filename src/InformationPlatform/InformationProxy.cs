/*
 * Loads information items for the current user from the information tables and returns them either
 * as a single message-window item or as a list of cards. Each query builder fixes the category,
 * product-version, status/date and recipient filters in a SQL template and leaves one {0} slot.
 * Callers fill that slot with "" or with a pinned or unpinned filter before the rows are mapped
 * into entity objects. Returned items are passed to CommonService.AsynRecordFirstPush. Cards that
 * have an image URL but no stored image are queued in a shared dictionary and downloaded on a
 * background task, with a per-key attempt counter kept in a user parameter.
 */
using Kingdee.BOS.App.InformationCenter.Utils;
using Kingdee.BOS.BusinessEntity.InformationCenter;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.InformationCenter.InformationPlatform
{
    /// <summary>
    /// Each instance is bound to one Context, and the user id, passport id and product version
    /// taken from it shape every query the proxy builds.
    /// </summary>
    internal class InformationProxy : AbstractInformationProxy
    {
        private Context _ctx;
        private IDBService _dbService = ServiceHelper.GetService<IDBService>();
        private IUserParameterService _upService = ServiceHelper.GetService<IUserParameterService>();
        /// <summary>
        /// Shared between the request thread that fills it and the queued background tasks that
        /// drain it. Keys are "image_{id}" or "mobileimage_{id}" and values are the URLs to
        /// download, so adding the same card again overwrites its entry rather than duplicating it.
        /// </summary>
        private ConcurrentDictionary<string, string> _missingImageUrls = new ConcurrentDictionary<string, string>();
        private readonly string _productVersion;

        public InformationProxy(Context ctx) 
        {
            _ctx = ctx;
            _productVersion = ServiceHelper.GetService<IDataCenterService>().GetProductVersion(ctx);
        }

        /// <summary>
        /// Fragment used when the user id is 16394; it keeps only items whose recipient row has
        /// FHASADMIN='1'. The escaped {{0}} becomes a literal {0} at its front, so the caller's
        /// later filter lands before the trailing SQL line comment rather than after it, where it
        /// would be commented out.
        /// </summary>
        private string WhereForAdmin 
        {
            get 
            {
                return string.Format(" {{0}} and exists(select 1 from {0} TIR where TIR.FID=TI.FRECIPIENTID and TIR.FHASADMIN='1') --推给管理员", CommonService.INFO_RECIPIENT_TABLE);
            }
        }

        private string WhereForCommonUser 
        {
            get 
            {
                return string.Format(@" {{0}} and (exists(select 1 from {0} TIR where TIR.FID=TI.FRECIPIENTID and TIR.FISALL='1') --推送所有人
                            or (exists(select 1 from {0} TIR inner join {1} TIRRC on TIR.FID=TIRRC.FID where TIR.FID=TI.FRECIPIENTID and TIRRC.FDETAILID is not null) --存在推送用户范围
                            and not exists(select 1 from {0} TIR inner join {2} TIRRJ on TIR.FID=TIRRJ.FID where TIR.FID=TI.FRECIPIENTID and TIRRJ.FDETAILID is not null) --不存在拒收用户范围
                            and exists(select 1 from {0} TIR inner join {1} TIRRC on TIR.FID=TIRRC.FID where TIR.FID=TI.FRECIPIENTID and TIRRC.FKDPASSPORTID=@FKDPassportId) --当前用户在推送用户范围
                            ) 
                            or (not exists(select 1 from {0} TIR inner join {1} TIRRC on TIR.FID=TIRRC.FID where TIR.FID=TI.FRECIPIENTID and TIRRC.FDETAILID is not null) --不存在推送用户范围
                            and exists(select 1 from {0} TIR inner join {2} TIRRJ on TIR.FID=TIRRJ.FID where TIR.FID=TI.FRECIPIENTID and TIRRJ.FDETAILID is not null) --存在拒收用户范围
                            and not exists(select 1 from {0} TIR inner join {2} TIRRJ on TIR.FID=TIRRJ.FID where TIR.FID=TI.FRECIPIENTID and TIRRJ.FKDPASSPORTID=@FKDPassportId) --当前用户不在拒收用户范围
                            ))  ", CommonService.INFO_RECIPIENT_TABLE, CommonService.INFO_RECIPIENT_RECEIVER_TABLE, CommonService.INFO_RECIPIENT_REJECTER_TABLE);
            }
        }

        private void AddFilterParams(List<SqlParam> sqlParams)
        {
            // Wrapping the version in % makes the LIKE a substring test; for example, version X
            // matches FProductVersions "A,X,B" through '%X%'.
            sqlParams.Add(new SqlParam("@FProductVersion", KDDbType.String, "%" + _productVersion + "%"));
            // A null or whitespace passport id is sent as "-1", so the parameter always has a
            // value to compare against the receiver and rejecter lists.
            if (_ctx.UserId != 16394)
            {
                sqlParams.Add(new SqlParam("@FKDPassportId", KDDbType.String, string.IsNullOrWhiteSpace(_ctx.KDPassportId) ? "-1" : _ctx.KDPassportId));
            }
        }

        /// <summary>
        /// 查询资讯窗口信息:取第一个未推送消息
        /// </summary>
        /// <returns></returns>
        public override MessageWindowInformation QueryMessageWindowInformation()
        {
            // Window items may come from either the reminder or the business-promotion category.
            // BuildWindowInfosQuery joins their integer values with commas into the IN list.
            var categorys = new List<int>();
            categorys.Add((int)InformationCategory.InformationCategory_Reminder);
            categorys.Add((int)InformationCategory.InformationCategory_BizPromotion);
            string query;
            List<SqlParam> sqlParams;

            BuildWindowInfosQuery(categorys, out query, out sqlParams);

            return QueryWindowInformations(query, sqlParams);
        }

        /// <summary>
        /// 查询资讯窗口信息:取第一个未推送消息
        /// </summary>
        /// <returns></returns>
        public override MessageWindowInformation QueryMessageWindowInformation(InformationCategory category)
        {
            string query;
            List<SqlParam> sqlParams;

            // This single-category variant binds the category as @FCategory instead of inlining
            // it.
            BuildWindowInfoQuery(category, out query, out sqlParams);

            return QueryWindowInformations(query, sqlParams);
        }

        /// <summary>
        /// Both window queries select the top 2 rows in ascending FUpdateDate, so the oldest
        /// matching item is returned; the second row only signals whether another one remains.
        /// </summary>
        private MessageWindowInformation QueryWindowInformations(string query, List<SqlParam> sqlParams) 
        {
            var infos = new List<MessageWindowInformation>();
            // Fills the remaining {0} slot with nothing, leaving only the recipient fragment's
            // conditions.
            query = string.Format(query, "");

            using (var reader = _dbService.ExecuteReader(_ctx, query, sqlParams)) 
            {
                while (reader.Read())
                {
                    var information = ReaderMWInformation(reader);
                    infos.Add(information);
                }
            }

            MessageWindowInformation returnInfo = null;
            // Only the returned item is passed to AsynRecordFirstPush; the second row is not
            // recorded here. For example, two rows give the first one with IsLast=false, one row
            // gives IsLast=true, and no rows give null.
            if (infos.Count > 0)
            {
                CommonService.AsynRecordFirstPush(_ctx, _dbService, infos.FirstOrDefault().Id, Platform.InformationPlatform);
                returnInfo = infos.FirstOrDefault();
                returnInfo.IsLast = true;
            }
            // Because of top 2, more than one row means at least one other matching item exists.
            if (infos.Count > 1) 
            {
                returnInfo.IsLast = false;
            }

            return returnInfo;
        }

        /// <summary>
        /// The first String.Format fills in table names, status values and the category list. The
        /// doubled braces survive as a literal {0}, which receives the recipient fragment, and that
        /// fragment in turn carries the final {0} slot.
        /// </summary>
        private void BuildWindowInfosQuery(List<int> categorys, out string query, out List<SqlParam> sqlParams)
        {
            query = string.Empty;
            // Enabled items count only while @FCurDate lies between FStartDate and FEndDate, while
            // preset items have no date window. Items already listed for @FUserId in the receiver
            // record table are excluded.
            var format = string.Format(@" select top 2 
                FId,
                FCloudInformationId,
                FStatus,
                FCategory, 
                FTitle,
                FContent,
                FImageUrl,
                FLinkUrl,
                FProductVersions,
                FIMAGEMOBILEURL,
                FRecipientId,
                FStartDate,
                FEndDate, 
                FUpdateDate, 
                FSychroDate, 
                FImage 
            from {0} TI                     
            where 
                FCategory in ({4}) --资讯类型控制
                and (FProductVersions = 'all' or FProductVersions like @FProductVersion)
                and ((FStatus = {1} and @FCurDate between FStartDate and FEndDate) or (FStatus = {2})) --正上架、预置
                and not exists(select 1 from {3} TIRC where TIRC.FInformationId = convert(varchar, TI.FId) and TIRC.FUserId=@FUserId ) --未推送过
                {{0}}
            order by FUpdateDate asc ", 
                    CommonService.INFO_TABLE, 
                    (int)InformationStatus.InformationStatus_Enabled, 
                    (int)InformationStatus.InformationStatus_Preset,
                    CommonService.INFO_RECEIVERRECORD_TABLE,
                    string.Join(",", categorys));

            // Uses the same user-id test as AddFilterParams, so the chosen fragment and the bound
            // parameters stay consistent.
            if (_ctx.UserId == 16394)//管理员
            {
                query = string.Format(format, WhereForAdmin);
            }
            else 
            {
                query = string.Format(format, WhereForCommonUser);
            }

            // DateTime.Now is captured once, at build time, and bound as @FCurDate.
            sqlParams = new List<SqlParam>();
            sqlParams.Add(new SqlParam("@FCurDate", KDDbType.DateTime, DateTime.Now));
            sqlParams.Add(new SqlParam("@FUserId", KDDbType.Int32, (int)_ctx.UserId));
            AddFilterParams(sqlParams);
        }

        private void BuildWindowInfoQuery(InformationCategory category, out string query, out List<SqlParam> sqlParams)
        {
            query = string.Empty;
            var format = string.Format(@"select top 2 
                FId, 
                FCloudInformationId,
                FStatus,
                FCategory, 
                FTitle, 
                FContent, 
                FImageUrl, 
                FLinkUrl, 
                FProductVersions,
                FIMAGEMOBILEURL,
                FRecipientId,
                FStartDate, 
                FEndDate, 
                FUpdateDate, 
                FSychroDate, 
                FImage 
            from {0} TI
            where 
                FCategory = @FCategory 
                and (FProductVersions = 'all' or FProductVersions like @FProductVersion)
                and ((FStatus = {1} and @FCurDate between FStartDate and FEndDate) or (FStatus = {2})) 
                and not exists(select 1 from {3} TIRC where TIRC.FInformationId = convert(varchar, TI.FId) and TIRC.FUserId=@FUserId ) 
                {{0}}
            order by FUpdateDate asc", 
                CommonService.INFO_TABLE, 
                (int)InformationStatus.InformationStatus_Enabled, 
                (int)InformationStatus.InformationStatus_Preset,
                CommonService.INFO_RECEIVERRECORD_TABLE);

            if (_ctx.UserId == 16394)//管理员
            {
                query = string.Format(format, WhereForAdmin);
            }
            else 
            {
                query = string.Format(format, WhereForCommonUser);
            }

            sqlParams = new List<SqlParam>();
            sqlParams.Add(new SqlParam("@FCategory", KDDbType.Int32, (int)category));
            sqlParams.Add(new SqlParam("@FCurDate", KDDbType.DateTime, DateTime.Now));
            sqlParams.Add(new SqlParam("@FUserId", KDDbType.Int32, (int)_ctx.UserId));
            AddFilterParams(sqlParams);
        }

        /// <summary>
        /// Returns up to number cards, pinned items first and each group newest first, and records
        /// the returned ids. onlyOnce selects the query that excludes items already in the receiver
        /// record table for this user; a selectedPath other than None adds an FPathSelected filter.
        /// </summary>
        public override List<CardInformation> QueryCardInformations(InformationCategory category, SelectedPath selectedPath, int number, bool onlyOnce = false)
        {
            var cardInfos = new List<CardInformation>();

            string query;
            List<SqlParam> sqlParams;

            // The template still holds one {0} slot, which is filled below twice with opposite
            // FIsTop filters; the same parameter list is reused for both reads.
            BuildInformationsQuery(category, number, onlyOnce, out query, out sqlParams, selectedPath);
            //1.优先读取置顶资讯
            var queryTop = string.Format(query, " and FIsTop = '1' ");
            CardInfoExecuteReader(cardInfos, queryTop, sqlParams);

            //2.若置顶资讯未取足量，取非置顶资讯补足
            var queryOther = string.Format(query, " and FIsTop <> '1' ");
            // This second read is also capped at number, so up to 2×number rows can be collected
            // before truncation.
            CardInfoExecuteReader(cardInfos, queryOther, sqlParams);

            //固定按更新时间倒序排序
            cardInfos = SortCardInformations(cardInfos);

            //初始添加时超过需取数量的截掉，不需要记录推送记录
            if (cardInfos.Count > number)
            {
                // Example with number=3: 2 pinned and 3 unpinned rows give 5 cards. After sorting,
                // the 2 pinned cards and the newest unpinned one are kept, and the 2 dropped cards
                // are not recorded.
                cardInfos = cardInfos.GetRange(0, number);
            }

            // Runs even when no cards were found, with an empty id list.
            CommonService.AsynRecordFirstPush(_ctx, _dbService, cardInfos.Select(i => i.Id).ToList(), Platform.InformationPlatform);

            return cardInfos;
        }

        /// <summary>
        /// Appends to the caller's list instead of replacing it, so the image check after the
        /// second read also revisits the cards from the first read. The dictionary keys make those
        /// repeats overwrite rather than duplicate.
        /// </summary>
        private void CardInfoExecuteReader(List<CardInformation> cardInfos, string query, List<SqlParam> sqlParams)
        {
            using (var reader = _dbService.ExecuteReader(_ctx, query, sqlParams))
            {
                while (reader.Read())
                {
                    var information = ReaderCardInformation(reader);
                    cardInfos.Add(information);
                }
            }
            //需要单独的线程获取图片(存在网络波动)
            AsynTryFixMissingImages(cardInfos);
        }

        /// <summary>
        /// Returns early when there are no cards or when the shared dictionary is empty after the
        /// check. Otherwise it queues a task that drains the dictionary, including any entries left
        /// by earlier calls.
        /// </summary>
        private void AsynTryFixMissingImages(List<CardInformation> cardInfos) 
        {
            if (cardInfos.Count < 1) 
            {
                return;
            }
            CheckInfosMissingImage(cardInfos);
            if (_missingImageUrls.Count < 1) 
            {
                return;
            }

            // The task loops until the dictionary is empty. Since this method runs after each card
            // read, several queued tasks may drain the same entries concurrently.
            MainWorker.QuequeTask(_ctx, () => 
            {
                while (_missingImageUrls.Count > 0) 
                {
                    // Another worker may have emptied the dictionary since the count was read.
                    var pair = _missingImageUrls.FirstOrDefault();
                    if (pair.Key == null)
                    {
                        break;
                    }
                    // The attempt is counted before downloading, so a failed or empty download
                    // still uses up one of the five tries checked by IsFixTooManyTimes.
                    FixImageOnce(pair.Key);

                    // Keys are split on '_': "mobileimage_42" gives ["mobileimage","42"], so 42 is
                    // the FID to update.
                    var tempIds = pair.Key.Split('_');

                    if (tempIds[0] == "image")
                    {
                        FixMissingImage(int.Parse(tempIds[1]), pair.Value);
                    }
                    else if (tempIds[0] == "mobileimage") 
                    {
                        FixMissingMobileImage(int.Parse(tempIds[1]), pair.Value);
                    }
                    // The entry is removed after the attempt whether or not an image was stored. A
                    // card still missing its image is queued again on a later read, until its
                    // counter reaches 5.
                    _missingImageUrls.TryRemove(pair.Key, out _);
                }
            }, (result) => 
            {
                // Task failures are only logged; the caller already has its cards.
                if (!result.Success && result.Exception != null) 
                {
                    Logger.Error("InformationPusher", "request image resource failed[when client get info].", result.Exception);
                }
            });
        }

        /// <summary>
        /// Downloads the URL as base64 and stores it in FImage of row FID. A blank result leaves
        /// the row unchanged, although the attempt was already counted.
        /// </summary>
        private void FixMissingImage(int infoId, string url)
        {
            var base64Image = HttpClient.GetImageBase64(url);
            if (string.IsNullOrWhiteSpace(base64Image))
            {
                return;
            }

            var updatesql = string.Format("update {0} set FImage = @FImage where FID = @FID", CommonService.INFO_TABLE);
            _dbService.Execute(_ctx, updatesql, new List<SqlParam>
            {
                new SqlParam("FImage", KDDbType.String, base64Image),
                new SqlParam("FID", KDDbType.Int32, infoId)
            });
        }

        /// <summary>
        /// Same as FixMissingImage, but writes the FIMAGEMOBILE column read into Base64ImageMobile
        /// for cards.
        /// </summary>
        private void FixMissingMobileImage(int infoId, string url)
        {
            var base64Image = HttpClient.GetImageBase64(url);
            if (string.IsNullOrWhiteSpace(base64Image))
            {
                return;
            }

            var updatesql = string.Format("update {0} set FIMAGEMOBILE = @FIMAGEMOBILE where FID = @FID", CommonService.INFO_TABLE);
            _dbService.Execute(_ctx, updatesql, new List<SqlParam>
            {
                new SqlParam("FIMAGEMOBILE", KDDbType.String, base64Image),
                new SqlParam("FID", KDDbType.Int32, infoId)
            });
        }

        /// <summary>
        /// Checks each card's desktop and mobile images separately, so one card can add up to two
        /// entries.
        /// </summary>
        private void CheckInfosMissingImage(List<CardInformation> cardInfos) 
        {
            cardInfos.ForEach(info => 
            {
                // Only a card that has a URL and no stored image needs fetching; a card with
                // neither is skipped.
                if (string.IsNullOrWhiteSpace(info.Base64Image) && !string.IsNullOrWhiteSpace(info.ImageUrl)) 
                {
                    var key = string.Format("image_{0}", info.Id);
                    if (!IsFixTooManyTimes(key)) 
                    {
                        _missingImageUrls[key] = info.ImageUrl;
                    }
                }

                if (string.IsNullOrWhiteSpace(info.Base64ImageMobile) && !string.IsNullOrWhiteSpace(info.ImageMobileUrl))
                {
                    var key = string.Format("mobileimage_{0}", info.Id);
                    if (!IsFixTooManyTimes(key))
                    {
                        _missingImageUrls[key] = info.ImageMobileUrl;
                    }
                }
            });
        }

        /// <summary>
        /// The counters live in one JSON object saved as a user parameter under
        /// INFO_IMAGE_FIX_TIMES with id -1, keyed like the dictionary. For example, {"image_42":5}
        /// blocks image_42, while {"image_42":4} still allows one more attempt; a missing key means
        /// no attempts yet.
        /// </summary>
        private bool IsFixTooManyTimes(string imageId)
        {
            // The parameter is reloaded for every key checked, so a card needing both images costs
            // two loads.
            var fixTimesJson = _upService.Load(_ctx, CommonService.INFO_IMAGE_FIX_TIMES, -1, "");
            var json = JSONObject.Parse(fixTimesJson);

            if (json.Keys.Contains(imageId) && int.Parse(json[imageId].ToString()) >= 5)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Read-modify-write of the shared counter JSON: a missing key starts at 1, otherwise the
        /// stored count is parsed and increased by one, and the whole object is then saved back.
        /// </summary>
        private void FixImageOnce(string imageId) 
        {
            var fixTimesJson = _upService.Load(_ctx, CommonService.INFO_IMAGE_FIX_TIMES, -1, "");

            var json = JSONObject.Parse(fixTimesJson);
            if (!json.Keys.Contains(imageId))
            {
                json[imageId] = 1;
            }
            else
            {
                json[imageId] = int.Parse(json[imageId].ToString()) + 1;
            }

            _upService.Save(_ctx, CommonService.INFO_IMAGE_FIX_TIMES, -1, json.ToString(), "", true);
        }

        /// <summary>
        /// Splits cards by IsTop == '1', orders each part by UpdateDate descending, and places the
        /// pinned part first. As a result, a newer unpinned card never precedes an older pinned
        /// one.
        /// </summary>
        private List<CardInformation> SortCardInformations(List<CardInformation> cardInfos)
        {
            var topCardInfos = new List<CardInformation>();
            var otherCardInfos = new List<CardInformation>();

            foreach (var info in cardInfos)
            {
                if (info.IsTop == '1')
                {
                    topCardInfos.Add(info);
                }
                else
                {
                    otherCardInfos.Add(info);
                }
            }

            //按时间倒序
            topCardInfos = topCardInfos.OrderByDescending(ti => ti.UpdateDate).ToList();
            otherCardInfos = otherCardInfos.OrderByDescending(oi => oi.UpdateDate).ToList();

            // Appending the unpinned cards after the pinned ones is what lets the caller's
            // GetRange keep pinned cards first.
            topCardInfos.AddRange(otherCardInfos);

            return topCardInfos;
        }

        /// <summary>
        /// Dispatches on onlyOnce. Both builders fill the same query and parameter list by ref and
        /// leave one {0} slot for the caller.
        /// </summary>
        private void BuildInformationsQuery(InformationCategory category, int number, bool onlyOnce, out string query, out List<SqlParam> sqlParams, SelectedPath selectedPath = SelectedPath.None)
        {
            query = string.Empty;
            sqlParams = new List<SqlParam>();

            if (onlyOnce)
            {
                BuildCardInformationQueryOnlyOnce(category, number, ref query, ref sqlParams, selectedPath);
                return;
            }

            BuildCardInformationQuery(category, number, ref query, ref sqlParams, selectedPath);
        }

        private void BuildCardInformationQueryOnlyOnce(InformationCategory category, int number, ref string query, ref List<SqlParam> sqlParams, SelectedPath selectedPath = SelectedPath.None)
        {
            var frontQuery = string.Empty;

            // With no path, the FPathSelected condition is left out. Otherwise the path's integer
            // value is inlined and matched as a substring of FPathSelected.
            if (selectedPath == SelectedPath.None)
            {
                frontQuery = string.Format(@" select top {0} 
                    FId, 
                    FCloudInformationId, 
                    FStatus, 
                    FIsTop, 
                    FCategory,
                    FTitle,
                    FContent,
                    FImageUrl, 
                    FImageMobileUrl, 
                    FLinkUrl, 
                    FProductVersions,
                    FRecipientId,
                    FStartDate, 
                    FEndDate,
                    FUpdateDate, 
                    FSychroDate, 
                    FImage, 
                    FImageMobile 
                from {1} TI 
                where 
                    FCategory = @FCategory 
                    and (FProductVersions = 'all' or FProductVersions like @FProductVersion)
                    and ((FStatus = {2} and @FCurDate between FStartDate and FEndDate) or (FStatus = {3})) --正上架、预置
                    and not exists(select 1 from {4} TIRC where TIRC.FInformationId = convert(varchar, TI.FId) and TIRC.FUserId=@FUserId ) --未推送过
                    {{0}}
                order by FUpdateDate desc ",
                    number,
                    CommonService.INFO_TABLE,
                    (int)InformationStatus.InformationStatus_Enabled,
                    (int)InformationStatus.InformationStatus_Preset,
                    CommonService.INFO_RECEIVERRECORD_TABLE);
            }
            else 
            {
                // Here {5} is the path, because {4} is already taken by the receiver record table.
                frontQuery = string.Format(@" select top {0} 
                    FId, 
                    FCloudInformationId, 
                    FStatus,
                    FIsTop, 
                    FCategory, 
                    FTitle, 
                    FContent, 
                    FImageUrl, 
                    FImageMobileUrl, 
                    FLinkUrl,
                    FProductVersions,
                    FRecipientId, 
                    FStartDate, 
                    FEndDate, 
                    FUpdateDate, 
                    FSychroDate, 
                    FImage, 
                    FImageMobile 
                from {1} TI 
                where 
                    FCategory = @FCategory 
                    and FPathSelected like '%{5}%'
                    and (FProductVersions = 'all' or FProductVersions like @FProductVersion)
                    and ((FStatus = {2} and @FCurDate between FStartDate and FEndDate) or (FStatus = {3})) --正上架、预置
                    and not exists(select 1 from {4} TIRC where TIRC.FInformationId = convert(varchar, TI.FId) and TIRC.FUserId=@FUserId ) --未推送过
                    {{0}}
                order by FUpdateDate desc ",
                    number,
                    CommonService.INFO_TABLE,
                    (int)InformationStatus.InformationStatus_Enabled,
                    (int)InformationStatus.InformationStatus_Preset,
                    CommonService.INFO_RECEIVERRECORD_TABLE,
                    (int)selectedPath);
            }

            // Uses the same admin test as AddFilterParams, keeping the fragment and the parameters
            // in step.
            if (_ctx.UserId == 16394)//管理员
            {
                query = string.Format(frontQuery, WhereForAdmin);
            }
            else 
            {
                query = string.Format(frontQuery, WhereForCommonUser);
            }

            // @FUserId is needed here only for the receiver record exclusion in this template.
            sqlParams.Add(new SqlParam("@FCategory", KDDbType.Int32, (int)category));
            sqlParams.Add(new SqlParam("@FCurDate", KDDbType.DateTime, DateTime.Now));
            sqlParams.Add(new SqlParam("@FUserId", KDDbType.Int32, (int)_ctx.UserId));
            AddFilterParams(sqlParams);
        }

        private void BuildCardInformationQuery(InformationCategory category, int number, ref string query, ref List<SqlParam> sqlParams, SelectedPath selectedPath = SelectedPath.None)
        {
            var frontQuery = string.Empty;

            if (selectedPath == SelectedPath.None)
            {
                frontQuery = string.Format(@" select top {0} 
                    FId,
                    FCloudInformationId,
                    FStatus, 
                    FIsTop, 
                    FCategory, 
                    FTitle,
                    FContent, 
                    FImageUrl, 
                    FImageMobileUrl,
                    FLinkUrl, 
                    FProductVersions,
                    FRecipientId,
                    FStartDate, 
                    FEndDate, 
                    FUpdateDate, 
                    FSychroDate, 
                    FImage, 
                    FImageMobile 
                from {1} TI
                where 
                    FCategory = @FCategory
                    and (FProductVersions = 'all' or FProductVersions like @FProductVersion)
                    and ((FStatus = {2} and @FCurDate between FStartDate and FEndDate) or (FStatus = {3})) --正上架、预置
                    {{0}}
                order by FUpdateDate desc ",
                    number,
                    CommonService.INFO_TABLE,
                    (int)InformationStatus.InformationStatus_Enabled,
                    (int)InformationStatus.InformationStatus_Preset);
            }
            else 
            {
                // Here {4} is the path, because this template takes no receiver record table
                // argument.
                frontQuery = string.Format(@" select top {0} 
                    FId, 
                    FCloudInformationId, 
                    FStatus, 
                    FIsTop, 
                    FCategory,
                    FTitle, 
                    FContent, 
                    FImageUrl, 
                    FImageMobileUrl, 
                    FLinkUrl, 
                    FProductVersions,
                    FRecipientId,
                    FStartDate, 
                    FEndDate, 
                    FUpdateDate, 
                    FSychroDate, 
                    FImage, 
                    FImageMobile 
                from {1} TI 
                where 
                    FCategory = @FCategory  
                    and FPathSelected like '%{4}%'
                    and (FProductVersions = 'all' or FProductVersions like @FProductVersion)
                    and ((FStatus = {2} and @FCurDate between FStartDate and FEndDate) or (FStatus = {3})) --正上架、预置
                    {{0}}
                order by FUpdateDate desc ", 
                        number,
                        CommonService.INFO_TABLE, 
                        (int)InformationStatus.InformationStatus_Enabled, 
                        (int)InformationStatus.InformationStatus_Preset,
                        (int)selectedPath);
            }

            if (_ctx.UserId == 16394)//管理员
            {
                query = string.Format(frontQuery, WhereForAdmin);
            }
            else 
            {
                query = string.Format(frontQuery, WhereForCommonUser);
            }

            // Binds only what this template and the recipient fragment use: @FCategory, @FCurDate,
            // and the parameters from AddFilterParams.
            sqlParams.Add(new SqlParam("@FCategory", KDDbType.Int32, (int)category));
            sqlParams.Add(new SqlParam("@FCurDate", KDDbType.DateTime, DateTime.Now));
            AddFilterParams(sqlParams);
        }

        /// <summary>
        /// Maps one row into an Information without any image body, expecting the FIMAGEMOBILEURL
        /// column in the reader.
        /// </summary>
        private Information ReaderInformation(IDataReader reader)
        {
            return new Information()
            {
                Id = reader["FId"].ToString(),
                CloudInformationId = Convert.ToInt32(reader["FCloudInformationId"].ToString()),
                Status = Convert.ToInt32(reader["FStatus"].ToString()),
                Category = Convert.ToInt32(reader["FCategory"].ToString()),
                Title = reader["FTitle"].ToString(),
                Content = reader["FContent"].ToString(),
                ImageUrl = reader["FImageUrl"].ToString(),
                ImageMobileUrl = reader["FIMAGEMOBILEURL"].ToString(),
                LinkUrl = reader["FLinkUrl"].ToString(),
                RecipientId = Convert.ToInt32(reader["FRecipientId"].ToString()),
                StartDate = Convert.ToDateTime(reader["FStartDate"].ToString()),
                EndDate = Convert.ToDateTime(reader["FEndDate"].ToString()),
                UpdateDate = Convert.ToDateTime(reader["FUpdateDate"].ToString()),
                SychroDate = Convert.ToDateTime(reader["FSychroDate"].ToString()),                
            };
        }

        /// <summary>
        /// Numeric and date columns pass through ToString and then Convert, so a DBNull in them
        /// becomes an empty string and Convert throws. FImage is copied into Base64Image; no mobile
        /// image body is read for the window.
        /// </summary>
        private MessageWindowInformation ReaderMWInformation(IDataReader reader)
        {
            return new MessageWindowInformation()
            {
                Id = reader["FId"].ToString(),
                CloudInformationId = Convert.ToInt32(reader["FCloudInformationId"].ToString()),
                Status = Convert.ToInt32(reader["FStatus"].ToString()),
                Category = Convert.ToInt32(reader["FCategory"].ToString()),
                Title = reader["FTitle"].ToString(),
                Content = reader["FContent"].ToString(),
                ImageUrl = reader["FImageUrl"].ToString(),
                ImageMobileUrl = reader["FIMAGEMOBILEURL"].ToString(),
                LinkUrl = reader["FLinkUrl"].ToString(),
                RecipientId = Convert.ToInt32(reader["FRecipientId"].ToString()),
                StartDate = Convert.ToDateTime(reader["FStartDate"].ToString()),
                EndDate = Convert.ToDateTime(reader["FEndDate"].ToString()),
                UpdateDate = Convert.ToDateTime(reader["FUpdateDate"].ToString()),
                SychroDate = Convert.ToDateTime(reader["FSychroDate"].ToString()),
                Base64Image = reader["FImage"].ToString(),
            };
        }

        /// <summary>
        /// Card rows also carry FIsTop and FImageMobile. FIsTop must be a one-character string for
        /// Convert.ToChar, and its value decides the pinned grouping in SortCardInformations. An
        /// empty FImage or FImageMobile marks the card for download in CheckInfosMissingImage.
        /// </summary>
        private CardInformation ReaderCardInformation(IDataReader reader)
        {
            return new CardInformation()
            {
                Id = reader["FId"].ToString(),
                CloudInformationId = Convert.ToInt32(reader["FCloudInformationId"].ToString()),
                Status = Convert.ToInt32(reader["FStatus"].ToString()),
                IsTop = Convert.ToChar(reader["FIsTop"].ToString()),
                Category = Convert.ToInt32(reader["FCategory"].ToString()),
                Title = reader["FTitle"].ToString(),
                Content = reader["FContent"].ToString(),
                ImageUrl = reader["FImageUrl"].ToString(),
                ImageMobileUrl = reader["FIMAGEMOBILEURL"].ToString(),
                LinkUrl = reader["FLinkUrl"].ToString(),
                RecipientId = Convert.ToInt32(reader["FRecipientId"].ToString()),
                StartDate = Convert.ToDateTime(reader["FStartDate"].ToString()),
                EndDate = Convert.ToDateTime(reader["FEndDate"].ToString()),
                UpdateDate = Convert.ToDateTime(reader["FUpdateDate"].ToString()),
                SychroDate = Convert.ToDateTime(reader["FSychroDate"].ToString()),
                Base64Image = reader["FImage"].ToString(),
                Base64ImageMobile = reader["FImageMobile"].ToString()
            };
        }
    }
}
