using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe para registar os produtos removidos de uma agenda, após esta ter sido processada.
    /// Isto porque se um produto foi removido quando a agenda foi processada, então não existe registo em documento da aplicação na tabela fa_prod_doc, desta
    /// forma, ao consultar os produtos para gerar o fc, forçosamente esses produtos não estariam disponiveis
    /// Assim, para resolver este problema, tudo que foi removido nesta ação, facilmente é reposto, graças a esta classe
    /// </summary>
    public class ProdutoAgendaRemoveLog
    {
        public int IdAluno { get; set; }
        public string NumProcesso { get; set; }
        public string NomeAluno { get; set; }
        public int IdProduto { get; set; }
        public string Produto { get; set; }
        public double Valor { get; set; }
        public DateTime DataAgendamento { get; set; }

        public ProdutoAgendaRemoveLog()
        {
            // Only NumProcesso and NomeAluno start empty. Produto stays null, the numbers stay 0
            // and DataAgendamento stays at DateTime.MinValue.
            this.NumProcesso = this.NomeAluno = "";
        }

        /// <summary>
        /// NumProcesso is text here, although other classes carry the process number as int. Values
        /// are copied as given.
        /// </summary>
        public ProdutoAgendaRemoveLog(int idAluno, string numProc, string nomeAluno, int idProduto, string produto, double valor, DateTime dataAgendamento)
        {
            this.IdAluno = idAluno;
            this.NumProcesso = numProc;
            this.NomeAluno = nomeAluno;
            this.IdProduto = idProduto;
            this.Produto = produto;
            this.Valor = valor;
            this.DataAgendamento = dataAgendamento;
        }

    }
}
