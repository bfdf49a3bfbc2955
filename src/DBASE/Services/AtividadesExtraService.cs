/*
 * Reads and writes the extra-activity data of the school year: per-student activity assignments in
 * the agenda, the log of activity changes, which plan each activity is tied to, and the repetition
 * rules of each plan. Writes go through the inherited Save, Get and Delete helpers with the acting
 * user's name. Queries open a short-lived connection per call, either through OrmLite expressions
 * or, for activity names and years, through raw SQL on the AtividadeExtra table.
 * GetAtividadesAssociadasPlano merges activity names with plan configurations. The
 * SaveConfAtividadePlano overloads and SavePlanoAtividadesRepeticoes first look for an existing
 * row by its natural key and update it before they insert a new one.
 */
using Faturacao.Helpers;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using ServiceStack.OrmLite;
using SisoDb;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Faturacao.DBASE.Models;
using Faturacao.DTOs;
using Faturacao.API.V1;

namespace Faturacao.DBASE.Services
{
    public class AtividadesExtraService : BaseService
    {
        public AtividadePlanoAgenda SaveAtividade(AtividadePlanoAgenda info, string utilizador)
        {
            return Save(info, utilizador);
        }

        /// <summary>
        /// Retira a atividade ao aluno: as ligações ficam marcadas como apagadas
        /// </summary>
        public void DeleteAtividade(int fkAluno, int fkAtividade, string utilizador)
        {
            // Soft delete: every agenda row of this student and activity is marked, whatever its
            // school year, and the rows stay in the table. Readers such as
            // GetAtividadesAplicadasPorAluno skip them through the Deleted filter.
            using (IDbConnection conn = DBFactory.Open())
                conn.UpdateOnly(new AtividadePlanoAgenda { Deleted = true, DeletedBy = utilizador, DeletedOn = DateTime.Now },
                    x => new { x.Deleted, x.DeletedBy, x.DeletedOn }, x => x.FkAluno == fkAluno && x.FkAtividade == fkAtividade);
        }

        public AtividadePlanoAgenda GetAtividade(int id)
        {
            return Get<AtividadePlanoAgenda>(id: id);

        }

        public LogAtividadePlanoAgenda SaveLogAtividade(LogAtividadePlanoAgenda info, string utilizador)
        {
            return Save(info, utilizador);
        }

        /// <summary>
        /// Devolver logs de atividades extra criados entre as datas indicadas, filtrados por tipo (0 = todos)
        /// </summary>
        /// <returns></returns>
        public List<LogAtividadePlanoAgenda> GetLogsAtividade(DateTime de, DateTime ate, int tipo)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                // The range covers whole days: de is cut to midnight, and the end is the midnight
                // after ate, used as an exclusive bound. So a call with ate on day 7 at 15:00
                // still takes logs created at 23:59 on day 7 and none from day 8.
                var dataInicio = de.Date;
                var fim = ate.Date.AddDays(1);

