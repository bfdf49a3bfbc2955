/*
 * Maps a student's yearly payment agenda onto an OrmLite table row, with audit columns, a
 * soft-delete flag and the student's NIF; AgendaService looks agendas up by IdAluno and AnoLetivo,
 * and creates one with this class's constructor when none exists.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;

namespace Faturacao.DBASE.Models.Agenda
{
    /// <summary>
    /// Agenda de pagamentos de um aluno num ano letivo; as linhas são LinhaAgenda com AgendaID igual ao ID
    /// </summary>
    [Schema("dbo")]
    [Alias("FATURACAO_Agenda")]
    public class Agenda : BaseModel
    {
        /// <summary>
        /// The database assigns ID on insert, so AgendaService.AplicarPlano builds new agendas with
        /// ID 0 before saving them.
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
        public int AnoLetivo { get; set; }
        public int IdAluno { get; set; }
        public string NIF { get; set; }

        /// <summary>
        /// OrmLite needs this parameterless constructor to build instances when it reads rows.
        /// </summary>
        public Agenda()
        {
        }

        /// <summary>
        /// The audit columns and Deleted are left at their defaults here.
        /// </summary>
        public Agenda(int id, int anoLetivo, int idAluno, string nif)
        {
            ID = id;
            AnoLetivo = anoLetivo;
            IdAluno = idAluno;
            NIF = nif;
        }
    }
}
