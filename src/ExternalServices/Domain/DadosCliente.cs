/*
 * A customer record in the invoicing service, with identifiers, address, contact, currency and
 * process number.
 */
namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Cliente no sistema de faturação
    /// </summary>
    public class DadosCliente
    {
        public string CodEntidade { get; set; }
        public string Nome { get; set; }
        public string Nif { get; set; }
        public string NIFFaturacao { get; set; }
        public string Morada { get; set; }
        public string Localidade { get; set; }
        public string CodPostal { get; set; }
        public string Email { get; set; }
        public string Country { get; set; }
        public string Moeda { get; set; }
        public string NumProcesso { get; set; }
        public int IdResponsavel { get; set; }

        public DadosCliente()
        {
        }

        public DadosCliente Copia()
        {
            // A shallow copy is enough here: every field is a string or an int, so the copy shares
            // nothing that can change.
            return (DadosCliente)MemberwiseClone();
        }
    }
}
