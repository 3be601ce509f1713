// Replacement for ServiceStack.OrmLite: a connection factory and the extension methods the licence
// service calls. Tables come from the classes (the property named Id, else the first, is the key;
// [AutoIncrement] keys are left to the database on insert; [References] and [Index] give foreign
// keys and indexes). SQL built here takes its values as parameters; SQL handed in runs as written,
// through the dialect, which rewrites only what its database cannot run.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using ServiceStack.DataAnnotations;

namespace ServiceStack.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ReferencesAttribute : Attribute
    {
        public Type Type { get; }

        public ReferencesAttribute(Type type)
        {
            Type = type;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IndexAttribute : Attribute
    {
        public bool Unique { get; set; }
    }
}

namespace ServiceStack.OrmLite
{
    public interface IDbConnectionFactory
    {
        IDbConnection OpenDbConnection();
    }

    public interface IOrmLiteDialectProvider
    {
        IDbConnection OpenConnection(string connectionString);
        /// <summary>The statement in a form the database runs; bitColumns are the bool columns of its table, if known.</summary>
        string ToNativeSql(string sql, IEnumerable<string> bitColumns);
        string GetQuotedValue(object value);
        string GetColumnType(Type type);
        string AutoIncrementKey { get; }
        string DropTableIfExists { get; }
        string LastInsertIdSql { get; }
    }

    public class OrmLiteConnectionFactory : IDbConnectionFactory
    {
        internal static IOrmLiteDialectProvider Dialect;
        private readonly string connectionString;

        public OrmLiteConnectionFactory(string connectionString, IOrmLiteDialectProvider dialectProvider)
        {
            this.connectionString = connectionString;
            Dialect = dialectProvider;
        }

        public IDbConnection OpenDbConnection()
        {
            return Dialect.OpenConnection(connectionString);
        }
    }

    public static class OrmLiteExtensions
    {
        private static IOrmLiteDialectProvider Dialect => OrmLiteConnectionFactory.Dialect;

        public static string SqlFormat(this string sqlText, params object[] sqlParams)
        {
            return string.Format(sqlText, sqlParams.Select(Dialect.GetQuotedValue).ToArray());
        }

        public static List<T> Select<T>(this IDbConnection db, string sqlFilter, params object[] filterParams) where T : new()
        {
            // The filter is always appended after WHERE, so it must be a bare condition; OrmLite's
            // Select also accepts a full SELECT statement in its place.
            return Query<T>(db, $"SELECT {string.Join(",", Columns<T>().Select(p => Quote(p.Name)))} FROM {Quote(typeof(T).Name)} WHERE "
                + sqlFilter.SqlFormat(filterParams), null);
        }

        public static T QuerySingle<T>(this IDbConnection db, string sql) where T : new()
        {
            return Query<T>(db, sql, null).FirstOrDefault();
        }

        /// <summary>The first row whose columns equal the anonymous object's properties, or null.</summary>
        public static T QuerySingle<T>(this IDbConnection db, object anonType) where T : new()
        {
            var filter = anonType.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(anonType, null));
            return Query<T>(db, $"SELECT {string.Join(",", Columns<T>().Select(p => Quote(p.Name)))} FROM {Quote(typeof(T).Name)} WHERE "
                + string.Join(" AND ", filter.Keys.Select(k => Quote(k) + " = @" + k)), filter).FirstOrDefault();
        }

        public static void Insert<T>(this IDbConnection db, params T[] objs)
        {
            var columns = Columns<T>().Where(p => !p.IsDefined(typeof(AutoIncrementAttribute), true)).ToList();
            foreach (var obj in objs)
            {
                Execute(db, $"INSERT INTO {Quote(typeof(T).Name)} ({string.Join(",", columns.Select(p => Quote(p.Name)))}) "
                    + $"VALUES ({string.Join(",", columns.Select(p => "@" + p.Name))})",
                    columns.ToDictionary(p => p.Name, p => p.GetValue(obj, null)));
            }
        }

        public static int Update<T>(this IDbConnection db, string set, string where)
        {
            var bitColumns = Columns<T>().Where(p => p.PropertyType == typeof(bool)).Select(p => p.Name);
            return Execute(db, Dialect.ToNativeSql($"UPDATE {Quote(typeof(T).Name)} SET {set} WHERE {where}", bitColumns), null);
        }

        public static int ExecuteSql(this IDbConnection db, string sql)
        {
            return Execute(db, sql, null);
        }

        public static long GetLastInsertId(this IDbConnection db)
        {
            using (var command = Command(db, Dialect.LastInsertIdSql, null))
                return Convert.ToInt64(command.ExecuteScalar());
        }

        public static void DropTable<T>(this IDbConnection db)
        {
            Execute(db, Dialect.DropTableIfExists + " " + Quote(typeof(T).Name), null);
        }

        public static void CreateTable<T>(this IDbConnection db)
        {
            var columns = Columns<T>();
            var key = columns.FirstOrDefault(p => p.Name == "Id") ?? columns[0];
            // Foreign keys in this stub always reference the column named Id of the referenced
            // table, while OrmLite points them at that type's primary key.
            var definitions = columns.Select(p => Quote(p.Name) + " " + (p == key && p.IsDefined(typeof(AutoIncrementAttribute), true)
                ? Dialect.AutoIncrementKey
                : Dialect.GetColumnType(p.PropertyType) + (p == key ? " PRIMARY KEY" : p.PropertyType.IsValueType ? " NOT NULL" : " NULL")))
                .Concat(columns.Where(p => p.IsDefined(typeof(ReferencesAttribute), true)).Select(p =>
                    $"FOREIGN KEY ({Quote(p.Name)}) REFERENCES {Quote(p.GetCustomAttribute<ReferencesAttribute>().Type.Name)} (\"Id\")"));
            Execute(db, $"CREATE TABLE {Quote(typeof(T).Name)} ({string.Join(", ", definitions)})", null);

            foreach (var p in columns.Where(p => p.IsDefined(typeof(IndexAttribute), true)))
            {
                var unique = p.GetCustomAttribute<IndexAttribute>().Unique;
                Execute(db, $"CREATE {(unique ? "UNIQUE " : "")}INDEX {(unique ? "u" : "")}idx_{typeof(T).Name.ToLower()}_{p.Name.ToLower()} "
                    + $"ON {Quote(typeof(T).Name)} ({Quote(p.Name)})", null);
            }
        }

        private static List<PropertyInfo> Columns<T>()
        {
            return typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite).ToList();
        }

        private static string Quote(string name)
        {
            return "\"" + name + "\"";
        }

        private static bool IsScalar(Type type)
        {
            return type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal);
        }

        private static IDbCommand Command(IDbConnection db, string sql, IDictionary<string, object> parameters)
        {
            var command = db.CreateCommand();
            command.CommandText = Dialect.ToNativeSql(sql, null);
            foreach (var parameter in parameters ?? new Dictionary<string, object>())
            {
                var dbParameter = command.CreateParameter();
                dbParameter.ParameterName = "@" + parameter.Key;
                var value = parameter.Value;
                // Values that are neither scalar nor bool are stored as JSON text here, where
                // OrmLite would write them in its JSV format.
                dbParameter.Value = value == null ? DBNull.Value
                    : value is bool flag ? (flag ? 1 : 0)
                    : IsScalar(value.GetType()) ? value
                    : new JavaScriptSerializer().Serialize(value);
                command.Parameters.Add(dbParameter);
            }
            return command;
        }

        private static int Execute(IDbConnection db, string sql, IDictionary<string, object> parameters)
        {
            using (var command = Command(db, sql, parameters))
                return command.ExecuteNonQuery();
        }

        /// <summary>Maps each row's columns to the properties of the same name (any case); other columns and properties stay.</summary>
        private static List<T> Query<T>(IDbConnection db, string sql, IDictionary<string, object> parameters) where T : new()
        {
            var rows = new List<T>();
            var properties = Columns<T>();
            using (var command = Command(db, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var property = properties.FirstOrDefault(p => string.Equals(p.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
                        if (property == null || reader.IsDBNull(i)) continue;
                        var value = reader.GetValue(i);
                        var type = property.PropertyType;
                        property.SetValue(row, !IsScalar(type) ? new JavaScriptSerializer().Deserialize((string)value, type)
                            : type == typeof(DateTime) && value is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture)
                            : Convert.ChangeType(value, type, CultureInfo.InvariantCulture), null);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }
    }
}
