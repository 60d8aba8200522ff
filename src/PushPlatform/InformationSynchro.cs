/*
 * Collects content items for login windows, pop-up reminders, background images, activity cards,
 * courses and knowledge entries from the cloud platform, and caches them in local database tables.
 * Each public Request method builds a parameter object from the context, adds a Request to a
 * shared list under a lock, and calls StartRequestInformations. That method moves every pending
 * request onto one chain of tasks, so requests run one after another in the background. For each
 * request, the background step records or refreshes a request row, calls the agent, turns the
 * returned list into response rows, and replaces the cached rows only when the platform answers
 * with code 200. Image URLs met along the way are downloaded once into an image table, and
 * login-window, reminder and background images are also written to disk.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.InformationCenter.Utils;
using Kingdee.BOS.BusinessEntity.InformationCenter;
using Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Dto;
using Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Repository;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Core.YunZhiJia;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Kingdee.BOS.App.InformationCenter.PushPlatform
{
    /// <summary>
    /// Used only through Instance. The private constructor stops any other instance, so the request
    /// list, the task chain and the image failure counters are shared by all callers in the
    /// process.
    /// </summary>
    internal class InformationSynchro
    {
        /// <summary>
        /// Static lock that guards both _requestions and _lastTaskOfTaskQueue. Every add to the
        /// list and every append to the task chain happens inside it.
        /// </summary>
        static readonly Object requestLock = new object();

        /* single instance */
        class Nested
        {
            /// <summary>
            /// Created when Nested is first touched, which is the first read of Instance.
            /// </summary>
            internal static readonly InformationSynchro synchro = new InformationSynchro();
        }
        private InformationSynchro() { }

        public static InformationSynchro Instance
        {
            get { return Nested.synchro; }
        }

        /* integration */
        private InformationAgent _agent = new InformationAgent();
        /// <summary>
        /// Pending requests not yet put on the task chain. StartRequestInformations drains it in
        /// insertion order, so it is normally empty outside the lock.
        /// </summary>
        private List<Request> _requestions = new List<Request>();
        /// <summary>
        /// Tail of the background chain. It is null until the first request; after that, each new
        /// request is attached as a continuation of this task and becomes the new tail, so requests
        /// never run in parallel.
        /// </summary>
        private Task _lastTaskOfTaskQueue;

        // 图片下载保存失败超次不再尝试下载，直到平台可用更新失败次数
        private ConcurrentDictionary<string, int> _request_image_failed_times = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// 异步请求窗口、角标和背景图信息，请求会添加到请求队列，通过队列保证顺序依次处理
        /// </summary>
        public void RequestInfoBase(Context ctx, LocationCode location, string image_size = "230*141")
        {
            // Maps the caller's client type to a visit source, and any other client type gives
            // Source.Invalid. That value is still sent as visit_source, and ConvertToInfoRequest
            // later parses it back and returns null. Such a request is queued but dropped on the
            // background task before any database write or network call.
            Source source = ctx.ClientType == ClientType.Web ? Source.PCWeb
                : ctx.ClientType == ClientType.ThinClient ? Source.Desktop
                : ctx.ClientType == ClientType.Mobile ? Source.MobileWeb
                : ctx.ClientType == ClientType.MobileApp ? Source.APP
                : Source.Invalid;

            Category category;
            // Both the LoginWindow and LoginMsg locations are fetched as the LoginWindow category.
            // Their results therefore use the same windows slot and, for the same user and source,
            // the same request row. Locations not listed here become Category.Invalid and are
            // rejected just below, before anything is queued.
            switch (location)
            {
                case LocationCode.LoginWindow:
                case LocationCode.LoginMsg:
                    category = Category.LoginWindow;
                    break;
                case LocationCode.PopRemind:
                    category = Category.PopRemind;
                    break;
                case LocationCode.BackgroundImage:
                    category = Category.BackgroundImage;
                    break;
                case LocationCode.Knowledge:
                    category = Category.knowledges;
                    break;
                case LocationCode.Course:
                    category = Category.courses;
                    break;
                case LocationCode.ActivityCard:
                    category = Category.activities;
                    break;
                default:
                    category = Category.Invalid;
                    break;
            }

            if (category == Category.Invalid)
            {
                Logger.Info("BAS - InformationSynchro.RequestInfoBase", "invaid location code: " + location);
                return;
            }

            JSONObject parameters = new JSONObject();

            // The passport id is sent as uid only when the base platform service allows
            // individualized content and the id is not blank; otherwise the platform gets no uid.
            bool isGetIndividuation = ServiceFactory.GetBasePlatService(ctx).IsGetIndividuation(ctx);
            if (isGetIndividuation && ctx.KDPassportId.IsNotNullOrEmptyOrWhiteSpace())
            {
                parameters["uid"] = ctx.KDPassportId;
            }
            // Carries the Source enum name; ConvertToInfoRequest later reads this key back with
            // Enum.Parse to fill FSource.
            parameters["visit_source"] = source.ToString();
            parameters["inst_code"] = CommonService.GetProdInstCode(ctx);
            parameters["prod_version"] = CommonService.GetProductVersion(ctx);
            // Sends the string "true" only for one fixed user id and "false" for every other user;
            // the three other Request methods use the same test.
            parameters["is_org_admin"] = ctx.UserId == 16394 ? "true" : "false";
            parameters["image_size"] = image_size;
            parameters["category_code"] = CategoryCode.KingdeeCloud.ToString();
            // Chooses the series from whether the product runs as public cloud; every other case
            // is sent as the on-premise standard series.
            parameters["series_code"] = CommonService.IsPublicCloud() ? SeriesCode.PublicCloud.ToString() : SeriesCode.OnPremiseStandard.ToString();

            // The add is locked because several callers can enqueue at once, and
            // StartRequestInformations removes items under the same lock.
            lock (requestLock)
            {
                // Hostname is read from configuration when the request is queued, not when it
                // runs. The path embeds the location name; for example, LocationCode.PopRemind
                // gives /pushplatform/location/PopRemind/content.
                this._requestions.Add(new Request()
                {
                    Category = category,
                    Context = ctx,
                    Hostname = KDConfiguration.Current.CloudPlatformHostname,
                    Path = string.Format("/pushplatform/location/{0}/content", location.ToString()),
                    Parameters = parameters
                });
            }

            // Returns at once; the HTTP call and all database work happen later on the task chain.
            StartRequestInformations();
        }

        /// <summary>
        /// 异步请求正在进行中的活动卡片
        /// 请求会添加到请求队列，通过队列保证顺序依次处理
        /// </summary>
        public void RequestActivityCards(Context ctx, SeriesCode series_code, Source source, int card_nums = 3, string image_size = "230*141")
        {
            JSONObject parameters = new JSONObject();

            ResultInfo<YunZhiJiaAuthResult> ret;
            string inst_code = CommonService.GetProdInstCode(ctx);
            parameters["inst_code"] = inst_code;
            bool isGetIndividuation = ServiceFactory.GetBasePlatService(ctx).IsGetIndividuation(ctx);
            // Authentication runs on the caller's thread before the request is queued.
            // access_token is added only when the whole chain from ret down to access_token is
            // non-null. A blank installation code or passport id, or individuation turned off,
            // skips authentication, and the request goes out without a token.
            if (isGetIndividuation && ctx.KDPassportId.IsNotNullOrEmptyOrWhiteSpace() 
                && !string.IsNullOrWhiteSpace(inst_code) )
            {
                ret = CloudPlatServiceHelper.Authentication(ctx, inst_code, ctx.KDPassportId);
                if (ret != null && ret.Result != null && ret.Result.data != null && ret.Result.data.access_token != null)
                {
                    parameters["access_token"] = ret.Result.data.access_token;
                }
            }

            // Asks for page 0 of cards whose status is doing, with card_nums items per page; with
            // the default, three cards are requested.
            parameters["isActivityCard"] = 1;
            parameters["status"] = "doing";
            parameters["page"] = 0;
            parameters["pageSize"] = card_nums;
            parameters["category_code"] = CategoryCode.KingdeeCloud.ToString();
            parameters["series_code"] = series_code.ToString();
            // The source comes from the caller, not from ctx.ClientType as in RequestInfoBase.
            // ConvertToInfoRequest parses it back into a Source, so the request is dropped when it
            // is Source.Invalid.
            parameters["visit_source"] = source.ToString();
            parameters["prod_version"] = CommonService.GetProductVersion(ctx);
            parameters["is_org_admin"] = ctx.UserId == 16394 ? "true" : "false";
            parameters["image_size"] = image_size;

            lock (requestLock)
            {
                this._requestions.Add(new Request()
                {
                    Category = Category.activities,
                    Context = ctx,
                    Hostname = KDConfiguration.Current.CloudPlatformHostname,
                    Path = "/clouduser/activity",
                    Parameters = parameters
                });
            }

            StartRequestInformations();
        }

        /// <summary>
        /// 异步请求正在进行中的随行课程
        /// 请求会添加到请求队列，通过队列保证顺序依次处理
        /// </summary>
        public void RequestCourses(Context ctx, SeriesCode series_code, Source source, int course_nums = 3, string image_size = "230*141")
        {
            JSONObject parameters = new JSONObject();

            ResultInfo<YunZhiJiaAuthResult> ret;
            string inst_code = CommonService.GetProdInstCode(ctx);
            parameters["inst_code"] = inst_code;
            bool isGetIndividuation = ServiceFactory.GetBasePlatService(ctx).IsGetIndividuation(ctx);
            // Same token lookup as RequestActivityCards: the token is added only when
            // authentication returns a full result chain.
            if (isGetIndividuation && ctx.KDPassportId.IsNotNullOrEmptyOrWhiteSpace() 
                && !string.IsNullOrWhiteSpace(inst_code) )
            {
                ret = CloudPlatServiceHelper.Authentication(ctx, inst_code, ctx.KDPassportId);
                if (ret != null && ret.Result != null && ret.Result.data != null && ret.Result.data.access_token != null)
                {
                    parameters["access_token"] = ret.Result.data.access_token;
                }
            }

            // Courses use a single size parameter instead of page and pageSize; with the default,
            // three courses are requested.
            parameters["size"] = course_nums;
            parameters["category_code"] = CategoryCode.KingdeeCloud.ToString();
            parameters["series_code"] = series_code.ToString();
            parameters["visit_source"] = source.ToString();
            parameters["prod_version"] = CommonService.GetProductVersion(ctx);
            parameters["is_org_admin"] = ctx.UserId == 16394 ? "true" : "false";
            parameters["image_size"] = image_size;

            lock (requestLock)
            {
                this._requestions.Add(new Request()
                {
                    Category = Category.courses,
                    Context = ctx,
                    Hostname = KDConfiguration.Current.CloudPlatformHostname,
                    Path = "/clouduser/course",
                    Parameters = parameters
                });
            }

            StartRequestInformations();
        }

        /// <summary>
        /// 异步请求正在进行中的学习之门信息
        /// 请求会添加到请求队列，通过队列保证顺序依次处理
        /// </summary>
        public void RequestKnowledges(Context ctx, SeriesCode series_code, Source source, int knowledge_nums = 4)
        {
            JSONObject parameters = new JSONObject();

            ResultInfo<YunZhiJiaAuthResult> ret;
            string inst_code = CommonService.GetProdInstCode(ctx);
            parameters["inst_code"] = inst_code;
            bool isGetIndividuation = ServiceFactory.GetBasePlatService(ctx).IsGetIndividuation(ctx);
            if (isGetIndividuation && ctx.KDPassportId.IsNotNullOrEmptyOrWhiteSpace() && !string.IsNullOrWhiteSpace(inst_code) )
            {
                ret = CloudPlatServiceHelper.Authentication(ctx, inst_code, ctx.KDPassportId);
                if (ret != null && ret.Result != null && ret.Result.data != null && ret.Result.data.access_token != null)
                {
                    parameters["access_token"] = ret.Result.data.access_token;
                }
                // Unlike the card and course requests, knowledge requests also send uid. It is set
                // only inside this branch, so it depends on the same three conditions as the token
                // attempt, and it is sent even when authentication returned no token.
                parameters["uid"] = ctx.KDPassportId;
            }

            parameters["page"] = 0;
            parameters["pageSize"] = knowledge_nums;
            parameters["category_code"] = CategoryCode.KingdeeCloud.ToString();
            parameters["series_code"] = series_code.ToString();
            // No image_size is sent here, and the knowledge conversion never downloads images.
            parameters["searchScope"] = "knowledge";
            parameters["allowHtml"] = "true";
            parameters["visit_source"] = source.ToString();
            parameters["prod_version"] = CommonService.GetProductVersion(ctx);
            parameters["is_org_admin"] = ctx.UserId == 16394 ? "true" : "false";

            lock (requestLock)
            {
                this._requestions.Add(new Request()
                {
                    Category = Category.knowledges,
                    Context = ctx,
                    Hostname = KDConfiguration.Current.CloudPlatformHostname,
                    Path = "/clouduser/knowledge",
                    Parameters = parameters
                });
            }

            StartRequestInformations();
        }

        /// <summary>
        /// Drains the pending list front to back and attaches each request to the task chain. The
        /// whole loop runs under requestLock, so two callers cannot both see a null tail and start
        /// two separate first tasks. It also keeps the order of continuations the same as the order
        /// of the list.
        /// </summary>
        private void StartRequestInformations()
        {
           
            lock (requestLock)
            {
                // Usually holds only the request just added by the caller, but it also takes any
                // item another caller added before this thread got the lock.
                while (this._requestions.Count > 0)
                {
                    // request is declared inside the loop, so each lambda below captures its own
                    // request rather than the last one.
                    Request request = this._requestions[0];
                    this._requestions.RemoveAt(0);

                    if (this._lastTaskOfTaskQueue == null)
                    {
                        // First request in the process: the task is created cold and must be
                        // started explicitly below.
                        _lastTaskOfTaskQueue = new Task(() =>
                        {
                            // Exceptions are caught inside the task, so a failed request is logged
                            // and the chain carries on with the next one.
                            try
                            {
                                RequestInformations(request);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("BAS - InformationSynchro", "request informations failed. " + ex.Message, ex);
                            }
                        });
                        // A task built with new Task is not scheduled until Start is called.
                        _lastTaskOfTaskQueue.Start();
                    }
                    else
                    {
                        // ContinueWith with no options runs after the previous task finishes,
                        // whether it completed or faulted. The returned continuation becomes the
                        // new tail. For example, requests A, B and C queued in that order run as
                        // A, then B, then C.
                        this._lastTaskOfTaskQueue = _lastTaskOfTaskQueue.ContinueWith((task) =>
                        {
                            try
                            {
                                RequestInformations(request);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("BAS - InformationSynchro", "request informations failed. " + ex.Message, ex);
                            }
                        });
                    }
                }
            }
        }

        #region Request
        /// <summary>
        /// Builds the row stored in the request table. It returns null when the source parses to
        /// Source.Invalid, and RequestInformations then skips the request entirely. FID is left
        /// unset here; RequestInformations fills it in.
        /// </summary>
        private InfoRequest ConvertToInfoRequest(Request req)
        {
            InformationCategory category;

            // courses map to onlineCourse and PopRemind to MessageBulletinsWin. The integer value
            // of the chosen member is what FCATEGROY stores and what the lookups match on.
            switch (req.Category)
            {
                case Category.activities:
                    category = InformationCategory.activities;
                    break;
                case Category.courses:
                    category = InformationCategory.onlineCourse;
                    break;
                case Category.knowledges:
                    category = InformationCategory.Knowledge;
                    break;
                case Category.LoginWindow:
                    category = InformationCategory.LoginWindow;
                    break;
                case Category.PopRemind:
                    category = InformationCategory.MessageBulletinsWin;
                    break;
                case Category.BackgroundImage:
                    category = InformationCategory.BackgroundImage;
                    break;
                default:
                    category = InformationCategory.Invalid;
                    break;
            }

            Source source = Source.Invalid;
            // A "source" key takes priority over "visit_source", but none of the four Request
            // methods here sets "source", so visit_source is the key read. Enum.Parse throws on a
            // name that is not a Source member, and the task's catch then logs it.
            if (req.Parameters.ContainsKey("source"))
            {
                source = (Source)Enum.Parse(typeof(Source), req.Parameters["source"].ToString());
            }
            else if (req.Parameters.ContainsKey("visit_source"))
            {
                source = (Source)Enum.Parse(typeof(Source), req.Parameters["visit_source"].ToString());
            }
            if (source == Source.Invalid)
                return null;

            // A blank passport id becomes an empty string, so FUID is never null. FRequestTime is
            // the local time when the background task runs, not when the request was queued.
            InfoRequest request = new InfoRequest()
            {
                FCategroy = (int)category,
                FSource = (int)source,
                FUID = string.IsNullOrWhiteSpace(req.Context.KDPassportId) ? string.Empty : req.Context.KDPassportId,
                FUserID = req.Context.UserId,
                FRequestTime = DateTime.Now
            };
            return request;
        }

        /// <summary>
        /// Runs on the task chain, one request at a time. It resolves or allocates the request id,
        /// writes the request row, re-reads its id, and calls the platform. It then turns the reply
        /// into rows and, only on success, replaces the cached response rows.
        /// </summary>
        private void RequestInformations(Request req)
        {
            InfoRequest request = ConvertToInfoRequest(req);
            if (request == null)
            {
                return;
            }

            // Only the one matching the request's category is filled by GetInformationsFromAgent;
            // the rest stay null.
            Response<ActivityCard> cards = null;
            Response<Course> courses = null;
            Response<Knowledge> knowledges = null;
            Response<InfoBase> windows = null;
            Response<InfoBase> background = null;

            // If a row for this category, source and user already exists, its FID is reused.
            // Otherwise a new id is taken from the request table's sequence, and the insert in
            // NewOrUpdateInfoRequest writes that id.
            if (!TryGetInfoRequestId(req.Context, request))
            {
                request.FID = ServiceHelper.GetService<IDBService>().GetSequenceInt32(req.Context, CommonService.INFO_REQUESTS_TABLE, 1)[0];
            }

            NewOrUpdateInfoRequest(req, request);
            // Reads back the newest matching row's FID after the write, so the response rows below
            // are linked to that row.
            TryGetInfoRequestId(req.Context, request);

            GetInformationsFromAgent(req, out cards, out courses, out knowledges, out windows, out background);

            // Building the table also downloads and caches images as a side effect, and this
            // happens before success is known.
            DataTable resps_dt = BuildInfoResponseDataTable(req, request, cards, courses, knowledges, windows, background);

            bool success = GetResponseSuccess(req, cards, courses, knowledges, windows, background);

            // 请求数据成功获取之后才会将缓存数据清除并写入新数据
            if (success)
            {
                // Old responses for this request id are removed only on success, so a failed call
                // keeps the previous content. A successful reply with an empty list deletes the
                // old rows and inserts nothing, which leaves no cached items.
                CleanInfoResponses(req, request);

                // The bulk insert is skipped when the table has no rows.
                if (resps_dt.Rows.Count > 0)
                {
                    BulkInsertInfoResponses(req, resps_dt);
                }
            }
        }

        /// <summary>
        /// 查询该条请求记录是否存在，存在时更新请求时间，不存在时新建请求记录
        /// </summary>
        private void NewOrUpdateInfoRequest(Request req, InfoRequest request)
        {
            // Looks for an existing row by category, source and user id. FUID is not part of the
            // key, so a user whose passport id differs between requests keeps the same row and has
            // FUID overwritten.
            bool existsRequest = false;
            string sql = string.Format(" SELECT FID FROM {0} WHERE FCATEGROY=@FCategroy AND FSOURCE=@FSource AND FUSERID=@FUserID ",
                CommonService.INFO_REQUESTS_TABLE);

            List<SqlParam> sqlpm = new List<SqlParam>
            {
                new SqlParam("FCategroy", KDDbType.Int32, request.FCategroy),
                new SqlParam("FSource", KDDbType.Int32, request.FSource),
                new SqlParam("FUserID", KDDbType.Int64, request.FUserID)
            };

            int id = 0;
            using (IDataReader reader = DBUtils.ExecuteReader(req.Context, sql, sqlpm))
            {
                // Only the first row read is used if several match.
                if (reader.Read())
                {
                    existsRequest = true;
                    id = reader.GetInt32(0);
                }
            }

            // The update touches only the request time and FUID. The insert path relies on
            // RequestInformations having set request.FID before this call.
            if (existsRequest)
            {
                sql = string.Format(" UPDATE {0} SET FREQUESTTIME=@FRequestTime, FUID=@FUID WHERE FID=@FID ", CommonService.INFO_REQUESTS_TABLE);
                sqlpm = new List<SqlParam>{
                    new SqlParam("FUID", KDDbType.String, request.FUID),
                    new SqlParam("FRequestTime", KDDbType.DateTime, request.FRequestTime),
                    new SqlParam("FID", KDDbType.Int32, id)
                };
            }
            else
            {
                sql = string.Format(" INSERT INTO {0}(FID, FCATEGROY, FSOURCE, FUID, FUSERID, FREQUESTTIME) VALUES(@FID, @FCategroy, @FSource, @FUID, @FUserID, @FRequestTime) ",
                    CommonService.INFO_REQUESTS_TABLE);
                sqlpm = new List<SqlParam>{
                    new SqlParam("FCategroy", KDDbType.Int32, request.FCategroy),
                    new SqlParam("FSource", KDDbType.Int32, request.FSource),
                    new SqlParam("FUserID", KDDbType.Int64, request.FUserID),
                    new SqlParam("FUID", KDDbType.String, request.FUID),
                    new SqlParam("FRequestTime", KDDbType.DateTime, request.FRequestTime),
                    new SqlParam("FID", KDDbType.Int32, request.FID)
                };
            }
            DBUtils.Execute(req.Context, sql, sqlpm);
        }

        /// <summary>
        /// 尝试获取上次请求的ID
        /// </summary>
        private bool TryGetInfoRequestId(Context ctx, InfoRequest request)
        {
            bool existsRequest = false;
            // The three integer fields are formatted into the SQL text. TOP 1 with ORDER BY
            // FREQUESTTIME DESC picks the most recently requested row when more than one matches.
            string sql = string.Format("SELECT TOP 1 FID FROM {0} WHERE FCATEGROY={1} AND FSOURCE={2} AND FUSERID={3} ORDER BY FREQUESTTIME DESC ",
                CommonService.INFO_REQUESTS_TABLE, request.FCategroy, request.FSource, request.FUserID);

            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
            {
                if (reader.Read())
                {
                    // Sets request.FID as a side effect. When no row exists, FID is left as it was
                    // and the method returns false.
                    request.FID = Convert.ToInt32(reader["FID"].ToString());
                    existsRequest = true;
                }
            }
            return existsRequest;
        }

        /// <summary>
        /// Fills at most one out parameter, chosen by category, and sets the others to null.
        /// LoginWindow and PopRemind share the windows slot because both return InfoBase lists.
        /// </summary>
        private void GetInformationsFromAgent(Request req,
            out Response<ActivityCard> cards, out Response<Course> courses, out Response<Knowledge> knowledges, out Response<InfoBase> windows, out Response<InfoBase> background)
        {
            cards = null;
            courses = null;
            knowledges = null;
            windows = null;
            background = null;
            switch (req.Category)
            {
                case Category.activities:
                    cards = _agent.GetInformationsFromCloudPlatform<ActivityCard>(req.Hostname, req.Path, req.Parameters);
                    break;
                case Category.courses:
                    courses = _agent.GetInformationsFromCloudPlatform<Course>(req.Hostname, req.Path, req.Parameters);
                    break;
                case Category.knowledges:
                    knowledges = _agent.GetInformationsFromCloudPlatform<Knowledge>(req.Hostname, req.Path, req.Parameters);
                    break;
                case Category.LoginWindow:
                case Category.PopRemind:
                    windows = _agent.GetInformationsFromCloudPlatform<InfoBase>(req.Hostname, req.Path, req.Parameters);
                    break;
                case Category.BackgroundImage:
                    background = _agent.GetInformationsFromCloudPlatform<InfoBase>(req.Hostname, req.Path, req.Parameters);
                    break;
                default:
                    // Only the known categories can reach here, since unknown ones are
                    // filtered out earlier. An unknown one would throw and be logged by the queue.
                    throw new NotImplementedException("involid Category");
            }
        }

        private void BulkInsertInfoResponses(Request req, DataTable resps_dt)
        {
            string sql = string.Format(@"insert into {0}(FID
                        , FREQUESTID
                        , FSEQ
                        , FIMAGE
                        , FCOURSEID
                        , FBROADCOUNT
                        , FTITLE
                        , FCLOSABLE
                        , FURLCODEPARAM
                        , FURLVALUE
                        , FURLCLIENTID
                        , FDESC
                        , FMOREURLCODEPARAM
                        , FMOREURLVALUE
                        , FMOREURLCLIENTID) 
                        values(@FID
                        , @FREQUESTID
                        , @FSEQ
                        , @FIMAGE
                        , @FCOURSEID
                        , @FBROADCOUNT
                        , @FTITLE
                        , @FCLOSABLE
                        , @FURLCODEPARAM
                        , @FURLVALUE
                        , @FURLCLIENTID
                        , @FDESC
                        , @FMOREURLCODEPARAM
                        , @FMOREURLVALUE
                        , @FMOREURLCLIENTID)", CommonService.INFO_RESPONSE_TABLE);
            DBUtils.BulkInserts(req.Context, sql, string.Empty, resps_dt);
        }

        /// <summary>
        /// Deletes every cached response row linked to this request id; the integer id is formatted
        /// into the statement.
        /// </summary>
        private void CleanInfoResponses(Request req, InfoRequest request)
        {
            string sql = string.Format("delete from {0} where FRequestId={1}", 
                CommonService.INFO_RESPONSE_TABLE, request.FID);
            DBUtils.Execute(req.Context, sql);
        }

        /// <summary>
        /// Picks the converter for the request's category and returns a table with the full column
        /// set, which has no rows when the reply has no list. The knowledge overload takes no
        /// context because it downloads no images.
        /// </summary>
        private DataTable BuildInfoResponseDataTable(Request req, InfoRequest request,
            Response<ActivityCard> cards, Response<Course> courses, Response<Knowledge> knowledges, Response<InfoBase> windows, Response<InfoBase> background)
        {
            List<InfoResponse> resps = null;
            switch (req.Category)
            {
                case Category.activities:
                    resps = ConvertToInfoResponse(req.Context, request.FID, cards);
                    break;
                case Category.courses:
                    resps = ConvertToInfoResponse(req.Context, request.FID, courses);
                    break;
                case Category.knowledges:
                    resps = ConvertToInfoResponse(request.FID, knowledges);
                    break;
                case Category.LoginWindow:
                case Category.PopRemind:
                    resps = ConvertToInfoResponse(req.Context, request.FID, windows);
                    break;
                case Category.BackgroundImage:
                    resps = ConvertToInfoResponse(req.Context, request.FID, background);
                    break;
                default:
                    throw new NotImplementedException("involid Category");

            }
            return ConvertToDataTable(resps);
        }

        /// <summary>
        /// Success means errcode 200 on the one response filled for the category. A category not
        /// listed keeps the initial true, though BuildInfoResponseDataTable has already thrown for
        /// such a category before this runs.
        /// </summary>
        private bool GetResponseSuccess(Request req,
            Response<ActivityCard> cards, Response<Course> courses, Response<Knowledge> knowledges, Response<InfoBase> windows, Response<InfoBase> background)
        {
            bool success = true;
            switch (req.Category)
            {
                case Category.activities:
                    success = cards.errcode == 200;
                    break;
                case Category.courses:
                    success = courses.errcode == 200;
                    break;
                case Category.knowledges:
                    success = knowledges.errcode == 200;
                    break;
                case Category.LoginWindow:
                case Category.PopRemind:
                    success = windows.errcode == 200;
                    break;
                case Category.BackgroundImage:
                    success = background.errcode == 200;
                    break;
            }
            return success;
        }

        /// <summary>
        /// Each card becomes one row whose FSeq is its 1-based position, so the stored order
        /// follows the platform's order; for example, the third card gets FSeq 3. A null response,
        /// data or list yields an empty list.
        /// </summary>
        private List<InfoResponse> ConvertToInfoResponse(Context ctx, int request_id, Response<ActivityCard> cards)
        {
            List<InfoResponse> resps = new List<InfoResponse>();
            if (cards == null || cards.data == null || cards.data.list == null)
            {
                return resps;
            }

            for (int i = 0; i < cards.data.list.Count; i++)
            {
                ActivityCard card = cards.data.list[i];
                InfoResponse resp = new InfoResponse()
                {
                    FID = card.id,
                    FRequestId = request_id,
                    FSeq = i + 1,
                    FImage = card.image,
                    FTitle = card.title,
                    FClosable = card.closable,
                    FUrlCodeParam = card.url.code_param,
                    FUrlValue = card.url.value,
                    FUrlClientId = card.url.client_id,
                };

                if (!string.IsNullOrWhiteSpace(card.image))
                {
                    // Card images are cached in the image table only; false keeps them off the
                    // disk.
                    TryGetImageBase64(ctx, card.image, false);
                }
                resps.Add(resp);
            }

            return resps;
        }

        private List<InfoResponse> ConvertToInfoResponse(Context ctx, int request_id, Response<Course> courses)
        {
            List<InfoResponse> resps = new List<InfoResponse>();
            if (courses == null || courses.data == null || courses.data.list == null)
            {
                return resps;
            }

            for (int i = 0; i < courses.data.list.Count; i++)
            {
                Course course = courses.data.list[i];

                // The more link is taken from the response-level data and copied onto every course
                // row, so all rows carry the same three FMore values.
                InfoResponse resp = new InfoResponse()
                {
                    FID = course.id,
                    FRequestId = request_id,
                    FSeq = i + 1,
                    FImage = course.image,
                    FCourseId = course.course_id,
                    FBroadCount = course.broad_count,
                    FTitle = course.title,
                    FClosable = course.closable,
                    FUrlCodeParam = course.url.code_param,
                    FUrlValue = course.url.value,
                    FUrlClientId = course.url.client_id,
                    FDesc = course.desc,
                    FMoreUrlCodeParam = courses.data.more_url.code_param,
                    FMoreUrlValue = courses.data.more_url.value,
                    FMoreUrlClientId = courses.data.more_url.client_id
                };

                if (!string.IsNullOrWhiteSpace(course.image))
                {
                    TryGetImageBase64(ctx, course.image, false);
                }
                resps.Add(resp);
            }

            return resps;
        }

        /// <summary>
        /// Knowledge items carry no image, so FImage is not set and nothing is downloaded. As with
        /// courses, the response-level more link is copied onto every row.
        /// </summary>
        private List<InfoResponse> ConvertToInfoResponse(int request_id, Response<Knowledge> knowledges)
        {
            List<InfoResponse> resps = new List<InfoResponse>();
            if (knowledges == null || knowledges.data == null || knowledges.data.list == null)
            {
                return resps;
            }

            for (int i = 0; i < knowledges.data.list.Count; i++)
            {
                Knowledge knowledge = knowledges.data.list[i];
                InfoResponse resp = new 
                    InfoResponse()
                {
                    FID = knowledge.id,
                    FRequestId = request_id,
                    FSeq = i + 1,
                    FTitle = knowledge.title,
                    FClosable = knowledge.closable,
                    FUrlCodeParam = knowledge.url.code_param,
                    FUrlValue = knowledge.url.value,
                    FUrlClientId = knowledge.url.client_id,
                    FMoreUrlCodeParam = knowledges.data.more_url.code_param,
                    FMoreUrlValue = knowledges.data.more_url.value,
                    FMoreUrlClientId = knowledges.data.more_url.client_id
                };
                resps.Add(resp);
            }

            return resps;
        }

        /// <summary>
        /// Used for login windows, pop-up reminders and background images. The item's content text
        /// is stored in FDesc, and the image goes through the cache with the disk write enabled.
        /// </summary>
        private List<InfoResponse> ConvertToInfoResponse(Context ctx, int request_id, Response<InfoBase> info_bases)
        {
            List<InfoResponse> resps = new List<InfoResponse>();
            if (info_bases == null || info_bases.data == null || info_bases.data.list == null)
            {
                return resps;
            }

            for (int i = 0; i < info_bases.data.list.Count; i++)
            {
                InfoBase info_base = info_bases.data.list[i];
                InfoResponse resp = new InfoResponse()
                {
                    FID = info_base.id,
                    FRequestId = request_id,
                    FSeq = i + 1,
                    FTitle = info_base.title,
                    FImage = info_base.image,
                    FClosable = info_base.closable,
                    FUrlCodeParam = info_base.url.code_param,
                    FUrlValue = info_base.url.value,
                    FUrlClientId = info_base.url.client_id,
                    FDesc = info_base.content,
                };

                if (!string.IsNullOrWhiteSpace(info_base.image))
                {
                    TryGetImageBase64(ctx, info_base.image, true);
                }
                resps.Add(resp);
            }

            return resps;
        }

        /// <summary>
        /// Caches an image as base64 in the image resource table, keyed by URL. Nothing is
        /// returned; callers use it only for this side effect.
        /// </summary>
        private void TryGetImageBase64(Context ctx, string url, bool toFileSystem = false)
        {
            // URLs longer than 2000 characters are never looked up or downloaded.
            if (url.Length > 2000) return; //不再尝试下载

            string sql1 = string.Format(" select top 1 FIMAGEBASE64 from {0} where FImageUrl=@FImageUrl order by FTime desc ", CommonService.INFO_IMAGERESOURCE_TABLE);
            List<SqlParam> querypm = new List<SqlParam>
            {
                new SqlParam("@FImageUrl", KDDbType.String, url)
            };
            // Any existing row for this URL means the image is already cached, so there is no
            // download and no disk write.
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql1, querypm))
            {
                if (reader.Read())
                {
                    return;
                }
            }

            string base64 = string.Empty;
            int failed_times;
            // TryGetValue leaves failed_times at 0 for an unseen URL. The loop makes up to five
            // minus the stored count attempts: a URL with 3 recorded failures gets at most 2 more
            // tries in this call, and one already at 5 gets none, which leaves base64 empty and
            // inserts nothing.
            _request_image_failed_times.TryGetValue(url, out failed_times);
            while (failed_times < 5)
            {
                // An empty or whitespace result counts as a failure, and the next attempt follows
                // at once with no delay.
                base64 = HttpClient.GetImageBase64(url);
                if (string.IsNullOrWhiteSpace(base64))
                {
                    failed_times++;
                    continue;
                }
                // A successful download resets the count, which is written back below.
                failed_times = 0; //clean failed time
                break;
            }
            // The count is stored after every call, so failures for the same URL add up across
            // calls.
            _request_image_failed_times[url] = failed_times; //update failed time

            if (!string.IsNullOrWhiteSpace(base64))
            {
                int id = ServiceHelper.GetService<IDBService>().GetSequenceInt32(ctx, CommonService.INFO_IMAGERESOURCE_TABLE, 1)[0];
                // The id comes from the image table's sequence. The timestamp is local time
                // formatted into an ODBC {ts '...'} escape; the doubled braces produce single
                // braces in string.Format.
                string sql2 = string.Format(" insert into {0}(FID, FImageUrl, FImageBase64, FTime) values({1}, @FImageUrl, @FImageBase64, {{ts'{2}'}}) ",
                    CommonService.INFO_IMAGERESOURCE_TABLE, id, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                List<SqlParam> sqlpm = new List<SqlParam>
                {
                    new SqlParam("@FImageUrl", KDDbType.String, url),
                    new SqlParam("@FImageBase64", KDDbType.HexBinary, base64)
                };

                // The row is inserted before any disk write, so a later call finds it in the query
                // above and does not write the files again, even if the disk save failed.
                DBUtils.Execute(ctx, sql2, sqlpm);
                // Only message-window and background-image records pass true, so only those images
                // can be saved to disk.
                if (toFileSystem)
                {
                    // Path.GetFileName takes the last segment of the URL; for example,
                    // .../img/bg.jpg gives bg.jpg. SaveBackgroundToLocalFileSystem then splits
                    // that name into name and extension.
                    string imageName = Path.GetFileName(url);
                    this.SaveBackgroundToLocalFileSystem(ctx, base64, imageName);
                }
            }
        }

        /// <summary>
        /// Writes a downloaded image to three files under the application base directory and
        /// records their relative paths as the BackgroundImageLocalPath user parameter. Any
        /// exception is logged at Info level and swallowed, so a failure here does not stop the
        /// response caching in RequestInformations.
        /// </summary>
        private void SaveBackgroundToLocalFileSystem(Context ctx, string base64New, string imageName)
        {
            try
            {
                var defaultLogo = "\\images\\biz\\International\\kdcloud_login_bg.jpg";
                // Reads the default background file under the base directory and computes its MD5.
                // The saving below is guarded by a comparison on that hash.
                var localLogo = CommonService.ReadLocalFileBase64(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, defaultLogo));
                var MDCode = MD5Compute.GetMD5String(localLogo);
                if (StringUtils.EqualsIgnoreCase(MDCode, ""))
                {
                    // 默认登录页背景图LOGO消息中心的图片格式统一为【图片名称_langId.后缀】
                    string[] imgArray = imageName.Split('.');
                    // For an image named bg.jpg this gives
                    // ...\kdcloud_login_bg_online\bg_1033.jpg, and the next two lines differ only
                    // in the numeric suffix. A name with no dot has no imgArray[1] and throws,
                    // which the catch below logs.
                    var cName = $"\\images\\biz\\International\\kdcloud_login_bg_online\\{imgArray[0]}_1033.{imgArray[1]}";
                    var eName = $"\\images\\biz\\International\\kdcloud_login_bg_online\\{imgArray[0]}_2052.{imgArray[1]}";
                    var iName = $"\\images\\biz\\International\\kdcloud_login_bg_online\\{imgArray[0]}_3076.{imgArray[1]}";

                    // The same base64 content is saved to all three paths.
                    CommonService.SaveImageBase64(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cName), base64New);
                    CommonService.SaveImageBase64(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, eName), base64New);
                    CommonService.SaveImageBase64(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, iName), base64New);

                    // Records the three paths with forward slashes and is_default set to false,
                    // each keyed by the same suffix used in its file name.
                    var bgImageStr = new JSONObject();
                    bgImageStr["is_default"] = false;
                    bgImageStr["1033"] = cName.Replace('\\', '/');
                    bgImageStr["2052"] = eName.Replace('\\', '/');
                    bgImageStr["3076"] = iName.Replace('\\','/');
                    ServiceHelper.GetService<IUserParameterService>().Save(ctx, "BackgroundImageLocalPath", -1, $"{bgImageStr}", "", true);
                }
            }
            catch (Exception ex)
            {
                var message = $"sync background to local filesystem failed, exception message: {ex.Message}";
                Logger.Info("BAS - InformationSynchro.SyncBackgroundToLocalFileSystem", message);
            }
        }

        /// <summary>
        /// Builds a table named after the response table, with one column for each insert
        /// parameter. An empty list gives a table with columns and no rows, which
        /// RequestInformations checks before inserting.
        /// </summary>
        private DataTable ConvertToDataTable(List<InfoResponse> resps)
        {
            DataTable resps_dt = new DataTable(CommonService.INFO_RESPONSE_TABLE);
            DataColumn column = new DataColumn("FID", typeof(string));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FREQUESTID", typeof(int));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FSEQ", typeof(int));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FIMAGE", typeof(string));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FCOURSEID", typeof(int));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FBROADCOUNT", typeof(int));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FTITLE", typeof(string));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FCLOSABLE", typeof(char));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FURLCODEPARAM", typeof(string));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FURLVALUE", typeof(string));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FURLCLIENTID", typeof(string));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FDESC", typeof(string));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FMOREURLCODEPARAM", typeof(string));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FMOREURLVALUE", typeof(string));
            resps_dt.Columns.Add(column);
            column = new DataColumn("FMOREURLCLIENTID", typeof(string));
            resps_dt.Columns.Add(column);

            foreach (InfoResponse resp in resps)
            {
                DataRow row = resps_dt.NewRow();
                row["FID"] = resp.FID;
                row["FREQUESTID"] = resp.FRequestId;
                row["FSEQ"] = resp.FSeq;
                row["FIMAGE"] = resp.FImage;
                row["FCOURSEID"] = resp.FCourseId;
                row["FBROADCOUNT"] = resp.FBroadCount;
                // Titles are cut to their first 30 characters; for example, a 45-character title
                // keeps only characters 1 to 30.
                row["FTITLE"] = resp.FTitle.Length > 30 ? resp.FTitle.Substring(0, 30) : resp.FTitle;
                // The boolean is turned into "1" or "0" before it goes into the char column.
                row["FCLOSABLE"] = resp.FClosable ? "1" : "0";
                row["FURLCODEPARAM"] = resp.FUrlCodeParam;
                row["FURLVALUE"] = resp.FUrlValue;
                row["FURLCLIENTID"] = resp.FUrlClientId;
                row["FDESC"] = resp.FDesc;
                row["FMOREURLCODEPARAM"] = resp.FMoreUrlCodeParam;
                row["FMOREURLVALUE"] = resp.FMoreUrlValue;
                row["FMOREURLCLIENTID"] = resp.FMoreUrlClientId;

                resps_dt.Rows.Add(row);
            }
            return resps_dt;
        }
        #endregion
    }
}
