/*
 * Maps one dbo.FATURACAO_ReferenciaMBCandidatura row: a Multibanco payment reference (entity,
 * sub-entity, reference) issued for an application. It records the year and number, the document
 * id, a decimal amount, an optional payment date, the logging user and audit columns.
 */
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using System;
using System.ComponentModel.DataAnnotations;


namespace Faturacao.DBASE.Models.Multibanco
{
    [Schema("dbo")]
    [Alias("FATURACAO_ReferenciaMBCandidatura")]
    public class ReferenciaMBCandidatura : BaseModel
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public int Ano { get; set; }
        public int Numero { get; set; }

        [StringLength(50)]
        public string Entidade { get; set; }
        [StringLength(50)]
        public string SubEntidade { get; set; }
        [StringLength(20)]
        public string Referencia { get; set; }

        /// <summary>
        /// UtilizadorLog is a free-text field of up to 300 characters, separate from CreatedBy and
        /// ModifiedBy.
        /// </summary>
        [StringLength(300)]
        public string UtilizadorLog { get; set; }
        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }
        public int IdCandidatura { get; set; }
        [StringLength(64)]
        public string IdDocumento { get; set; }
        /// <summary>
        /// Valor is decimal, unlike the double amounts in other models, and DataPagamento is
        /// nullable, so it can be left empty.
        /// </summary>
        public decimal Valor { get; set; }
        public DateTime? DataPagamento { get; set; }

        public ReferenciaMBCandidatura() { }
    }
}
