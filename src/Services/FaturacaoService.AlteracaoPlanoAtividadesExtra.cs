/*
 * Moves students of extra activities from an old billing plan to a new one, and lists billed
 * documents that may need a credit note after plans were removed.
 * ProcessaAlteracaoPlanoAtividadeExtra first checks the requested changes. It then finds each old
 * plan's agendas in the one school year of the activities and loads student data in a single
 * query. From these it builds paired remove and add lists and calls ProcessaRemocaoAtividadeExtra
 * before GravaAgendamentoFaturacaoAtividadesExtra.
 * GetPlanosAtividadesFaturados_ParaPossivelNotaCredito matches removal logs to billed agenda lines
 * by plan and date.
 */
using Faturacao.DBASE;
using Faturacao.DBASE.Models.Agenda;
using Faturacao.DBASE.Services;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.DTOs;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao.Documentos;
using Faturacao.Helpers;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using static InovarMais.Core.SQL;

namespace Faturacao.Services
{
    public partial class FaturacaoService
    {
        public APIAlunosResponse ProcessaAlteracaoPlanoAtividadeExtra(Dictionary<int, AtividadeExtraPlano> dcIdAtividadePlanoAlterado, string utilizadorLog)
        {
            var CnnString = GetConnectionString(BdItem.InovarMais_DBASE);
            var AtvService = new AtividadesExtraService();
            // Only entries where both the old and the new plan are positive count as changes. An
            // empty selection is reported as success with nothing done.
            var alteracoes = dcIdAtividadePlanoAlterado.Values.Where(x => x.FkPlanoAntigo > 0 && x.FkPlano > 0).ToList();
            if (alteracoes.Count == 0) return APIAlunosResponse.FromOk();

            // Students are found through the old plan's agendas. If two activities named the same
            // old plan, both would claim the same students, so the whole request is refused and
            // the offending activity names are listed one group per line.
            var duplicados = alteracoes.GroupBy(x => x.FkPlanoAntigo).Where(g => g.Count() > 1).ToList();
            if (duplicados.Count > 0)
            {
                var nomes = duplicados.Select(g => string.Join(", ", g.Select(x => x.DescricaoAtividade)));
                return APIAlunosResponse.FromError("As seguintes atividades partilham o mesmo plano antigo, não sendo possível determinar os alunos de cada uma. Altere o plano de uma atividade de cada vez:" + Environment.NewLine + string.Join(Environment.NewLine, nomes));
            }

            var apiAgenda = new AgendaService();
            var fkAtividadesAgendadas = alteracoes.Select(x => x.FkAtividade).Distinct().ToList();
            var AnoLetivos = AtvService.GetAnosLetivosAtividades(fkAtividadesAgendadas);
            // All affected activities must resolve to exactly one school year, because the agendas
            // below are filtered by that single value.
            if (AnoLetivos.Count == 0 || AnoLetivos.Count > 1) return APIAlunosResponse.FromError("Não foi possivel determinar o ano letivo da atividade");
            var anoLetivo = AnoLetivos.First();

            // Each change is kept next to its own agendas, so each student is later tied to the
            // right activity and new plan. Agendas without a positive student id are dropped.
            var pares = alteracoes.Select(alt => new { Alteracao = alt, Agendas = apiAgenda.GetAgendasComPlano(alt.FkPlanoAntigo).FindAll(x => x.AnoLetivo == anoLetivo && x.IdAluno > 0) }).ToList();

            var hashIdAlunos = pares.SelectMany(x => x.Agendas).Select(x => x.IdAluno).Distinct().ToList();
            // Having no students at all is treated as an error, unlike the empty-change case
            // above, which succeeds.
            if (hashIdAlunos.Count == 0) return APIAlunosResponse.FromError("Não existem agenda no ano letivo para aplicar alterações");

            // One query fetches every affected student at once, using an IN list built from the
            // distinct ids.
            var query = "SELECT PK_IdentAluno, NFISCAL, Nome, NumeroProcesso FROM I_IdentAluno WHERE PK_IdentAluno IN " + Utils.BuildIN(hashIdAlunos, "");
            var dt = Q(CnnString, query, EmptyParam);

            var alunosById = new Dictionary<int, DadosAluno>();
            foreach (DataRow row in dt.Rows)
            {
                // Missing columns fall back to defaults: id 0, tax number "0", process number 0,
                // empty name. The tax number fills two positions of DadosAluno.
                int id = row.Try("PK_IdentAluno", 0);
                string nif = row.Try("NFISCAL", "0");
                int numProcesso = row.Try("NumeroProcesso", 0);
                string nome = row.Try("Nome", "");
                alunosById[id] = new DadosAluno(id, nome, "", "", "", "", nif, numProcesso, "", "", nif);
            }

            var lstNovos = new List<AtividadesExtraAluno>();
            var lstAntigosParaRemover = new List<AtividadesExtraAluno>();

            foreach (var par in pares)
            {
                var alteracao = par.Alteracao;
                foreach (var agenda in par.Agendas)
                {
                    // A student with no row in I_IdentAluno is skipped. Nothing is added for them
                    // to either list, so both lists stay the same length.
                    if (!alunosById.ContainsKey(agenda.IdAluno)) continue;
                    var aluno = alunosById[agenda.IdAluno];

                    // The new and old entries are added together. Index i in lstNovos and in
                    // lstAntigosParaRemover always refers to the same student and the same change,
                    // and the recovery step below relies on this.
                    lstNovos.Add(new AtividadesExtraAluno(
                        alteracao.FkAtividade,
                        alteracao.FkPlano,
                        alteracao.DescricaoAtividade,
                        aluno.IdAluno,
                        aluno.NumProcesso.ToString(),
                        aluno.Nome,
                        DateTime.Now,
                        null
                    ));

                    lstAntigosParaRemover.Add(new AtividadesExtraAluno(
                        alteracao.FkAtividade,
                        alteracao.FkPlanoAntigo,
                        alteracao.DescricaoAtividade,
                        aluno.IdAluno,
                        aluno.NumProcesso.ToString(),
                        aluno.Nome,
                        DateTime.Now,
                        null
                    ));
                }
            }

            // Old plans are removed before the new ones are written; if removal fails, nothing new
            // is scheduled and the removal error is returned. Students that do not get the new plan
            // get the old one back.
            var resultadoRemoverAntigos = ProcessaRemocaoAtividadeExtra(lstAntigosParaRemover, false, TipoLogAtividadePlano.Tipo.Remocao, false, utilizadorLog);
            if (!resultadoRemoverAntigos.Ok) return resultadoRemoverAntigos;

            var resultadoAdicionarNovos = GravaAgendamentoFaturacaoAtividadesExtra(lstNovos, false, TipoLogAtividadePlano.Tipo.Alteracao, utilizadorLog);
            if (!resultadoAdicionarNovos.Ok)
            {
                // After a failed write, the new plan's agendas are read again for the school year.
                // Each student who did get the new plan is recorded as a "plan|student" key, for
                // example "42|1017".
                var comPlanoNovo = new HashSet<string>(lstNovos.Select(x => x.FkPlano).Distinct().SelectMany(p => apiAgenda.GetAgendasComPlano(p).FindAll(x => x.AnoLetivo == anoLetivo).Select(x => p + "|" + x.IdAluno)));
                // Each old entry is paired by index with its new entry. The old plan is written
                // back only when the key for that new plan and student is absent. Any result from
                // this restore is ignored, and the original failure is returned.
                GravaAgendamentoFaturacaoAtividadesExtra(lstAntigosParaRemover.Where((x, i) => !comPlanoNovo.Contains(lstNovos[i].FkPlano + "|" + x.FkAluno)).ToList(), false, TipoLogAtividadePlano.Tipo.Alteracao, utilizadorLog);
            }
            return resultadoAdicionarNovos;
        }

