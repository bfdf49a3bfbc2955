/*
 * Maps one dbo.FATURACAO_TipoTaxaDesconto row: a discount rate for meals and one for monthly fees,
 * an active flag and a school year. GetDescricao turns the two rates into a readable label.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Models
{
    [Schema("dbo")]
    [Alias("FATURACAO_TipoTaxaDesconto")]
    public class TipoTaxaDesconto : BaseModel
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
        public double TaxaAlimentacao { get; set; }
        public double TaxaMensalidade { get; set; }
        public bool Ativo { get; set; }

        /// <summary>
        /// Rows inserted without AnoLetivo get 0 from the column default.
        /// </summary>
        [Default(typeof(int), "0")]
        public int AnoLetivo { get; set; }

        #region CONSTRUCTOR 

        public TipoTaxaDesconto() { }

        /// <summary>
        /// The ativo flag is taken as given, and nothing here stops several active rows for one
        /// school year.
        /// </summary>
        public TipoTaxaDesconto(int id, double txAlimentacao, double txMensalidade, bool ativo, int anoLetivo)
        {
            this.ID = id;
            this.TaxaAlimentacao = txAlimentacao;
            this.TaxaMensalidade = txMensalidade;
            this.Ativo = ativo;
            this.AnoLetivo = anoLetivo;
        }

        #endregion

        #region HELPER METHODS

        /// <summary>
        /// Prints each rate as stored, followed by %, so 10 and 5 give "Alimentação 10%,
        /// Mensalidade 5%". Nothing is multiplied by 100, so a rate stored as 0.1 reads "0.1%".
        /// Without a format provider, the current culture picks the decimal separator.
        /// </summary>
        public string GetDescricao()
        {
            return string.Format("Alimentação {0}%, Mensalidade {1}%", this.TaxaAlimentacao, this.TaxaMensalidade);
        }

        #endregion
    }
}
