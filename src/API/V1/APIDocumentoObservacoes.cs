/*
 * Reads and writes the free-text notes attached to a document, kept as DocumentoObservacoes
 * records in the session store reached through DB.
 */
using Faturacao.Classes;
using SisoDb;

namespace Faturacao.API.V1
{
    /// <summary>
    /// Observações de texto livre dos documentos
    /// </summary>
    public class APIDocumentoObservacoes : API
    {
        public APIDocumentoObservacoes(string identCnn) : base(identCnn) { }

        /// <summary>
        /// Returns the first note whose IdDoc matches, or null when the document has none.
        /// </summary>
        public DocumentoObservacoes Get(string idDoc)
        {
            using (ISession session = DB.GetSession())
                return session.Query<DocumentoObservacoes>().FirstOrDefault(x => x.IdDoc == idDoc);
        }

        public DocumentoObservacoes Save(DocumentoObservacoes dados)
        {
            using (ISession session = DB.GetSession())
            {
                // Upsert keyed on Id: an existing record is overwritten, otherwise a new one is
                // inserted.
                if (session.Exists<DocumentoObservacoes>(dados.Id)) session.Update(dados);
                else session.Insert(dados);
            }
            return dados;
        }
    }
}
