/*
 * Applies and removes billing plans on students' agendas based on their extra-activity enrolments.
 * Both methods filter the enrolments, require every activity to resolve to a single school year,
 * turn the enrolments into per-student plan rows (through plan equivalences or directly), and
 * group those rows by student. They then call AgendaService for each row and record each outcome
 * through AtividadesExtraService.SaveLogAtividade. In equivalence mode, CalculaGruposPlanoAluno
 * groups each student's activities, so a plan shared with other activities is swapped or kept
 * instead of being duplicated or deleted. Failures are caught per row and processing continues,
 * and any message collected in the error list turns the final response into a generic error.
 */
using Faturacao.ExternalServices.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Faturacao.DBASE.Models;
using Faturacao.DTOs;
using Faturacao.Helpers;
using System.Data;
using InovarMais.Core;
using ServiceStack.OrmLite;
using InovarMais.Core.Extensions.Data;
using Faturacao.DBASE.Services;
using Faturacao.API.V1;
using Faturacao.DBASE.Services.Agendas;
using Faturacao.DBASE.Models.Agenda;
using Faturacao.API;

namespace Faturacao.Services
{
    public partial class FaturacaoService
    {

        #region PlanosAtividadesExtra

        /// <summary>
        /// Applies billing plans for enrolments that have no end date. The steps are: resolve the
        /// school year, map activities to plans, stop if any activity has no plan, load fiscal
        /// numbers, reconcile plans shared between activities, and then apply each plan to the
        /// student's agenda. The result is OK only when no row failed.
        /// </summary>
        private APIAlunosResponse GravaAgendamentoFaturacaoAtividadesExtra(List<AtividadesExtraAluno> lstAlunosAtividades, bool veEquivalenciasPlano, TipoLogAtividadePlano.Tipo tipoLog, string utilizadorLog)
        {
            // Collects messages from failed rows. Each failure is also logged on its own, and a
            // single entry is enough to make the final response an error.
            List<string> lstErrosExecucao = new List<string>();
            // One instance serves the school-year lookup, every log entry and the activity-plan
            // links saved after a successful application.
            AtividadesExtraService atividadesExtraService = new AtividadesExtraService();


            //lista de planos para aplicar
            lstAlunosAtividades = lstAlunosAtividades.FindAll(x => !x.DataFim.HasValue);

            // Distinct activity keys, so the school-year lookup sees each activity once however
            // many students are enrolled in it.
            List<int> lstPkAtividades = lstAlunosAtividades.Select(x => x.PkAtividade).Distinct().ToList();
            List<int> anosLetivos = atividadesExtraService.GetAnosLetivosAtividades(lstPkAtividades);
            // Exactly one school year must come back, because every later call is scoped to one
            // year. For example, activities from two different years give Count 2 and the batch is
            // rejected before anything is written.
            if(anosLetivos.Count == 0 || anosLetivos.Count > 1)
            {
                return APIAlunosResponse.FromError("Não foi possivel determinar o ano letivo da atividade");
            }

            // Count is exactly one here, so First is the batch's school year.
            int anoLetivoAplicar = anosLetivos.First();
           
            List<AtividadeExtraAlunosPlano> planosNovosAplicar = new List<AtividadeExtraAlunosPlano>();

            //converter em planos para aplicar na faturação consoante as equivalências definidas
            if(veEquivalenciasPlano)
            {
                // Equivalence mode: enrolments are mapped to plans through the equivalences
                // defined for the year.
                planosNovosAplicar = GetPlanosAtividadesAluno(lstAlunosAtividades, anoLetivoAplicar);
            }else
            {
                // Direct mode: enrolments are converted to plan rows without equivalences.
                planosNovosAplicar = ConvertePlanosAtividadesAluno(lstAlunosAtividades, anoLetivoAplicar);
            }

            //verificar se planos com 0, caso exista devolver erro
            List<AtividadeExtraAlunosPlano> planosErroSemEquivalencia = planosNovosAplicar.FindAll(x => x.FkPlano == 0);
            // All these rows have FkPlano 0, so grouping by activity and plan leaves one row per
            // activity. An activity with thirty enrolled students without a plan is therefore
            // reported once.
            List<AtividadeExtraAlunosPlano> lstAuxErroSemEquivalencia = planosErroSemEquivalencia.GroupBy(c => new { c.FkAtividade, c.FkPlano }).Select(gcs => gcs.First()).ToList();           
            if (lstAuxErroSemEquivalencia.Count > 0)
            {
                foreach (AtividadeExtraAlunosPlano sem in lstAuxErroSemEquivalencia)
                {
                    lstErrosExecucao.Add(string.Format("Atividade {0} sem plano associado", sem.DescricaoAtividade));
                }
                string error = string.Join(Environment.NewLine, lstErrosExecucao);

                // The log refers to the whole batch rather than to one student, so the ids are
                // zero and the names empty. The true flag marks it as an error entry.
                LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, 0, 0, 0, "", "", error, tipoLog, true, null, anoLetivoAplicar);
                atividadesExtraService.SaveLogAtividade(log, utilizadorLog);

                return APIAlunosResponse.FromError(error);
            }

