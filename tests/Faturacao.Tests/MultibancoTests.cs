/*
 * Tests the payment-reference services built on ConfigMultibancoService. These cover choosing and
 * saving the active provider configuration, and creating invoice references with
 * IFThenpayAPIservice and storing them with their document. They also cover numbering references
 * per candidatura and year, reading payments from the gateway server, and the MultibancoAutoStart
 * poller that raises PagamentosRecebidos. Each test starts its own database, and ComConfiguracao
 * saves an active configuration that later services read without being passed a connection. The
 * network tests point the IFThenpay.Url setting at a local test server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Faturacao.API.V1;
using Faturacao.DBASE;
using Faturacao.DBASE.Models;
using Faturacao.DBASE.Models.Multibanco;
using Faturacao.DBASE.Services.Multibanco;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.Multibanco;
using InovarMais.Core;
using Newtonsoft.Json.Linq;
using Servidores;
using Xunit;

namespace Faturacao.Tests
{
    public class MultibancoTests
    {
        /// <summary>
        /// Current time in the same day-month-year format as the fixed DtHrPagamento values used
        /// elsewhere.
        /// </summary>
        private static string Agora()
        {
            return DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>Nova base de dados com a configuração do IFThenPay guardada.</summary>
        private static string ComConfiguracao()
        {
            string cnn = BaseDados.Nova();
            // DefaultServices is static, so it is reset for each new database.
            ConfigMultibancoService.DefaultServices = null;
            var conf = new IFTHENPAYConfigNew { Entidade = "11111", Subentidade = "222", APIKey = "CHAVE", Entidade2 = "11111", Subentidade2 = "333" };
            // ID 0 with Ativo set stores this as the active configuration.
            new ConfigMultibancoService().SaveConfiguracao(new ConfigMultibanco(0, conf, "IFThenPay") { Ativo = true }, "teste");
            return cnn;
        }

        [Fact]
        public void Configuracoes_UmaPorServicoEOServicoAtivo()
        {
            BaseDados.Nova();
            ConfigMultibancoService.DefaultServices = null;
            var srv = new ConfigMultibancoService();

            // A fresh database yields one inactive configuration per provider, and a second call
            // does not add more.
            var lista = srv.GetConfiguracoes();
            Assert.Equal(new[] { "Eupago", "IFThenPay", "IZIPay" }, lista.Select(x => x.Servicename).OrderBy(x => x));
            Assert.All(lista, x => Assert.False(x.Ativo));
            Assert.Equal(3, srv.GetConfiguracoes().Count);
            Assert.Null(srv.GetConfiguracaoAtiva());
            Assert.Null(srv.GetService());

            var cfg = lista.First(x => x.Servicename == "IFThenPay");
            Assert.Equal("IFTHENPAYConfigNew", cfg.Classname);
            // The provider settings are serialized into the configuration, whose Classname names
            // the model type.
            cfg.SerializeModel(new IFTHENPAYConfigNew { Entidade = "11111", Subentidade = "222", APIKey = "CHAVE" });
            cfg.Ativo = true;
            srv.SaveConfiguracao(cfg, "teste");

            Assert.Equal(cfg.ID, srv.GetConfiguracaoAtiva().ID);
            Assert.Equal("CHAVE", srv.GetConfiguracaoAtiva<IFTHENPAYConfigNew>().APIKey);
            Assert.Equal("222", srv.GetConfiguracao<IFTHENPAYConfigNew>().Subentidade);
            var servico = srv.GetService();
            Assert.Equal("IFThenPay", servico.GetServiceName());
            Assert.True(servico.ConfiguracaoValida());
            // A service with no saved settings reports an invalid configuration, and creating a
            // reference through one fails.
            Assert.False(new EupagoService().ConfiguracaoValida());
            Assert.False(new IZIPayAPIService().CriarReferenciaMBgenerica("333", "11111", 2026, 10, 1, "teste").Success);
        }

        [Fact]
        public void ReferenciaDeFatura_GuardadaComODocumento()
        {
            string cnn = ComConfiguracao();
            // A fine of rate 5 for days 11 to 30 sets the second stored amount: 123.45 × 1.05 =
            // 129.6225, kept as 129.62.
            new Faturacao.Services.MultasServices(cnn).SaveMulta(new Multa { DiaDe = 11, DiaAte = 30, Taxa = 5 });
            var servico = new IFThenpayAPIservice();

            var res = servico.CriarReferencia(new DateTime(2026, 2, 3), "doc-1", "A", 123.45, 17, "FT", "teste", null, "");

            Assert.True(res.Success, res.Message);
            // The reference begins with Subentidade 222, then 0001, then two more digits.
            Assert.Matches("^2220001[0-9]{2}$", res.Dados);
            var guardada = new BaseService().Get<ReferenciaGeradaDocFat>().Single();
            // It is stored split into groups of three digits.
            Assert.Equal(res.Dados.Substring(0, 3) + " " + res.Dados.Substring(3, 3) + " " + res.Dados.Substring(6), guardada.ReferenciaGerada);
            Assert.Equal("doc-1", guardada.IDDoc);
            Assert.Equal(123.45m, guardada.ValorTotalReferenciaGerada);
            Assert.Equal(129.62m, guardada.ValorTotalReferenciaGeradaAuxDois);
            Assert.Equal("11111", guardada.Entidade);
            // A reference maps back to its document only within the document's year.
            Assert.Equal("doc-1", new ReferenciasDocService().GetDocumntosDasReferencias(new List<string> { guardada.ReferenciaGerada }, 2026)[guardada.ReferenciaGerada]);
            Assert.Empty(new ReferenciasDocService().GetDocumntosDasReferencias(new List<string> { guardada.ReferenciaGerada }, 2025));
            Assert.True(servico.CancelaReferenciaIdDoc("doc-1").Success);

            // uma por documento; a que falha fica na lista de mensagens
            var docs = new List<DocumentosHistorico>
            {
                new DocumentosHistorico { DataDoc = new DateTime(2026, 2, 4), Iddoc = "doc-2", Serie = "A", ValorTotal = 50, NumDoc = 18, TipoDoc = "FT" },
                new DocumentosHistorico { DataDoc = new DateTime(2026, 2, 4), Iddoc = "doc-3", Serie = "A", ValorTotal = 0.5, NumDoc = 19, TipoDoc = "FT" }
            };
            // Each document gets its own reference. The 0.5 one fails, which makes overall Success
            // false and leaves one message in Dados.
            var todas = servico.CriaReferencias(docs, "teste", new InovarMais.Core.Shared.ProgressReporter());
            Assert.False(todas.Success);
            Assert.Single(todas.Dados);
            // doc-1 is still stored after its cancellation, doc-2 is added and doc-3 is not.
            Assert.Equal(new[] { "doc-1", "doc-2" }, new BaseService().Get<ReferenciaGeradaDocFat>().Select(x => x.IDDoc));

            // o mesmo número e valor noutra série: outra referência
            var outraSerie = servico.CriarReferencia(new DateTime(2026, 2, 4), "doc-4", "B", 50, 18, "FT", "teste", null, "");
            // doc-2, at index 1, has the same number and amount, yet series B still gives a
            // different reference.
            Assert.NotEqual(new BaseService().Get<ReferenciaGeradaDocFat>()[1].ReferenciaGerada.Replace(" ", ""), outraSerie.Dados);
        }

        [Fact]
        public void ReferenciaDeFatura_SemConfiguracaoRecusada()
        {
            BaseDados.Nova();
            var servico = new IFThenpayAPIservice();
            Assert.False(servico.ConfiguracaoValida());
            var res = servico.CriarReferencia(new DateTime(2026, 2, 3), "doc-1", "A", 123.45, 17, "FT", "teste", null, "");
            Assert.False(res.Success);
            // Without a configuration, nothing is stored.
            Assert.Empty(new BaseService().Get<ReferenciaGeradaDocFat>());
        }

        [Fact]
        public void ReferenciaDeCandidatura_NumeroPorAnoEEntidadeEAMesmaParaACandidatura()
        {
            ComConfiguracao();
            var servico = new IFThenpayAPIservice();

            var r1 = servico.CriarReferenciaMBgenerica("333", "11111", 2026, 50, 7, "teste");
            var r2 = servico.CriarReferenciaMBgenerica("333", "11111", 2026, 50, 8, "teste");
            var r3 = servico.CriarReferenciaMBgenerica("333", "11111", 2027, 50, 9, "teste");
            var deNovo = servico.CriarReferenciaMBgenerica("333", "11111", 2026, 60, 7, "teste");

            Assert.True(r1.Success && r2.Success && r3.Success, r1.Message);
            Assert.Equal("11111", r1.Dados.Entidade);
            // Numbering is kept per year and entity: the second 2026 reference gets 0002, while
            // the first 2027 one starts again at 0001.
            Assert.StartsWith("3330001", r1.Dados.Referencia);
            Assert.StartsWith("3330002", r2.Dados.Referencia);
            Assert.StartsWith("3330001", r3.Dados.Referencia);
            Assert.True(deNovo.Success);
            // Asking again for candidatura 7 reuses its reference and takes the new value 60, so
            // three rows are stored, not four.
            Assert.Equal(r1.Dados.Referencia, deNovo.Dados.Referencia);
            Assert.Equal(60, deNovo.Dados.Valor);
            Assert.Equal(3, new BaseService().Get<ReferenciaMBCandidatura>().Count);
        }

        [Fact]
        public void Pagamentos_DaEntidadeNaJanela()
        {
            using (var servidores = new ServidoresTeste())
            {
                ComConfiguracao();
                Settings.Set("IFThenpay.Url", servidores.Endereco);
                var gateway = servidores.Estado<Gateway.Estado>();
                gateway.ChaveBackoffice = "CHAVE";
                gateway.Pagamentos.Add(new Gateway.Pagamento { Entidade = "11111", SubEntidade = "222", Referencia = "222000111", Valor = "10.00", DtHrPagamento = "05-03-2026 10:00:00" });
                gateway.Pagamentos.Add(new Gateway.Pagamento { Entidade = "11111", SubEntidade = "222", Referencia = "222000222", Valor = "20.00", DtHrPagamento = "07-03-2026 10:00:00" });
                gateway.Pagamentos.Add(new Gateway.Pagamento { Entidade = "11111", SubEntidade = "333", Referencia = "333000333", Valor = "30.00", DtHrPagamento = "05-03-2026 11:00:00" });

                // Only the sub-entity 222 payment dated inside the window is returned. The later
                // one and the sub-entity 333 one are not.
                var lst = IFThenpayAPIservice.GetPagamentos("CHAVE", "11111", "222", new DateTime(2026, 3, 5), new DateTime(2026, 3, 6));
                Assert.Equal("222000111", lst.Single().Referencia);
                Assert.Equal("10.00", lst.Single().Valor);

                // A key the gateway does not accept gives a single entry with an error message
                // rather than an exception.
                var erro = IFThenpayAPIservice.GetPagamentos("OUTRA", "11111", "222", new DateTime(2026, 3, 5), new DateTime(2026, 3, 6));
                Assert.False(string.IsNullOrEmpty(erro.Single().MensagemErro));
            }
        }

        [Fact]
        public void Pagamentos_DasFaturasEmAberto()
        {
            using (var servidores = new ServidoresTeste())
            {
                string cnn = ComConfiguracao();
                Settings.Set("IFThenpay.Url", servidores.Endereco);
                var faturacao = servidores.Estado<ServicoFaturacao.Estado>();
                faturacao.Contas.Add(new JObject { ["Nif"] = "500100200", ["Secret"] = "segredo" });
                var acesso = new AcessoServico(1, "500100200", "segredo", servidores.Endereco, false, false);
                acesso.TipoDocs.Add(new ConfigTipoDoc("FT", "FAC", "Fatura", "A", ModuloFaturacao.Vendas, TipoDoc.Fatura, "D", true));
                var cliente = new JObject { ["CodEntidade"] = "C1", ["Nome"] = "Ana", ["Nif"] = "123456789" };
                var gateway = servidores.Estado<Gateway.Estado>();
                gateway.ChaveBackoffice = "CHAVE";
                var servico = new IFThenpayAPIservice();
                // uma fatura deste ano, uma do ano anterior e uma anulada, cada uma com a sua referência paga
                foreach (var (id, data, anulado) in new[] { ("d1", new DateTime(2026, 2, 3), false), ("d2", new DateTime(2025, 12, 20), false), ("d3", new DateTime(2026, 2, 4), true) })
                {
                    faturacao.Documentos.Add(new JObject { ["IDdoc"] = id, ["TipoDocumento"] = "FT", ["Serie"] = "A", ["Numero"] = faturacao.Documentos.Count + 1,
                        ["DataDoc"] = data, ["TotalDocumento"] = 100.0, ["Anulado"] = anulado, ["Cliente"] = cliente.DeepClone() });
                    // Document numbers run 1, 2, 3, and each reference is made with the same
                    // number its document got.
                    var referencia = servico.CriarReferencia(data, id, "A", 100, faturacao.Documentos.Count, "FT", "teste", null, "").Dados;
                    gateway.Pagamentos.Add(new Gateway.Pagamento { Entidade = "11111", SubEntidade = "222", Referencia = referencia, Valor = "100.00", DtHrPagamento = "05-03-2026 10:00:00" });
                }

                // Only the cancelled d3 is left out; d2, from the previous year, is still matched
                // through its paid reference.
                var lst = servico.GetListaPagamentosParaRecibo(new DateTime(2026, 3, 5), new DateTime(2026, 3, 5), acesso);

                Assert.Equal(new[] { "d1", "d2" }, lst.Select(x => x.IDDocumento));
                // Each entry names the document as type and number/series, keeps the amount as
                // text and the reference spaced, and carries mode MB for the receipt.
                Assert.Equal("FT 1/A", lst[0].Documento);
                Assert.Equal("100.00", lst[0].Valor);
                Assert.Equal("Ana", lst[0].NomeCliente);
                Assert.Equal("MB", lst[0].DocumentoPrimavera.ModoPag);
                Assert.Matches("^222 000 1[0-9]{2}$", lst[0].Referencia);
            }
        }

        [Fact]
        public void Poller_AvisaOsPagamentosDasReferenciasPorFaturar()
        {
            using (var servidores = new ServidoresTeste())
            {
                BaseDados.Nova();
                Settings.Set("IFThenpay.Url", servidores.Endereco);
                var gateway = servidores.Estado<Gateway.Estado>();
                gateway.ChaveBackoffice = "CHAVE";
                // The event handler stores each batch and signals the waiting test thread.
                var recebidos = new List<List<IFThenpayAPIservice.Pagamento>>();
                var aviso = new ManualResetEventSlim(false);
                Action<List<IFThenpayAPIservice.Pagamento>> ouvinte = p => { recebidos.Add(p); aviso.Set(); };
                // PagamentosRecebidos is static, so the handler is removed and the poller shut
                // down in finally, whatever the outcome.
                MultibancoAutoStart.PagamentosRecebidos += ouvinte;
                try
                {
                    // sem configuração não consulta
                    MultibancoAutoStart.Init();
                    // With no configuration saved, the poller raises nothing within one second.
                    Assert.False(aviso.Wait(1000));
                    MultibancoAutoStart.Shutdown();

                    string cnn = ComConfiguracao();
                    new AcessoAoServico(cnn).Save(new AcessoServico(1, "500100200", "", "", true, false) { EndPoint_Alunos = servidores.Endereco });
                    var servico = new IFThenpayAPIservice();
                    // Both references are for the current year, since their payments are dated now
                    // through Agora.
                    var aberta = servico.CriarReferenciaMBgenerica("333", "11111", DateTime.Today.Year, 50, 7, "teste").Dados.Referencia;
                    var faturada = servico.CriarReferenciaMBgenerica("333", "11111", DateTime.Today.Year, 50, 8, "teste").Dados.Referencia;
                    // Linking candidatura 8 to a document makes its reference an invoiced one.
                    new ReferenciaMBCandidaturaService().SaveIdDocumentoDaCandidatura(8, "doc-8", "teste");
                    foreach (var r in new[] { aberta, faturada })
                        gateway.Pagamentos.Add(new Gateway.Pagamento { Entidade = "11111", SubEntidade = "333", Referencia = r, Valor = "50.00", DtHrPagamento = Agora() });

                    MultibancoAutoStart.Init();
                    // Within ten seconds one batch arrives holding only the reference not linked
                    // to a document, and the polling time is then recorded on access record 1.
                    Assert.True(aviso.Wait(10000));
                    Assert.Equal(aberta, recebidos.Single().Single().Referencia);
                    Assert.NotNull(new AcessoAoServico(cnn).Get(1).UltimaExecucaoPolling);
                }
                finally
                {
                    MultibancoAutoStart.Shutdown();
                    MultibancoAutoStart.PagamentosRecebidos -= ouvinte;
                }
            }
        }
    }
}
