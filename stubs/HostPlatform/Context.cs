// Stand-in for the host platform: the session context, the settings and the SQL parameter types.
namespace Kingdee.BOS
{
    public enum ClientType { Web, ThinClient, Mobile, MobileApp, Silverlight, Html, WPF }

    public enum KDDbType { AnsiString, String, Int32, Int64, DateTime, HexBinary }

    public class Context
    {
        public long UserId { get; set; }
        public string KDPassportId { get; set; }
        public ClientType ClientType { get; set; }
        /// <summary>Names the database: the path of its SQLite file.</summary>
        public string DBId { get; set; }
        public string TenantId { get; set; }
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            Name = name.StartsWith("@") ? name : "@" + name;
            DbType = dbType;
            Value = value;
        }

        public string Name { get; }
        public KDDbType DbType { get; }
        public object Value { get; }
    }

    /// <summary>The one settings object; the example and the tests fill it.</summary>
    public class KDConfiguration
    {
        public static KDConfiguration Current { get; set; } = new KDConfiguration();

        /// <summary>Minutes before the information synchro first runs.</summary>
        public int InformationStartInterval { get; set; } = 1;
        /// <summary>Minutes between two runs of the information synchro.</summary>
        public int InformationSynchroInterval { get; set; } = 60;
        /// <summary>Host and port of the cloud push platform, such as 127.0.0.1:5080.</summary>
        public string CloudPlatformHostname { get; set; } = "127.0.0.1:5080";
        /// <summary>Base address of the information platform, such as http://127.0.0.1:5080.</summary>
        public string AdvertisementUrl { get; set; } = "http://127.0.0.1:5080";
        public string ProductVersion { get; set; } = "8.2.0";
        public string ProductInstanceId { get; set; } = "local-instance";
        public bool IsPublicCloud { get; set; }
        public bool IsGetIndividuation { get; set; }
    }
}
