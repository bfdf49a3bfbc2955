/*
 * Builds per-employee permission sets by combining employees read with SQL from the users database
 * with permission rows kept through APIPermissoes. For each employee, PermissoesFuncionario
 * produces exactly one entry per TipoFuncionalidade value. It reuses a stored row when one matches
 * and otherwise adds a new one with Permite false, so callers always see the full set. The
 * employee list is made of users with a profile in application 3, minus user 5. Teachers are
 * removed unless they also hold the Pessoal Administrativo profile. Static helpers map user ids to
 * names or logins.
 */
using Faturacao.API.V2;
using Faturacao.ExternalServices.Domain;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Faturacao.Services
{
    public class PermissoesService
    {
        APIPermissoes APIPermissoes;
        API.V1.AcessoAoServico ApiAcesso;
        AcessoServico DadosAcesso;

        /// <summary>
        /// Connection to the users database, used by every instance SQL query except GetDocentes,
        /// which reads through CnnIdent.
        /// </summary>
        private string CnnUtilizadores;
        private string CnnIdent;

        public PermissoesService(string cnnIdent, string cnnUtilizadores)
        {
            CnnUtilizadores = cnnUtilizadores;
            CnnIdent = cnnIdent;
            APIPermissoes = new APIPermissoes(CnnIdent);
            ApiAcesso = new API.V1.AcessoAoServico(CnnIdent);
            // A missing access record is replaced by blank defaults, and a null WsUrl by an empty
            // string.
            DadosAcesso = ApiAcesso.Get(1);
            if (DadosAcesso == null)
                DadosAcesso = new ExternalServices.Domain.AcessoServico(0, "", "", "", false, false);
            if (DadosAcesso.WsUrl == null)
                DadosAcesso.WsUrl = "";
        }

        /// <summary>
        /// Loads all stored permissions in one call and filters them per employee in memory; the
        /// result is sorted by Nome.
        /// </summary>
        public List<FuncionarioPermissoes> GetAllPessoalConfiguracoes()
        {
            var permissoes = APIPermissoes.Get();
            // This is empty when CnnUtilizadores is blank, and the result is then an empty list.
            var funcionarios = GetFuncionarios();

            var confFuncionarios = new List<FuncionarioPermissoes>();
            foreach (var funcionario in funcionarios)
            {
                var funcionarioConf = new FuncionarioPermissoes
                {
                    FK_Funcionario = funcionario.PK_Funcionario,
                    Nome = funcionario.Nome,
                };

                // Only this employee's rows are passed on, and PermissoesFuncionario matches them
                // again by functionality.
                var permissoesFunc = permissoes.FindAll(x => x.FK_Func == funcionario.PK_Funcionario).ToList();
                funcionarioConf.Permissoes = PermissoesFuncionario(funcionario, permissoesFunc);
                confFuncionarios.Add(funcionarioConf);
            }

            return confFuncionarios.OrderBy(x=>x.Nome).ToList();
        }

        /// <summary>
        /// When the user is not found, GetFuncionario returns a new Funcionario, so the permissions
        /// are built for that empty object's id rather than for fkFuncionario.
        /// </summary>
        public FuncionarioPermissoes GetFuncionarioConfiguracoes(int fkFuncionario)
        {
            var permissoesDB = APIPermissoes.Get(fkFuncionario);
            var funcionario = GetFuncionario(fkFuncionario);
            var conf = new FuncionarioPermissoes
            {
                Nome = funcionario.Nome,
                FK_Funcionario = funcionario.PK_Funcionario   
            };
            conf.Permissoes = PermissoesFuncionario(funcionario, permissoesDB);
            return conf;
        }

        /// <summary>
        /// Each employee's list is saved through SaveAll and replaced by what SaveAll returns. The
        /// same list object passed in is returned, updated in place.
        /// </summary>
        public List<FuncionarioPermissoes> SetFuncionariosConfiguracoes(List<FuncionarioPermissoes> conf)
        {
            foreach (var funcionario in conf)
            {
                funcionario.Permissoes = APIPermissoes.SaveAll(funcionario.Permissoes);
            }

            return conf;
        }

        public void DeleteAll()
        {
            APIPermissoes.DeleteAll();
        }

        /// <summary>
        /// Walks every TipoFuncionalidade value, so the output has one entry per value in enum
        /// order, whatever is stored. Example: with three values and one stored row for the second,
        /// the result is a new denied entry, the stored row, then a new denied entry. Stored rows
        /// for values outside the enum are dropped.
        /// </summary>
        private List<PermissaoFuncionario> PermissoesFuncionario(Funcionario funcionario, List<PermissaoFuncionario> permissoesGuardadas)
        {
            var permissoesNew = new List<PermissaoFuncionario>();
            foreach (TipoFuncionalidade tipo in Enum.GetValues(typeof(TipoFuncionalidade)))
            {
                PermissaoFuncionario per;
                // A null list is treated as nothing stored, so every functionality is denied.
                if(permissoesGuardadas == null)
                {
                    per = new PermissaoFuncionario
                    {
                        FK_Func = funcionario.PK_Funcionario,
                        Funcionalidade = tipo,
                        Permite = false
                    };
                }
                else
                {
                    // Find returns the first match, so duplicate stored rows for one functionality
                    // collapse to one.
                    per = permissoesGuardadas.Find(x => x.FK_Func == funcionario.PK_Funcionario && x.Funcionalidade == tipo);
                    if (per == null)
                    {
                        per = new PermissaoFuncionario
                        {
                            FK_Func = funcionario.PK_Funcionario,
                            Funcionalidade = tipo,
                            Permite = false
                        };
                    }
                }
                permissoesNew.Add(per);
            }
            return permissoesNew;
        }

        /// <summary>
        /// Maps user id to name for the given ids, querying through QInBatched with the IN list it
        /// builds. A blank connection string returns an empty map without querying.
        /// </summary>
        public static Dictionary<string, string> GetUtilizadores(IEnumerable<string> idsUtilizadores, string conUsers)
        {
            Dictionary<string, string> utilizadores = new Dictionary<string, string>();

            if (string.IsNullOrWhiteSpace(conUsers))
                return utilizadores;

            // The inner joins leave out ids with no name or no profile row, so those ids are
            // absent from the map.
            DataTable dt = Faturacao.Helpers.Utils.QInBatched(conUsers, idsUtilizadores, inParam => $@"select distinct u.PK_Utilizador , nu.Nome
                         from utilizador u
	                        inner join NomesUtilizadores nu on nu.FK_Utilizador = u.PK_Utilizador
	                        inner join UtilizadorNoPerfil unp on unp.FK_Utilizador = u.PK_Utilizador
	                        inner join PerfilDaAplicacao pda on pda.PK_PerfilDaAplicacao = unp.FK_PerfilDaAplicacao
	                        inner join Aplicacao app on app.PK_Aplicacao = pda.FK_Aplicacao
                        where PK_Utilizador  in {inParam.SqlIn}
                        order by nu.Nome", 2000);

            foreach (DataRow dr in dt.Rows)
            {
                // A user with several name rows keeps the last one read, which within a batch is
                // the last in Nome order.
                utilizadores[dr.Try("PK_Utilizador")] = dr.Try("Nome");
            }

            return utilizadores;
        }

        /// <summary>
        /// Same pattern as GetUtilizadores, but Login is read straight from utilizador with no
        /// profile joins, so any listed id with a user row is returned.
        /// </summary>
        public static Dictionary<string, string> GetLogin(IEnumerable<string> idsUtilizadores, string conUsers)
        {
            Dictionary<string, string> login = new Dictionary<string, string>();

            if (string.IsNullOrWhiteSpace(conUsers))
                return login;

            DataTable dt = Faturacao.Helpers.Utils.QInBatched(conUsers, idsUtilizadores, inParam => $@"select distinct u.PK_Utilizador , Login
                         from utilizador u
	                         where PK_Utilizador  in {inParam.SqlIn}", 2000);

            foreach (DataRow dr in dt.Rows)
            {
                login[dr.Try("PK_Utilizador")] = dr.Try("Login");
            }

            return login;
        }

        private HashSet<int> GetIdsUtilzPerfilPessoalAdministrativo()
        {
            // Ids of users holding the Pessoal Administrativo profile in application 3.
            var QR = $@" select FK_Utilizador from UtilizadorNoPerfil
                inner join PerfilDaAplicacao on FK_PerfilDaAplicacao=PK_PerfilDaAplicacao
                where FK_Aplicacao=3 and nome='Pessoal Administrativo'";
            DataTable dt = SQL.Q(CnnUtilizadores, QR, SQL.EmptyParam);
            return new HashSet<int>(dt.ColumnAsList<int>("FK_Utilizador"));
        }

        /// <summary>
        /// Produces the employees shown in the permission screens; each call runs three queries
        /// over two connections.
        /// </summary>
        private List<Funcionario> GetFuncionarios()
        {
            // Without a users connection no query runs and the list is empty.
            if (string.IsNullOrWhiteSpace(CnnUtilizadores))
                return new List<Funcionario>();

            var IdDocentes = new HashSet<int>(GetDocentes());
            var UtilzPerfilPessoalAdministrativo = GetIdsUtilzPerfilPessoalAdministrativo();

            // Returns one row per user, name and profile, so a user with two profiles appears
            // twice. User 5 is excluded.
            string QR = @"select distinct u.PK_Utilizador AS 'PK_Funcionario', nu.Nome,pda.Nome AS NomePerfil
                         from utilizador u 
	                        inner join NomesUtilizadores nu on nu.FK_Utilizador = u.PK_Utilizador
	                        inner join UtilizadorNoPerfil unp on unp.FK_Utilizador = u.PK_Utilizador
	                        inner join PerfilDaAplicacao pda on pda.PK_PerfilDaAplicacao = unp.FK_PerfilDaAplicacao
	                        inner join Aplicacao app on app.PK_Aplicacao = pda.FK_Aplicacao
                            where app.PK_Aplicacao = 3 and PK_Utilizador <> 5
                         order by nu.Nome";
            DataTable dt = SQL.Q(CnnUtilizadores, QR, SQL.EmptyParam);
            var lst = new List<Funcionario>();
            var existing = new HashSet<string>();
            // Users with a Docente profile in any of their rows.
            var IdsPerfilDocente = new HashSet<int>(dt.Rows.Cast<DataRow>().Where(r => r.Try("NomePerfil", "").Contains("Docente")).Select(r => r.Try("PK_Funcionario", 0)));
            foreach (DataRow dr in dt.Rows)
            {
                var fkFunc = dr.Try("PK_Funcionario", 0);
                var nome = dr.Try("Nome");

                // The id-plus-name key keeps only the first row of each pair. Example: user 7 with
                // profiles A and B gives one Funcionario, but a user with two names gives two.
                var key = fkFunc + "#" + nome;
                if (existing.Contains(key))
                    continue;

                // Teachers, found by a Docente profile in any row or by a teacher link, are dropped
                // unless they also hold the administrative profile.
                if (IdsPerfilDocente.Contains(fkFunc) || IdDocentes.Contains(fkFunc))
                {
                    if (!UtilzPerfilPessoalAdministrativo.Contains(fkFunc))
                        continue;
                }

                var item = new Funcionario();
                item.PK_Funcionario = fkFunc;
                item.Nome = nome;
                lst.Add(item);
                existing.Add(key);
            }
            return lst;
        }

        /// <summary>
        /// Uses the same filters as the employee list, including the exclusion of user 5, but not
        /// the teacher rule. No match returns a new Funcionario.
        /// </summary>
        public Funcionario GetFuncionario(int FK_Funcionario)
        {
            string QR = $@"select distinct u.PK_Utilizador, nu.Nome, u.Email
                    from utilizador u 
	                inner join NomesUtilizadores nu on nu.FK_Utilizador = u.PK_Utilizador
	                inner join UtilizadorNoPerfil unp on unp.FK_Utilizador = u.PK_Utilizador
	                inner join PerfilDaAplicacao pda on pda.PK_PerfilDaAplicacao = unp.FK_PerfilDaAplicacao
	                inner join Aplicacao app on app.PK_Aplicacao = pda.FK_Aplicacao
                    where app.PK_Aplicacao = 3 and PK_Utilizador <> 5
                        AND u.PK_Utilizador = {FK_Funcionario}
                order by nu.Nome";
            DataTable dt = SQL.Q(CnnUtilizadores, QR, SQL.EmptyParam);
            if (dt.Rows.Count == 0)
                return new Funcionario();

            // Only the first row is read; with several rows, the order by Nome decides which name
            // and email are kept.
            DataRow dr = dt.Rows[0];
            var item = new Funcionario();
            item.PK_Funcionario = dr.Try("PK_Utilizador", 0);
            item.Nome = dr.Try("Nome", "");
            item.Email = dr.Try("Email", "");
            return item;
        }
        /// <summary>
        /// Same as GetFuncionario except that user 5 is not excluded.
        /// </summary>
        public Funcionario GetUtilizador(int FK_Funcionario)
        {
            string QR = $@"select distinct u.PK_Utilizador, nu.Nome, u.Email
                    from utilizador u 
	                inner join NomesUtilizadores nu on nu.FK_Utilizador = u.PK_Utilizador
	                inner join UtilizadorNoPerfil unp on unp.FK_Utilizador = u.PK_Utilizador
	                inner join PerfilDaAplicacao pda on pda.PK_PerfilDaAplicacao = unp.FK_PerfilDaAplicacao
	                inner join Aplicacao app on app.PK_Aplicacao = pda.FK_Aplicacao
                    where app.PK_Aplicacao = 3
                        AND u.PK_Utilizador = {FK_Funcionario}
                order by nu.Nome";
            DataTable dt = SQL.Q(CnnUtilizadores, QR, SQL.EmptyParam);
            if (dt.Rows.Count == 0)
                return new Funcionario();

            DataRow dr = dt.Rows[0];
            var item = new Funcionario();
            item.PK_Funcionario = dr.Try("PK_Utilizador", 0);
            item.Nome = dr.Try("Nome", "");
            item.Email = dr.Try("Email", "");
            return item;
        }

        private List<int> GetDocentes()
        {
            // Reads teacher-linked user ids through CnnIdent rather than the users connection, so
            // GetFuncionarios matches the two sources in memory by id.
            string QR = @" select distinct FK_Utilizador
	                      from D_LigacaoUtilizadorProfessor up 
		                    inner join D_Professor p on p.PK_Professor = up.FK_Professor";
            DataTable dt = SQL.Q(CnnIdent, QR, SQL.EmptyParam);
            return dt.Distinct("FK_Utilizador").ToList();
        }

        //verifica se ha configurações de permissões salvas na BD
        public bool TemPermisssoesConfiguradas()
        {
            return APIPermissoes.HaConfiguracoesGuardadas();
        }

    }
}
