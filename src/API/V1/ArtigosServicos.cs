/*
 * Reads the product catalogue (Artigos) from the session store. It returns a list, a single item,
 * or dictionaries keyed by reference or by Id.
 */
using System.Collections.Generic;
using System.Linq;
using Faturacao.Classes;
using SisoDb;

namespace Faturacao.API.V1
{
    /// <summary>
    /// Catálogo de produtos
    /// </summary>
    public class ArtigosServicos : API
    {
        public ArtigosServicos(string identCnn) : base(identCnn) { }

        public List<Artigos> Get(bool incluirAnulados)
        {
            // With incluirAnulados true the filter passes every item; false keeps only those not
            // marked Anulado.
            using (ISession session = DB.GetSession())
                return session.Query<Artigos>().Where(x => incluirAnulados || !x.Anulado).ToList();
        }

        public Artigos Get(int id)
        {
            using (ISession session = DB.GetSession())
                return session.GetById<Artigos>(id);
        }

        public Dictionary<string, Artigos> GetDcArtigosReferencia()
        {
            var res = new Dictionary<string, Artigos>();
            // Annulled items are included. When two items share a Referencia, the later one in the
            // list overwrites the earlier.
            foreach (var a in Get(true))
                res[a.Referencia] = a;
            return res;
        }

        public Dictionary<int, Artigos> GetDictIdProdutos(List<int> idsProdutos)
        {
            // Ids with no matching item are simply missing from the dictionary.
            using (ISession session = DB.GetSession())
                return session.Query<Artigos>().Where(x => idsProdutos.Contains(x.Id)).ToList().ToDictionary(x => x.Id);
        }
    }
}
