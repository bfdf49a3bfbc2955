/*
 * Keeps the permissions of staff members over invoicing features as PermissaoFuncionario records.
 * They can be read in full or per staff member, and saved or cleared in bulk.
 */
using System.Collections.Generic;
using Faturacao.ExternalServices.Domain;
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// Permissões dos funcionários nas funcionalidades da faturação
    /// </summary>
    public class APIPermissoes : API
    {
        public APIPermissoes(string identCnn) : base(identCnn) { }

        public List<PermissaoFuncionario> Get()
        {
            using (ISession session = DB.GetSession())
                return session.Query<PermissaoFuncionario>().ToList();
        }

        /// <summary>
        /// Filters on FK_Func, giving only that staff member's permissions; the list is empty when
        /// there are none.
        /// </summary>
        public List<PermissaoFuncionario> Get(int fkFuncionario)
        {
            using (ISession session = DB.GetSession())
                return session.Query<PermissaoFuncionario>().Where(x => x.FK_Func == fkFuncionario).ToList();
        }

        public List<PermissaoFuncionario> SaveAll(List<PermissaoFuncionario> permissoes)
        {
            using (ISession session = DB.GetSession())
            {
                // All records go through one session. Each is updated if its Id exists, otherwise
                // inserted, and the same list is returned.
                foreach (var p in permissoes)
                {
                    if (session.Exists<PermissaoFuncionario>(p.Id)) session.Update(p);
                    else session.Insert(p);
                }
            }
            return permissoes;
        }

        public void DeleteAll()
        {
            using (ISession session = DB.GetSession())
            {
                // ToList reads every record before the first delete, so the loop never walks a
                // live query while rows are being removed.
                foreach (var p in session.Query<PermissaoFuncionario>().ToList())
                    session.DeleteById<PermissaoFuncionario>(p.Id);
            }
        }

        /// <summary>
        /// True when at least one permission record exists, which tells whether permissions were
        /// ever saved.
        /// </summary>
        public bool HaConfiguracoesGuardadas()
        {
            using (ISession session = DB.GetSession())
                return session.Query<PermissaoFuncionario>().Any();
        }
    }
}
