using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.Classes;
using Faturacao.DAL;
using Faturacao.DBASE.Models.Agenda;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.DBASE.Services.Documentos;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using Estado = Servidores.ServicoFaturacao.Estado;

namespace Faturacao.Tests
{
    /// <summary>
    /// Documents and credit notes from a student's agenda: the plan applied to the agenda of student 9 gives a line
    /// per month and guardian (the mother, 60%, billed in her name; the father, 40%, billed in the student's name);
    /// one more line without plan is the student's own.
    /// </summary>
    public class DocumentosAgendaTests : IDisposable
    {
        readonly ServidoresTeste Servidores = new ServidoresTeste();
        readonly string Cnn = BaseDados.Nova();
        readonly Estado Servico;
        readonly AcessoServico Acesso;
        readonly FaturacaoService Fs = new FaturacaoService();
        readonly AgendaService Agendas = new AgendaService();
        /// <summary>
        /// Aluno's Nif serves both as the student's client NIF and as Processo in Obs. One test
        /// checks that generating documents leaves this object unchanged.
        /// </summary>
        readonly DadosCliente Aluno = new DadosCliente { Nome = "Rita", Nif = "222222222", CodEntidade = "A9" };
        readonly Agenda Ag;
        readonly Dictionary<int, Artigos> Produtos;
        readonly Dictionary<int, Responsavel> Responsaveis;
        readonly DateTime Setembro = new DateTime(2025, 9, 1), Outubro = new DateTime(2025, 10, 1);

        public DocumentosAgendaTests()
        {
            Servico = Servidores.Estado<Estado>();
            Servico.Contas.Add(new JObject { ["Nif"] = "123456789", ["Secret"] = "segredo" });
            Acesso = new AcessoServico(1, "123456789", "segredo", Servidores.Endereco, false, false);
            // These entries give the default series FA → A and NC → N. The access is saved only
            // after they are added, so the stored copy carries them.
            Acesso.TipoDocs.Add(new ConfigTipoDoc("FA", "FA", "Fatura", "A", ModuloFaturacao.Vendas, TipoDoc.Fatura, "D", true));
            Acesso.TipoDocs.Add(new ConfigTipoDoc("PF", "PF", "Proforma", "A", ModuloFaturacao.Vendas, TipoDoc.Proforma, "D", true));
            Acesso.TipoDocs.Add(new ConfigTipoDoc("NC", "NC", "Nota de crédito", "N", ModuloFaturacao.Vendas, TipoDoc.NotaCredito, "C", true));
            new AcessoAoServico(Cnn).Save(Acesso);

            var plano = new PlanoPagamento { Id = 3, Nome = "Mensalidades", AnoLetivo = 2025 };
            // Plan lines invoiced as FA use series P instead of the type's A; the planless visit
            // stays in A.
            plano.SeriesTipoDoc["FA"] = "P";
            plano.LinhasPlano.Add(new LinhasPlano { IdProduto = 5, Referencia = "MEN", Descricao = "Setembro", Valor = 100, DataFaturacaoEsperada = Setembro, AplicavelAte = Setembro.AddDays(27) });
            // Only October carries a credit note: ValorNC 10, due on DataPrevNC, which is 5
            // October.
            plano.LinhasPlano.Add(new LinhasPlano { IdProduto = 5, Referencia = "MEN", Descricao = "Outubro", Valor = 100, NotaCredito = true, ValorNC = 10, DataPrevNC = Outubro.AddDays(4), DataFaturacaoEsperada = Outubro, AplicavelAte = Outubro.AddDays(27) });
            using (var s = new DB(Cnn).GetSession())
            {
                s.Insert(plano);
                // Product 5's reference is MEN2, unlike the plan lines' MEN. Both the generated
                // documents and the saved agenda lines end up with MEN2.
                s.Insert(new Artigos { Id = 5, Referencia = "MEN2", Iva = 23, TaxaIva = 23 });
                s.Insert(new Responsavel { Id = 1, IdAluno = 9, NomeResponsavel = "Mãe", Nif = "211111111", CodEntidade = "C211", ContribuicaoPerc = 60 });
                // The father's share is invoiced in the student's name, so the client is
                // 222222222, while NifResponsavel keeps his own NIF 233333333.
                s.Insert(new Responsavel { Id = 2, IdAluno = 9, NomeResponsavel = "Pai", Nif = "233333333", CodEntidade = "C233", ContribuicaoPerc = 40, FaturarEmNomeAluno = true });
            }
            // Applying the plan returns the agenda whose ID every helper below uses.
            Ag = Agendas.AplicarPlano(3, 9, 2025, Setembro, Aluno.Nif, false, true, Cnn, "ut", null);
            Agendas.Save(new LinhaAgenda { AgendaID = Ag.ID, IdProduto = 5, Descricao = "Visita", Valor = 30, PrecoUnitario = 30, Quantidade = 1, DataFaturacaoEsperada = Setembro }, "ut");
            // Both lookups are loaded after the inserts above and are keyed by Id.
            Produtos = new ArtigosServicos(Cnn).Get(false).ToDictionary(x => x.Id);
            Responsaveis = new ResponsaveisFinanceiros(Cnn).GetResponsaveisAluno(9).ToDictionary(x => x.Id);
        }

