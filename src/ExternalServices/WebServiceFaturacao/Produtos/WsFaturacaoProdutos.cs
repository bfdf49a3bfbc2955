/*
 * Reads and saves articles on the billing service at api/Primavera/Artigos, each call on a new
 * WsService built from the shared access data. A failed read gives an empty list, never null, with
 * the error text left in erro.
 */
using System.Collections.Generic;
using Faturacao.Classes;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.ExternalServices.WebServiceFaturacao.Produtos
{
    /// <summary>
    /// Artigos no serviço de faturação
    /// </summary>
    public class WsFaturacaoProdutos
    {
        const string URL = "api/Primavera/Artigos";

        AcessoServico DadosAcesso;

        public WsFaturacaoProdutos(AcessoServico dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        public List<Artigos> GetLstProdutos(out string erro)
        {
            erro = "";
            return new WsService(DadosAcesso, URL).GET_Dados<Artigos>(ref erro) ?? new List<Artigos>();
        }

        /// <summary>
        /// Cria ou atualiza o artigo (pela referência)
        /// </summary>
        public APIResponse<Artigos> GuardarProduto(Artigos produto)
        {
            // No error text is taken out here: the caller must check the response's Success
            // itself.
            return new WsService(DadosAcesso, URL).POST_Dados<Artigos>(produto);
        }
    }
}
