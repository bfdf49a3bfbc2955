using System.Collections.Generic;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.ExternalServices.WebServiceFaturacao.Documentos
{
    /// <summary>
    /// Estados e liquidações de documentos no serviço de faturação
    /// </summary>
    public class WsFaturacaoDocumentosV3
    {
        const string URL = "api/Primavera/Documentosv3/";

        AcessoServico DadosAcesso;

        public WsFaturacaoDocumentosV3(AcessoServico dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        List<T> Lista<T>(string caminho, List<string> idsDocs, out string erro)
        {
            var resp = new WsService(DadosAcesso, URL + caminho).POST_DadosV1<List<T>>(idsDocs, false);
            erro = resp.Success ? "" : resp.Message;
            return resp.Dados ?? new List<T>();
        }

        /// <summary>
        /// Dos documentos pedidos, os que estão anulados ou já liquidados
        /// </summary>
        public IEnumerable<EstadoDocumento> GetDocsAnuladosOuTerminados(List<string> idsDocs, out string erro)
        {
            return Lista<EstadoDocumento>("AnuladosOuTerminados", idsDocs, out erro);
        }

        /// <summary>
        /// Os recibos (com as linhas) que liquidam os documentos pedidos
        /// </summary>
        public List<DocumentoRecibo> GetLiquidacoesDocumento(ref string erro, List<string> idsDocs)
        {
            return Lista<DocumentoRecibo>("Liquidacoes", idsDocs, out erro);
        }
    }
}
