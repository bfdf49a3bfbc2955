using System.Collections.Generic;
using System.Linq;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao.Clientes;
using SisoDb;

namespace Faturacao.API.V1
{
    /// <summary>
    /// Responsáveis financeiros dos alunos e a parte de cada um nos pagamentos
    /// </summary>
    public class ResponsaveisFinanceiros : API
    {
        string CnnStr;
        public ResponsaveisFinanceiros(string identCnn) : base(identCnn) { CnnStr = identCnn; }

        public List<Responsavel> GetResponsaveisAluno(int idAluno)
        {
            using (ISession session = DB.GetSession())
                return session.Query<Responsavel>().Where(x => x.IdAluno == idAluno).ToList();
        }

        /// <summary>
        /// Passa o e-mail de cada responsável do aluno para o seu cliente na faturação; devolve quantos mudaram
        /// </summary>
        public int GravaEmailResponsaveis(int idAluno, string utilizadorLOG, int userID)
        {
            return AtualizaClientes(idAluno, (r, c) =>
            {
                if (string.IsNullOrEmpty(r.Email) || r.Email == c.Email) return false;
                c.Email = r.Email;
                return true;
            });
        }

        /// <summary>
        /// Leva para o cliente na faturação o que mudou no nome, morada ou e-mail de cada responsável; devolve quantos mudaram
        /// </summary>
        public int VerificaAlteracaoResponsaveis(int idAluno, string utilizadorLOG, int userID, string cnnUtilizadores)
        {
            return AtualizaClientes(idAluno, (r, c) =>
            {
                bool mudou = r.NomeResponsavel != c.Nome || r.Morada != c.Morada || r.CodPostal != c.CodPostal
                    || r.Localidade != c.Localidade || (!string.IsNullOrEmpty(r.Email) && r.Email != c.Email);
                c.Nome = r.NomeResponsavel;
                c.Morada = r.Morada;
                c.CodPostal = r.CodPostal;
                c.Localidade = r.Localidade;
                if (!string.IsNullOrEmpty(r.Email)) c.Email = r.Email;
                return mudou;
            });
        }

        private int AtualizaClientes(int idAluno, System.Func<Responsavel, DadosCliente, bool> altera)
        {
            var acesso = new AcessoAoServico(CnnStr).Get(1);
            if (acesso == null) return 0;
            var ws = new WsFaturacaoClientes(acesso);
            int n = 0;
            foreach (var r in GetResponsaveisAluno(idAluno))
            {
                string erro;
                DadosCliente c = ws.GetClienteNif(string.IsNullOrEmpty(r.NIFfaturacao) ? r.Nif : r.NIFfaturacao, out erro);
                if (c == null || !altera(r, c)) continue;
                if (ws.GuardarCliente(c, out erro) != null) n++;
            }
            return n;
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
        public string Email { get; set; }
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
