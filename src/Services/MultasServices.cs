/*
 * Thin layer over APIMultas that turns missing results into empty objects. GetMultas returns an
 * empty list instead of null, GetMulta returns a new Multa, and ExisteConfig turns any exception
 * into false. The constructor also loads access record 1, replacing a null record with blank
 * defaults and a null WsUrl with an empty string.
 */
using Faturacao.API.V2;
using Faturacao.ExternalServices.Domain;
using System.Collections.Generic;

namespace Faturacao.Services
{
    public class MultasServices
    {
        APIMultas APIMultas;
        API.V1.AcessoAoServico ApiAcesso;
        AcessoServico DadosAcesso;

        string CnnIdent;
        public MultasServices(string cnnIdent)
        {
            CnnIdent = cnnIdent;
            APIMultas = new APIMultas(CnnIdent);
            ApiAcesso = new API.V1.AcessoAoServico(CnnIdent);
            DadosAcesso = ApiAcesso.Get(1);
            if (DadosAcesso == null)
                DadosAcesso = new ExternalServices.Domain.AcessoServico(0, "", "", "", false, false);
            if (DadosAcesso.WsUrl == null)
                DadosAcesso.WsUrl = "";

        }
        public List<Multa> GetMultas()
        {
            List<ExternalServices.Domain.Multa> res = APIMultas.GetAll();
            if (res == null)
                return new List<ExternalServices.Domain.Multa>();
            else
                return res;
        }
        public Multa GetMulta(int id)
        {
            Multa res = APIMultas.Get(id);
            if (res == null)
                return new Multa();
            else
                return res;
        }
        public Multa SaveMulta(Multa multa)
        {
            return APIMultas.Save(multa);
        }
        public void DeleteMulta(Multa multa)
        {
            // Only the Id of the given Multa is passed to the delete.
            APIMultas.Delete(multa.Id);
        }

        public bool ExisteConfig()
        {
            try
            {
                return APIMultas.ExisteConfig();
            }
            catch
            {
                // Every exception, whatever its cause, is reported as "no configuration".
                return false;
            }
        }
    }
}
