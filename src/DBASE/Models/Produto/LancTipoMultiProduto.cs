/*
 * Maps one dbo.FATURACAO_LancTipoMultiProduto row: a named multi-product entry template for one
 * school year. Its product lines are stored as LinhasTipoMultiProduto rows that carry an
 * IdLancTipo.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Models.Produto
{
    [Schema("dbo")]
    [Alias("FATURACAO_LancTipoMultiProduto")]
    public class LancTipoMultiProduto : BaseModel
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
        [StringLength(255)]
        public string Descricao { get; set; }
        public int AnoLetivo { get; set; }

        /// <summary>
        /// Descricao starts as an empty string here, but the other constructor stores whatever it
        /// receives, including null.
        /// </summary>
        public LancTipoMultiProduto()
        {
            this.Descricao = "";
        }

        /// <summary>
        /// Descricao is limited to 255 characters by the attribute above, and this constructor does
        /// not check the length.
        /// </summary>
        public LancTipoMultiProduto(int id, string descricao, int anoLetivo)
        {
            this.ID = id;
            this.Descricao = descricao;
            this.AnoLetivo = anoLetivo;
        }

        #endregion Fim Construtores
    }
}
