using Faturacao.DAL;

namespace Faturacao.API
{
    /// <summary>
    /// Base das APIs guardadas no repositório de documentos
    /// </summary>
    public class API
    {
        protected DB DB;

        public API(string identCnn)
        {
            DB = new DB(identCnn);
        }
    }
}
