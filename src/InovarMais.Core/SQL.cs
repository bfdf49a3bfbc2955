using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using InovarMais.Core.Shared;

namespace InovarMais.Core
{
    /// <summary>A named value for a statement; the name is written without '@'.</summary>
    public class Parameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Raw SQL on the program's databases. Every connection is opened through the database server's driver;
    /// a new database gets the program's schema (Schema.sql) the first time it is opened.
    /// </summary>
    public static class SQL
    {
        /// <summary>The billing database, by its own name.</summary>
        public enum BD
        {
            FATURACAO
        }

        public static readonly Parameter[] EmptyParam = new Parameter[0];

        /// <summary>
        /// Gives the database server the program's schema, applied to each database the first time it is opened.
        /// </summary>
        public static void Prepara()
        {
            if (SqlServer.SqlServerDb.Esquema != null)
                return;
            using (var s = typeof(SQL).Assembly.GetManifestResourceStream("Faturacao.Schema.sql"))
            using (var r = new StreamReader(s))
                SqlServer.SqlServerDb.Esquema = r.ReadToEnd();
        }

        public static string GetConnectionString(BdItem item)
        {
            Prepara();
            return Settings.Get("ConnectionStrings." + item);
        }

        public static string GetConnectionString(BD bd)
        {
            return GetConnectionString(BdItem.Faturacao);
        }

        public static IDbConnection Open(string connectionString)
        {
            Prepara();
            return SqlServer.SqlServerDb.Open(connectionString);
        }

        public static Parameter Parameter<T>(string name, T value)
        {
            return new Parameter { Name = name, Value = value };
        }

        public static DataTable Q(string connectionString, string sql, params Parameter[] ps)
        {
            using (var cnn = Open(connectionString))
            using (var cmd = Comando(cnn, sql, ps))
            using (var rd = cmd.ExecuteReader())
            {
                var dt = new DataTable();
                for (int i = 0; i < rd.FieldCount; i++)
                    dt.Columns.Add(rd.GetName(i), typeof(object));
                while (rd.Read())
                {
                    var valores = new object[rd.FieldCount];
                    rd.GetValues(valores);
                    dt.Rows.Add(valores);
                }
                return dt;
            }
        }

        public static DataTable Q(BdItem item, string sql, params Parameter[] ps)
        {
            return Q(GetConnectionString(item), sql, ps);
        }

        public static DataTable Q(BD bd, string sql, params Parameter[] ps)
        {
            return Q(GetConnectionString(bd), sql, ps);
        }

        public static int X(string connectionString, string sql, params Parameter[] ps)
        {
            using (var cnn = Open(connectionString))
            using (var cmd = Comando(cnn, sql, ps))
                return cmd.ExecuteNonQuery();
        }

        private static IDbCommand Comando(IDbConnection cnn, string sql, Parameter[] ps)
        {
            var cmd = cnn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var p in ps ?? EmptyParam)
            {
                var dp = cmd.CreateParameter();
                dp.ParameterName = "@" + p.Name;
                dp.Value = p.Value ?? DBNull.Value;
                cmd.Parameters.Add(dp);
            }
            return cmd;
        }
    }
}