        public void Dispose()
        {
            Servidores.Dispose();
        }

        List<Documento> Agrupado(string tipo)
        {
            // The two dates differ so the tests can tell them apart: the documents' DataDoc comes
            // out as 5 September.
            return Fs.GeraListaDocumentosAgendaAgrupado(Ag.ID, 2025, Aluno, tipo, new DateTime(2025, 9, 10), new DateTime(2025, 9, 5), Produtos, Responsaveis, Agendas.GetLinhasAgendas(Ag.ID), false, Cnn, false);
        }

        List<Documento> Individual(string tipo)
        {
            return Fs.GeraListaDocumentosAgendaIndividual(Ag.ID, 2025, Aluno, tipo, new DateTime(2025, 9, 10), new DateTime(2025, 9, 5), Produtos, Responsaveis, Agendas.GetLinhasAgendas(Ag.ID), false, Cnn, false);
        }

        static string Resumo(Documento d)
        {
            // Returns a one-line signature: client NIF, payer NIF, series, non-comment lines,
            // total, amount to pay and payment-note flag. Null values print as empty fields.
            return $"{d.Cliente.Nif}|{d.NifResponsavel}|{d.Serie}|{d.LinhasDoc.Count(x => !x.LinhaComentario)}|{d.TotalDocumento}|{d.ValorPagar}|{d.NotaPagamento}";
        }

        [Fact]
        public void Agrupado_UmDocumentoPorClientePagadorESerieDoPlano()
        {
            var docs = Agrupado("FA");

            // Three documents: the mother's (120 billed, 114 to pay), the father's in Rita's name
            // (80, 76), and the 30 visit in series A with no payer and no amount to pay.
            Assert.Equal(new[] { "211111111|211111111|P|2|120|114|True", "222222222|233333333|P|2|80|76|True", "222222222||A|1|30||False" }, docs.Select(Resumo));
            Assert.Equal(new DateTime(2025, 9, 5), docs[0].DataDoc);
            Assert.Equal("Nome: Rita, Processo: 222222222", docs[0].Obs);
            Assert.Equal(new[] { "MEN2" }, docs.SelectMany(d => d.LinhasDoc).Select(l => l.Referencia).Distinct());
            // the product's reference goes to the stored agenda lines
            Assert.All(Agendas.GetLinhasAgendas(Ag.ID), l => Assert.Equal("MEN2", l.Referencia));
        }

        [Fact]
        public void Agrupado_OPagadorEmNomeDoAlunoNaoPassaAosOutrosDocumentosDoAluno()
        {
            // The father's document carries IdResponsavel 2 under Rita's name, while the visit's
            // client and Aluno itself keep 0, so the payer is set on a separate client object.
            var docs = Agrupado("FA");

            Assert.Equal(2, docs[1].Cliente.IdResponsavel);
            Assert.Equal("Rita", docs[1].Cliente.Nome);
            Assert.Equal(0, docs[2].Cliente.IdResponsavel);
            Assert.Equal(0, Aluno.IdResponsavel);
        }

