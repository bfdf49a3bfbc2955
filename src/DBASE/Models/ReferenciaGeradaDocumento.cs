/*
 * Links a document id to one generated reference, with audit columns; it carries no Schema or
 * Alias attribute of its own.
 */
using ServiceStack.DataAnnotations;
using System;

namespace Faturacao.DBASE.Models
{
    public class ReferenciaGeradaDocumento : BaseModel
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string IDDocumento { get; set; }
        public string Referencia { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }
        

        public ReferenciaGeradaDocumento() { }
    }
}
