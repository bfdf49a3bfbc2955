/*
 * Tests FaturacaoService's handling of extra activities: turning a student's enrollments into
 * payment plans applied to her agenda, switching to a repetition plan when several activities
 * share a plan, removing a plan from an end date while keeping invoiced lines, moving students to
 * a new plan, warnings, and the invoices open to credit notes. The constructor seeds the
 * activities, the student, the activity-to-plan configuration and four payment plans. The helpers
 * build enrollments, add the repetition rule, mark a month as invoiced, and read back agenda lines
 * and today's activity logs as short strings that each test compares with the expected ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.DAL;
using Faturacao.DBASE.Models;
using Faturacao.DBASE.Services;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.DTOs;
using Faturacao.Services;
using InovarMais.Core;
using Xunit;

namespace Faturacao.Tests
{
    /// <summary>
    /// The extra activities of the year 2025 (Natação and Judo on plan 10, Xadrez with no plan, Teatro of 2024)
    /// and the student Ana (9), billed by applying the activities' plans to her agenda.
    /// </summary>
    public class AtividadesExtraTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own database and
        /// services.
        /// </summary>
        readonly string Cnn = BaseDados.Nova();
        readonly FaturacaoService Servico = new FaturacaoService();
        readonly AtividadesExtraService Atividades = new AtividadesExtraService();
        readonly AgendaService Agendas = new AgendaService();

        public AtividadesExtraTests()
        {
            SQL.X(Cnn, "INSERT INTO AtividadeExtra (Id, Nome, AnoLetivo, tipo) VALUES (1, 'Natação', 2025, 1), (2, 'Judo', 2025, 1), (3, 'Xadrez', 2025, 1), (4, 'Teatro', 2024, 1)");
            SQL.X(Cnn, "INSERT INTO I_IdentAluno (PK_IdentAluno, Nome, NumeroProcesso, NFiscal) VALUES (9, 'Ana', 1021, '245678901')");
            // For year 2025 activities 1 and 2 use plan 10 and activity 3 has plan 0; Teatro, of
            // 2024, has no configuration.
            Atividades.SaveConfAtividadePlano(2025, new List<AtividadeExtraPlano> { new AtividadeExtraPlano(1, 10, ""), new AtividadeExtraPlano(2, 10, ""), new AtividadeExtraPlano(3, 0, "") }, "ut");
            using (var s = new DB(Cnn).GetSession())
            {
                s.Insert(Plano(10, "Atividades", 2025, new DateTime(2025, 9, 1), new DateTime(2025, 10, 1)));
                s.Insert(Plano(11, "Duas atividades", 2025, new DateTime(2025, 9, 1), new DateTime(2025, 10, 1)));
                // Plan 12 has a single line one month from today, so the tests compute its
                // expected month from DateTime.Today.
                s.Insert(Plano(12, "Atividades (novo)", 2025, DateTime.Today.AddMonths(1)));
                s.Insert(Plano(13, "Atividades 2024", 2024, new DateTime(2024, 9, 1)));
            }
        }

        /// <summary>
        /// Each date gives one line of 30 for product id, with reference AT plus id, applicable for
        /// 27 more days; 2025-09-01, for example, stays applicable until 2025-09-28.
        /// </summary>
        static PlanoPagamento Plano(int id, string nome, int ano, params DateTime[] datas)
        {
            var plano = new PlanoPagamento { Id = id, Nome = nome, AnoLetivo = ano };
            foreach (var data in datas)
                plano.LinhasPlano.Add(new LinhasPlano { IdProduto = id, Referencia = "AT" + id, Valor = 30, DataFaturacaoEsperada = data, AplicavelAte = data.AddDays(27) });
            return plano;
        }

        /// <summary>
        /// An enrollment of Ana (student 9, process 1021) starting on 2025-09-01; fim, when given,
        /// is parsed as the end date, and plano defaults to 0.
        /// </summary>
        static AtividadesExtraAluno Inscricao(int atividade, string nome, string fim = null, int plano = 0)
        {
            return new AtividadesExtraAluno(atividade, plano, nome, 9, "1021", "Ana", new DateTime(2025, 9, 1), fim == null ? (DateTime?)null : DateTime.Parse(fim));
        }

        void RegraDuasAtividades()
        {
            // The rule sends a student with two activities on plan 10 to plan 11.
            Atividades.SavePlanoAtividadesRepeticoes(new PlanoAtividadesRepeticoes { FkPlano = 10, NumRepeticoes = 2, FkPlanoRepeticao = 11 }, "ut");
        }

        /// <summary>Ana's agenda lines as plan|month, with R when invoiced under a removed plan.</summary>
        List<string> Linhas()
        {
            var agenda = Agendas.GetAgenda(9, 2025);
            return Agendas.GetLinhasAgendas(agenda.ID).Select(x => x.IdPlano + "|" + x.DataFaturacaoEsperada.Month + (x.PlanoRemovido ? "R" : "")).ToList();
        }

        List<string> Logs(TipoLogAtividadePlano.Tipo tipo)
        {
            // Only logs dated today are read, since the tests write them today, and they are
            // ordered by ID.
            return Atividades.GetLogsAtividade(DateTime.Today, DateTime.Today, (int)tipo).OrderBy(x => x.ID).Select(x => x.FkAtividade + "|" + x.Descricao).ToList();
        }

        void Fatura(int mes, string idDoc)
        {
            // Single throws unless exactly one of Ana's lines falls in the month, so this helper
            // is only called where a month has a single line.
            var linha = Agendas.GetLinhasAgendas(Agendas.GetAgenda(9, 2025).ID).Single(x => x.DataFaturacaoEsperada.Month == mes);
            linha.IDdoc = idDoc;
            linha.DescricaoDocumento = "FA A/" + mes;
            Agendas.Save(linha, "ut");
        }

        [Fact]
        public void GetDictIdPlanoDescricao_OsPlanosDoAnoLetivo()
        {
            // Plan 13 belongs to 2024, so only plans 10, 11 and 12 are listed for 2025.
            Assert.Equal(new[] { "10|Atividades", "11|Duas atividades", "12|Atividades (novo)" },
                Servico.GetDictIdPlanoDescricao(2025).OrderBy(x => x.Key).Select(x => x.Key + "|" + x.Value));
        }

        [Fact]
        public void GetPlanosAtividadesAluno_AtividadesDoAnoComOPlanoConfigurado()
        {
            // The plan 13 given on the enrollments is not used: Natação takes plan 10 from the
            // 2025 configuration, Xadrez its configured 0 with an empty name, and Teatro of 2024
            // is left out.
            var planos = Servico.GetPlanosAtividadesAluno(new List<AtividadesExtraAluno> { Inscricao(1, "Natação", plano: 13), Inscricao(3, "Xadrez", plano: 13), Inscricao(4, "Teatro") }, 2025);

            Assert.Equal(new[] { "1|10|Atividades", "3|0|" }, planos.Select(x => x.FkAtividade + "|" + x.FkPlano + "|" + x.DescricaoPlano));
        }

        [Fact]
        public void ConvertePlanosAtividadesAluno_OPlanoDadoComOSeuNome()
        {
            // Here the enrollment's own plan is kept: 11 gets its name, 99, which does not exist,
            // gets an empty name, and Teatro stays in the result.
            var planos = Servico.ConvertePlanosAtividadesAluno(new List<AtividadesExtraAluno> { Inscricao(1, "Natação", plano: 11), Inscricao(4, "Teatro", plano: 99) }, 2025);

            Assert.Equal(new[] { "1|11|Duas atividades", "4|99|" }, planos.Select(x => x.FkAtividade + "|" + x.FkPlano + "|" + x.DescricaoPlano));
        }

        [Fact]
        public void GravaAgendamento_AplicaOPlanoDaAtividadeNaAgendaERegista()
        {
            // Plan 10's September and October lines go on Ana's agenda, which takes her NFiscal as
            // its NIF, and one application log names the process, activity and plan.
            var r = Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação") }, "ut");

            Assert.True(r.Ok, r.Message);
            Assert.Equal(new[] { "10|9", "10|10" }, Linhas());
            Assert.Equal("245678901", Agendas.GetAgenda(9, 2025).NIF);
            Assert.Equal(new[] { "1|Plano adicionado - Processo:1021, Atividade:Natação, Plano:Atividades" }, Logs(TipoLogAtividadePlano.Tipo.Aplicacao));
        }

        [Fact]
        public void GravaAgendamento_SegundaAtividadeDoPlanoPassaAoPlanoDeRepeticoes()
        {
            RegraDuasAtividades();
            Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação") }, "ut");
            Fatura(9, "FA9");

            // With Natação's September already invoiced as FA9, adding Judo puts two activities on
            // plan 10, so the rule moves Ana to plan 11: the invoiced line stays, flagged R, plan
            // 11's lines are added, and the change is logged against activity 1.
            var r = Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(2, "Judo") }, "ut");

            Assert.True(r.Ok, r.Message);
            // setembro já faturado no plano antigo; o resto passa ao plano das duas atividades
            Assert.Equal(new[] { "10|9R", "11|9", "11|10" }, Linhas());
            Assert.Equal(new[] { "1|Plano alterado de Atividades para Duas atividades - Processo:1021" }, Logs(TipoLogAtividadePlano.Tipo.Alteracao));
        }

        [Fact]
        public void GravaAgendamento_LoteRecusadoSemTocarNasAgendas()
        {
            // Xadrez has plan 0, so the whole batch, Natação included, is refused, and the refusal
            // is logged with activity 0.
            var r = Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação"), Inscricao(3, "Xadrez") }, "ut");
            Assert.False(r.Ok);
            Assert.Equal("Atividade Xadrez sem plano associado", r.Message);
            Assert.Equal(new[] { "0|Atividade Xadrez sem plano associado" }, Logs(TipoLogAtividadePlano.Tipo.Aplicacao));

            // Teatro has no 2025 configuration, so the school year cannot be determined.
            r = Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação"), Inscricao(4, "Teatro") }, "ut");
            Assert.Equal("Não foi possivel determinar o ano letivo da atividade", r.Message);

            // With the student deleted, the application fails, Ana has no agenda in 2025, and an
            // error log is the last one written.
            SQL.X(Cnn, "DELETE FROM I_IdentAluno");
            r = Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação") }, "ut");
            Assert.False(r.Ok);
            Assert.Null(Agendas.GetAgenda(9, 2025));
            Assert.Equal("1|Erro - Processo:1021, Atividade:Natação, Plano:Atividades, aluno não encontrado", Logs(TipoLogAtividadePlano.Tipo.Aplicacao).Last());
        }

        [Fact]
        public void GetAvisosRepeticoes_AtividadesDoMesmoPlanoSemRegraParaONumero()
        {
            // Natação and Judo both use plan 10 with no rule for two activities, so one warning
            // comes out, while Xadrez, on plan 0, adds nothing; once the rule exists, the same
            // batch gives no warning.
            var lote = new List<AtividadesExtraAluno> { Inscricao(1, "Natação"), Inscricao(2, "Judo"), Inscricao(3, "Xadrez", "2025-10-01") };

            Assert.Equal(new[] { "Processo 1021 (Ana): 2 atividades com o plano Atividades e sem plano de repetições configurado para 2" }, Servico.GetAvisosRepeticoesAtividadesExtra(lote));
            RegraDuasAtividades();
            Assert.Empty(Servico.GetAvisosRepeticoesAtividadesExtra(lote));
        }

        [Fact]
        public void GetAvisosRepeticoes_ContaAsAtividadesJaAplicadasAoAluno()
        {
            Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação") }, "ut");

            // Judo alone warns because Natação is already applied with plan 10, making two; once
            // Natação is removed from 2025-10-01 it no longer counts.
            Assert.Single(Servico.GetAvisosRepeticoesAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(2, "Judo") }));
            Servico.ProcessaRemocaoAtividadeExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação", "2025-10-01") }, "ut");
            Assert.Empty(Servico.GetAvisosRepeticoesAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(2, "Judo") }));
        }

        [Fact]
        public void ProcessaRemocao_RetiraOPlanoDesdeODataFimMantendoAsFaturas()
        {
            Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação") }, "ut");
            Fatura(10, "FA10");

            // Removing Natação from 2025-10-01 leaves September's line as it was and keeps
            // October's line, invoiced as FA10, flagged R.
            var r = Servico.ProcessaRemocaoAtividadeExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação", "2025-10-01") }, "ut");

            Assert.True(r.Ok, r.Message);
            Assert.Equal(new[] { "10|9", "10|10R" }, Linhas());
            Assert.Equal(new[] { "1|Plano retirado - Processo:1021, Atividade:Natação, Plano:Atividades" }, Logs(TipoLogAtividadePlano.Tipo.Remocao));
        }

        [Fact]
        public void ProcessaRemocao_OutraAtividadeDoPlanoMantemOuMudaOPlano()
        {
            Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação"), Inscricao(2, "Judo") }, "ut");

            // Without the repetition rule, removing Judo keeps plan 10 for Natação, so the lines
            // do not change and the log says the plan was kept.
            Assert.True(Servico.ProcessaRemocaoAtividadeExtra(new List<AtividadesExtraAluno> { Inscricao(2, "Judo", "2025-10-01") }, "ut").Ok);
            Assert.Equal(new[] { "10|9", "10|10" }, Linhas());
            Assert.StartsWith("2|Atividade removida, plano mantido", Logs(TipoLogAtividadePlano.Tipo.Remocao).Single());

            // com a regra das duas atividades, a que fica volta ao plano base desde o fim da outra
            RegraDuasAtividades();
            // With the rule in place, adding Judo again puts both months on plan 11; removing it
            // from 2025-10-01 leaves September on plan 11 and returns October to plan 10.
            Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(2, "Judo") }, "ut");
            Assert.Equal(new[] { "11|9", "11|10" }, Linhas());
            Assert.True(Servico.ProcessaRemocaoAtividadeExtra(new List<AtividadesExtraAluno> { Inscricao(2, "Judo", "2025-10-01") }, "ut").Ok);
            Assert.Equal(new[] { "11|9", "10|10" }, Linhas());

            // sem o plano que fica, a mudança é um erro
            Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(2, "Judo") }, "ut");
            // Once plan 10 is deleted there is no plan to return to, so the removal is refused.
            using (var s = new DB(Cnn).GetSession())
                s.DeleteById<PlanoPagamento>(10);
            Assert.False(Servico.ProcessaRemocaoAtividadeExtra(new List<AtividadesExtraAluno> { Inscricao(2, "Judo", "2025-10-01") }, "ut").Ok);
        }

        [Fact]
        public void ProcessaAlteracaoPlano_PassaOsAlunosDoPlanoAntigoParaONovo()
        {
            Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação") }, "ut");
            Fatura(9, "FA9");

            // Natação moves from old plan 10 to plan 12: the invoiced September line stays,
            // flagged R, October's uninvoiced plan 10 line is gone, and plan 12's line for next
            // month is added.
            var alterado = new AtividadeExtraPlano(1, 12, "Natação") { FkPlanoAntigo = 10 };
            var r = Servico.ProcessaAlteracaoPlanoAtividadeExtra(new Dictionary<int, AtividadeExtraPlano> { { 1, alterado } }, "ut");

            Assert.True(r.Ok, r.Message);
            Assert.Equal(new[] { "10|9R", "12|" + DateTime.Today.AddMonths(1).Month }, Linhas());
            Assert.Equal("1|Plano adicionado - Processo:1021, Atividade:Natação, Plano:Atividades (novo)", Logs(TipoLogAtividadePlano.Tipo.Alteracao).Single());
        }

        [Fact]
        public void ProcessaAlteracaoPlano_RecusaPlanoAntigoPartilhadoOuSemAgendas()
        {
            var alteracoes = new Dictionary<int, AtividadeExtraPlano>
            {
                { 1, new AtividadeExtraPlano(1, 12, "Natação") { FkPlanoAntigo = 10 } },
                { 2, new AtividadeExtraPlano(2, 11, "Judo") { FkPlanoAntigo = 10 } }
            };
            // Two changes leaving the same old plan 10 are refused together.
            Assert.StartsWith("As seguintes atividades partilham o mesmo plano antigo", Servico.ProcessaAlteracaoPlanoAtividadeExtra(alteracoes, "ut").Message);

            alteracoes.Remove(2);
            // With one change left but no agenda yet in the year, nothing can be changed.
            Assert.Equal("Não existem agenda no ano letivo para aplicar alterações", Servico.ProcessaAlteracaoPlanoAtividadeExtra(alteracoes, "ut").Message);

            // um plano novo que não existe: o aluno fica com o antigo
            Atividades.SaveConfAtividadePlano(2025, new List<AtividadeExtraPlano> { new AtividadeExtraPlano(1, 12, "") }, "ut");
            Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação") }, "ut");
            // Plan 99 does not exist, so the change fails and Ana keeps plan 12's line.
            Assert.False(Servico.ProcessaAlteracaoPlanoAtividadeExtra(new Dictionary<int, AtividadeExtraPlano> { { 1, new AtividadeExtraPlano(1, 99, "Natação") { FkPlanoAntigo = 12 } } }, "ut").Ok);
            Assert.Equal(new[] { "12|" + DateTime.Today.AddMonths(1).Month }, Linhas());
        }

        [Fact]
        public void GetPlanosFaturadosParaNotaCredito_FaturasDepoisDaRemocaoDoPlano()
        {
            Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação") }, "ut");
            Fatura(9, "FA9");
            Fatura(10, "FA10");
            Servico.ProcessaRemocaoAtividadeExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação", "2025-10-01") }, "ut");

            // After the removal from 2025-10-01, only FA10, invoiced for a month from the end date
            // on, is open to a credit note, keyed by IDdoc with its description; FA9 is not, and
            // 2024 has none.
            Assert.Equal(new Dictionary<string, string> { { "FA10", "FA A/10" } }, Servico.GetPlanosAtividadesFaturados_ParaPossivelNotaCredito(2025));
            Assert.Empty(Servico.GetPlanosAtividadesFaturados_ParaPossivelNotaCredito(2024));
        }

        [Fact]
        public void GetPlanosFaturadosParaNotaCredito_PlanoMantidoNaAgendaNaoConta()
        {
            Servico.GravaAgendamentoFaturacaoAtividadesExtra(new List<AtividadesExtraAluno> { Inscricao(1, "Natação"), Inscricao(2, "Judo") }, "ut");
            Fatura(10, "FA10");
            // Removing Judo keeps plan 10 on the agenda for Natação, so the October invoice is not
            // offered for a credit note.
            Servico.ProcessaRemocaoAtividadeExtra(new List<AtividadesExtraAluno> { Inscricao(2, "Judo", "2025-10-01") }, "ut");

            Assert.Empty(Servico.GetPlanosAtividadesFaturados_ParaPossivelNotaCredito(2025));
        }
    }
}
