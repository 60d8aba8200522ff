// Stand-in for the host platform's network helpers: plain HTTP to the configured addresses, the
// parameters as the query and the body as JSON. The sign-in service is a plain stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Kingdee.BOS.JSON;
using Newtonsoft.Json;

namespace Kingdee.BOS
{
    public static class HttpClient
    {
        private static readonly System.Net.Http.HttpClient _client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static string HttpGet(string url, JSONObject parameters, Dictionary<string, string> headers)
        {
            return Send(HttpMethod.Get, url, parameters, headers, null);
        }

        /// <summary>The image at the address as base64, or "" when it can't be had.</summary>
        public static string GetImageBase64(string url)
        {
            try
            {
                using (var response = _client.Send(new HttpRequestMessage(HttpMethod.Get, url)))
                {
                    return response.IsSuccessStatusCode
                        ? Convert.ToBase64String(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult()) : "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        internal static string Send(HttpMethod method, string url, JSONObject parameters, Dictionary<string, string> headers, JSONObject body)
        {
            var query = string.Join("&", parameters.Select(p => p.Key + "=" +
                Uri.EscapeDataString(p.Value as string ?? JsonConvert.SerializeObject(p.Value))));
            var request = new HttpRequestMessage(method, query.Length > 0 ? url + "?" + query : url);
            foreach (var header in headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            }
            using (var response = _client.Send(request))
            {
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}

namespace Kingdee.BOS.Core.Objects.Network
{
    public static class CloudPlatformClient
    {
        public static string HttpGet(string hostname, string path, JSONObject parameters)
        {
            return HttpClient.Send(HttpMethod.Get, $"http://{hostname}{path}", parameters, GetGWInHeaders(), null);
        }

        public static string HttpPost(string hostname, string path, JSONObject parameters, JSONObject body)
        {
            return HttpClient.Send(HttpMethod.Post, $"http://{hostname}{path}", parameters, GetGWInHeaders(), body);
        }

        /// <summary>The gateway's headers; the stand-in cloud asks for none.</summary>
        public static Dictionary<string, string> GetGWInHeaders() => new Dictionary<string, string>();
    }

    /// <summary>After a failure, no try for a short while; then try again.</summary>
    public static class ConnectStatus
    {
        private static readonly TimeSpan _pause = TimeSpan.FromSeconds(30);
        private static readonly ConcurrentDictionary<string, DateTime> _failures = new ConcurrentDictionary<string, DateTime>();

        public static bool IsTryToConnct(string key) => !_failures.TryGetValue(key, out var failed) || DateTime.UtcNow - failed >= _pause;

        public static void SetConnectSucceed(string key) => _failures.TryRemove(key, out _);

        public static void SetConnectFailture(string key) => _failures[key] = DateTime.UtcNow;
    }
}

namespace Kingdee.BOS.Core.YunZhiJia
{
    public class ResultInfo<T>
    {
        public T Result { get; set; }
    }

    public class YunZhiJiaAuthResult
    {
        public AuthData data { get; set; }

        public class AuthData
        {
            public string access_token { get; set; }
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    using Kingdee.BOS.Core.YunZhiJia;

    /// <summary>Plain stand-in for the sign-in service: it grants no token.</summary>
    public static class CloudPlatServiceHelper
    {
        public static ResultInfo<YunZhiJiaAuthResult> Authentication(Context ctx, string instCode, string passportId)
        {
            return new ResultInfo<YunZhiJiaAuthResult>();
        }
    }
}
