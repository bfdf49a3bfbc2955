using Faturacao.Classes;
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// Registo das ações dos utilizadores na faturação
    /// </summary>
    public class APIFacLog : API
    {
        public APIFacLog(string identCnn) : base(identCnn) { }

        public FacLog Save(FacLog log)
        {
            using (ISession session = DB.GetSession())
                session.Insert(log);
            return log;
        }
    }
}
