/*
 * Exercises the permissions service over a base seeded with two applications, their profiles, six
 * users and one user-to-teacher link. The first test follows permission records from the staff
 * list through saving one change, reading it back and deleting them all. The second covers the
 * static name and login lookups by id, including an id list larger than one batch, and the
 * single-user lookups.
 */
using System.Collections.Generic;
using System.Linq;
using Faturacao.Services;
using InovarMais.Core;
using Xunit;

namespace Faturacao.Tests
{
    public class PermissoesTests
    {
        /// <summary>
        /// Users 6 and 7 have the teacher profile 3, and user 8 is linked to teacher 20. User 9
        /// only has a profile of the other application. Users 4, 5 and 8 have profile 1.
        /// </summary>
        private static string BaseComUtilizadores()
        {
            string cnn = BaseDados.Nova();
            SQL.X(cnn, @"INSERT INTO Aplicacao VALUES (3, 'Faturacao'), (4, 'InovarAlunos');
                INSERT INTO PerfilDaAplicacao VALUES (1, 3, 'Secretaria'), (2, 3, 'Pessoal Administrativo'), (3, 3, 'Docente'), (4, 4, 'Secretaria');
                INSERT INTO utilizador VALUES (4, 'ana', 'ana@escola.pt'), (5, 'admin', ''), (6, 'rui', ''), (7, 'eva', ''), (8, 'luis', ''), (9, 'rita', '');
                INSERT INTO NomesUtilizadores VALUES (4, 'Ana'), (5, 'Admin'), (6, 'Rui'), (7, 'Eva'), (8, 'Luis'), (9, 'Rita');
                INSERT INTO UtilizadorNoPerfil VALUES (4, 1), (5, 1), (6, 3), (7, 3), (7, 2), (8, 1), (9, 4);
                INSERT INTO D_Professor VALUES (20);
                INSERT INTO D_LigacaoUtilizadorProfessor VALUES (8, 20);");
            return cnn;
        }

        [Fact]
        public void Permissoes_PessoalComPermissoesGuardaEApaga()
        {
            string cnn = BaseComUtilizadores();
            var srv = new PermissoesService(cnn, cnn);
            Assert.False(srv.TemPermisssoesConfiguradas());

            var pessoal = srv.GetAllPessoalConfiguracoes();
            // docentes (pelo perfil ou pela ligação ao professor) só com o perfil administrativo; o utilizador 5 nunca
            Assert.Equal(new[] { "Ana", "Eva" }, pessoal.Select(x => x.Nome));
            // Every staff member starts with one permission, not granted.
            Assert.All(pessoal, p => Assert.False(p.Permissoes.Single().Permite));

            // Grants the permission to the first member listed, user 4. After saving, only that
            // member reads back as allowed and the second stays refused.
            pessoal[0].Permissoes[0].Permite = true;
            srv.SetFuncionariosConfiguracoes(pessoal);
            Assert.True(srv.TemPermisssoesConfiguradas());
            Assert.True(srv.GetFuncionarioConfiguracoes(4).Permissoes.Single().Permite);
            Assert.False(srv.GetAllPessoalConfiguracoes()[1].Permissoes.Single().Permite);

            srv.DeleteAll();
            Assert.False(srv.TemPermisssoesConfiguradas());
            // With an empty second connection string, the staff list comes back empty.
            Assert.Empty(new PermissoesService(cnn, "").GetAllPessoalConfiguracoes());
        }

        [Fact]
        public void Permissoes_NomesLoginsFuncionarioEUtilizador()
        {
            string cnn = BaseComUtilizadores();
            var ids = new List<string> { "4", "6" };
            Assert.Equal(new Dictionary<string, string> { { "4", "Ana" }, { "6", "Rui" } }, PermissoesService.GetUtilizadores(ids, cnn));
            Assert.Equal("ana", PermissoesService.GetLogin(ids, cnn)["4"]);
            // An empty connection string yields an empty login map rather than an error.
            Assert.Empty(PermissoesService.GetLogin(ids, ""));
            // por lotes de 2000 ids, com as linhas de todos os lotes
            SQL.X(cnn, "INSERT INTO utilizador VALUES (2100, 'zeca', ''); INSERT INTO NomesUtilizadores VALUES (2100, 'Zeca'); INSERT INTO UtilizadorNoPerfil VALUES (2100, 1);");
            // Ids 1 to 2500 fill a first batch up to 2000 and a second one that holds 2100. The
            // name of user 2100 is present only if the second batch's rows are read.
            var muitos = Enumerable.Range(1, 2500).Select(x => x.ToString()).ToList();
            var nomes = PermissoesService.GetUtilizadores(muitos, cnn);
            Assert.Equal("Ana", nomes["4"]);
            Assert.Equal("Zeca", nomes["2100"]);

            var srv = new PermissoesService(cnn, cnn);
            Assert.Equal("ana@escola.pt", srv.GetFuncionario(4).Email);
            // User 5 has no staff record, so a default with key 0 comes back. User 9, whose only
            // profile belongs to the other application, gets the same from GetUtilizador.
            Assert.Equal(0, srv.GetFuncionario(5).PK_Funcionario);
            Assert.Equal("Admin", srv.GetUtilizador(5).Nome);
            Assert.Equal(0, srv.GetUtilizador(9).PK_Funcionario);
        }
    }
}
