/*
 * Answers questions that span the local tables: sales documents by external id, the ids of
 * uncollectable documents, and which series keys are shown in the current account.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Faturacao.DBASE.Models.Documentos;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Services.Documentos
{
    public class DocumentosGeralService : BaseService
    {
        public Dictionary<string, DocumentoDeVenda> GetDicIdDocumentoVenda(List<string> idsDocs)
        {
            var res = new Dictionary<string, DocumentoDeVenda>();
            // A repeated ExternalIDdoc keeps the last row returned; ids with no stored document
            // are absent from the result.
            foreach (var doc in new DocumentosVendaService().GetDocumentosIds(idsDocs))
                res[doc.ExternalIDdoc] = doc;
            return res;
        }

        public HashSet<string> GetIdsDocsIncobraveis()
        {
            // Rows marked Deleted are left out even when flagged uncollectable.
            using (IDbConnection dbConn = DBFactory.Open())
                return new HashSet<string>(dbConn.Where<DocumentoDeVenda>(x => x.Incobravel && !x.Deleted).Select(x => x.ExternalIDdoc));
        }

        /// <summary>
        /// As chaves (SerieConfig.CriaChave) das séries configuradas para aparecer, ou não, na conta corrente
        /// </summary>
        public HashSet<string> GetHashSerieConfigMostrarNaContaCorrente(bool mostrar)
        {
            // Each key is built with SerieConfig.CriaChave from type and series, so callers must
            // build theirs the same way to test membership.
            using (IDbConnection dbConn = DBFactory.Open())
                return new HashSet<string>(dbConn.Where<SerieConfig>(x => x.MostrarNaContaCorrente == mostrar && !x.Deleted).Select(x => SerieConfig.CriaChave(x.TipoDoc, x.Serie)));
        }
    }
}
