/*
 * Runs a background timer that copies information items and recipient definitions from a cloud
 * service into local database tables, for every database that has called Start. Start stores each
 * database context in a static dictionary keyed by DBId and creates one shared timer on the first
 * call. Each tick handles the contexts one at a time. For each one, it first sends an MD5 verify
 * code of the active local items to ask whether anything changed. Only then does it fetch the full
 * data, built from the local ids and update times. Synchro applies the result in a fixed order:
 * demote listed items, upsert cloud items, re-list reserved items, then upsert recipients with
 * their receiver or rejecter users.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Kingdee.BOS.App.InformationCenter.Utils;
using Kingdee.BOS.BusinessEntity.InformationCenter;
using Kingdee.BOS.BusinessEntity.InformationCenter.InformationPlatform;
using Kingdee.BOS.BusinessEntity.InformationCenter.InformationPlatform.Dto;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Newtonsoft.Json;

namespace Kingdee.BOS.App.InformationCenter.InformationPlatform
{
    /// <summary>
    /// 中心信息牌-资讯同步类
    /// </summary>
    internal class InformationSynchro
    {
        /// <summary>
        /// Created once in Start and kept in this field, which the static singleton holds, so the
        /// timer stays referenced and keeps firing.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// The single shared instance, set only by CreateInstance.
        /// </summary>
        private static InformationSynchro _instance;
        /// <summary>
        /// Set to true after the timer is created. Start checks it twice (with startRollLock taken
        /// between the checks), so at most one timer exists in the process.
        /// </summary>
        private static bool _hasStarted = false;
        /// <summary>
        /// Databases to sync, keyed by DBId. Nothing in this class removes entries, so each
        /// database that calls Start stays in every later tick.
        /// </summary>
        private static ConcurrentDictionary<string, Context> _ctxs = new ConcurrentDictionary<string, Context>();
        /// <summary>
        /// Guards creation of _instance in CreateInstance.
        /// </summary>
        private static readonly object syncLock = new object();
        /// <summary>
        /// Guards timer creation in Start. It is separate from syncLock, so starting the timer and
        /// creating the instance don't block each other.
        /// </summary>
        private static readonly object startRollLock = new object();

        /// <summary>
        /// Resolved once when the singleton is constructed, and used for every query and update on
        /// all contexts.
        /// </summary>
        private IDBService _dbService = ServiceHelper.GetService<IDBService>();

        public static InformationSynchro CreateInstance()
        {
            // Double-checked creation: the outer test skips the lock once the instance exists. The
            // inner test stops a second thread that waited on the lock from building another
            // instance.
            if (_instance == null)
            {
                lock (syncLock)
                {
                    if (_instance == null)
                    {
                        _instance = new InformationSynchro();
                    }
                }
            }

            return _instance;
        }

        /// <summary>
        /// 执行定时任务
        /// </summary>
        public void Start(Context ctx)
        {
            // Only the first Start for a DBId stores its context and resets the image fix
            // parameter. Later calls with the same DBId keep the context stored first.
            if (!_ctxs.Keys.Contains(ctx.DBId))
            {
                _ctxs.TryAdd(ctx.DBId, ctx);

                // Runs once per database per process, when that database is first registered.
                InitImageFixFailedTimes(ctx);
            }

            if (!_hasStarted)
            {
                lock (startRollLock)
                {
                    if (!_hasStarted)
                    {
                        // Credentials are packed once here and handed to every timer callback as
                        // its state object.
                        var state = new SynchroInformationState()
                        {
                            AppId = CommonService.APP_ID,
                            AppSecret = CommonService.APP_SECRET,
                            Salt = CommonService.SALT
                        };
                        // Both intervals are in minutes and are converted to milliseconds. For
                        // example, a value of 5 gives 5*1000*60 = 300000 ms. Timer callbacks run
                        // on thread pool threads without waiting for each other, so a tick longer
                        // than the period can overlap the next one.
                        _timer = new Timer(SynchroEveryInformation, state,
                            CommonService.START_INTERVAL * 1000 * 60, CommonService.SYNCHRO_INTERVAL * 1000 * 60);

                        _hasStarted = true;

                        LogHelper.WriteDebugLog("Start Synchro Cloud Information");
                    }
                }
            }
        }

        /// <summary>
        /// 执行同步操作
        /// </summary>
        /// <param name="obj"></param>
        private void SynchroEveryInformation(object obj)
        {
            try
            {
                // DateTime.Hour ranges from 0 to 23, so ticks are skipped when the local hour is 0
                // through 7. Syncing therefore happens from 08:00 to 23:59.
                if (DateTime.Now.Hour > 23 || DateTime.Now.Hour < 8)
                {
                    return;
                }

                // Returns early until at least one database has called Start.
                if (_ctxs == null || _ctxs.Count < 1)
                {
                    return;
                }

                // The state object is the SynchroInformationState built in Start. Any other object
                // ends the tick.
                if (!(obj is SynchroInformationState state))
                {
                    return;
                }

                // Copies the values into a list, so the tick works on a fixed set even if Start
                // adds databases while it runs.
                var ctxs = _ctxs.Values.ToList();
                for (var i = 0; i < ctxs.Count; i++)
                {
                    var ctx = ctxs[i];
                    // Failures are caught per database, so one database that throws is logged and
                    // the loop moves on to the next.
                    try
                    {
                        // A database without a product instance code is skipped entirely. The same
                        // code is sent again in both cloud requests.
                        var prodInstCode = CommonService.GetProdInstCode(ctx);

                        if (string.IsNullOrWhiteSpace(prodInstCode))
                        {
                            continue;
                        }

                        // The cheap verify call comes first. The full fetch, which sends the local
                        // item and recipient lists, runs only when the verify call says something
                        // changed or the call failed.
                        if (IsInformationUpdated(ctx, state))
                        {
                            var data = GetSynchroInformationData(ctx, state);
                            // Null means the fetch did not return code 200, so nothing local is
                            // touched for this database on this tick.
                            if (data == null)
                            {
                                continue;
                            }

                            Synchro(ctx, data);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("BAS - InformationSynchro", "SynchroEveryInformation Failed", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the per-database loop, so the exception never
                // escapes the timer callback.
                Logger.Error("BAS - InformationSynchro", "SynchroEveryInformation Failed", ex);
            }
        }

        /// <summary>
        /// 初始化图片修复失败次数
        /// </summary>
        /// <param name="ctx"></param>
        private void InitImageFixFailedTimes(Context ctx)
        {
            // Saves the text of a new, empty JSONObject under INFO_IMAGE_FIX_TIMES for this
            // context, replacing the value stored before.
            var parameterService = ServiceHelper.GetService<IUserParameterService>();

            var param = new JSONObject();

            parameterService.Save(ctx, CommonService.INFO_IMAGE_FIX_TIMES, -1, param.ToString(), "", true);
        }

        /// <summary>
        /// 查询当前已下载资讯的云平台资讯标识和更新时间
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private Dictionary<int, string> QueryCurrentInformation(Context ctx)
        {
            // Maps each cloud id to its update time, but only for rows with FStatus 1. The cloud
            // service receives it as currentInfo.
            var cloudInformations = new Dictionary<int, string>();

            var sql = $" select FCloudInformationId, FUpdateDate from {CommonService.INFO_TABLE} " +
                      " where FStatus = 1 ";
            using (var reader = _dbService.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    // Uses the indexer rather than Add, so duplicate cloud ids keep the last row
                    // read instead of throwing. The format drops fractional seconds.
                    cloudInformations[Convert.ToInt32(reader["FCloudInformationId"])] =
                        Convert.ToDateTime(reader["FUpdateDate"]).ToString("yyyy-MM-dd HH:mm:ss");
                }
            }

            return cloudInformations;
        }

        /// <summary>
        /// 查询当前已下载资讯的接收方标识和同步时间
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private Dictionary<int, string> QueryCurrentRecipient(Context ctx)
        {
            // Collects every recipient that is referenced by at least one item in status 1 or 3,
            // keyed by FID with its update time formatted to whole seconds.
            var recipients = new Dictionary<int, string>();

            var sql = $" select FID, FUpdateTime from {CommonService.INFO_RECIPIENT_TABLE} Ta " +
                      $" where exists(select 1 from {CommonService.INFO_TABLE} Tb " +
                      "              where (FStatus = 1 or FStatus = 3) and Tb.FRecipientId = Ta.FId ) ";
            using (var reader = _dbService.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    recipients[Convert.ToInt32(reader["FID"])] =
                        Convert.ToDateTime(reader["FUpdateTime"]).ToString("yyyy-MM-dd HH:mm:ss");
                }
            }

            return recipients;
        }

        /// <summary>
        /// 获取当前资讯的校验代码
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private string GetCurrentVerifyCode(Context ctx)
        {
            // The verify code covers only items in status 1 or 3 whose start and end dates include
            // the database's current time. Rows are ordered by update date, newest first.
            var sql = $" select FCloudInformationId, FUpdateDate from {CommonService.INFO_TABLE} " +
                      " where (FStatus = 1 or FStatus = 3) and getdate() between FSTARTDATE and FENDDATE " +
                      " order by FUPDATEDATE desc ";
            var verifyVals = new List<string>();
            using (var reader = _dbService.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    // Each row becomes "ciid:<cloud id>;ciud:<update time>". For example, two rows
                    // with ids 12 and 7 give "ciid:12;ciud:…,ciid:7;ciud:…" after the join.
                    verifyVals.Add(
                        $"ciid:{reader["FCloudInformationId"].ToString()};ciud:{Convert.ToDateTime(reader["FUpdateDate"]).ToString("yyyy-MM-dd HH:mm:ss")}");
                }
            }

            // The joined text is serialized as a JSON string literal (quoted and escaped) before
            // hashing. Changing the format, order or serialization changes the code the cloud
            // compares against.
            return MD5Compute.GetMD5String(JsonConvert.SerializeObject(string.Join(",", verifyVals)));
        }

        /// <summary>
        /// 检查是否有可用资讯待更新
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        private bool IsInformationUpdated(Context ctx, SynchroInformationState state)
        {
            var url = $"{KDConfiguration.Current.AdvertisementUrl}/infos/verify/modification";

            var param = new JSONObject();
            param["appId"] = state.AppId;
            // Builds "<secret>{<salt>}" and sends it as a lower-case MD5. For example, secret
            // "abc" with salt "s" hashes "abc{s}". The same scheme is used by
            // GetSynchroInformationData.
            param["appSecret"] = MD5Compute.GetMD5String($"{state.AppSecret}{{{state.Salt}}}").ToLower();
            param["prodInstCode"] = CommonService.GetProdInstCode(ctx);
            param["verifyCode"] = GetCurrentVerifyCode(ctx);

            var agent = new InformationAgent();
            var response = agent.GetInformations(url, param);
            // Any non-200 response counts as "updated", so a failed verify still leads to a full
            // fetch. Data is parsed as a boolean only on 200; text that isn't a boolean throws to
            // the per-database catch.
            if (response.Code != 200 || Convert.ToBoolean(response.Data))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 调用云平台接口获取资讯和接收方数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        private SynchroInformationData GetSynchroInformationData(Context ctx, SynchroInformationState state)
        {
            // The request carries the local state (current items and recipients) along with the
            // product version, so the cloud can decide what to return.
            var url = $"{KDConfiguration.Current.AdvertisementUrl}/infos/v2";

            var param = new JSONObject();
            param["appId"] = state.AppId;
            param["appSecret"] = MD5Compute.GetMD5String($"{state.AppSecret}{{{state.Salt}}}").ToLower();
            param["productVersion"] =
                ServiceHelper.GetService<IDataCenterService>().GetProductVersion(ctx);
            param["prodInstCode"] = CommonService.GetProdInstCode(ctx);
            param["currentInfo"] = QueryCurrentInformation(ctx);
            param["currentRecipient"] = QueryCurrentRecipient(ctx);

            var agent = new InformationAgent();
            var response = agent.GetInformations(url, param);

            if (response.Code == 200) // 请求成功
            {
                // A body that doesn't deserialize throws to the per-database catch in
                // SynchroEveryInformation.
                return JsonConvert.DeserializeObject<SynchroInformationData>(response.Data);
            }

            return null;
        }

        /// <summary>
        /// 将资讯和接收方同步至本地
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="data"></param>
        private void Synchro(Context ctx, SynchroInformationData data)
        {
            // When the cloud reports no update, all four steps below are skipped and local rows
            // keep their current status.
            if (!data.IsUpdated)
            {
                LogHelper.WriteDebugLog("Do Not Need To Synchro: Cloud Information Data From Online Is Not Updated!");
                return;
            }

            // 1.
            RemoveInformation(ctx);

            // 2.
            if (data.CloudInformations != null && data.CloudInformations.Count > 0)
            {
                LogHelper.WriteDebugLog("Start To Synchro CloudInformations!");
                SynchroCloudInformations(ctx, data.CloudInformations);
            }

            // 3.
            PutawayReservedInfos(ctx, data.ReservedInfoIds);

            // 4.
            if (data.Recipients != null && data.Recipients.Count > 0)
            {
                LogHelper.WriteDebugLog("Start To Synchro Recipients!");
                SynchroRecipients(ctx, data.Recipients);
            }
        }

        /// <summary>
        /// 同步当前的云平台资讯到本地
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="infos"></param>
        private void SynchroCloudInformations(Context ctx, List<Information> infos)
        {
            // Items are synced in list order. An exception from one item (an image download or a
            // SQL error) stops the remaining items and skips the recipient step for this database.
            for (var i = 0; i < infos.Count; i++)
            {
                SynchroCloudInformation(ctx, infos[i]);
                LogHelper.WriteDebugLog($"Synchro CloudInformations {i + 1} Succeed!");
            }
        }

        /// <summary>
        /// 将本地处于预上架中的资讯置为已上架状态
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="reservedInfoIds"></param>
        private void PutawayReservedInfos(Context ctx, List<int> reservedInfoIds)
        {
            // Null or empty lists do nothing. The ids are ints joined into the IN list, so [4, 9]
            // becomes "in (4, 9)". Only rows still at status 2 are switched back to 1.
            if (reservedInfoIds != null && reservedInfoIds.Count > 0)
            {
                LogHelper.WriteDebugLog($"Putaway Reserved Informations Start! ");

                var sql = $" update {CommonService.INFO_TABLE} set FStatus = 1 " +
                          $" where FCloudInformationId in ({string.Join(", ", reservedInfoIds)}) and FStatus = 2";
                _dbService.Execute(ctx, sql);

                LogHelper.WriteDebugLog($"Putaway Reserved Informations Succeed(total:{reservedInfoIds.Count})! ");
            }
        }

        /// <summary>
        /// 将当前不在资讯列表中资讯清除
        /// </summary>
        /// <param name="ctx"></param>
        private void RemoveInformation(Context ctx)
        {
            // Demotes listed items with FID above 6 to status 2. Synchro then re-lists the ones
            // the cloud still wants.
            var sql = $" update {CommonService.INFO_TABLE} set FStatus = 2 " +
                      " where FStatus = 1 and FID > 6 ";
            _dbService.Execute(ctx, sql);
        }

        /// <summary>
        /// 同步云平台资讯到本地
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="info"></param>
        private void SynchroCloudInformation(Context ctx, Information info)
        {
            // Update first, then insert: the update matches on FCloudInformationId, and only when
            // it touches no rows is a new local row inserted with a fresh FID. If several local
            // rows share a cloud id, all of them are updated.
            var updateRows = UpdateCloudInformation(ctx, info);
            if (updateRows < 1)
            {
                InsertCloudInformation(ctx, info);
            }
        }

        /// <summary>
        /// Both images are downloaded and converted to base64 while the parameters are built, so
        /// each item costs two HTTP calls even on the update path. A null ProductVersions is stored
        /// as "all".
        /// </summary>
        private List<SqlParam> BuildUpdateSqlParams(Information info)
        {
            return new List<SqlParam>() {
                    new SqlParam("@FStatus", KDDbType.Int32, info.Status),
                    new SqlParam("@FIsTop", KDDbType.AnsiString, info.IsTop),
                    new SqlParam("@FCategory", KDDbType.Int32, info.Category),
                    new SqlParam("@FTitle", KDDbType.String, info.Title),
                    new SqlParam("@FContent", KDDbType.String, info.Content),
                    new SqlParam("@FLinkUrl", KDDbType.String, info.LinkUrl),
                    new SqlParam("@FImageUrl", KDDbType.String, info.ImageUrl),
                    new SqlParam("@FIMAGEMOBILEURL", KDDbType.String, info.ImageMobileUrl),
                    new SqlParam("@FPATHSELECTED", KDDbType.String, info.PathSelected),
                    new SqlParam("@FProductVersions", KDDbType.AnsiString, info.ProductVersions ?? "all"),
                    new SqlParam("@FRecipientId", KDDbType.Int32, info.RecipientId),
                    new SqlParam("@FStartDate", KDDbType.DateTime, info.StartDate),
                    new SqlParam("@FEndDate", KDDbType.DateTime, info.EndDate),
                    new SqlParam("@FUpdateDate", KDDbType.DateTime, info.UpdateDate),
                    new SqlParam("@FSychroDate", KDDbType.DateTime, DateTime.Now),
                    new SqlParam("@FImage", KDDbType.String, HttpClient.GetImageBase64(info.ImageUrl)),
                    new SqlParam("@FIMAGEMOBILE", KDDbType.String, HttpClient.GetImageBase64(info.ImageMobileUrl)),
                    new SqlParam("@FCloudInformationId", KDDbType.Int32, info.CloudInformationId),
                };
        }

        /// <summary>
        /// 更新云平台资讯至本地
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        private int UpdateCloudInformation(Context ctx, Information info)
        {
            var sql = $" update {CommonService.INFO_TABLE} set \r\n" +
                      "                FStatus = @FStatus, \r\n" +
                      "                FIsTop = @FIsTop, \r\n" +
                      "                FCategory = @FCategory, \r\n" +
                      "                FTitle = @FTitle, \r\n" +
                      "                FContent = @FContent, \r\n" +
                      "                FLinkUrl = @FLinkUrl, \r\n" +
                      "                FImageUrl = @FImageUrl, \r\n" +
                      "                FIMAGEMOBILEURL = @FIMAGEMOBILEURL, \r\n" +
                      "                FPATHSELECTED = @FPATHSELECTED, \r\n" +
                      "                FProductVersions = @FProductVersions,\r\n" +
                      "                FRecipientId = @FRecipientId, \r\n" +
                      "                FStartDate = @FStartDate, \r\n" +
                      "                FEndDate = @FEndDate, \r\n" +
                      "                FUpdateDate = @FUpdateDate, \r\n" +
                      "                FSychroDate = @FSychroDate, \r\n" +
                      "                FImage = @FImage, \r\n" +
                      "                FIMAGEMOBILE = @FIMAGEMOBILE \r\n" +
                      "            where \r\n" +
                      "                FCloudInformationId = @FCloudInformationId ";
            return _dbService.Execute(ctx, sql, BuildUpdateSqlParams(info));
        }

        /// <summary>
        /// Takes one new FID from the INFO_TABLE sequence on each call. It is only reached from the
        /// insert path, so updates don't consume ids.
        /// </summary>
        private List<SqlParam> BuildInsertSqlParams(Context ctx, Information info)
        {
            var id = _dbService.GetSequenceInt32(ctx, CommonService.INFO_TABLE, 1).First();
            return new List<SqlParam>() {
                    new SqlParam("@FID", KDDbType.Int32, id),
                    new SqlParam("@FCloudInformationId", KDDbType.Int32, info.CloudInformationId),
                    new SqlParam("@FStatus", KDDbType.Int32, info.Status),
                    new SqlParam("@FIsTop", KDDbType.AnsiString, info.IsTop),
                    new SqlParam("@FCategory", KDDbType.Int32, info.Category),
                    new SqlParam("@FTitle", KDDbType.String, info.Title),
                    new SqlParam("@FContent", KDDbType.String, info.Content),
                    new SqlParam("@FImageUrl", KDDbType.String, info.ImageUrl),
                    new SqlParam("@FIMAGEMOBILEURL", KDDbType.String, info.ImageMobileUrl),
                    new SqlParam("@FPATHSELECTED", KDDbType.String, info.PathSelected),
                    new SqlParam("@FLinkUrl", KDDbType.String, info.LinkUrl),
                    new SqlParam("@FProductVersions", KDDbType.AnsiString, info.ProductVersions ?? "all"),
                    new SqlParam("@FRecipientId", KDDbType.Int32, info.RecipientId),
                    new SqlParam("@FStartDate", KDDbType.DateTime, info.StartDate),
                    new SqlParam("@FEndDate", KDDbType.DateTime, info.EndDate),
                    new SqlParam("@FUpdateDate", KDDbType.DateTime, info.UpdateDate),
                    new SqlParam("@FSychroDate", KDDbType.DateTime, DateTime.Now),
                    new SqlParam("@FImage", KDDbType.String, HttpClient.GetImageBase64(info.ImageUrl)),
                    new SqlParam("@FIMAGEMOBILE", KDDbType.String, HttpClient.GetImageBase64(info.ImageMobileUrl)),
                };
        }

        /// <summary>
        /// 新增云平台资讯至本地
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        private int InsertCloudInformation(Context ctx, Information info)
        {
            // Column values come from BuildInsertSqlParams, which gives the same values as the
            // update path plus the new FID.
            var sql =
                $" insert into {CommonService.INFO_TABLE}(FId, FCloudInformationId, FStatus, FIsTop, FCategory, FTitle, FContent, FImageUrl, FIMAGEMOBILEURL, FPATHSELECTED, FLinkUrl, FProductVersions, FRecipientId, FStartDate, FEndDate, FUpdateDate, FSychroDate, FImage, FIMAGEMOBILE)" +
                $" values(@FId, @FCloudInformationId, @FStatus, @FIsTop, @FCategory, @FTitle, @FContent, @FImageUrl, @FIMAGEMOBILEURL, @FPATHSELECTED, @FLinkUrl, @FProductVersions, @FRecipientId, @FStartDate, @FEndDate, @FUpdateDate, @FSychroDate, @FImage, @FIMAGEMOBILE) ";
            return _dbService.Execute(ctx, sql, BuildInsertSqlParams(ctx, info));
        }

        /// <summary>
        /// 同步接收方至本地
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="sourceRecs"></param>
        private void SynchroRecipients(Context ctx, List<SourceRecipient> sourceRecs)
        {
            // Recipients are synced in order. A throw stops the rest, and the per-database catch
            // logs it.
            for (var i = 0; i < sourceRecs.Count; i++)
            {
                SynchroRecipient(ctx, sourceRecs[i]);
                LogHelper.WriteDebugLog($"Synchro Recipients {i + 1} Succeed!");
            }
        }

        /// <summary>
        /// 同步接收方至本地
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="sourceRec"></param>
        private void SynchroRecipient(Context ctx, SourceRecipient sourceRec)
        {
            // 1.
            var sql = $" select FID, FName, FHasAdmin, FIsAll, FUpdateTime, FSychroTime " +
                      $" FROM {CommonService.INFO_RECIPIENT_TABLE} " +
                      $" where FID= @FID ";
            // Stays null when no local row has this FID, which selects the insert path. If several
            // rows matched, the last row read would win.
            Recipient recipient = null;
            using (var reader = _dbService.ExecuteReader(ctx, sql,
                new List<SqlParam>() { new SqlParam("@FID", KDDbType.Int32, sourceRec.ID), }))
            {
                while (reader.Read())
                {
                    recipient = new Recipient();
                    recipient.ID = Convert.ToInt32(reader["FID"].ToString());
                    recipient.Name = reader["FName"].ToString();
                    // The flag columns hold '0' or '1'. Any character other than '0' reads as
                    // true.
                    recipient.IsAll = '0' != Convert.ToChar(reader["FIsAll"]);
                    recipient.HasAdmin = '0' != Convert.ToChar(reader["FHasAdmin"]);
                    recipient.UpdateTime = Convert.ToDateTime(reader["FUpdateTime"]);
                    recipient.SychroTime = Convert.ToDateTime(reader["FSychroTime"]);
                }
            }

            // 2.
            if (recipient != null && recipient.UpdateTime == sourceRec.UpdateTime)
            {
                return;
            }

            var updateHeaderSql = string.Empty;
            var paramz = new List<SqlParam>();
            var deleteDetailSql = string.Empty;
            var insertDetailSql = string.Empty;
            DataTable recipientUserDataTable = null;
            // Reaching here with a non-null recipient means the times differ, so exactly one of
            // the two branches sets updateHeaderSql.
            if (recipient == null) // INSERT
            {
                updateHeaderSql =
                    $" insert into {CommonService.INFO_RECIPIENT_TABLE}(FID, FName, FHasAdmin, FIsAll, FUpdateTime, FSychroTime) values(@FID, @FName, @FHasAdmin, @FIsAll, @FUpdateTime, @FSychroTime) ";
                // On insert, @FID is added before the shared parameters. On update it is added
                // after them (see below), so paramz always holds it exactly once.
                paramz.Add(new SqlParam("@FID", KDDbType.Int32, sourceRec.ID));
            }
            else if (recipient.UpdateTime != sourceRec.UpdateTime) // UPDATE
            {
                updateHeaderSql =
                    $" update {CommonService.INFO_RECIPIENT_TABLE} set FName = @FName, FHasAdmin = @FHasAdmin, FIsAll = @FIsAll, FUpdateTime = @FUpdateTime, FSychroTime = @FSychroTime where FID = @FID ";
            }

            // These parameters are shared by the insert and update statements, and are named to
            // match both.
            paramz.Add(new SqlParam("@FName", KDDbType.String, sourceRec.Name));
            paramz.Add(new SqlParam("@FHasAdmin", KDDbType.AnsiString, sourceRec.HasAdmin ? "1" : "0"));
            paramz.Add(new SqlParam("@FIsAll", KDDbType.AnsiString, sourceRec.IsAll ? "1" : "0"));
            paramz.Add(new SqlParam("@FUpdateTime", KDDbType.DateTime, sourceRec.UpdateTime));
            paramz.Add(new SqlParam("@FSychroTime", KDDbType.DateTime, DateTime.Now));
            if (recipient != null && recipient.UpdateTime != sourceRec.UpdateTime)
            {
                paramz.Add(new SqlParam("@FID", KDDbType.Int32, sourceRec.ID));
            }

            // When IsAll is true, no detail statements are built, so receiver and rejecter rows
            // already stored for this FID stay as they are.
            if (!sourceRec.IsAll)
            {
                // Receivers take precedence: rejecters are stored only when the receiver list is
                // empty. Both detail tables are cleared first, so a list that changed or emptied
                // leaves no stale users behind, and only one of them is filled again.
                deleteDetailSql =
                    $" delete from {CommonService.INFO_RECIPIENT_RECEIVER_TABLE} where FID = @FID; delete from {CommonService.INFO_RECIPIENT_REJECTER_TABLE} where FID = @FID ";
                // Receivers must not be null, and Rejecters must not be null when Receivers is
                // empty; otherwise Count throws and this database's sync stops.
                if (sourceRec.Receivers.Count > 0)
                {
                    insertDetailSql =
                        $" insert into {CommonService.INFO_RECIPIENT_RECEIVER_TABLE}(FDETAILID, FID, FKDPASSPORTID) values(@FDETAILID, @FID, @FKDPASSPORTID) ";

                    recipientUserDataTable =
                        BuildRecipientUserDataTable(CommonService.INFO_RECIPIENT_RECEIVER_TABLE);
                    // Reserves one detail id per receiver, so the id list and the user list have
                    // the same length, as LoadRecipientUserDataTable expects.
                    var detailIds = _dbService.GetSequenceInt64(ctx,
                        CommonService.INFO_RECIPIENT_RECEIVER_TABLE, sourceRec.Receivers.Count);
                    recipientUserDataTable = LoadRecipientUserDataTable(recipientUserDataTable, sourceRec.ID,
                        detailIds.ToList(), sourceRec.Receivers);
                }
                else if (sourceRec.Rejecters.Count > 0)
                {
                    insertDetailSql =
                        $" insert into {CommonService.INFO_RECIPIENT_REJECTER_TABLE}(FDETAILID, FID, FKDPASSPORTID) values(@FDETAILID, @FID, @FKDPASSPORTID) ";

                    recipientUserDataTable =
                        BuildRecipientUserDataTable(CommonService.INFO_RECIPIENT_REJECTER_TABLE);
                    // Same as the receiver branch: one sequence id per rejecter, written to the
                    // rejecter table.
                    var detailIds = _dbService.GetSequenceInt64(ctx,
                        CommonService.INFO_RECIPIENT_REJECTER_TABLE, sourceRec.Rejecters.Count);
                    recipientUserDataTable = LoadRecipientUserDataTable(recipientUserDataTable, sourceRec.ID,
                        detailIds.ToList(), sourceRec.Rejecters);
                }
            }

            // Order: header first, then the detail delete, then the bulk insert. The delete runs
            // even when both lists are empty, which clears this recipient's users.
            if (!string.IsNullOrWhiteSpace(updateHeaderSql))
            {
                _dbService.Execute(ctx, updateHeaderSql, paramz);
            }

            if (!string.IsNullOrWhiteSpace(deleteDetailSql))
            {
                _dbService.Execute(ctx, deleteDetailSql,
                    new List<SqlParam>() { new SqlParam("@FID", KDDbType.Int32, sourceRec.ID), });
            }

            if (!string.IsNullOrWhiteSpace(insertDetailSql))
            {
                // The DataTable's column names match the insert parameter names (FDETAILID, FID,
                // FKDPASSPORTID).
                _dbService.BulkInserts(ctx, insertDetailSql, string.Empty, recipientUserDataTable);
            }
        }

        /// <summary>
        /// Schema for the bulk insert: an Int64 detail id, an Int32 recipient FID and a string user
        /// id. The column names must match the parameters in insertDetailSql.
        /// </summary>
        private DataTable BuildRecipientUserDataTable(string tableName)
        {
            var dataTable = new DataTable(tableName);

            var col = new DataColumn();
            col.DataType = Type.GetType("System.Int64");
            col.ColumnName = "FDETAILID";
            dataTable.Columns.Add(col);

            col = new DataColumn();
            col.DataType = Type.GetType("System.Int32");
            col.ColumnName = "FID";
            dataTable.Columns.Add(col);

            col = new DataColumn();
            col.DataType = Type.GetType("System.String");
            col.ColumnName = "FKDPASSPORTID";
            dataTable.Columns.Add(col);

            return dataTable;
        }
        /// <summary>
        /// Pairs users[i] with detailIds[i], so detailIds needs at least users.Count entries. For
        /// example, users ["a","b"] with ids [101,102] and id 5 give the rows (101,5,"a") and
        /// (102,5,"b").
        /// </summary>
        private DataTable LoadRecipientUserDataTable(DataTable dt, int id, List<long> detailIds, List<string> users)
        {
            for (var i = 0; i < users.Count; i++)
            {
                var dataRow = dt.NewRow();

                dataRow["FDETAILID"] = detailIds[i];
                dataRow["FID"] = id;
                dataRow["FKDPASSPORTID"] = users[i];

                dt.Rows.Add(dataRow);
            }

            return dt;
        }
    }
}
