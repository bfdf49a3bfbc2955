/*
 * Keeps the general event log and reads other logs. Generalizado rows are read through an OrmLite
 * connection from DBFactory and written through BaseService's Save. The emission and e-mail logs
 * are read whole from the Faturacao database through a SisoDb session.
 */
using System.Collections.Generic;
using System.Data;
using Faturacao.DAL;
using Faturacao.DBASE;
using Faturacao.Logs.Models;
using InovarMais.Core;
using InovarMais.Core.Shared;
using ServiceStack.OrmLite;
using SisoDb;

namespace Faturacao.Logs
{
    /// <summary>
    /// Registo geral de acontecimentos, cada um com a sua chave
    /// </summary>
    public class LogsService : BaseService
    {
        public Generalizado GetLogGenerico(string chave)
        {
            // Gives the first row with this key that is not marked deleted, or null when there is
            // none; the query sets no order among duplicates.
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.FirstOrDefault<Generalizado>(x => x.Chave == chave && !x.Deleted);
        }

        public Generalizado GravaLogGeneralizado(string idUtilizador, string referencia, string chave, string descricao, string categoria)
        {
            // Only the log fields are filled here; ID and the audit columns are left to the Save
            // call.
            return Save(new Generalizado
            {
                IdUtilizador = idUtilizador,
                Referencia = referencia,
                Chave = chave,
                Descricao = descricao,
                Categoria = categoria
            }, idUtilizador);
        }
    
        /// <summary>
        /// Registos de emissão de documentos
        /// </summary>
        public IEnumerable<EmissaoFaturaRecibo> ReadAll()
        {
            return Le<EmissaoFaturaRecibo>();
        }

        public IEnumerable<EmissaoPendente> GetEmissaoPendentes()
        {
            return Le<EmissaoPendente>();
        }

        public IEnumerable<EnvioDeEmail> ReadAllEnvioDeEmail()
        {
            return Le<EnvioDeEmail>();
        }

        private static List<T> Le<T>() where T : class
        {
            // Each call opens and disposes its own session; ToList fills the list before disposal,
            // so callers never enumerate over a closed session.
            using (ISession session = new DB(SQL.GetConnectionString(BdItem.Faturacao)).GetSession())
                return session.Query<T>().ToList();
        }
    }
}
