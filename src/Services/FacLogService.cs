/*
 * Writes invoicing log entries through a V2 API client for one connection. The constructor also
 * reads access record 1, replacing a missing record with an empty one.
 */
using Faturacao.Classes;
using Faturacao.ExternalServices.Domain;
using Faturacao.API.V1;
using Faturacao.API.V2;


namespace Faturacao.Services
{
    public class FacLogService
    {
        Faturacao.API.V2.APIFacLog logAPi;
        Faturacao.API.V1.AcessoAoServico ApiAcesso;
        AcessoServico DadosAcesso;
         

        public FacLogService(string CnnIdent)
        {

            logAPi = new APIFacLog(CnnIdent);

            ApiAcesso = new AcessoAoServico(CnnIdent);
            DadosAcesso = ApiAcesso.Get(1);
            if (DadosAcesso == null)
                DadosAcesso = new AcessoServico(0, "", "", "", false, false);
            if (DadosAcesso.WsUrl == null)
                DadosAcesso.WsUrl = "";
        }


        /// <summary>
        /// The result of Save is discarded.
        /// </summary>
        public  void GravaLog(FacLog log)
        {
           logAPi.Save(log);
            
        }
    }
}
