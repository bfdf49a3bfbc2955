/*
 * Checks whether a document has a valid MB reference for one specific NIF, and works out, per
 * student, which payment plan applies when several extra activities share a base plan, using
 * repetition rules that map an activity count to another plan. CalculaGruposPlanoAluno groups each
 * student's entries by base plan, merges them with activities already applied in the school year,
 * and derives the plan before and after the change through PlanoEfetivo.
 * GetAvisosRepeticoesAtividadesExtra uses those groups to warn when a resulting count has no
 * matching rule. CheckPlanoAtividadeRepeticoesPorAluno instead rewrites the plan on the given
 * items in place, counting only those items. GetNifsAlunos reads student tax numbers, and the
 * public scheduling overload forwards to a longer overload.
 */
using Faturacao.DBASE.Models;
using Faturacao.Services;
using InovarMais.Core.Extensions.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.OleDb;
using Faturacao.ExternalServices.Domain;
using ServiceStack.Text;
using Faturacao.DBASE.Services;
using Faturacao.DTOs;
using Faturacao.API.V1;
using Faturacao.Helpers;
using InovarMais.Core;
using Newtonsoft.Json;
using Core = InovarMais.Core;
using InovarMais.Core.Shared;
using InovarMais.Core.Extensions;
using static Faturacao.API.V1.PlanosDePagamento;
using System.Data.SqlClient;
using System.Dynamic;
using Faturacao.ExternalServices.WebServiceFaturacao.Primavera;

namespace Faturacao.Services
{
    public partial class FaturacaoService
    {
        #region Fatura Pagamento MB Válida

        /// <summary>
        /// An access whose Nif differs from NIFLuanda passes without any lookup; for that NIF the
        /// document passes only if the service returns its id among the documents with a valid MB
        /// reference.
        /// </summary>
        public bool DocumentoComReferenciaMBValida_Luanda(AcessoServico acesso, string idDoc)
        {
            if (acesso.Nif != NIFLuanda)
            {
                return true;
            }
            else
            {
                DocumentosServiceV3 serWSPri = new DocumentosServiceV3(acesso);
                HashSet<string> docsValidos = serWSPri.GetDocumentosComReferenciaMBValida(new List<string> { idDoc });

                return docsValidos.Contains(idDoc);

            }

        }

        #endregion

        #region Métodos para mapear planos de atividades extra

        /// <summary>
        /// Se numAtividades > 1, procura no plano-base 'fkPlanoBase' uma configuração de repetições:
        /// i.e. se o plano-base tem repetições para 'numAtividades' atividades, devolve o plano que esteja aí configurado.
        /// </summary>
        private int PlanoEfetivo(int fkPlanoBase, int numAtividades, Dictionary<int, List<PlanoAtividadesRepeticoes>> dcRep)
        {
            // Counts of 0 or 1 keep the base plan. Example: base 7 with a rule of NumRepeticoes 3
            // pointing to plan 12 gives 12 for a count of 3, but 7 for a count of 2 if no rule
            // exists for 2. If several rules share a count, the first one in the list wins.
            if (numAtividades > 1 && dcRep.ContainsKey(fkPlanoBase))
            {
                var rep = dcRep[fkPlanoBase].FirstOrDefault(x => x.NumRepeticoes == numAtividades);
                if (rep != null) return rep.FkPlanoRepeticao;
            }
            return fkPlanoBase;
        }

