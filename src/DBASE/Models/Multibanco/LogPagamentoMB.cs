/*
 * Maps one dbo.FATURACAO_LogPagamentoMB row: a log of a Multibanco payment, holding its reference,
 * payment timestamp, amount, any error text and the related document's id and description, plus
 * audit columns.
 */
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using System;
using System.ComponentModel.DataAnnotations;


namespace Faturacao.DBASE.Models.Multibanco
{
    [Schema("dbo")]
    [Alias("FATURACAO_LogPagamentoMB")]
    public class LogPagamentoMB : BaseModel
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        [StringLength(20)]
        public string Referencia { get; set; }
        public DateTime? DtHrPagamento { get; set; }
        /// <summary>
        /// The amount is kept as text of up to 30 characters, not as a number, so the value is
        /// stored as it was received.
        /// </summary>
        [StringLength(30)]
        public string Valor { get; set; }
        /// <summary>
        /// Error text is limited to 2000 characters.
        /// </summary>
        [StringLength(2000)]
        public string Erro { get; set; }
        [StringLength(100)]
        public string IDdoc { get; set; }
        [StringLength(200)]
        public string DescricaoDoc { get; set; }

        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }


        public LogPagamentoMB() { }
    }
}
