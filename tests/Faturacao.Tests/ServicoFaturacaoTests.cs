/*
 * Runs the billing jobs against the in-memory state of the server started by ServidoresTeste, with
 * a fresh database for every test. The jobs covered are VAT codes, products, bank statement
 * receipts, late-payment fines and families. The constructor seeds one account on the server and
 * saves a matching access record, so every service built from Cnn authenticates. Tests that clear
 * the account or break the address check the failure paths instead. Each test seeds the server's
 * lists directly, calls the service, then reads the same lists to see what was sent or left
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Faturacao.API.V1;
using Faturacao.Classes;
using Faturacao.ExternalServices;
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
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own servers and its own
        /// database.
        /// </summary>
        readonly ServidoresTeste Servidores = new ServidoresTeste();
        readonly string Cnn = BaseDados.Nova();
        readonly Estado Servico;
        readonly AcessoServico Acesso;

        public ServicoFaturacaoTests()
        {
            // The server's state object; tests add to and read from its lists directly instead of
            // going through the service.
            Servico = Servidores.Estado<Estado>();
            // The NIF and secret here must equal those in Acesso below, or the service refuses the
            // requests, as Iva_SemContaNoServicoNaoHaTaxas shows.
            Servico.Contas.Add(new JObject { ["Nif"] = "500100200", ["Secret"] = "segredo" });
            Acesso = new AcessoServico(1, "500100200", "segredo", Servidores.Endereco, false, false);
            // Services read the access record from the database, so it is saved before any of them
            // is created; tests that change Acesso and rely on the stored record save it again.
            new AcessoAoServico(Cnn).Save(Acesso);
        }

        public void Dispose()
        {
            Servidores.Dispose();
        }

        /// <summary>
        /// Builds a VAT code in the shape the server returns; exemption code and reason default to
        /// empty.
        /// </summary>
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
            // Five codes give four rows. The code with rate 0.23 gets ID 23, while its description
            // keeps 0.23. The two exempt codes at rate 0 fold into the single row 0|0 - ISE.
            Assert.Equal(new List<string> { "23|23 - NOR", "23|0.23 - NOR", "13|13 - INT", "0|0 - ISE" }, taxas);

            var motivos = iva.GetDTMotivosIsencaoIva(codigos);
            // Only M07 carries an exemption code, so it is the single reason, after a leading
            // blank row whose ID is empty.
            Assert.Equal(2, motivos.Rows.Count);
            Assert.Equal("", motivos.Rows[0]["ID"]);
            Assert.Equal("M07 » Isento artigo 9.º", motivos.Rows[1]["Descricao"]);

            var porCodigo = iva.GetDTCodigoTaxasIva(codigos);
            // Code, rate with a percent sign, description, then a space; the exemption part is
            // appended only when the code has one, as row 3 (M07) shows.
            Assert.Equal("23 - 23% Taxa 23 ", porCodigo.Rows[0]["Descricao"]);
            Assert.Equal("M07 - 0% Taxa M07 . Cód. isenção: (M07) - Isento artigo 9.º", porCodigo.Rows[3]["Descricao"]);
        }

        [Fact]
        public void Iva_SemContaNoServicoNaoHaTaxas()
        {
            // Without the account the credentials are refused, and both lists come back empty
            // instead of the call throwing.
            Servico.Contas.Clear();
            Servico.CodigosIVA.Add(Iva("23", 23, "NOR"));

            Assert.Empty(new IvaService().GetListaTaxaIva(Cnn));
            Assert.Equal(0, new IvaService().GetDTTaxasIva(Cnn).Rows.Count);
        }

        /// <summary>
        /// Builds a server document with one line worth the whole total and a due date equal to the
        /// document date, so overdue days count from the document date.
        /// </summary>
        static JObject Doc(string id, string tipo, int numero, string data, string codEntidade, string nif, double total, string referencia = "PR0001")
        {
            return new JObject
            {
                ["IDdoc"] = id, ["TipoDocumento"] = tipo, ["Serie"] = "2025", ["Numero"] = numero, ["DataDoc"] = DateTime.Parse(data), ["DataVencimento"] = DateTime.Parse(data),
                ["Cliente"] = new JObject { ["CodEntidade"] = codEntidade, ["Nome"] = "Cliente " + codEntidade, ["Nif"] = nif },
                ["LinhasDoc"] = new JArray { new JObject { ["Referencia"] = referencia, ["Descricao"] = "Propina", ["Quantidade"] = 1, ["Valor"] = total } },
                ["TotalDocumento"] = total
            };
        }

        [Fact]
        public void Produtos_EnviaOsProdutosAtivosEDizOsQueNaoEntraram()
        {
            // Only PROP exists on the server, so an article in any other family cannot be created
            // there.
            Servico.Familias.Add(new JObject { ["Familia"] = "PROP", ["Descricao"] = "Propinas" });
            using (var sessao = new Faturacao.DAL.DB(Cnn).GetSession())
            {
                sessao.Insert(new Artigos { Referencia = "PR0001", Descricao = "Propina mensal", Familia = "PROP", Preco = 150 });
                sessao.Insert(new Artigos { Referencia = "PR0009", Descricao = "Seguro", Familia = "SEG", Preco = 20 });
                // An Anulado article is not sent at all and produces no error message.
                sessao.Insert(new Artigos { Referencia = "PR0003", Descricao = "Visita", Familia = "PROP", Anulado = true });
            }

            var erros = new ProdutosService(Cnn).CriaProdutosNoPrimavera();

            // The family error comes back as a message while the valid article is still sent.
            Assert.Equal(new List<string> { "O artigo PR0009 tem a família SEG, que não existe" }, erros);
            Assert.Equal(new[] { "PR0001" }, Servico.Artigos.Select(a => (string)a["Referencia"]));
            Assert.Equal(150, (double)Servico.Artigos[0]["Preco"]);
        }

        [Fact]
        public void Produtos_EnderecoDoServicoInvalidoDaSoOAviso()
        {
            // With this address the call cannot reach the service, and one message pointing to the
            // settings screen is returned instead of one per article.
            Acesso.WsUrl = "servidor-da-faturacao";
            new AcessoAoServico(Cnn).Save(Acesso);

            var erros = new ProdutosService(Cnn).CriaProdutosNoPrimavera(new List<Artigos> { new Artigos { Referencia = "PR0001", Descricao = "Propina" } });

            Assert.Single(erros);
            Assert.Contains("Diversos->Faturação->Serviços Externos", erros[0]);
        }

        [Fact]
        public void ExtratoBancario_TransferenciasPagamAsFaturasMaisAntigasDoProcesso()
        {
            // Acesso is passed straight to GetListaPagamentosParaRecibo below, so the new document
            // type is not saved to the database here.
            Acesso.TipoDocs.Add(new ConfigTipoDoc("FA", "FAC", "Fatura", "2025", ModuloFaturacao.Vendas, TipoDoc.Fatura, "D", true));
            Servico.Clientes.Add(new JObject { ["CodEntidade"] = "C1", ["Nome"] = "Ana", ["Nif"] = "245678901", ["NumProcesso"] = "1021" });
            Servico.Clientes.Add(new JObject { ["CodEntidade"] = "C2", ["Nome"] = "Rui", ["Nif"] = "256789012", ["NumProcesso"] = "1034" });
            // C1's documents are listed newest first, so the matching below must go by date and
            // not by list order.
            Servico.Documentos.AddRange(new[]
            {
                Doc("fa2", "FA", 2, "2025-10-01", "C1", "245678901", 40), Doc("fa1", "FA", 1, "2025-09-01", "C1", "245678901", 80),
                Doc("fr1", "FR", 1, "2025-08-01", "C1", "245678901", 10), Doc("fa3", "FA", 3, "2025-09-01", "C2", "256789012", 200)
            });
            var dt = new DataTable();
            for (int i = 0; i < 8; i++) dt.Columns.Add("C" + i, typeof(string));
            // The first two rows are a title and the column header, as in an exported sheet; only
            // the rows after them hold movements.
            dt.Rows.Add("Extrato de conta", "", "", "", "", "", "", "");
            dt.Rows.Add("Data Lançamento", "Data Valor", "Descrição", "Montante", "Saldo", "Moeda", "Notas", "Tratado");
            dt.Rows.Add("2025-11-05", "2025-11-05", "TRF IBAN DIGITAL REF. 0001021.", "50.00", "1050.00", "EUR", "", "Não");
            dt.Rows.Add("2025-11-06", "2025-11-06", "TRF IBAN DIGITAL REF. 1021", "40.00", "1090.00", "EUR", "", "");
            dt.Rows.Add("2025-11-06", "2025-11-06", "TRF IBAN DIGITAL REF. 9999", "15.00", "1105.00", "EUR", "", "");
            dt.Rows.Add("2025-11-07", "2025-11-07", "TRF IBAN DIGITAL REF. 1034", "200.00", "1305.00", "EUR", "", "Sim");
            dt.Rows.Add("2025-11-07", "2025-11-07", "COMPRA CARTAO 1034", "5.00", "1300.00", "EUR", "", "");
            dt.Rows.Add("2025-12-01", "2025-12-01", "TRF IBAN DIGITAL REF. 1034", "200.00", "1500.00", "EUR", "", "");
            var srv = new ExtratoBancarioService();
            DateTime de = new DateTime(2025, 11, 1), ate = new DateTime(2025, 11, 30);

            // Within the period only three transfers remain: the row marked Sim, the card purchase
            // and the row after the period end are left out, while a row marked Não still counts.
            Assert.Equal(new[] { 50.0, 40.0, 15.0 }, srv.RecolheDadosDoExcel(dt, de, ate).Select(x => x.Montante));

            var recibos = srv.GetListaPagamentosParaRecibo(de, ate, Acesso, dt);
            // REF. 0001021. is read as process 1021 despite the leading zeros and trailing dot.
            // The 50 goes to fa1, C1's oldest FA, and the 40 to fa2. fr1 is older but not chosen,
            // since only FA is in TipoDocs. Reference 9999 matches no client and yields a line
            // with no document and value 0.00.
            Assert.Equal(new[] { "1021|fa1|50.00", "1021|fa2|40.00", "9999||0.00" }, recibos.Select(x => x.Processo + "|" + x.IDDocumento + "|" + x.Valor));
            Assert.Equal(50m, recibos[0].DocumentoPrimavera.ValorPagar);
            Assert.Equal("FA 2025/1", recibos[0].Documento);
            // DataPagamento is the row's launch date written day-month-year with dashes.
            Assert.Equal("05-11-2025", recibos[0].DataPagamento);
        }

        /// <summary>
        /// Seeds the fine scenario with dates relative to today, so the overdue counts stay stable.
        /// fa1 is partly paid by receipt re1, fa3 is not yet due, and fa4 uses article PR0002,
        /// which has no local Artigos row. The access record is saved here because the fine service
        /// reads it from the database.
        /// </summary>
        void PreparaMultas()
        {
            Acesso.TipoDocs.Add(new ConfigTipoDoc("FA", "FAC", "Fatura", "2025", ModuloFaturacao.Vendas, TipoDoc.Fatura, "D", true));
            new AcessoAoServico(Cnn).Save(Acesso);
            using (var sessao = new Faturacao.DAL.DB(Cnn).GetSession())
                sessao.Insert(new Artigos { Referencia = "PR0001", Descricao = "Propina mensal" });
            Servico.Clientes.Add(new JObject { ["CodEntidade"] = "C1", ["Nome"] = "Ana", ["Nif"] = "245678901", ["NumProcesso"] = "1021" });
            Servico.Clientes.Add(new JObject { ["CodEntidade"] = "C2", ["Nome"] = "Rui", ["Nif"] = "256789012", ["NumProcesso"] = "1034" });
            // Fines are issued with this article, so it must exist on the server; the second fine
            // test clears it to force a refusal.
            Servico.Artigos.Add(new JObject { ["Referencia"] = FaturacaoService.CODPRODUTO_MULTAS, ["Descricao"] = "Multa" });
            string d10 = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd"), d60 = DateTime.Today.AddDays(-60).ToString("yyyy-MM-dd");
            Servico.Documentos.AddRange(new[]
            {
                Doc("fa1", "FA", 1, d10, "C1", "245678901", 100), Doc("fa2", "FA", 2, d60, "C2", "256789012", 200),
                Doc("fa3", "FA", 3, DateTime.Today.AddDays(5).ToString("yyyy-MM-dd"), "C1", "245678901", 100),
                Doc("fa4", "FA", 4, d10, "C1", "245678901", 100, "PR0002"),
                new JObject { ["IDdoc"] = "re1", ["TipoDocumento"] = "RE", ["Serie"] = "2025", ["Numero"] = 1, ["DataDoc"] = DateTime.Today, ["TotalDocumento"] = 40,
                    ["Cliente"] = new JObject { ["CodEntidade"] = "C1", ["Nif"] = "245678901" }, ["Liquidacoes"] = new JArray { new JObject { ["IdDoc"] = "fa1", ["ValorRecebido"] = 40 } } }
            });
        }

        [Fact]
        public void Multas_DocumentosEmAtrasoNoEscalaoEEmissaoDasMultas()
        {
            PreparaMultas();
            var multas = new MultasServices(Cnn);
            multas.SaveMulta(new Multa { DiaDe = 1, DiaAte = 30, Taxa = 10 });
            multas.SaveMulta(new Multa { DiaDe = 31, DiaAte = 0, ByMontante = true, Montante = 25 });
            var srv = new DocumentosPendentesParaMultaService(Cnn, 2025);

            var docs = srv.GetDocumentosPendentesComMulta(null, null);
            // fa1, dated 10 days back, counts as 11 days late with a debt of 100 - 40 = 60, and
            // the 1-30 bracket at 10% gives 6. fa2, at 61 days, falls in the open bracket (DiaAte
            // 0) with a fixed 25. fa3 and fa4 are not listed.
            Assert.Equal(new[] { "fa1|11|60|6|%", "fa2|61|200|25|€" }, docs.Select(x => x.IdDoc + "|" + x.DiasAtraso + "|" + x.ValorEmDivida + "|" + x.ValorMulta + "|" + x.TipoMulta));
            Assert.Equal("1021", docs[0].NumProcesso);

            var res = srv.CriarMultas("2025", docs, "ut", "FA");
            Assert.True(res.All(x => x.Sucesso));
            // The five seeded documents come first, so the issued fines follow them and take FA
            // numbers 5 and 6.
            var emitidas = Servico.Documentos.Skip(5).ToList();
            Assert.Equal(new[] { "FA 2025/5 Ana 6", "FA 2025/6 Rui 25" }, emitidas.Select(d => $"{d["TipoDocumento"]} {d["Serie"]}/{d["Numero"]} {d["Cliente"]["Nome"]} {d["TotalDocumento"]}"));
            Assert.Equal("Multa referente ao documento FA 2025/1", (string)emitidas[0]["LinhasDoc"][0]["Descricao"]);
            // The link from each fine to its origin document is kept locally, keyed by the fine's
            // IDdoc.
            var ligacoes = new Faturacao.DBASE.Services.Documentos.DocumentosVendaService().GetDictIdMulta_IdDocOrigem(emitidas.Select(d => (string)d["IDdoc"]).ToList());
            Assert.Equal(new[] { "fa1", "fa2" }, ligacoes.Values.OrderBy(x => x));
            // fa1 stays in the list after issuing, now flagged as having a pending fine.
            Assert.True(srv.GetDocumentosPendentesComMulta(null, null).First(x => x.IdDoc == "fa1").TemMultaPendente);
        }

        [Fact]
        public void Multas_SemEscaloesOuRecusadaPeloServicoNadaFicaRegistado()
        {
            PreparaMultas();
            var srv = new DocumentosPendentesParaMultaService(Cnn, 2025);
            var doc = new DocumentoComMulta { IdDoc = "fa1", Doc = "FA 2025/1", Nome = "Ana", Nif = "245678901", ValorMulta = 6 };

            // With no brackets saved the call returns one result carrying this message.
            Assert.Equal("Falta configurar as multas", srv.CriarMultas("2025", new List<DocumentoComMulta> { doc }, "ut", "FA").Single().Mensagem);

            new MultasServices(Cnn).SaveMulta(new Multa { DiaDe = 1, DiaAte = 0, Taxa = 10 });
            Servico.Artigos.Clear();
            // With a bracket saved but the fine article gone from the server, the document is
            // refused and the result carries that message.
            var res = srv.CriarMultas("2025", new List<DocumentoComMulta> { doc }, "ut", "FA").Single();
            Assert.False(res.Sucesso);
            Assert.Equal("O artigo PR0006 não existe", res.Mensagem);
            // Still only the five seeded documents: a refused fine adds nothing on the server.
            Assert.Equal(5, Servico.Documentos.Count);
        }

        [Fact]
        public void Familias_GravaEApagaNoServicoENaCopiaLocal()
        {
            // Each change goes to the server and to the local copy; the server's lists and the
            // local reads are checked against each other below.
            var srv = new FamiliasService(Cnn);

            Assert.Equal("", srv.GravaFamilia(new Familias { Familia = "PROP", Descricao = "Propinas" }));
            Assert.Equal("", srv.GravaFamilia(new Familias { Familia = "ALIM", Descricao = "Alimentação" }));
            Assert.Equal("", srv.GravaSubFamilia(new SubFamilias { Familia = "ALIM", SubFamilia = "ALM", Descricao = "Almoços" }));
            Assert.Equal("", srv.ApagarFamilia(new Familias { Familia = "PROP" }));

            Assert.Equal(new[] { "ALIM" }, Servico.Familias.Select(f => (string)f["Familia"]));
            // Lists built for selection start with a blank row whose ID and description are empty.
            Assert.Equal(new[] { "|", "ALIM|Alimentação" }, srv.GetDTFamilia().Rows.Cast<DataRow>().Select(r => r["ID"] + "|" + r["Descricao"]));
            Assert.Equal(new[] { "|", "ALM|Almoços" }, srv.GetDTSubFamilias("ALIM").Rows.Cast<DataRow>().Select(r => r["ID"] + "|" + r["Descricao"]));
            // Without an argument GetSubFamilias returns the sub-families of every family.
            Assert.Single(srv.GetSubFamilias());

            Assert.Equal("", srv.ApagarSubFamilia(new SubFamilias { Familia = "ALIM", SubFamilia = "ALM" }));
            Assert.Empty(srv.GetSubFamilias("ALIM"));
            Assert.Empty(Servico.SubFamilias);
        }

        [Fact]
        public void Familias_ErroDoServicoDeixaACopiaLocalComoEstava()
        {
            var srv = new FamiliasService(Cnn);
            // PROP exists both on the server and locally before the failing calls.
            srv.GravaFamilia(new Familias { Familia = "PROP", Descricao = "Propinas" });
            Servico.Artigos.Add(new JObject { ["Referencia"] = "PR0001", ["Familia"] = "PROP" });

            // Each failing call returns a message instead of an empty string, and the checks below
            // show the local copy unchanged.
            Assert.Equal("A família PROP tem artigos", srv.ApagarFamilia(new Familias { Familia = "PROP" }));
            Assert.Equal("A família XX não existe", srv.GravaSubFamilia(new SubFamilias { Familia = "XX", SubFamilia = "X1", Descricao = "X" }));
            Assert.Equal("A subfamília X1 não existe", srv.ApagarSubFamilia(new SubFamilias { Familia = "PROP", SubFamilia = "X1" }));
            // An empty description is refused, so the stored description stays Propinas.
            Assert.Equal("A família precisa de código e descrição", srv.GravaFamilia(new Familias { Familia = "PROP", Descricao = "" }));

            Assert.Equal(new[] { "PROP|Propinas" }, srv.GetFamilias().Select(f => f.Familia + "|" + f.Descricao));
            Assert.Empty(srv.GetSubFamilias());
        }
    }
}
