/*
 * Maps one row of dbo.FATURACAO_AtividadePlanoAgenda through ServiceStack OrmLite, tying an
 * activity, a plan and a student together by integer keys, next to the shared audit and
 * deletion-marker columns.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;


namespace Faturacao.DBASE.Models
{
    [Schema("dbo")]
    [Alias("FATURACAO_AtividadePlanoAgenda")]
    public class AtividadePlanoAgenda : BaseModel
    {
        #region Inicio Construtores

        /// <summary>
        /// AutoIncrement keeps ID out of OrmLite inserts, so the database assigns it.
        /// </summary>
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
        public int FkAluno { get; set; }

        public AtividadePlanoAgenda()
        {

        }

        /// <summary>
        /// Sets only the key fields; audit fields keep CLR defaults: null strings,
        /// DateTime.MinValue for CreatedOn and false for Deleted.
        /// </summary>
        public AtividadePlanoAgenda(int id, int fkAtividade, int fkPlano, int fkAluno)
        {
            ID = id;
            FkAtividade = fkAtividade;
            FkPlano = fkPlano;
            FkAluno = fkAluno;
        }

        #endregion Fim Construtores
    }
}