            //limpar da lista planos que no sejam para aplicar
            planosNovosAplicar = planosNovosAplicar.FindAll(x => x.FkPlano > 0);
            
            //verificar se existem planos para aplicar
            if (planosNovosAplicar.Count == 0)
            {
                // Rows with plan 0 already returned above, so this point is only reached when no
                // row has a positive plan key.
                string error = "Erro: Nenhum aluno para aplicar";

                LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, 0, 0, 0, "", "", error, tipoLog, true, null, anoLetivoAplicar);
                atividadesExtraService.SaveLogAtividade(log, utilizadorLog);

                return APIAlunosResponse.FromError(error);
            }

            //lista de alunos para aplicar plano
            List<int> idsAlunos = planosNovosAplicar.Select(x => x.FkAluno).Distinct().ToList();

            //consultar o número fiscal de todos os alunos
            string stringConn = SQL.GetConnectionString(InovarMais.Core.Shared.BdItem.INovarFaturacao);
            // One query fetches the fiscal numbers of all distinct students in the batch instead
            // of one query per student.
            string sql = "SELECT PK_IdentAluno, NFISCAL FROM I_IdentAluno WHERE PK_IdentAluno IN " + Utils.BuildIN(idsAlunos, "");
            DataTable data = SQL.Q(stringConn, sql, SQL.EmptyParam);
            Dictionary<int, string> dicAlunosNIF = new Dictionary<int, string>();
            foreach (DataRow row in data.Rows)
            {
                // A missing key reads as 0 and a missing fiscal number as "0".
                int PK_IdentAluno = row.Try("PK_IdentAluno", 0);
                string nif = row.Try("NFISCAL", "0");
                // Indexer assignment, so a repeated row overwrites the earlier value instead of
                // throwing.
                dicAlunosNIF[PK_IdentAluno] = nif;
            }



            //faturação e logs final
            Dictionary<int, List<AtividadeExtraAlunosPlano>> dicPlanosAplicarPorAluno = new Dictionary<int, List<AtividadeExtraAlunosPlano>>();
            // Groups rows by student, so each student's group changes and plan applications run
            // together.
            foreach (AtividadeExtraAlunosPlano plano in planosNovosAplicar)
            {
                if (!dicPlanosAplicarPorAluno.ContainsKey(plano.FkAluno))
                    dicPlanosAplicarPorAluno.Add(plano.FkAluno, new List<AtividadeExtraAlunosPlano>());

                dicPlanosAplicarPorAluno[plano.FkAluno].Add(plano);
            }



