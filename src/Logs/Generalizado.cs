/*
 * Maps one row of dbo.FATURACAO_LogGeneralizado for OrmLite: ID is assigned by the database, audit
 * columns sit beside the log's own fields, and Deleted marks a row that reads skip without erasing
 * it.
 */
using System;
using Faturacao.DBASE.Models;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.Logs.Models
{
    [Schema("dbo")]
    [Alias("FATURACAO_LogGeneralizado")]
    public class Generalizado : BaseModel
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

        public string IdUtilizador { get; set; }
        public string Referencia { get; set; }
        public string Chave { get; set; }
        public string Descricao { get; set; }
        public string Categoria { get; set; }
    }
}
