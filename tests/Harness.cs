using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using CloudPlatform;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InformationCenter.Tests
{
    /// <summary>The host's part, as the example does it, against the cloud stand-in and its sample content.</summary>
    static class Harness
    {
        public static string CloudHost { get; private set; }

        [ModuleInitializer]
        internal static void Start()
        {
            // The information synchro skips 00:00 to 08:00 local time: run at local noon, whatever the hour.
            var offset = 12 - DateTime.UtcNow.Hour;
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (offset > 0 ? "-" : "+") + Math.Abs(offset));
            TimeZoneInfo.ClearCachedData();

            CloudHost = StartCloud(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content.json")));
            KDConfiguration.Current = new KDConfiguration
            {
                CloudPlatformHostname = CloudHost,
                AdvertisementUrl = "http://" + CloudHost,
                InformationStartInterval = 0,
                InformationSynchroInterval = 60,
            };
        }

        /// <summary>Serves the content, its sample addresses pointed at the new server; gives host:port.</summary>
        public static string StartCloud(string content)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            CloudPlatformServer.Start(port, JObject.Parse(content.Replace("127.0.0.1:5080", "127.0.0.1:" + port)));
            return "127.0.0.1:" + port;
        }

        /// <summary>A user's context on a new database with the schema.</summary>
        public static Context NewDatabase(long userId, string passportId, ClientType clientType = ClientType.Web)
        {
            var ctx = new Context
            {
                DBId = Path.Combine(Path.GetTempPath(), "infocenter-" + Guid.NewGuid().ToString("N") + ".db"),
                UserId = userId,
                KDPassportId = passportId,
                ClientType = clientType,
            };
            DBUtils.Execute(ctx, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
            return ctx;
        }

        public static Context As(this Context ctx, long userId, string passportId, ClientType clientType = ClientType.Web)
        {
            return new Context { DBId = ctx.DBId, UserId = userId, KDPassportId = passportId, ClientType = clientType };
        }

        public static List<string> Column(Context ctx, string sql, params SqlParam[] parameters)
        {
            var values = new List<string>();
            using (var reader = DBUtils.ExecuteReader(ctx, sql, new List<SqlParam>(parameters)))
            {
                while (reader.Read())
                {
                    values.Add(reader[0].ToString());
                }
            }
            return values;
        }

        /// <summary>Waits for background work: the condition must hold within ten seconds.</summary>
        public static void Eventually(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
    }
}
