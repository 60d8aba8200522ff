using System;
using System.Collections.Generic;
using Kingdee.BOS.BusinessEntity.InformationCenter.InformationPlatform.Dto;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.App.InformationCenter.InformationPlatform
{
    class InformationAgent
    {
        /// <summary>
        /// Calls the information platform. A failed call is logged and gives Code -1.
        /// </summary>
        public InformationResponse GetInformations(string url, JSONObject parameters)
        {
            try
            {
                var json = HttpClient.HttpGet(url, parameters, new Dictionary<string, string>());
                return json.DeserializeObject<InformationResponse>();
            }
            catch (Exception ex)
            {
                Logger.Info("BAS - InformationPlatform.InformationAgent", $"url:{url} exception message:{ex.Message}");
                return new InformationResponse { Code = -1, Data = ex.Message };
            }
        }
    }
}