        /// <summary>
        /// Builds one group per distinct FkPlano in each student's entries; with remocao false the
        /// entries are being added to the applied set, and with remocao true they are being removed
        /// from it.
        /// </summary>
        private Dictionary<int, List<GrupoPlanoAluno>> CalculaGruposPlanoAluno(
            Dictionary<int, List<AtividadeExtraAlunosPlano>> dcIdAlunoAtiv,
            int anoLetivo,
            bool remocao)
        {
            var result = new Dictionary<int, List<GrupoPlanoAluno>>();
            if (dcIdAlunoAtiv.Count == 0) return result;

            var serAE = new AtividadesExtraService();
            var strCon = InovarMais.Core.SQL.GetConnectionString(BdItem.Faturacao);
            var serPlanos = new PlanosDePagamento(strCon);

            // dcJaAplicadas holds the activities each student already has in the year, and dcConf
            // maps an activity id to its configured plan, which is how applied activities are
            // matched to a group's base plan.
            var dcJaAplicadas = serAE.GetAtividadesAplicadasPorAluno(dcIdAlunoAtiv.Keys.ToList(), anoLetivo);
            var dcConf = serAE.GetDictIdAtividadeConfPlano(anoLetivo);

            var planosRelevantes = new HashSet<int>();
            planosRelevantes.UnionWith(dcIdAlunoAtiv.Values.SelectMany(x => x).Select(x => x.FkPlano));
            planosRelevantes.UnionWith(dcConf.Values.Select(x => x.FkPlano));
            // Plan id 0 is removed so it is never looked up as a plan.
            planosRelevantes.Remove(0);

            var dcRep = serAE.GetDictIdPlanoAtividadesRepeticoes(planosRelevantes.ToList());
            // Holds both base plans and their repetition targets, so names resolve for PlanoAntes
            // and PlanoDepois whichever one they end up being.
            var repIds = new HashSet<int>(planosRelevantes);
            foreach (var kv in dcRep) repIds.UnionWith(kv.Value.Select(y => y.FkPlanoRepeticao));

            var dcPlanos = repIds.Count > 0
                ? serPlanos.GetDcPorIds(repIds.ToList())
                : new Dictionary<int, PlanoPagamento>();

            // Unknown ids, including the 0 used for "no plan left" after a removal, give an empty
            // name.
            Func<int, string> nomeP = id => dcPlanos.ContainsKey(id) ? dcPlanos[id].Nome : "";

            foreach (int idAluno in dcIdAlunoAtiv.Keys)
            {
                var jaAplic = dcJaAplicadas.ContainsKey(idAluno)
                    ? dcJaAplicadas[idAluno]
                    : new HashSet<int>();

                var grupos = new List<GrupoPlanoAluno>();

                foreach (var g in dcIdAlunoAtiv[idAluno].GroupBy(x => x.FkPlano))
                {
                    var idsLote = g.Select(x => x.FkAtividade).Distinct().ToList();
                    // outras may include ids from the current lot, because they can already be
                    // applied.
                    var outras = jaAplic.Where(a => dcConf.ContainsKey(a) && dcConf[a].FkPlano == g.Key).ToList();

                    var grupo = new GrupoPlanoAluno
                    {
                        IdAluno = idAluno,
                        PlanoBase = g.Key,
                        Infos = g.ToList(),
                    };

                    if (!remocao)
                    {
                        // Lot ids that are already applied are left out so they are not counted
                        // twice. Example: applied 4 and 5 on plan 7, enrolling in 6: IdsOutras
                        // [4,5], Total 3, PlanoAntes from count 2, PlanoDepois from count 3.
                        grupo.IdsOutras = outras.Where(a => !idsLote.Contains(a)).ToList();
                        grupo.Total = grupo.IdsOutras.Count + idsLote.Count;
                        grupo.PlanoAntes = PlanoEfetivo(g.Key, grupo.IdsOutras.Count, dcRep);
                        grupo.PlanoDepois = PlanoEfetivo(g.Key, grupo.Total, dcRep);
                    }
                    else
                    {
                        // Example: applied 4, 5 and 6, removing 6: apos {4,5,6}, IdsOutras [4,5],
                        // Total 3, PlanoAntes from count 3, PlanoDepois from count 2. Removing
                        // every activity leaves IdsOutras empty and PlanoDepois 0.
                        var apos = outras.Union(idsLote).ToList();
                        grupo.IdsOutras = apos.Where(a => !idsLote.Contains(a)).ToList();
                        grupo.Total = apos.Count;
                        grupo.PlanoAntes = PlanoEfetivo(g.Key, apos.Count, dcRep);
                        grupo.PlanoDepois = grupo.IdsOutras.Count > 0
                            ? PlanoEfetivo(g.Key, grupo.IdsOutras.Count, dcRep)
                            : 0;
                    }

                    grupo.NomePlanoAntes = nomeP(grupo.PlanoAntes);
                    grupo.NomePlanoDepois = nomeP(grupo.PlanoDepois);

                    grupos.Add(grupo);
                }

                result[idAluno] = grupos;
            }

            return result;
        }

        /// <summary>
        /// Verifica se a(s) inscrição(ões) que estão a ser submetidas para faturação originam
        /// repetições de atividades que não têm plano de repetição configurado.
        /// </summary>
        public List<string> GetAvisosRepeticoesAtividadesExtra(List<AtividadesExtraAluno> lstInscricoes)
        {
            var avisos = new List<string>();

            // Only enrolments without DataFim are checked.
            lstInscricoes = lstInscricoes.FindAll(x => !x.DataFim.HasValue);
            if (lstInscricoes.Count == 0) return avisos;

            var serAE = new AtividadesExtraService();

            // A feature é por ano letivo; ignora inscrições de atividades de anos diferentes.
            var anosLetivos = serAE.GetAnosLetivosAtividades(
                lstInscricoes.Select(x => x.PkAtividade).Distinct().ToList());
            // Zero years or more than one year yields no warnings at all.
            if (anosLetivos.Count != 1) return avisos;
            int anoLetivo = anosLetivos.First();

            // Entries without a plan are dropped, so students who have none get no group.
            var inscricoes = GetPlanosAtividadesAluno(lstInscricoes, anoLetivo)
                .FindAll(x => x.FkPlano > 0);

            var dcIdAlunoAtiv = new Dictionary<int, List<AtividadeExtraAlunosPlano>>();
            foreach (var i in inscricoes)
            {
                if (!dcIdAlunoAtiv.ContainsKey(i.FkAluno)) dcIdAlunoAtiv.Add(i.FkAluno, new List<AtividadeExtraAlunosPlano>());
                dcIdAlunoAtiv[i.FkAluno].Add(i);
            }

            var grupos = CalculaGruposPlanoAluno(dcIdAlunoAtiv, anoLetivo, false);

            foreach (var lstGrupos in grupos.Values)
            {
                // A group is flagged when more than one activity shares a base plan and
                // PlanoEfetivo fell back to that base, meaning no rule exists for the exact total.
                // For example, a total of 3 with a rule only for 2 is flagged. The text uses the
                // first entry's process, name and plan description.
                foreach (var g in lstGrupos.Where(g => g.Total > 1 && g.PlanoDepois == g.PlanoBase))
                {
                    var info = g.Infos.First();
                    avisos.Add($"Processo {info.NumProcesso} ({info.NomeAluno}): " +
                        $"{g.Total} atividades com o plano {info.DescricaoPlano} e sem plano de repetições configurado para {g.Total}");
                }
            }

            return avisos;
        }

