using System;
using System.Collections.Generic;
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// Autorização de débito direto (mandato SEPA) dada por um cliente
    /// </summary>
    public class Mandatos
    {
        public int Id { get; set; }
        public string NIF { get; set; }
        public string NomeCliente { get; set; }
        public string IBAN { get; set; }
        public string BIC { get; set; }
        public string NumAutorizacao { get; set; }
        public DateTime DataAutorizacao { get; set; }
        public bool Ativo { get; set; }

        /// <summary>
        /// O nº de autorização com que o mandato vai no ficheiro; "" quando não o tem
        /// </summary>
        public string GetMandatoStr()
        {
            return (NumAutorizacao ?? "").Trim();
        }
    }

    public class MandatosCliente : API
    {
        public MandatosCliente(string cnnIdent) : base(cnnIdent) { }

        public List<Mandatos> GetAtivos()
        {
            using (ISession session = DB.GetSession())
                return session.Query<Mandatos>().Where(x => x.Ativo).ToList();
        }
    }
}
