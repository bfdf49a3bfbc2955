using System.Data;
using Faturacao.DBASE;
using Faturacao.Logs.Models;
using ServiceStack.OrmLite;

namespace Faturacao.Logs
{
    /// <summary>
    /// Registo geral de acontecimentos, cada um com a sua chave
    /// </summary>
    public class LogsService : BaseService
    {
        public Generalizado GetLogGenerico(string chave)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.FirstOrDefault<Generalizado>(x => x.Chave == chave && !x.Deleted);
        }

        public Generalizado GravaLogGeneralizado(string idUtilizador, string referencia, string chave, string descricao, string categoria)
        {
            return Save(new Generalizado
            {
                IdUtilizador = idUtilizador,
                Referencia = referencia,
                Chave = chave,
                Descricao = descricao,
                Categoria = categoria
            }, idUtilizador);
        }
    }
}
