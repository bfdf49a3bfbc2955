/*
 * Records the payment references generated for a billing document. It holds up to three reference
 * slots, each with its own decimal total, an exchange rate, external and IdIZIPay ids, a service
 * code and an entity, plus audit columns. It has no Schema or Alias attribute of its own.
 */
using ServiceStack.DataAnnotations;
using System;
using System.ComponentModel.DataAnnotations;


namespace Faturacao.DBASE.Models
{
    public class ReferenciaGeradaDocFat : BaseModel
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string IDDoc { get; set; }
        public string Serie { get; set; }
        /// <summary>
        /// Numero is text, not a number, so leading zeros or prefixes are kept.
        /// </summary>
        public string Numero { get; set; }
        public DateTime Data { get; set; }
        public string ReferenciaGerada { get; set; }
        /// <summary>
        /// The two auxiliary slots mirror ReferenciaGerada, and each has a matching nullable total
        /// below.
        /// </summary>
        public string ReferenciaGeradaAuxUm { get; set; }
        public string ReferenciaGeradaAuxDois { get; set; }
        public decimal? ValorTotalReferenciaGerada { get; set; }
        public decimal? ValorTotalReferenciaGeradaAuxUm { get; set; }
        public decimal? ValorTotalReferenciaGeradaAuxDois { get; set; }
        /// <summary>
        /// Nullable, so the rate can be left empty.
        /// </summary>
        public decimal? TaxaDeCambio { get; set; }

        public DateTime CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }
        public string IdIZIPay { get; set; }
        public int? Servico { get; set; }

        [StringLength(60)]
        public string IdExterno { get; set; }

        [StringLength(50)]
        public string Entidade { get; set; }

        public ReferenciaGeradaDocFat() { }

    }
}
