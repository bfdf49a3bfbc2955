using System.Collections.Generic;
using System.Linq;
using SisoDb;

namespace Faturacao.API.V1
{
    /// <summary>
    /// Responsáveis financeiros dos alunos e a parte de cada um nos pagamentos
    /// </summary>
    public class ResponsaveisFinanceiros : API
    {
        public ResponsaveisFinanceiros(string identCnn) : base(identCnn) { }

        public List<Responsavel> GetResponsaveisAluno(int idAluno)
        {
            using (ISession session = DB.GetSession())
                return session.Query<Responsavel>().Where(x => x.IdAluno == idAluno).ToList();
        }
    }

    public class Responsavel
    {
        public int Id { get; set; }
        public int IdAluno { get; set; }
        public string NomeResponsavel { get; set; }
        public string Nif { get; set; }
        public string NIFfaturacao { get; set; }
        public string CodEntidade { get; set; }
        public string Parentesco { get; set; }
        public string Morada { get; set; }
        public string CodPostal { get; set; }
        public string Localidade { get; set; }
        public string Country { get; set; }
        public string Moeda { get; set; }
        /// <summary>
        /// Percentagem dos pagamentos do aluno que cabe a este responsável
        /// </summary>
        public double ContribuicaoPerc { get; set; }
        /// <summary>
        /// Os documentos saem em nome do aluno, com o responsável como pagador
        /// </summary>
        public bool FaturarEmNomeAluno { get; set; }
    }
}
