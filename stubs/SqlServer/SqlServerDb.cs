// Stand-in for the SQL Server database server, which can't be had here.
// It opens the SQLite file that a connection string names ("Data Source=..."): the main database is
// :memory: and the file is attached AS dbo, so dbo.X and a bare X reach the same table. GETDATE() is a
// registered function, and the T-SQL forms SQLite lacks are turned into its own before a statement runs.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class SqlServerDb
    {
        private static readonly HashSet<string> FicheirosPreparados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Script run once per file and process when the file is first opened (set by the program).</summary>
        public static string Esquema { get; set; }

        public static SqlServerConnection Open(string connectionString)
        {
            var cnn = new SqlServerConnection(connectionString);
            cnn.Open();
            return cnn;
        }

        internal static void Prepara(SqlServerConnection cnn, string ficheiro)
        {
            lock (FicheirosPreparados)
            {
                if (string.IsNullOrEmpty(Esquema) || FicheirosPreparados.Contains(ficheiro))
                    return;
                using (var cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = Esquema;
                    cmd.ExecuteNonQuery();
                }
                FicheirosPreparados.Add(ficheiro);
            }
        }

        private static readonly Regex RxTop = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s*\(?\s*(\d+)\s*\)?(.*?)(;?\s*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex RxUcase = new Regex(@"\{\s*fn\s+UCASE\s*\((.*?)\)\s*\}", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex RxIsNull = new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase);

        /// <summary>Turns the T-SQL forms that SQLite lacks into SQLite's own.</summary>
        public static string Traduz(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;
            sql = RxIsNull.Replace(sql, "IFNULL(");
            sql = RxUcase.Replace(sql, "UPPER($1) COLLATE NOCASE");
            var m = RxTop.Match(sql);
            if (m.Success)
                sql = m.Groups[1].Value + m.Groups[3].Value + " LIMIT " + m.Groups[2].Value + m.Groups[4].Value;
            return sql;
        }
    }

    /// <summary>A connection to the attached file; its commands join the open transaction by themselves.</summary>
    public class SqlServerConnection : DbConnection
    {
        private readonly SqliteConnection Interna;
        private readonly string Ficheiro;
        private string TextoLigacao;
        internal DbTransaction TransacaoAtual;

        public SqlServerConnection(string connectionString)
        {
            TextoLigacao = connectionString;
            Ficheiro = new SqliteConnectionStringBuilder(connectionString).DataSource;
            Interna = new SqliteConnection("Data Source=:memory:");
        }

        public override string ConnectionString { get { return TextoLigacao; } set { TextoLigacao = value; } }
        /// <summary>
        /// Database is always "dbo" here, the alias the file is attached under, whereas
        /// SqlConnection.Database names the connection's current database.
        /// </summary>
        public override string Database { get { return "dbo"; } }
        public override string DataSource { get { return Ficheiro; } }
        public override string ServerVersion { get { return Interna.ServerVersion; } }
        public override ConnectionState State { get { return Interna.State; } }

        public override void Open()
        {
            Interna.Open();
            Interna.CreateFunction("GETDATE", () => DateTime.Now);
            using (var cmd = Interna.CreateCommand())
            {
                cmd.CommandText = "ATTACH DATABASE @f AS dbo; PRAGMA dbo.journal_mode=WAL; PRAGMA busy_timeout=10000;";
                cmd.Parameters.AddWithValue("@f", Ficheiro);
                cmd.ExecuteNonQuery();
            }
            SqlServerDb.Prepara(this, System.IO.Path.GetFullPath(Ficheiro));
        }

        public override void Close()
        {
            Interna.Close();
        }

        /// <summary>
        /// Changing database does nothing in this stub, while SqlConnection.ChangeDatabase switches
        /// the open connection to the named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            TransacaoAtual = Interna.BeginTransaction(isolationLevel);
            return TransacaoAtual;
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlServerCommand(this, Interna.CreateCommand());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Interna.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>A command whose T-SQL text is translated when it runs.</summary>
    public class SqlServerCommand : DbCommand
    {
        private readonly SqlServerConnection Ligacao;
        private readonly SqliteCommand Interno;

        internal SqlServerCommand(SqlServerConnection ligacao, SqliteCommand interno)
        {
            Ligacao = ligacao;
            Interno = interno;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get { return Interno.CommandTimeout; } set { Interno.CommandTimeout = value; } }
        public override CommandType CommandType { get { return Interno.CommandType; } set { Interno.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return Interno.UpdatedRowSource; } set { Interno.UpdatedRowSource = value; } }
        protected override DbConnection DbConnection { get { return Ligacao; } set { } }
        protected override DbParameterCollection DbParameterCollection { get { return Interno.Parameters; } }
        /// <summary>
        /// The command always runs in its connection's current transaction, and any transaction
        /// assigned to it is ignored; SqlCommand instead uses its own Transaction property and
        /// throws when the connection has a pending local transaction that the command was not
        /// given.
        /// </summary>
        protected override DbTransaction DbTransaction { get { return Ligacao.TransacaoAtual; } set { } }

        private void Prepara()
        {
            Interno.CommandText = SqlServerDb.Traduz(CommandText);
            var t = Ligacao.TransacaoAtual as SqliteTransaction;
            Interno.Transaction = t != null && t.Connection != null ? t : null;
            foreach (SqliteParameter p in Interno.Parameters)
            {
                if (p.Value == null)
                    p.Value = DBNull.Value;
                if (!p.ParameterName.StartsWith("@") && !p.ParameterName.StartsWith("$") && !p.ParameterName.StartsWith(":"))
                    p.ParameterName = "@" + p.ParameterName;
            }
        }

        public override void Cancel()
        {
            Interno.Cancel();
        }

        public override int ExecuteNonQuery()
        {
            Prepara();
            return Interno.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            Prepara();
            return Interno.ExecuteScalar();
        }

        /// <summary>
        /// Prepare does nothing here, while SqlCommand.Prepare creates a prepared version of the
        /// command on the server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return Interno.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Prepara();
            return Interno.ExecuteReader(behavior);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Interno.Dispose();
            base.Dispose(disposing);
        }
    }
}
