// Stand-in for ServiceStack.OrmLite (the package is not served): the connection factory and the
// IDbConnection extension methods the project calls, over the SQL Server stand-in. A table is the model's
// [Schema] + [Alias] (or its class name); its columns are the model's public read/write properties.
// Where and FirstOrDefault load the table and filter it with the compiled expression.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using ServiceStack.Data;
using ServiceStack.DataAnnotations;

namespace ServiceStack.Data
{
    public interface IDbConnectionFactory
    {
        IDbConnection OpenDbConnection();
    }
}

namespace ServiceStack.OrmLite
{
    public class OrmLiteConnectionFactory : IDbConnectionFactory
    {
        public string ConnectionString { get; set; }

        public OrmLiteConnectionFactory(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public IDbConnection OpenDbConnection()
        {
            // Always opens through SqlServer.SqlServerDb; ServiceStack's factory also takes a
            // dialect provider that chooses the database, which this constructor does not.
            return SqlServer.SqlServerDb.Open(ConnectionString);
        }
    }

    public static class OrmLiteConnectionFactoryExtensions
    {
        public static IDbConnection Open(this IDbConnectionFactory factory)
        {
            return factory.OpenDbConnection();
        }
    }

    /// <summary>How a model maps to its table.</summary>
    public class ModelDefinition
    {
        private static readonly Dictionary<Type, ModelDefinition> Cache = new Dictionary<Type, ModelDefinition>();

        public string Tabela { get; private set; }
        public List<PropertyInfo> Colunas { get; private set; }
        public PropertyInfo ChavePrimaria { get; private set; }
        public bool AutoIncremento { get; private set; }

        public static ModelDefinition Get(Type t)
        {
            lock (Cache)
            {
                ModelDefinition def;
                if (Cache.TryGetValue(t, out def))
                    return def;
                def = new ModelDefinition();
                var alias = t.GetCustomAttribute<AliasAttribute>();
                var schema = t.GetCustomAttribute<SchemaAttribute>();
                def.Tabela = (schema != null ? schema.Name + "." : "") + (alias != null ? alias.Name : t.Name);
                // Every public read/write property becomes a column; attributes such as [Ignore]
                // or [Reference], which ServiceStack's OrmLite honours, have no effect here.
                def.Colunas = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                    .ToList();
                def.ChavePrimaria = def.Colunas.FirstOrDefault(p => p.GetCustomAttribute<PrimaryKeyAttribute>() != null)
                    ?? def.Colunas.FirstOrDefault(p => string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase));
                def.AutoIncremento = def.ChavePrimaria != null && def.ChavePrimaria.GetCustomAttribute<AutoIncrementAttribute>() != null;
                Cache[t] = def;
                return def;
            }
        }
    }

    public static class OrmLiteExtensions
    {
        public static IDbTransaction OpenTransaction(this IDbConnection dbConn, IsolationLevel isolationLevel)
        {
            return dbConn.BeginTransaction(isolationLevel);
        }

        public static List<T> Select<T>(this IDbConnection dbConn) where T : new()
        {
            return Le<T>(dbConn, "SELECT * FROM " + ModelDefinition.Get(typeof(T)).Tabela);
        }

        /// <summary>
        /// ServiceStack's OrmLite sends this predicate to the database as a WHERE clause instead.
        /// </summary>
        public static List<T> Where<T>(this IDbConnection dbConn, Expression<Func<T, bool>> predicate) where T : new()
        {
            return dbConn.Select<T>().Where(predicate.Compile()).ToList();
        }

        public static T FirstOrDefault<T>(this IDbConnection dbConn, Expression<Func<T, bool>> predicate) where T : new()
        {
            return dbConn.Select<T>().FirstOrDefault(predicate.Compile());
        }

        public static T GetByIdOrDefault<T>(this IDbConnection dbConn, object id) where T : new()
        {
            var def = ModelDefinition.Get(typeof(T));
            return Le<T>(dbConn, "SELECT * FROM " + def.Tabela + " WHERE " + def.ChavePrimaria.Name + " = @id", id).FirstOrDefault();
        }

        public static int DeleteById<T>(this IDbConnection dbConn, object id)
        {
            var def = ModelDefinition.Get(typeof(T));
            return Executa(dbConn, "DELETE FROM " + def.Tabela + " WHERE " + def.ChavePrimaria.Name + " = @id", id);
        }

        public static int Delete<T>(this IDbConnection dbConn, Expression<Func<T, bool>> where) where T : new()
        {
            var def = ModelDefinition.Get(typeof(T));
            // Reads every matching row and then deletes each by its key, one statement per row,
            // whereas ServiceStack's OrmLite issues a single DELETE with the expression as its
            // WHERE.
            return dbConn.Where(where).Sum(x => dbConn.DeleteById<T>(def.ChavePrimaria.GetValue(x)));
        }

