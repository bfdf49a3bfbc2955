/*
 * Covers the MBway payment flow of FaturacaoService. A request goes to the gateway server named by
 * the MBWay.Url setting, and its state is read back. Once the gateway lists the reference as paid,
 * a receipt is created on the billing server against fa1. The constructor registers the school
 * account, the customer and fa1 for 80, then saves an access record with a single RE receipt type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;
using InovarMais.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Faturacao.Tests
{
    /// <summary>
    /// MB WAY payment requests: the gateway's stand-in takes them and says which were paid; the billing
    /// service's stand-in holds the school's account, an invoice and, once paid, its receipt.
    /// </summary>
    public class MBWayTests : IDisposable
    {
        readonly ServidoresTeste Servidores = new ServidoresTeste();
        readonly string Cnn = BaseDados.Nova();
        readonly Servidores.ServicoFaturacao.Estado Servico;
        readonly Servidores.Gateway.Estado Gateway;
        readonly AcessoServico Acesso;
        readonly FaturacaoService Fat = new FaturacaoService();

        public MBWayTests()
        {
            Servico = Servidores.Estado<Servidores.ServicoFaturacao.Estado>();
            Gateway = Servidores.Estado<Servidores.Gateway.Estado>();
            // MBWay.Url is a process-wide setting, so Dispose clears it again.
            Settings.Set("MBWay.Url", Servidores.Endereco + "IfthenPayMBW.asmx");
            Servico.Contas.Add(new JObject { ["Nif"] = "500100200", ["Secret"] = "segredo" });
            Servico.Clientes.Add(new JObject { ["CodEntidade"] = "C1", ["Nome"] = "Ana", ["Nif"] = "245678901" });
            Servico.Documentos.Add(new JObject
            {
                ["IDdoc"] = "fa1", ["TipoDocumento"] = "FA", ["Serie"] = "2025", ["Numero"] = 1, ["DataDoc"] = new DateTime(2025, 10, 1),
                ["Cliente"] = new JObject { ["CodEntidade"] = "C1", ["Nome"] = "Ana", ["Nif"] = "245678901" }, ["TotalDocumento"] = 80.0
            });
            Acesso = new AcessoServico(1, "500100200", "segredo", Servidores.Endereco, false, true) { MBwayKey = "MBW-1" };
            // CriaRecibosPedidoMBway issues receipts with this RE type; the last test disables it.
            Acesso.TipoDocs.Add(new ConfigTipoDoc("RE", "REC", "Recibo", "2025", ModuloFaturacao.ContaCorrente, TipoDoc.Recibo, "C", true));
            new AcessoAoServico(Cnn).Save(Acesso);
        }

        public void Dispose()
        {
            Settings.Set("MBWay.Url", "");
            Servidores.Dispose();
        }

        [Fact]
        public void MBWay_PedidoPagoDaORecibo()
        {
            Assert.True(Fat.MBwayAtivo(Cnn).Dados);

            var pedido = Fat.MBwaySetPedido(Cnn, "912345678", "fa1", "FA", "2025", 1, 80, "ut");
            Assert.True(pedido.Success);
            var ids = new List<string> { pedido.Dados.IdPedido };
            // The gateway reference is type, series and number run together: FA + 2025 + 1.
            Assert.Equal("FA20251", Gateway.PedidosMBWay.Single().Referencia);

            var estados = Fat.GetEstadosPedidoMBway(Cnn, ids);
            Assert.True(estados.Success);
            // Before the reference is marked paid, the gateway reports state 123 for the request.
            Assert.Equal("123", estados.Dados.Single().Estado);

            Gateway.MBWayPagos.Add("FA20251");
            // Once paid, the request yields an RE receipt with mode MBWAY for the full 80, which
            // leaves fa1 with nothing pending.
            var recibos = Fat.CriaRecibosPedidoMBway(Cnn, ids, "ut");

            Assert.True(recibos.Success);
            var recibo = Servico.Documento(recibos.Dados.Single().Recibo.IDdoc);
            Assert.Equal("RE", (string)recibo["TipoDocumento"]);
            Assert.Equal("MBWAY", (string)recibo["ModoPag"]);
            Assert.Equal(80, (double)recibo["TotalDocumento"]);
            Assert.Equal(0, Servico.Pendente(Servico.Documento("fa1")));
        }

        [Fact]
        public void MBWay_SemServicoAtivoOuSemGatewayNaoHaPedido()
        {
            // With MBWayAtivo off, the request is refused before anything reaches the gateway.
            Acesso.MBWayAtivo = false;
            new AcessoAoServico(Cnn).Save(Acesso);
            Assert.False(Fat.MBwayAtivo(Cnn).Dados);
            var inativo = Fat.MBwaySetPedido(Cnn, "912345678", "fa1", "FA", "2025", 1, 80, "ut");
            Assert.False(inativo.Success);
            Assert.Equal("O serviço de MB Way não está ativo", inativo.Message);
            Assert.Empty(Gateway.PedidosMBWay);

            Acesso.MBWayAtivo = true;
            new AcessoAoServico(Cnn).Save(Acesso);
            // The URL now points where nothing answers, so the request fails and receipts cannot
            // be looked up for any id.
            Settings.Set("MBWay.Url", "http://127.0.0.1:1/IfthenPayMBW.asmx");
            var semGateway = Fat.MBwaySetPedido(Cnn, "912345678", "fa1", "FA", "2025", 1, 80, "ut");
            Assert.False(semGateway.Success);
            var recibos = Fat.CriaRecibosPedidoMBway(Cnn, new List<string> { "0000000001" }, "ut");
            Assert.False(recibos.Success);
            Assert.Equal("Não foi possivel obter dados", recibos.Message);
        }

        [Fact]
        public void MBWay_SemTipoDeReciboOPedidoPagoFicaPorLiquidar()
        {
            // The request is placed and marked paid before the receipt type is switched off.
            var ids = new List<string> { Fat.MBwaySetPedido(Cnn, "912345678", "fa1", "FA", "2025", 1, 80, "ut").Dados.IdPedido };
            Gateway.MBWayPagos.Add("FA20251");
            // Disabling the only RE type leaves no receipt type to use.
            Acesso.TipoDocs[0].Ativo = false;
            new AcessoAoServico(Cnn).Save(Acesso);

            // The per-request result carries the failure, not an exception. The paid request is
            // not settled, so fa1 still owes 80.
            var res = Fat.CriaRecibosPedidoMBway(Cnn, ids, "ut").Dados.Single();

            Assert.Null(res.Recibo);
            Assert.Equal("tipo de documento de recibo inválido ou inexistente", res.Mensagem);
            Assert.Equal(80, Servico.Pendente(Servico.Documento("fa1")));
        }
    }
}
