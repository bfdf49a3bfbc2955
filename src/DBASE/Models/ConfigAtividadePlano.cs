/*
 * Maps one dbo.FATURACAO_ConfigAtividadePlano row, which pairs an activity with a plan for a given
 * school year (AnoLetivo) next to the shared audit columns.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;


namespace Faturacao.DBASE.Models
{
    [Schema("dbo")]
    [Alias("FATURACAO_ConfigAtividadePlano")]
    public class ConfigAtividadePlano : BaseModel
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
        public int FkAtividade { get; set; }
        public int FkPlano { get; set; }
        public int AnoLetivo { get; set; }

        public ConfigAtividadePlano()
        {

        }

        /// <summary>
        /// Sets only ID, the two keys and AnoLetivo; audit fields stay at CLR defaults and the
        /// database assigns ID on insert.
        /// </summary>
        public ConfigAtividadePlano(int id, int fkAtividade, int fkPlano, int anoLetivo)
        {
            ID = id;
            FkAtividade = fkAtividade;
            FkPlano = fkPlano;
            AnoLetivo = anoLetivo;
        }

        #endregion Fim Construtores
    }
}
