/*
 * Reads and saves receipts (DocumentoDeLiquidacao) and their lines. Writes go through
 * BaseService.Save, so audit fields and the generated ID are filled in.
 */
using System.Data;
using Faturacao.DBASE.Models.Documentos;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Services.Documentos
{
    public class DocumentosLiquidacaoService : BaseService
    {
        public bool ExisteDoc(string externalIdRecibo)
        {
            // Runs the full lookup; rows marked Deleted count as absent.
            return GetDocumento(externalIdRecibo) != null;
        }

        public DocumentoDeLiquidacao GetDocumento(string externalIdRecibo)
        {
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.FirstOrDefault<DocumentoDeLiquidacao>(x => x.ExternalIDRecibo == externalIdRecibo && !x.Deleted);
        }

        /// <summary>
        /// Save the receipt before its lines: the returned object carries the ID each line must
        /// hold in IdDocumentoDeLiquidacao.
        /// </summary>
        public DocumentoDeLiquidacao SaveDocumento(DocumentoDeLiquidacao doc, string utilizador)
        {
            return Save(doc, utilizador);
        }

        public LinhaDocumentoDeLiquidacao SaveLinhaDocumento(LinhaDocumentoDeLiquidacao linha, string utilizador)
        {
            return Save(linha, utilizador);
        }
    }
}
