/*
 * Fetches information and sends close requests to a remote push platform over HTTP, turning every
 * outcome into a response object instead of letting exceptions reach the caller. Each method first
 * asks ConnectStatus whether a request should be attempted at all. It then calls the platform,
 * deserializes the JSON reply and logs any reply whose errcode is not 200. Afterwards it records
 * success or failure against one shared status key. Transport or parsing errors come back as
 * errcode -1 with the exception message, so callers only need to inspect errcode.
 */
using Kingdee.BOS.BusinessEntity.InformationCenter.PushPlatform.Dto;
using Kingdee.BOS.Core.Objects.Network;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using System;
using Kingdee.BOS.App.InformationCenter.Utils;

namespace Kingdee.BOS.App.InformationCenter.PushPlatform
{
    class InformationAgent
    {
        /// <summary>
        /// All three methods read and update connection state under this one key, so a failure
        /// recorded by any of them is visible to the others' next check.
        /// </summary>
        private string _connectstatus_push_platform_key = "_connectstatus_push_platform_key";

        [Obsolete("已废弃，没有地方调用")]
        public Response<T> GetInformations<T>(string hostname, string path, JSONObject parameters) where T : class
        {
            // Skips the network call entirely and answers in the same shape as the exception path
            // below, with errcode -1, so callers handle both cases alike.
            if (!ConnectStatus.IsTryToConnct(_connectstatus_push_platform_key))
            {
                return new Response<T> { errcode = -1, description = "Connect Failture" };
            }
            // The scheme is fixed here, so hostname must come without one and path is appended as
            // given, normally starting with a slash.
            string url = $"https://{hostname}{path}";
            Response<T> result = null;
            try
            {
                var json = HttpClient.HttpGet(url, parameters, CloudPlatformClient.GetGWInHeaders());
                result = json.DeserializeObject<Response<T>>();
                // Only errcode 200 counts as success. Other codes are logged with the raw reply
                // but still returned unchanged to the caller.
                if (result.errcode != 200)
                {
                    var content = $"url:{url} result:{json}";
                    Logger.Info("BAS - InformationAgent", content);
                }
                // Reached whenever a reply arrived and deserialized, including non-200 errcodes,
                // because the transport itself worked.
                ConnectStatus.SetConnectSucceed(_connectstatus_push_platform_key);
            }
            catch(Exception ex)
            {
                // Any exception from the request, deserialization or errcode check ends here, so
                // the method returns a response and does not throw.
                result = new Response<T> { errcode = -1, description = ex.Message };
                ConnectStatus.SetConnectFailture(_connectstatus_push_platform_key);
                string content = $"url:{url} exception message:{ex.Message}";
                Logger.Info("BAS - InformationAgent", content);
            }
            return result;
        }

        /// <summary>
        /// Same gating, logging and error mapping as the method above. The difference is that
        /// CloudPlatformClient assembles the request from hostname and path, and the log lines
        /// include the query parameters.
        /// </summary>
        public Response<T> GetInformationsFromCloudPlatform<T>(string hostname, string path, JSONObject parameters) where T : class
        {
            if (!ConnectStatus.IsTryToConnct(_connectstatus_push_platform_key))
            {
                return new Response<T> { errcode = -1, description = "Connect Failture" };
            }

            Response<T> result = null;
            try
            {
                var json = CloudPlatformClient.HttpGet(hostname, path, parameters);
                result = json.DeserializeObject<Response<T>>();
                if (result.errcode != 200)
                {
                    var content = $"hostname:{hostname}, path:{path}, parameters:{parameters.ToString()}, result:{json}";
                    Logger.Info("BAS - InformationAgent", content);
                }
                ConnectStatus.SetConnectSucceed(_connectstatus_push_platform_key);
            }
            catch (Exception ex)
            {
                result = new Response<T> { errcode = -1, description = ex.Message };
                ConnectStatus.SetConnectFailture(_connectstatus_push_platform_key);
                string content = $"hostname:{hostname}, path:{path}, parameters:{parameters.ToString()}, exception message:{ex.Message}";
                Logger.Info("BAS - InformationAgent", content);
            }
            return result;
        }

        /// <summary>
        /// POST counterpart that also sends a body and returns a ShieldResponse. It uses the same
        /// connection gate, the same errcode 200 rule and the same mapping of exceptions to errcode
        /// -1.
        /// </summary>
        public ShieldResponse CloseInformationFromCloudPlatform(string hostname, string path, JSONObject parameters, JSONObject body)
        {
            if (!ConnectStatus.IsTryToConnct(_connectstatus_push_platform_key))
            {
                return new ShieldResponse { errcode = -1, description = "Connect Failture" };
            }

            ShieldResponse result = null;
            try
            {
                var json = CloudPlatformClient.HttpPost(hostname, path, parameters, body);
                result = json.DeserializeObject<ShieldResponse>();
                if (result.errcode != 200)
                {
                    // The body is logged alongside the parameters so a rejected close request can
                    // be reproduced from the log.
                    var content = $"hostname:{hostname}, path:{path}, parameters:{parameters.ToString()}, body:{body.ToString()}, result:{json}";
                    Logger.Info("BAS - InformationAgent", content);
                }
                ConnectStatus.SetConnectSucceed(_connectstatus_push_platform_key);
            }
            catch (Exception ex)
            {
                result = new ShieldResponse { errcode = -1, description = ex.Message };
                ConnectStatus.SetConnectFailture(_connectstatus_push_platform_key);
                string content = $"hostname:{hostname}, path:{path}, parameters:{parameters.ToString()}, body:{body.ToString()}, exception message:{ex.Message}";
                Logger.Info("BAS - InformationAgent", content);
            }
            return result;
        }
    }
}