        [Fact]
        public void Individual_UmDocumentoPorLinha()
        {
            var docs = Individual("FA");

            // One document per agenda line: two months times two guardians, plus the visit. Only
            // October's documents carry the credit, giving 60 − 6 = 54 and 40 − 4 = 36.
            Assert.Equal(5, docs.Count);
            Assert.Equal("211111111|211111111|P|1|60||False", Resumo(docs[0]));
            Assert.Equal(new[] { 54m, 36m }, docs.Where(d => d.NotaPagamento).Select(d => d.ValorPagar.Value));
        }

        [Fact]
        public void NotaDeCredito_SoDescontaNoValorAPagarDasFaturas()
        {
            // Proformas never get a payment note or an amount to pay, in either mode.
            Assert.All(Agrupado("PF").Concat(Individual("PF")), d => Assert.False(d.NotaPagamento || d.ValorPagar.HasValue));
        }

        [Fact]
        public void AgrupaPorClienteTipoSerie_JuntaOsDocumentosIndividuaisComoOAgrupado()
        {
            // Joining the five individual documents must give the same three signatures that
            // Agrupado gives.
            var docs = Fs.AgrupaDocumentosPorClienteTipoSerie(Individual("FA"));

            Assert.Equal(Agrupado("FA").Select(Resumo), docs.Select(Resumo));
            // the payer's note of each joined document becomes a comment line
            Assert.Equal(new[] { true, false, true, false }, docs[0].LinhasDoc.Select(l => l.LinhaComentario));
            // Index 2 holds the second joined document's note, the same text that Agrupado puts in
            // Obs.
            Assert.Equal("Nome: Rita, Processo: 222222222", docs[0].LinhasDoc[2].Descricao);
        }

        [Fact]
        public void AtribuirGuids_AsLinhasDaAgendaComGuidJaNaoSeFaturam()
        {
            // The list holds three FA documents plus the first PF document.
            var docs = Agrupado("FA");
            docs.Add(Agrupado("PF")[0]);

            Fs.AtribuirGuidsDocumentosLinhaAgenda(docs, Acesso);

            // Each FA document gets its own non-empty guid, while the PF document is left without
            // one.
            Assert.Equal(3, docs.Take(3).Select(d => d.DocGuid).Distinct().Count(g => !string.IsNullOrEmpty(g)));
            Assert.Null(docs[3].DocGuid);
            Assert.All(docs.Take(3).SelectMany(d => d.LinhasDoc), l => Assert.Equal(l.RefLinhaAgenda.LinhaGuid, l.LinhaGuid));
            // Once the agenda lines are saved with their new guids, a later FA generation finds
            // nothing left to bill.
            foreach (var l in docs.Take(3).SelectMany(d => d.LinhasDoc))
                Agendas.Save(l.RefLinhaAgenda, "ut");
            Assert.Empty(Agrupado("FA"));
        }

        /// <summary>
        /// Records a sale document linked to the agenda and stamps its id on the selected agenda
        /// lines: in IdDocNC for credit notes, in IDdoc otherwise. It writes only to the database,
        /// never to the server.
        /// </summary>
        void Fatura(string id, string tipo, string serie, int numero, string codEntidade, string nif, Func<LinhaAgenda, bool> linhas, bool notaCredito = false)
        {
            new DocumentosVendaService().SaveDocumento(new DocumentoDeVenda { ExternalIDdoc = id, TipoDoc = tipo, TipoDocExternal = tipo, Serie = serie, Numero = numero, CodEntidade = codEntidade, NIFEntidade = nif, NomeEntidade = "Cliente " + codEntidade, IdAgenda = Ag.ID }, "ut");
            foreach (var l in Agendas.GetLinhasAgendas(Ag.ID).Where(linhas))
            {
                if (notaCredito) l.IdDocNC = id;
                else l.IDdoc = id;
                Agendas.Save(l, "ut");
            }
        }

