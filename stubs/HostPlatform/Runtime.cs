// Stand-in for the host platform's worker queue, logging, JSON and string helpers.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Kingdee.BOS.KDThread
{
    public class AsynResult
    {
        public bool Success { get; set; }
        public Exception Exception { get; set; }
        public string Message { get; set; }
    }

    public static class MainWorker
    {
        /// <summary>Runs the work on the thread pool, then hands its outcome to the callback.</summary>
        public static void QuequeTask(Context ctx, Action work, Action<AsynResult> callback)
        {
            Task.Run(() =>
            {
                var result = new AsynResult { Success = true };
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    result = new AsynResult { Success = false, Exception = ex, Message = ex.Message };
                }
                callback?.Invoke(result);
            });
        }
    }
}

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        public static void Info(string source, string message) => Console.Error.WriteLine($"INFO  {source}: {message}");

        public static void Error(string source, string message, Exception ex) => Console.Error.WriteLine($"ERROR {source}: {message} {ex}");
    }

    public static class LogHelper
    {
        public static void WriteDebugLog(string message) => Console.Error.WriteLine($"DEBUG {message}");
    }
}

namespace Kingdee.BOS.JSON
{
    /// <summary>A string-keyed dictionary written and read as a JSON object.</summary>
    public class JSONObject : Dictionary<string, object>
    {
        public static JSONObject Parse(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? new JSONObject() : JsonConvert.DeserializeObject<JSONObject>(json);
        }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public static class JSONExtensions
    {
        public static T DeserializeObject<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

namespace Kingdee.BOS.Core.Util
{
    public static class MD5Compute
    {
        public static string GetMD5String(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text ?? "")));
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static bool IsNotNullOrEmptyOrWhiteSpace(this string text) => !string.IsNullOrWhiteSpace(text);
    }
}
