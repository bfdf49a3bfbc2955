using Faturacao.Services;

namespace Faturacao.ExternalServices.WebServiceFaturacao
{
    /// <summary>
    /// Verificações gerais do acesso à faturação
    /// </summary>
    public class WsGerais
    {
        public WsGerais()
        {
        }

        /// <summary>
        /// Se a escola deste NIF vê o menu da faturação
        /// </summary>
        public bool NifTemAcessoMenuFaturacao(string nif)
        {
            return FaturacaoService.GetListaNifsComAcessoFaturacao().Contains(nif);
        }
    }
}
