using System.Collections.Generic;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.ExternalServices.WebServiceFaturacao.Primavera
{
    /// <summary>
    /// Referências Multibanco dos documentos no serviço de faturação
    /// </summary>
    public class DocumentosServiceV3
    {
        AcessoServico DadosAcesso;

        public DocumentosServiceV3(AcessoServico dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        /// <summary>
        /// Dos documentos pedidos, os que têm uma referência Multibanco que ainda se pode pagar
        /// </summary>
        public HashSet<string> GetDocumentosComReferenciaMBValida(List<string> idsDocs)
        {
            var resp = new WsService(DadosAcesso, "api/Primavera/Documentosv3/ReferenciaMBValida").POST_DadosV1<List<string>>(idsDocs, false);
            return new HashSet<string>(resp.Dados ?? new List<string>());
        }
    }
}
