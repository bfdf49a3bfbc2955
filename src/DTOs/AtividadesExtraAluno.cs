/*
 * Holds one student's extra activity row: the activity key, its plan and description, the
 * student's key, process number and name, and the start and optional end date.
 */
using System;

namespace Faturacao.DTOs
{
    public class AtividadesExtraAluno
    {
        public int PkAtividade { get; set; }
        public int FkPlano { get; set; }
        public string DescricaoAtividade { get; set; }
        public int FkAluno { get; set; }
        public string NumProcesso { get; set; }
        public string NomeAluno { get; set; }
        public DateTime DataInicio { get; set; }
        /// <summary>
        /// Null here means the activity has no end date set.
        /// </summary>
        public DateTime? DataFim { get; set; }

        /// <summary>
        /// This is the only constructor, so every value must be given at creation; numProc fills
        /// NumProcesso.
        /// </summary>
        public AtividadesExtraAluno(int pkAtividade, int fkPlano, string descricaoAtividade, int fkAluno, 
            string numProc, string nomeAluno, DateTime dataInicio, DateTime? dataFim)
        {
            PkAtividade = pkAtividade;
            FkPlano = fkPlano;
            DescricaoAtividade = descricaoAtividade;
            FkAluno = fkAluno;
            NumProcesso = numProc;
            NomeAluno = nomeAluno;
            DataInicio = dataInicio;
            DataFim = dataFim;
        }
    }
}
