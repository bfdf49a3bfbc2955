using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using Estado = Servidores.ServicoFaturacao.Estado;

namespace Faturacao.Tests
{
    /// <summary>
    /// The jobs that go through the billing web service: a new database whose access record points at the
    /// stand-in server, where the school has an account.
    /// </summary>
    public class ServicoFaturacaoTests : IDisposable
    {
        readonly ServidoresTeste Servidores = new ServidoresTeste();
        readonly string Cnn = BaseDados.Nova();
        readonly Estado Servico;
        readonly AcessoServico Acesso;

        public ServicoFaturacaoTests()
        {
            Servico = Servidores.Estado<Estado>();
            Servico.Contas.Add(new JObject { ["Nif"] = "500100200", ["Secret"] = "segredo" });
            Acesso = new AcessoServico(1, "500100200", "segredo", Servidores.Endereco, false, false);
            new AcessoAoServico(Cnn).Save(Acesso);
        }

        public void Dispose()
        {
            Servidores.Dispose();
        }

        static JObject Iva(string cod, double taxa, string tipo, string codIsencao = "", string motivo = "")
        {
            return new JObject { ["CodIva"] = cod, ["Descricao"] = "Taxa " + cod, ["Taxa"] = taxa, ["TipoTaxa"] = tipo, ["CodigoMotivoIsencao"] = codIsencao, ["MotivoIsencao"] = motivo };
        }

        [Fact]
        public void Iva_TaxasEMotivosDeIsencaoDosCodigosDoServico()
        {
            Servico.CodigosIVA.AddRange(new[] { Iva("23", 23, "NOR"), Iva("N", 0.23, "NOR"), Iva("13", 13, "INT"), Iva("M07", 0, "ISE", "M07", "Isento artigo 9.º"), Iva("ISE", 0, "ISE") });
            var iva = new IvaService();

            var codigos = iva.GetListaTaxaIva(Cnn);
            Assert.Equal(5, codigos.Count);

            var taxas = iva.GetDTTaxasIva(Cnn).Rows.Cast<System.Data.DataRow>().Select(r => r["ID"] + "|" + r["Descricao"]).ToList();
            Assert.Equal(new List<string> { "23|23 - NOR", "23|0.23 - NOR", "13|13 - INT", "0|0 - ISE" }, taxas);

            var motivos = iva.GetDTMotivosIsencaoIva(codigos);
            Assert.Equal(2, motivos.Rows.Count);
            Assert.Equal("", motivos.Rows[0]["ID"]);
            Assert.Equal("M07 » Isento artigo 9.º", motivos.Rows[1]["Descricao"]);

            var porCodigo = iva.GetDTCodigoTaxasIva(codigos);
            Assert.Equal("23 - 23% Taxa 23 ", porCodigo.Rows[0]["Descricao"]);
            Assert.Equal("M07 - 0% Taxa M07 . Cód. isenção: (M07) - Isento artigo 9.º", porCodigo.Rows[3]["Descricao"]);
        }

        [Fact]
        public void Iva_SemContaNoServicoNaoHaTaxas()
        {
            Servico.Contas.Clear();
            Servico.CodigosIVA.Add(Iva("23", 23, "NOR"));

            Assert.Empty(new IvaService().GetListaTaxaIva(Cnn));
            Assert.Equal(0, new IvaService().GetDTTaxasIva(Cnn).Rows.Count);
        }
    }
}
