/*
 * Wraps the billing service's family and subfamily endpoints: each call builds a new WsService
 * from the same access data with api/Primavera/Familias or a path under it, and returns the result
 * with an error text in an out parameter. Reads give an empty list instead of null, saves post the
 * object and return what the service sends back, and both deletes go through Apaga, which reports
 * success only when no error text came out.
 */
using System;
using System.Collections.Generic;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.ExternalServices.WebServiceFaturacao.Familias
{
    /// <summary>
    /// Famílias e subfamílias de artigos no serviço de faturação; erro vazio quando correu bem
    /// </summary>
    public class WsFamiliasService
    {
        const string URL = "api/Primavera/Familias";

        AcessoServico DadosAcesso;

        public WsFamiliasService(AcessoServico dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        public IEnumerable<Domain.Familias> GetFamilias(out string erro)
        {
            erro = "";
            // erro goes in by ref so GET_Dados can fill it; a null result becomes an empty list,
            // so callers can iterate without a null check.
            return new WsService(DadosAcesso, URL).GET_Dados<Domain.Familias>(ref erro) ?? new List<Domain.Familias>();
        }

        public Domain.Familias SaveFamilias(Domain.Familias familia, out string erro)
        {
            var resp = new WsService(DadosAcesso, URL).POST_Dados<Domain.Familias>(familia);
            erro = resp.Success ? "" : resp.Message;
            return resp.Dados;
        }

        public SubFamilias SaveSubFamilias(SubFamilias subFamilia, out string erro)
        {
            var resp = new WsService(DadosAcesso, URL + "/SubFamilias").POST_Dados<SubFamilias>(subFamilia);
            erro = resp.Success ? "" : resp.Message;
            return resp.Dados;
        }

        public bool ApagarFamilias(Domain.Familias familia, out string erro)
        {
            // The code is escaped into the path so characters such as a slash or a space cannot
            // change the route; a null code gives an empty segment, i.e. api/Primavera/Familias/.
            return Apaga(URL + "/" + Uri.EscapeDataString(familia.Familia ?? ""), out erro);
        }

        public bool ApagarSubFamilias(SubFamilias subFamilia, out string erro)
        {
            return Apaga(URL + "/" + Uri.EscapeDataString(subFamilia.Familia ?? "") + "/SubFamilias/" + Uri.EscapeDataString(subFamilia.SubFamilia ?? ""), out erro);
        }

        bool Apaga(string caminho, out string erro)
        {
            var resp = new WsService(DadosAcesso, caminho).Delete_GeralV2<ServerRequest<string>>();
            // A failed call is checked first; only when the call itself succeeded is the
            // ServerRequest in the body looked at, so the server's own failure message is returned
            // too.
            erro = !resp.Success ? resp.Message : !resp.Dados.Success ? resp.Dados.Message : "";
            return erro == "";
        }
    }
}
