/*
 * Queries and saves the local copies of sales documents and the penalty links between them. Every
 * read skips rows marked Deleted, and documents are found by ExternalIDdoc rather than by local
 * ID. Writes go through BaseService.Save, so an item with ID 0 is inserted and gets its generated
 * ID back.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Faturacao.DBASE.Models.Documentos;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Services.Documentos
{
    public class DocumentosVendaService : BaseService
    {
        public bool ExisteDoc(string externalIdDoc)
        {
            // Runs the full lookup just to test for a row; a deleted row counts as absent.
            return GetDocumento(externalIdDoc) != null;
        }

        public DocumentoDeVenda GetDocumento(string externalIdDoc)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.FirstOrDefault<DocumentoDeVenda>(x => x.ExternalIDdoc == externalIdDoc && !x.Deleted);
        }

        public DocumentoDeVenda SaveDocumento(DocumentoDeVenda doc, string utilizador)
        {
            return Save(doc, utilizador);
        }

        public List<DocumentoDeVenda> GetDocumentosIds(List<string> idsDocs)
        {
            // The HashSet drops repeated ids before the query; an empty list matches no document.
            var ids = new HashSet<string>(idsDocs);
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.Where<DocumentoDeVenda>(x => ids.Contains(x.ExternalIDdoc) && !x.Deleted);
        }

        /// <summary>
        /// Os documentos dos ids dados que se pagam por nota de pagamento
        /// </summary>
        public List<DocumentoDeVenda> GetDocumentosIdsNotasPagamento(List<string> idsDocs)
        {
            // Filters in memory after the query, so every document for the ids is loaded first.
            return GetDocumentosIds(idsDocs).FindAll(x => x.NotaPagamento);
        }

        /// <summary>
        /// Os documentos das agendas dadas; sem agendas, os de todas as agendas
        /// </summary>
        public List<DocumentoDeVenda> GetDocumentosAgenda(List<int> idsAgenda = null)
        {
            using (IDbConnection dbConn = DBFactory.Open())
            {
                // A null list means every agenda: only rows with IdAgenda above 0, leaving out
                // documents not tied to one. An empty list, by contrast, returns nothing.
                if (idsAgenda == null)
                    return dbConn.Where<DocumentoDeVenda>(x => x.IdAgenda > 0 && !x.Deleted);
                return dbConn.Where<DocumentoDeVenda>(x => idsAgenda.Contains(x.IdAgenda) && !x.Deleted);
            }
        }

        public DocumentoMulta SaveDocumentoMulta(DocumentoMulta docMulta, string utilizador)
        {
            // Pass a link with ID 0 to insert it.
            return Save(docMulta, utilizador);
        }

        /// <summary>
        /// Dos ids dados, os que são documentos de multa, com o id do documento que originou a multa
        /// </summary>
        public Dictionary<string, string> GetDictIdMulta_IdDocOrigem(List<string> idsDocs)
        {
            var ids = new HashSet<string>(idsDocs);
            using (IDbConnection dbConn = DBFactory.Open())
            {
                var res = new Dictionary<string, string>();
                // Each penalty id maps to its origin. If one penalty id has several links, the
                // last one read wins; ids with no link are absent.
                foreach (var m in dbConn.Where<DocumentoMulta>(x => ids.Contains(x.IdDocMulta) && !x.Deleted))
                    res[m.IdDocMulta] = m.IdDocOrigem;
                return res;
            }
        }
    }
}
