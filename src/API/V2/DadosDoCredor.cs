/*
 * Reads the school's creditor data for direct-debit collection: the creditor identifiers and the
 * bank account a SEPA file carries.
 */
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// A escola como credor das cobranças por débito direto
    /// </summary>
    public class DadosCredor
    {
        public int Id { get; set; }
        public string IdCredor { get; set; }
        public string NomeCredor { get; set; }
        public string IBAN { get; set; }
        public string BIC { get; set; }
        public string NumSEPA { get; set; }
    }

    public class DadosDoCredor : API
    {
        public DadosDoCredor(string cnnIdent) : base(cnnIdent) { }

        /// <summary>
        /// Looks the creditor record up by Id in the session store.
        /// </summary>
        public DadosCredor Get(int id)
        {
            using (ISession session = DB.GetSession())
                return session.GetById<DadosCredor>(id);
        }
    }
}
