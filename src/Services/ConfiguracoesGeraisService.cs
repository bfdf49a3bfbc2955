/*
 * Loads and saves the general configuration through a V2 API client bound to one connection
 * identifier. It also reorders payment modes so that a preferred list of codes comes first. The
 * constructor reads access record 1 and falls back to an empty record with an empty web-service
 * URL.
 */
using System.Collections.Generic;
using System.Linq;
using Faturacao.Classes;
using Faturacao.ExternalServices.Domain;
using Faturacao.API.V1;
using Faturacao.API.V2;



namespace Faturacao.Services
{
    public class ConfiguracoesGeraisService
    {
        Faturacao.API.V2.APIConfiguracoesGerais APIConfiguracoesGerais;
        Faturacao.API.V1.AcessoAoServico ApiAcesso;
        AcessoServico DadosAcesso;
        string CnnIdent;

        public ConfiguracoesGeraisService(string cnnIdent)
        {
            CnnIdent = cnnIdent;

            APIConfiguracoesGerais = new APIConfiguracoesGerais(CnnIdent);

            ApiAcesso = new AcessoAoServico(CnnIdent);
            DadosAcesso = ApiAcesso.Get(1);
            // A missing access record is replaced by an empty one, so DadosAcesso is never null
            // after construction.
            if (DadosAcesso == null)
                DadosAcesso = new AcessoServico(0, "", "", "", false, false);
            if (DadosAcesso.WsUrl == null)
                DadosAcesso.WsUrl = "";
        }


        public ConfiguracoesGerais GetConfiguracoesGerais()
        {
            ConfiguracoesGerais obs = APIConfiguracoesGerais.Get();
            // Callers get a default-constructed object instead of null when nothing is stored.
            if (obs == null)
                return new ConfiguracoesGerais();
            else
                return obs;
        }

        public ConfiguracoesGerais SaveConfiguracoesGerais(ConfiguracoesGerais conf)
        {
            return APIConfiguracoesGerais.Save(conf);             
        }

        /// <summary>
        /// Codes in OrdemUsar come first, in that order, and a code with no matching mode is
        /// skipped. Modes not named follow in their list order. E.g. order [B, A] over modes [A, B,
        /// C] gives [B, A, C]. A code repeated in OrdemUsar adds the same mode again.
        /// </summary>
        public static List<ModosPagamento> OrdenaModoPagamento(List<string> OrdemUsar, List<ModosPagamento> ListaModos)
        {
            List<ModosPagamento> listaOrdenada = new List<ModosPagamento>();
            ModosPagamento modoEncontrado;
            foreach (var Cod in OrdemUsar)
            {
                modoEncontrado = ListaModos.Find(x=>x.CodMov == Cod);
                if(modoEncontrado != null)
                    listaOrdenada.Add(modoEncontrado);

            }

            var restantes = ListaModos.Except(listaOrdenada);
            listaOrdenada.AddRange(restantes);

            return listaOrdenada;
        }

    }
}