            //verificar se existe algum alterar o plano a menos que já exista outra atividade com esse plano, em caso afirmativo apenas apagar a relação com a atividade
            AgendaService agendaService = new AgendaService();
            // The service-access record with key 1 is fetched once and passed to every
            // AplicarPlano call below.
            AcessoAoServico dadosSTAFAcesso = new AcessoAoServico(stringConn);
            AcessoServico dadosSTAFEndPointPublic = dadosSTAFAcesso.Get(1);
            Dictionary<int, List<GrupoPlanoAluno>> gruposPlanoAluno = null;
            if (veEquivalenciasPlano)
            {
                // The false flag selects application mode. Each row then takes its group's final
                // plan (PlanoDepois), so the loop below applies the reconciled plan rather than
                // the raw equivalence.
                gruposPlanoAluno = CalculaGruposPlanoAluno(dicPlanosAplicarPorAluno, anoLetivoAplicar, false);
                foreach(List<GrupoPlanoAluno> gruposFinais in gruposPlanoAluno.Values)
                {
                    foreach(GrupoPlanoAluno g in gruposFinais)
                    {
                        foreach(AtividadeExtraAlunosPlano x in g.Infos)
                        {
                            x.FkPlano = g.PlanoDepois;
                            x.DescricaoPlano = g.NomePlanoDepois;
                        }
                    }
                }
            }
            else
            {
                // Without equivalences, the per-student rows go through the repetition check
                // instead, and gruposPlanoAluno stays null, which skips the group-change step
                // below.
                CheckPlanoAtividadeRepeticoesPorAluno(dicPlanosAplicarPorAluno);
            }


