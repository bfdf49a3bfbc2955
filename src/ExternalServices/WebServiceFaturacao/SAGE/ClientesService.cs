/*
 * Queries SAGE customers over REST: each public method builds a RestRequest, and Get sends it with
 * the token SAGEHelper puts in and turns any reply but 200 into an empty list. GetClienteNif maps
 * the first customer found for a tax number to DadosCliente, and GetPendentesIdsCli maps every
 * pending entry to DocumentosPendentes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.Domain.SAGE;
using RestSharp;

namespace Faturacao.ExternalServices.WebServiceFaturacao.SAGE
{
    /// <summary>
    /// Clientes no SAGE; o código do cliente (CodEntidade) é o CustomerID do SAGE
    /// </summary>
    public class ClientesService
    {
        AcessoServico DadosAcesso;

        public ClientesService(AcessoServico dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        List<T> Get<T>(RestRequest request, out string msg)
        {
            SAGEHelper.SetAuthHeader(DadosAcesso, request);
            var resp = new RestClient(DadosAcesso.WsUrl).Execute<List<T>>(request);
            // Only 200 counts as success; for any other status msg holds the status description,
            // and a 200 with no body gives an empty list with an empty msg.
            msg = resp.StatusCode == HttpStatusCode.OK ? "" : resp.StatusDescription;
            return resp.StatusCode == HttpStatusCode.OK && resp.Data != null ? resp.Data : new List<T>();
        }

        /// <summary>
        /// null quando não há cliente com o NIF
        /// </summary>
        public DadosCliente GetClienteNif(string nif, out string msg)
        {
            var request = new RestRequest("api/Customer", Method.GET);
            request.AddParameter("taxId", nif);
            // When several customers share the tax number, the first one in the reply is taken.
            var cli = Get<Extrato>(request, out msg).FirstOrDefault();
            if (cli == null)
                return null;
            // Both Nif and NIFFaturacao come from the same PartyFederalTaxID.
            return new DadosCliente() { CodEntidade = cli.CustomerID.ToString(), Nome = cli.PartyName, Nif = cli.PartyFederalTaxID, NIFFaturacao = cli.PartyFederalTaxID };
        }

        /// <summary>
        /// Documentos por pagar dos clientes com estes CustomerID
        /// </summary>
        public List<DocumentosPendentes> GetPendentesIdsCli(HashSet<string> customerIds)
        {
            var request = new RestRequest("api/Customer/pending", Method.GET);
            // Each id is added as its own "id" parameter, so the query repeats the name once per
            // customer; an empty set sends none.
            foreach (var id in customerIds)
                request.AddParameter("id", id);
            string msg;
            // The error text is dropped, so a failed call gives the same empty list as customers
            // with nothing pending.
            return Get<Pendentes>(request, out msg).Select(x => x.ToDocumentoPendente(DadosAcesso, "", "", "")).ToList();
        }
    }
}
