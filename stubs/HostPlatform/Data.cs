// Stand-in for the host platform's data layer: runs every statement on SQLite, one file per
// Context.DBId, translating the SQL Server forms that the information center writes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS.Contracts
{
    public interface IDBService
    {
        IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters = null);
        int Execute(Context ctx, string sql, List<SqlParam> parameters = null);
        int[] GetSequenceInt32(Context ctx, string tableName, int count);
        long[] GetSequenceInt64(Context ctx, string tableName, int count);
        void BulkInserts(Context ctx, string sql, string tableName, DataTable rows);
    }

    internal class DBService : IDBService
    {
        private static readonly ConcurrentDictionary<string, bool> _prepared = new ConcurrentDictionary<string, bool>();

        public IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters = null)
        {
            var connection = Open(ctx);
            try
            {
                return Command(connection, sql, parameters).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public int Execute(Context ctx, string sql, List<SqlParam> parameters = null)
        {
            using (var connection = Open(ctx))
            {
                return Command(connection, sql, parameters).ExecuteNonQuery();
            }
        }

        public int[] GetSequenceInt32(Context ctx, string tableName, int count)
        {
            return GetSequenceInt64(ctx, tableName, count).Select(id => (int)id).ToArray();
        }

        /// <summary>Ids are unique per table, kept in the database, and start at 100001.</summary>
        public long[] GetSequenceInt64(Context ctx, string tableName, int count)
        {
            using (var connection = Open(ctx))
            {
                var last = (long)Command(connection,
                    "insert into T_HOST_SEQUENCE(FTABLE, FVALUE) values(@FTABLE, 100000 + @FCOUNT) " +
                    "on conflict(FTABLE) do update set FVALUE = FVALUE + @FCOUNT returning FVALUE",
                    new List<SqlParam> { new SqlParam("FTABLE", KDDbType.String, tableName.ToUpperInvariant()), new SqlParam("FCOUNT", KDDbType.Int32, count) })
                    .ExecuteScalar();
                return Enumerable.Range(0, count).Select(i => last - count + 1 + i).ToArray();
            }
        }

        /// <summary>Runs the statement once for each row, binding each column by its name.</summary>
        public void BulkInserts(Context ctx, string sql, string tableName, DataTable rows)
        {
            using (var connection = Open(ctx))
            using (var transaction = connection.BeginTransaction())
            {
                foreach (DataRow row in rows.Rows)
                {
                    var parameters = rows.Columns.Cast<DataColumn>()
                        .Select(c => new SqlParam(c.ColumnName, KDDbType.String, row[c])).ToList();
                    var command = Command(connection, sql, parameters);
                    command.Transaction = transaction;
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        private static SqliteConnection Open(Context ctx)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ctx.DBId }.ToString());
            connection.Open();
            if (_prepared.TryAdd(ctx.DBId, true))
            {
                Command(connection, "pragma journal_mode=wal; " +
                    "create table if not exists T_HOST_SEQUENCE(FTABLE varchar(100) primary key, FVALUE bigint); " +
                    "create table if not exists T_HOST_USERPARAMETER(FKEY varchar(100), FUSERID bigint, FVALUE ntext, primary key(FKEY, FUSERID))", null)
                    .ExecuteNonQuery();
            }
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, List<SqlParam> parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = Translate(sql);
            // Names are matched without regard to case, as on SQL Server.
            var names = Regex.Matches(command.CommandText, @"@\w+").Select(m => m.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(n => n, StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in parameters ?? new List<SqlParam>())
            {
                command.Parameters.AddWithValue(names.TryGetValue(parameter.Name, out var name) ? name : parameter.Name, Value(parameter.Value));
            }
            return command;
        }

        private static object Value(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case DateTime time: return time.ToString("yyyy-MM-dd HH:mm:ss");
                case char c: return c.ToString();
                default: return value;
            }
        }

        /// <summary>The SQL Server forms the feature uses, as the host's SQL layer turns them for other databases.</summary>
        private static string Translate(string sql)
        {
            var top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                sql = "select " + sql.Substring(top.Length) + "\nlimit " + top.Groups[1].Value;
            }
            sql = Regex.Replace(sql, @"^\s*delete\s+(?!from\s)", "delete from ", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"getdate\(\)", "datetime('now', 'localtime')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"convert\(\s*varchar\s*,\s*([^)]+)\)", "cast($1 as text)", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\{ts\s*'([^']*)'\}", "'$1'", RegexOptions.IgnoreCase);
        }
    }

    public interface IUserParameterService
    {
        string Load(Context ctx, string key, long userId, string subKey);
        void Save(Context ctx, string key, long userId, string value, string subKey, bool overwrite);
    }

    /// <summary>Keeps each value per key and user id in the database.</summary>
    internal class UserParameterService : IUserParameterService
    {
        public string Load(Context ctx, string key, long userId, string subKey)
        {
            using (var reader = Kingdee.BOS.App.ServiceHelper.GetService<IDBService>().ExecuteReader(ctx,
                "select FVALUE from T_HOST_USERPARAMETER where FKEY = @FKEY and FUSERID = @FUSERID", Key(key, userId)))
            {
                return reader.Read() ? reader["FVALUE"].ToString() : "";
            }
        }

        public void Save(Context ctx, string key, long userId, string value, string subKey, bool overwrite)
        {
            var parameters = Key(key, userId);
            parameters.Add(new SqlParam("FVALUE", KDDbType.String, value));
            Kingdee.BOS.App.ServiceHelper.GetService<IDBService>().Execute(ctx,
                "insert into T_HOST_USERPARAMETER(FKEY, FUSERID, FVALUE) values(@FKEY, @FUSERID, @FVALUE) " +
                "on conflict(FKEY, FUSERID) do update set FVALUE = excluded.FVALUE", parameters);
        }

        private static List<SqlParam> Key(string key, long userId)
        {
            return new List<SqlParam> { new SqlParam("FKEY", KDDbType.String, key), new SqlParam("FUSERID", KDDbType.Int64, userId) };
        }
    }

    public interface IDataCenterService
    {
        string GetProductVersion(Context ctx);
    }

    internal class DataCenterService : IDataCenterService
    {
        public string GetProductVersion(Context ctx) => KDConfiguration.Current.ProductVersion;
    }

    public static class ServiceFactory
    {
        public static DCNewService GetDCNewService(string name) => new DCNewService();
        public static BasePlatService GetBasePlatService(Context ctx) => new BasePlatService();
    }

    public class DCNewService
    {
        public bool IsPublicCloud() => KDConfiguration.Current.IsPublicCloud;
    }

    public class BasePlatService
    {
        public bool IsGetIndividuation(Context ctx) => KDConfiguration.Current.IsGetIndividuation;
    }

    public static class ProductModelContainerFactory
    {
        public static ProductModelContainer TryGetCurrent(Context ctx)
        {
            return new ProductModelContainer { KDProduct = new KDProduct { K3CloudProductInstanceID = KDConfiguration.Current.ProductInstanceId } };
        }
    }

    public class ProductModelContainer
    {
        public KDProduct KDProduct { get; set; }
    }

    public class KDProduct
    {
        public string K3CloudProductInstanceID { get; set; }
    }
}

namespace Kingdee.BOS.App
{
    using Kingdee.BOS.Contracts;

    public static class ServiceHelper
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>
        {
            { typeof(IDBService), new DBService() },
            { typeof(IUserParameterService), new UserParameterService() },
            { typeof(IDataCenterService), new DataCenterService() },
        };

        public static T GetService<T>() => (T)_services[typeof(T)];
    }
}

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        private static Contracts.IDBService Service => ServiceHelper.GetService<Contracts.IDBService>();

        public static IDataReader ExecuteReader(Context ctx, string sql, List<SqlParam> parameters = null) => Service.ExecuteReader(ctx, sql, parameters);

        public static int Execute(Context ctx, string sql, List<SqlParam> parameters = null) => Service.Execute(ctx, sql, parameters);

        public static void BulkInserts(Context ctx, string sql, string tableName, DataTable rows) => Service.BulkInserts(ctx, sql, tableName, rows);
    }
}
