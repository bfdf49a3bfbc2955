/*
 * Holds one student's enrolment in an extra activity under a plan, with the plan and activity
 * descriptions and the student's process number and name next to the keys. The full constructor
 * fills every property.
 */
using System;

namespace Faturacao.DTOs
{
    public class AtividadeExtraAlunosPlano
    {
        public int FkAtividade { get; set; }
        public int FkPlano { get; set; }
        public string DescricaoPlano { get; set; }
        public string DescricaoAtividade { get; set; }
        public int FkAluno { get; set; }
        public string NumProcesso { get; set; }
        public string NomeAluno { get; set; }
        public DateTime DataInicio { get; set; }
        /// <summary>
        /// DataFim is nullable, so null means no end date is set.
        /// </summary>
        public DateTime? DataFim { get; set; }

        public AtividadeExtraAlunosPlano(int fkAtividade,int fkPlano,string descricaoPlano,string descricaoAtividade,int fkAluno,
            string numProc, string nomeAluno, DateTime dataInicio, DateTime? dataFim)
        {
            FkAtividade = fkAtividade;
            FkPlano = fkPlano;
            DescricaoPlano = descricaoPlano;
            DescricaoAtividade = descricaoAtividade;
            FkAluno = fkAluno;
            NumProcesso = numProc;
            NomeAluno = nomeAluno;
            DataInicio = dataInicio;
            DataFim = dataFim;
        }

        /// <summary>
        /// Leaves the ints at 0, the strings null and DataInicio at DateTime.MinValue, so
        /// properties can be filled one by one.
        /// </summary>
        public AtividadeExtraAlunosPlano()
        {
        }
    }
}
