/*
 * Maps one dbo.FATURACAO_ConfProdutoCiclo row, holding a product's maximum value and optional fine
 * for one level, grouped either by meal type or by escalão. The helpers read and write whichever
 * of TipoRefeicaoID or EscalaoID the given AgrupamentoRefeicoesSIGE selects, and build a
 * "level,groupId" text key from it. SetIdAgrupamento keeps only one of the two ids nonzero.
 */
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using System;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.DBASE.Models
{
    [Schema("dbo")]
    [Alias("FATURACAO_ConfProdutoCiclo")]
    public class ConfProdutoCiclo : BaseModel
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
        public int IdProduto { get; set; }
        public int IdNivel { get; set; }
        public double ValorMaximo { get; set; }

        /// <summary>
        /// The Default attributes set the column defaults in the generated table schema, so rows
        /// inserted without these columns read back as 0 or false.
        /// </summary>
        [Default(typeof(long), "0")]
        public long TipoRefeicaoID { get; set; }

        [Default(typeof(bool), "0")]
        public bool ComMulta { get; set; }

        [Default(typeof(double), "0")]
        public double ValorMulta { get; set; }

        [Default(typeof(long), "0")]
        public long EscalaoID { get; set; }

        #region CTORS

        public ConfProdutoCiclo() { }

        /// <summary>
        /// EscalaoID is not a parameter and stays 0, so an object built here counts as belonging to
        /// the non-Escalao grouping.
        /// </summary>
        public ConfProdutoCiclo(int ID, int IdProduto, int IdNivel, double ValorMaximo, long TipoRefeicaoID, bool comMulta, double valorMulta)
        {
            this.ID = ID;
            this.IdProduto = IdProduto;
            this.IdNivel = IdNivel;
            this.ValorMaximo = ValorMaximo;
            this.TipoRefeicaoID = TipoRefeicaoID;
            this.ComMulta = comMulta;
            this.ValorMulta = valorMulta;
        }

        #endregion

        #region HELPER METHODS

        /// <summary>
        /// Any value other than Escalao falls through to TipoRefeicaoID.
        /// </summary>
        public long GetIdAgrupamento(AgrupamentoRefeicoesSIGE agrupamento)
        {
            return agrupamento == AgrupamentoRefeicoesSIGE.Escalao ? this.EscalaoID : this.TipoRefeicaoID;
        }

        /// <summary>
        /// Zeroing the other id keeps the pair exclusive; for example SetIdAgrupamento(Escalao, 5)
        /// leaves EscalaoID 5 and TipoRefeicaoID 0.
        /// </summary>
        public void SetIdAgrupamento(AgrupamentoRefeicoesSIGE agrupamento, long id)
        {
            if (agrupamento == AgrupamentoRefeicoesSIGE.Escalao)
            {
                this.EscalaoID = id;
                this.TipoRefeicaoID = 0;
            }
            else
            {
                this.TipoRefeicaoID = id;
                this.EscalaoID = 0;
            }
        }

        /// <summary>
        /// Membership depends only on EscalaoID. Any non-Escalao grouping matches when EscalaoID is
        /// 0, whatever TipoRefeicaoID holds, so a row with both ids at 0 belongs to it.
        /// </summary>
        public bool PertenceAgrupamento(AgrupamentoRefeicoesSIGE agrupamento)
        {
            if(agrupamento == AgrupamentoRefeicoesSIGE.Escalao)
            {
                return this.EscalaoID > 0;
            }
            else
            {
                return this.EscalaoID == 0;
            }
        }

        /// <summary>
        /// With IdNivel 3 and Escalao selected while EscalaoID is 7, the key is "3,7".
        /// </summary>
        public string GetKeyCicloAgrupamento(AgrupamentoRefeicoesSIGE agrupamento)
        {
            return GetKeyCicloTipoRefeicao(this.IdNivel, this.GetIdAgrupamento(agrupamento));
        }

        /// <summary>
        /// Plain concatenation with a comma. Despite its parameter name, it also receives escalão
        /// ids from GetKeyCicloAgrupamento, so keys from both groupings share one format.
        /// </summary>
        public static string GetKeyCicloTipoRefeicao(int IdNivel, long TipoRefeicaoID)
        {
            return IdNivel + "," + TipoRefeicaoID;
        }

        #endregion
    }
}
