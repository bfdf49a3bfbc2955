/*
 * Wraps one CAE code. The empty constructor sets it to an empty string, not null.
 */
namespace Faturacao.ExternalServices.Domain.SAGE
{
    public class InfoCAE
    {
        public string Cae { get; set; }

        public InfoCAE()
        {
            Cae = "";
        }

        public InfoCAE(string cae)
        {
            Cae = cae;
        }
    }
}
