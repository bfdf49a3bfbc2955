using SisoDb;

namespace Faturacao.DAL
{
    /// <summary>
    /// O repositório de documentos de uma escola
    /// </summary>
    public class DB
    {
        private readonly SisoDatabase Database;

        public DB(string identCnn)
        {
            InovarMais.Core.SQL.Prepara();
            Database = new SisoDatabase(identCnn);
        }

        public ISession GetSession()
        {
            return Database.BeginSession();
        }
    }
}
