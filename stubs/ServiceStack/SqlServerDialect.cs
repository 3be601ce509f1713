// SQL Server stand-in. The licence service is written for SQL Server (OrmLite's SqlServerDialect);
// there is none here, so this dialect hands every statement to SQLite through Mono.Data.Sqlite, on the
// file that the connection string (appSetting ConnectionInfo) names. Of the SQL it is given it rewrites
// only what SQLite cannot run: the [LicenseService].[dbo]. and [dbo]. prefixes, and 'true'/'false'
// literals set on bit columns. Like SQL Server it enforces foreign keys and compares text without case.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace ServiceStack.OrmLite
{
    public class SqlServerDialect : IOrmLiteDialectProvider
    {
        public static IOrmLiteDialectProvider Provider { get; } = new SqlServerDialect();

        private static readonly Regex SchemaPrefix = new Regex(@"(\[\w+\]\.)?\[dbo\]\.", RegexOptions.IgnoreCase);

        public IDbConnection OpenConnection(string connectionString)
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA foreign_keys = ON";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        public string ToNativeSql(string sql, IEnumerable<string> bitColumns)
        {
            sql = SchemaPrefix.Replace(sql, "");
            foreach (var column in bitColumns ?? Enumerable.Empty<string>())
                sql = Regex.Replace(sql, $@"(\b{column}""?\s*=\s*)'(true|false)'",
                    m => m.Groups[1].Value + (m.Groups[2].Value.ToLower() == "true" ? "1" : "0"), RegexOptions.IgnoreCase);
            return sql;
        }

        public string GetQuotedValue(object value)
        {
            switch (value)
            {
                case null: return "NULL";
                case bool flag: return flag ? "1" : "0";
                case DateTime date: return "'" + date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case string text: return "'" + text.Replace("'", "''") + "'";
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                default: return "'" + value.ToString().Replace("'", "''") + "'";
            }
        }

        public string GetColumnType(Type type)
        {
            if (type == typeof(bool)) return "BOOLEAN";
            if (type == typeof(DateTime)) return "DATETIME";
            if (type.IsPrimitive) return "INTEGER";
            if (type == typeof(decimal)) return "DECIMAL";
            return type == typeof(string) ? "VARCHAR(8000) COLLATE NOCASE" : "TEXT";
        }

        public string AutoIncrementKey => "INTEGER PRIMARY KEY AUTOINCREMENT";
        public string DropTableIfExists => "DROP TABLE IF EXISTS";
        public string LastInsertIdSql => "SELECT last_insert_rowid()";
    }
}
