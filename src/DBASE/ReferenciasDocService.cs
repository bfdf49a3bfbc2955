using Faturacao.DBASE.Models;
using ServiceStack.OrmLite;
using System.Collections.Generic;
using System.Linq;

namespace Faturacao.DBASE
{
    /// <summary>
    /// Referências Multibanco geradas para os documentos de faturação
    /// </summary>
    public class ReferenciasDocService : BaseService
    {
        /// <summary>
        /// Referência ("xxx xxx xxx") -> id do documento, das referências geradas para documentos do ano
        /// </summary>
        public Dictionary<string, string> GetDocumntosDasReferencias(List<string> referencias, int ano)
        {
            var res = new Dictionary<string, string>();
            using (var dbConn = DBFactory.Open())
            {
                foreach (var r in dbConn.Where<ReferenciaGeradaDocFat>(x => referencias.Contains(x.ReferenciaGerada) && x.Data.Year == ano && !x.Deleted))
                    res[r.ReferenciaGerada] = r.IDDoc;
            }
            return res;
        }

        /// <summary>
        /// Número seguinte ao da última referência gerada para documentos, a semente de uma nova referência
        /// </summary>
        public int GetProximoNumero()
        {
            using (var dbConn = DBFactory.Open())
                return dbConn.Select<ReferenciaGeradaDocFat>().Select(x => x.ID).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>
        /// Id do documento -> a última referência gerada para ele
        /// </summary>
        public Dictionary<string, ReferenciaGeradaDocFat> DaDicIdDocMBDoDocumento(List<string> idsDocs)
        {
            var res = new Dictionary<string, ReferenciaGeradaDocFat>();
            using (var dbConn = DBFactory.Open())
            {
                foreach (var r in dbConn.Where<ReferenciaGeradaDocFat>(x => idsDocs.Contains(x.IDDoc) && !x.Deleted).OrderBy(x => x.ID))
                    res[r.IDDoc] = r;
            }
            return res;
        }
    }
}
