/*
 * Looks up a locally stored pending current-account document by its external id.
 */
using System.Data;
using Faturacao.DBASE.Models.Documentos;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Services.Documentos
{
    public class DocumentosPendentesCCService : BaseService
    {
        public DocumentoPendenteCC GetDocumento(string externalIdDoc)
        {
            // Null when no undeleted row matches.
            using (IDbConnection dbConn = DBFactory.Open())
                return dbConn.FirstOrDefault<DocumentoPendenteCC>(x => x.ExternalIDdoc == externalIdDoc && !x.Deleted);
        }
    }
}
