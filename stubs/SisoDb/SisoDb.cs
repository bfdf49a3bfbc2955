// Stand-in for SisoDb, the document store (the package is not served). One table per document type,
// named as the type, with its id and its JSON (Id INTEGER PRIMARY KEY, Json TEXT), over the SQL Server
// stand-in. Insert sets the id; Update checks and renews ConcurrencyToken where the type has one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;

namespace SisoDb
{
    public class SisoConcurrencyException : Exception
    {
        public SisoConcurrencyException(string message) : base(message)
        {
        }
    }

    public interface ISisoQueryable<T> : IEnumerable<T> where T : class
    {
        ISisoQueryable<T> Where(Expression<Func<T, bool>> predicate);
        T FirstOrDefault();
        T FirstOrDefault(Expression<Func<T, bool>> predicate);
        bool Any();
        List<T> ToList();
    }

    public interface ISession : IDisposable
    {
        bool Exists<T>(object id) where T : class;
        T GetById<T>(object id) where T : class;
        ISisoQueryable<T> Query<T>() where T : class;
        ISession Insert<T>(T item) where T : class;
        ISession Update<T>(T item) where T : class;
        ISession DeleteById<T>(object id) where T : class;
    }

    /// <summary>The database: each session opens its own connection.</summary>
    public class SisoDatabase
    {
        public string ConnectionString { get; private set; }

        public SisoDatabase(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public ISession BeginSession()
        {
            return new Session(SqlServer.SqlServerDb.Open(ConnectionString));
        }
    }

    internal class Queryable<T> : ISisoQueryable<T> where T : class
    {
        private readonly IEnumerable<T> Itens;

        public Queryable(IEnumerable<T> itens)
        {
            Itens = itens;
        }

        /// <summary>
        /// Where and both FirstOrDefault overloads compile the expression and run it over documents
        /// that Query has already read in full, ordered by Id, so all filtering happens in memory;
        /// SisoDb itself translates such query expressions into SQL that the database runs.
        /// </summary>
        public ISisoQueryable<T> Where(Expression<Func<T, bool>> predicate) { return new Queryable<T>(Itens.Where(predicate.Compile()).ToList()); }
        public T FirstOrDefault() { return Itens.FirstOrDefault(); }
        public T FirstOrDefault(Expression<Func<T, bool>> predicate) { return Itens.FirstOrDefault(predicate.Compile()); }
        public bool Any() { return Itens.Any(); }
        public List<T> ToList() { return Itens.ToList(); }
        public IEnumerator<T> GetEnumerator() { return Itens.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    internal class Session : ISession
    {
        private readonly DbConnection Ligacao;

        public Session(DbConnection ligacao)
        {
            Ligacao = ligacao;
        }

        private static string Tabela<T>() { return "dbo." + typeof(T).Name; }

        private static PropertyInfo Propriedade<T>(string nome)
        {
            return typeof(T).GetProperty(nome, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        private DbCommand Comando(string sql, params object[] valores)
        {
            var cmd = Ligacao.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < valores.Length; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = valores[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        private List<T> Le<T>(string filtro, params object[] valores)
        {
            var lista = new List<T>();
            using (var cmd = Comando("SELECT Id, Json FROM " + Tabela<T>() + filtro + " ORDER BY Id", valores))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                    lista.Add(JsonConvert.DeserializeObject<T>(rd.GetString(1)));
            }
            return lista;
        }

        public bool Exists<T>(object id) where T : class
        {
            using (var cmd = Comando("SELECT COUNT(*) FROM " + Tabela<T>() + " WHERE Id = @p0", id))
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }

        public T GetById<T>(object id) where T : class
        {
            return Le<T>(" WHERE Id = @p0", id).FirstOrDefault();
        }

        public ISisoQueryable<T> Query<T>() where T : class
        {
            return new Queryable<T>(Le<T>(""));
        }

        public ISession Insert<T>(T item) where T : class
        {
            var pId = Propriedade<T>("Id");
            var pToken = Propriedade<T>("ConcurrencyToken");
            if (pToken != null && pToken.PropertyType == typeof(Guid))
                pToken.SetValue(item, Guid.NewGuid());
            object id = pId.GetValue(item);
            bool temId = id != null && !(id is int && (int)id == 0) && !(id is Guid && (Guid)id == Guid.Empty);
            if (!temId)
            {
                using (var cmd = Comando("SELECT IFNULL(MAX(Id), 0) + 1 FROM " + Tabela<T>()))
                    pId.SetValue(item, Convert.ChangeType(cmd.ExecuteScalar(), pId.PropertyType));
            }
            using (var cmd = Comando("INSERT INTO " + Tabela<T>() + " (Id, Json) VALUES (@p0, @p1)", pId.GetValue(item), JsonConvert.SerializeObject(item)))
                cmd.ExecuteNonQuery();
            return this;
        }

        public ISession Update<T>(T item) where T : class
        {
            object id = Propriedade<T>("Id").GetValue(item);
            var pToken = Propriedade<T>("ConcurrencyToken");
            if (pToken != null && pToken.PropertyType == typeof(Guid))
            {
                var guardado = GetById<T>(id);
                if (guardado == null || !Equals(pToken.GetValue(guardado), pToken.GetValue(item)))
                    throw new SisoConcurrencyException("The document " + typeof(T).Name + " " + id + " was changed by another session.");
                pToken.SetValue(item, Guid.NewGuid());
            }
            using (var cmd = Comando("UPDATE " + Tabela<T>() + " SET Json = @p1 WHERE Id = @p0", id, JsonConvert.SerializeObject(item)))
                cmd.ExecuteNonQuery();
            return this;
        }

        public ISession DeleteById<T>(object id) where T : class
        {
            using (var cmd = Comando("DELETE FROM " + Tabela<T>() + " WHERE Id = @p0", id))
                cmd.ExecuteNonQuery();
            return this;
        }

        public void Dispose()
        {
            Ligacao.Dispose();
        }
    }
}
