// Stand-in for the payment gateway: Multibanco payments (IfmbWS) and MB WAY.
// It holds the payments made at ATMs (given by the run or the test) and answers the payment queries from
// them; it records the MB WAY requests the program sends and answers their status from the MB WAY
// payments given (by the request's reference).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servidores
{
    public static class Gateway
    {
        private const string FormatoData = "dd-MM-yyyy HH:mm:ss";

        /// <summary>A Multibanco payment, as the gateway reports it (DtHrPagamento as dd-MM-yyyy HH:mm:ss).</summary>
        public class Pagamento
        {
            public string Entidade { get; set; }
            public string SubEntidade { get; set; }
            public string Referencia { get; set; }
            public string Valor { get; set; }
            public string DtHrPagamento { get; set; }
        }

        /// <summary>An MB WAY payment request the program sent.</summary>
        public class PedidoMBWay
        {
            public string IdPedido { get; set; }
            public string MbWayKey { get; set; }
            public string Referencia { get; set; }
            public string Valor { get; set; }
            public string Telemovel { get; set; }
        }

        /// <summary>What this server holds.</summary>
        public class Estado
        {
            /// <summary>The backoffice key that the payment queries must bring.</summary>
            public string ChaveBackoffice { get; set; }
            public List<Pagamento> Pagamentos { get; private set; }
            /// <summary>References of the MB WAY requests that their phone's owner paid.</summary>
            public List<string> MBWayPagos { get; private set; }
            public List<PedidoMBWay> PedidosMBWay { get; private set; }

            public Estado(JObject dados)
            {
                ChaveBackoffice = (string)dados?["chaveBackoffice"] ?? "";
                Pagamentos = dados?["pagamentos"]?.ToObject<List<Pagamento>>() ?? new List<Pagamento>();
                MBWayPagos = dados?["mbwayPagos"]?.ToObject<List<string>>() ?? new List<string>();
                PedidosMBWay = new List<PedidoMBWay>();
                // a payment given without its time was made as the run began
                foreach (var p in Pagamentos.Where(p => string.IsNullOrEmpty(p.DtHrPagamento)))
                    p.DtHrPagamento = DateTime.Now.ToString(FormatoData, CultureInfo.InvariantCulture);
            }
        }

        private static DateTime Data(string s)
        {
            return DateTime.ParseExact(s, FormatoData, CultureInfo.InvariantCulture);
        }

        private static IResult Json(object dados)
        {
            return Results.Content(JsonConvert.SerializeObject(dados), "application/json");
        }

        public static void Mapeia(WebApplication app)
        {
            // The payments of an entity and sub-entity in a time window, as a JSON array inside the XML string
            // element that the web service wraps it in.
            app.MapGet("/IfmbWS/IfmbWS.asmx/getPaymentsJson", (HttpRequest req, Estado estado) =>
            {
                var q = req.Query;
                object resposta;
                lock (estado)
                {
                    if (q["chavebackoffice"] != estado.ChaveBackoffice)
                        resposta = new[] { new { CodigoErro = "1", MensagemErro = "Chave de backoffice inválida" } };
                    else
                    {
                        DateTime de = Data(q["dtHrInicio"]), ate = Data(q["dtHrFim"]);
                        resposta = estado.Pagamentos.Where(p => p.Entidade == q["entidade"] && p.SubEntidade == q["subentidade"]
                            && Data(p.DtHrPagamento) >= de && Data(p.DtHrPagamento) <= ate).ToList();
                    }
                }
                return Results.Content("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string xmlns=\"https://www.ifthenpay.com/\">"
                    + JsonConvert.SerializeObject(resposta) + "</string>", "text/xml; charset=utf-8");
            });

            // A new MB WAY payment request to a phone.
            app.MapGet("/IfthenPayMBW.asmx/SetPedidoJSON", (HttpRequest req, Estado estado) =>
            {
                var q = req.Query;
                if (string.IsNullOrEmpty(q["MbWayKey"]) || string.IsNullOrEmpty(q["nrtlm"]) || string.IsNullOrEmpty(q["referencia"]))
                    return Json(new { IdPedido = "", Estado = "999", MsgDescricao = "Dados do pedido em falta" });
                var pedido = new PedidoMBWay { MbWayKey = q["MbWayKey"], Referencia = q["referencia"], Valor = q["valor"], Telemovel = q["nrtlm"] };
                lock (estado)
                {
                    pedido.IdPedido = (estado.PedidosMBWay.Count + 1).ToString("D10", CultureInfo.InvariantCulture);
                    estado.PedidosMBWay.Add(pedido);
                }
                return Json(new { pedido.IdPedido, Estado = "000", MsgDescricao = "Pedido Financeiro gerado com sucesso." });
            });

            // The status of the requests of an MB WAY key: "000" once paid.
            app.MapGet("/IfthenPayMBW.asmx/EstadoPedidosJSON", (HttpRequest req, Estado estado) =>
            {
                var q = req.Query;
                var ids = ((string)q["idspagamento"] ?? "").Split(',');
                lock (estado)
                {
                    var pedidos = estado.PedidosMBWay.Where(p => p.MbWayKey == q["MbWayKey"] && ids.Contains(p.IdPedido)).Select(p => estado.MBWayPagos.Contains(p.Referencia)
                        ? new { p.IdPedido, Estado = "000", MsgDescricao = "Pagamento efetuado" }
                        : new { p.IdPedido, Estado = "123", MsgDescricao = "Pedido pendente" });
                    return Json(new { EstadoPedidos = pedidos.ToList() });
                }
            });
        }
    }
}