        /// <summary>
        /// Returns document id to document description for billed documents that might need a
        /// credit note. It is empty when there are no removal logs for the year.
        /// </summary>
        public Dictionary<string, string> GetPlanosAtividadesFaturados_ParaPossivelNotaCredito(int anoLetivo)
        {
            var resultado = new Dictionary<string, string>();
            var service = new AtividadesExtraService();
            var listLogs = service.GetLogsAtividadeTipoRemovido(anoLetivo);
            var idsPlanosAAnalisar = new Dictionary<int, HashSet<DateTime>>();
            if (listLogs == null || listLogs.Count == 0) return resultado;

            foreach (var log in listLogs)
            {
                // Groups the removal dates by plan. A plan removed more than once keeps every
                // distinct date.
                if (!idsPlanosAAnalisar.ContainsKey(log.FkPlano)) idsPlanosAAnalisar.Add(log.FkPlano, new HashSet<DateTime>());
                idsPlanosAAnalisar[log.FkPlano].Add(log.DataAplicacao.Value);
            }

            var connectionString = GetConnectionString(BdItem.InovarMais_DBASE);
            var apiAgenda = new AgendaService();
            var idsOriginais = idsPlanosAAnalisar.Keys.ToList();
            var linhasFaturadas = apiAgenda.GetLinhasAgendasComFaturaDosPlanos(idsOriginais);

            foreach (var linha in linhasFaturadas)
            {
                // Lines that already have a credit note, or whose plan is still in the agenda, are
                // never listed.
                if (!string.IsNullOrEmpty(linha.IdDocNC) || !linha.PlanoRemovido)
                    continue;

                // Billed lines from plans that have no removal log are ignored.
                if (!idsPlanosAAnalisar.ContainsKey(linha.IdPlano))
                    continue;

                var datasDoPlano = idsPlanosAAnalisar[linha.IdPlano];

                foreach (var d in datasDoPlano)
                {
                    // Only the calendar date is compared. For example, with a removal on 10 March,
                    // a line expected on 10 March or 1 April is listed and one expected on 1 March
                    // is not. The first matching date is enough. A document hit by several lines
                    // is stored once, and the last description written wins.
                    if (linha.DataFaturacaoEsperada.Date >= d.Date)
                    {
                        resultado[linha.IDdoc] = linha.DescricaoDocumento; break;
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// Public static sets of tax number strings. Every instance and every caller shares the
        /// same mutable set.
        /// </summary>
        public static HashSet<string> nifsUsamSIGE = new HashSet<string> { "507358023", "5417187526", "501354700", "5417120529", "541712052", "500977461", "513776303" };
        public static HashSet<string> nifsUsam_SAGE = new HashSet<string> { "500224226", "591002558" };
        public static HashSet<string> hClientesVerPorCodigo = new HashSet<string> { "5417187526", "5417120529", "541712052", "600063500", "999999001", "5417150738", "600087000", "600087001", "600087002", "600087003", "5417331058", "600087611"};  
        public static HashSet<string> hClientesSIGE_Angola = new HashSet<string> { "5417187526", "5417120529", "541712052"};
        /// <summary>
        /// Plain field holder with a parameterless constructor. Its lists start as null and its
        /// numbers as zero until a caller assigns them.
        /// </summary>
        private class GrupoPlanoAluno
        {
            public int IdAluno;
            public int PlanoBase;
            public List<AtividadeExtraAlunosPlano> Infos;
            public List<int> IdsOutras;
            public int Total;
            public int PlanoAntes;
            public int PlanoDepois;
            public string NomePlanoAntes;
            public string NomePlanoDepois;

            public GrupoPlanoAluno()
            {
            }
        }
    }
}
