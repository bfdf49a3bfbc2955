using Faturacao.ExternalServices.Domain;
using Faturacao.Helpers;
using InovarMais.Core;
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace Faturacao.ExternalServices
{
    /// <summary>
    /// Cliente do serviço MB WAY do gateway: pedidos de pagamento a um telemóvel e o seu estado
    /// </summary>
    public class WsMBwayService
    {
        // canal dos pedidos feitos por web service
        private const string Canal = "03";

        /// <summary>
        /// Tipo, série e número do documento; o gateway aceita até 15 caracteres, ficam os últimos
        /// </summary>
        public static string GetReferenciaMBWay(string tipoDocumento, string serie, int numero)
        {
            string referencia = tipoDocumento + serie + numero;
            return referencia.Length > 15 ? referencia.Substring(referencia.Length - 15) : referencia;
        }

        /// <summary>
        /// Pede o pagamento ao telemóvel; Estado "000" quando o pedido foi aceite. Null se o gateway não responder.
        /// </summary>
        public MBWayRespPedido SetPedido(string mbwayKey, string telemovel, string referencia, double valor)
        {
            var request = new RestRequest("SetPedidoJSON", Method.GET);
            request.AddQueryParameter("MbWayKey", mbwayKey);
            request.AddQueryParameter("canal", Canal);
            request.AddQueryParameter("referencia", referencia);
            request.AddQueryParameter("valor", valor.ToString("0.00", CultureInfo.InvariantCulture));
            request.AddQueryParameter("nrtlm", telemovel);
            request.AddQueryParameter("email", "");
            request.AddQueryParameter("descricao", referencia);
            return Executa<MBWayRespPedido>(request);
        }

        /// <summary>
        /// Estado dos pedidos; o estado pago ("000") é devolvido como "PAGO". Null se o gateway não responder.
        /// </summary>
        public MBWayRespEstado GetEstadoPedidos(string mbwayKey, List<string> idsPedidos)
        {
            var request = new RestRequest("EstadoPedidosJSON", Method.GET);
            request.AddQueryParameter("MbWayKey", mbwayKey);
            request.AddQueryParameter("canal", Canal);
            request.AddQueryParameter("idspagamento", string.Join(",", idsPedidos));
            var res = Executa<MBWayRespEstado>(request);
            if (res == null || res.EstadoPedidos == null)
                return null;
            foreach (var pedido in res.EstadoPedidos)
            {
                if (pedido.Estado == "000")
                    pedido.Estado = "PAGO";
            }
            return res;
        }

        private static T Executa<T>(RestRequest request) where T : class
        {
            Utils.CheckTLS();
            var client = new RestClient(Settings.Get("MBWay.Url"));
            var res = client.Execute(request);
            if (res.ErrorException != null || res.StatusCode != HttpStatusCode.OK)
                return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(res.Content);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
