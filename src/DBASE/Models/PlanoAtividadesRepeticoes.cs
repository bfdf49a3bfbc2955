/*
 * Maps one dbo.FATURACAO_PlanoAtividadesRepeticoes row, which links a plan to a repetition plan
 * with a repetition count, next to the shared audit columns.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;


namespace Faturacao.DBASE.Models
{
    [Schema("dbo")]
    [Alias("FATURACAO_PlanoAtividadesRepeticoes")]
    public class PlanoAtividadesRepeticoes : BaseModel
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
        public int NumRepeticoes { get; set; }
        public int FkPlanoRepeticao { get; set; }
        public int FkPlano { get; set; }

        public PlanoAtividadesRepeticoes()
        {

        }

        /// <summary>
        /// The constructor takes fkPlanoRepeticao before fkPlano, the reverse of the property
        /// order. Since both are ints, swapped arguments compile silently.
        /// </summary>
        public PlanoAtividadesRepeticoes(int id, int fkPlanoRepeticao, int fkPlano, int numRepeticoes)
        {
            ID = id;
            FkPlanoRepeticao = fkPlanoRepeticao;
            FkPlano = fkPlano;
            NumRepeticoes = numRepeticoes;
        }

        #endregion Fim Construtores
    }
}