            foreach (int fkAluno in dicPlanosAplicarPorAluno.Keys)
            {
                List<AtividadeExtraAlunosPlano> planosAluno = dicPlanosAplicarPorAluno[fkAluno];
                //verificar se já ja em grupos de planos para ver se tem planos alterados
                if(gruposPlanoAluno != null)
                {
                    // Only groups whose plan is already shared with other activities and whose
                    // plan changes need work here. The old plan is removed before the new rows are
                    // applied further down.
                    foreach (GrupoPlanoAluno grupoPlanoAluno in gruposPlanoAluno[fkAluno].Where(g => g.IdsOutras.Count > 0 && g.PlanoAntes != g.PlanoDepois ))
                    {
                        AtividadeExtraAlunosPlano atividade = grupoPlanoAluno.Infos.First();
                        try
                        { 
                            // The agenda is reloaded for the student and year. If there is none,
                            // nothing is removed and no change is logged.
                            Agenda agendaExistente = agendaService.GetAgenda(fkAluno, anoLetivoAplicar);
                            if(agendaExistente != null)
                            {
                                //retirar plano antigo a partir da data de início mais antiga do grupo
                                agendaService.DeletePlanoAgendaApartirDaData_ManterFaturas(agendaExistente, grupoPlanoAluno.PlanoAntes, utilizadorLog, grupoPlanoAluno.Infos.Min(x => x.DataInicio));

                                // Writes one Alteracao log per other activity, since those
                                // activities now bill under PlanoDepois.
                                foreach (int fkAtividadeAlterar in grupoPlanoAluno.IdsOutras)
                                {
                                    string mensagemAlterarPlano = string.Format("Plano alterado de {0} para {1} - Processo:{2}", grupoPlanoAluno.NomePlanoAntes, grupoPlanoAluno.NomePlanoDepois, atividade.NumProcesso);
                                    LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, fkAtividadeAlterar, grupoPlanoAluno.PlanoDepois, fkAluno, atividade.NomeAluno, atividade.NumProcesso, mensagemAlterarPlano, TipoLogAtividadePlano.Tipo.Alteracao, false, null, anoLetivoAplicar);
                                    atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                                }

                            }
                        }
                        catch(Exception ex)
                        {
                            // The message is capped at 8000 characters before it goes into the
                            // log.
                            string msgErro = string.Format("Erro ao alterar o plano {0} para {1} - Processo:{2}, {3}", grupoPlanoAluno.NomePlanoAntes, grupoPlanoAluno.NomePlanoDepois, atividade.NumProcesso, ex.Message);
                            if (msgErro.Length > 8000)
                                msgErro = msgErro.Substring(0, 8000);

                            lstErrosExecucao.Add(msgErro);

                            LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, atividade.FkAtividade, grupoPlanoAluno.PlanoDepois, fkAluno, atividade.NomeAluno, atividade.NumProcesso, msgErro, TipoLogAtividadePlano.Tipo.Alteracao, true, null, anoLetivoAplicar);
                            atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                        }
                    }
                }

                //aplicar plano à agenda
                foreach (AtividadeExtraAlunosPlano plano in planosAluno)
                {
                    // Common prefix shared by every success and error message for this row.
                    string mensagemProcesso = string.Format("Processo:{0}, Atividade:{1}, Plano:{2}", plano.NumProcesso, plano.DescricaoAtividade, plano.DescricaoPlano);
                    string nif;
                    // A student with no row in the fiscal-number query is logged as an error and
                    // the plan is not applied.
                    if (!dicAlunosNIF.TryGetValue(fkAluno, out nif))
                    {
                        string error = string.Format("Erro - {0}, aluno não encontrado", mensagemProcesso);
                        lstErrosExecucao.Add(error);

                        LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, plano.FkAtividade, plano.FkPlano, fkAluno, plano.NomeAluno, plano.NumProcesso, error, tipoLog, true, null, anoLetivoAplicar);
                        atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                    }
                    else if (string.IsNullOrWhiteSpace(plano.DescricaoPlano))
                    {
                        string error = string.Format("Erro - {0}, plano {1} não encontrado", mensagemProcesso, plano.FkPlano);
                        lstErrosExecucao.Add(error);

                        LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, plano.FkAtividade, plano.FkPlano, fkAluno, plano.NomeAluno, plano.NumProcesso, error, tipoLog, true, null, anoLetivoAplicar);
                        atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                    }
                    else
                    {
                        try
                        {
                            // Applies the plan from the row's start date using the student's
                            // fiscal number. A null agenda is treated as failure in the else
                            // branch.
                            Agenda agendaExistente = agendaService.AplicarPlano(plano.FkPlano, fkAluno, anoLetivoAplicar, plano.DataInicio, nif, false, true, stringConn, utilizadorLog, dadosSTAFEndPointPublic);
                            //verificar se esta tudo ok, caso no existe agenda então o plano ja tinha sido aplicado
                            if (agendaExistente != null)
                            {
                                string mensagemLog = string.Format("Plano adicionado - {0}", mensagemProcesso);
                                LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, plano.FkAtividade, plano.FkPlano, fkAluno, plano.NomeAluno, plano.NumProcesso, mensagemLog, tipoLog, false, null, anoLetivoAplicar);
                                atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                                // The activity-plan-student link is saved only after the agenda
                                // accepted the plan, so failed rows leave no link behind.
                                atividadesExtraService.SaveAtividade(new AtividadePlanoAgenda(0, plano.FkAtividade, plano.FkPlano, fkAluno), utilizadorLog);
                            }
                            else
                            {
                                // Generic error carrying only the row's context, because
                                // AplicarPlano gave no reason.
                                string error = string.Format("Erro - {0}", mensagemProcesso);
                                lstErrosExecucao.Add(error);
                                LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, plano.FkAtividade, plano.FkPlano, fkAluno, plano.NomeAluno, plano.NumProcesso, error, tipoLog, true, null, anoLetivoAplicar);
                                atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exception text is appended to the row context and capped at 8000
                            // characters below.
                            string msgErro = string.Format("Erro - {0}, {1}", mensagemProcesso, ex.Message);
                            if (msgErro.Length > 8000)
                
                                msgErro = msgErro.Substring(0, 8000);

                            lstErrosExecucao.Add(msgErro);

                            LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, plano.FkAtividade, plano.FkPlano, fkAluno, plano.NomeAluno, plano.NumProcesso, msgErro, tipoLog, true, null, anoLetivoAplicar);
                            atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                        }
                    }
                }

            }          

            //logs de erros de execução
            if (lstErrosExecucao.Count > 0)
                return APIAlunosResponse.FromError("Ocorreram alguns erros a aplicar planos de faturação. Pode consultar mais tarde o LOG para identificar as causas");

            // Reached only when the error list stayed empty.
            return APIAlunosResponse.FromOk();
        }

        /// <summary>
        /// Public entry point for removals. It uses equivalences, logs as Remocao and only handles
        /// enrolments that have an end date.
        /// </summary>
        public APIAlunosResponse ProcessaRemocaoAtividadeExtra(List<AtividadesExtraAluno> lstAlunosAtividades, string utilizadorLog)
        {
            return ProcessaRemocaoAtividadeExtra(lstAlunosAtividades, true, TipoLogAtividadePlano.Tipo.Remocao, true, utilizadorLog);
        }

        /// <summary>
        /// Removes billing plans for the given enrolments. Depending on the groups, each row either
        /// removes its plan from the agenda or only unlinks the activity, and may apply a
        /// replacement plan that is shared with other activities. The flags select equivalence use,
        /// the log type, and whether removal is dated from each enrolment's end date.
        /// </summary>
        private APIAlunosResponse ProcessaRemocaoAtividadeExtra(List<AtividadesExtraAluno> lstAlunosAtividades, bool veEquivalenciasPlano, TipoLogAtividadePlano.Tipo tipoLog, bool verDataTermo, string utilizadorLog)
        {
            List<string> lstErrosExecucao = new List<string>();
            AtividadesExtraService atividadesExtraService = new AtividadesExtraService();

            //lista de planos para aplicar, filtrar por caso tenha data termo, senao guarda qualquer um
            if(verDataTermo)
                lstAlunosAtividades = lstAlunosAtividades.FindAll(x => x.DataFim.HasValue);

            List<int> lstPkAtividades = lstAlunosAtividades.Select(x => x.PkAtividade).Distinct().ToList();
            
            List<int> anosLetivos = atividadesExtraService.GetAnosLetivosAtividades(lstPkAtividades);
            // Same single-school-year rule as when applying plans.
            if (anosLetivos.Count == 0 || anosLetivos.Count > 1)
            {
                return APIAlunosResponse.FromError("Não foi possivel determinar o ano letivo da atividade");
            }
            int anoLetivoAplicar = anosLetivos.First();

            List<AtividadeExtraAlunosPlano> planosNovosAplicar = new List<AtividadeExtraAlunosPlano>();

            //converter em planos para aplicar na faturação consoante as equivalências definidas
            if (veEquivalenciasPlano)
            {
                planosNovosAplicar = GetPlanosAtividadesAluno(lstAlunosAtividades, anoLetivoAplicar);
            }
            else
            {
                planosNovosAplicar = ConvertePlanosAtividadesAluno(lstAlunosAtividades, anoLetivoAplicar);
            }
          
            //limpar da lista planos que no sejam para aplicar
            planosNovosAplicar = planosNovosAplicar.FindAll(x => x.FkPlano > 0);

            //verificar se existem planos para aplicar
            if (planosNovosAplicar.Count == 0)
            {                
                // No row had a positive plan key, so there is nothing to remove.
                string error = "Erro: Nenhum aluno para aplicar";

                LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, 0, 0, 0, "", "", error, tipoLog, true, null, anoLetivoAplicar);
                atividadesExtraService.SaveLogAtividade(log, utilizadorLog);

                return APIAlunosResponse.FromError(error);
            }


            //faturação e logs final
            Dictionary<int, List<AtividadeExtraAlunosPlano>> dicPlanosApagarPorAluno = new Dictionary<int, List<AtividadeExtraAlunosPlano>>();
            // Groups rows by student, as in the apply path.
            foreach (AtividadeExtraAlunosPlano plano in planosNovosAplicar)
            {
                if (!dicPlanosApagarPorAluno.ContainsKey(plano.FkAluno))
                    dicPlanosApagarPorAluno.Add(plano.FkAluno, new List<AtividadeExtraAlunosPlano>());

                dicPlanosApagarPorAluno[plano.FkAluno].Add(plano);
            }

            //verificar se existe algum alterar o plano a menos que já exista outra atividade com esse plano, em caso afirmativo apenas apagar a relação com a atividade
            Dictionary<int, List<GrupoPlanoAluno>> gruposPlanoAluno = null;
            // Rows whose plan must stay billed because another activity of the same student still
            // uses it. The same row instances are tested in the loop below.
            HashSet<AtividadeExtraAlunosPlano> planosParaMantarFaturas = new HashSet<AtividadeExtraAlunosPlano>();
            if (veEquivalenciasPlano)
            {
                // The true flag selects removal mode. Each row is set back to PlanoAntes, the plan
                // currently on the agenda, so any deletion targets the plan actually billed.
                gruposPlanoAluno = CalculaGruposPlanoAluno(dicPlanosApagarPorAluno, anoLetivoAplicar, true);
                foreach (List<GrupoPlanoAluno> gruposFinais in gruposPlanoAluno.Values)
                {
                    foreach (GrupoPlanoAluno g in gruposFinais)
                    {
                        foreach (AtividadeExtraAlunosPlano x in g.Infos)
                        {
                            x.FkPlano = g.PlanoAntes;
                            x.DescricaoPlano = g.NomePlanoAntes;
                            //caso ainda tenha outras atividades com esse plano, marcar para manter o plano
                            if(g.IdsOutras.Count > 0 && g.PlanoAntes == g.PlanoDepois)
                            {
                                planosParaMantarFaturas.Add(x);
                            }
                        }
                    }
                }
            }
            else
            {   
                CheckPlanoAtividadeRepeticoesPorAluno(dicPlanosApagarPorAluno);
            }


            string stringConn = SQL.GetConnectionString(InovarMais.Core.Shared.BdItem.INovarFaturacao);
            AgendaService agendaService = new AgendaService();

            // Created lazily, only when a replacement plan has to be applied, so batches that only
            // delete never run the fiscal-number query.
            Dictionary<int, string> dicAlunosNIF = null;
            AcessoServico dadosSTAFEndPointPublic = null;
            

            foreach (int fkAluno in dicPlanosApagarPorAluno.Keys)
            {
                List<AtividadeExtraAlunosPlano> planosAluno = dicPlanosApagarPorAluno[fkAluno];
                                      

                //apagar relação atividade plano aluno
                foreach (AtividadeExtraAlunosPlano plano in planosAluno)
                {
                    string mensagemProcesso = string.Format("Processo:{0}, Atividade:{1}, Plano:{2}", plano.NumProcesso, plano.DescricaoAtividade, plano.DescricaoPlano);
                    try
                    {
                        //verificar se existe agenda, caso contrario deu erro
                        Agenda agendaExistente = agendaService.GetAgenda(fkAluno, anoLetivoAplicar);

                        if (agendaExistente != null)
                        {
                            // Kept plans: only the log and the activity link change, and billing
                            // on the agenda is left untouched.
                            if(planosParaMantarFaturas.Contains(plano))
                            {
                                string mensagemLogRemover = string.Format("Atividade removida, plano mantido porque o aluno tem outra atividade com o mesmo plano - {0}", mensagemProcesso);
                                LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, plano.FkAtividade, plano.FkPlano, fkAluno, plano.NomeAluno, plano.NumProcesso, mensagemLogRemover, tipoLog, false, plano.DataFim, anoLetivoAplicar);
                                atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                                atividadesExtraService.DeleteAtividade(fkAluno, plano.FkAtividade, utilizadorLog);
                            }
                            else
                            {

                                // With an end date, the plan is removed from that date onwards.
                                // Otherwise the whole plan is removed from the agenda.
                                if (verDataTermo)
                                {
                                    agendaService.DeletePlanoAgendaApartirDaData_ManterFaturas(agendaExistente, plano.FkPlano, utilizadorLog, plano.DataFim.Value);
                                }
                                else
                                {
                                    agendaService.DeletePlanoAgenda_ManterFaturas(agendaExistente, plano.FkPlano, utilizadorLog);
                                }

                                    string mensagemLog = string.Format("Plano retirado - {0}", mensagemProcesso);
                                LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, plano.FkAtividade, plano.FkPlano, fkAluno, plano.NomeAluno, plano.NumProcesso, mensagemLog, tipoLog, false, plano.DataFim, anoLetivoAplicar);
                                atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                                // The log is written first, then the activity-plan link for this
                                // student is deleted.
                                atividadesExtraService.DeleteAtividade(fkAluno, plano.FkAtividade, utilizadorLog);
                            }
                        }
                        else
                        {
                            // A missing agenda is logged as an error but not added to the error
                            // list, so it does not change the final response.
                            string error = string.Format("Erro - {0}", mensagemProcesso);
                            LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, plano.FkAtividade, plano.FkPlano, fkAluno, plano.NomeAluno, plano.NumProcesso, error, tipoLog, true, null, anoLetivoAplicar);
                            atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exception text is appended to the row context and capped at 8000
                        // characters.
                        string msgErro = string.Format("Erro - {0}, {1}", mensagemProcesso, ex.Message);
                        if (msgErro.Length > 8000)
                            msgErro = msgErro.Substring(0, 8000);

                        lstErrosExecucao.Add(msgErro);

                        LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, plano.FkAtividade, plano.FkPlano, fkAluno, plano.NomeAluno, plano.NumProcesso, msgErro, tipoLog, true, null, anoLetivoAplicar);
                        atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                    }
                }

                
                //ver se verificar grupos em caso de equivalências para poder aplicar novos planos em caso de limpesa de equivalências
                if(gruposPlanoAluno != null)
                {
                    // After the deletions, groups that still have other activities and a different
                    // final plan get that plan applied, so the remaining activities keep being
                    // billed.
                    foreach (GrupoPlanoAluno grupoPlanoAluno in gruposPlanoAluno[fkAluno].Where(g => g.IdsOutras.Count > 0 && g.PlanoAntes != g.PlanoDepois))
                    {
                        //alterar o plano
                        AtividadeExtraAlunosPlano atividade = grupoPlanoAluno.Infos.First();
                        try
                        {
                            Agenda agendaExistente = agendaService.GetAgenda(fkAluno, anoLetivoAplicar);
                            if (agendaExistente != null)
                            {                           

                                //in case of first use don't create again the instances
                                if(dicAlunosNIF == null)
                                {
                                    // Fiscal numbers are loaded once for every student in the
                                    // batch, and the service-access record with key 1 is fetched
                                    // alongside them.
                                    dicAlunosNIF = GetNifsAlunos(dicPlanosApagarPorAluno.Keys.ToList());

                                    dadosSTAFEndPointPublic = new AcessoAoServico(stringConn).Get(1);
                                }

                                //nif para aplicar
                                string nifAluno = dicAlunosNIF.ContainsKey(fkAluno) ? dicAlunosNIF[fkAluno] : "0";

                                //aplicar novo plano apenas para pagamentos em falta
                                DateTime dataInicio = atividade.DataFim ?? DateTime.Now;
                                // No agenda back means the plan does not exist: the change is an error.
                                if (agendaService.AplicarPlano(grupoPlanoAluno.PlanoDepois, fkAluno, anoLetivoAplicar, dataInicio, nifAluno, false, true, stringConn, utilizadorLog, dadosSTAFEndPointPublic) == null)
                                    throw new Exception("o plano não existe");
                                                               

                                // Writes one Alteracao log per other activity that moves to the
                                // new plan.
                                foreach (int fkAtividadeAlterar in grupoPlanoAluno.IdsOutras)
                                {
                                    string mensagemAlterarPlano = string.Format("Plano alterado de {0} para {1} - Processo:{2}", grupoPlanoAluno.NomePlanoAntes, grupoPlanoAluno.NomePlanoDepois, atividade.NumProcesso);
                                    LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, fkAtividadeAlterar, grupoPlanoAluno.PlanoDepois, fkAluno, atividade.NomeAluno, atividade.NumProcesso, mensagemAlterarPlano, TipoLogAtividadePlano.Tipo.Alteracao, false, null, anoLetivoAplicar);
                                    atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Same 8000-character cap as the other error messages.
                            string msgErro = string.Format("Erro ao alterar o plano {0} para {1} - Processo:{2}, {3}", grupoPlanoAluno.NomePlanoAntes, grupoPlanoAluno.NomePlanoDepois, atividade.NumProcesso, ex.Message);
                            if (msgErro.Length > 8000)
                                msgErro = msgErro.Substring(0, 8000);

                            lstErrosExecucao.Add(msgErro);

                            LogAtividadePlanoAgenda log = new LogAtividadePlanoAgenda(0, atividade.FkAtividade, grupoPlanoAluno.PlanoDepois, fkAluno, atividade.NomeAluno, atividade.NumProcesso, msgErro, TipoLogAtividadePlano.Tipo.Alteracao, true, null, anoLetivoAplicar);
                            atividadesExtraService.SaveLogAtividade(log, utilizadorLog);
                        }
                    }
                }

            }         

            //logs de erros de execução
            if (lstErrosExecucao.Count > 0)
                return APIAlunosResponse.FromError("Ocorreram alguns erros a retirar planos de faturação. Pode consultar mais tarde o LOG para identificar as causas");

            return APIAlunosResponse.FromOk();
        }
      
        #endregion


       
    }



}