        /// <summary>
        /// Lê os NIFs dos alunos (I_IdentAluno.NFISCAL).
        /// </summary>
        private Dictionary<int, string> GetNifsAlunos(List<int> idsAlunos)
        {
            var result = new Dictionary<int, string>();
            // Returning early keeps the query from being built with an empty IN list.
            if (idsAlunos.Count == 0) return result;

            var strCon = InovarMais.Core.SQL.GetConnectionString(BdItem.Faturacao);
            string q = "SELECT PK_IdentAluno, NFISCAL FROM I_IdentAluno WHERE PK_IdentAluno IN " +
                       Faturacao.Helpers.Utils.BuildIN(idsAlunos, "");
            var dt = InovarMais.Core.SQL.Q(strCon, q, InovarMais.Core.SQL.EmptyParam);

            foreach (DataRow r in dt.Rows)
            {
                // A missing id defaults to key 0 and a missing NIF to "0"; a repeated id keeps the
                // last row read.
                result[r.Try("PK_IdentAluno", 0)] = r.Try("NFISCAL", "0");
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Mutates the items in place. For each student and plan with more than one distinct
        /// activity, a rule for exactly that count sets every item of that plan to the repetition
        /// plan and its name. Unlike CalculaGruposPlanoAluno, activities that are already applied
        /// are not counted.
        /// </summary>
        private void CheckPlanoAtividadeRepeticoesPorAluno(Dictionary<int, List<AtividadeExtraAlunosPlano>> dcIdAlunoAtiv)
        {
            var todas = dcIdAlunoAtiv.Values.SelectMany(x => x);
            var planosDistintos = todas.Select(x => x.FkPlano).Distinct().ToList();

            string strCon = InovarMais.Core.SQL.GetConnectionString(BdItem.Faturacao);
            var serPlanos = new PlanosDePagamento(strCon);
            var serAE = new AtividadesExtraService();

            var dcRep = serAE.GetDictIdPlanoAtividadesRepeticoes(planosDistintos);

            var idsRepetidos = new HashSet<int>();
            foreach (var kv in dcRep) idsRepetidos.UnionWith(kv.Value.Select(y => y.FkPlanoRepeticao));

            // Names are fetched only for repetition targets, since only those are written back
            // onto items.
            var dcNomes = serPlanos.GetDcPorIds(idsRepetidos.ToList());

            foreach (var kvAluno in dcIdAlunoAtiv)
            {
                var lista = kvAluno.Value;
                var planosAluno = lista.Select(x => x.FkPlano).Distinct().ToList();

                foreach (var pkPlano in planosAluno)
                {
                    // The count uses distinct activity ids, so repeated entries for one activity
                    // do not add repetitions, yet every entry of the plan, repeats included, gets
                    // rewritten.
                    var deste = lista.FindAll(x => x.FkPlano == pkPlano);
                    var idsAtiv = deste.Select(x => x.FkAtividade).Distinct().ToList();
                    if (idsAtiv.Count > 1)
                    {
                        int numeroRepeticoes = idsAtiv.Count;
                        if (!dcRep.ContainsKey(pkPlano)) continue;

                        var regras = dcRep[pkPlano];
                        var regra = regras.FirstOrDefault(x => x.NumRepeticoes == numeroRepeticoes);
                        if (regra == null) continue;

                        foreach (var item in deste)
                        {
                            item.FkPlano = regra.FkPlanoRepeticao;
                            item.DescricaoPlano = dcNomes.ContainsKey(item.FkPlano) ? dcNomes[item.FkPlano].Nome : "";
                        }
                    }
                }
            }
        }

        public APIAlunosResponse GravaAgendamentoFaturacaoAtividadesExtra(List<AtividadesExtraAluno> lstAlunosAtividades, string utilizadorLog)
        {
            // Forwards with true and TipoLogAtividadePlano.Tipo.Aplicacao fixed, passing the list
            // and user through unchanged.
            return GravaAgendamentoFaturacaoAtividadesExtra(lstAlunosAtividades, true, TipoLogAtividadePlano.Tipo.Aplicacao, utilizadorLog);
        }
    }
}
