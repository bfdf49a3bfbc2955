/*
 * Maps FATURACAO_DocumentoMulta, a link between an overdue document and the penalty document
 * issued for it, both held as external document ids. DocumentosVendaService saves these links and
 * resolves penalty ids back to their origin.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Models.Documentos
{
    /// <summary>
    /// Liga o documento em atraso ao documento da multa emitida por ele
    /// </summary>
    [Schema("dbo")]
    [Alias("FATURACAO_DocumentoMulta")]
    public class DocumentoMulta : BaseModel
    {
        [AutoIncrement, PrimaryKey]
        public int ID { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }
        /// <summary>
        /// External id of the overdue document; IdDocMulta holds the external id of the penalty
        /// document.
        /// </summary>
        public string IdDocOrigem { get; set; }
        public string IdDocMulta { get; set; }

        public DocumentoMulta()
        {
        }

        /// <summary>
        /// Pass id 0 for a new link so BaseService.Save inserts it.
        /// </summary>
        public DocumentoMulta(int id, string idDocOrigem, string idDocMulta)
        {
            ID = id;
            IdDocOrigem = idDocOrigem;
            IdDocMulta = idDocMulta;
        }
    }
}
