/*
 * Registers a reference service whose configuration is just an API key.
 */
namespace Faturacao.ExternalServices.Multibanco
{
    public class EupagoService : ReferenciasSemGateway<EupagoConfig>
    {
        public EupagoService() : base("Eupago") { }
    }

    public class EupagoConfig : ConfigChaveAPI
    {
    }
}