                // tipo 0 turns off the type filter, soft-deleted logs are left out, and the newest
                // logs come first.
                var query = conn.Where<LogAtividadePlanoAgenda>(x => x.CreatedOn >= dataInicio && x.CreatedOn < fim && !x.Deleted && (tipo == 0 || x.Tipo == tipo));
                return query.OrderByDescending(x => x.CreatedOn).ToList();
            }
        }

        /// <summary>
        /// Devolver logs ativdades extra em que alteração foi aplicada de alguma forma no plano: Substiuiçao de Atividade por Nova Atividade
        /// Nova Atividade por Nova Atividade
        /// Remover Atividade
        /// </summary>
        /// <param name="anoLetivo"></param>
        /// <returns></returns>
        public List<LogAtividadePlanoAgenda> GetLogsAtividadeTipoRemovido(int anoLetivo)
        {

            const int tipo = (int)TipoLogAtividadePlano.Tipo.Remocao;
            using (IDbConnection conn = DBFactory.Open())
            {
                // Only removal logs that were applied (DataAplicacao set), did not end in error
                // and belong to the given school year are returned.
                var query = conn.Where<LogAtividadePlanoAgenda>(x => x.DataAplicacao != null && !x.Deleted && x.Tipo == tipo && x.AnoLetivo == anoLetivo && x.Erro == false);
                return query.OrderByDescending(x => x.CreatedOn).ToList();
            }
        }

        #region conf atividades plano

        public List<ConfigAtividadePlano> GetConfAtividadesPlano(int anoletivo)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                return conn.Where<ConfigAtividadePlano>(x => x.AnoLetivo == anoletivo);
            }

        }

        /// <summary>
        /// Retornar dict para mais fácilidade associar a idAtividade a bd
        /// </summary>
        /// <param name="anoletivo"></param>
        /// <returns></returns>
        public Dictionary<int, ConfigAtividadePlano> GetDictIdAtividadeConfPlano(int anoletivo)
        {
            var dict = new Dictionary<int, ConfigAtividadePlano>();
            var list = GetConfAtividadesPlano(anoletivo);

            foreach (var i in list)
            {
                // Rows with FkAtividade 0 hold no activity and are skipped; if two rows share an
                // activity, the later one in the list overwrites the earlier.
                if (i.FkAtividade == 0) continue;
                dict[i.FkAtividade] = i;
            }

            return dict;
        }

        //Utilizar para apresentar no componente de atividades na interface
        public Dictionary<int, string> GetDictAtividades(int anoLetivo)
        {
            var dict = new Dictionary<int, string>();

            // Only rows with tipo 1 count as activities here; the overload taking ids and
            // GetAnosLetivosAtividades use the same filter.
            var query = "SELECT Id, Nome FROM AtividadeExtra WHERE AnoLetivo=@anoLetivo AND tipo=1";

            var dt = SQL.Q(DBFactory.ConnectionString, query, SQL.Parameter("anoLetivo", anoLetivo));

            foreach (DataRow dr in dt.Rows)
            {
                var id = dr.Try<int>("Id", 0);
                var nome = dr.Try<string>("Nome", "");
                // Assignment is used rather than Add, so a repeated Id keeps the last name read
                // instead of throwing.
                dict[id] = nome;
            }

            return dict;
        }

        //Utilizar para retornar o dict de todas as atividades, sem filtrar anoletivo
        public Dictionary<int, string> GetDictAtividades(List<int> idsAtividades)
        {
            var dict = new Dictionary<int, string>();

            // A null or empty list returns an empty dictionary without querying, so no IN clause
            // is built from an empty set.
            if (idsAtividades == null || idsAtividades.Count == 0)
                return dict;

            var query = "SELECT Id, Nome FROM AtividadeExtra WHERE tipo=1 AND Id IN " + Utils.BuildIN(idsAtividades);

            var dt = SQL.Q(DBFactory.ConnectionString, query, SQL.EmptyParam);

            foreach (DataRow dr in dt.Rows)
            {
                var id = dr.Try<int>("Id", 0);
                var nome = dr.Try<string>("Nome", "");
                dict[id] = nome;
            }



            return dict;
        }

        public List<int> GetAnosLetivosAtividades(List<int> idsAtividades)
        {
            List<int> anosLetivos = new List<int>();

            // Same guard as GetDictAtividades: no ids means an empty list and no query.
            if (idsAtividades == null || idsAtividades.Count == 0)
                return anosLetivos;

            var query = "SELECT DISTINCT AnoLetivo FROM AtividadeExtra WHERE tipo=1 AND Id IN " + Utils.BuildIN(idsAtividades);

            var dt = SQL.Q(DBFactory.ConnectionString, query, SQL.EmptyParam);

            // DISTINCT makes each school year appear once, so ids of two activities from the same
            // year give a single entry.
            return dt.ColumnAsList<int>(column: "AnoLetivo");
        }

        /// <summary>
        ///Devolver atividades definidas para plano, lista completa mesmo que plano seja vazio ou invalido
        ///Devolver atividades na interface com associação ao respetivo plano caso conf esteja definida, caso contrario associar atividade sem plano , plano 0
        /// </summary>
        /// <param name="anoLetivo"></param>
        /// <returns></returns>
        public List<AtividadeExtraPlano> GetAtividadesAssociadasPlano(int anoLetivo)
        {
            var lstAtividadesPlano = new List<AtividadeExtraPlano>();
            var dictAtividades = GetDictAtividades(anoLetivo);
            var list = GetConfAtividadesPlano(anoLetivo);
            var hs = new HashSet<int>();

            // First pass: each configured activity is listed with the plan from its configuration.
            // The name is empty when the activity is not among this year's tipo 1 activities, and
            // a duplicate configuration for one activity yields a duplicate entry.
            foreach (var i in list)
            {
                if (i.FkAtividade == 0) continue;
                var nomeAtividade = "";
                if (dictAtividades.ContainsKey(i.FkAtividade))
                {
                    nomeAtividade = dictAtividades[i.FkAtividade];
                }

                lstAtividadesPlano.Add(new AtividadeExtraPlano(i.FkAtividade, i.FkPlano, nomeAtividade));
                hs.Add(i.FkAtividade);
            }

            // Second pass: activities of the year with no configuration row are added with plan 0,
            // so configurations {5 → plan 2} and activities {5, 7} give (5, 2) and (7, 0).
            foreach (var i in dictAtividades.Keys)
            {
                if (hs.Contains(i)) continue;

                var nomeAtividade = dictAtividades[i];
                lstAtividadesPlano.Add(new AtividadeExtraPlano(i, 0, nomeAtividade));
            }

            return lstAtividadesPlano;
        }

        public ConfigAtividadePlano GetConfAtividadesPlano(int anoletivo, int fkAtividade)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                return conn.FirstOrDefault<ConfigAtividadePlano>(x => x.AnoLetivo == anoletivo && x.FkAtividade == fkAtividade);
            }

        }

        public ConfigAtividadePlano SaveConfAtividadePlano(int anoLetivo, AtividadeExtraPlano info, string utilizador)
        {
            // The row is keyed on school year and activity: an existing row only gets its FkPlano
            // replaced, otherwise a new row with id 0 is built and saved.
            var conf = GetConfAtividadesPlano(anoLetivo, info.FkAtividade);

            if (conf != null)
            {
                conf.FkPlano = info.FkPlano;
                conf = Save(conf, utilizador);
                return conf;
            }

            conf = new ConfigAtividadePlano(0, info.FkAtividade, info.FkPlano, anoLetivo);
            return Save(conf, utilizador);
        }

        public void SaveConfAtividadePlano(int anoLetivo, List<AtividadeExtraPlano> lstInfo, string utilizador)
        {
            // Each item is handled by its own call, with its own lookup and save.
            foreach (var i in lstInfo)
            {
                SaveConfAtividadePlano(anoLetivo, i, utilizador);
            }
        }

        public List<PlanoAtividadesRepeticoes> GetPlanoAtividadesRepeticoes(int fkPlano)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                return conn.Where<PlanoAtividadesRepeticoes>(x => x.FkPlano == fkPlano);
            }
        }

        /// <summary>
        /// As regras de repetições de cada um dos planos dados
        /// </summary>
        public Dictionary<int, List<PlanoAtividadesRepeticoes>> GetDictIdPlanoAtividadesRepeticoes(List<int> fkPlanos)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                // Plans with no repetition rules get no key in the result, so callers must check
                // for the key before indexing.
                var query = conn.Where<PlanoAtividadesRepeticoes>(x => fkPlanos.Contains(x.FkPlano));
                return query.GroupBy(x => x.FkPlano).ToDictionary(g => g.Key, g => g.ToList());
            }
        }

        /// <summary>
        /// As atividades do ano letivo já aplicadas (com o seu plano) na agenda de cada aluno
        /// </summary>
        public Dictionary<int, HashSet<int>> GetAtividadesAplicadasPorAluno(List<int> idsAlunos, int anoLetivo)
        {
            // The year's activity ids come from GetDictAtividades, so only tipo 1 activities of
            // anoLetivo are counted. Students with no matching non-deleted row are absent from the
            // result.
            var atividadesAno = GetDictAtividades(anoLetivo);
            using (IDbConnection conn = DBFactory.Open())
            {
                var query = conn.Where<AtividadePlanoAgenda>(x => !x.Deleted && idsAlunos.Contains(x.FkAluno) && atividadesAno.ContainsKey(x.FkAtividade));
                return query.GroupBy(x => x.FkAluno).ToDictionary(g => g.Key, g => new HashSet<int>(g.Select(x => x.FkAtividade)));
            }
        }

        public bool DeletePlanoAtividadesRepeticoes(int id)
        {
            return Delete<PlanoAtividadesRepeticoes>(id);
        }

        public PlanoAtividadesRepeticoes GetPlanoAtividadesRepeticoes(int fkPlano, int numRepeticoes)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                return conn.FirstOrDefault<PlanoAtividadesRepeticoes>(x => x.FkPlano == fkPlano && x.NumRepeticoes == numRepeticoes);
            }
        }

        public PlanoAtividadesRepeticoes SavePlanoAtividadesRepeticoes(PlanoAtividadesRepeticoes info, string utilizador)
        {
            // The row is keyed on plan and repetition count: when a row exists, only its
            // FkPlanoRepeticao is taken from info and the rest of info is not saved.
            var conf = GetPlanoAtividadesRepeticoes(info.FkPlano, info.NumRepeticoes);

            if (conf != null)
            {
                conf.FkPlanoRepeticao = info.FkPlanoRepeticao;
                return Save(conf, utilizador);
            }

            return Save(info, utilizador);
        }

        public bool ExisteAtividadesSemPlano(int anoletivo)
        {
            using (IDbConnection conn = DBFactory.Open())
            {
                // Only configuration rows saved with plan 0 are checked. Activities with no
                // configuration row at all, which GetAtividadesAssociadasPlano reports as plan 0,
                // are not detected here.
                var query = conn.FirstOrDefault<ConfigAtividadePlano>(x => x.AnoLetivo == anoletivo && x.FkPlano == 0);
                return query != null;
            }
        }

        #endregion


    }
}
