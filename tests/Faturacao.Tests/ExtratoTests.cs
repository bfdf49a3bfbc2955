/*
 * Exercises the account-statement, receipt-report and lookup methods of FaturacaoService against
 * documents held in the billing server state. The constructor registers two customers, the debit
 * or credit nature of each document type, the NUM payment mode and an access record with six
 * document types; Escola then saves the school NIF. Each test adds its own documents through Doc
 * and Recibo, and may call Escola again to switch the school NIF, which changes how the statement
 * is built. Results are flattened to strings such as IdDoc|Debito|Credito|Saldo|Obs, so the
 * assertions also fix row order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Services.Documentos;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Logs.Models;
using Faturacao.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using Estado = Servidores.ServicoFaturacao.Estado;

namespace Faturacao.Tests
{
    /// <summary>
    /// Account statements, receipts by payment method and the lookups built from the billing web service
    /// (the stand-in server, where the school has an account).
    /// </summary>
    public class ExtratoTests : IDisposable
    {
        readonly ServidoresTeste Servidores = new ServidoresTeste();
        readonly string Cnn = BaseDados.Nova();
        readonly Estado Servico;
        readonly AcessoServico Acesso;
        readonly FaturacaoService Fat = new FaturacaoService();
        /// <summary>
        /// Shared customer objects. The constructor and Doc store deep clones of them, so nothing a
        /// test does to a stored customer reaches these instances.
        /// </summary>
        static readonly JObject Ana = new JObject { ["CodEntidade"] = "C1", ["Nome"] = "Ana", ["Nif"] = "245678901" };
        static readonly JObject Rui = new JObject { ["CodEntidade"] = "C2", ["Nome"] = "Rui", ["Nif"] = "256789012" };
        static readonly string NL = Environment.NewLine;

        public ExtratoTests()
        {
            Servico = Servidores.Estado<Estado>();
            Servico.Clientes.AddRange(new[] { (JObject)Ana.DeepClone(), (JObject)Rui.DeepClone() });
            // Each entry is split into a document type and its nature, D or C, matching the nature
            // given to the same type in the ConfigTipoDoc records below.
            foreach (var t in new[] { "FA|D", "FR|D", "DI|D", "NC|C", "RE|C", "AD|C" })
                Servico.Tipos.Add(new JObject { ["Documento"] = t.Split('|')[0], ["Natureza"] = t.Split('|')[1] });
            Servico.ModosPagamento.Add(new JObject { ["CodMov"] = "NUM", ["Desc"] = "Numerário" });
            // The NIF starts empty; Escola fills it in and saves this record.
            Acesso = new AcessoServico(1, "", "segredo", Servidores.Endereco, false, false);
            Acesso.TipoDocs.AddRange(new[]
            {
                new ConfigTipoDoc("FA", "FAC", "Fatura", "2025", ModuloFaturacao.Vendas, TipoDoc.Fatura, "D", true),
                new ConfigTipoDoc("FR", "FRC", "Fatura-recibo", "2025", ModuloFaturacao.Vendas, TipoDoc.FaturaRecibo, "D", true),
                new ConfigTipoDoc("NC", "NCC", "Nota de crédito", "2025", ModuloFaturacao.Vendas, TipoDoc.NotaCredito, "C", true),
                new ConfigTipoDoc("RE", "REC", "Recibo", "2025", ModuloFaturacao.ContaCorrente, TipoDoc.Recibo, "C", true),
                new ConfigTipoDoc("DI", "DIN", "Documento interno", "2025", ModuloFaturacao.ContaCorrente, TipoDoc.DocInterno, "D", true),
                new ConfigTipoDoc("AD", "ADC", "Adiantamento", "2025", ModuloFaturacao.ContaCorrente, TipoDoc.Adiantamento, "C", true)
            });
            Escola("500100200");
        }

        public void Dispose()
        {
            Servidores.Dispose();
        }

        /// <summary>The school of the access record, with its account on the billing service.</summary>
        void Escola(string nif)
        {
            // Each call adds another server account and saves the same access record again with
            // the new NIF. This lets a test move the school to a different NIF after setup.
            Servico.Contas.Add(new JObject { ["Nif"] = nif, ["Secret"] = "segredo" });
            Acesso.Nif = nif;
            new AcessoAoServico(Cnn).Save(Acesso);
        }

        /// <summary>
        /// Every line gets reference PR0001 and an equal share of the total, so two descriptions on
        /// a total of 30 give lines of 15 each. With no descriptions, LinhasDoc is empty. The
        /// document is returned after it is added so callers can still set Anulado, Serie or
        /// ModoPag, and the assertions show those changes take effect.
        /// </summary>
        JObject Doc(string id, string tipo, int numero, string data, JObject cliente, double total, params string[] linhas)
        {
            var d = new JObject
            {
                ["IDdoc"] = id, ["TipoDocumento"] = tipo, ["Serie"] = "2025", ["Numero"] = numero, ["DataDoc"] = DateTime.Parse(data),
                ["DataIntroducao"] = DateTime.Parse(data), ["Cliente"] = cliente.DeepClone(), ["TotalDocumento"] = total, ["ModoPag"] = "NUM",
                ["LinhasDoc"] = new JArray(linhas.Select(l => new JObject { ["Referencia"] = "PR0001", ["Descricao"] = l, ["Valor"] = total / linhas.Length }))
            };
            Servico.Documentos.Add(d);
            return d;
        }

        JObject Recibo(string id, int numero, string data, string idDoc, double valor)
        {
            // A receipt for customer C1 with no document lines. Its single liquidation settles
            // idDoc for the full value.
            var r = Doc(id, "RE", numero, data, Ana, valor);
            r["Liquidacoes"] = new JArray { new JObject { ["IdLinha"] = "l" + id, ["IdDoc"] = idDoc, ["ValorRecebido"] = valor } };
            return r;
        }

        static string Linha(ContaCorrente c)
        {
            return c.IdDoc + "|" + c.Debito + "|" + c.Credito + "|" + c.Saldo + "|" + c.Obs;
        }

        static readonly DateTime Set1 = new DateTime(2025, 9, 1), Set30 = new DateTime(2025, 9, 30);

        [Fact]
        public void ContaCorrente_DeUmNifOuDeTodos()
        {
            Doc("fa1", "FA", 1, "2025-09-01", Ana, 150, "Propina de setembro");
            Recibo("re1", 1, "2025-09-10", "fa1", 100);
            Doc("nc1", "NC", 1, "2025-09-15", Ana, 20, "Desconto");
            Doc("fa2", "FA", 2, "2025-09-20", Ana, 80, "Visita")["Anulado"] = true;
            Doc("fa3", "FA", 3, "2025-09-05", Rui, 200, "Propina de setembro");

            // An empty NIF asks for every customer, and the statements come back ordered by NIF.
            var todos = Fat.GetContaCorrenteGeral(Cnn, "", Set1, Set30, true, false);

            Assert.Equal(new[] { "245678901", "256789012" }, todos.Select(x => x.LinhaCabecalho.NifCliente));
            var ana = todos[0];
            Assert.Equal("Ana|C1|150|120|30", string.Join("|", ana.LinhaCabecalho.NomeCliente, ana.LinhaCabecalho.CodEntidade, ana.LinhaCabecalho.Debito, ana.LinhaCabecalho.Credito, ana.LinhaCabecalho.Saldo));
            // Rows follow the document date, and Saldo is a running balance: 150, then 150 − 100 =
            // 50 after re1, then 50 − 20 = 30 after nc1. The cancelled fa2 stays listed with no
            // debit, so the balance stays at 30. The receipt's observation names the settled
            // document as type, series, backslash and number, followed by a newline.
            Assert.Equal(new[] { "fa1|150|0|150|Propina de setembro", "re1|0|100|50|FA 2025\\1" + NL, "nc1|0|20|30|Desconto", "fa2|0|0|30|" }, ana.LinhasDetalhe.Select(Linha));
            // Pendente is what is still owed on fa1: 150 − 100 = 50.
            Assert.Equal(50, ana.LinhasDetalhe[0].Pendente);

            var rui = Assert.Single(Fat.GetContaCorrenteGeral(Cnn, "256789012", Set1, Set30, false, true));
            Assert.Equal(new[] { "fa3|200|0|200|" }, rui.LinhasDetalhe.Select(Linha));
        }

        [Fact]
        public void ContaCorrente_SeriesOcultasEPendentesDosDocumentosInternos()
        {
            Doc("fa1", "FA", 1, "2025-09-01", Ana, 150, "Propina de setembro");
            // Moves fa9 to a series that is configured below as hidden from the statement.
            Doc("fa9", "FA", 9, "2025-09-02", Ana, 70, "Oculta")["Serie"] = "OCULTA";
            Doc("di1", "DI", 1, "2025-09-03", Ana, 30, "Material", "Visita");
            Recibo("re1", 1, "2025-09-10", "fa1", 100);
            new DocumentosGeralService().Save(new SerieConfig { TipoDoc = "FA", Serie = "OCULTA", MostrarNaContaCorrente = false }, "admin");
            new DocumentosGeralService().Save(new SerieConfig { TipoDoc = "FA", Serie = "2025", MostrarNaContaCorrente = true }, "admin");

            var ana = Assert.Single(Fat.GetContaCorrenteGeral(Cnn, "245678901", Set1, Set30, true, true));

            // fa9 is left out of the rows, so the balance runs 150, 180, 80. The two lines of di1
            // make one row whose observation joins their descriptions with a semicolon.
            Assert.Equal(new[] { "fa1|150|0|150|Propina de setembro", "di1|30|0|180|Material; Visita", "re1|0|100|80|" }, ana.LinhasDetalhe.Select(Linha));
            // The pending list on the di1 row still holds fa9 from the hidden series. It has one
            // entry per document line, so di1 appears twice.
            Assert.Equal(new[] { "fa1", "fa9", "di1", "di1" }, ana.LinhasDetalhe[1].ListaPen.Select(x => x.IdDoc));
        }

        [Fact]
        public void ContaCorrente_SAGE_PeloClienteDoNifOuDeTodos()
        {
            // With this school NIF the statement is built in another shape, as the assertions
            // below show.
            Escola("500224226");
            Doc("fa1", "FA", 1, "2025-09-01", Ana, 150, "Propina de setembro");
            Recibo("re1", 1, "2025-09-10", "fa1", 100);
            Doc("fa3", "FA", 3, "2025-09-05", Rui, 200, "Propina de setembro");

            var ana = Assert.Single(Fat.GetContaCorrenteGeral(Cnn, "245678901", Set1, Set30, true, false));

            // CodEntidade comes out as 1 rather than the customer code. The header totals come
            // only from fa1 and re1: 150 − 100 = 50.
            Assert.Equal("245678901|1|150|100|50", string.Join("|", ana.LinhaCabecalho.NifCliente, ana.LinhaCabecalho.CodEntidade, ana.LinhaCabecalho.Debito, ana.LinhaCabecalho.Credito, ana.LinhaCabecalho.Saldo));
            // Each IdDoc here is the type, series and number joined by pipes, and no observations
            // are filled in.
            Assert.Equal(new[] { "FA|2025|1|150|0|150|", "RE|2025|1|0|100|50|" }, ana.LinhasDetalhe.Select(Linha));
            Assert.Equal(new[] { 50.0, 0 }, ana.LinhasDetalhe.Select(x => x.Pendente));
            Assert.Equal(new[] { "245678901", "256789012" }, Fat.GetContaCorrenteGeral(Cnn, "", Set1, Set30, true, false).Select(x => x.LinhaCabecalho.NifCliente));
            Assert.Empty(Fat.GetContaCorrenteGeral(Cnn, "999999990", Set1, Set30, true, false));
            // o SAGE recusa: é um erro, não um extrato vazio
            Servico.Tokens.Clear();
            Assert.Throws<Exception>(() => Fat.GetContaCorrenteGeral(Cnn, "", Set1, Set30, true, false));
        }

        [Fact]
        public void ContaCorrentePorNif_DoServicoSemOsIncobraveis()
        {
            Doc("fa1", "FA", 1, "2025-09-01", Ana, 150, "Propina de setembro");
            Recibo("re1", 1, "2025-09-10", "fa1", 100);
            Doc("fa4", "FA", 4, "2025-09-12", Ana, 60, "Visita");
            // Marks the local copy of fa4, matched through ExternalIDdoc, as uncollectible.
            new DocumentosVendaService().SaveDocumento(new DocumentoDeVenda { ExternalIDdoc = "fa4", TipoDoc = "FA", Incobravel = true }, "admin");

            var resp = Fat.GetContaCorrenteGeralByNIF(Cnn, "245678901");

            Assert.True(resp.Success);
            var ana = Assert.Single(resp.Dados);
            // fa4 drops out of the rows and its 60 out of the debit, leaving 150 − 100 = 50.
            Assert.Equal(new[] { "fa1", "re1" }, ana.LinhasDetalhe.Select(x => x.IdDoc));
            Assert.Equal("150|100|50", string.Join("|", ana.LinhaCabecalho.Debito, ana.LinhaCabecalho.Credito, ana.LinhaCabecalho.Saldo));
        }

        [Fact]
        public void ContaCorrentePorNif_SemAcessoSemNifENasEscolasSIGE()
        {
            Doc("fa1", "FA", 1, DateTime.Today.ToString("yyyy-MM-dd"), Ana, 150, "Propina");

            // NIF 0 is answered with success and no data rather than with a failure.
            Assert.True(Fat.GetContaCorrenteGeralByNIF(Cnn, "0").Success);
            Assert.Empty(Fat.GetContaCorrenteGeralByNIF(Cnn, "0").Dados);

            // With this school NIF, the rows come without observations.
            Escola("507358023");
            var sige = Fat.GetContaCorrenteGeralByNIF(Cnn, "245678901");
            Assert.Equal(new[] { "fa1|150|0|150|" }, Assert.Single(sige.Dados).LinhasDetalhe.Select(Linha));

            // Clearing WsUrl and saving leaves no usable access. This is reported through Success
            // and Message rather than by an exception.
            Acesso.WsUrl = "";
            new AcessoAoServico(Cnn).Save(Acesso);
            var semAcesso = Fat.GetContaCorrenteGeralByNIF(Cnn, "245678901");
            Assert.False(semAcesso.Success);
            Assert.Equal("Sem dados de acesso", semAcesso.Message);
        }

        [Fact]
        public void ObservacoesDoExtrato_LinhasRecibosEPendentes()
        {
            Doc("fa1", "FA", 1, "2025-09-01", Ana, 150, "Propina de setembro");
            Doc("di1", "DI", 1, "2025-09-03", Ana, 30, "Material", "Visita");
            Recibo("re1", 1, "2025-09-10", "fa1", 100);
            var extrato = Fat.GetContaCorrenteGeralByNIF(Cnn, "245678901").Dados;

            // Fills the observations into the extrato list in place: line descriptions for
            // documents and the settled documents for receipts. The di1 row ends up with three
            // pending entries.
            Fat.AtualizaObservacoesExtratoContaCorrente(Acesso, false, extrato);

            var linhas = extrato[0].LinhasDetalhe;
            Assert.Equal(new[] { "fa1|150|0|150|Propina de setembro", "di1|30|0|180|Material; Visita", "re1|0|100|80|FA 2025\\1" + NL }, linhas.Select(Linha));
            Assert.Equal(3, linhas[1].ListaPen.Count);
        }

        /// <summary>
        /// Records in the local database that a user emitted a document. The receipt report takes
        /// IdUtilizador from these records.
        /// </summary>
        void Emissao(string idDoc, string idUser)
        {
            using (var sessao = new Faturacao.DAL.DB(Cnn).GetSession())
                sessao.Insert(new EmissaoFaturaRecibo { IDDoc = idDoc, IDUser = idUser });
        }

        /// <summary>
        /// Records a pending emission by a user; ad1 gets user 9 from such a record.
        /// </summary>
        void EmissaoPendente(string idDoc, string idUser)
        {
            using (var sessao = new Faturacao.DAL.DB(Cnn).GetSession())
                sessao.Insert(new EmissaoPendente { IDDoc = idDoc, IDUser = idUser });
        }

        static string Recebimento(ExtratoDocumentosContaCorrente x)
        {
            return x.IdDoc + "|" + x.ModoPag + "|" + x.Total + "|" + x.IdUtilizador;
        }

        [Fact]
        public void Recebimentos_PorDocumentoEAgrupadosPorModoDePagamento()
        {
            Doc("fa1", "FA", 1, "2025-09-01", Ana, 150, "Propina");
            Doc("fr1", "FR", 1, "2025-10-01", Ana, 50, "Senhas");
            Recibo("re1", 1, "2025-10-01", "fa1", 30);
            Recibo("re2", 2, "2025-10-01", "fa1", 20);
            Recibo("re3", 3, "2025-10-01", "fa1", 10)["Anulado"] = true;
            Recibo("re4", 4, "2025-10-02", "fa1", 15)["ModoPag"] = "";
            Doc("ad1", "AD", 1, "2025-10-01", Ana, 25);
            Emissao("fr1", "7");
            Emissao("re1", "7");
            Emissao("re4", "7");
            EmissaoPendente("ad1", "9");
            EmissaoPendente("re1", "9");
            DateTime de = new DateTime(2025, 10, 1), ate = new DateTime(2025, 10, 31);

            // User 0 without grouping lists every October receipt document by document. fa1 is
            // left out (September, not a receipt), as is the cancelled re3, and NUM is shown by
            // its description. re1 keeps user 7 from its emission even though a pending emission
            // names user 9. re2 has neither record and comes with no user. re4's empty mode gets
            // its own label.
            var porDoc = Fat.GetMapaRecebimentosModoPagamento(Cnn, de, ate, "0", false);
            Assert.Equal(new[] { "fr1|Numerário|50|7", "re1|Numerário|30|7", "re2|Numerário|20|", "ad1|Numerário|25|9", "re4|Recebimento sem modo definido|15|7" }, porDoc.Select(Recebimento));

            // Filtering on user 7 drops re2 and ad1. Grouping by payment mode sums fr1 50 and re1
            // 30 into one Numerário row of 80 under the first document's id, while re4 keeps a row
            // of its own.
            var agrupados = Fat.GetMapaRecebimentosModoPagamento(Cnn, de, ate, "7", true);
            Assert.Equal(new[] { "fr1|Numerário|80|7", "re4|Recebimento sem modo definido|15|7" }, agrupados.Select(Recebimento));
        }

        [Fact]
        public void Recebimentos_RecibosDasFaturasRecibo_SIGEEBralaTor()
        {
            Doc("fa1", "FA", 1, "2025-09-01", Ana, 150, "Propina");
            Doc("fr1", "FR", 1, "2025-10-01", Ana, 50, "Senhas");
            Recibo("re1", 1, "2025-10-01", "fr1", 50);
            Recibo("re2", 2, "2025-10-01", "fa1", 20);
            Emissao("fr1", "7");
            DateTime de = new DateTime(2025, 10, 1), ate = new DateTime(2025, 10, 31);

            // With this school NIF, user 7 sees fr1 and also re1, the receipt that settles fr1,
            // although only fr1 has an emission record. re2 settles fa1 and is left out.
            Escola("507358023");
            Assert.Equal(new[] { "fr1", "re1" }, Fat.GetMapaRecebimentosModoPagamento(Cnn, de, ate, "7", false).Select(x => x.IdDoc));

            // With NIFBralaTor it is the other way round: the receipt of the FR document is
            // dropped and re2 is kept.
            Escola(FaturacaoService.NIFBralaTor);
            Assert.Equal(new[] { "fr1", "re2" }, Fat.GetMapaRecebimentosModoPagamento(Cnn, de, ate, "0", false).Select(x => x.IdDoc));
        }
        [Fact]
        public void Dicionarios_LinhasPendentesDocumentosRecibosLiquidacoesEHistorico()
        {
            Doc("fa1", "FA", 1, "2025-09-01", Ana, 150, "Propina", "Senhas");
            Doc("fa3", "FA", 3, "2025-09-05", Rui, 200, "Propina");
            Doc("fa5", "FA", 5, "2025-11-05", Rui, 40, "Visita");
            Recibo("re1", 1, "2025-09-10", "fa1", 100);
            Recibo("re2", 2, "2025-11-06", "fa5", 40);

            // Only fa1 is still pending for customer C1, and its two line descriptions are joined
            // with a semicolon.
            Assert.Equal("Propina; Senhas", Assert.Single(Fat.GetDcIdDocDescricaoLinhasPendendentes(Cnn, "245678901")).Value);
            // Pending lines per NIF: customer C1 has the two lines of fa1, and customer C2 has the
            // one line of fa3, since re2 pays all of fa5.
            Assert.Equal(new[] { "245678901:2", "256789012:1" }, Fat.GetDcNifLinhasPendendentes(Cnn).Select(x => x.Key + ":" + x.Value.Count));
            Assert.Equal(new[] { "fa1:2", "fa3:1" }, Fat.GetDcIdDocLinhasPendendentes(Cnn).Select(x => x.Key + ":" + x.Value.Count));
            // Only re1 falls in the September window; re2 is dated in November.
            var recibos = Fat.GetDcIdLinhasRecibosSemValores(Set1, Set30, Cnn);
            Assert.Equal("re1:FA 2025 1", string.Join(",", recibos.Select(x => x.Key + ":" + string.Join(" ", x.Value.Select(l => l.TipoDocOrig + " " + l.SerieOrig + " " + l.NumDocOrig)))));
            // fa5 is outside the window and re1 has no lines, so only fa1 and fa3 appear.
            Assert.Equal(new[] { "fa1:2", "fa3:1" }, Fat.GetDcIdDocLinhasDocumento(Set1, Set30, Cnn).Select(x => x.Key + ":" + x.Value.Count));
            // Asked by id, only fa5 comes back, because the receipt re2 has no lines.
            Assert.Equal(new[] { "fa5:Visita" }, Fat.GetDcIdDocLinhasDocumento(Acesso, new List<string> { "fa5", "re2" }).Select(x => x.Key + ":" + x.Value[0].Descricao));
            Assert.Equal(new[] { "fa1:re1", "fa5:re2" }, Fat.GetDcIdDocLinhasLiquidacao(Cnn).Select(x => x.Key + ":" + x.Value.Single().IdRecibo));
            Assert.Equal(new[] { "fa3", "re2" }, Fat.GetDicIdDocDocumentosHistorico(Cnn, new DadosFiltro(new List<string> { "fa3", "re2" })).Keys);

            // In a fresh database with no access record, every lookup returns an empty dictionary
            // rather than failing.
            string semAcesso = BaseDados.Nova();
            Assert.Empty(Fat.GetDcNifLinhasPendendentes(semAcesso));
            Assert.Empty(Fat.GetDcIdDocLinhasLiquidacao(semAcesso));
            Assert.Empty(Fat.GetDicIdDocDocumentosHistorico(semAcesso, new DadosFiltro()));
        }

        [Fact]
        public void DocumentosDoAnoLetivoQueNenhumaAgendaTem()
        {
            Doc("fa0", "FA", 1, "2025-06-01", Ana, 90, "Propina de junho");
            Doc("fa1", "FA", 2, "2025-09-10", Ana, 150, "Propina de setembro");
            Doc("fa2", "FA", 3, "2025-10-01", Rui, 150, "Propina de outubro");
            Doc("nc1", "NC", 1, "2025-10-05", Ana, 20, "Desconto");
            Doc("fr1", "FR", 1, "2025-09-20", new JObject { ["CodEntidade"] = "C9", ["Nome"] = "Sem NIF" }, 10, "Senha");
            Servico.Clientes.Add(new JObject { ["CodEntidade"] = "C9", ["Nome"] = "Sem NIF" });
            // Records fa1 and nc1 in the agenda, yet only fa1 drops out of the result below.
            foreach (var doc in Fat.GetDicIdDocDocumentosHistorico(Cnn, new DadosFiltro(new List<string> { "fa1", "nc1" })).Values)
                Fat.GravaDocumentoVendaNaAgenda(doc, 5, Acesso, Cnn, "admin", 1, "5", "A", false);

            var docs = Fat.GetDocsPrimaveraNaoPresentesAgenda(Cnn, 2025, "500100200");

            // fa0, from June, is excluded by the 2025 year filter, and fa1 is already in the
            // agenda. The rest come in document-date order, and the customer without a NIF is
            // shown by its code C9.
            Assert.Equal(new[] { "fr1|C9", "fa2|256789012", "nc1|245678901" }, docs.Select(x => x.Iddoc + "|" + x.NIF));
        }

        [Fact]
        public void EnviosPorEmail_ContagemEErrosPorDocumento()
        {
            using (var sessao = new Faturacao.DAL.DB(Cnn).GetSession())
            {
                Func<string[], List<EnvioDeEmail.DocumentoEnviado>> docs = ids => ids.Select(x => new EnvioDeEmail.DocumentoEnviado { IDDoc = x }).ToList();
                sessao.Insert(new EnvioDeEmail { Estado = "Enviado", Documentos = docs(new[] { "fa1", "fa2" }) });
                sessao.Insert(new EnvioDeEmail { Estado = "Erro", Erro = "Caixa cheia", Documentos = docs(new[] { "fa1" }) });
                // A send with no documents, and one whose only id is empty, add nothing to the
                // result.
                sessao.Insert(new EnvioDeEmail { Estado = "Erro", Erro = "Sem documentos" });
                sessao.Insert(new EnvioDeEmail { Estado = "Enviado", Documentos = docs(new[] { "" }) });
            }

            var envios = Fat.GetDicIdDocDetalhesEnvioEmail();

            // Both successful and failed sends count toward NumEnvios. So fa1 has 2 with its one
            // error message, and fa2 has 1 with none.
            Assert.Equal(new[] { "fa1:2:Caixa cheia", "fa2:1:" }, envios.Select(x => x.Key + ":" + x.Value.NumEnvios + ":" + string.Join(",", x.Value.Erros)));
        }
    }
}
