/*
 * Maps one line of a multi-product template: the template id (IdLancTipo), a product id and a
 * fractional quantity, next to the shared audit columns.
 */
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using System;
using System.ComponentModel.DataAnnotations;

namespace Faturacao.DBASE.Models.Produto
{
    /// <summary>
    /// OrmLite reads and writes the table named in the Alias exactly as spelled, not the class
    /// name. Changing the spelling of either one points the class at a different table.
    /// </summary>
    [Schema("dbo")]
    [Alias("FATURACAO_LinhasTipoMultiProduti")]
    public class LinhasTipoMultiProduto : BaseModel
    {
        #region Inicio Construtores

        [AutoIncrement, PrimaryKey]
        public int ID { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string DeletedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public bool Deleted { get; set; }
        public int IdLancTipo { get; set; }
        public int IdProduto { get; set; }
        /// <summary>
        /// Quantidade is a double, so fractional quantities are allowed.
        /// </summary>
        public double Quantidade { get; set; }

        public LinhasTipoMultiProduto()
        {
        }
        /// <summary>
        /// idLinha becomes the row's ID, which the database assigns on insert.
        /// </summary>
        public LinhasTipoMultiProduto(int idLinha, int idLancTipo, int idProduto, double quantidade)
        {
            this.ID = idLinha;
            this.IdLancTipo = idLancTipo;
            this.IdProduto = idProduto;
            this.Quantidade = quantidade;
        }

        #endregion Fim Construtores
    }
}