        public static void Insert<T>(this IDbConnection dbConn, params T[] objs)
        {
            var def = ModelDefinition.Get(typeof(T));
            var colunas = def.Colunas.Where(c => !(def.AutoIncremento && c == def.ChavePrimaria)).ToList();
            string sql = "INSERT INTO " + def.Tabela + " (" + string.Join(", ", colunas.Select(c => c.Name)) + ") VALUES ("
                + string.Join(", ", colunas.Select(c => "@" + c.Name)) + ")";
            foreach (var obj in objs)
            {
                using (var cmd = dbConn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    foreach (var c in colunas)
                        AddParam(cmd, c.Name, c.GetValue(obj));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static long GetLastInsertId(this IDbConnection dbConn)
        {
            using (var cmd = dbConn.CreateCommand())
            {
                // last_insert_rowid() is SQLite's function; ServiceStack's OrmLite asks its
                // dialect provider, which for SQL Server uses SCOPE_IDENTITY().
                cmd.CommandText = "SELECT last_insert_rowid()";
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        public static int Update<T>(this IDbConnection dbConn, T obj)
        {
            var def = ModelDefinition.Get(typeof(T));
            var colunas = def.Colunas.Where(c => c != def.ChavePrimaria).ToList();
            using (var cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = "UPDATE " + def.Tabela + " SET " + string.Join(", ", colunas.Select(c => c.Name + " = @" + c.Name))
                    + " WHERE " + def.ChavePrimaria.Name + " = @pk__";
                foreach (var c in colunas)
                    AddParam(cmd, c.Name, c.GetValue(obj));
                AddParam(cmd, "pk__", def.ChavePrimaria.GetValue(obj));
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>SELECT by the key, then INSERT when absent, else UPDATE. The new id is not written back.</summary>
        public static void Save<T>(this IDbConnection dbConn, T obj) where T : new()
        {
            var def = ModelDefinition.Get(typeof(T));
            object id = def.ChavePrimaria.GetValue(obj);
            if (dbConn.GetByIdOrDefault<T>(id) == null)
                dbConn.Insert(obj);
            else
                dbConn.Update(obj);
        }

        /// <summary>Writes only the fields of the anonymous projection to the rows that match the filter.</summary>
        public static int UpdateOnly<T, TKey>(this IDbConnection dbConn, T obj, Expression<Func<T, TKey>> onlyFields, Expression<Func<T, bool>> where) where T : new()
        {
            var def = ModelDefinition.Get(typeof(T));
            List<string> campos;
            var novo = onlyFields.Body as NewExpression;
            if (novo != null)
                campos = novo.Arguments.Select(a => ((MemberExpression)a).Member.Name).ToList();
            else
                campos = new List<string> { ((MemberExpression)onlyFields.Body).Member.Name };
            var colunas = def.Colunas.Where(c => campos.Contains(c.Name)).ToList();
            int n = 0;
            foreach (var linha in dbConn.Where(where))
            {
                using (var cmd = dbConn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE " + def.Tabela + " SET " + string.Join(", ", colunas.Select(c => c.Name + " = @" + c.Name))
                        + " WHERE " + def.ChavePrimaria.Name + " = @pk__";
                    foreach (var c in colunas)
                        AddParam(cmd, c.Name, c.GetValue(obj));
                    AddParam(cmd, "pk__", def.ChavePrimaria.GetValue(linha));
                    n += cmd.ExecuteNonQuery();
                }
            }
            return n;
        }

        private static int Executa(IDbConnection dbConn, string sql, object id)
        {
            using (var cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = sql;
                AddParam(cmd, "id", id);
                return cmd.ExecuteNonQuery();
            }
        }

        private static List<T> Le<T>(IDbConnection dbConn, string sql, object id = null) where T : new()
        {
            var def = ModelDefinition.Get(typeof(T));
            var lista = new List<T>();
            using (var cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = sql;
                if (id != null)
                    AddParam(cmd, "id", id);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        var obj = new T();
                        for (int i = 0; i < rd.FieldCount; i++)
                        {
                            var p = def.Colunas.FirstOrDefault(c => string.Equals(c.Name, rd.GetName(i), StringComparison.OrdinalIgnoreCase));
                            if (p != null && !rd.IsDBNull(i))
                                p.SetValue(obj, Converte(rd.GetValue(i), p.PropertyType));
                        }
                        lista.Add(obj);
                    }
                }
            }
            return lista;
        }

        /// <summary>Turns a stored value into the property's type (SQLite keeps dates as text and bits as integers).</summary>
        public static object Converte(object valor, Type tipo)
        {
            if (valor == null || valor is DBNull)
                return null;
            var t = Nullable.GetUnderlyingType(tipo) ?? tipo;
            if (t.IsInstanceOfType(valor))
                return valor;
            if (t.IsEnum)
                return Enum.ToObject(t, Convert.ToInt64(valor));
            if (t == typeof(Guid))
                return Guid.Parse(valor.ToString());
            if (t == typeof(DateTime) && valor is string)
                return DateTime.Parse((string)valor, System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ChangeType(valor, t, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void AddParam(IDbCommand cmd, string nome, object valor)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@" + nome;
            p.Value = valor ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
    }
}
