/*
 * Maps one dbo.FATURACAO_LogAtividadePlanoAgenda row: a log entry recording the outcome of
 * applying an activity and plan to a student. It keeps copies of the student's name and process
 * number, a description, a numeric type, an error flag, the application date and the school year.
 */
using Faturacao.DTOs;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using System;
using System.ComponentModel.DataAnnotations;

namespace Faturacao.DBASE.Models
{
    [Schema("dbo")]
    [Alias("FATURACAO_LogAtividadePlanoAgenda")]
    public class LogAtividadePlanoAgenda : BaseModel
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
        public int FkAluno { get; set; }
        public string Descricao { get; set; }
        /// <summary>
        /// Holds the integer value of a TipoLogAtividadePlano.Tipo, stored as int so the column is
        /// numeric.
        /// </summary>
        public int Tipo { get; set; }
        public bool Erro { get; set; }
        /// <summary>
        /// NomeAluno is limited to 350 characters and NumProcesso to 30.
        /// </summary>
        [StringLength(350)]
        public string NomeAluno { get; set; }
        [StringLength(30)]
        public string NumProcesso { get; set; }
        public DateTime? DataAplicacao { get; set; }
        public int AnoLetivo { get; set; }

        public LogAtividadePlanoAgenda()
        {

        }

        /// <summary>
        /// Parameter order differs from the properties: aluno fills NomeAluno and processo fills
        /// NumProcesso, and tipo is cast to its underlying int.
        /// </summary>
        public LogAtividadePlanoAgenda(int id, int fkAtividade, int fkPlano, int fkAluno, string aluno, string processo, string descricao, TipoLogAtividadePlano.Tipo tipo, bool erro, DateTime? dataAplicacao, int anoLetivo)
        {
            ID = id;
            FkAtividade = fkAtividade;
            FkPlano = fkPlano;
            FkAluno = fkAluno;
            Descricao = descricao;
            Tipo = (int)tipo;
            NomeAluno = aluno;
            NumProcesso = processo;
            Erro = erro;
            DataAplicacao = dataAplicacao;
            AnoLetivo = anoLetivo;
        }

        #endregion Fim Construtores
    }
}