        [Fact]
        public void LinhasAgrupadas_PorPlanoProdutoEDataComOsDocumentosEAsNotasDeCredito()
        {
            // fa1 bills the mother's lines, nc1 credits her October line and fa7 bills the
            // planless visit. The father's lines stay unbilled.
            Fatura("fa1", "FA", "P", 1, "C211", "211111111", l => l.IdResponsavel == 1);
            Fatura("nc1", "NC", "N", 1, "C211", "211111111", l => l.IdResponsavel == 1 && l.NC, true);
            Fatura("fa7", "FA", "A", 7, "A9", "222222222", l => l.IdPlano == 0);
            var visita = Agendas.GetLinhasAgendas(Ag.ID).Single(l => l.IdPlano == 0);
            visita.DescricaoDocumento = "Visita paga";
            Agendas.Save(visita, "ut");

            // Each month's group holds both guardians' lines under fa1's description. The visit
            // keeps its own DescricaoDocumento with no sub-lines, and the credit notes form the
            // last group.
            var grupos = Fs.DevLinhasAgendaAgrupada(Ag, Cnn, false);

            Assert.Equal(new[] { "FA P/1|2|False", "FA P/1|2|False", "Visita paga||False", "NC N/1|2|True" },
                grupos.Select(g => $"{g.LinhaPrincipal.DescricaoDocumento}|{g.Linhas?.Count}|{g.SaoNotasDeCredito}"));
            var nc = grupos[3].LinhaPrincipal;
            // The credit group's main line shows the mother's share as −6, nc1's id, and
            // DataPrevNC instead of the invoicing date; the father's line below it is −4.
            Assert.Equal(new object[] { -6.0, "nc1", Outubro.AddDays(4) }, new object[] { nc.Valor, nc.IDdoc, nc.DataFaturacaoEsperada });
            Assert.Equal(-4.0, grupos[3].Linhas[1].Valor);
            // Mozambique looks every document up again, even where the line keeps a description
            Assert.Equal("FA A/7", Fs.DevLinhasAgendaAgrupada(Ag, Cnn, true)[2].LinhaPrincipal.DescricaoDocumento);
        }

        [Fact]
        public void NotasDeCredito_UmaPorFaturaEmAbertoDasLinhasMarcadas()
        {
            // fa2 is listed on the server as voided (Anulado) and gets no note. fa1 is not on the
            // server at all and still counts as open.
            Fatura("fa1", "FA", "P", 1, "C211", "211111111", l => l.IdResponsavel == 1);
            Fatura("fa2", "FA", "P", 2, "A9", "222222222", l => l.IdResponsavel == 2);
            Servico.Documentos.Add(new JObject { ["IDdoc"] = "fa2", ["TipoDocumento"] = "FA", ["Serie"] = "P", ["Numero"] = 2, ["Anulado"] = true });
            var agendas = new List<Agenda> { Ag };

            var notas = Fs.GeraListaNotasDeCredito(new DateTime(2025, 10, 31), agendas, Cnn, true, "NC");

            var nota = notas.Single();
            // The single note is for fa1: type NC in series N, the mother as client, MotivoEs
            // "011", a total of 6 (60% of 10) and an Obs citing FA P/1.
            Assert.Equal(new object[] { "NC", "N", "C211", "011", 6.0, "Ref.Doc. FA P/1" }, new object[] { nota.TipoDocumento, nota.Serie, nota.Cliente.Nif, nota.MotivoEs, nota.TotalDocumento, nota.Obs });
            // With the fourth argument false, no notes are produced.
            Assert.Empty(Fs.GeraListaNotasDeCredito(new DateTime(2025, 10, 31), agendas, Cnn, false, "NC"));
            // On 4 October the DataPrevNC of 5 October has not yet arrived, so nothing is due.
            Assert.Empty(Fs.GeraListaNotasDeCredito(new DateTime(2025, 10, 4), agendas, Cnn, true, "NC"));
            // sem os estados dos documentos não há notas
            Servico.Contas.Clear();
            Assert.Throws<Exception>(() => Fs.GeraListaNotasDeCredito(new DateTime(2025, 10, 31), agendas, Cnn, true, "NC"));
        }
    }
}
