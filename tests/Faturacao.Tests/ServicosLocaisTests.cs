/*
 * Exercises services that work only on the local database: meal-cycle product configuration, extra
 * activities with their plans, repetitions and logs, MB payment logs, application payment
 * references and the payment-provider settings. Each test starts with BaseDados.Nova for a fresh
 * database. It then checks saving, lookups, filters and removal through the service's own reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V2;
using Faturacao.DBASE.Models;
using Faturacao.DBASE.Services;
using Faturacao.DBASE.Services.Multibanco;
using Faturacao.DTOs;
using Faturacao.ExternalServices.Domain;
using InovarMais.Core;
using Xunit;

namespace Faturacao.Tests
{
    public class ServicosLocaisTests
    {
        [Fact]
        public void ConfProdutoCiclo_GuardaVerificaDuplicadosListaERemove()
        {
            // The returned connection string is not kept, as the services below are built without
            // one.
            BaseDados.Nova();
            var srv = new ConfProdutoCicloService();
            // As the checks show, this links product 7 to level 3 and grouping id 12 under
            // TipoRefeicao; SaveConf returns the stored record with its new ID.
            var porTipo = srv.SaveConf(new ConfProdutoCiclo(0, 7, 3, 2.5, 12, false, 0), "ut");
            var porEscalao = new ConfProdutoCiclo(0, 8, 3, 1.5, 0, true, 0.5);
            // Moves this configuration to grouping by escalão with id 4, so it does not clash with
            // level 3 and id 12.
            porEscalao.SetIdAgrupamento(AgrupamentoRefeicoesSIGE.Escalao, 4);
            porEscalao = srv.SaveConf(porEscalao, "ut");

            Assert.True(porTipo.ID > 0);
            Assert.Equal("ut", srv.GetId(porTipo.ID).CreatedBy);
            Assert.True(srv.ExisteNivel(0, 3, 12, AgrupamentoRefeicoesSIGE.TipoRefeicao));
            // Passing the record's own ID leaves it out of the check, so editing a record does not
            // clash with itself.
            Assert.False(srv.ExisteNivel(porTipo.ID, 3, 12, AgrupamentoRefeicoesSIGE.TipoRefeicao));
            Assert.True(srv.ExisteNivel(0, 3, 4, AgrupamentoRefeicoesSIGE.Escalao));
            Assert.False(srv.ExisteNivel(0, 3, 12, AgrupamentoRefeicoesSIGE.Escalao));

            Assert.Equal(new[] { porEscalao.ID }, srv.GetAll(AgrupamentoRefeicoesSIGE.Escalao).Select(x => x.ID));
            var dc = srv.GetDcIdNivelTipoRefeicaoProduto(AgrupamentoRefeicoesSIGE.TipoRefeicao);
            // Keys are the level and the grouping id joined by a comma.
            Assert.Equal(7, dc["3,12"].IdProduto);

            srv.Remove(porTipo.ID);
            Assert.Null(srv.GetId(porTipo.ID));
            Assert.Single(srv.GetAll());
        }

        [Fact]
        public void AtividadesExtra_ConfiguracaoPlanosCatalogoERepeticoes()
        {
            string cnn = BaseDados.Nova();
            // Activities 1 and 2 are of type 1 in 2025, 3 is of type 2, and 4 belongs to 2024.
            SQL.X(cnn, "INSERT INTO AtividadeExtra (Id, Nome, AnoLetivo, tipo) VALUES (1, 'Natação', 2025, 1), (2, 'Judo', 2025, 1), (3, 'Visita', 2025, 2), (4, 'Xadrez', 2024, 1)");
            var srv = new AtividadesExtraService();

            srv.SaveConfAtividadePlano(2025, new List<AtividadeExtraPlano> { new AtividadeExtraPlano(1, 10, ""), new AtividadeExtraPlano(2, 0, "") }, "ut");
            // Saving activity 2 again replaces its earlier configuration rather than adding a
            // second one.
            srv.SaveConfAtividadePlano(2025, new AtividadeExtraPlano(2, 20, ""), "ut");
            Assert.Single(srv.GetConfAtividadesPlano(2025).FindAll(x => x.FkAtividade == 2));
            Assert.Equal(20, srv.GetDictIdAtividadeConfPlano(2025)[2].FkPlano);
            Assert.False(srv.ExisteAtividadesSemPlano(2025));
            // Plan 0 counts as no plan, so activity 1 is now without one.
            srv.SaveConfAtividadePlano(2025, new AtividadeExtraPlano(1, 0, ""), "ut");
            Assert.True(srv.ExisteAtividadesSemPlano(2025));

            // Only type 1 activities of the year are listed; activity 3, of type 2, is left out.
            Assert.Equal(new Dictionary<int, string> { { 1, "Natação" }, { 2, "Judo" } }, srv.GetDictAtividades(2025));
            // Lookup by ids ignores the year, so activity 4 from 2024 is found.
            Assert.Equal("Xadrez", srv.GetDictAtividades(new List<int> { 3, 4 })[4]);
            Assert.Equal(new List<int> { 2024, 2025 }, srv.GetAnosLetivosAtividades(new List<int> { 1, 4 }).OrderBy(x => x).ToList());
            var associadas = srv.GetAtividadesAssociadasPlano(2025);
            // Both configured activities are counted, including activity 1 whose plan is now 0.
            Assert.Equal(2, associadas.Count);
            Assert.Equal("Judo", associadas.Single(x => x.FkPlano == 20).DescricaoAtividade);

            var rep = srv.SavePlanoAtividadesRepeticoes(new PlanoAtividadesRepeticoes(0, 30, 10, 2), "ut");
            // Same plan 10 and 2 as the previous save, so repetition 31 replaces 30 in the same
            // row; deleting rep.ID below therefore removes it.
            srv.SavePlanoAtividadesRepeticoes(new PlanoAtividadesRepeticoes(0, 31, 10, 2), "ut");
            Assert.Equal(31, srv.GetPlanoAtividadesRepeticoes(10).Single().FkPlanoRepeticao);
            Assert.True(srv.DeletePlanoAtividadesRepeticoes(rep.ID));
            Assert.Null(srv.GetPlanoAtividadesRepeticoes(10, 2));
        }

        [Fact]
        public void AtividadesExtra_LogsPorPeriodoETipoERemocoesPorAno()
        {
            BaseDados.Nova();
            var srv = new AtividadesExtraService();
            srv.SaveLogAtividade(new LogAtividadePlanoAgenda(0, 1, 10, 5, "Ana", "12", "aplicado", TipoLogAtividadePlano.Tipo.Aplicacao, false, DateTime.Now, 2025), "ut");
            srv.SaveLogAtividade(new LogAtividadePlanoAgenda(0, 1, 10, 5, "Ana", "12", "removido", TipoLogAtividadePlano.Tipo.Remocao, false, DateTime.Now, 2025), "ut");
            srv.SaveLogAtividade(new LogAtividadePlanoAgenda(0, 2, 10, 6, "Rui", "13", "falhou", TipoLogAtividadePlano.Tipo.Remocao, true, DateTime.Now, 2025), "ut");
            srv.SaveLogAtividade(new LogAtividadePlanoAgenda(0, 2, 10, 6, "Rui", "13", "outro ano", TipoLogAtividadePlano.Tipo.Remocao, false, DateTime.Now, 2024), "ut");

            // Type 0 means every type, and all four entries carry the current time, so the one-day
            // period returns all of them whatever their school year.
            Assert.Equal(4, srv.GetLogsAtividade(DateTime.Today, DateTime.Today, 0).Count);
            Assert.Equal("aplicado", srv.GetLogsAtividade(DateTime.Today.AddDays(-3), DateTime.Today, (int)TipoLogAtividadePlano.Tipo.Aplicacao).Single().Descricao);
            Assert.Empty(srv.GetLogsAtividade(DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1), 0));
            // Only the 2025 removal whose flag is false is returned; the flagged entry and the one
            // from 2024 are left out.
            Assert.Equal("removido", srv.GetLogsAtividadeTipoRemovido(2025).Single().Descricao);
        }

        [Fact]
        public void LogPagamentoMB_GuardaELePorPeriodo()
        {
            BaseDados.Nova();
            var srv = new LogPagamentoMBService();
            srv.Save("123456789", "05-03-2024 14:30:00", "10.50", "", "ut", "doc1", "FR 1/2024");
            srv.Save("987654321", "2024-03-05", "3", "erro", "ut");

            // The period filter matches the day the log was saved, not the payment date passed as
            // text.
            var lst = srv.GetByPeriodo(DateTime.Today, DateTime.Today);
            Assert.Equal(2, lst.Count);
            // The day-month-year text with time is parsed into a DateTime; the date-only
            // year-month-day text is not, and leaves DtHrPagamento null.
            Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0), lst.Single(x => x.Referencia == "123456789").DtHrPagamento);
            Assert.Null(lst.Single(x => x.Referencia == "987654321").DtHrPagamento);
            Assert.Empty(srv.GetByPeriodo(DateTime.Today.AddDays(-5), DateTime.Today.AddDays(-1)));
        }

        [Fact]
        public void ReferenciasCandidatura_NumeracaoPagamentoEAnulacao()
        {
            BaseDados.Nova();
            var srv = new ReferenciaMBCandidaturaService();
            // Numbering is kept per year, entity and sub-entity, and is 0 when none exists yet.
            Assert.Equal(0, srv.GetUltimoNumero(2025, "11111", "222"));
            srv.Save(2025, 1, "111222333", "11111", "222", 50, 25m, "ut");
            srv.Save(2025, 2, "111222444", "11111", "222", 51, 30m, "ut");
            srv.Save(2025, 7, "999", "11111", "999", 52, 30m, "ut");
            // Number 7 under another sub-entity does not count, so the last number here is 2.
            Assert.Equal(2, srv.GetUltimoNumero(2025, "11111", "222"));
            Assert.Equal(25m, srv.GetByIdCandidatura(50).Valor);
            Assert.Equal(new HashSet<string> { "111222333", "111222444", "999" }, srv.GetRefenciasPorPagar());

            srv.MarcarComoPago("111222333", "05-03-2025 10:00:00", "ut");
            Assert.Equal(new DateTime(2025, 3, 5, 10, 0, 0), srv.GetPagasSemDocumento().Single().DataPagamento);
            // Marking a payment only records its date; the reference counts as paid once the
            // application's document id is saved.
            Assert.False(srv.RefenciaEstaPaga("111222333"));
            Assert.True(srv.SaveIdDocumentoDaCandidatura(50, "doc-1", "ut"));
            Assert.True(srv.RefenciaEstaPaga("111222333"));
            Assert.Null(srv.GetRefenciaPorPagar("111222333"));
            Assert.Empty(srv.GetPagasSemDocumento());

            srv.AnularReferenciasNaoPagasDaCandidatura(51, "ut");
            // Application 51's unpaid reference is cancelled, while application 50's paid one
            // stays with its document.
            srv.AnularReferenciasNaoPagasDaCandidatura(50, "ut");
            Assert.Null(srv.GetByIdCandidatura(51));
            Assert.Equal("doc-1", srv.GetByIdCandidatura(50).IdDocumento);
            Assert.Equal(new HashSet<string> { "999" }, srv.GetRefenciasPorPagar());
        }

        [Fact]
        public void IFTHENPAYConfig_GuardaELe()
        {
            string cnn = BaseDados.Nova();
            var api = new IFTHENPAYConfigAPI(cnn);
            // Get returns null until a configuration is saved.
            Assert.Null(api.Get());
            var guardado = api.Save(new IFTHENPAYConfig { Enidade = "11111", Subentidade = "222", APIKEY = "chave", Ativo = true });
            Assert.Equal("222", guardado.Subentidade);
            guardado.Ativo = false;
            // Saving the returned object updates the same configuration, so the next Get sees
            // Ativo false.
            api.Save(guardado);
            Assert.False(api.Get().Ativo);
        }
    }
}
