/*
 * Keeps SAGE bearer tokens in a process-wide cache, one per service URL and tax number, and logs
 * in again when a token is missing or expired. It also builds the two text forms of a document's
 * identity, one used as a key and one for display.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.Domain.SAGE;
using Newtonsoft.Json;
using RestSharp;

namespace Faturacao.ExternalServices.WebServiceFaturacao.SAGE
{
    /// <summary>
    /// Autenticação e identificação dos documentos no SAGE
    /// </summary>
    public static class SAGEHelper
    {
        /// <summary>
        /// Shared by every caller in the process and touched only under lock, keyed by WsUrl + "|"
        /// + Nif.
        /// </summary>
        static readonly Dictionary<string, TokenLogin> Tokens = new Dictionary<string, TokenLogin>();

        /// <summary>
        /// Põe no pedido o token do SAGE, pedindo um novo quando não há ou já expirou
        /// </summary>
        public static void SetAuthHeader(AcessoServico acesso, IRestRequest request)
        {
            string chave = acesso.WsUrl + "|" + acesso.Nif;
            TokenLogin token;
            lock (Tokens)
            {
                // The login runs inside the lock, so concurrent callers for the same key wait for
                // one login instead of each logging in.
                if (!Tokens.TryGetValue(chave, out token) || token.ExpiresAtUtc <= DateTime.UtcNow)
                {
                    var login = new RestRequest("api/Auth/login", Method.POST);
                    login.AddParameter("application/json", JsonConvert.SerializeObject(new { Username = acesso.Nif, Password = acesso.Secret }), ParameterType.RequestBody);
                    var resp = new RestClient(acesso.WsUrl).Execute<TokenLogin>(login);
                    token = resp.StatusCode == HttpStatusCode.OK && resp.Data != null ? resp.Data : new TokenLogin();
                    // Only a non-empty token is cached; after a failed login the next call tries
                    // again, and this request goes out with a header carrying no token.
                    if (!string.IsNullOrEmpty(token.Token))
                        Tokens[chave] = token;
                }
            }
            request.AddHeader("Authorization", "Bearer " + token.Token);
        }

        public static string GetDocumentoID(string tipoDoc, string serie, string numero)
        {
            // Example: ("FA", "A", "15") gives "FA|A|15".
            return tipoDoc + "|" + serie + "|" + numero;
        }

        public static string GetDescricaoDocumento(string tipoDoc, string serie, string numero)
        {
            // Example: ("FA", "A", "15") gives "FA A/15".
            return tipoDoc + " " + serie + "/" + numero;
        }
    }
}
