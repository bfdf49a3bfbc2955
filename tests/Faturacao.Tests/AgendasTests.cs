/*
 * Tests AgendaService and AtividadesExtraService on a new database from BaseDados.Nova: applying
 * payment plan 3 to student 9's agenda, reapplying and removing it while keeping invoiced lines,
 * building credit notes, and saving extra activities with their repetition rules. BaseComPlano
 * seeds the plan, its articles and the student's responsible parties through a DB session. Each
 * test reads the agenda lines back after every service call, so the order of the calls matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.Classes;
using Faturacao.DAL;
using Faturacao.DBASE.Models;
using Faturacao.DBASE.Models.Agenda;
using Faturacao.DBASE.Models.Documentos;
using Faturacao.DBASE.Services;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.ExternalServices.Domain;
using InovarMais.Core;
using Xunit;

namespace Faturacao.Tests
{
    public class AgendasTests
    {
        /// <summary>
        /// Plan 3 of 2025 has one line of 100 for product 5 in September and one in October, each
        /// with a credit note of 10 and applicable until the 28th, plus an October line of 30 for
        /// product 6, whose article is Anulado; credit notes use series B, and student 9's
        /// responsible parties pay 60, 40 and 0 percent.
        /// </summary>
        private static string BaseComPlano()
        {
            string cnn = BaseDados.Nova();
            var plano = new PlanoPagamento { Id = 3, Nome = "Mensalidades", AnoLetivo = 2025 };
            plano.SeriesTipoDoc["NC"] = "B";
            foreach (int mes in new[] { 9, 10 })
                plano.LinhasPlano.Add(new LinhasPlano { IdProduto = 5, Referencia = "MEN", Valor = 100, NotaCredito = true, ValorNC = 10, DataPrevNC = new DateTime(2025, mes, 5), DataFaturacaoEsperada = new DateTime(2025, mes, 1), AplicavelAte = new DateTime(2025, mes, 28) });
            plano.LinhasPlano.Add(new LinhasPlano { IdProduto = 6, Valor = 30, DataFaturacaoEsperada = new DateTime(2025, 10, 1), AplicavelAte = new DateTime(2025, 10, 28) });
            using (var s = new DB(cnn).GetSession())
            {
                s.Insert(plano);
                s.Insert(new Artigos { Id = 5, Referencia = "MEN" });
                s.Insert(new Artigos { Id = 6, Referencia = "VIS", Anulado = true });
                s.Insert(new Responsavel { Id = 1, IdAluno = 9, ContribuicaoPerc = 60 });
                s.Insert(new Responsavel { Id = 2, IdAluno = 9, ContribuicaoPerc = 40 });
                s.Insert(new Responsavel { Id = 3, IdAluno = 9, ContribuicaoPerc = 0 });
            }
            return cnn;
        }

        [Fact]
        public void AplicarPlano_DivideOsValoresPelosResponsaveisEMantemAsLinhasFaturadas()
        {
            string cnn = BaseComPlano();
            var srv = new AgendaService();
            // Plan 99 does not exist, so no agenda is returned.
            Assert.Null(srv.AplicarPlano(99, 9, 2025, new DateTime(2025, 9, 1), "", false, true, cnn, "ut", null));

            var agenda = srv.AplicarPlano(3, 9, 2025, new DateTime(2025, 9, 1), "123456789", false, true, cnn, "ut", null);
            var linhas = srv.GetLinhasAgendas(agenda.ID);
            // produto anulado fica de fora; cada mês fica em duas partes, 60 e 40
            Assert.Equal(new[] { 60.0, 40.0, 60.0, 40.0 }, linhas.Select(x => x.Valor));
            Assert.Equal(agenda.ID, srv.GetAgenda(9, 2025).ID);

            // September's 60 share is invoiced as FA1 before the plan is applied again from
            // 2025-10-01.
            var setembro = linhas.First();
            setembro.IDdoc = "FA1";
            srv.Save(setembro, "ut");
            srv.AplicarPlano(3, 9, 2025, new DateTime(2025, 10, 1), "123456789", false, true, cnn, "ut", null);
            linhas = srv.GetLinhasAgendas(agenda.ID);
            // a linha faturada fica, as outras refazem-se só para outubro (setembro já não é aplicável)
            Assert.Equal(3, linhas.Count);
            // Only the FA1 line counts as invoiced; October's rebuilt 60 and 40 lines have no
            // document.
            Assert.Equal(new[] { "FA1" }, srv.GetLinhasAgendasComFaturaDosPlanos(new List<int> { 3 }).Select(x => x.IDdoc));

            // Removing the plan while keeping invoices leaves only the FA1 line, flagged
            // PlanoRemovido, and GetAgendasComPlano still finds this agenda.
            srv.DeletePlanoAgenda_ManterFaturas(agenda, 3, "ut");
            linhas = srv.GetLinhasAgendas(agenda.ID);
            Assert.True(linhas.Single().PlanoRemovido);
            Assert.Single(srv.GetAgendasComPlano(3));
        }

        [Fact]
        public void NotasCredito_UmaPorDocumentoDeOrigemNaoAnulado()
        {
            string cnn = BaseComPlano();
            var srv = new AgendaService();
            var agenda = srv.AplicarPlano(3, 9, 2025, new DateTime(2025, 9, 1), "", false, true, cnn, "ut", null);
            var linhas = srv.GetLinhasAgendas(agenda.ID);
            // September's 60 and 40 lines share FA1, which carries the customer's NIF, and
            // October's 60 goes on FA2, which the document states mark as cancelled.
            linhas[0].IDdoc = linhas[1].IDdoc = "FA1";
            linhas[2].IDdoc = "FA2";
            var docs = new Dictionary<string, DocumentoDeVenda>
            {
                { "FA1", new DocumentoDeVenda { ExternalIDdoc = "FA1", NIFEntidade = "123456789", TipoDocExternal = "FA", Serie = "A", Numero = 1 } },
                { "FA2", new DocumentoDeVenda { ExternalIDdoc = "FA2", TipoDocExternal = "FA", Serie = "A", Numero = 2 } }
            };
            var planos = new PlanosDePagamento(cnn).GetDcPorIds(new List<int> { 3 });
            var estados = new Dictionary<string, EstadoDocumento> { { "FA2", new EstadoDocumento { IdCabecDoc = "FA2", Anulado = true } } };

            // On 2025-09-30 only FA1 gets a note: series B from the plan rather than the A passed
            // in, FA1's NIF, an Obs citing FA1 by type and series/number, and a total of 10.
            var notas = srv.GeraNotasCreditoProcessar(null, planos, new DateTime(2025, 9, 30), estados, docs, agenda, linhas, "A", "NC").ToList();
            var nota = notas.Single();
            Assert.Equal("B", nota.Serie);
            Assert.Equal("123456789", nota.Cliente.Nif);
            Assert.Equal("Ref.Doc. FA A/1", nota.Obs);
            Assert.Equal(10, nota.TotalDocumento);
        }

        [Fact]
        public void AtividadesExtra_RegrasDeRepeticoesEAtividadesJaAplicadas()
        {
            string cnn = BaseDados.Nova();
            SQL.X(cnn, "INSERT INTO AtividadeExtra (Id, Nome, AnoLetivo, tipo) VALUES (1, 'Natação', 2025, 1), (2, 'Judo', 2025, 1), (4, 'Xadrez', 2024, 1)");
            var srv = new AtividadesExtraService();
            // Two rules on plan 10, leading to plan 11 and to plan 12, give plan 10 two entries in
            // the dictionary.
            srv.SavePlanoAtividadesRepeticoes(new PlanoAtividadesRepeticoes { FkPlano = 10, NumRepeticoes = 2, FkPlanoRepeticao = 11 }, "ut");
            srv.SavePlanoAtividadesRepeticoes(new PlanoAtividadesRepeticoes { FkPlano = 10, NumRepeticoes = 3, FkPlanoRepeticao = 12 }, "ut");
            Assert.Equal(2, srv.GetDictIdPlanoAtividadesRepeticoes(new List<int> { 10, 20 })[10].Count);

            // Activities 1, 2 and 4 are saved with 9 as the last argument, and activity 1 again
            // with 8; for student 9 in 2025 only 1 and 2 come back, since activity 4 is of 2024,
            // and 8 is not a key because only 9 was asked for.
            foreach (int atividade in new[] { 1, 2, 4 })
                srv.SaveAtividade(new AtividadePlanoAgenda(0, atividade, 10, 9), "ut");
            srv.SaveAtividade(new AtividadePlanoAgenda(0, 1, 10, 8), "ut");
            var aplicadas = srv.GetAtividadesAplicadasPorAluno(new List<int> { 9 }, 2025);
            Assert.Equal(new[] { 1, 2 }, aplicadas[9].OrderBy(x => x));
            Assert.False(aplicadas.ContainsKey(8));
        }
    }
}
