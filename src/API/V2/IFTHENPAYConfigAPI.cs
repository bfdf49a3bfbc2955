/*
 * Reads and writes IFTHENPAY settings through sessions from the base class's DB. Save inserts or
 * updates the record, then returns Get's result.
 */
using Faturacao.DAL;
using SisoDb;

namespace Faturacao.API.V2
{
    public class IFTHENPAYConfigAPI : API
    {
        string CnnStr;
        public IFTHENPAYConfigAPI(string identCnn) : base(identCnn) { CnnStr = identCnn; }


        /* GERAL */
        public IFTHENPAYConfig Save(IFTHENPAYConfig Dados)
        {
            using (ISession session = DB.GetSession())
            {
                // An existing Id updates that record; any other Id inserts a new one.
                if (session.Exists<IFTHENPAYConfig>(Dados.Id)) session.Update(Dados);
                else session.Insert(Dados);
            }
            // Get returns the first stored record, which can differ from Dados if several exist.
            return Get();
        }

        public IFTHENPAYConfig Get()
        {
            using (ISession session = DB.GetSession())
                return session.Query<IFTHENPAYConfig>().FirstOrDefault();
        }
    }
}
