/*
 * Checks FaturacaoService.GetDadosParaEstatisticas against documents placed in the billing server
 * state. Each test reads one September–October window for a list of document types and flattens
 * the rows to pipe-joined strings, so the assertions also fix the row order. The constructor
 * builds a fresh database and registers the school account on the server. It then saves an access
 * record that lists FA as a debit sales type and NC as a credit one, and seeds families, articles
 * and documents. Dispose shuts the servers down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using Estado = Servidores.ServicoFaturacao.Estado;
using TipoMapa = Faturacao.DTOs.EstatisticaVendas.Mapa.TipoMapa;

namespace Faturacao.Tests
{
    /// <summary>
    /// Sales statistics from the documents of the billing service's stand-in: invoices (FA) and credit notes (NC).
    /// </summary>
    public class EstatisticasVendasTests : IDisposable
    {
        readonly ServidoresTeste Servidores = new ServidoresTeste();
        readonly Estado Servico;
        /// <summary>
        /// The window covers September and October only, so fa4, dated in November, never counts.
        /// </summary>
        readonly DateTime De = new DateTime(2025, 9, 1), Ate = new DateTime(2025, 10, 31);

        public EstatisticasVendasTests()
        {
            string cnn = BaseDados.Nova();
            Servico = Servidores.Estado<Estado>();
            Servico.Contas.Add(new JObject { ["Nif"] = "500100200", ["Secret"] = "segredo" });
            var acesso = new AcessoServico(1, "500100200", "segredo", Servidores.Endereco, false, false);
            // fr1 has type FR, which is neither configured here nor requested by any test, and it
            // never appears in a result.
            acesso.TipoDocs.Add(new ConfigTipoDoc("FA", "FAC", "Fatura", "A", ModuloFaturacao.Vendas, TipoDoc.Fatura, "D", true));
            acesso.TipoDocs.Add(new ConfigTipoDoc("NC", "NCR", "Nota de crédito", "A", ModuloFaturacao.Vendas, TipoDoc.NotaCredito, "C", true));
            new AcessoAoServico(cnn).Save(acesso);

            Servico.Familias.Add(new JObject { ["Familia"] = "PROP", ["Descricao"] = "Propinas" });
            Servico.Artigos.Add(new JObject { ["Referencia"] = "PR0001", ["Descricao"] = "Propina", ["Familia"] = "PROP" });
            // SEG has no entry in Familias, so rows for PR0002 carry an empty family description.
            Servico.Artigos.Add(new JObject { ["Referencia"] = "PR0002", ["Descricao"] = "Seguro", ["Familia"] = "SEG" });
            Servico.Documentos.AddRange(new[]
            {
                Doc("fa1", "FA", "2025-09-05", false, ("PR0001", "Propina", 120), ("PR0002", "Seguro", 20), ("PR0003", "Oferta", 0)),
                Doc("fa2", "FA", "2025-10-03", false, ("PR0001", "Propina", 120)),
                Doc("fa3", "FA", "2025-09-10", true, ("PR0001", "Propina", 120)),
                Doc("nc1", "NC", "2025-09-20", false, ("PR0001", "Propina", 50)),
                Doc("fr1", "FR", "2025-09-20", false, ("PR0001", "Propina", 75)),
                Doc("fa4", "FA", "2025-11-02", false, ("PR0001", "Propina", 120))
            });
        }

        public void Dispose()
        {
            Servidores.Dispose();
        }

        /// <summary>
        /// Builds a document with quantity 1 on every line and TotalDocumento equal to the sum of
        /// the line values, so fa1 totals 120 + 20 + 0 = 140.
        /// </summary>
        static JObject Doc(string id, string tipo, string data, bool anulado, params (string referencia, string descricao, double valor)[] linhas)
        {
            return new JObject
            {
                ["IDdoc"] = id, ["TipoDocumento"] = tipo, ["Serie"] = "A", ["Numero"] = 1, ["DataDoc"] = DateTime.Parse(data), ["Anulado"] = anulado,
                ["Cliente"] = new JObject { ["CodEntidade"] = "C1", ["Nome"] = "Ana", ["Nif"] = "245678901" },
                ["LinhasDoc"] = new JArray(linhas.Select(l => new JObject { ["Referencia"] = l.referencia, ["Descricao"] = l.descricao, ["Quantidade"] = 1, ["Valor"] = l.valor })),
                ["TotalDocumento"] = linhas.Sum(l => l.valor)
            };
        }

        [Fact]
        public void GetDadosParaEstatisticas_TotaisPorArtigoFamiliaEMes()
        {
            // The false flag leaves the cancelled fa3 out, and family rows show the family
            // description rather than its code. In September, fa1 120 minus nc1 50 gives 70, and
            // the quantities cancel to 0.
            var mapa = new FaturacaoService().GetDadosParaEstatisticas(De, Ate, TipoMapa.FamiliaArtigo, false, new List<string> { "FA", "NC" });

            // a nota de crédito desconta em setembro; o documento anulado, o de outro tipo e o de novembro ficam de fora
            Assert.Equal(new[] { "PR0001|Propinas|9|70|0", "PR0001|Propinas|10|120|1", "PR0002||9|20|1" },
                mapa.Select(x => x.Referencia + "|" + x.Familia + "|" + x.Mes + "|" + x.TotalLinha + "|" + x.Quantidade));
        }

        [Fact]
        public void GetDadosParaEstatisticas_PorTipoDeDocumentoComAnulados()
        {
            var srv = new FaturacaoService();
            var mapa = srv.GetDadosParaEstatisticas(De, Ate, TipoMapa.ArtigoDocumento, true, new List<string> { "FA", "NC" });

            // With the flag set the cancelled fa3 counts, so September FA for PR0001 is fa1 120
            // plus fa3 120 = 240. The credit note comes out negative, −50, in its own NC row. The
            // zero-valued PR0003 line yields no row.
            Assert.Equal(new[] { "PR0001|FA|9|240", "PR0001|FA|10|120", "PR0001|NC|9|-50", "PR0002|FA|9|20" },
                mapa.Select(x => x.Referencia + "|" + x.TipoDoc + "|" + x.Mes + "|" + x.TotalLinha));
            // An empty type list yields null rather than an empty map.
            Assert.Null(srv.GetDadosParaEstatisticas(De, Ate, TipoMapa.ArtigoDocumento, true, new List<string>()));
            // o serviço recusa: é um erro, não um mapa vazio
            Servico.Contas.Clear();
            Assert.Throws<Exception>(() => srv.GetDadosParaEstatisticas(De, Ate, TipoMapa.ArtigoDocumento, true, new List<string> { "FA", "NC" }));
        }
    }
}
