/*
 * Tests the pre-enrolment payment flow against local test servers that keep the state of the
 * billing service, the payment gateway and the students application. Escola prepares a fresh base
 * and seeds these servers. A Multibanco reference is then generated for application 7, and
 * settling it issues an invoice-receipt at the billing service, records the document on the
 * reference and tells the students application the fee is paid. Other tests cover refused
 * requests, the background program that settles gateway payments, and the static checks on a
 * school's tax number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Faturacao.API.V1;
using Faturacao.Classes;
using Faturacao.DBASE.Models.Multibanco;
using Faturacao.DBASE.Services.Multibanco;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.Multibanco;
using Faturacao.Services;
using InovarMais.Core;
using Newtonsoft.Json.Linq;
using Servidores;
using Xunit;

namespace Faturacao.Tests
{
    public class PreInscricaoTests
    {
        /// <summary>
        /// School tax number used for the billing account, the service access and the final check
        /// on the list of schools with billing access.
        /// </summary>
        private const string NifEscola = "123456789";

        /// <summary>
        /// A school with pre-enrolment references on, the billing service and students application at the
        /// stand-in, the fee product, and the IFThenPay configuration.
        /// </summary>
        private static string Escola(ServidoresTeste srv, bool usaReferencias = true)
        {
            // Each call starts from an empty base. That is why the refused attempt finds no
            // reference for application 7, even though the first call stored one.
            string cnn = BaseDados.Nova();
            // Points the gateway URL at the test server, so reference and payment calls stay
            // local.
            Settings.Set("IFThenpay.Url", srv.Endereco);
            srv.Estado<ServicoFaturacao.Estado>().Contas.Add(new JObject { ["Nif"] = NifEscola, ["Secret"] = "segredo" });
            srv.Estado<ServicoFaturacao.Estado>().Artigos.Add(new JObject { ["Referencia"] = "PREINSC", ["Descricao"] = "Pré-inscrição" });
            srv.Estado<Gateway.Estado>().ChaveBackoffice = "CHAVE";
            // Application 7 has full address data and is the one paid in these tests. Application
            // 8 has only a tax number and a name, and is used to share a reference.
            srv.Estado<AplicacaoAlunos.Estado>().Candidaturas.Add(new JObject { ["Id"] = 7, ["Nif"] = "245000111", ["Nome"] = "Rita Sousa", ["Morada"] = "Rua A", ["CodigoPostal"] = "1000-001", ["Localidade"] = "Lisboa", ["Email"] = "rita@example.org" });
            srv.Estado<AplicacaoAlunos.Estado>().Candidaturas.Add(new JObject { ["Id"] = 8, ["Nif"] = "245000222", ["Nome"] = "Luís Costa" });

            // The fifth argument turns pre-enrolment references on or off. The initializer names
            // the fee product (id 1), document type, series and payment mode used for the
            // invoice-receipt.
            var acesso = new AcessoServico(1, NifEscola, "segredo", srv.Endereco, usaReferencias, false)
            {
                EndPoint_Alunos = srv.Endereco, IdProdPreInsc = 1, TipoDocPreInsc = "FR", SeriePreInsc = "2025", ModoPagPreInsc = "MB"
            };
            // Registers FR as an invoice-receipt type in series 2025, matching TipoDocPreInsc and
            // SeriePreInsc above.
            acesso.TipoDocs.Add(new ConfigTipoDoc("FR", "FR", "Fatura-recibo", "2025", ModuloFaturacao.Vendas, TipoDoc.FaturaRecibo, "D", true));
            new AcessoAoServico(cnn).Save(acesso);
            using (var session = new SisoDb.SisoDatabase(cnn).BeginSession())
                session.Insert(new Artigos { Id = 1, Referencia = "PREINSC", Descricao = "Pré-inscrição", Preco = 50, Iva = 0 });

            ConfigMultibancoService.DefaultServices = null;
            // The payment queued in Programa_LiquidaOPagamentoDeUmaReferenciaAberta and the
            // references saved by hand use entity 11111 with sub-entity 333, the second pair here.
            var conf = new IFTHENPAYConfigNew { Entidade = "11111", Subentidade = "222", APIKey = "CHAVE", Entidade2 = "11111", Subentidade2 = "333" };
            new ConfigMultibancoService().SaveConfiguracao(new ConfigMultibanco(0, conf, "IFThenPay") { Ativo = true }, "teste");
            return cnn;
        }

        [Fact]
        public void ReferenciaDaPreInscricao_GeradaSoComAsReferenciasLigadas()
        {
            using (var srv = new ServidoresTeste())
            {
                Escola(srv);
                var r = new FaturacaoService().GeraRefenciaMB_PreInscricao(2025, 50, 7, "teste");
                Assert.True(r.Success, r.Message);
                // References come back with spaces but are stored without them, so the spaces are
                // removed before comparing.
                Assert.Equal(r.Dados.Referencia.Replace(" ", ""), new ReferenciaMBCandidaturaService().GetByIdCandidatura(7).Referencia);

                Escola(srv, usaReferencias: false);
                var recusada = new FaturacaoService().GeraRefenciaMB_PreInscricao(2025, 50, 7, "teste");
                // With references turned off, the request fails and no reference is stored for
                // application 7.
                Assert.False(recusada.Success);
                Assert.Null(new ReferenciaMBCandidaturaService().GetByIdCandidatura(7));
            }
        }

        [Fact]
        public void PreInscricaoPaga_FaturaGuardaODocumentoEAvisaOsAlunos()
        {
            using (var srv = new ServidoresTeste())
            {
                string cnn = Escola(srv);
                var referencia = new FaturacaoService().GeraRefenciaMB_PreInscricao(2025, 50, 7, "teste").Dados.Referencia.Replace(" ", "");

                // Settling the reference should issue one FR document of 50 and create the client
                // from application 7's data. It should also record the document id on the stored
                // reference and send a paid notice to the students application.
                var r = new FaturacaoService().AtualizaPreInscricaoPaga(cnn, referencia);

                Assert.True(r.Ok, r.Message);
                var faturacao = srv.Estado<ServicoFaturacao.Estado>();
                var doc = faturacao.Documentos.Single();
                Assert.Equal(r.Value.IDdoc, (string)doc["IDdoc"]);
                Assert.Equal("FR", (string)doc["TipoDocumento"]);
                Assert.Equal(50, (double)doc["TotalDocumento"]);
                Assert.Equal("Rita Sousa", (string)faturacao.ClientePorNif("245000111")["Nome"]);
                Assert.Equal(r.Value.IDdoc, new ReferenciaMBCandidaturaService().GetByIdCandidatura(7).IdDocumento);
                var paga = srv.Estado<AplicacaoAlunos.Estado>().Pagas.Single();
                Assert.Equal(7, (int)paga["Id"]);
                Assert.Equal(r.Value.IDdoc, (string)paga["IdDocumento"]);
                Assert.Equal("YOUR_API_KEY", (string)paga["apikey"]);

                // já liquidada, ou desconhecida: nada a fazer
                var outraVez = new FaturacaoService().AtualizaPreInscricaoPaga(cnn, referencia);
                Assert.True(outraVez.Ok);
                Assert.Null(outraVez.Value);
                Assert.True(new FaturacaoService().AtualizaPreInscricaoPaga(cnn, "999999999").Ok);
                // The billing service still holds one document, so neither repeated call issued
                // another.
                Assert.Single(faturacao.Documentos);
            }
        }

        [Fact]
        public void PreInscricaoPaga_ReferenciaDeDuasCandidaturasRecusada()
        {
            using (var srv = new ServidoresTeste())
            {
                string cnn = Escola(srv);
                var refs = new ReferenciaMBCandidaturaService();
                // The same reference is saved for applications 7 and 8, so the payment cannot be
                // tied to one application and no document is issued.
                refs.Save(2025, 1, "333000999", "11111", "333", 7, 50m, "teste");
                refs.Save(2025, 2, "333000999", "11111", "333", 8, 50m, "teste");

                var r = new FaturacaoService().AtualizaPreInscricaoPaga(cnn, "333000999");

                Assert.False(r.Ok);
                Assert.Empty(srv.Estado<ServicoFaturacao.Estado>().Documentos);
            }
        }

        [Fact]
        public void Programa_LiquidaOPagamentoDeUmaReferenciaAberta()
        {
            using (var srv = new ServidoresTeste())
            {
                string cnn = Escola(srv);
                // Uses the current year so the reference fits a payment dated now and the log read
                // for today.
                var referencia = new FaturacaoService().GeraRefenciaMB_PreInscricao(DateTime.Today.Year, 50, 7, "teste").Dados.Referencia.Replace(" ", "");
                // Queues a gateway payment of 50.00 for that reference, with the time written as
                // dd-MM-yyyy HH:mm:ss in the invariant culture.
                srv.Estado<Gateway.Estado>().Pagamentos.Add(new Gateway.Pagamento
                {
                    Entidade = "11111", SubEntidade = "333", Referencia = referencia, Valor = "50.00",
                    DtHrPagamento = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                });
                try
                {
                    Program.Arranca(cnn);
                    var log = new LogPagamentoMBService();
                    // Waits up to 100 rounds of 100 ms, about ten seconds, for today's payment log
                    // to get an entry, because the program settles the payment in the background.
                    for (int i = 0; i < 100 && log.GetByPeriodo(DateTime.Today, DateTime.Today).Count == 0; i++)
                        Thread.Sleep(100);
                }
                finally
                {
                    // Termina sits in finally so the program stops even if the wait throws.
                    Program.Termina();
                }

                var guardada = new ReferenciaMBCandidaturaService().GetByIdCandidatura(7);
                var doc = srv.Estado<ServicoFaturacao.Estado>().Documentos.Single();
                Assert.Equal((string)doc["IDdoc"], guardada.IdDocumento);
                // The settled reference carries the document id and a payment date, and today's
                // single log entry names the same document.
                Assert.NotNull(guardada.DataPagamento);
                Assert.Equal(guardada.IdDocumento, new LogPagamentoMBService().GetByPeriodo(DateTime.Today, DateTime.Today).Single().IDdoc);
            }
        }

        [Fact]
        public void SistemaDeFaturacaoEChaveDoClienteDaEscola()
        {
            // Each of the first two checks accepts one of the two tax numbers and rejects the
            // other, and the customer-key check accepts only the first number given.
            Assert.True(FaturacaoService.UsaInovarSIGE("507358023"));
            Assert.False(FaturacaoService.UsaInovarSIGE("500224226"));
            Assert.True(FaturacaoService.UsaInovar_SAGE("500224226"));
            Assert.False(FaturacaoService.UsaInovar_SAGE("507358023"));
            Assert.True(FaturacaoService.IsNIF_NumProcessoCodigoCliente("600063500"));
            Assert.False(FaturacaoService.IsNIF_NumProcessoCodigoCliente("500224226"));
            Assert.Contains(NifEscola, FaturacaoService.GetListaNifsComAcessoFaturacao());
            Assert.DoesNotContain("999999999", FaturacaoService.GetListaNifsComAcessoFaturacao());
        }
    }
}
