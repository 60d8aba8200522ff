/*
 * Shared static helpers for the information center. They cover configuration intervals, the table
 * names used in SQL built in this class, percent-encoding through a replacement table, product
 * instance and version lookups, reading and writing files as base64, and HMAC-SHA256 signing. The
 * push-recording path runs in the background: AsynRecordFirstPush queues work on MainWorker, which
 * calls RecordFirstPush for each id. RecordFirstPush inserts into the receiver record table only
 * after IsInformationPushed finds no row for the same information, current user and platform.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.BusinessEntity.InformationCenter;
using Kingdee.BOS.Log;
using Kingdee.BOS.BusinessEntity;
using System.Security.Cryptography;
using System.IO;
using System.Data;

namespace Kingdee.BOS.App.InformationCenter.Utils
{
    class CommonService
    {
        /// <summary>
        /// Read from KDConfiguration.Current on every access, so a changed configuration value is
        /// seen without restarting this class.
        /// </summary>
        public static int START_INTERVAL { get { return KDConfiguration.Current.InformationStartInterval; } }
        public static int SYNCHRO_INTERVAL { get { return KDConfiguration.Current.InformationSynchroInterval; } }
        public static string APP_ID { get { return "<APP_ID>"; } }
        public static string APP_SECRET { get { return "<APP_SECRET>"; } }
        public static string SALT { get { return "<SALT>"; } }
        /// <summary>
        /// These names are interpolated directly into SQL text, for example in IsInformationPushed
        /// and RecordFirstPush below.
        /// </summary>
        public static string INFO_TABLE { get { return "T_BAS_CLOUDINFORMATION"; } }
        public static string INFO_RECIPIENT_TABLE { get { return "T_BAS_INFORECIPIENT"; } }
        public static string INFO_RECIPIENT_RECEIVER_TABLE { get { return "T_BAS_INFORECEIVER"; } }
        public static string INFO_RECIPIENT_REJECTER_TABLE { get { return "T_BAS_INFOREJECTER"; } }
        public static string INFO_RECEIVERRECORD_TABLE { get { return "T_BAS_INFORECEIVERRECORD"; } }
        public static string INFO_IMAGE_FIX_TIMES { get { return "info_image_fix_times"; } }
        public static string INFO_REQUESTS_TABLE { get { return "T_BAS_INFOREQUESTS"; } }
        public static string INFO_RESPONSE_TABLE { get { return "T_BAS_INFORESPONSE"; } }
        public static string INFO_IMAGERESOURCE_TABLE { get { return "T_BAS_INFOIMAGERESOURCE"; } }
        /// <summary>
        /// A new dictionary is built on each access, so callers never share or alter one instance.
        /// Space is listed after "+" so that, with entries enumerated in insertion order, the "+"
        /// written for a space is not re-encoded to "%2B".
        /// </summary>
        public static Dictionary<string, string> SpecialCharacter
        {
            get
            {
                return new Dictionary<string, string>
                {
                    { ":","%3A"},
                    {"/","%2F" },
                    {"?","%3F" },
                    {"#","%23" },
                    {"[","%5B"},
                    {"]","%5D"},
                    {"@","%40"},
                    {"!","%21"},
                    {"$","%24"},
                    {"&","%26"},
                    {"'","%27"},
                    {"(","%28"},
                    {")","%29"},
                    {"*","%2A"},
                    {"+","%2B"},
                    {",","%2C"},
                    {";","%3B"},
                    {"=","%3D"},
                    {"`","%60"},
                    { " ","+"}
                };
            }
        }
        /// <summary>
        /// Makes one full-string pass per table entry. Example: "a b&amp;c" first becomes "a b%26c"
        /// on the "&amp;" pass, then "a+b%26c" on the space pass. "%" is not in the table, so
        /// existing percent signs pass through untouched.
        /// </summary>
        public static string ReplaceSpecialCharacter(string str)
        {
            foreach (var c in SpecialCharacter)
            {
                str = str.Replace(c.Key, c.Value);
            }
            return str;
        }
        /// <summary>
        /// On public cloud it returns an empty string when the context has no tenant or no product
        /// is available. Otherwise it reads the instance id from the current product container
        /// directly.
        /// </summary>
        public static string GetProdInstCode(Context ctx)
        {
            if (ServiceFactory.GetDCNewService("").IsPublicCloud())
            {
                if (ctx.TenantId != null)
                {
                    var container = ProductModelContainerFactory.TryGetCurrent(ctx);
                    return container?.KDProduct == null ? "" : container.KDProduct.K3CloudProductInstanceID;
                }
                return "";
            }
            else
            {
                var container = ProductModelContainerFactory.TryGetCurrent(ctx);
                return container.KDProduct.K3CloudProductInstanceID;
            }
        }
        public static string GetProductVersion(Context ctx)
        {
            return ServiceHelper.GetService<IDataCenterService>().GetProductVersion(ctx);
        }
        public static bool IsPublicCloud()
        {
            return ServiceFactory.GetDCNewService("").IsPublicCloud();
        }
        /// <summary>
        /// Loads the whole file into memory and returns it as base64. FileMode.Open makes a missing
        /// file throw rather than create one. Files up to 4096 bytes take a single Read, and larger
        /// ones are copied in 4 KB chunks into an array sized to the full length.
        /// </summary>
        public static string ReadLocalFileBase64(string path)
        {
            byte[] data;
            using (FileStream fileStream = new FileStream(path, FileMode.Open))
            {
                int piecelen = 4096;//每次读取文件流的4KB
                fileStream.Position = 0;
                if (fileStream.Length <= piecelen)//如果总长度小于等于piecelen，一次性获取数组
                {
                    data = new byte[fileStream.Length];
                    int r = fileStream.Read(data, 0, (int)fileStream.Length);
                }
                else//总长度超过piecelen，分批获取。
                {
                    data = new byte[fileStream.Length];
                    long index = 0;
                    while (true)
                    {
                        byte[] d = new byte[piecelen];
                        int r = fileStream.Read(d, 0, piecelen);//每次读取piecelen长度的字节
                        Array.Copy(d, 0, data, index, r);//把刚才读取的字节存入data数组
                        index += r;
                        fileStream.Position = index;//设置文件流位置
                        // Example: a 10000-byte file reads 4096, 4096 and then 1808 bytes. The
                        // short last read, with index now 10000, ends the loop. A file of exactly
                        // 8192 bytes stops on the index check after two full reads.
                        if (r < piecelen || index >= fileStream.Length)//如果读取字节的长度小于piecelen 或 数组已满，跳出循环
                            break;
                    }
                }
                fileStream.Close();
            }
            return Convert.ToBase64String(data);
        }
        /// <summary>
        /// Invalid base64 throws FormatException before any file is touched. FileMode.Create
        /// overwrites an existing file at path.
        /// </summary>
        public static void SaveImageBase64(string path, string base64)
        {
            var imgBytes = Convert.FromBase64String(base64);
            using (FileStream fileStream = new FileStream(path, FileMode.Create))
            {
                fileStream.Write(imgBytes, 0, imgBytes.Length);
            }
        }
        /// <summary>
        /// A null secret is treated as an empty key. The 32-byte hash becomes 64 lowercase hex
        /// characters, and those characters are encoded and then base64-encoded. With a single-byte
        /// encoding this yields 88 characters, since 64 bytes form 22 groups of 3 and each group
        /// gives 4 characters.
        /// </summary>
        public static string HMACSHA256Sign(string content, string secret, Encoding encoding)
        {
            var finaSecret = secret ?? "";
            byte[] skBytes = encoding.GetBytes(finaSecret);
            byte[] contentBytes = encoding.GetBytes(content);
            using (HMACSHA256 sha256 = new HMACSHA256(skBytes))
            {
                byte[] hash = sha256.ComputeHash(contentBytes);
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    stringBuilder.Append(hash[i].ToString("x2"));
                }
                return Convert.ToBase64String(encoding.GetBytes(stringBuilder.ToString()));
            }
        }

        /// <summary>
        /// Returns at once and processes the ids one after another in a single queued task. An
        /// exception on one id ends the task, so later ids are not recorded, and the failure is
        /// only logged by the callback.
        /// </summary>
        public static void AsynRecordFirstPush(Context ctx, IDBService dbService, List<string> infoIds, Platform platform)
        {
            MainWorker.QuequeTask(ctx, ()=>
            {
                foreach(string infoId in infoIds)
                {
                    RecordFirstPush(ctx, dbService, infoId, platform);
                }
            }, (result) =>
            {
                if (!result.Success && result.Exception != null)
                {
                    Logger.Error("BAS - InformationCenter.CommonService.AsynRecordFirstPush", "Record First Push Failed!", result.Exception);
                }
            });
        }
        /// <summary>
        /// Single-id form of the method above, with the same background queuing and failure
        /// logging.
        /// </summary>
        public static void AsynRecordFirstPush(Context ctx, IDBService dbService, string infoId, Platform platform)
        {
            MainWorker.QuequeTask(ctx, () =>
            {
                RecordFirstPush(ctx, dbService, infoId, platform);
            }, (result) =>
            {
                if (!result.Success && result.Exception != null)
                {
                    Logger.Error("BAS - InformationCenter.CommonService.AsynRecordFirstPush", "Record First Push Failed!", result.Exception);
                }
            });
        }
        /// <summary>
        /// True if at least one receiver record exists for this information id, the context's
        /// current user and the platform. Only the first row is read.
        /// </summary>
        private static bool IsInformationPushed(Context ctx, IDBService dbService, string informationId, Platform platform)
        {
            string sql = $" select FID from {CommonService.INFO_RECEIVERRECORD_TABLE} where FInformationId = @FInformationId and FUserId = @FUserId and FPlatform=@FPlatform";
            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FInformationId", KDDbType.AnsiString, informationId));
            parameters.Add(new SqlParam("@FUserId", KDDbType.AnsiString,  ctx.UserId));
            parameters.Add(new SqlParam("@FPlatform", KDDbType.Int32, (int)platform));
            using (var reader = dbService.ExecuteReader(ctx, sql, parameters))
            {
                if (reader.Read())
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Check before insert means a repeated push keeps the FShowTime of the first recorded
        /// push. The FID comes from the table's own sequence, and FShowTime is the server's local
        /// time.
        /// </summary>
        private static void RecordFirstPush(Context ctx, IDBService dbService, string informationId, Platform platform)
        {
            if (IsInformationPushed(ctx, dbService, informationId, platform)) return;

            int fid = dbService.GetSequenceInt32(ctx, CommonService.INFO_RECEIVERRECORD_TABLE, 1).FirstOrDefault();

            string insertSql = $" insert into {CommonService.INFO_RECEIVERRECORD_TABLE} (FID, FInformationId, FUserId, FShowTime, FPlatform) values (@FID, @FInformationId, @FUserId, @FShowTime, @FPlatform)  ";
            List<SqlParam> parameters = new List<SqlParam>();
            parameters.Add(new SqlParam("@FID", KDDbType.Int32, fid));
            parameters.Add(new SqlParam("@FInformationId", KDDbType.AnsiString, informationId));
            parameters.Add(new SqlParam("@FUserId", KDDbType.Int32, (int)ctx.UserId));
            parameters.Add(new SqlParam("@FShowTime", KDDbType.DateTime, DateTime.Now));
            parameters.Add(new SqlParam("@FPlatform", KDDbType.Int32, (int)platform));
            dbService.Execute(ctx, insertSql, parameters);
        }

    }
}
